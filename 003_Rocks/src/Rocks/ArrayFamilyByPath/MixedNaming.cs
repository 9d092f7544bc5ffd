/*
 * Turns a naming template into a file name for any exported view, whether it is a sheet or not.
 * Sheets use the full sheet naming context. Other views get a local resolver for view name, id,
 * view type, view and project parameters, and project name and number; any other token reports
 * missing. Rendering is strict: a template error, unknown token, missing value or blank result
 * throws, so the caller fails that stage rather than writing under a partly filled name.
 */
using System;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
namespace Rocks.ArrayFamilyByPath {
 /// <summary>Shared Phase 1 template use for all mixed sheet and non-sheet items.</summary>
 internal static class MixedNaming {
  internal static string Resolve(Document doc, View view, string template) {
    if (view == null) throw new InvalidOperationException("View no longer exists.");
    var sheet = view as ViewSheet;
    Func<NamingToken, NamingTokenValue> value = sheet != null
     ? (Func<NamingToken, NamingTokenValue>)new RevitNamingContext(doc, sheet).Resolve
     : token => {
      if (token.Kind == NamingTokenKind.ViewName) return NamingTokenValue.Found(view.Name);
      if (token.Kind == NamingTokenKind.ViewId) return NamingTokenValue.Found(MixedExportApi.Id(view.Id).ToString(CultureInfo.InvariantCulture));
      if (token.Kind == NamingTokenKind.ViewType) return NamingTokenValue.Found(view.ViewType.ToString());
      if (token.Kind == NamingTokenKind.ViewParameter) return ParameterValue(view.LookupParameter(token.ParameterName));
      if (token.Kind == NamingTokenKind.ProjectParameter) return ParameterValue(doc.ProjectInformation.LookupParameter(token.ParameterName));
      if (token.Kind == NamingTokenKind.ProjectName) return ParameterValue(doc.ProjectInformation.get_Parameter(BuiltInParameter.PROJECT_NAME));
      if (token.Kind == NamingTokenKind.ProjectNumber) return ParameterValue(doc.ProjectInformation.get_Parameter(BuiltInParameter.PROJECT_NUMBER));
      // Tokens that only sheets can supply end up here, which makes the render invalid instead of
      // leaving them blank.
      return NamingTokenValue.Missing();
     };
    var result = new NamingTemplateEngine().Render(template, value);
    if (!result.IsValid || string.IsNullOrWhiteSpace(result.FileName)) throw new InvalidOperationException("Naming needs attention: " + string.Join("; ", result.TemplateErrors.Concat(result.UnknownTokens).Concat(result.MissingTokens).ToArray()) + ". Non-sheet items support {ViewName}, {ViewId}, {ViewType} and {View:parameter}; sheet-only tokens are not substituted silently.");
    return result.FileName;
  }
  /// <summary>
  /// A parameter that does not exist counts as missing. Text parameters give their raw string;
  /// other parameters give their formatted display value.
  /// </summary>
  static NamingTokenValue ParameterValue(Parameter p) { return p == null ? NamingTokenValue.Missing() : NamingTokenValue.Found(p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()); }
 }
}
