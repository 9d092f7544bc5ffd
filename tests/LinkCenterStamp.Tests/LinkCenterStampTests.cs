/*
 * Tests the link-centre stamp command end to end against a JSON stub model. Each test opens the
 * model with a chosen preselection and plan-view text, queues answers for the command's picks, and
 * runs the command with a scripted click on its review dialog. It then reads the texts shown, the
 * family instances added and the undo history. New copies are told apart from the model's own
 * instances by ids above 100. When the source component is already selected, only the target
 * answer is queued.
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
using Zalnetra.LinkCenterStamp;

namespace LinkCenterStamp.Tests
{
    public class LinkCenterStampTests
    {
        // Plan Level 1 holds detail component 61 (Sleeve Mark) and a copy 62 at (25, 13); link 50 at
        // (20, 10) shows slab 301 (round holes at link (2, 3) r 0.25 ft and (5, 3) r 0.15 ft, a
        // square hole and a 305 mm round one), a loose circle 302 at (3, 5), cover plate 303 at (7, 5)
        // whose type has a hole at its (0.5, 0.5), and slab 304 without holes. Link 51 is unloaded.
        private static readonly string Model = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../stubs/models/LinkCenterStamp.json"));

        /// <summary>
        /// Splices the ids into the empty selection list and replaces the end of the Level 1 view
        /// entry, so a test can add a crop box; the defaults leave the model text unchanged.
        /// </summary>
        private static UIApplication Open(string selection = "", string view = "\"Scale\": 50 }")
            => Host.Open(Model.Replace("\"Selection\": []", "\"Selection\": [" + selection + "]").Replace("\"Name\": \"Level 1\", \"Scale\": 50 }", "\"Name\": \"Level 1\", " + view));
        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;
        /// <summary>
        /// Returns the list of texts the command showed, which the asserts read from shown[0]
        /// onward.
        /// </summary>
        private static List<string> Run(UIApplication ui, params object[] steps) => Host.Run(() => LinkCenterStampEntry.Execute(ui), steps);
        /// <summary>Where the new copies of the component stand.</summary>
        private static IEnumerable<string> Copies(UIApplication ui) => new FilteredElementCollector(Doc(ui)).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
            .Where(i => i.Id.Value > 100).Select(i => { XYZ p = ((LocationPoint)i.Location).Point; return Math.Round(p.X, 6) + " " + Math.Round(p.Y, 6) + " " + Math.Round(p.Z, 6) + " in " + i.OwnerViewId; });

        [Fact]
        public void CopiesOfThePickedComponentGoToTheCentresOfSmallRoundOpeningsInTheLinkedElements()
        {
            UIApplication ui = Open();
            // The source component comes first, then three linked elements, each written as link
            // id / element id.
            PickAnswers.Enqueue("e:61", "e:50/301,50/302,50/303");
            List<string> shown = Run(ui, "click=Apply");

            Assert.Contains("3 placed at individual curved openings. Keep these copies?", shown[0]);
            // Link origin (20, 10) plus slab 301's hole (2, 3) gives (22, 13), circle 302 at (3,
            // 5) gives (23, 15), and plate 303 at (7, 5) plus its type's hole (0.5, 0.5) gives
            // (27.5, 15.5); 301's hole at (25, 13) already has copy 62, and its square and 305 mm
            // holes get none.
            Assert.Equal(new[] { "22 13 0 in 1", "23 15 0 in 1", "27.5 15.5 0 in 1" }, Copies(ui));
            // No detail curves are left in the document after the run.
            Assert.Empty(new FilteredElementCollector(Doc(ui)).OfClass(typeof(DetailCurve)));
            // The whole change is a single undo entry.
            Assert.Equal(new[] { "ZENTANOR - Link Center Stamp" }, Doc(ui).UndoHistory);
        }

        [Fact]
        public void CancellingTheReviewLeavesNothing()
        {
            UIApplication ui = Open("61");
            // With 61 preselected only the target pick is queued; the unloaded link 51 and the
            // absent element 999 add nothing, and slab 301 still yields its one copy.
            PickAnswers.Enqueue("e:51,50/999,50/301");
            List<string> shown = Run(ui, "click=Cancel");
            Assert.Contains("1 placed at individual curved openings", shown[0]);
            Assert.Empty(Copies(ui));
            // Cancelling leaves no undo entry.
            Assert.Empty(Doc(ui).UndoHistory);
        }

        /// <summary>
        /// Each source of openings on its own: the face loops of a slab, a loose circle, and a hole
        /// in an instance's type geometry.
        /// </summary>
        [Theory]
        [InlineData("e:50/301", "\"Scale\": 50 }", new[] { "22 13 0 in 1" })]
        [InlineData("e:50/302", "\"Scale\": 50 }", new[] { "23 15 0 in 1" })]
        [InlineData("e:50/303", "\"Scale\": 50 }", new[] { "27.5 15.5 0 in 1" })]
        public void OpeningsComeFromFacesLooseCurvesOrTypeGeometryWithinTheCrop(string targets, string view, string[] expected)
        {
            UIApplication ui = Open("61", view);
            PickAnswers.Enqueue(targets);
            Run(ui, "click=Apply");
            Assert.Equal(expected, Copies(ui));
        }

        [Theory]
        [InlineData("61, 62", null, "Select only one detail family as the source.")]
        [InlineData("61", "e:50/304", "No separate curved openings or closed curve outlines found in selected linked element 50:304. Nothing changed. Solids 1, planar faces 6, face loops 6, curved edges 0")]
        [InlineData("61", "e:50/301,50/303", "No separate curved openings or closed curve outlines found in selected linked element 50:303", true)]
        [InlineData("61", "e:50/301", "Every selected center already has this detail family.", true)]
        public void ASecondSourceOrATargetWithoutOpeningsInTheCropChangesNothing(string selection, string targets, string message, bool cropped = false)
        {
            // The crop keeps x 22.5 to 26 of the plan: slab 301's hole at (25, 13), which has its copy.
            UIApplication ui = Open(selection, cropped ? "\"Scale\": 50, \"CropBoxActive\": true, \"CropBox\": { \"Min\": [22.5, 0, -10], \"Max\": [26, 20, 0] } }" : "\"Scale\": 50 }");
            // With two sources no target pick is queued, since the run stops before picking.
            if (targets != null) PickAnswers.Enqueue(targets);
            List<string> shown = Run(ui, "close");
            // Slab 304 is a plain box: 1 solid, 6 planar faces with one loop each, no curved
            // edges. In the crop, plate 303's hole at x 27.5 lies outside and stops the whole run,
            // and slab 301 keeps only (25, 13), where copy 62 already stands, since (22, 13) is
            // left of x 22.5.
            Assert.Contains("Nothing placed | " + message, shown[0]);
            Assert.Empty(Copies(ui));
        }

        [Fact]
        public void AHoleShapedAsARoundedLIsNoOpeningAndTheRoundHoleBesideItGetsItsCopy()
        {
            // Plate 305 (link x 12..14, y 0..2, 0.1 ft thick): a round hole at (13, 1.5) and an L-shaped
            // hole with one rounded corner, whose inner corner at (12.4, 0.4) turns the other way.
            string L(double x0, double y0, double x1, double y1, double z) => "{\"$type\": \"Line\", \"Points\": [[" + x0 + ", " + y0 + ", " + z + "], [" + x1 + ", " + y1 + ", " + z + "]]}";
            // Builds an arc's JSON at height z; the angles are passed as radian strings.
            string A(double x, double y, double r, string from, string to, double z) => "{\"$type\": \"Arc\", \"Center\": [" + x + ", " + y + ", " + z + "], \"Radius\": " + r + ", \"StartAngle\": " + from + ", \"EndAngle\": " + to + "}";
            // Builds a face at height z facing up or down, with three loops: the 2 by 2 ft
            // outline, a round hole of two half arcs of radius 0.25 around (13, 1.5), and the L
            // whose radius 0.1 arc around (12.3, 0.3) rounds one corner.
            string Face(double z, int up) => "{\"$type\": \"PlanarFace\", \"Normal\": [0, 0, " + up + "], \"Origin\": [12, 0, " + z + "], \"Loops\": ["
                + "[" + L(12, 0, 14, 0, z) + ", " + L(14, 0, 14, 2, z) + ", " + L(14, 2, 12, 2, z) + ", " + L(12, 2, 12, 0, z) + "], "
                + "[" + A(13, 1.5, 0.25, "0", "3.141592653589793", z) + ", " + A(13, 1.5, 0.25, "3.141592653589793", "6.283185307179586", z) + "], "
                + "[" + A(12.3, 0.3, 0.1, "3.141592653589793", "4.71238898038469", z) + ", " + L(12.3, 0.2, 12.6, 0.2, z) + ", " + L(12.6, 0.2, 12.6, 0.4, z) + ", "
                + L(12.6, 0.4, 12.4, 0.4, z) + ", " + L(12.4, 0.4, 12.4, 0.6, z) + ", " + L(12.4, 0.6, 12.2, 0.6, z) + ", " + L(12.2, 0.6, 12.2, 0.3, z) + "]]}";
            // The top face at z 0 facing up and the bottom at -0.1 facing down form the plate's
            // solid.
            string plate = "{ \"$type\": \"Element\", \"Id\": 305, \"Name\": \"Plate\", \"Category\": \"OST_GenericModel\", \"Geometry\": [{\"$type\": \"Solid\", \"Faces\": ["
                + Face(0, 1) + ", " + Face(-0.1, -1) + "]}] },\n      ";
            // Preselects 61 and inserts plate 305 just before slab 304 in the model text.
            UIApplication ui = Host.Open(Model.Replace("\"Selection\": []", "\"Selection\": [61]").Replace("{ \"$type\": \"Element\", \"Id\": 304", plate + "{ \"$type\": \"Element\", \"Id\": 304"));
            PickAnswers.Enqueue("e:50/305");
            List<string> shown = Run(ui, "click=Apply");
            Assert.Contains("1 placed at individual curved openings", shown[0]);
            // Link origin (20, 10) plus (13, 1.5) gives (33, 11.5); the L-shaped hole gets no
            // copy.
            Assert.Equal(new[] { "33 11.5 0 in 1" }, Copies(ui));
        }
    }
}
