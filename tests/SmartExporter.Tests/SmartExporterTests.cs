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
        private static readonly string Model = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "stubs", "models", "SmartExporter.json"));

        private static string NewFolder()
        {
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
            Run(Host.Open(Model), Choose(folder, "PDF + DWG") + ";wait=Create;click=Create;wait=Create;close", "wait=Export complete;close");

            Assert.Equal(new[] { "HH-24_A101_Ground Plan.dwg", "HH-24_A101_Ground Plan.pdf", "HH-24_C201_Site_ Drainage.dwg", "HH-24_C201_Site_ Drainage.pdf" },
                Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(new[] { "PDF Color Default DPI300", "Sheet C201 - Site: Drainage" }, File.ReadAllLines(Path.Combine(folder, "HH-24_C201_Site_ Drainage.pdf")));
            Assert.Contains("4 succeeded  |  0 skipped  |  0 failed", Host.Closed.First(t => t.StartsWith("ZENTANOR | Export Progress")));
        }
   
        [Fact]
        public void ExportsABrowserSelectedScheduleAsPngXlsxAndTsv()
        {
            string folder = NewFolder();
            UIApplication ui = Host.Open(Model);
            Document document = ui.ActiveUIDocument.Document;
            Host.RunModeless(ui, () => SmartExporterSelectionEntry.OpenSelection(ui, document, new[] { document.GetElement(new ElementId(30)).UniqueId }),
                "wait=Door Schedule;PDF=false;DWG=false;PNG=true;XLSX=true;TSV=true;click=Set Naming System...;wait=Next;click=Next;click=Next;outputFolderTextBox=" + folder + ";wait=Create;click=Create;wait=Create;close", (Action<Form>)(form =>
                {
                    ((ListBox)FormScript.Find(form, "componentList")).SelectedIndex = 0;
                    FormScript.Apply(form, "click=namingRemoveParameter;click=namingRemoveParameter;click=namingRemoveParameter;availableTree=ViewName;click=namingAddParameter;click=namingApply");
                }), "wait=Export complete;close");

            // The schedule's displayed table (its title, then its field names and one row per door).
            Assert.Equal(new[] { "Door Schedule.png", "Door Schedule.tsv", "Door Schedule.xlsx" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(new[] { "\"Door Schedule\"\t\"\"", "\"Mark\"\t\"Comments\"", "\"D1\"\t\"Entrance\"", "\"D2\"\t\"Store\"" }, File.ReadAllLines(Path.Combine(folder, "Door Schedule.tsv")));
            using (var image = new System.Drawing.Bitmap(Path.Combine(folder, "Door Schedule.png"))) Assert.True(image.Width > 100 && image.Height > 50);
        }
    }
}
