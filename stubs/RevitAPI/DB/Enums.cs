// Stand-in for Autodesk.Revit.DB enumerations (Revit API). Values are the stand-in's own.
namespace Autodesk.Revit.DB
{
    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6 }

    public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 3, AnalyticalModel = 4 }

    public enum UnitSystem { Imperial = 0, Metric = 1 }

    public enum FailureSeverity { None = 0, Warning = 1, Error = 2, DocumentCorruption = 3 }

    public enum FailureProcessingResult { Continue = 0, ProceedWithRollBack = 1, ProceedWithCommit = 2, WaitForUserInput = 3 }

    public enum ViewType
    {
        Undefined = 0, FloorPlan = 1, EngineeringPlan = 115, AreaPlan = 116, CeilingPlan = 2, Elevation = 3, Section = 117,
        Detail = 118, ThreeD = 4, Schedule = 5, DraftingView = 10, DrawingSheet = 6, Legend = 11, Report = 8,
        ProjectBrowser = 7, SystemBrowser = 12, CostReport = 119, LoadsReport = 120, PresureLossReport = 121,
        ColumnSchedule = 122, PanelSchedule = 123, Walkthrough = 124, Rendering = 125, SystemsAnalysisReport = 126, Internal = 214,
    }
}
