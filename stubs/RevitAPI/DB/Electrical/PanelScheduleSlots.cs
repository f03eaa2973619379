// Stand-in for a panel schedule's slots (PanelScheduleView.CreateInstanceView, GetPanel, GetTemplate, GetCellsBySlotNumber,
// GetCircuitIdByCell, slot locks, MoveSlotTo, AddSpare, AddSpace): the schedule of a panel shows one row per slot in its
// first column; what a slot holds is read off the circuits, spares and spaces the panel feeds.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Electrical
{
    public partial class PanelScheduleView
    {
        ElementId _panel = ElementId.InvalidElementId, _template = ElementId.InvalidElementId;
        HashSet<int> _locked = new HashSet<int>();

        public static PanelScheduleView CreateInstanceView(Document document, ElementId panelId) =>
            CreateInstanceView(document, ElementId.InvalidElementId, panelId);

        public static PanelScheduleView CreateInstanceView(Document document, ElementId templateId, ElementId panelId)
        {
            if (!(document.GetElement(panelId) is FamilyInstance panel) || panel.Category?.BuiltInCategory != BuiltInCategory.OST_ElectricalEquipment)
                throw new Autodesk.Revit.Exceptions.ArgumentException("panelId is not an electrical panel.");
            templateId ??= ElementId.InvalidElementId;
            if (templateId != ElementId.InvalidElementId && !(document.GetElement(templateId) is PanelScheduleView t && t.IsPanelScheduleTemplate()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("templateId is not a panel schedule template.");
            var view = new PanelScheduleView { _panel = panelId, _template = templateId };
            document.Add(view);
            string name = panel.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME)?.AsString();
            if (string.IsNullOrEmpty(name)) name = panel.Symbol?.Name ?? "Panel";
            string unique = name; int n = 1;
            while (document.Elements.Values.OfType<PanelScheduleView>().Any(v => v != view && v.Name == unique)) unique = name + " " + ++n;
            view.InitName(unique);
            return view;
        }

        public ElementId GetPanel() => _panel;
        public ElementId GetTemplate() => _template;
        internal override bool DependsOn(Element other) => base.DependsOn(other) || other.Id == _panel;

        IEnumerable<ElectricalSystem> Fed() =>
            Document.Elements.Values.OfType<ElectricalSystem>().Where(s => s.BaseEquipment?.Id == _panel);

        int NumberOfSlots => Fed().SelectMany(s => s.Slots).DefaultIfEmpty(0).Max() is int top && top > 42 ? top : 42;

        // The slot a cell shows, or 0.
        int SlotAt(int row, int col) => col == 1 && row >= 1 && row <= NumberOfSlots ? row : 0;

        /// <summary>
        /// Slot n is always shown in exactly one cell, at row n of column 1, whatever the template.
        /// In Revit, which cells a slot occupies depends on the schedule's template layout. Code
        /// that finds cells through this method and GetCircuitIdByCell keeps working here, but
        /// fixed row and column numbers will not match a real schedule.
        /// </summary>
        public void GetCellsBySlotNumber(int nSlotNumber, out IList<int> RowArr, out IList<int> ColArr)
        {
            bool shown = SlotAt(nSlotNumber, 1) > 0;
            RowArr = shown ? new List<int> { nSlotNumber } : new List<int>();
            ColArr = shown ? new List<int> { 1 } : new List<int>();
        }

        public ElementId GetCircuitIdByCell(int nRow, int nCol)
        {
            int slot = SlotAt(nRow, nCol);
            return Fed().FirstOrDefault(s => s.Slots.Contains(slot))?.Id ?? ElementId.InvalidElementId;
        }

        public bool IsSlotLocked(int nRow, int nCol) => _locked.Contains(SlotAt(nRow, nCol));

        public void SetLockSlot(int nRow, int nCol, bool bLock)
        {
            int slot = SlotAt(nRow, nCol);
            if (slot == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The cell shows no slot.");
            var old = _locked.ToHashSet();
            Document.Changed(this, () => _locked = old);
            _locked = _locked.ToHashSet();
            if (bLock) _locked.Add(slot); else _locked.Remove(slot);
        }

        // A circuit moves to slots that are shown, free of other circuits and unlocked, from a slot that is not locked.
        public bool CanMoveSlotTo(int nSourceRow, int nSourceCol, int nDestRow, int nDestCol)
        {
            int from = SlotAt(nSourceRow, nSourceCol), to = SlotAt(nDestRow, nDestCol);
            var moving = Fed().FirstOrDefault(s => s.Slots.Contains(from));
            if (moving == null || to == 0 || _locked.Contains(from)) return false;
            var wanted = Enumerable.Range(to, System.Math.Max(1, moving.PolesNumber)).ToList();
            return wanted.All(s => s <= NumberOfSlots && !_locked.Contains(s))
                && !Fed().Any(o => o.Id != moving.Id && o.Slots.Any(wanted.Contains));
        }

        public void MoveSlotTo(int nSourceRow, int nSourceCol, int nDestRow, int nDestCol)
        {
            if (!CanMoveSlotTo(nSourceRow, nSourceCol, nDestRow, nDestCol))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The slot cannot be moved there.");
            Fed().First(s => s.Slots.Contains(SlotAt(nSourceRow, nSourceCol))).SetSlot(SlotAt(nDestRow, nDestCol));
        }

        public void AddSpare(int nRow, int nCol) => AddBlank(CircuitType.Spare, nRow, nCol);
        public void AddSpace(int nRow, int nCol) => AddBlank(CircuitType.Space, nRow, nCol);

        void AddBlank(CircuitType type, int row, int col)
        {
            int slot = SlotAt(row, col);
            if (slot == 0 || GetCircuitIdByCell(row, col) != ElementId.InvalidElementId)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The cell is not an empty slot.");
            ElectricalSystem.New(Document, (FamilyInstance)Document.GetElement(_panel), type, slot);
        }
    }
}
