using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.UI;
using TestSupport;
using Zalnetra.QuasaLin.ModuleHost.Migration;
using Zalnetra.QuasaLin.ModuleHost.Native;

namespace Platform.Tests
{
    /// <summary>
    /// The module platform as its start leaves it once the signed trust list is read, with a trust of
    /// the test's own in the list's place (Revit 2026, the wrapper 044's year): phase 1's paths and
    /// stores, phase 2's ribbon (the test's copy), and the runtime's fields set as the start sets them.
    /// Mirror Check's wrapper and the runtime built here are signed into packages and catalogs with the
    /// test key.
    /// </summary>
    internal sealed class SignedInstall
    {
        internal const int Year = 2026;
        internal const string WrapperFile = "Zalnetra.ZENTANOR.Modules.cpt_mirror_check.R2026.V0_1_2.dll";
        internal const string RuntimeFile = "runtime/Zalnetra.MirrorCheck_0_1_2.dll";
        internal readonly string Root = ZentanorNativePaths.Root(Year), Channel, CatalogPath, PackageRoot;
        internal readonly CatalogTests.TestTrust Trust = new CatalogTests.TestTrust();
        internal readonly UIApplication Ui;
        internal readonly Dictionary<string, RibbonPanel> Custom;
        internal readonly string IconHash;

        internal SignedInstall()
        {
            // A fresh installation folder each time: its checkpoint and packages belong to this test.
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Channel = ZentanorNativePaths.Channel(Root);
            CatalogPath = Path.Combine(Root, Channel, "native.catalog.v1.txt");
            PackageRoot = Path.Combine(Root, Channel, "packages");
            ZentanorWindowsMigrationCheckpointStore store = new ZentanorWindowsMigrationCheckpointStore(Path.Combine(Root, Channel, "checkpoint"), "catalog.bin",
                "ZENTANOR:catalog-migration:v1:" + Channel + ":" + Year, new ZentanorCurrentUserDpapiProtector());
            ZentanorMigrationSnapshotAdapter adapter = new ZentanorMigrationSnapshotAdapter(CatalogPath, PackageRoot, Channel, Year, Trust);
            Ui = Host.Open("{ \"Title\": \"Platform\", \"Elements\": [] }", Year.ToString());
            ZentanorRevitRibbonComposer composer = PlatformTests.Compose(Ui, Year, Channel, out ZentanorRevitHostServices services, out Custom);
            foreach (KeyValuePair<string, object> field in new Dictionary<string, object> {
                ["revitYear"] = Year, ["channel"] = Channel, ["catalogPath"] = CatalogPath, ["packageRoot"] = PackageRoot, ["signingTrust"] = Trust,
                ["checkpointStore"] = store, ["snapshotAdapter"] = adapter, ["composer"] = composer, ["services"] = services,
                ["migration"] = new ZentanorMigratingCatalogController(new ZentanorMigrationCheckpointCoordinator<ZentanorNativeCatalog>(store, adapter)) })
                typeof(ZentanorNativeRuntime).GetField(field.Key, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, field.Value);
            MemoryStream png = new MemoryStream();
            using (Bitmap icon = new Bitmap(16, 16)) icon.Save(png, ImageFormat.Png);
            IconHash = Write(Path.Combine(Root, Channel, "resources", "mirror.png"), png.ToArray());
        }

        internal static string Write(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return CatalogTests.Hash(bytes);
        }

        private static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        /// <summary>The files of the package: wrapper 044 and, beside it as it names it, the runtime built here.</summary>
        internal static Dictionary<string, byte[]> Files()
        {
            string bin = Path.GetDirectoryName(Path.GetDirectoryName(new Uri(typeof(SignedInstall).Assembly.CodeBase).LocalPath));
            return new[] { WrapperFile, RuntimeFile }.ToDictionary(file => file, file => File.ReadAllBytes(Path.Combine(bin, file)));
        }

        /// <summary>The package's signed content manifest listing the files.</summary>
        internal static byte[] Manifest(string release, Dictionary<string, byte[]> files) => Encoding.UTF8.GetBytes(
            "{\"schema\":\"zentanor-module-package/v1\",\"moduleId\":\"cpt-mirror-check\",\"release\":\"" + release + "\",\"revitYear\":2026,\"runtime\":\"net8\"," +
            "\"activationPolicy\":\"signed-envelope-required\",\"signatureStatus\":\"signed-production\",\"surfaceSchemaSha256\":\"406BA31C4156DD5EDBF53F11E3A7DC60A32A5337A58B4DDC1FF221962F3E6002\",\"files\":[" +
            string.Join(",", files.Select(file => "{\"path\":\"" + file.Key + "\",\"length\":" + file.Value.Length + ",\"sha256\":\"" + CatalogTests.Hash(file.Value) + "\"}")) + "]}");

        /// <summary>Writes the package where the store looks for its release; returns the manifest's hash.</summary>
        internal string InstallPackage(string release)
        {
            Dictionary<string, byte[]> files = Files();
            string package = Path.Combine(PackageRoot, "Revit" + Year, "cpt-mirror-check", release);
            foreach (KeyValuePair<string, byte[]> file in files) Write(Path.Combine(package, file.Key), file.Value);
            byte[] manifest = Manifest(release, files);
            Write(Path.Combine(package, "package-content.v1.json.envelope"), Trust.Envelope(manifest));
            return Write(Path.Combine(package, "package-content.v1.json"), manifest);
        }

        /// <summary>A catalog naming the Mirror Check module on the Inspect panel, with its icons among the catalog's resources.</summary>
        internal byte[] Catalog(string release, string manifestHash, DateTime issued) => Encoding.UTF8.GetBytes(
            "ZENTANOR-NATIVE-CATALOG/5\nchannel=" + Channel + "\nrevitYear=2026\ncatalogId=test-catalog\nissuedAtUtc=" +
            issued.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") + "\nexpiresAtUtc=2035-01-01T00:00:00Z\ncustom=cpt-mirror-check|" + release + "|" + manifestHash +
            "|test-key|cpt-inspect|10|ZENTANOR_MirrorCheck|" + B64("Mirror Check") + "|" + B64("Finds mirrored elements.") + "|" + B64("") + "|1|1|" +
            string.Concat(Enumerable.Repeat("mirror.png|" + IconHash + "|", 4)) + "cpt-mirror-check|Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand0|built-in|cpt.mirror-check\n" +
            "opening=door-window-views|0.3.1|2020\nend\n");

        /// <summary>Installs Mirror Check 0.1.2 and its catalog, then applies it through the runtime's own reload.</summary>
        internal byte[] InstallAndReload()
        {
            byte[] catalog = Catalog("0.1.2", InstallPackage("0.1.2"), DateTime.UtcNow.AddDays(-1));
            Write(CatalogPath + ".envelope", Trust.Envelope(catalog));
            Write(CatalogPath, catalog);
            if (!ZentanorNativeRuntime.Reload(out string detail)) throw new InvalidOperationException(detail);
            return catalog;
        }
    }
}
