/*
 * Holds workset-assignment rules as plain data. It can upgrade older rule books to schema 3, audit
 * one element's facts against the enabled rules, rebuild an exported book for another project and
 * store books as JSON. RuleStorage loads each book, runs it through RuleBook.Upgrade and then
 * Validate, and refuses anything that does not reach schema 3. ImportRebinding.Prepare clears
 * project-specific bindings, and the Bind methods restore them one item at a time from explicit
 * selections. RuleEngine.Evaluate reads caller-supplied ElementFacts, including the ids of rules
 * already known to match or to be invalid, and returns a single AuditFinding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.JalveLio.WorksetControl
{
    // ---------------- Pure, Revit-independent contract ----------------
    public sealed class FilterNode
    {
        /// <summary>
        /// Validation requires a predicate node to carry a Predicate and no children, and a group
        /// node to carry a defined Join, at least one child and no Predicate.
        /// </summary>
        public FilterNodeKind Kind { get; set; } public RuleJoin Join { get; set; }
        public FilterNode[] Children { get; set; } public PredicateDescriptor Predicate { get; set; }
    }
    /// <summary>
    /// IdentityKind picks the identity field that must be filled: BuiltInParameter,
    /// SharedParameterGuid or ProjectParameterName. The Bound flags record whether a
    /// project-specific reference has been confirmed since import.
    /// </summary>
    public sealed class PredicateDescriptor
    {
        public string BuiltInParameter { get; set; } public string SharedParameterGuid { get; set; }
        public ParameterIdentityKind IdentityKind { get; set; } public long ProjectParameterId { get; set; }
        public string ProjectParameterUniqueId { get; set; } public string ProjectParameterName { get; set; } public string ProjectParameterProjectIdentity { get; set; } public bool ParameterBound { get; set; }
        public RuleOperator Operator { get; set; } public RuleValueKind ValueKind { get; set; }
        /// <summary>
        /// Value may be empty but never null, because ValidatePredicate rejects null. For Double
        /// predicates, import blanks Value and Tolerance, and upgrade clears the spec binding.
        /// </summary>
        public string Value { get; set; } public string Tolerance { get; set; } public bool ValueIsInternal { get; set; } public string DoubleSpecIdentity { get; set; } public bool DoubleSpecBound { get; set; }
        public long ElementValueId { get; set; } public string ElementValueUniqueId { get; set; } public string ElementValueProjectIdentity { get; set; } public bool ElementValueBound { get; set; }
    }
    /// <summary>
    /// The engine treats a destination as usable only when DestinationBound is true and
    /// TargetWorksetId is positive. RuleId must be unique within a book under ordinal comparison.
    /// </summary>
    public sealed class WorksetRule
    {
        public string RuleId { get; set; } public string Name { get; set; } public bool Enabled { get; set; }
        /// <summary>
        /// When FilterRoot is set, Validate checks the tree and ignores the flat Predicates list.
        /// </summary>
        public int[] CategoryIds { get; set; } public RuleJoin Join { get; set; } public PredicateDescriptor[] Predicates { get; set; } public FilterNode FilterRoot { get; set; }
        public int TargetWorksetId { get; set; } public string TargetWorksetName { get; set; } public bool DestinationBound { get; set; } public string InvalidReason { get; set; }
    }
    public sealed class RuleBook
    {
        public int SchemaVersion { get; set; } public string ProjectIdentity { get; set; } public WorksetRule[] Rules { get; set; }
        // Last-used editor defaults (optional) to ease batch entry.
        public string LastRoute { get; set; } public int LastCategoryId { get; set; } public int LastTargetWorksetId { get; set; } public RuleJoin LastJoin { get; set; }
        public string LastParameterLines { get; set; } public string LastValueLines { get; set; }
        /// <summary>
        /// Read falls back to this when the file is missing, giving a schema-3 book with an empty
        /// rule array for the given project.
        /// </summary>
        public static RuleBook Empty(string projectIdentity) { return new RuleBook { SchemaVersion = 3, ProjectIdentity = projectIdentity, Rules = new WorksetRule[0] }; }
        /// <summary>
        /// Mutates the book in place and returns the same instance. Null, version 3 and
        /// unrecognised versions come back unchanged, so callers must still run Validate. Version 1
        /// books get an inferred identity kind and a group root built from their flat predicates,
        /// and books of versions 1 and 2 lose their Double spec bindings.
        /// </summary>
        public static RuleBook Upgrade(RuleBook book)
        {
            if (book == null || book.SchemaVersion == 3) return book;
            // A version such as 0 or 4 passes through untouched, still unconverted, and
            // RuleStorage.Validate later rejects it because it is not 3.
            if (book.SchemaVersion != 1 && book.SchemaVersion != 2) return book;
            foreach (var r in book.Rules ?? new WorksetRule[0])
            {
                if (book.SchemaVersion == 1)
                    foreach (var p in r.Predicates ?? new PredicateDescriptor[0])
                    {
                        // A blank or whitespace GUID such as "" yields BuiltIn, and any other text
                        // yields SharedGuid. Either way the predicate counts as bound.
                        p.IdentityKind = string.IsNullOrWhiteSpace(p.SharedParameterGuid) ? ParameterIdentityKind.BuiltIn : ParameterIdentityKind.SharedGuid;
                        p.ParameterBound = true;
                    }
                // The wrapper nodes point at the same descriptor objects as Predicates, so the two
                // unbind passes below can touch one object twice, which does no harm because
                // clearing is idempotent.
                if (book.SchemaVersion == 1 && r.FilterRoot == null && r.Predicates != null && r.Predicates.Length > 0)
                    r.FilterRoot = new FilterNode { Kind = FilterNodeKind.Group, Join = r.Join, Children = r.Predicates.Select(p => new FilterNode { Kind = FilterNodeKind.Predicate, Predicate = p }).ToArray() };
                foreach (var p in r.Predicates ?? new PredicateDescriptor[0]) UnbindLegacyDouble(p);
                UnbindLegacyTree(r.FilterRoot);
            }
            book.SchemaVersion = 3;
            return book;
        }
        /// <summary>
        /// Walks the whole tree recursively and has no depth limit of its own. Only predicate nodes
        /// have a descriptor to clear, but the children of every node are visited.
        /// </summary>
        static void UnbindLegacyTree(FilterNode node)
        {
            if (node == null) return;
            if (node.Kind == FilterNodeKind.Predicate) UnbindLegacyDouble(node.Predicate);
            foreach (var child in node.Children ?? new FilterNode[0]) UnbindLegacyTree(child);
        }
        /// <summary>
        /// Only the spec identity and its bound flag are cleared here. The stored Value and
        /// Tolerance are kept.
        /// </summary>
        static void UnbindLegacyDouble(PredicateDescriptor predicate)
        {
            if (predicate == null || predicate.ValueKind != RuleValueKind.Double) return;
            predicate.DoubleSpecIdentity = null; predicate.DoubleSpecBound = false;
        }
    }
    /// <summary>
    /// Caller-prepared input for Evaluate. A null AvailableTargetIds skips the availability check,
    /// while an empty array makes every matched destination count as unavailable.
    /// </summary>
    public sealed class ElementFacts
    {
        public long ElementId { get; set; } public int CurrentWorksetId { get; set; } public bool GroupMember { get; set; }
        public bool Assignable { get; set; } public string UnavailableReason { get; set; }
        public string[] MatchingRuleIds { get; set; } public string[] InvalidRuleIds { get; set; } public int[] AvailableTargetIds { get; set; }
    }
    /// <summary>
    /// Evaluate fills the ids, State, Reason and the boolean flags. The name fields, MatchDetails
    /// and the chosen conflict target are left for other code to set.
    /// </summary>
    public sealed class AuditFinding
    {
        public long ElementId { get; set; } public int CurrentWorksetId { get; set; }
        public AuditState State { get; set; } public int? ExpectedWorksetId { get; set; } public string Reason { get; set; }
        public bool Correctable { get; set; } public bool GroupMember { get; set; } public bool DestinationConflict { get; set; } public bool InvalidEvaluation { get; set; } public bool MissingDestination { get; set; }
        public int[] MatchingDestinationIds { get; set; }
        public string ElementName { get; set; } public string CategoryName { get; set; } public string CurrentWorksetName { get; set; } public string ExpectedWorksetName { get; set; } public string MatchDetails { get; set; } public int? ChosenConflictTargetId { get; set; } public string ChosenConflictTargetName { get; set; }
    }
    public static class RuleEngine
    {
        /// <summary>
        /// Null and disabled rules are dropped first, so their ids count neither as matches nor as
        /// invalid. The checks then run in a fixed priority: group member, invalid evaluation,
        /// missing destination, conflict, matched, unexpected member, and finally ungoverned.
        /// </summary>
        public static AuditFinding Evaluate(ElementFacts element, IEnumerable<WorksetRule> allRules)
        {
            if (element == null) throw new ArgumentNullException("element");
            if (allRules == null) throw new ArgumentNullException("allRules");
            var rules = allRules.Where(r => r != null && r.Enabled).ToArray();
            // Rule ids compare ordinally, so "R1" and "r1" are different rules.
            var matches = new HashSet<string>(element.MatchingRuleIds ?? new string[0], StringComparer.Ordinal);
            var matched = rules.Where(r => matches.Contains(r.RuleId)).ToArray();
            var f = new AuditFinding { ElementId = element.ElementId, CurrentWorksetId = element.CurrentWorksetId };
            var invalid = new HashSet<string>(element.InvalidRuleIds ?? new string[0], StringComparer.Ordinal);
            f.GroupMember = element.GroupMember;
            // Any enabled rule listed as invalid taints the element, even if that rule did not
            // match it.
            f.InvalidEvaluation = rules.Any(r => invalid.Contains(r.RuleId));
            // Example: a matched rule that is unbound, or whose target is 0, is missing. So is a
            // matched bound rule targeting 5 when AvailableTargetIds is {3, 4}.
            f.MissingDestination = matched.Any(r => !r.DestinationBound || !(r.TargetWorksetId > 0)) || (element.AvailableTargetIds != null && matched.Any(r => !element.AvailableTargetIds.Contains(r.TargetWorksetId)));
            // Two matched rules that both target 7 are not a conflict, but targets 7 and 9 are.
            f.DestinationConflict = matched.Where(r => r.DestinationBound && r.TargetWorksetId > 0).Select(r => r.TargetWorksetId).Distinct().Count() > 1;
            f.MatchingDestinationIds = matched.Where(r => r.DestinationBound && r.TargetWorksetId > 0).Select(r => r.TargetWorksetId).Distinct().ToArray();
            // Group matches and group-member governed ineligibility are never rewritten.
            if (element.GroupMember && (matched.Length > 0 || rules.Any(r => r.DestinationBound && r.TargetWorksetId == element.CurrentWorksetId)))
            {
                // A group member stops here if any enabled rule matched it, or if its current
                // workset is the bound target of any enabled rule. The suffix names only the first
                // problem found, in the same priority used below.
                var status = f.InvalidEvaluation ? " Rule evaluation is invalid." : f.MissingDestination ? " Destination is missing or unbound." : f.DestinationConflict ? " Matching destinations conflict." : "";
                return Set(f, AuditState.GroupMember, "Group member requires separate review; no group edit." + status);
            }
            if (f.InvalidEvaluation) return Set(f, AuditState.InvalidRule, "A governing rule could not be evaluated reliably.");
            if (f.MissingDestination) return Set(f, AuditState.MissingDestination, "A matching destination is missing or unbound.");
            // By this point the missing-destination check has removed unbound and non-positive
            // targets. Once the conflict check also passes, this array holds exactly one workset
            // id.
            var targets = matched.Select(r => r.TargetWorksetId).Distinct().ToArray();
            if (f.DestinationConflict) return Set(f, AuditState.DestinationConflict, "Matching rules require different worksets.");
            if (matched.Length > 0)
            {
                f.ExpectedWorksetId = targets[0];
                // Compliance is tested before assignability, so an element already in place is
                // Compliant even when it is not assignable.
                if (targets[0] == element.CurrentWorksetId) return Set(f, AuditState.Compliant, "Already in the matched destination.");
                if (!element.Assignable) return Set(f, AuditState.Unavailable, element.UnavailableReason ?? "Element is not assignable.");
                // WrongWorkset is the only outcome that marks the finding as correctable.
                f.Correctable = true;
                return Set(f, AuditState.WrongWorkset, "Matched destination differs from the current workset.");
            }
            // No enabled rule matched, yet the element sits in a governed workset.
            // ExpectedWorksetId stays null.
            if (rules.Any(r => r.DestinationBound && r.TargetWorksetId == element.CurrentWorksetId))
                return Set(f, AuditState.UnexpectedMember, "Current governed workset has no matching rule; destination is unknown.");
            return Set(f, AuditState.Ungoverned, "No governing rule applies.");
        }
        /// <summary>
        /// Mutates the finding and returns it, so each branch above can end in a single return.
        /// </summary>
        static AuditFinding Set(AuditFinding finding, AuditState state, string reason) { finding.State = state; finding.Reason = reason; return finding; }
    }
    public static class ImportRebinding
    {
        /// <summary>
        /// Upgrade mutates the caller's book before the schema check. The full Validate is not run
        /// here. Every destination comes back unbound with id 0 but keeps its name, and the Last*
        /// editor defaults are not copied.
        /// </summary>
        public static RuleBook Prepare(RuleBook exported, string receivingProject)
        {
            exported = RuleBook.Upgrade(exported);
            if (exported == null || exported.SchemaVersion != 3) throw new InvalidOperationException("Unsupported rule schema.");
            if (string.IsNullOrWhiteSpace(receivingProject)) throw new ArgumentException("Project identity is required.");
            var rules = (exported.Rules ?? new WorksetRule[0]).Select(r => new WorksetRule
            {
                RuleId = r.RuleId, Name = r.Name, Enabled = r.Enabled,
                CategoryIds = (r.CategoryIds ?? new int[0]).ToArray(), Join = r.Join,
                Predicates = (r.Predicates ?? new PredicateDescriptor[0]).Select(CloneForImport).ToArray(),
                FilterRoot = CloneNodeForImport(r.FilterRoot), TargetWorksetName = r.TargetWorksetName, TargetWorksetId = 0, DestinationBound = false, InvalidReason = r.InvalidReason
            }).ToArray();
            return new RuleBook { SchemaVersion = 3, ProjectIdentity = receivingProject, Rules = rules };
        }
        static FilterNode CloneNodeForImport(FilterNode node)
        {
            if (node == null) return null;
            // Makes a recursive deep copy that keeps a null Children array null rather than
            // turning it into an empty one.
            return new FilterNode { Kind = node.Kind, Join = node.Join, Predicate = node.Predicate == null ? null : CloneForImport(node.Predicate), Children = node.Children == null ? null : node.Children.Select(CloneNodeForImport).ToArray() };
        }
        /// <summary>
        /// Built-in parameters stay bound, while shared-GUID and project parameters need BindShared
        /// or BindProject. Double values and tolerances become "" rather than null, so the copy
        /// still passes ValidatePredicate. ElementId values start unbound, and all other value
        /// kinds start bound.
        /// </summary>
        static PredicateDescriptor CloneForImport(PredicateDescriptor p)
        {
            return new PredicateDescriptor {
                IdentityKind = p.IdentityKind, BuiltInParameter = p.BuiltInParameter, SharedParameterGuid = p.SharedParameterGuid, ProjectParameterName = p.ProjectParameterName,
                ProjectParameterId = 0, ProjectParameterUniqueId = null, ProjectParameterProjectIdentity = null, ParameterBound = p.IdentityKind == ParameterIdentityKind.BuiltIn,
                Operator = p.Operator, ValueKind = p.ValueKind, Value = p.ValueKind == RuleValueKind.Double ? "" : p.Value, Tolerance = p.ValueKind == RuleValueKind.Double ? "" : p.Tolerance, ValueIsInternal = p.ValueKind != RuleValueKind.Double && p.ValueIsInternal,
                DoubleSpecIdentity = p.DoubleSpecIdentity, DoubleSpecBound = false,
                ElementValueId = 0, ElementValueUniqueId = null, ElementValueProjectIdentity = null, ElementValueBound = p.ValueKind != RuleValueKind.ElementId
            };
        }
        public static void Bind(WorksetRule rule, int confirmedDestinationId, string confirmedDestinationName)
        {
            // Needs a positive id and a non-blank name. The confirmed name replaces the imported
            // one.
            if (rule == null || confirmedDestinationId <= 0 || string.IsNullOrWhiteSpace(confirmedDestinationName)) throw new ArgumentException("Explicit validated destination selection is required.");
            rule.TargetWorksetId = confirmedDestinationId; rule.TargetWorksetName = confirmedDestinationName; rule.DestinationBound = true;
        }
        public static void BindShared(PredicateDescriptor predicate, string confirmedGuid)
        {
            Guid parsed;
            // The confirmed text is parsed and its canonical hyphenated lowercase form is compared
            // with the stored GUID, ignoring case. A stored GUID in any other format, such as with
            // braces, never matches.
            if (predicate == null || predicate.IdentityKind != ParameterIdentityKind.SharedGuid || !Guid.TryParse(confirmedGuid, out parsed) || !string.Equals(predicate.SharedParameterGuid, parsed.ToString(), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Explicit matching shared-parameter GUID resolution is required.");
            predicate.ParameterBound = true;
        }
        public static void BindProject(PredicateDescriptor predicate, string receivingProject, long selectedId, string selectedUniqueId, string selectedName)
        {
            // Replaces the id, unique id and name, and stamps the receiving project so the
            // reference is tied to that project.
            if (predicate == null || predicate.IdentityKind != ParameterIdentityKind.ProjectParameter || string.IsNullOrWhiteSpace(receivingProject) || selectedId <= 0 || string.IsNullOrWhiteSpace(selectedUniqueId) || string.IsNullOrWhiteSpace(selectedName)) throw new ArgumentException("Explicit project-parameter selection is required.");
            predicate.ProjectParameterId = selectedId; predicate.ProjectParameterUniqueId = selectedUniqueId; predicate.ProjectParameterProjectIdentity = receivingProject; predicate.ProjectParameterName = selectedName; predicate.ParameterBound = true;
        }
        public static void BindElementValue(PredicateDescriptor predicate, string receivingProject, long selectedId, string selectedUniqueId)
        {
            // Accepts only predicates whose ValueKind is ElementId, and records the receiving
            // project alongside the selected element.
            if (predicate == null || predicate.ValueKind != RuleValueKind.ElementId || string.IsNullOrWhiteSpace(receivingProject) || selectedId <= 0 || string.IsNullOrWhiteSpace(selectedUniqueId)) throw new ArgumentException("Explicit element-value selection is required.");
            predicate.ElementValueId = selectedId; predicate.ElementValueUniqueId = selectedUniqueId; predicate.ElementValueProjectIdentity = receivingProject; predicate.ElementValueBound = true;
        }
    }

    // ---------------- Deterministic JSON persistence ----------------
    public static class RuleStorage
    {
        /// <summary>
        /// Created once for the RuleBook type and shared by every read and write below.
        /// </summary>
        static readonly DataContractJsonSerializer Serializer = new DataContractJsonSerializer(typeof(RuleBook));
        /// <summary>
        /// A missing file gives an empty book for the requested project. An existing file must
        /// validate and carry exactly the same project identity, compared ordinally.
        /// </summary>
        public static RuleBook Read(string file, string projectIdentity)
        {
            if (string.IsNullOrWhiteSpace(projectIdentity)) throw new ArgumentException("Project identity is required.");
            if (!File.Exists(file)) return RuleBook.Empty(projectIdentity);
            using (var stream = File.OpenRead(file))
            {
                // If the JSON root is not a RuleBook, the cast gives null, Upgrade returns null
                // and Validate throws InvalidDataException.
                var book = RuleBook.Upgrade(Serializer.ReadObject(stream) as RuleBook);
                Validate(book);
                if (!string.Equals(book.ProjectIdentity, projectIdentity, StringComparison.Ordinal)) throw new InvalidDataException("Stored rule book belongs to a different project.");
                return book;
            }
        }
        public static void Write(string file, RuleBook book)
        {
            // Upgrading and validating happen before any disk access, so an invalid book leaves
            // the existing file untouched.
            book = RuleBook.Upgrade(book); Validate(book);
            string directory = Path.GetDirectoryName(Path.GetFullPath(file)); Directory.CreateDirectory(directory);
            // The unique temp name sits beside the target, so File.Replace and File.Move stay
            // within one directory.
            string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = File.Create(temp)) Serializer.WriteObject(stream, book);
                // The null backup argument means no backup copy of the old file is kept.
                if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Unlike Read, this has no project-identity check, and a missing file throws instead of
        /// yielding an empty book.
        /// </summary>
        public static RuleBook ReadExport(string file)
        {
            using (var stream = File.OpenRead(file)) { var book = RuleBook.Upgrade(Serializer.ReadObject(stream) as RuleBook); Validate(book); return book; }
        }
        public static string Serialize(RuleBook book)
        {
            book = RuleBook.Upgrade(book); Validate(book);
            // The JSON is returned as a UTF-8 decoded string, and Deserialize encodes it back the
            // same way.
            using (var stream = new MemoryStream()) { Serializer.WriteObject(stream, book); return Encoding.UTF8.GetString(stream.ToArray()); }
        }
        public static RuleBook Deserialize(string json)
        {
            // Gets the same upgrade and validation as ReadExport, with no project-identity check.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json))) { var book = RuleBook.Upgrade(Serializer.ReadObject(stream) as RuleBook); Validate(book); return book; }
        }
        public static void Validate(RuleBook book)
        {
            // An empty rule array is allowed, but a null one is not.
            if (book == null || book.SchemaVersion != 3 || string.IsNullOrWhiteSpace(book.ProjectIdentity)) throw new InvalidDataException("Unsupported or incomplete rule book.");
            if (book.Rules == null) throw new InvalidDataException("Rules are missing.");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var rule in book.Rules)
            {
                // Every rule needs a non-blank unique id, a non-blank name and a CategoryIds
                // array. Enum.IsDefined below catches numeric enum values in the JSON that name no
                // member.
                if (rule == null || string.IsNullOrWhiteSpace(rule.RuleId) || !ids.Add(rule.RuleId) || string.IsNullOrWhiteSpace(rule.Name) || rule.CategoryIds == null) throw new InvalidDataException("A rule is malformed or duplicated.");
                if (rule.CategoryIds.Length == 0) throw new InvalidDataException("A rule needs at least one category.");
                if (!Enum.IsDefined(typeof(RuleJoin), rule.Join)) throw new InvalidDataException("Invalid rule join.");
                if (rule.FilterRoot != null) ValidateNode(rule.FilterRoot, 0);
                else foreach (var p in rule.Predicates ?? new PredicateDescriptor[0]) ValidatePredicate(p);
            }
        }
        static void ValidateNode(FilterNode node, int depth)
        {
            // The root starts at depth 0 and nodes up to depth 32 pass, so a chain of 33 levels is
            // accepted and a 34th throws.
            if (node == null || depth > 32 || !Enum.IsDefined(typeof(FilterNodeKind), node.Kind)) throw new InvalidDataException("Filter tree is malformed or too deep.");
            if (node.Kind == FilterNodeKind.Predicate)
            {
                // A predicate node may have null or empty Children, but not a non-empty array.
                if (node.Children != null && node.Children.Length > 0) throw new InvalidDataException("Predicate has child nodes.");
                ValidatePredicate(node.Predicate); return;
            }
            if (node.Predicate != null || node.Children == null || node.Children.Length == 0 || !Enum.IsDefined(typeof(RuleJoin), node.Join)) throw new InvalidDataException("Filter group is incomplete.");
            foreach (var child in node.Children) ValidateNode(child, depth + 1);
        }
        static void ValidatePredicate(PredicateDescriptor p)
        {
            // Value must be non-null but may be empty, which lets blanked imported Double values
            // pass.
            if (p == null || !Enum.IsDefined(typeof(RuleOperator), p.Operator) || !Enum.IsDefined(typeof(RuleValueKind), p.ValueKind) || !Enum.IsDefined(typeof(ParameterIdentityKind), p.IdentityKind) || p.Value == null) throw new InvalidDataException("A parameter predicate is malformed.");
            Guid parsed;
            // Bound flags are not checked here, so a rule book with unbound imported references
            // can still be stored.
            if ((p.IdentityKind == ParameterIdentityKind.BuiltIn && string.IsNullOrWhiteSpace(p.BuiltInParameter)) ||
                (p.IdentityKind == ParameterIdentityKind.SharedGuid && !Guid.TryParse(p.SharedParameterGuid, out parsed)) ||
                (p.IdentityKind == ParameterIdentityKind.ProjectParameter && string.IsNullOrWhiteSpace(p.ProjectParameterName))) throw new InvalidDataException("Parameter identity is incomplete.");
        }
    }
}
