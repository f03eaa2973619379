/*
 * Wraps the inner list lb in a user control whose dependency properties callers bind to, and keeps
 * a string copy of the selection. A selection change in lb adds the new items' text to
 * SelectedItemsList, removes the dropped items' text, then raises SelectionChangedList. Assigning
 * SelectedItem from code replaces that copy with one string. The item style comes from the theme
 * once the control has loaded, and a cleared selection goes back to the first item unless
 * SelectFirstItem is false.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

//UserControl
namespace ZallaNix {
    public partial class ListBoxDM : UserControl {
        public ListBoxDM() {
            InitializeComponent();
            // Loaded can fire each time the control enters the visual tree again, so the theme
            // style is applied again on every load.
            Loaded += (s, e) => UseThemeItemStyle();
        }

        // Стиль пунктов списка берётся из темы через FindStyle.
        void UseThemeItemStyle() {
            // When the theme has no such style, lb keeps the item container style it already has.
            if (UIForm.DMTheme.FindStyle(this, "DM.ListItem") is Style s)
                lb.ItemContainerStyle = s;
        }

        //SelectionMode
        public  static readonly DependencyProperty SelectionModeProperty = DependencyProperty.Register("SelectionMode", typeof(SelectionMode), typeof(ListBoxDM));
        public SelectionMode SelectionMode {
            get => (SelectionMode)GetValue(SelectionModeProperty);
            set => SetValue(SelectionModeProperty, value);
        }


        //SelectedItemsList
        public static readonly DependencyProperty SelectedItemsListProperty =
            DependencyProperty.Register("SelectedItemsList",
                typeof(ObservableCollection<string>),
                typeof(ListBoxDM),
                new FrameworkPropertyMetadata(default(ObservableCollection<string>),
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedItemsChanged));
        public ObservableCollection<string> SelectedItemsList {
            get => (ObservableCollection<string>)GetValue(SelectedItemsListProperty);
            set => SetValue(SelectedItemsListProperty, value);
        }
        static void OnSelectedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        }


        //Label
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(object), typeof(ListBoxDM));
        public object Label {
            get => GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }


        //ItemsSource
        public  static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(ListBoxDM));
        public IEnumerable ItemsSource {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }


        //SelectedItem
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(ListBoxDM), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public object SelectedItem {
            get => GetValue(SelectedItemProperty);
            // WPF bindings write through SetValue directly, so this copying runs only when code
            // assigns the property. The list is emptied and then holds just the value's ToString
            // text: assigning 5 leaves ["5"], and assigning null leaves it empty. The event is
            // raised here with null arguments, so handlers must not rely on e.
            set {
                SetValue(SelectedItemProperty, value);
                if (SelectedItemsList != null) {
                    SelectedItemsList.Clear();
                    if (value != null) SelectedItemsList.Add(value.ToString());
                    SelectionChangedList?.Invoke(this, null);      // Выбранное значение из Selected Binding превращаем в список и перекидываем в коллекцию
                }
            }
        }


        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register("IsEnabled", typeof(object), typeof(ListBoxDM), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public object IsEnabled {
            get => GetValue(IsEnabledProperty);
            set => SetValue(IsEnabledProperty, value);
        }

        
        //SelectionChangedList Event
        public event SelectionChangedEventHandler SelectionChangedList;
        private void Lb_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // SelectFirstItem defaults to true, so by default a selection that ends up empty is
            // moved back to the first item.
            if (e.AddedItems.Count == 0 && SelectFirstItem == true)         // Если выбор сброшен, возвращаем его на позицию 0.
                    lb.SelectedIndex = 0;
            if (SelectedItemsList != null) {
                // Items are stored by their ToString text, and Remove drops only the first equal
                // string, so two items with the same text share entries in the list.
                foreach (object item in e.AddedItems)    { SelectedItemsList.Add(item.ToString());   }    // Добавляет в выбраное значение
                foreach (object item in e.RemovedItems)  { SelectedItemsList.Remove(item.ToString());  }    // Удаляет из выбраного значения
            }
           
            SelectionChangedList?.Invoke(this, e);                          //Вызывает Событие         
        }


        //Focus
        public new bool Focus() {
            // ContainerFromItem returns null when the selected item has no generated container,
            // for example when it is scrolled out of a virtualized list. Focus then falls back to
            // the list itself, and the result says whether focus was taken.
            if (lb.SelectedItem != null) {
                ListBoxItem myItem = lb.ItemContainerGenerator.ContainerFromItem(lb.SelectedItem) as ListBoxItem;
                if (myItem != null) {
                    return myItem.Focus();
                }
            }
            return lb.Focus();
        }

        //MouseDoubleClickList Event
        public event MouseButtonEventHandler MouseDoubleClickList;
        private void Lb_MouseDoubleClick(object sender, MouseButtonEventArgs e){
            if (MouseDoubleClickList != null) MouseDoubleClickList(this, e);
        }


        // lb.ScrollIntoView(item)
        public void ScrollIntoView(object item) {
            lb.ScrollIntoView(item);
        }



        public static readonly DependencyProperty SelectFirstItemProperty = DependencyProperty.Register("SelectFirstItem", typeof(bool), typeof(ListBoxDM), new PropertyMetadata(true));
        public bool SelectFirstItem {
            get => (bool)GetValue(SelectFirstItemProperty);
            set => SetValue(SelectFirstItemProperty, value);
        }


    }
}
