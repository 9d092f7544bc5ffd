/*
 * Drives the find-and-replace window end to end against a small workshared model loaded from JSON.
 * Each test opens the model, runs the command as a modeless window and feeds it a step script
 * separated by semicolons. In that script, name=value sets a control, click presses a button, wait
 * blocks until the window shows the text and close ends the window. Run returns the window text
 * captured along the way: index 0 at opening, then one entry per wait. The settings file is
 * shared, so the constructor deletes it and each test starts from defaults; the asserts then read
 * names, selection and undo history back from the document.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Lighting;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TestSupport;
using Xunit;
using Zalnetra.JalveLio.GlobalFindReplace;

namespace GlobalFindReplace.Tests
{
    public class GlobalFindReplaceTests
    {
        // One name of each kind containing "Door"; 30 (an instance), 41 (a type that cannot be renamed), 61 (solid fill),
        // 82 (a graphics style), 93 (a revision schedule) and workset 3 (a view workset) are never offered.
        internal const string Model = @"{ ""Title"": ""Names"", ""IsWorkshared"": true, ""ActiveViewId"": 90, ""Selection"": [30],
  ""Worksets"": [ { ""Id"": 1, ""Name"": ""Door Hardware"" }, { ""Id"": 3, ""Name"": ""Door Views"", ""Kind"": ""ViewWorkset"" } ],
  ""LightGroups"": { ""900"": ""Door Lights"" },
  ""Elements"": [
    { ""$type"": ""Family"", ""Id"": 20, ""Name"": ""Door Single"", ""FamilyCategory"": ""OST_Doors"" },
    { ""$type"": ""FamilySymbol"", ""Id"": 21, ""Name"": ""Door 900"", ""FamilyId"": 20, ""Category"": ""OST_Doors"" },
    { ""$type"": ""FamilySymbol"", ""Id"": 22, ""Name"": ""Gate 900"", ""FamilyId"": 20, ""Category"": ""OST_Doors"" },
    { ""$type"": ""FamilyInstance"", ""Id"": 30, ""Name"": ""Door Leaf"", ""Category"": ""OST_Doors"", ""TypeId"": 21, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [5, 5, 0] } },
    { ""$type"": ""ElementType"", ""Id"": 41, ""Name"": ""Door Locked"", ""Category"": ""OST_Walls"", ""CanBeRenamed"": false },
    { ""$type"": ""Element"", ""Id"": 50, ""Name"": ""Door Zone"", ""Category"": ""OST_VolumeOfInterest"", ""Parameters"": [ { ""BuiltIn"": ""VOLUME_OF_INTEREST_NAME"", ""Value"": ""Door Zone"" } ] },
    { ""$type"": ""FillPatternElement"", ""Id"": 60, ""Name"": ""Door Hatch"" },
    { ""$type"": ""FillPatternElement"", ""Id"": 61, ""Name"": ""Door Solid"", ""IsSolidFill"": true },
    { ""$type"": ""LinePatternElement"", ""Id"": 62, ""Name"": ""Door Dash"" },
    { ""$type"": ""PrintSetting"", ""Id"": 70, ""Name"": ""Door A3"" },
    { ""$type"": ""ViewSheetSet"", ""Id"": 71, ""Name"": ""Door Sheets"" },
    { ""$type"": ""SubcategoryElement"", ""Id"": 80, ""Name"": ""Door Swing"", ""Parent"": ""OST_Doors"" },
    { ""$type"": ""GraphicsStyle"", ""Id"": 82, ""Name"": ""Door Hidden"" },
    { ""$type"": ""ViewPlan"", ""Id"": 90, ""Name"": ""Door Plan"" },
    { ""$type"": ""ViewSchedule"", ""Id"": 93, ""Name"": ""Door Revisions"", ""IsTitleblockRevisionSchedule"": true },
    { ""$type"": ""DirectShape"", ""Id"": 95, ""Name"": ""Door Frame"", ""Category"": ""OST_GenericModel"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [8, 2, 0] } },
    { ""$type"": ""Material"", ""Id"": 97, ""Name"": ""Door Oak"" },
    { ""$type"": ""Material"", ""Id"": 98, ""Name"": ""Indoor door_glass"" }
  ] }";

        /// <summary>
        /// Opening used by most scripts: find Door, replace with Gate, and wait for the search to
        /// finish. Matching ignores case by default, so Indoor door_glass becomes InGate
        /// Gate_glass.
        /// </summary>
        private const string Search = "Find=Door;Replace with=Gate;click=Search / Preview;wait=Search complete";

        public GlobalFindReplaceTests()
        {
            // Settings live in the test run's folder; each test starts from the defaults.
            Assert.StartsWith(Host.Folder, FindSettings.PathName);
            // The delete comes after the path check, so it can only remove a file inside the run's
            // folder.
            File.Delete(FindSettings.PathName);
        }

        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;
        private static string Name(UIApplication ui, long id) => Doc(ui).GetElement(new ElementId(id)).Name;
        /// <summary>
        /// Runs the command through the host as a modeless window and plays the steps against it.
        /// The returned list holds the window text captured at opening and at each wait.
        /// </summary>
        private static System.Collections.Generic.List<string> Run(UIApplication ui, params object[] steps)
            => Host.RunModeless(ui, () => new GlobalFindReplaceCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet()), steps);
        /// <summary>
        /// This is a static field so the lambda in Run can pass it by ref; a ref argument inside a
        /// lambda cannot be a captured local or parameter.
        /// </summary>
        private static string message;

        [Fact]
        public void SearchListsEachRenamableNameOnceAndTheFiltersNarrowTheRows()
        {
            UIApplication ui = Host.Open(Model);
            // Print & Export leaves Door A3 and Door Sheets (2 rows), and the Print Settings
            // category keeps only Door A3. Model Elements with Family name leaves only the family
            // Door Single.
            var shown = Run(ui, Search + ";Group=Print & Export;wait=checked | 2 visible;Category=Print Settings;wait=checked | 1 visible"
                + ";Group=Model Elements;Name kind=Family name;wait=checked | 1 visible;close");

            // Fourteen names match: Gate 900 lacks the find text, and the Door 900 type appears as
            // a single row carrying its family name.
            Assert.Contains("14 matching names", shown[1]);
            // Each row gives the category, the name kind and the old name, with the parent
            // category for a subcategory and the family for a type. The type row also ends with
            // its new name, Gate 900. The material row shows both case forms of door replaced.
            foreach (string row in new[] { "Worksets / Element name / Door Hardware", "Light Groups / Element name / Door Lights", "Subcategories / Element name / Doors / Door Swing",
                "Scope Boxes / Element name / Door Zone", "Fill Patterns", "Line Patterns", "Print Settings", "View / Sheet Sets", "Views / Element name / Door Plan",
                "Doors / Family name / Door Single", "Doors / Type name / Door Single / Door 900 / Gate 900", "GenericModel / Element name / Door Frame", "Indoor door_glass / InGate Gate_glass" })
                Assert.Contains(row, shown[1]);
            Assert.Contains("Print Settings / Element name / Door A3", shown[3]);
            Assert.Contains("Doors / Family name / Door Single", shown[4]);
            // Searching and filtering open no transaction, so the undo history stays empty.
            Assert.Empty(Doc(ui).UndoHistory);
        }

        [Fact]
        public void SearchInTheSelectionOrAPickedSetReadsOnlyTheirNamedOwners()
        {
            UIApplication ui = Host.Open(Model);
            // Current selection reads element 30, which the model starts with selected. An
            // instance is not offered itself, so the two rows are its type Door 900 and its family
            // Door Single.
            var selected = Run(ui, "Find=Door;ComboBox[1]=Current selection;click=Search / Preview;wait=Search complete;close");
            // The host answers the next pick with element 30, which gives the same two rows as the
            // selection.
            PickAnswers.Enqueue("e:30");
            var picked = Run(ui, "ComboBox[1]=Pick elements;click=Search / Preview;wait=Search complete;close");
            // The area answer spans 7 to 9 by 1 to 3. That takes in the direct shape at (8, 2) but
            // not the door at (5, 5), so only Door Frame matches.
            PickAnswers.Enqueue("r:7,1,9,3");
            var area = Run(ui, "ComboBox[1]=Pick area;click=Search / Preview;wait=Search complete;close");
            // No answer is queued this time, so the pick is cancelled and the window reports it.
            var cancelled = Run(ui, "ComboBox[1]=Pick elements;click=Search / Preview;wait=Picking cancelled;close");

            foreach (string shown in new[] { selected[1], picked[1] })
            {
                Assert.Contains("2 matching names", shown);
                Assert.Contains("Door Single / Door 900", shown);
                Assert.Contains("Family name / Door Single", shown);
            }
            Assert.Contains("1 matching names", area[1]);
            Assert.Contains("Door Frame", area[1]);
            Assert.Contains("Original selection retained", cancelled[1]);
            // Neither picking nor the cancel changed the document selection, which is still
            // element 30.
            Assert.Equal(new[] { 30L }, ui.ActiveUIDocument.Selection.GetElementIds().Select(i => i.Value));
        }

        [Fact]
        public void ApplyRenamesTheCheckedRowsAndReportsANameTheModelRefusesWhileTheRestGoOn()
        {
            UIApplication ui = Host.Open(Model);
            // All 14 rows are checked and renamed with one click; the button label carries the
            // checked count.
            var shown = Run(ui, Search + ";click=Check all visible;wait=14 checked;click=Rename checked (14);wait=succeeded;close");

            // Door 900 cannot become Gate 900 because type 22 already has that name. Only that row
            // fails, and the other 13 are still applied.
            Assert.Contains("13 succeeded | 1 failed", shown[3]);
            Assert.Contains("Door 900 / Gate 900 / Failed / The name \"Gate 900\" is already in use.", shown[3]);
            Assert.Equal("Door 900", Name(ui, 21));
            // Element 98 is left out because Indoor door_glass becomes InGate Gate_glass, which
            // does not start with Gate.
            foreach (long id in new long[] { 20, 50, 60, 62, 70, 71, 80, 90, 95, 97 }) Assert.StartsWith("Gate", Name(ui, id));
            // The scope box's name parameter changes along with its element name.
            Assert.Equal("Gate Zone", Doc(ui).GetElement(new ElementId(50)).get_Parameter(BuiltInParameter.VOLUME_OF_INTEREST_NAME).AsString());
            // Names kept outside plain elements are renamed too: the workset, the light group and
            // the subcategory's category.
            Assert.Equal("Gate Hardware", Doc(ui).GetWorksetTable().GetWorkset(new WorksetId(1)).Name);
            Assert.Equal("Gate Lights", LightGroupManager.GetLightGroupManager(Doc(ui)).GetGroups()[0].Name);
            Assert.Equal("Gate Swing", Category.GetCategory(Doc(ui), new ElementId(80)).Name);
            Assert.Equal("Global Find & Replace batch", Assert.Single(Doc(ui).UndoHistory.Distinct())); // a slow machine splits the batch by its time budget
        }

        [Fact]
        public void SelectMakesTheElementsOfTheRowsTheSelection()
        {
            UIApplication ui = Host.Open(Model);
            // The Print & Export filter leaves the rows of elements 70 and 71. Select owners then
            // selects the elements behind the checked rows.
            var shown = Run(ui, Search + ";Group=Print & Export;click=Check all visible;click=Select owners;wait=owners selected;close");

            Assert.Contains("2 owners selected", shown[2]);
            // The ids are sorted so that selection order does not matter to the assert.
            Assert.Equal(new[] { 70L, 71L }, ui.ActiveUIDocument.Selection.GetElementIds().Select(i => i.Value).OrderBy(i => i));
        }

        [Fact]
        public void SettingsAreSavedWhenTheWindowClosesAndReadBackByTheNext()
        {
            UIApplication ui = Host.Open(Model);
            // Closing the window saves the settings, so the file can be loaded straight after.
            Run(ui, "Find=Oak;Replace with=Ash;Whole words=true;ComboBox[1]=Current selection;close");

            FindSettings saved = FindSettings.Load();
            // Match case was never touched and is saved as false.
            Assert.Equal(new object[] { "Oak", "Ash", "Current selection", true, false }, new object[] { saved.Find, saved.Replacement, saved.Scope, saved.WholeWord, saved.MatchCase });
            bool wholeWord = false; string scope = null;
            // A form step reads the second window's controls directly and then closes it.
            var shown = Run(ui, (System.Action<Form>)(form => { wholeWord = ((CheckBox)FormScriptFind(form, "Whole words")).Checked; scope = FormScriptFind(form, "ComboBox[1]").Text; form.Close(); }));
            // The second window opens with the saved find and replacement text already filled in.
            Assert.Contains("Oak | Replace with | Ash", shown[0]);
            Assert.True(wholeWord);
            Assert.Equal("Current selection", scope);
        }

        [Fact]
        public void TheDocumentKeepsOneWindowAndItsSessionEndsWhenItCloses()
        {
            UIApplication ui = Host.Open(Model);
            int windows = 0;
            // Calling the other entry point while the window is open must not open a second one.
            // The form count is taken before the window closes.
            Run(ui, (System.Action<Form>)(form => { GlobalFindReplaceCommand.RunFromPyRevit(ui); windows = Application.OpenForms.Count; form.Close(); }));

            Assert.Equal(1, windows);
            // Once the window closes, the command reports that nothing of its session is still
            // running.
            Assert.True(GlobalFindReplaceCommand.IsQuiescent());
        }

        /// <summary>
        /// Looks up a control by the same names the step scripts use, such as a label text or
        /// ComboBox[1].
        /// </summary>
        private static Control FormScriptFind(Form form, string name) => RevitHost.FormScript.Find(form, name);
    }
}
