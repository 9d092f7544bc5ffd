/*
 * Tests the crop tracing tool against a JSON model stub that is read once from the build output.
 * Each test builds a host model with Open, which can change the active view, the selection or
 * Level 3's crop shape by plain string replacement. It then either scripts the tool's window
 * through Host.Run or calls CropTraceDraw.Draw directly. The checks cover the detail lines drawn,
 * the undo history, the returned messages and the settings file. The constructor opens an empty
 * model and deletes that file, so each test starts with no remembered line style.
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
using Zalnetra.CropTrace;
using View = Autodesk.Revit.DB.View;

namespace CropTrace.Tests
{
    public class CropTraceTests
    {
        // Plan Level 1 (1) cropped to x -10..30, y -5..20; Section A (2) split into two regions, the
        // second drawn 2 ft left; Level 3 (7) has an L-shaped crop 4 ft above its plane; Level 2 has
        // no crop. Sheet A101 (11) holds Section A as viewport 21. Line styles: Thin and Medium Lines.
        private static readonly string Model = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../stubs/models/CropTrace.json"));
        /// <summary>
        /// The first test reads the saved line style back from this file, and the second test
        /// depends on the style that its own first run saved here.
        /// </summary>
        private static string Settings => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALNETRA", "CropTrace", "settings.xml");

        public CropTraceTests() { Host.Open("{}"); File.Delete(Settings); }

        private static UIApplication Open(int view = 1, string selection = "", string edit = null)
        {
            // The replacement only matches the stub's exact text, so a spacing change in the JSON
            // would silently leave view 1 active with an empty selection. With the default
            // arguments the replacement is a no-op.
            string json = Model.Replace("\"ActiveViewId\": 1, \"Selection\": []", "\"ActiveViewId\": " + view + ", \"Selection\": [" + selection + "]");
            // Swaps Level 3's L-shaped crop, whose points sit at z 14, for the given JSON text.
            // The same exact-match rule applies.
            return Host.Open(edit == null ? json : json.Replace("\"CropShape\": [ [ [0, 0, 14], [20, 0, 14], [20, 8, 14], [8, 8, 14], [8, 20, 14], [0, 20, 14] ] ]", edit));
        }
        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;
        private static List<string> Run(UIApplication ui, params object[] steps) => Host.Run(() => CropTraceEntry.Execute(ui), steps);
        /// <summary>
        /// Uses the current culture's number format; every coordinate in these tests is a whole
        /// number, so no decimal separator appears.
        /// </summary>
        private static string P(XYZ p) => p.X + " " + p.Y + " " + p.Z;
        /// <summary>The detail lines drawn: owner view, start, end and line style.</summary>
        private static IEnumerable<string> Lines(UIApplication ui) => new FilteredElementCollector(Doc(ui)).OfClass(typeof(DetailLine)).Cast<DetailLine>()
            .Select(l => l.OwnerViewId + ": " + P(l.GeometryCurve.GetEndPoint(0)) + " > " + P(l.GeometryCurve.GetEndPoint(1)) + " " + l.LineStyle.Name);

        [Fact]
        public void TheActiveViewsCropIsDrawnInThinLinesAsOneUndoStep()
        {
            UIApplication ui = Open();
            List<string> shown = Run(ui, "click=Draw detail lines", "close");

            Assert.Contains("4 detail lines drawn in Level 1.", shown[1]);
            // Compared in order: each edge starts where the previous one ended, going round from
            // the (-10, -5) corner, so the drawing order is checked as well as the set of lines.
            Assert.Equal(new[] { "1: -10 -5 0 > 30 -5 0 Thin Lines", "1: 30 -5 0 > 30 20 0 Thin Lines", "1: 30 20 0 > -10 20 0 Thin Lines", "1: -10 20 0 > -10 -5 0 Thin Lines" }, Lines(ui));
            Assert.Equal(new[] { "ZENTANOR Crop Trace" }, Doc(ui).UndoHistory);
            Assert.Contains("lineStyle=\"Thin Lines\"", File.ReadAllText(Settings));
        }

        [Fact]
        public void AViewFromTheTreeIsDrawnRegionByRegionAtItsSplitOffsetsInTheChosenStyle()
        {
            UIApplication ui = Open();
            Run(ui, "browseMode=true;views=Section A;styles=Medium Lines;click=Draw detail lines", "close");
            // Four start points per region: the second rectangle is the first moved 10 ft along x,
            // each 8 ft wide and 10 ft high on the plane y = -5.
            Assert.Equal(new[] { "0 -5 0", "8 -5 0", "8 -5 10", "0 -5 10", "10 -5 0", "18 -5 0", "18 -5 10", "10 -5 10" },
                new FilteredElementCollector(Doc(ui)).OfClass(typeof(DetailLine)).Cast<DetailLine>().Select(l => P(l.GeometryCurve.GetEndPoint(0))));
            Assert.All(Lines(ui), l => Assert.EndsWith("Medium Lines", l));

            // The style chosen is the next run's default.
            ui = Open(3);
            // No styles step is given here, so Medium Lines can only come from the settings that
            // the first run saved.
            Run(ui, "browseMode=true;views=Level 1;click=Draw detail lines", "close");
            Assert.All(Lines(ui), l => Assert.EndsWith("Medium Lines", l));
        }

        /// <summary>
        /// Both cases start on sheet A101: one with viewport 21 already selected, the other with an
        /// empty selection and viewport 21 picked.
        /// </summary>
        [Theory]
        [InlineData("21", null, "click=Draw detail lines")]
        [InlineData("", "e:21", "click=Pick viewport")]
        public void OnASheetTheViewOfASelectedOrPickedViewportIsDrawn(string selection, string pick, string first)
        {
            UIApplication ui = Open(11, selection);
            // The picked element answer is queued before the run in which the Pick viewport step
            // asks for it.
            if (pick != null) PickAnswers.Enqueue(pick);
            List<string> shown = Run(ui, pick == null ? new object[] { first, "close" } : new object[] { first, "click=Draw detail lines", "close" });
            // Last is used because the two cases produce a different number of messages before the
            // summary.
            Assert.Contains("8 detail lines drawn in Section A.", shown.Last());
        }

        [Fact]
        public void AShapeAboveTheViewPlaneIsDrawnOnIt()
        {
            UIApplication ui = Open();
            // Six lines, one per corner of the L-shape; style 90 is Thin Lines.
            Assert.Equal(6, CropTraceDraw.Draw(Doc(ui), (View)Doc(ui).GetElement(new ElementId(7)), (GraphicsStyle)Doc(ui).GetElement(new ElementId(90))));
            // The fourth edge, (8, 8) to (8, 20), lies at z 10 rather than at the shape's z 14.
            Assert.Equal("7: 8 8 10 > 8 20 10 Thin Lines", Lines(ui).ElementAt(3));
        }

        [Theory]
        [InlineData("\"CropShape\": [ [ [0, 0, 10], [20, 0, 12], [0, 20, 10] ] ]", "not parallel to the view plane")]
        [InlineData("\"CropShape\": [ [ [0, 0, 10], [9, 0, 10], [0, 20, 10] ] ], \"SplitOffsets\": [ [0, 0, 0], [1, 0, 0] ]", "cannot locate every split crop region")]
        public void ABadCropIsRefusedWithNothingDrawn(string crop, string message)
        {
            UIApplication ui = Open(edit: crop);
            Exception e = Assert.ThrowsAny<Exception>(() => CropTraceDraw.Draw(Doc(ui), (View)Doc(ui).GetElement(new ElementId(7)), (GraphicsStyle)Doc(ui).GetElement(new ElementId(90))));
            // In the first case z rises from 10 to 12 across the shape, so the shape is tilted.
            // The second case adds two split offsets to a single triangular region.
            Assert.Contains(message, e.Message);
            // The refusal comes before any line is created.
            Assert.Empty(Lines(ui));
        }

        [Fact]
        public void TheToolOffersCroppableViewKindsAndOneEntryPerProjectionLineStyle()
        {
            UIApplication ui = Open(3);
            CropTraceContext context = CropTraceContext.Read(ui);
            // With view 3 active, all five views are listed in this order.
            Assert.Equal(new[] { "Notes", "Level 1", "Level 2", "Level 3", "Section A" }, context.Views.Select(v => v.Name));
            // Each projection style appears once by name, with <Hidden> first.
            Assert.Equal(new[] { "<Hidden>", "Medium Lines", "Thin Lines" }, context.LineStyles.Select(s => s.ToString()));

            // A view with no crop leaves drawing off.
            List<string> shown = Run(ui, "close");
            // Only a close step is scripted, because view 3 has no crop and the first message
            // already says so.
            Assert.Contains("No active crop", shown[0]);
        }
    }
}
