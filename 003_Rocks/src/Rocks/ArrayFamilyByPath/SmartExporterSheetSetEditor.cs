namespace Rocks.ArrayFamilyByPath
{
    /// <summary>Stable category of an individual naming token for review UI and controls.</summary>
    internal enum NamingTokenKind
    {
        /// <summary>
        /// Token categories; Unknown covers tokens that fit no other category.
        /// </summary>
        ProjectNumber,
        ProjectName,
        SheetNumber,
        SheetName,
        CurrentRevision,
        SheetParameter,
        ProjectParameter,
        TitleBlockParameter,
        ViewName,
        ViewId,
        ViewType,
        ViewParameter,
        Unknown
    }

    /// <summary>Source of a naming token value.</summary>
    internal enum NamingTokenSource
    {
        /// <summary>
        /// Where a naming token's value is read from; FixedText is literal text.
        /// </summary>
        CommonFields,
        SheetParameters,
        ProjectInformationParameters,
        TitleBlockParameters,
        FixedText
    }
}
