/*
 * Checks a batch of up to 200 edits to placements already on sheets, then applies them in one
 * write scope and returns the resulting placement of each. A first pass resolves every entry to a
 * viewport, schedule or panel schedule instance. It refuses fields that kind lacks and looks up
 * referenced viewport types and sheets, so a bad entry fails with -32602 before anything is
 * written. The second pass handles each entry in order: removal, a sheet move done by
 * delete-and-recreate, type, detail number and rotation, then an absolute or relative move and
 * label settings. It ends with a check that a viewport really ended up where it was sent.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

// edit_viewports - the one way to change what is already on a sheet: where a
// view sits (re-centre or nudge), which viewport type it uses, its detail
// number, and its label. Rejected fields (no silent successes):
//   center + moveBy (the centre is absolute, the nudge relative)
//   viewportTypeId / detailNumber on a schedule, and rotation on a panel schedule
//   labelOffset / labelLineLength / clearSavedPosition off a viewport

namespace ZallaNix.MCP.Tools
{
    internal static class EditViewportsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null request is refused before anything is sent to Revit.
            if (args == null)
                throw new McpException(-32602, "request is required.");
            var itemsToken = args["edits"];
            // A missing value, a non-array and an empty array all get the same error.
            if (!(itemsToken is JArray items) || items.Count == 0)
                throw new McpException(-32602,
                    "edits is required: [{placementId, center?, moveBy?, viewportTypeId?, detailNumber?, rotation?, sheetId?, labelOffset?, labelLineLength?, clearSavedPosition?, remove?}, ...].");
            // A batch of 201 is refused here, before any element lookup.
            if (items.Count > 200)
                throw new McpException(-32602, "edits: at most 200 per call.");

            // Both passes run inside the dispatcher, because every document read and write below
            // needs the Revit API context it supplies.
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var target = DocumentTarget.Resolve(uiapp, args);
                var doc = target.Document;

                // First pass, materialised by ToList so every entry is checked before the write
                // scope opens: a bad edits[5] stops the call before edits[0] is touched; i only
                // feeds the error paths.
                var edits = items.Select((t, i) =>
                {
                    if (!(t is JObject o))
                        throw new McpException(-32602, $"edits[{i}] must be an object.");
                    // A missing or null placementId throws; the id is converted to an ElementId
                    // for the lookup.
                    long placementId = o.Value<long?>("placementId")
                        ?? throw new McpException(-32602, $"edits[{i}].placementId is required (describe_sheet lists them).");
                    var elem = doc.GetElement(placementId.MakeElementId());
                    // An unknown id gives a null element, which fails all three type tests and is
                    // reported as NotAPlacement.
                    if (!(elem is Viewport) && !(elem is ScheduleSheetInstance) && !(elem is PanelScheduleSheetInstance))
                        throw new McpException(-32602, $"edits[{i}].placementId {placementId} is not a viewport or a schedule on a sheet.",
                            new JObject { ["kind"] = "NotAPlacement" });
                    // viewportTypeId / detailNumber only exist on viewports, and a
                    // panel schedule has no rotation either; they are rejected
                    // instead of being silently dropped.
                    if (elem is ScheduleSheetInstance && (o["viewportTypeId"] != null || o["detailNumber"] != null))
                        throw new McpException(-32602,
                            $"edits[{i}]: a schedule has no viewport type or detail number.");
                    // Panel schedules also lose rotation, which plain schedules accept.
                    if (elem is PanelScheduleSheetInstance &&
                        (o["viewportTypeId"] != null || o["detailNumber"] != null || o["rotation"] != null))
                        throw new McpException(-32602,
                            $"edits[{i}]: a panel schedule has no viewport type, detail number or rotation.",
                            new JObject { ["kind"] = "NotAViewport" });
                    // center is an absolute target and moveBy a relative offset, so they cannot be
                    // combined.
                    if (o["center"] != null && o["moveBy"] != null)
                        throw new McpException(-32602,
                            $"edits[{i}]: pass center OR moveBy, not both.");
                    // A schedule has no box and no label: a viewport-only field
                    // on it is named, not dropped.
                    if (!(elem is Viewport) &&
                        (o["labelOffset"] != null || o["labelLineLength"] != null ||
                         o["labelLineLengthFeet"] != null || o["labelLineLengthMeters"] != null ||
                         o["clearSavedPosition"] != null))
                        throw new McpException(-32602,
                            $"edits[{i}]: labelOffset, labelLineLength and clearSavedPosition apply to a viewport, and placementId {placementId} is a schedule.",
                            new JObject { ["kind"] = "NotAViewport" });
                    // Resolve target ids before the transaction, so a typo fails
                    // with -32602 instead of mid-edit.
                    if (o["viewportTypeId"] != null)
                        SheetShared.RequireViewportType(doc, o.Value<long>("viewportTypeId"), $"edits[{i}].viewportTypeId");
                    if (o["sheetId"] != null)
                        SheetShared.RequireSheet(doc, o.Value<long>("sheetId"), $"edits[{i}].sheetId");
                    // Each raw edit is paired with its already resolved element, so the second
                    // pass does not look it up again.
                    return (o, elem);
                }).ToList();

                // All entries share one write named "Edit viewports"; the messages below that say
                // nothing was changed rely on a throw inside it undoing earlier entries too.
                return McpWriteScope.Write(uiapp, doc, "Edit viewports", () =>
                {
                    var done = new JArray();
                    foreach (var (o, item) in edits)
                    {
                        var elem = item;
                        long placementId = elem.Id.GetIdValue();

                        // remove takes precedence: any other fields on the same entry are ignored
                        // and only the removal is reported.
                        if ((bool?)o["remove"] == true)
                        {
                            doc.Delete(elem.Id);
                            done.Add(new JObject { ["placementId"] = placementId, ["removed"] = true });
                            continue;
                        }

                        // Placements live on a sheet, so the owner view is read as a ViewSheet; it
                        // is used for the outline and the result.
                        var owner = (ViewSheet)doc.GetElement(elem.OwnerViewId);

                        // Move to another sheet: delete and recreate on the target.
                        if (o["sheetId"] != null && o.Value<long>("sheetId") != owner.Id.GetIdValue())
                        {
                            // The sheet was already checked in the first pass; this fetches the
                            // ViewSheet itself.
                            var target = SheetShared.RequireSheet(doc, o.Value<long>("sheetId"), "sheetId");
                            if (elem is Viewport old)
                            {
                                // Everything needed to rebuild the viewport is read before the
                                // delete, since the old element is gone afterwards.
                                var viewId = old.ViewId;
                                var center = old.GetBoxCenter();
                                var typeId = old.GetTypeId();
                                var rotation = old.Rotation;
                                // The detail number is carried over; if it is already
                                // used on the target sheet, the call is refused with
                                // the clash named.
                                string detailNumber = old.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString();
                                // Deleting and regenerating first means the view is no longer
                                // placed when Viewport.Create puts it on the target sheet.
                                doc.Delete(old.Id);
                                doc.Regenerate();
                                // The copy is created at the old centre, then given the old type
                                // and rotation.
                                var moved = Viewport.Create(doc, target.Id, viewId, center);
                                moved.ChangeTypeId(typeId);
                                // Carry rotation, or a heading change is lost on a move.
                                moved.Rotation = rotation;
                                // Type and rotation can change the box, so after regenerating, the
                                // old centre is applied again to the box itself.
                                doc.Regenerate();
                                moved.SetBoxCenter(center);
                                if (!string.IsNullOrEmpty(detailNumber) && o["detailNumber"] == null)
                                {
                                    try { SheetShared.SetDetailNumber(moved, detailNumber); }
                                    catch (McpException e) when (e.ErrorData is JObject d &&
                                                                 (string)d["kind"] == "DetailNumberInUse")
                                    {
                                        // Abort the whole call, so the delete and create
                                        // above roll back with it.
                                        throw new McpException(-32602,
                                            $"edits: placementId {placementId} cannot move to sheet {target.SheetNumber} keeping its detail number '{detailNumber}': " +
                                            $"placementId {d["placementId"]} already uses it there. Pass detailNumber with the move to renumber it. Nothing was changed.",
                                            new JObject
                                            {
                                                ["kind"] = "DetailNumberInUse",
                                                ["placementId"] = placementId,
                                                ["sheetId"] = target.Id.GetIdValue(),
                                                ["usedByPlacementId"] = d["placementId"],
                                            });
                                    }
                                }
                                // Later steps act on the new viewport, whose different id triggers
                                // previousPlacementId in the result.
                                elem = moved;
                            }
                            else if (elem is PanelScheduleSheetInstance pss)
                            {
                                // A panel schedule has no rotation; its origin is
                                // carried over to the new sheet.
                                var scheduleId = pss.ScheduleId;
                                // The panel schedule keeps its Origin; it has no rotation to
                                // carry.
                                var origin = pss.Origin;
                                doc.Delete(pss.Id);
                                var moved = PanelScheduleSheetInstance.Create(doc, scheduleId, target);
                                moved.Origin = origin;
                                elem = moved;
                            }
                            else
                            {
                                var ss = (ScheduleSheetInstance)elem;
                                var scheduleId = ss.ScheduleId;
                                // A schedule is recreated at its old Point and given its old
                                // rotation.
                                var center = ss.Point;
                                var rotation = ss.Rotation;
                                doc.Delete(ss.Id);
                                var moved = ScheduleSheetInstance.Create(doc, target.Id, scheduleId, center);
                                moved.Rotation = rotation;
                                elem = moved;
                            }
                            // The result and the outline lookup must now use the target sheet.
                            owner = target;
                        }

                        // The casts here are sound because the first pass refused viewportTypeId
                        // and detailNumber on anything but a viewport.
                        if (o["viewportTypeId"] != null)
                            ((Viewport)elem).ChangeTypeId(o.Value<long>("viewportTypeId").MakeElementId());
                        if (o["detailNumber"] != null)
                            SheetShared.SetDetailNumber((Viewport)elem, o.Value<string>("detailNumber"));
                        if (o["rotation"] != null)
                        {
                            // Panel schedules were refused rotation earlier, so the else branch
                            // only ever sees a ScheduleSheetInstance.
                            var rot = SheetShared.ParseRotation(o.Value<string>("rotation"));
                            if (elem is Viewport vp) vp.Rotation = rot;
                            else ((ScheduleSheetInstance)elem).Rotation = rot;
                        }
                        // Clear BEFORE the move: Saved Position is a saved location
                        // that holds the viewport back on later regenerates.
                        if ((bool?)o["clearSavedPosition"] == true && elem is Viewport cv)
                            SheetShared.ClearSavedPosition(cv);

                        // Regenerating here makes the box centre read below reflect the type,
                        // rotation and Saved Position changes.
                        doc.Regenerate();

                        XYZ actualMove = null;
                        // What "where it was" means for verification: the box
                        // centre before the move, for a viewport only.
                        XYZ originalCenter = (elem as Viewport)?.GetBoxCenter();
                        // center is turned into a delta from the current centre: a box at (1.0,
                        // 0.5) sent to (1.2, 0.5) gives a delta of (0.2, 0, 0).
                        if (o["center"] is JObject centerAt)
                        {
                            var target = ArgParse.ReadPoint(centerAt, "center", true, 0d, false);
                            // For a schedule, the placed position is the centre of
                            // its outline on the sheet, not the insertion point.
                            XYZ boxAt;
                            if (elem is Viewport bv)
                                boxAt = bv.GetBoxCenter();
                            else
                            {
                                var ob = SheetShared.SheetBox(elem, owner);
                                if (!ob.HasValue)
                                    throw new McpException(-32000, "Could not read the schedule's outline on the sheet.");
                                // The outline tuple is averaged into its midpoint: (0, 0, 2, 1)
                                // gives (1, 0.5).
                                boxAt = new XYZ((ob.Value.Item1 + ob.Value.Item3) / 2, (ob.Value.Item2 + ob.Value.Item4) / 2, 0);
                            }
                            // Z is dropped, so a move always stays in the sheet plane.
                            var delta = new XYZ(target.X - boxAt.X, target.Y - boxAt.Y, 0);
                            actualMove = delta;
                            SheetShared.MoveOnSheet(doc, elem, delta);
                        }
                        else if (o["moveBy"] is JObject by)
                        {
                            // A moveBy Z component is read but also dropped.
                            var delta = ArgParse.ReadVector(by, "moveBy", true, true);
                            actualMove = new XYZ(delta.X, delta.Y, 0);
                            SheetShared.MoveOnSheet(doc, elem, actualMove);
                        }
                        if (elem is Viewport vpl)
                        {
                            // Label settings only reach viewports; the first pass refused them on
                            // schedules.
                            if (o["labelOffset"] is JObject lo)
                                vpl.LabelOffset = ArgParse.ReadPoint(lo, "labelOffset", true, 0d, true);
                            // labelLineLength may come as one of the named variants the first pass
                            // also checks; 0 is accepted, a negative value throws.
                            var len = ArgParse.ReadNamedLength(o, "labelLineLength");
                            if (len.HasValue)
                            {
                                if (len.Value < 0) throw new McpException(-32602, "labelLineLength must be 0 or more.");
                                vpl.LabelLineLength = len.Value;
                            }
                        }

                        // A second regenerate lets the viewport settle, so the centre compared
                        // next is where Revit left it.
                        doc.Regenerate();

                        // A move that did not take is not a success: a Saved
                        // Position left on the viewport, a pin or a constraint
                        // can put it back. A move by zero is no move, so
                        // there is nothing to check.
                        if (actualMove != null && originalCenter != null && !actualMove.IsZeroLength()
                            && elem is Viewport vpm
                            && vpm.GetBoxCenter().DistanceTo(originalCenter + actualMove) > 1e-4)
                        {
                            // Reached when the settled centre is more than 1e-4 from original plus
                            // move. A viewport at (1.0, 0.5) moved by (0.2, 0, 0) must land near
                            // (1.2, 0.5); if it is still at (1.0, 0.5), the gap of 0.2 fails.
                            var saved = SheetShared.SavedPosition(vpm);
                            bool pinned = false;
                            // If reading Pinned throws, the viewport is treated as not pinned.
                            try { pinned = vpm.Pinned; } catch { }
                            // The cause is picked in a fixed order: Saved Position first, then
                            // pin, then a generic constraint message; kind follows the same order.
                            string why = saved != null
                                ? $"its Saved Position '{saved.Value<string>("name")}' holds it there. Pass clearSavedPosition:true with the move to clear it (Revit's Saved Position parameter, set to none)"
                                : pinned
                                    ? "it is pinned. Unpin it in Revit (Modify > Unpin), then move it again"
                                    : "Revit put it back (a constraint or the view's crop may hold it)";
                            throw new McpException(-32003,
                                $"Viewport {placementId} ('{ViewToolsShared.NameOf(doc.GetElement(vpm.ViewId))}') did not move: {why}. Nothing was changed.",
                                new JObject
                                {
                                    ["kind"] = saved != null ? "ViewportHeldBySavedPosition" : pinned ? "ViewportPinned" : "ViewportDidNotMove",
                                    ["placementId"] = placementId,
                                    ["savedPosition"] = saved,
                                });
                        }

                        // The result is built from the final element and sheet, so a moved
                        // placement reports its new sheet.
                        var jo = SheetShared.PlacementJson(doc, elem, owner);
                        jo["sheetId"] = owner.Id.GetIdValue();
                        jo["sheetNumber"] = owner.SheetNumber;
                        // Only a sheet move recreates the element, so only moved placements carry
                        // previousPlacementId.
                        if (elem.Id.GetIdValue() != placementId) jo["previousPlacementId"] = placementId;
                        done.Add(jo);
                    }
                    // count includes removed entries, which appear as their short removed records.
                    return new JObject { ["count"] = done.Count, ["placements"] = done };
                });
            });
        }
    }
}
