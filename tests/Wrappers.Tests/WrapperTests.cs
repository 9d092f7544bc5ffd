/*
 * Exercises the tool-module wrappers against the small runtimes built in this test project. Each
 * wrapper is copied into a folder of its own beside an empty runtime directory, loaded once per
 * test run, and its module type and numbered ribbon command types are created by reflection.
 * Rather than load a runtime from disk, most tests plant the runtime assembly and entry type
 * straight into the module's private fields, then drive Start, clicks, state export and import,
 * PrepareStop and Stop in the order a host would. The runtimes keep static counters and flags, so
 * tests read them against earlier values, clear them or reset them in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TestSupport;
using Xunit;
using Zalnetra.JalveLio.GlobalFindReplace;
using Zalnetra.JalveLio.MirrorCheck;
using Zalnetra.PlaneAlignmentCheck;
using Zalnetra.QuasaLin.Modules;
using Zalnetra.ViewHistoryNavigation;

namespace Wrappers.Tests
{
    public class WrapperTests
    {
        /// <summary>
        /// Wrapper assembly names, used both as the DLL file name in the build output and as the
        /// key of the load cache.
        /// </summary>
        private const string GlobalFindReplace = "Zalnetra.ZENTANOR.Modules.global_find_replace.R2021.V0_1_6";
        private const string MirrorCheck = "Zalnetra.ZENTANOR.Modules.cpt_mirror_check.R2026.V0_1_2";
        private const string ViewHistory = "Zalnetra.ZENTANOR.Modules.cpt_view_history.R2019.V0_1_5";
        private const string PlaneAlignment = "Zalnetra.ZENTANOR.Modules.cpt_plane_alignment_check.R2026.V0_1_2";
        /// <summary>
        /// Every wrapper the state round-trip test walks through; it includes the four named above.
        /// </summary>
        private static readonly string[] All =
        {
            "Zalnetra.ZENTANOR.Modules.cpt_production_batches.R2026.V0_1_4", "Zalnetra.ZENTANOR.Modules.cpt_datum_heads.R2026.V0_2_2",
            "Zalnetra.ZENTANOR.Modules.cpt_shared_parameter_transfer.R2021.V0_1_2", GlobalFindReplace, "Zalnetra.ZENTANOR.Modules.cpt_refamily.R2022.V0_5_4",
            ViewHistory, "Zalnetra.ZENTANOR.Modules.cpt_parameter_modifier.R2026.V0_1_1", "Zalnetra.ZENTANOR.Modules.cpt_room_dimensions.R2020.V0_1_8",
            MirrorCheck, "Zalnetra.ZENTANOR.Modules.cpt_view_history.R2025.V0_1_5", "Zalnetra.ZENTANOR.Modules.annotation_align.R2020.V0_1_3",
            "Zalnetra.ZENTANOR.Modules.cpt_datum_heads.R2022.V0_2_2", "Zalnetra.ZENTANOR.Modules.cpt_animation.R2019.V0_1_5",
            "Zalnetra.ZENTANOR.Modules.cpt_dimension_cleaner.R2025.V0_2_2", PlaneAlignment, "Zalnetra.ZENTANOR.Modules.cpt_brivoto_browser.R2020.V0_2_13",
            "Zalnetra.ZENTANOR.Modules.smart_exporter.R2024.V1_9_21", "Zalnetra.ZENTANOR.Modules.cpt_easy_place_views.R2026.V0_1_4"
        };
        /// <summary>
        /// Caches by wrapper name so each wrapper is copied and loaded only once per test run.
        /// </summary>
        private static readonly Dictionary<string, Assembly> loaded = new Dictionary<string, Assembly>();
        /// <summary>
        /// One host document titled "Wrapped" with no elements, shared by every test here; the
        /// native runtime's message echoes that title.
        /// </summary>
        private static readonly UIApplication ui = Host.Open(@"{ ""Title"": ""Wrapped"", ""Elements"": [] }");
        /// <summary>
        /// One module host shared by all wrappers; module instances from Module() are fresh on each
        /// call but all start on this host.
        /// </summary>
        private static readonly TestModuleHost host = new TestModuleHost(ui, 2024);

        /// <summary>A wrapper loaded from a copy of bin/ in a folder of its own, so the runtime/ beside it is the test's.</summary>
        private static Assembly Wrapper(string name)
        {
            if (loaded.TryGetValue(name, out Assembly wrapper)) return wrapper;
            // Two GetDirectoryName calls climb from the test DLL's path to its folder and then to
            // that folder's parent, for example from bin/Wrappers.Tests/Wrappers.Tests.dll up to
            // bin, where the wrapper DLLs are expected.
            string bin = Path.GetDirectoryName(Path.GetDirectoryName(new Uri(typeof(WrapperTests).Assembly.CodeBase).LocalPath));
            string folder = Path.Combine(Host.Folder, "wrappers", name);
            // The runtime subfolder is created empty, so the wrapper finds only what a test copies
            // into it.
            Directory.CreateDirectory(Path.Combine(folder, "runtime"));
            // Overwrite is on so a copy left by an earlier run does not stop the test.
            File.Copy(Path.Combine(bin, name + ".dll"), Path.Combine(folder, name + ".dll"), true);
            return loaded[name] = Assembly.LoadFrom(Path.Combine(folder, name + ".dll"));
        }

        /// <summary>
        /// Passing true to GetType makes a missing module type fail the test at once instead of
        /// returning null.
        /// </summary>
        private static IZentanorModuleV1 Module(string name) => (IZentanorModuleV1)Activator.CreateInstance(Wrapper(name).GetType("Zalnetra.QuasaLin.CustomToolModule.ZentanorCustomToolModule", true));

        /// <summary>
        /// Stands in for what LoadRuntime leaves once the pin matched and the file was loaded: the
        /// runtime assembly and its entry type. Execute, state and stop go on from there.
        /// </summary>
        private static IZentanorModuleV1 BehindPin(IZentanorModuleV1 module, Type entry)
        {
            // The field names must match the wrapper's private fields; otherwise GetField returns
            // null and SetValue throws.
            module.GetType().GetField("runtime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(module, entry.Assembly);
            module.GetType().GetField("entry", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(module, entry);
            return module;
        }

        /// <summary>Runs a ribbon command class of the wrapper as Revit would.</summary>
        private static string Click(string name, int command, Result expected)
        {
            // The command index is appended to the type name, so command 0 is ZentanorToolCommand0
            // and command 1 is ZentanorToolCommand1.
            IExternalCommand click = (IExternalCommand)Activator.CreateInstance(Wrapper(name).GetType("Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand" + command, true));
            string message = "";
            // The returned result is checked here, so callers only look at the message the command
            // wrote.
            Assert.Equal(expected, click.Execute(new ExternalCommandData(ui), ref message, new ElementSet()));
            return message;
        }

        /// <summary>
        /// Each stop context carries the reason and the current UTC time.
        /// </summary>
        private static ZentanorModuleStopContext Because(ZentanorModuleStopReason reason) => new ZentanorModuleStopContext(reason, DateTime.UtcNow);

        [Fact]
        public void ARuntimeWhoseHashIsNotThePinIsRefusedWithTheWrappersMessage()
        {
            string self = new Uri(typeof(WrapperTests).Assembly.CodeBase).LocalPath;
            // Copies the test assembly itself under the runtime's file name, so its bytes cannot
            // be the pinned ones; Start succeeds and the refusal comes on the first click.
            File.Copy(self, Path.Combine(Path.GetDirectoryName(Wrapper(MirrorCheck).Location), "runtime", "Zalnetra.MirrorCheck_0_1_2.dll"), true);
            IZentanorModuleV1 mirror = Module(MirrorCheck);
            mirror.Start(host);
            Assert.Equal("Custom runtime digest mismatch.", Click(MirrorCheck, 0, Result.Failed));
            // The refused load leaves the module reporting Idle.
            Assert.Same(ZentanorModuleActivity.Idle, mirror.GetActivity());
            mirror.Stop(Because(ZentanorModuleStopReason.Upgrade));

            // View History loads its runtime at Start, and refuses it there.
            File.Copy(self, Path.Combine(Path.GetDirectoryName(Wrapper(ViewHistory).Location), "runtime", "Zalnetra.ZENTANOR.JalveLio.ViewHistory.R2019.V0_1_5.dll"), true);
            // Unlike Mirror Check, the refusal surfaces from Start itself as an
            // InvalidDataException.
            Assert.Equal("Custom runtime digest mismatch.", Assert.Throws<InvalidDataException>(() => Module(ViewHistory).Start(host)).Message);
        }

        [Fact]
        public void BehindThePinEachKindReachesItsEntry()
        {
            IZentanorModuleV1 native = BehindPin(Module(GlobalFindReplace), typeof(GlobalFindReplaceCommand));
            native.Start(host);
            // Runs is static and may already count earlier runs, so the check is made against its
            // value before the click.
            int runs = GlobalFindReplaceCommand.Runs;
            Assert.Equal("ran on Wrapped", Click(GlobalFindReplace, 0, Result.Succeeded));
            Assert.Equal(runs + 1, GlobalFindReplaceCommand.Runs);
            native.Stop(Because(ZentanorModuleStopReason.Upgrade));

            IZentanorModuleV1 single = BehindPin(Module(MirrorCheck), typeof(MirrorCheckCommand));
            single.Start(host);
            Click(MirrorCheck, 0, Result.Succeeded);
            // Assert.Same proves the one-argument overload received the shared application; the
            // two-argument overload would have thrown.
            Assert.Same(ui, MirrorCheckCommand.RanOn);
            single.Stop(Because(ZentanorModuleStopReason.Upgrade));

            IZentanorModuleV1 history = BehindPin(Module(ViewHistory), typeof(ViewHistoryApplication));
            history.Start(host);
            // Cleared after Start because the static list may hold steps from earlier tests.
            ViewHistoryApplication.Steps.Clear();
            Click(ViewHistory, 0, Result.Succeeded);
            Click(ViewHistory, 1, Result.Succeeded);
            // Command 0 passes -1 and command 1 passes 1 as the direction.
            Assert.Equal(new[] { -1, 1 }, ViewHistoryApplication.Steps);
            Assert.NotNull(ViewHistoryApplication.Attached);
            history.Stop(Because(ZentanorModuleStopReason.Upgrade));
        }

        [Fact]
        public void StateRoundTripsAndAnotherToolsEnvelopeIsRefused()
        {
            // Exports from fresh, unstarted modules; each envelope is stamped with its tool's
            // ModuleId.
            List<ZentanorModuleStateEnvelope> exported = All.Select(name => Module(name).ExportState()).ToList();
            for (int i = 0; i < All.Length; i++)
            {
                Module(All[i]).ImportState(exported[i]);
                // Choosing by ModuleId rather than by index skips any envelope carrying the same
                // id as the one under test.
                ZentanorModuleStateEnvelope other = exported.First(e => e.ModuleId != exported[i].ModuleId);
                Assert.Equal("The custom tool state envelope is invalid.", Assert.Throws<InvalidDataException>(() => Module(All[i]).ImportState(other)).Message);
            }
            // A well-formed envelope for this tool is still refused, because this wrapper accepts
            // no transient payload.
            Assert.Equal("This tool has no transient state schema.", Assert.Throws<InvalidDataException>(() => Module(GlobalFindReplace).ImportState(new ZentanorModuleStateEnvelope
            { ModuleId = "global-find-replace", SchemaVersion = 1, Scope = "process-session", ScopeKey = "", Payload = new byte[] { 7 } })).Message);

            // View History carries its session across: objects travel as the host's session tokens.
            IZentanorModuleV1 before = BehindPin(Module(ViewHistory), typeof(ViewHistoryApplication));
            before.Start(host);
            // Set after Start, so ExportState passes this object through the host's token
            // function.
            ViewHistoryApplication.Remembered = new object();
            ZentanorModuleStateEnvelope session = before.ExportState();
            before.Stop(Because(ZentanorModuleStopReason.Upgrade));
            IZentanorModuleV1 after = Module(ViewHistory);
            // The session is imported before Start; Assert.Same below proves the token was
            // resolved back to the very same object once the planted runtime started.
            after.ImportState(session);
            BehindPin(after, typeof(ViewHistoryApplication)).Start(host);
            Assert.Same(ViewHistoryApplication.Remembered, ViewHistoryApplication.Restored);
            after.Stop(Because(ZentanorModuleStopReason.Upgrade));
        }

        [Fact]
        public void StopAndQuiescenceAnswerFromTheRuntimesHooks()
        {
            IZentanorModuleV1 module = Module(GlobalFindReplace);
            module.Start(host);
            // Without a planted runtime, Start succeeds and the module is Idle.
            Assert.Same(ZentanorModuleActivity.Idle, module.GetActivity());
            BehindPin(module, typeof(GlobalFindReplaceCommand));
            try
            {
                GlobalFindReplaceCommand.Quiet = false;
                // With Quiet off, the runtime's IsQuiescent returns false and the wrapper reports
                // pending work.
                Assert.True(module.GetActivity().HasPendingWork);
                ZentanorModuleStopDecision upgrade = module.PrepareStop(Because(ZentanorModuleStopReason.Upgrade));
                Assert.Equal(ZentanorModuleStopDisposition.Busy, upgrade.Disposition);
                Assert.Equal("Finish or close the tool and wait for its pending Revit work to complete.", upgrade.Detail);
                // A shutdown stop is Ready even while the runtime is busy; only the upgrade is
                // held back.
                Assert.Equal(ZentanorModuleStopDisposition.Ready, module.PrepareStop(Because(ZentanorModuleStopReason.RevitShutdown)).Disposition);

                GlobalFindReplaceCommand.Clean = false;
                // With Clean off, StopInApiContext returns false and Stop throws instead of
                // finishing.
                Assert.Equal("Custom tool cleanup is incomplete.", Assert.Throws<InvalidOperationException>(() => module.Stop(Because(ZentanorModuleStopReason.Upgrade))).Message);
            }
            finally { GlobalFindReplaceCommand.Quiet = GlobalFindReplaceCommand.Clean = true; }
            Click(GlobalFindReplace, 0, Result.Succeeded); // the refused stop left the module active
            module.Stop(Because(ZentanorModuleStopReason.Upgrade));
            // Once stopped, every click of this wrapper fails with this message.
            Assert.Equal("The custom module is not active.", Click(GlobalFindReplace, 0, Result.Failed));

            // A legacy modeless runtime has no cleanup hook: once run, it holds its update until Revit restarts.
            IZentanorModuleV1 legacy = BehindPin(Module(PlaneAlignment), typeof(PlaneAlignmentEntry));
            legacy.Start(host);
            // Before the first click the legacy runtime is Idle and could be stopped.
            Assert.Same(ZentanorModuleActivity.Idle, legacy.GetActivity());
            Click(PlaneAlignment, 0, Result.Succeeded);
            // After a click an upgrade is Busy, since the runtime has no hook to release what it
            // holds.
            Assert.Equal(ZentanorModuleStopDisposition.Busy, legacy.PrepareStop(Because(ZentanorModuleStopReason.Upgrade)).Disposition);
            // Cleanup after a failed activation is still Ready.
            Assert.Equal(ZentanorModuleStopDisposition.Ready, legacy.PrepareStop(Because(ZentanorModuleStopReason.ActivationFailureCleanup)).Disposition);
            legacy.Stop(Because(ZentanorModuleStopReason.RevitShutdown));
        }
    }
}
