// Stand-in for Autodesk.Revit.UI.IExternalCommandAvailability (Revit API), which decides when a command's button is
// enabled.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }
}
