/*
 * Code-behind for the customization import/export dialog, where the view model holds all data and
 * rules. Browse is passed straight to the view model. OK closes the dialog with a true result only
 * when Check returns null; otherwise Check's message is shown as a warning and the window stays
 * open. Window placement is saved and restored under an empty name.
 */
using System.ComponentModel;
using System.Windows;

namespace ZallaNix.UIForm
{
    /// <summary>Import or export a pipe-sizing customization file.</summary>
    public partial class CustomizationTransferAquaAero
    {
        private readonly CustomizationTransferAquaAeroViewModel vm;

        public CustomizationTransferAquaAero(CustomizationTransferAquaAeroViewModel vm)
        {
            InitializeComponent();
            this.vm = vm;
            DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
        }

        private void Browse_Click(object sender, RoutedEventArgs e) => vm.Browse();

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            string problem = vm.Check();
            if (problem != null)
            {
                DMUtil.MessageBoxWarning(problem);
                return;
            }
            DialogResult = true;
        }

        private void Window_Closing(object sender, CancelEventArgs e) => WPFUtil.SavePlacement(this, "");
        private void Window_SourceInitialized(object sender, System.EventArgs e) => WPFUtil.LoadPlacement(this, "", true);
    }
}
