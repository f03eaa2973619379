using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// What the view and sheet tools share: resolving a view by id, names, boxes in world and view coordinates,
    /// view templates, the parsing of detail level, display style and discipline, and where each view is placed.
    /// </summary>
    internal static class ViewToolsShared
    {
        /// <summary>One placement of a view: the viewport (or schedule instance) and the sheet it is on.</summary>
        internal sealed class Placement
        {
            public ElementId PlacementId;
            public ElementId SheetId;
            public ElementId ViewId;
        }

        /// <summary>
        /// The view an id names. An id that is no element is NotFound, any other element NotAView; a view template
        /// is refused unless <paramref name="allowTemplate"/> (or <paramref name="includeTemplates"/>) is set.
        /// </summary>
        public static View RequireView(Document doc, long id, string what, bool allowTemplate = false, bool? includeTemplates = null)
        {
            bool templates = includeTemplates ?? allowTemplate;
            Element e = doc.GetElement(id.MakeElementId());
            if (e == null)
                throw new McpException(-32002, $"{what} {id} is not an element of '{doc.Title}'.",
                    new JObject { ["kind"] = "NotFound", ["id"] = id });
            if (!(e is View v))
                throw new McpException(-32002, $"{what} {id} is not a view (it is {AnnotationShared.Describe(doc, id)}).",
                    new JObject { ["kind"] = "NotAView", ["id"] = id });
            if (v.IsTemplate && !templates)
                throw new McpException(McpErrorCodes.InvalidParams, $"{what} {id} ('{v.Name}') is a view template, not a view.",
                    new JObject { ["kind"] = "ViewIsTemplate", ["id"] = id });
            return v;
        }

        /// <summary>An element's name, or "" when it has none or cannot be read.</summary>
        public static string NameOf(Element e)
        {
            try { return e?.Name ?? ""; } catch { return ""; }
        }

        /// <summary>{id, name} of an element; null for none.</summary>
        public static JObject IdName(Element e) =>
            e == null ? null : new JObject { ["id"] = e.Id.GetIdValue(), ["name"] = NameOf(e) };

        public static bool IsValidId(ElementId id) => id != null && id != ElementId.InvalidElementId;

        /// <summary>A box {min, max} of two points, in feet, with min and max put in order.</summary>
        public static (XYZ min, XYZ max) ReadBox(JObject o, string name)
        {
            XYZ a = ArgParse.ReadPoint(o["min"], name + ".min", required: true);
            XYZ b = ArgParse.ReadPoint(o["max"], name + ".max", required: true);
            var min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
            var max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
            if (max.X - min.X < 1e-6 || max.Y - min.Y < 1e-6)
                throw new McpException(McpErrorCodes.InvalidParams, $"{name} is flat: min and max must differ in x and y.",
                    new JObject { ["kind"] = "EmptyBox" });
            return (min, max);
        }

        /// <summary>The world box around the elements, grown by <paramref name="margin"/> feet on every side.</summary>
        public static (XYZ min, XYZ max) ElementsBox(Document doc, List<long> ids, double margin, string what)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, z0 = double.MaxValue;
            double x1 = double.MinValue, y1 = double.MinValue, z1 = double.MinValue;
            var missing = new List<long>();
            foreach (long id in ids)
            {
                BoundingBoxXYZ bb = doc.GetElement(id.MakeElementId())?.get_BoundingBox(null);
                if (bb == null) { missing.Add(id); continue; }
                foreach (XYZ p in Corners(bb))
                {
                    x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); z0 = Math.Min(z0, p.Z);
                    x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); z1 = Math.Max(z1, p.Z);
                }
            }
            if (missing.Count > 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"{what}: {string.Join(", ", missing)} {(missing.Count == 1 ? "is not an element with" : "are not elements with")} a place in the model.",
                    new JObject { ["kind"] = "NoBoundingBox", ["elementIds"] = McpJson.Ids(missing) });
            return (new XYZ(x0 - margin, y0 - margin, z0 - margin), new XYZ(x1 + margin, y1 + margin, z1 + margin));
        }

        /// <summary>The eight corners of a box, in world coordinates.</summary>
        static IEnumerable<XYZ> Corners(BoundingBoxXYZ b)
        {
            Transform t = b.Transform ?? Transform.Identity;
            foreach (double x in new[] { b.Min.X, b.Max.X })
                foreach (double y in new[] { b.Min.Y, b.Max.Y })
                    foreach (double z in new[] { b.Min.Z, b.Max.Z })
                        yield return t.OfPoint(new XYZ(x, y, z));
        }

        /// <summary>The world-aligned box around a (possibly turned) box: {min, max}.</summary>
        public static JObject WorldHull(BoundingBoxXYZ box)
        {
            var pts = Corners(box).ToList();
            return new JObject
            {
                ["min"] = McpGeom.Point(new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z))),
                ["max"] = McpGeom.Point(new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z))),
            };
        }

        /// <summary>
        /// Crops the view to the world box: the box is taken into the view's own coordinates and its extent across
        /// the view becomes the crop (the view's depth is kept). The crop is switched on.
        /// </summary>
        public static void SetCropToWorldBox(View v, XYZ min, XYZ max)
        {
            BoundingBoxXYZ crop = v.CropBox;
            Transform inv = crop.Transform.Inverse;
            var local = Corners(new BoundingBoxXYZ { Min = min, Max = max }).Select(p => inv.OfPoint(p)).ToList();
            crop.Min = new XYZ(local.Min(p => p.X), local.Min(p => p.Y), crop.Min.Z);
            crop.Max = new XYZ(local.Max(p => p.X), local.Max(p => p.Y), crop.Max.Z);
            v.CropBox = crop;
            v.CropBoxActive = true;
        }

        /// <summary>Assigns a view template, refusing an id that is not a template or one of another kind of view.</summary>
        public static void AssignTemplate(Document doc, View v, ElementId templateId)
        {
            if (!(doc.GetElement(templateId) is View tpl) || !tpl.IsTemplate)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"viewTemplateId {templateId.GetIdValue()} is not a view template.",
                    new JObject { ["kind"] = "NotATemplate" });
            if (v.IsTemplate)
                throw new McpException(McpErrorCodes.InvalidParams, $"'{v.Name}' is itself a view template; a template takes no template.",
                    new JObject { ["kind"] = "ViewIsTemplate" });
            if (tpl.ViewType != v.ViewType)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"Template '{tpl.Name}' is for {tpl.ViewType} views and '{v.Name}' is {v.ViewType}.",
                    new JObject { ["kind"] = "TemplateNotForView" });
            v.ViewTemplateId = templateId;
        }

        /// <summary>Renames a view; an empty name or one another view has is refused.</summary>
        public static void SetName(View v, string name)
        {
            name = name?.Trim();
            if (string.IsNullOrEmpty(name))
                throw new McpException(McpErrorCodes.InvalidParams, "A view name cannot be empty.");
            if (name.IndexOfAny(new[] { '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~', '\\', ':' }) >= 0)
                throw new McpException(McpErrorCodes.InvalidParams, $"'{name}' holds a character Revit refuses in a view name ({{}}[]|;<>?`~\\:).",
                    new JObject { ["kind"] = "BadViewName" });
            if (v.Name == name) return;
            Document doc = v.Document;
            View other = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(x => x.Id != v.Id && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)
                    && (x is ViewSheet) == (v is ViewSheet) && x.ViewType == v.ViewType);
            if (other != null)
                throw new McpException(McpErrorCodes.InvalidParams, $"A {v.ViewType} view named '{name}' already exists (id {other.Id.GetIdValue()}).",
                    new JObject { ["kind"] = "DuplicateViewName", ["viewId"] = other.Id.GetIdValue() });
            v.Name = name;
        }

        public static ViewDetailLevel ParseDetailLevel(string s)
        {
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "coarse": return ViewDetailLevel.Coarse;
                case "medium": return ViewDetailLevel.Medium;
                case "fine": return ViewDetailLevel.Fine;
                default:
                    throw new McpException(McpErrorCodes.InvalidParams, $"detailLevel '{s}' is not coarse, medium or fine.");
            }
        }

        static readonly (string Name, DisplayStyle Style)[] Styles =
        {
            ("wireframe", DisplayStyle.Wireframe), ("hiddenLine", DisplayStyle.HLR), ("shaded", DisplayStyle.Shading),
            ("consistentColors", DisplayStyle.FlatColors), ("realistic", DisplayStyle.Realistic),
            ("shadedWithEdges", DisplayStyle.ShadingWithEdges), ("realisticWithEdges", DisplayStyle.RealisticWithEdges),
            ("rendering", DisplayStyle.Rendering),
        };

        public static DisplayStyle ParseDisplayStyle(string s)
        {
            string want = (s ?? "").Trim().Replace(" ", "").Replace("_", "");
            foreach (var (name, style) in Styles)
                if (string.Equals(name, want, StringComparison.OrdinalIgnoreCase) || string.Equals(style.ToString(), want, StringComparison.OrdinalIgnoreCase))
                    return style;
            throw new McpException(McpErrorCodes.InvalidParams,
                $"displayStyle '{s}' is not one of {string.Join(", ", Styles.Select(x => x.Name))}.");
        }

        public static string DisplayStyleName(DisplayStyle style)
        {
            foreach (var (name, st) in Styles)
                if (st == style) return name;
            return style.ToString();
        }

        static readonly (string Name, int Value)[] Disciplines =
        {
            ("architectural", 1), ("structural", 2), ("mechanical", 4), ("electrical", 8), ("plumbing", 16), ("coordination", 4095),
        };

        /// <summary>The VIEW_DISCIPLINE value of a discipline name.</summary>
        public static int ParseDiscipline(string s)
        {
            foreach (var (name, value) in Disciplines)
                if (string.Equals(name, (s ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return value;
            throw new McpException(McpErrorCodes.InvalidParams,
                $"discipline '{s}' is not one of {string.Join(", ", Disciplines.Select(d => d.Name))}.");
        }

        public static string DisciplineName(int value)
        {
            foreach (var (name, v) in Disciplines)
                if (v == value) return name;
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Every placed view (viewports and schedules on sheets), by view id.</summary>
        public static Dictionary<ElementId, List<Placement>> PlacementMap(Document doc)
        {
            var map = new Dictionary<ElementId, List<Placement>>();
            void Add(ElementId view, Element placed)
            {
                if (!map.TryGetValue(view, out List<Placement> list)) map[view] = list = new List<Placement>();
                list.Add(new Placement { PlacementId = placed.Id, SheetId = placed.OwnerViewId, ViewId = view });
            }
            foreach (Viewport vp in new FilteredElementCollector(doc).OfClass(typeof(Viewport)))
                Add(vp.ViewId, vp);
            foreach (ScheduleSheetInstance ssi in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)))
                Add(ssi.ScheduleId, ssi);
            return map;
        }

        /// <summary>Where a view is placed: [{placementId, sheetId, sheetNumber, sheetName}].</summary>
        public static JArray PlacementsJson(Document doc, Dictionary<ElementId, List<Placement>> map, ElementId viewId)
        {
            var arr = new JArray();
            if (!map.TryGetValue(viewId, out List<Placement> list)) return arr;
            foreach (Placement p in list)
            {
                var sheet = doc.GetElement(p.SheetId) as ViewSheet;
                arr.Add(new JObject
                {
                    ["placementId"] = p.PlacementId.GetIdValue(),
                    ["sheetId"] = p.SheetId.GetIdValue(),
                    ["sheetNumber"] = sheet?.SheetNumber,
                    ["sheetName"] = sheet?.Name,
                });
            }
            return arr;
        }
    }
}
