/*
 * Places each requested view, schedule or panel schedule on one sheet in two passes. Argument
 * checks run before the Revit dispatcher, and everything after them runs inside it. The first pass
 * checks every item against the sheet and the other items and throws once with all problems
 * gathered. The second pass runs inside a write scope and handles items in request order. It
 * creates each item at the layout region's center, regenerates so its real size can be measured,
 * chooses a target, moves it there and adds its final box to a shared obstacle list that later
 * items must avoid. The `reserved` set of explicitly requested detail numbers carries from the
 * first pass into the second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using ViewportPlacement = ZallaNix.MCP.Tools.ViewToolsShared.Placement;

namespace ZallaNix.MCP.Tools
{
    // place_on_sheet. Places views, schedules and panel schedules on a sheet in one call:
    // Viewport.Create for views, ScheduleSheetInstance.Create for ViewSchedules and
    // PanelScheduleSheetInstance.Create for panel schedules. Every item is checked first and all
    // problems are reported together; nothing is placed if any item fails. Items without a center
    // are laid out first-fit in the layout region (the given region, else the title block less an
    // inset), a gap apart from what is already on the sheet and from what this call placed. Items
    // that do not fit, or whose given center overlaps something, are flagged. At most 50 per call.
    internal static class PlaceOnSheetTool
    {
        /// <summary>
        /// Sheet coordinates are in feet. A `gap` argument replaces this value, and it is applied
        /// only by FindSpot; a requested center is tested with zero gap.
        /// </summary>
        private const double DefaultGap = 1.0 / 24.0;     // 0.5" between auto-placed items
        private const double DefaultInset = 1.0 / 12.0;   // 1" inset from the title block's outline for the auto layout area
        /// <summary>
        /// A smaller step means more candidates: a 3 by 2 ft region gives 144 columns by 96 rows of
        /// candidate positions per item, each tested against every obstacle.
        /// </summary>
        private const double Step = 0.25 / 12.0;          // 6 mm scan step for the first-fit free region

        /// <summary>
        /// Returns the task from RevitDispatcher.RunAsync, whose result is the summary JObject
        /// built inside the write scope.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            long sheetId = args.Value<long?>("sheetId") ?? throw new McpException(McpErrorCodes.InvalidParams, "sheetId is required.");
            JArray items = args["items"] as JArray;
            if (items == null || items.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams, "items is required: [{viewId, center?, viewportTypeId?, detailNumber?, rotation?}, ...].");
            if (items.Count > 50)
                throw new McpException(McpErrorCodes.InvalidParams, "items: at most 50 per call.");
            // When the request has no `gap`, DefaultGap is used.
            double gap = ArgParse.ReadNamedLength(args, "gap") ?? DefaultGap;

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                Document doc = uidoc.Document;
                ViewSheet sheet = SheetShared.RequireSheet(doc, sheetId, "sheetId");

                // Used only to report which sheet an already placed view sits on.
                Dictionary<ElementId, List<ViewportPlacement>> map = ViewToolsShared.PlacementMap(doc);

                // --- Pass 1: per-item validation, all errors gathered, nothing placed yet ------
                var plan = new List<(JObject item, View view, bool isSchedule, bool isPanelSchedule)>();
                var problems = new JArray();
                // View ids seen so far in this call; legends are exempt from this duplicate check.
                var added = new HashSet<ElementId>();
                // Case-insensitive detail numbers already on the sheet before this call, used to
                // reject explicit numbers that clash.
                Dictionary<string, long> taken = DetailNumbers(doc, sheet);
                var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // numbers other items of THIS call will take explicitly
                for (int i = 0; i < items.Count; i++)
                {
                    // Malformed items, missing ids, unknown views and bad viewport types or
                    // rotations throw at once instead of joining the gathered problems.
                    if (!(items[i] is JObject item)) throw new McpException(McpErrorCodes.InvalidParams, $"items[{i}] must be an object.");
                    long viewId = item.Value<long?>("viewId") ?? throw new McpException(McpErrorCodes.InvalidParams, $"items[{i}].viewId is required.");
                    View view = ViewToolsShared.RequireView(doc, viewId, $"items[{i}].viewId");
                    if (item["viewportTypeId"] != null) SheetShared.RequireViewportType(doc, item.Value<long>("viewportTypeId"), $"items[{i}].viewportTypeId");
                    // Parsed here only to validate it; the second pass parses it again to apply
                    // it.
                    if (item["rotation"] != null) SheetShared.ParseRotation(item.Value<string>("rotation"));

                    bool isSchedule = view is ViewSchedule;
                    bool isPanelSchedule = view is PanelScheduleView;
                    if (isPanelSchedule)
                    {
                        // If the template query throws, the panel schedule is treated as not a
                        // template.
                        bool template = false; try { template = ((PanelScheduleView)view).IsPanelScheduleTemplate(); } catch { }
                        if (template) problems.Add(Problem(i, view, "NotPlaceable", "a panel schedule template cannot be placed; place a panel's own schedule"));
                        if (item["viewportTypeId"] != null || item["detailNumber"] != null || item["rotation"] != null)
                            problems.Add(Problem(i, view, "NotAViewport", "a panel schedule has no viewport type, detail number or rotation"));
                    }
                    else if (isSchedule)
                    {
                        var sched = (ViewSchedule)view;
                        // Revision & keynote schedules only live in a title block
                        if (sched.IsTitleblockRevisionSchedule || sched.IsInternalKeynoteSchedule)
                            problems.Add(Problem(i, view, "NotPlaceable", "a revision or keynote schedule that lives in a title block cannot be placed"));
                        if (item["viewportTypeId"] != null || item["detailNumber"] != null)
                            problems.Add(Problem(i, view, "NotAViewport", "a schedule has no viewport type or detail number"));
                    }
                    else if (view is ViewSheet)
                        problems.Add(Problem(i, view, "NotPlaceable", "a sheet cannot be placed on a sheet"));
                    else if (view.ViewType != ViewType.Legend && !added.Add(view.Id))
                        problems.Add(Problem(i, view, "DuplicateItem", "listed twice; a view can be placed once"));
                    else if (!Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
                    {
                        // If the view already has placements and is not a legend, the first
                        // placement is reported. Otherwise Revit's refusal is reported as
                        // NotPlaceable.
                        JArray on = ViewToolsShared.PlacementsJson(doc, map, view.Id);
                        problems.Add(on.Count > 0 && view.ViewType != ViewType.Legend
                            ? Problem(i, view, "AlreadyOnSheet", $"already on sheet {on[0]["sheetNumber"]} (placementId {on[0]["placementId"]}); a view can be on one sheet only — edit_views op duplicate it, or edit_sheets op viewports sheetId to move it")
                            : Problem(i, view, "NotPlaceable", "Revit refuses it (a view that shows nothing cannot be placed, nor can a browser or system view)"));
                    }

                    // Detail numbers are checked only for items that become viewports.
                    if (!isSchedule && !isPanelSchedule && item["detailNumber"] != null)
                    {
                        string want = item.Value<string>("detailNumber");
                        if (string.IsNullOrWhiteSpace(want))
                            problems.Add(Problem(i, view, "DetailNumberRejected", "detailNumber is empty"));
                        else if (!reserved.Add(want))
                            problems.Add(Problem(i, view, "DuplicateDetailNumber", $"detail number '{want}' is given to more than one item; detail numbers are unique on a sheet"));
                        else if (taken.TryGetValue(want, out long used))
                        {
                            JObject p = Problem(i, view, "DetailNumberInUse", $"detail number '{want}' is already used on sheet {sheet.SheetNumber} (placementId {used}); renumber that one with edit_sheets op viewports, or pick another");
                            p["usedByPlacementId"] = used;
                            problems.Add(p);
                        }
                    }
                    // Items with problems are added too; the plan is used only when no problems
                    // were found.
                    plan.Add((item, view, isSchedule, isPanelSchedule));
                }
                // One exception carries every gathered problem, so the caller sees them all at
                // once.
                if (problems.Count > 0) throw new McpException(McpErrorCodes.InvalidParams, $"{problems.Count} item(s) cannot be placed; nothing was placed.",
                    new JObject { ["kind"] = "NotPlaceable", ["problems"] = problems });

                // --- Layout region --------------------------------------------------------------
                double rx0, ry0, rx1, ry1; string regionSource;
                if (args["region"] is JObject r)
                {
                    XYZ rmin = ArgParse.ReadPoint(r["min"] as JObject, "region.min", required: true);
                    XYZ rmax = ArgParse.ReadPoint(r["max"] as JObject, "region.max", required: true);
                    // Corners are normalized, so swapped min and max still work: min (2,1) and max
                    // (0,0) give a region from (0,0) to (2,1).
                    rx0 = Math.Min(rmin.X, rmax.X); ry0 = Math.Min(rmin.Y, rmax.Y);
                    rx1 = Math.Max(rmin.X, rmax.X); ry1 = Math.Max(rmin.Y, rmax.Y);
                    regionSource = "region";
                }
                else
                {
                    (double X0, double Y0, double X1, double Y1)? tb = SheetShared.TitleBlockArea(doc, sheet);
                    if (tb.HasValue)
                    {
                        // A title block spanning 0 to 3 by 0 to 2 ft yields a region from 1/12 to
                        // 35/12 by 1/12 to 23/12.
                        rx0 = tb.Value.X0 + DefaultInset; ry0 = tb.Value.Y0 + DefaultInset;
                        rx1 = tb.Value.X1 - DefaultInset; ry1 = tb.Value.Y1 - DefaultInset;
                        regionSource = "titleBlock";
                    }
                    else { rx0 = 0; ry0 = 0; rx1 = 3.0; ry1 = 2.0; regionSource = "default36x24"; }
                }

                return McpWriteScope.Write(uiapp, doc, "Place on sheet", () =>
                {
                    // Existing viewports, schedules and panel schedules all become obstacles
                    // before any new item is laid out.
                    var obstacles = new List<(double X0, double Y0, double X1, double Y1)>(); // everything already on the sheet, then each item as it is laid out
                    foreach (ElementId vpId in sheet.GetAllViewports())
                        if (doc.GetElement(vpId) is Viewport vp) { Outline o = vp.GetBoxOutline(); obstacles.Add((o.MinimumPoint.X, o.MinimumPoint.Y, o.MaximumPoint.X, o.MaximumPoint.Y)); }
                    // schedules count too: a revision schedule sits in the title block under the drawings, so the spot-finder must see it or a viewport lands on top of it
                    foreach (ScheduleSheetInstance existing in SheetShared.ScheduleInstances(doc, sheet))
                        { (double X0, double Y0, double X1, double Y1)? box = SheetShared.SheetBox(existing, sheet); if (box.HasValue) obstacles.Add(box.Value); }
                    foreach (PanelScheduleSheetInstance existing in SheetShared.PanelScheduleInstances(doc, sheet))
                        { (double X0, double Y0, double X1, double Y1)? box = SheetShared.SheetBox(existing, sheet); if (box.HasValue) obstacles.Add(box.Value); }

                    var placed = new JArray();
                    int overlapped = 0;
                    // For a region from (0,0) to (3,2), the cursor is (1.5, 1, 0).
                    var cursor = new XYZ((rx0 + rx1) / 2, (ry0 + ry1) / 2, 0);   // where each item is created, and the center of one that finds no free spot
                    foreach (var (item, view, isSchedule, isPanelSchedule) in plan)
                    {
                        JObject c = item["center"] as JObject;
                        XYZ requested = c != null ? ArgParse.ReadPoint(c, "center", required: true) : null;

                        Element created;
                        (double X0, double Y0, double X1, double Y1) box;
                        // Each branch creates the item at the cursor and regenerates, so its
                        // measured box is the one the move below shifts.
                        if (isPanelSchedule)
                        {
                            PanelScheduleSheetInstance psi = PanelScheduleSheetInstance.Create(doc, view.Id, sheet);
                            psi.Origin = cursor;
                            doc.Regenerate();
                            (double X0, double Y0, double X1, double Y1)? local = SheetShared.SheetBox(psi, sheet);   // width/height measured on the sheet
                            // When the sheet box cannot be measured, a zero-size box at the cursor
                            // stands in, and FindSpot then only has to clear a point by the gap.
                            box = local ?? (cursor.X, cursor.Y, cursor.X, cursor.Y);
                            created = psi;
                        }
                        else if (isSchedule)
                        {
                            ScheduleSheetInstance ssi = ScheduleSheetInstance.Create(doc, sheet.Id, view.Id, cursor);
                            if (item["rotation"] != null) ssi.Rotation = SheetShared.ParseRotation(item.Value<string>("rotation"));
                            doc.Regenerate();
                            (double X0, double Y0, double X1, double Y1)? local = SheetShared.SheetBox(ssi, sheet);
                            box = local ?? (cursor.X, cursor.Y, cursor.X, cursor.Y);
                            created = ssi;
                        }
                        else
                        {
                            var vp = Viewport.Create(doc, sheet.Id, view.Id, cursor);
                            // The type and rotation are applied before the regenerate below, so
                            // the measured outline reflects them.
                            if (item["viewportTypeId"] != null) vp.ChangeTypeId(item.Value<long>("viewportTypeId").MakeElementId());
                            if (item["rotation"] != null) vp.Rotation = SheetShared.ParseRotation(item.Value<string>("rotation"));
                            if (item["detailNumber"] != null)
                                SheetShared.SetDetailNumber(vp, item.Value<string>("detailNumber"));   // duplicates were already caught in pass 1
                            else if (reserved.Count > 0)
                            {
                                // no detailNumber: if Revit's automatic number is one another item of this call asked for, take the lowest number nobody has or asked for
                                string generated = vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString();
                                if (generated != null && reserved.Contains(generated))
                                {
                                    Dictionary<string, long> used = DetailNumbers(doc, sheet);
                                    // Both sets are skipped. With reserved {"1"} and used
                                    // {"1","2"}, where "1" is this viewport's generated number,
                                    // the loop ends at n = 3.
                                    int n = 1; while (reserved.Contains(n.ToString()) || used.ContainsKey(n.ToString())) n++;
                                    SheetShared.SetDetailNumber(vp, n.ToString());
                                }
                            }
                            // Regenerating after the type, rotation and number changes makes
                            // GetBoxOutline return the final size.
                            doc.Regenerate();
                            Outline b = vp.GetBoxOutline();
                            box = (b.MinimumPoint.X, b.MinimumPoint.Y, b.MaximumPoint.X, b.MaximumPoint.Y);
                            created = vp;
                        }

                        double width = box.X1 - box.X0;
                        double height = box.Y1 - box.Y0;

                        bool autoPlaced = requested == null;
                        bool fits = true;
                        XYZ target = requested;
                        if (autoPlaced)
                        {
                            target = FindSpot(rx0, ry0, rx1, ry1, width, height, obstacles, gap);
                            // An item that finds no free spot is centered at the region center and
                            // counted as overlapping.
                            if (target == null) { fits = false; target = cursor; }
                        }
                        // Shifts the box center onto the target: a box centered at (1.5,1) with
                        // target (0.5,1.8) gets delta (-1, 0.8, 0).
                        var delta = new XYZ(target.X - (box.X0 + box.X1) / 2, target.Y - (box.Y0 + box.Y1) / 2, 0);
                        SheetShared.MoveOnSheet(doc, created, delta);

                        // obstacle = the box at its new location
                        var nb = (X0: box.X0 + delta.X, Y0: box.Y0 + delta.Y, X1: box.X1 + delta.X, Y1: box.Y1 + delta.Y);
                        // A requested center is kept even when it lands on something, and the test
                        // uses zero gap.
                        if (!autoPlaced) fits = !obstacles.Any(o => Overlaps(nb, o, 0)); // a requested center is honoured — but flagged if it lands on something else
                        // Every placed item becomes an obstacle, including one flagged as
                        // overlapping, so later items avoid it.
                        obstacles.Add(nb);
                        if (!fits) overlapped++;
                        // Regenerates after the move so the placement description shows the final
                        // position.
                        doc.Regenerate();
                        JObject desc = SheetShared.PlacementJson(doc, created, sheet);
                        desc["autoPlaced"] = autoPlaced;
                        if (!fits) desc["overlaps"] = true;
                        placed.Add(desc);
                    }
                    var result = new JObject
                    {
                        ["sheetId"] = sheet.Id.GetIdValue(), ["sheetNumber"] = sheet.SheetNumber,
                        ["layoutRegion"] = SheetShared.Rect(rx0, ry0, rx1, ry1), ["layoutRegionSource"] = regionSource,
                        ["placedCount"] = placed.Count, ["placed"] = placed,
                    };
                    // Counts both auto-placed items that found no spot and requested centers that
                    // landed on something.
                    if (overlapped > 0) result["note"] = $"{overlapped} item(s) overlap something already on the sheet (no free space big enough, or the center you gave). Move them with edit_sheets op viewports, use a smaller view scale, or another sheet.";
                    // Added only when the region came from the title block outline.
                    if (regionSource == "titleBlock") result["layoutNote"] = "Auto-layout used the title block's whole outline less 1\"; it cannot see the title block's own info strip. get_view_image of the sheet shows the result; pass region to keep items clear of the strip.";
                    return result;
                });
            });
        }

        // detailNumber -> placementId of every viewport already on the sheet
        private static Dictionary<string, long> DetailNumbers(Document doc, ViewSheet sheet)
        {
            // Case-insensitive; when two viewports share a number, the later one's id wins.
            var map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (ElementId id in sheet.GetAllViewports())
            {
                string dn = (doc.GetElement(id) as Viewport)?.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString();
                // Viewports with no detail number, or an empty one, are left out.
                if (!string.IsNullOrEmpty(dn)) map[dn] = id.GetIdValue();
            }
            return map;
        }

        /// <summary>
        /// Builds one gathered problem entry, identifying the item by its index in `items` and its
        /// view.
        /// </summary>
        private static JObject Problem(int i, View v, string kind, string reason) => new JObject
        {
            ["index"] = i, ["viewId"] = v.Id.GetIdValue(), ["viewName"] = ViewToolsShared.NameOf(v), ["kind"] = kind, ["reason"] = reason,
        };

        /// <summary>
        /// The gap widens the test, and the comparisons are strict. With a.X1 = 1, gap = 1/24 and
        /// b.X0 = 1 + 1/24, the box b exactly clears the gap and no overlap is reported. With gap
        /// 0, boxes that only touch do not overlap.
        /// </summary>
        private static bool Overlaps((double X0, double Y0, double X1, double Y1) a, (double X0, double Y0, double X1, double Y1) b, double gap)
            => a.X0 < b.X1 + gap && b.X0 < a.X1 + gap && a.Y0 < b.Y1 + gap && b.Y0 < a.Y1 + gap;

        // First-fit free spot of size width*height (gap kept clear from everything already there), else null.
        private static XYZ FindSpot(double rx0, double ry0, double rx1, double ry1, double w, double h,
            List<(double X0, double Y0, double X1, double Y1)> obstacles, double gap)
        {
            // The size check lets an oversized item fail quickly instead of scanning every
            // candidate.
            if (w > rx1 - rx0 || h > ry1 - ry0) return null;          // bigger than the whole layout region — re-centered, flagged overlaps
            // `cy` is the candidate's top edge, moving down from the region top. `cx` is its left
            // edge, moving right from the region left. The 1e-9 tolerance stops floating-point
            // drift in the repeated steps from dropping the last row or column.
            for (double cy = ry1; cy - h >= ry0 - 1e-9; cy -= Step)   // top row first
                for (double cx = rx0; cx + w <= rx1 + 1e-9; cx += Step)
                {
                    // The candidate is laid out as (left, bottom, right, top), matching the
                    // obstacle tuples.
                    var cand = (cx, cy - h, cx + w, cy);
                    // The first candidate that clears every obstacle by the gap wins, which is the
                    // leftmost spot in the highest row that has room. Its center is returned.
                    if (!obstacles.Any(r => Overlaps(cand, r, gap))) return new XYZ(cx + w / 2, cy - h / 2, 0);
                }
            // Null means no spot in the scanned grid clears every obstacle by the gap.
            return null;
        }
    }
}
