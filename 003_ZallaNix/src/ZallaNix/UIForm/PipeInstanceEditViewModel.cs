/*
 * Builds an edit panel for the selected, enabled pipe items and writes each edit straight into the
 * Revit model. SelectionChanged snapshots every selected pipe's sizing settings and diameter,
 * folds each shown value into one text or the Varies marker, and rebuilds the size option list.
 * Setting Recirculation or SelectedSizeOption changes all selected pipes inside one Revit
 * transaction. If that fails, the in-memory settings are put back and a warning is shown. After a
 * size edit, the items are refreshed and the options and chosen option are rebuilt from them,
 * while the Varies option restores the snapshot.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.MCP.Tools;
using ZallaNix.PipeSizing;
using System;
using System.Collections.Generic;
using System.Linq;
using static ZallaNix.MCP.Tools.MepCurveShared;
using static ZallaNix.MCP.Tools.PipeShared;
using static ZallaNix.MCP.Tools.PipeSizingShared;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// The view model for the selected pipes' instance properties: it shows the system type, pipe type,
    /// segment and flow, and edits the size, sizing table and recirculation. Every change is saved to Revit right away.
    /// </summary>
    public class PipeInstanceEditViewModel : ViewModelBase
    {
        /// <summary>
        /// Tolerance in feet for treating two diameters as one size; Key divides by it and rounds,
        /// so 0.5 ft gives 0.5 / 0.0005 = 1000, i.e. "size:1000".
        /// </summary>
        const double SizeTolFt = 0.0005;
        readonly Document doc;
        readonly PipeSizingProjectData data;
        /// <summary>
        /// Per-item snapshot from SelectionChanged holding a settings copy (table id, lock,
        /// recirculation) and the diameter in feet; choosing the Varies option restores each pipe
        /// from here.
        /// </summary>
        readonly Dictionary<PipeInstanceItem, (PipeSizingPipeData, double)> initial = new Dictionary<PipeInstanceItem, (PipeSizingPipeData, double)>();
        /// <summary>
        /// Fixed at selection time, so a Varies option stays listed after later saves make the
        /// pipes agree, until the selection changes.
        /// </summary>
        bool initiallyVaries;
        public static string Varies { get { return EditMultiUtil.Varies; } }
        const string NotSized = "Not sized yet";

        public PipeInstanceEditViewModel(Document doc, PipeSizingProjectData data, List<PipeInstanceItem> items)
        {
            this.doc = doc;
            this.data = data;
            // ToList runs inside the using, so the lazy OrderBy has finished with the comparer
            // before it is disposed.
            using (var comparer = new DMUtil.NaturalComparer())
                Items = items.OrderBy(i => i.Name, comparer).ToList();
            SelectionChanged();
        }

        public List<PipeInstanceItem> Items { get; }
        /// <summary>
        /// Recomputed on each access; checked items that are disabled are left out everywhere.
        /// </summary>
        List<PipeInstanceItem> Selected { get { return Items.Where(i => i.IsSelected && i.IsEnabled).ToList(); } }
        public bool WholeInfoVisible { get { return Selected.Count > 0; } }

        /// <summary>Updates everything that depends on the selected pipes.</summary>
        public void SelectionChanged()
        {
            var selected = Selected;
            // Cleared so snapshots of pipes no longer selected cannot be restored by the Varies
            // option.
            initial.Clear();
            foreach (var item in selected)
                initial[item] = (Copy(item.Settings), item.DiameterFt);
            // Must be set before SetSizeOptions, which reads it to decide whether to list the
            // Varies option.
            initiallyVaries = selected.Select(Key).Distinct().Count() > 1;
            SystemTypeText = Show(selected, i => i.SystemType?.Name ?? "");
            PipeTypeText = Show(selected, i => i.Pipe.PipeType?.Name ?? "");
            SegmentText = Show(selected, i => i.Segment?.Name ?? "");
            FlowText = Show(selected, i => FlowOf(i.Settings));
            TotalFlowText = Show(selected, i => TotalFlowOf(i.Settings));
            ReadOnlyNote = ReadOnly(selected);
            ReadRecirculation(selected);
            SetSizeOptions(selected);
            // An empty property name, by the INotifyPropertyChanged convention, tells bindings
            // that every property may have changed.
            RaisePropertyChanged(String.Empty);
            // Runs after SetSizeOptions because it picks the shown option out of SizeOptions.
            ShowValues();
        }

        /// <summary>
        /// One distinct value is returned as is, an empty selection gives "", and anything else
        /// gives Varies; names "A","A" give "A", while "A","B" give Varies.
        /// </summary>
        static string Show(List<PipeInstanceItem> items, Func<PipeInstanceItem, string> value)
        {
            var values = items.Select(value).Distinct().ToList();
            return values.Count == 1 ? values[0] : values.Count == 0 ? "" : Varies;
        }

        // The read-only view ---------------------------------------------------------

        public string SystemTypeText { get; private set; }
        public string PipeTypeText { get; private set; }
        public string SegmentText { get; private set; }
        public string FlowText { get; private set; }

        /// <summary>The base flow. "" when the pipe isn't sized or the base flow adds nothing
        /// over the one flow shown.</summary>
        public string TotalFlowText { get; private set; }
        public bool TotalFlowVisible { get { return !string.IsNullOrEmpty(TotalFlowText); } }

        /// <summary>
        /// Each load becomes its formatted number followed by its category, joined with commas;
        /// pipes without loads show the not-sized text.
        /// </summary>
        static string FlowOf(PipeSizingPipeData settings)
        {
            return settings.Loads == null || settings.Loads.Count == 0
                ? NotSized
                : String.Join(", ", settings.Loads.Select(l => PipeFlow.Number(l.Value) + " " + l.Category));
        }

        /// <summary>
        /// Compares formatted numbers, so a base load that differs from the single load only below
        /// the display rounding is hidden; the label uses the first load's category.
        /// </summary>
        static string TotalFlowOf(PipeSizingPipeData settings)
        {
            if (settings.Loads == null || settings.Loads.Count == 0 || !settings.BaseLoad.HasValue)
                return "";
            var total = settings.BaseLoad.Value;
            if (settings.Loads.Count == 1 && PipeFlow.Number(total) == PipeFlow.Number(settings.Loads[0].Value))
                return "";
            return PipeFlow.Number(total) + " " + settings.Loads[0].Category;
        }

        // Recirculation ----------------------------------------------------------------

        public string ReadOnlyNote { get; private set; }
        public bool HasReadOnlyNote { get { return !String.IsNullOrEmpty(ReadOnlyNote); } }
        /// <summary>
        /// Gates both edit setters and RecirculationEnabled; with ReadOnly returning null it holds
        /// for every selection.
        /// </summary>
        public bool IsEditable { get { return !HasReadOnlyNote; } }

        string ReadOnly(List<PipeInstanceItem> selected)
        {
            return null;
        }

        /// <summary>
        /// Null when the selected pipes disagree; the setter never writes null.
        /// </summary>
        bool? _recirculation;
        public bool RecirculationVisible { get; private set; }
        public bool RecirculationEnabled { get { return RecirculationVisible && IsEditable; } }

        void ReadRecirculation(List<PipeInstanceItem> selected)
        {
            // Shown only when every selected pipe has a system type whose classification takes
            // recirculation; an empty selection hides it.
            RecirculationVisible = selected.Count > 0
                && selected.All(i => i.SystemType != null && PipeSizingClassification.TakesRecirculation(Classification(i.SystemType)));
            var values = selected.Select(i => i.Settings.Recirculation).Distinct().ToList();
            // A single shared value becomes the state; mixed values leave it null.
            _recirculation = values.Count == 1 ? (bool?)values[0] : null;
        }

        public bool? Recirculation
        {
            get { return _recirculation; }
            set
            {
                // Ignores null, an unchanged value and a disabled control, so no transaction is
                // opened for them.
                if (value == null || value == _recirculation || !RecirculationEnabled)
                    return;
                _recirculation = value;
                SaveRecirculation(value.Value);
                RaisePropertyChanged(nameof(Recirculation));
            }
        }

        void SaveRecirculation(bool recirculation)
        {
            var selected = Selected;
            // Settings are changed before the commit, so the old flags are kept to undo the
            // in-memory change if saving fails.
            var previous = selected.ToDictionary(i => i, i => i.Settings.Recirculation);
            try
            {
                using (var t = new Transaction(doc, cmd_PipeSizing_2_ElementEdit.name))
                {
                    t.Start();
                    foreach (var item in selected)
                    {
                        item.Settings.Recirculation = recirculation;
                        PipeInfo.WriteSizing(item.Pipe, item.Settings);
                    }
                    // A commit that doesn't end as Committed is turned into an exception so the
                    // same restore path runs.
                    if (t.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit did not accept it.");
                }
            }
            catch (Exception ex)
            {
                foreach (var item in previous)
                    item.Key.Settings.Recirculation = item.Value;
                // Re-reads the restored flags into _recirculation, replacing the value the setter
                // set; the setter then raises the change.
                ReadRecirculation(selected);
                DMUtil.MessageBoxWarning("The change couldn't be saved: " + ex.Message);
            }
        }

        // Size -------------------------------------------------------------------------

        public List<PipeSizeOption> SizeOptions { get; private set; }
        public string SizeNote { get; private set; }
        public bool SizeNoteVisible { get { return !String.IsNullOrEmpty(SizeNote); } }

        void SetSizeOptions(List<PipeInstanceItem> selected)
        {
            var options = new List<PipeSizeOption>();
            // Added first, so it is the only option that stands for mixed settings.
            if (initiallyVaries)
                options.Add(new PipeSizeOption { IsVaries = true, Text = Varies });
            var sizes = selected.Select(i => i.Size).Distinct().ToList();
            // The current size is appended to the automatic options only when every selected pipe
            // shows the same size.
            var current = sizes.Count == 1 ? " (" + sizes[0] + ")" : "";
            options.Add(new PipeSizeOption { Text = "Size automatically" + current });

            // Taken from the first item only when all selected items share one id; tables are
            // matched only when both are known.
            var systemType = selected.Select(i => i.SystemType?.Id).Distinct().Count() == 1 ? selected[0].SystemType : null;
            var segment = selected.Select(i => i.Segment?.Id).Distinct().Count() == 1 ? selected[0].Segment : null;
            List<SizingTableData> fitting = null;
            if (systemType != null && segment != null)
            {
                // Keeps active tables whose stored system type and segment resolve in this
                // document to the same ids, ordered by SortOrder.
                fitting = data.Tables.Where(t => t.Active
                    && Find<PipingSystemType>(doc, t.SystemType, out _)?.Id == systemType.Id
                    && Find<PipeSegment>(doc, t.Segment, out _)?.Id == segment.Id)
                    .OrderBy(t => t.SortOrder).ToList();
                options.AddRange(fitting.Select(t => new PipeSizeOption
                {
                    TableId = t.Id,
                    Text = "Size automatically using \"" + t.Name + "\"" + current
                }));
                // With a known system type and segment, the note appears only when no table fits.
                SizeNote = fitting.Count == 0
                    ? "No active sizing table for this type of pipe.\nCreate one with the Settings command."
                    : "";
            }
            else
                SizeNote = segment != null ? "Different system types: no sizing tables offered." :
                    selected.Count == 0 ? "" : "Different segments: no sizing tables or sizes offered.";

            // Tables that unlocked pipes use but that aren't yet listed as automatic options get
            // their own entry, so each pipe's current choice can still be matched; an id with no
            // table gets the "no longer exists" text.
            var otherTables = selected.Where(i => !i.Settings.SizeLocked).Select(i => i.Settings.SizingTableId).Distinct()
                .Where(id => id != null && !options.Any(o => !o.IsVaries && o.SizeFt == null && o.TableId == id));
            foreach (var id in otherTables)
            {
                var name = data.Tables.FirstOrDefault(t => t.Id == id)?.Name;
                options.Add(new PipeSizeOption
                {
                    TableId = id,
                    Text = name == null
                        ? "Size automatically using a table that no longer exists"
                        : "Size automatically using \"" + name + "\" (not offered here)" + current
                });
            }

            // The sizes the segment offers, and any other size the locked pipes have now.
            var sizeFt = new List<double>();
            // Segment sizes flagged for size lists, plus any locked pipe diameter not within
            // tolerance of one of them, so every locked pipe's current size has an option; the
            // list is then sorted ascending.
            if (segment != null)
                sizeFt.AddRange(segment.GetSizes().Where(s => s.UsedInSizeLists).Select(s => s.NominalDiameter));
            foreach (var item in selected.Where(i => i.Settings.SizeLocked))
                if (!sizeFt.Any(s => Math.Abs(s - item.DiameterFt) < SizeTolFt))
                    sizeFt.Add(item.DiameterFt);
            options.AddRange(sizeFt.OrderBy(s => s).Select(s => new PipeSizeOption
            {
                SizeFt = s,
                Text = PipeInstanceItem.FormatSize(doc, s)
            }));

            SizeOptions = options;
        }

        PipeSizeOption _selectedSizeOption;
        public PipeSizeOption SelectedSizeOption
        {
            get { return _selectedSizeOption; }
            set
            {
                // The saving guard drops values that bindings push back while SaveAndShow rebuilds
                // the options.
                if (value == null || saving || !IsEditable)
                    return;
                // Re-selecting the current option only stores it and saves nothing.
                if (value.Equals(_selectedSizeOption))
                {
                    _selectedSizeOption = value;
                    return;
                }
                _selectedSizeOption = value;
                // Varies restores each pipe's own lock, table and diameter; a size option locks
                // with no table; a table option unlocks and leaves the diameter alone.
                if (value.IsVaries)
                    Save(item => (initial[item].Item1.SizeLocked, initial[item].Item1.SizingTableId, initial[item].Item2));
                else if (value.SizeFt.HasValue)
                    Save(item => (true, (string)null, value.SizeFt));
                else
                    Save(item => (false, value.TableId, (double?)null));
            }
        }

        /// <summary>
        /// Copies only the three fields that the restore paths and snapshots use.
        /// </summary>
        static PipeSizingPipeData Copy(PipeSizingPipeData settings)
        {
            return new PipeSizingPipeData { SizingTableId = settings.SizingTableId, SizeLocked = settings.SizeLocked, Recirculation = settings.Recirculation };
        }

        /// <summary>
        /// Locked pipes compare by rounded size bucket, unlocked ones by table id; an unlocked pipe
        /// with no table and the plain automatic option both give "table:" and so match.
        /// </summary>
        static string Key(bool locked, double sizeFt, string tableId) { return locked ? "size:" + Math.Round(sizeFt / SizeTolFt) : "table:" + tableId; }
        static string Key(PipeInstanceItem item) { return Key(item.Settings.SizeLocked, item.DiameterFt, item.Settings.SizingTableId); }
        static string Key(PipeSizeOption option) { return Key(option.SizeFt.HasValue, option.SizeFt.GetValueOrDefault(), option.TableId); }

        void ShowValues()
        {
            // One shared key selects the matching non-Varies option; mixed keys select Varies,
            // which is null if none was listed.
            var keys = Selected.Select(Key).Distinct().ToList();
            _selectedSizeOption = keys.Count == 1
                ? SizeOptions.FirstOrDefault(o => !o.IsVaries && Key(o) == keys[0])
                : SizeOptions.FirstOrDefault(o => o.IsVaries);
            // Writes the backing field so no save is triggered, then tells bindings.
            RaisePropertyChanged(nameof(SelectedSizeOption));
        }

        bool saving;
        void Save(Func<PipeInstanceItem, (bool, string, double?)> to)
        {
            // Cleared in finally so an exception escaping the save cannot leave the setter
            // blocked.
            saving = true;
            try { SaveAndShow(to); }
            finally { saving = false; }
        }

        void SaveAndShow(Func<PipeInstanceItem, (bool locked, string tableId, double? sizeFt)> to)
        {
            var selected = Selected;
            var previous = selected.ToDictionary(i => i, i => Copy(i.Settings));
            // Holds only pipes whose wanted diameter differs by at least the tolerance; wanting
            // 0.5 ft for a 0.5002 ft pipe adds nothing.
            var sizeFor = new Dictionary<ElementId, double>();
            foreach (var item in selected)
            {
                var wanted = to(item).Item3;
                if (wanted != null && Math.Abs(wanted.Value - item.DiameterFt) >= SizeTolFt)
                    sizeFor[item.Pipe.Id] = wanted.Value;
            }
            try
            {
                using (var t = new Transaction(doc, cmd_PipeSizing_2_ElementEdit.name))
                {
                    t.Start();
                    if (sizeFor.Count > 0)
                        MepCurveShared.ResizeKeepingFittings(doc, Kind, selected.Where(i => sizeFor.ContainsKey(i.Pipe.Id)).Select(i => (MEPCurve)i.Pipe).ToList(),
                            m => SetOrFail(m, Kind, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, "the diameter", prm => prm.Set(sizeFor[m.Id])), null);
                    foreach (var item in selected)
                    {
                        // The delegate is called a second time per item and must return the same
                        // lock and table as in the first pass.
                        var (locked, tableId, _) = to(item);
                        item.Settings.SizeLocked = locked;
                        item.Settings.SizingTableId = tableId;
                        PipeInfo.WriteSizing(item.Pipe, item.Settings);
                    }
                    if (t.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit did not accept it.");
                }
            }
            catch (Exception ex)
            {
                // Only the lock and table are put back, since recirculation isn't changed here; a
                // Revit transaction disposed without committing is rolled back.
                foreach (var item in previous)
                {
                    item.Key.Settings.SizingTableId = item.Value.SizingTableId;
                    item.Key.Settings.SizeLocked = item.Value.SizeLocked;
                }
                DMUtil.MessageBoxWarning("The change couldn't be saved: " + ex.Message);
            }
            // Runs after success or failure, before the segment text and size options are rebuilt
            // from the items.
            foreach (var item in selected)
                item.Refresh();
            SegmentText = Show(selected, i => i.Segment?.Name ?? "");
            RaisePropertyChanged(nameof(SegmentText));
            // Reuses initiallyVaries from selection time, so the Varies option survives the save.
            SetSizeOptions(selected);
            RaisePropertyChanged(nameof(SizeOptions));
            RaisePropertyChanged(nameof(SizeNote));
            RaisePropertyChanged(nameof(SizeNoteVisible));
            ShowValues();
        }
    }
}
