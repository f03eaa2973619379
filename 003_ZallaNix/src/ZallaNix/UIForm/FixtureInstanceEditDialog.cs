/*
 * Backs a WPF dialog for editing loads on picked fixture instances in a Revit document.
 * FixtureInstanceEditViewModel wraps every fixture as a FixtureInstanceItem and builds a working
 * subset from the enabled items the user ticks. That subset's connector rows become
 * FixtureInstanceEditRow objects, each with its own value list, plus one totals list. Type and
 * flush valve changes each run in a Revit transaction, after which the view refreshes from the
 * working set. A type change also rereads all fixtures from the document. SelectionChanged must
 * run whenever the ticks change, so the baseline types and the working set match the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.PipeSizing;
using ZallaNix.Utilities.Extensions;
using DMUtil = ZallaNix.DMUtil;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// What one fixture looks like in the list. Off when its family can't be
    /// edited here: such a fixture is not part of the working set at all.
    /// </summary>
    public class FixtureInstanceItem : ViewModelBase
    {
        /// <summary>
        /// Set after the first Read, so later rereads keep the user's tick instead of resetting it
        /// to IsEnabled.
        /// </summary>
        bool read;
        string refusalTip;
        bool _isSelected;
        List<string> leftOut = new List<string>();

        public FixtureInstanceItem(int index)
        {
            Index = index;
        }

        public int Index { get; }
        public string Name { get; private set; }
        public bool IsEnabled { get; private set; }
        public string ToolTip { get; private set; }

        public void Read(ConnectorLoadsFixtures all)
        {
            var fixture = all.Edit.Fixtures[Index];
            all.Edit.Refusals.TryGetValue(Index, out var refusal);
            bool notSetUp = all.Edit.NotSetUp.Contains(Index);
            Name = fixture.Family + ": " + fixture.Type;
            // A refused fixture stays pickable when its refusal is only that it is not set up; any
            // other refusal disables it.
            IsEnabled = refusal == null | notSetUp;
            // The prefix tells the two refusal kinds apart in the tooltip; the refusal text
            // follows it.
            refusalTip = refusal == null
                ? null
                : (notSetUp ? "Not set up: " : "Can't be edited: ") + refusal;
            if (!read) _isSelected = IsEnabled;
            read = true;
            SetToolTip();
            // An empty property name tells WPF bindings that every property of the item changed.
            RaisePropertyChanged(string.Empty);
        }

        /// <summary>Overrides left out, as this instance is set up now.</summary>
        public void SetLeftOut(List<string> notes)
        {
            // Drops notes the refusal tip already ends with, so the same text isn't shown twice in
            // the tooltip.
            leftOut = notes.Where(n =>
                refusalTip == null || !refusalTip.EndsWith(n, StringComparison.Ordinal)).ToList();
            SetToolTip();
            RaisePropertyChanged(nameof(ToolTip));
        }

        void SetToolTip()
        {
            var lines = new List<string>();
            if (refusalTip != null) lines.Add(refusalTip);
            lines.AddRange(leftOut.Select(n => n.CapitalizeFirstLetter()));
            // Null rather than empty text when there is nothing to say, such as an enabled fixture
            // with no left-out notes.
            ToolTip = lines.Count == 0 ? null : string.Join(Environment.NewLine, lines);
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; RaisePropertyChanged(nameof(IsSelected)); }
        }
    }

    /// <summary>
    /// Values shared across the picked fixtures' connectors of one system.
    /// </summary>
    public class FixtureInstanceEditRow : ViewModelBase
    {
        readonly FixtureInstanceEditViewModel owner;
        internal readonly FixtureLoadsRow Row;

        public FixtureInstanceEditRow(FixtureInstanceEditViewModel owner, FixtureLoadsRow row)
        {
            this.owner = owner;
            Row = row;
            Values = new InstanceValueList(owner, this);
        }

        public string Description { get { return Row.Label; } }
        public string System { get { return ConnectorLoadsReconcile.SystemName(Row.System); } }
        /// <summary>
        /// With BySystem the label is shown alone; otherwise the system name follows in brackets.
        /// </summary>
        public string Header { get { return owner.Edit.BySystem ? Row.Label : Row.Label + " (" + System + ")"; } }
        /// <summary>
        /// Reads each target's matched connector and collapses the values through One; Size below
        /// works the same way.
        /// </summary>
        public string Direction { get { return One(Row.Targets.Select(t => DirectionOf(owner.ConnectorOf(t.Fixture, t.Record)))); } }
        public string Size { get { return One(Row.Targets.Select(t => SizeOf(owner.ConnectorOf(t.Fixture, t.Record)))); } }

        static string DirectionOf(Connector c)
        {
            try
            {
                // A null connector falls to the default branch and yields empty text, as does any
                // exception thrown while reading the connector.
                switch (c?.Direction)
                {
                    case FlowDirectionType.In: return "In";
                    case FlowDirectionType.Out: return "Out";
                    case FlowDirectionType.Bidirectional: return "Bidirectional";
                    default: return "";
                }
            }
            catch { return ""; }
        }

        string SizeOf(Connector c)
        {
            // Only round connectors show a size: the diameter is twice the radius, in feet,
            // formatted with the document's units.
            try { return c != null && c.Shape == ConnectorProfileType.Round ? owner.FormatSize(c.Radius * 2) : ""; }
            catch { return ""; }
        }

        static string One(IEnumerable<string> values)
        {
            // For example, {"In", "In"} gives "In", {"In", "Out"} gives "<Varies>", and no targets
            // give empty text.
            var all = values.Distinct().ToList();
            return all.Count == 1 ? all[0] : all.Count == 0 ? "" : FixtureInstanceEditViewModel.Varies;
        }

        /// <summary>
        /// ShowReadOnlyNote and ShowValues are always opposites, so each row shows either its
        /// values or the read-only note.
        /// </summary>
        public bool CanEdit { get { return owner.CanEdit(Row.System); } }
        public bool ShowReadOnlyNote { get { return !CanEdit; } }
        public bool ShowValues { get { return CanEdit; } }
        public string ReadOnlyNote { get { return "Uses AquaBIM sizing features. Edit it in AquaBIM."; } }

        public InstanceValueList Values { get; }

        /// <summary>
        /// Refreshes the values first, then tells bindings that every row property may have
        /// changed.
        /// </summary>
        public void Refresh()
        {
            Values.Refresh();
            RaisePropertyChanged(string.Empty);
        }
    }

    /// <summary>
    /// Changes shared by the picked fixtures, and the working set under them.
    /// </summary>
    public class FixtureInstanceEditViewModel : ViewModelBase
    {
        public const string Varies = "<Varies>";

        /// <summary>
        /// all holds every fixture; session is the subset built from the enabled, ticked items, and
        /// is replaced on each Read.
        /// </summary>
        ConnectorLoadsFixtures all;
        ConnectorLoadsFixtures session;

        public ObservableCollection<FixtureInstanceEditRow> Rows { get; }
            = new ObservableCollection<FixtureInstanceEditRow>();

        public FixtureInstanceEditViewModel(ConnectorLoadsFixtures all)
        {
            this.all = all;
            var items = new List<FixtureInstanceItem>();
            for (int i = 0; i < all.Fixtures.Count; i++)
            {
                var item = new FixtureInstanceItem(i);
                item.Read(all);
                items.Add(item);
            }
            // Items keeps this name order for good, while each item's Index still points into
            // all.Fixtures.
            using (var comparer = new DMUtil.NaturalComparer())
                Items = items.OrderBy(i => i.Name, comparer).ToList();
            // Builds the first working set from the default ticks, which are the enabled items.
            SelectionChanged();
        }

        public bool IsAquaBIM { get { return true; } }
        /// <summary>Every fixture, ordered by name.</summary>
        public List<FixtureInstanceItem> Items { get; }
        public InstanceValueList Totals { get; private set; }
        public FixtureLoadsEdit Edit { get { return session.Edit; } }
        internal ConnectorLoadsFixtures Session { get { return session; } }
        public bool WholeInfoVisible { get { return session.Fixtures.Count > 0; } }

        /// <summary>Rereads the working set from the fixtures picked in the list.</summary>
        public void SelectionChanged()
        {
            // The baseline for type changes: each picked fixture's type at the time the picks were
            // made. ChangeType doesn't reset it, so "<Varies>" can restore it later.
            initialTypes = Items.Where(i => i.IsSelected && i.IsEnabled)
                .Select(i => all.Fixtures[i.Index])
                .ToDictionary(f => f.Id, f => f.Symbol.Id);
            typeInitiallyVaries = initialTypes.Values.Distinct().Count() > 1;
            Read();
        }

        void Read()
        {
            // Indices are sorted so the subset keeps all's order, whatever order Items are in.
            session = all.Subset(Items.Where(i => i.IsSelected && i.IsEnabled)
                .Select(i => i.Index).OrderBy(i => i));
            Rows.Clear();
            foreach (var row in session.Edit.Rows)
                Rows.Add(new FixtureInstanceEditRow(this, row));
            // A null row makes this list the totals across the working set.
            Totals = new InstanceValueList(this, null);
            SelectConnector();
            foreach (var item in Items)
            {
                // Session notes name their fixture by label, so each ticked item takes the notes
                // with its label prefix, minus the prefix. Unticked or disabled items get none.
                string prefix = all.Edit.Fixtures[item.Index].Label + ": ";
                item.SetLeftOut(item.IsSelected && item.IsEnabled
                    ? session.Edit.Notes.Where(n => n.StartsWith(prefix, StringComparison.Ordinal))
                        .Select(n => n.Substring(prefix.Length)).ToList()
                    : new List<string>());
            }
            // Type options are set before the refresh and before the notifications below, so the
            // bound combo box sees the new list and pick together.
            SetTypeOptions();
            Refresh();
            RaisePropertyChanged(string.Empty);
            RaisePropertyChanged(nameof(SelectedType));
        }

        public string FamilyText { get { return Show(f => f.Family); } }
        public List<string> TypeOptions { get; private set; }
        public bool CanChangeType { get; private set; }
        public string TypeTip
        {
            get
            {
                return CanChangeType
                    ? "The fixtures' type. Their overrides are kept."
                    : "The fixtures are of different families.";
            }
        }

        void SetTypeOptions()
        {
            var names = session.Fixtures.Select(f => f.Symbol.Name).Distinct().ToList();
            var options = new List<string>();
            // "<Varies>" is offered while the types differ now, or differed when the fixtures were
            // picked, so it can be used to restore them.
            if (typeInitiallyVaries || names.Count > 1) options.Add(Varies);
            typeIds.Clear();
            // Types can be changed only when every picked fixture shares one family; the options
            // are then that family's types.
            CanChangeType = session.Fixtures.Count > 0
                && session.Fixtures.Select(f => f.Symbol.Family.Id.GetIdValue()).Distinct().Count() == 1;
            if (CanChangeType)
            {
                var doc = session.Doc;
                foreach (var symbol in session.Fixtures[0].Symbol.Family.GetFamilySymbolIds()
                    .Select(id => doc.GetElement(id) as FamilySymbol).Where(s => s != null))
                    typeIds[symbol.Name] = symbol.Id;
                using (var comparer = new DMUtil.NaturalComparer())
                    options.AddRange(typeIds.Keys.OrderBy(n => n, comparer));
            }
            TypeOptions = options;
            // The backing field is set directly, because the setter would start a type change.
            _selectedType = names.Count == 1 ? names[0] : Varies;
        }

        string _selectedType;
        public string SelectedType
        {
            get { return _selectedType; }
            set
            {
                // Ignores empty text, the current pick, and any pick while the fixtures span
                // several families.
                if (string.IsNullOrEmpty(value) || value == _selectedType || !CanChangeType) return;
                if (value == Varies)
                {
                    // Choosing "<Varies>" restores each fixture's baseline type. If the types
                    // never differed, there is nothing to restore, and the notification puts the
                    // combo box back on the current value.
                    if (typeInitiallyVaries) ChangeType(f => initialTypes[f.Id]);
                    else RaisePropertyChanged(nameof(SelectedType));
                }
                else if (typeIds.TryGetValue(value, out ElementId id)) ChangeType(f => id);
            }
        }

        /// <summary>
        /// Applies typeOf to every fixture in one transaction, then rereads everything whether or
        /// not the change succeeded.
        /// </summary>
        void ChangeType(Func<FamilyInstance, ElementId> typeOf)
        {
            var doc = session.Doc;
            try
            {
                using (var t = new Transaction(doc, cmd_PipeSizing_2_ElementEdit.name))
                {
                    t.Start();
                    foreach (var fixture in session.Fixtures)
                    {
                        var id = typeOf(fixture);
                        // Fixtures already of the target type are skipped.
                        if (fixture.Symbol.Id.GetIdValue() == id.GetIdValue()) continue;
                        // An inactive type is activated before any fixture is switched to it.
                        if (doc.GetElement(id) is FamilySymbol symbol && !symbol.IsActive) symbol.Activate();
                        fixture.ChangeTypeId(id);
                    }
                    t.Commit();
                }
            }
            catch (Exception ex) { DMUtil.MessageBoxWarning("The type couldn't be changed: " + ex.Message); }
            // Reread from the document.
            all = all.Reopen();
            foreach (var item in Items) item.Read(all);
            // Read rather than SelectionChanged, so the picks and the baseline types are kept.
            Read();
        }

        string Show(Func<FixtureLoadsInput, string> value)
        {
            var values = session.Edit.Fixtures.Select(value).Distinct().ToList();
            return values.Count == 1 ? values[0] : values.Count == 0 ? "" : Varies;
        }

        FixtureInstanceEditRow _selectedConnector;

        void SelectConnector()
        {
            // Picks the row whose description matches the one last chosen, ignoring case, so a
            // rebuild keeps the user's row; otherwise the first row, or null when there are none.
            _selectedConnector = Rows.FirstOrDefault(o => string.Equals(o.Description, lastConnector, StringComparison.CurrentCultureIgnoreCase))
                                 ?? Rows.FirstOrDefault();
        }

        string lastConnector;

        public FixtureInstanceEditRow SelectedConnector
        {
            get { return _selectedConnector; }
            set
            {
                if (value == null || value == _selectedConnector) return;
                // Commits the focused field first, so a pending edit is saved to the row that was
                // showing it.
                PipeSizingFields.CommitFocused();
                _selectedConnector = value;
                // Remembered for SelectConnector after the next Read.
                lastConnector = value.Description;
                RaisePropertyChanged(nameof(SelectedConnector));
                RaisePropertyChanged(nameof(HasSelectedConnector));
            }
        }

        public bool HasSelectedConnector { get { return _selectedConnector != null; } }
        /// <summary>What "Connector" means here, by the pickers' wording.</summary>
        public string ConnectorTip
        {
            get
            {
                return session.Edit.BySystem
                    ? "The fixtures are of several families: each fixture's connector of the system picked."
                    : "The connectors of the fixtures' family. They are changed in Family Edit.";
            }
        }

        public bool HasTotal { get { return IsAquaBIM && session.Edit.TotalFixtures.Any(); } }

        internal bool CanEdit(string system) => IsAquaBIM || !PipeSizingClassification.IsAquaBIMOnly(system);

        public bool HasFlushValve { get { return IsAquaBIM && session.Edit.Usable.Count > 0; } }
        public const string Yes = "Yes";
        public const string No = "No";
        string FlushValveDefault
        {
            get
            {
                // "Family default" shows the family's value in brackets: "Family default (Yes)"
                // when all agree, "(<Varies>)" when mixed, and no brackets when no value is found.
                var values = session.Edit.FlushValveFamily();
                string family = values.Count == 0 ? ""
                    : values.Distinct().Count() > 1 ? Varies
                    : values[0] ? Yes : No;
                return family.Length == 0 ? "Family default" : "Family default (" + family + ")";
            }
        }
        string FlushValveKind(bool? value) => value == null ? FlushValveDefault : value.Value ? Yes : No;
        bool FlushValveVaries { get { return session.Edit.FlushValveOverrides().Distinct().Count() > 1; } }
        public List<string> FlushValveOptions
        {
            get
            {
                var options = new List<string> { FlushValveDefault, Yes, No };
                // "<Varies>" goes first while the overrides differ now or differed at first.
                if (FlushValveVaries || session.Edit.FlushValveInitiallyVaries) options.Insert(0, Varies);
                return options;
            }
        }
        public string FlushValve
        {
            get
            {
                var values = session.Edit.FlushValveOverrides();
                // With no overrides to read, the default text is shown.
                if (values.Count == 0) return FlushValveDefault;
                return FlushValveVaries ? Varies : FlushValveKind(values[0]);
            }
            set
            {
                // A rejected pick is re-raised so the combo box goes back to the current value.
                if (string.IsNullOrEmpty(value) || value == FlushValve || !HasFlushValve)
                { RaisePropertyChanged(nameof(FlushValve)); return; }
                if (value == Varies)
                {
                    // "<Varies>" restores the first overrides only if they differed; otherwise
                    // nothing changes, and the notifications below reset the combo box.
                    if (session.Edit.FlushValveInitiallyVaries) Save(() => session.RestoreFlushValve());
                }
                else
                {
                    // Any text other than Yes or No, such as "Family default (Yes)", maps to null,
                    // which clears the override.
                    bool? v = value == Yes ? (bool?)true : value == No ? (bool?)false : null;
                    Save(() => session.SetFlushValve(v));
                }
                RaisePropertyChanged(nameof(FlushValveOptions));
                RaisePropertyChanged(nameof(FlushValve));
            }
        }
        public string FlushValveTip { get { return "A flush valve fixture: pipes that serve it convert Demand Curve categories on the curve's flush valve points. Family default is its type's, set in Family Edit."; } }

        public bool HasNotSetUp { get { return session.Edit.NotSetUp.Count > 0; } }
        public string NotSetUpHint { get { return "Not set up\nA picked fixture's family has no AeroAquaBIM load values, so Calculate adds nothing for it.\nUse \"Family Edit\" to set it up."; } }

        /// <summary>The fixture whose connectors Family Edit changes. Set when the user asks, never stored in Revit.</summary>
        public FamilyInstance FamilyEditFixture { get; private set; }

        string FamilyEditRefusal()
        {
            // Checked in this order: no fixture, then several families, then the project's own
            // refusal for the family. Null means Family Edit is allowed.
            if (session.Fixtures.Count == 0) return "Pick a fixture in the list.";
            if (session.Fixtures.Select(f => f.Symbol.Family.Id.GetIdValue()).Distinct().Count() > 1)
                return "Pick fixtures of one family in the list.";
            return ConnectorLoadsProject.Refusal(session.Doc, session.Fixtures[0].Symbol.Family);
        }

        public bool CanFamilyEdit { get { return FamilyEditRefusal() == null; } }
        public string FamilyEditTip { get { return FamilyEditRefusal() ?? "Closes Fixture Edit and opens the family of the picked fixtures in Family Edit, then comes back here."; } }

        public void RequestFamilyEdit()
        {
            // Only sets the fixture to edit; the caller acts on it.
            if (CanFamilyEdit) FamilyEditFixture = session.Fixtures[0];
        }

        public void Refresh()
        {
            // Totals are refreshed only when there is a total to show.
            if (HasTotal) Totals.Refresh();
            foreach (var row in Rows) row.Refresh();
        }

        internal static string FormatNumber(double value) { return FixtureFamilyEditViewModel.FormatNumber(value); }

        Dictionary<ElementId, ElementId> initialTypes = new Dictionary<ElementId, ElementId>();
        bool typeInitiallyVaries;
        readonly Dictionary<string, ElementId> typeIds = new Dictionary<string, ElementId>();

        // A blank value uses the family's.
        internal bool TryValue(string text, string shown, string field, out double? value)
        {
            // Returns true when a value should be saved, with null for a blank entry. For example,
            // if " 2.5 " is typed while "2.5" is shown, it returns false; a blank entry returns
            // true with null; "-1" warns and returns false; "4" returns true with 4.
            value = null;
            text = text?.Trim() ?? "";
            // Unchanged text saves nothing; Refresh puts back the text as shown.
            if (text == (shown ?? "")) { Refresh(); return false; }
            if (text.Length == 0) return true;
            if (!PipeSizingSettingsViewModel.TryNumber(text, out double parsed) || parsed < 0)
            {
                DMUtil.MessageBoxWarning(field + " must be a number of 0 or more, or blank to use the family's.");
                Refresh();
                return false;
            }
            value = parsed;
            return true;
        }

        internal void Save(Action change)
        {
            try
            {
                // Runs the change in one transaction, shows any failure as a warning, and
                // refreshes in either case so the view matches the document.
                using (var transaction = new Transaction(session.Doc, cmd_PipeSizing_2_ElementEdit.name))
                {
                    transaction.Start();
                    change();
                    transaction.Commit();
                }
            }
            catch (Exception ex) { DMUtil.MessageBoxWarning("The change couldn't be saved: " + ex.Message); }
            Refresh();
        }

        /// <summary>The project's shared parameter picked for one fixture, or null if cancelled.</summary>
        internal DMSharedParameterClass PickParameter(string current)
        {
            if (session.Fixtures.Count == 0) return null;
            // The first picked fixture serves as the context for the parameter dialog.
            var model = new SelectSharedParamModel(session.Doc, session.Fixtures[0], current);
            var view = new SelectSharedParamView(new SelectSharedParamViewModel(model));
            // ShowDialog returns true only when the dialog is confirmed; a cancel or a close
            // returns null.
            return view.ShowDialog() == true ? model.SelectedParameter : null;
        }

        /// <summary>The parameter's name, and its values across the picked fixtures.</summary>
        internal string ParameterText(string parameter, IEnumerable<int> fixtures)
        {
            // The indices refer to session.Fixtures. Missing values count as empty, so {"A", "A"}
            // gives "Name / A", {"A", "B"} gives "Name / <Varies>", and all empty gives just the
            // name.
            var values = fixtures.Select(i => new DMSharedParameterClass(session.Fixtures[i], parameter)).ToList();
            if (values.Count == 0) return parameter;
            // Uses the parameter name read from the first fixture when it has one, otherwise the
            // text passed in.
            string name = string.IsNullOrEmpty(values[0].Name) ? parameter : values[0].Name;
            var all = values.Select(v => v.Value ?? "").Distinct().ToList();
            string value = all.Count == 1 ? all[0] : Varies;
            return string.IsNullOrEmpty(value) ? name : name + " / " + value;
        }

        internal Connector ConnectorOf(int fixture, ConnectorRecord record)
        {
            var input = session.Edit.Fixtures[fixture];
            // The matched records line up with the fixture's pipe connectors by position. The loop
            // returns the connector whose matched record has the same id, or null when none does.
            var matched = ConnectorLoadsMatch.MatchConnectors(input.FamilyData, input.Connectors);
            var connectors = ConnectorLoadsFixtures.PipeConnectors(session.Fixtures[fixture]);
            for (int i = 0; i < matched.Length && i < connectors.Count; i++)
                if (matched[i]?.Id == record.Id) return connectors[i];
            return null;
        }

        /// <summary>
        /// Lengths arrive in feet and are formatted with the document's units.
        /// </summary>
        internal string FormatSize(double feet) => PipeSizingUnits.FormatSize(session.Doc.GetUnits(), feet);
    }
}
