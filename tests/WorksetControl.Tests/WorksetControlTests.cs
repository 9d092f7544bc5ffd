/*
 * Drives the WorksetControl command end to end on the sample model. Host.Open starts a fresh
 * session from the model text, and Run executes the command modelessly. Each window is answered in
 * turn, either by a step script or by a delegate. Main feeds the main window its script in batches
 * separated by "until=" waits, runs an optional check on the form, and closes it. Assertions then
 * read the stored rule book, the result rows, element worksets, the selection, view visibility and
 * the undo history.
 */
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
        /// <summary>
        /// Every test opens its own model from this text, and some edit the text before opening it.
        /// </summary>
        internal static readonly string Model = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../stubs/models/WorksetControl.json"));

        internal static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;

        /// <summary>Runs the command and answers its windows (the main window first).</summary>
        internal static List<string> Run(UIApplication ui, params object[] steps)
            => Host.RunModeless(ui, () => { string message = ""; Assert.Equal(Result.Succeeded, new WorksetControlCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet())); }, steps);

        /// <summary>The main window's steps (each "until=TEXT" lets Revit run until the window shows TEXT), the check, then it closes.</summary>
        internal static Action<Form> Main(string script, Action<WorksetForm> check = null)
            => form =>
            {
                var steps = new List<string>();
                // The appended ";" leaves an empty last piece, which flushes whatever steps remain
                // after the final wait. For example, "click=New rule;until=Rule
                // saved;click=Scan;wait=Scan" applies "click=New rule", waits for "Rule saved",
                // then applies "click=Scan;wait=Scan".
                foreach (string step in (script + ";").Split(';'))
                {
                    // Plain steps pile up until an "until=" step or the empty end piece arrives.
                    if (!step.StartsWith("until=") && step.Length > 0) { steps.Add(step); continue; }
                    FormScript.Apply(form, string.Join(";", steps));
                    steps.Clear();
                    // Substring(6) strips the "until=" prefix; the empty end piece applies the
                    // steps without waiting.
                    if (step.Length > 0) Until(form, step.Substring(6));
                }
                // The check runs only after every batch has run, while the form is still open.
                check?.Invoke((WorksetForm)form);
                FormScript.Apply(form, "close");
            };

        private static void Until(Form form, string text) => Host.Until(form, text, 30);

        /// <summary>
        /// Rules are read from the model's own storage under the project's UniqueId, which tests
        /// compare after the window closes.
        /// </summary>
        internal static RuleBook Rules(Document doc) => ProjectRuleStore.Read(doc, doc.ProjectInformation.UniqueId);
        /// <summary>
        /// Rule list entries read as "[ON] name -&gt; workset", joined with " / ".
        /// </summary>
        internal static string RuleList(WorksetForm form) => string.Join(" / ", form.Rules.Items.Cast<object>());
        /// <summary>
        /// The parameter picker's entry text, with two spaces before the bracket, used to select
        /// Comments in editor scripts.
        /// </summary>
        private const string Comments = "parameter=ALL_MODEL_INSTANCE_COMMENTS  [built-in: ALL_MODEL_INSTANCE_COMMENTS]";

        internal static string[] Rows(WorksetForm form) => form.Results.Items.Cast<object>().Select(o => o.ToString()).ToArray();

        [Fact]
        public void ScanReportsEachElementAgainstTheRules()
        {
            UIApplication ui = Host.Open(Model);
            string[] rows = null;
            Run(ui, Main("click=Scan;wait=Scan", f => rows = Rows(f)));
            // Wall 21 matches no rule, 23 cannot move because another user owns it, and 24 is a
            // group member. Door 40 matches both Doors (Interior) and Exterior doors (Exterior),
            // so its destinations conflict.
            Assert.Equal(new[] {
                "20 | Basic Wall | Workset1 -> Exterior [2] | WrongWorkset",
                "21 | Basic Wall | Workset1 -> no known destination | Ungoverned",
                "22 | Basic Wall | Exterior -> Exterior [2] | Compliant",
                "23 | Basic Wall | Workset1 -> Exterior [2] | Unavailable",
                "24 | Basic Wall | Workset1 -> no known destination | GroupMember",
                "40 |  | Workset1 -> conflicting destinations | DestinationConflict",
            }, rows);
        }

        [Fact]
        public void NewRuleIsStoredInTheModel()
        {
            UIApplication ui = Host.Open(Model);
            string[] rows = null;
            // The second step string answers the rule editor that "New rule" opens. Main waits for
            // "Rule saved" before scanning.
            Run(ui, Main("click=New rule;until=Rule saved;click=Scan;wait=Scan", f => rows = Rows(f)),
                "name=Interior walls;destination=Interior;categories=Walls;wait=Save rule;" + Comments + ";value=Interior;click=Add condition;click=Save rule;wait=Save rule");
            WorksetRule rule = Rules(Doc(ui)).Rules.Last();
            Assert.Equal("Interior walls -> Interior [3]", rule.Name + " -> " + rule.TargetWorksetName + " [" + rule.TargetWorksetId + "]");
            Assert.Equal("Interior", rule.FilterRoot.Children.Single().Predicate.Value);
            // Wall 21's Comments value is Interior, so the new rule now governs it.
            Assert.Contains("21 | Basic Wall | Workset1 -> Interior [3] | WrongWorkset", rows);
        }

        [Fact]
        public void ADoubleTypedInRevitInternalUnitsIsStoredAsTyped()
        {
            UIApplication ui = Host.Open(Model);
            string[] rows = null;
            // With units set to Revit internal units, 6 is taken as internal length and is not
            // converted.
            Run(ui, Main("click=New rule;until=Rule saved;click=Scan;wait=Scan", f => rows = Rows(f)),
                "name=Long walls;destination=Interior;categories=Walls;wait=Save rule;parameter=CURVE_ELEM_LENGTH  [built-in: CURVE_ELEM_LENGTH];op=Greater;units=Revit internal units;value=6;tolerance=0.001;click=Add condition;click=Save rule;wait=Save rule");
            PredicateDescriptor p = Rules(Doc(ui)).Rules.Last().FilterRoot.Children.Single().Predicate;
            Assert.Equal(("6", true), (p.Value, p.ValueIsInternal));
            // Wall 20 is 10 ft long, 21 only 5 ft.
            Assert.Contains("21 | Basic Wall | Workset1 -> no known destination | Ungoverned", rows);
        }

        [Fact]
        public void EditedRuleKeepsItsPlace()
        {
            UIApplication ui = Host.Open(Model);
            // The rule is chosen by its list text, and only its destination changes in the editor.
            Run(ui, Main("Rules=[ON] Exterior walls -> Exterior;click=Edit rule;until=Rule saved"), "destination=Interior;wait=Save rule;click=Save rule;wait=Save rule");
            // The edited rule stays first, keeps its id and now points to Interior; the other
            // rules are untouched.
            Assert.Equal("rule-exterior-walls:Interior rule-doors:Interior rule-exterior-doors:Exterior", string.Join(" ", Rules(Doc(ui)).Rules.Select(r => r.RuleId + ":" + r.TargetWorksetName)));
        }

        [Fact]
        public void ToggledRuleIsSavedDisabledAndNoLongerGoverns()
        {
            UIApplication ui = Host.Open(Model);
            string list = null; string[] rows = null;
            // The toggle is saved at once, before the scan that follows.
            Run(ui, Main("Rules=[ON] Doors -> Interior;click=Enable / disable;wait=Scan;click=Scan;wait=Scan", f => { list = RuleList(f); rows = Rows(f); }));
            Assert.Equal("[ON] Exterior walls -> Exterior / [OFF] Doors -> Interior / [ON] Exterior doors -> Exterior", list);
            Assert.False(Rules(Doc(ui)).Rules[1].Enabled);
            // With Doors off, door 40 only matches Exterior doors, so its conflict becomes a plain
            // wrong-workset finding.
            Assert.Contains("40 |  | Workset1 -> Exterior [2] | WrongWorkset", rows);
        }

        [Fact]
        public void DeletedRuleLeavesTheModel()
        {
            UIApplication ui = Host.Open(Model);
            // Deleting needs no confirmation window, since no answer steps are given.
            Run(ui, Main("Rules=[ON] Exterior doors -> Exterior;click=Delete rule;wait=Scan"));
            Assert.Equal(new[] { "Exterior walls", "Doors" }, Rules(Doc(ui)).Rules.Select(r => r.Name));
            // The deletion is one undoable transaction under this name.
            Assert.Equal("Workset Control: save project rules", Doc(ui).UndoHistory.Last());
        }

        [Fact]
        public void ExactValuesAreOfferedFromTheModel()
        {
            UIApplication ui = Host.Open(Model);
            string[] values = null;
            // The editor is answered by a delegate rather than a script because it has to wait for
            // the values to load partway through.
            Run(ui, Main("click=New rule;until=Rule saved"), (Action<Form>)(editor =>
            {
                FormScript.Apply(editor, "name=Walls by mark;destination=Interior;categories=Walls;wait=Save rule;parameter=ALL_MODEL_MARK  [built-in: ALL_MODEL_MARK];click=exactValues");
                Until(editor, "exact current-project values.");
                values = ((System.Windows.Forms.ComboBox)FormScript.Find(editor, "exactValues")).Items.Cast<object>().Select(o => o.ToString()).ToArray();
                FormScript.Apply(editor, "exactValues=INT-1;click=Add condition;click=Save rule");
            }));
            // The first item is a heading entry, followed by the mark values found in the model,
            // in this order.
            Assert.Equal(new[] { "Exact values", "EXT-1", "EXT-2", "EXT-3", "EXT-4", "INT-1" }, values);
            Assert.Equal("INT-1", Rules(Doc(ui)).Rules.Last().FilterRoot.Children.Single().Predicate.Value);
        }

        [Fact]
        public void ANewReferenceConditionDoesNotTakeTheReferencePickedForAnother()
        {
            // Wall 20 stands on Level 1 (5), through its Base Constraint.
            UIApplication ui = Host.Open(Model.Replace("\"Value\": \"EXT-1\" },", "\"Value\": \"EXT-1\" }, { \"Name\": \"Base Constraint\", \"BuiltIn\": \"WALL_BASE_CONSTRAINT\", \"StorageType\": \"ElementId\", \"Value\": 5 },")
                .Replace("{ \"$type\": \"ViewPlan\"", "{ \"$type\": \"Level\", \"Id\": 5, \"Name\": \"Level 1\", \"Category\": \"OST_Levels\", \"Elevation\": 0 }, { \"$type\": \"ViewPlan\""));
            Run(ui, Main("click=New rule;until=Rule saved"), (Action<Form>)(editor =>
            {
                // "Choose reference" opens a third window, answered by the last Run argument with
                // Level 1.
                FormScript.Apply(editor, "name=Walls on level;destination=Interior;categories=Walls;wait=Save rule;parameter=WALL_BASE_CONSTRAINT  [built-in: WALL_BASE_CONSTRAINT];click=Choose reference");
                Until(editor, "Element value selected");
                // A second condition added from the group, with no reference chosen for it, is refused.
                FormScript.Apply(editor, "click=Add condition;tree=ALL conditions;click=Add condition;click=Save rule");
                Until(editor, "needs an explicit named destination-project choice.");
                // Removing the unfinished node lets the save go through with only the first
                // condition.
                FormScript.Apply(editor, "click=Remove node;click=Save rule;wait=Save rule");
            }), "list=Level 1  [5];click=Choose");
            // Exactly one condition is stored, and it holds the picked level's id.
            Assert.Equal(new long[] { 5 }, Rules(Doc(ui)).Rules.Last().FilterRoot.Children.Select(c => c.Predicate.ElementValueId));
        }

        [Fact]
        public void ChosenConflictTargetIsApplied()
        {
            UIApplication ui = Host.Open(Model);
            string row = null;
            Run(ui, Main("click=Scan;wait=Scan", f =>
            {
                // Row 5 is door 40, the destination conflict.
                f.Results.SelectedIndex = 5;
                // The chooser window is answered by the last Run argument with Interior.
                FormScript.Apply(f, "click=Resolve conflict;wait=Scan");
                Until(f, "Conflict target chosen");
                row = Rows(f)[5];
                // Checking the row by its new text marks it for correction.
                FormScript.Apply(f, "Results=" + row + ";click=Correct checked;wait=Scan");
            }), "destinations=Interior [3];click=Choose target");
            // The row keeps its conflict state but shows the chosen target.
            Assert.Equal("40 |  | Workset1 -> Chosen Interior [3] | DestinationConflict", row);
            // The door really moved to Interior.
            Assert.Equal(3, Doc(ui).GetElement(new ElementId(40)).WorksetId.IntegerValue);
        }

        [Fact]
        public void ImportedRulesAreBoundToThisProject()
        {
            UIApplication source = Host.Open(Model);
            string file = Path.Combine(Host.Folder, "exported-rules.json");
            RuleBook book = Rules(Doc(source));
            // Exports only the first rule, with the source project's identity, to a file the
            // receiving session then opens.
            RuleStorage.Write(file, new RuleBook { SchemaVersion = 3, ProjectIdentity = book.ProjectIdentity, Rules = book.Rules.Take(1).ToArray() });
            // Another project: its own identity and no rules yet.
            UIApplication ui = Host.Open(System.Text.RegularExpressions.Regex.Replace(Model.Replace("0a1b2c3d4e5f-00000002", "0a1b2c3d4e60-00000002"), @",\s*\{""\$type"": ""DataStorage"".*", ""));
            // The answers go to the file dialog (the path in ComboBox[2]) and then to the rule
            // editor opened by "Bind import", where the destination becomes Interior.
            Run(ui, Main("click=Import;until=Bind import 1/1: Exterior walls (source workset Exterior);click=Bind import;until=All imported rules explicitly rebound;click=Save import;wait=Scan"),
                "ComboBox[2]=" + file + ";click=Open", "destination=Interior;wait=Save rule;click=Save rule");
            WorksetRule rule = Rules(Doc(ui)).Rules.Single();
            Assert.Equal("Exterior walls -> Interior [3]", rule.Name + " -> " + rule.TargetWorksetName + " [" + rule.TargetWorksetId + "]");
            // An imported rule gets a new id instead of keeping the source id.
            Assert.NotEqual("rule-exterior-walls", rule.RuleId);
        }

        [Fact]
        public void SelectShowsTheFindingsElement()
        {
            UIApplication ui = Host.Open(Model);
            // Row 1 is wall 21.
            Run(ui, Main("click=Scan;wait=Scan", f => { f.Results.SelectedIndex = 1; FormScript.Apply(f, "click=Select / show;wait=Scan"); }));
            Assert.Equal(new long[] { 21 }, ui.ActiveUIDocument.Selection.GetElementIds().Select(i => i.Value));
        }

        [Fact]
        public void ApplyMovesCheckedElementsToTheirWorkset()
        {
            UIApplication ui = Host.Open(Model);
            string[] rows = null;
            // Checking the row by its exact text and correcting it replaces the result list with
            // one outcome line per element.
            Run(ui, Main("click=Scan;wait=Scan;Results=20 | Basic Wall | Workset1 -> Exterior [2] | WrongWorkset;click=Correct checked;wait=Scan", f => rows = Rows(f)));
            Assert.Equal(new[] { "20: Postcommit destination verified." }, rows);
            Assert.Equal(2, Doc(ui).GetElement(new ElementId(20)).WorksetId.IntegerValue);
            // Each correction is an undoable transaction named for its element.
            Assert.Equal("Workset Control: correct element 20", Doc(ui).UndoHistory.Last());
        }

        [Fact]
        public void ApplyRefusesAReportTheModelChangedSince()
        {
            UIApplication ui = Host.Open(Model);
            string status = null;
            // Moving wall 20 after the scan makes the report stale, so the correction is refused
            // and the wall stays on Workset1.
            Run(ui, Main("click=Scan;wait=Scan;move=20:1,0,0;Results=20 | Basic Wall | Workset1 -> Exterior [2] | WrongWorkset;click=Correct checked;wait=Scan", f => status = f.Status.Text));
            Assert.Equal("Report is stale; scan again before correction.", status);
            Assert.Equal(1, Doc(ui).GetElement(new ElementId(20)).WorksetId.IntegerValue);
        }

        [Fact]
        public void IsolatedWorksetsAreRestoredInTheView()
        {
            UIApplication ui = Host.Open(Model);
            Autodesk.Revit.DB.View view = Doc(ui).ActiveView;
            string isolated = null;
            Run(ui, Main("Worksets=Exterior|Interior;click=Isolate checked worksets;wait=Scan", f =>
            {
                // Visibility of worksets 1 to 4 is captured before Restore view runs.
                isolated = string.Join(" ", Enumerable.Range(1, 4).Select(i => view.GetWorksetVisibility(new WorksetId(i))));
                FormScript.Apply(f, "click=Restore view;wait=Scan");
            }));
            // Only the two checked worksets stay visible.
            Assert.Equal("Hidden Visible Visible Hidden", isolated);
            // Restoring puts every workset back on the global setting rather than on any earlier
            // explicit value.
            Assert.All(Enumerable.Range(1, 4), i => Assert.Equal(WorksetVisibility.UseGlobalSetting, view.GetWorksetVisibility(new WorksetId(i))));
        }
    }
}
