/*
 * Checks the Contour Dimensions rules one at a time. ContourPlanner.AutomaticPosition picks where
 * a line goes from 2D edges, and ChainFallback.Place retries a refused chain as pairs, trying
 * nearby faces. Entry.IsDuplicate compares a planned chain with the dimensions already in a view.
 * A full run over small models shows which pieces a plan view's hidden categories, subcategories
 * and filters leave in the contour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TestSupport;
using Xunit;
using Zalnetra.ContourDimensions;

namespace ContourDimensions.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// The second coordinate is the cross direction here: the highest endpoint is (10, 4) on
        /// the sloped edge and the lowest is y -1.
        /// </summary>
        private static readonly List<Edge2> Steps = new List<Edge2> { new Edge2(new Point2(0, 2), new Point2(10, 2)), new Edge2(new Point2(10, 4), new Point2(14, 1)), new Edge2(new Point2(0, -1), new Point2(14, -1)) };

        /// <summary>
        /// Side 1 takes the largest cross value plus the inset, 4 + 0.5 = 4.5; side -1 takes the
        /// smallest minus it, -1 - 0.5 = -1.5.
        /// </summary>
        [Theory]
        [InlineData(1, 0.5, 4.5)]
        [InlineData(-1, 0.5, -1.5)]
        public void AutomaticPositionIsTheInsetBeyondTheOutermostEdgeOnItsSide(int side, double inset, double expected)
            => Assert.Equal(expected, ContourPlanner.AutomaticPosition(Steps, side, inset));

        [Fact]
        public void AutomaticPositionNeedsEdgesAndASide()
        {
            // No edges and a zero side are refused with different exception types.
            Assert.Throws<InvalidOperationException>(() => ContourPlanner.AutomaticPosition(new List<Edge2>(), 1, 0.1));
            Assert.Throws<ArgumentException>(() => ContourPlanner.AutomaticPosition(Steps, 0, 0.1));
        }

        private static FaceCandidate Face(double u, string reference) => new FaceCandidate { U = u, Reference = reference };

        [Fact]
        public void ARejectedChainFallsBackToPairsTryingNearbyFaces()
        {
            var stations = new[] { Face(0, "a"), Face(10, "b"), Face(14, "c") };
            // b2 lies 0.00001 from b, inside the 1e-4 tolerance passed below, so it counts as an
            // alternative face for b.
            var faces = stations.Concat(new[] { Face(10.00001, "b2") }).ToList();
            var tried = new List<string>();
            // Whole chains are refused; face b only dimensions with a (a duplicate), so the pair b-c takes b2.
            ChainResult result = ChainFallback.Place(stations, faces, 1e-4, chain =>
            {
                string key = string.Join("-", chain.Select(f => f.Reference));
                tried.Add(key);
                return chain.Count > 2 || key == "b-c" ? ChainAttempt.Rejected : key == "a-b" ? ChainAttempt.Duplicate : ChainAttempt.Created;
            });

            // A pair that is refused and then placed with an alternative face is not counted as
            // rejected, so the totals are one created (b2-c), one duplicate (a-b) and none
            // rejected.
            Assert.Equal(new[] { "a-b-c", "a-b", "b-c", "b2-c" }, tried);
            Assert.Equal(new[] { 1, 1, 0 }, new[] { result.Created, result.Duplicates, result.Rejected });
            // A single station cannot form a chain, so it counts as one rejection even though the
            // callback accepts every chain.
            Assert.Equal(1, ChainFallback.Place(stations.Take(1).ToList(), faces, 1e-4, chain => ChainAttempt.Created).Rejected);
        }

        // Dimension 40 along x at y = 5 on faces f1, f2 of element 20 (unique id u20).
        private const string Dimensioned = @"{ ""ActiveViewId"": 30, ""Elements"": [
  { ""$type"": ""ViewPlan"", ""Id"": 30, ""Name"": ""Level 1"" },
  { ""$type"": ""Element"", ""Id"": 20, ""UniqueId"": ""u20"", ""Category"": ""OST_GenericModel"", ""Geometry"": [ { ""$type"": ""Solid"", ""Box"": [[0, 0, 0], [10, 2, 1]] } ] },
  { ""$type"": ""Dimension"", ""Id"": 40, ""Category"": ""OST_Dimensions"", ""OwnerViewId"": 30, ""Curve"": { ""$type"": ""Line"", ""Origin"": [0, 5, 0], ""Direction"": [1, 0, 0] },
    ""References"": [ { ""ElementId"": 20, ""Index"": 1, ""Kind"": ""SURFACE"" }, { ""ElementId"": 20, ""Index"": 0, ""Kind"": ""SURFACE"" } ] } ] }";

        /// <summary>
        /// Order and repeats of references do not matter (0,1 against the stored 1,0, or a repeated
        /// 0); an offset of 0.0004 still matches while 0.004 does not, and an extra reference makes
        /// a different chain.
        /// </summary>
        [Theory]
        [InlineData(5.0, "u20:0:SURFACE u20:1:SURFACE", true)]
        [InlineData(5.0004, "u20:1:SURFACE u20:0:SURFACE u20:0:SURFACE", true)]
        [InlineData(5.004, "u20:0:SURFACE u20:1:SURFACE", false)]
        [InlineData(5.0, "u20:0:SURFACE u20:1:SURFACE u20:2:SURFACE", false)]
        public void ADuplicateIsAParallelLineAtTheSamePlaceOnTheSameReferences(double lineV, string references, bool duplicate)
        {
            Document doc = Host.Open(Dimensioned).ActiveUIDocument.Document;
            // Each reference string joins the model's UniqueId, Index and Kind fields.
            var faces = references.Split(' ').Select(r => Face(0, r)).ToList();
            // The planned line runs along x with y as its cross axis, at lineV from the origin;
            // dimension 40 sits at y 5 on references 1 and 0 of element 20.
            Assert.Equal(duplicate, Entry.IsDuplicate(doc, doc.ActiveView, faces, XYZ.BasisX, XYZ.BasisY, lineV, XYZ.Zero));
        }

        // Boxes 20 and 21 of a step; 22 a mesh with a step of its own; filter 60 (hides 21) and
        // style 61 (the category's subcategory 62) as each case applies them to plan 30.
        private const string Pieces = @"{ ""ActiveViewId"": 30, ""Selection"": [20, 21, 22], ""Elements"": [
  { ""$type"": ""DimensionType"", ""Id"": 10, ""Name"": ""Linear"", ""Category"": ""OST_Dimensions"" },
  { ""$type"": ""ViewPlan"", ""Id"": 30, ""Name"": ""Level 1"", VIEW },
  { ""$type"": ""Element"", ""Id"": 20, ""Category"": ""OST_GenericModel"", ""Geometry"": [ { ""$type"": ""Solid"", ""Box"": [[0, 0, 0], [10, 2, 1]] } ] },
  { ""$type"": ""Element"", ""Id"": 21, ""Category"": ""OST_GenericModel"", ""Geometry"": [ { ""$type"": ""Solid"", ""Box"": [[10, 0, 0], [14, 4, 3]], ""GraphicsStyleId"": 61 } ] },
  { ""$type"": ""Element"", ""Id"": 22, ""Category"": ""OST_Furniture"", ""Geometry"": [ { ""$type"": ""Mesh"", ""Vertices"": [ [14, 0, 0], [20, 0, 0], [20, 6, 0] ] } ] },
  { ""$type"": ""SelectionFilterElement"", ""Id"": 60, ""Name"": ""Upstands"", ""ElementIds"": [21] },
  { ""$type"": ""SubcategoryElement"", ""Id"": 62, ""Name"": ""Hidden parts"", ""Parent"": ""OST_GenericModel"" },
  { ""$type"": ""GraphicsStyle"", ""Id"": 61, ""Name"": ""Hidden parts"", ""StyleCategoryId"": 62 } ] }";

        /// <summary>
        /// Box 21's solid uses style 61, whose category is subcategory 62, so hiding 62 drops 21's
        /// geometry, and filter 60 hides 21 while it is enabled. With the category hidden in every
        /// enabled case, 22 is skipped and 20 and 21 give 20 21 21. In the last case 22 stays, and
        /// its mesh yields no planar face, so no chain is placed.
        /// </summary>
        [Theory]
        [InlineData(@"""HiddenCategories"": [-2000080]", "20 21 21", "Skipped hidden member: 22 | Element | Hidden category")]
        [InlineData(@"""HiddenCategories"": [-2000080, 62]", "20 20", "Skipped hidden geometry subcategory on 21")]
        [InlineData(@"""HiddenCategories"": [-2000080], ""Filters"": [ { ""FilterId"": 60, ""Visible"": false } ]", "20 20", "Hidden by filter: Upstands")]
        [InlineData(@"""Filters"": [ { ""FilterId"": 60, ""Visible"": false, ""Enabled"": false } ]", "", "An exposed contour break has no usable planar-face reference.")]
        public void OnlyWhatTheViewShowsMakesTheContourAndAMeshGivesNoReferences(string view, string owners, string logged)
        {
            UIApplication ui = Host.Open(Pieces.Replace("VIEW", view));
            string message = Host.Run(() => Entry.Execute(ui), "click=Place Dimensions", "close").Last();

            // SingleOrDefault gives null when nothing was placed, and the next line turns that
            // into an empty owner list.
            Dimension chain = new FilteredElementCollector(ui.ActiveUIDocument.Document).OfClass(typeof(Dimension)).Cast<Dimension>().SingleOrDefault();
            Assert.Equal(owners, chain == null ? "" : string.Join(" ", chain.References.Select(r => r.ElementId.Value)));
            // The report path runs from after Report: to the end of the message.
            string report = message.Substring(message.IndexOf("Report: ", StringComparison.Ordinal) + 8).Trim();
            Assert.Contains(logged, System.IO.File.ReadAllText(report));
        }
    }
}
