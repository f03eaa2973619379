/*
 * Records an electrical panel's state in a Plan and later rebuilds that state on a replacement
 * panel. CapturePanel stores the panel name, the non-template schedule views that report this
 * panel, where those views sit on sheets, and each assigned circuit with its number, start slot,
 * type and lock state. MoveBranches then works from that Plan against the fresh panel and one of
 * its schedule views. It moves circuits across, shuffles them back into their recorded slots,
 * recreates spares and spaces that would not move, restores locks, and returns counts while
 * filling the caller's lost and warnings lists. ScheduleCell turns a slot number into a schedule
 * cell for both methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Replaces an element with a fresh instance on a new host. For an electrical panel, its
    /// schedules and circuits are captured first, and the circuits, spares and spaces are then moved
    /// onto the new panel and put back in their old slots with their slot locks.
    /// </summary>
    internal static partial class RehostElementsTool
    {
        private static void CapturePanel(Document doc, FamilyInstance fi, Plan p)
        {
            p.Feeds = true;
            p.PanelName = fi.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME)?.AsString();

            // Every panel schedule view in the document is checked. A view whose GetPanel throws
            // keeps a null id, so it fails the match and is skipped like any view for another
            // panel.
            foreach (PanelScheduleView psv in new FilteredElementCollector(doc).OfClass(typeof(PanelScheduleView)).Cast<PanelScheduleView>())
            {
                if (psv.IsTemplate) continue;
                ElementId panel = null;
                try { panel = psv.GetPanel(); } catch { /* no panel */ }
                if (panel != fi.Id) continue;

                ScheduleCap cap = new ScheduleCap { Id = psv.Id, Name = psv.Name };
                try { cap.TemplateId = psv.GetTemplate(); } catch { /* no template */ }
                p.Schedules.Add(cap);
            }

            // Sheet placements are gathered only when at least one schedule matched. Each
            // placement is tied to its captured schedule through ScheduleId and stores the owner
            // sheet, origin and the placement's own id value.
            if (p.Schedules.Count > 0)
                foreach (PanelScheduleSheetInstance si in new FilteredElementCollector(doc).OfClass(typeof(PanelScheduleSheetInstance)).Cast<PanelScheduleSheetInstance>())
                {
                    ScheduleCap cap = p.Schedules.FirstOrDefault(s => s.Id == si.ScheduleId);
                    if (cap != null) cap.Placements.Add((si.OwnerViewId, si.Origin, si.Id.GetIdValue()));
                }

            // Lock states are read from the first captured schedule only.
            PanelScheduleView first = p.Schedules.Count > 0 ? doc.GetElement(p.Schedules[0].Id) as PanelScheduleView : null;
            // A null MEPModel falls back to an empty set, so such an element yields no branches.
            foreach (ElectricalSystem es in fi.MEPModel?.GetAssignedElectricalSystems() ?? new HashSet<ElectricalSystem>())
            {
                BranchCap b = new BranchCap { Id = es.Id, Number = es.CircuitNumber, Slot = es.StartSlot, Type = es.CircuitType };
                // Locked is left unset when there is no schedule, the slot has no cell, or the
                // lock query throws. MoveBranches then leaves that slot's lock untouched.
                if (first != null && ScheduleCell(first, b.Slot, false, out int row, out int col))
                    try { b.Locked = first.IsSlotLocked(row, col); } catch { }
                p.Branches.Add(b);
            }
        }

        /// <summary>
        /// Gives the first row of the slot's cells and either its first or its last column. It
        /// returns false with both outputs at -1 when the slot has no cells or the lookup throws.
        /// </summary>
        private static bool ScheduleCell(PanelScheduleView psv, int slot, bool lastColumn, out int row, out int col)
        {
            row = col = -1;
            try
            {
                psv.GetCellsBySlotNumber(slot, out IList<int> rows, out IList<int> cols);
                if (rows == null || rows.Count == 0 || cols == null || cols.Count == 0) return false;
                row = rows[0]; col = lastColumn ? cols[cols.Count - 1] : cols[0];
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Points the iPanelId entry of the element's DMERT_DataLists storage from the old panel's id
        /// to the new one's.
        /// </summary>
        private static bool RestampPanelId(Element fresh, ElementId oldId, ElementId newId)
        {
            foreach (Guid guid in fresh.GetEntitySchemaGuids())
            {
                Schema schema = Schema.Lookup(guid);
                if (schema == null || schema.SchemaName != "DMERT_DataLists" || !schema.WriteAccessGranted()) continue;
                Field field = schema.GetField("ints");
                if (field == null) continue;
                Entity e = fresh.GetEntity(schema);
                if (!e.IsValid()) continue;
                // The entity is skipped unless its "ints" map holds iPanelId equal to the old id.
                // For example, a stored 1234 with old id 1234 is rewritten to the new id, but a
                // stored 999 is left alone.
                if (!(e.Get<IDictionary<string, int>>(field) is IDictionary<string, int> ints) || !ints.TryGetValue("iPanelId", out int id) || id != oldId.GetIntValue()) continue;
                // The changed dictionary is written back to the entity and the entity back to the
                // element, because changing the fetched map alone does not update the stored data.
                // Only the first matching schema is updated.
                ints["iPanelId"] = newId.GetIntValue(); e.Set(field, ints); fresh.SetEntity(e);
                return true;
            }
            return false;
        }

        private static JObject MoveBranches(Document doc, FamilyInstance fresh, Plan p, PanelScheduleView psv, JArray lost, List<string> warnings, ReferenceIndex refs)
        {
            HashSet<ElementId> moved = new HashSet<ElementId>();
            List<BranchCap> left = new List<BranchCap>();
            // A refusal for a real circuit throws and stops the whole method. A refused spare or
            // space is kept in left so it can be recreated in its slot further down.
            foreach (BranchCap b in p.Branches.OrderBy(b => b.Slot))
            {
                if (!(doc.GetElement(b.Id) is ElectricalSystem es)) continue;
                try { es.SelectPanel(fresh); moved.Add(b.Id); }
                catch (System.Exception ex)
                {
                    if (b.Type == CircuitType.Circuit)
                        throw new McpException(-32003,
                            $"Revit refused to move circuit {b.Number} ({b.Id.GetIdValue()}) to the new panel: {ex.Message}. Nothing was changed. " + ByHandRoute,
                            new JObject { ["kind"] = "BranchMoveFailed", ["elementId"] = p.Old, ["circuitId"] = b.Id.GetIdValue() });
                    left.Add(b);
                }
            }
            // Regenerating here lets StartSlot and the schedule cells reflect the new panel before
            // any slot is read.
            doc.Regenerate();

            // Put each moved circuit back in its own slot, in slot order so a later swap cannot undo
            // an earlier one. Each step's rows and columns are read again from the live schedule.
            for (int pass = 0; pass < 4; pass++)
            {
                bool changed = false;
                foreach (BranchCap b in p.Branches.Where(x => moved.Contains(x.Id)).OrderBy(x => x.Slot))
                {
                    // Circuits with no recorded slot, or already sitting in the right one, are
                    // left where they are.
                    if (!(doc.GetElement(b.Id) is ElectricalSystem es) || b.Slot <= 0 || es.StartSlot == b.Slot) continue;
                    // The source is the first column of the circuit's current slot and the target
                    // is the last column of the wanted slot.
                    if (!ScheduleCell(psv, es.StartSlot, false, out int r0, out int c0) || !ScheduleCell(psv, b.Slot, true, out int r1, out int c1)) continue;
                    // Free both cells before the move; the captured locks are put back below.
                    try { if (psv.IsSlotLocked(r0, c0)) psv.SetLockSlot(r0, c0, false); } catch { }
                    try { if (psv.IsSlotLocked(r1, c1)) psv.SetLockSlot(r1, c1, false); } catch { }
                    try
                    {
                        // A refused move leaves both cells unlocked. Only circuits with a captured
                        // lock state get a lock set again below.
                        if (!psv.CanMoveSlotTo(r0, c0, r1, c1)) continue;
                        psv.MoveSlotTo(r0, c0, r1, c1);
                        doc.Regenerate();
                        changed = true;
                    }
                    catch { /* tried again on the next pass, and reported in the result if it never sticks */ }
                }

                // The loop stops after the first pass that moves nothing. Otherwise it runs at
                // most four passes, and circuits still misplaced after that end up in outOfOrder.
                if (!changed) break;
            }

            JArray remade = new JArray();
            foreach (BranchCap b in left)
            {
                // From here on left holds only spares and spaces, since a refused circuit has
                // already thrown.
                if (b.Slot <= 0) { lost.Add(Lost(b, "Revit reported no slot for it on the old panel")); continue; }
                if (!ScheduleCell(psv, b.Slot, false, out int row, out int col)) { lost.Add(Lost(b, "the slot is not on the new panel's schedule")); continue; }

                ElementId at = null;
                try { at = psv.GetCircuitIdByCell(row, col); } catch { /* empty read is the answer */ }
                // A slot that is already taken is reported and not overwritten.
                if (at != null && at != ElementId.InvalidElementId)
                {
                    lost.Add(Lost(b, $"circuit {at.GetIdValue()} is in that slot"));
                    continue;
                }

                try
                {
                    // A Spare gets a spare and any other type gets a space. The new element's id
                    // is then read back from the same cell after regenerating.
                    if (b.Type == CircuitType.Spare) psv.AddSpare(row, col); else psv.AddSpace(row, col);
                    doc.Regenerate();
                    ElementId nid = psv.GetCircuitIdByCell(row, col);
                    Element made = nid == null ? null : doc.GetElement(nid);
                    Element old = doc.GetElement(b.Id);
                    if (made == null) { lost.Add(Lost(b, "Revit made nothing")); continue; }
                    // Parameters and storage entities are copied, and references are repointed
                    // from the old id to the new one, only while the old element still exists.
                    if (old != null)
                    {
                        List<string> ignored = new List<string>();
                        CopyParameters(old, made, true, ignored);
                        CopyEntities(old, made, lost, refs);
                        refs.Repoint(b.Id, nid, lost);
                    }
                    remade.Add(new JObject { ["oldId"] = b.Id.GetIdValue(), ["newId"] = nid.GetIdValue(), ["slot"] = b.Slot, ["type"] = b.Type.ToString() });
                    // Switching b.Id to the new id and adding it to moved lets the recreated spare
                    // or space be counted and have its lock restored in the final loop.
                    b.Id = nid; moved.Add(nid);
                }
                catch (System.Exception ex) { lost.Add(Lost(b, ex.Message)); }
            }

            // A moved circuit that is not back in its own slot (Revit took the first free one, out of
            // order) is reported rather than shuffled further; it is still on the panel.
            JArray outOfOrder = new JArray();
            List<string> noSlot = new List<string>();
            foreach (BranchCap b in p.Branches.Where(x => moved.Contains(x.Id)))
            {
                if (!(doc.GetElement(b.Id) is ElectricalSystem es)) continue;
                if (b.Slot <= 0) noSlot.Add($"{b.Number} ({b.Id.GetIdValue()}) is now in slot {es.StartSlot}");
                else if (es.StartSlot != b.Slot) outOfOrder.Add(new JObject { ["circuitId"] = b.Id.GetIdValue(), ["circuitNumber"] = es.CircuitNumber, ["was"] = b.Number, ["slot"] = es.StartSlot, ["wantedSlot"] = b.Slot });
                // The lock is written only when the captured state differs from the live one. A
                // failed read or write is ignored.
                if (b.Locked.HasValue && ScheduleCell(psv, es.StartSlot, false, out int r, out int c))
                    try { if (psv.IsSlotLocked(r, c) != b.Locked.Value) psv.SetLockSlot(r, c, b.Locked.Value); }
                    catch { }
            }

            if (outOfOrder.Count > 0)
                lost.Add(new JObject
                {
                    ["kind"] = "slots",
                    ["circuits"] = outOfOrder,
                    ["detail"] = "These circuits are on the new panel but Revit would not put them back in their old slots; move each with edit_circuits op move (slot)."
                });
            if (noSlot.Count > 0)
                warnings.Add("Revit reported no slot on the old panel for circuit(s) " + string.Join("; ", noSlot) + ", so they were left where it put them on the new panel; check the schedule (list_panel_slots) and move any with edit_circuits op move (slot).");

            // slotsKept is the moved count minus the out-of-order and no-slot entries. For
            // example, 10 moved with 2 out of order and 1 without a slot gives 7.
            JObject o = new JObject
            {
                ["circuits"] = p.Branches.Count(b => b.Type == CircuitType.Circuit && moved.Contains(b.Id)),
                ["spares"] = p.Branches.Count(b => b.Type == CircuitType.Spare && moved.Contains(b.Id)),
                ["spaces"] = p.Branches.Count(b => b.Type == CircuitType.Space && moved.Contains(b.Id)),
                ["slotsKept"] = p.Branches.Count(b => moved.Contains(b.Id)) - outOfOrder.Count - noSlot.Count
            };
            // The "remade" key appears only when at least one spare or space was recreated.
            if (remade.Count > 0) o["remade"] = remade;
            return o;
        }
    }
}
