/*
 * Tests for the filter-selection command run against a Revit model built from JSON through a test
 * host. Open expands the DOOR and WALL macros into that model. Run executes the command while a
 * script drives its modeless window, and keeps the window texts in the static shown list. Then
 * lets a test change Revit while the window is open, before the remaining script steps run; those
 * steps' outputs go into seen. Other tests call the core types directly: condition matching per
 * value kind, AND/OR tree evaluation, selection fingerprints, value capture with unit parsing, and
 * module state export and import.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitHost;
using TestSupport;
using Xunit;
using Zalnetra.QuasaLin.Modules;
using Zalnetra.QuasaLin.SeparatedModule;
using ZENTANOR.FilterSelectionPlus.Commands;
using ZENTANOR.FilterSelectionPlus.Core;
using ZENTANOR.FilterSelectionPlus.Revit;

namespace FilterSelectionPlus.Tests
{
    /// <summary>
    /// The fields shown and seen are static and are overwritten by each Run or Then, so an
    /// assertion always reads the most recent run in the same test. xUnit runs the tests of one
    /// class one after another, so these fields are not contended.
    /// </summary>
    public class FilterSelectionPlusTests
    {
        // Plan 1 hides wall 42; doors 20, 21 (type 10, 915 mm) and 22 (type 11, 813 mm) on levels 5, 6, 5;
        // walls 40-42 of 5000, 3000 and 7500 mm; a chair 30 with no place in a view.
        private const string Model = @"{
  ""Title"": ""Filter"", ""ActiveViewId"": 1, ""Selection"": [SELECTION],
  ""Elements"": [
    { ""$type"": ""ViewPlan"", ""Id"": 1, ""Name"": ""Level 1"", ""Category"": ""OST_Views"", ""HiddenIds"": [42] },
    { ""$type"": ""Level"", ""Id"": 5, ""Name"": ""Level 1"", ""Category"": ""OST_Levels"" },
    { ""$type"": ""Level"", ""Id"": 6, ""Name"": ""Level 2"", ""Category"": ""OST_Levels"" },
    { ""$type"": ""FamilySymbol"", ""Id"": 10, ""Name"": ""915"", ""Category"": ""OST_Doors"", ""Parameters"": [ { ""Name"": ""Width"", ""BuiltIn"": -1001300, ""StorageType"": ""Double"", ""Value"": 3.001968503937008, ""Spec"": ""autodesk.spec.aec:length-2.0.0"" } ] },
    { ""$type"": ""FamilySymbol"", ""Id"": 11, ""Name"": ""813"", ""Category"": ""OST_Doors"", ""Parameters"": [ { ""Name"": ""Width"", ""BuiltIn"": -1001300, ""StorageType"": ""Double"", ""Value"": 2.6673228346456694, ""Spec"": ""autodesk.spec.aec:length-2.0.0"" } ] },
    DOOR(20, 10, D1, 5, 0), DOOR(21, 10, D2, 6, 10), DOOR(22, 11, D3, 5, 20),
    WALL(40, W1, 16.404199475065617, 1, 0), WALL(41, W2, 9.84251968503937, 0, 10), WALL(42, W3, 24.606299212598426, 1, 20),
    { ""$type"": ""Element"", ""Id"": 30, ""Category"": ""OST_Furniture"", ""Parameters"": [ { ""Name"": ""Mark"", ""BuiltIn"": -1001203, ""Value"": ""C1"" } ] }
  ] }";
        /// <summary>
        /// Placeholders: $1 is the id, $2 the type id, $3 the mark, $4 the level id and $5 the x of
        /// the location point.
        /// </summary>
        private const string Door = @"{ ""$type"": ""FamilyInstance"", ""Id"": $1, ""Category"": ""OST_Doors"", ""TypeId"": $2, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [$5, 0, 0] },
      ""Parameters"": [ { ""Name"": ""Mark"", ""BuiltIn"": -1001203, ""Value"": ""$3"" }, { ""Name"": ""Level"", ""BuiltIn"": -1001352, ""StorageType"": ""ElementId"", ""Value"": $4 } ] }";
        /// <summary>
        /// The wall template uses its placeholders in a different order: $2 is the mark, $3 the
        /// length value, $4 the structural flag and $5 the x, with y fixed at 10. Open fills $1 to
        /// $5 from the macro's arguments by position only.
        /// </summary>
        private const string Wall = @"{ ""$type"": ""Element"", ""Id"": $1, ""Category"": ""OST_Walls"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [$5, 10, 0] },
      ""Parameters"": [ { ""Name"": ""Mark"", ""BuiltIn"": -1001203, ""Value"": ""$2"" }, { ""Name"": ""Length"", ""BuiltIn"": -1004005, ""StorageType"": ""Double"", ""Value"": $3, ""Spec"": ""autodesk.spec.aec:length-2.0.0"" },
        { ""Name"": ""Structural"", ""BuiltIn"": -1001103, ""StorageType"": ""Integer"", ""Value"": $4, ""Spec"": ""autodesk.spec:spec.bool-1.0.0"" } ] }";

        private static UIApplication Open(string selection = "")
        {
            // The regex captures the five comma-separated macro arguments as groups 2 to 6 and
            // substitutes them into $1 to $5. For example, DOOR(20, 10, D1, 5, 0) becomes a door
            // with Id 20, TypeId 10, Mark "D1", Level 5 and point x 0.
            string json = System.Text.RegularExpressions.Regex.Replace(Model, @"(DOOR|WALL)\(([^,]+), ([^,]+), ([^,]+), ([^,]+), ([^)]+)\)",
                m => (m.Groups[1].Value == "DOOR" ? Door : Wall).Replace("$1", m.Groups[2].Value).Replace("$2", m.Groups[3].Value)
                    .Replace("$3", m.Groups[4].Value).Replace("$4", m.Groups[5].Value).Replace("$5", m.Groups[6].Value));
            // The selection text replaces SELECTION inside the JSON array, so the default ""
            // yields an empty selection.
            return Host.Open(json.Replace("SELECTION", selection), "2025");
        }

        /// <summary>
        /// This holds the list returned by Host.RunModeless for the latest Run. The tests index it
        /// in the order the window's texts were recorded.
        /// </summary>
        private static List<string> shown;

        private static Result Run(UIApplication ui, params object[] steps)
        {
            // If the command never reaches Execute, the result stays Failed.
            Result result = Result.Failed;
            // Steps may be script strings or Action<Form> values built by Then. The command's
            // message output is discarded.
            shown = Host.RunModeless(ui, () => { string message = ""; result = new FilterSelectionPlusCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet()); }, steps);
            return result;
        }

        /// <summary>
        /// Ids are sorted before joining, so the selection {42, 40} reads "40,42" whatever order
        /// Revit returns them in. An empty selection reads "".
        /// </summary>
        private static string Selection(UIApplication ui) => string.Join(",", ui.ActiveUIDocument.Selection.GetElementIds().Select(id => id.Value).OrderBy(v => v));

        /// <summary>A step of the test's own on the open window, then the script's steps (what they show is added to seen).</summary>
        private static Action<Form> Then(Action<Form> action, string steps) => form => { seen.Clear(); action(form); FormScript.Apply(form, steps, seen); };
        /// <summary>
        /// Then clears this list before each action, so it only holds what the script steps after
        /// that action showed.
        /// </summary>
        private static readonly List<string> seen = new List<string>();

        /// <summary>
        /// Revit accepts model edits only inside a started transaction. The edit is committed so
        /// that the open window can detect the document change.
        /// </summary>
        private static void Change(UIApplication ui, Action<Document> change)
        {
            Document document = ui.ActiveUIDocument.Document;
            using (Transaction transaction = new Transaction(document, "Change"))
            {
                transaction.Start();
                change(document);
                transaction.Commit();
            }
        }

        /// <summary>
        /// This adds the condition Length &gt; 4000 to the Walls branch. With walls of 5000, 3000
        /// and 7500 mm, walls 40 and 42 match. The closing wait holds the next step until the
        /// window confirms the condition was added.
        /// </summary>
        private const string LongerThan4000 = "expressionTree=Walls (AND);parameterBox=Length [Instance];operatorBox=>;firstValue=4000;click=addCondition;wait=Condition added;";

        /// <summary>
        /// Each case is only distinguished by its scope. Plan 1 hides wall 42, so the current-view
        /// scope offers 2 walls instead of 3, and only wall 40 passes the length condition.
        /// </summary>
        [Theory]
        [InlineData("Entire project", 11, 3, "40,42")]
        [InlineData("Visible in current view", 5, 2, "40")]
        public void WithNothingSelectedTheChosenScopeIsCapturedAndFiltered(string scope, int original, int walls, string selected)
        {
            // With nothing selected, the command captures whatever scope the first script step
            // clicks.
            UIApplication ui = Open();
            Assert.Equal(Result.Succeeded, Run(ui, "click=" + scope,
                "click=clear;categories=Walls (" + walls + ");wait=Matching  " + walls + ";" + LongerThan4000 + "click=apply"));
            // Before any condition is added, everything captured matches.
            Assert.Contains("Original  " + original + " | Matching  " + original, shown[1]);
            // The expected count comes from the id list: "40,42" splits into 2.
            Assert.Contains("Revit selection replaced with " + selected.Split(',').Length + " matching element(s).", Host.Closed.Last());
            Assert.Equal(selected, Selection(ui));

            // A second run on a fresh model that is cancelled reports Cancelled instead of
            // Succeeded.
            Assert.Equal(Result.Cancelled, Run(Open(), "click=Cancel"));
            Assert.Single(Host.Closed);
        }

        [Fact]
        public void ConditionsInAnOrGroupOfACategoryBranchSetTheSelection()
        {
            // Three doors and wall 40 are selected, so the capture holds 4 elements.
            UIApplication ui = Open("20, 21, 22, 40");
            // An OR group under the Doors branch holds two conditions: Level equals Level 2, which
            // matches door 21, and type Width < 900, which matches door 22 at 813 mm. The show
            // step records the window between the two conditions.
            Run(ui, "click=clear;categories=Doors (3);wait=Matching  3;expressionTree=Doors (AND);click=addGroup;orSegment=true;" +
                    "parameterBox=Level [Instance];operatorBox=equals;choiceValue=Level 2;click=addCondition;show;" +
                    "typeParameters=true;parameterBox=Width [Type];operatorBox=<;firstValue=900;click=addCondition;wait=Condition added;click=apply");
            // After only the level condition, door 21 alone matches; the wall and doors 20 and 22
            // are excluded.
            Assert.Contains("Original  4 | Matching  1 | Excluded  3", shown[2]);
            // The second condition widens the OR to doors 21 and 22.
            Assert.Contains("Matching  2 | Excluded  2", Host.Closed.Last());
            Assert.Equal("21,22", Selection(ui));
        }

        [Fact]
        public void AModelChangeMakesTheCaptureStaleUntilItIsRefreshed()
        {
            UIApplication ui = Open("40, 41, 42");
            // Wall 42 is deleted while the window is open. The window must flag the capture as
            // stale, then recapture on refresh before apply can run.
            Run(ui, Then(form => Change(ui, document => document.Delete(new ElementId(42))), "show;click=refresh;wait=Captured selection is current;show;click=apply"));
            Assert.Contains("Original  3 | Matching  3", shown[0]);
            Assert.Contains("The Revit document changed. Refresh before applying.", seen[0]);
            // After refresh only walls 40 and 41 remain, and apply selects both of them.
            Assert.Contains("Original  2 | Matching  2", seen[1]);
            Assert.Equal("40,41", Selection(ui));
        }

        [Fact]
        public void TheFilterMemoryIsKeptPerDocumentForTheSession()
        {
            UIApplication ui = Open("40, 41, 42");
            // Mark contains "3" only matches wall 42, whose mark is W3. Closing without applying
            // still leaves the conditions in memory.
            Run(ui, "expressionTree=Walls (AND);parameterBox=Mark [Instance];operatorBox=contains;firstValue=3;click=addCondition;close");
            Assert.Contains("Matching  1", Host.Closed.Last());

            // The selection changes in the same document, so the next run restores the stored
            // conditions. Wall 42 matches and door 20 does not.
            ui.ActiveUIDocument.Selection.SetElementIds(new[] { new ElementId(42), new ElementId(20) });
            Run(ui, "close");
            Assert.Contains("Previous conditions restored for this selection.", shown[0]);
            Assert.Contains("Original  2 | Matching  1", shown[0]);

            // A newly opened document has no stored conditions, so all three walls match and no
            // restore notice appears.
            Run(Open("40, 41, 42"), "close");
            Assert.Contains("Matching  3 | Excluded  0 | ", shown[0]);
            Assert.DoesNotContain("restored", shown[0]);
        }

        [Fact]
        public void TheModuleCarriesTheFilterMemoryAcrossAReload()
        {
            // State is exported before this test adds any conditions.
            ZentanorModuleStateEnvelope empty = new ZentanorSeparatedToolModule().ExportState();
            UIApplication ui = Open("40, 41");
            // Among walls 40 (5000 mm) and 41 (3000 mm), only 40 passes the length condition.
            Run(ui, "expressionTree=Walls (AND);" + LongerThan4000 + "close");
            ZentanorModuleStateEnvelope kept = new ZentanorSeparatedToolModule().ExportState();

            // Each state is imported into a new module that is then started on the same document.
            // The kept state restores the condition, giving 1 match. The earlier state replaces
            // the memory left by the run above, so both walls match.
            foreach (ZentanorModuleStateEnvelope state in new[] { empty, kept })
            {
                var module = new ZentanorSeparatedToolModule();
                module.ImportState(state);
                module.Start(new ModuleHost(ui));
                // While the window is open, PrepareStop reports Busy. Once the window is closed it
                // reports Ready.
                Run(ui, Then(form => Assert.Equal(ZentanorModuleStopDisposition.Busy, module.PrepareStop(new ZentanorModuleStopContext(ZentanorModuleStopReason.Rollback, DateTime.UtcNow)).Disposition), "close"));
                Assert.Contains(state == kept ? "Matching  1" : "Matching  2", shown[0]);
                Assert.Equal(ZentanorModuleStopDisposition.Ready, module.PrepareStop(new ZentanorModuleStopContext(ZentanorModuleStopReason.Rollback, DateTime.UtcNow)).Disposition);
                module.Stop(new ZentanorModuleStopContext(ZentanorModuleStopReason.RevitShutdown, DateTime.UtcNow));
            }
            // Appending a single byte to a valid payload is enough for ImportState to reject it
            // with InvalidDataException.
            kept.Payload = kept.Payload.Concat(new byte[] { 0 }).ToArray();
            Assert.Throws<System.IO.InvalidDataException>(() => new ZentanorSeparatedToolModule().ImportState(kept));
        }

        /// <summary>
        /// This builds a minimal record with id 1. A null value leaves the key absent from Values,
        /// which the tests use as an unavailable parameter.
        /// </summary>
        private static ElementRecord Record(long category, string key, CapturedValue value)
        {
            ElementRecord record = new ElementRecord { ElementId = 1, UniqueId = "u1", CategoryId = category };
            if (value != null) record.Values[key] = value;
            return record;
        }

        /// <summary>
        /// Traced cases: Number Equals 10 against 10.0005 passes within the 0.001 tolerance, while
        /// GreaterThan fails for the same reason. Text NotEquals "WALL A" against "Wall A" is
        /// false, so the text comparison ignores case. Reference "UID:a" against "UID:b" does not
        /// match. A missing value fails NotEquals and satisfies IsUnavailable.
        /// </summary>
        [Theory]
        [InlineData(FilterValueKind.Text, FilterOperator.Contains, "all", "Wall A", true)]
        [InlineData(FilterValueKind.Text, FilterOperator.NotEquals, "WALL A", "Wall A", false)]
        [InlineData(FilterValueKind.Text, FilterOperator.IsEmpty, "", "", true)]
        [InlineData(FilterValueKind.Number, FilterOperator.Equals, "10", "10.0005", true)]
        [InlineData(FilterValueKind.Number, FilterOperator.GreaterThan, "10", "10.0005", false)]
        [InlineData(FilterValueKind.Number, FilterOperator.GreaterThanOrEqual, "10", "9.9995", true)]
        [InlineData(FilterValueKind.Number, FilterOperator.BetweenInclusive, "5", "3", true)]
        [InlineData(FilterValueKind.Integer, FilterOperator.NotEquals, "1", "0", true)]
        [InlineData(FilterValueKind.YesNo, FilterOperator.Contains, "1", "1", true)]
        [InlineData(FilterValueKind.Reference, FilterOperator.Equals, "UID:a", "UID:b", false)]
        [InlineData(FilterValueKind.Text, FilterOperator.NotEquals, "x", null, false)]
        [InlineData(FilterValueKind.Text, FilterOperator.IsUnavailable, "", null, true)]
        public void ConditionsCompareEachStorageKindByItsOwnRules(FilterValueKind kind, FilterOperator op, string operand, string actual, bool expected)
        {
            // Numbers with a tolerance of 0.001 (between: 5 and 2); yes/no compares as an integer whatever the operator.
            FilterCondition condition = new FilterCondition
            {
                FieldKind = FilterFieldKind.Parameter, ParameterKey = "k", ValueKind = kind, Operator = op, TextOperand = operand, ReferenceOperand = operand,
                NumberOperand = kind == FilterValueKind.Number ? double.Parse(operand, System.Globalization.CultureInfo.InvariantCulture) : 0, SecondNumberOperand = 2,
                IntegerOperand = kind == FilterValueKind.Integer || kind == FilterValueKind.YesNo ? int.Parse(operand) : 0, NumericToleranceInternal = 0.001
            };
            // A null actual gives no captured value, so Record leaves the key unset.
            CapturedValue value = actual == null ? null : new CapturedValue
            {
                Kind = kind, Available = true, Text = actual, StableReference = actual,
                Number = kind == FilterValueKind.Number ? double.Parse(actual, System.Globalization.CultureInfo.InvariantCulture) : 0,
                Integer = kind == FilterValueKind.Integer || kind == FilterValueKind.YesNo ? int.Parse(actual) : 0
            };
            Assert.Equal(expected, condition.Matches(Record(7, "k", value)));
            if (value != null)
            {
                // When the captured kind differs from the condition's kind, every operator fails
                // except IsAvailable.
                value.Kind = kind == FilterValueKind.Text ? FilterValueKind.Number : FilterValueKind.Text;
                Assert.Equal(op == FilterOperator.IsAvailable, condition.Matches(Record(7, "k", value)));
            }
        }

        [Fact]
        public void ValuesAreCapturedByStorageTypeAndNumbersReadInTheProjectUnits()
        {
            // Door 21 and wall 40 are captured, so each parameter exists on one or both of them.
            UIApplication ui = Open("21, 40");
            Document document = ui.ActiveUIDocument.Document;
            SelectionSnapshot snapshot = SelectionSnapshotExtractor.Capture(ui.ActiveUIDocument, FilterCaptureScope.SelectedElements);
            Func<string, ParameterDescriptor> find = label => snapshot.Parameters.Single(p => p.Label == label);
            // Level is stored as an element id and captured as a Reference. Length and Width are
            // Double and captured as Number. Mark is captured as Text.
            Assert.Equal(new[] { FilterValueKind.Reference, FilterValueKind.Number, FilterValueKind.Text, FilterValueKind.Number },
                new[] { "Level", "Length", "Mark", "Width" }.Select(l => find(l).ValueKind).ToArray());
            // Width is read from the door's type 10, so its scope is Type.
            Assert.Equal(ParameterScope.Type, find("Width").Scope);
            ElementRecord door = snapshot.Elements.Single(e => e.ElementId == 21);
            // Display values are resolved: the level id shows as the level name, and Width shows
            // in millimetres as 915.
            Assert.Equal("Level 2", door.Values[find("Level").StableKey].DisplayValue);
            Assert.Equal("915", door.Values[find("Width").StableKey].DisplayValue);
            // The tolerance is half a millimetre in Revit's internal feet: 0.5 / 304.8.
            Assert.Equal(0.5 / 304.8, find("Length").NumericToleranceInternal, 12);

            double parsed;
            // "4000" is read in the project's millimetres and stored in feet as 4000 / 304.8.
            Assert.True(RevitUnitValueService.TryParse(document, find("Length"), "4000", out parsed));
            Assert.Equal(4000 / 304.8, parsed, 9);
            Assert.False(RevitUnitValueService.TryParse(document, find("Length"), "four", out parsed));
            // A text parameter refuses numeric parsing even for digits.
            Assert.False(RevitUnitValueService.TryParse(document, find("Mark"), "4000", out parsed));
            string text;
            // 16.404199475065617 feet formats back to "5000" millimetres.
            Assert.True(RevitUnitValueService.TryFormat(document, find("Length").DataTypeToken, 16.404199475065617, out text));
            Assert.Equal("5000", text);

            // Only Mark exists on both elements, so it alone is common. Length exists only on the
            // wall, so it is partial at 1 of 2.
            ParameterCatalog catalog = ParameterCatalog.Build(snapshot, null);
            Assert.Equal(new[] { "Mark [Instance]" }, catalog.Common.Select(p => p.DisplayLabel));
            Assert.Contains("Length [Instance] (available 1/2)", catalog.Partial.Select(p => p.DisplayLabel));
        }

        [Fact]
        public void AndOrTreesKeepTheirIdentitiesAndNesting()
        {
            SelectionSnapshot snapshot = new SelectionSnapshot();
            foreach (long category in new long[] { 1, 2, 3 }) snapshot.Elements.Add(Record(category, "k", null));
            Func<long, FilterCondition> isCategory = id => new FilterCondition { FieldKind = FilterFieldKind.Category, CategoryId = id };
            FilterGroup and = new FilterGroup(), or = new FilterGroup { Logic = FilterLogic.Or };
            // An empty AND group matches all 3 records, an empty OR group matches none, and a null
            // tree matches all.
            Assert.Equal(3, FilterEngine.Evaluate(snapshot, and).MatchingCount);
            Assert.Equal(0, FilterEngine.Evaluate(snapshot, or).MatchingCount);
            Assert.Equal(3, FilterEngine.Evaluate(snapshot, null).MatchingCount);

            or.Children.Add(isCategory(1));
            or.Children.Add(isCategory(2));
            and.Children.Add(or);
            // The tree is (category 1 OR category 2) AND category ≠ 1, which leaves only category
            // 2. Categories 1 and 3 give the excluded count of 2.
            and.Children.Add(new FilterCondition { FieldKind = FilterFieldKind.Category, CategoryId = 1, Operator = FilterOperator.NotEquals });
            FilterResult result = FilterEngine.Evaluate(snapshot, and);
            Assert.Equal(new long[] { 2 }, result.Matches.Select(r => r.CategoryId));
            Assert.Equal(2, result.ExcludedCount);
            // Clearing the copy's inner OR group leaves the original's evaluation unchanged, which
            // shows the clone is deep.
            FilterGroup copy = (FilterGroup)and.Clone();
            ((FilterGroup)copy.Children[0]).Children.Clear();
            Assert.Equal(1, FilterEngine.Evaluate(snapshot, and).MatchingCount);
        }

        [Fact]
        public void ACaptureIsStaleWhenTheDocumentTheElementsOrTheSelectionChange()
        {
            var records = new List<ElementRecord> { new ElementRecord { ElementId = 12, UniqueId = "a" }, new ElementRecord { ElementId = 4, UniqueId = "b" } };
            // The fingerprint lists "id:uniqueId|" sorted by element id, so it does not depend on
            // the order of the records.
            SelectionSnapshot snapshot = new SelectionSnapshot { DocumentKey = "doc", SelectionFingerprint = FilterEngine.CreateSelectionFingerprint(records) };
            Assert.Equal("4:b|12:a|", snapshot.SelectionFingerprint);
            Assert.False(FilterEngine.IsStale(snapshot, "doc", records.AsEnumerable().Reverse()));
            Assert.True(FilterEngine.IsStale(snapshot, "other", records));
            // Same element ids but a different unique id for element 4 still counts as stale.
            Assert.True(FilterEngine.IsStale(snapshot, "doc", new[] { records[0], new ElementRecord { ElementId = 4, UniqueId = "c" } }));

            // In Revit, a selection changed while the window is open stops Apply until a refresh.
            UIApplication ui = Open("40, 41");
            // The action changes the selection while the window is open. Apply is then refused, so
            // the selection stays at the action's 40.
            Run(ui, Then(form => ui.ActiveUIDocument.Selection.SetElementIds(new[] { new ElementId(40) }), "wait=Refresh before applying;click=apply;close"));
            Assert.Equal("40", Selection(ui));
            Assert.Contains("The document or Revit selection changed. Refresh before applying.", Host.Closed.Last());
        }
    }

    /// <summary>The platform's side of the module contract, as the adapter uses it.</summary>
    internal sealed class ModuleHost : IZentanorModuleHostV1
    {
        /// <summary>
        /// This is built once per host and handed out through GetService.
        /// </summary>
        private readonly UIControlledApplication startup;
        public ModuleHost(UIApplication ui) { startup = new UIControlledApplication(ui); }
        public int RevitYear => 2025;
        public string RuntimeFamily => "net8";
        /// <summary>
        /// Only the ui-controlled-application service at version 1 is provided; any other id or
        /// version gets null.
        /// </summary>
        public object GetService(string serviceId, int serviceVersion) => serviceId == "revit.ui-controlled-application" && serviceVersion == 1 ? startup : null;
        public IZentanorBusyLeaseV1 AcquireBusyLease(string moduleId, string activity) => throw new NotSupportedException();
        /// <summary>
        /// Since no leases are reported, a Busy answer from PrepareStop comes from the module
        /// itself.
        /// </summary>
        public int GetOutstandingLeaseCount(string moduleId) => 0;
        /// <summary>
        /// Nothing persists through this host, so module state moves only through ExportState and
        /// ImportState.
        /// </summary>
        public byte[] ReadSessionState(string moduleId, string stateKey) => null;
        public void WriteSessionState(string moduleId, string stateKey, byte[] value) { }
        public void DeleteSessionState(string moduleId, string stateKey) { }
        public void Report(string moduleId, string eventName, string detail) { }
    }
}
