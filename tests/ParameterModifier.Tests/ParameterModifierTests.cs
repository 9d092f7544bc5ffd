/*
 * Exercises the parameter modifier on a JSON model whose parameters include lengths, integers, a
 * Yes/No, an angle and an area. Some tests drive the command's window with step scripts; others
 * call ModifierSession and ModifierFormula directly. Run starts the command through RunFromPyRevit
 * and returns a list of window texts that the assertions index into. Session sets the Revit
 * selection before it builds a session with new settings, so that Select("current") reads those
 * ids into a context whose parameter keys feed Preview and Apply. The constructor deletes the
 * saved settings file, so no parameter, formula or selection mode is left over from an earlier
 * test.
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
using Zalnetra.JalveLio.ParameterModifier;

namespace ParameterModifier.Tests
{
    public class ParameterModifierTests
    {
        // Offsets are lengths (1, 2 and 3 ft = 304.8, 609.6, 914.4 mm; 203's is driven), Shelves integers,
        // Visible a Yes/No, Slope an angle (30°), Area an area (1 m²). 201, 202, 204 lie inside the rectangle 0,0-5,5.
        private const string Model = @"{ ""Title"": ""Shelves"", ""ActiveViewId"": 100, ""Selection"": [SELECTION], ""Elements"": [
    { ""$type"": ""ViewPlan"", ""Id"": 100, ""Name"": ""Level 1"" },
    { ""$type"": ""Element"", ""Id"": 201, ""Name"": ""Shelf A"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [1, 1, 0] }, ""Parameters"": [
      { ""Name"": ""Offset"", ""StorageType"": ""Double"", ""Value"": 1.0, ""Spec"": ""autodesk.spec.aec:length-2.0.0"" },
      { ""Name"": ""Shelves"", ""StorageType"": ""Integer"", ""Value"": 3 },
      { ""Name"": ""Visible"", ""StorageType"": ""Integer"", ""Value"": 1, ""Spec"": ""autodesk.spec:spec.bool-1.0.0"" },
      { ""Name"": ""Comments"", ""StorageType"": ""String"", ""Value"": ""kept"" } ] },
    { ""$type"": ""Element"", ""Id"": 202, ""Name"": ""Shelf B"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [3, 1, 0] }, ""Parameters"": [
      { ""Name"": ""Offset"", ""StorageType"": ""Double"", ""Value"": 2.0, ""Spec"": ""autodesk.spec.aec:length-2.0.0"" },
      { ""Name"": ""Shelves"", ""StorageType"": ""Integer"", ""Value"": 4 },
      { ""Name"": ""Slope"", ""StorageType"": ""Double"", ""Value"": 0.5235987755982988, ""Spec"": ""autodesk.spec.aec:angle-2.0.0"" } ] },
    { ""$type"": ""Element"", ""Id"": 203, ""Name"": ""Shelf C"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [9, 9, 0] }, ""Parameters"": [
      { ""Name"": ""Offset"", ""StorageType"": ""Double"", ""Value"": 3.0, ""Spec"": ""autodesk.spec.aec:length-2.0.0"", ""ReadOnly"": true },
      { ""Name"": ""Shelves"", ""StorageType"": ""Integer"", ""Value"": 5 } ] },
    { ""$type"": ""Element"", ""Id"": 204, ""Name"": ""Rug"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [2, 3, 0] }, ""Parameters"": [
      { ""Name"": ""Area"", ""StorageType"": ""Double"", ""Value"": 10.763910416709722, ""Spec"": ""autodesk.spec.aec:area-2.0.0"" } ] } ] }";

        /// <summary>
        /// The label shows the display unit and how many selected elements have the parameter. With
        /// 201 and 202 selected both do, giving 2/2; after the area pick adds 204, which has no
        /// Offset, it reads 2/3.
        /// </summary>
        private const string Offset = "parameterCombo=Offset [mm] (2/2)";
        // Each test starts without saved settings (Host's first use points the settings folder at the run's own).
        public ParameterModifierTests()
        {
            Directory.CreateDirectory(Host.Folder);
            // Removing the settings file before each test means ModifierSettings has nothing saved
            // to read back.
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALNETRA", "ParameterModifier", "settings.xml"));
        }

        /// <summary>
        /// SELECTION in the model JSON is replaced with the given ids, which become the document's
        /// selection.
        /// </summary>
        private static UIApplication Open(string selection = "201,202") => Host.Open(Model.Replace("SELECTION", selection));
        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;
        /// <summary>
        /// The value comes back in internal units: feet for lengths and radians for angles.
        /// </summary>
        private static double Value(UIApplication ui, long id, string name) => Doc(ui).GetElement(new ElementId(id)).LookupParameter(name).AsDouble();
        private static List<string> Run(UIApplication ui, params object[] steps) => Host.Run(() => ParameterModifierCommand.RunFromPyRevit(ui), steps);

        private static ModifierSession Session(UIApplication ui, params long[] ids)
        {
            // The selection must be set before the session is created, because the session is
            // built from the active UI document.
            ui.ActiveUIDocument.Selection.SetElementIds(ids.Select(i => new ElementId(i)).ToList());
            return new ModifierSession(ui.ActiveUIDocument, new ModifierSettings());
        }
        /// <summary>
        /// Single throws when the context lists the name more than once or not at all.
        /// </summary>
        private static string Key(ModifierContext context, string name) => context.Parameters.Single(p => p.Name == name).Key;

        [Fact]
        public void ElementsComeFromTheSelectionAPickOrAnArea()
        {
            UIApplication ui = Open();
            // Picks are answered in order: element 203 for "Pick elements", then the rectangle 0,0
            // to 5,5 for "Select area".
            PickAnswers.Enqueue("e:203", "r:0,0,5,5");
            var shown = Run(ui, "show;click=Pick elements;show;click=Select area;show;close");

            // 2 comes from the starting selection, 1 from picking 203, and 3 from the rectangle,
            // which holds 201, 202 and 204.
            Assert.Contains("2 elements selected", shown[1]);
            Assert.Contains("1 elements selected", shown[2]);
            Assert.Contains("3 elements selected", shown[3]);
            // The last selection mode used is saved as "area".
            Assert.Equal("area", ModifierSettings.Load().SelectionMode);
        }

        [Fact]
        public void PreviewShowsOldAndNewValuesWithUnitsAndChangesNothing()
        {
            UIApplication ui = Open();
            var shown = Run(ui, Offset + ";formula=+100;click=Preview;show;close");

            // +100 is entered in millimetres: 304.8 becomes 404.8 and 609.6 becomes 709.6.
            Assert.Contains("Shelf A [201] / 304.8 mm / 404.8 mm / Ready | Shelf B [202] / 609.6 mm / 709.6 mm / Ready", shown[1]);
            // Preview writes nothing: the stored value is still 1 ft, and there is no undo entry.
            Assert.Equal(1.0, Value(ui, 201, "Offset"));
            Assert.Empty(Doc(ui).UndoHistory);
        }

        [Fact]
        public void ApplyWritesEveryValueInOneUndoStep()
        {
            UIApplication ui = Open();
            // The second "close" answers the window shown after Apply.
            var shown = Run(ui, Offset + ";formula=*2;click=Preview;click=Apply;close", "close");

            Assert.Contains("2 changed; 0 unchanged; 0 skipped.", shown[1]);
            // *2 doubles the stored feet, 1 to 2 and 2 to 4, and all writes share one undo entry
            // named for the command.
            Assert.Equal(2.0, Value(ui, 201, "Offset"), 12);
            Assert.Equal(4.0, Value(ui, 202, "Offset"), 12);
            Assert.Equal(new[] { "CPT Parameter Modifier" }, Doc(ui).UndoHistory);
        }

        [Fact]
        public void RejectedFormulaLeavesTheModelUnchangedAndSaysWhy()
        {
            UIApplication ui = Open();
            // A cm suffix does not match the parameter's mm unit, so the preview is refused and
            // the Apply that follows changes nothing.
            var shown = Run(ui, Offset + ";formula=+10 cm;click=Preview;click=Apply;show;close");

            Assert.Contains("Preview failed: Use only x, dot-decimal numbers", shown[1]);
            Assert.Equal(1.0, Value(ui, 201, "Offset"));
            Assert.Empty(Doc(ui).UndoHistory);
        }

        [Fact]
        public void SettingsAreSavedAndReadBackByTheNextRun()
        {
            UIApplication ui = Open();
            PickAnswers.Enqueue("r:0,0,5,5");
            // The area pick makes the Offset label 2/3; the chosen parameter and the -50 formula
            // are saved when the window closes.
            Run(ui, "click=Select area;" + Offset.Replace("2/2", "2/3") + ";formula=-50;close");
            ModifierSettings saved = ModifierSettings.Load();
            // The saved key joins the parameter's name, storage type and spec.
            Assert.Equal(new[] { "named:Offset|Double|autodesk.spec.aec:length-2.0.0", "-50", "area" }, new[] { saved.ParameterKey, saved.Formula, saved.SelectionMode });

            // The second run only clicks Preview, so it uses the saved Offset and -50: 304.8 - 50
            // = 254.8 mm.
            var shown = Run(ui, "click=Preview;show;close");
            Assert.Contains("Shelf A [201] / 304.8 mm / 254.8 mm / Ready", shown[1]);
        }

        /// <summary>
        /// With x = 5: "+100" in mm gives 105, and an "mm" suffix that matches is accepted. "/4"
        /// gives 1.25. "-x*2+1" gives -10 + 1 = -9, so the unary minus applies to x first.
        /// "(x+1)/-2" gives 6 / -2 = -3, and "x - -1.5" gives 6.5.
        /// </summary>
        [Theory]
        [InlineData("+100", "mm", 5, 105)]
        [InlineData("+100 mm", "mm", 5, 105)]
        [InlineData("/4", "value", 5, 1.25)]
        [InlineData("-x*2+1", "value", 5, -9)]
        [InlineData("(x+1)/-2", "value", 5, -3)]
        [InlineData("x - -1.5", "value", 5, 6.5)]
        public void FormulasWorkOnTheCurrentValue(string formula, string unit, double x, double expected)
        {
            // The formula is disposable, so it is created in a using; the result is compared to 12
            // decimal places.
            using (var f = new ModifierFormula(formula, unit)) Assert.Equal(expected, f.Evaluate(x), 12);
        }

        /// <summary>
        /// A formula is refused in its constructor when it is a bare number, has a unit other than
        /// the given one, puts an operand next to x without an operator, leaves a parenthesis open,
        /// has two operators in a row, or has a number with two dots.
        /// </summary>
        [Theory]
        [InlineData("5", "A bare number")]
        [InlineData("+10 cm", "trailing unit")]
        [InlineData("2x", "operator is required")]
        [InlineData("(x+1", "unbalanced")]
        [InlineData("x*/2", "operand is required")]
        [InlineData("x+1..5", "finite dot-decimal")]
        public void MalformedFormulasAreRefused(string formula, string why)
        {
            Assert.Contains(why, Assert.Throws<ArgumentException>(() => new ModifierFormula(formula, "mm")).Message);
        }

        [Fact]
        public void ADivisionByZeroIsRefusedForTheElementItHits()
        {
            using (var f = new ModifierFormula("x/(x-5)", "value"))
            {
                // With x = 7, 7 / (7 - 5) gives 3.5.
                Assert.Equal(3.5, f.Evaluate(7));
                // With x = 5 the divisor is zero, so that one evaluation throws and the formula
                // stays usable for other values.
                Assert.Throws<DivideByZeroException>(() => f.Evaluate(5));
            }
        }

        [Fact]
        public void ValuesAreShownAndEnteredInDisplayUnitsAndStoredInInternalUnits()
        {
            UIApplication ui = Open();
            ModifierSession session = Session(ui, 202, 204);
            ModifierContext context = session.Select("current");

            // 10.7639 sq ft is 1 m², so Area shows as 1 and +1 makes 2, both in display units.
            Assert.Contains("1 Square meters, 2 Square meters", string.Join(";", session.Preview(Key(context, "Area"), "+1").Select(r => r.Before + ", " + r.After)));
            // Only 202 has Slope, so a single row is Ready; its 0.5236 rad shows as 30 degrees.
            Assert.Equal("30 Degrees", session.Preview(Key(context, "Slope"), "+15").Single(r => r.Status == "Ready").Before);
            Assert.StartsWith("1 changed", session.Apply(Key(context, "Slope"), "+15"));
            // 30° + 15° = 45°, stored as π/4 radians.
            Assert.Equal(Math.PI / 4, Value(ui, 202, "Slope"), 12);
        }

        [Fact]
        public void ReadOnlyMissingAndNonNumericParametersAreLeftAlone()
        {
            UIApplication ui = Open();
            ModifierSession session = Session(ui, 201, 202, 203, 204);
            ModifierContext context = session.Select("current");
            // The list is ordered by name and holds only numeric parameters: the Yes/No Visible
            // and the text Comments are left out.
            Assert.Equal(new[] { "Area", "Offset", "Shelves", "Slope" }, context.Parameters.Select(p => p.Name));

            var rows = session.Preview(Key(context, "Offset"), "+100");
            // 203's Offset is read-only and 204 has none, so only 201 and 202 are Ready.
            Assert.Equal(new[] { "Ready", "Ready", "Read-only / driven parameter", "Parameter missing" }, rows.Select(r => r.Status));
            Assert.Equal("2 changed; 0 unchanged; 2 skipped.\n", session.Apply(Key(context, "Offset"), "+100"));
            // Read-only 203 keeps its 3 ft.
            Assert.Equal(3.0, Value(ui, 203, "Offset"));

            // Shelves holds integers, so 3 + 0.5 has no valid integer result and the whole preview
            // is refused.
            var error = Assert.Throws<InvalidOperationException>(() => session.Preview(Key(context, "Shelves"), "+0.5"));
            Assert.Contains("valid result", error.Message);
        }

        [Fact]
        public void ApplyRefusesAPreviewWhoseValuesChangedSince()
        {
            UIApplication ui = Open();
            ModifierSession session = Session(ui, 201, 202);
            string key = Key(session.Select("current"), "Offset");
            session.Preview(key, "+100");
            // An edit in a separate transaction changes 202 after the preview was taken.
            using (var t = new Transaction(Doc(ui), "edit")) { t.Start(); Doc(ui).GetElement(new ElementId(202)).LookupParameter("Offset").Set(5.0); t.Commit(); }

            // Apply compares the current values with the preview and refuses, so 201 is not
            // written either and "edit" is the only undo entry.
            Assert.Contains("nothing was modified", Assert.Throws<InvalidOperationException>(() => session.Apply(key, "+100")).Message);
            Assert.Equal(1.0, Value(ui, 201, "Offset"));
            Assert.Equal(new[] { "edit" }, Doc(ui).UndoHistory);
        }
    }
}
