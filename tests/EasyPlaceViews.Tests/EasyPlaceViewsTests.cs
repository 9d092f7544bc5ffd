/*
 * Checks the entry that places views named by a viewport's marks onto a sheet. Open picks the
 * active view and selection by rewriting the model text. Run drives the entry's form through
 * scripted steps, and Placed lists the viewports added, with their offsets from the sheet's middle
 * in mm. The constructor deletes the settings file before each test, so choices saved by one test
 * cannot set another's defaults. One test reads back the file that its own first run wrote. The
 * last three tests read SheetStageContext and call SheetStagePlacement without the form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TestSupport;
using Xunit;
using Zalnetra.SheetStage;

namespace EasyPlaceViews.Tests
{
    public class EasyPlaceViewsTests
    {
        // Sheet A101 (11) holds plan Level 1 (viewport 21); its marks name Section A (31, 38), B, C
        // (placed on A102), Detail 1 (in other case), Section E (two views of that name), Missing,
        // and reference Section D (35) and a drafting view (36). A104 is a placeholder.
        private static readonly string Model = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../stubs/models/EasyPlaceViews.json"));
        /// <summary>
        /// The settings file the entry writes and reads back as its defaults, located under the
        /// user's application data folder.
        /// </summary>
        private static string Settings => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALNETRA", "SheetStage", "settings.xml");
        /// <summary>
        /// A choice's display text: view name, view kind and placement state, with double spaces
        /// around each bar.
        /// </summary>
        private const string A = "Section A  |  Section  |  Not placed";
        // The middle of an A1 sheet, in feet.
        private static readonly XYZ Centre = new XYZ(841 / 304.8 / 2, 594 / 304.8 / 2, 0);

        /// <summary>
        /// Opens an empty model first, then deletes the settings file, so each test starts from the
        /// defaults.
        /// </summary>
        public EasyPlaceViewsTests() { Host.Open("{}"); File.Delete(Settings); }

        private static UIApplication Open(int view = 11, string selection = "21")
            => Host.Open(Model.Replace("\"ActiveViewId\": 11, \"Selection\": [21]", "\"ActiveViewId\": " + view + ", \"Selection\": [" + selection + "]"));
        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;
        private static List<string> Run(UIApplication ui, params object[] steps) => Host.Run(() => SheetStageEntry.Execute(ui), steps);
        /// <summary>The new viewports: view id, sheet id and centre offset from the sheet's middle in mm.</summary>
        private static IEnumerable<string> Placed(UIApplication ui) => new FilteredElementCollector(Doc(ui)).OfClass(typeof(Viewport)).Cast<Viewport>().Where(v => v.Id.Value > 40)
            .Select(v => v.ViewId + " on " + v.SheetId + " at " + Math.Round((v.GetBoxCenter().X - Centre.X) * 304.8, 6) + "," + Math.Round((v.GetBoxCenter().Y - Centre.Y) * 304.8, 6));

        [Fact]
        public void CheckedMarksOfTheSelectedViewportGoOnTheSheetNearItsCentre()
        {
            UIApplication ui = Open();
            // Checks Section A and Section B and places them with the default choices.
            List<string> shown = Run(ui, "views=" + A + ";views=Section B  |  Section  |  Not placed;wait=Place views;click=Place views");

            // The form names the source view and its sheet.
            Assert.Contains("Source view: Level 1    |    Sheet: A101 | ", shown[0]);
            // The first view goes at the sheet's centre, and the next one 10 mm right and 10 mm
            // down from it.
            Assert.Equal(new[] { "2 on 11 at 0,0", "3 on 11 at 10,-10" }, Placed(ui));
            Assert.Equal(new[] { "ZENTANOR SheetStage - place views" }, Doc(ui).UndoHistory);
            // The run saves its choices: all marks, on the same sheet.
            Assert.Contains("allMarks=\"true\" anotherSheet=\"false\"", File.ReadAllText(Settings));
        }

        [Fact]
        public void MarksSelectedInTheActiveViewArePrecheckedAndGoOnAnotherSheet()
        {
            // The active view is 1, not a sheet, and the selected marks come in precheck.
            UIApplication ui = Open(1, "31, 35, 34");
            // The views go onto A103 (sheet 13) instead of the source sheet.
            Run(ui, "anotherSheet=true;sheets=A103  |  Details;wait=Place views;click=Place views");
            Assert.Equal(new[] { "2 on 13 at 0,0", "6 on 13 at 10,-10" }, Placed(ui));

            // The choices are the next run's defaults: all marks, another sheet (the first one offered).
            ui = Open(1, "31");
            Run(ui, "views=" + A + ";wait=Place views;click=Place views");
            Assert.Equal(new[] { "2 on 12 at 0,0" }, Placed(ui));
        }

        [Theory]
        [InlineData(null, "choices=Level 1  |  FloorPlan;click=Use viewport")]
        [InlineData("e:22,21", "click=Pick on sheet")]
        public void WithoutASelectedViewportTheSourceIsChosenFromTheSheet(string pick, string picker)
        {
            UIApplication ui = Open(11, "");
            if (pick != null) PickAnswers.Enqueue(pick);
            List<string> shown = Run(ui, picker, "close");
            // shown[1] is the form reached once the source viewport has been chosen.
            Assert.Contains("Source view: Level 1    |    Sheet: A101 | ", shown[1]);

            // A cancelled pick ends the run, so only the first form is shown.
            PickAnswers.Enqueue("cancel");
            Assert.Single(Run(ui, "click=Pick on sheet"));
        }

        [Fact]
        public void MarksResolveByReferenceOrByOneNameIgnoringCaseAndShareAChoicePerView()
        {
            // Reads the context without a form, with marks 31, 38 and 36 selected in view 1.
            SheetStageContext context = SheetStageContext.Read(Open(1, "31, 38, 36"));
            // Choices are sorted by name, with one per resolved view. The view in the other case
            // resolves by name, and Section C shows the sheet it is already on.
            Assert.Equal(new[] { "Detail 1  |  Detail  |  Not placed", A, "Section B  |  Section  |  Not placed", "Section C  |  Section  |  On A102", "Section D  |  Section  |  Not placed" },
                context.All.Select(c => c.ToString()));
            // Marks 31 and 38 both name Section A, so they share one selected choice.
            Assert.Equal(new[] { A }, context.Selected.Select(c => c.ToString()));
            // The drafting view, "Missing" and the two views named Section E.
            Assert.Equal(3, context.Unresolved);
            // Only these three sheets are offered as targets; A104 is not among them.
            Assert.Equal(new[] { "A101", "A102", "A103" }, context.Sheets.Select(s => s.Sheet.SheetNumber));
        }

        [Fact]
        public void PlacementRefusesPlacedOrRepeatedViewsBeforeAnyChange()
        {
            UIApplication ui = Open();
            SheetStageContext context = SheetStageContext.Read(ui);
            ViewSheet sheet = (ViewSheet)Doc(ui).GetElement(new ElementId(13));
            ViewChoice a = context.All.First(c => c.View.Name == "Section A"), placed = context.All.First(c => c.View.Name == "Section C");
            // Section C is already on a sheet, so placement throws before making any change.
            Assert.Contains("already placed", Assert.Throws<InvalidOperationException>(() => SheetStagePlacement.Place(context, sheet, new[] { a, placed })).Message);
            // Passing the same choice twice also throws.
            Assert.Contains("duplicates", Assert.Throws<InvalidOperationException>(() => SheetStagePlacement.Place(context, sheet, new[] { a, a })).Message);
            // Both refusals happen before any transaction, so the undo history stays empty.
            Assert.Empty(Doc(ui).UndoHistory);
        }
    }
}
