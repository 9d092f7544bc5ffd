// Stand-in for Revit's parameter filter rules (ParameterFilterRuleFactory, ElementParameterFilter) and
// ParameterFilterUtilities: a rule reads the element's parameter (else its type's) by id and compares
// it for real; strings compare exactly, doubles within the rule's epsilon.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilterRule : IDisposable
    {
        private readonly ElementId parameterId;
        private readonly Func<Parameter, bool> test;
        internal FilterRule(ElementId parameterId, Func<Parameter, bool> test) { this.parameterId = parameterId; this.test = test; }
        public ElementId GetRuleParameter() => parameterId;
        /// <summary>An element passes when it (or its type) has the parameter and the value passes.</summary>
        internal bool ElementPasses(Element e)
        {
            Parameter p = Find(e) ?? Find(e.Document?.GetElement(e.GetTypeId()));
            return p != null && p.HasValue && test(p);
        }
        private Parameter Find(Element e) => e?.GetOrderedParameters().FirstOrDefault(x => x.Id == parameterId);
        public void Dispose() { }
    }

    /// <summary>
    /// Revit's factory also makes rules this stub lacks, such as
    /// CreateSharedParameterApplicableRule.
    /// </summary>
    public static class ParameterFilterRuleFactory
    {
        private static FilterRule Ordered<T>(ElementId id, Func<Parameter, T> read, Func<int, bool> accept, Func<Parameter, bool> kind, Func<T, int> compare)
            => new FilterRule(id, p => kind(p) && accept(compare(read(p))));
        private static FilterRule Text(ElementId id, string v, Func<int, bool> accept) => Ordered(id, p => p.AsString() ?? "", accept, p => p.StorageType == StorageType.String, s => string.CompareOrdinal(s, v));
        private static FilterRule Whole(ElementId id, int v, Func<int, bool> accept) => Ordered(id, p => p.AsInteger(), accept, p => p.StorageType == StorageType.Integer, x => x.CompareTo(v));
        private static FilterRule Id(ElementId id, ElementId v, Func<int, bool> accept) => Ordered(id, p => p.AsElementId().Value, accept, p => p.StorageType == StorageType.ElementId, x => x.CompareTo(v.Value));
        private static FilterRule Real(ElementId id, double v, double eps, Func<int, bool> accept)
            => Ordered(id, p => p.AsDouble(), accept, p => p.StorageType == StorageType.Double, x => Math.Abs(x - v) <= eps ? 0 : x < v ? -1 : 1);

        public static FilterRule CreateEqualsRule(ElementId parameter, string value) => Text(parameter, value, c => c == 0);
        public static FilterRule CreateNotEqualsRule(ElementId parameter, string value) => Text(parameter, value, c => c != 0);
        public static FilterRule CreateGreaterRule(ElementId parameter, string value) => Text(parameter, value, c => c > 0);
        public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, string value) => Text(parameter, value, c => c >= 0);
        public static FilterRule CreateLessRule(ElementId parameter, string value) => Text(parameter, value, c => c < 0);
        public static FilterRule CreateLessOrEqualRule(ElementId parameter, string value) => Text(parameter, value, c => c <= 0);
        public static FilterRule CreateContainsRule(ElementId parameter, string value) => new FilterRule(parameter, p => p.StorageType == StorageType.String && (p.AsString() ?? "").Contains(value));
        public static FilterRule CreateBeginsWithRule(ElementId parameter, string value) => new FilterRule(parameter, p => p.StorageType == StorageType.String && (p.AsString() ?? "").StartsWith(value, StringComparison.Ordinal));
        public static FilterRule CreateEndsWithRule(ElementId parameter, string value) => new FilterRule(parameter, p => p.StorageType == StorageType.String && (p.AsString() ?? "").EndsWith(value, StringComparison.Ordinal));

        public static FilterRule CreateEqualsRule(ElementId parameter, int value) => Whole(parameter, value, c => c == 0);
        public static FilterRule CreateNotEqualsRule(ElementId parameter, int value) => Whole(parameter, value, c => c != 0);
        public static FilterRule CreateGreaterRule(ElementId parameter, int value) => Whole(parameter, value, c => c > 0);
        public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, int value) => Whole(parameter, value, c => c >= 0);
        public static FilterRule CreateLessRule(ElementId parameter, int value) => Whole(parameter, value, c => c < 0);
        public static FilterRule CreateLessOrEqualRule(ElementId parameter, int value) => Whole(parameter, value, c => c <= 0);

        public static FilterRule CreateEqualsRule(ElementId parameter, double value, double epsilon) => Real(parameter, value, epsilon, c => c == 0);
        public static FilterRule CreateNotEqualsRule(ElementId parameter, double value, double epsilon) => Real(parameter, value, epsilon, c => c != 0);
        public static FilterRule CreateGreaterRule(ElementId parameter, double value, double epsilon) => Real(parameter, value, epsilon, c => c > 0);
        public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, double value, double epsilon) => Real(parameter, value, epsilon, c => c >= 0);
        public static FilterRule CreateLessRule(ElementId parameter, double value, double epsilon) => Real(parameter, value, epsilon, c => c < 0);
        public static FilterRule CreateLessOrEqualRule(ElementId parameter, double value, double epsilon) => Real(parameter, value, epsilon, c => c <= 0);

        public static FilterRule CreateEqualsRule(ElementId parameter, ElementId value) => Id(parameter, value, c => c == 0);
        public static FilterRule CreateNotEqualsRule(ElementId parameter, ElementId value) => Id(parameter, value, c => c != 0);
        public static FilterRule CreateGreaterRule(ElementId parameter, ElementId value) => Id(parameter, value, c => c > 0);
        public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, ElementId value) => Id(parameter, value, c => c >= 0);
        public static FilterRule CreateLessRule(ElementId parameter, ElementId value) => Id(parameter, value, c => c < 0);
        public static FilterRule CreateLessOrEqualRule(ElementId parameter, ElementId value) => Id(parameter, value, c => c <= 0);
    }

    public class ElementParameterFilter : ElementFilter
    {
        private readonly FilterRule rule;
        /// <summary>
        /// Only the one-rule form is offered; Revit's ElementParameterFilter also takes a list of
        /// rules and an inverted flag.
        /// </summary>
        public ElementParameterFilter(FilterRule rule) { this.rule = rule; }
        public override bool PassesFilter(Element e) => rule.ElementPasses(e);
    }

    public class LogicalAndFilter : ElementLogicalFilter
    {
        /// <summary>
        /// Only the list form is offered; Revit's LogicalAndFilter also has a constructor that
        /// takes two filters.
        /// </summary>
        public LogicalAndFilter(IList<ElementFilter> filters) : base(filters) { }
        public override bool PassesFilter(Element e) => filters.All(f => f.PassesFilter(e));
    }

    public static class ParameterFilterUtilities
    {
        /// <summary>The model categories (tags and other annotations take no parameter filters here).</summary>
        public static ICollection<ElementId> GetAllFilterableCategories()
            => Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>().Where(c => c != BuiltInCategory.INVALID && !c.ToString().EndsWith("Tags", StringComparison.Ordinal)).Select(c => new ElementId(c)).Distinct().ToList();
        /// <summary>The parameters that the elements (and types) of every one of the categories have.</summary>
        public static ICollection<ElementId> GetFilterableParametersInCommon(Document document, ICollection<ElementId> categories)
        {
            HashSet<ElementId> common = null;
            foreach (ElementId category in categories)
            {
                var ids = new HashSet<ElementId>(document.elements.Where(e => (long)e.category == category.Value)
                    .SelectMany(e => e.GetOrderedParameters().Concat(document.GetElement(e.GetTypeId())?.GetOrderedParameters() ?? new List<Parameter>())).Select(p => p.Id));
                if (common == null) common = ids; else common.IntersectWith(ids);
            }
            return (common ?? new HashSet<ElementId>()).ToList();
        }
    }
}
