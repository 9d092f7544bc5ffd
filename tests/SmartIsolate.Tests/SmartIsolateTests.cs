/*
 * Tests the smart isolate command, which toggles a temporary isolation on the active view. One run
 * isolates and keeps the view's earlier state as a baseline, and the next run restores that
 * baseline. A JSON model template takes the active view and preselection per test. A fresh test
 * class instance is created for each test, and its constructor clears the static session so
 * baselines do not leak between tests. Results are checked through the view's temporary
 * hide/isolate state, the session's ownership of the view, the closed window text and, through the
 * module adapter, the ribbon button label and stop readiness.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitHost;
using Rocks.ArrayFamilyByPath;
using TestSupport;
using Xunit;
using Zalnetra.QuasaLin.Modules;
using Zalnetra.QuasaLin.SeparatedModule;
using View = Autodesk.Revit.DB.View;

namespace SmartIsolate.Tests
{
    public class SmartIsolateTests
    {
        // Plan 1 is active; plan 2 already has a Revit isolation of 20, 21 and 40; 3 is a schedule.
        // Doors 20, 21, chairs 22, 23, walls 40, 41.
        private const string Model = @"{
  ""Title"": ""Isolate"", ""ActiveViewId"": VIEW, ""Selection"": [SELECTION],
  ""Elements"": [
    { ""$type"": ""ViewPlan"", ""Id"": 1, ""Name"": ""Level 1"" },
    { ""$type"": ""ViewPlan"", ""Id"": 2, ""Name"": ""Level 2"", ""TemporaryIsolatedIds"": [20, 21, 40] },
    { ""$type"": ""ViewSchedule"", ""Id"": 3, ""Name"": ""Door Schedule"", ""ViewType"": ""Schedule"" },
    { ""$type"": ""FamilyInstance"", ""Id"": 20, ""Category"": ""OST_Doors"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [0, 0, 0] } },
    { ""$type"": ""FamilyInstance"", ""Id"": 21, ""Category"": ""OST_Doors"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [10, 0, 0] } },
    { ""$type"": ""FamilyInstance"", ""Id"": 22, ""Category"": ""OST_Furniture"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [20, 0, 0] } },
    { ""$type"": ""FamilyInstance"", ""Id"": 23, ""Category"": ""OST_Furniture"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [25, 0, 0] } },
    { ""$type"": ""Element"", ""Id"": 40, ""Category"": ""OST_Walls"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [50, 0, 0] } },
    { ""$type"": ""Element"", ""Id"": 41, ""Category"": ""OST_Walls"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [60, 0, 0] } }
  ] }";

        public SmartIsolateTests() { SmartIsolateSession.ClearForTests(); }

        /// <summary>
        /// By default, plan 1 is active and door 20, chair 22 and wall 40 are selected.
        /// </summary>
        private static UIApplication Open(string selection = "20, 22, 40", int view = 1) => Host.Open(Model.Replace("SELECTION", selection).Replace("VIEW", view.ToString()));
        private static View ViewOf(UIApplication ui, int id) => (View)ui.ActiveUIDocument.Document.GetElement(new ElementId(id));

        private static Result Run(UIApplication ui, params object[] steps)
        {
            Result result = Result.Failed;
            // result starts as Failed, so a command that never returns a value leaves the test
            // seeing Failed.
            Host.Run(() => { string message = ""; result = new SmartIsolateCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet()); }, steps);
            return result;
        }

        /// <summary>Isolated ids, or "categories ..." when whole categories are isolated; "" when the view has no temporary mode.</summary>
        private static string Isolation(View view)
        {
            Document document = view.Document;
            // An empty string means no temporary mode at all, which differs from an active mode
            // that shows nothing.
            if (!view.IsTemporaryHideIsolateActive()) return "";
            // Collects every non-type element in the view, keeps the ones visible under the
            // temporary mode, and joins their numeric ids in collector order.
            var visible = new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType().ToElementIds()
                .Where(id => view.IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, id)).Select(id => id.Value);
            return string.Join(",", visible);
        }

        private static Action<Form> Uncheck(string category, string then) => form =>
        {
            CheckedListBox list = (CheckedListBox)FormScript.Find(form, "categoryList");
            // Unchecks every item whose text starts with the given category, then runs the
            // remaining script in the same window so the click sees the changed list.
            for (int i = 0; i < list.Items.Count; i++) if (list.Items[i].ToString().StartsWith(category)) list.SetItemChecked(i, false);
            FormScript.Apply(form, then);
        };

        [Fact]
        public void SelectedElementsAreIsolatedWithABaselineAndTheNextRunRestores()
        {
            UIApplication ui = Open();
            View plan = ViewOf(ui, 1);
            // With the default selection, exactly the three selected elements are isolated and the
            // session records the view as owned.
            Assert.Equal(Result.Succeeded, Run(ui, "click=Isolate", "close"));
            Assert.Contains("Isolated: 3.", Host.Closed.Last());
            Assert.Equal("20,22,40", Isolation(plan));
            Assert.True(SmartIsolateSession.Owns(plan.Document, plan));
            Assert.Equal("ZENTANOR - Smart Isolate", plan.Document.UndoHistory.Last());

            // A run without clicking Isolate is the restore path; it clears the mode because plan
            // 1 had none before.
            Assert.Equal(Result.Succeeded, Run(ui, "close"));
            Assert.Contains("returned to its previous normal state", Host.Closed.Last());
            Assert.False(plan.IsTemporaryHideIsolateActive());
            Assert.False(SmartIsolateSession.Owns(plan.Document, plan));
        }

        [Fact]
        public void RibbonButtonFollowsTheActiveViewThroughTheModuleAdapter()
        {
            UIApplication ui = Open();
            var module = new ZentanorSeparatedToolModule();
            // The module must be started with a host before a ribbon control can be bound to it.
            module.Start(new ModuleHost(ui));
            PushButton button = (PushButton)ui.CreateRibbonPanel(null, "ZENTANOR").AddItem(new PushButtonData("smart-isolate", "Smart Isolate", "a.dll", "Rocks.ArrayFamilyByPath.SmartIsolateCommand"));
            module.BindRibbonControl("smart-isolate", button);
            // The label has a line break between its words.
            Assert.Equal("Smart\nIsolate", button.ItemText);

            Run(ui, "click=Isolate", "close");
            // The label is checked only after Idling is raised once the run has finished, while
            // the view switches below update it with no Idling in between.
            ui.RaiseIdling();
            Assert.Equal("Restore\nIsolate", button.ItemText);
            ui.ActiveUIDocument.ActiveView = ViewOf(ui, 2);
            Assert.Equal("Smart\nIsolate", button.ItemText);
            ui.ActiveUIDocument.ActiveView = ViewOf(ui, 1);
            Assert.Equal("Restore\nIsolate", button.ItemText);

            // Busy while a baseline is held, except for the stops that cannot be refused.
            Assert.False(module.PrepareStop(new ZentanorModuleStopContext(ZentanorModuleStopReason.Upgrade, DateTime.UtcNow)).Disposition == ZentanorModuleStopDisposition.Ready);
            Assert.True(module.PrepareStop(new ZentanorModuleStopContext(ZentanorModuleStopReason.RevitShutdown, DateTime.UtcNow)).Disposition == ZentanorModuleStopDisposition.Ready);
            Assert.True(module.PrepareStop(new ZentanorModuleStopContext(ZentanorModuleStopReason.ActivationFailureCleanup, DateTime.UtcNow)).Disposition == ZentanorModuleStopDisposition.Ready);

            // Restoring releases the baseline, after which an upgrade stop is ready too.
            Run(ui, "close");
            ui.RaiseIdling();
            Assert.Equal("Smart\nIsolate", button.ItemText);
            Assert.True(module.PrepareStop(new ZentanorModuleStopContext(ZentanorModuleStopReason.Upgrade, DateTime.UtcNow)).Disposition == ZentanorModuleStopDisposition.Ready);
            module.Stop(new ZentanorModuleStopContext(ZentanorModuleStopReason.RevitShutdown, DateTime.UtcNow));
        }

        [Theory]
        [InlineData("Selected elements", "20,40")]
        [InlineData("Selected categories", "20,21,40,41")]
        public void OnlyTheCheckedCategoriesAreIsolatedAsElementsOrWholeCategories(string mode, string expected)
        {
            UIApplication ui = Open();
            // With Furniture unchecked, the chair is dropped: element mode keeps selected 20 and
            // 40, while category mode isolates every door and wall, 20, 21, 40 and 41.
            Run(ui, Uncheck("Furniture", mode + "=true;click=Isolate"), "close");
            Assert.Equal(expected, Isolation(ViewOf(ui, 1)));
            Assert.Contains(mode == "Selected categories" ? "chosen categories are isolated" : "Selected elements are isolated", Host.Closed.Last());
        }

        [Fact]
        public void AnEarlierRevitIsolationIsKeptAsTheBaselineAndRestored()
        {
            // Plan 2 already isolates 20, 21 and 40, so chair 22 is hidden and the only selected
            // element has nothing visible to isolate.
            UIApplication ui = Open("22", 2);
            View plan = ViewOf(ui, 2);
            // The chair is hidden by the earlier isolation: nothing to isolate, nothing changed.
            Assert.Equal(Result.Cancelled, Run(ui, "click=Isolate", "close"));
            Assert.Contains("no visible elements inside the existing Revit isolation", Host.Closed.Last());
            // A refused run must not take ownership, or the next run would try to restore.
            Assert.False(SmartIsolateSession.Owns(plan.Document, plan));

            ui.ActiveUIDocument.Selection.SetElementIds(new[] { new ElementId(20), new ElementId(22) });
            Run(ui, "click=Isolate", "close");
            // Chair 22 is hidden by the earlier isolation and is left out, leaving door 20.
            Assert.Equal("20", Isolation(plan));
            Assert.Contains("over the previous Revit temporary isolation", Host.Closed.Last());
            Run(ui, "close");
            // Restoring brings back the earlier isolation exactly, not a cleared view.
            Assert.Equal("20,21,40", Isolation(plan));
        }

        [Theory]
        [InlineData("21", Result.Succeeded, "20,40", "could not be restored: 1.")]
        [InlineData("20, 21, 40", Result.Cancelled, "", "preserved without changes")]
        public void ElementsDeletedInBetweenAreLeftOutOfTheRestore(string deleted, Result result, string after, string detail)
        {
            // Isolating 20 and 22 in plan 2 leaves 20, and the baseline held is the earlier 20,
            // 21, 40.
            UIApplication ui = Open("20, 22", 2);
            View plan = ViewOf(ui, 2);
            Run(ui, "click=Isolate", "close");
            using (Transaction delete = new Transaction(plan.Document, "Delete"))
            {
                delete.Start();
                // The ids text is split on commas and each piece parsed, so the spaces in "20, 21,
                // 40" are accepted by long.Parse.
                plan.Document.Delete(deleted.Split(',').Select(id => new ElementId(long.Parse(id))).ToList());
                delete.Commit();
            }
            Assert.Equal(result, Run(ui, "close"));
            Assert.Contains(detail, Host.Closed.Last());
            Assert.Equal(after, Isolation(plan));
            // Ownership stays only when the restore is cancelled because every baseline element is
            // gone; a partial restore succeeds and releases the view.
            Assert.Equal(result == Result.Cancelled, SmartIsolateSession.Owns(plan.Document, plan));
        }

        [Fact]
        public void AScheduleIsRefusedAndAnEmptySelectionAsksForOne()
        {
            // View 3 is a schedule; Open("") gives an empty selection, which is refused with a
            // prompt.
            Assert.Equal(Result.Cancelled, Run(Open("20", 3), "close"));
            Assert.Contains("does not support temporary hide/isolate", Host.Closed.Last());
            Assert.Equal(Result.Cancelled, Run(Open(""), "close"));
            Assert.Contains("Select the elements to isolate", Host.Closed.Last());
        }
    }

    /// <summary>The platform's side of the module contract, as the adapter uses it: the Revit startup application.</summary>
    internal sealed class ModuleHost : IZentanorModuleHostV1
    {
        /// <summary>
        /// Built over the test UI application and returned as the only service the host offers.
        /// </summary>
        private readonly UIControlledApplication startup;
        public ModuleHost(UIApplication ui) { startup = new UIControlledApplication(ui); }
        public int RevitYear => 2024;
        public string RuntimeFamily => "netfx";
        /// <summary>
        /// Returns the startup object only for that exact service id at version 1; any other id or
        /// version gets null.
        /// </summary>
        public object GetService(string serviceId, int serviceVersion) => serviceId == "revit.ui-controlled-application" && serviceVersion == 1 ? startup : null;
        public IZentanorBusyLeaseV1 AcquireBusyLease(string moduleId, string activity) => throw new NotSupportedException();
        public int GetOutstandingLeaseCount(string moduleId) => 0;
        /// <summary>
        /// No session state is kept: reads return null and writes and deletes do nothing.
        /// </summary>
        public byte[] ReadSessionState(string moduleId, string stateKey) => null;
        public void WriteSessionState(string moduleId, string stateKey, byte[] value) { }
        public void DeleteSessionState(string moduleId, string stateKey) { }
        public void Report(string moduleId, string eventName, string detail) { }
    }
}
