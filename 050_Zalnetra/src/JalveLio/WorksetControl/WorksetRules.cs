/*
 * Enumerations used by workset rules and audits: how a rule's predicates combine, the comparison
 * operators, the kinds of values and parameter identities, filter node kinds, and the states a
 * finding can report.
 */
namespace Zalnetra.JalveLio.WorksetControl
{
  /// <summary>How progressive predicates combine.</summary>
  public enum RuleJoin { All, Any }

  public enum RuleOperator
  { Equals, NotEquals, Greater, GreaterOrEqual, Less, LessOrEqual, Contains, BeginsWith, EndsWith }
  public enum RuleValueKind { String, Integer, Double, ElementId }

  /// <summary>How a predicate's parameter reference is identified.</summary>
  public enum ParameterIdentityKind
  {
    BuiltIn,
    SharedGuid,
    ProjectParameter
  }

  internal enum ReferenceValueDomain { None, ElementType, Material, Level, Unsupported }

  public enum FilterNodeKind { Group, Predicate }

  public enum AuditState
  {
    Compliant,
    WrongWorkset,
    UnexpectedMember,
    DestinationConflict,
    GroupMember,
    Unavailable,
    InvalidRule,
    MissingDestination,
    Ungoverned
  }
}
