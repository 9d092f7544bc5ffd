/*
 * Decides whether elements, categories, geometry and references are visible in one view, caching
 * each answer per id. The constructor picks where category and filter settings are read from: the
 * view's template when the template controls them and no temporary view properties mode is active,
 * otherwise the view itself. It also records the enabled filters that hide elements. Visible tests
 * an element against a fixed order of checks and keeps the first reason found. GeometryVisible and
 * ReferenceVisible route back to CategoryVisible or Visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.ContourDimensions {
    internal sealed class ViewVisibility {
        private readonly Document doc;
        private readonly View view;
        private readonly View categoryView;
        private readonly View filterView;
        /// <summary>
        /// Ids of elements that count as present in the view; any element outside this set is
        /// reported as invisible.
        /// </summary>
        private readonly HashSet<long> candidates;
        private readonly List<ElementId> hiddenFilters;
        /// <summary>
        /// Per-element cache in which a null reason means visible.
        /// </summary>
        private readonly Dictionary<long, string> reasons = new Dictionary<long, string>();
        private readonly Dictionary<long, bool> categories = new Dictionary<long, bool>();

        internal ViewVisibility(Document doc, View view,
            IEnumerable<ElementId> candidates) {
            this.doc = doc;
            this.view = view;
            this.candidates = new HashSet<long>(candidates.Select(
                RevitIdCompat.Value));
            // Under temporary view properties the template is ignored, so settings come from the
            // view itself.
            var template = view.IsInTemporaryViewMode(
                Autodesk.Revit.DB.TemporaryViewMode.TemporaryViewProperties) ? null :
                doc.GetElement(view.ViewTemplateId) as View;
            categoryView = Controlled(template,
                BuiltInParameter.VIS_GRAPHICS_CATEGORIES) ? template : view;
            filterView = Controlled(template,
                BuiltInParameter.VIS_GRAPHICS_FILTERS) ? template : view;
            var filterIds = filterView.GetFilters();
            // Only filters that are enabled and have visibility switched off can hide an element.
            hiddenFilters = filterIds.Where(id =>
                FilterEnabled(filterView, id) &&
                !filterView.GetFilterVisibility(id)).ToList();
        }

        private static bool FilterEnabled(View owner, ElementId filterId) {
            return owner.GetIsFilterEnabled(filterId);
        }

        private static bool Controlled(View template,
            BuiltInParameter parameter) {
            if (template == null) return false;
            var id = new ElementId(parameter);
            // A parameter counts as controlled when it is among the template's parameters and is
            // not marked as non-controlled.
            return template.GetTemplateParameterIds().Contains(id) &&
                !template.GetNonControlledTemplateParameterIds().Contains(id);
        }

        internal bool CategoryVisible(Category category) {
            if (category == null) return true;
            bool cached;
            if (categories.TryGetValue(RevitIdCompat.Value(category.Id), out cached))
                return cached;
            // A category is hidden by the model-categories switch (model categories only) or by
            // its own hidden flag where it can be hidden. The recursive call makes a subcategory
            // hidden whenever its parent is, and a null parent ends the chain as visible.
            var own = (category.CategoryType != CategoryType.Model ||
                !categoryView.AreModelCategoriesHidden) &&
                (!categoryView.CanCategoryBeHidden(category.Id) ||
                !categoryView.GetCategoryHidden(category.Id));
            var value = own && CategoryVisible(category.Parent);
            categories.Add(RevitIdCompat.Value(category.Id), value);
            return value;
        }

        internal bool Visible(Element element, out string reason) {
            if (reasons.TryGetValue(RevitIdCompat.Value(element.Id), out reason))
                return reason == null;
            reason = null;
            // The checks run in order, and the first one that matches sets the reason.
            if (!candidates.Contains(RevitIdCompat.Value(element.Id)))
                reason = "Outside active-view visibility candidates";
            else if (element.IsHidden(view)) reason = "Hidden in view";
            else if (view.IsInTemporaryViewMode(
                    Autodesk.Revit.DB.TemporaryViewMode.TemporaryHideIsolate) &&
                !view.IsElementVisibleInTemporaryViewMode(
                    Autodesk.Revit.DB.TemporaryViewMode.TemporaryHideIsolate,
                    element.Id)) reason = "Temporary hide/isolate";
            else if (!CategoryVisible(element.Category))
                reason = "Hidden category / view template";
            else foreach (var id in hiddenFilters) {
                var filter = doc.GetElement(id);
                var parameter = filter as ParameterFilterElement;
                var selection = filter as SelectionFilterElement;
                var hidden = false;
                // A parameter filter applies only to its listed categories. One with no element
                // filter hides every element of those categories.
                if (parameter != null && element.Category != null &&
                    parameter.GetCategories().Contains(element.Category.Id)) {
                    var elementFilter = parameter.GetElementFilter();
                    hidden = elementFilter == null ||
                        elementFilter.PassesFilter(doc, element.Id);
                } else if (selection != null) {
                    hidden = selection.GetElementIds().Contains(element.Id);
                }
                if (hidden) {
                    reason = "Hidden by filter: " + filter.Name;
                    break;
                }
            }
            // Visible and hidden outcomes are both cached, so later calls for the same element
            // skip all checks.
            reasons.Add(RevitIdCompat.Value(element.Id), reason);
            return reason == null;
        }

        internal bool GeometryVisible(GeometryObject geometry) {
            var style = doc.GetElement(geometry.GraphicsStyleId)
                as GraphicsStyle;
            // Geometry without a graphics style is treated as visible.
            return style == null || CategoryVisible(style.GraphicsStyleCategory);
        }

        internal bool ReferenceVisible(Reference reference) {
            if (reference == null) return true;
            var element = doc.GetElement(reference.ElementId);
            // Missing elements and element types are not judged and count as visible.
            if (element == null || element is ElementType) return true;
            string reason;
            return Visible(element, out reason);
        }
    }
}
