// Stand-in for Autodesk.Revit.ApplicationServices.Application and ControlledApplication (Revit API): the
// open documents, the version, and the application events the add-in subscribes to.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application : IDisposable
    {
        internal readonly List<Document> OpenDocuments = new();
        int _untitled;

        internal Application() { }

        /// <summary>
        /// Fixed at Revit 2025 in this stub, as are the version name, build and language below;
        /// Revit reports the version and interface language actually running.
        /// </summary>
        public string VersionNumber => "2025";
        public string VersionName => "Autodesk Revit 2025";
        public string VersionBuild => "25.0.0.0";
        public string SubVersionNumber => "2025.0";
        public LanguageType Language => LanguageType.English_USA;
        public string Username { get; set; } = Environment.UserName;
        public string SharedParametersFilename { get; set; } = "";
        /// <summary>
        /// Always empty in this stub, while Revit gives the path of the journal it records for the
        /// session.
        /// </summary>
        public string RecordingJournalFilename => "";
        public double ShortCurveTolerance => 0.00256;
        /// <summary>
        /// Always false in this stub; Revit returns true while a journal is being played back.
        /// </summary>
        public bool IsJournalPlaying() => false;
        public DocumentSet Documents => new DocumentSet(OpenDocuments);

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;
        public event EventHandler<DocumentReloadedLatestEventArgs> DocumentReloadedLatest;
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentSavingEventArgs> DocumentSaving;

        // A new project from Revit's default template for the unit system.
        public Document NewProjectDocument(UnitSystem unitSystem)
        {
            var doc = new Document(this, "Project" + (++_untitled), unitSystem);
            ProjectTemplate.Fill(doc);
            OpenDocuments.Add(doc);
            // A new project raises DocumentOpened in this stub; Revit raises DocumentCreated for a
            // newly created document, and DocumentOpened only for one opened from a file.
            DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(doc));
            return doc;
        }

        internal void CloseDocument(Document doc)
        {
            DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(doc));
            OpenDocuments.Remove(doc);
        }

        internal void RaiseDocumentChanged(Document doc, string name, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted, bool undone = false) =>
            DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(doc, name, added, modified, deleted, undone));

        internal FailureProcessingResult RaiseFailuresProcessing(FailuresAccessor accessor)
        {
            var args = new FailuresProcessingEventArgs(accessor);
            FailuresProcessing?.Invoke(this, args);
            return args.GetProcessingResult();
        }

        internal void RaiseSynchronized(Document doc) => DocumentSynchronizedWithCentral?.Invoke(this, new DocumentSynchronizedWithCentralEventArgs(doc));
        internal void RaiseReloadedLatest(Document doc) => DocumentReloadedLatest?.Invoke(this, new DocumentReloadedLatestEventArgs(doc));

        public void Dispose() { }
    }

    /// <summary>
    /// This stub has only two of Revit's language values.
    /// </summary>
    public enum LanguageType { English_USA = 0, English_GB = 13 }

    public partial class ControlledApplication
    {
        readonly Application _app;
        internal ControlledApplication(Application app) { _app = app; }
        internal Application Application => _app;
        public string VersionNumber => _app.VersionNumber;
        public string VersionName => _app.VersionName;
        public string VersionBuild => _app.VersionBuild;
        public LanguageType Language => _app.Language;
        /// <summary>
        /// Always false in this stub; Revit returns true when the add-in was loaded after Revit had
        /// started.
        /// </summary>
        public bool IsLateAddinLoading => false;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged { add => _app.DocumentChanged += value; remove => _app.DocumentChanged -= value; }
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened { add => _app.DocumentOpened += value; remove => _app.DocumentOpened -= value; }
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing { add => _app.DocumentClosing += value; remove => _app.DocumentClosing -= value; }
        public event EventHandler<DocumentSavingEventArgs> DocumentSaving { add => _app.DocumentSaving += value; remove => _app.DocumentSaving -= value; }
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral { add => _app.DocumentSynchronizedWithCentral += value; remove => _app.DocumentSynchronizedWithCentral -= value; }
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing { add => _app.FailuresProcessing += value; remove => _app.FailuresProcessing -= value; }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class DocumentSet : APIObject, System.Collections.IEnumerable
    {
        readonly List<Document> _docs;
        internal DocumentSet(IEnumerable<Document> docs) { _docs = docs.ToList(); }
        public int Size => _docs.Count;
        public bool IsEmpty => _docs.Count == 0;
        public bool Contains(Document item) => _docs.Contains(item);
        public System.Collections.IEnumerator GetEnumerator() => _docs.GetEnumerator();
    }

    // The content of a new project: what Revit's default template gives. Each part of the stand-in adds its
    // own share (levels and views here; MEP types, families... in their own files).
    internal static partial class ProjectTemplate
    {
        internal static void Fill(Document doc)
        {
            bool metric = doc.UnitSystem == UnitSystem.Metric;
            var level1 = Level.Template(doc, "Level 1", 0);
            var level2 = Level.Template(doc, "Level 2", metric ? 4000 / 304.8 : 10);
            var plan1 = ViewPlan.Template(doc, level1, ViewType.FloorPlan, "Level 1");
            ViewPlan.Template(doc, level2, ViewType.FloorPlan, "Level 2");
            ViewPlan.Template(doc, level1, ViewType.CeilingPlan, "Level 1 Ceiling");
            ViewPlan.Template(doc, level2, ViewType.CeilingPlan, "Level 2 Ceiling");
            doc.ActiveView = plan1;
            FillMep(doc, metric);
            FillViews(doc, metric);
            FillModel(doc, metric);
            FillAnalysis(doc, metric);
        }

        // MEP: pipe and duct types, system types, segments, fluids, MEP families (fittings, fixtures, terminals, accessories).
        static partial void FillMep(Document doc, bool metric);
        // Views and annotation: view family types, text and tag types, title blocks, schedules' content.
        static partial void FillViews(Document doc, bool metric);
        // The model: wall, floor and ceiling types, materials, generic families, project information.
        static partial void FillModel(Document doc, bool metric);
        // Energy analysis and loads: energy settings, space and building types, constructions.
        static partial void FillAnalysis(Document doc, bool metric);
    }
}
