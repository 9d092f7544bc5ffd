/*
 * Runs the Contour Dimensions command end to end against a JSON model opened in the test host,
 * with the settings window and picks answered by scripted steps. Each case opens the model with a
 * chosen preselection and active view and runs Entry.Execute through Run. It then reads back the
 * Dimension elements left in the document by their references, segment values and line position,
 * along with the result message and the report file named in it. The cases cover the default
 * chain, a geometry limit, both directions with a repeat, selection and placement modes, a
 * section, cancelling and a refused 3D view.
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
using Zalnetra.ContourDimensions;

namespace ContourDimensions.Tests
{
    public class ContourDimensionsTests
    {
        // Plan 30 (24 hidden there) and section 31 look at three boxes in a row: 20 (x 0-10, y 0-2, z 0-1),
        // 21 (x 10-14, y 0-4, z 0-3) and 22 (x 14-18, y 0-3, z 0-2), which sits in group 25 with curve 23;
        // 24 (x 18-20, y 0-6). Type 10 is linear, 11 angular.
        private const string Model = @"{ ""Title"": ""Contours"", ""ActiveViewId"": VIEW, ""Selection"": [SELECTION], ""Elements"": [
  { ""$type"": ""DimensionType"", ""Id"": 10, ""Name"": ""Linear"", ""Category"": ""OST_Dimensions"" },
  { ""$type"": ""DimensionType"", ""Id"": 11, ""Name"": ""Angular"", ""Category"": ""OST_Dimensions"", ""StyleType"": ""Angular"" },
  { ""$type"": ""ViewPlan"", ""Id"": 30, ""Name"": ""Level 1"", ""HiddenIds"": [24] },
  { ""$type"": ""ViewSection"", ""Id"": 31, ""Name"": ""Section"", ""ViewType"": ""Section"", ""Origin"": [0, -10, 0], ""RightDirection"": [1, 0, 0], ""UpDirection"": [0, 0, 1] },
  { ""$type"": ""View3D"", ""Id"": 32, ""Name"": ""3D"", ""ViewType"": ""ThreeD"" },
  { ""$type"": ""Element"", ""Id"": 20, ""Category"": ""OST_GenericModel"", ""Geometry"": [ { ""$type"": ""Solid"", ""Box"": [[0, 0, 0], [10, 2, 1]] } ] },
  { ""$type"": ""Element"", ""Id"": 21, ""Category"": ""OST_GenericModel"", ""Geometry"": [ { ""$type"": ""Solid"", ""Box"": [[10, 0, 0], [14, 4, 3]] } ] },
  { ""$type"": ""Element"", ""Id"": 22, ""Category"": ""OST_GenericModel"", ""Geometry"": [ { ""$type"": ""Solid"", ""Box"": [[14, 0, 0], [18, 3, 2]] } ] },
  { ""$type"": ""Element"", ""Id"": 23, ""Category"": ""OST_GenericModel"", ""Geometry"": [ { ""$type"": ""Line"", ""Origin"": [14, 0, 2], ""Direction"": [1, 0, 0], ""Length"": 4 } ] },
  { ""$type"": ""Element"", ""Id"": 24, ""Category"": ""OST_GenericModel"", ""Geometry"": [ { ""$type"": ""Solid"", ""Box"": [[18, 0, 0], [20, 6, 1]] } ] },
  { ""$type"": ""Group"", ""Id"": 25, ""Category"": ""OST_IOSModelGroups"", ""MemberIds"": [22, 23] } ] }";

        /// <summary>
        /// Ten millimetres in feet (304.8 mm per foot), the distance the default placement puts the
        /// line beyond the outermost edge.
        /// </summary>
        private const double Offset = 10 / 304.8;
        private static readonly string Reports = Path.Combine(Host.Folder, "data", "ZALNETRA", "ContourDimensions", "Reports");

        /// <summary>
        /// SELECTION and VIEW are placeholders in the model text; the defaults take 20, 21, group
        /// 25 and hidden 24 in plan 30.
        /// </summary>
        private static UIApplication Open(string selection = "20, 21, 25, 24", int view = 30)
            => Host.Open(Model.Replace("SELECTION", selection).Replace("VIEW", view.ToString()));

        /// <summary>Runs the entry with the settings window answered; returns the result message.</summary>
        private static string Run(UIApplication ui, string settings = "", params string[] picks)
        {
            // Picks are queued before the run so that any pick prompt finds its answer; the
            // settings string goes in front of the click that places dimensions, and the last text
            // shown is the result message.
            PickAnswers.Enqueue(picks);
            List<string> shown = Host.Run(() => Entry.Execute(ui), settings + "click=Place Dimensions", "close");
            return shown.Last();
        }

        private static List<Dimension> Dimensions(UIApplication ui) => new FilteredElementCollector(ui.ActiveUIDocument.Document).OfClass(typeof(Dimension)).Cast<Dimension>().ToList();
        private static long[] Owners(Dimension d) => d.References.Select(r => r.ElementId.Value).ToArray();
        /// <summary>
        /// A chain with segments gives one value per segment, otherwise its single overall value;
        /// rounding to six places lets the exact comparisons pass.
        /// </summary>
        private static double[] Values(Dimension d) => d.NumberOfSegments == 0 ? new[] { Math.Round(d.Value.Value, 6) } : d.Segments.Select(s => Math.Round(s.Value.Value, 6)).ToArray();
        /// <summary>
        /// Projects the line's origin onto the cross axis, which gives where the line sits across
        /// its own direction, for example its y in plan.
        /// </summary>
        private static double Across(Dimension d, XYZ cross) => ((Line)d.Curve).Origin.DotProduct(cross);

        [Fact]
        public void PreselectedPiecesGetOneVerifiedChainAlongTheirContourWithAReport()
        {
            UIApplication ui = Open();
            string message = Run(ui);

            Dimension chain = Dimensions(ui).Single();
            // Seen from the top side, the contour breaks at x 0 (20), at 10 and 14 (both on 21)
            // and at 18 (22, reached through group 25), giving 10, 4, 4; 24 is hidden in plan 30
            // and adds nothing.
            Assert.Equal(new long[] { 20, 21, 21, 22 }, Owners(chain));
            Assert.Equal(new[] { 10.0, 4.0, 4.0 }, Values(chain));
            // 21 is the deepest box, at y 4, so the line sits Offset beyond it.
            Assert.Equal(4 + Offset, Across(chain, XYZ.BasisY), 9);
            Assert.Equal(10, chain.GetTypeId().Value);
            Assert.Equal(new[] { "ZENTANOR - Contour Dimensions" }, ui.ActiveUIDocument.Document.UndoHistory);
            Assert.Contains("Created: 1 dimension chain(s).", message);
            // The report path starts after Report: (eight characters) and runs to the end of that
            // line.
            string report = message.Substring(message.IndexOf("Report: ", StringComparison.Ordinal) + 8).Split('\n')[0].Trim();
            Assert.StartsWith(Reports, report);
            Assert.Contains("Skipped hidden member: 24", File.ReadAllText(report));
        }

        [Fact]
        public void GeometryPastTheEdgeLimitStopsTheRunInsteadOfDimensioningTheRest()
        {
            // Terrain mesh 26 beside the boxes: 50,001 small triangles, 150,003 edges.
            Func<double, string> n = v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            // Coordinates use the round-trip format in the invariant culture, so the JSON always
            // gets a decimal point whatever the machine's culture.
            string triangles = string.Join(", ", Enumerable.Range(0, 50001).Select(i => "{ \"$type\": \"Mesh\", \"Vertices\": [[" + n(i * 0.01) + ", -2, 0], [" + n(i * 0.01) + ", -1, 0], [" + n(i * 0.01 + 0.005) + ", -1, 0]] }"));
            // Mesh element 26 is spliced in after group 25 by replacing the model's closing text.
            UIApplication ui = Host.Open(Model.Replace("SELECTION", "20, 21, 26").Replace("VIEW", "30").Replace("[22, 23] } ] }", "[22, 23] },\n  { \"$type\": \"Element\", \"Id\": 26, \"Category\": \"OST_GenericModel\", \"Geometry\": [ " + triangles + " ] } ] }"));
            string message = Run(ui);

            Assert.Contains("Not created.", message);
            Assert.Contains("Too much geometry for this preview. Select fewer pieces.", message);
            // 20 and 21 are not dimensioned either: the limit stops the whole run.
            Assert.Empty(Dimensions(ui));
        }

        [Fact]
        public void BothDirectionsAreDimensionedOnceAndARepeatSkipsThem()
        {
            UIApplication ui = Open();
            // Offset 500 is in millimetres, hence -500/304.8 feet below y 0 in the assertion.
            Run(ui, "direction=Both;side=Below / left;offset=500;");
            string again = Run(ui, "direction=Both;side=Below / left;offset=500;");

            List<Dimension> chains = Dimensions(ui);
            Assert.Equal(2, chains.Count);
            // From below, the contour is the single straight edge at y 0 from x 0 to 18, so the x
            // chain has only its two ends and the one value 18.
            Assert.Equal(new[] { 18.0 }, Values(chains[0]));
            Assert.Equal(-500 / 304.8, Across(chains[0], XYZ.BasisY), 9);
            Assert.Equal(new[] { 2.0, 2.0 }, Values(chains[1]));
            // From the left, the contour steps from 20 (y 0 and 2) to 21 (y 4), giving 2 and 2.
            Assert.Equal(new long[] { 20, 20, 21 }, Owners(chains[1]));
            // The second run finds both chains already in the model and creates none.
            Assert.Contains("Created: 0 dimension chain(s).\r\nAlready present: 2.", again);
        }

        [Theory]
        [InlineData("Pick pieces", "e:21,22", new long[] { 21, 21, 22 })]
        [InlineData("Rectangle", "r:9,-1,19,5", new long[] { 21, 21, 22 })]
        [InlineData("Current selection", "e:20,21", new long[] { 20, 21, 21 })]
        public void SelectionModesChooseThePieces(string mode, string pick, long[] owners)
        {
            // In the pick and rectangle modes the preselected 20 is ignored, and the rectangle
            // from (9,-1) to (19,5) yields 21 and 22 but not 20, although 20 reaches into it
            // between x 9 and 10; for Current selection the preselection is empty and the chain
            // comes from the queued pick of 20 and 21.
            UIApplication ui = Open(mode == "Current selection" ? "" : "20");
            Run(ui, "selection=" + mode + ";", pick);
            Assert.Equal(owners, Owners(Dimensions(ui).Single()));
        }

        [Fact]
        public void APickedPositionSetsTheLineAndItsSideAndLeavesNoWorkPlane()
        {
            UIApplication ui = Open();
            Run(ui, "placement=Pick position;", "p:5,-3,7");

            Dimension chain = Dimensions(ui).Single();
            // The picked y of -3 lies below the pieces, so the below-side contour is used, whose
            // only breaks are its ends on 20 and 22.
            Assert.Equal(new long[] { 20, 22 }, Owners(chain));
            Assert.Equal(-3, Across(chain, XYZ.BasisY), 9);
            Assert.Empty(new FilteredElementCollector(ui.ActiveUIDocument.Document).OfClass(typeof(SketchPlane)));
        }

        [Fact]
        public void ASectionIsDimensionedInItsOwnPlane()
        {
            UIApplication ui = Open(view: 31);
            Run(ui);

            Dimension chain = Dimensions(ui).Single();
            // Section 31 looks along y with z up and hides nothing, so the heights 1, 3, 2 of 20
            // to 22 and 1 of 24 break at x 0, 10, 14, 18 and 20, giving 10, 4, 4, 2.
            Assert.Equal(new[] { 10.0, 4.0, 4.0, 2.0 }, Values(chain));
            // The line sits Offset above the top of 21 at z 3.
            Assert.Equal(3 + Offset, Across(chain, XYZ.BasisZ), 9);
        }

        [Fact]
        public void CancellingWritesNothingAndA3DViewIsRefused()
        {
            UIApplication ui = Open();
            // A cancelled settings window, and then a cancelled pick, must each end without any
            // transaction in the undo history.
            Host.Run(() => Entry.Execute(ui), "click=Cancel");
            PickAnswers.Enqueue("cancel");
            Host.Run(() => Entry.Execute(ui), "selection=Pick pieces;click=Place Dimensions");
            Assert.Empty(Dimensions(ui));
            Assert.Empty(ui.ActiveUIDocument.Document.UndoHistory);

            // A fresh model opened on 3D view 32 is refused, and the refusal is the only text
            // shown.
            List<string> shown = Host.Run(() => Entry.Execute(Open(view: 32)), "close");
            Assert.Contains("Not created.\r\nUse a plan, section, detail, drafting or elevation view.", shown.Single());
        }
    }
}
