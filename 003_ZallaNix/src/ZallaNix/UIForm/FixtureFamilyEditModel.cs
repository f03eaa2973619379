/*
 * View models for a window that edits connector loads of a family's fixture connectors across a
 * chosen set of family types. FixtureFamilyEditViewModel holds the session, builds naturally
 * sorted type items and description-sorted connector rows, and keeps a snapshot of the selected
 * types' records, which SelectionChanged takes. Every edit goes through Save, which runs the
 * change in one Revit transaction and then calls Refresh to redraw every row and the totals from
 * the stored loads. Connector rows pass their edits (rename, system, direction, size, minimum
 * size) back to the owner. When an edit is rejected or unchanged, the property is re-raised so the
 * bound control shows the stored value again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.PipeSizing;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// The "Connector Loads" window: the fixture family's types and connectors
    /// with their load values. Editing writes every selected type.
    /// </summary>
    public class FixtureFamilyEditViewModel : ViewModelBase
    {
        /// <summary>
        /// Varies is shown when the selected types disagree. Typing it into a value or size field
        /// counts as no change, and choosing it for the flush valve restores each type's initial
        /// flag.
        /// </summary>
        public const string Varies = "<Varies>", StandardInput = "Standard input",
                            BasedOnParameter = "Based on parameter";
        private readonly ConnectorLoadsFamily session;
        /// <summary>
        /// Records of the selected types taken through CopyAs when the selection changed, keyed by
        /// type name. A value is null when the type had no stored record. InitialSource and the
        /// flush valve's Varies choice read it.
        /// </summary>
        private Dictionary<string, TypeRecord> initial = new Dictionary<string, TypeRecord>();

        private FixtureFamilyConnectorRow _selectedRow;

        /// <summary>
        /// Rows join keyed connectors, each with its element looked up from the session, and
        /// unkeyable ones built from element, reading and reason. The closing SelectionChanged
        /// takes the first snapshot and fills the grids.
        /// </summary>
        public FixtureFamilyEditViewModel(ConnectorLoadsFamily session)
        {
            this.session = session;
            var current = session.CurrentType;
            // The ObservableCollection constructor enumerates the sorted sequence inside the using
            // block, so the comparer is not yet disposed while OrderBy uses it.
            using (var natural = new DMUtil.NaturalComparer())
            {
                // Only a type whose name equals the session's current type starts selected.
                Types = new ObservableCollection<FixtureFamilyTypeItem>(session.TypeNames
                    .OrderBy(n => n, natural)
                    .Select(n => new FixtureFamilyTypeItem(n, n == current)));
            }
            var keyed = session.Keyed
                .Select(c => new FixtureFamilyConnectorRow(this, c, session.Element(c)));
            var unkeyable = session.Unkeyable
                .Select(u => new FixtureFamilyConnectorRow(this, u.Item1, u.Item2, u.Item3));
            Rows = new ObservableCollection<FixtureFamilyConnectorRow>(keyed.Concat(unkeyable)
                .OrderBy(r => r.Description, StringComparer.CurrentCultureIgnoreCase));
            // The first keyed row is preferred; with only unkeyable rows the first row is used,
            // and with no rows the selection is null.
            _selectedRow = Rows.FirstOrDefault(r => r.Record != null) ?? Rows.FirstOrDefault();
            // Totals has no row of its own; Refresh updates it only when HasColdAndHot holds.
            Totals = new FamilyValueList(this, null);
            SelectionChanged();
        }

        public bool IsAquaBIM => true;

        public ObservableCollection<FixtureFamilyTypeItem> Types { get; }
        public ObservableCollection<FixtureFamilyConnectorRow> Rows { get; }
        public FamilyValueList Totals { get; }
        internal ConnectorLoadsFamily Session => session;

        public FixtureFamilyConnectorRow SelectedRow
        {
            get => _selectedRow;
            set
            {
                // A null from the grid is ignored, so the current row stays selected.
                // CommitFocused runs while the old row is still selected.
                if (value == null || value == _selectedRow) return;
                PipeSizingFields.CommitFocused();
                _selectedRow = value;
                RaisePropertyChanged(nameof(SelectedRow));
                RaisePropertyChanged(nameof(HasSelectedRow));
            }
        }

        public bool HasSelectedRow => _selectedRow != null;

        public string ReadOnlyHint =>
            "These values were saved by a newer version of AeroAquaBIM: they can be read but not changed.";
        public bool IsReadOnly => !IsEditable;
        /// <summary>
        /// All editing flags, here and on every row, come from this: the stored data must not
        /// report a newer version.
        /// </summary>
        public bool IsEditable => !session.Data.IsNewerVersion;
        public bool InProject => session.ProjectNames != null;

        /// <summary>The types the values are shown for.</summary>
        public List<string> Selected => Types.Where(t => t.IsSelected).Select(t => t.Name).ToList();

        public bool WholeInfoVisible => Types.Any(t => t.IsSelected);
        /// <summary>
        /// True only if at least one keyed connector is DomesticColdWater and at least one is
        /// DomesticHotWater.
        /// </summary>
        public bool HasColdAndHot =>
            IsAquaBIM && session.Keyed.Any(c => c.System == "DomesticColdWater")
            && session.Keyed.Any(c => c.System == "DomesticHotWater");
        public bool HasFlushValve => IsAquaBIM;

        public const string Yes = "Yes", No = "No";

        // A property has one value per type: <Varies> when the selection disagrees.
        private List<bool> FlushValveFlags => Selected.Select(n => session.FlushValve(n)).ToList();
        private bool FlushValveVaries => FlushValveFlags.Distinct().Count() > 1;
        /// <summary>
        /// A type missing from the snapshot, or one with a null record, counts as false. For
        /// example, initial A=true and B with no record gives {true,false}, so it varies.
        /// </summary>
        private bool FlushValveInitiallyVaries => Selected
            .Select(n => initial.TryGetValue(n, out var r) && r != null && r.FlushValve).Distinct().Count() > 1;
        public List<string> FlushValveOptions
        {
            get
            {
                var options = new List<string> { Yes, No };
                // Varies stays offered if the flags differed at selection time, even after all
                // types were set alike. For example, A=Yes and B=No set to Yes can still go back
                // to Varies.
                if (FlushValveVaries || FlushValveInitiallyVaries) options.Insert(0, Varies);
                return options;
            }
        }
        public string FlushValve
        {
            get
            {
                var flags = FlushValveFlags;
                // With no selected type there is no value to show.
                if (flags.Count == 0) return null;
                // When the flags agree, the first selected type's flag stands for all.
                return FlushValveVaries ? Varies : flags[0] ? Yes : No;
            }
            set
            {
                // Empty, unchanged or not-allowed choices re-raise the property so the combo box
                // shows the stored value again.
                if (string.IsNullOrEmpty(value) || value == FlushValve || !IsEditable || !HasFlushValve)
                {
                    RaisePropertyChanged(nameof(FlushValve));
                    return;
                }
                // HasSelected warns and returns false when no type is selected, and nothing is
                // raised.
                if (!HasSelected()) return;
                // The list is captured before Save so the lambda writes exactly these types.
                var selected = Selected;
                if (value == Varies)
                {
                    // <Varies> puts each type's own initial flag back.
                    if (FlushValveInitiallyVaries)
                        Save(() =>
                        {
                            // One call per type, since each type gets back its own snapshot flag.
                            foreach (var type in selected)
                                session.SetFlushValve(new[] { type },
                                    initial.TryGetValue(type, out var r) && r != null && r.FlushValve);
                        });
                }
                else
                    Save(() => session.SetFlushValve(selected, value == Yes));
                // Options are raised too, since the Varies entry may appear or disappear after the
                // write.
                RaisePropertyChanged(nameof(FlushValveOptions));
                RaisePropertyChanged(nameof(FlushValve));
            }
        }
        public string FlushValveTip =>
            "A flush valve fixture: pipes that serve it convert Demand Curve categories on the curve's flush valve points,"
            + " other pipes on its flush tank points.";

        internal bool CanEdit(string system) => IsAquaBIM || !PipeSizingClassification.IsAquaBIMOnly(system);

        /// <summary>Takes the selected types' loads as the initial ones and
        /// refreshes the grids, once the selection has changed.</summary>
        public void SelectionChanged()
        {
            // The snapshot is replaced, not merged, so deselected types drop out and newly
            // selected ones are captured in their current state.
            initial = Selected.ToDictionary(n => n, n => session.Data.Type(n)?.CopyAs(n));
            Refresh();
            // An empty name raises change notice for every property, so all bindings re-read.
            RaisePropertyChanged(string.Empty);
        }

        /// <summary>The sources the selected types read its value from, before any
        /// edit.</summary>
        internal List<LoadSource> InitialSources(int? connectorId, string name) =>
            Selected.Select(n => InitialSource(n, connectorId, name)).ToList();

        internal LoadSource InitialSource(string type, int? connectorId, string name)
        {
            // A type without a snapshot record yields a default LoadSource.
            return initial.TryGetValue(type, out var record) && record != null
                ? record.Source(connectorId, name) : new LoadSource();
        }

        /// <summary>Redraws the value grids for the selection from the stored loads.</summary>
        public void Refresh()
        {
            var selected = Selected;
            // Parallel to selected: entry i is type i's record, and it may be null for a type with
            // no stored loads.
            var types = selected.Select(n => session.Data.Type(n)).ToList();
            if (HasColdAndHot) Totals.Refresh(types);
            foreach (var connector in Rows) connector.Refresh(selected, types);
            RaisePropertyChanged(nameof(HasColdAndHot));
        }

        internal string Show(IEnumerable<double?> values, Func<double, string> format) =>
            FixtureLoadsEdit.Show(values, format);
        internal string Show(IEnumerable<double?> values) => Show(values, FormatNumber);
        internal static string FormatNumber(double value) => PipeSizingSettingsViewModel.Format(value);

        /// <summary>
        /// Returns true with null for blank input, which clears the value. Returns true with the
        /// number for a value of 0 or more. Returns false after Refresh when the text is unchanged,
        /// is Varies, no type is selected, or the text is invalid. For example, " 3 " against shown
        /// "3" returns false, and "-1" warns.
        /// </summary>
        internal bool TryValue(string text, string shown, string field, out double? value)
        {
            value = null;
            text = text?.Trim() ?? "";
            // The trimmed text is compared with the shown text, with a null shown text treated as
            // empty. Refresh puts the shown text back.
            if (text == (shown ?? "") || text == Varies || !HasSelected())
            {
                Refresh();
                return false;
            }
            if (text.Length == 0) return true;
            if (!PipeSizingSettingsViewModel.TryNumber(text, out var number) || number < 0)
            {
                DMUtil.MessageBoxWarning(field + " must be a number of 0 or more, or blank for none.");
                Refresh();
                return false;
            }
            value = number;
            return true;
        }

        internal bool HasSelected()
        {
            if (Types.Any(t => t.IsSelected)) return true;
            DMUtil.MessageBoxWarning("Select the types the values are for.");
            return false;
        }

        /// <summary>Runs the change in one transaction, then redraws the grids.</summary>
        internal void Save(Action change)
        {
            try
            {
                // Disposing a Revit transaction that was started but not committed rolls it back,
                // so an exception from the change leaves the document untouched. The exception is
                // then reported as a warning.
                using (var transaction = new Transaction(session.Doc, "AeroAquaBIM connector loads"))
                {
                    transaction.Start();
                    change();
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                DMUtil.MessageBoxWarning("The change couldn't be saved: " + ex.Message);
            }
            // Runs whether the change was saved or failed, so the grids always show what is
            // stored.
            Refresh();
        }

        /// <summary>
        /// Every selected type gets a new LoadSource carrying only this value.
        /// </summary>
        internal void SetValue(ConnectorRecord record, string name, double? value) =>
            Save(() => session.SetSource(record, name, Selected, new LoadSource { Value = value }));

        /// <summary>
        /// The change returns null to accept or a message to refuse. The transaction still commits
        /// either way, and the message is shown after Save returns.
        /// </summary>
        internal void SaveOrRefuse(Func<string> change)
        {
            string refused = null;
            Save(() => { refused = change(); });
            if (refused != null) DMUtil.MessageBoxWarning(refused);
        }

        /// <summary>Asks which shared parameter to use. Null if the user didn't
        /// choose one.</summary>
        internal DMSharedParameterClass PickParameter(string current)
        {
            // The dialog opens with the parameter for the current name preselected, if one is
            // given.
            var model = new SelectSharedParamModel(session.Doc, ParameterFor(current)?.Name);
            var dialog = new SelectSharedParamView(new SelectSharedParamViewModel(model));
            // ShowDialog returns bool?; only an explicit true returns the chosen parameter.
            return dialog.ShowDialog() == true ? model.SelectedParameter : null;
        }

        /// <summary>The named shared parameter for the selected types. Null if no
        /// name is given.</summary>
        internal DMSharedParameterClass ParameterFor(string parameter)
        {
            if (string.IsNullOrEmpty(parameter)) return null;
            var selected = Selected;
            // typeList keeps only family types whose name is in the current selection.
            return new DMSharedParameterClass(new DMSharedParameterClass.ParameterClass
            {
                doc = session.Doc, savedSharedParameterString = parameter,
                typeList = session.Doc.FamilyManager.Types.Cast<FamilyType>()
                    .Where(t => selected.Contains(t.Name)).ToList()
            });
        }

        /// <summary>Renames the connector, then re-sorts the rows.</summary>
        internal void Rename(ConnectorRecord record, string description)
        {
            SaveOrRefuse(() => session.Rename(record, description));
            // Rows are re-sorted even when the rename was refused; a no-op then.
            Reorder();
        }

        /// <summary>
        /// Rows are moved in place, not replaced, so the row objects and SelectedRow survive. For
        /// example, [B,A,C] sorts to [A,B,C]: at i=0, A is at 1, so Move(1,0), and the rest are
        /// already in place.
        /// </summary>
        private void Reorder()
        {
            var sorted = Rows.OrderBy(r => r.Description, StringComparer.CurrentCultureIgnoreCase).ToList();
            for (var i = 0; i < sorted.Count; i++)
            {
                var from = Rows.IndexOf(sorted[i]);
                if (from != i) Rows.Move(from, i);
            }
        }

        internal void SetSystem(FixtureFamilyConnectorRow row, string system)
        {
            // Confirmation is asked only when a keyed non-vent connector becomes Vent and some
            // type holds values for it. Answering no returns without saving.
            if (system == "Vent" && row.Record != null && !row.Record.IsVent
                && session.Data.Types.Any(t => !t.IsEmptyFor(row.Record.Id))
                && !PipeSizingDialogs.AskYesNo("Make \"" + row.Description + "\" a vent?",
                    "A vent carries the values of the fixture's sanitary connectors and has none of"
                    + " its own, so this connector's loads are deleted from every type."))
                return;
            SaveOrRefuse(() => session.SetSystem(row.Element, row.Record, system));
        }
    }

    public class FixtureFamilyTypeItem : ViewModelBase
    {
        private bool _isSelected;
        public FixtureFamilyTypeItem(string name, bool isSelected)
        {
            Name = name;
            _isSelected = isSelected;
        }
        public string Name { get; }
        /// <summary>
        /// Raises even when the value is unchanged.
        /// </summary>
        public bool IsSelected { get => _isSelected; set { _isSelected = value; RaisePropertyChanged(nameof(IsSelected)); } }
    }

    public class SystemOption
    {
        /// <summary>
        /// Key is the system classification key matched against SystemKey. Name is display text,
        /// used for sorting and as the shown text.
        /// </summary>
        public string Key;
        public string Name { get; set; }
        public override string ToString() => Name;
    }

    /// <summary>
    /// One connector's row: description, system, direction, size and its
    /// values. A connector that can't be keyed has no loads. A vent has no values.
    /// </summary>
    public class FixtureFamilyConnectorRow : ViewModelBase
    {
        private readonly FixtureFamilyEditViewModel owner;
        /// <summary>
        /// Set only by the unkeyable constructor, where Record and Values stay null.
        /// </summary>
        private readonly FamilyConnectorReading unkeyed;

        public FixtureFamilyConnectorRow(
            FixtureFamilyEditViewModel owner, ConnectorRecord record, ConnectorElement element)
        {
            this.owner = owner;
            Element = element;
            Record = record;
            // Only keyed rows get a Values list; HasValues keeps Refresh from touching it on other
            // rows.
            Values = new FamilyValueList(owner, this);
            SetSystemOptions();
        }

        public FixtureFamilyConnectorRow(
            FixtureFamilyEditViewModel owner, ConnectorElement element, FamilyConnectorReading reading, string reason)
        {
            this.owner = owner;
            Element = element;
            unkeyed = reading;
            // The given reason is followed by a fixed explanation.
            UnkeyableNote = reason + " It can't be told apart in a project, so it has no loads.";
            SetSystemOptions();
        }

        internal ConnectorElement Element { get; }
        internal ConnectorRecord Record { get; }

        public string Description
        {
            get => Record?.Description ?? unkeyed?.Description ?? "";
            set
            {
                // Unkeyed rows, and text equal to the current description after trimming
                // (ordinal), are not renamed. The raise restores the shown text.
                if (Record == null
                    || string.Equals(value?.Trim(), Record.Description, StringComparison.Ordinal))
                {
                    RaisePropertyChanged(nameof(Description));
                    return;
                }
                owner.Rename(Record, value);
                RaisePropertyChanged(nameof(Description));
            }
        }

        public List<SystemOption> SystemOptions { get; private set; }

        private void SetSystemOptions()
        {
            // The options are the systems the element allows, ordered by display name.
            SystemOptions = ConnectorLoadsFamily.Systems(Element)
                .Select(k => new SystemOption { Key = k, Name = ConnectorLoadsReconcile.SystemName(k) })
                .OrderBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        private string SystemKey
        {
            get
            {
                // The element's classification is read first. If reading it throws, the record's
                // system is used, then the unkeyed reading's.
                try { return Element?.SystemClassification.ToString() ?? Record?.System ?? unkeyed?.System; }
                catch { return Record?.System ?? unkeyed?.System; }
            }
        }

        public SystemOption SelectedSystem
        {
            // Null when the current key is not among the options.
            get => SystemOptions.FirstOrDefault(o => o.Key == SystemKey);
            set
            {
                if (value == null || value.Key == SystemKey) return;
                // SetSystem may decline after the vent prompt. The raise then makes the combo box
                // re-read and show the unchanged system.
                owner.SetSystem(this, value.Key);
                RaisePropertyChanged(nameof(SelectedSystem));
            }
        }

        public string System => ConnectorLoadsReconcile.SystemName(SystemKey);

        public string[] DirectionOptions => ConnectorLoadsFamily.Directions;

        public string Direction
        {
            get => ConnectorLoadsFamily.Direction(Element);
            set
            {
                // Empty or unchanged directions write nothing.
                if (string.IsNullOrEmpty(value) || value == Direction) return;
                owner.SaveOrRefuse(() => ConnectorLoadsFamily.SetDirection(Element, value));
                RaisePropertyChanged(nameof(Direction));
            }
        }

        public string Size
        {
            get => _size;
            set
            {
                // Null, unchanged-after-trim and Varies entries only restore the shown size. _size
                // itself is not set here; Refresh, run by Save, recomputes it.
                if (value == null || value.Trim() == (_size ?? "") || value.Trim() == FixtureFamilyEditViewModel.Varies)
                {
                    RaisePropertyChanged(nameof(Size));
                    return;
                }
                owner.SaveOrRefuse(() => owner.Session.SetDiameter(Element, value.Trim()));
                RaisePropertyChanged(nameof(Size));
            }
        }
        private string _size;

        private FamilyParameter SizeParameter => owner.Session.DiameterParameter(Element);
        /// <summary>
        /// Editable only when no family parameter drives the diameter and the shown size is
        /// non-empty, which includes Varies.
        /// </summary>
        public bool CanEditSize => owner.IsEditable && SizeParameter == null
            && _size != null && _size.Length > 0;
        public string SizeTip
        {
            get
            {
                var parameter = SizeParameter;
                return parameter != null
                    ? "Set by the family parameter \"" + parameter.Definition.Name + "\": change it in Family Types."
                    : "The connector's diameter, in the document's pipe size unit.";
            }
        }

        public bool CanEditMinimumSize => owner.IsEditable && IsKeyed;
        public bool MinimumSize
        {
            get => Record?.MinimumSize ?? false;
            set
            {
                // Unkeyed rows, unchanged values and read-only state only restore the checkbox.
                if (Record == null || value == Record.MinimumSize || !CanEditMinimumSize)
                {
                    RaisePropertyChanged(nameof(MinimumSize));
                    return;
                }
                // Save, not SaveOrRefuse: this change has no refusal message.
                owner.Save(() => owner.Session.SetMinimumSize(Record, value));
                RaisePropertyChanged(nameof(MinimumSize));
            }
        }
        public string MinimumSizeTip =>
            "Pipes are never sized smaller than this connector, in every type: for a size the code sets,"
            + " such as a water closet's outlet or an appliance's gas inlet. Unchecked, the connector's"
            + " size sets no minimum.";

        public bool IsKeyed => Record != null;
        public bool CanRename => IsKeyed && owner.IsEditable;
        public bool CanEditConnector => owner.IsEditable;
        public string UnkeyableNote { get; }
        public bool IsUnkeyable => !IsKeyed;
        public bool IsVent => Record?.IsVent ?? false;
        public bool HasValues => IsKeyed && !IsVent;

        /// <summary>Editable unless the values are read-only or the system
        /// can't be edited here.</summary>
        public bool CanEdit => owner.IsEditable && owner.CanEdit(SystemKey);
        private bool IsAquaBIMOnly => !owner.CanEdit(SystemKey);
        public bool ShowReadOnlyNote => IsKeyed && IsAquaBIMOnly;
        public string ReadOnlyNote => "Uses AquaBIM sizing features. Edit it in AquaBIM.";
        public bool ShowValues => HasValues && !IsAquaBIMOnly;
        public bool ShowVentNote => IsVent && !IsAquaBIMOnly;
        public FamilyValueList Values { get; }

        private bool _noValues;
        public bool ShowNoValuesNote => ShowValues && _noValues;

        public void Refresh(List<string> typeNames, List<TypeRecord> types)
        {
            // The size text is built from each selected type's diameter through owner.Show,
            // formatted by the session's size format.
            _size = owner.Show(typeNames.Select(n => owner.Session.Diameter(Element, n)),
                owner.Session.FormatSize);
            if (HasValues)
            {
                Values.Refresh(types);
                // All is true on an empty list, so with no selected types the no-values note shows
                // for every row that has values.
                _noValues = types.All(t => t == null || t.IsEmptyFor(Record.Id));
            }
            // Raises every property so the whole row re-reads.
            RaisePropertyChanged(string.Empty);
        }
    }
}
