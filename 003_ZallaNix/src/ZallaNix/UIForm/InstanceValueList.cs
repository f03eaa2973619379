using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ZallaNix.PipeSizing;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// The loads of one connector row of the picked fixtures (or of their totals row): one field per
    /// load, each showing the fixtures' values. A value typed in overrides the family's on every picked
    /// fixture; blank goes back to the family's.
    /// </summary>
    public class InstanceValueList : ViewModelBase
    {
        /// <summary>
        /// Any edit goes through owner, which holds the edit data and the session; row is null only
        /// for the totals row.
        /// </summary>
        readonly FixtureInstanceEditViewModel owner;
        readonly FixtureInstanceEditRow row;
        InstanceValueField _selectedField;

        public InstanceValueList(FixtureInstanceEditViewModel owner, FixtureInstanceEditRow row)
        {
            this.owner = owner;
            this.row = row;
        }

        public ObservableCollection<InstanceValueField> Fields { get; } = new ObservableCollection<InstanceValueField>();

        /// <summary>The row's fixtures and connectors; null for the totals row.</summary>
        internal FixtureLoadsRow Row { get { return row?.Row; } }
        internal bool IsTotals { get { return row == null; } }
        internal FixtureInstanceEditViewModel Owner { get { return owner; } }

        public bool CanEdit { get { return row == null || row.CanEdit; } }

        public InstanceValueField SelectedField
        {
            get { return _selectedField; }
            set { _selectedField = value; RaisePropertyChanged(nameof(SelectedField)); }
        }

        /// <summary>Reads the fields again from the fixtures, keeping the selected load selected.</summary>
        public void Refresh()
        {
            // The totals row lists the loads across every row; any other row lists only its own.
            var names = IsTotals ? owner.Edit.TotalNames() : owner.Edit.Names(Row);
            // Fields are rebuilt only when the names or their category flags differ in order, so
            // the existing field objects and their bindings survive an ordinary refresh.
            bool same = Fields.Count == names.Count
                && Fields.Zip(names, (f, n) => ConnectorLoadNames.SameName(f.Name, n.Name) && f.NoCategory == n.NoCategory).All(b => b);
            if (!same)
            {
                // The rebuilt fields are new objects, so the selection is found again by name; if
                // that load is gone the first field is taken, or null when there are none.
                string selected = SelectedField?.Name;
                Fields.Clear();
                foreach (var name in names)
                    Fields.Add(new InstanceValueField(this, name.Name, name.NoCategory));
                SelectedField = Fields.FirstOrDefault(f => selected != null && ConnectorLoadNames.SameName(f.Name, selected))
                    ?? Fields.FirstOrDefault();
            }
            // Every field re-reads its values even when the list was kept, since the fixtures'
            // numbers may have changed.
            foreach (var field in Fields) field.Refresh();
        }

        /// <summary>Adds a load the fixtures' families don't have yet, and selects it.</summary>
        public InstanceValueField New()
        {
            // Returns null without adding anything when the row can't be edited.
            if (!CanEdit) return null;
            string name = owner.Edit.NewName(Row);
            if (IsTotals) owner.Edit.AddTotalName(name);
            else owner.Edit.AddName(Row, name);
            // Refresh has to run before the lookup so that the field for the new name exists.
            Refresh();
            SelectedField = Fields.FirstOrDefault(f => ConnectorLoadNames.SameName(f.Name, name));
            return SelectedField;
        }

        /// <summary>Puts the selected load back as the fixtures had it when the window opened.</summary>
        public void Restore()
        {
            var field = SelectedField;
            if (field == null || !CanEdit) return;
            owner.Save(() => owner.Session.RestoreSource(Row, field.Name));
        }
    }

    /// <summary>
    /// One load of the picked fixtures' connector: the family's value, and the value in use (the
    /// fixture's override, else the family's), typed in or taken from a parameter.
    /// </summary>
    public class InstanceValueField : ViewModelBase
    {
        public const string StandardInput = "Standard input", BasedOnParameter = "Based on parameter";

        readonly InstanceValueList list;
        string _text;

        public InstanceValueField(InstanceValueList list, string name, bool noCategory)
        {
            this.list = list;
            Name = name;
            NoCategory = noCategory;
        }

        FixtureInstanceEditViewModel Owner { get { return list.Owner; } }
        FixtureLoadsEdit Edit { get { return list.Owner.Edit; } }

        public string Name { get; private set; }

        /// <summary>Renames the fixtures' override; a load their family has keeps its name.</summary>
        public string NameText
        {
            get { return Name; }
            set
            {
                string name = ConnectorLoadNames.Clean(value);
                // A cleaned-away name, the same name or a locked row changes nothing; raising
                // NameText puts the old name back in the box. The compare is ordinal, so a change
                // of case alone counts as a rename.
                if (name == null || string.Equals(name, Name, StringComparison.Ordinal) || !list.CanEdit) { RaisePropertyChanged(nameof(NameText)); return; }
                // Captured before the save because Name is only changed once the rename succeeds.
                string from = Name;
                bool renamed = false;
                // renamed stays false unless the saved action runs and reports success.
                Owner.Save(() => renamed = Owner.Session.RenameOverride(list.Row, from, name));
                if (!renamed)
                {
                    DMUtil.MessageBoxWarning("\"" + from + "\" is the family's load: rename it in Family Edit.");
                    RaisePropertyChanged(nameof(NameText));
                    return;
                }
                // The list is refreshed after the name changes so that its fields are rebuilt
                // under the new name.
                Name = name;
                list.Refresh();
            }
        }

        /// <summary>True when the project has no load category by this name for the connector's system.</summary>
        public bool NoCategory { get; }
        public string Category { get { return NoCategory ? "None in project" : ""; } }
        public bool CanEdit { get { return list.CanEdit; } }

        /// <summary>The family's value, for comparison.</summary>
        public string FamilyText { get { return FixtureLoadsEdit.Show(Edit.FamilyNumbers(list.Row, Name), FixtureInstanceEditViewModel.FormatNumber); } }

        /// <summary>
        /// Read afresh on every access, so each property below reflects the fixtures as they are
        /// now.
        /// </summary>
        List<LoadSource> Overrides { get { return Edit.OverrideSources(list.Row, Name).ToList(); } }
        public bool IsOverridden { get { return Overrides.Any(s => !s.IsNone); } }

        /// <summary>
        /// False when there are no overrides, so an empty row shows Standard input.
        /// </summary>
        bool AllParameter { get { var o = Overrides; return o.Count > 0 && o.All(s => s.Parameter != null); } }
        bool AnyParameter { get { return Overrides.Any(s => s.Parameter != null); } }
        /// <summary>
        /// Varies means some fixtures, but not all, read from a parameter.
        /// </summary>
        bool SourceVaries { get { return AnyParameter && !AllParameter; } }

        public List<string> SourceOptions
        {
            get
            {
                var options = new List<string> { StandardInput, BasedOnParameter };
                // Varies is offered first while the source is mixed, or was mixed when the window
                // opened, so it can be picked to return to that state.
                if (SourceVaries || Edit.SourceInitiallyVaries(list.Row, Name)) options.Insert(0, FixtureInstanceEditViewModel.Varies);
                return options;
            }
        }

        public string Source
        {
            get { return SourceVaries ? FixtureInstanceEditViewModel.Varies : AllParameter ? BasedOnParameter : StandardInput; }
            set
            {
                // Raising Source without a change makes the box read the current value again,
                // undoing the pick.
                if (string.IsNullOrEmpty(value) || value == Source || !CanEdit) { RaisePropertyChanged(nameof(Source)); return; }
                if (value == FixtureInstanceEditViewModel.Varies)
                {
                    // Choosing Varies can only go back to the mixed state the fixtures had at
                    // open; otherwise the pick is undone.
                    if (Edit.SourceInitiallyVaries(list.Row, Name)) Owner.Save(() => Owner.Session.RestoreSource(list.Row, Name));
                    else RaisePropertyChanged(nameof(Source));
                }
                else if (value == BasedOnParameter)
                {
                    // The picker opens on the first parameter any fixture already reads from.
                    string current = Overrides.Select(s => s.Parameter).FirstOrDefault(p => p != null);
                    DMSharedParameterClass picked = Owner.PickParameter(current);
                    // A cancelled pick, or a parameter with no save string, leaves the source as
                    // it was.
                    if (picked == null || string.IsNullOrEmpty(picked.SaveString)) { RaisePropertyChanged(nameof(Source)); return; }
                    Owner.Save(() => Owner.Session.SetOverrideSource(list.Row, Name, new LoadSource { Parameter = picked.SaveString }));
                }
                else
                    Owner.Save(() => Owner.Session.PinResolved(list.Row, Name));
            }
        }

        public bool IsParameter { get { return AllParameter; } }

        /// <summary>The parameter the fixtures read the value from, with its values across them.</summary>
        public string ParameterText
        {
            get
            {
                // Distinct keeps null for fixtures without a parameter, so a name shows only when
                // every override reads the same one; no overrides at all shows Varies.
                var parameters = Overrides.Select(s => s.Parameter).Distinct().ToList();
                return parameters.Count == 1 && parameters[0] != null
                    ? Owner.ParameterText(parameters[0], Edit.FixturesOf(list.Row))
                    : FixtureInstanceEditViewModel.Varies;
            }
        }

        /// <summary>The value in use on the fixtures; typing one sets it on every one of them.</summary>
        public string Text
        {
            get { return _text; }
            set
            {
                // On a locked row the owner refresh puts the shown values back.
                if (!CanEdit) { Owner.Refresh(); return; }
                // Typing the Varies text restores the mixed sources only if they were mixed at
                // open and the field isn't already showing Varies; otherwise the shown values are
                // read again.
                if (value?.Trim() == FixtureInstanceEditViewModel.Varies)
                {
                    if (_text != FixtureInstanceEditViewModel.Varies && Edit.SourceInitiallyVaries(list.Row, Name))
                        Owner.Save(() => Owner.Session.RestoreSource(list.Row, Name));
                    else Owner.Refresh();
                    return;
                }
                // The column name for messages: load "X" on the totals row gives "Total X".
                string column = (list.IsTotals ? "Total " : "") + Name;
                if (Owner.TryValue(value, _text, column, out double? number))
                    Owner.Save(() => Owner.Session.SetOverride(list.Row, Name, number));
            }
        }

        public string Tip
        {
            get
            {
                return NoCategory
                    ? "The project has no load category named \"" + Name + "\" for this connector's system, so Calculate doesn't add this load."
                    : "The value these fixtures add to the load category \"" + Name + "\". Blank: the family's value.";
            }
        }

        public void Refresh()
        {
            // _text is set directly, not through Text, so a refresh never saves; the empty
            // property name is taken by WPF bindings as every property.
            _text = FixtureLoadsEdit.Show(Edit.ResolvedNumbers(list.Row, Name), FixtureInstanceEditViewModel.FormatNumber);
            RaisePropertyChanged(string.Empty);
        }
    }
}
