/*
 * Reads and writes the names of Revit definitions. Property sets keep their name in the
 * PROPERTY_SET_NAME parameter, fill patterns in their pattern data, and all other elements in
 * Element.Name. Rename first checks CanRename, then writes the name by the same per-kind route
 * that Read uses. It then reads the name back, so a write that did not take throws.
 */
using System;
using Autodesk.Revit.DB;

namespace ZENTANOR.CopyFromLink;

/// <summary>
/// Reads and renames definitions, including those whose name is not held in Element.Name.
/// </summary>
static class DefinitionNames {
	public static string Read(Element element) {
		if (element is PropertySetElement set) {
			var p = set.get_Parameter(BuiltInParameter.PROPERTY_SET_NAME);
			if (p == null || p.StorageType != StorageType.String) throw new InvalidOperationException("Property set has no readable PROPERTY_SET_NAME parameter.");
			return p.AsString() ?? "";
		}
		if (element is FillPatternElement pattern) using (var data = pattern.GetFillPattern()) return data.Name;
		return element.Name;
	}

	public static bool CanRename(Element element) {
		if (element is ElementType type) return type.CanBeRenamed;
		if (element is PropertySetElement set) {
			var p = set.get_Parameter(BuiltInParameter.PROPERTY_SET_NAME);
			return p != null && !p.IsReadOnly && p.StorageType == StorageType.String;
		}
		// Solid fill patterns cannot be renamed. Any other element outside these branches can be
		// renamed only if it is a Family, Material, Level or AppearanceAssetElement.
		if (element is FillPatternElement pattern) using (var data = pattern.GetFillPattern()) return !data.IsSolidFill;
		return element is Family || element is Material || element is Level || element is AppearanceAssetElement;
	}

	public static void Rename(Element element, string name) {
		if (!CanRename(element)) throw new InvalidOperationException("Definition does not expose a writable name: " + element.GetType().FullName);
		if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A non-empty definition name is required.", nameof(name));
		if (element is PropertySetElement set) {
			if (!set.get_Parameter(BuiltInParameter.PROPERTY_SET_NAME).Set(name)) throw new InvalidOperationException("PROPERTY_SET_NAME rejected the new name.");
		} else if (element is FillPatternElement pattern) using (var data = pattern.GetFillPattern()) {
			data.Name = name;
			// The renamed pattern data is stored on the element through SetFillPattern.
			pattern.SetFillPattern(data);
		} else element.Name = name;
		// The read-back uses ordinal comparison, so any difference from the requested name fails
		// after the write, even one of letter case only.
		if (!string.Equals(Read(element), name, StringComparison.Ordinal)) throw new InvalidOperationException("The renamed definition did not retain its requested name.");
	}
}
