using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitHost;
using TestSupport;
using Xunit;
using Zalnetra.PlaneAlignmentCheck;

namespace PlaneAlignmentCheck.Tests
{
    public class PlaneAlignmentCheckTests
    {
        // The sample model: reference plane 20 on x = 10 (normal +x); walls 30 (face on x = 10), 31 (3.048 mm
        // out), 32 (tilted 0.36 degrees), column 33 (with a mesh); link 40 at (10, 30) holds wall 7 (face on
        // the plane) and canopy 8 (1 ft out). Plan 1 is active; 30-33 and a view type are selected.
        private static readonly string Sample = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../stubs/models/PlaneAlignment.json"));
        private static readonly string[] Expected = { "Aligned 30 0", "Failed 31 3.048", "Failed 32 15.24", "Not evaluated 33 -" };
        private static readonly Guid Ownership = new Guid("b63da9cf-3c76-41fb-9400-b213164c6a31");

        public PlaneAlignmentCheckTests()
        {
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALNETRA", "PlaneAlignmentCheck", "settings.xml"));
        }

        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;

        /// <summary>
        /// Runs the tool as wrapper 073 does: the windows before the analysis are answered by the steps,
        /// the results window is read ("state id maximum"), looked into, and closed.
        /// </summary>
        private static List<string> Analyse(UIApplication ui, string[] picks, string[] steps, Action<Form> during = null)
        {
            PickAnswers.Enqueue(picks);
            List<string> rows = new List<string>();
            List<object> answers = steps.Cast<object>().ToList();
            answers.Add((Action<Form>)(form =>
            {
                rows.AddRange(((DataGridView)FormScript.Find(form, "resultsTable")).Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + " " + r.Cells[1].Value + " " + r.Cells[4].Value));
                during?.Invoke(form);
                if (!form.IsDisposed) form.Close();
            }));
            Host.RunModeless(ui, () => PlaneAlignmentEntry.Execute(ui), answers.ToArray());
            return rows;
        }

        [Theory]
        [InlineData("Use selection", "", new[] { "30", "31", "32", "33" })]
        [InlineData("Pick elements", "e:31,32,20", new[] { "31", "32" })]
        [InlineData("Window select", "r:9,7,11,21", new[] { "31", "32" })]
        [InlineData("Pick linked", "e:40/7,40/8", new[] { "40:7", "40:8" })]
        public void TargetsComeFromTheSelectionAPickAWindowOrALink(string button, string pick, string[] ids)
        {
            UIApplication ui = Host.Open(Sample);
            List<string> rows = Analyse(ui, pick.Length == 0 ? new[] { "e:20" } : new[] { pick, "e:20" }, new[] { "click=" + button, "click=Pick reference plane", "click=Analyse" });
            Assert.Equal(ids, rows.Select(r => r.Split(' ').Reverse().Skip(1).First()));
            if (button == "Pick linked") Assert.Equal(new[] { "Aligned 40:7 0", "Failed 40:8 304.8" }, rows);
        }

        [Theory]
        [InlineData("Pick planar face", "e:30/3", "", "Planar face")]
        [InlineData("Pick reference plane", "e:20", "", "Reference plane: Facade line")]
        [InlineData("Pick two lines", "e:30/8;e:30/10", "flipSide=true;", "Two straight lines")]
        public void TheReferenceIsAFaceAReferencePlaneOrTwoLines(string button, string picks, string side, string described)
        {
            UIApplication ui = Host.Open(Sample);
            string summary = null;
            List<string> rows = Analyse(ui, picks.Split(';'), new[] { "click=" + button, side + "click=Analyse" }, form => summary = FormScript.Describe(form));
            Assert.Equal(Expected, rows);
            Assert.Contains("4 inspected | 1 aligned | 2 failed | 1 not evaluated", summary);
            Assert.Contains("| " + described + " |", summary);
        }

        [Fact]
        public void ValidationCountsTheTargetsWithReadablePlanarFaces()
        {
            UIApplication ui = Host.Open(Sample);
            PickAnswers.Enqueue("e:40/8,40/7");
            Host.RunModeless(ui, () => PlaneAlignmentEntry.Execute(ui), "click=Pick linked", "click=Validate Inputs", "click=Close", "click=Close");
            string report = Host.Closed[2];
            Assert.Contains("Selected elements: 2\nLinked elements: 2\nElements with readable planar faces: 2\nElements without a certifiable planar face: 0", report);
        }

        [Fact]
        public void TheAnalysisShowsFailuresRedInATemporary3DViewThatClosingDeletes()
        {
            UIApplication ui = Host.Open(Sample);
            View3D view = null; List<bool> isolated = null; Color red = null, aligned = null; string owner = null;
            List<string> rows = Analyse(ui, new[] { "e:20" }, new[] { "click=Pick reference plane", "click=Analyse" }, form =>
            {
                view = (View3D)ui.ActiveUIDocument.ActiveView;
                isolated = new[] { 30, 31, 32, 33, 40 }.Select(i => view.IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, new ElementId(i))).ToList();
                red = view.GetElementOverrides(new ElementId(31)).ProjectionLineColor;
                aligned = view.GetElementOverrides(new ElementId(30)).ProjectionLineColor;
                owner = view.GetEntity(Schema.Lookup(Ownership)).Get<string>(Schema.Lookup(Ownership).GetField("ViewUniqueId"));
            });

            Assert.Equal(Expected, rows);
            Assert.Equal("ZENTANOR Plane Alignment - Temporary", view.Name);
            Assert.Equal(view.UniqueId, owner);
            Assert.Equal(new[] { true, true, true, true, false }, isolated);
            Assert.Equal(new byte[] { 220, 38, 38 }, new[] { red.Red, red.Green, red.Blue });
            Assert.False(aligned.IsValid);
            Assert.True(view.IsSectionBoxActive);
            // The targets' extent (x 9.5-10.2, y 0-22.5, z 0-10.5, the mesh included) and 8% of its diagonal around it.
            Assert.Equal(-0.08 * Math.Sqrt(0.7 * 0.7 + 22.5 * 22.5 + 10.5 * 10.5), view.GetSectionBox().Min.Y, 9);
            Assert.Null(Doc(ui).GetElement(view.Id));
            Assert.Equal(1, ui.ActiveUIDocument.ActiveView.Id.Value);
            Assert.Equal(new[] { "ZENTANOR Plane Alignment inspection view", "Isolate Plane Alignment targets", "Remove ZENTANOR Plane Alignment inspection view" }, Doc(ui).UndoHistory);
        }
    }
}
