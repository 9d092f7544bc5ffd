/*
 * Reads, checks and writes the name of Revit definitions through three API paths: property sets
 * use the string PROPERTY_SET_NAME parameter, fill patterns use their FillPattern object, and
 * other elements use Element.Name. Rename first asks CanRename, then writes through the matching
 * path, then reads the name back through Read. A name that Revit ignores or changes therefore
 * throws instead of passing silently.
 */
namespace ZENTANOR.CopyFromLink;

using Autodesk.Revit.DB;

/// <summary>
/// Revit exposes several type and appearance names through incompatible API
/// surfaces. Some are parameters and some are writable element properties.
/// This file is the single source for that contract.
/// </summary>
internal static class DefinitionNames
{
    public static string Read(Element element)
    {
        // A property set with no string-typed name parameter throws rather than reading as empty,
        // while a null AsString result becomes "".
        return element is PropertySetElement set
            ? set.get_Parameter(BuiltInParameter.PROPERTY_SET_NAME) is { StorageType: StorageType.String } parameter
                ? parameter.AsString() ?? ""
                : throw new InvalidOperationException("Property set has no readable PROPERTY_SET_NAME parameter.")
            : element is FillPatternElement fill
                ? fill.GetFillPattern().Using(f => f.Name)
                : element.Name;
    }

    public static bool CanRename(Element element)
    {
        // ElementType is tested first, so any type answers only from CanBeRenamed and never
        // reaches the fixed list of classes below.
        if (element is ElementType type) return type.CanBeRenamed;
        if (element is PropertySetElement set)
        {
            var parameter = set.get_Parameter(BuiltInParameter.PROPERTY_SET_NAME);
            return parameter is not null && !parameter.IsReadOnly
                && parameter.StorageType == StorageType.String;
        }
        // Solid fill patterns count as not renamable. Outside the listed cases only Family,
        // Material, Level and AppearanceAssetElement qualify; everything else returns false.
        return element is FillPatternElement fill
            ? fill.GetFillPattern().Using(f => !f.IsSolidFill)
            : element is Family or Material or Level or AppearanceAssetElement;
    }

    public static void Rename(Element element, string name)
    {
        if (!CanRename(element)) throw new InvalidOperationException(
            "Definition does not expose a writable name: " + element.GetType().FullName);
        // The name is checked after capability, so a non-renamable element given a blank name
        // reports the capability error.
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException(
            "A non-empty definition name is required.", nameof(name));

        if (element is PropertySetElement set)
        {
            if (!set.get_Parameter(BuiltInParameter.PROPERTY_SET_NAME).Set(name))
                throw new InvalidOperationException(
                    "PROPERTY_SET_NAME rejected the new name.");
        }
        else if (element is FillPatternElement fill)
        {
            // The Name is edited on the pattern object and then handed back through
            // SetFillPattern.
            using var pattern = fill.GetFillPattern();
            pattern.Name = name;
            fill.SetFillPattern(pattern);
        }
        else
        {
            element.Name = name;
        }

        // The comparison is ordinal and case-sensitive, so a stored "wall a" against a requested
        // "Wall A" throws.
        if (!string.Equals(Read(element), name, StringComparison.Ordinal))
            throw new InvalidOperationException(
                "The renamed definition did not retain its requested name.");
    }
}
