using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitHost;
using Rocks.ArrayFamilyByPath;
using TestSupport;
using Xunit;

namespace SmartInsulation.Tests
{
    public class SmartInsulationTests
    {
        private static readonly string Model = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../stubs/models/SmartInsulation.json"));

        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;

        /// <summary>Opens the window through the command, answers it with the steps; failures are collected, not shown.</summary>
        private static List<string> Run(UIApplication ui, List<string> failures, params object[] steps)
            => Host.RunModeless(ui, () =>
            {
                string message = "";
                Assert.Equal(Result.Succeeded, new SmartInsulationCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet()));
                SmartInsulationForm form = Application.OpenForms.OfType<SmartInsulationForm>().Last();
                form.FailureNotification = failures.Add;
            }, steps);

        [Fact]
        public void DrawCapturesThePostedLinesAndApplyTurnsThemIntoOneRegion()
        {
            UIApplication ui = Host.Open(Model);
            PickAnswers.Enqueue("p:0,0,0", "p:3,0,0", "p:3,2,0");
            var failures = new List<string>();
            Run(ui, failures, "click=Draw in Revit;wait=Apply;click=Apply;wait=drawInRevitButton;close");
            Assert.Empty(failures);
            Assert.Contains("Created 1 connected insulation chain(s).", Host.Closed.Last());
            // The two drawn lines are gone; one waterproof region (its outline and 15 dashes along 1524 mm at 10 a metre) stands in the view, stamped.
            Assert.Empty(new FilteredElementCollector(Doc(ui)).OfClass(typeof(DetailLine)).Where(e => e.OwnerViewId.Value == 1));
            FilledRegion region = new FilteredElementCollector(Doc(ui)).OfClass(typeof(FilledRegion)).Cast<FilledRegion>().Single();
            Assert.Equal("ZENTANOR SI - Waterproof - Standard", Doc(ui).GetElement(region.GetTypeId()).Name);
            Assert.Equal(1, region.OwnerViewId.Value);
            Assert.Equal(16, region.GetBoundaries().Count);
            Assert.Equal(new[] { "Detail Line", "Detail Line", "ZENTANOR Smart Insulation - Create Connected Chains" }, Doc(ui).UndoHistory);
        }
    }
}
