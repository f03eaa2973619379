/*
 * A ListBox whose own SelectedItems property hides the base one, holds the selected items as
 * strings, and is rebuilt after every selection change.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
namespace ZallaNix {
    internal class ListBoxEx : ListBox {
        public ObservableCollection<string> SelectedItems { get => (ObservableCollection<string>) GetValue(SelectedItemsProperty); set => SetValue(SelectedItemsProperty, value); }
        private static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register("SelectedItems", typeof(ObservableCollection<string>), typeof(ListBoxEx));
        protected override void OnSelectionChanged(SelectionChangedEventArgs e){
            base.OnSelectionChanged(e);
            if (SelectedItems != null){
                SelectedItems.Clear();
                // Every selected item must be a string. Otherwise the cast throws and the
                // collection stays empty after Clear.
                base.SelectedItems.Cast<string>().ToList().ForEach(SelectedItems.Add);
            }
        }
    }
}
