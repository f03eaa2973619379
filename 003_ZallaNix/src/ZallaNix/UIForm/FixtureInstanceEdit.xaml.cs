/*
 * Wires the fixture load window to its view model: connector-list selection changes and the value,
 * restore and total buttons go to the view model, and the placement is restored before the window
 * shows and saved as it closes.
 */
using System;
using System.Windows;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Fixture Edit: the loads of the picked fixtures' connectors, each change saved at once.
    /// </summary>
    public partial class FixtureInstanceEdit : Window
    {
        readonly FixtureInstanceEditViewModel vm;
        bool loaded;

        public FixtureInstanceEdit(FixtureInstanceEditViewModel vm)
        {
            InitializeComponent();
            this.vm = vm;
            DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
            Loaded += (s, e) => loaded = true;
        }

        void ItemList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (loaded) vm.SelectionChanged();
        }

        /// <summary>
        /// With no connector selected, these buttons do nothing.
        /// </summary>
        void NewValue_Click(object sender, RoutedEventArgs e) => vm.SelectedConnector?.Values.New();

        void RestoreValue_Click(object sender, RoutedEventArgs e) => vm.SelectedConnector?.Values.Restore();

        void NewTotal_Click(object sender, RoutedEventArgs e) => vm.Totals?.New();

        /// <summary>Closes, and the command opens the picked fixtures' family in Family Edit.</summary>
        void FamilyEdit_Click(object sender, RoutedEventArgs e)
        {
            // The window closes only when the request left a fixture in FamilyEditFixture;
            // otherwise it stays open.
            vm.RequestFamilyEdit();
            if (vm.FamilyEditFixture != null) Close();
        }

        void Close_Click(object sender, RoutedEventArgs e) => Close();

        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Commits the field still being typed in, which otherwise saves only on losing focus,
            // before the window goes.
            PipeSizingFields.CommitFocused();
            WPFUtil.SavePlacement(this, "");
        }

        void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
            itemList.Focus();
        }
    }
}
