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

    public class ElementClassFilter : ElementQuickFilter
    {
        private readonly Type type; private readonly bool inverted;
        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) { this.type = type; this.inverted = inverted; }
        public override bool PassesFilter(Element e) => type.IsInstanceOfType(e) != inverted;
    }

    public class ElementCategoryFilter : ElementQuickFilter
    {
        private readonly long category;
        public ElementCategoryFilter(BuiltInCategory category) { this.category = (long)category; }
        public ElementCategoryFilter(ElementId categoryId) { category = categoryId.Value; }
        public override bool PassesFilter(Element e) => (long)e.category == category;
    }

    public class ElementMulticategoryFilter : ElementQuickFilter
    {
        private readonly HashSet<BuiltInCategory> categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { this.categories = new HashSet<BuiltInCategory>(categories); }
        public override bool PassesFilter(Element e) => categories.Contains(e.category);
    }

    public class ElementIsElementTypeFilter : ElementQuickFilter
    {
        private readonly bool inverted;
        public ElementIsElementTypeFilter(bool inverted) { this.inverted = inverted; }
        public override bool PassesFilter(Element e) => (e is ElementType) != inverted;
    }

    /// <summary>The instances of one family type.</summary>
    public class FamilyInstanceFilter : ElementFilter
    {
        private readonly long symbol;
        public FamilyInstanceFilter(Document document, ElementId familySymbolId) { symbol = familySymbolId.Value; }
        public override bool PassesFilter(Element e) => e is FamilyInstance && e.typeId == symbol;
    }

    public class LogicalOrFilter : ElementLogicalFilter
    {
        public LogicalOrFilter(ElementFilter a, ElementFilter b) : base(new[] { a, b }) { }
        public LogicalOrFilter(IList<ElementFilter> filters) : base(filters) { }
        public override bool PassesFilter(Element e) => filters.Any(f => f.PassesFilter(e));
    }
    public abstract class ElementLogicalFilter : ElementFilter
    {
        protected readonly List<ElementFilter> filters;
        protected ElementLogicalFilter(IEnumerable<ElementFilter> filters) { this.filters = filters.ToList(); }
        internal IEnumerable<ElementFilter> Filters => filters;
    }

    /// <summary>A box in model coordinates, by its min and max corners.</summary>
    public class Outline : IDisposable
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; }
        public XYZ MaximumPoint { get; }
        public void Dispose() { }
    }

    /// <summary>Elements whose model bounding box meets the outline (touching counts).</summary>
    public class BoundingBoxIntersectsFilter : ElementQuickFilter
    {
        private readonly Outline outline;
        public BoundingBoxIntersectsFilter(Outline outline) { this.outline = outline; }
        public override bool PassesFilter(Element e)
        {
            BoundingBoxXYZ box = e.get_BoundingBox(null);
            XYZ a = outline.MinimumPoint, b = outline.MaximumPoint;
            return box != null && box.Min.X <= b.X && box.Max.X >= a.X && box.Min.Y <= b.Y && box.Max.Y >= a.Y && box.Min.Z <= b.Z && box.Max.Z >= a.Z;
        }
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
            // Only checks that the id names a view, so a view template is accepted here; Revit's
            // constructor also throws an ArgumentException for a view that is not valid for
            // element iteration (see IsViewValidForElementIteration).
            if (view == null) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            tests.Add(e => IsVisibleIn(e, view));
        }

        /// <summary>What a view shows: elements it owns, datums drawn in it, and model elements with a place or geometry that it does not hide.</summary>
        internal static bool IsVisibleIn(Element e, View view)
        {
            if (e.ownerViewId >= 0) return e.ownerViewId == view.id && (!(e is CropRegion) || view.cropBoxVisible);
            if (e is DatumPlane datum) return datum.ShownIn(view) && !view.hidden.Contains(e.id);
            return !(e is ElementType) && !(e is View) && (e.location != null || e is ModelCurve || e.geometry != null) && !view.hidden.Contains(e.id);
        }

        /// <summary>Views that show elements (not templates) can be collected.</summary>
        public static bool IsViewValidForElementIteration(Document document, ElementId viewId) => document.GetElement(viewId) is View view && !view.IsTemplate;

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector WhereElementIsNotElementType() => WherePasses(new ElementIsElementTypeFilter(true));
        public FilteredElementCollector WhereElementIsElementType() => WherePasses(new ElementIsElementTypeFilter(false));
        public FilteredElementCollector OwnedByView(ElementId viewId) { tests.Add(e => e.ownerViewId == viewId.Value); return this; }
        public FilteredElementCollector WherePasses(ElementFilter filter) { tests.Add(filter.PassesFilter); return this; }

        public FilteredElementCollector OfCategory(BuiltInCategory category) { tests.Add(e => e.category == category); return this; }
        public FilteredElementCollector OfCategoryId(ElementId categoryId) { tests.Add(e => (long)e.category == categoryId.Value); return this; }
        public IList<Element> ToElements() => this.ToList();
        public int GetElementCount() => this.Count();
        public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();
        public Element FirstElement() => this.FirstOrDefault();
        /// <summary>
        /// With no test added, this yields every element of the document in id order, whereas Revit
        /// throws an InvalidOperationException when a collector with no filter applied is iterated
        /// or its elements are extracted.
        /// </summary>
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
