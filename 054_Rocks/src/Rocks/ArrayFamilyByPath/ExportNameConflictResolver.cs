/*
 * Picks output base names that clash neither with files already on disk nor with paths claimed
 * earlier in the same run, and reports names that occur more than once. Callers pass one shared
 * reservedPaths set across calls. ChooseAvailableBaseName tests candidates through HasConflict and
 * then records the winner with Reserve, so the next call sees that name as taken. The two-folder
 * overloads let PDF and DWG go to different folders, and the one-folder overloads pass the same
 * folder twice. Only the file types whose include flag is true are checked or reserved.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Rocks.ArrayFamilyByPath
{
    internal static class ExportNameConflictResolver
    {
        /// <summary>
        /// Counts names case-insensitively and returns each name seen more than once, in the
        /// spelling of its first occurrence, sorted; for "A", "a", "B" the result is just "A". A
        /// null sequence yields an empty list.
        /// </summary>
        public static List<string> FindDuplicates(IEnumerable<string> names)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (names != null)
            {
                foreach (string rawName in names)
                {
                    // Null entries are counted as the empty string, so two nulls report "" as a
                    // duplicate.
                    string name = rawName ?? string.Empty;
                    if (!counts.ContainsKey(name)) counts[name] = 0;
                    counts[name]++;
                }
            }

            List<string> duplicates = new List<string>();
            foreach (KeyValuePair<string, int> item in counts)
            {
                if (item.Value > 1) duplicates.Add(item.Key);
            }
            duplicates.Sort(StringComparer.OrdinalIgnoreCase);
            return duplicates;
        }

        public static string ChooseAvailableBaseName(
            string outputFolder,
            string requestedBaseName,
            bool includePdf,
            bool includeDwg,
            ISet<string> reservedPaths,
            Func<string, bool> fileExists)
        {
            return ChooseAvailableBaseName(
                outputFolder,
                outputFolder,
                requestedBaseName,
                includePdf,
                includeDwg,
                reservedPaths,
                fileExists);
        }

        public static string ChooseAvailableBaseName(
            string pdfOutputFolder,
            string dwgOutputFolder,
            string requestedBaseName,
            bool includePdf,
            bool includeDwg,
            ISet<string> reservedPaths,
            Func<string, bool> fileExists)
        {
            // Without a probe the real file system is checked; a caller can pass its own function
            // instead.
            if (fileExists == null) fileExists = File.Exists;
            string candidate = requestedBaseName;
            // Numbering starts at 2, so a first clash of "Plan" becomes "Plan (2)" and then "Plan
            // (3)". Each candidate is built from the requested name, not from the previous
            // candidate. The loop has no limit and runs until the name is free in every included
            // folder.
            int suffix = 2;
            while (HasConflict(pdfOutputFolder, dwgOutputFolder, candidate, includePdf, includeDwg, reservedPaths, fileExists))
            {
                candidate = requestedBaseName + " (" + suffix + ")";
                suffix++;
            }

            // Claiming the chosen paths here keeps a later call with the same set from picking
            // them again before the files are written.
            Reserve(pdfOutputFolder, dwgOutputFolder, candidate, includePdf, includeDwg, reservedPaths);
            return candidate;
        }

        public static void Reserve(string outputFolder, string baseName, bool includePdf, bool includeDwg, ISet<string> reservedPaths)
        {
            Reserve(outputFolder, outputFolder, baseName, includePdf, includeDwg, reservedPaths);
        }

        public static void Reserve(
            string pdfOutputFolder,
            string dwgOutputFolder,
            string baseName,
            bool includePdf,
            bool includeDwg,
            ISet<string> reservedPaths)
        {
            // With no set there is nothing to record, and conflict checks then rely on the file
            // probe alone.
            if (reservedPaths == null) return;
            if (includePdf) reservedPaths.Add(Path.Combine(pdfOutputFolder, baseName + ".pdf"));
            if (includeDwg) reservedPaths.Add(Path.Combine(dwgOutputFolder, baseName + ".dwg"));
        }

        private static bool HasConflict(
            string pdfOutputFolder,
            string dwgOutputFolder,
            string baseName,
            bool includePdf,
            bool includeDwg,
            ISet<string> reservedPaths,
            Func<string, bool> fileExists)
        {
            if (includePdf && PathConflicts(Path.Combine(pdfOutputFolder, baseName + ".pdf"), reservedPaths, fileExists)) return true;
            if (includeDwg && PathConflicts(Path.Combine(dwgOutputFolder, baseName + ".dwg"), reservedPaths, fileExists)) return true;
            return false;
        }

        private static bool PathConflicts(string path, ISet<string> reservedPaths, Func<string, bool> fileExists)
        {
            // Set membership uses whatever comparer the caller gave reservedPaths, so
            // case-insensitive matching needs a set built that way.
            return fileExists(path) || (reservedPaths != null && reservedPaths.Contains(path));
        }
    }
}
