/*
 * Supports moving Revit elements between worksets by rule. ExactValueScan walks the chosen
 * categories in resumable batches and gathers the distinct values of one parameter, which can
 * serve as choices. NativeFilterCompiler turns a tree of groups and predicates into native Revit
 * filters, resolving each parameter against the open project. CompiledRule combines such a filter
 * with a category set to test single elements. NativeEligibility.Reason checks an element outside
 * any transaction, and NativeEligibility.SetAndVerify then changes its workset inside one, since
 * Revit allows parameter changes only in an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Zalnetra.JalveLio.WorksetControl
{
    /// <summary>
    /// Keeps conversions between ElementId and integers in one place. The casts are checked, so a
    /// value outside the Int32 range throws OverflowException instead of wrapping. For example,
    /// 3000000000 passed to FromElementValue throws.
    /// </summary>
    internal static class NativeIds
    {
        internal static long ElementValue(ElementId id)
        {
            return id.IntegerValue;
        }

        internal static ElementId FromElementValue(long value)
        {
            return new ElementId(checked((int)value));
        }

        internal static int CategoryValue(ElementId id)
        {
            // ElementValue returns an int widened to long, so this checked cast cannot overflow
            // with the current conversion.
            return checked((int)ElementValue(id));
        }

        internal static ElementId FromCategoryValue(int value)
        {
            return new ElementId(value);
        }
    }

    /// <summary>
    /// Collects the distinct exact values of one parameter across the selected categories. Work is
    /// split into Step calls that resume where the last call stopped. The open collector and
    /// iterator are held between calls, so the scan has to be disposed.
    /// </summary>
    internal sealed class ExactValueScan : IDisposable
    {
        /// <summary>
        /// Cap on distinct values. When it is reached the scan stops early and sets Truncated.
        /// </summary>
        private const int MaximumChoices = 5000;
        private readonly Document document;
        private readonly int[] categories;
        /// <summary>
        /// The cursor is categoryIndex plus typePhase. Each category is read first for instances
        /// (typePhase false) and then for types (true), after which the index advances.
        /// </summary>
        private int categoryIndex;
        private bool typePhase;
        /// <summary>
        /// Null iterator means the next loop pass opens a fresh collector for the current category
        /// and phase.
        /// </summary>
        private FilteredElementCollector collector;
        private FilteredElementIdIterator iterator;

        internal readonly ParameterChoice Choice;
        internal bool Truncated { get; private set; }
        /// <summary>
        /// Counts every element fetched, including those that yield no value.
        /// </summary>
        internal int Examined { get; private set; }
        internal int[] Categories { get { return categories; } }
        internal string[] Values
        {
            get
            {
                // Sorted afresh and copied on each read, so a caller gets a snapshot that later
                // Steps do not change.
                return values.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToArray();
            }
        }
        /// <summary>
        /// The ordinal comparer keeps values that differ only in case as separate entries, even
        /// though Values sorts them case-insensitively.
        /// </summary>
        private readonly HashSet<string> values = new HashSet<string>(StringComparer.Ordinal);

        internal ExactValueScan(
            Document doc,
            ParameterChoice choice,
            ICollection<int> selectedCategories)
        {
            // ElementId-valued parameters are refused here because ExactValue has no branch that
            // renders them, so the scan would find nothing.
            if (doc == null || choice == null || selectedCategories == null
                || selectedCategories.Count == 0
                || choice.ValueKind == RuleValueKind.ElementId)
            {
                throw new InvalidOperationException(
                    "Choose a string or numeric parameter in selected categories.");
            }
            document = doc;
            Choice = choice;
            // A sorted copy makes the scan order independent of the caller's collection.
            // Duplicates are kept, so a category listed twice is read twice.
            categories = selectedCategories.OrderBy(x => x).ToArray();
        }

        /// <summary>
        /// Returns true when the scan is finished, either because every category has been read in
        /// both phases or because the cap was hit. Returns false when the batch is used up and more
        /// remains. Only fetched elements count toward batchSize. With a batch of 100 and a
        /// category holding 30 instances and no types, all 30 are examined and the loop moves on to
        /// the next category in the same call.
        /// </summary>
        internal bool Step(int batchSize)
        {
            // A batch of zero or less would never advance the cursor.
            if (batchSize <= 0)
                throw new ArgumentOutOfRangeException("batchSize");
            for (int n = 0; n < batchSize; n++)
            {
                if (iterator == null)
                {
                    // The index reaches the array length only after the type phase of the last
                    // category, so this is normal completion.
                    if (categoryIndex == categories.Length)
                        return true;
                    collector = new FilteredElementCollector(document)
                        .OfCategoryId(NativeIds.FromCategoryValue(
                            categories[categoryIndex]));
                    if (typePhase)
                        collector.WhereElementIsElementType();
                    else
                        collector.WhereElementIsNotElementType();
                    iterator = collector.GetElementIdIterator();
                }

                // Exhausted: dispose the pair, then move from instances to types in the same
                // category, or from types to the instances of the next category.
                if (!iterator.MoveNext())
                {
                    CloseIterator();
                    if (typePhase)
                    {
                        typePhase = false;
                        categoryIndex++;
                    }
                    else
                    {
                        typePhase = true;
                    }
                    // Undoes the loop increment so that a phase switch does not use up one of the
                    // batch's element slots.
                    n--;
                    continue;
                }

                Examined++;
                Element element = document.GetElement(iterator.Current);
                // A deleted or unresolvable element yields no parameter. Choice.Id goes through a
                // checked cast and throws if it exceeds the Int32 range.
                Parameter parameter = element == null ? null : ParameterCatalog.ParameterFor(
                    element,
                    NativeIds.FromElementValue(Choice.Id));
                string value = ExactValue(element, parameter, Choice.ValueKind);
                if (value != null)
                    values.Add(value);
                // Checked after each add, so a truncated scan holds exactly MaximumChoices values.
                // The iterator stays open until Dispose.
                if (values.Count >= MaximumChoices)
                {
                    Truncated = true;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Renders a value as text that matches exactly what the compiler later parses. It returns
        /// null unless the requested kind matches the parameter's storage type.
        /// </summary>
        private string ExactValue(Element element, Parameter parameter, RuleValueKind kind)
        {
            // For element types with this built-in choice, FamilyName is read directly and wins
            // over the parameter, even when the parameter is null. An empty name falls through to
            // the normal path.
            if (Choice.IdentityKind == ParameterIdentityKind.BuiltIn
                && Choice.BuiltInName == "SYMBOL_FAMILY_NAME_PARAM"
                && element is ElementType)
            {
                string type = ((ElementType)element).FamilyName;
                if (!String.IsNullOrEmpty(type))
                    return type;
            }
            if (parameter == null)
                return null;
            if (kind == RuleValueKind.String
                && parameter.StorageType == StorageType.String)
            {
                return parameter.AsString();
            }
            if (kind == RuleValueKind.Integer
                && parameter.StorageType == StorageType.Integer)
            {
                // Invariant culture keeps the text independent of the user's locale and matches
                // the invariant int.TryParse in MakeRule.
                return parameter.AsInteger().ToString(CultureInfo.InvariantCulture);
            }
            if (kind == RuleValueKind.Double
                && parameter.StorageType == StorageType.Double)
            {
                string identity;
                // A definition whose spec identity cannot be determined is skipped rather than
                // failing the whole scan.
                try { identity = DoubleSpec.Identity(parameter.Definition); }
                catch (InvalidOperationException) { return null; }
                // Only doubles whose spec identity equals the one recorded on the choice are kept.
                // This stops values of different specs from being mixed in one list.
                if (!String.Equals(identity, Choice.DoubleSpecIdentity,
                    StringComparison.Ordinal))
                {
                    return null;
                }
                double raw = parameter.AsDouble();
                // "R" yields text that parses back to the same double, e.g. 0.1 becomes "0.1".
                // Non-finite values are dropped because MakeRule rejects them.
                return double.IsNaN(raw) || double.IsInfinity(raw)
                    ? null
                    : raw.ToString("R", CultureInfo.InvariantCulture);
            }
            return null;
        }

        /// <summary>
        /// Disposes the iterator before the collector it came from. Nulling both lets the next Step
        /// open a fresh pair and makes a repeated Dispose harmless.
        /// </summary>
        private void CloseIterator()
        {
            if (iterator != null)
            {
                iterator.Dispose();
                iterator = null;
            }
            if (collector != null)
            {
                collector.Dispose();
                collector = null;
            }
        }

        /// <summary>
        /// Needed whenever a scan ends with an iterator still open, such as after truncation or
        /// when a caller stops stepping.
        /// </summary>
        public void Dispose()
        {
            CloseIterator();
        }
    }

    internal static class NativeEligibility
    {
        /// <summary>
        /// Returns null when the element may be moved, otherwise the first failing reason. The
        /// checks run from document to element to destination to checkout to parameter, so the
        /// message names the earliest problem.
        /// </summary>
        internal static string Reason(
            Document document,
            Element element,
            Workset destination)
        {
            if (document == null || !document.IsValidObject)
                return "Originating document is closed.";
            if (!document.IsWorkshared)
                return "Document is not workshared.";
            // IsModifiable being true means a transaction is already open, so this check has to
            // run before one is started.
            if (document.IsReadOnly || document.IsModifiable)
                return "Document is read-only or already modifiable.";
            if (element == null || !element.IsValidObject)
                return "Element no longer exists.";
            // Groups and their members are both refused. A group is caught by type, and a member
            // by its non-invalid GroupId.
            if (element is Group)
                return "Group container; review separately without moving its members.";
            if (element.GroupId != ElementId.InvalidElementId)
                return "Group member; review separately.";
            if (destination == null || destination.Kind != WorksetKind.UserWorkset)
                return "Destination user workset is missing.";
            if (!destination.IsOpen)
                return "Destination workset is closed.";
            // Only ownership by another user blocks the move. Every other checkout status passes.
            if (WorksharingUtils.GetCheckoutStatus(document, element.Id)
                == CheckoutStatus.OwnedByOtherUser)
            {
                return "Element is owned by another user.";
            }
            // The workset partition is the built-in integer parameter that SetAndVerify writes.
            // These checks cover what that method takes for granted.
            Parameter parameter = element.get_Parameter(
                BuiltInParameter.ELEM_PARTITION_PARAM);
            if (parameter == null)
                return "Element has no workset partition parameter.";
            if (parameter.StorageType != StorageType.Integer)
                return "Workset partition has unexpected storage type.";
            if (parameter.IsReadOnly)
                return "Workset partition is read-only.";
            return null;
        }

        /// <summary>
        /// Expects Reason to have returned null for the same element and destination, because the
        /// parameter is used without a null check. It also has to run inside a transaction.
        /// </summary>
        internal static bool SetAndVerify(
            Element element,
            Workset destination,
            out string reason)
        {
            Parameter parameter = element.get_Parameter(
                BuiltInParameter.ELEM_PARTITION_PARAM);
            bool accepted = parameter.Set(destination.Id.IntegerValue);
            // A successful Set is not trusted alone. Both the element's WorksetId and the
            // parameter are read back, and they are read only if Set accepted the value.
            bool verified = accepted
                && element.WorksetId.IntegerValue == destination.Id.IntegerValue
                && parameter.AsInteger() == destination.Id.IntegerValue;
            reason = verified
                ? "Verified in destination workset."
                : "Revit did not verify the requested destination.";
            return verified;
        }
    }

    /// <summary>
    /// Compiles a filter tree into one native ElementFilter. Any problem throws
    /// InvalidOperationException, so either the whole tree compiles or the caller gets nothing.
    /// </summary>
    internal static class NativeFilterCompiler
    {
        internal static ElementFilter Compile(
            Document doc,
            FilterNode node,
            ISet<ElementId> commonParameters)
        {
            if (node == null)
                throw new InvalidOperationException("Filter group is missing.");
            if (node.Kind == FilterNodeKind.Group)
            {
                if (node.Children == null || node.Children.Length == 0)
                    throw new InvalidOperationException("Filter group has no conditions.");
                // Children compile depth-first, and the first failing child aborts the whole
                // group.
                List<ElementFilter> filters = node.Children.Select(child =>
                    Compile(doc, child, commonParameters)).ToList();
                // A group with one child returns that child's filter without a logical wrapper.
                if (filters.Count == 1)
                    return filters[0];
                // Any produces OR. Every other Join value produces AND.
                return node.Join == RuleJoin.Any
                    ? (ElementFilter)new LogicalOrFilter(filters)
                    : new LogicalAndFilter(filters);
            }
            if (node.Kind != FilterNodeKind.Predicate || node.Predicate == null)
                throw new InvalidOperationException("Filter node is malformed.");
            PredicateDescriptor p = node.Predicate;
            ElementId id = ResolveParameter(doc, p);
            // Only parameter ids in the caller's common set are accepted, so a rule never names a
            // parameter that is missing from one of the selected categories.
            if (!commonParameters.Contains(id))
            {
                throw new InvalidOperationException(
                    "Parameter is not filterable across every selected category.");
            }
            return new ElementParameterFilter(MakeRule(doc, id, p));
        }

        /// <summary>
        /// Maps each of the three identity kinds to an ElementId in this document and checks that
        /// the stored identity still points to the same parameter.
        /// </summary>
        private static ElementId ResolveParameter(Document doc, PredicateDescriptor p)
        {
            if (p.IdentityKind == ParameterIdentityKind.BuiltIn)
            {
                BuiltInParameter builtIn;
                // Enum.TryParse also accepts numeric text such as "999999999" and yields an
                // undefined member, so IsDefined rejects that case.
                if (!Enum.TryParse<BuiltInParameter>(p.BuiltInParameter, out builtIn)
                    || !Enum.IsDefined(typeof(BuiltInParameter), builtIn))
                {
                    throw new InvalidOperationException("Built-in parameter identity is invalid.");
                }
                return new ElementId(builtIn);
            }
            if (p.IdentityKind == ParameterIdentityKind.SharedGuid)
            {
                Guid target;
                // A shared parameter is resolved only when the descriptor is marked bound and
                // carries a parseable GUID.
                if (!p.ParameterBound
                    || !Guid.TryParse(p.SharedParameterGuid, out target))
                {
                    throw new InvalidOperationException(
                        "Shared parameter requires explicit GUID resolution in this project.");
                }
                SharedParameterElement shared = SharedParameterElement.Lookup(doc, target);
                if (shared == null || shared.GuidValue != target)
                    throw new InvalidOperationException(
                        "Shared parameter GUID is absent from this project.");
                return shared.Id;
            }
            if (p.IdentityKind == ParameterIdentityKind.ProjectParameter)
            {
                // A project parameter id is meaningful only in the project it was recorded in. The
                // stored project identity must therefore equal this document's
                // ProjectInformation.UniqueId, and the id must be positive.
                if (!p.ParameterBound || p.ProjectParameterId <= 0
                    || !String.Equals(
                        p.ProjectParameterProjectIdentity,
                        doc.ProjectInformation.UniqueId,
                        StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "Project parameter needs explicit destination-project binding.");
                }
                ParameterElement project = doc.GetElement(
                    NativeIds.FromElementValue(p.ProjectParameterId))
                    as ParameterElement;
                // The id must still resolve to a non-shared ParameterElement with the same
                // UniqueId and Name. Otherwise the rule would filter on a different parameter.
                if (project == null || project is SharedParameterElement
                    || !String.Equals(
                        project.UniqueId,
                        p.ProjectParameterUniqueId,
                        StringComparison.Ordinal)
                    || !String.Equals(
                        project.Name,
                        p.ProjectParameterName,
                        StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "Project parameter identity changed or is missing.");
                }
                return project.Id;
            }
            throw new InvalidOperationException("Unknown parameter identity kind.");
        }

        /// <summary>
        /// Dispatches on value kind. Numeric text is parsed with the invariant culture, matching
        /// how ExactValueScan renders values.
        /// </summary>
        private static FilterRule MakeRule(
            Document doc,
            ElementId parameterId,
            PredicateDescriptor p)
        {
            if (p.ValueKind == RuleValueKind.String)
                return StringRule(parameterId, p.Operator, p.Value);
            if (p.ValueKind == RuleValueKind.Integer)
            {
                int v;
                // NumberStyles.Integer allows surrounding whitespace and a leading sign, so " -5 "
                // parses to -5, while "1,000" fails.
                if (!int.TryParse(p.Value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out v))
                {
                    throw new InvalidOperationException("Integer value is invalid.");
                }
                switch (p.Operator)
                {
                    case RuleOperator.Equals:
                        return ParameterFilterRuleFactory.CreateEqualsRule(parameterId, v);
                    case RuleOperator.NotEquals:
                        return ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, v);
                    case RuleOperator.Greater:
                        return ParameterFilterRuleFactory.CreateGreaterRule(parameterId, v);
                    case RuleOperator.GreaterOrEqual:
                        return ParameterFilterRuleFactory.CreateGreaterOrEqualRule(parameterId, v);
                    case RuleOperator.Less:
                        return ParameterFilterRuleFactory.CreateLessRule(parameterId, v);
                    case RuleOperator.LessOrEqual:
                        return ParameterFilterRuleFactory.CreateLessOrEqualRule(parameterId, v);
                    default:
                        throw new InvalidOperationException(
                            "Operator is unsupported for integer values.");
                }
            }
            if (p.ValueKind == RuleValueKind.Double)
            {
                // A double is accepted only when it is marked as already in internal units.
                // Display-unit values are refused rather than converted here.
                if (!p.ValueIsInternal)
                {
                    throw new InvalidOperationException(
                        "Double value needs project-unit normalization before native filter compilation.");
                }
                double v;
                double epsilon;
                // NumberStyles.Float allows a decimal point and an exponent such as "1e-3" but no
                // thousands separators. A negative tolerance is refused.
                if (!double.TryParse(p.Value, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out v)
                    || !double.TryParse(p.Tolerance, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out epsilon)
                    || double.IsNaN(v) || double.IsInfinity(v)
                    || double.IsNaN(epsilon) || double.IsInfinity(epsilon)
                    || epsilon < 0)
                {
                    throw new InvalidOperationException(
                        "Double value/epsilon must be finite invariant internal units with nonnegative epsilon.");
                }
                switch (p.Operator)
                {
                    case RuleOperator.Equals:
                        // The tolerance is passed to every comparison, so Equals matches any value
                        // within epsilon of v.
                        return ParameterFilterRuleFactory.CreateEqualsRule(parameterId, v, epsilon);
                    case RuleOperator.NotEquals:
                        return ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, v, epsilon);
                    case RuleOperator.Greater:
                        return ParameterFilterRuleFactory.CreateGreaterRule(parameterId, v, epsilon);
                    case RuleOperator.GreaterOrEqual:
                        return ParameterFilterRuleFactory.CreateGreaterOrEqualRule(parameterId, v, epsilon);
                    case RuleOperator.Less:
                        return ParameterFilterRuleFactory.CreateLessRule(parameterId, v, epsilon);
                    case RuleOperator.LessOrEqual:
                        return ParameterFilterRuleFactory.CreateLessOrEqualRule(parameterId, v, epsilon);
                    default:
                        throw new InvalidOperationException(
                            "Operator is unsupported for double values.");
                }
            }
            if (p.ValueKind == RuleValueKind.ElementId)
            {
                // An element value needs the same project binding as a project parameter, because
                // element ids differ between projects.
                if (!p.ElementValueBound || p.ElementValueId <= 0
                    || !String.Equals(
                        p.ElementValueProjectIdentity,
                        doc.ProjectInformation.UniqueId,
                        StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "ElementId value needs explicit destination-project binding.");
                }
                Element source = doc.GetElement(
                    NativeIds.FromElementValue(p.ElementValueId));
                // The UniqueId must match as well, so an id that now points to a different element
                // is refused.
                if (source == null || !String.Equals(
                    source.UniqueId,
                    p.ElementValueUniqueId,
                    StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "ElementId value identity changed or is missing.");
                }
                ElementId v = source.Id;
                switch (p.Operator)
                {
                    case RuleOperator.Equals:
                        return ParameterFilterRuleFactory.CreateEqualsRule(parameterId, v);
                    case RuleOperator.NotEquals:
                        return ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, v);
                    case RuleOperator.Greater:
                        return ParameterFilterRuleFactory.CreateGreaterRule(parameterId, v);
                    case RuleOperator.GreaterOrEqual:
                        return ParameterFilterRuleFactory.CreateGreaterOrEqualRule(parameterId, v);
                    case RuleOperator.Less:
                        return ParameterFilterRuleFactory.CreateLessRule(parameterId, v);
                    case RuleOperator.LessOrEqual:
                        return ParameterFilterRuleFactory.CreateLessOrEqualRule(parameterId, v);
                    default:
                        throw new InvalidOperationException(
                            "Operator is unsupported for ElementId values.");
                }
            }
            throw new InvalidOperationException("Unknown parameter value kind.");
        }

        /// <summary>
        /// Every rule is created with the case-sensitivity flag false, so string comparisons ignore
        /// case. Contains, BeginsWith and EndsWith exist only for strings, and the integer, double
        /// and ElementId branches throw for them.
        /// </summary>
        private static FilterRule StringRule(
            ElementId parameterId,
            RuleOperator op,
            string value)
        {
            switch (op)
            {
                case RuleOperator.Equals:
                    return ParameterFilterRuleFactory.CreateEqualsRule(parameterId, value, false);
                case RuleOperator.NotEquals:
                    return ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, value, false);
                case RuleOperator.Contains:
                    return ParameterFilterRuleFactory.CreateContainsRule(parameterId, value, false);
                case RuleOperator.BeginsWith:
                    return ParameterFilterRuleFactory.CreateBeginsWithRule(parameterId, value, false);
                case RuleOperator.EndsWith:
                    return ParameterFilterRuleFactory.CreateEndsWithRule(parameterId, value, false);
                case RuleOperator.Greater:
                    return ParameterFilterRuleFactory.CreateGreaterRule(parameterId, value, false);
                case RuleOperator.GreaterOrEqual:
                    return ParameterFilterRuleFactory.CreateGreaterOrEqualRule(parameterId, value, false);
                case RuleOperator.Less:
                    return ParameterFilterRuleFactory.CreateLessRule(parameterId, value, false);
                case RuleOperator.LessOrEqual:
                    return ParameterFilterRuleFactory.CreateLessOrEqualRule(parameterId, value, false);
                default:
                    throw new InvalidOperationException("Unknown string operator.");
            }
        }
    }

    /// <summary>
    /// One rule prepared for matching. When Error is set the rule never matches. Otherwise
    /// Categories has to be non-null, and a null Filter means the rule matches by category alone.
    /// </summary>
    internal sealed class CompiledRule
    {
        internal WorksetRule Descriptor;
        internal string Error;
        internal ElementFilter Filter;
        internal HashSet<int> Categories;

        internal bool Matches(Document doc, Element element)
        {
            // An element with no category never matches. The category test runs before
            // PassesFilter, so the native filter is evaluated only for elements in the rule's
            // categories.
            return Error == null
                && element.Category != null
                && Categories.Contains(
                    NativeIds.CategoryValue(element.Category.Id))
                && (Filter == null || Filter.PassesFilter(doc, element.Id));
        }
    }
}
