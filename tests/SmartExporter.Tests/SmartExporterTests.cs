/*
 * Drives the exporter window end to end on the model in the JSON file, then checks the files
 * written, the text of windows captured as they closed, or the elements left in the document. Each
 * run starts the command through the host and feeds the window a script of semicolon-separated
 * steps (wait for text, click a control or grid cell, set a control, close) or a callback. Later
 * arguments serve the windows that open from it, in the order they open. Where no scripted step
 * reaches a feature, private form methods and the grid's header handler are called by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using RevitHost;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath;
using TestSupport;
using Xunit;

namespace SmartExporter.Tests
{
    public class SmartExporterTests
    {
        /// <summary>
        /// The same model file as the rule tests, read once and opened again by each test.
        /// </summary>
        private static readonly string Model = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "stubs", "models", "SmartExporter.json"));

        private static string NewFolder()
        {
            // A fresh, empty folder per test, so the file listings see only that test's output.
            string folder = Path.Combine(Host.Folder, "out-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Runs the command as wrapper 090 does; Revit idles until the window closes.</summary>
        private static List<string> Run(UIApplication ui, params object[] steps)
            => Host.RunModeless(ui, () => { string message = ""; Assert.Equal(Result.Succeeded, new SmartExporterCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet())); }, steps);

        /// <summary>Checks sheets A101 and C201 and goes to the Create page with the folder and formats given.</summary>
        private static string Choose(string folder, string formats)
            => "wait=3 sheets loaded.;click=sheetGrid@1,1;click=sheetGrid@3,1;wait=Next;click=Next;click=Next;outputFolderTextBox=" + folder + ";exportFormatComboBox=" + formats;

        [Fact]
        public void ExportsCheckedSheetsToPdfAndDwg()
        {
            string folder = NewFolder();
            // The first script checks both sheets, steps through two pages, sets folder and
            // formats, then clicks Create and waits for it again before closing. The second script
            // closes the progress window once it reports completion.
            Run(Host.Open(Model), Choose(folder, "PDF + DWG") + ";wait=Create;click=Create;wait=Create;close", "wait=Export complete;close");

            // Each sheet yields two files named from the project number, sheet number and
            // sanitised sheet name joined by underscores. Ordinal sorting fixes the order whatever
            // the culture.
            Assert.Equal(new[] { "HH-24_A101_Ground Plan.dwg", "HH-24_A101_Ground Plan.pdf", "HH-24_C201_Site_ Drainage.dwg", "HH-24_C201_Site_ Drainage.pdf" },
                Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // The PDF is read as text: a settings line, then one line per sheet carrying the
            // sheet's own name with its colon.
            Assert.Equal(new[] { "PDF Color Default DPI300", "Sheet C201 - Site: Drainage" }, File.ReadAllLines(Path.Combine(folder, "HH-24_C201_Site_ Drainage.pdf")));
            // Two formats for two sheets give four results; the summary comes from the progress
            // window's text captured when it closed.
            Assert.Contains("4 succeeded  |  0 skipped  |  0 failed", Host.Closed.First(t => t.StartsWith("ZENTANOR | Export Progress")));
        }
   
        [Fact]
        public void ExportsABrowserSelectedScheduleAsPngXlsxAndTsv()
        {
            string folder = NewFolder();
            UIApplication ui = Host.Open(Model);
            Document document = ui.ActiveUIDocument.Document;
            // The selection entry is opened as a browser selection would open it, with the unique
            // id of element 30, which the assertions treat as the door schedule.
            Host.RunModeless(ui, () => SmartExporterSelectionEntry.OpenSelection(ui, document, new[] { document.GetElement(new ElementId(30)).UniqueId }),
                "wait=Door Schedule;PDF=false;DWG=false;PNG=true;XLSX=true;TSV=true;click=Set Naming System...;wait=Next;click=Next;click=Next;outputFolderTextBox=" + folder + ";wait=Create;click=Create;wait=Create;close", (Action<Form>)(form =>
                {
                    ((ListBox)FormScript.Find(form, "componentList")).SelectedIndex = 0;
                    // With the first part selected, three removals followed by adding ViewName
                    // leave the view name as the whole file name.
                    FormScript.Apply(form, "click=namingRemoveParameter;click=namingRemoveParameter;click=namingRemoveParameter;availableTree=ViewName;click=namingAddParameter;click=namingApply");
                }), "wait=Export complete;close");

            // The schedule's displayed table (its title, then its field names and one row per door).
            Assert.Equal(new[] { "Door Schedule.png", "Door Schedule.tsv", "Door Schedule.xlsx" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // Every cell is quoted and tab-separated; the title row has an empty second cell, so
            // every row has the schedule's two columns.
            Assert.Equal(new[] { "\"Door Schedule\"\t\"\"", "\"Mark\"\t\"Comments\"", "\"D1\"\t\"Entrance\"", "\"D2\"\t\"Store\"" }, File.ReadAllLines(Path.Combine(folder, "Door Schedule.tsv")));
            // The image is checked only for loading as a bitmap larger than 100 by 50 pixels.
            using (var image = new System.Drawing.Bitmap(Path.Combine(folder, "Door Schedule.png"))) Assert.True(image.Width > 100 && image.Height > 50);
        }

        [Fact]
        public void CombinesCheckedSheetsIntoOnePdf()
        {
            string folder = NewFolder();
            // In combined mode the typed name replaces the per-sheet names, and the exporter adds
            // the .pdf extension.
            Run(Host.Open(Model), Choose(folder, "PDF only") + ";pdfOutputModeComboBox=One combined PDF;combinedPdfFileNameTextBox=Harbour set;wait=Create;click=Create;wait=Create;close", "wait=Export complete;close");

            Assert.Equal(new[] { "Harbour set.pdf" }, Directory.GetFiles(folder).Select(Path.GetFileName));
            // Both sheets go into the one file, A101 before C201, after a single settings line.
            Assert.Equal(new[] { "PDF Color Default DPI300", "Sheet A101 - Ground Plan", "Sheet C201 - Site: Drainage" }, File.ReadAllLines(Path.Combine(folder, "Harbour set.pdf")));
        }

        /// <summary>Runs a sheet-list command of the window (Rename and Delete sit in its "..." menu), then lets Revit run it.</summary>
        private static void Command(Form form, string name)
        {
            // GetMethod returns null for a wrong or renamed method, and the Invoke call then
            // throws. The script waits for "Next" before it continues.
            form.GetType().GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, null);
            FormScript.Apply(form, "wait=Next");
        }

        /// <summary>
        /// Every callback test waits with the same limit of 20 passed to the host.
        /// </summary>
        private static void Until(Form form, string text) => Host.Until(form, text, 20);

        [Fact]
        public void SavesRenamesAndDeletesSheetSets()
        {
            UIApplication ui = Host.Open(Model);
            string loaded = null;
            // The answer queue is static, so clearing it makes this test start with no queued
            // answers.
            TaskDialog.Answers.Clear();
            Run(ui, (Action<Form>)(form =>
            {
                Until(form, "3 sheets loaded.");
                // The Save List dialog gets its name from the first extra script; the combo entry
                // then shows the set's sheet count.
                FormScript.Apply(form, "click=sheetGrid@1,1;click=sheetGrid@3,1;wait=Next;click=Save List...;wait=Next;sheetSetComboBox=Plans and Civil  (2 sheet(s));wait=Next");
                Command(form, "RenameSelectedSheetSet");
                // The rename changed the model: the window collects its sheets again and shows the renamed set saved.
                Until(form, "Saved set");
                // Picking the model's other set loads its sheets, so the description shows A101
                // checked and C201 unchecked.
                FormScript.Apply(form, "sheetSetComboBox=Ground Only  (1 sheet(s));wait=Next");
                loaded = FormScript.Describe(form);
                // The Yes answer is queued just before the delete, so it confirms that prompt and
                // no earlier one.
                TaskDialog.Answers.Enqueue(TaskDialogResult.Yes);
                Command(form, "DeleteSelectedSheetSet");
                form.Close();
            }), "nameTextBox=Plans and Civil;click=Save As", "nameTextBox=Civil Issue;click=Rename");

            Assert.Contains("True / A101 / Ground Plan", loaded);
            Assert.Contains("False / C201 / Site: Drainage", loaded);
            // Single fails if the deleted set is still in the document; the renamed set must still
            // hold both sheets saved with it.
            ViewSheetSet set = new FilteredElementCollector(ui.ActiveUIDocument.Document).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>().Single();
            Assert.Equal("Civil Issue", set.Name);
            Assert.Equal(new[] { "A101", "C201" }, set.Views.Cast<ViewSheet>().Select(s => s.SheetNumber).OrderBy(n => n));
        }

        [Fact]
        public void ChoosesSheetsByParameterFilterSortAndSearch()
        {
            string filtered = null;
            string[] sorted = null;
            Run(Host.Open(Model), (Action<Form>)(form =>
            {
                Until(form, "3 sheets loaded.");
                // Discipline equal to Architecture leaves two rows visible, and Select Visible
                // checks only those.
                FormScript.Apply(form, "sheetFilterParameterComboBox=Discipline;sheetFilterOperatorComboBox=Equals;sheetFilterValueComboBox=Architecture;click=Select Visible");
                Until(form, "2 sheets selected");
                filtered = FormScript.Describe(form);
                FormScript.Apply(form, "click=clearSheetFiltersButton");
                // A click on the active sort column's header (sheet number, ascending) sorts it descending.
                DataGridView grid = (DataGridView)FormScript.Find(form, "sheetGrid");
                // Row index -1 is the header row. The column index is looked up by name, so the
                // click lands on the sheet-number column wherever it sits.
                typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(grid, new object[] { new DataGridViewCellMouseEventArgs(grid.Columns["SheetNumber"].Index, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)) });
                sorted = grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["SheetNumber"].Value).ToArray();
                // The search shows only C201, and selecting it adds it to the two already checked,
                // which makes three.
                FormScript.Apply(form, "searchTextBox=drain;click=Select Visible");
                Until(form, "3 sheets selected");
                form.Close();
            }));

            Assert.Contains("True / A101 / Ground Plan", filtered);
            Assert.Contains("True / A102 / Upper Plan", filtered);
            // The check stops at the selection count, so later text is not searched for C201.
            Assert.DoesNotContain("C201", filtered.Substring(0, filtered.IndexOf("sheets selected")));
            Assert.Equal(new[] { "C201", "A102", "A101" }, sorted);
        }

        [Fact]
        public void MovingTheLastNamePartUpKeepsTheSeparatorsBetweenParts()
        {
            string named = null;
            Run(Host.Open(Model), (Action<Form>)(form =>
            {
                Until(form, "3 sheets loaded.");
                // Only A101 is checked. Opening the naming dialog runs the second callback, and
                // the window then previews the new name.
                FormScript.Apply(form, "click=sheetGrid@1,1;wait=Next;click=Set Naming System...");
                Until(form, "HH-24_Ground Plan");
                named = FormScript.Describe(form);
                form.Close();
            }), (Action<Form>)(form =>
            {
                ((ListBox)FormScript.Find(form, "componentList")).SelectedIndex = 2;
                // Index 2 is the sheet name, the last of three parts. Moving it up once swaps it
                // with the sheet number, and the underscores stay between the parts.
                FormScript.Apply(form, "click=namingMoveUp;click=namingApply");
            }));

            Assert.Contains("True / A101 / Ground Plan / HH-24_Ground Plan_A101.pdf", named);
        }

        [Fact]
        public void KeepsSettingsInTheProject()
        {
            string folder = NewFolder(), saved = null, reopened = null;
            UIApplication ui = Host.Open(Model);
            Run(ui, (Action<Form>)(form =>
            {
                Until(form, "3 sheets loaded.");
                // Save to Project stores the folder and the DWG-only format in the open document.
                FormScript.Apply(form, "outputFolderTextBox=" + folder + ";exportFormatComboBox=DWG only;click=Save to Project");
                Until(form, "Settings saved inside this Revit project.");
                saved = FormScript.Describe(form);
                form.Close();
            }));
            // A second run on the same application opens the window on the same document, so the
            // values it shows come from what was saved.
            Run(ui, (Action<Form>)(form =>
            {
                Until(form, "3 sheets loaded.");
                reopened = FormScript.Describe(form);
                form.Close();
            }));

            Assert.Contains("Saved to project: Harbour House", saved);
            Assert.Contains("Output folder | " + folder, reopened);
            Assert.Contains("Saved to project: Harbour House", reopened);
            // At least one extensible-storage DataStorage element must hold the saved settings.
            Assert.NotEmpty(new FilteredElementCollector(ui.ActiveUIDocument.Document).OfClass(typeof(Autodesk.Revit.DB.ExtensibleStorage.DataStorage)).ToElements());
        }

        [Fact]
        public void SavesAProfileAsAFileAndImportsItInAFreshRun()
        {
            string folder = NewFolder(), file = Path.Combine(folder, "harbour.zentanor-export.json"), format = null;
            // The file dialog takes the path in its combo box at index 2 and then Save; the main
            // window then names the active local profile.
            Run(Host.Open(Model), "wait=3 sheets loaded.;outputFolderTextBox=" + folder + ";exportFormatComboBox=DWG only;click=Save As...;wait=Active local profile;close", "ComboBox[2]=" + file + ";click=Save");
            // A new Host.Open starts a fresh run; Import reads the file back through the same
            // dialog script, this time with Open.
            Run(Host.Open(Model), (Action<Form>)(form =>
            {
                Until(form, "3 sheets loaded.");
                FormScript.Apply(form, "click=Import...");
                Until(form, "Active local profile: harbour.zentanor-export.json");
                format = FormScript.Find(form, "exportFormatComboBox").Text;
                form.Close();
            }), "ComboBox[2]=" + file + ";click=Open");

            // The profile is JSON, with ExportDwg written as true and no spaces around the colon.
            Assert.Contains("\"ExportDwg\":true", File.ReadAllText(file));
            Assert.Equal("DWG only", format);
            // Last picks the main window of the second run from the texts captured as windows
            // closed.
            Assert.Contains("Output folder | " + folder, Host.Closed.Last(t => t.StartsWith("ZENTANOR | BRIVOTO Exporter")));
        }
    }
}
