/*
 * Code-behind for the user options window. It hands the view model a callback that focuses the
 * path box and selects its text. On closing, it pushes the path text into the model and asks
 * before edits are thrown away. Placement is saved only when the close goes ahead.
 */
using System.ComponentModel;
using System.Windows;

namespace ZallaNix.UIForm
{
    /// <summary>AeroAquaBIM User Options.</summary>
    public partial class UserOptionsAquaAeroView
    {
        private bool _cancelPressed;

        public UserOptionsAquaAeroView(UserOptionsAquaAeroViewModel vm)
        {
            InitializeComponent();
            WPFUtil.SetRevitAsOwner(this);
            DataContext = vm;
            vm.FocusAndSelectTextBox = SelectAndFocusTextBox;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            //Push the field text into the model first so the change check sees it.
            path.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();

            // No prompt is shown when OK set DialogResult to true, when Cancel was pressed, or
            // when nothing changed. Declining the prompt cancels the close.
            if (!DialogResult.GetValueOrDefault() && !_cancelPressed
                && DataContext is UserOptionsAquaAeroViewModel vm && vm.Model.HasChanges
                && !WPFUtil.ConfirmDiscardChanges("User Options")) //Ask before throwing away changed settings.
            {
                e.Cancel = true;
            }
            else
            {
                WPFUtil.SavePlacement(this, "");
            }
        }

        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
            path.Focus();
        }

        /// <summary>
        /// The flag lets Window_Closing skip the discard prompt.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e) => _cancelPressed = WPFUtil.IsCancelButtonPress();

        /// <summary>
        /// Runs when OK finds a path problem, so the user can retype the path at once.
        /// </summary>
        private void SelectAndFocusTextBox()
        {
            path.Focus();
            path.SelectAll();
        }
    }
}
