/*
 * Defines the option sets used by the filter editor: capture scope, field kind, group logic,
 * condition operator, value kind and parameter scope.
 */
namespace ZENTANOR.FilterSelectionPlus.Core
{
    public enum FilterCaptureScope
    {
        SelectedElements,

        EntireProject,

        CurrentView
    }

    public enum FilterFieldKind
    {
        Category,
        Parameter
    }

    public enum FilterLogic
    {
        And,
        Or
    }

    /// <summary>
    /// The memory adapter stores these as integer ordinals and accepts only 0 to 14, so reordering
    /// or inserting members changes the meaning of stored payloads.
    /// </summary>
    public enum FilterOperator
    {
        Equals,
        NotEquals,
        Contains,
        DoesNotContain,
        StartsWith,
        EndsWith,
        IsEmpty,
        HasValue,
        IsUnavailable,
        IsAvailable,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,
        BetweenInclusive
    }

    public enum FilterValueKind
    {
        Text,
        Number,
        Integer,
        YesNo,
        Reference
    }

    public enum ParameterScope
    {
        Instance,
        Type
    }
}
