/*
 * Models a captured element selection and tests a tree of filter conditions against its element
 * records. FilterGroup joins child nodes with AND or OR. FilterCondition tests one record either
 * by category or by a captured parameter value, using text, tolerance-based numeric, integer,
 * yes/no or reference comparisons. FilterEditorState holds a global group plus one group per
 * category id, and can deep-copy itself and list every condition in its trees. FilterSessionMemory
 * keeps one copied editor state per document key and restores it for a later selected-elements
 * snapshot that shares at least one element identity with the saved one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZENTANOR.FilterSelectionPlus.Core
{
    public enum FilterCaptureScope { SelectedElements, EntireProject, CurrentView }
    public enum FilterLogic { And, Or }
    public enum ParameterScope { Instance, Type }

    public sealed class SelectionSnapshot
    {
        /// <summary>
        /// The constructor starts all three lists empty, because FilterSessionMemory reads
        /// Elements.Count and enumerates Elements without a null check.
        /// </summary>
        public SelectionSnapshot() { Elements = new List<ElementRecord>(); Categories = new List<CategoryDescriptor>(); Parameters = new List<ParameterDescriptor>(); }
        public string DocumentKey { get; set; }
        public string SelectionFingerprint { get; set; }
        public string SourceSelectionFingerprint { get; set; }
        public FilterCaptureScope CaptureScope { get; set; }
        public long CapturedViewId { get; set; }
        public IList<ElementRecord> Elements { get; set; }
        public IList<CategoryDescriptor> Categories { get; set; }
        public IList<ParameterDescriptor> Parameters { get; set; }
    }

    /// <summary>
    /// Clone must return an independent copy, because FilterEditorState.Clone relies on it so that
    /// saved states share no nodes with the live tree.
    /// </summary>
    public abstract class FilterNode { public abstract bool Matches(ElementRecord element); public abstract FilterNode Clone(); }
    public sealed class FilterGroup : FilterNode
    {
        public FilterGroup() { Logic = FilterLogic.And; Children = new List<FilterNode>(); }
        public FilterLogic Logic { get; set; }
        public IList<FilterNode> Children { get; private set; }
        public override bool Matches(ElementRecord element)
        {
            // An empty AND group matches every element and an empty OR group matches none, which
            // is the same result All and Any give on an empty sequence.
            if (Children.Count == 0) return Logic == FilterLogic.And;
            return Logic == FilterLogic.And ? Children.All(child => child.Matches(element)) : Children.Any(child => child.Matches(element));
        }
        public override FilterNode Clone()
        {
            var copy = new FilterGroup { Logic = Logic };
            // Each child is cloned into a new list, so edits to the copy never reach the original
            // tree.
            foreach (var child in Children) copy.Children.Add(child.Clone());
            return copy;
        }
    }

    public enum FilterFieldKind { Category, Parameter }
    public enum FilterValueKind { Text, Number, Integer, YesNo, Reference }
    public enum FilterOperator { Equals, NotEquals, Contains, DoesNotContain, StartsWith, EndsWith, IsEmpty, HasValue, IsUnavailable, IsAvailable, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual, BetweenInclusive }
    public sealed class FilterCondition : FilterNode
    {
        public FilterFieldKind FieldKind { get; set; }
        public string ParameterKey { get; set; }
        public ParameterScope ParameterScope { get; set; }
        public string DataTypeToken { get; set; }
        public long CategoryId { get; set; }
        public string FieldLabel { get; set; }
        public FilterValueKind ValueKind { get; set; }
        public FilterOperator Operator { get; set; }
        public string TextOperand { get; set; }
        public string ReferenceOperand { get; set; }
        public string DisplayOperand { get; set; }
        public string SecondDisplayOperand { get; set; }
        public double NumberOperand { get; set; }
        public double SecondNumberOperand { get; set; }
        public int IntegerOperand { get; set; }
        public double NumericToleranceInternal { get; set; }
        public bool Locked { get; set; }

        public override bool Matches(ElementRecord element)
        {
            // Category conditions treat every operator except NotEquals as equality on CategoryId,
            // and NotEquals inverts it. A null element never matches, so NotEquals returns true
            // for it.
            if (FieldKind == FilterFieldKind.Category)
            {
                var match = element != null && element.CategoryId == CategoryId;
                return Operator == FilterOperator.NotEquals ? !match : match;
            }
            CapturedValue value;
            // A null element, an empty key, an absent entry, a null value or a value marked
            // unavailable all count as unavailable. Only IsUnavailable passes in that case;
            // IsEmpty and NotEquals fail.
            if (element == null || String.IsNullOrEmpty(ParameterKey) || !element.Values.TryGetValue(ParameterKey, out value) || value == null || !value.Available)
                return Operator == FilterOperator.IsUnavailable;
            if (Operator == FilterOperator.IsUnavailable) return false;
            if (Operator == FilterOperator.IsAvailable) return true;
            // A captured value of a different kind than the condition expects fails every
            // remaining operator, including NotEquals.
            if (value.Kind != ValueKind) return false;
            if (ValueKind == FilterValueKind.Text) return MatchText(value.Text ?? String.Empty);
            if (ValueKind == FilterValueKind.Number) return MatchNumber(value.Number);
            // Integer and yes/no values are compared exactly. Any operator other than NotEquals
            // acts as equality here, so GreaterThan on an integer behaves like Equals.
            if (ValueKind == FilterValueKind.Integer || ValueKind == FilterValueKind.YesNo) return Operator == FilterOperator.NotEquals ? value.Integer != IntegerOperand : value.Integer == IntegerOperand;
            if (ValueKind == FilterValueKind.Reference)
            {
                // Reference strings are compared ordinally and case-sensitively.
                var match = String.Equals(value.StableReference, ReferenceOperand, StringComparison.Ordinal);
                return Operator == FilterOperator.NotEquals ? !match : match;
            }
            return false;
        }

        /// <summary>
        /// A shallow copy is enough because every property is a value type, an enum or a string.
        /// </summary>
        public override FilterNode Clone() { return (FilterCondition)MemberwiseClone(); }

        private bool MatchText(string actual)
        {
            // A null operand is treated as empty, so Contains and StartsWith with no operand match
            // every text, since an empty string is found at index 0.
            string operand = TextOperand ?? String.Empty;
            var comparison = StringComparison.OrdinalIgnoreCase;
            // Comparisons are ordinal and ignore case. Numeric operators fall to the default case
            // and return false.
            switch (Operator)
            {
                case FilterOperator.Equals: return String.Equals(actual, operand, comparison);
                case FilterOperator.NotEquals: return !String.Equals(actual, operand, comparison);
                case FilterOperator.Contains: return actual.IndexOf(operand, comparison) >= 0;
                case FilterOperator.DoesNotContain: return actual.IndexOf(operand, comparison) < 0;
                case FilterOperator.StartsWith: return actual.StartsWith(operand, comparison);
                case FilterOperator.EndsWith: return actual.EndsWith(operand, comparison);
                case FilterOperator.IsEmpty: return actual.Length == 0;
                case FilterOperator.HasValue: return actual.Length > 0;
                default: return false;
            }
        }

        private bool MatchNumber(double actual)
        {
            // Epsilon is the larger of an absolute floor (at least 1e-9, raised by
            // NumericToleranceInternal) and 1e-9 times the larger magnitude. Example: actual 1000,
            // operand 1000.0000005 and tolerance 0 give a floor of 1e-9, a scale of about 1e-6 and
            // an epsilon of about 1e-6; the difference of 5e-7 fits, so the values are equal.
            double tolerance = Math.Max(1.0e-9, NumericToleranceInternal);
            double scale = 1.0e-9 * Math.Max(Math.Abs(actual), Math.Abs(NumberOperand));
            double epsilon = Math.Max(tolerance, scale);
            bool equal = Math.Abs(actual - NumberOperand) <= epsilon;
            switch (Operator)
            {
                case FilterOperator.Equals: return equal;
                case FilterOperator.NotEquals: return !equal;
                // Strict comparisons exclude values within epsilon and the inclusive ones admit
                // them, so near-equal values never count as greater or less.
                case FilterOperator.GreaterThan: return actual > NumberOperand && !equal;
                case FilterOperator.GreaterThanOrEqual: return actual > NumberOperand || equal;
                case FilterOperator.LessThan: return actual < NumberOperand && !equal;
                case FilterOperator.LessThanOrEqual: return actual < NumberOperand || equal;
                case FilterOperator.BetweenInclusive:
                {
                    // The bounds may be given in either order, and both are widened by epsilon.
                    // Example: operands 10 and 5 give lo 5 and hi 10, so an actual of 4.9999999999
                    // still passes with an epsilon of 1e-9.
                    double lo = Math.Min(NumberOperand, SecondNumberOperand), hi = Math.Max(NumberOperand, SecondNumberOperand);
                    return actual >= lo - epsilon && actual <= hi + epsilon;
                }
                default: return false;
            }
        }
    }

    public sealed class FilterEditorState
    {
        public FilterEditorState() { GlobalConditions = new FilterGroup(); CategoryBranches = new Dictionary<long, FilterGroup>(); }
        public FilterGroup GlobalConditions { get; private set; }
        public IDictionary<long, FilterGroup> CategoryBranches { get; private set; }
        public ParameterScope ParameterScope { get; set; }
        public bool AvailableToSome { get; set; }
        public FilterEditorState Clone()
        {
            // Both trees are deep-copied, so a state held by FilterSessionMemory stays unchanged
            // when the editor later edits its own copy.
            var copy = new FilterEditorState { ParameterScope = ParameterScope, AvailableToSome = AvailableToSome, GlobalConditions = (FilterGroup)GlobalConditions.Clone() };
            foreach (var branch in CategoryBranches) copy.CategoryBranches.Add(branch.Key, (FilterGroup)branch.Value.Clone());
            return copy;
        }
        public IEnumerable<FilterCondition> Conditions()
        {
            // Global conditions come first, then each category branch in dictionary order, and
            // nested groups are walked depth-first.
            return Enumerate(GlobalConditions).Concat(CategoryBranches.Values.SelectMany(Enumerate));
        }
        private static IEnumerable<FilterCondition> Enumerate(FilterGroup group)
        {
            foreach (var child in group.Children)
            {
                var condition = child as FilterCondition;
                if (condition != null) yield return condition;
                var nested = child as FilterGroup;
                if (nested != null) foreach (var inner in Enumerate(nested)) yield return inner;
            }
        }
    }

    public sealed class FilterSessionMemory
    {
        /// <summary>
        /// Elements holds the identity strings of the snapshot's elements at save time.
        /// </summary>
        private sealed class SavedCapture { public HashSet<string> Elements; public FilterEditorState State; }
        private readonly Dictionary<string, SavedCapture> documents = new Dictionary<string, SavedCapture>(StringComparer.Ordinal);
        public void Save(SelectionSnapshot snapshot, FilterEditorState state)
        {
            // Nothing is saved for null input, a missing document key or an empty element list.
            // Otherwise a later save for the same key replaces the earlier one.
            if (snapshot == null || state == null || String.IsNullOrEmpty(snapshot.DocumentKey) || snapshot.Elements.Count == 0) return;
            // Records without a UniqueId yield a null identity and are dropped. The state is
            // cloned so that the caller's later edits do not change the stored copy.
            documents[snapshot.DocumentKey] = new SavedCapture { Elements = new HashSet<string>(snapshot.Elements.Select(Identity).Where(identity => identity != null), StringComparer.Ordinal), State = state.Clone() };
        }
        public bool TryRestore(SelectionSnapshot snapshot, out FilterEditorState state)
        {
            state = null;
            SavedCapture saved;
            // Only selected-elements captures can restore; entire-project and current-view
            // snapshots always return false.
            if (snapshot == null || snapshot.CaptureScope != FilterCaptureScope.SelectedElements || String.IsNullOrEmpty(snapshot.DocumentKey) || !documents.TryGetValue(snapshot.DocumentKey, out saved))
                return false;
            // One shared element identity is enough to restore. Records without a UniqueId give
            // null, which the set never contains.
            if (!snapshot.Elements.Any(element => saved.Elements.Contains(Identity(element)))) return false;
            // A fresh clone is returned so the stored state can be restored again unchanged.
            state = saved.State.Clone();
            return true;
        }
        private static string Identity(ElementRecord element)
        {
            // Joins ElementId, formatted in invariant culture, to UniqueId; id 42 with "abc" gives
            // "42:abc".
            return element != null && !String.IsNullOrEmpty(element.UniqueId) ? element.ElementId.ToString(CultureInfo.InvariantCulture) + ":" + element.UniqueId : null;
        }
    }
}
