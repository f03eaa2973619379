/*
 * Hosts the project options dialog, whose rows of type header, subheader, text or text with browse
 * are shown through a template selector. Each row keeps the value it started with alongside the
 * current edit. OK commits any pending text, asks the view model to validate, and either selects
 * the offending row with a warning or closes with DialogResult true. Closing without OK or a real
 * cancel press asks before discarding changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZallaNix.PipeSizing;

namespace ZallaNix.UIForm
{
    public class ProjectOptionsAquaAeroRow : ViewModelBase
    {
        public readonly PipeSizingProjectOptions.Row Row;
        /// <summary>
        /// Set once at construction and never updated, unlike Value.
        /// </summary>
        public readonly string Original;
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
            set
            {
                _value = value;
                RaisePropertyChanged();
            }
        }
    }
    public class ProjectOptionsAquaAeroTemplateSelector : DataTemplateSelector
    {
        public DataTemplate HeaderTemplate { get; set; }
        public DataTemplate SubHeaderTemplate { get; set; }
        public DataTemplate TextBoxTemplate { get; set; }
        public DataTemplate TextBoxWithBrowseTemplate { get; set; }
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Items that are not option rows fall back to the base selector.
            if (!(item is ProjectOptionsAquaAeroRow row)) return base.SelectTemplate(item, container);
            switch (row.RowType)
            {
                case ProjectOptionsAquaAeroRowType.Header: return HeaderTemplate;
                case ProjectOptionsAquaAeroRowType.SubHeader: return SubHeaderTemplate;
                case ProjectOptionsAquaAeroRowType.TextWithBrowse: return TextBoxWithBrowseTemplate;
                // Any other row type, including plain text, gets the text box template.
                default: return TextBoxTemplate;
            }
        }
    }
    public partial class ProjectOptionsAquaAero : Window
    {
        readonly ProjectOptionsAquaAeroViewModel vm;
        bool cancelPressed;
        public ProjectOptionsAquaAero(ProjectOptionsAquaAeroViewModel vm)
        {
            InitializeComponent();
            this.vm = vm;
            DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
        }
        void OK_Click(object sender, RoutedEventArgs e)
        {
            if (Keyboard.FocusedElement is TextBox tb) tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            // When validation returns a message, the offending row, if any, is selected before the
            // warning appears.
            if (vm.Validate(out var bad) is string msg)
            {
                if (bad != null) vm.SelectedRow = bad;
                DMUtil.MessageBoxWarning(msg);
            }
            else DialogResult = true;
        }
        /// <summary>
        /// Records whether Cancel was really pressed, so Window_Closing can skip the discard
        /// prompt.
        /// </summary>
        void BtnCancel_Click(object sender, RoutedEventArgs e) => cancelPressed = WPFUtil.IsCancelButtonPress();
        void Editor_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focusing an editor selects its row, so SelectedRow follows the field being typed in.
            if ((sender as FrameworkElement)?.DataContext is ProjectOptionsAquaAeroRow row) vm.SelectedRow = row;
        }
        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // When the user declines to discard, the close is cancelled and placement is not
            // saved; it is saved only on an actual close.
            if (!DialogResult.GetValueOrDefault() && !cancelPressed && vm.HasChanges &&
                !WPFUtil.ConfirmDiscardChanges("Project Options"))
                e.Cancel = true;
            else
                WPFUtil.SavePlacement(this, "");
        }
        void Window_SourceInitialized(object sender, EventArgs e) => WPFUtil.LoadPlacement(this, "", true);
    }
}
