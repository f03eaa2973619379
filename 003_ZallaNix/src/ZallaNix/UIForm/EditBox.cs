using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// A text field whose Text is written back when it loses the focus, or when PipeSizingFields commits it
    /// (Enter). The text box it holds edits the field's own Text.
    /// </summary>
    public class EditBox : UserControl
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(EditBox),
                new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    null, null, false, UpdateSourceTrigger.LostFocus));

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public EditBox()
        {
            TextBox box = new TextBox();
            box.SetBinding(TextBox.TextProperty, new Binding(nameof(Text))
            {
                Source = this,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            });
            Content = box;
        }
    }
}
