/*
 * Captures what a panel feeds before it is replaced, and later moves that load onto the new panel
 * instance. CapturePanel records the panel's schedule views, with their templates and sheet
 * placements, and its assigned branch systems, with number, start slot, type and the slot lock
 * read from the first schedule. MoveBranches reassigns those systems to the new panel and runs
 * repeated slot moves in the given schedule to bring each back to its captured start slot. It then
 * recreates spares and spaces whose reassignment threw, restores locks and returns a summary.
 * ScheduleCell turns a slot number into a schedule cell for both sides, and RestampPanelId
 * rewrites a panel id kept in extensible storage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Re-hosts electrical elements. This part captures what a panel fed
    /// (its schedules, their sheet placements and its circuits) and moves
    /// those circuits onto the new panel.
    /// </summary>
    internal static partial class RehostElementsTool
    {
        /// <summary>
        /// Records the panel's name, every panel schedule of the element with
        /// its template and sheet placements, and the circuits assigned to it
        /// with their numbers, slots, types and slot locks.
        /// </summary>
        private static void CapturePanel(Document doc, FamilyInstance fi, Plan p)
        {
            // Feeds is set before any schedule or circuit is looked for, so it is true even for a
            // panel that has neither.
            p.Feeds = true;
            p.PanelName = fi.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME)?.AsString();
            foreach (PanelScheduleView psv in new FilteredElementCollector(doc)
                         .OfClass(typeof(PanelScheduleView)))
            {
                // Templates are skipped, and so is any null entry.
                if (psv == null || psv.IsTemplate)
                    continue;
                ElementId panel = null;
                // A GetPanel call that throws leaves panel null, so that schedule fails the
                // comparison and is treated as belonging to another panel.
                try { panel = psv.GetPanel(); } catch { }
                if (panel != fi.Id)
                    continue;
                var cap = new ScheduleCap { Id = psv.Id, Name = psv.Name };
                // A template lookup that throws leaves TemplateId at its default, and the schedule
                // is still captured.
                try { cap.TemplateId = psv.GetTemplate(); } catch { }
                p.Schedules.Add(cap);
            }
            // Sheet instances are scanned only when a schedule was captured. Each instance whose
            // ScheduleId matches one adds its sheet view, origin and own id value to that
            // schedule's placements.
            if (p.Schedules.Count > 0)
                foreach (PanelScheduleSheetInstance si in new FilteredElementCollector(doc)
                             .OfClass(typeof(PanelScheduleSheetInstance)))
                {
                    ScheduleCap cap = p.Schedules.FirstOrDefault(s => s.Id == si.ScheduleId);
                    if (cap != null)
                        cap.Placements.Add((si.OwnerViewId, si.Origin, DmExtensions.GetIdValue(si.Id)));
                }
            // Slot locks are read only from the first captured schedule. With no schedule, Locked
            // stays unset on every branch, and MoveBranches then leaves their locks alone.
            PanelScheduleView firstSchedule = p.Schedules.Count > 0
                ? doc.GetElement(p.Schedules[0].Id) as PanelScheduleView : null;
            // A null MEPModel falls back to an empty set, so no branches are recorded.
            foreach (ElectricalSystem sys in fi.MEPModel?.GetAssignedElectricalSystems()
                         ?? new HashSet<ElectricalSystem>())
            {
                var cap = new BranchCap { Id = sys.Id, Number = sys.CircuitNumber,
                    Slot = sys.StartSlot, Type = sys.CircuitType };
                // The lock is read at the first column of the slot's cells.
                if (firstSchedule != null && ScheduleCell(firstSchedule, cap.Slot, false, out int row, out int col))
                    try { cap.Locked = firstSchedule.IsSlotLocked(row, col); } catch { }
                p.Branches.Add(cap);
            }
        }

        /// <summary>
        /// The row and column of the schedule cell that shows a slot: the
        /// first of its columns, or the last when lastColumn is set. False
        /// when the schedule does not show the slot.
        /// </summary>
        private static bool ScheduleCell(PanelScheduleView psv, int slot, bool lastColumn,
            out int row, out int col)
        {
            // Both outs are set to -1 before the try, so every false return leaves them at -1.
            row = col = -1;
            try
            {
                psv.GetCellsBySlotNumber(slot, out IList<int> rows, out IList<int> cols);
                if (rows == null || rows.Count == 0 || cols == null || cols.Count == 0)
                    return false;
                row = rows[0];
                // Example: a slot shown in row 5 across columns 2 to 4 gives (5,2), or (5,4) when
                // lastColumn is set.
                col = lastColumn ? cols[cols.Count - 1] : cols[0];
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Re-points the panel id stamped in the element's writable DMERT
        /// data list from the old panel to the new one. True when a stamp
        /// naming the old panel was changed.
        /// </summary>
        private static bool RestampPanelId(Element fresh, ElementId oldId, ElementId newId)
        {
            foreach (Guid guid in fresh.GetEntitySchemaGuids())
            {
                Schema schema = Schema.Lookup(guid);
                // Only a schema named DMERT_DataLists that grants write access, and has an "ints"
                // field, is considered.
                if (schema == null || schema.SchemaName != "DMERT_DataLists" || !schema.WriteAccessGranted())
                    continue;
                Field field = schema.GetField("ints");
                if (field == null)
                    continue;
                Entity entity = fresh.GetEntity(schema);
                if (!entity.IsValid())
                    continue;
                IDictionary<string, int> ints = entity.Get<IDictionary<string, int>>(field);
                // An entry with no iPanelId, or one holding another panel's id, is left untouched.
                if (ints == null || !ints.TryGetValue("iPanelId", out int stamped) ||
                    stamped != DmExtensions.GetIntValue(oldId))
                    continue;
                ints["iPanelId"] = DmExtensions.GetIntValue(newId);
                // The edited dictionary is written back through Set and SetEntity. The method
                // returns after the first matching schema, so at most one stamp changes.
                entity.Set<IDictionary<string, int>>(field, ints);
                fresh.SetEntity(entity);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves the captured branches onto the new panel and tries to put
        /// each back in its old slot, recreates spares and spaces whose move
        /// failed, restores slot locks, and reports what could not be kept.
        /// A circuit Revit refuses to move stops the whole run.
        /// </summary>
        private static JObject MoveBranches(Document doc, FamilyInstance fresh,
            Plan p, PanelScheduleView psv, JArray lost,
            List<string> warnings, ReferenceIndex refs)
        {
            // moved collects ids of systems now on the new panel. failed collects spares and
            // spaces whose reassignment threw.
            var moved = new HashSet<ElementId>();
            var failed = new List<BranchCap>();
            foreach (BranchCap b in p.Branches.OrderBy(b => b.Slot))
            {
                // A branch whose system no longer exists lands in neither set, so it is not
                // counted in the result.
                if (!(doc.GetElement(b.Id) is ElectricalSystem sys))
                    continue;
                try
                {
                    sys.SelectPanel(fresh);
                    moved.Add(b.Id);
                }
                catch (Exception e)
                {
                    // A real circuit that cannot be reassigned aborts the whole run. Any other
                    // type is queued in failed for recreation.
                    if (b.Type == CircuitType.Circuit)
                        throw new McpException(-32003, string.Format(
                                "Revit refused to move circuit {0} ({1}) to the new panel: {2}. Nothing was changed. ",
                                b.Number, DmExtensions.GetIdValue(b.Id), e.Message) + ByHandRoute,
                            new JObject { ["kind"] = "BranchMoveFailed", ["elementId"] = p.Old,
                                ["circuitId"] = DmExtensions.GetIdValue(b.Id) });
                    failed.Add(b);
                }
            }
            // Regenerating lets StartSlot report the position each system now has on the new
            // panel.
            doc.Regenerate();
            // Up to four passes are made, each trying every moved branch not yet in its captured
            // slot, so a branch blocked in one pass is retried after others have moved. A pass
            // that moves nothing ends the loop.
            for (int pass = 0; pass < 4; pass++)
            {
                bool justMoved = false;
                foreach (BranchCap b in p.Branches.Where(x => moved.Contains(x.Id)).OrderBy(x => x.Slot))
                {
                    // Branches with no captured slot, or already in place, need no move.
                    if (!(doc.GetElement(b.Id) is ElectricalSystem sys) || b.Slot <= 0 || sys.StartSlot == b.Slot)
                        continue;
                    // The source is the first column of the current slot and the target is the
                    // last column of the wanted slot.
                    if (!ScheduleCell(psv, sys.StartSlot, false, out int atRow, out int atCol) ||
                        !ScheduleCell(psv, b.Slot, true, out int toRow, out int toCol))
                        continue;
                    try
                    {
                        // Locks on both cells are cleared so the move is not blocked. Captured
                        // lock states are put back at the end.
                        if (psv.IsSlotLocked(atRow, atCol)) psv.SetLockSlot(atRow, atCol, false);
                    }
                    catch { }
                    try
                    {
                        if (psv.IsSlotLocked(toRow, toCol)) psv.SetLockSlot(toRow, toCol, false);
                    }
                    catch { }
                    try
                    {
                        // A move the schedule refuses, or that throws, leaves the branch for the
                        // next pass.
                        if (!psv.CanMoveSlotTo(atRow, atCol, toRow, toCol))
                            continue;
                        psv.MoveSlotTo(atRow, atCol, toRow, toCol);
                        // Regenerating after each move keeps the next branch's StartSlot current.
                        doc.Regenerate();
                        justMoved = true;
                    }
                    catch { }
                }
                if (!justMoved)
                    break;
            }
            var remade = new JArray();
            foreach (BranchCap b in failed)
            {
                // Each failed spare or space is recreated in its captured slot unless it had no
                // slot, the slot is not on this schedule, or another circuit already sits there.
                if (!(b.Slot > 0))
                {
                    lost.Add(Report(b, "Revit reported no slot for it on the old panel"));
                    continue;
                }
                if (!ScheduleCell(psv, b.Slot, false, out int slotRow, out int slotCol))
                {
                    lost.Add(Report(b, "the slot is not on the new panel's schedule"));
                    continue;
                }
                ElementId occupant = null;
                try { occupant = psv.GetCircuitIdByCell(slotRow, slotCol); } catch { }
                if (occupant != null && occupant != ElementId.InvalidElementId)
                {
                    lost.Add(Report(b, "circuit " + DmExtensions.GetIdValue(occupant) + " is in that slot"));
                    continue;
                }
                try
                {
                    // Any type other than Spare is recreated as a space.
                    if (b.Type == CircuitType.Spare) psv.AddSpare(slotRow, slotCol);
                    else psv.AddSpace(slotRow, slotCol);
                    doc.Regenerate();
                    // The new element is found by reading the cell back after regenerating.
                    ElementId childId = psv.GetCircuitIdByCell(slotRow, slotCol);
                    var carrier = childId == null ? null : doc.GetElement(childId);
                    var old = doc.GetElement(b.Id);
                    if (carrier == null)
                    {
                        lost.Add(Report(b, "Revit made nothing"));
                        continue;
                    }
                    // When the old element still exists, its parameters and storage entities are
                    // copied to the new one, and references to the old id are repointed.
                    if (old != null)
                    {
                        var leftover = new List<string>();
                        CopyParameters(old, carrier, true, leftover);
                        CopyEntities(old, carrier, lost, refs);
                        refs.Repoint(b.Id, childId, lost);
                    }
                    remade.Add(new JObject { ["oldId"] = DmExtensions.GetIdValue(b.Id),
                        ["newId"] = DmExtensions.GetIdValue(childId), ["slot"] = b.Slot,
                        ["type"] = b.Type.ToString() });
                    // Swapping in the new id lets the summary count the recreated branch and
                    // restore its lock.
                    b.Id = childId;
                    moved.Add(childId);
                }
                catch (Exception e) { lost.Add(Report(b, e.Message)); }
            }
            var miss = new JArray();
            var wrongSlot = new List<string>();
            foreach (BranchCap b in p.Branches.Where(x => moved.Contains(x.Id)))
            {
                if (!(doc.GetElement(b.Id) is ElectricalSystem sys))
                    continue;
                // A branch with no captured slot goes to the warning list. One away from its
                // captured slot is listed in miss.
                if (!(b.Slot > 0))
                    wrongSlot.Add(string.Format("{0} ({1}) is now in slot {2}",
                        b.Number, DmExtensions.GetIdValue(b.Id), sys.StartSlot));
                else if (sys.StartSlot != b.Slot)
                    miss.Add(new JObject { ["circuitId"] = DmExtensions.GetIdValue(b.Id),
                        ["circuitNumber"] = sys.CircuitNumber, ["was"] = b.Number,
                        ["slot"] = sys.StartSlot, ["wantedSlot"] = b.Slot });
                // The lock is restored only when one was captured, at the first column of the
                // current slot, and only if it differs.
                if (b.Locked != null && ScheduleCell(psv, sys.StartSlot, false, out int cr, out int cc))
                    try
                    {
                        if (psv.IsSlotLocked(cr, cc) != b.Locked.Value)
                            psv.SetLockSlot(cr, cc, b.Locked.Value);
                    }
                    catch { }
            }
            // All slot misses become one "slots" entry in lost.
            if (miss.Count > 0)
                lost.Add(new JObject { ["kind"] = "slots", ["circuits"] = miss, ["detail"] =
                    "These circuits are on the new panel but Revit would not " +
                    "put them back in their old slots; move each with " +
                    "edit_circuits op move (slot)." });
            if (wrongSlot.Count > 0)
                warnings.Add("Revit reported no slot on the old panel for circuit(s) " +
                    string.Join("; ", wrongSlot) + ", so they were left where it put " +
                    "them on the new panel; check the schedule (list_panel_slots) and " +
                    "move any with edit_circuits op move (slot).");
            // slotsKept is the moved count less misses and unslotted branches. For example, 10
            // moved, 2 misses and 1 with no captured slot give 7.
            var result = new JObject { ["circuits"] = p.Branches.Count(b => b.Type == CircuitType.Circuit && moved.Contains(b.Id)),
                ["spares"] = p.Branches.Count(b => b.Type == CircuitType.Spare && moved.Contains(b.Id)),
                ["spaces"] = p.Branches.Count(b => b.Type == CircuitType.Space && moved.Contains(b.Id)),
                ["slotsKept"] = p.Branches.Count(b => moved.Contains(b.Id)) - miss.Count - wrongSlot.Count };
            // remade is added only when something was recreated.
            if (remade.Count > 0) result["remade"] = remade;
            return result;
        }
    }
}
