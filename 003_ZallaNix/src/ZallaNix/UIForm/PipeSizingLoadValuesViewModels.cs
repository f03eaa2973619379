/*
 * View models for editing the loads of a fixture family's connectors. FamilyValueList holds one
 * FamilyValueField per load of a connector row, or of the totals row when no row is given. Each
 * field shows that load's values and sources across the types passed to Refresh. Edits are written
 * by passing a session call to owner.Save. Refresh then rebuilds the fields from the session's
 * load names, and each field reloads its per-type sources and text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ZallaNix;
using ZallaNix.PipeSizing;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// The loads of one connector row (or of the totals row): one field per load,
    /// each with its values across the selected types.
    /// </summary>
    public class FamilyValueList : ViewModelBase
    {
        private readonly FixtureFamilyEditViewModel owner;
        /// <summary>
        /// Null for the totals row. Record, ConnectorId and IsTotals all follow from it, so the
        /// totals list works with a null record.
        /// </summary>
        private readonly FixtureFamilyConnectorRow row;
        private FamilyValueField _selectedField;

        public ObservableCollection<FamilyValueField> Fields { get; } = new ObservableCollection<FamilyValueField>();

        public FamilyValueList(FixtureFamilyEditViewModel owner, FixtureFamilyConnectorRow row)
        {
            this.owner = owner;
            this.row = row;
        }

        internal ConnectorRecord Record => row?.Record;
        internal int? ConnectorId => row?.Record?.Id;
        internal bool IsTotals => row == null;

        /// <summary>
        /// The totals row follows the owner's IsEditable flag, while a connector row uses its own
        /// CanEdit.
        /// </summary>
        public bool CanEdit => row == null ? owner.IsEditable : row.CanEdit;
        public bool InProject => owner.InProject;
        /// <summary>
        /// A connector row must keep one load and the totals row may be emptied. For example, a
        /// connector row with a single field gives false here, and DeleteTip explains why.
        /// </summary>
        public bool CanDelete => CanEdit && SelectedField != null && (IsTotals || Fields.Count > 1);
        public string DeleteTip => IsTotals || Fields.Count > 1
            ? "Deletes the selected load category's load from every type."
            : "A connector keeps at least one load.";

        public FamilyValueField SelectedField
        {
            get { return _selectedField; }
            set
            {
                // CanDelete depends on the selection, so both are raised together.
                _selectedField = value;
                RaisePropertyChanged("SelectedField");
                RaisePropertyChanged("CanDelete");
            }
        }

        public void Refresh(List<TypeRecord> types)
        {
            // Fields are reconciled first so that the loop below refreshes exactly the current
            // loads with the given types.
            Sync(owner.Session.LoadNames(Record));
            foreach (FamilyValueField field in Fields)
                field.Refresh(types);
            // The field count may have changed, so both delete properties are raised again.
            RaisePropertyChanged("CanDelete");
            RaisePropertyChanged("DeleteTip");
        }

        /// <summary>Reconciles the fields to the connector's loads, in their order,
        /// keeping the selected load selected when it still exists.</summary>
        private void Sync(List<string> names)
        {
            // The fields are kept only when the counts match and each pair agrees on name (by
            // SameName) and on the NoCategory flag. Any difference rebuilds every field.
            bool same = Fields.Count == names.Count
                && Fields.Zip(names, (f, n) => ConnectorLoadNames.SameName(f.Name, n)
                    && f.NoCategory == owner.Session.NoCategory(Record, n)).All(b => b);
            if (same)
                return;

            // The selection is remembered by name, because Clear replaces every field object.
            string selected = SelectedField?.Name;
            Fields.Clear();
            foreach (string name in names)
                Fields.Add(new FamilyValueField(owner, this, name, owner.Session.NoCategory(Record, name)));
            // If the load "A" was selected and still exists, it is reselected. Otherwise the first
            // field is selected, or null when there are none.
            SelectedField = Fields.FirstOrDefault(f => selected != null && ConnectorLoadNames.SameName(f.Name, selected))
                ?? Fields.FirstOrDefault();
        }

        /// <summary>Adds a new load and selects it.</summary>
        public FamilyValueField New()
        {
            // Returns null, and adds nothing, when the row is not editable.
            if (!CanEdit)
                return null;

            string name = owner.Session.NewLoadName(Record);
            owner.Save(() => owner.Session.AddLoad(Record, name));
            // The new field is found by name, so this is null unless Fields already holds the
            // added load after Save.
            SelectedField = Fields.FirstOrDefault(f => ConnectorLoadNames.SameName(f.Name, name));
            return SelectedField;
        }

        /// <summary>Retitles a load. Retitling to an existing name is refused — two
        /// loads never share a name.</summary>
        internal void NameTyped(FamilyValueField field, string name)
        {
            // When Clean gives null or the name is unchanged (ordinal compare), Name is raised
            // again so the box shows the stored name.
            name = ConnectorLoadNames.Clean(name);
            if (name == null || string.Equals(name, field.Name, StringComparison.Ordinal))
            {
                field.RefreshName();
                return;
            }

            if (Fields.Any(f => !ReferenceEquals(f, field) && ConnectorLoadNames.SameName(f.Name, name)))
            {
                DMUtil.MessageBoxWarning("There is already a load named \"" + name + "\".");
                field.RefreshName();
                return;
            }

            string old = field.Name;
            string refused = null;
            // A non-null string from RenameValue is a refusal. It is shown as a warning and the
            // old name is put back.
            owner.Save(() => { refused = owner.Session.RenameValue(Record, old, name); });
            if (refused != null)
            {
                DMUtil.MessageBoxWarning(refused);
                field.RefreshName();
                return;
            }
            SelectedField = Fields.FirstOrDefault(f => ConnectorLoadNames.SameName(f.Name, name));
        }

        /// <summary>Deletes the selected load's value from every type.</summary>
        public void Delete()
        {
            FamilyValueField field = SelectedField;
            if (field == null || !CanDelete)
                return;

            // Only unselected types are checked for a value of this load. If any have one, the
            // user must confirm, since the delete reaches every type.
            List<string> selected = owner.Selected;
            List<string> loaded = owner.Session.TypesWithValue(Record, field.Name, owner.Session.TypeNames.Where(n => !selected.Contains(n)));
            if (loaded.Count > 0 && !PipeSizingDialogs.AskYesNo("Delete \"" + field.Name + "\" from every type?",
                "These types, not selected, have it set too: " + string.Join(", ", loaded) + "."))
                return;
            owner.Save(() => owner.Session.DeleteValue(Record, field.Name));
        }
    }

    /// <summary>
    /// One load of a connector: its name, its per-type values and whether they are
    /// typed in or taken from a parameter.
    /// </summary>
    public class FamilyValueField : ViewModelBase
    {
        private readonly FixtureFamilyEditViewModel owner;
        private readonly FamilyValueList list;
        /// <summary>
        /// One LoadSource per type, in the order of the types last passed to Refresh. It is empty
        /// until the first Refresh.
        /// </summary>
        private List<LoadSource> sources = new List<LoadSource>();

        public FamilyValueField(FixtureFamilyEditViewModel owner, FamilyValueList list, string name, bool noCategory)
        {
            this.owner = owner;
            this.list = list;
            _name = name;
            NoCategory = noCategory;
        }

        private string _name;

        public string Name
        {
            get { return _name; }
            // The setter never stores the value. NameTyped validates and saves it, and the stored
            // name changes only through Named.
            set { list.NameTyped(this, value); }
        }

        /// <summary>True when the project has no load category by this name for this
        /// connector's system: the load is set but left out of the calculation.</summary>
        public bool NoCategory { get; private set; }
        public string Category => NoCategory ? "None in project" : "";
        public bool CanEdit => list.CanEdit;
        public bool CanEditSource => CanEdit;

        public string Tip => list.IsTotals
            ? "Added once to a pipe that serves both the fixture's cold and hot side, in place of cold plus hot " + Name + "."
            : NoCategory
                ? "The project has no load category named \"" + Name + "\" for this connector's system, so Calculate doesn't add this load. Blank: none."
                : "Added to the load category \"" + Name + "\" of the system type the pipe is in. Blank: none.";

        /// <summary>Applies a new name.</summary>
        internal void Named(string name)
        {
            _name = name;
            // An empty property name raises every property, since Tip, Category, Source and others
            // all depend on the name.
            RaisePropertyChanged(string.Empty);
        }

        /// <summary>Puts the live name back over a refused edit.</summary>
        internal void RefreshName() => RaisePropertyChanged("Name");

        /// <summary>
        /// False on an empty list, so with no types the source reads "Standard input".
        /// </summary>
        private bool AllParameter => sources.Count > 0 && sources.All(s => s.Parameter != null);
        private bool AnyParameter => sources.Any(s => s.Parameter != null);
        /// <summary>
        /// Mixed means some types, but not all, take their value from a parameter.
        /// </summary>
        private bool SourceVaries => AnyParameter && !AllParameter;

        public List<string> SourceOptions
        {
            get
            {
                List<string> options = new List<string>(new[] { "Standard input", "Based on parameter" });
                // "<Varies>" is offered when the sources are mixed now or were mixed initially, so
                // picking it can bring back the initial sources.
                if (SourceVaries || InitiallyMixed)
                    options.Insert(0, "<Varies>");
                return options;
            }
        }

        private bool InitiallyMixed
        {
            get
            {
                List<LoadSource> initial = owner.InitialSources(list.ConnectorId, Name ?? "");
                return initial.Any(s => s.Parameter != null) && !initial.All(s => s.Parameter != null);
            }
        }

        public string Source
        {
            get
            {
                if (SourceVaries)
                    return "<Varies>";
                return AllParameter ? "Based on parameter" : "Standard input";
            }
            set
            {
                // An empty value, the same value, or no edit rights re-raises Source so the box
                // reverts. When no type is selected, the setter returns without writing.
                if (string.IsNullOrEmpty(value) || value == Source || !CanEditSource)
                    RaisePropertyChanged("Source");
                else if (!owner.HasSelected())
                    return;
                else if (value == "<Varies>")
                    RestoreInitial();
                else if (value == "Based on parameter")
                    PickParameter();
                else
                {
                    ConnectorRecord record = list.Record;
                    // "Standard input" gives every selected type a default LoadSource in one call.
                    owner.Save(() => owner.Session.SetSource(record, Name, owner.Selected, new LoadSource()));
                }
            }
        }

        public bool IsParameter => AllParameter;
        public bool IsTyped => !AnyParameter;
        public bool IsVaried => SourceVaries;

        /// <summary>The parameter every type shares, shown by its pick label.</summary>
        public string ParameterText
        {
            get
            {
                // One shared non-null parameter shows its label. For example, sources P and null
                // give two distinct entries and show "<Varies>".
                List<string> distinct = sources.Select(s => s.Parameter).Distinct().ToList();
                if (distinct.Count != 1 || distinct[0] == null)
                    return "<Varies>";
                string shown = owner.ParameterFor(distinct[0])?.DialogDisplay;
                // When the owner finds no parameter or its label is empty, the stored string is
                // shown with a note.
                return string.IsNullOrEmpty(shown) ? distinct[0] + " (not in the family)" : shown;
            }
        }

        public void PickParameter()
        {
            if (!CanEditSource || !owner.HasSelected())
            {
                RaisePropertyChanged("Source");
                return;
            }

            // The first parameter in use is passed to the picker as its current choice.
            string current = sources.Select(s => s.Parameter).FirstOrDefault(p => p != null);
            DMSharedParameterClass picked = owner.PickParameter(current);
            // A cancelled pick or an empty SaveString re-raises Source so the box returns to its
            // old choice.
            if (picked == null || string.IsNullOrEmpty(picked.SaveString))
            {
                RaisePropertyChanged("Source");
                return;
            }
            // The parameter applies to every selected type at once.
            owner.Save(() => owner.Session.SetParameter(list.Record, Name, owner.Selected, picked.SaveString));
        }

        private void RestoreInitial()
        {
            // Each selected type gets back its own initial source, one SetSource per type, all
            // inside one Save.
            ConnectorRecord record = list.Record;
            List<string> selected = owner.Selected;
            owner.Save(() =>
            {
                foreach (string type in selected)
                    owner.Session.SetSource(record, Name, new[] { type }, owner.InitialSource(type, list.ConnectorId, Name));
            });
        }

        private string _text;

        public string Text
        {
            get { return _text; }
            set
            {
                if (!CanEdit)
                {
                    owner.Refresh();
                    return;
                }
                // Typing "<Varies>" restores the initial sources only when the box wasn't already
                // showing it and those sources differ. Otherwise the owner refreshes and the typed
                // text is dropped.
                if (value?.Trim() == "<Varies>")
                {
                    if (_text != "<Varies>" && FixtureLoadsEdit.SourcesDiffer(owner.InitialSources(list.ConnectorId, Name)))
                        RestoreInitial();
                    else
                        owner.Refresh();
                    return;
                }

                // The totals row prefixes the column label, so a load "X" becomes "Total X".
                string column = (list.IsTotals ? "Total " : "") + Name;
                // SetValue runs only when TryValue accepts the typed text. The parsed number may
                // be null.
                if (owner.TryValue(value, _text, column, out double? number))
                    owner.SetValue(list.Record, Name, number);
            }
        }

        public void Refresh(List<TypeRecord> types)
        {
            // A null type or a missing source yields a default LoadSource, so sources stays the
            // same length as types.
            sources = types.Select(t => t?.Source(list.ConnectorId, Name) ?? new LoadSource()).ToList();
            // Types driven by a parameter contribute null, so only typed values reach Show.
            _text = owner.Show(sources.Select(s => s.Parameter == null ? s.Value : (double?)null));
            // Mixed sources override whatever Show returned with "<Varies>".
            if (AnyParameter && !AllParameter)
                _text = "<Varies>";
            RaisePropertyChanged(string.Empty);
        }
    }
}
