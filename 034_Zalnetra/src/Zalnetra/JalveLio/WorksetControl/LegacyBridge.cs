/*
 * Builds the pieces a rule-driven workset move works with. ExactValueScan walks the chosen
 * categories in resumable batches and collects the distinct exact values of one parameter.
 * NativeFilterCompiler turns a tree of groups and predicates into Revit element filters, rebinding
 * parameter and element identities to the current project. NativeEligibility lists the checks an
 * element must pass before its workset partition parameter is written, then writes it and confirms
 * the result. CompiledRule pairs a compiled filter with a category set, and NativeIds converts
 * between ElementId and the long or int keys used everywhere else.
 */
using System;

namespace Zalnetra.JalveLio.WorksetControl
{
    /// <summary>
    /// Collects the distinct values of one parameter across the selected categories, a batch at a
    /// time. Collector, iterator, category index and phase are kept in fields so that each Step
    /// call resumes where the last one stopped; Dispose releases whatever iterator is open.
    /// </summary>
    internal sealed class ExactValueScan : IDisposable
    {
        /// <summary>
        /// Cap on distinct values; reaching it ends the scan early and sets Truncated.
        /// </summary>
        private const int MaximumChoices = 5000;
        private readonly Autodesk.Revit.DB.Document document;
        private readonly int[] categories;
        private int categoryIndex;
        /// <summary>
        /// False while visiting placed elements of the current category, true while visiting its
        /// element types.
        /// </summary>
        private bool typePhase;
        private Autodesk.Revit.DB.FilteredElementCollector collector;
        private Autodesk.Revit.DB.FilteredElementIdIterator iterator;
        internal readonly ParameterChoice Choice;

        internal bool Truncated { get; private set; }
        /// <summary>
        /// Counts every id taken from an iterator, including those for which GetElement returned
        /// null.
        /// </summary>
        internal int Examined { get; private set; }
        internal int[] Categories { get { return categories; } }
        /// <summary>
        /// Sorted on each read with current-culture, case-insensitive order, while the set
        /// underneath is ordinal. So "Wall" and "wall" both stay as separate entries and end up
        /// next to each other in the output.
        /// </summary>
        internal string[] Values
        {
            get
            {
                return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(values, x => x,
                    System.StringComparer.CurrentCultureIgnoreCase));
            }
        }
        private readonly System.Collections.Generic.HashSet<string> values = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// ElementId parameters are rejected because their raw ids would not make meaningful
        /// choices. An empty category list is rejected too, since Step would then finish at once
        /// with nothing scanned.
        /// </summary>
        internal ExactValueScan(Autodesk.Revit.DB.Document doc, ParameterChoice choice,
            System.Collections.Generic.ICollection<int> selectedCategories)
        {
            if (doc == null || choice == null || selectedCategories == null || selectedCategories.Count == 0 ||
                choice.ValueKind == RuleValueKind.ElementId)
            {
                throw new System.InvalidOperationException("Choose a string or numeric parameter in selected categories.");
            }
            document = doc;
            Choice = choice;
            // Sorting gives a fixed, repeatable visiting order whatever order the caller's
            // collection uses.
            categories = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(selectedCategories, x => x));
        }

        /// <summary>
        /// Handles up to batchSize elements and returns true once every category has been exhausted
        /// or the cap is hit, and false if more work remains. For each category, placed elements
        /// come first and then types. With categories {A, B} the order is A instances, A types, B
        /// instances, B types.
        /// </summary>
        internal bool Step(int batchSize)
        {
            if (batchSize <= 0) throw new ArgumentOutOfRangeException("batchSize");
            for (int item = 0; item < batchSize; item++)
            {
                // A fresh collector is built whenever no iterator is open. That happens on the
                // first call and after every phase or category switch.
                if (iterator == null)
                {
                    // Every category and both phases have been consumed, so the scan is complete.
                    if (categoryIndex == categories.Length) return true;
                    collector = new Autodesk.Revit.DB.FilteredElementCollector(document)
                        .OfCategoryId(NativeIds.FromCategoryValue(categories[categoryIndex]));
                    if (typePhase) collector.WhereElementIsElementType(); else collector.WhereElementIsNotElementType();
                    iterator = collector.GetElementIdIterator();
                }
                // The current phase is exhausted. Moving from instances to types stays on the same
                // category, while moving on from types goes to the next category.
                if (!iterator.MoveNext())
                {
                    CloseIterator();
                    if (typePhase) { typePhase = false; categoryIndex++; } else { typePhase = true; }
                    // Phase switches examine no element, so the loop counter is rewound and they
                    // don't use up part of the batch.
                    item--;
                    continue;
                }
                Examined++;
                Autodesk.Revit.DB.Element e = document.GetElement(iterator.Current);
                Autodesk.Revit.DB.Parameter parameter = e == null ? null :
                    ParameterCatalog.ParameterFor(e, NativeIds.FromElementValue(Choice.Id));
                string exact = ExactValue(e, parameter, Choice.ValueKind);
                if (exact != null) values.Add(exact);
                // Once the set reaches 5000 entries, Step stops and reports completion with
                // Truncated set. Values already collected are kept.
                if (values.Count >= MaximumChoices) { Truncated = true; return true; }
            }
            return false;
        }

        /// <summary>
        /// Returns the text that stands for the element's value, or null when the element
        /// contributes nothing. Integers use invariant formatting, doubles the round-trip "R"
        /// format (0.1 gives "0.1"), and strings are returned as stored, which can itself be null.
        /// </summary>
        private string ExactValue(Autodesk.Revit.DB.Element element,
            Autodesk.Revit.DB.Parameter parameter, RuleValueKind kind)
        {
            // The family-name built-in on an element type is taken from ElementType.FamilyName.
            // The parameter is read only when that name is empty.
            if (Choice.IdentityKind == ParameterIdentityKind.BuiltIn &&
                Choice.BuiltInName == Autodesk.Revit.DB.BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM.ToString() &&
                element is Autodesk.Revit.DB.ElementType)
            {
                string family = ((Autodesk.Revit.DB.ElementType)element).FamilyName;
                if (!string.IsNullOrEmpty(family)) return family;
            }
            if (parameter == null) return null;
            // The stored type has to match the chosen value kind. For example, an Integer choice
            // against a parameter stored as Double yields nothing.
            if (kind == RuleValueKind.String && parameter.StorageType == Autodesk.Revit.DB.StorageType.String)
                return parameter.AsString();
            if (kind == RuleValueKind.Integer && parameter.StorageType == Autodesk.Revit.DB.StorageType.Integer)
                return parameter.AsInteger().ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (kind == RuleValueKind.Double && parameter.StorageType == Autodesk.Revit.DB.StorageType.Double)
            {
                string identity;
                // A double counts only when its spec identity matches the chosen one, which keeps
                // values of different measurement types out of the same list. A definition whose
                // identity can't be computed is skipped instead of ending the scan.
                try { identity = DoubleSpec.Identity(parameter.Definition); }
                catch (InvalidOperationException) { return null; }
                if (!string.Equals(identity, Choice.DoubleSpecIdentity, StringComparison.Ordinal)) return null;
                double value = parameter.AsDouble();
                // NaN and infinities are left out because they have no usable exact value.
                return double.IsNaN(value) || double.IsInfinity(value) ? null :
                    value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            }
            return null;
        }

        /// <summary>
        /// Disposes the iterator before its collector and clears both fields. Clearing the iterator
        /// is the signal Step uses to open the next collector.
        /// </summary>
        private void CloseIterator()
        {
            if (iterator != null) { iterator.Dispose(); iterator = null; }
            if (collector != null) { collector.Dispose(); collector = null; }
        }

        public void Dispose() { CloseIterator(); }
    }

    /// <summary>
    /// Checks the conditions an element needs before its workset can be changed natively, and
    /// carries out that change.
    /// </summary>
    internal static class NativeEligibility
    {
        /// <summary>
        /// Returns null when the element is eligible. Otherwise it returns the message for the
        /// first failed check, in the order written, so a closed document is reported before
        /// anything about the element.
        /// </summary>
        internal static string Reason(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.Element element,
            Autodesk.Revit.DB.Workset destination)
        {
            if (document == null || !document.IsValidObject) return "Originating document is closed.";
            if (!document.IsWorkshared) return "Document is not workshared.";
            // The document must be neither read-only nor already modifiable. An already-modifiable
            // document has a transaction open.
            if (document.IsReadOnly || document.IsModifiable)
                return "Document is read-only or already modifiable.";
            if (element == null || !element.IsValidObject) return "Element no longer exists.";
            // Groups and their members are reported instead of moved. A group container is told
            // apart from a member by its own type, and a member by a GroupId other than
            // InvalidElementId.
            if (element is Autodesk.Revit.DB.Group) return "Group container; review separately without moving its members.";
            if (element.GroupId != Autodesk.Revit.DB.ElementId.InvalidElementId) return "Group member; review separately.";
            if (destination == null || destination.Kind != Autodesk.Revit.DB.WorksetKind.UserWorkset)
                return "Destination user workset is missing.";
            if (!destination.IsOpen) return "Destination workset is closed.";
            // Only an element owned by another user is refused here. Any other checkout status
            // passes this check.
            if (Autodesk.Revit.DB.WorksharingUtils.GetCheckoutStatus(document, element.Id) ==
                Autodesk.Revit.DB.CheckoutStatus.OwnedByOtherUser)
                return "Element is owned by another user.";
            // The remaining checks confirm that the workset partition parameter exists, holds an
            // integer and can be written. SetAndVerify depends on all three.
            Autodesk.Revit.DB.Parameter parameter = element.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ELEM_PARTITION_PARAM);
            if (parameter == null) return "Element has no workset partition parameter.";
            if (parameter.StorageType != Autodesk.Revit.DB.StorageType.Integer)
                return "Workset partition has unexpected storage type.";
            if (parameter.IsReadOnly) return "Workset partition is read-only.";
            return null;
        }

        /// <summary>
        /// Relies on Reason having confirmed the partition parameter exists, because the parameter
        /// is used without a null check. The result counts as verified only if Set succeeds and
        /// both the element's WorksetId and the parameter's value then equal the destination id.
        /// </summary>
        internal static bool SetAndVerify(Autodesk.Revit.DB.Element element,
            Autodesk.Revit.DB.Workset destination, out string reason)
        {
            Autodesk.Revit.DB.Parameter parameter =
                element.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ELEM_PARTITION_PARAM);
            bool set = parameter.Set(destination.Id.IntegerValue);
            bool verified = set && element.WorksetId.IntegerValue == destination.Id.IntegerValue &&
                parameter.AsInteger() == destination.Id.IntegerValue;
            reason = verified ? "Verified in destination workset." : "Revit did not verify the requested destination.";
            return verified;
        }
    }

    /// <summary>
    /// Turns a filter tree into native Revit ElementFilters and fails with an
    /// InvalidOperationException on any node it can't bind to the current project.
    /// </summary>
    internal static class NativeFilterCompiler
    {
        /// <summary>
        /// Compiles groups recursively. A group with a single child returns that child's filter
        /// unwrapped, and larger groups become OR filters when joined by Any and AND filters
        /// otherwise. Each predicate becomes an ElementParameterFilter, but only when its parameter
        /// is in commonParameters, the set accepted as filterable across every selected category.
        /// </summary>
        internal static Autodesk.Revit.DB.ElementFilter Compile(Autodesk.Revit.DB.Document doc, FilterNode node,
            System.Collections.Generic.ISet<Autodesk.Revit.DB.ElementId> commonParameters)
        {
            if (node == null) throw new System.InvalidOperationException("Filter group is missing.");
            if (node.Kind == FilterNodeKind.Group)
            {
                if (node.Children == null || node.Children.Length == 0)
                    throw new System.InvalidOperationException("Filter group has no conditions.");
                System.Collections.Generic.List<Autodesk.Revit.DB.ElementFilter> filters =
                    System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(node.Children, child => Compile(doc, child, commonParameters)));
                if (filters.Count == 1) return filters[0];
                return node.Join == RuleJoin.Any ? new Autodesk.Revit.DB.LogicalOrFilter(filters)
                    : new Autodesk.Revit.DB.LogicalAndFilter(filters);
            }
            if (node.Kind != FilterNodeKind.Predicate || node.Predicate == null)
                throw new System.InvalidOperationException("Filter node is malformed.");

            PredicateDescriptor predicate = node.Predicate;
            Autodesk.Revit.DB.ElementId parameterId = ResolveParameter(doc, predicate);
            if (!commonParameters.Contains(parameterId))
                throw new System.InvalidOperationException("Parameter is not filterable across every selected category.");
            return new Autodesk.Revit.DB.ElementParameterFilter(MakeRule(doc, parameterId, predicate));
        }

        /// <summary>
        /// Maps a stored parameter identity to an ElementId in this document, and each kind is
        /// checked independently so a stale reference fails loudly.
        /// </summary>
        private static Autodesk.Revit.DB.ElementId ResolveParameter(Autodesk.Revit.DB.Document doc,
            PredicateDescriptor p)
        {
            if (p.IdentityKind == ParameterIdentityKind.BuiltIn)
            {
                Autodesk.Revit.DB.BuiltInParameter built;
                // Enum.TryParse also accepts numeric strings such as "999999". IsDefined rejects
                // numbers that are not members of the enumeration.
                if (!System.Enum.TryParse(p.BuiltInParameter, out built) || !System.Enum.IsDefined(typeof(Autodesk.Revit.DB.BuiltInParameter), built))
                    throw new System.InvalidOperationException("Built-in parameter identity is invalid.");
                return new Autodesk.Revit.DB.ElementId(built);
            }
            if (p.IdentityKind == ParameterIdentityKind.SharedGuid)
            {
                Guid guid;
                // A shared parameter must be marked as bound and carry a parseable GUID. The
                // lookup result is then compared with that GUID again.
                if (!p.ParameterBound || !Guid.TryParse(p.SharedParameterGuid, out guid))
                    throw new System.InvalidOperationException("Shared parameter requires explicit GUID resolution in this project.");
                Autodesk.Revit.DB.SharedParameterElement shared = Autodesk.Revit.DB.SharedParameterElement.Lookup(doc, guid);
                if (shared == null || shared.GuidValue != guid)
                    throw new System.InvalidOperationException("Shared parameter GUID is absent from this project.");
                return shared.Id;
            }
            if (p.IdentityKind == ParameterIdentityKind.ProjectParameter)
            {
                // A project parameter id counts only for the project it was recorded in. This is
                // decided by comparing the recorded identity with ProjectInformation.UniqueId.
                if (!p.ParameterBound || p.ProjectParameterId <= 0 ||
                    !string.Equals(p.ProjectParameterProjectIdentity, doc.ProjectInformation.UniqueId, StringComparison.Ordinal))
                    throw new System.InvalidOperationException("Project parameter needs explicit destination-project binding.");
                Autodesk.Revit.DB.ParameterElement element = doc.GetElement(NativeIds.FromElementValue(p.ProjectParameterId)) as Autodesk.Revit.DB.ParameterElement;
                // Matching on id alone is not enough: the element must be a non-shared
                // ParameterElement whose UniqueId and name both still match the recorded ones.
                if (element == null || element is Autodesk.Revit.DB.SharedParameterElement ||
                    !string.Equals(element.UniqueId, p.ProjectParameterUniqueId, StringComparison.Ordinal) ||
                    !string.Equals(element.Name, p.ProjectParameterName, StringComparison.Ordinal))
                    throw new System.InvalidOperationException("Project parameter identity changed or is missing.");
                return element.Id;
            }
            throw new System.InvalidOperationException("Unknown parameter identity kind.");
        }

        /// <summary>
        /// Builds one FilterRule for the predicate's value kind, parsing the value with the
        /// invariant culture.
        /// </summary>
        private static Autodesk.Revit.DB.FilterRule MakeRule(Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.ElementId parameterId, PredicateDescriptor p)
        {
            if (p.ValueKind == RuleValueKind.String) return StringRule(parameterId, p.Operator, p.Value);
            if (p.ValueKind == RuleValueKind.Integer)
            {
                int value;
                // NumberStyles.Integer allows only an optional sign and surrounding whitespace, so
                // "1,000" or "1.0" is rejected.
                if (!int.TryParse(p.Value, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out value))
                    throw new System.InvalidOperationException("Integer value is invalid.");
                switch (p.Operator)
                {
                    case RuleOperator.Equals: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateEqualsRule(parameterId, value);
                    case RuleOperator.NotEquals: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, value);
                    case RuleOperator.Greater: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateGreaterRule(parameterId, value);
                    case RuleOperator.GreaterOrEqual: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateGreaterOrEqualRule(parameterId, value);
                    case RuleOperator.Less: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateLessRule(parameterId, value);
                    case RuleOperator.LessOrEqual: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateLessOrEqualRule(parameterId, value);
                    default: throw new System.InvalidOperationException("Operator is unsupported for integer values.");
                }
            }
            if (p.ValueKind == RuleValueKind.Double)
            {
                // Doubles must already be in Revit internal units. The raw text is never converted
                // here.
                if (!p.ValueIsInternal)
                    throw new System.InvalidOperationException("Double value needs project-unit normalization before native filter compilation.");
                double value, epsilon;
                // Value and tolerance must both parse and be finite, and the tolerance may not be
                // negative. For example, value "3.5" with tolerance "0.001" passes, while
                // tolerance "-1" throws.
                if (!double.TryParse(p.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) ||
                    !double.TryParse(p.Tolerance, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out epsilon) ||
                    double.IsNaN(value) || double.IsInfinity(value) || double.IsNaN(epsilon) || double.IsInfinity(epsilon) || epsilon < 0)
                    throw new System.InvalidOperationException("Double value/epsilon must be finite invariant internal units with nonnegative epsilon.");
                switch (p.Operator)
                {
                    case RuleOperator.Equals: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateEqualsRule(parameterId, value, epsilon);
                    case RuleOperator.NotEquals: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, value, epsilon);
                    case RuleOperator.Greater: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateGreaterRule(parameterId, value, epsilon);
                    case RuleOperator.GreaterOrEqual: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateGreaterOrEqualRule(parameterId, value, epsilon);
                    case RuleOperator.Less: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateLessRule(parameterId, value, epsilon);
                    case RuleOperator.LessOrEqual: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateLessOrEqualRule(parameterId, value, epsilon);
                    default: throw new System.InvalidOperationException("Operator is unsupported for double values.");
                }
            }
            if (p.ValueKind == RuleValueKind.ElementId)
            {
                // An element value is rebound the same way as a project parameter. It needs the
                // recorded project identity, a positive id, and a matching UniqueId on the element
                // found under that id.
                if (!p.ElementValueBound || p.ElementValueId <= 0 ||
                    !string.Equals(p.ElementValueProjectIdentity, doc.ProjectInformation.UniqueId, StringComparison.Ordinal))
                    throw new System.InvalidOperationException("ElementId value needs explicit destination-project binding.");
                Autodesk.Revit.DB.Element element = doc.GetElement(NativeIds.FromElementValue(p.ElementValueId));
                if (element == null || !string.Equals(element.UniqueId, p.ElementValueUniqueId, StringComparison.Ordinal))
                    throw new System.InvalidOperationException("ElementId value identity changed or is missing.");
                Autodesk.Revit.DB.ElementId value = element.Id;
                switch (p.Operator)
                {
                    case RuleOperator.Equals: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateEqualsRule(parameterId, value);
                    case RuleOperator.NotEquals: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, value);
                    case RuleOperator.Greater: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateGreaterRule(parameterId, value);
                    case RuleOperator.GreaterOrEqual: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateGreaterOrEqualRule(parameterId, value);
                    case RuleOperator.Less: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateLessRule(parameterId, value);
                    case RuleOperator.LessOrEqual: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateLessOrEqualRule(parameterId, value);
                    default: throw new System.InvalidOperationException("Operator is unsupported for ElementId values.");
                }
            }
            throw new System.InvalidOperationException("Unknown parameter value kind.");
        }

        /// <summary>
        /// The only rule builder offering Contains, BeginsWith and EndsWith. The other value kinds
        /// refuse these operators through their default branches.
        /// </summary>
        private static Autodesk.Revit.DB.FilterRule StringRule(Autodesk.Revit.DB.ElementId parameterId,
            RuleOperator op, string value)
        {
            switch (op)
            {
                case RuleOperator.Equals: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateEqualsRule(parameterId, value);
                case RuleOperator.NotEquals: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, value);
                case RuleOperator.Contains: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateContainsRule(parameterId, value);
                case RuleOperator.BeginsWith: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateBeginsWithRule(parameterId, value);
                case RuleOperator.EndsWith: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateEndsWithRule(parameterId, value);
                case RuleOperator.Greater: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateGreaterRule(parameterId, value);
                case RuleOperator.GreaterOrEqual: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateGreaterOrEqualRule(parameterId, value);
                case RuleOperator.Less: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateLessRule(parameterId, value);
                case RuleOperator.LessOrEqual: return Autodesk.Revit.DB.ParameterFilterRuleFactory.CreateLessOrEqualRule(parameterId, value);
                default: throw new System.InvalidOperationException("Unknown string operator.");
            }
        }
    }

    /// <summary>
    /// Conversions between ElementId and plain numbers. Element keys stay as long, and category
    /// keys are narrowed to int.
    /// </summary>
    internal static class NativeIds
    {
        internal static long ElementValue(Autodesk.Revit.DB.ElementId id)
        {
            return id.Value;
        }

        internal static Autodesk.Revit.DB.ElementId FromElementValue(long value)
        {
            return new Autodesk.Revit.DB.ElementId(value);
        }

        /// <summary>
        /// The checked conversion throws OverflowException when an id falls outside the int range,
        /// so ids are never silently wrapped.
        /// </summary>
        internal static int CategoryValue(Autodesk.Revit.DB.ElementId id)
        {
            return checked((int)ElementValue(id));
        }

        internal static Autodesk.Revit.DB.ElementId FromCategoryValue(int value)
        {
            return new Autodesk.Revit.DB.ElementId((long)value);
        }
    }

    /// <summary>
    /// One rule after compilation. Error carries the compile failure, and Filter and Categories
    /// drive the matching.
    /// </summary>
    internal sealed class CompiledRule
    {
        internal WorksetRule Descriptor;
        internal Autodesk.Revit.DB.ElementFilter Filter;
        internal System.Collections.Generic.HashSet<int> Categories;
        internal string Error;

        /// <summary>
        /// An element matches only when the rule compiled without error and the element has a
        /// category that is in Categories. A null Filter means the category alone decides the
        /// match.
        /// </summary>
        internal bool Matches(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element element)
        {
            return Error == null && element.Category != null &&
                Categories.Contains(NativeIds.CategoryValue(element.Category.Id)) &&
                (Filter == null || Filter.PassesFilter(doc, element.Id));
        }
    }
}
