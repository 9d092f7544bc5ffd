/*
 * Keeps only the chosen extra export formats between sessions, as one integer in a text file under
 * the exporter's settings root, masked with 28 on both read and write. Load returns None when the
 * file is missing, unreadable or not an integer. Save writes a uniquely named pending file and
 * then replaces or moves it onto the target.
 */
using System;
using System.Globalization;
using System.IO;
namespace Rocks.ArrayFamilyByPath {
 /// <summary>Private format-only memory.  Output folder, names and PDF setups are excluded.</summary>
 internal static class MixedFormatMemory {
  static string PathName { get { return Path.Combine(SmartExporterStorage.SettingsRoot, "mixed-formats.txt"); } }
  internal static MixedFormat Load(string file = null) { try { int raw; if (int.TryParse(File.ReadAllText(file ?? PathName), NumberStyles.Integer, CultureInfo.InvariantCulture, out raw)) return (MixedFormat)(raw & 28); } catch { } return MixedFormat.None; }
  /// <summary>
  /// The using statements close the writer before the swap. The finally deletes the pending file
  /// only if the replace or move did not consume it.
  /// </summary>
  internal static void Save(MixedFormat formats, string file = null) { string target = Path.GetFullPath(file ?? PathName); Directory.CreateDirectory(Path.GetDirectoryName(target)); string pending = target + "." + Guid.NewGuid().ToString("N") + ".pending"; try { using (var stream = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None)) using (var writer = new StreamWriter(stream)) writer.Write(((int)formats & 28).ToString(CultureInfo.InvariantCulture)); if (File.Exists(target)) File.Replace(pending, target, null); else File.Move(pending, target); } finally { if (File.Exists(pending)) File.Delete(pending); } }
 }
}
