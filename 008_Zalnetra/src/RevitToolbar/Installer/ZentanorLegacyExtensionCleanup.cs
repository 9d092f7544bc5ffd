/*
 * Finds the ZENTANORJalveLio and BRIVOTOProjectBrowser pyRevit extension folders under standard
 * and configured roots and retires them. Each folder is moved into the product's
 * legacy-extension-data archive, where its binary and asset files are deleted and all other files
 * stay. Retire records problems in LegacyCleanupResult.Pending instead of throwing, and each run
 * first retries deletion inside earlier archives, so an interrupted cleanup continues on the next
 * run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zalnetra.RevitToolbar.Installer {
internal static class ZentanorLegacyExtensionCleanup {
    /// <summary>
    /// Lazy: the redirect check and existence test run while the caller enumerates, so an exception
    /// from EnsureNotRedirected surfaces in the caller's foreach.
    /// </summary>
    internal static IEnumerable<string> Directories(IEnumerable<string> roots) {
        foreach (var r in roots.Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (var name in new[] { "ZENTANORJalveLio.extension", "BRIVOTOProjectBrowser.extension" })
            {
                var d = Path.Combine(r, name);
                LegacyTogetherCleanup.EnsureNotRedirected(d);
                if (Directory.Exists(d)) yield return d;
            }
    }
    // User extension roots, then the machine root, then every rooted
    // userextensions entry from the pyRevit configuration.
    internal static IList<string> SearchRoots() {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var roots = new List<string> {
            Path.Combine(appData, "pyRevit", "Extensions"),
            Path.Combine(appData, "pyRevit-Master", "extensions"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "pyRevit", "Extensions")
        };
        var config = Path.Combine(appData, "pyRevit", "pyRevit_config.ini");
        LegacyTogetherCleanup.EnsureNotRedirected(config);
        if (File.Exists(config))
            foreach (var line in File.ReadAllLines(config)) {
                var match = Regex.Match(line, @"^\s*userextensions\s*=\s*(.+)$", RegexOptions.IgnoreCase);
                if (!match.Success) continue;
                // Only quoted entries count; doubled backslashes collapse, e.g. 'C:\\Ext' becomes
                // C:\Ext, and relative paths are dropped.
                foreach (Match q in Regex.Matches(match.Groups[1].Value, @"[""']([^""']+)[""']")) {
                    var p = q.Groups[1].Value.Replace("\\\\", "\\");
                    if (Path.IsPathRooted(p)) roots.Add(Path.GetFullPath(p));
                }
            }
        return roots;
    }

    internal static void Retire(IEnumerable<string> roots, string productRoot, LegacyCleanupResult result, Func<bool> revitRunning, Action<string> log) {
        var dataRoot = Path.Combine(productRoot, "legacy-extension-data");
        LegacyTogetherCleanup.EnsureNotRedirected(dataRoot);
        // Archives from earlier runs are retried first; these prefixes match the names Retire
        // gives new archives.
        if (Directory.Exists(dataRoot))
            foreach (var archive in Directory.GetDirectories(dataRoot)) {
                var name = Path.GetFileName(archive);
                if (name.StartsWith("ZENTANORJalveLio.extension-", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("BRIVOTOProjectBrowser.extension-", StringComparison.OrdinalIgnoreCase))
                    try { RemoveArchivedBinaries(archive); }
                    catch (Exception ex) { result.Pending.Add("Archived custom-tool binaries: " + ex.Message); }
            }
        // Enumeration sits outside the per-extension catch, so an exception raised by Directories
        // ends Retire instead of becoming a pending item.
        foreach (var extension in Directories(roots)) {
            try {
                LegacyTogetherCleanup.EnsureTreeNotRedirected(extension);
                // While Revit runs, the folder stays in place and RequiresRevitClose is set; the
                // throw routes the message into Pending.
                if (revitRunning()) { result.RequiresRevitClose = true; throw new IOException("Old jalvelio files are retained for the running Revit session. Cleanup is deferred until Revit closes normally."); }
                var users = InstallerFileUsage.FindUsers(LegacyTogetherCleanup.Files(extension, "*.dll", SearchOption.AllDirectories)
                    .Concat(LegacyTogetherCleanup.Files(extension, "*.exe", SearchOption.AllDirectories)).ToList());
                if (users.Count != 0) throw new IOException("Old extension files are used by " + string.Join(", ", users.ToArray()) + ". Close the listed application normally, then retry.");
                // The UTC ticks suffix gives each archive a distinct name, e.g.
                // ZENTANORJalveLio.extension-638000000000000000, which still matches the archive
                // prefix check.
                var archive = Path.Combine(productRoot, "legacy-extension-data", Path.GetFileName(extension) + "-" + DateTime.UtcNow.Ticks);
                LegacyTogetherCleanup.EnsureNotRedirected(archive);
                Directory.CreateDirectory(Path.GetDirectoryName(archive));
                // Revit is checked again just before the move because it can start during the
                // file-use inspection.
                if (revitRunning()) { result.RequiresRevitClose = true; throw new IOException("Old extension cleanup was deferred because a Revit session started."); }
                Directory.Move(extension, archive);
                // If deletion fails here, the folder is already archived and the error goes to
                // Pending; the next run retries it through the archive loop.
                RemoveArchivedBinaries(archive);
                if (log != null) log("Retired old product extension; data preserved: " + extension);
            } catch (Exception ex) { result.Pending.Add("Old jalvelio extension: " + ex.Message); }
        }
    }

    private static void RemoveArchivedBinaries(string archive) {
        LegacyTogetherCleanup.EnsureTreeNotRedirected(archive);
        // Only these extensions are deleted; other files remain. Every candidate is checked for
        // holders before any deletion, but a failing delete stops the loop and leaves the rest,
        // and no directories are removed here.
        var binaries = new HashSet<string>(new[] { ".dll", ".exe", ".pdb", ".py", ".pyc", ".png", ".gif", ".ico", ".ttf", ".zip", ".cer" }, StringComparer.OrdinalIgnoreCase);
        var files = LegacyTogetherCleanup.Files(archive, "*", SearchOption.AllDirectories).Where(file => binaries.Contains(Path.GetExtension(file))).ToList();
        var users = InstallerFileUsage.FindUsers(files);
        if (users.Count != 0) throw new IOException("Archived files are still used by " + string.Join(", ", users.ToArray()) + ". Retry after closing the listed application normally.");
        foreach (var file in files) File.Delete(LegacyTogetherCleanup.ToIoPath(file));
    }
} // ZentanorLegacyExtensionCleanup
/// <summary>
/// Complete is true only when Pending is empty; Summary and NoticeText list every pending item, one
/// per line.
/// </summary>
internal sealed class LegacyCleanupResult {
    public readonly List<string> Messages = new List<string>();
    public readonly List<string> Pending = new List<string>();
    public bool RequiresRevitClose;
    public bool Complete { get { return Pending.Count == 0; } }
    public string Summary { get { return string.Join(Environment.NewLine, Pending.ToArray()); } }
    public string NoticeText { get {
        return "Installation completed successfully. The updated ZENTANOR loads the next time you open Revit.\r\n\r\nOld-file cleanup is deferred; your current session can continue.\r\n\r\n" + Summary + "\r\n\r\nYour device identity and settings were preserved."; } }
} // LegacyCleanupResult
// A process descriptor identified by ID, path and start time.
internal sealed class LegacyAgentProcess {
    public int Id;
    public string Path;
    public DateTime Started;
}

}
