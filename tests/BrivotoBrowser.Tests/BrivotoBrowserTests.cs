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

        public void Dispose() { ZentanorProjectBrowserRuntime.Shutdown((UIApplication)null); }

        /// <summary>The browser command as the wrapper runs it, then Revit's idle time (the pane's refresh).</summary>
        internal static void Open(UIApplication ui)
        {
            string message = "";
            Assert.Equal(Result.Succeeded, new ZentanorProjectBrowserCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet()));
            ExternalEvent.RunPending(ui);
        }

        internal static object PaneField(string name)
        {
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
                Assert.True(ui.GetDockablePane(new DockablePaneId(new Guid("B8561044-94DB-4CCB-87C0-7E97AB4E5BE8"))).IsShown());
                Assert.Equal("8 items · Tower", Status());
                BrowserSnapshot snapshot = (BrowserSnapshot)PaneField("_snapshot");
                Assert.Equal("project-tower", snapshot.DocumentKey);
                Assert.Equal(new[] { "View:Level 1", "View:Level 2", "View:Section A", "Sheet:Plans", "Sheet:Sections", "Schedule:Door Schedule", "Schedule:Window Schedule", "Legend:Door Legend" },
                    snapshot.Items.Select(i => i.Kind + ":" + i.Name).ToArray());
            });
        }
    }
}
