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

        private static Result Run(UIApplication ui, out string message, params string[] picks)
        {
            PickAnswers.Enqueue(picks);
            Result result = Result.Failed;
            string text = "";
            Host.Run(() => result = new SplitFloorCommand().Execute(new ExternalCommandData(ui), ref text, new ElementSet()),
                picks.Contains("p:0,0,0") ? "click=Pick Curve" : "click=Draw Curve");
            message = text;
            return result;
        }

        private static List<Floor> Floors(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>().OrderBy(f => f.Id.Value).ToList();
        private static double Area(Element floor) => floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble();
        /// <summary>The loops of the floor's top face, each as its number of curves.</summary>
        private static string Loops(Floor floor) => string.Join(",", ((PlanarFace)floor.GetGeometryObjectFromReference(HostObjectUtils.GetTopFaces(floor)[0])).GetEdgesAsCurveLoops().Select(l => l.Count()));

        [Fact]
        public void DrawnLineSplitsTheFloorContinuedToItsEdgesAndTheOpeningGoesToItsPiece()
        {
            UIApplication ui = Host.Open(Model);
            Document doc = ui.ActiveUIDocument.Document;
            Assert.Equal(Result.Succeeded, Run(ui, out _, "e:10", "p:20,5,0", "p:20,15,0"));
            List<Floor> floors = Floors(doc);
            Assert.Equal(2, floors.Count);
            Assert.Equal(10, floors[0].Id.Value);
            Assert.Equal(400, Area(floors[0]), 6);
            Assert.Equal(400 - 16, Area(floors[1]), 6);
            Assert.Equal("4,4", Loops(floors[1]));
            Assert.Null(doc.GetElement(new ElementId(20)));
            Assert.All(floors, f => Assert.Equal("F1", f.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString()));
            Assert.All(floors, f => Assert.Equal(0.5, f.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble()));
            Assert.Equal(new[] { "ZENTANOR | Split Floor" }, doc.UndoHistory);
        }
    }
}
