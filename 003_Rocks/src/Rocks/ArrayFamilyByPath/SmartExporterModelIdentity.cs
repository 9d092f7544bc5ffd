using Autodesk.Revit.DB;
namespace Rocks.ArrayFamilyByPath{internal static class SmartExporterDocumentIdentity{public static bool Matches(Document expected,Document active){return expected!=null&&active!=null&&expected.IsValidObject&&active.IsValidObject&&expected.Equals(active);}}}
