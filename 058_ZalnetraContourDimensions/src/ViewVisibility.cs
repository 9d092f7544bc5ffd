using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.ContourDimensions
{
    internal sealed class ViewVisibility
    {
        private readonly Document doc;
        private readonly View view;
        private readonly View categoryView;
        private readonly View filterView;
        private readonly HashSet<long> candidates;
        private readonly List<ElementId> hiddenFilters;
        private readonly Dictionary<long, string> reasons = new Dictionary<long, string>();
        private readonly Dictionary<long, bool> categories = new Dictionary<long, bool>();

        internal ViewVisibility(Document doc, View view, IEnumerable<ElementId> candidates)
        {
            this.doc = doc;
            this.view = view;
            this.candidates = new HashSet<long>(candidates.Select(RevitIdCompat.Value));
            var template = view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryViewProperties)
                ? null : doc.GetElement(view.ViewTemplateId) as View;
            categoryView = Controlled(template, BuiltInParameter.VIS_GRAPHICS_MODEL) ? template : view;
            filterView = Controlled(template, BuiltInParameter.VIS_GRAPHICS_FILTERS) ? template : view;
            hiddenFilters = filterView.GetFilters().Where(id => FilterEnabled(filterView, id) &&
                !filterView.GetFilterVisibility(id)).ToList();
        }

        private static bool FilterEnabled(View owner, ElementId filterId)
        {
#if REVIT2022 || REVIT2023 || REVIT2024 || REVIT2025 || REVIT2026
            return owner.IsFilterEnabled(filterId);
#else
            return true;
#endif
        }

        private static bool Controlled(View template, BuiltInParameter parameter)
        {
            if (template == null) return false;
            var id = new ElementId(parameter);
            return template.GetTemplateParameterIds().Contains(id) &&
                !template.GetNonControlledTemplateParameterIds().Contains(id);
        }

        internal bool CategoryVisible(Category category)
        {
            if (category == null) return true;
            bool visible;
            if (categories.TryGetValue(RevitIdCompat.Value(category.Id), out visible)) return visible;
            visible = (category.CategoryType != CategoryType.Model || !categoryView.AreModelCategoriesHidden) &&
                (!categoryView.CanCategoryBeHidden(category.Id) || !categoryView.GetCategoryHidden(category.Id)) &&
                CategoryVisible(category.Parent);
            categories.Add(RevitIdCompat.Value(category.Id), visible);
            return visible;
        }

        internal bool Visible(Element element, out string reason)
        {
            if (reasons.TryGetValue(RevitIdCompat.Value(element.Id), out reason)) return reason == null;
            reason = null;
            if (!candidates.Contains(RevitIdCompat.Value(element.Id))) reason = "Outside active-view visibility candidates";
            else if (element.IsHidden(view)) reason = "Hidden in view";
            else if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate) &&
                !view.IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, element.Id)) reason = "Temporary hide/isolate";
            else if (!CategoryVisible(element.Category)) reason = "Hidden category / view template";
            else foreach (var filterId in hiddenFilters)
            {
                var filter = doc.GetElement(filterId);
                var parameters = filter as ParameterFilterElement;
                var selection = filter as SelectionFilterElement;
                var hidden = false;
                if (parameters != null && element.Category != null && parameters.GetCategories().Contains(element.Category.Id))
                {
                    var rule = parameters.GetElementFilter();
                    hidden = rule == null || rule.PassesFilter(doc, element.Id);
                }
                else if (selection != null) hidden = selection.GetElementIds().Contains(element.Id);
                if (hidden) { reason = "Hidden by filter: " + filter.Name; break; }
            }
            reasons.Add(RevitIdCompat.Value(element.Id), reason);
            return reason == null;
        }
        internal bool GeometryVisible(GeometryObject geometry)
        {
            var style = doc.GetElement(geometry.GraphicsStyleId) as GraphicsStyle;
            return style == null || CategoryVisible(style.GraphicsStyleCategory);
        }

        internal bool ReferenceVisible(Reference reference)
        {
            if (reference == null) return true;
            var element = doc.GetElement(reference.ElementId);
            if (element == null || element is ElementType) return true;
            string reason;
            return Visible(element, out reason);
        }
    }
}
