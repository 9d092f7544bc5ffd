/*
 * Exercises the workset rule model against the sample model, mostly without any window. Rules are
 * built from the small helpers Is, Group and Rule. They are compiled with NativeRules.Compile and
 * checked two ways: through their Error text, and through the ids that Matching collects from the
 * document. Other tests call NativeEligibility, RuleEngine.Evaluate and ImportRebinding directly.
 * The Rule and Evaluate helpers share the rule objects a, b and c within a test, so the order of
 * mutations there matters.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TestSupport;
using Xunit;
using Zalnetra.JalveLio.WorksetControl;

namespace WorksetControl.Tests
{
    /// <summary>The rule model on the sample model: native predicates, rule evaluation and import rebinding.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Category ids that go into WorksetRule.CategoryIds; Rule falls back to Walls when no
        /// category is passed.
        /// </summary>
        private const int Walls = -2000011, Doors = -2000023;

        /// <summary>
        /// Builds a predicate leaf on a built-in parameter that is already marked as bound, with an
        /// element value bound and a value in internal form, so Compile has nothing left to rebind;
        /// tests then flip single fields to produce the unbound and display-unit cases.
        /// </summary>
        private static FilterNode Is(string builtIn, string value, RuleValueKind kind = RuleValueKind.String)
            => new FilterNode { Kind = FilterNodeKind.Predicate, Predicate = new PredicateDescriptor { IdentityKind = ParameterIdentityKind.BuiltIn, BuiltInParameter = builtIn, ParameterBound = true, ElementValueBound = true, ValueIsInternal = true, ValueKind = kind, Value = value } };
        /// <summary>
        /// A group node joins its children with All or Any; called with no children it gives the
        /// empty group that Compile must reject.
        /// </summary>
        private static FilterNode Group(RuleJoin join, params FilterNode[] children) => new FilterNode { Kind = FilterNodeKind.Group, Join = join, Children = children };
        /// <summary>
        /// Every rule is enabled, with a bound destination named "W" plus the target id, so
        /// Rule("r", 2) carries "W2", the name the import test expects to survive unbinding. An
        /// empty categories array is replaced by Walls, so a rule with no categories has to be made
        /// afterwards.
        /// </summary>
        private static WorksetRule Rule(string id, int target, FilterNode root = null, params int[] categories)
            => new WorksetRule { RuleId = id, Name = id, Enabled = true, CategoryIds = categories.Length == 0 ? new[] { Walls } : categories, FilterRoot = root, TargetWorksetId = target, TargetWorksetName = "W" + target, DestinationBound = true };

        /// <summary>
        /// Runs every non-type element of the document through the compiled rule and returns the
        /// matching ids in collector order, which the assertions compare exactly.
        /// </summary>
        private static long[] Matching(Document doc, CompiledRule rule)
            => new FilteredElementCollector(doc).WhereElementIsNotElementType().Where(e => rule.Matches(doc, e)).Select(e => e.Id.Value).ToArray();

        [Fact]
        public void NestedGroupsJoinTheirPredicates()
        {
            Document doc = Host.Open(WorksetControlTests.Model).ActiveUIDocument.Document;
            // Any of: Comments = Interior, or All of (Comments = Exterior, Mark = EXT-2). Wall 21
            // passes through the first branch and wall 22 through the inner All group; the other
            // Exterior walls fail the mark.
            CompiledRule rule = NativeRules.Compile(doc, Rule("r", 3, Group(RuleJoin.Any,
                Is("ALL_MODEL_INSTANCE_COMMENTS", "Interior"),
                Group(RuleJoin.All, Is("ALL_MODEL_INSTANCE_COMMENTS", "Exterior"), Is("ALL_MODEL_MARK", "EXT-2")))));
            Assert.Null(rule.Error);
            Assert.Equal(new long[] { 21, 22 }, Matching(doc, rule));
            // A rule with categories and no conditions takes the whole category.
            Assert.Equal(new long[] { 40 }, Matching(doc, NativeRules.Compile(doc, Rule("d", 3, null, Doors))));
        }

        [Fact]
        public void RulesThatCannotBeCompiledSayWhy()
        {
            Document doc = Host.Open(WorksetControlTests.Model).ActiveUIDocument.Document;
            // A null built-in name, then a project-parameter identity left unbound, stands for a
            // condition imported from another project that was never rebound.
            FilterNode imported = Is(null, "x");
            imported.Predicate.IdentityKind = ParameterIdentityKind.ProjectParameter;
            imported.Predicate.ParameterBound = false;
            Assert.Equal("Imported parameter needs explicit destination-project rebinding.", NativeRules.Compile(doc, Rule("p", 3, Group(RuleJoin.All, imported))).Error);
            // The mark is compared as text, so declaring it Integer is refused rather than
            // coerced.
            Assert.Equal("Rule value kind does not match actual native parameter storage.",
                NativeRules.Compile(doc, Rule("k", 3, Group(RuleJoin.All, Is("ALL_MODEL_MARK", "1", RuleValueKind.Integer)))).Error);
            // With clears the categories after Rule has already put Walls in place of an empty
            // list.
            Assert.Equal("No categories are selected.", NativeRules.Compile(doc, Rule("c", 3).With(r => r.CategoryIds = new int[0])).Error);
            // An empty group still compiles to a rule object that carries an error, and that rule
            // matches no element.
            CompiledRule empty = NativeRules.Compile(doc, Rule("g", 3, Group(RuleJoin.All)));
            Assert.Equal("Filter group has no conditions.", empty.Error);
            Assert.Empty(Matching(doc, empty));
        }

        [Fact]
        public void DoublesAreReadInDisplayUnitsOnce()
        {
            Document doc = Host.Open(WorksetControlTests.Model).ActiveUIDocument.Document;
            // The length parameter as the catalog offers it for walls; NormalizeDouble needs it to
            // know the native spec.
            ParameterChoice length = ParameterCatalog.Common(doc, new[] { Walls }).Single(c => c.BuiltInName == "CURVE_ELEM_LENGTH");
            FilterNode longer = Is("CURVE_ELEM_LENGTH", "2000", RuleValueKind.Double);
            PredicateDescriptor p = longer.Predicate;
            // With ValueIsInternal false, the 2000 and the tolerance of 1 are read in display
            // units (millimetres here), and Compile refuses them until they are normalized.
            p.Operator = RuleOperator.Greater; p.Tolerance = "1"; p.ValueIsInternal = false;
            Assert.Equal("Double value/tolerance needs explicit re-entry against its native spec.", NativeRules.Compile(doc, Rule("l", 3, Group(RuleJoin.All, longer))).Error);
            // Converts value and tolerance to internal feet and marks them internal: 2000 / 304.8
            // ≈ 6.562 and 1 / 304.8 ≈ 0.00328.
            NativeValueParser.NormalizeDouble(doc, length, new[] { Walls }, p);
            Assert.Equal((2000 / 304.8, 1 / 304.8, true), (double.Parse(p.Value, System.Globalization.CultureInfo.InvariantCulture), double.Parse(p.Tolerance, System.Globalization.CultureInfo.InvariantCulture), p.ValueIsInternal));
            // A second call on the already internal value throws, so a value can never be divided
            // by 304.8 twice.
            Assert.Throws<InvalidOperationException>(() => NativeValueParser.NormalizeDouble(doc, length, new[] { Walls }, p));
            // Walls 20 (3048 mm) and 21 (1524 mm) have a length; only 20 is longer than 2000 mm.
            Assert.Equal(new long[] { 20 }, Matching(doc, NativeRules.Compile(doc, Rule("l", 3, Group(RuleJoin.All, longer)))));
        }

        [Fact]
        public void OnlyFreeElementsMoveToOpenUserWorksets()
        {
            Document doc = Host.Open(WorksetControlTests.Model).ActiveUIDocument.Document;
            // Returns null when the element may move to the workset, otherwise the refusal text.
            // Workset 2 is open, 4 is the closed Archive, and 5 does not exist in the model.
            string Reason(long id, int workset) => NativeEligibility.Reason(doc, doc.GetElement(new ElementId(id)), doc.GetWorksetTable().GetWorkset(new WorksetId(workset)));
            Assert.Null(Reason(20, 2));
            Assert.Equal("Destination workset is closed.", Reason(20, 4));
            Assert.Equal("Destination user workset is missing.", Reason(20, 5));
            Assert.Equal("Element is owned by another user.", Reason(23, 2));
            Assert.Equal("Group member; review separately.", Reason(24, 2));
            Assert.Equal("Group container; review separately without moving its members.", Reason(30, 2));
        }

        [Fact]
        public void MatchingRulesDecideTheState()
        {
            // a and b both target workset 2 and c targets 3. c is mutated later in the test, so
            // the order of the assertions matters.
            WorksetRule a = Rule("a", 2), b = Rule("b", 2), c = Rule("c", 3);
            // Builds facts for element 1 as assignable, with worksets 1 to 3 available; the
            // strings name which rules matched it.
            AuditFinding Evaluate(int current, bool group, params string[] matches)
                => RuleEngine.Evaluate(new ElementFacts { ElementId = 1, CurrentWorksetId = current, GroupMember = group, Assignable = true, MatchingRuleIds = matches, AvailableTargetIds = new[] { 1, 2, 3 } }, new[] { a, b, c });
            // Two rules with one target agree; different targets conflict and name both.
            Assert.Equal(AuditState.WrongWorkset, Evaluate(1, false, "a", "b").State);
            // a points to 2 and c points to 3, so the finding lists both destinations and refuses
            // automatic correction.
            AuditFinding conflict = Evaluate(1, false, "a", "c");
            Assert.Equal(AuditState.DestinationConflict, conflict.State);
            Assert.Equal(new[] { 2, 3 }, conflict.MatchingDestinationIds);
            Assert.False(conflict.Correctable);
            // A disabled rule no longer takes part.
            c.Enabled = false;
            // With c disabled only a counts, and the element already sits in a's target 2.
            Assert.Equal(AuditState.Compliant, Evaluate(2, false, "a", "c").State);
            // A group member is reported, never corrected; an element on a governed workset that no rule matches is unexpected.
            Assert.Equal(AuditState.GroupMember, Evaluate(1, true, "a").State);
            // Workset 2 is the target of rules a and b, so an element there that matches nothing
            // is flagged, not ignored.
            Assert.Equal(AuditState.UnexpectedMember, Evaluate(2, false).State);
            // An invalid rule outranks a conflict.
            c.Enabled = true;
            // b is marked invalid in the facts, and that state wins even though a and c would
            // conflict.
            Assert.Equal(AuditState.InvalidRule, RuleEngine.Evaluate(new ElementFacts { CurrentWorksetId = 1, MatchingRuleIds = new[] { "a", "c" }, InvalidRuleIds = new[] { "b" } }, new[] { a, b, c }).State);
        }

        [Fact]
        public void ImportUnbindsWhatBelongsToTheSourceProject()
        {
            // A project parameter with source-project ids and a double with an internal value and
            // bound spec, the two kinds of data that are only meaningful in the source project.
            var project = new PredicateDescriptor { IdentityKind = ParameterIdentityKind.ProjectParameter, ProjectParameterId = 700, ProjectParameterUniqueId = "source-700", ProjectParameterName = "Zone", ParameterBound = true, Value = "A" };
            var length = new PredicateDescriptor { IdentityKind = ParameterIdentityKind.BuiltIn, BuiltInParameter = "ALL_MODEL_MARK", ParameterBound = true, ValueKind = RuleValueKind.Double, Value = "1.5", Tolerance = "0.01", ValueIsInternal = true, DoubleSpecBound = true };
            WorksetRule source = Rule("r", 2);
            source.Predicates = new[] { project, length };
            // Prepare returns a book stamped with the receiving identity, and the tests below read
            // the copied rule.
            RuleBook imported = ImportRebinding.Prepare(new RuleBook { SchemaVersion = 3, ProjectIdentity = "source", Rules = new[] { source } }, "receiving");
            WorksetRule rule = imported.Rules.Single();
            Assert.Equal("receiving", imported.ProjectIdentity);
            // The destination id is cleared and marked unbound while its name is kept, so the user
            // can pick a matching workset.
            Assert.Equal((0, false, "W2"), (rule.TargetWorksetId, rule.DestinationBound, rule.TargetWorksetName));
            // The source parameter id and unique id are dropped but the name stays, for rebinding
            // by name.
            Assert.Equal((0L, null, false, "Zone"), (rule.Predicates[0].ProjectParameterId, rule.Predicates[0].ProjectParameterUniqueId, rule.Predicates[0].ParameterBound, rule.Predicates[0].ProjectParameterName));
            // The double value and tolerance are emptied and both flags reset, forcing re-entry
            // against the receiving project's spec.
            Assert.Equal(("", "", false, false), (rule.Predicates[1].Value, rule.Predicates[1].Tolerance, rule.Predicates[1].ValueIsInternal, rule.Predicates[1].DoubleSpecBound));
            // The source rule keeps its target; Prepare works on a copy.
            Assert.Equal(2, source.TargetWorksetId);
            // Binding records the receiving project as the parameter's owner and marks it bound
            // again.
            ImportRebinding.BindProject(rule.Predicates[0], "receiving", 900, "receiving-900", "Zone");
            Assert.Equal(("receiving", true), (rule.Predicates[0].ProjectParameterProjectIdentity, rule.Predicates[0].ParameterBound));
            var shared = new PredicateDescriptor { IdentityKind = ParameterIdentityKind.SharedGuid, SharedParameterGuid = Guid.NewGuid().ToString() };
            // Binding a shared-parameter condition to a different GUID than the one it names
            // throws.
            Assert.Throws<ArgumentException>(() => ImportRebinding.BindShared(shared, Guid.NewGuid().ToString()));
            // A schema version newer than Prepare handles is refused outright.
            Assert.Throws<InvalidOperationException>(() => ImportRebinding.Prepare(new RuleBook { SchemaVersion = 4, Rules = new WorksetRule[0] }, "receiving"));
        }

        [Fact]
        public void FirstSchemaRulesBecomeOneGroup()
        {
            WorksetRule old = Rule("r", 2);
            old.Join = RuleJoin.Any;
            // A schema-1 rule carries a flat predicate list and a rule-level join; neither
            // predicate declares its identity kind.
            old.Predicates = new[] { new PredicateDescriptor { BuiltInParameter = "ALL_MODEL_MARK", Value = "a" }, new PredicateDescriptor { SharedParameterGuid = Guid.Empty.ToString(), Value = "b" } };
            // Prepare wraps the flat list into one FilterRoot group that keeps the rule's join.
            WorksetRule rule = ImportRebinding.Prepare(new RuleBook { SchemaVersion = 1, Rules = new[] { old } }, "receiving").Rules.Single();
            Assert.Equal(RuleJoin.Any, rule.FilterRoot.Join);
            // The identity kind is inferred from which field is filled: a built-in name gives
            // BuiltIn and a shared GUID gives SharedGuid.
            Assert.Equal(new[] { ParameterIdentityKind.BuiltIn, ParameterIdentityKind.SharedGuid }, rule.FilterRoot.Children.Select(c => c.Predicate.IdentityKind).ToArray());
            // Only the built-in condition stays bound; the shared one must be rebound in the
            // receiving project.
            Assert.Equal(new[] { true, false }, rule.FilterRoot.Children.Select(c => c.Predicate.ParameterBound).ToArray());
        }
    }

    internal static class RuleExtensions
    {
        /// <summary>
        /// Applies a change to an object and hands back the same instance, so a mutated rule can be
        /// built inside one expression.
        /// </summary>
        internal static T With<T>(this T value, Action<T> change) { change(value); return value; }
    }
}
