/*
 * Code-behind for a modal list-picking window whose choice lives in the SelectFromListModel shared
 * through its view model. OK and a double-click on the list both set DialogResult to true and
 * close the window. Cancel only closes it, so ShowDialog returns false. Window placement is saved
 * and restored under the name the caller passes as _registryName.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public partial class SelectFromList : Window
    {
        private string RegistryName { get; set; }

        public SelectFromList(string WindowLabel, string ListLabel, string _registryName, SelectFromListViewModel vm)
        {
            InitializeComponent();
            WPFUtil.SetRevitAsOwner(this);
            Title = WindowLabel;
            lbList.Label = ListLabel;
            DataContext = vm;
            RegistryName = _registryName;
            WPFUtil.SetRevitAsOwner(this);
        }

        private void Window_Closing(object sender, CancelEventArgs e) => WPFUtil.SavePlacement(this, RegistryName);

        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            WPFUtil.LoadPlacement(this, RegistryName, true);
            lbList.Focus();  // to get filter focus
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Closing without setting DialogResult makes ShowDialog return false, and the caller
        /// ignores the model's item.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e) => this.Close();

        private void lbList_MouseDoubleClickList(object sender, MouseButtonEventArgs e)
        {
            DialogResult = true;
            this.Close();
        }
    }
}
