// Stand-in for Revit's UI selection (Revit API): the document's Selection, and a request to change the active view.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        public Autodesk.Revit.UI.Selection.Selection Selection => new Autodesk.Revit.UI.Selection.Selection(Document);

        // Revit switches to the view (and its document) once the API call returns; the stand-in does it now.
        public void RequestViewChange(View view)
        {
            if (view == null || view.Document == null || view.IsTemplate)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be activated.");
            var app = view.Document.Application;
            if (app.OpenDocuments.Remove(view.Document)) app.OpenDocuments.Add(view.Document);
            view.Document.ActiveView = view;
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    // The selection belongs to the document: every UIDocument of it shows the same one.
    public partial class Selection
    {
        readonly Document _doc;
        internal Selection(Document doc) { _doc = doc; }

        public ICollection<ElementId> GetElementIds() => _doc.SelectedIds.Where(id => _doc.GetElement(id) != null).ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            if (elementIds == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("elementIds");
            _doc.SelectedIds.Clear();
            _doc.SelectedIds.AddRange(elementIds);
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        internal readonly List<ElementId> SelectedIds = new();
    }
}
