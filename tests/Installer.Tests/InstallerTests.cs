/*
 * Drives the toolbar installer through its real entry point, and through private steps reached by
 * reflection, against folders and a per-user registry that belong to the test run. The constructor
 * gives each test an empty install root. The test then seeds files and registry values, runs Main
 * with switches or calls one step directly, and checks what was created, removed or left in place.
 * Several tests expect the install path to stop at the payload integrity check, so they assert
 * exit codes and messages instead of installed files. Registry values are read back through Value,
 * which gives null when either the key or the value is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using FormScript = RevitHost.FormScript;
using TestSupport;
using Xunit;
using Zalnetra.RevitToolbar.Installer;
using Program = Zalnetra.RevitToolbar.Installer.Program;

namespace Installer.Tests
{
    /// <summary>
    /// The installer runs as its exe does, through Main. Folders follow the test run's XDG
    /// folders (Host); registry writes go to Mono's registry under the run's home.
    /// </summary>
    public class InstallerTests
    {
        /// <summary>
        /// Per-user startup key. The deferred-cleanup test seeds the agent's entry here, plus an
        /// unrelated entry that must survive.
        /// </summary>
        private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Key holding the deferred cleanup value that ScheduleDeferredCleanup writes. Both
        /// uninstall and the cleanup worker are expected to leave it without that value.
        /// </summary>
        private const string RunOnce = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
        /// <summary>
        /// Uninstall entry. Its DisplayVersion value is what the tests read to see whether a
        /// registration was written or removed.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZALNETRA.RevitToolbar";
        private readonly string installRoot;

        public InstallerTests()
        {
            Assert.NotNull(Host.Folder);
            installRoot = Program.GetInstallRoot();
            // xUnit builds a new instance for each test, so this recursive delete runs before
            // every test and each one starts from an empty root.
            if (Directory.Exists(installRoot)) Directory.Delete(installRoot, true);
        }

        /// <summary>
        /// Invokes the assembly's entry point rather than a named method, so arguments and the exit
        /// code travel as they do for the exe. Invoke returns the boxed int that the cast unboxes.
        /// </summary>
        private static int Main(params string[] args) => (int)typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });

        /// <summary>Calls one of Program's own steps, as InstallCore does.</summary>
        private static object Call(string name, params object[] args)
        {
            // Matching on both name and parameter count selects one overload. Single throws when
            // none or several match.
            MethodInfo method = typeof(Program).GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Single(m => m.Name == name && m.GetParameters().Length == args.Length);
            // Unwrapping lets Assert.Throws see the step's own exception type, such as
            // InvalidDataException, instead of TargetInvocationException.
            try { return method.Invoke(null, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        private static string Manifest(int year) => Path.Combine(Program.GetRevitAddinDir(year), "ZALNETRA.RevitToolbar.addin");

        /// <summary>
        /// Creates the parent folders first, so a seeded file can sit at any depth. It returns the
        /// path so a test can keep it for later checks.
        /// </summary>
        private static string Touch(string path, string text = "x")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private static object Value(string key, string name)
        {
            // The null-conditional makes a missing key read as null, the same as a missing value.
            using (RegistryKey opened = Registry.CurrentUser.OpenSubKey(key)) return opened?.GetValue(name);
        }

        [Fact]
        public void WindowOpensAndShowsThatThePinnedPayloadStopsTheInstall()
        {
            string text = null, detail = null;
            bool installEnabled = true;
            int code = -1;
            // Swallows exceptions raised while the window handles messages, so the window keeps
            // running. It is removed in finally, so other tests see the handler list unchanged.
            ThreadExceptionEventHandler paint = (sender, e) => { }; // Mono cannot measure a private font's family; Windows would paint on.
            Application.ThreadException += paint;
            try
            {
                // The callback reads the window's state and then closes it, which lets Main return
                // and store its exit code in code.
                Host.Run(() => code = Main(), (Action<Form>)(form =>
                {
                    Control indicator = FormScript.Find(form, "readinessIndicator");
                    DateTime end = DateTime.UtcNow.AddSeconds(30);
                    // Pumps messages until the indicator leaves its checking text. The 30-second
                    // limit makes a stalled check end in failed assertions rather than a hung run.
                    while (indicator.Text == "Checking installation readiness..." && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(10); }
                    text = indicator.Text;
                    // The detail lives in the indicator's private readiness field, so it is read
                    // by reflection.
                    detail = ((InstallationReadiness)indicator.GetType().GetField("readiness", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(indicator)).Detail;
                    installEnabled = FormScript.Find(form, "Install / Update").Enabled;
                    form.Close();
                }));
            }
            finally { Application.ThreadException -= paint; }
            // With the window closed by hand, Main returns 0 even though the install was refused,
            // unlike the silent path, which returns 1.
            Assert.Equal(0, code);
            Assert.Equal("Installation readiness could not be verified", text);
            Assert.Equal("Module inventory integrity check failed.", detail);
            Assert.False(installEnabled);
        }

        [Fact]
        public void HeaderShowsTheWholeBrandNameBeforeItsDivider()
        {
            // The form is a private nested type, so it is created through its non-public
            // constructor.
            using (Form form = (Form)Activator.CreateInstance(typeof(Program).GetNestedType("WhatsNewForm", BindingFlags.NonPublic), true))
            {
                Label logo = FormScript.All(form).OfType<Label>().Single(l => l.Text == "ZENTANOR");
                Control rule = logo.Parent.Controls.OfType<Panel>().Single();
                // The text's measured width in the label's own font must fit within the label, so
                // the name is drawn unclipped.
                Assert.InRange(TextRenderer.MeasureText(logo.Text, logo.Font).Width, 1, logo.Width);
                // Together with the next check, this requires the order logo, divider, title from
                // left to right, each ending before the next begins.
                Assert.InRange(logo.Right, 1, rule.Left - 1);
                Assert.InRange(rule.Right, 1, FormScript.All(form).OfType<Label>().Single(l => l.Text == "ZALNETRA REVIT CENTER").Left - 1);
            }
        }

        [Fact]
        public void SilentInstallStopsAtThePayloadPinAndWritesNothing()
        {
            // Exit code 1 signals the refused silent install. The following checks confirm it left
            // no manifest, no install root and no uninstall entry.
            Assert.Equal(1, Main("/silent"));
            Assert.False(File.Exists(Manifest(2024)));
            Assert.False(Directory.Exists(installRoot));
            Assert.Null(Value(UninstallKey, "DisplayVersion"));
        }

        [Fact]
        public void PayloadPinRefusesTheBundleManifestThisBuildMade()
        {
            // The check throws InvalidDataException. Install reports it as an IOException whose
            // message is the readiness headline, CRLF, then that detail.
            InvalidDataException pin = Assert.Throws<InvalidDataException>(() => Call("ReadIncomingCatalogHashes"));
            Assert.Equal("Module inventory integrity check failed.", pin.Message);
            IOException install = Assert.Throws<IOException>(() => Program.Install(null));
            Assert.Equal("Installation readiness could not be verified\r\nModule inventory integrity check failed.", install.Message);
        }

        [Fact]
        public void UninstallRemovesWhatAnInstallWrites()
        {
            // The folder name is the version, a hyphen and a suffix. The registered DisplayVersion
            // is expected to be 0.20.155, the part before the hyphen.
            string package = Path.Combine(installRoot, "packages", "0.20.155-0123456789ab");
            string dll = Touch(Path.Combine(package, "versions", "2024", "Zalnetra.RevitToolbar.dll"));
            string manifest = Program.WriteAddinManifest(2024, dll);
            string sample = Touch(Path.Combine(Program.GetRevitAddinDir(2019), "ROCKS.ArrayFamilyByPath.Sample.addin"));
            // A foreign manifest in the same add-in folder must survive, while the sample manifest
            // in the 2019 folder must be removed.
            string other = Touch(Path.Combine(Program.GetRevitAddinDir(2024), "Other.addin"));
            Touch(Path.Combine(installRoot, "ZalnetraRevitToolbarInstaller.exe"));
            // Data under legacy-extension-data must outlive the uninstall, while packages and the
            // installer exe go.
            string preserved = Touch(Path.Combine(installRoot, "legacy-extension-data", "notes.txt"));
            Call("RegisterPdfPro", package, null);
            Call("RegisterUninstaller", installRoot);
            Call("ScheduleDeferredCleanup", installRoot, null);
            // The unrelated reader's value shares the OpenWithProgids key, so uninstall must
            // delete only its own value from that key.
            using (RegistryKey openWith = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.pdf\OpenWithProgids")) openWith.SetValue("Other.Reader", string.Empty);
            Assert.Equal("0.20.155", Value(UninstallKey, "DisplayVersion"));

            Assert.Equal(0, Main("/uninstall", "/silent"));

            Assert.False(File.Exists(manifest));
            Assert.False(File.Exists(sample));
            Assert.True(File.Exists(other));
            Assert.False(Directory.Exists(Path.Combine(installRoot, "packages")));
            Assert.False(File.Exists(Path.Combine(installRoot, "ZalnetraRevitToolbarInstaller.exe")));
            Assert.True(File.Exists(preserved));
            Assert.Null(Value(UninstallKey, "DisplayVersion"));
            Assert.Null(Value(@"Software\Classes\Applications\BRIVOTO.PdfPro.exe\shell\open\command", ""));
            Assert.Null(Value(@"Software\Classes\BRIVOTO.PdfPro.Document", ""));
            Assert.Null(Value(@"Software\Classes\.pdf\OpenWithProgids", "BRIVOTO.PdfPro.Document"));
            Assert.NotNull(Value(@"Software\Classes\.pdf\OpenWithProgids", "Other.Reader"));
            Assert.Null(Value(RunOnce, "ZENTANOR Deferred Cleanup"));
        }

        [Fact]
        public void DeferredCleanupWorkerRetiresTheOldAgentStartAndObsoletePackages()
        {
            string agent = Path.Combine(installRoot, "agent", "ZENTANOR.Together.Agent.exe");
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(Run))
            {
                run.SetValue("ZENTANOR Together Agent", "\"" + agent + "\" --background");
                run.SetValue("Other App", "other.exe");
            }
            string old = Touch(Path.Combine(installRoot, "packages", "0.20.100-0123456789ab", "versions", "2024", "Zalnetra.RevitToolbar.dll"));
            string newer = Touch(Path.Combine(installRoot, "packages", "0.21.0-0123456789ab", "versions", "2024", "Zalnetra.RevitToolbar.dll"));
            // GetPackageRoot gives the current package, which must stay, as must the higher
            // 0.21.0. Only the older 0.20.100 package is expected to go.
            string current = Touch(Path.Combine((string)Call("GetPackageRoot", installRoot), "versions", "2024", "Zalnetra.RevitToolbar.dll"));

            Assert.Equal(0, Main("/cleanup-after-revit-exit"));

            Assert.Null(Value(Run, "ZENTANOR Together Agent"));
            Assert.Equal("other.exe", Value(Run, "Other App"));
            // Three GetDirectoryName steps climb from the dll through 2024 and versions to the
            // 0.20.100 package folder itself.
            Assert.False(Directory.Exists(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(old)))));
            Assert.True(File.Exists(newer));
            Assert.True(File.Exists(current));
            Assert.Null(Value(RunOnce, "ZENTANOR Deferred Cleanup"));
        }

        [Theory]
        [InlineData("/uninstall", "/silent")]
        [InlineData("-UNINSTALL", "-Quiet")]
        [InlineData("/Quiet", "/Uninstall")]
        public void SilentUninstallTakesSlashOrDashFormsInAnyCase(string first, string second)
        {
            // The switches work with slash or dash, in any case and in either order; the removed
            // 2026 manifest shows the uninstall ran.
            string manifest = Program.WriteAddinManifest(2026, Path.Combine(installRoot, "x.dll"));
            Assert.Equal(0, Main(first, second));
            Assert.False(File.Exists(manifest));
        }

        [Theory]
        [InlineData("/cleanup-legacy-together-firewall", null)]
        [InlineData("/CLEANUP-LEGACY-TOGETHER-FIREWALL", "Any Other Rule")]
        public void FirewallHelperRemovesOnlyTheTwoLegacyRules(string option, string rule)
        {
            // Exit code 2 is expected both with no rule name and with a name other than the two
            // legacy rules.
            Assert.Equal(2, Main(rule == null ? new[] { option } : new[] { option, rule }));
        }

        [Fact]
        public void AddinManifestLoadsThePlatformAndVerifiesOnlyAsWritten()
        {
            string dll = Path.Combine(installRoot, "packages", "p", "versions", "2025", "Zalnetra.RevitToolbar.dll");
            string manifest = Program.WriteAddinManifest(2025, dll);
            System.Xml.Linq.XElement addin = System.Xml.Linq.XDocument.Load(manifest).Root.Element("AddIn");
            Assert.Equal("Application", (string)addin.Attribute("Type"));
            Assert.Equal(dll, (string)addin.Element("Assembly"));
            Assert.Equal("Zalnetra.QuasaLin.ModuleHost.Native.ZentanorModulePlatformApplication", (string)addin.Element("FullClassName"));
            Program.VerifyAddinManifest(manifest, dll);
            // Verification rejects a different assembly path, any appended byte and a missing
            // file, so only the manifest exactly as written passes.
            Assert.Throws<InvalidDataException>(() => Program.VerifyAddinManifest(manifest, dll + ".old"));
            File.AppendAllText(manifest, " ");
            Assert.Throws<InvalidDataException>(() => Program.VerifyAddinManifest(manifest, dll));
            File.Delete(manifest);
            Assert.Throws<InvalidDataException>(() => Program.VerifyAddinManifest(manifest, dll));
        }

        [Fact]
        public void FailedInstallRestoresEachManifestAndReportsRestorationFailuresAfterTheCause()
        {
            string kept = Touch(Manifest(2022), "previous");
            string created = Manifest(2023);
            Directory.CreateDirectory(Path.GetDirectoryName(created));
            // A byte array is the content to restore for a manifest that existed before; null
            // marks one that did not exist and must be deleted.
            Dictionary<string, byte[]> saved = new Dictionary<string, byte[]> { { kept, File.ReadAllBytes(kept) }, { created, null } };
            string data = Path.Combine(Host.Folder, "data", "ZALNETRA", "ZENTANOR");
            Action closed = () => { };
            Exception cause = new IOException("cause");
            // Each call rewrites both manifests first, so every case starts from changed files and
            // fails with the same cause.
            Action<ZentanorCleanInstallation, Action> finish = (clean, revitCheck) =>
            {
                File.WriteAllText(kept, "new");
                File.WriteAllText(created, "new");
                Call("FinishInstallationAttempt", clean, saved, revitCheck, cause);
            };

            // Uncommitted, with a check that passes: the existing manifest gets its old bytes back
            // and the new one is deleted.
            finish(new ZentanorCleanInstallation(data, closed), closed);
            Assert.Equal("previous", File.ReadAllText(kept));
            Assert.False(File.Exists(created));

            // When the check throws, neither manifest is restored. The aggregate lists the cause
            // first, then one failure per manifest, each wrapping the check's exception.
            AggregateException failed = Assert.Throws<AggregateException>(() => finish(new ZentanorCleanInstallation(data, closed), () => throw new IOException("Revit started")));
            Assert.Same(cause, failed.InnerExceptions[0]);
            Assert.Equal(2, failed.InnerExceptions.Count(e => e.InnerException?.Message == "Revit started"));
            Assert.Equal("new", File.ReadAllText(kept));

            // After Commit, finishing restores nothing and the new content stays.
            ZentanorCleanInstallation committed = new ZentanorCleanInstallation(data, closed);
            committed.Commit();
            finish(committed, closed);
            Assert.Equal("new", File.ReadAllText(kept));
            // Removes both manifests so later tests start without them.
            File.Delete(kept);
            File.Delete(created);
        }
    }
}
