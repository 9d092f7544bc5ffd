/*
 * Tests drive the project browser module. Its command opens a dockable pane that lists the
 * project's views, sheets, schedules and legends, and its static runtime queues actions and opens
 * that run when ExternalEvent.RunPending simulates Revit's idle time. Requests name items by
 * UniqueId and carry a context key and an expected document, which are checked before anything
 * changes. Results show either in the pane's status text, read by reflection on the runtime's
 * private pane, or in a closed report window. Because the runtime is static, Dispose shuts it down
 * and clears the exporter handoff after each test.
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
using Zalnetra.ZentanorProjectBrowser;

namespace BrivotoBrowser.Tests
{
    public class BrivotoBrowserTests : IDisposable
    {
        // Plans 1, 2, section 3, template 4, legend 5, schedules 6 (text) and 7 (a graphic cell), sheets 11, 12.
        internal const string Model = @"{ ""Title"": ""Tower"", ""ActiveViewId"": 1, ""Elements"": [
  { ""$type"": ""ProjectInfo"", ""Id"": 100, ""UniqueId"": ""project-tower"", ""Name"": ""Project Information"", ""Category"": ""OST_ProjectInformation"" },
  { ""$type"": ""ViewPlan"", ""Id"": 1, ""UniqueId"": ""view-level-1"", ""Name"": ""Level 1"" },
  { ""$type"": ""ViewPlan"", ""Id"": 2, ""UniqueId"": ""view-level-2"", ""Name"": ""Level 2"" },
  { ""$type"": ""ViewSection"", ""Id"": 3, ""UniqueId"": ""view-section-a"", ""Name"": ""Section A"", ""ViewType"": ""Section"" },
  { ""$type"": ""ViewPlan"", ""Id"": 4, ""UniqueId"": ""view-template"", ""Name"": ""Plan Template"", ""IsTemplate"": true },
  { ""$type"": ""View"", ""Id"": 5, ""UniqueId"": ""legend-doors"", ""Name"": ""Door Legend"", ""ViewType"": ""Legend"" },
  { ""$type"": ""ViewSchedule"", ""Id"": 6, ""UniqueId"": ""schedule-doors"", ""Name"": ""Door Schedule"",
    ""Header"": [ [ ""Door Schedule"" ] ], ""Body"": [ [ ""Mark"", ""Level"", ""Width"" ], [ ""D1"", ""Level 1"", ""900"" ], [ ""D2"", ""Level 2"", ""1000"" ] ] },
  { ""$type"": ""ViewSchedule"", ""Id"": 7, ""UniqueId"": ""schedule-windows"", ""Name"": ""Window Schedule"",
    ""Header"": [ [ ""Window Schedule"" ] ], ""Body"": [ [ ""Mark"", ""Image"" ], [ ""W1"", """" ] ], ""GraphicCells"": [ [ 1, 1 ] ] },
  { ""$type"": ""ViewSheet"", ""Id"": 11, ""UniqueId"": ""sheet-a101"", ""Name"": ""Plans"", ""SheetNumber"": ""A101"" },
  { ""$type"": ""ViewSheet"", ""Id"": 12, ""UniqueId"": ""sheet-a102"", ""Name"": ""Sections"", ""SheetNumber"": ""A102"" } ] }";

        /// <summary>
        /// xUnit disposes each test's instance, so no pane or exporter handoff left by one test
        /// reaches the next.
        /// </summary>
        public void Dispose() { ZentanorProjectBrowserRuntime.Shutdown((UIApplication)null); ZentanorProjectBrowserRuntime.ConfigureExporterHandoff(null); }

        /// <summary>The browser command as the wrapper runs it, then Revit's idle time (the pane's refresh).</summary>
        internal static void Open(UIApplication ui)
        {
            string message = "";
            // The command must succeed; RunPending then runs the queued idle work, so the pane's
            // catalog and status are filled when Open returns.
            Assert.Equal(Result.Succeeded, new ZentanorProjectBrowserCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet()));
            ExternalEvent.RunPending(ui);
        }

        internal static object PaneField(string name)
        {
            // Reads the runtime's private static _pane and then a private instance field of that
            // pane by name, so renaming either field breaks these helpers.
            object pane = typeof(ZentanorProjectBrowserRuntime).GetField("_pane", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return pane.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pane);
        }

        internal static string Status() => ((System.Windows.Controls.TextBlock)PaneField("_status")).Text;

        [Fact]
        public void TheCommandShowsThePaneWithTheProjectsCatalog()
        {
            UIApplication ui = Host.Open(Model);
            Host.Run(() =>
            {
                Open(ui);
                // The pane is looked up by the same GUID that the attached test registers for the
                // platform.
                Assert.True(ui.GetDockablePane(new DockablePaneId(new Guid("B8561044-94DB-4CCB-87C0-7E97AB4E5BE8"))).IsShown());
                // Eight items: the template view 4 is left out and the project information element
                // is not listed; "Tower" is the model's title.
                Assert.Equal("8 items · Tower", Status());
                BrowserSnapshot snapshot = (BrowserSnapshot)PaneField("_snapshot");
                // The project information's UniqueId becomes the snapshot's document key.
                Assert.Equal("project-tower", snapshot.DocumentKey);
                // Items are grouped as views, sheets, schedules and legends, each group in model
                // order.
                Assert.Equal(new[] { "View:Level 1", "View:Level 2", "View:Section A", "Sheet:Plans", "Sheet:Sections", "Schedule:Door Schedule", "Schedule:Window Schedule", "Legend:Door Legend" },
                    snapshot.Items.Select(i => i.Kind + ":" + i.Name).ToArray());
            });
        }

        /// <summary>The pane's request for the items (as its context menu makes it), then Revit's idle time.</summary>
        internal static void Act(UIApplication ui, BrowserAction kind, string folder, params string[] ids)
        {
            Document doc = ui.ActiveUIDocument.Document;
            // The context key and the expected document both come from the active document, so the
            // runtime's checks pass; OutputFolder is used by the exports.
            ZentanorProjectBrowserRuntime.RequestAction(new BrowserActionRequest { Kind = kind, ContextKey = BrowserCatalogBuilder.ContextKey(doc), DocumentKey = "project-tower", ExpectedDocument = doc, OutputFolder = folder, UniqueIds = ids });
            ExternalEvent.RunPending(ui);
        }

        [Fact]
        public void PlaceSetsTheItemsOnTheChosenSheetEachInItsOwnStep()
        {
            UIApplication ui = Host.Open(Model);
            // The ids include view-level-2 twice, a sheet and an unknown id; the first step
            // chooses sheet A102 in the list and places, the second closes the report.
            List<string> shown = Host.Run(() => { Open(ui); Act(ui, BrowserAction.Place, null, "view-level-2", "schedule-doors", "sheet-a101", "view-level-2", "gone"); },
                "ListBox[1]=A102 | Sections;click=Place selected items", "close");
            Document doc = ui.ActiveUIDocument.Document;
            // Single shows that the repeated view produced only one viewport.
            Viewport viewport = new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().Single();
            Assert.Equal(new[] { 2L, 12L }, new[] { viewport.ViewId.Value, viewport.SheetId.Value });
            ScheduleSheetInstance schedule = new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().Single();
            Assert.Equal(6L, schedule.ScheduleId.Value);
            Assert.Equal(12L, schedule.OwnerViewId.Value);
            // The second placement sits 0.1 ft right of and below the first.
            Assert.Equal(viewport.GetBoxCenter().X + 0.1, schedule.Point.X, 6);
            Assert.Equal(viewport.GetBoxCenter().Y - 0.1, schedule.Point.Y, 6);
            // The report is the last window that closed.
            string report = shown.Last();
            Assert.Contains("gone: deleted or unsupported item.", report);
            Assert.Contains("Level 2: placed on A102.", report);
            Assert.Contains("Door Schedule: placed on A102.", report);
            // A sheet is reported with a reason instead of being placed.
            Assert.Contains("Plans: not placed — A sheet cannot be placed on another sheet.", report);
        }

        [Fact]
        public void ExcelWritesAWorkbookOfEachTextSchedule()
        {
            UIApplication ui = Host.Open(Model);
            string folder = Directory.CreateDirectory(Path.Combine(Host.Folder, Guid.NewGuid().ToString("N"))).FullName;
            // Two schedules and a plan view are sent; "click=OK" answers the first window and
            // "close" the report.
            List<string> shown = Host.Run(() => { Open(ui); Act(ui, BrowserAction.Excel, folder, "schedule-doors", "schedule-windows", "view-level-1"); }, "click=OK", "close");
            string report = shown.Last();
            Assert.Contains("Level 1: not a schedule; skipped.", report);
            Assert.Contains("Window Schedule: not exported — Schedule contains graphic cells.", report);
            // The workbook is named after the schedule and its element id 6.
            string workbook = Path.Combine(folder, "Door Schedule-6.xlsx");
            Assert.True(File.Exists(workbook), report);
            // An .xlsx file is a zip package, and the first worksheet's XML holds the cell texts
            // of the header and body.
            using (System.IO.Compression.ZipArchive zip = System.IO.Compression.ZipFile.OpenRead(workbook))
            using (StreamReader sheet = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml").Open()))
            {
                string xml = sheet.ReadToEnd();
                Assert.Contains("Door Schedule", xml);
                Assert.Contains("D2", xml);
            }
            // Only one file exists because the schedule with a graphic cell writes nothing.
            Assert.Single(Directory.GetFiles(folder));
        }

        [Fact]
        public void PngDrawsTheScheduleTableBesideAnEarlierFile()
        {
            UIApplication ui = Host.Open(Model);
            string folder = Directory.CreateDirectory(Path.Combine(Host.Folder, Guid.NewGuid().ToString("N"))).FullName;
            // A file already holding the target name must stay untouched, so the image is written
            // under the name with -2 added.
            File.WriteAllText(Path.Combine(folder, "Door Schedule-6.png"), "earlier");
            Host.Run(() => { Open(ui); Act(ui, BrowserAction.Image, folder, "schedule-doors"); }, "click=OK", "close");
            Assert.Equal("earlier", File.ReadAllText(Path.Combine(folder, "Door Schedule-6.png")));
            using (System.Drawing.Image image = System.Drawing.Image.FromFile(Path.Combine(folder, "Door Schedule-6-2.png")))
                Assert.Equal(3 * 240 + 48, image.Width);
            // Two files: the earlier one and the new image.
            Assert.Equal(2, Directory.GetFiles(folder).Length);
        }

        [Fact]
        public void SendToExporterHandsTheDocumentAndIdsToTheHostBridge()
        {
            UIApplication ui = Host.Open(Model);
            List<object[]> sent = new List<object[]>();
            Host.Run(() =>
            {
                Open(ui);
                // The handoff is configured after the pane opens and before the request, so the
                // request finds it.
                ZentanorProjectBrowserRuntime.ConfigureExporterHandoff((app, doc, ids) => sent.Add(new object[] { app, doc, ids }));
                Act(ui, BrowserAction.Exporter, null, "sheet-a101", "view-level-1");
            });
            // One request gives one call, carrying the UIApplication, the active document and the
            // ids in request order.
            object[] call = sent.Single();
            Assert.Same(ui, call[0]);
            Assert.Same(ui.ActiveUIDocument.Document, call[1]);
            Assert.Equal(new[] { "sheet-a101", "view-level-1" }, (string[])call[2]);
        }

        [Fact]
        public void WithoutTheBridgeOrTheSameDocumentNothingIsSent()
        {
            UIApplication ui = Host.Open(Model);
            string missing = null, stale = null;
            Host.Run(() =>
            {
                Open(ui);
                // This request comes before any handoff is configured, so it fails and nothing is
                // sent.
                Act(ui, BrowserAction.Exporter, null, "sheet-a101");
                missing = Status();
                bool called = false;
                ZentanorProjectBrowserRuntime.ConfigureExporterHandoff((app, doc, ids) => called = true);
                Document doc = ui.ActiveUIDocument.Document;
                // ExpectedDocument is a fresh object, not the active document, so the request is
                // treated as stale and the handoff is never called.
                ZentanorProjectBrowserRuntime.RequestAction(new BrowserActionRequest { Kind = BrowserAction.Exporter, ContextKey = BrowserCatalogBuilder.ContextKey(doc), ExpectedDocument = new object(), UniqueIds = new[] { "sheet-a101" } });
                ExternalEvent.RunPending(ui);
                stale = Status();
                Assert.False(called);
            });
            Assert.Equal("Browser action failed. The verified host-authorized Smart Exporter selection bridge is unavailable. No export was started.", missing);
            Assert.Equal("Browser action failed. The browser's source document is no longer current. Refresh before sending selection.", stale);
        }

        [Fact]
        public void OneActionAtATimeAndOnlyForTheBrowsedProject()
        {
            UIApplication ui = Host.Open(Model);
            string busy = null, changed = null;
            Host.Run(() =>
            {
                Open(ui);
                Document doc = ui.ActiveUIDocument.Document;
                // Two requests are made before idle time: the second is refused at once as busy,
                // and the first fails when it runs because its context key does not match the
                // document, so nothing is placed.
                ZentanorProjectBrowserRuntime.RequestAction(new BrowserActionRequest { Kind = BrowserAction.Place, ContextKey = "another project", UniqueIds = new[] { "view-level-1" } });
                ZentanorProjectBrowserRuntime.RequestAction(new BrowserActionRequest { Kind = BrowserAction.Excel, ContextKey = BrowserCatalogBuilder.ContextKey(doc), UniqueIds = new[] { "schedule-doors" } });
                busy = Status();
                ExternalEvent.RunPending(ui);
                changed = Status();
            });
            Assert.Equal("Browser action already queued or running.", busy);
            Assert.Equal("Browser action failed. The browser project changed. Refresh and select items again.", changed);
            Assert.Empty(new FilteredElementCollector(ui.ActiveUIDocument.Document).OfClass(typeof(Viewport)));
        }

        [Fact]
        public void OpenActivatesTheItemsView()
        {
            UIApplication ui = Host.Open(Model);
            string status = null;
            Host.Run(() =>
            {
                Open(ui);
                // Each RequestOpen runs on the next idle pass; the section becomes active, and the
                // template, which the catalog leaves out, fails with the status below while the
                // section stays active.
                ZentanorProjectBrowserRuntime.RequestOpen("view-section-a");
                ExternalEvent.RunPending(ui);
                ZentanorProjectBrowserRuntime.RequestOpen("view-template");
                ExternalEvent.RunPending(ui);
                status = Status();
            });
            Assert.Equal(3L, ui.ActiveUIDocument.ActiveView.Id.Value);
            Assert.Equal("The view could not be opened. The item no longer exists.", status);
        }

        /// <summary>
        /// Supplies the platform's own pane content, an empty Border that the attached runtime
        /// fills with the browser pane.
        /// </summary>
        private sealed class PlatformPane : IDockablePaneProvider
        {
            internal readonly System.Windows.Controls.Border Container = new System.Windows.Controls.Border();
            public void SetupDockablePane(DockablePaneProviderData data) { data.FrameworkElement = Container; }
        }

        [Fact]
        public void AnAttachedStartFillsThePlatformsPaneUntilItStops()
        {
            UIApplication ui = Host.Open(Model);
            UIControlledApplication startup = new UIControlledApplication(ui);
            PlatformPane platform = new PlatformPane();
            // The platform registers its pane under its BrowserGuid and hands the module the container.
            startup.RegisterDockablePane(new DockablePaneId(new Guid("B8561044-94DB-4CCB-87C0-7E97AB4E5BE8")), "BRIVOTO Browser", platform);
            Host.Run(() =>
            {
                // The first attach into the platform's container succeeds; a second attach with
                // another container is refused.
                Assert.True(ZentanorProjectBrowserRuntime.InitializeAttached(startup, platform.Container, out string error), error);
                Assert.False(ZentanorProjectBrowserRuntime.InitializeAttached(startup, new System.Windows.Controls.Border(), out error));
                Assert.IsType<ZentanorProjectBrowserPane>(platform.Container.Child);
                Open(ui);
                Assert.Equal("8 items · Tower", Status());
                // After Open's idle pass the runtime reports itself quiescent.
                Assert.True(ZentanorProjectBrowserRuntime.IsQuiescent());
                // ShutdownAttached empties the platform's container and leaves the runtime
                // uninitialized before Dispose runs its own Shutdown.
                ZentanorProjectBrowserRuntime.ShutdownAttached(startup);
                Assert.Null(platform.Container.Child);
                Assert.False(ZentanorProjectBrowserRuntime.IsInitialized);
            });
        }
    }
}
