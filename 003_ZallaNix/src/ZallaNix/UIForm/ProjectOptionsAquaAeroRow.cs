/*
 * Holds one project options row: its display type, label, optional options row and editable value.
 * Original keeps the value given at construction, so edits can be compared against it. Header rows
 * built with the defaults have a null Row and value. Setting Value always raises a change, even
 * when the text is the same.
 */
using System.Windows.Input;
using ZallaNix.PipeSizing;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// The template selector picks the editor template from this value.
    /// </summary>
    public enum ProjectOptionsAquaAeroRowType {Header, SubHeader, Text, TextWithBrowse }

    /// <summary>
    /// One row of the project options list: a heading or an editable option value.
    /// </summary>
    public class ProjectOptionsAquaAeroRow : ViewModelBase
    {
        public readonly PipeSizingProjectOptions.Row Row;
        public readonly string Original;   // Value when loaded.
        string _value;

        public ProjectOptionsAquaAeroRow(ProjectOptionsAquaAeroRowType type, string label,
            PipeSizingProjectOptions.Row row = null, string value = null)
        {
            RowType = type;
            Label = label;
            Row = row;
            Original = value;
            _value = value;
        }

        public ProjectOptionsAquaAeroRowType RowType { get; }
        public string Label { get; }
        public ICommand BrowseCommand { get; set; }
        public string Value
        {
            get => _value;
            set { _value = value; RaisePropertyChanged(nameof(Value)); }
        }
    }
}
