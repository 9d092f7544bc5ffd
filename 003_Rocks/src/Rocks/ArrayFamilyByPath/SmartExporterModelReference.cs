/*
 * Builds a model reference whose StableIdentity hash lets another process confirm it opened the
 * same model under the same Revit major version. Cloud support is read through reflection, so the
 * code still loads on API versions without those members. Workshared files use their central model
 * path and other files use their own path. The identity is a lowercase hex SHA-256 of a normalized
 * string.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using ZENTANOR.Contracts.ExportHandoff;
namespace Rocks.ArrayFamilyByPath{
 internal static class SmartExporterModelReference{
  /// <summary>
  /// The hashed text is "ACC|" plus region, project GUID, model GUID and "R" with the version,
  /// joined by "|". A missing cloud path, an empty GUID or a blank region throws instead of falling
  /// back to a file identity.
  /// </summary>
  internal static ExportModelReference Capture(Document document){var version=document.Application.VersionNumber;var cloudProperty=document.GetType().GetProperty("IsModelInCloud");if(cloudProperty!=null&&Convert.ToBoolean(cloudProperty.GetValue(document,null))){var method=document.GetType().GetMethod("GetCloudModelPath",Type.EmptyTypes);object path=method==null?null:method.Invoke(document,null);if(path==null)throw new InvalidOperationException("This Revit API cannot provide the cloud model launch reference.");var project=ReadGuid(path,"GetProjectGUID");var model=ReadGuid(path,"GetModelGUID");var region=ReadString(path,"Region","CloudRegion");if(string.IsNullOrWhiteSpace(region))throw new InvalidOperationException("The cloud region is unavailable in this Revit API. A stable cloud handoff cannot be created.");return new ExportModelReference("AccCloudModel",string.Empty,region,project,model,Hash("ACC|"+region+"|"+project+"|"+model+"|R"+version),document.Title);}
   string file=document.PathName??string.Empty;if(document.IsWorkshared){var central=document.GetWorksharingCentralModelPath();if(central!=null)file=Autodesk.Revit.DB.ModelPathUtils.ConvertModelPathToUserVisiblePath(central);}
   // Normalization trims the path, turns "/" into "\", drops trailing backslashes and uppercases
   // it, so "c:/Models/a.rvt" and "C:\MODELS\A.RVT" hash alike. An unsaved document hashes only
   // "|R" plus the version.
   return new ExportModelReference("NetworkFile",file,string.Empty,string.Empty,string.Empty,Hash(file.Trim().Replace('/','\\').TrimEnd('\\').ToUpperInvariant()+"|R"+version),document.Title);}
  private static string ReadGuid(object path,string name){var method=path.GetType().GetMethod(name,Type.EmptyTypes);object value=method==null?null:method.Invoke(path,null);if(!(value is Guid)||(Guid)value==Guid.Empty)throw new InvalidOperationException("Cloud model identity is unavailable: "+name);return ((Guid)value).ToString("D");}
  /// <summary>
  /// Names are tried in order, and the first property with a non-blank value wins.
  /// </summary>
  private static string ReadString(object path,params string[] names){foreach(var name in names){var property=path.GetType().GetProperty(name);if(property!=null){var value=Convert.ToString(property.GetValue(path,null));if(!string.IsNullOrWhiteSpace(value))return value;}}return string.Empty;}
  private static string Hash(string value){using(var sha=SHA256.Create()){var builder=new StringBuilder();foreach(var b in sha.ComputeHash(Encoding.UTF8.GetBytes(value)))builder.Append(b.ToString("x2"));return builder.ToString();}}
 }
}
