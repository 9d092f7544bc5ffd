/*
 * Carries out the Windows side of installing and removing the Revit toolbar for the current
 * account: it unpacks the embedded zip payload, writes and byte-checks Revit add-in manifests,
 * trusts the publisher certificate, registers PDF Pro and the uninstaller entry, and schedules a
 * cleanup for a later sign-in. Most file writes and deletes first pass through
 * LegacyTogetherCleanup.EnsureNotRedirected, so a link or junction on the path makes the step
 * throw instead of touching another location. The deferred worker waits for Revit, runs the legacy
 * cleanups into the shared legacyCleanup result, then either schedules itself again or removes
 * obsolete packages. Every message goes through Log, which appends to a log file in the temporary
 * folder and then to the caller's callback when one is given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Zalnetra.QuasaLin.UnifiedInstaller;

namespace Zalnetra.RevitToolbar.Installer
{
    /// <summary>
    /// The setup steps InstallCore and Uninstall run: payload, add-in manifests, registrations,
    /// deferred cleanup, and the small file and log helpers they share.
    /// </summary>
    internal static partial class Program
    {
        /// <summary>
        /// The per-user uninstall key: RegisterUninstaller writes it, ReadInstalledVersion reads
        /// its DisplayVersion, and UnregisterUninstaller deletes it. Because the name is fixed, a
        /// new install overwrites the same entry rather than adding a second one.
        /// </summary>
        private const string UninstallRegistryPath =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZALNETRA.RevitToolbar";
        /// <summary>
        /// Written as FullClassName in every add-in manifest; Revit loads this class from the
        /// assembly the manifest names.
        /// </summary>
        private const string PlatformApplicationClass =
            "Zalnetra.QuasaLin.ModuleHost.Native.ZentanorModulePlatformApplication";
        /// <summary>
        /// Written as the manifest's AddInId. Because it never changes, the manifest text is the
        /// same on every run, and VerifyAddinManifest depends on that.
        /// </summary>
        private const string PlatformAddInId = "5C0C2F52-7E0B-4C34-9D8A-0F2B8C1E6A71";
        private const string NotAdministratorError = "not-administrator";
        private const string RelaunchRevitMessage =
            "Open Revit again to load the change; no Revit process was closed.";
        private static readonly string issueStart = new string('=', 40);
        private static readonly string issueFinish = new string('-', 40);
        private static readonly string issueEnd = new string('=', 40);

        /// <summary>
        /// Run once from an elevated PowerShell to finish Together's Windows setup.
        /// </summary>
        private static string PendingFixCommand
        {
            get
            {
                // The call operator & with the path in single quotes lets PowerShell run an
                // installer path that contains spaces; the argument follows after it, unquoted.
                return "& '" + Path.Combine(GetInstallRoot(), InstalledInstallerName) + "' " +
                    ConfigureTogetherEnvironmentArgument;
            }
        }

        /// <summary>
        /// The platform assembly of one Revit version inside a package (or install) root.
        /// </summary>
        private static string GetVersionDllPath(string root, int revitVersion)
        {
            // Example: root C:\P and version 2024 give
            // C:\P\versions\2024\Zalnetra.RevitToolbar.dll. InvariantCulture keeps the folder name
            // as plain digits.
            return Path.Combine(root, "versions",
                revitVersion.ToString(CultureInfo.InvariantCulture), "Zalnetra.RevitToolbar.dll");
        }

        /// <summary>
        /// Revit's per-user add-in folder for one version.
        /// </summary>
        internal static string GetRevitAddinDir(int revitVersion)
        {
            // Example: version 2024 resolves to the roaming AppData folder plus
            // Autodesk\Revit\Addins\2024.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "Revit", "Addins", revitVersion.ToString(CultureInfo.InvariantCulture));
        }

        private static string AddinManifestText(string versionDll)
        {
            XDocument manifest = new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement("RevitAddIns",
                    new XElement("AddIn", new XAttribute("Type", "Application"),
                        new XElement("Name", "ZENTANOR"),
                        new XElement("Assembly", versionDll),
                        new XElement("FullClassName", PlatformApplicationClass),
                        new XElement("AddInId", PlatformAddInId),
                        new XElement("VendorId", "ZALNETRA"),
                        new XElement("VendorDescription", "ZALNETRA Revit Center"))));
            // XDocument.ToString leaves out the XML declaration, so it is added in front by hand.
            // WriteAddinManifest and VerifyAddinManifest both build their bytes from this one
            // string, so any change here makes manifests already on disk fail verification until
            // they are written again.
            return manifest.Declaration + Environment.NewLine + manifest;
        }

        /// <summary>
        /// Writes the add-in manifest that makes this Revit version load the platform assembly,
        /// and returns its path.
        /// </summary>
        internal static string WriteAddinManifest(int revitVersion, string versionDll)
        {
            string directory = GetRevitAddinDir(revitVersion);
            string path = Path.Combine(directory, AddinFileName);
            // The link check comes before CreateDirectory, so a redirected add-in folder is
            // refused before anything is created in it.
            LegacyTogetherCleanup.EnsureNotRedirected(path);
            Directory.CreateDirectory(directory);
            // UTF8Encoding(false) writes no byte order mark. VerifyAddinManifest compares against
            // the same BOM-less bytes, so a file saved with a BOM would not verify.
            File.WriteAllText(path, AddinManifestText(versionDll), new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// Throws unless the manifest on disk is exactly the one WriteAddinManifest writes for
        /// this assembly.
        /// </summary>
        internal static void VerifyAddinManifest(string manifestPath, string versionDll)
        {
            LegacyTogetherCleanup.EnsureNotRedirected(manifestPath);
            // The comparison is byte for byte. A missing file, a different line ending, extra
            // whitespace or a change in path case all fail verification.
            if (!File.Exists(manifestPath) ||
                !File.ReadAllBytes(manifestPath).SequenceEqual(new UTF8Encoding(false).GetBytes(AddinManifestText(versionDll))))
                throw new InvalidDataException("The Revit add-in manifest could not be verified: " + manifestPath);
        }

        private static void RemoveLegacySampleManifest(int revitVersion)
        {
            // Deletes the older sample manifest from the same add-in folder; when it is already
            // gone, nothing happens.
            string path = Path.Combine(GetRevitAddinDir(revitVersion), LegacySampleAddinFileName);
            LegacyTogetherCleanup.EnsureNotRedirected(path);
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// Unpacks the embedded payload into the package folder; no entry may land outside it.
        /// </summary>
        private static void ExtractPayload(string packageRoot, Action<string> log)
        {
            // The root is normalised to end in exactly one separator so the prefix test cannot
            // accept a sibling folder. Example: with root C:\p\pkg\, the entry ../pkg2/a.dll
            // resolves to C:\p\pkg2\a.dll, which does not start with C:\p\pkg\ and so throws.
            string root = Path.GetFullPath(packageRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadResourceName))
            {
                if (payload == null) throw new InvalidDataException("The installer payload is missing.");
                using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read))
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Backslashes are turned into forward slashes first, so both separator
                        // styles resolve the same way when GetFullPath collapses .. segments.
                        string target = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('\\', '/')));
                        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("The installer payload names a path outside its package: " + entry.FullName);
                        // Each target is checked before anything is written, so an existing link
                        // or junction anywhere above it stops the extraction.
                        LegacyTogetherCleanup.EnsureNotRedirected(target);
                        // Names ending in a slash are folder entries. They are only checked;
                        // folders are created for the files inside them, so a folder entry holding
                        // no files creates nothing.
                        if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Overwrite is on, so extracting over an existing package replaces files
                        // that are already there.
                        entry.ExtractToFile(target, true);
                    }
            }
            Log(log, "Package extracted.");
        }

        /// <summary>
        /// The bundled PDF Pro component must name this product and executable, and each listed
        /// file must be present with its hash.
        /// </summary>
        private static void ValidatePdfProComponent(string componentRoot)
        {
            string manifestPath = Path.Combine(componentRoot, "component-manifest.json");
            // Both the executable and the manifest must exist before the manifest is parsed.
            if (!File.Exists(Path.Combine(componentRoot, PdfProExecutableName)) || !File.Exists(manifestPath))
                throw new FileNotFoundException("The bundled BRIVOTO PDF Pro component is missing from the package.");
            PdfProComponent component;
            using (FileStream stream = File.OpenRead(manifestPath))
                component = (PdfProComponent)new DataContractJsonSerializer(typeof(PdfProComponent)).ReadObject(stream);
            // The product and executable must match exactly and the file list must be present. An
            // empty list passes, because the loop below then has nothing to check.
            if (component == null || component.Product != "BRIVOTO PDF Pro" || component.Executable != PdfProExecutableName || component.Files == null)
                throw new InvalidDataException("The bundled BRIVOTO PDF Pro component manifest is invalid.");
            foreach (PdfProComponentFile file in component.Files)
            {
                // A null path becomes empty, which resolves to componentRoot itself. That is a
                // folder, so File.Exists fails and the check throws.
                string path = Path.GetFullPath(Path.Combine(componentRoot, file.Path ?? string.Empty));
                // The hash comparison ignores case, so lower-case hashes in the manifest match the
                // upper-case output of ComputeFileSha256.
                if (!path.StartsWith(Path.GetFullPath(componentRoot), StringComparison.OrdinalIgnoreCase) || !File.Exists(path) ||
                    !string.Equals(ComputeFileSha256(path), file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The bundled BRIVOTO PDF Pro component failed its integrity check: " + file.Path);
            }
        }

        /// <summary>
        /// Maps the keys product, executable and files of component-manifest.json; a key that is
        /// absent leaves its field null.
        /// </summary>
        [DataContract]
        private sealed class PdfProComponent
        {
            [DataMember(Name = "product")] public string Product;
            [DataMember(Name = "executable")] public string Executable;
            [DataMember(Name = "files")] public List<PdfProComponentFile> Files;
        }

        /// <summary>
        /// One file entry: a path relative to the component root and its SHA-256 in hex.
        /// </summary>
        [DataContract]
        private sealed class PdfProComponentFile
        {
            [DataMember(Name = "path")] public string Path;
            [DataMember(Name = "sha256")] public string Sha256;
        }

        /// <summary>
        /// Trusts the embedded publisher certificate for this Windows account.
        /// </summary>
        private static void InstallPublisherCertificate(Action<string> log)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(PublisherCertificateResourceName))
            {
                if (stream == null) throw new InvalidDataException("The publisher certificate is missing from this installer.");
                // The buffer is sized from the resource stream's Length and filled by one Read.
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                // The current user's TrustedPublisher store is used, so no administrator rights
                // are needed. The finally block closes the store even when Add throws.
                X509Store store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser);
                try
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(new X509Certificate2(bytes));
                }
                finally { store.Close(); }
            }
            Log(log, "Publisher certificate trusted for this Windows account.");
        }

        /// <summary>
        /// Keeps a copy of this installer in the install root; the uninstaller entry runs it.
        /// </summary>
        private static void CopyInstallerForFutureUninstall(string installRoot, Action<string> log)
        {
            // Full paths are compared without regard to case. When the installed copy is the one
            // running, copying it onto itself is skipped.
            string source = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            string target = Path.GetFullPath(Path.Combine(installRoot, InstalledInstallerName));
            if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase)) return;
            LegacyTogetherCleanup.EnsureNotRedirected(target);
            // Overwrite is on, so an older kept copy is replaced by the running installer.
            File.Copy(source, target, true);
            Log(log, "Installer kept for uninstall: " + target);
        }

        /// <summary>
        /// Registers PDF Pro for this Windows account as an application that opens PDF files.
        /// </summary>
        private static void RegisterPdfPro(string packageRoot, Action<string> log)
        {
            // Both the executable path and %1 are quoted, so the shell passes a PDF path that
            // contains spaces as a single argument.
            string command = "\"" + Path.Combine(packageRoot, "PdfPro", PdfProExecutableName) + "\" \"%1\"";
            using (RegistryKey application = Registry.CurrentUser.CreateSubKey(PdfProApplicationRegistryPath))
            {
                application.SetValue("FriendlyAppName", "BRIVOTO PDF Pro");
                using (RegistryKey open = application.CreateSubKey(@"shell\open\command")) open.SetValue(string.Empty, command);
                // Lists .pdf as a type this application can open.
                using (RegistryKey types = application.CreateSubKey("SupportedTypes")) types.SetValue(".pdf", string.Empty);
            }
            // A per-user ProgID with the same open command, which the OpenWithProgids value below
            // points to.
            using (RegistryKey progId = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + PdfProProgId))
            {
                progId.SetValue(string.Empty, "BRIVOTO PDF Pro Document");
                using (RegistryKey open = progId.CreateSubKey(@"shell\open\command")) open.SetValue(string.Empty, command);
            }
            // Adds the ProgID to the Open with choices for .pdf without changing which program
            // opens PDFs by default.
            using (RegistryKey openWith = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.pdf\OpenWithProgids"))
                openWith.SetValue(PdfProProgId, string.Empty);
            Log(log, "BRIVOTO PDF Pro registered for PDF files.");
        }

        private static void UnregisterPdfPro(Action<string> log)
        {
            // With false, a key that is absent raises no exception, so unregistering also works
            // when nothing was registered.
            Registry.CurrentUser.DeleteSubKeyTree(PdfProApplicationRegistryPath, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + PdfProProgId, false);
            // OpenSubKey returns null when the key is absent, and DeleteValue with false ignores a
            // value that is missing.
            using (RegistryKey openWith = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.pdf\OpenWithProgids", true))
                if (openWith != null) openWith.DeleteValue(PdfProProgId, false);
            Log(log, "BRIVOTO PDF Pro registration removed.");
        }

        /// <summary>
        /// Lists the product under this Windows account's installed programs, uninstalled by
        /// the copy of this installer in the install root.
        /// </summary>
        private static void RegisterUninstaller(string installRoot)
        {
            // The path is quoted so that UninstallString and QuietUninstallString still parse when
            // the install root contains spaces.
            string installer = "\"" + Path.Combine(installRoot, InstalledInstallerName) + "\"";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallRegistryPath))
            {
                key.SetValue("DisplayName", ProductName);
                key.SetValue("DisplayVersion", ProductVersion);
                key.SetValue("Publisher", "ZALNETRA");
                key.SetValue("InstallLocation", installRoot);
                key.SetValue("DisplayIcon", Path.Combine(installRoot, InstalledInstallerName));
                // Programs and Features runs this with /uninstall; the quiet form below adds
                // /silent.
                key.SetValue("UninstallString", installer + " /uninstall");
                key.SetValue("QuietUninstallString", installer + " /uninstall /silent");
                // These DWORD flags set to 1 hide the Modify and Repair actions for this entry.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        private static void UnregisterUninstaller()
        {
            Registry.CurrentUser.DeleteSubKeyTree(UninstallRegistryPath, false);
        }

        /// <summary>
        /// The version the uninstaller entry records, or null when none is installed.
        /// </summary>
        private static string ReadInstalledVersion()
        {
            // Null when the key is absent; a DisplayVersion stored as something other than a
            // string also gives null.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallRegistryPath, false))
                return key == null ? null : key.GetValue("DisplayVersion") as string;
        }

        private static string InstalledVersionText(string installedVersion)
        {
            // Example: "1.2.3" gives "Installed: v1.2.3"; null or an empty string gives "Not
            // installed".
            return string.IsNullOrEmpty(installedVersion) ? "Not installed" : "Installed: v" + installedVersion;
        }

        /// <summary>
        /// Hands unfinished old-file cleanup to a run-once entry: the installed installer runs it
        /// at the next sign-in, once Revit has exited.
        /// </summary>
        private static void ScheduleDeferredCleanup(string installRoot, Action<string> log)
        {
            // SetValue replaces any value of the same name, so scheduling twice still leaves a
            // single entry, pointing at this root's installer with /cleanup-after-revit-exit.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DeferredCleanupRunKey))
                key.SetValue(DeferredCleanupRunName,
                    "\"" + Path.Combine(installRoot, InstalledInstallerName) + "\" /cleanup-after-revit-exit");
            Log(log, "Old-file cleanup will run again after Revit closes.");
        }

        private static void CancelDeferredCleanup(string installRoot)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DeferredCleanupRunKey, true))
            {
                string command = key == null ? null : key.GetValue(DeferredCleanupRunName) as string;
                // The entry is removed only when its command names this root's installer copy (a
                // substring match that ignores case); an entry for another install root stays.
                if (command != null && command.IndexOf(Path.Combine(installRoot, InstalledInstallerName), StringComparison.OrdinalIgnoreCase) >= 0)
                    key.DeleteValue(DeferredCleanupRunName, false);
            }
        }

        /// <summary>
        /// The scheduled cleanup: once Revit has exited it retires what the install left for
        /// later, then removes obsolete packages; what still cannot finish is scheduled again.
        /// Returns 0 when everything is done, 2 when cleanup is deferred again.
        /// </summary>
        private static int RunDeferredCleanupWorker()
        {
            // The wait is given IsRevitRunning and a 500 ms sleep; nothing below runs until it
            // returns.
            WaitForQuietInstallation(IsRevitRunning, () => Thread.Sleep(500));
            string installRoot = GetInstallRoot();
            // The Together data root is the local AppData ZENTANOR\Together folder, and the
            // shortcut folder is the Start menu's Programs. Version.Parse throws on a malformed
            // ProductVersion. The result is kept in the shared legacyCleanup field, which the
            // extension retirement below also receives.
            legacyCleanup = new LegacyTogetherCleanup(
                installRoot,
                Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    "ZENTANOR", "Together"),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                new WindowsLegacyCleanupEnvironment(installRoot),
                Version.Parse(ProductVersion)).Run(null) ?? new LegacyCleanupResult();
            ZentanorLegacyExtensionCleanup.Retire(ZentanorLegacyExtensionCleanup.SearchRoots(),
                installRoot, legacyCleanup, IsRevitRunning, null);
            // While anything is still not Complete, the worker schedules itself again and returns
            // 2, leaving obsolete packages in place for that later run.
            if (!legacyCleanup.Complete)
            {
                ScheduleDeferredCleanup(installRoot, null);
                return 2;
            }
            // Obsolete packages are removed only after every legacy step has finished.
            CleanupObsoletePackages(installRoot, GetPackageRoot(installRoot), null);
            return 0;
        }

        /// <summary>
        /// Removes every installed package of this release or older except the one just
        /// installed; a package still in use is kept and logged.
        /// </summary>
        private static void CleanupObsoletePackages(string installRoot, string packageRoot, Action<string> log)
        {
            // ToList takes a snapshot, so deleting folders does not disturb the enumeration.
            foreach (string root in GetInstalledPackageRoots(installRoot).ToList())
            {
                // Both sides are made full paths, stripped of a trailing separator and compared
                // without regard to case. So C:\R\packages\1.0\ and c:\r\packages\1.0 count as the
                // package just installed and are kept.
                if (string.Equals(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar),
                        Path.GetFullPath(packageRoot).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    // A link anywhere in the tree raises IOException, which the catch below logs,
                    // so that package is kept rather than followed.
                    LegacyTogetherCleanup.EnsureTreeNotRedirected(root);
                    Directory.Delete(root, true);
                    Log(log, "Removed obsolete package: " + root);
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    Log(log, "Obsolete package kept: " + root + " (" + exception.Message + ")");
                }
            }
        }

        /// <summary>
        /// Removes the packages and the installer copy from the install root, then the root
        /// itself when nothing else (such as preserved extension data) is left in it.
        /// </summary>
        private static void TryDeleteInstalledFiles(string installRoot, Action<string> log)
        {
            // Only these two fixed subfolders are removed as whole trees. Other content in the
            // install root stays, and keeps the root itself from being deleted.
            foreach (string name in new[] { "packages", "versions" })
            {
                string directory = Path.Combine(installRoot, name);
                try
                {
                    // The check comes before the existence test. A redirected folder raises
                    // IOException, which is only logged, and the loop moves on to the next name.
                    LegacyTogetherCleanup.EnsureTreeNotRedirected(directory);
                    if (!Directory.Exists(directory)) continue;
                    Directory.Delete(directory, true);
                    Log(log, "Removed " + directory);
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    Log(log, "Could not remove " + directory + ": " + exception.Message);
                }
            }
            // Failures are swallowed here, so an installer copy that cannot be deleted is simply
            // left in place.
            TryDeleteFile(Path.Combine(installRoot, InstalledInstallerName));
            try
            {
                // The root is deleted only when it is empty; an IOException from a race with new
                // content is ignored.
                if (Directory.Exists(installRoot) && Directory.GetFileSystemEntries(installRoot).Length == 0)
                    Directory.Delete(installRoot);
            }
            catch (IOException) { }
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                // A redirected path raises IOException, which is swallowed, so that file is left
                // where it is.
                LegacyTogetherCleanup.EnsureNotRedirected(path);
                if (File.Exists(path)) File.Delete(path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Upper-case hex without separators, as the bundle manifests write hashes.
        /// </summary>
        private static string ComputeFileSha256(string path)
        {
            // Example: BitConverter gives pairs such as "AB-CD-…", and removing the dashes leaves
            // 64 upper-case hex characters.
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
        }

        private static void Log(Action<string> log, string message)
        {
            // The file log is written first, on every call, and the caller's callback only when
            // one is given.
            Log(message);
            if (log != null) log(message);
        }

        /// <summary>
        /// Appends a line to the installer's log in the temporary folder; a log that cannot be
        /// written never stops setup.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                // The "s" format writes local time as yyyy-MM-ddTHH:mm:ss. Each message becomes
                // one appended line.
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "ZalnetraRevitToolbarInstaller.log"),
                    DateTime.Now.ToString("s", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static FontFamily LoadButtonFontFamily()
        {
            // The family is cached in a static field after the first load. A null result is not
            // cached, so a missing font is looked up again on each call.
            return buttonFontFamily ?? (buttonFontFamily = LoadEmbeddedFont(SansationResourceName, ref buttonFonts));
        }

        private static FontFamily LoadBrandingFontFamily()
        {
            // Same lazy caching as the button font, with its own family and collection fields.
            return brandingFontFamily ?? (brandingFontFamily = LoadEmbeddedFont(BrandingFontResourceName, ref brandingFonts));
        }

        /// <summary>
        /// Loads a font the installer carries; null when it carries none under that name. The
        /// font's memory stays with the collection for the life of the process.
        /// </summary>
        private static FontFamily LoadEmbeddedFont(string resourceName, ref PrivateFontCollection fonts)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;
                // The buffer is sized from the stream's Length and filled by a single Read.
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                // This unmanaged copy is never freed, so the memory the collection uses stays
                // valid while the family is in use.
                IntPtr memory = Marshal.AllocCoTaskMem(bytes.Length);
                Marshal.Copy(bytes, 0, memory, bytes.Length);
                // Stored through ref in the caller's static field, so the collection outlives this
                // call along with the family it returns.
                fonts = new PrivateFontCollection();
                fonts.AddMemoryFont(memory, bytes.Length);
                FontFamily[] families = fonts.Families;
                // Only the first family in the font is used.
                return families.Length == 0 ? null : families[0];
            }
        }

        private sealed partial class InstallerForm
        {
            /// <summary>
            /// The installed version when the window opened.
            /// </summary>
            private readonly string installed = ReadInstalledVersion();

            private bool projectPortalAccessCanChange;

            /// <summary>
            /// Runs the shared Uninstall, sending each log line to the form's AppendLog.
            /// </summary>
            private void UninstallZentanor()
            {
                Uninstall(AppendLog);
            }

            private TogetherEnrollmentOutcome TryEnrollCollaborationApps(bool trustPublisherCertificate,
                TogetherEnrollmentOptions togetherOptions)
            {
                // Runs the whole install through InstallWithProgress, sending log lines to
                // AppendLog and progress to UpdateProgress, and returns its Together enrollment
                // outcome.
                return InstallWithProgress(AppendLog, trustPublisherCertificate, togetherOptions, UpdateProgress);
            }
        }

        /// <summary>
        /// The Windows side of retiring the old Together Agent: its Run entry, its shortcut,
        /// its processes and files, and its firewall rules (removed by this installer run
        /// elevated with /cleanup-legacy-together-firewall).
        /// </summary>
        private sealed class WindowsLegacyCleanupEnvironment : ILegacyCleanupEnvironment
        {
            /// <summary>
            /// Used only by CleanFirewall to find the installed installer copy that runs the
            /// elevated helper.
            /// </summary>
            private readonly string installRoot;

            public WindowsLegacyCleanupEnvironment(string installRoot)
            {
                this.installRoot = installRoot;
            }

            public string ReadAutoStart()
            {
                // Null when the Run key or the agent's value is missing, or when the value is not
                // a string.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(WindowsRunRegistryPath, false))
                    return key == null ? null : key.GetValue(TogetherAgentRunValueName) as string;
            }

            /// <summary>
            /// Removes the Run entry only while it still holds the command that was read.
            /// </summary>
            public void RemoveAutoStart(string expectedCommand)
            {
                // Ordinal equality: if the entry changed after ReadAutoStart read it, the entry is
                // left as it is.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(WindowsRunRegistryPath, true))
                    if (key != null && string.Equals(key.GetValue(TogetherAgentRunValueName) as string, expectedCommand, StringComparison.Ordinal))
                        key.DeleteValue(TogetherAgentRunValueName, false);
            }

            public string ReadShortcut(string path)
            {
                // Late-bound COM through WScript.Shell. When that ProgID is not registered, the
                // step throws PlatformNotSupportedException and lands in Pending.
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) throw new PlatformNotSupportedException("Windows shortcuts cannot be read here.");
                dynamic shell = Activator.CreateInstance(shellType);
                // CreateShortcut on an existing path loads that shortcut without saving it, so
                // only its target is read.
                return shell.CreateShortcut(path).TargetPath;
            }

            public IList<LegacyAgentProcess> Agents()
            {
                List<LegacyAgentProcess> agents = new List<LegacyAgentProcess>();
                // Matches processes by file name without extension. Each Process is disposed, and
                // processes for which InstallerProcessIdentity.Read returns null are skipped.
                foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(TogetherAgentFileName)))
                    using (process)
                    {
                        LegacyAgentProcess agent = InstallerProcessIdentity.Read(process.Id);
                        if (agent != null) agents.Add(agent);
                    }
                return agents;
            }

            public void StopAgent(LegacyAgentProcess agent, string deviceId)
            {
                // The exception filter rewraps only when a device ID exists, adding it to the
                // message; otherwise the original exception passes through unchanged.
                try { InstallerProcessIdentity.StopVerified(agent); }
                catch (Exception exception) when (deviceId != null)
                {
                    throw new IOException(exception.Message + " (device " + deviceId + ")", exception);
                }
            }

            public IList<string> RuntimeUsers(IList<string> files)
            {
                return InstallerFileUsage.FindUsers(files);
            }

            public void CleanFirewall()
            {
                // Runs the installed installer copy once for each of the two rules.
                string installer = Path.Combine(installRoot, InstalledInstallerName);
                foreach (string rule in new[] { TogetherFirewallInboundRuleName, TogetherFirewallOutboundRuleName })
                    using (Process helper = Process.Start(new ProcessStartInfo(installer,
                        "/cleanup-legacy-together-firewall \"" + rule + "\"") { UseShellExecute = true, Verb = "runas" }))
                    {
                        helper.WaitForExit();
                        // A nonzero exit throws IOException, so Run stops before deleting the
                        // agent's files, which the rules name.
                        if (helper.ExitCode != 0)
                            throw new IOException("The network rule \"" + rule + "\" could not be removed (code " + helper.ExitCode + ").");
                    }
            }

            /// <summary>
            /// The elevated helper: removes one of the two exact legacy rules. 0 when it is gone,
            /// 2 for any other rule name, else the firewall tool's code (1 when it cannot run).
            /// </summary>
            public static int RunFirewallHelper(string ruleName)
            {
                // Only these two exact names are accepted, so the elevated process deletes no
                // other firewall rule.
                if (ruleName != TogetherFirewallInboundRuleName && ruleName != TogetherFirewallOutboundRuleName) return 2;
                try
                {
                    // Runs netsh directly with no window and returns its exit code as the helper's
                    // result.
                    using (Process netsh = Process.Start(new ProcessStartInfo("netsh",
                        "advfirewall firewall delete rule name=\"" + ruleName + "\"") { UseShellExecute = false, CreateNoWindow = true }))
                    {
                        netsh.WaitForExit();
                        return netsh.ExitCode;
                    }
                }
                catch (Exception) { return 1; }
            }
        }
    }
}
