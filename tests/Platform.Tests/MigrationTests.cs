/*
 * Tests the migrating catalog controller over a checkpoint store on disk. Each Apply verifies a
 * snapshot through the coordinator, runs the transition through a recording port, and on success
 * stores that snapshot as the replay snapshot. A failing port call, a failing verification or a
 * snapshot too large for the checkpoint each leave the last committed catalog in force, both in
 * the controller and in the stored checkpoint. The protector and verifier defined here reduce the
 * payload bytes to a catalog name.
 */
using System;
using System.IO;
using System.Text;
using TestSupport;
using Xunit;
using Zalnetra.QuasaLin.ModuleHost.Migration;
using Zalnetra.QuasaLin.ModuleHost.Native;

namespace Platform.Tests
{
    public class MigrationTests
    {
        /// <summary>Keeps checkpoint bytes as they are; the store's own framing and codec still apply.</summary>
        private sealed class PlainProtector : IZentanorMigrationDataProtector
        {
            /// <summary>
            /// Each call returns a new array rather than the argument, so the store and caller
            /// never share a buffer.
            /// </summary>
            public byte[] Protect(byte[] plaintext, byte[] context) => (byte[])plaintext.Clone();
            public byte[] Unprotect(byte[] protectedBytes, byte[] context) => (byte[])protectedBytes.Clone();
        }

        /// <summary>Verifies a snapshot whose payload names its catalog; "bad" does not verify.</summary>
        private sealed class NamedVerifier : IZentanorMigrationSnapshotVerifier<ZentanorNativeCatalog>
        {
            /// <summary>
            /// The catalog hash and its single module id are both the payload's name. So
            /// Snapshot("two") yields module "two", which RecordingPort("activate two") then fails.
            /// </summary>
            public ZentanorNativeCatalog Verify(ZentanorMigrationSignedSnapshot snapshot, DateTime utcNow)
            {
                string name = Encoding.UTF8.GetString(snapshot.NativePayload);
                // The message is the one the real store raises for a bad signature, so the detail
                // text matches the production case.
                if (name == "bad") throw new InvalidDataException("Catalog signature is invalid.");
                return new ZentanorNativeCatalog { CatalogSha256 = name, Modules = new System.Collections.Generic.List<ZentanorNativeModuleEntry> { new ZentanorNativeModuleEntry { ModuleId = name, Release = "1.0.0" } } };
            }
        }

        /// <summary>
        /// The selector is NativeOnly, with fixed paths for Production 2024. The envelope is a
        /// single byte because NamedVerifier never reads it.
        /// </summary>
        private static ZentanorMigrationSignedSnapshot Snapshot(string name) => new ZentanorMigrationSignedSnapshot
        {
            Selector = ZentanorMigrationSelector.NativeOnly, NativeSourcePath = "/catalog/native.catalog.v1.txt", PackageRoot = "/catalog/packages",
            Channel = "Production", RevitYear = 2024, NativePayload = Encoding.UTF8.GetBytes(name), NativeEnvelope = new byte[] { 1 }
        };

        [Fact]
        public void ControllerCommitsAVerifiedCatalogDurablyAndKeepsItWhenTheNextOneFails()
        {
            // A new folder named from a Guid keeps each test's checkpoint file apart from the
            // others.
            ZentanorWindowsMigrationCheckpointStore store = new ZentanorWindowsMigrationCheckpointStore(Path.Combine(Host.Folder, "checkpoint-" + Guid.NewGuid().ToString("N")), "catalog.bin", "test", new PlainProtector());
            ZentanorMigratingCatalogController controller = new ZentanorMigratingCatalogController(new ZentanorMigrationCheckpointCoordinator<ZentanorNativeCatalog>(store, new NamedVerifier()));
            DateTime now = DateTime.UtcNow;

            ZentanorMigrationReloadResult first = controller.Apply(Snapshot("one"), now, new CatalogTests.RecordingPort());
            Assert.True(first.Applied, first.Detail);
            Assert.Equal("one", controller.CurrentCatalog.CatalogSha256);
            // After a successful apply the checkpoint is back in the Stable phase, and replay
            // points at the committed snapshot.
            Assert.Equal(ZentanorMigrationCheckpointPhase.Stable, store.Read(now).Phase);
            Assert.Equal("one", Encoding.UTF8.GetString(store.Read(now).ReplaySnapshot.NativePayload));

            // An activation failure rolls the open checkpoint back to the committed catalog.
            ZentanorMigrationReloadResult second = controller.Apply(Snapshot("two"), now, new CatalogTests.RecordingPort("activate two"));
            Assert.False(second.Applied);
            Assert.Equal("activate two failed.", second.Detail);
            Assert.Equal("one", controller.CurrentCatalog.CatalogSha256);
            Assert.Equal("one", Encoding.UTF8.GetString(store.Read(now).ReplaySnapshot.NativePayload));
            // The port fails only the activation, so its rollback and restore succeed and no
            // restart is asked for.
            Assert.False(controller.RestartRequired);

            // A candidate that does not verify is rejected and the checkpointed catalog stays in force.
            ZentanorMigrationReloadResult third = controller.Apply(Snapshot("bad"), now, new CatalogTests.RecordingPort());
            Assert.False(third.Applied);
            // Only containment is checked, so the detail may add text around the verifier's
            // message.
            Assert.Contains("Catalog signature is invalid.", third.Detail);
            Assert.Equal("one", controller.CurrentCatalog.CatalogSha256);
        }

        [Fact]
        public void CandidateWithALegacyPathTooLongForTheCheckpointIsRejectedAndTheCheckpointStaysReadable()
        {
            ZentanorWindowsMigrationCheckpointStore store = new ZentanorWindowsMigrationCheckpointStore(Path.Combine(Host.Folder, "checkpoint-" + Guid.NewGuid().ToString("N")), "catalog.bin", "test", new PlainProtector());
            ZentanorMigratingCatalogController controller = new ZentanorMigratingCatalogController(new ZentanorMigrationCheckpointCoordinator<ZentanorNativeCatalog>(store, new NamedVerifier()));
            DateTime now = DateTime.UtcNow;
            Assert.True(controller.Apply(Snapshot("one"), now, new CatalogTests.RecordingPort()).Applied);

            ZentanorMigrationSignedSnapshot legacy = Snapshot("two");
            // Switching to DefaultOneTime brings in the legacy fields. The legacy path is 8 + 2000
            // = 2008 characters long.
            legacy.Selector = ZentanorMigrationSelector.DefaultOneTime; legacy.LegacySourcePath = "/legacy/" + new string('a', 2000); legacy.LegacyEnvelope = new byte[] { 1 };
            Assert.False(controller.Apply(legacy, now, new CatalogTests.RecordingPort()).Applied);
            // Reading still works after the rejection and returns catalog one, so the rejected
            // candidate left the stored checkpoint intact.
            Assert.Equal("one", Encoding.UTF8.GetString(store.Read(now).ReplaySnapshot.NativePayload));
        }
    }
}
