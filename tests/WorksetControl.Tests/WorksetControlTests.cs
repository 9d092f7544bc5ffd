using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitHost;
using TestSupport;
using Xunit;
using Zalnetra.JalveLio.WorksetControl;

namespace WorksetControl.Tests
{
    /// <summary>
    /// The sample model (stubs/models/WorksetControl.json): user worksets Workset1 (1), Exterior (2), Interior (3) and
    /// the closed Archive (4); walls 20 (Comments "Exterior", in Workset1), 21 ("Interior"), 22 ("Exterior", already in
    /// Exterior), 23 ("Exterior", owned by ben) and 24 ("Exterior", member of group 30); door 40 ("Exterior").
    /// Stored rules: "Exterior walls" (walls, Comments = Exterior -> Exterior), "Doors" (doors -> Interior) and
    /// "Exterior doors" (doors, Comments = Exterior -> Exterior).
    /// </summary>
    public class WorksetControlTests
    {
        internal static readonly string Model = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../stubs/models/WorksetControl.json"));

        internal static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;

        /// <summary>Runs the command and answers its windows (the main window first).</summary>
        internal static List<string> Run(UIApplication ui, params object[] steps)
            => Host.RunModeless(ui, () => { string message = ""; Assert.Equal(Result.Succeeded, new WorksetControlCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet())); }, steps);

        /// <summary>The main window's steps, then what its report lists, then it closes.</summary>
        internal static Action<Form> Main(string script, Action<WorksetForm> check = null)
            => form => { FormScript.Apply(form, script); check?.Invoke((WorksetForm)form); FormScript.Apply(form, "close"); };

        internal static string[] Rows(WorksetForm form) => form.Results.Items.Cast<object>().Select(o => o.ToString()).ToArray();

        [Fact]
        public void ScanReportsEachElementAgainstTheRules()
        {
            UIApplication ui = Host.Open(Model);
            string[] rows = null;
            Run(ui, Main("click=Scan;wait=Scan", f => rows = Rows(f)));
            Assert.Equal(new[] {
                "20 | Basic Wall | Workset1 -> Exterior [2] | WrongWorkset",
                "21 | Basic Wall | Workset1 -> no known destination | Ungoverned",
                "22 | Basic Wall | Exterior -> Exterior [2] | Compliant",
                "23 | Basic Wall | Workset1 -> Exterior [2] | Unavailable",
                "24 | Basic Wall | Workset1 -> no known destination | GroupMember",
                "40 |  | Workset1 -> conflicting destinations | DestinationConflict",
            }, rows);
        }
    }
}
