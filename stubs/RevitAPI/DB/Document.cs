// Stand-in for Autodesk.Revit.DB.Document (Revit API): an in-memory model. Elements are held by id; every
// change made inside a transaction is journaled so the transaction (or its group) can be rolled back, and a
// committed transaction can be undone.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public partial class Document : IDisposable
    {
        internal readonly SortedDictionary<long, Element> Elements = new();
        readonly Dictionary<string, Element> _byUniqueId = new(StringComparer.Ordinal);
        long _nextId = 300000;
        Units _units;

        // The undo journal: the changes since the outermost open transaction or group began.
        internal readonly List<Action> Journal = new();
        internal int OpenTransactions;
        internal int OpenGroups;
        internal readonly Stack<(string Name, List<Action> Undo)> UndoStack = new();
        internal readonly List<FailureMessage> PostedFailures = new();
        internal readonly HashSet<ElementId> Added = new(), Modified = new(), Deleted = new();
        internal readonly List<string> TransactionNames = new();

        internal Document(Application app, string title, UnitSystem unitSystem, bool isFamily = false)
        {
            Application = app;
            Title = title;
            IsFamilyDocument = isFamily;
            _units = new Units(unitSystem);
            Settings = new Settings(this);
        }

        public Application Application { get; }
        public string Title { get; internal set; }
        public string PathName { get; internal set; } = "";
        public bool IsFamilyDocument { get; }
        public bool IsWorkshared { get; internal set; }
        public bool IsLinked { get; internal set; }
        public bool IsReadOnly { get; internal set; }
        public bool IsModified { get; internal set; }
        public bool IsValidObject { get; internal set; } = true;
        public bool IsModifiable => OpenTransactions > 0;
        public Settings Settings { get; }
        public View ActiveView { get; internal set; }

        public Units GetUnits() => new Units(_units);
        public void SetUnits(Units units) { RequireModifiable(); var old = _units; _units = new Units(units); Journal.Add(() => _units = old); }
        internal UnitSystem UnitSystem => _units.System;
        internal Units UnitsInternal => _units;

        public Element GetElement(ElementId id) => id != null && Elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(string uniqueId) => uniqueId != null && _byUniqueId.TryGetValue(uniqueId, out var e) ? e : null;
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        public void Regenerate() { foreach (var e in Elements.Values.ToList()) e.OnRegenerate(); }

        public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            RequireModifiable();
            var doomed = new List<Element>();
            foreach (var id in elementIds)
            {
                var e = GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"The element {id} does not exist in the document.");
                Collect(e, doomed);
            }
            foreach (var e in doomed) Remove(e);
            return doomed.Select(e => e.Id).ToList();
        }

        // An element takes with it the elements that depend on it (hosted, owned, typed by it).
        void Collect(Element e, List<Element> doomed)
        {
            if (doomed.Contains(e)) return;
            doomed.Add(e);
            foreach (var d in Elements.Values.Where(x => x.DependsOn(e)).ToList()) Collect(d, doomed);
        }

        internal ElementId Add(Element e)
        {
            RequireModifiable();
            var id = new ElementId(_nextId++);
            e.Bind(this, id);
            Register(e);
            Added.Add(id);
            Journal.Add(() => { Unregister(e); Added.Remove(id); });
            return id;
        }

        // Template content is added before the document opens, outside any transaction.
        internal ElementId AddTemplate(Element e)
        {
            var id = new ElementId(_nextId++);
            e.Bind(this, id);
            Register(e);
            return id;
        }

        void Register(Element e) { Elements[e.Id.Value] = e; _byUniqueId[e.UniqueId] = e; e.IsValidObject = true; }
        void Unregister(Element e) { Elements.Remove(e.Id.Value); _byUniqueId.Remove(e.UniqueId); e.IsValidObject = false; }

        void Remove(Element e)
        {
            Unregister(e);
            Deleted.Add(e.Id);
            e.OnDeleted();
            Journal.Add(() => { Register(e); Deleted.Remove(e.Id); });
        }

        internal void RequireModifiable()
        {
            if (!IsModifiable)
                throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException(
                    "Attempt to modify the model outside of transaction.");
        }

        // Records a change to an element so a rollback can restore it.
        internal void Changed(Element e, Action undo)
        {
            RequireModifiable();
            Modified.Add(e.Id);
            Journal.Add(undo);
        }

        /// <summary>
        /// This only queues the failure and returns nothing. Revit's PostFailure returns a
        /// FailureMessageKey.
        /// </summary>
        public void PostFailure(FailureMessage failure) { PostedFailures.Add(failure); }

        public bool Close() => Close(true);
        /// <summary>
        /// Closing never saves here, so changes are lost whatever saveModified is. In Revit,
        /// Close() and Close(true) save a modified document first.
        /// </summary>
        public bool Close(bool saveModified)
        {
            if (IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has an open transaction.");
            Application.CloseDocument(this);
            IsValidObject = false;
            return true;
        }

        public bool Equals(Document other) => ReferenceEquals(this, other);
        public void Dispose() { }
    }

    public partial class Settings
    {
        readonly Document _doc;
        Categories _categories;
        internal Settings(Document doc) { _doc = doc; }
        public Categories Categories => _categories ??= new Categories(_doc);
    }
}
