/*
 * Moves a group of staged files into the output folder as one unit, under the chosen overwrite
 * policy, and undoes what it can when a move fails. MixedPublicationIo wraps the file operations
 * and SHA-256 hashing as virtual methods so tests can replace them. A hash taken before each move
 * lets rollback tell its own output apart from a file that something else changed in the meantime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
namespace Rocks.ArrayFamilyByPath {
 /// <summary>Real, testable complete-item publication boundary.  Fixed dependency seams are limited to file moves/ownership checks.</summary>
 internal class MixedPublicationIo { internal virtual bool Exists(string path) { return File.Exists(path); } internal virtual void Move(string source, string target) { File.Move(source, target); } internal virtual void Replace(string source, string target, string backup) { File.Replace(source, target, backup); } internal virtual void Delete(string path) { File.Delete(path); } internal virtual string Hash(string path) { using (var stream = File.OpenRead(path)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)); } }
 internal static class MixedPublication {
  /// <summary>
  /// Per-file state: staged source, final target, backup of a replaced original, hash of what was
  /// written, and whether the move completed.
  /// </summary>
  private sealed class Item { internal string Source, Target, Backup, WrittenHash; internal bool Published; }
  /// <summary>
  /// Targets keep the staged file names. Duplicate names, or a missing or empty source, throw
  /// before anything moves. AskForEach skips the whole group if any target exists.
  /// CreateNumberedCopy gives every file the same suffix, trying n from 2 up to 9999 until all
  /// targets are free. Example: if Plan.pdf exists, the group becomes Plan (2).pdf and every other
  /// file also gets (2).
  /// </summary>
  internal static IList<string> Publish(IList<string> sources, string folder, SmartExporterOverwritePolicy policy, SmartExportSummary summary, MixedPublicationIo io = null) { io = io ?? new MixedPublicationIo(); string root = MixedOutputFiles.ValidateFolder(folder); if (sources == null || sources.Count == 0) throw new IOException("No staged output files."); var items = sources.Select(s => new Item { Source = s, Target = Path.Combine(root, Path.GetFileName(s)) }).ToList(); if (items.Select(i => i.Target).Distinct(StringComparer.OrdinalIgnoreCase).Count() != items.Count) throw new IOException("Duplicate staged output names."); foreach (var i in items) if (!io.Exists(i.Source) || new FileInfo(i.Source).Length == 0) throw new IOException("Native output missing or empty: " + i.Source); if (policy == SmartExporterOverwritePolicy.AskForEach && items.Any(i => io.Exists(i.Target))) { foreach (var i in items) summary.Skipped.Add(i.Target + " — complete item skipped because an output already exists."); return new string[0]; } if (policy == SmartExporterOverwritePolicy.CreateNumberedCopy) { int n = 1; for (; n < 10000; n++) { foreach (var i in items) { string name = Path.GetFileNameWithoutExtension(i.Source), ext = Path.GetExtension(i.Source); i.Target = Path.Combine(root, name + (n == 1 ? "" : " (" + n + ")") + ext); } if (items.All(i => !io.Exists(i.Target))) break; } if (n == 10000) throw new IOException("No available numbered output group."); }
  // ReplaceExisting swaps an existing target for the staged file and keeps the original as a
  // preserved-original backup in the stage folder. On failure, items are undone newest first: a
  // missing target gets its backup back; a target whose hash changed is left in place with a
  // warning; an owned target is replaced by its backup or deleted. The error is then rethrown. On
  // success backups are deleted, and any that cannot be deleted stay behind for Cleanup to report.
  try { foreach (var i in items) { i.WrittenHash = io.Hash(i.Source); if (policy == SmartExporterOverwritePolicy.ReplaceExisting && io.Exists(i.Target)) { i.Backup = Path.Combine(Path.GetDirectoryName(i.Source), "preserved-original-" + Guid.NewGuid().ToString("N") + ".backup"); io.Replace(i.Source, i.Target, i.Backup); } else io.Move(i.Source, i.Target); i.Published = true; } } catch (Exception ex) { foreach (var i in items.AsEnumerable().Reverse()) if (i.Published || i.Backup != null && io.Exists(i.Backup)) { try { if (!io.Exists(i.Target)) { if (i.Backup != null && io.Exists(i.Backup)) io.Move(i.Backup, i.Target); } else if (io.Hash(i.Target) != i.WrittenHash) summary.Warnings.Add("Output changed externally; preserved it and retained any original backup: " + i.Target + " | " + i.Backup); else if (i.Backup != null && io.Exists(i.Backup)) { string rollback = Path.Combine(Path.GetDirectoryName(i.Source), "owned-rollback-" + Guid.NewGuid().ToString("N") + ".tmp"); io.Replace(i.Backup, i.Target, rollback); io.Delete(rollback); } else io.Delete(i.Target); } catch (Exception e) { summary.Warnings.Add("Output rollback pending; original backup retained: " + i.Target + " | " + i.Backup + " — " + e.Message); } } throw new IOException("Complete item publication failed and owned outputs were rolled back where ownership could be confirmed. " + ex.Message, ex); } foreach (var i in items) if (i.Backup != null && io.Exists(i.Backup)) try { io.Delete(i.Backup); } catch (Exception e) { summary.Warnings.Add("Original backup retained: " + i.Backup + " — " + e.Message); } return items.Select(i => i.Target).ToArray(); }
 }
}
