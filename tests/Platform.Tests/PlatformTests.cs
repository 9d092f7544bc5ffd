/*
 * Drives the platform through the test Revit host. A startup without a signed trust list fails and
 * adds no panels, and commands still answer with cancel messages when no catalog exists. Compose
 * reproduces phase 2 of the start so the fixed ribbon, the composer's slot routing and the host
 * services can be checked; CatalogTests also uses it to obtain services. The last test installs a
 * signed catalog, reloads, and follows a custom slot down to its module command. Captured reads
 * what the platform writes to the console, and Runtime reaches private static members of
 * ZentanorNativeRuntime by reflection.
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
using Zalnetra.QuasaLin.ModuleHost;
using Zalnetra.QuasaLin.ModuleHost.Native;

namespace Platform.Tests
{
    public class PlatformTests
    {
        /// <summary>
        /// A model with a title and no elements is all Host.Open needs for these tests.
        /// </summary>
        private const string Model = "{ \"Title\": \"Platform\", \"Elements\": [] }";

        /// <summary>
        /// The original writer is restored in finally, so an action that throws cannot leave the
        /// console redirected for later tests.
        /// </summary>
        private static string Captured(Action action)
        {
            TextWriter original = Console.Out;
            StringWriter text = new StringWriter();
            Console.SetOut(text);
            try { action(); } finally { Console.SetOut(original); }
            return text.ToString();
        }

        /// <summary>
        /// The message starts empty and is returned with whatever the command wrote, while the
        /// command's Result comes back through result.
        /// </summary>
        private static string Run(UIApplication ui, IExternalCommand command, out Result result)
        {
            string message = "";
            result = command.Execute(new ExternalCommandData(ui), ref message, new ElementSet());
            return message;
        }

        [Fact]
        public void StartupStopsAtTheSignedTrustListAndShutdownRunsClean()
        {
            UIApplication ui = Host.Open(Model);
            UIControlledApplication controlled = new UIControlledApplication(ui);
            ZentanorModulePlatformApplication platform = new ZentanorModulePlatformApplication();
            Result started = Result.Succeeded;

            // started begins as Succeeded, so the Failed assertion proves the value came from
            // OnStartup.
            string shown = Captured(() => started = platform.OnStartup(controlled));

            Assert.Equal(Result.Failed, started);
            Assert.Contains("ZENTANOR Startup: ZENTANOR tools could not start.", shown);
            // The output names the trust list under the folder for year 2024. Path.Combine keeps
            // the separator right for the platform running the test.
            Assert.Contains(Path.Combine("Revit2024", "trusted-certificates.v2.txt"), shown);
            Assert.Empty(ui.GetRibbonPanels());
            // Shutdown still succeeds after a failed startup.
            Assert.Equal(Result.Succeeded, platform.OnShutdown(controlled));
        }

        [Fact]
        public void ReloadSlotAndProxyCommandsAnswerWithoutACatalog()
        {
            UIApplication ui = Host.Open(Model);
            UIControlledApplication controlled = new UIControlledApplication(ui);
            ZentanorModulePlatformApplication platform = new ZentanorModulePlatformApplication();
            // Startup is expected to fail here, and its output is discarded; the finally block
            // still shuts the platform down.
            Captured(() => platform.OnStartup(controlled));
            try
            {
                // reload is assigned inside a lambda and read afterwards, so it needs an initial
                // value, while slot and proxy are passed straight as out arguments.
                Result reload = Result.Succeeded, slot, proxy;
                // Reload retries the failed start, which stops at the same trust list.
                string reloadMessage = null;
                string shown = Captured(() => reloadMessage = Run(ui, new ZentanorReloadCatalogCommand(), out reload));
                Assert.Equal(Result.Cancelled, reload);
                Assert.Contains("trusted-certificates.v2.txt", reloadMessage);
                Assert.Contains("ZENTANOR Update: " + reloadMessage, shown);

                // An unassigned slot and the proxy command without a catalog both cancel with a
                // message rather than fail.
                Assert.Equal("This ZENTANOR slot is not assigned.", Run(ui, new ZentanorCustomFamiliesSlot03(), out slot));
                Assert.Equal(Result.Cancelled, slot);
                Assert.Equal("The signed ZENTANOR module catalog is unavailable.", Run(ui, new ZentanorGraphicSaveProxyCommand(), out proxy));
                Assert.Equal(Result.Cancelled, proxy);
            }
            finally { platform.OnShutdown(controlled); }
        }

        /// <summary>
        /// With no arguments, member names a private static field whose value is returned.
        /// Otherwise a private static method is invoked with the arguments, so a method taking no
        /// parameters cannot be reached this way.
        /// </summary>
        private static object Runtime(string member, params object[] args)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            if (args.Length == 0) return typeof(ZentanorNativeRuntime).GetField(member, flags).GetValue(null);
            return typeof(ZentanorNativeRuntime).GetMethod(member, flags).Invoke(null, args);
        }

        /// <summary>
        /// The test's copy of phase 2 of the start (ZentanorNativeRuntime.InitializeModular), which runs only
        /// once phase 1 has read the signed trust list; the panels come from the runtime's own lookup.
        /// </summary>
        internal static ZentanorRevitRibbonComposer Compose(UIApplication ui, int year, string channel, out ZentanorRevitHostServices services, out Dictionary<string, RibbonPanel> custom)
        {
            UIControlledApplication application = new UIControlledApplication(ui);
            string assemblyPath = typeof(ZentanorNativeRuntime).Assembly.Location;
            RibbonPanel tools = (RibbonPanel)Runtime("GetOrCreatePanel", application, "ZENTANOR", "Tools");
            RibbonPanel experimental = (RibbonPanel)Runtime("GetOrCreatePanel", application, "ZENTANOR", "Experimental");
            // Panels that already hold items mean another host filled them, so composing stops
            // before adding duplicates.
            if (tools.GetItems().Count != 0 || experimental.GetItems().Count != 0)
                throw new InvalidOperationException("Another ZENTANOR ribbon host is active. Restart Revit after correcting the duplicate registration.");
            // The Integration panel exists only for year 2024 on the Review channel; otherwise the
            // composer gets null.
            RibbonPanel development = year == 2024 && channel == "Review" ? (RibbonPanel)Runtime("GetOrCreatePanel", application, "ZENTANOR", "Integration") : null;
            // The custom panels are registered first, because the composer and later lookups take
            // their dictionary.
            custom = ZentanorCustomToolFoundation.Register(application);
            ZentanorRevitRibbonComposer composer = new ZentanorRevitRibbonComposer(tools, experimental, assemblyPath, custom, development);
            services = new ZentanorRevitHostServices(application, tools, experimental, composer, year);
            application.RegisterContextMenu("ZENTANOR", new ZentanorGraphicPropertiesContextMenuCreator(assemblyPath));
            // Theme changes after composition are handed to the runtime's ribbon refresh.
            application.ThemeChanged += delegate { ZentanorNativeRuntime.RefreshRibbonTheme(); };
            return composer;
        }

        /// <summary>
        /// Single throws unless exactly one panel on the tab has that name.
        /// </summary>
        private static RibbonPanel Panel(UIApplication ui, string tab, string name) => ui.GetRibbonPanels(tab).Single(p => p.Name == name);

        [Fact]
        public void PhaseTwoComposesTheFixedRibbonHiddenUntilACatalogIsApplied()
        {
            UIApplication ui = Host.Open(Model);
            // Year 2024 with the Review channel is the one case that also builds the Integration
            // panel asserted below.
            ZentanorRevitRibbonComposer composer = Compose(ui, 2024, "Review", out ZentanorRevitHostServices services, out Dictionary<string, RibbonPanel> custom);

            Assert.Equal(new[] { "ZENTANOR", "ZENTANOR JALVELIO" }, ui.Ribbon.Tabs);
            // The dictionary's keys are compared in order, so the eight panel ids must enumerate
            // in this sequence.
            Assert.Equal(new[] { "cpt-annotations", "cpt-coordination", "cpt-dimensions", "cpt-families", "cpt-inspect", "cpt-navigation", "cpt-parameters", "cpt-sheets" }, custom.Keys);
            IList<RibbonItem> tools = Panel(ui, "ZENTANOR", "Tools").GetItems();
            PulldownButton scripts = Assert.IsType<PulldownButton>(tools[0]);
            Assert.Equal(typeof(ZentanorProjectScriptsManagerCommand).FullName, ((PushButton)scripts.GetItems().Single()).ClassName);
            // The Tools panel has 24 module slots beside the scripts pulldown, which comes first.
            Assert.Equal(24, tools.Count(i => i.Name.StartsWith("ZENTANOR_Module_tools_")));
            // Every slot of every custom panel exists, hidden, bound to the slot class of its index.
            foreach (KeyValuePair<string, RibbonPanel> pair in custom)
            {
                List<PushButton> slots = pair.Value.GetItems().Cast<PushButton>().ToList();
                Assert.Equal(24, slots.Count);
                Assert.All(slots, s => Assert.False(s.Visible || s.Enabled));
                // Slot names are one-based with two digits, so index 23 is slot 24.
                Assert.Equal("ZENTANOR_Module_" + pair.Key + "_24", slots[23].Name);
            }
            Assert.Equal(typeof(ZentanorCustomInspectSlot24).FullName, ((PushButton)custom["cpt-inspect"].GetItems()[23]).ClassName);

            IList<RibbonItem> experimental = Panel(ui, "ZENTANOR", "Experimental").GetItems();
            SplitButton graphic = experimental.OfType<SplitButton>().Single();
            Assert.Equal(new[] { typeof(ZentanorGraphicLoadProxyCommand).FullName, typeof(ZentanorGraphicSaveProxyCommand).FullName }, graphic.GetItems().Cast<PushButton>().Select(b => b.ClassName));
            ComboBox strength = experimental.OfType<ComboBox>().Single();
            Assert.Equal("GraphicStrengthMedium", strength.Current.Name);
            Assert.Equal("GraphicStrengthMedium", composer.GetChoice("ZENTANOR_GraphicProperties_Strength"));
            SplitButton publish = Assert.IsType<SplitButton>(Panel(ui, "ZENTANOR", "Integration").GetItems().Single());
            // The publish split button keeps its own face instead of following the last item used.
            Assert.False(publish.IsSynchronizedWithCurrentItem);
            Assert.Equal(new[] { "Publish", "Publish Settings" }, publish.GetItems().Select(b => b.ItemText));

            RegisteredDockablePane pane = ui.Ribbon.DockablePanes.Single();
            Assert.Equal("BRIVOTO Browser", pane.Title);
            Assert.Equal(DockPosition.Right, pane.Data.InitialState.DockPosition);
            Assert.Same(ZentanorCustomToolFoundation.BrowserContainer, services.GetService("revit.custom.browser-container", 1));
            Assert.Same(pane.Provider.GetType().Assembly, typeof(ZentanorCustomToolFoundation).Assembly);
            Assert.Same(composer.ProjectScriptsMenu, services.GetService("zentanor.ribbon.project-scripts.v1", 1));
            // Services are looked up by name and version; version 2 of this name returns null.
            Assert.Null(services.GetService("revit.ribbon.tools", 2));
        }

        /// <summary>
        /// Each item is a push control with id "C_" plus the module id and a single command.
        /// </summary>
        private static ZentanorRibbonItemV1 Item(string module, string panel, int order, string command)
            => new ZentanorRibbonItemV1 { ModuleId = module, PanelId = panel, Order = order, ControlKind = "push", ControlId = "C_" + module, Commands = new[] { new ZentanorRibbonCommandV1 { CommandId = command, EntryType = "X" } } };

        [Fact]
        public void DispatchResolvesASlotToTheCommandTheComposerBoundAndKeepsItOnRollback()
        {
            UIApplication ui = Host.Open(Model);
            ZentanorRevitRibbonComposer composer = Compose(ui, 2024, "Production", out _, out _);
            // b-tool is listed first but has order 20, while a-tool has order 10. So slot 0 of
            // tools goes to a-run and slot 1 to b-run.
            composer.Prepare(new ZentanorRibbonCatalogV1 { Items = new[] {
                Item("b-tool", "tools", 20, "b-run"), Item("a-tool", "tools", 10, "a-run"), Item("cpt-x", "cpt-families", 0, "cpt-x-run") } });
            // Only the commit makes the prepared catalog the routing; the using block then
            // disposes the update.
            using (IZentanorRibbonSurfaceTransactionV1 update = composer.BeginUpdate()) update.Commit();

            // Slots are handed out by panel, then catalog order.
            Assert.True(composer.TryGetCommand("tools", 0, out string first));
            Assert.Equal("a-run", first);
            Assert.True(composer.TryGetCommand("cpt-families", 0, out string custom));
            Assert.Equal("cpt-x-run", custom);
            // Two tools items fill slots 0 and 1, so slot 2 is empty.
            Assert.False(composer.TryGetCommand("tools", 2, out _));
            Assert.True(composer.TryGetControl("b-run", out object control));
            // Slot 1 is bound to the class numbered 02, following the one-based naming.
            Assert.Equal(typeof(ZentanorToolsSlot02Command).FullName, ((PushButton)control).ClassName);

            // A prepared catalog that is never committed leaves the routing as it was.
            composer.Prepare(new ZentanorRibbonCatalogV1 { Items = new[] { Item("c-tool", "tools", 0, "c-run") } });
            // Disposing an update without committing it drops what was prepared.
            composer.BeginUpdate().Dispose();
            Assert.True(composer.TryGetCommand("tools", 0, out string kept));
            Assert.Equal("a-run", kept);
        }
        [Fact]
        public void AppliedCatalogStartsMirrorChecksWrapperWhoseSlotReachesItsRuntimePin()
        {
            SignedInstall install = new SignedInstall();
            UIApplication ui = install.Ui;
            try
            {
                // The runtime's own reload: the transition port loads, verifies and starts the module, then shows and binds its slot.
                install.InstallAndReload();
                // The module's item fills slot 0 of the cpt-inspect panel and is shown, enabled
                // and bound to the class for slot 01.
                PushButton slot = (PushButton)install.Custom["cpt-inspect"].GetItems()[0];
                Assert.True(slot.Visible && slot.Enabled);
                Assert.Equal("Mirror Check", slot.ItemText);
                Assert.Equal(typeof(ZentanorCustomInspectSlot01).FullName, slot.ClassName);

                // Dispatched by the runtime, the slot stops at the account gate (its window closed unanswered) ...
                Result result = Result.Succeeded;
                string message = null;
                Host.Run(() => message = Run(ui, new ZentanorCustomInspectSlot01(), out result), "close");
                Assert.Equal(Result.Cancelled, result);
                // ... behind which it runs the command the module bound, whose wrapper refuses the runtime built here by its pin.
                ZentanorModulePlatformBootstrap bootstrap = (ZentanorModulePlatformBootstrap)Runtime("bootstrap");
                ZentanorCommandRoute route = bootstrap.ResolveCommand("cpt-mirror-check");
                Assert.Equal("Zalnetra.QuasaLin.CustomToolModule.ZentanorToolCommand0", route.EntryType);
                // The command runs inside the dispatch scope opened for its route, and the scope
                // is disposed when the command returns.
                using (bootstrap.BeginDispatch(route))
                    message = Run(ui, (IExternalCommand)Activator.CreateInstance(route.ModuleAssembly.GetType(route.EntryType, true, false)), out result);
                Assert.Equal(Result.Failed, result);
                // The wrapper fails instead of cancelling, reporting that the runtime built here
                // does not match its pin.
                Assert.Equal("Custom runtime digest mismatch.", message);
            }
            finally { ZentanorNativeRuntime.Shutdown(); }
        }
    }
}
