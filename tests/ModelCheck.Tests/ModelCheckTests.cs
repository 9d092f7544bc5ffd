/*
 * Drives the model-check command end to end against a JSON-described Revit model opened through
 * Host.Open, and asserts on its results window, saved settings and stored history. Run starts the
 * command in the host's modeless loop and hands the host the given steps, which are script strings
 * or form callbacks. Then wraps a callback so that a closing script runs after it. The constructor
 * resets session settings to defaults, so a scope picked in one test cannot carry into the next.
 * The theories at the end skip the window: Findings builds a CheckContext and calls one check's
 * Run directly, and ModuleHost supplies the module contract for the document-closing test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitHost;
using Rocks.ArrayFamilyByPath;
using Rocks.ArrayFamilyByPath.ModelCheck.Checks;
using Rocks.ArrayFamilyByPath.ModelCheck.Core;
using Rocks.ArrayFamilyByPath.ModelCheck.Services;
using TestSupport;
using Xunit;
using Zalnetra.QuasaLin.Modules;
using Zalnetra.QuasaLin.SeparatedModule;

namespace ModelCheck.Tests
{
    public class ModelCheckTests
    {
        // Plan 1 is active (with a work plane). Door 20 sits on whole millimetres, door 21 0.1524 mm off in X;
        // wall 40 is clean, wall 41 is 0.1524 mm off in X, wall 42 runs at 45° and is 1414.21 mm long;
        // model line 43 is 5 mm long; detail line 44 runs at 53.13°; grid 50 is clean; 60 is the project
        // base point, 0.0005 ft (0.1524 mm) east. 21, 42 and 44 are selected.
        private const string Model = @"{
  ""Title"": ""Checks"", ""ActiveViewId"": 1, ""IsWorkshared"": true, ""Selection"": [21, 42, 44],
  ""Elements"": [
    { ""$type"": ""ViewPlan"", ""Id"": 1, ""Name"": ""Level 1"", ""SketchPlaneId"": 2 },
    { ""$type"": ""SketchPlane"", ""Id"": 2, ""Name"": ""Level 1"" },
    { ""$type"": ""FamilySymbol"", ""Id"": 10, ""Name"": ""0915 x 2134mm"", ""FamilyName"": ""Single-Flush"", ""Category"": ""OST_Doors"" },
    { ""$type"": ""FamilyInstance"", ""Id"": 20, ""Category"": ""OST_Doors"", ""TypeId"": 10, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [5, 5, 0] } },
    { ""$type"": ""FamilyInstance"", ""Id"": 21, ""Category"": ""OST_Doors"", ""TypeId"": 10, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [5.0005, 5, 0] },
      ""Worksharing"": { ""Creator"": ""anna"", ""LastChangedBy"": ""ben"" } },
    { ""$type"": ""Element"", ""Id"": 40, ""Category"": ""OST_Walls"", ""Location"": { ""$type"": ""LocationCurve"", ""Curve"": { ""$type"": ""Line"", ""Origin"": [0, 0, 0], ""Direction"": [1, 0, 0], ""Length"": 10 } } },
    { ""$type"": ""Element"", ""Id"": 41, ""Category"": ""OST_Walls"", ""Location"": { ""$type"": ""LocationCurve"", ""Curve"": { ""$type"": ""Line"", ""Origin"": [20.0005, 0, 0], ""Direction"": [0, 1, 0], ""Length"": 10 } } },
    { ""$type"": ""Element"", ""Id"": 42, ""Category"": ""OST_Walls"", ""Location"": { ""$type"": ""LocationCurve"", ""Curve"": { ""$type"": ""Line"", ""Origin"": [30, 0, 0], ""Direction"": [1, 1, 0], ""Length"": 4.63980827550228 } } },
    { ""$type"": ""ModelCurve"", ""Id"": 43, ""Category"": ""OST_Lines"", ""Start"": [40, 0, 0], ""End"": [40.016404199475066, 0, 0] },
    { ""$type"": ""DetailLine"", ""Id"": 44, ""Category"": ""OST_Lines"", ""OwnerViewId"": 1, ""Start"": [50, 0, 0], ""End"": [59.84251968503937, 13.123359580052494, 0] },
    { ""$type"": ""Grid"", ""Id"": 50, ""Name"": ""A"", ""Category"": ""OST_Grids"", ""Start"": [0, -5, 0], ""End"": [0, 30, 0] },
    { ""$type"": ""BasePoint"", ""Id"": 60, ""Category"": ""OST_ProjectBasePoint"", ""Position"": [0.0005, 0, 0], ""Parameters"": [ { ""BuiltIn"": ""BASEPOINT_EASTWEST_PARAM"", ""Value"": 0.0005 },
      { ""BuiltIn"": ""BASEPOINT_NORTHSOUTH_PARAM"", ""Value"": 0.0 }, { ""BuiltIn"": ""BASEPOINT_ELEVATION_PARAM"", ""Value"": 0.0 } ] }
  ] }";

        // Each test starts from the default settings.
        public ModelCheckTests() { ModelCheckSessionSettings.Save(CheckOptions.CreateDefault()); }

        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;

        /// <summary>Runs the command as the platform's button does and keeps Revit idling until its windows close.</summary>
        private static Result Run(UIApplication ui, params object[] steps)
        {
            // Starting at Failed means a command that never ran cannot be read as a success.
            Result result = Result.Failed;
            // The command runs inside the lambda, the way the button calls it: with a discarded
            // message and an empty element set. The closure writes result, so it holds the
            // command's outcome only after RunModeless has returned.
            Host.RunModeless(ui, () => { string message = ""; result = new ModelCheckCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet()); }, steps);
            return result;
        }

        /// <summary>The results window's rows as "id check status".</summary>
        private static List<string> Rows(Form form)
            => ((DataGridView)FormScript.Find(form, "results")).Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + " " + r.Cells[2].Value + " " + r.Cells[1].Value).ToList();

        /// <summary>
        /// The callback reads the live window first, and the script (by default "close") runs on
        /// the same form afterwards. For example, Then(form =&gt; rows = Rows(form)) captures the
        /// grid before the window closes.
        /// </summary>
        private static Action<Form> Then(Action<Form> action, string script = "close") => form => { action(form); FormScript.Apply(form, script); };

        private static void Change(Document doc, Action change)
        {
            // A Revit model edit needs an open transaction; it is committed here and disposed by
            // the using.
            using (Transaction t = new Transaction(doc, "Change")) { t.Start(); change(); t.Commit(); }
        }

        [Theory]
        [InlineData("Active view", "All eligible elements", "8 element(s) checked", "21 Coordinate Check,41 Coordinate Check,42 Dimension Check,43 Tiny Element Finder,44 Off-Axis Check")]
        [InlineData("Current selection", "All eligible elements", "3 element(s) checked", "21 Coordinate Check,42 Dimension Check,44 Off-Axis Check")]
        [InlineData("Entire model", "Model elements only", "8 element(s) checked", "21 Coordinate Check,41 Coordinate Check,42 Dimension Check,43 Tiny Element Finder")]
        public void TheChosenOptionsAreRunAndShownInTheModelessResults(string scope, string kind, string summary, string expected)
        {
            UIApplication ui = Host.Open(Model);
            List<string> rows = null;
            string text = null;
            // The first script sets both combo choices and clicks Check Now; the Then callback
            // reads the rows and the summary before the default close.
            Assert.Equal(Result.Succeeded, Run(ui, "Elements to inspect=" + scope + ";Element kind=" + kind + ";click=Check Now",
                Then(form => { rows = Rows(form); text = FormScript.Find(form, "summary").Text; })));

            // Rows read "id check status". Removing " Open" leaves "id check", so any row with a
            // different status keeps its status text and fails the comparison.
            Assert.Equal(expected.Split(','), rows.Select(r => r.Replace(" Open", "")));
            Assert.Contains(summary, text);
            // The scope chosen in the window is written to session settings, so Load after the run
            // returns that scope.
            Assert.Equal(scope == "Entire model" ? ModelCheckScope.EntireModel : scope == "Active view" ? ModelCheckScope.ActiveView : ModelCheckScope.CurrentSelection,
                ModelCheckSessionSettings.Load().Scope);
            // One check run is stored in the document's history.
            Assert.Single(ZalnetraCheckHistoryStore.GetRuns(Doc(ui)));
            // Host.Closed.Last() is the text of the last window closed; it must show the creator
            // recorded in door 21's worksharing data.
            Assert.Contains("anna", Host.Closed.Last());
        }

        [Fact]
        public void AnEarlierCheckOpensFromHistoryWithoutRunningAgain()
        {
            UIApplication ui = Host.Open(Model);
            // The first run records a check while element 43 still exists.
            Run(ui, "click=Check Now", "close");
            // Once 43 is deleted, a fresh run could no longer report it; only the stored findings
            // can.
            Change(Doc(ui), () => Doc(ui).Delete(new ElementId(43)));
            List<string> rows = null;
            // A lambda has no type of its own, so it must be cast to Action<Form> before it can go
            // into the params object[] steps.
            Run(ui, (Action<Form>)(form =>
            {
                ((TabControl)FormScript.Find(form, "TabControl[1]")).SelectedIndex = 1;
                ((ListView)FormScript.Find(form, "historyList")).Items[0].Selected = true;
                // Picking the first history entry and clicking Open Check shows the stored run.
                FormScript.Apply(form, "click=Open Check");
            }), Then(form => rows = Rows(form)));

            // 43 is still listed as Open, which shows the stored rows were displayed and no new
            // check was run.
            Assert.Contains("43 Tiny Element Finder Open", rows);
            // Opening from history adds no second run.
            Assert.Single(ZalnetraCheckHistoryStore.GetRuns(Doc(ui)));
        }

        [Fact]
        public void SelectAndShowRunThroughTheControllersExternalEvent()
        {
            UIApplication ui = Host.Open(Model);
            ElementId[] before = null;
            Run(ui, "click=Check Now", Then(form =>
            {
                // Selecting rows 41 and 44 and clicking Select only raises the controller's
                // external event; the selection changes later, when Revit handles the request.
                FormScript.Apply(form, "results=41|44;click=Select");
                // Revit has not run the request yet: the window only raised the event.
                before = ui.ActiveUIDocument.Selection.GetElementIds().ToArray();
            }, "wait=Select;results=21;click=Show;wait=Show;close"));

            // Read before the event ran, the selection is still the model's original 21, 42 and
            // 44.
            Assert.Equal(new long[] { 21, 42, 44 }, before.Select(i => i.Value));
            // After "wait=Select", the request has run and the selection is the two chosen rows.
            Assert.Equal(new long[] { 41, 44 }, ui.ActiveUIDocument.Selection.GetElementIds().Select(i => i.Value));
            IList<XYZ> corners = ui.ActiveUIDocument.GetOpenUIViews()[0].GetZoomCorners();
            // Show on row 21 zooms onto door 21's location point, so both zoom corners equal
            // (5.0005, 5, 0).
            Assert.True(corners[0].IsAlmostEqualTo(new XYZ(5.0005, 5, 0)) && corners[1].IsAlmostEqualTo(new XYZ(5.0005, 5, 0)));
        }

        [Fact]
        public void ReevaluationResolvesFixedFindingsAndAddsNewOnesKeepingIgnoredOnes()
        {
            UIApplication ui = Host.Open(Model);
            Document doc = Doc(ui);
            List<string> rows = null;
            Run(ui, "click=Check Now", Then(form =>
            {
                // Marking 44 as Ignored lets the re-evaluation show that an ignored finding keeps
                // its status.
                FormScript.Apply(form, "results=44;click=Ignore");
                Change(doc, () =>
                {
                    // Moving wall 41 by -0.0005 ft brings it back to X = 20, so its coordinate
                    // finding should resolve.
                    ElementTransformUtils.MoveElement(doc, new ElementId(41), new XYZ(-0.0005, 0, 0));
                    // Moving door 20 by +0.0005 ft puts it 0.1524 mm off, which creates a new
                    // finding.
                    ElementTransformUtils.MoveElement(doc, new ElementId(20), new XYZ(0.0005, 0, 0));
                    doc.Delete(new ElementId(43));
                });
                // Re-evaluate is clicked inside the open window, after the committed change, and
                // the wait lets it finish before the rows are read.
                FormScript.Apply(form, "click=Re-evaluate;wait=Re-evaluate");
                rows = Rows(form);
            }));

            // Existing rows keep their order with updated statuses: 41 Resolved, deleted 43
            // Unavailable, 44 still Ignored. The new finding for 20 is added at the end.
            Assert.Equal(new[] { "21 Coordinate Check Open", "41 Coordinate Check Resolved", "42 Dimension Check Open", "43 Tiny Element Finder Unavailable",
                "44 Off-Axis Check Ignored", "20 Coordinate Check Open" }, rows);
        }

        [Fact]
        public void ClosingTheDocumentClosesItsResultsAndClearsItsHistory()
        {
            UIApplication ui = Host.Open(Model);
            Document doc = Doc(ui);
            var module = new ZentanorSeparatedToolModule();
            // Started with ModuleHost, the module reaches the startup application through
            // GetService.
            module.Start(new ModuleHost(ui));
            try
            {
                ZentanorModuleStopDecision upgrade = null, shutdown = null;
                Run(ui, "click=Check Now", (Action<Form>)(form =>
                {
                    // While the results window is open, a stop for an upgrade is answered Busy.
                    upgrade = module.PrepareStop(new ZentanorModuleStopContext(ZentanorModuleStopReason.Upgrade, DateTime.UtcNow));
                    // A stop for a Revit shutdown is answered Ready even while the window is open.
                    shutdown = module.PrepareStop(new ZentanorModuleStopContext(ZentanorModuleStopReason.RevitShutdown, DateTime.UtcNow));
                    Assert.Single(ZalnetraCheckHistoryStore.GetRuns(doc));
                    // The document is closed without saving from inside the window's callback,
                    // which should close its results window.
                    doc.Close(false);
                }));

                Assert.Equal(ZentanorModuleStopDisposition.Busy, upgrade.Disposition);
                Assert.Equal(ZentanorModuleStopDisposition.Ready, shutdown.Disposition);
                // After the window closes, the module reports no activity.
                Assert.False(module.GetActivity().IsBusy);
                // The closed document's stored runs are cleared.
                Assert.Empty(ZalnetraCheckHistoryStore.GetRuns(doc));
            }
            finally { module.Stop(new ZentanorModuleStopContext(ZentanorModuleStopReason.RevitShutdown, DateTime.UtcNow)); }
        }

        [Fact]
        public void TheProjectBasePointIsMeasuredFromAtItsPositionNotAtItsSharedCoordinates()
        {
            // The survey point lies 1000.001 ft west of the internal origin: the base point's shared east/west reads 1000.0015 ft.
            UIApplication ui = Host.Open(Model.Replace(@"""BASEPOINT_EASTWEST_PARAM"", ""Value"": 0.0005", @"""BASEPOINT_EASTWEST_PARAM"", ""Value"": 1000.0015"));
            List<string> rows = null;
            // The reference is switched to the project base point before the check runs.
            Run(ui, "Reference=Project Base Point;click=Check Now", Then(form => rows = Rows(form)));

            // The base point's Position is X = 0.0005 ft. Measured from there, the
            // whole-millimetre elements 20, 40, 42, 43, 50 and 44 are 0.1524 mm off. Door 21 and
            // wall 41, which also sit at +0.0005, land on the grid and are not listed.
            Assert.Equal(new[] { "20", "40", "42", "43", "50", "44" }, rows.Where(r => r.Contains("Coordinate Check")).Select(r => r.Split(' ')[0]));
        }

        [Fact]
        public void TheResultsFooterKeepsItsHeightWhenTheWindowIsResized()
        {
            UIApplication ui = Host.Open(Model);
            int before = -1, after = -1;
            Run(ui, "click=Check Now", Then(form =>
            {
                Control footer = FormScript.Find(form, "__modelCheckVersionFooter");
                before = footer.Height;
                // The client area is grown by 40 px each way and then shrunk back, so the footer
                // has to lay out twice.
                form.ClientSize = new System.Drawing.Size(form.ClientSize.Width + 40, form.ClientSize.Height + 40);
                form.ClientSize = new System.Drawing.Size(form.ClientSize.Width - 40, form.ClientSize.Height - 40);
                after = footer.Height;
            }));

            Assert.True(before > 0);
            // An unchanged, positive height shows the footer keeps a fixed height and is not
            // stretched with the window.
            Assert.Equal(before, after);
        }

        [Fact]
        public void NotesKeepTheirMutedColourWhenTheWindowIsThemed()
        {
            UIApplication ui = Host.Open(Model);
            System.Drawing.Color note = System.Drawing.Color.Empty;
            // Single fails if no label, or more than one, begins with that note text.
            Run(ui, (Action<Form>)(form => { note = FormScript.All(form).OfType<Label>().Single(l => l.Text.StartsWith("Create a read-only")).ForeColor; form.Close(); }));

            // After theming, the note must still use the muted text colour.
            Assert.Equal(ZalnetraUi.TextMuted, note);
        }

        [Fact]
        public void HeaderShowsTheWholeBrandNameBeforeItsDivider()
        {
            int text = 0, mark = 0, divider = 0, gap = 0;
            Run(Host.Open(Model), (Action<Form>)(form =>
            {
                Control logo = FormScript.Find(form, "__zentanorMark"), rule = FormScript.Find(form, "__zentanorDivider");
                // text is the brand name's rendered width and mark is the logo control's width.
                // divider is the space from the logo to the rule, and gap the space from the rule
                // to the title.
                text = TextRenderer.MeasureText(logo.Text, logo.Font).Width; mark = logo.Width; divider = rule.Left - logo.Right; gap = FormScript.Find(form, "__zentanorTitle").Left - rule.Right;
                form.Close();
            }));
            // A width from 1 up to the logo's width means the name is drawn in full and not
            // clipped.
            Assert.InRange(text, 1, mark);
            // Both spaces must be positive, so logo, divider and title do not overlap.
            Assert.True(divider > 0 && gap > 0);
        }

        /// <summary>Ids of the elements a check reports in the active view, with the options changed as given.</summary>
        private static string Findings(IModelCheck check, Action<CheckOptions> change)
        {
            UIApplication ui = Host.Open(Model);
            CheckOptions options = CheckOptions.CreateDefault();
            change(options);
            // The reference point is resolved from the document and the changed options, so a
            // ReferenceMode change moves the origin the check measures from.
            var context = new CheckContext(ui, options, ReferencePointResolver.Resolve(Doc(ui), options));
            // The sorted ids are joined with commas; no findings gives an empty string.
            return string.Join(",", check.Run(context).Select(r => r.ElementIdValue).OrderBy(i => i));
        }

        /// <summary>
        /// From the internal origin with X checked, only 21 and 41 are off, by 0.0005 ft (0.1524
        /// mm). From the base point at X = 0.0005, the rest are off instead. Every offset in the
        /// model lies along X, so unchecking X reports nothing.
        /// </summary>
        [Theory]
        [InlineData("InternalOrigin", true, "21,41")]
        [InlineData("ProjectBasePoint", true, "20,40,42,43,44,50")]
        [InlineData("InternalOrigin", false, "")]
        public void CoordinateCheckMeasuresControlPointsFromTheReferenceOnTheChosenAxes(string reference, bool checkX, string expected)
            => Assert.Equal(expected, Findings(new CoordinateCheck(), o => { o.ReferenceMode = (CoordinateReferenceMode)Enum.Parse(typeof(CoordinateReferenceMode), reference); o.CheckX = checkX; }));

        /// <summary>
        /// Wall 42 is 4.63980827550228 ft, about 1414.21 mm, so it is not a whole millimetre at 0
        /// places. The other curves are 3048 mm, 5 mm, 10668 mm and 5000 mm (the detail line's 3000
        /// by 4000 mm sides). At 6 places nothing is reported.
        /// </summary>
        [Theory]
        [InlineData(0, "42")]
        [InlineData(6, "")]
        public void DimensionCheckReportsCurveLengthsOffTheStep(int places, string expected)
            => Assert.Equal(expected, Findings(new DimensionCheck(), o => o.DimensionDecimalPlaces = places));

        [Theory]
        [InlineData(10, "43")]
        [InlineData(5, "")]
        public void TinyElementFinderReportsCurvesShorterThanTheThreshold(double threshold, string expected)
            => Assert.Equal(expected, Findings(new TinyElementCheck(), o => o.TinyThresholdMillimeters = threshold));

        [Theory]
        [InlineData(45, 0.001, "44")]
        [InlineData(45, 9, "")]
        [InlineData(90, 0.001, "42,44")]
        public void OffAxisCheckReportsLinesAwayFromTheAllowedDirections(double increment, double tolerance, string expected)
            => Assert.Equal(expected, Findings(new OffAxisCheck(), o => { o.AllowedAxisIncrementDegrees = increment; o.OffAxisToleranceDegrees = tolerance; }));
    }

    /// <summary>The platform's side of the module contract, as the adapter uses it: the Revit startup application.</summary>
    internal sealed class ModuleHost : IZentanorModuleHostV1
    {
        /// <summary>
        /// This is the startup application handed out as the only service this host offers.
        /// </summary>
        private readonly UIControlledApplication startup;
        public ModuleHost(UIApplication ui) { startup = new UIControlledApplication(ui); }
        public int RevitYear => 2020;
        public string RuntimeFamily => "netfx";
        /// <summary>
        /// Only the UI-controlled application at version 1 is served; every other id or version
        /// gets null.
        /// </summary>
        public object GetService(string serviceId, int serviceVersion) => serviceId == "revit.ui-controlled-application" && serviceVersion == 1 ? startup : null;
        /// <summary>
        /// Busy leases are not supported here, so a module that asks for one fails the test with
        /// NotSupportedException.
        /// </summary>
        public IZentanorBusyLeaseV1 AcquireBusyLease(string moduleId, string activity) => throw new NotSupportedException();
        /// <summary>
        /// No lease is ever outstanding, and session state is neither stored nor returned.
        /// </summary>
        public int GetOutstandingLeaseCount(string moduleId) => 0;
        public byte[] ReadSessionState(string moduleId, string stateKey) => null;
        public void WriteSessionState(string moduleId, string stateKey, byte[] value) { }
        public void DeleteSessionState(string moduleId, string stateKey) { }
        public void Report(string moduleId, string eventName, string detail) { }
    }
}
