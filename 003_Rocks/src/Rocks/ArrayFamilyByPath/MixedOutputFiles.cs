/*
 * Path rules for mixed export output. Covers validating the folder, choosing the per-format target
 * folder, previewing a file's final path, and the lifetime of the private staging folder that each
 * export stage writes into before publication.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Rocks.ArrayFamilyByPath.MixedTables;
namespace Rocks.ArrayFamilyByPath {
 internal static class MixedOutputFiles {
  /// <summary>
  /// Requires an absolute path, then normalizes it and trims trailing separators. A bare root such
  /// as a drive root keeps its separator so it remains a valid root.
  /// </summary>
  internal static string ValidateFolder(string folder) { if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathRooted(folder)) throw new InvalidOperationException("Choose an absolute output folder."); string full = Path.GetFullPath(folder), root = Path.GetPathRoot(full); return full.Length <= root.Length ? full : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
  /// <summary>
  /// With subfolders on, DWG goes to CAD and every other format goes to its upper-cased name; for
  /// example, Xlsx goes to XLSX.
  /// </summary>
  internal static string PreviewFolder(SmartExportRequest request, MixedFormat format) { return request.UseFormatSubfolders ? Path.Combine(request.OutputFolder ?? "", format == MixedFormat.Dwg ? "CAD" : format.ToString().ToUpperInvariant()) : request.OutputFolder ?? ""; }
  /// <summary>
  /// A table PNG may be split into several pages, so its preview shows a placeholder suffix instead
  /// of one fixed name.
  /// </summary>
  internal static string PreviewPath(SmartExportRequest request, string name, MixedFormat format, bool table) { return Path.Combine(PreviewFolder(request, format), (name ?? "") + (format == MixedFormat.Png && table ? "[-partN if paginated].png" : "." + format.ToString().ToLowerInvariant())); }
  /// <summary>
  /// Each call creates a new GUID-named folder with a fixed dot prefix, directly inside the
  /// validated target; Cleanup accepts only folders of that shape.
  /// </summary>
  internal static string CreateStage(string folder) { string root = ValidateFolder(folder); Directory.CreateDirectory(root); string stage = Path.Combine(root, ".zentanor-export-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage); return stage; }
  /// <summary>
  /// Throws for any path that is not a direct child of the folder carrying the staging prefix.
  /// Inside the stage, files are deleted except preserved-original backups left by Publish, which
  /// are kept and reported as warnings. Subfolders are removed unless they resolve outside the
  /// stage or are reparse points. The stage itself is deleted only once it is empty. Errors after
  /// the ownership check become warnings.
  /// </summary>
  internal static void Cleanup(string stage, string folder, SmartExportSummary summary) { if (stage == null) return; string root = ValidateFolder(folder), target = Path.GetFullPath(stage); if (!string.Equals(Path.GetDirectoryName(target), root, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(target).StartsWith(".zentanor-export-", StringComparison.Ordinal)) throw new InvalidOperationException("Refusing cleanup outside the owned export staging directory."); try { if (!Directory.Exists(target)) return; foreach (string file in Directory.GetFiles(target)) if (Path.GetFileName(file).StartsWith("preserved-original-", StringComparison.Ordinal)) summary.Warnings.Add("Preserved original retained: " + file); else File.Delete(file); foreach (string directory in Directory.GetDirectories(target)) { string path = Path.GetFullPath(directory); if (!path.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Refusing redirected/outside staging cleanup."); Directory.Delete(path, true); } if (!Directory.EnumerateFileSystemEntries(target).Any()) Directory.Delete(target); } catch (Exception e) { summary.Warnings.Add("Owned staging cleanup pending: " + target + " — " + e.Message); } }
 }
}
