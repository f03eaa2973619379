// Stand-in for Revit's external commands (Revit API): IExternalCommand and the data Revit passes it, the transaction
// attribute a command class carries, and IExternalCommandAvailability, which decides when a command's button is enabled.
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    [System.AttributeUsage(System.AttributeTargets.Class, Inherited = false)]
    public partial class TransactionAttribute : System.Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class ElementSet : APIObject, IEnumerable
    {
        readonly List<Element> _elements = new();
        public ElementSet() { }
        public IEnumerator GetEnumerator() => _elements.GetEnumerator();
    }

    public partial class CategorySet : APIObject, IEnumerable
    {
        readonly List<Category> _categories = new();
        public CategorySet() { }
        public IEnumerator GetEnumerator() => _categories.GetEnumerator();
    }
}

namespace Autodesk.Revit.UI
{
    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public partial class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; set; }
        public IDictionary<string, string> JournalData { get; set; } = new Dictionary<string, string>();
        public View View => Application?.ActiveUIDocument?.ActiveView;
    }
}
