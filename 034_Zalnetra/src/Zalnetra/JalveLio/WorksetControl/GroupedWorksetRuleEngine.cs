/*
 * Enumerations for the workset rule code: audit outcomes, filter tree node kinds, parameter
 * identity sources, reference value domains, how predicates join, comparison operators and rule
 * value kinds.
 */
namespace Zalnetra.JalveLio.WorksetControl
{
    public enum AuditState { Compliant, WrongWorkset, UnexpectedMember, DestinationConflict, GroupMember, Unavailable, InvalidRule, MissingDestination, Ungoverned }
    public enum FilterNodeKind { Group, Predicate }
    public enum ParameterIdentityKind { BuiltIn, SharedGuid, ProjectParameter }
    internal enum ReferenceValueDomain { None, ElementType, Material, Level, Unsupported }
    public enum RuleJoin { All, Any }
    public enum RuleOperator { Equals, NotEquals, Greater, GreaterOrEqual, Less, LessOrEqual, Contains, BeginsWith, EndsWith }
    public enum RuleValueKind { String, Integer, Double, ElementId, None }
}
