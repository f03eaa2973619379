using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The shapes the geometry ops take (a box, a cylinder or a prism, as {box}, {cylinder} or {prism}) as a
    /// profile swept along a direction, and the project DirectShape made from one.
    /// </summary>
    internal static class ShapeProfiles
    {
        /// <summary>A closed profile in the plane through Origin with normal Normal, swept Depth along Normal.</summary>
        internal sealed class Profile
        {
            public string Shape;
            public XYZ Origin;
            public XYZ Normal;
            public double Depth;
            public IList<Curve> Curves;
        }

        /// <summary>The number of sides a circle is drawn with: its polygon lies outside the true circle.</summary>
        private const int CircleSides = 24;

        /// <summary>
        /// The shape an item gives: box {min, max}, cylinder {base, radius, length, axis?} or prism {points, bottom, top},
        /// exactly one of them, in the document's length unit.
        /// </summary>
        public static Profile Read(JObject item)
        {
            var given = new[] { "box", "cylinder", "prism" }.Where(k => item?[k] is JObject).ToList();
            if (given.Count != 1)
                throw new McpException(McpErrorCodes.InvalidParams, "Give exactly one of box {min, max}, cylinder {base, radius, length, axis?} or prism {points, bottom, top}.",
                    new JObject { ["kind"] = "BadShape" });
            var o = (JObject)item[given[0]];
            switch (given[0])
            {
                case "box":
                {
                    XYZ a = ArgParse.ReadPoint(o["min"], "box.min", required: true, requireZ: true);
                    XYZ b = ArgParse.ReadPoint(o["max"], "box.max", required: true, requireZ: true);
                    XYZ lo = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
                    XYZ hi = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
                    if (hi.X - lo.X < 0.001 || hi.Y - lo.Y < 0.001 || hi.Z - lo.Z < 0.001)
                        throw new McpException(McpErrorCodes.InvalidParams, "box: min and max must differ in x, y and z.", new JObject { ["kind"] = "BadShape" });
                    return new Profile
                    {
                        Shape = "box", Origin = lo, Normal = XYZ.BasisZ, Depth = hi.Z - lo.Z,
                        Curves = Polygon(new[] { lo, new XYZ(hi.X, lo.Y, lo.Z), new XYZ(hi.X, hi.Y, lo.Z), new XYZ(lo.X, hi.Y, lo.Z) }),
                    };
                }
                case "cylinder":
                {
                    XYZ at = ArgParse.ReadPoint(o["base"], "cylinder.base", required: true, requireZ: true);
                    double radius = ArgParse.ReadNamedLength(o, "radius") ?? 0;
                    double length = ArgParse.ReadNamedLength(o, "length") ?? 0;
                    XYZ axis = ArgParse.ReadVector(o["axis"] as JObject, "cylinder.axis", zeroAllowed: false) ?? XYZ.BasisZ;
                    if (!(radius > 0.001) || !(length > 0.001))
                        throw new McpException(McpErrorCodes.InvalidParams, "cylinder: radius and length must be positive.", new JObject { ["kind"] = "BadShape" });
                    return new Profile { Shape = "cylinder", Origin = at, Normal = axis.Normalize(), Depth = length, Curves = Circle(at, radius, axis) };
                }
                default:
                {
                    if (!(o["points"] is JArray arr) || arr.Count < 3)
                        throw new McpException(McpErrorCodes.InvalidParams, "prism.points needs at least 3 points {x, y}.", new JObject { ["kind"] = "BadShape" });
                    double bottom = ArgParse.ReadNamedLength(o, "bottom") ?? throw new McpException(McpErrorCodes.InvalidParams, "prism.bottom is required.");
                    double top = ArgParse.ReadNamedLength(o, "top") ?? throw new McpException(McpErrorCodes.InvalidParams, "prism.top is required.");
                    if (!(top - bottom > 0.001))
                        throw new McpException(McpErrorCodes.InvalidParams, "prism.top must be above prism.bottom.", new JObject { ["kind"] = "BadShape" });
                    var pts = arr.Select((t, i) => ArgParse.ReadPoint(t, $"prism.points[{i}]", required: true, defaultZ: bottom)).Select(p => new XYZ(p.X, p.Y, bottom)).ToList();
                    return new Profile { Shape = "prism", Origin = pts[0], Normal = XYZ.BasisZ, Depth = top - bottom, Curves = Polygon(pts) };
                }
            }
        }

        /// <summary>The category a shape is made in: a BuiltInCategory name (OST_ optional), default <paramref name="dflt"/>; model categories only.</summary>
        public static ElementId ProjectCategory(Document doc, string category, string dflt)
        {
            string name = string.IsNullOrWhiteSpace(category) ? dflt : category.Trim();
            if (!name.StartsWith("OST_", StringComparison.OrdinalIgnoreCase)) name = "OST_" + name;
            if (!Enum.TryParse(name, true, out BuiltInCategory bic) || bic == BuiltInCategory.INVALID)
                throw new McpException(McpErrorCodes.InvalidParams, $"category '{category}' is not a BuiltInCategory name (OST_GenericModel, OST_MechanicalEquipment…).",
                    new JObject { ["kind"] = "UnknownCategory" });
            var cat = Category.GetCategory(doc, bic);
            if (cat == null || cat.CategoryType != CategoryType.Model)
                throw new McpException(McpErrorCodes.InvalidParams, $"category '{category}' is not a model category; a solid needs one.",
                    new JObject { ["kind"] = "NotAModelCategory" });
            return cat.Id;
        }

        /// <summary>A DirectShape of the profile swept along its normal, named <paramref name="name"/> when given. Needs a transaction.</summary>
        public static DirectShape ProjectSolid(Document doc, Profile profile, ElementId category, string name)
        {
            var loop = CurveLoop.Create(profile.Curves.ToList());
            var solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, profile.Normal, profile.Depth);
            var ds = DirectShape.CreateElement(doc, category);
            ds.ApplicationId = McpServerHost.Product;
            ds.ApplicationDataId = profile.Shape;
            ds.SetShape(new List<GeometryObject> { solid });
            if (!string.IsNullOrWhiteSpace(name)) ds.Name = name.Trim();
            return ds;
        }

        /// <summary>A circle about <paramref name="center"/> square to <paramref name="normal"/>, as a regular polygon drawn outside it.</summary>
        public static IList<Curve> Circle(XYZ center, double radius, XYZ normal)
        {
            XYZ n = normal.Normalize();
            XYZ u = Math.Abs(n.Z) > 0.999 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(n).Normalize();
            XYZ v = n.CrossProduct(u);
            double r = radius / Math.Cos(Math.PI / CircleSides);
            var pts = Enumerable.Range(0, CircleSides)
                .Select(i => center + u * (r * Math.Cos(2 * Math.PI * i / CircleSides)) + v * (r * Math.Sin(2 * Math.PI * i / CircleSides)))
                .ToList();
            return Polygon(pts);
        }

        private static IList<Curve> Polygon(IList<XYZ> pts) =>
            Enumerable.Range(0, pts.Count).Select(i => (Curve)Line.CreateBound(pts[i], pts[(i + 1) % pts.Count])).ToList();
    }
}
