/*
 * Drives the production batches tool against an in-memory Revit model of five facade panels. The
 * end-to-end tests run the command the way the wrapper does, script its window and dialogs, and
 * then read back what was stored in the model or the preferences file. The later tests exercise
 * the same rules directly: membership scans, import comparison, code scans, code part rendering,
 * type codes and number formats. Each test builds its own model through Project or Host.Open, so
 * no state is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using RevitHost;
using TestSupport;
using Xunit;
using Zalnetra.JalveLio.ProductionBatches;

namespace ProductionBatches.Tests
{
    public class ProductionBatchesTests
    {
        /// <summary>
        /// Shared by the BATCH parameter definition and by every panel's BATCH value, so the
        /// membership key is read as "I:" followed by this GUID.
        /// </summary>
        private const string BatchGuid = "4f0c6a52-9d1e-4b3a-8c55-1a2b3c4d5e01";

        /// <summary>Generic model panels 101-105: batch number (shared), class, width in feet, right corner.</summary>
        private static string Model(params object[][] pieces) => @"{ ""Title"": ""Facade panels"", ""ActiveViewId"": 1, ""Elements"": [
    { ""$type"": ""ViewPlan"", ""Id"": 1, ""Name"": ""Level 1"" },
    { ""$type"": ""SharedParameterElement"", ""Id"": 5, ""Name"": ""BATCH"", ""Guid"": """ + BatchGuid + @""", ""IsInstance"": true, ""BoundCategories"": [""OST_GenericModel""] },
    { ""$type"": ""FamilySymbol"", ""Id"": 10, ""Name"": ""Panel"", ""Category"": ""OST_GenericModel"" }"
            + string.Concat(pieces.Select(p => @",
    { ""$type"": ""FamilyInstance"", ""Id"": " + p[0] + @", ""TypeId"": 10, ""Category"": ""OST_GenericModel"", ""Parameters"": [
      { ""Name"": ""BATCH"", ""StorageType"": ""String"", ""Value"": """ + p[1] + @""", ""Guid"": """ + BatchGuid + @""" },
      { ""Name"": ""PANEL TYPE"", ""StorageType"": ""String"", ""Value"": """" },
      { ""Name"": ""PANEL DATA CODE"", ""StorageType"": ""String"", ""Value"": """" },
      { ""Name"": ""PANEL CLASS"", ""StorageType"": ""String"", ""Value"": """ + p[2] + @""" },
      { ""Name"": ""PANEL WIDTH"", ""StorageType"": ""Double"", ""Value"": " + ((double)p[3]).ToString(CultureInfo.InvariantCulture) + @", ""Spec"": ""autodesk.spec.aec:length-2.0.0"" },
      { ""Name"": ""R_CORNER"", ""StorageType"": ""Integer"", ""Value"": " + p[4] + @", ""Spec"": ""autodesk.spec:spec.bool-1.0.0"" } ] }")) + " ] }";

        /// <summary>
        /// Each row gives the id, batch, class, width in feet and right-corner flag. Panels 101 to
        /// 103 form B1 and 104 forms B2. Panel 105 has an empty batch, so it belongs to no batch.
        /// </summary>
        private static readonly object[][] Panels =
        {
            new object[] { 101, "B1", "A", 1.0, 0 }, new object[] { 102, "B1", "A", 1.0, 0 }, new object[] { 103, "B1", "A", 1.5, 1 },
            new object[] { 104, "B2", "B", 2.0, 0 }, new object[] { 105, "", "A", 1.0, 0 }
        };

        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;
        private static Element Piece(Document doc, int id) => doc.GetElement(new ElementId(id));
        /// <summary>
        /// Builds every field from panel 101's parameter, so the key matches what the scans read
        /// from any panel. The label appends " [Instance]", the form shown in the pickers.
        /// </summary>
        private static BatchField Field(Document doc, string name) => new BatchField(BatchScan.ParameterKey(Piece(doc, 101).LookupParameter(name), false), name + " [Instance]");

        /// <summary>The settings a user saves in the settings panel: BATCH numbers the batches, pieces grouped by class, width shown.</summary>
        private static BatchSettings Settings(Document doc) => new BatchSettings
        {
            Membership = Field(doc, "BATCH"), Group = Field(doc, "PANEL CLASS"), Columns = new[] { Field(doc, "PANEL WIDTH") }
        };

        /// <summary>A configured project whose register holds the given batches.</summary>
        private static UIApplication Project(object[][] pieces, params string[] batches)
        {
            // Stores the settings in the project's preferences file first, so the tool opens
            // already configured instead of asking which parameter holds the batch.
            UIApplication ui = Host.Open(Model(pieces));
            Document doc = Doc(ui);
            BatchPreferences.Load(RevitBatchStore.PreferencesFile(doc)).StoreSettings(RevitBatchStore.PreferencesFile(doc), Settings(doc));
            BatchRegister book = RevitBatchStore.Read(doc);
            // Adds every requested batch with a fixed date of 1 May 2024. The register is saved
            // only when there is at least one batch, so a call without batches leaves the model's
            // register untouched.
            foreach (string number in batches) book.AddOrEdit(0, number, new DateTime(2024, 5, 1));
            if (batches.Length > 0) RevitBatchStore.Save(doc, book);
            return ui;
        }

        /// <summary>Runs the tool as wrapper 011 does (a fresh command) and keeps Revit idling until its window closes.</summary>
        private static List<string> Run(UIApplication ui, params object[] steps)
        {
            string message = null;
            // The command must return Succeeded. The step scripts are passed to Host.RunModeless,
            // which keeps Revit idling until the tool's window closes.
            return Host.RunModeless(ui, () => Assert.Equal(Result.Succeeded, new ProductionBatchesCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet())), steps);
        }

        private static ProductionBatch Stored(UIApplication ui, string number) => RevitBatchStore.Read(Doc(ui)).Batches.Single(b => b.Number == number);

        [Fact]
        public void SettingsPanelSavesCategoryFieldsAndFormatsForTheProject()
        {
            UIApplication ui = Host.Open(Model(Panels));
            // The first script drives the main window through the settings panel. The second
            // script answers the column format dialog with one decimal place and trailing zeros
            // hidden, which the last assertion reads back.
            List<string> shown = Run(ui, "wait=Choose the batch;BatchParameterPicker[1]=BATCH [Instance];BatchParameterPicker[2]=PANEL CLASS [Instance];"
                + "ListBox[1]=PANEL WIDTH [Instance];click=Add Column;click=Format Column;click=Save Settings;wait=Use New Batch;close",
                "TextBox[1]=1;ComboBox[1]=Hide;click=Apply");

            BatchSettings saved = BatchPreferences.Load(RevitBatchStore.PreferencesFile(Doc(ui))).Settings;
            Assert.Equal("-2000151", saved.Category);
            Assert.Equal(new[] { "BATCH [Instance]", "PANEL CLASS [Instance]", "PANEL WIDTH [Instance]" }, new[] { saved.Membership.Label, saved.Group.Label, saved.Columns.Single().Label });
            // A shared parameter is keyed by its GUID with an "I:" prefix, not by its name.
            Assert.Equal("I:" + BatchGuid, saved.Membership.Key);
            BatchNumericFormat format = saved.ColumnFormats[saved.Columns[0].Key];
            Assert.True(format.DecimalPlaces == 1 && format.HideTrailingZeros);
        }

        [Fact]
        public void SettingsSavedWhileThePreferenceFileIsHeldKeepTheOtherPreferences()
        {
            UIApplication ui = Project(Panels);
            string file = RevitBatchStore.PreferencesFile(Doc(ui));
            string[] names = { "BATCH", "PANEL CLASS", "PANEL WIDTH" };
            BatchPreferences.Load(file).StoreCatalog(file, "-2000151", names.Select(n => Field(Doc(ui), n)).ToArray());
            // Before the file is locked, its catalog entry was written by StoreCatalog. After the
            // locked save fails and is retried, that entry must survive alongside the new
            // settings.
            Run(ui, (Action<Form>)(form =>
            {
                FormScript.Apply(form, "wait=New Batch;click=Settings;wait=Save Settings");
                // Another Revit session has the file open for a moment.
                using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    FormScript.Apply(form, "click=Save Settings");
                    // Waits up to ten seconds for the window to show the file's name, which is the
                    // visible sign that this save was refused.
                    Host.Until(form, Path.GetFileName(file), 10);
                }
                // Once the handle is closed, the same save succeeds.
                FormScript.Apply(form, "click=Save Settings;wait=New Batch;close");
            }));

            BatchPreferences saved = BatchPreferences.Load(file);
            Assert.Equal("BATCH [Instance]", saved.Settings.Membership.Label);
            Assert.Equal(names.Select(n => n + " [Instance]"), saved.Catalogs["-2000151"].Select(f => f.Label));
        }

        [Fact]
        public void NewAndEditedBatchesAreStoredInTheModel()
        {
            UIApplication ui = Project(Panels);
            Run(ui, "wait=New Batch;click=New Batch;wait=New Batch;click=ProductionBatchTable@1,3;click=Edit Batch;wait=New Batch;show;close",
                "number=B1;date=2024-05-01;click=Save", "date=2024-06-01;click=Save");

            // The table row shows the edited date, 2024-06-01, and three pieces, which are B1's
            // panels 101 to 103.
            Assert.Contains("1 / ▸  B1 / 2024-06-01 / 3", Host.Closed.Last());
            ProductionBatch batch = Stored(ui, "B1");
            Assert.Equal(new DateTime(2024, 6, 1), batch.Date);
            // The new batch and the edit each add one "Production Batches" undo entry.
            Assert.Equal(new[] { "Production Batches", "Production Batches" }, Doc(ui).UndoHistory);
        }

        [Fact]
        public void IssuingRecordsTheCurrentPiecesInTheModel()
        {
            UIApplication ui = Project(Panels, "B1");
            Run(ui, "wait=New Batch;click=ProductionBatchTable@1,5;wait=New Batch;close");

            Assert.Contains("Issued list recorded in the project.", Host.Closed.Last());
            ProductionBatch batch = Stored(ui, "B1");
            Assert.True(batch.Issued);
            // Only 101 to 103 are recorded. Panel 104 is in B2, and 105 has no batch.
            Assert.Equal(new[] { "101", "102", "103" }, batch.Issue.Pieces.Select(p => p.ElementId));
            // String values are stored with an "s:" prefix, so class A is recorded as "s:A".
            Assert.Equal("s:A", batch.Issue.Pieces[0].Get(Field(Doc(ui), "PANEL CLASS").Key).Key);
        }

        [Fact]
        public void SelectInRevitSelectsTheBatchPieces()
        {
            UIApplication ui = Project(Panels, "B1", "B2");
            Run(ui, "wait=New Batch;rclick=ProductionBatchTable@1,2;click=Select in Revit;wait=selected in Revit;close");

            // The context menu opened on B1's row selects exactly that batch's three panels, even
            // though B2 also exists.
            Assert.Equal(new long[] { 101, 102, 103 }, ui.ActiveUIDocument.Selection.GetElementIds().Select(i => i.Value));
        }

        [Fact]
        public void ExportedBatchInfoIsComparedWithTheCurrentModelAndRecordedOnImport()
        {
            string file = Path.Combine(Host.Folder, Guid.NewGuid().ToString("N") + ".prcbatch");
            UIApplication source = Project(Panels, "B1");
            Run(source, "wait=New Batch;click=Export Batch Info;wait=Exported batch B1 · 3 pieces.;close", "number=B1;click=Choose File", "ComboBox[2]=" + file + ";click=Save");

            // The same project later: 102 moved to B2, 103 widened, 105 added to B1.
            UIApplication current = Project(new[]
            {
                Panels[0], new object[] { 102, "B2", "A", 1.0, 0 }, new object[] { 103, "B1", "A", 1.6, 1 }, Panels[3], new object[] { 105, "B1", "A", 1.0, 0 }
            });
            var rows = new List<string>();
            Run(current, "wait=New Batch;click=Import Batch Info;wait=updated;close", "ComboBox[2]=" + file + ";click=Open", (Action<Form>)(form =>
            {
                rows.AddRange(((DataGridView)FormScript.Find(form, "grid")).Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + " " + r.Cells[1].Value + " " + r.Cells[2].Value));
                FormScript.Apply(form, "click=Update Issued Batch Info");
            }));

            // Each row is the status, the issued id and the current id. 102 moved to B2, so it is
            // kept for review with no current id. 103 went from 1.5 to 1.6 feet, so it is
            // Modified. 105 joined B1 after the export, so it is New with no issued id.
            Assert.Equal(new[] { "Matching 101 101", "Review 102 ", "Modified 103 103", "New  105" }, rows);
            ProductionBatch batch = Stored(current, "B1");
            Assert.True(batch.Issued);
            // The recorded issue is the exported list (101, 102, 103), not the current members
            // (101, 103, 105).
            Assert.Equal(new[] { "101", "102", "103" }, batch.Issue.Pieces.Select(p => p.ElementId));
        }

        [Fact]
        public void CodingWritesTheCodesIntoTheOutputParameters()
        {
            UIApplication ui = Project(Panels, "B1");
            Run(ui, "wait=New Batch;click=ProductionBatchTable@1,2;click=Code Pieces;wait=Codes written;close",
                "click=Edit Part;click=Preview Codes", "TextBox[4]=A=PA;click=Done", "click=Apply Ready Codes");

            Document doc = Doc(ui);
            string[] data = new[] { 101, 102, 103, 104 }.Select(id => Piece(doc, id).LookupParameter("PANEL DATA CODE").AsString()).ToArray();
            string[] type = new[] { 101, 102, 103, 104 }.Select(id => Piece(doc, id).LookupParameter("PANEL TYPE").AsString()).ToArray();
            // The class maps A to PA, and the width in feet is written in millimetres in the
            // "0000.0" form. So 1.0 ft becomes 304.8 mm and "0304.8", and 1.5 ft becomes "0457.2".
            // Panel 104 is in B2 and stays empty.
            Assert.Equal(new[] { "PA-0304.8", "PA-0304.8", "PA-0457.2", "" }, data);
            Assert.Equal(type[0], type[1]);
            // Panels 101 and 102 share one five-digit type code because they have the same
            // specification. Panel 103's right corner adds "-R".
            Assert.Matches(@"^\d{5}$", type[0]);
            Assert.Matches(@"^\d{5}-R$", type[2]);
            Assert.Equal(2, RevitBatchCoding.Read(RevitBatchCoding.Revision(RevitBatchStore.FindRegister(doc))).Length);
        }

        // The rules the jobs rest on.

        private static BatchScan Membership(Document doc, params string[] batches)
            => new BatchScan(doc, Settings(doc), batches.Select(n => new ProductionBatch { Number = n }), false);

        [Fact]
        public void ScansReadMembershipThenLookUpIssuedPiecesOutsideTheBatch()
        {
            Document doc = Doc(Project(Panels));
            // B9 has no members, so it never appears among the scanned pieces. The status counts
            // all five panels read.
            BatchScan scan = Membership(doc, "B1", "B9");
            while (!scan.Step(doc)) { }
            Assert.Equal(new[] { "B1" }, scan.Pieces.Keys);
            Assert.Equal("Reading batch membership · 5 / 5 elements", scan.Status);

            // An issue of 101 and 104: 104 is outside B1 now, and 999 is gone.
            BatchPiece Issued(string id) => new BatchPiece(id, "", new Dictionary<string, BatchValue>());
            // The issue lists 101, which is still in B1, 104, which now sits in B2, and "999",
            // which matches no element.
            var file = new BatchInfo("Facade panels", "", new BatchIssue { Number = "B1", Settings = Settings(doc), Pieces = new[] { Issued(Piece(doc, 101).UniqueId), Issued(Piece(doc, 104).UniqueId), Issued("999") } }, new BatchField[0], null);
            var import = new ImportBatchScan(doc, Settings(doc), file, new BatchField[0]);
            while (import.Current == null) Assert.False(import.Step(doc));
            // Only 104 and 999 are outside B1's current members, so the lookup phase has two
            // identities to check.
            Assert.Equal("Checking issued identities · 0 / 2", import.Status);
            while (!import.Step(doc)) { }
            // Only 104 is reported, because 999 no longer resolves to an element. Current still
            // holds B1's three present panels.
            Assert.Equal(new[] { Piece(doc, 104).UniqueId }, import.OutsideBatch);
            Assert.Equal(3, import.Current.Length);
        }

        [Fact]
        public void CodeScanGroupsPiecesBySpecificationAndReportsProblems()
        {
            Document doc = Doc(Project(Panels));
            var template = new CodingTemplate
            {
                DataCode = Field(doc, "PANEL DATA CODE"), TypeCode = Field(doc, "PANEL TYPE"),
                Parts = new[] { new CodePart { Source = Field(doc, "PANEL WIDTH"), Value = CodeValue.Number, Unit = CodeUnit.Millimeters } }
            };
            string Id(int id) => Piece(doc, id).UniqueId;
            // Panel 104 is passed as already issued, and "gone" matches no element. Both become
            // problem rows instead of being grouped.
            var scan = new CodeScan(template, new[] { Id(101), Id(102), Id(103), Id(104), "gone" }, new HashSet<string> { Id(104) });
            while (!scan.Step(doc)) { }

            // The spec rows come first with their piece counts: 101 and 102 give 304.8, and 103
            // gives 457.2. The problem rows follow in input order with an empty spec.
            Assert.Equal(new[] { "0304.8: 2", "0457.2: 1", ": This piece is present in a previous issued batch.", ": This piece is no longer in the model." },
                scan.Rows.Select(r => (r.Spec == null ? "" : r.Spec.Data) + ": " + (r.Spec == null ? r.Status : r.PieceIds.Count.ToString())));
            // An output that is no editable instance text parameter makes the piece a problem row.
            template.DataCode = Field(doc, "PANEL WIDTH");
            var refused = new CodeScan(template, new[] { Id(101) }, new HashSet<string>());
            while (!refused.Step(doc)) { }
            Assert.Equal("PANEL WIDTH [Instance] is not an editable instance text parameter on this piece.", refused.Rows.Single().Status);
        }

        /// <summary>
        /// Gives a piece a single value under key "I:1" with an "n:" value key. A null width gives
        /// the piece no values at all.
        /// </summary>
        private static BatchPiece Values(string id, string width) => new BatchPiece(id, id,
            width == null ? new Dictionary<string, BatchValue>() : new Dictionary<string, BatchValue> { { "I:1", new BatchValue(width, "n:" + width) } });

        [Theory]
        [InlineData("1", "1", true, "Matching")]
        [InlineData("1", "2", true, "Modified")]
        [InlineData("1", "1", false, "Review")]      // the field cannot be read in this model
        [InlineData(null, null, true, "Review")]     // nothing to compare
        public void IssuedAndCurrentPiecesCompareByTheRecordedFields(string issued, string current, bool available, string status)
        {
            var width = new BatchField("I:1", "Width");
            var file = new BatchInfo("A", "project", new BatchIssue { Number = "B1", Pieces = new[] { Values("p", issued) } }, new[] { width }, null);
            // The last set lists the field keys that can be read in the current model. Leaving
            // "I:1" out means the width cannot be compared.
            var report = new BatchInfoReport(file, "project", new[] { Values("p", current) }, new HashSet<string>(), new HashSet<string>(available ? new[] { "I:1" } : new string[0]), null);
            Assert.Equal(status, report.Rows.Single().Status.ToString());
        }

        [Theory]
        [InlineData("project", "Missing,New")]
        [InlineData("elsewhere", "Review,Review")]   // no shared identity: nothing can be called missing or new
        public void UnmatchedPiecesAreMissingOrNewOnlyInTheSameProject(string identity, string statuses)
        {
            var file = new BatchInfo("A", "project", new BatchIssue { Number = "B1", Pieces = new[] { Values("old", "1") } }, new BatchField[0], null);
            // The second argument is the current project's identity. Only when it equals the
            // file's "project" can an unmatched issued piece be Missing and an unmatched current
            // piece New.
            var report = new BatchInfoReport(file, identity, new[] { Values("new", "1") }, new HashSet<string>(), new HashSet<string>(), null);
            Assert.Equal(statuses, string.Join(",", report.Rows.Select(r => r.Status)));
        }

        [Theory]
        [InlineData("Number", "Millimeters", "0000.0", 1.0, "0304.8")]
        [InlineData("Number", "Inches", "0", 1.5, "18")]
        [InlineData("Number", "None", "0.00", 2.5, "2.50")]
        [InlineData("Edge", "None", "", 1.0, "R")]
        [InlineData("Edge", "None", "", 0.0, "")]
        public void CodePartsRenderTheirValue(string value, string unit, string pattern, double number, string expected)
        {
            // The Literal "R" is given only to Edge parts. The Edge cases show it is rendered only
            // when the number is nonzero: 1.0 gives "R" and 0.0 gives "".
            var part = new CodePart { Source = new BatchField("I:1", "Width"), Value = (CodeValue)Enum.Parse(typeof(CodeValue), value), Unit = (CodeUnit)Enum.Parse(typeof(CodeUnit), unit), NumberFormat = pattern, Literal = value == "Edge" ? "R" : "" };
            // IsLength is set, so a length of 1.5 ft becomes 18 inches, and 1.0 ft becomes 304.8
            // mm in the "0000.0" form, "0304.8".
            Assert.Equal(expected, part.Render(f => new CodeInput { Number = number, IsLength = true }));
        }

        [Fact]
        public void CodePartsRefuseWhatTheyCannotRender()
        {
            var source = new BatchField("I:1", "Class");
            // The map takes one entry per line, and spaces around "=" are ignored, so "B = PB"
            // maps B to PB.
            var mapped = new CodePart { Source = source, Map = "A=PA\nB = PB" };
            Assert.Equal("PB", mapped.Render(f => new CodeInput { Text = "B" }));
            Assert.Equal("No mapped code for Class = C.", Assert.Throws<InvalidOperationException>(() => mapped.Render(f => new CodeInput { Text = "C" })).Message);
            var length = new CodePart { Source = source, Value = CodeValue.Number, Unit = CodeUnit.Millimeters };
            // Millimetres asked of an input that is not marked as a length cannot be converted, so
            // Render throws.
            Assert.Throws<InvalidOperationException>(() => length.Render(f => new CodeInput { Number = 2 }));
            // A groove depth whose switch is off is 0 even without a value.
            var depth = new CodePart { Source = source, Value = CodeValue.Number, NumberFormat = "0", ZeroWhenOff = new BatchField("I:2", "Groove"), Literal = "G" };
            // The source field has no value (the lambda returns null for "I:1"), but the switch
            // field "I:2" is 0. The part therefore renders its literal followed by 0.
            Assert.Equal("G0", depth.Render(f => f.Key == "I:2" ? new CodeInput { Number = 0 } : null));
        }

        [Fact]
        public void TypeCodesJoinPrefixShortHashAndEdges()
        {
            var spec = new CodeSpec("M1-A", "RL", "M1", "A", "fingerprint");
            // The type code joins the "M1" prefix, a five-digit short hash and the "RL" edges. The
            // second argument to Type changes the hash, while the fifth constructor argument does
            // not enter it.
            Assert.Matches(@"^M1-\d{5}-RL$", spec.Type(5, ""));
            Assert.NotEqual(spec.Type(5, ""), spec.Type(5, "2"));
            Assert.Equal(spec.Type(5, ""), new CodeSpec("M1-A", "RL", "M1", "A", "other").Type(5, ""));
        }

        [Theory]
        [InlineData("1,250.500 mm", 1, false, "1,250.5 mm")]
        [InlineData("2.000", null, true, "2")]
        [InlineData("1.25", 0, false, "1")]
        [InlineData("12 mm", 2, false, "12 mm")]
        public void NumericColumnFormatsShortenDisplayedValues(string text, int? places, bool hideZeros, string expected)
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Parsing and output are pinned to the invariant culture so the separators in the
            // examples hold on any machine. The finally block restores the caller's culture.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // A format only shortens values. "1,250.500 mm" keeps one place, "1.25" rounds to "1"
            // at zero places, and "12 mm" is not padded to two places.
            try { Assert.Equal(expected, new BatchNumericFormat(places, hideZeros).Display(new BatchValue(text, "n:" + text, 1))); }
            finally { CultureInfo.CurrentCulture = culture; }
        }
    }
}
