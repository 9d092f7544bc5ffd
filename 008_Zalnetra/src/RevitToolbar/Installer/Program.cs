/*
 * Installs, updates and uninstalls a Revit add-in from a zip payload embedded in the executable,
 * either silently with an exit code or through a Windows Forms window. Main picks the mode from
 * the command-line switches. Install takes a session-wide mutex; InstallCore then checks that
 * nothing is blocked, extracts the payload into a package folder named from the version and
 * payload hash, and stages module and catalog packages through a clean-installation object. It
 * then writes one add-in manifest per Revit version from 2019 to 2026, commits, and runs legacy
 * cleanup. If a step throws before commit, FinishInstallationAttempt puts back the manifests saved
 * at the start. Progress reaches the caller through a thread-static callback that
 * InstallWithProgress sets and restores.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Security.Principal;
using System.IO.Compression;
using System.Windows.Forms;
using Microsoft.Win32;
using Zalnetra.QuasaLin.UnifiedInstaller;

namespace Zalnetra.RevitToolbar.Installer
{
    internal static partial class Program
    {
        private const string ProductName = "ZALNETRA Revit Toolbar";
        private const string WindowTitle = "ZENTANOR | ZALNETRA Revit Center";
        /// <summary>
        /// Besides labelling, this value forms the package folder name and is passed to
        /// Version.Parse for legacy cleanup, so it must stay a dotted numeric version.
        /// </summary>
        internal const string ProductVersion = "0.20.155";
        internal const bool IncludesTogether = false;
        private const bool TogetherSafetyHold = false;
        /// <summary>
        /// Resource names must match the embedded names exactly, because GetManifestResourceStream
        /// returns null on a mismatch. The payload readers below handle that null differently:
        /// false, "no-payload", or a failed readiness check.
        /// </summary>
        private const string PayloadResourceName = "ZalnetraInstaller.Payload.zip";
        private const string AnimationResourceName = "ZalnetraInstaller.Animation.gif";
        private const string PoweredByAnimationResourceName = "ZalnetraInstaller.PoweredByAnimation.gif";
        private const string IconResourceName = "ZalnetraInstaller.Icon.ico";
        private const string SansationResourceName = "ZalnetraInstaller.Sansation.ttf";
        private const string BrandingFontResourceName = "ZalnetraInstaller.Branding.ttf";
        private const string PublisherCertificateResourceName =
            "ZalnetraInstaller.Publisher.cer";
        private const string TogetherControllerTrustResourceName =
            "ZalnetraInstaller.TogetherControllerTrust.json";
        private const string InstalledInstallerName =
            "ZalnetraRevitToolbarInstaller.exe";
        private const string AddinFileName = "ZALNETRA.RevitToolbar.addin";
        private const string LegacySampleAddinFileName = "ROCKS.ArrayFamilyByPath.Sample.addin";
        internal const string TogetherAgentFileName = "ZENTANOR.Together.Agent.exe";
        internal const string TogetherAgentDirectoryName = "agent";
        private const string TogetherAgentRunValueName = "ZENTANOR Together Agent";
        internal const string TogetherShortcutFileName = "ZENTANOR Together.lnk";
        private const string PdfProExecutableName = "BRIVOTO.PdfPro.exe";
        private const string PdfProShortcutFileName = "BRIVOTO PDF Pro.lnk";
        private const string PdfProApplicationRegistryPath =
            @"Software\Classes\Applications\BRIVOTO.PdfPro.exe";
        private const string PdfProProgId = "BRIVOTO.PdfPro.Document";
        private const string TogetherFirewallInboundRuleName =
            "ZENTANOR Together Agent - LAN Inbound";
        private const string TogetherFirewallOutboundRuleName =
            "ZENTANOR Together Agent - LAN Outbound";
        private const string ConfigureTogetherEnvironmentArgument =
            "/configure-together-environment";
        private const string RemoveTogetherEnvironmentArgument =
            "/remove-together-environment";
        private const string WindowsRunRegistryPath =
            @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const int TogetherEnrollmentSchemaVersion = 3;
        /// <summary>
        /// Inclusive range shared by every per-version loop, giving 8 versions. The manifest
        /// progress formula in InstallCore divides by this count.
        /// </summary>
        private const int FirstRevitVersion = 2019;
        private const int LastRevitVersion = 2026;
        private const string DeferredCleanupRunKey =
            @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
        private const string DeferredCleanupRunName = "ZENTANOR Deferred Cleanup";
        /// <summary>
        /// Result of the most recent install's legacy cleanup. Main reads it after a silent install
        /// to return exit code 2 when cleanup is incomplete.
        /// </summary>
        private static LegacyCleanupResult legacyCleanup;
        private static PrivateFontCollection buttonFonts;
        private static FontFamily buttonFontFamily;
        private static PrivateFontCollection brandingFonts;
        private static FontFamily brandingFontFamily;
        /// <summary>
        /// Thread-static, so the callback is seen only on the thread that set it.
        /// InstallWithProgress must therefore call Install on that same thread.
        /// </summary>
        [ThreadStatic]
        private static Action<int, string> installationProgress;

        [STAThread]
        private static int Main(string[] args)
        {
            ZentanorModularBundleInstaller.EnableLongPaths();
            // Helper mode with no UI: any exception from the cleanup worker becomes exit code 1.
            if (HasArg(args, "/cleanup-after-revit-exit"))
            {
                try { return RunDeferredCleanupWorker(); }
                catch { return 1; }
            }
            // Passes the argument that follows the switch, or an empty string when the switch is
            // last.
            if (HasArg(args, "/cleanup-legacy-together-firewall"))
            {
                return WindowsLegacyCleanupEnvironment.RunFirewallHelper(
                    GetArgumentValue(args, "/cleanup-legacy-together-firewall"));
            }
            // Any of the four spellings counts, and HasArg compares them case-insensitively.
            bool silent = HasArg(args, "/silent") || HasArg(args, "-silent") ||
                HasArg(args, "/quiet") || HasArg(args, "-quiet");
            bool uninstall = HasArg(args, "/uninstall") || HasArg(args, "-uninstall");
            if (silent)
            {
                try
                {
                    if (uninstall) Uninstall(null);
                    else
                    {
                        // Polls every 500 ms, with no time limit, until no Revit process is left,
                        // so an unattended install waits rather than fails.
                        WaitForQuietInstallation(
                            IsRevitRunning,
                            () => Thread.Sleep(500));
                        Install(null);
                    }
                    // Exit codes: 0 means success, 2 means the install finished with legacy
                    // cleanup still pending, and 1 means any exception.
                    return legacyCleanup != null && !legacyCleanup.Complete ? 2 : 0;
                }
                catch { return 1; }
            }
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            // The window reports its own outcome, so the interactive path returns 0 either way.
            System.Windows.Forms.Application.Run(new InstallerForm(uninstall));
            return 0;
        }

        public static void Install(Action<string> log, bool trustPublisherCertificate = false)
        {
            Install(log, trustPublisherCertificate, null);
        }

        public static TogetherEnrollmentOutcome Install(
            Action<string> log, bool trustPublisherCertificate,
            TogetherEnrollmentOptions togetherOptions)
        {
            // The Local\ prefix scopes the mutex to the current session. WaitOne(0) does not wait,
            // so a second concurrent install fails at once instead of queuing.
            using (Mutex mutex = new Mutex(false, @"Local\ZALNETRA.ZENTANOR.CleanInstallation"))
            {
                bool locked = false;
                try
                {
                    // An abandoned mutex means the previous owner exited without releasing it. The
                    // wait still grants ownership, so it counts as acquired.
                    try { locked = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { locked = true; }
                    if (!locked)
                        throw new IOException(
                            "Another ZENTANOR installation is in progress.");
                    return InstallCore(log, trustPublisherCertificate,
                        togetherOptions);
                }
                finally
                {
                    // Release only when owned, since ReleaseMutex on a mutex this thread does not
                    // hold throws.
                    if (locked) mutex.ReleaseMutex();
                }
            }
        }

        private static TogetherEnrollmentOutcome InstallCore(Action<string> log,
            bool trustPublisherCertificate, TogetherEnrollmentOptions togetherOptions)
        {
            // Readiness is checked before anything is written, so a blocked install leaves the
            // disk untouched. Message and detail are joined into the exception text.
            InstallationReadiness readiness = CheckInstallationReadiness();
            if (!readiness.CanInstall)
                throw new IOException(readiness.Message + "\r\n" + readiness.Detail);
            // The callback is read once here, so all later progress in this call goes to the same
            // target.
            Action<int, string> progress = installationProgress;
            ReportProgress(progress, 0, "Preparing installation");
            // The package folder is installRoot\packages\<version>-<first 12 hex chars of the
            // payload hash>, so a different payload gets its own folder.
            string installRoot = GetInstallRoot();
            string packageRoot = GetPackageRoot(installRoot);
            Log(log, "Installing to: " + installRoot);
            Log(log, "Package folder: " + packageRoot);
            ZentanorModularBundleInstaller.EnsureOrdinaryPath(installRoot);
            ZentanorModularBundleInstaller.EnsureOrdinaryPath(packageRoot);
            ZentanorModularBundleInstaller.CreateOrdinaryDirectory(installRoot);
            ZentanorModularBundleInstaller.CreateOrdinaryDirectory(packageRoot);
            if (trustPublisherCertificate)
                InstallPublisherCertificate(log);
            ReportProgress(progress, 4, "Preparing package");
            // The payload is extracted before the PDF component is validated, and validation reads
            // from the extracted PdfPro folder.
            ExtractPayload(packageRoot, log);
            ReportProgress(progress, 31, "Checking application components");
            ValidatePdfProComponent(Path.Combine(packageRoot, "PdfPro"));
            // Snapshot of each version's current manifest bytes, with null where none exists,
            // taken before any change. Keys compare case-insensitively, as Windows paths do.
            // FinishInstallationAttempt uses the snapshot to roll back.
            Dictionary<string, byte[]> savedRegistrations =
                new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            for (int revitVersion = FirstRevitVersion; revitVersion <= LastRevitVersion; revitVersion++)
            {
                string manifestPath = Path.Combine(
                    GetRevitAddinDir(revitVersion), AddinFileName);
                // The redirect check runs before the read, so a manifest path that fails it aborts
                // the install before anything is staged.
                LegacyTogetherCleanup.EnsureNotRedirected(manifestPath);
                savedRegistrations[manifestPath] = File.Exists(manifestPath) ?
                    File.ReadAllBytes(manifestPath) : null;
            }
            string localRoot = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "ZALNETRA", "ZENTANOR");
            // RequireRevitClosed is handed to the clean-installation object as a callback that it
            // can call between its own steps.
            var clean = new ZentanorCleanInstallation(localRoot,
                RequireRevitClosed);
            Exception installationFailure = null;
            // The try starts only after the snapshot and the clean object exist, so the finally
            // block always has both.
            try
            {
            // Stages each version's door-and-window views package from the extracted payload into
            // the per-user LiveRibbon packages folder, one folder per year.
            for (int rv = FirstRevitVersion; rv <= LastRevitVersion; rv++)
            {
                string versionText = rv.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
                clean.Openings(Path.Combine(packageRoot, "live-ribbon",
                        "packages", versionText, "door-window-views"),
                    Path.Combine(Environment.GetFolderPath(
                            Environment.SpecialFolder.LocalApplicationData),
                        "ZALNETRA", "ZENTANOR", "LiveRibbon", "packages",
                        versionText, "door-window-views"), rv);
            }
            Log(log, "Create Openings Views: verified versioned Revit 2019-2026 packages staged before catalog activation.");
            // The expected hash is the same constant that ReadIncomingCatalogHashes checks against
            // the payload's bundle manifest. Changing the payload means updating both places
            // together.
            clean.Modules(Path.Combine(packageRoot, "module-platform"),
                Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    "ZALNETRA", "ZENTANOR", "ModulePlatform-20261017"),
                "4748E595D20A4C1DE010FBB27CB175E8618B24E1B71ABA03125FFEF14E7EB2EA",
                ProductVersion);
            Log(log, "Separated ZENTANOR module packages verified and staged. Core activation requires a Revit restart.");
            // The same module-platform source is staged again into the unversioned ModulePlatform
            // folder, with the same pinned hash and version.
            clean.LegacyModules(Path.Combine(packageRoot, "module-platform"),
                Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    "ZALNETRA", "ZENTANOR", "ModulePlatform"),
                "4748E595D20A4C1DE010FBB27CB175E8618B24E1B71ABA03125FFEF14E7EB2EA",
                ProductVersion);
            clean.ComponentCache(Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "ZALNETRA", "ZENTANOR", "ComponentCache"));
            clean.LegacyRibbonCatalogs(Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "ZALNETRA", "ZENTANOR", "LiveRibbon"));
            ReportProgress(progress, 83, "Installing Revit ribbon resources");
            ReportProgress(progress, 85, "Registering ZENTANOR components");

            CopyInstallerForFutureUninstall(installRoot, log);
            RegisterPdfPro(packageRoot, log);
            TogetherEnrollmentOutcome togetherOutcome =
                TogetherEnrollmentOutcome.NotRequested();

            int installedCount = 0;
            // Revit is checked again right before the manifests are written, because it may have
            // started since the readiness check.
            RequireRevitClosed();
            for (int rv = FirstRevitVersion; rv <= LastRevitVersion; rv++)
            {
                string versionDll = GetVersionDllPath(packageRoot, rv);
                // A version without a DLL in this package is logged and skipped, not treated as an
                // error, and it does not add to installedCount.
                if (!File.Exists(versionDll))
                {
                    Log(log, "Revit " + rv + ": no DLL in this package, skipped.");
                    continue;
                }

                // The legacy sample manifest is removed only after the new manifest is written, so
                // that version always has a registration at hand.
                string manifestPath = WriteAddinManifest(rv, versionDll);
                RemoveLegacySampleManifest(rv);
                VerifyAddinManifest(manifestPath, versionDll);
                installedCount++;
                Log(log, "Revit " + rv + ": manifest verified at " + manifestPath);
                // Maps the manifest phase onto 88–95 with integer division. For 2019, 88 + 7*1/8 =
                // 88; for 2022, 88 + 28/8 = 91; for 2026, 88 + 56/8 = 95.
                ReportProgress(progress, 88 +
                    7 * (rv - FirstRevitVersion + 1) /
                    (LastRevitVersion - FirstRevitVersion + 1),
                    "Registering supported Revit versions");
            }
            ReportProgress(progress, 96, "Finalizing installation");
            RegisterUninstaller(installRoot);
            // After Commit, IsCommitted is expected to be true, and FinishInstallationAttempt then
            // skips manifest rollback even if a later step throws.
            clean.Commit();
            // Legacy cleanup runs only after commit, with the install root, the per-user Together
            // folder and the Start menu Programs folder.
            legacyCleanup = new LegacyTogetherCleanup(
                installRoot,
                Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    "ZENTANOR", "Together"),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                new WindowsLegacyCleanupEnvironment(installRoot),
                Version.Parse(ProductVersion)).Run(log);
            // Run may return null; an empty result is put in its place so the steps below can read
            // Complete and Pending.
            if (legacyCleanup == null) legacyCleanup = new LegacyCleanupResult();
            ZentanorLegacyExtensionCleanup.Retire(ZentanorLegacyExtensionCleanup.SearchRoots(),
                installRoot, legacyCleanup,
                () => Process.GetProcessesByName("Revit").Length > 0, log);
            // Obsolete package folders are removed only when legacy cleanup reported full
            // completion.
            if (legacyCleanup.Complete)
                CleanupObsoletePackages(installRoot, packageRoot, log);
            // Second verification pass after cleanup, so that cleanup is checked not to have
            // changed any manifest written above.
            for (int rv = FirstRevitVersion; rv <= LastRevitVersion; rv++)
            {
                string versionDll = GetVersionDllPath(packageRoot, rv);
                if (File.Exists(versionDll))
                    VerifyAddinManifest(Path.Combine(GetRevitAddinDir(rv),
                        AddinFileName), versionDll);
            }
            // Incomplete cleanup is scheduled to run later. If scheduling fails, the reason is
            // added to Pending instead of failing an install that has already committed.
            if (legacyCleanup != null && !legacyCleanup.Complete)
            {
                try
                {
                    ScheduleDeferredCleanup(installRoot, log);
                }
                catch (Exception exception)
                {
                    legacyCleanup.Pending.Add("Automatic cleanup could not be scheduled: " +
                        exception.Message);
                }
            }
            ReportProgress(progress, 100,
                legacyCleanup != null && !legacyCleanup.Complete ?
                    "Installation complete - cleanup deferred" :
                    "Installation complete");

            Log(log, "Installed manifests for " + installedCount + " Revit version(s).");
            Log(log, "The updated native core will load the next time you open Revit. No Revit process was closed.");
            return togetherOutcome;
            }
            catch (Exception exception)
            {
                // The failure is recorded for the finally block. A bare throw keeps the original
                // stack trace.
                installationFailure = exception;
                throw;
            }
            finally
            {
                // Runs on success and on failure: rollback when needed, then disposal of the
                // clean-installation object.
                FinishInstallationAttempt(clean, savedRegistrations,
                    RequireRevitClosed, installationFailure);
            }
        }

        /// <summary>
        /// Rolls back manifests only when the install failed before commit. Each manifest is
        /// restored on its own, so one failure does not stop the rest. Disposal is always
        /// attempted. If nothing failed, it returns and any original exception keeps propagating.
        /// Otherwise an AggregateException replaces it, with the original first among the inner
        /// exceptions.
        /// </summary>
        private static void FinishInstallationAttempt(ZentanorCleanInstallation clean,
            Dictionary<string, byte[]> savedManifests,
            Action requireRevitClosed, Exception installationFailure)
        {
            List<Exception> failures = new List<Exception>();
            bool committed = clean.IsCommitted;
            if (installationFailure != null && !committed)
            {
                foreach (KeyValuePair<string, byte[]> registration in savedManifests)
                {
                    try
                    {
                        // Revit is checked before each restore, so a Revit start during rollback
                        // stops that file's restore and records it as a failure.
                        requireRevitClosed();
                        LegacyTogetherCleanup.EnsureNotRedirected(registration.Key);
                        // A null snapshot means no manifest existed before, so restoring means
                        // deleting whatever the install created.
                        if (registration.Value == null)
                        {
                            if (File.Exists(registration.Key))
                                File.Delete(registration.Key);
                        }
                        else
                        {
                            File.WriteAllBytes(registration.Key, registration.Value);
                        }
                    }
                    catch (Exception exception)
                    {
                        failures.Add(new IOException(
                            "ZENTANOR registration restoration failed: " +
                            registration.Key, exception));
                    }
                }
            }
            try { clean.Dispose(); }
            catch (Exception exception)
            {
                failures.Add(new IOException(
                    "ZENTANOR runtime restoration or cleanup failed. Retained transaction folders must be recovered by this installer.",
                    exception));
            }
            // No secondary failures: return normally, so an exception rethrown by InstallCore
            // keeps propagating unchanged.
            if (failures.Count == 0) return;
            // The original failure goes first so the caller sees the root cause before the
            // restoration errors.
            if (installationFailure != null) failures.Insert(0, installationFailure);
            throw new AggregateException(
                "ZENTANOR installation could not finish. All independent restoration steps were attempted. Resolve the reported file conflicts and run this installer again.",
                failures);
        }

        /// <summary>
        /// Any exception during the check becomes a readiness result that carries only a message
        /// and detail, and CanInstall is left unset.
        /// </summary>
        private static InstallationReadiness CheckInstallationReadiness()
        {
            try { return ReadInstallationReadiness(); }
            catch (Exception exception)
            {
                return new InstallationReadiness
                {
                    Message = "Installation readiness could not be verified",
                    Detail = exception.Message
                };
            }
        }

        /// <summary>
        /// Builds the files the install will replace and asks whether any of them is locked. Files
        /// already holding the incoming content are left out.
        /// </summary>
        private static InstallationReadiness ReadInstallationReadiness()
        {
            if (IsRevitRunning()) return RevitCloseRequired();
            List<string> targets = new List<string>();
            // Expected hashes come from the payload's own bundle manifest, keyed by forward-slash
            // relative path.
            Dictionary<string, string> activeCatalogs = ReadIncomingCatalogHashes();
            for (int year = FirstRevitVersion; year <= LastRevitVersion; year++)
            {
                // Only versions whose DLL is in the payload add targets, since other versions are
                // not written.
                if (!PayloadContainsVersion(year)) continue;
                targets.Add(Path.Combine(GetRevitAddinDir(year), AddinFileName));
                // Each version adds its manifest plus 4 catalog files, 2 channels by 2 suffixes.
                // For 2020, one relative key is "Revit2020/Review/native.catalog.v1.txt.envelope".
                foreach (string channel in new[] { "Review", "Production" })
                foreach (string suffix in new[] { string.Empty, ".envelope" })
                {
                    string path = Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.LocalApplicationData),
                        "ZALNETRA", "ZENTANOR", "ModulePlatform-20261017",
                        "Revit" + year, channel, "native.catalog.v1.txt") + suffix;
                    string relative = "Revit" + year + "/" + channel +
                        "/native.catalog.v1.txt" + suffix;
                    LegacyTogetherCleanup.EnsureNotRedirected(path);
                    bool accepted = false;
                    try
                    {
                        // A file counts as already installed only if it exists and its hash equals
                        // the manifest entry. A key absent from the manifest throws
                        // KeyNotFoundException, which escapes this catch and ends in
                        // CheckInstallationReadiness.
                        accepted = File.Exists(path) &&
                            ComputeFileSha256(path) ==
                            activeCatalogs[relative];
                    }
                    catch (IOException) { }
                    // Files not accepted stay as targets, so a lock on a file that already holds
                    // the incoming content does not block the install.
                    if (!accepted) targets.Add(path);
                }
            }
            return InspectSideBySideInstallation(targets,
                InstallerFileUsage.RevitUsesFiles, IsRevitRunning);
        }

        /// <summary>
        /// Checks Revit first, then file locks. The delegates let the Revit checks be supplied from
        /// outside.
        /// </summary>
        internal static InstallationReadiness InspectSideBySideInstallation(
            IList<string> targets,
            Func<IList<string>, bool> revitUsesFiles,
            Func<bool> revitRunning)
        {
            if (revitRunning()) return RevitCloseRequired();
            return InspectInstallationTargets(targets,
                revitUsesFiles);
        }

        private static InstallationReadiness RevitCloseRequired()
        {
            return new InstallationReadiness
            {
                CanInstall = false,
                RequiresRevitClose = true,
                NeedsAttention = true,
                Message = "You need to close Revit Before Installing",
                Detail = "Save your work and close Revit normally. Setup replaces ZENTANOR and its tools and removes old runtime files together."
            };
        }

        /// <summary>
        /// Each Process object from GetProcessesByName is disposed, so repeated polling does not
        /// keep handles open.
        /// </summary>
        private static bool IsRevitRunning()
        {
            Process[] processes = Process.GetProcessesByName("Revit");
            try { return processes.Length > 0; }
            finally
            {
                foreach (Process process in processes) process.Dispose();
            }
        }

        private static void RequireRevitClosed()
        {
            if (IsRevitRunning())
                throw new IOException("You need to close Revit Before Installing");
        }

        /// <summary>
        /// Loops for as long as the predicate is true, with no timeout. The caller decides how long
        /// each wait lasts.
        /// </summary>
        internal static void WaitForQuietInstallation(Func<bool> revitRunning,
            Action wait)
        {
            while (revitRunning()) wait();
        }

        /// <summary>
        /// Reads the payload's bundle manifest, checks its size and pinned SHA-256 before parsing
        /// it, and returns only the native catalog and envelope entries mapped to their hashes.
        /// </summary>
        private static Dictionary<string, string> ReadIncomingCatalogHashes()
        {
            using (Stream payload = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(PayloadResourceName))
            using (ZipArchive archive = new ZipArchive(payload,
                ZipArchiveMode.Read))
            {
                ZipArchiveEntry manifestEntry = archive.GetEntry(
                    "module-platform/bundle-manifest.json");
                // Entries of zero length or over 8 MiB are rejected before being read into memory.
                if (manifestEntry == null || manifestEntry.Length < 1 ||
                    manifestEntry.Length > 8L * 1024 * 1024)
                    throw new InvalidDataException(
                        "Module inventory is missing or invalid.");
                byte[] manifestBytes;
                using (Stream source = manifestEntry.Open())
                using (MemoryStream destination = new MemoryStream())
                {
                    source.CopyTo(destination);
                    manifestBytes = destination.ToArray();
                }
                using (SHA256 sha = SHA256.Create())
                {
                    // BitConverter.ToString gives uppercase hex with dashes. Removing the dashes
                    // gives the 64-character uppercase form that the constant uses.
                    if (BitConverter.ToString(sha.ComputeHash(manifestBytes))
                            .Replace("-", string.Empty) !=
                        "4748E595D20A4C1DE010FBB27CB175E8618B24E1B71ABA03125FFEF14E7EB2EA")
                        throw new InvalidDataException(
                            "Module inventory integrity check failed.");
                }
                // Deserialization runs only after the hash matched, on the exact bytes that were
                // hashed.
                ZentanorModularBundleManifest manifest;
                using (MemoryStream json = new MemoryStream(manifestBytes))
                    manifest = (ZentanorModularBundleManifest)new
                        DataContractJsonSerializer(
                            typeof(ZentanorModularBundleManifest)).ReadObject(json);
                Dictionary<string, string> expected =
                    new Dictionary<string, string>(StringComparer.Ordinal);
                // Dictionary.Add throws on a duplicate path, so a manifest listing the same
                // catalog twice fails here.
                foreach (ZentanorModularBundleFile file in manifest.Files)
                {
                    if (file.Path.EndsWith("/native.catalog.v1.txt",
                            StringComparison.Ordinal) ||
                        file.Path.EndsWith(
                            "/native.catalog.v1.txt.envelope",
                            StringComparison.Ordinal))
                        expected.Add(file.Path, file.Sha256);
                }
                return expected;
            }
        }

        /// <summary>
        /// Returns a ready result when no existing target is locked. Otherwise it lists the blocked
        /// paths and picks the message from whether Revit uses them. Any exception becomes a
        /// readiness result that carries only a message and detail.
        /// </summary>
        internal static InstallationReadiness InspectInstallationTargets(
            IList<string> targets, Func<IList<string>, bool> revitUsesFiles)
        {
            List<string> blocked = new List<string>();
            try
            {
                foreach (string target in targets)
                {
                    LegacyTogetherCleanup.EnsureNotRedirected(target);
                    // Targets that do not exist yet never block, since there is nothing to
                    // replace.
                    if (File.Exists(target) &&
                        InstallerFileUsage.IsReplacementBlocked(target))
                        blocked.Add(target);
                }
                if (blocked.Count == 0)
                    return new InstallationReadiness
                    {
                        CanInstall = true,
                        Message = "Ready to install ZENTANOR and its tools",
                        Detail = string.Empty
                    };
                // The question of whether Revit uses the files is asked only for blocked files,
                // and it only chooses the wording; CanInstall is not set in this case.
                bool revitUsesTarget = revitUsesFiles(blocked);
                return new InstallationReadiness
                {
                    RequiresRevitClose = revitUsesTarget,
                    Message = revitUsesTarget ?
                        "You need to close Revit Before Installing" :
                        "Installation is blocked by another application",
                    Detail = string.Join(Environment.NewLine, blocked.ToArray())
                };
            }
            catch (Exception exception)
            {
                return new InstallationReadiness
                {
                    Message = "Installation readiness could not be verified",
                    Detail = exception.Message
                };
            }
        }

        /// <summary>
        /// Installs with a progress callback, saving both the thread-static callback and the module
        /// installer's callback and restoring them in finally, even when Install throws.
        /// </summary>
        private static TogetherEnrollmentOutcome InstallWithProgress(Action<string> log,
            bool trustPublisherCertificate, TogetherEnrollmentOptions togetherOptions,
            Action<int, string> progress)
        {
            Action<int, string> previousProgress = installationProgress;
            Action<int, string> previousModuleProgress =
                ZentanorModularBundleInstaller.ProgressCallback;
            installationProgress = progress;
            if (progress == null)
            {
                ZentanorModularBundleInstaller.ProgressCallback = null;
            }
            else
            {
                // Module progress from 0 to 100 is mapped onto 32–82. For example, 50 becomes 32 +
                // 2500/100 = 57, and 100 becomes 82.
                ZentanorModularBundleInstaller.ProgressCallback = delegate (int value, string status)
                {
                    ReportProgress(progress, 32 + value * 50 / 100, status);
                };
            }
            try
            {
                return Install(log, trustPublisherCertificate, togetherOptions);
            }
            finally
            {
                installationProgress = previousProgress;
                ZentanorModularBundleInstaller.ProgressCallback = previousModuleProgress;
            }
        }

        /// <summary>
        /// Clamps the value to 0–100 and swallows exceptions from the callback, so a UI error
        /// cannot abort the install.
        /// </summary>
        private static void ReportProgress(Action<int, string> progress, int value, string status)
        {
            if (progress == null) return;
            try { progress(Math.Max(0, Math.Min(100, value)), status); }
            catch { }
        }

        /// <summary>
        /// Stages the Revit 2020 live-ribbon bundle against a pinned manifest hash, using the
        /// channel chosen from the user's registry setting.
        /// </summary>
        private static void InstallLiveRibbonBundle(string packageRoot, Action<string> log)
        {
            // The default is stable. Only an UpdateChannel value of "beta", trimmed and
            // case-insensitive, selects beta; a missing key or value keeps stable.
            string channel = "stable";
            using (RegistryKey root = Registry.CurrentUser.OpenSubKey(
                @"Software\ZALNETRA\RevitTools", false))
            {
                string requested = root == null ? null :
                    root.GetValue("UpdateChannel") as string;
                if (string.Equals((requested ?? string.Empty).Trim(), "beta",
                    StringComparison.OrdinalIgnoreCase)) channel = "beta";
            }
            string payloadRoot = Path.Combine(packageRoot, "live-ribbon");
            LiveRibbonStageResult result = LiveRibbonBundleInstaller.Stage(
                new LiveRibbonStageRequest
                {
                    BundleRoot = payloadRoot,
                    SignedCatalogPath = Path.Combine(payloadRoot,
                        "catalogs", "2020", channel, "ribbon.catalog.xml"),
                    DestinationRoot = Path.Combine(Environment.GetFolderPath(
                            Environment.SpecialFolder.LocalApplicationData),
                        "ZALNETRA", "ZENTANOR", "LiveRibbon"),
                    ExpectedManifestSha256 =
                        "CD21B6E23AC44473CC17A442A68BBDADCEFA84D71C1A7E34E6C85ED66430E3F6",
                    Channel = channel,
                    RevitYear = 2020,
                    InstalledCoreVersion = ProductVersion,
                    AllowFreshCatalog = true
                });
            Log(log, "Create Openings Views compatibility package: verified Revit 2020 package and " +
                channel + " ribbon catalog.");
            // Logged only when staging reports that a previous catalog was kept.
            if (!string.IsNullOrEmpty(result.PreviousCatalogPath))
                Log(log, "Previous ribbon catalog retained: " + result.PreviousCatalogPath);
        }

        /// <summary>
        /// Removes the deferred cleanup entry, the PDF registration, the manifests for every
        /// version, the uninstaller registration and the installed files, in that order, without
        /// the install mutex or a Revit check.
        /// </summary>
        public static void Uninstall(Action<string> log)
        {
            CancelDeferredCleanup(GetInstallRoot());
            UnregisterPdfPro(log);
            // Both the current manifest and the legacy sample manifest are deleted for every
            // version in range, whether or not they were installed.
            for (int rv = FirstRevitVersion; rv <= LastRevitVersion; rv++)
            {
                string revitDir = GetRevitAddinDir(rv);
                TryDeleteFile(Path.Combine(revitDir, AddinFileName));
                TryDeleteFile(Path.Combine(revitDir, LegacySampleAddinFileName));
                Log(log, "Revit " + rv + ": manifest removed if present.");
            }

            UnregisterUninstaller();

            TryDeleteInstalledFiles(GetInstallRoot(), log);
            Log(log, "ZALNETRA Revit Toolbar was uninstalled.");
        }

        /// <summary>
        /// The stream is left open because Image.FromStream needs it for the image's lifetime. A
        /// missing resource returns null.
        /// </summary>
        public static Image LoadAnimation()
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(AnimationResourceName);
            if (stream != null) return Image.FromStream(stream);
            return null;
        }

        public static Image LoadPoweredByAnimation()
        {
            Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(PoweredByAnimationResourceName);
            if (stream != null) return Image.FromStream(stream);
            return null;
        }

        public static Icon LoadInstallerIcon()
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(IconResourceName);
            if (stream == null) return null;
            return new Icon(stream);
        }

        /// <summary>
        /// Per-user location under LocalAppData, so the install needs no machine-wide write access.
        /// </summary>
        public static string GetInstallRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZALNETRA", "RevitToolbar");
        }

        /// <summary>
        /// One line per year, for example "Revit 2022 detected, package ready". Detection only
        /// checks whether a folder exists under the default Program Files path.
        /// </summary>
        public static string GetVersionSummary()
        {
            StringBuilder sb = new StringBuilder();
            string installRoot = GetInstallRoot();
            for (int year = FirstRevitVersion; year <= LastRevitVersion; year++)
            {
                bool detected = Directory.Exists(Path.Combine(@"C:\Program Files\Autodesk", "Revit " + year));
                bool packaged = HasInstalledVersion(installRoot, year) || PayloadContainsVersion(year);
                if (sb.Length > 0) sb.AppendLine();
                sb.Append("Revit ");
                sb.Append(year);
                sb.Append(detected ? " detected" : " not detected");
                sb.Append(packaged ? ", package ready" : ", package slot only");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Opens and scans the embedded zip on each call. Backslashes become slashes and the
        /// comparison ignores case, so either separator style in the archive matches.
        /// </summary>
        private static bool PayloadContainsVersion(int revitVersion)
        {
            Stream payload = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(PayloadResourceName);
            if (payload == null) return false;
            string expected = "versions/" + revitVersion +
                "/Zalnetra.RevitToolbar.dll";
            using (payload)
            using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string entryName = entry.FullName.Replace('\\', '/');
                    if (string.Equals(entryName, expected,
                        StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks for the version DLL under the install root first, then under each subfolder of
        /// packages.
        /// </summary>
        private static bool HasInstalledVersion(string installRoot, int revitVersion)
        {
            string path = GetVersionDllPath(installRoot, revitVersion);
            if (File.Exists(path)) return true;
            string packagesRoot = Path.Combine(installRoot, "packages");
            if (!Directory.Exists(packagesRoot)) return false;
            foreach (string packageDir in Directory.GetDirectories(packagesRoot))
            {
                if (File.Exists(GetVersionDllPath(packageDir, revitVersion)))
                    return true;
            }
            return false;
        }

        private static string GetPackageRoot(string installRoot)
        {
            return Path.Combine(installRoot, "packages", GetPackageId());
        }

        /// <summary>
        /// For example "0.20.155-" plus 12 lowercase hex characters. Without a payload,
        /// "no-payload" is shorter than 12 and is kept whole, giving "0.20.155-no-payload".
        /// </summary>
        private static string GetPackageId()
        {
            string hash = GetPayloadHash();
            if (hash.Length > 12) hash = hash.Substring(0, 12);
            return ProductVersion + "-" + hash;
        }

        /// <summary>
        /// Lowercase hex via "x2", unlike the uppercase form checked in ReadIncomingCatalogHashes.
        /// </summary>
        private static string GetPayloadHash()
        {
            Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(PayloadResourceName);
            if (stream == null) return "no-payload";
            using (stream)
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Exact whole-argument match that ignores case. A null array counts as no switches.
        /// </summary>
        private static bool HasArg(string[] args, string value)
        {
            if (args == null) return false;
            for (int i = 0; i < args.Length; i++)
                if (string.Equals(args[i], value, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Stops one before the end, so a switch given as the last argument with no value yields an
        /// empty string.
        /// </summary>
        private static string GetArgumentValue(string[] args, string name)
        {
            if (args == null) return string.Empty;
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                    return args[i + 1] ?? string.Empty;
            return string.Empty;
        }

    }
}
