/*
 * Picks the editor template for each project options row from its RowType; the four templates are
 * set from outside and may be null. Items that are not rows go to the base selector.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
    /// <summary>Chooses the template for each project options row by its type.</summary>
    public class ProjectOptionsAquaAeroTemplateSelector : DataTemplateSelector
    {
        public DataTemplate HeaderTemplate { get; set; }
        public DataTemplate SubHeaderTemplate { get; set; }
        public DataTemplate TextBoxTemplate { get; set; }
        public DataTemplate TextBoxWithBrowseTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (!(item is ProjectOptionsAquaAeroRow row)) return base.SelectTemplate(item, container);
            switch (row.RowType)
            {
                case ProjectOptionsAquaAeroRowType.Header: return HeaderTemplate;
                case ProjectOptionsAquaAeroRowType.SubHeader: return SubHeaderTemplate;
                case ProjectOptionsAquaAeroRowType.TextWithBrowse: return TextBoxWithBrowseTemplate;
                // Text is the only enum member left to reach this branch.
                default: return TextBoxTemplate;  // Text rows use the plain value editor.
            }
        }
    }
}
