using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// What the sheet tools share: resolving sheets and viewport types, what sits on a sheet and where (boxes in
    /// sheet feet), moving it, detail numbers, saved positions, revisions and file names.
    /// </summary>
    internal static class SheetShared
    {
        public static ViewSheet RequireSheet(Document doc, long id, string what)
        {
            // The sheet is returned when found. Otherwise the error lists up to 50 non-template
            // sheets, sorted by sheet number.
            Element e = doc.GetElement(id.MakeElementId());
            if (e is ViewSheet sheet) return sheet;
            // The refusal names the sheets there are, as the other lookups name their choices.
            var sheets = McpSort.ByName(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => !s.IsTemplate), s => s.SheetNumber).Take(50).ToList();
            throw new McpException(-32002,
                (e == null ? $"{what} {id} is not an element of '{doc.Title}'." : $"{what} {id} is not a sheet (it is {AnnotationShared.Describe(doc, id)}).")
                + (sheets.Count == 0 ? " The project has no sheets." : " Sheets: " + string.Join(", ", sheets.Select(s => $"{s.SheetNumber} - {s.Name} ({s.Id.GetIdValue()})")) + "."),
                new JObject
                {
                    ["kind"] = e == null ? "NotFound" : "NotASheet", ["id"] = id,
                    ["sheets"] = new JArray(sheets.Select(s => (JToken)new JObject { ["sheetId"] = s.Id.GetIdValue(), ["sheetNumber"] = s.SheetNumber, ["sheetName"] = s.Name }).ToArray()),
                });
        }

        /// <summary>A viewport type: an element type of the Viewports category.</summary>
        public static ElementType RequireViewportType(Document doc, long id, string what)
        {
            // A type counts as a viewport type only by its category id matching OST_Viewports. Any
            // other element type is refused.
            if (doc.GetElement(id.MakeElementId()) is ElementType t && t.Category?.Id.GetIdValue() == (long)BuiltInCategory.OST_Viewports)
                return t;
            var types = new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>()
                .Where(x => x.Category?.Id.GetIdValue() == (long)BuiltInCategory.OST_Viewports).ToList();
            throw new McpException(McpErrorCodes.InvalidParams,
                $"{what} {id} is not a viewport type. Viewport types: {string.Join(", ", types.Select(x => $"{x.Name} ({x.Id.GetIdValue()})"))}.",
                new JObject { ["kind"] = "NotAViewportType" });
        }

        /// <summary>none, clockwise or counterclockwise (also 0, 90 / cw, -90 / 270 / ccw).</summary>
        public static ViewportRotation ParseRotation(string s)
        {
            // "-90" is rewritten to "270" before dashes are stripped. Otherwise it would become
            // "90" and read as clockwise. For example, "counter-clockwise" becomes
            // "counterclockwise" and "90 cw" becomes "90cw". Null becomes "" and is refused.
            switch ((s ?? "").Trim().ToLowerInvariant().Replace(" ", "").Replace("-90", "270").Replace("-", ""))
            {
                case "none": case "0": return ViewportRotation.None;
                case "clockwise": case "cw": case "90": case "90cw": return ViewportRotation.Clockwise;
                case "counterclockwise": case "ccw": case "anticlockwise": case "270": case "90ccw": return ViewportRotation.Counterclockwise;
                default:
                    throw new McpException(McpErrorCodes.InvalidParams, $"rotation '{s}' is not none, clockwise or counterclockwise.");
            }
        }

        /// <summary>
        /// Schedule instances belong to a sheet through OwnerViewId.
        /// </summary>
        public static List<ScheduleSheetInstance> ScheduleInstances(Document doc, ViewSheet sheet) =>
            new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>()
                .Where(s => s.OwnerViewId == sheet.Id).ToList();

        public static List<PanelScheduleSheetInstance> PanelScheduleInstances(Document doc, ViewSheet sheet) =>
            new FilteredElementCollector(doc).OfClass(typeof(PanelScheduleSheetInstance)).Cast<PanelScheduleSheetInstance>()
                .Where(s => s.OwnerViewId == sheet.Id).ToList();

        /// <summary>The box something placed takes on its sheet, in sheet feet; null when Revit gives none.</summary>
        public static (double X0, double Y0, double X1, double Y1)? SheetBox(Element placed, ViewSheet sheet)
        {
            if (placed is Viewport vp)
            {
                // A viewport's box comes from its outline. Anything else uses its bounding box in
                // the sheet view, with min and max put in order.
                Outline o = vp.GetBoxOutline();
                return (o.MinimumPoint.X, o.MinimumPoint.Y, o.MaximumPoint.X, o.MaximumPoint.Y);
            }
            BoundingBoxXYZ bb = null;
            try { bb = placed.get_BoundingBox(sheet); } catch { }
            if (bb == null) return null;
            return (Math.Min(bb.Min.X, bb.Max.X), Math.Min(bb.Min.Y, bb.Max.Y), Math.Max(bb.Min.X, bb.Max.X), Math.Max(bb.Min.Y, bb.Max.Y));
        }

        /// <summary>The sheet's title block outline (the largest when there are several); null without one.</summary>
        public static (double X0, double Y0, double X1, double Y1)? TitleBlockArea(Document doc, ViewSheet sheet)
        {
            (double X0, double Y0, double X1, double Y1)? best = null;
            foreach (Element tb in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                         .WhereElementIsNotElementType().Where(e => e.OwnerViewId == sheet.Id))
            {
                var box = SheetBox(tb, sheet);
                if (box == null) continue;
                var b = box.Value;
                // The largest area wins. On a tie, the first one found is kept.
                if (best == null || (b.X1 - b.X0) * (b.Y1 - b.Y0) > (best.Value.X1 - best.Value.X0) * (best.Value.Y1 - best.Value.Y0))
                    best = b;
            }
            return best;
        }

        /// <summary>Moves a viewport, schedule or panel schedule across its sheet.</summary>
        public static void MoveOnSheet(Document doc, Element placed, XYZ delta)
        {
            // A null or zero delta does nothing. Z is dropped so the element stays in the sheet
            // plane.
            if (delta == null || delta.IsZeroLength()) return;
            var d = new XYZ(delta.X, delta.Y, 0);
            switch (placed)
            {
                case Viewport vp: vp.SetBoxCenter(vp.GetBoxCenter() + d); break;
                case ScheduleSheetInstance ssi: ssi.Point = ssi.Point + d; break;
                case PanelScheduleSheetInstance psi: psi.Origin = psi.Origin + d; break;
                // Anything else, such as a title block, is moved as a plain element.
                default: ElementTransformUtils.MoveElement(doc, placed.Id, d); break;
            }
        }

        /// <summary>A sheet rectangle {min, max} in the document's length unit.</summary>
        public static JObject Rect(double x0, double y0, double x1, double y1) => new JObject
        {
            ["min"] = McpGeom.Point2D(new XYZ(x0, y0, 0)),
            ["max"] = McpGeom.Point2D(new XYZ(x1, y1, 0)),
        };

        /// <summary>What is placed on a sheet and where: its kind, view, box, center and (for a viewport) type, rotation and detail number.</summary>
        public static JObject PlacementJson(Document doc, Element placed, ViewSheet sheet)
        {
            var j = new JObject { ["placementId"] = placed.Id.GetIdValue() };
            ElementId viewId = placed is Viewport vp ? vp.ViewId
                : placed is ScheduleSheetInstance ssi ? ssi.ScheduleId
                : placed is PanelScheduleSheetInstance psi ? psi.ScheduleId : ElementId.InvalidElementId;
            j["kind"] = placed is Viewport ? "viewport" : placed is ScheduleSheetInstance ? "schedule" : "panelSchedule";
            j["viewId"] = viewId.GetIdValue();
            j["viewName"] = ViewToolsShared.NameOf(doc.GetElement(viewId));
            var box = SheetBox(placed, sheet);
            if (box.HasValue)
            {
                var b = box.Value;
                j["center"] = McpGeom.Point2D(new XYZ((b.X0 + b.X1) / 2, (b.Y0 + b.Y1) / 2, 0));
                j["box"] = Rect(b.X0, b.Y0, b.X1, b.Y1);
            }
            if (placed is Viewport v)
            {
                j["viewportTypeId"] = v.GetTypeId().GetIdValue();
                j["viewportType"] = ViewToolsShared.NameOf(doc.GetElement(v.GetTypeId()));
                j["detailNumber"] = v.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString();
                j["rotation"] = RotationName(v.Rotation);
                // If these reads throw, the keys are simply left out.
                try
                {
                    j["labelOffset"] = McpGeom.Point2D(v.LabelOffset);
                    McpUnits.SetNamedLength(j, "labelLineLength", v.LabelLineLength);
                }
                catch { }
            }
            else if (placed is ScheduleSheetInstance s)
                j["rotation"] = RotationName(s.Rotation);
            return j;
        }

        static string RotationName(ViewportRotation r) =>
            r == ViewportRotation.Clockwise ? "clockwise" : r == ViewportRotation.Counterclockwise ? "counterclockwise" : "none";

        /// <summary>
        /// Sets a viewport's detail number; one another viewport on the same sheet uses is refused with that
        /// viewport as placementId (kind DetailNumberInUse).
        /// </summary>
        public static void SetDetailNumber(Viewport vp, string number)
        {
            number = number?.Trim();
            if (string.IsNullOrEmpty(number))
                throw new McpException(McpErrorCodes.InvalidParams, "detailNumber cannot be empty.",
                    new JObject { ["kind"] = "DetailNumberRejected" });
            Document doc = vp.Document;
            // The clash check ignores case, so "a1" clashes with "A1". Only viewports on the same
            // sheet are compared.
            Viewport clash = new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>()
                .FirstOrDefault(o => o.Id != vp.Id && o.SheetId == vp.SheetId
                    && string.Equals(o.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString(), number, StringComparison.OrdinalIgnoreCase));
            if (clash != null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"Detail number '{number}' is already used on this sheet by placementId {clash.Id.GetIdValue()}.",
                    new JObject { ["kind"] = "DetailNumberInUse", ["placementId"] = clash.Id.GetIdValue() });
            Parameter p = vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER);
            // A false return from Set is treated the same as a missing or read-only parameter.
            if (p == null || p.IsReadOnly || !p.Set(number))
                throw new McpException(McpErrorCodes.InvalidParams, $"Revit refused detail number '{number}'.",
                    new JObject { ["kind"] = "DetailNumberRejected" });
        }

        /// <summary>The viewport's Saved Position, as {id, name}; null when it has none.</summary>
        public static JObject SavedPosition(Viewport vp)
        {
            // The parameter is found by its name. A missing parameter, or one that does not hold
            // an element id, gives null.
            Parameter p = vp.LookupParameter("Saved Position");
            if (p == null || p.StorageType != StorageType.ElementId) return null;
            ElementId id = p.AsElementId();
            if (!ViewToolsShared.IsValidId(id)) return null;
            return new JObject { ["id"] = id.GetIdValue(), ["name"] = ViewToolsShared.NameOf(vp.Document.GetElement(id)) };
        }

        /// <summary>Sets the viewport's Saved Position to none.</summary>
        public static void ClearSavedPosition(Viewport vp)
        {
            Parameter p = vp.LookupParameter("Saved Position");
            // When the parameter is missing, read-only or not an element id, nothing is changed
            // and no error is raised.
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.ElementId) p.Set(ElementId.InvalidElementId);
        }

        public static JObject RevisionJson(Document doc, Revision r) => new JObject
        {
            ["revisionId"] = r.Id.GetIdValue(),
            ["sequence"] = r.SequenceNumber,
            ["number"] = r.RevisionNumber,
            ["date"] = r.RevisionDate,
            ["description"] = r.Description,
            ["issued"] = r.Issued,
            ["issuedBy"] = r.IssuedBy,
            ["issuedTo"] = r.IssuedTo,
            ["visibility"] = r.Visibility.ToString(),
        };

        /// <summary>The sheets a view shows on: the sheet itself, or the sheets it is placed on.</summary>
        public static List<ViewSheet> SheetsShowing(Document doc, View view)
        {
            if (view is ViewSheet s) return new List<ViewSheet> { s };
            var map = ViewToolsShared.PlacementMap(doc);
            if (!map.TryGetValue(view.Id, out var list)) return new List<ViewSheet>();
            // Distinct, because a view can map to the same sheet more than once.
            return list.Select(p => doc.GetElement(p.SheetId)).OfType<ViewSheet>().Distinct().ToList();
        }

        /// <summary>A name with the characters a file name cannot hold replaced by '_'.</summary>
        public static string SafeFileName(string name)
        {
            var bad = new HashSet<char>(Path.GetInvalidFileNameChars()) { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };
            // Control characters below 32 are also replaced, and trailing dots are trimmed. For
            // example, "A/B: plan." becomes "A_B_ plan".
            string s = new string((name ?? "").Select(c => bad.Contains(c) || c < 32 ? '_' : c).ToArray()).Trim().TrimEnd('.');
            // An empty result, including a name made only of dots, becomes "untitled".
            return s.Length == 0 ? "untitled" : s;
        }
    }
}
