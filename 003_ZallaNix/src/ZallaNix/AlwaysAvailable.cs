using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    /// <summary>
    /// The availability of the Help and AI buttons: enabled in every view, with or without a document open.
    /// </summary>
    public class AlwaysAvailable : IExternalCommandAvailability
    {
        /// <summary>
        /// Ignores both arguments and returns true for any context, so Revit never greys the
        /// buttons out.
        /// </summary>
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            return true;
        }
    }
}
