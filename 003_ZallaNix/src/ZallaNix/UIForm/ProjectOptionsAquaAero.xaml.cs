/*
 * Hosts the project options editor. OK commits any text-box edit in progress, asks the view model
 * to validate, and on the first problem selects the offending row and warns instead of closing.
 * Closing by any route other than OK or a real Cancel-button press asks to discard unsaved
 * changes, and cancels the close if declined. Otherwise the window placement is saved.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZallaNix.PipeSizing;

namespace ZallaNix.UIForm
{
    public partial class ProjectOptionsAquaAero : Window
    {
        readonly ProjectOptionsAquaAeroViewModel vm;
        /// <summary>
        /// Set by the Cancel button, so that exit skips the discard prompt in Window_Closing.
        /// </summary>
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
            if (Keyboard.FocusedElement is TextBox box)
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            // Show the first problem and select the row that caused it.
            if (vm.Validate(out var bad) is string problem)
            {
                // bad can be null, for a problem tied to no single row.
                if (bad != null) vm.SelectedRow = bad;  // reveal the offending editor
                DMUtil.MessageBoxWarning(problem);
                return;
            }
            DialogResult = true;
        }

        void BtnCancel_Click(object sender, RoutedEventArgs e)
            => cancelPressed = WPFUtil.IsCancelButtonPress();

        /// <summary>A text box or Browse button receiving focus selects its row.</summary>
        void Editor_GotFocus(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is ProjectOptionsAquaAeroRow row)
                vm.SelectedRow = row;
        }

        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // DialogResult is null unless OK set it, so GetValueOrDefault treats that case as not
            // accepted.
            if (!DialogResult.GetValueOrDefault() && !cancelPressed && vm.HasChanges
                && !WPFUtil.ConfirmDiscardChanges("Project Options"))
            {
                e.Cancel = true;
            }
            else WPFUtil.SavePlacement(this);
        }

        void Window_SourceInitialized(object sender, EventArgs e) => WPFUtil.LoadPlacement(this);
    }
}
