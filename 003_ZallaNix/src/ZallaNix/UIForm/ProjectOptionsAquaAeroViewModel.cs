/*
 * Builds the editable rows of the Pipe Sizing project options panel from the static
 * PipeSizingProjectOptions.Rows table, after two heading rows that carry no Row. Width rows are
 * plain text. Every other row gets a Browse command that opens a filtered pick list of text types
 * or line styles. Callers can test HasChanges and call Validate before Commit, because Commit does
 * not parse widths itself. Commit writes the entered values onto a copy made from the options
 * passed in.
 */
using ZallaNix.PipeSizing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.UIForm
{
    /// <summary>The Pipe Sizing project options: the schedule settings a project is sized to.</summary>
    public class ProjectOptionsAquaAeroViewModel : ViewModelBase
    {
        /// <summary>
        /// Kept only so Commit has something to copy.
        /// </summary>
        private readonly PipeSizingProjectOptions original;

        public ProjectOptionsAquaAeroViewModel(PipeSizingProjectOptions options,
            List<string> textTypes, List<string> lineStyles)
        {
            original = options;
            Rows = new List<ProjectOptionsAquaAeroRow>
            {
                new ProjectOptionsAquaAeroRow(ProjectOptionsAquaAeroRowType.Header, "Pipe Sizing Tables"),
                new ProjectOptionsAquaAeroRow(ProjectOptionsAquaAeroRowType.SubHeader, "Schedule Settings")
            };

            foreach (PipeSizingProjectOptions.Row row in PipeSizingProjectOptions.Rows)
            {
                // Width rows get " (in)" added to their label and no browse button.
                bool width = row.Kind == PipeSizingProjectOptions.RowKind.Width;
                var editor = new ProjectOptionsAquaAeroRow(
                    width ? ProjectOptionsAquaAeroRowType.Text : ProjectOptionsAquaAeroRowType.TextWithBrowse,
                    width ? row.Label + " (in)" : row.Label,
                    row, row.Get(options));

                if (!width)
                {
                    bool isText = row.Kind == PipeSizingProjectOptions.RowKind.TextType;
                    // The name list is built once per row and captured by that row's command. The
                    // row's default is put first when the list lacks it under a case-insensitive
                    // match.
                    List<string> names = WithDefault(isText ? textTypes : lineStyles, row.Default);
                    editor.BrowseCommand = new RelayCommand(_ =>
                    {
                        string picked = Browse(isText ? "Select Text Type" : "Select Line Style",
                            isText ? "Text types:" : "Line styles:", names);
                        // A cancelled pick returns null, and the value is left as it was.
                        if (picked != null) editor.Value = picked;
                    });
                }

                Rows.Add(editor);
            }

            // Heading rows have a null Row, so this selects the first editable row.
            SelectedRow = Rows.FirstOrDefault(r => r.Row != null);
        }

        /// <summary>Puts the row's default name at the front of the list when the list doesn't already hold it.</summary>
        private static List<string> WithDefault(List<string> names, string name) =>
            names.Contains(name, StringComparer.OrdinalIgnoreCase) ? names : new[] { name }.Concat(names).ToList();

        /// <summary>
        /// The list view model preselects the first item into the shared model, so pressing OK
        /// without clicking returns the first name. The result is null on cancel or when no item is
        /// held. Placement is kept under "ProjectOptionsAquaAero_Browse".
        /// </summary>
        private static string Browse(string windowTitle, string listLabel, List<string> items)
        {
            var model = new SelectFromListModel();
            var vm = new SelectFromListWithFilterViewModel(model) { TheList = items.Cast<object>().ToList() };
            var dialog = new SelectFromListWithFilter(windowTitle, listLabel, "ProjectOptionsAquaAero_Browse", vm);
            return dialog.ShowDialog() == true && model.Item != null ? model.Item.ToString() : null;
        }

        /// <summary>Every row, headings included - the ones the panel lays out.</summary>
        public List<ProjectOptionsAquaAeroRow> Rows { get; }

        private ProjectOptionsAquaAeroRow _selectedRow;
        public ProjectOptionsAquaAeroRow SelectedRow
        {
            get => _selectedRow;
            set
            {
                _selectedRow = value;
                RaisePropertyChanged("SelectedRow");
            }
        }

        /// <summary>True once any value has been changed.</summary>
        public bool HasChanges => Rows.Any(r =>
            r.Row != null && (r.Value ?? "") != (r.Original ?? ""));

        /// <summary>Finds the first width field that doesn't parse and returns the message for it.</summary>
        public string Validate(out ProjectOptionsAquaAeroRow bad)
        {
            // For heading rows Row?.Kind is null, so they never match. Only the first width value
            // whose ParseWidth returns null is reported, and bad stays null when every width
            // parses.
            bad = Rows.FirstOrDefault(r =>
                r.Row?.Kind == PipeSizingProjectOptions.RowKind.Width &&
                PipeSizingProjectOptions.ParseWidth(r.Value) == null);
            return bad == null ? null : bad.Row.Label + " must be " + PipeSizingProjectOptions.WidthRule + ".";
        }

        /// <summary>Writes the entered values onto a copy of the project's options; blank values take the row's default.</summary>
        public PipeSizingProjectOptions Commit()
        {
            // All edits go onto the copy; the options object passed to the constructor is not
            // written here.
            PipeSizingProjectOptions copy = original.Copy();
            foreach (ProjectOptionsAquaAeroRow r in Rows.Where(r => r.Row != null))
            {
                // A blank or whitespace entry falls back to the row's default. Anything else is
                // trimmed, so " 2 " is stored as "2".
                string value = string.IsNullOrWhiteSpace(r.Value) ? r.Row.Default : r.Value.Trim();
                r.Row.Set(copy, value);
            }
            return copy;
        }
    }
}
