/*
 * Checks the update flow at three points, each against a fresh signed installation. The first test
 * covers the application manifest and the tool catalog. The second covers a verified catalog that
 * offers nothing new. The third covers a newer package that is staged. The tool tests share the
 * same pieces: an installation, a handler filled with published files, and a stager built over
 * both. The handler is built by Publish, and the stager by Updater. Every test ends with
 * ZentanorNativeRuntime.Shutdown in a finally block, because SignedInstall's constructor writes
 * the runtime's static fields through reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Rocks.ArrayFamilyByPath;
using Xunit;
using Zalnetra.QuasaLin.ModuleHost.Native;
using Zalnetra.QuasaLin.ToolTransport;

namespace Platform.Tests
{
    /// <summary>
    /// The Update Center's checks behind its wall ("ZENTANOR tools are not initialized…", the signed
    /// trust list): the application manifest against the pinned release key, and the tool catalog and
    /// packages against a trust of the test's own, downloaded from the update service stand-in.
    /// </summary>
    public class UpdateTests
    {
        /// <summary>
        /// The base address for every request. The handler below answers only by the request path,
        /// so only the paths built from this base matter.
        /// </summary>
        private static readonly Uri Origin = new Uri("https://updates.veritek.example/");

        /// <summary>The tool updater ZentanorNativeRuntime.CreateToolUpdater makes for the active channel, its transport answered by the stand-in.</summary>
        private static ZentanorToolUpdateStager Updater(SignedInstall install, UpdateServiceStandIn service)
        {
            // The transport sends through the given handler instead of the network, with a
            // five-minute timeout.
            ZentanorToolHttpsTransport transport = new ZentanorToolHttpsTransport(Origin, TimeSpan.FromMinutes(5), service);
            // The stager works from the installation's own catalog path, package root, channel,
            // year and test trust, so what it verifies and stages lands in this test's folder.
            return new ZentanorToolUpdateStager(Origin, install.CatalogPath, install.PackageRoot, install.Channel, SignedInstall.Year, install.Trust,
                new ZentanorRevitHostAssemblyTrust(), transport.Download, null, injectedOwner: transport);
        }

        /// <summary>
        /// Serves a catalog the way the stager fetches it. The envelope sits at the channel's fixed
        /// catalog-v6 path for Revit 2026, and the catalog bytes are filed under their own hash.
        /// </summary>
        private static UpdateServiceStandIn Publish(SignedInstall install, byte[] catalog, byte[] envelope)
        {
            UpdateServiceStandIn service = new UpdateServiceStandIn();
            service.Files["/tools/v1/" + install.Channel + "/Revit2026/catalog-v6.envelope"] = envelope;
            service.Files["/tools/v1/objects/" + CatalogTests.Hash(catalog)] = catalog;
            return service;
        }

        /// <summary>
        /// Both failures must be reported without anything being written to the installation.
        /// </summary>
        [Fact]
        public void ManifestsThatDoNotVerifyAreReportedAndNothingIsStaged()
        {
            // The application manifest, signed with a key other than the release key the program pins.
            RSACryptoServiceProvider key = new CatalogTests.TestTrust().Key;
            byte[] release = Encoding.UTF8.GetBytes("<release><product>ZALNETRA Revit Tools</product><channel>stable</channel><version>0.20.156</version>" +
                "<publishedUtc>2026-12-01T00:00:00Z</publishedUtc><downloadUrl>https://updates.revit-center.example/stable/ZENTANOR%200.20.156.exe</downloadUrl>" +
                "<sha256>" + new string('A', 64) + "</sha256><fileSize>1000</fileSize><minimumRevitVersion>2019</minimumRevitVersion><maximumRevitVersion>2026</maximumRevitVersion></release>");
            // The manifest carries the payload as base64 together with an RSA-SHA256 signature
            // over those exact payload bytes.
            string manifest = "<zalnetra-update schemaVersion=\"1\"><payload encoding=\"base64\">" + Convert.ToBase64String(release) + "</payload><signature algorithm=\"RSA-SHA256\">" +
                Convert.ToBase64String(key.SignData(release, CryptoConfig.MapNameToOID("SHA256"))) + "</signature></zalnetra-update>";
            // BeginCheck runs in the background. The loop polls every 20 ms while the status is
            // still Checking, and gives up after ten seconds so a hung check fails the assertions
            // instead of the run.
            ZalnetraUpdateService.BeginCheck("stable", channel => ZalnetraUpdateManifestParser.ParseAndVerify(manifest));
            Stopwatch waited = Stopwatch.StartNew();
            while (ZalnetraUpdateService.GetSnapshot().Status == ZalnetraUpdateStatus.Checking && waited.Elapsed < TimeSpan.FromSeconds(10)) Thread.Sleep(20);
            ZalnetraUpdateSnapshot snapshot = ZalnetraUpdateService.GetSnapshot();
            Assert.Equal(ZalnetraUpdateStatus.Error, snapshot.Status);
            Assert.Equal("The update could not be verified as an official ZALNETRA release.", snapshot.ErrorMessage);
            Assert.False(snapshot.UpdateAvailable);

            // A tool catalog whose envelope signs other bytes.
            SignedInstall install = new SignedInstall();
            try
            {
                // The manifest hash in this catalog is never reached, because verification stops
                // at the envelope.
                byte[] catalog = install.Catalog("0.1.2", new string('A', 64), DateTime.UtcNow);
                // The envelope signs the release bytes rather than the catalog, so the signature
                // is valid but does not match the catalog it is served with.
                UpdateServiceStandIn service = Publish(install, catalog, install.Trust.Envelope(catalog, signed: release));
                using (ZentanorToolUpdateStager updater = Updater(install, service))
                    Assert.Equal("Catalog signature is invalid.", Assert.Throws<InvalidDataException>(() => ZalnetraUpdateService.CheckToolUpdateAvailability(updater, CancellationToken.None)).Message);
                // SignedInstall only names PackageRoot and never creates it, so the folder's
                // absence shows that nothing was staged.
                Assert.False(Directory.Exists(install.PackageRoot));
            }
            finally { ZentanorNativeRuntime.Shutdown(); }
        }

        [Fact]
        public void VerifiedCatalogNamingNothingNewerReportsTheToolsUpToDate()
        {
            SignedInstall install = new SignedInstall();
            try
            {
                // InstallAndReload installs 0.1.2 and returns its catalog. Publishing those same
                // bytes means the service offers exactly what is installed.
                byte[] catalog = install.InstallAndReload();
                using (ZentanorToolUpdateStager updater = Updater(install, Publish(install, catalog, install.Trust.Envelope(catalog))))
                using (ZentanorToolUpdateOffer offer = ZalnetraUpdateService.CheckToolUpdateAvailability(updater, CancellationToken.None))
                {
                    Assert.Equal("Installed tools match the signed catalog.", ZentanorNativeRuntime.DescribeToolUpdate(offer, out bool available));
                    Assert.False(available);
                }
            }
            finally { ZentanorNativeRuntime.Shutdown(); }
        }

        [Fact]
        public void NewerToolPackageIsStagedForTheNextStart()
        {
            SignedInstall install = new SignedInstall();
            try
            {
                // The currently installed version is captured first so it can be compared after
                // staging.
                install.InstallAndReload();
                string installed = ZentanorNativeRuntime.InstalledToolsVersion;
                Dictionary<string, byte[]> files = SignedInstall.Files();
                // The 0.1.3 manifest lists the same files as 0.1.2, so it differs only in its
                // release field and therefore in its hash.
                byte[] manifest = SignedInstall.Manifest("0.1.3", files);
                string manifestHash = CatalogTests.Hash(manifest);
                byte[] catalog = install.Catalog("0.1.3", manifestHash, DateTime.UtcNow);
                UpdateServiceStandIn service = Publish(install, catalog, install.Trust.Envelope(catalog));
                service.Files["/tools/v1/objects/" + manifestHash] = manifest;
                // The envelope path ends in "test-key", the key name the catalog line gives for
                // the module.
                service.Files["/tools/v1/envelopes/" + manifestHash + "/test-key"] = install.Trust.Envelope(manifest);
                // Every listed file is served under its own hash, as the manifest records it.
                foreach (byte[] file in files.Values) service.Files["/tools/v1/objects/" + CatalogTests.Hash(file)] = file;

                using (ZentanorToolUpdateStager updater = Updater(install, service))
                using (ZentanorToolUpdateOffer offer = ZalnetraUpdateService.CheckToolUpdateAvailability(updater, CancellationToken.None))
                {
                    Assert.Equal("Update: cpt-mirror-check 0.1.2 -> 0.1.3", ZentanorNativeRuntime.DescribeToolUpdate(offer, out bool available));
                    Assert.True(available);
                    using (ZentanorToolUpdateOffer staged = updater.Stage(offer, CancellationToken.None, null))
                    {
                        // The package is stored by its manifest hash, where the staged catalog's next load finds it; the installed tools stay.
                        string package = Path.Combine(install.PackageRoot, "by-hash", manifestHash.Substring(0, 32));
                        Assert.Equal(Path.Combine(package, "package-content.v1.json"), staged.Catalog.Modules.Single().ManifestPath);
                        Assert.Equal(manifest, File.ReadAllBytes(Path.Combine(package, "package-content.v1.json")));
                        Assert.All(files, file => Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(package, file.Key))));
                        // Staging leaves the running installation untouched; the new package is
                        // only picked up when the staged catalog is loaded.
                        Assert.Equal(installed, ZentanorNativeRuntime.InstalledToolsVersion);
                    }
                }
            }
            finally { ZentanorNativeRuntime.Shutdown(); }
        }
    }
}
