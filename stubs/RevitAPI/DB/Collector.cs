// Stand-in for Autodesk.Revit.DB.FilteredElementCollector and element filters (Revit API): filters the
// document's elements in id order.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract partial class ElementFilter : IDisposable
    {
        internal abstract bool Passes(Element e);
        public bool PassesFilter(Element element) => Passes(element);
        public bool PassesFilter(Document document, ElementId id) => document.GetElement(id) is Element e && Passes(e);
        public bool Inverted { get; protected set; }
        public void Dispose() { }
    }

    public abstract partial class ElementQuickFilter : ElementFilter { }
    public abstract partial class ElementSlowFilter : ElementFilter { }
    public abstract partial class ElementLogicalFilter : ElementFilter { }

    public partial class ElementClassFilter : ElementQuickFilter
    {
        readonly Type _type;
        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) { _type = type; Inverted = inverted; }
        internal override bool Passes(Element e) => _type.IsInstanceOfType(e) != Inverted;
    }

    public partial class ElementCategoryFilter : ElementQuickFilter
    {
        readonly ElementId _cat;
        public ElementCategoryFilter(BuiltInCategory category) : this(new ElementId(category), false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) : this(new ElementId(category), inverted) { }
        public ElementCategoryFilter(ElementId categoryId) : this(categoryId, false) { }
        public ElementCategoryFilter(ElementId categoryId, bool inverted) { _cat = categoryId; Inverted = inverted; }
        internal override bool Passes(Element e) => (e.Category?.Id == _cat) != Inverted;
    }

    public partial class ElementMulticategoryFilter : ElementQuickFilter
    {
        readonly HashSet<ElementId> _cats;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) { _cats = categories.Select(c => new ElementId(c)).ToHashSet(); Inverted = inverted; }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) : this(categoryIds, false) { }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted) { _cats = categoryIds.ToHashSet(); Inverted = inverted; }
        internal override bool Passes(Element e) => (e.Category != null && _cats.Contains(e.Category.Id)) != Inverted;
    }

    public partial class ElementIsElementTypeFilter : ElementQuickFilter
    {
        public ElementIsElementTypeFilter() : this(false) { }
        public ElementIsElementTypeFilter(bool inverted) { Inverted = inverted; }
        internal override bool Passes(Element e) => (e is ElementType) != Inverted;
    }

    public partial class LogicalOrFilter : ElementLogicalFilter
    {
        readonly List<ElementFilter> _filters;
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) { _filters = new List<ElementFilter> { filter1, filter2 }; }
        public LogicalOrFilter(IList<ElementFilter> filters) { _filters = filters.ToList(); }
        internal override bool Passes(Element e) => _filters.Any(f => f.Passes(e));
    }

    public partial class LogicalAndFilter : ElementLogicalFilter
    {
        readonly List<ElementFilter> _filters;
        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) { _filters = new List<ElementFilter> { filter1, filter2 }; }
        public LogicalAndFilter(IList<ElementFilter> filters) { _filters = filters.ToList(); }
        internal override bool Passes(Element e) => _filters.All(f => f.Passes(e));
    }

    public partial class ExclusionFilter : ElementQuickFilter
    {
        readonly HashSet<ElementId> _ids;
        public ExclusionFilter(ICollection<ElementId> idsToExclude) { _ids = idsToExclude.ToHashSet(); }
        internal override bool Passes(Element e) => !_ids.Contains(e.Id);
    }

    public partial class ElementOwnerViewFilter : ElementQuickFilter
    {
        readonly ElementId _view;
        public ElementOwnerViewFilter(ElementId viewId) : this(viewId, false) { }
        public ElementOwnerViewFilter(ElementId viewId, bool inverted) { _view = viewId; Inverted = inverted; }
        internal override bool Passes(Element e) => (e.OwnerViewId == _view) != Inverted;
    }

    internal sealed class PredicateFilter : ElementFilter
    {
        readonly Func<Element, bool> _pred;
        public PredicateFilter(Func<Element, bool> pred) { _pred = pred; }
        internal override bool Passes(Element e) => _pred(e);
    }

    public partial class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        readonly Document _doc;
        readonly List<ElementFilter> _filters = new();
        ICollection<ElementId> _within;

        public FilteredElementCollector(Document document) { _doc = document; }

        // Elements visible in the view: the model's own elements and those drawn in that view.
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _doc = document;
            var view = document.GetElement(viewId) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            _filters.Add(new PredicateFilter(e => !(e is ElementType) && !(e is View) && (e.OwnerViewId == viewId || (!e.ViewSpecific && view.Shows(e))) && !view.HiddenIds.Contains(e.Id)));
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            _doc = document;
            _within = elementIds;
        }

        FilteredElementCollector Add(ElementFilter f) { _filters.Add(f); return this; }

        public FilteredElementCollector OfClass(Type type) => Add(new ElementClassFilter(type));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Add(new ElementCategoryFilter(category));
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Add(new ElementCategoryFilter(categoryId));
        public FilteredElementCollector WhereElementIsElementType() => Add(new ElementIsElementTypeFilter());
        public FilteredElementCollector WhereElementIsNotElementType() => Add(new ElementIsElementTypeFilter(true));
        public FilteredElementCollector WherePasses(ElementFilter filter) => Add(filter);
        public FilteredElementCollector Excluding(ICollection<ElementId> idsToExclude) => idsToExclude.Count == 0 ? this : Add(new ExclusionFilter(idsToExclude));
        public FilteredElementCollector OwnedByView(ElementId viewId) => Add(new ElementOwnerViewFilter(viewId));
        public FilteredElementCollector WhereElementIsViewIndependent() => Add(new PredicateFilter(e => !e.ViewSpecific));
        public FilteredElementCollector WhereElementIsCurveDriven() => Add(new PredicateFilter(e => e.Location is LocationCurve));
        /// <summary>
        /// Revit's UnionWith and IntersectWith change this collector in place and return it; here
        /// this collector is left unchanged, and the result is a new collector over the combined
        /// ids, which the caller must use.
        /// </summary>
        public FilteredElementCollector UnionWith(FilteredElementCollector other)
        {
            var ids = ToElementIds().Union(other.ToElementIds()).ToList();
            return new FilteredElementCollector(_doc, ids);
        }
        public FilteredElementCollector IntersectWith(FilteredElementCollector other)
        {
            var ids = ToElementIds().Intersect(other.ToElementIds()).ToList();
            return new FilteredElementCollector(_doc, ids);
        }

        IEnumerable<Element> Run()
        {
            IEnumerable<Element> source = _within != null
                ? _within.Select(id => _doc.GetElement(id)).Where(e => e != null).OrderBy(e => e.Id.Value)
                : _doc.Elements.Values.ToList();
            // Revit throws an InvalidOperationException when a collector with no filter applied is
            // iterated or its elements are taken; this stub has no such check and yields every
            // element that passes the filters it has, which is all of them when none was added.
            return source.Where(e => _filters.All(f => f.Passes(e)));
        }

        public IList<Element> ToElements() => Run().ToList();
        public ICollection<ElementId> ToElementIds() => Run().Select(e => e.Id).ToList();
        public Element FirstElement() => Run().FirstOrDefault();
        public ElementId FirstElementId() => Run().FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => Run().Count();
        public FilteredElementIterator GetElementIterator() => new FilteredElementIterator(Run().ToList());
        public IEnumerator<Element> GetEnumerator() => Run().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public partial class FilteredElementIterator : IEnumerator<Element>
    {
        readonly List<Element> _list; int _i = -1;
        internal FilteredElementIterator(List<Element> list) { _list = list; }
        public Element Current => _list[_i];
        object System.Collections.IEnumerator.Current => Current;
        public bool MoveNext() => ++_i < _list.Count;
        public void Reset() => _i = -1;
        public void Dispose() { }
        public Element GetCurrent() => Current;
    }
}
