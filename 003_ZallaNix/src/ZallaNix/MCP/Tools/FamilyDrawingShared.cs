using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// What the drawing tools share (reference planes, regions, text, images, solids): the document and view they
    /// draw in, their item lists and the error an item raises, lengths, points and circles, line styles, and the
    /// visibility parameter a family element follows.
    /// </summary>
    internal static class FamilyDrawingShared
    {
        /// <summary>args[key]: a non-empty array of items.</summary>
        public static JArray RequireItems(JObject args, string key)
        {
            // A null request fails here, before any key is read.
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            // A key holding anything but an array (an object, a string, a number) gets the same
            // error as an absent key, as does an empty array.
            if (!(args[key] is JArray items) || items.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams, $"{key} is required: a non-empty array.",
                    new JObject { ["kind"] = "MissingArgument", ["argument"] = key });
            return items;
        }

        /// <summary>The project, or the open family document `familyDocument` names.</summary>
        public static UIDocument Resolve(UIApplication uiapp, JObject args) => DocumentTarget.ResolveAny(uiapp, args);

        /// <summary>The answer's head: the document and the view drawn in.</summary>
        public static JObject Result(Document doc, View view)
        {
            // Every answer carries these two keys. viewId and viewName are added only when a view
            // is given.
            var o = new JObject { ["document"] = doc.Title, ["isFamily"] = doc.IsFamilyDocument };
            if (view != null)
            {
                o["viewId"] = view.Id.GetIdValue();
                o["viewName"] = view.Name;
            }
            return o;
        }

        /// <summary>
        /// Runs one item's work; an error names the item (key[index]) and ends with <paramref name="rolledBack"/>,
        /// keeping the error's code and data (with the item's index).
        /// </summary>
        public static T Item<T>(string key, int index, Func<T> work, string rolledBack)
        {
            try
            {
                return work();
            }
            catch (McpException ex)
            {
                // The inner error's data is kept only when it is a JObject. Otherwise it is
                // replaced, and only the index survives. An index already in the data is
                // overwritten.
                var data = ex.ErrorData as JObject ?? new JObject();
                data["index"] = index;
                throw new McpException(ex.Code, $"{key}[{index}]: {ex.Message} {rolledBack}", data);
            }
            catch (Exception ex)
            {
                // Any other exception is reported as a Revit API failure. Only its message is
                // kept.
                throw new McpException(McpErrorCodes.ErrRevitApi, $"{key}[{index}]: {ex.Message} {rolledBack}",
                    new JObject { ["kind"] = "RevitApiFailed", ["index"] = index });
            }
        }

        /// <summary>A length named key (key, keyFeet or keyMeters), in feet; null when absent.</summary>
        public static double? Len(JObject o, string key) => ArgParse.ReadNamedLength(o, key);

        /// <summary>A length that must be more than 0.</summary>
        public static double Positive(JObject o, string key, string name)
        {
            double? v = Len(o, key);
            if (v == null)
                throw new McpException(McpErrorCodes.InvalidParams, $"{name}.{key} is required.", new JObject { ["kind"] = "MissingArgument", ["argument"] = key });
            if (v.Value <= 0)
                throw new McpException(McpErrorCodes.InvalidParams, $"{name}.{key} must be more than 0.", new JObject { ["kind"] = "BadLength" });
            return v.Value;
        }

        /// <summary>A required point {x, y, z?}, in feet.</summary>
        public static XYZ Pt(JToken t, string name) => ArgParse.ReadPoint(t, name, required: true);

        /// <summary>A full circle as two half arcs, in the plane at the center's height.</summary>
        public static IEnumerable<Curve> Circle(XYZ center, double radius)
        {
            // The normal is Z through the center, so the circle lies flat at center.Z.
            var plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, center);
            // The first arc ends at π, where the second begins, and the second ends at 2π, back at
            // angle 0. The two close into one loop.
            return new Curve[]
            {
                Arc.Create(plane, radius, 0, Math.PI),
                Arc.Create(plane, radius, Math.PI, 2 * Math.PI),
            };
        }

        /// <summary>The factory new datums and drawing elements are made with.</summary>
        public static Autodesk.Revit.Creation.ItemFactoryBase Factory(Document doc) => doc.Create;

        /// <summary>A line style by name or id among the valid ones; an unknown name lists them.</summary>
        public static ElementId ResolveLineStyle(Document doc, string name, ICollection<ElementId> valid)
        {
            // Ids whose element no longer exists are dropped, so the error lists only styles that
            // exist.
            var styles = valid.Select(id => doc.GetElement(id)).Where(e => e != null).ToList();
            string want = (name ?? "").Trim();
            // A name that parses as a whole number is looked up only as an id. A style whose name
            // is all digits is never matched by that name. A null name becomes "" and goes through
            // the name match.
            Element hit = long.TryParse(want, out long id)
                ? styles.FirstOrDefault(s => s.Id.GetIdValue() == id)
                : styles.FirstOrDefault(s => string.Equals(s.Name, want, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit.Id;
            throw new McpException(McpErrorCodes.InvalidParams,
                $"lineStyle '{name}' is not a line style this element can take. Line styles: {string.Join(", ", styles.Select(s => s.Name).OrderBy(s => s))}.",
                new JObject { ["kind"] = "LineStyleNotFound" });
        }

        /// <summary>
        /// In a family, ties the element's Visible parameter to the family's yes/no parameter of that name; in a
        /// project, a visibility parameter is refused.
        /// </summary>
        public static void AssociateVisible(Document doc, Element element, string visibleParameter)
        {
            // A blank name means no tie is wanted. It returns quietly in a project as well as in a
            // family.
            if (string.IsNullOrWhiteSpace(visibleParameter)) return;
            // A project is reported as bad input (InvalidParams).
            if (!doc.IsFamilyDocument)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "visibleParameter ties an element's visibility to a family parameter, so it applies in a family document only.",
                    new JObject { ["kind"] = "NotInFamily" });
            throw new McpException(McpErrorCodes.Refused,
                $"This Revit cannot tie '{AnnotationShared.SafeName(element)}' to the family parameter '{visibleParameter}' through its API here.",
                new JObject { ["kind"] = "VisibilityNotAssociated" });
        }
    }

    /// <summary>What the family graphics tools share: points as reported, and the steps a person takes to add a label.</summary>
    internal static class FamilyGraphicsShared
    {
        /// <summary>A point as the graphics tools report it, in the document's length unit.</summary>
        public static JObject P(XYZ p) => McpGeom.Point(p);

        /// <summary>The steps to add a label in Revit's family editor, for a person to follow.</summary>
        public static JArray LabelSteps() => new JArray
        {
            "Open the family in Revit's family editor (Edit Family).",
            "Go to a view where the label belongs (for a tag or title block: the family's own view).",
            "Annotate (or Create) > Label, then click where the label goes.",
            "In the Edit Label dialog, add the parameters to show (Add Parameter for one from the shared-parameter file), in order, with any prefix, suffix and sample value.",
            "OK, then Load into Project (and overwrite the existing version).",
        };
    }
}
