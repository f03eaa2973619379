// Stand-in for Revit's saved selections (SelectionFilterElement: Contains, AddSingle, RemoveSingle): a named set of element ids.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class SelectionFilterElement : Element
    {
        HashSet<ElementId> _ids = new HashSet<ElementId>();
        protected SelectionFilterElement() { }

        public bool Contains(ElementId id) => id != null && _ids.Contains(id);
        public void AddSingle(ElementId id) => Change(s => s.Add(id));
        public void RemoveSingle(ElementId id) => Change(s => s.Remove(id));

        void Change(System.Action<HashSet<ElementId>> change)
        {
            var old = _ids;
            Document.Changed(this, () => _ids = old);
            _ids = new HashSet<ElementId>(old);
            change(_ids);
        }
    }
}
