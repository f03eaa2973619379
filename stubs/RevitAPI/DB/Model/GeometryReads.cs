// Stand-in for what edit_model_geometry reads beside the body (GraphicsStyle.GraphicsStyleCategory,
// InsulationLiningBase.GetInsulationIds): a line style's category, and the insulation hosted on a run.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class GraphicsStyle
    {
        // The style's own subcategory of Lines, named as the style.
        public Category GraphicsStyleCategory => Document == null ? null : new Category(Document, BuiltInCategory.OST_Lines, Name, CategoryType.Annotation);
    }

    public partial class InsulationLiningBase
    {
        public static ICollection<ElementId> GetInsulationIds(Document document, ElementId elementId) =>
            document.Elements.Values.OfType<InsulationLiningBase>().Where(i => i.HostElementId == elementId).Select(i => i.Id).ToList();
    }
}
