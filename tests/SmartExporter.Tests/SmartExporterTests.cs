using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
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
    }
}
