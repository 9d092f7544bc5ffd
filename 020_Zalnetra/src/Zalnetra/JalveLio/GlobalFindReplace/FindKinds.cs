/*
 * Display labels for element, family and type names, and an enum listing the kinds of name the
 * find and replace feature can target.
 */
namespace Zalnetra.JalveLio.GlobalFindReplace
{
    internal static class FindKinds
    {
        internal const string Element = "Element name";
        internal const string Family = "Family name";
        internal const string Type = "Type name";
    }

    internal enum FindTarget
    {
        ElementName,
        CategoryName,
        WorksetName,
        FamilyTypeName,
        ScopeBoxName,
        FillPatternName,
        LinePatternName,
        PrintSettingName,
        PrintSetName,
        DirectShapeName,
        AnalysisStyleName,
        LightGroupName
    }
}
