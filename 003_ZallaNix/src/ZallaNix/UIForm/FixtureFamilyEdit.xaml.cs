/*
 * Wires the family load window to its view model: type-list selection changes and the value and
 * total buttons go to the view model, and the window's placement is restored before it shows and
 * saved as it closes.
 */
using System;
using System.Windows;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Family Edit: the fixture family's connectors and their loads for the selected types, each change
    /// saved at once.
    /// </summary>
    public partial class FixtureFamilyEdit : Window
    {
        readonly FixtureFamilyEditViewModel vm;
        /// <summary>
        /// Set once Loaded fires; selection changes raised before that are not passed to the view
        /// model.
        /// </summary>
        bool loaded;

        public FixtureFamilyEdit(FixtureFamilyEditViewModel vm)
        {
            InitializeComponent();
            this.vm = vm;
            DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
            Loaded += (s, e) => loaded = true;
        }

        void TypeList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (loaded) vm.SelectionChanged();
        }

        void NewValue_Click(object sender, RoutedEventArgs e) => vm.SelectedRow?.Values?.New();

        void DeleteValue_Click(object sender, RoutedEventArgs e) => vm.SelectedRow?.Values?.Delete();

        void NewTotal_Click(object sender, RoutedEventArgs e) => vm.Totals.New();

        void DeleteTotal_Click(object sender, RoutedEventArgs e) => vm.Totals.Delete();

        void Close_Click(object sender, RoutedEventArgs e) => Close();

        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // An EditBox writes its text back only on losing focus or on this commit, so this
            // saves an edit still being typed before the window goes.
            PipeSizingFields.CommitFocused();
            WPFUtil.SavePlacement(this, "");
        }

        void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
            typeList.Focus();
        }
    }
}
