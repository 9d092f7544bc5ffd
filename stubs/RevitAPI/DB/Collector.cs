// Stand-in for Revit's FilteredElementCollector and element filters: real filtering of the
// document's elements, in id order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter : IDisposable
    {
        public abstract bool PassesFilter(Element element);
        public bool PassesFilter(Document document, ElementId id) => PassesFilter(document.GetElement(id));
        public void Dispose() { }
    }
    public abstract class ElementQuickFilter : ElementFilter { }
    public abstract class ElementSlowFilter : ElementFilter { }

    public class ElementClassFilter : ElementQuickFilter
    {
        private readonly Type type; private readonly bool inverted;
        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) { this.type = type; this.inverted = inverted; }
        public override bool PassesFilter(Element e) => type.IsInstanceOfType(e) != inverted;
    }

    public class ElementCategoryFilter : ElementQuickFilter
    {
        private readonly long category; private readonly bool inverted;
        public ElementCategoryFilter(BuiltInCategory category) : this(category, false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) { this.category = (long)category; this.inverted = inverted; }
        public ElementCategoryFilter(ElementId category) : this(category, false) { }
        public ElementCategoryFilter(ElementId category, bool inverted) { this.category = category.Value; this.inverted = inverted; }
        public override bool PassesFilter(Element e) => ((long)e.category == category) != inverted;
    }

    public class ElementMulticategoryFilter : ElementQuickFilter
    {
        private readonly HashSet<long> categories; private readonly bool inverted;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) { this.categories = new HashSet<long>(categories.Select(c => (long)c)); this.inverted = inverted; }
        public ElementMulticategoryFilter(ICollection<ElementId> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<ElementId> categories, bool inverted) { this.categories = new HashSet<long>(categories.Select(c => c.Value)); this.inverted = inverted; }
        public override bool PassesFilter(Element e) => categories.Contains((long)e.category) != inverted;
    }

    public class ElementIsElementTypeFilter : ElementQuickFilter
    {
        private readonly bool inverted;
        public ElementIsElementTypeFilter() : this(false) { }
        public ElementIsElementTypeFilter(bool inverted) { this.inverted = inverted; }
        public override bool PassesFilter(Element e) => (e is ElementType) != inverted;
    }

    public class LogicalOrFilter : ElementLogicalFilter
    {
        public LogicalOrFilter(ElementFilter a, ElementFilter b) : base(new[] { a, b }) { }
        public LogicalOrFilter(IList<ElementFilter> filters) : base(filters) { }
        public override bool PassesFilter(Element e) => filters.Any(f => f.PassesFilter(e));
    }
    public class LogicalAndFilter : ElementLogicalFilter
    {
        public LogicalAndFilter(ElementFilter a, ElementFilter b) : base(new[] { a, b }) { }
        public LogicalAndFilter(IList<ElementFilter> filters) : base(filters) { }
        public override bool PassesFilter(Element e) => filters.All(f => f.PassesFilter(e));
    }
    public abstract class ElementLogicalFilter : ElementFilter
    {
        protected readonly List<ElementFilter> filters;
        protected ElementLogicalFilter(IEnumerable<ElementFilter> filters) { this.filters = filters.ToList(); }
    }

    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Document doc;
        private readonly List<Func<Element, bool>> tests = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document) { doc = document; }
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            doc = document;
            View view = document.GetElement(viewId) as View;
            if (view == null) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            tests.Add(e => IsVisibleIn(e, view));
        }
        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            doc = document;
            HashSet<long> ids = new HashSet<long>(elementIds.Select(i => i.Value));
            tests.Add(e => ids.Contains(e.id));
        }

        /// <summary>What a view shows: elements it owns, and model elements with a place that it does not hide.</summary>
        internal static bool IsVisibleIn(Element e, View view)
        {
            if (e.ownerViewId >= 0) return e.ownerViewId == view.id;
            return !(e is ElementType) && !(e is View) && e.location != null && !view.hidden.Contains(e.id);
        }

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => WherePasses(new ElementCategoryFilter(categoryId));
        public FilteredElementCollector WhereElementIsElementType() => WherePasses(new ElementIsElementTypeFilter());
        public FilteredElementCollector WhereElementIsNotElementType() => WherePasses(new ElementIsElementTypeFilter(true));
        public FilteredElementCollector WhereElementIsViewIndependent() { tests.Add(e => e.ownerViewId < 0); return this; }
        public FilteredElementCollector OwnedByView(ElementId viewId) { tests.Add(e => e.ownerViewId == viewId.Value); return this; }
        public FilteredElementCollector Excluding(ICollection<ElementId> ids)
        {
            HashSet<long> set = new HashSet<long>(ids.Select(i => i.Value));
            tests.Add(e => !set.Contains(e.id));
            return this;
        }
        public FilteredElementCollector WherePasses(ElementFilter filter) { tests.Add(filter.PassesFilter); return this; }
        public FilteredElementCollector UnionWith(FilteredElementCollector other)
        {
            HashSet<long> mine = new HashSet<long>(this.Select(e => e.id)), theirs = new HashSet<long>(other.Select(e => e.id));
            tests.Clear();
            tests.Add(e => mine.Contains(e.id) || theirs.Contains(e.id));
            return this;
        }
        public FilteredElementCollector IntersectWith(FilteredElementCollector other)
        {
            HashSet<long> theirs = new HashSet<long>(other.Select(e => e.id));
            tests.Add(e => theirs.Contains(e.id));
            return this;
        }

        public IList<Element> ToElements() => this.ToList();
        public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();
        public Element FirstElement() => this.FirstOrDefault();
        public ElementId FirstElementId() => FirstElement()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => this.Count();
        public IEnumerator<Element> GetEnumerator() => doc.elements.Where(e => tests.All(t => t(e))).OrderBy(e => e.id).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public FilteredElementIdIterator GetElementIdIterator() => new FilteredElementIdIterator(ToElementIds());
        public void Dispose() { }
    }

    public class FilteredElementIdIterator : IEnumerator<ElementId>
    {
        private readonly IEnumerator<ElementId> inner;
        internal FilteredElementIdIterator(IEnumerable<ElementId> ids) { inner = ids.GetEnumerator(); }
        public ElementId Current => inner.Current;
        object IEnumerator.Current => inner.Current;
        public bool MoveNext() => inner.MoveNext();
        public void Reset() => inner.Reset();
        public void Dispose() => inner.Dispose();
    }
}
