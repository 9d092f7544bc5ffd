/*
 * Decides whether elements, geometry and references are visible in one Revit view by checking, in
 * order, a candidate id set, element hiding, temporary hide/isolate, category visibility and
 * hiding filters. The constructor chooses whether category and filter settings come from the view
 * template or from the view itself, and it collects the enabled filters that hide elements up
 * front. Visible and CategoryVisible cache their results by id value, so each element and category
 * is evaluated once per instance. GeometryVisible and ReferenceVisible reduce to those two checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.ContourDimensions
{
	internal sealed class ViewVisibility
	{
		private readonly Document doc;
		private readonly View view, categoryView, filterView;
		private readonly HashSet<long> candidates;
		/// <summary>
		/// Caches per-element results. A present key means the element was already evaluated, and a
		/// null value means it is visible.
		/// </summary>
		private readonly Dictionary<long, string> reasons = new Dictionary<long, string>();
		private readonly Dictionary<long, bool> categories = new Dictionary<long, bool>();
		private readonly List<ElementId> hiddenFilters;

		internal ViewVisibility(Document doc, View view, IEnumerable<ElementId> candidates)
		{
			this.doc = doc;
			this.view = view;
			this.candidates = new HashSet<long>(candidates.Select(RevitIdCompat.Value));
			// While temporary view properties are active, the template is ignored and the view's
			// own settings are used.
			View template = view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryViewProperties)
				? null : doc.GetElement(view.ViewTemplateId) as View;
			categoryView = Controlled(template, BuiltInParameter.VIS_GRAPHICS_MODEL) ? template : view;
			filterView = Controlled(template, BuiltInParameter.VIS_GRAPHICS_FILTERS) ? template : view;
			ICollection<ElementId> filters = filterView.GetFilters();
			// Keeps only filters that are enabled and set to not visible, because only these can
			// hide an element.
			hiddenFilters = filters.Where(delegate(ElementId id) { return FilterEnabled(filterView, id) && !filterView.GetFilterVisibility(id); }).ToList();
		}

		private static bool FilterEnabled(View owner, ElementId filterId)
		{
			return owner.GetIsFilterEnabled(filterId);
		}

		private static bool Controlled(View template, BuiltInParameter parameter)
		{
			if (template == null) return false;
			ElementId id = new ElementId(parameter);
			// A parameter counts as template-controlled only if the template includes it and does
			// not mark it as non-controlled.
			return template.GetTemplateParameterIds().Contains(id) && !template.GetNonControlledTemplateParameterIds().Contains(id);
		}

		internal bool CategoryVisible(Category category)
		{
			// A null category counts as visible, which also ends the recursion up the parent
			// chain.
			if (category == null) return true;
			bool visible;
			if (categories.TryGetValue(RevitIdCompat.Value(category.Id), out visible)) return visible;
			// A category is visible only if it is not a model category with all model categories
			// hidden, it is not individually hidden where hiding is allowed, and its parent is
			// visible. For example, a visible subcategory under a hidden parent returns false.
			visible = !(category.CategoryType == CategoryType.Model && categoryView.AreModelCategoriesHidden)
				&& !(categoryView.CanCategoryBeHidden(category.Id) && categoryView.GetCategoryHidden(category.Id))
				&& CategoryVisible(category.Parent);
			categories.Add(RevitIdCompat.Value(category.Id), visible);
			return visible;
		}

		internal bool Visible(Element element, out string reason)
		{
			if (reasons.TryGetValue(RevitIdCompat.Value(element.Id), out reason)) return reason == null;
			reason = null;
			// The first failing check sets the reason, and later checks are skipped.
			if (!candidates.Contains(RevitIdCompat.Value(element.Id))) reason = "Outside active-view visibility candidates";
			else if (element.IsHidden(view)) reason = "Hidden in view";
			else if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate)
				&& !view.IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, element.Id))
				reason = "Temporary hide/isolate";
			else if (!CategoryVisible(element.Category)) reason = "Hidden category / view template";
			else foreach (ElementId filterId in hiddenFilters)
			{
				Element filterElement = doc.GetElement(filterId);
				ParameterFilterElement parameterFilter = filterElement as ParameterFilterElement;
				SelectionFilterElement selectionFilter = filterElement as SelectionFilterElement;
				bool applies = false;
				// A parameter filter applies only to the categories it lists. A null element
				// filter then matches every element in those categories.
				if (parameterFilter != null && element.Category != null
					&& parameterFilter.GetCategories().Contains(element.Category.Id))
				{
					ElementFilter elementFilter = parameterFilter.GetElementFilter();
					applies = elementFilter == null || elementFilter.PassesFilter(doc, element.Id);
				}
				else if (selectionFilter != null) applies = selectionFilter.GetElementIds().Contains(element.Id);
				if (applies) { reason = "Hidden by filter: " + filterElement.Name; break; }
			}
			// The result is cached even when the reason is null, so visible elements are also
			// evaluated only once.
			reasons.Add(RevitIdCompat.Value(element.Id), reason);
			return reason == null;
		}

		internal bool GeometryVisible(GeometryObject geometry)
		{
			GraphicsStyle style = doc.GetElement(geometry.GraphicsStyleId) as GraphicsStyle;
			// Geometry without a graphics style counts as visible.
			return style == null || CategoryVisible(style.GraphicsStyleCategory);
		}

		internal bool ReferenceVisible(Reference reference)
		{
			if (reference == null) return true;
			Element element = doc.GetElement(reference.ElementId);
			string reason;
			// Unresolvable ids and element types are not checked against the view and count as
			// visible.
			return element == null || element is ElementType || Visible(element, out reason);
		}
	}
}
