/*
 * Tests the native catalog path in three stages. The store checks a signed catalog text against an
 * RSA envelope before parsing it. The transition compares the module entries of a previous and a
 * next catalog and drives a transition port, whose calls are recorded and compared as whole
 * sequences. The lifecycle host's catalog checkpoint is checked for what it leaves running after
 * an activation fails. TestTrust supplies both the trusted key and the envelopes signed with it,
 * and MigrationTests reuses RecordingPort.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TestSupport;
using Xunit;
using Zalnetra.QuasaLin.ModuleHost;
using Zalnetra.QuasaLin.ModuleHost.Migration;
using Zalnetra.QuasaLin.ModuleHost.Native;
using Zalnetra.QuasaLin.Modules;

namespace Platform.Tests
{
    public class CatalogTests
    {
        /// <summary>
        /// BitConverter gives uppercase hex pairs joined by dashes, so removing the dashes yields
        /// 64 uppercase characters. The same form serves as the envelope's manifestSha256 and as
        /// the expected CatalogSha256.
        /// </summary>
        internal static string Hash(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }

        /// <summary>Trust handed to the store behind the signed trust list: one test key under one id.</summary>
        internal sealed class TestTrust : IZentanorModuleSigningTrustV1
        {
            /// <summary>
            /// A fresh 2048-bit key is generated for each TestTrust, so a test must sign and verify
            /// with the same instance.
            /// </summary>
            internal readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
            /// <summary>
            /// Only the id "test-key" resolves; any other id returns false with default parameters,
            /// which the store reports as an untrusted key. The time argument is ignored.
            /// </summary>
            public bool TryGetPublicKey(string keyId, DateTime utcNow, out RSAParameters publicKey)
            {
                publicKey = keyId == "test-key" ? Key.ExportParameters(false) : default(RSAParameters);
                return keyId == "test-key";
            }
            /// <summary>
            /// The manifest hash always covers payload, but the signature covers signed when it is
            /// given. Passing signed lets a test make the hash agree while the signature covers
            /// other bytes; passing a different payload than the one loaded makes the hash disagree
            /// instead.
            /// </summary>
            internal byte[] Envelope(byte[] payload, string keyId = "test-key", byte[] signed = null)
                => Encoding.UTF8.GetBytes("ZENTANOR-MODULE-ENVELOPE/1\nalgorithm=RSA-SHA256\nkeyId=" + keyId + "\nmanifestSha256=" + Hash(payload) + "\nsignature="
                    + Convert.ToBase64String(Key.SignData(signed ?? payload, CryptoConfig.MapNameToOID("SHA256"))) + "\n");
        }

        /// <summary>
        /// The header's channel Production and year 2024 match what Load expects. The text argument
        /// is base64-encoded into the module line and comes back as the ribbon item's text. Every
        /// manifest and icon hash field gets the same 64-character value of the right length.
        /// </summary>
        private static byte[] Catalog(string text)
        {
            string hash = new string('A', 64);
            return Encoding.UTF8.GetBytes("ZENTANOR-NATIVE-CATALOG/1\nchannel=Production\nrevitYear=2024\ncatalogId=test-catalog\n" +
                "issuedAtUtc=" + DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") + "\nexpiresAtUtc=2035-01-01T00:00:00Z\n" +
                "module=model-check|1.2.0|" + hash + "|test-key|tools|10|ZENTANOR_ModelCheck|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) +
                "|icons/large.png|" + hash + "|icons/small.png|" + hash + "|model-check|Rocks.ModelCheckCommand\n" +
                "opening=door-window-views|0.3.1|2020\nend\n");
        }

        /// <summary>
        /// Both paths sit under Host.Folder, and the expected channel, year and current time are
        /// passed alongside the bytes and envelope, so only payload, envelope and trust vary
        /// between calls.
        /// </summary>
        private static ZentanorNativeCatalog Load(byte[] payload, byte[] envelope, IZentanorModuleSigningTrustV1 trust)
        {
            string root = Path.Combine(Host.Folder, "catalog");
            return ZentanorNativeCatalogStore.LoadSnapshot(payload, envelope, Path.Combine(root, "native.catalog.v1.txt"), Path.Combine(root, "packages"), "Production", 2024, trust, DateTime.UtcNow);
        }

        [Fact]
        public void StoreReadsASignedCatalogAndRefusesOneWhoseSignatureDoesNotVerify()
        {
            TestTrust trust = new TestTrust();
            byte[] payload = Catalog("Model Check");

            // A matching envelope from the same trust loads. CatalogSha256 is the hash of the
            // payload bytes exactly as passed.
            ZentanorNativeCatalog catalog = Load(payload, trust.Envelope(payload), trust);
            Assert.Equal(Hash(payload), catalog.CatalogSha256);
            Assert.Equal("model-check", catalog.Modules.Single().ModuleId);
            ZentanorRibbonItemV1 item = catalog.Ribbon.Items.Single();
            // The panel comes from the module line's panel field, the text from the decoded base64
            // field, and the command id from the module line, so one line fills all three.
            Assert.Equal(new[] { "tools", "Model Check", "model-check" }, new[] { item.PanelId, item.Text, item.Commands[0].CommandId });

            byte[] changed = Catalog("Model Check!");
            // Here the manifest hash matches the changed payload but the signature covers the
            // original, so only the signature check fails. The exact message strings are asserted,
            // so changing them in the store breaks this test.
            Assert.Equal("Catalog signature is invalid.", Assert.Throws<InvalidDataException>(() => Load(changed, trust.Envelope(changed, signed: payload), trust)).Message);
            // The envelope is built for the original payload, so its manifest hash does not match
            // the changed bytes.
            Assert.Equal("Catalog envelope identity is invalid.", Assert.Throws<InvalidDataException>(() => Load(changed, trust.Envelope(payload), trust)).Message);
            // The signature is valid, but TryGetPublicKey knows no key under "other-key".
            Assert.Equal("Catalog signing key is not trusted.", Assert.Throws<InvalidDataException>(() => Load(payload, trust.Envelope(payload, "other-key"), trust)).Message);
        }

        /// <summary>A transition port that records each call and fails the ones it is told to.</summary>
        internal sealed class RecordingPort : IZentanorNativeCatalogTransitionPort
        {
            /// <summary>
            /// Call names are recorded in call order, including the one that throws, so assertions
            /// can compare the full sequence.
            /// </summary>
            internal readonly List<string> Calls = new List<string>();
            private readonly HashSet<string> failing;
            internal RecordingPort(params string[] fail) { failing = new HashSet<string>(fail); }
            /// <summary>
            /// The call is recorded before the failure check, which is why a failed call such as
            /// "activate c" still appears in Calls.
            /// </summary>
            private void Call(string call) { Calls.Add(call); if (failing.Contains(call)) throw new InvalidOperationException(call + " failed."); }
            /// <summary>
            /// The authority and ribbon calls carry the catalog hash, so sequences show which
            /// catalog each one applied.
            /// </summary>
            public void SetAuthority(ZentanorNativeCatalog catalog) => Call("authority " + catalog.CatalogSha256);
            public void ClearAuthority() => Call("clear authority");
            public void PreflightRibbon(ZentanorNativeCatalog catalog) => Call("preflight ribbon");
            public void PreflightActivate(ZentanorNativeModuleEntry entry) => Call("preflight " + entry.ModuleId);
            public void PreflightRemove(string moduleId) => Call("preflight remove " + moduleId);
            public void BeginCheckpoint(string[] moduleIds) => Call("begin " + string.Join(",", moduleIds));
            public void CommitCheckpoint() => Call("commit");
            public void RollbackCheckpoint() => Call("rollback");
            public void Activate(ZentanorNativeModuleEntry entry) => Call("activate " + entry.ModuleId);
            public void Remove(string moduleId) => Call("remove " + moduleId);
            public void ApplyRibbon(ZentanorNativeCatalog catalog) => Call("ribbon " + catalog.CatalogSha256);
            /// <summary>
            /// A null catalog is written as "none", which a first load produces when it restores
            /// the ribbon.
            /// </summary>
            public void RestoreRibbon(ZentanorNativeCatalog catalog) => Call("restore " + (catalog == null ? "none" : catalog.CatalogSha256));
        }

        /// <summary>
        /// Each module string is split on a space into id and release. The release also becomes
        /// ManifestSha256, so "b 1.1.0" differs from "b 1.0.0" in both fields.
        /// </summary>
        private static ZentanorNativeCatalog Native(string hash, params string[] modules) => new ZentanorNativeCatalog
        {
            CatalogSha256 = hash,
            Modules = modules.Select(m => m.Split(' ')).Select(m => new ZentanorNativeModuleEntry { ModuleId = m[0], Release = m[1], ManifestSha256 = m[1] }).ToList()
        };

        private static RecordingPort Apply(ZentanorNativeCatalog previous, ZentanorNativeCatalog next)
        {
            RecordingPort port = new RecordingPort();
            ZentanorNativeCatalogTransition.Apply(previous, next, port);
            return port;
        }

        [Fact]
        public void TransitionActivatesNewAndChangedModulesAndRemovesDroppedOnes()
        {
            ZentanorNativeCatalog first = Native("one", "a 1.0.0", "b 1.0.0");
            // With no previous catalog every module is new. The sequence runs authority, ribbon
            // preflight, one preflight per module, a checkpoint naming them, activations, ribbon
            // and commit.
            Assert.Equal(new[] { "authority one", "preflight ribbon", "preflight a", "preflight b", "begin a,b", "activate a", "activate b", "ribbon one", "commit" }, Apply(null, first).Calls);
            // The unchanged module is preflighted but neither activated nor named in the checkpoint.
            Assert.Equal(new[] { "authority two", "preflight ribbon", "preflight a", "preflight c", "preflight b", "preflight remove d", "begin c,b,d", "activate c", "activate b", "remove d", "ribbon two", "commit" },
                Apply(Native("one", "a 1.0.0", "b 1.0.0", "d 1.0.0"), Native("two", "a 1.0.0", "c 1.0.0", "b 1.1.0")).Calls);
        }

        [Fact]
        public void TransitionRollsBackWhatItBeganAndNamesAFailedRollback()
        {
            ZentanorNativeCatalog first = Native("one", "a 1.0.0"), second = Native("two", "c 1.0.0");
            RecordingPort port = new RecordingPort("activate c");
            // The port's exception reaches the caller unchanged.
            Assert.Equal("activate c failed.", Assert.Throws<InvalidOperationException>(() => ZentanorNativeCatalogTransition.Apply(first, second, port)).Message);
            // The five skipped calls are authority, ribbon preflight, the preflights of c and of
            // the dropped a, and begin. After the failure, authority goes back to catalog one
            // before the checkpoint rolls back and the ribbon is restored.
            Assert.Equal(new[] { "activate c", "authority one", "rollback", "restore one" }, port.Calls.Skip(5));

            // Before the checkpoint opens there is nothing to roll back; a first load clears authority.
            port = new RecordingPort("preflight ribbon");
            Assert.Throws<InvalidOperationException>(() => ZentanorNativeCatalogTransition.Apply(null, second, port));
            // Since there is no previous catalog, authority is cleared rather than set back, and
            // no rollback call appears.
            Assert.Equal(new[] { "authority two", "preflight ribbon", "clear authority", "restore none" }, port.Calls);

            port = new RecordingPort("commit", "rollback");
            string message = Assert.Throws<InvalidOperationException>(() => ZentanorNativeCatalogTransition.Apply(first, second, port)).Message;
            // The commit's message comes first, then the rollback failure labelled with
            // checkpoint, then the instruction to restart. The doubled period is the port
            // message's own period followed by the one added after it.
            Assert.Equal("commit failed. Rollback failed: checkpoint:rollback failed.. Restart Revit before retrying.", message);
        }

        /// <summary>A module of the test's own that records what the lifecycle host calls on it.</summary>
        private sealed class RecordingModule : IZentanorModuleV1
        {
            /// <summary>
            /// Calls records start, import and stop in order, so the test can tell a module that
            /// kept running from one that was stopped and started again.
            /// </summary>
            internal readonly List<string> Calls = new List<string>();
            private readonly string id, family;
            private readonly bool failStart;
            internal RecordingModule(string id, string family, bool failStart = false) { this.id = id; this.family = family; this.failStart = failStart; }
            /// <summary>
            /// RuntimeFamily is passed in from services.RuntimeFamily, so the descriptor matches
            /// the host the test composed, and the Revit year range 2019 to 2027 includes 2024.
            /// </summary>
            public ZentanorModuleDescriptor Descriptor => new ZentanorModuleDescriptor { ModuleId = id, Release = "1.0.0", AssemblyIdentity = GetType().Assembly.FullName,
                RuntimeFamily = family, SurfaceSchemaSha256 = new string('A', 64), ContractVersion = 1, MinimumRevitYear = 2019, MaximumRevitYear = 2027 };
            public ZentanorCommandBinding[] Commands => new[] { new ZentanorCommandBinding { CommandId = id + "-run", EntryType = "X" } };
            /// <summary>
            /// The start is recorded before failStart throws, so a failing module still shows its
            /// one start.
            /// </summary>
            public void Start(IZentanorModuleHostV1 host) { Calls.Add("start"); if (failStart) throw new InvalidOperationException("start failed"); }
            public ZentanorModuleActivity GetActivity() => ZentanorModuleActivity.Idle;
            public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context) => ZentanorModuleStopDecision.Ready();
            public ZentanorModuleStateEnvelope ExportState() => new ZentanorModuleStateEnvelope { ModuleId = id, SchemaVersion = 1, Scope = "process-session", ScopeKey = "", Payload = new byte[0] };
            public void ImportState(ZentanorModuleStateEnvelope state) => Calls.Add("import");
            public void Stop(ZentanorModuleStopContext context) => Calls.Add("stop");
        }

        [Fact]
        public void CatalogRollbackLeavesAListedModuleThatWasNeverReplacedRunningOnce()
        {
            // Compose from PlatformTests builds the host services without the signed trust list
            // that a full startup requires.
            PlatformTests.Compose(Host.Open("{ \"Title\": \"Platform\", \"Elements\": [] }"), 2024, "Production", out ZentanorRevitHostServices services, out _);
            ZentanorModuleLifecycleHost lifecycle = new ZentanorModuleLifecycleHost(services);
            RecordingModule kept = new RecordingModule("b-tool", services.RuntimeFamily);
            // b-tool runs before the checkpoint opens, so it is the instance the checkpoint must
            // keep.
            Assert.Equal(ZentanorModuleActivationOutcome.Activated, lifecycle.Activate(kept).Outcome);

            // The next catalog adds a-tool and changes b-tool; a-tool fails to start, so b-tool is never reached.
            ZentanorModuleLifecycleHost.CatalogCheckpoint checkpoint = lifecycle.BeginCatalogCheckpoint(new[] { "a-tool", "b-tool" });
            // A module whose start throws yields a Rejected outcome rather than an exception.
            Assert.Equal(ZentanorModuleActivationOutcome.Rejected, lifecycle.Activate(new RecordingModule("a-tool", services.RuntimeFamily, true)).Outcome);
            lifecycle.RestoreCatalogCheckpoint(checkpoint);

            // Only one start means the restore neither stopped, re-imported nor restarted the
            // module that was already running.
            Assert.Equal(new[] { "start" }, kept.Calls);
            Assert.Equal(ZentanorCommandReadiness.Ready, lifecycle.GetCommandReadiness("b-tool-run"));
        }
    }
}
