/*
 * Shows the parameter picker over Revit, bound to the view-model, and closes with a true result
 * only once a parameter is picked. The window's placement is restored when it gets its handle and
 * saved as it closes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    /// <summary>Picks the shared parameter a load value is read from.</summary>
    public partial class SelectSharedParamView : Window
    {
        private readonly SelectSharedParamViewModel vm;

        public SelectSharedParamView(SelectSharedParamViewModel vm)
        {
            InitializeComponent();
            this.vm = vm;
            DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // With nothing picked, OK leaves the window open.
            if (vm.CanOK) DialogResult = true;
        }

        private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (vm.CanOK) DialogResult = true;
        }

        private void Window_Closing(object sender, CancelEventArgs e) => WPFUtil.SavePlacement(this, "");

        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
            // Puts the caret in the filter box, so typing narrows the list at once.
            textFilter.Focus();
        }
    }
}
