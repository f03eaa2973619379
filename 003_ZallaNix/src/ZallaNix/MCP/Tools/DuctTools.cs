using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using McpSort = ZallaNix.MCP.Tools.McpSort;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Shared helpers for the duct tools: size reading and validation against the duct
    /// type's shape (round, rectangular or oval), type resolution, orientation of shaped
    /// ducts and the JSON description of a duct.
    /// </summary>
    internal static class DuctShared
    {
        // The duct description used by the generic MEP curve helpers.
        public static readonly MepCurveKind Kind = new MepCurveKind
        {
            Noun = "duct",
            ListTool = "list_duct_types",
            ConnectTool = "connect_runs",
            Domain = Domain.DomainHvac,
            SameSize = (a, b) => SizeKey((Duct)a) == SizeKey((Duct)b),
            Break = (doc, m, at) => (MEPCurve)doc.GetElement(
                MechanicalUtils.BreakCurve(doc, m.Id, at)),
            PrefersTap = m =>
            {
                // A type whose routing preferences can't be read counts as not preferring a tap,
                // instead of failing the whole operation.
                try { return ((Duct)m).DuctType.RoutingPreferenceManager.PreferredJunctionType
                             == PreferredJunctionType.Tap; }
                catch { return false; }
            },
            Json = m => DuctJson((Duct)m),
            IsPlaceholder = m => ((Duct)m).IsPlaceholder,
            PlaceholderElbow = MechanicalUtils.ConnectDuctPlaceholdersAtElbow,
            PlaceholderTee = MechanicalUtils.ConnectDuctPlaceholdersAtTee,
        };

        /// <summary>
        /// Each dimension stays null when the call didn't give it. Any is false when no size was
        /// given at all.
        /// </summary>
        public sealed class Size
        {
            public double? Diameter;
            public double? Width;
            public double? Height;
            public bool Any { get { return Diameter.HasValue || Width.HasValue || Height.HasValue; } }
        }

        /// <summary>
        /// Reads the dimensions a create call was given. A duct is either ROUND (diameter) or
        /// RECTANGULAR/OVAL (width/height), never both.
        /// </summary>
        public static Size ReadSize(JObject args)
        {
            var s = new Size
            {
                Diameter = MepCurveShared.ReadLengthFeet(args, "diameter", 200.0, SpecTypeId.DuctSize),
                Width = MepCurveShared.ReadLengthFeet(args, "width", 400.0, SpecTypeId.DuctSize),
                Height = MepCurveShared.ReadLengthFeet(args, "height", 400.0, SpecTypeId.DuctSize),
            };
            // This mix is rejected before any duct type is known. Whether the size suits the
            // chosen type's shape is checked later, in CheckSizeFits.
            if (s.Diameter.HasValue && (s.Width.HasValue || s.Height.HasValue))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Pass a diameter (round duct) OR a width/height (rectangular or oval duct), "
                    + "not both.", null);
            return s;
        }

        // ---- shape ----------------------------------------------------------------------

        public static ConnectorProfileType ShapeOf(DuctType t)
        {
            // A shape that can't be read becomes -1, which matches none of the named shapes.
            // ShapeName then reports "unknown", and CheckSizeFits lets any size through.
            try { return t.Shape; } catch { return (ConnectorProfileType)(-1); }
        }

        public static string ShapeName(ConnectorProfileType s)
        {
            return s == ConnectorProfileType.Round ? "round"
                : s == ConnectorProfileType.Rectangular ? "rectangular"
                : s == ConnectorProfileType.Oval ? "oval" : "unknown";
        }

        // A diameter on a shaped type, or a width/height on a round type, is rejected up front.
        public static void CheckSizeFits(DuctType t, Size s)
        {
            // With no size given, the type's own size is kept, so there is nothing to check.
            if (s == null || !s.Any) return;
            var shape = ShapeOf(t);
            if (shape == ConnectorProfileType.Round && (s.Width.HasValue || s.Height.HasValue))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Duct type '" + t.Name + "' is ROUND: give a diameter (diameter, diameterInches "
                    + "or diameterMm), not a width/height.",
                    new JObject { ["kind"] = "SizeDoesNotFitShape", ["ductTypeId"] = t.Id.GetIdValue() });
            if ((shape == ConnectorProfileType.Rectangular || shape == ConnectorProfileType.Oval)
                && s.Diameter.HasValue)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Duct type '" + t.Name + "' is " + ShapeName(shape).ToUpperInvariant()
                    + ": give width/height (or widthInches/heightInches, widthMm/heightMm), "
                    + "not a diameter.",
                    new JObject { ["kind"] = "SizeDoesNotFitShape", ["ductTypeId"] = t.Id.GetIdValue() });
        }

        /// <summary>
        /// Only the dimensions that were given are written. The others keep the duct's current
        /// values.
        /// </summary>
        public static void ApplySize(Duct d, Size s)
        {
            if (s == null) return;
            var kind = Kind;
            if (s.Diameter.HasValue)
                MepCurveShared.SetOrFail(d, kind, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM,
                    "the diameter", p => p.Set(s.Diameter.Value));
            if (s.Width.HasValue)
                MepCurveShared.SetOrFail(d, kind, BuiltInParameter.RBS_CURVE_WIDTH_PARAM,
                    "the width", p => p.Set(s.Width.Value));
            if (s.Height.HasValue)
                MepCurveShared.SetOrFail(d, kind, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM,
                    "the height", p => p.Set(s.Height.Value));
        }

        // Shape plus the size that applies for it.
        private static string SizeKey(Duct d)
        {
            // Rounding to 5 decimals keeps tiny floating differences from splitting equal sizes.
            // For example, 1.0000001 and 1.0 both key as "R1". An unknown shape falls into the
            // width x height branch.
            var shape = ShapeOf(d.DuctType);
            if (shape == ConnectorProfileType.Round)
                return "R" + Math.Round(d.Diameter, 5);
            return ShapeName(shape) + Math.Round(d.Width, 5) + "x" + Math.Round(d.Height, 5);
        }

        // ---- resolution -----------------------------------------------------------------

        /// <summary>
        /// The DuctType to create with: explicit ductTypeId, else the document default, else
        /// the first duct type present. Fails when the document has no duct types.
        /// </summary>
        public static DuctType ResolveDuctType(Document doc, long? id)
        {
            // An explicit id that isn't a duct type fails here. It never falls back to the
            // default.
            if (id.HasValue)
                return doc.GetElement(id.Value.MakeElementId()) as DuctType
                    ?? throw new McpException(-32002,
                        "ductTypeId " + id.Value + " is not a DuctType (got "
                        + AnnotationShared.Describe(doc, id.Value) + "). See list_duct_types.",
                        new JObject { ["kind"] = "NotADuctType" });
            var def = doc.GetDefaultElementTypeId(ElementTypeGroup.DuctType);
            // The default may be unset or may point at something that isn't a DuctType. Either
            // way, resolution falls through to the first type found.
            if (def != null && def != ElementId.InvalidElementId
                && doc.GetElement(def) is DuctType dt) return dt;
            // Collector order alone decides which type is "first"; nothing is sorted here.
            var any = new FilteredElementCollector(doc).OfClass(typeof(DuctType)).Cast<DuctType>()
                .FirstOrDefault();
            if (any == null)
                throw new McpException(-32003, "The document has no duct types.",
                    new JObject { ["kind"] = "NoDuctType" });
            return any;
        }

        /// <summary>
        /// The MechanicalSystemType with the given id; anything else is rejected.
        /// </summary>
        public static MechanicalSystemType ResolveSystemType(Document doc, long id)
        {
            return doc.GetElement(id.MakeElementId()) as MechanicalSystemType
                ?? throw new McpException(-32002,
                    "systemTypeId " + id + " is not a MechanicalSystemType (got "
                    + AnnotationShared.Describe(doc, id) + "). See list_duct_types.",
                    new JObject { ["kind"] = "NotAMechanicalSystemType" });
        }

        /// <summary>
        /// The mechanical system type a connector belongs to: its system's type, else the first
        /// system type whose classification matches the connector's duct system type, else null.
        /// </summary>
        public static MechanicalSystemType SystemTypeFromConnector(Document doc, Connector c)
        {
            // Reading the system or its type may throw. Any failure moves on to the classification
            // match.
            try
            {
                if (c.MEPSystem != null
                    && doc.GetElement(c.MEPSystem.GetTypeId()) is MechanicalSystemType t)
                    return t;
            }
            catch { }
            try
            {
                // The match goes by enum member name, so the connector's DuctSystemType name must
                // also be a MEPSystemClassification name. If no name or system type matches, the
                // result is null.
                if (Enum.TryParse(c.DuctSystemType.ToString(), out MEPSystemClassification cls))
                    return new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystemType))
                        .Cast<MechanicalSystemType>().FirstOrDefault(t => t.SystemClassification == cls);
            }
            catch { }
            return null;
        }

        // ---- orientation of shaped ducts ------------------------------------------------

        /// <summary>
        /// True for a non-round duct that runs vertically.
        /// </summary>
        public static bool IsShapedRiser(Duct d)
        {
            try
            {
                // On a unit direction, |Z| > 0.999 means within about 2.6 degrees of vertical.
                // Round ducts never count, but a duct of unknown shape does.
                return ShapeOf(d.DuctType) != ConnectorProfileType.Round
                    && Math.Abs(MepCurveShared.CurveOf(d).Direction.Z) > 0.999;
            }
            catch { return false; }
        }

        /// <summary>
        /// The direction a rectangular/oval duct's width lies along, from its first end
        /// connector's CoordinateSystem.BasisX.
        /// </summary>
        public static XYZ WidthDirection(Duct d)
        {
            // The result is null when the duct has no end connector. Callers then have no width
            // direction to use.
            var c = MepCurveShared.EndConnectors(d, Domain.DomainHvac).FirstOrDefault();
            return c?.CoordinateSystem.BasisX;
        }

        /// <summary>
        /// Turns a rectangular or oval duct about its own axis so that its width faces
        /// <paramref name="want"/> (projected onto the plane across the axis).
        /// </summary>
        public static void FaceWidth(Document doc, Duct d, XYZ want)
        {
            var c = MepCurveShared.CurveOf(d);
            var axis = c.Direction;
            // This removes the part of want that runs along the axis, leaving only the part across
            // it. For example, with axis (0,0,1), want (1,0,1) becomes (1,0,0).
            want -= axis * want.DotProduct(axis);
            if (want.GetLength() < 1e-6) return;             // already along the axis
            want = want.Normalize();
            var width = WidthDirection(d);
            if (width == null) return;
            // Signed angle about the axis.
            var theta = Math.Atan2(width.CrossProduct(want).DotProduct(axis),
                                   width.DotProduct(want));
            // The width axis carries no sign, so prefer the smaller turn.
            if (theta > Math.PI / 2) theta -= Math.PI;
            else if (theta < -Math.PI / 2) theta += Math.PI;
            // A raw 170 degree turn has become -10 degrees here, which gives the same width line.
            // A near-zero turn skips both the rotation and the regenerate.
            if (Math.Abs(theta) < 1e-6) return;
            // The rotation is about the duct's own centreline, so its endpoints stay put.
            // Regenerate makes later reads of the connector's BasisX see the new orientation.
            ElementTransformUtils.RotateElement(doc, d.Id,
                Line.CreateBound(c.GetEndPoint(0), c.GetEndPoint(1)), theta);
            doc.Regenerate();
        }

        /// <summary>
        /// The direction the duct's width should face to match a vertical shaped connector:
        /// its BasisY when the duct's width and height are swapped against the connector,
        /// else its BasisX. Null for round or non-vertical connectors.
        /// </summary>
        public static XYZ WidthToMatch(Connector c, Duct d)
        {
            try
            {
                if (c.Shape == ConnectorProfileType.Round) return null;
                // Only connectors whose BasisZ is within about 2.6 degrees of straight up or down
                // qualify.
                if (Math.Abs(c.CoordinateSystem.BasisZ.Z) < 0.999) return null;
                bool aligned = Near(d.Width, c.Width);
                bool swapped = Near(d.Width, c.Height) && Near(d.Height, c.Width);
                // The duct counts as swapped only when its width doesn't already match and both
                // dimensions cross-match. For example, a 0.5 x 1 duct on a 1 x 0.5 connector faces
                // BasisY. When both readings match, BasisX wins.
                if (!aligned && swapped) return c.CoordinateSystem.BasisY;
                return c.CoordinateSystem.BasisX;
            }
            catch { return null; }
        }

        public static JObject DuctJson(Duct d)
        {
            var o = MepCurveShared.BaseJson(d, Kind);
            // Each field is read in its own try, so a failing read drops only that field, not the
            // whole description.
            try { if (d.IsPlaceholder) o["isPlaceholder"] = true; } catch { }
            try
            {
                var p = d.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM);
                var sys = p?.AsElementId();
                // An unset or unreadable-as-id system parameter is written as an explicit null, so
                // the key is present whenever this block succeeds.
                o["systemTypeId"] = (sys != null && sys != ElementId.InvalidElementId) ? (JToken)sys.GetIdValue() : JValue.CreateNull();
            }
            catch { }
            // The shape, and then that shape's own size.
            try
            {
                var shape = ShapeOf(d.DuctType);
                o["shape"] = ShapeName(shape);
                if (shape == ConnectorProfileType.Round)
                    MepCurveShared.AddLength(o, "diameter", d.Diameter, SpecTypeId.DuctSize);
                else
                {
                    MepCurveShared.AddLength(o, "width", d.Width, SpecTypeId.DuctSize);
                    MepCurveShared.AddLength(o, "height", d.Height, SpecTypeId.DuctSize);
                }
            }
            catch { }
            // For a shaped riser, the direction its width lies along.
            try
            {
                XYZ w;
                // widthDirection is reported only for shaped risers. Horizontal and round ducts
                // omit it.
                if (IsShapedRiser(d) && (w = WidthDirection(d)) != null)
                    o["widthDirection"] = McpGeom.Direction(w);
            }
            catch { }
            return o;
        }

        /// <summary>
        /// Lengths are Revit internal feet, so the tolerance is 0.0001 ft, about 0.03 mm.
        /// </summary>
        internal static bool Near(double a, double b) => Math.Abs(a - b) < 0.0001;
    }
}
