/*
 * Tests the floor split command and the pure geometry helpers it relies on. The command tests load
 * one JSON model and queue pick answers: the floor, then either a model curve or drawn points.
 * They run the command with a form script that picks the curve kind. The resulting floors are
 * compared by computed area, the curve count of each top-face loop, copied parameters and undo
 * history. Failure tests check the returned message and that the document is untouched. The last
 * three tests call the geometry helpers directly: face tracing over a twin-linked edge graph,
 * choosing the region that encloses a ring, and choosing pieces of a periodic curve.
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
using ZENTANOR.SplitFloor;

namespace SplitFloor.Tests
{
    public class SplitFloorTests
    {
        // Floor 10 (40 x 20 ft, 0.2 m slab, 0.5 ft above level 3, structural, mark F1) sketched by curves
        // 13-16, with opening 20 (30..34 x 8..12); model arc 30 cuts off the corner at (0, 20), radius 8.
        private static readonly string Model = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../stubs/models/SplitFloor.json"));

        /// <summary>
        /// Picks are queued before the command runs; the first is always the floor and the rest are
        /// the curve or its points.
        /// </summary>
        private static Result Run(UIApplication ui, string form, out string message, params string[] picks)
        {
            PickAnswers.Enqueue(picks);
            Result result = Result.Failed;
            string text = "";
            // The message is captured through a local because a ref parameter cannot be assigned
            // inside the lambda.
            Host.Run(() => result = new SplitFloorCommand().Execute(new ExternalCommandData(ui), ref text, new ElementSet()), form);
            message = text;
            return result;
        }

        private static PlanarEdge<string> Edge(string name, double x0, double y0, double x1, double y1, int twin)
            => new PlanarEdge<string> { Curve = name, Twin = twin, Start = new Point2(x0, y0), End = new Point2(x1, y1), Departure = new Point2(x1 - x0, y1 - y0) };

        private static List<Floor> Floors(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>().OrderBy(f => f.Id.Value).ToList();
        private static double Area(Element floor) => floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble();
        /// <summary>The loops of the floor's top face, each as its number of curves.</summary>
        private static string Loops(Floor floor) => string.Join(",", ((PlanarFace)floor.GetGeometryObjectFromReference(HostObjectUtils.GetTopFaces(floor)[0])).GetEdgesAsCurveLoops().Select(l => l.Count()));

        [Fact]
        public void DrawnLineSplitsTheFloorContinuedToItsEdgesAndTheOpeningGoesToItsPiece()
        {
            UIApplication ui = Host.Open(Model);
            Document doc = ui.ActiveUIDocument.Document;
            Assert.Equal(Result.Succeeded, Run(ui, "click=Draw Curve", out _, "e:10", "p:20,5,0", "p:20,15,0"));
            List<Floor> floors = Floors(doc);
            Assert.Equal(2, floors.Count);
            // The source floor keeps its id as the first piece, and the new floor takes the
            // opening.
            Assert.Equal(10, floors[0].Id.Value);
            Assert.Equal(400, Area(floors[0]), 6);
            // The line at x=20 is extended to both long edges: each half is 20 x 20 = 400 ft², and
            // the half holding the 4 x 4 opening loses 16.
            Assert.Equal(400 - 16, Area(floors[1]), 6);
            Assert.Equal("4,4", Loops(floors[1]));
            // The opening element is gone, and its hole is carried in the new floor's sketch as
            // the second 4-curve loop.
            Assert.Null(doc.GetElement(new ElementId(20)));
            Assert.All(floors, f => Assert.Equal("F1", f.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString()));
            Assert.All(floors, f => Assert.Equal(0.5, f.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble()));
            Assert.Equal(new[] { "ZENTANOR | Split Floor" }, doc.UndoHistory);
        }
    
        [Fact]
        public void PickedArcCutsOffTheCornerItRunsAcross()
        {
            UIApplication ui = Host.Open(Model);
            Assert.Equal(Result.Succeeded, Run(ui, "click=Pick Curve", out _, "e:10", "e:30"));
            List<Floor> floors = Floors(ui.ActiveUIDocument.Document);
            // A quarter circle of radius 8 has area 64π/4 = 16π; the rest is 800 - 16 - 16π. The
            // rest is bounded by 5 curves, the arc among them, with the opening as a 4-curve loop.
            Assert.Equal(784 - 16 * Math.PI, Area(floors[0]), 6);
            Assert.Equal("5,4", Loops(floors[0]));
            Assert.Equal(16 * Math.PI, Area(floors[1]), 6);
            // The corner piece is two straight edges and the arc.
            Assert.Equal("3", Loops(floors[1]));
        }

        [Fact]
        public void DrawnEllipseInsideTheFloorBecomesAnIslandAndAHole()
        {
            UIApplication ui = Host.Open(Model);
            // Picks are the centre (10,10), then points 6 ft along x and 3 ft along y, giving
            // semi-axes 6 and 3 and an area of π·6·3 = 18π.
            Assert.Equal(Result.Succeeded, Run(ui, "curveKind=Ellipse;click=Draw Curve", out _, "e:10", "p:10,10,0", "p:16,10,0", "p:10,13,0"));
            List<Floor> floors = Floors(ui.ActiveUIDocument.Document);
            Assert.Equal(784 - 18 * Math.PI, Area(floors[0]), 6);
            // Loop order is not fixed, so counts are sorted: outer 4, opening 4, and the ellipse
            // hole as 2 curves.
            Assert.Equal("4,4,2", string.Join(",", Loops(floors[0]).Split(',').OrderByDescending(n => n)));
            Assert.Equal(18 * Math.PI, Area(floors[1]), 6);
        }

        [Fact]
        public void DrawnSplineSplitsTheFloorAlongItsControlPolygon()
        {
            UIApplication ui = Host.Open(Model);
            // The control points start below y=0 and end above y=20, so the spline crosses the
            // floor; only the total 784 and the loop counts are checked, not each piece's area.
            Assert.Equal(Result.Succeeded, Run(ui, "curveKind=Spline - control points;click=Draw Curve", out _, "e:10", "p:25,-5,0", "p:20,5,0", "p:28,15,0", "p:24,25,0"));
            List<Floor> floors = Floors(ui.ActiveUIDocument.Document);
            Assert.Equal(2, floors.Count);
            Assert.Equal(784, floors.Sum(Area), 6);
            Assert.Equal(new[] { "4", "4,4" }, floors.Select(Loops).OrderBy(l => l));
        }

        [Fact]
        public void CurveOutsideTheFloorFailsAndChangesNothing()
        {
            UIApplication ui = Host.Open(Model);
            // Arc 31 neither divides the floor nor can be extended to do so; the failure leaves no
            // undo entry.
            Assert.Equal(Result.Failed, Run(ui, "click=Pick Curve", out string message, "e:10", "e:31"));
            Assert.StartsWith("The curve and its exact native continuation do not divide the floor.", message);
            Assert.Single(Floors(ui.ActiveUIDocument.Document));
            Assert.Empty(ui.ActiveUIDocument.Document.UndoHistory);
        }

        [Fact]
        public void SplineEndingInsideTheFloorIsNotContinued()
        {
            UIApplication ui = Host.Open(Model);
            // With three points the spline ends at (10,10), inside the floor, and the asserts
            // expect the command to fail rather than extend it.
            Assert.Equal(Result.Failed, Run(ui, "curveKind=Spline - control points;pointCount=3;click=Draw Curve", out string message, "e:10", "p:10,-5,0", "p:12,3,0", "p:10,10,0"));
            Assert.StartsWith("Exact continuation of NurbSpline is required", message);
        }

        [Fact]
        public void PropertyThePiecesCannotKeepRollsTheWholeSplitBack()
        {
            // A design option the new floors do not have: the source's sketch is already replaced when it fails.
            UIApplication ui = Host.Open(Model.Replace(@"{ ""Name"": ""Mark""", @"{ ""Name"": ""Design Option"", ""BuiltIn"": ""DESIGN_OPTION_ID"", ""StorageType"": ""ElementId"", ""Value"": 5 }, { ""Name"": ""Mark"""));
            Document doc = ui.ActiveUIDocument.Document;
            Assert.Equal(Result.Failed, Run(ui, "click=Draw Curve", out string message, "e:10", "p:20,5,0", "p:20,15,0"));
            Assert.StartsWith("Revit cannot preserve floor property: DESIGN_OPTION_ID", message);
            // The message also reports the split's diagnostics: two regions from a source area of
            // 784.
            Assert.Contains("Regions: 2 | Source area: 784", message);
            Assert.EndsWith("Undo group: RolledBack", message);
            Assert.Single(Floors(doc));
            Assert.NotNull(doc.GetElement(new ElementId(20)));
            // Sketch 11 still lists curves 13-16, so the replaced sketch was restored by the
            // rollback.
            Assert.Equal(new long[] { 13, 14, 15, 16 }, ((Sketch)doc.GetElement(new ElementId(11))).GetAllElements().Select(i => i.Value));
            Assert.Empty(doc.UndoHistory);
        }

        [Fact]
        public void FacesOfASquareWithADiagonalAreTwoTrianglesAndTheOutside()
        {
            var graph = new List<PlanarEdge<string>>
            {
                Edge("a", 0, 0, 1, 0, 1), Edge("a'", 1, 0, 0, 0, 0), Edge("b", 1, 0, 1, 1, 3), Edge("b'", 1, 1, 1, 0, 2),
                Edge("c", 1, 1, 0, 1, 5), Edge("c'", 0, 1, 1, 1, 4), Edge("d", 0, 1, 0, 0, 7), Edge("d'", 0, 0, 0, 1, 6),
                Edge("e", 0, 0, 1, 1, 9), Edge("e'", 1, 1, 0, 0, 8),
            };
            // Tracing follows each edge to the next one, giving two counter-clockwise triangles
            // split by diagonal e and one clockwise loop of the reversed edges for the outside.
            List<string> faces = SplitFloorGeometry.TraceFaces(graph, 1e-7).Select(f => string.Join(" ", f.Select(e => e.Curve))).ToList();
            // Faces are sorted as strings because their order from TraceFaces is not asserted.
            Assert.Equal(new[] { "a b e'", "a' d' c' b'", "c d e" }, faces.OrderBy(f => f));
        }

        [Fact]
        public void EnclosingRegionIsTheSmallestLargerRegionHoldingTheRing()
        {
            double[] areas = { 4, 16, 100 };
            // Area 4 matches index 0 but is not larger, so the smallest larger area, 16 at index
            // 1, is chosen; excluding index 1 gives 100 at index 2; nothing exceeds 100, so the
            // result is -1.
            Assert.Equal(1, SplitFloorGeometry.EnclosingRegion(4, areas, i => true, 1e-6));
            Assert.Equal(2, SplitFloorGeometry.EnclosingRegion(4, areas, i => i != 1, 1e-6));
            Assert.Equal(-1, SplitFloorGeometry.EnclosingRegion(100, areas, i => true, 1e-6));
        }

        [Fact]
        public void PeriodicIntervalsKeepEachPieceOnce()
        {
            double p = 2 * Math.PI;
            // A closed curve crossed at 1 and 3, with the copies a period either way.
            double[] starts = { 3 - p, 1, 3, 1 + p }, ends = { 1, 3, 1 + p, 3 + p };
            // Pieces 1 and 2, [1,3] and [3,1+2π], make one full turn; pieces 0 and 3 are the same
            // pieces shifted by a period.
            Assert.Equal(new[] { 1, 2 }, SplitFloorGeometry.SelectPeriodicIntervals(starts, ends, 0, p, p, true));
            // An arc drawn from 0 to 1: the piece over it once, not its copy, nor a piece beside it.
            Assert.Equal(new[] { 0 }, SplitFloorGeometry.SelectPeriodicIntervals(new[] { -0.5, p - 0.5, 2 }, new[] { 0.5, p + 0.5, 3 }, 0, 1, p, false));
        }
    }
}
