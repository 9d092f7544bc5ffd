/*
 * Tests the zoom-selection command and the adapter that saves and restores its zoom history. A
 * model holding one plan view and three located instances is opened with a chosen selection, the
 * command is run, and Corners reads back the zoom rectangle of the first open view as "x,y" pairs.
 * Payload writes the history format by hand: a schema byte, an Int32 document count, then for each
 * document an Int32-length-prefixed UTF-8 token, an Int32 id count and the ids in the same form.
 * The tests cover zooming, re-zooming the last selection when nothing is selected, reload through
 * export and import, closed documents, and rejection of foreign, malformed, oversized or trailing
 * payloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath;
using TestSupport;
using Wrappers.Tests;
using Xunit;
using Zalnetra.QuasaLin.Modules;
using Zalnetra.QuasaLin.SeparatedModule;

namespace ZoomSelection.Tests
{
    public class ZoomSelectionTests
    {
        // Plan 10 with chairs 201 (2, 3) and 202 (8, 5) and desk 203 (20, 20).
        private const string Model = @"{ ""ActiveViewId"": 10, ""Selection"": [SELECTION], ""Elements"": [
  { ""$type"": ""ViewPlan"", ""Id"": 10, ""Name"": ""Level 1"" },
  { ""$type"": ""FamilyInstance"", ""Id"": 201, ""Name"": ""Chair"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [2, 3, 0] } },
  { ""$type"": ""FamilyInstance"", ""Id"": 202, ""Name"": ""Chair"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [8, 5, 0] } },
  { ""$type"": ""FamilyInstance"", ""Id"": 203, ""Name"": ""Desk"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [20, 20, 0] } } ] }";

        /// <summary>
        /// Replaces the SELECTION placeholder inside the JSON array, so "201, 202" becomes the
        /// starting selection.
        /// </summary>
        private static UIApplication Open(string selection) => Host.Open(Model.Replace("SELECTION", selection));

        private static Result Zoom(UIApplication ui)
        {
            string message = "";
            // A new command on every call, so any history it falls back to lives outside the
            // command instance.
            return new ZoomSelectionCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet());
        }

        /// <summary>
        /// The two corners are the minimum and maximum points; for chairs 201 and 202 this gives
        /// "2,3 8,5".
        /// </summary>
        private static string Corners(UIApplication ui) => string.Join(" ", ui.ActiveUIDocument.GetOpenUIViews()[0].GetZoomCorners().Select(p => p.X + "," + p.Y));
        private static void Select(UIApplication ui, params long[] ids) => ui.ActiveUIDocument.Selection.SetElementIds(ids.Select(i => new ElementId(i)).ToList());

        private static void Reload(TestModuleHost host, ZentanorModuleStateEnvelope state)
        {
            // The state is imported before Start, in the order a reload uses.
            ZentanorSeparatedToolModule module = new ZentanorSeparatedToolModule();
            module.ImportState(state);
            module.Start(host);
        }

        /// <summary>A payload as the adapter writes it: schema 1, then per document a token and its ids.</summary>
        private static byte[] Payload(params string[][] rows)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // Schema byte 1.
                writer.Write((byte)1);
                // Document count as a four-byte Int32; Payload() with no rows is just the schema
                // byte and a zero count.
                writer.Write(rows.Length);
                foreach (string[] row in rows)
                {
                    // The first entry of a row is the document token, written with an explicit
                    // Int32 byte length rather than BinaryWriter's own string prefix.
                    foreach (string text in row.Take(1)) { writer.Write(Encoding.UTF8.GetByteCount(text)); writer.Write(Encoding.UTF8.GetBytes(text)); }
                    // Every entry after the token is an element id, so the count is the row length
                    // minus one.
                    writer.Write(row.Length - 1);
                    foreach (string text in row.Skip(1)) { writer.Write(Encoding.UTF8.GetByteCount(text)); writer.Write(Encoding.UTF8.GetBytes(text)); }
                }
                return stream.ToArray();
            }
        }

        [Fact]
        public void TheActiveViewIsZoomedToTheSelection()
        {
            UIApplication ui = Open("201, 202");
            Assert.Equal(Result.Succeeded, Zoom(ui));
            // The desk at 20,20 is not selected, so it stays outside the rectangle.
            Assert.Equal("2,3 8,5", Corners(ui));
        }

        [Fact]
        public void WithNothingSelectedTheLastSelectionIsZoomedToAgainAlsoAfterAModuleReload()
        {
            UIApplication ui = Open("202, 203");
            TestModuleHost host = new TestModuleHost(ui, 2026);
            ZentanorSeparatedToolModule module = new ZentanorSeparatedToolModule();
            module.Start(host);
            Zoom(ui);
            Select(ui, 201);
            Zoom(ui);
            Select(ui);
            Assert.Equal(Result.Succeeded, Zoom(ui));
            // The empty selection falls back to the last one, chair 201 alone, giving a zero-size
            // rectangle at 2,3.
            Assert.Equal("2,3 2,3", Corners(ui));

            // A reload: the module exports the history, the new load starts with none and imports it.
            ZentanorModuleStateEnvelope state = module.ExportState();
            byte[] history = state.Payload;
            // An empty history is swapped in first, so the reload that follows has nothing to fall
            // back to and the zoom is Cancelled.
            state.Payload = Payload();
            Reload(host, state);
            Assert.Equal(Result.Cancelled, Zoom(ui));
            // Restoring the exported bytes brings chair 201 back as the last selection.
            state.Payload = history;
            Reload(host, state);
            Assert.Equal(Result.Succeeded, Zoom(ui));
            Assert.Equal("2,3 2,3", Corners(ui));

            // Elements deleted since are left out; with none left there is nothing to zoom to.
            using (Transaction t = new Transaction(ui.ActiveUIDocument.Document, "Delete")) { t.Start(); ui.ActiveUIDocument.Document.Delete(new ElementId(201)); t.Commit(); }
            // Chair 201 was the only id remembered, so after its deletion nothing is left and the
            // zoom is Cancelled.
            Assert.Equal(Result.Cancelled, Zoom(ui));
        }

        [Fact]
        public void AStateOfAnotherModuleOrAMalformedPayloadIsRefused()
        {
            ZentanorModuleStateEnvelope state = new ZentanorModuleStateEnvelope { ModuleId = "model-check", SchemaVersion = 1, Scope = "process-session", Payload = Payload() };
            // A foreign ModuleId is rejected as unsupported before the payload is read.
            Assert.Equal("The module state envelope is unsupported.", Assert.Throws<InvalidOperationException>(() => new ZentanorSeparatedToolModule().ImportState(state)).Message);
            state.ModuleId = "zoom-selection";
            // With the right id, an empty element identity makes the payload itself fail.
            state.Payload = Payload(new[] { "d", "" });
            Assert.Throws<InvalidDataException>(() => new ZentanorSeparatedToolModule().ImportState(state));
        }

        [Fact]
        public void ClosedDocumentsAreLeftOutOfTheExportAndANoLongerOpenOneFailsTheImportWhole()
        {
            UIApplication first = Open("201"), second = Open("202");
            TestModuleHost host = new TestModuleHost(first, 2026);
            // Starts both documents from an empty history.
            ZentanorZoomHistoryStateAdapter.Apply(Payload(), host);
            Zoom(first);
            Zoom(second);
            string closed = host.GetOrCreateToken(first.ActiveUIDocument.Document), open = host.GetOrCreateToken(second.ActiveUIDocument.Document);
            first.ActiveUIDocument.Document.Close(false);
            // The closed document is dropped and the open one is exported with the UniqueId of
            // chair 202, not its numeric id.
            Assert.Equal(Payload(new[] { open, second.ActiveUIDocument.Document.GetElement(new ElementId(202)).UniqueId }), ZentanorZoomHistoryStateAdapter.Export(host));

            // One still-open document does not save the import: the unavailable one fails it
            // whole.
            InvalidDataException refused = Assert.Throws<InvalidDataException>(() => ZentanorZoomHistoryStateAdapter.Apply(Payload(new[] { open }, new[] { closed, "x" }), host));
            Assert.Equal("Zoom history document is no longer available.", refused.Message);
            Select(second);
            // With the selection cleared, the zoom still succeeds, so the refused import left the
            // existing history in place.
            Assert.Equal(Result.Succeeded, Zoom(second));
        }

        [Fact]
        public void APayloadOutOfBoundsRepeatedOrTrailingIsRefused()
        {
            // 129 documents is over the allowed count.
            Assert.Equal("Invalid Zoom document count.", Assert.Throws<InvalidDataException>(() => ZentanorZoomHistoryStateAdapter.Validate(Payload(Enumerable.Range(0, 129).Select(i => new[] { "d" + i }).ToArray()))).Message);
            // 4097 ids under one document is over the allowed count.
            Assert.Equal("Invalid Zoom identity count.", Assert.Throws<InvalidDataException>(() => ZentanorZoomHistoryStateAdapter.Validate(Payload(new[] { "d" }.Concat(Enumerable.Range(0, 4097).Select(i => "e" + i)).ToArray()))).Message);
            // Token "d" appears twice.
            Assert.Equal("Zoom history token is invalid or duplicated.", Assert.Throws<InvalidDataException>(() => ZentanorZoomHistoryStateAdapter.Validate(Payload(new[] { "d", "e" }, new[] { "d", "f" }))).Message);
            Assert.Equal("Zoom element identity is empty.", Assert.Throws<InvalidDataException>(() => ZentanorZoomHistoryStateAdapter.Validate(Payload(new[] { "d", "" }))).Message);
            // A valid empty payload followed by one extra zero byte.
            Assert.Equal("Zoom history contains trailing data.", Assert.Throws<InvalidDataException>(() => ZentanorZoomHistoryStateAdapter.Validate(Payload().Concat(new byte[] { 0 }).ToArray())).Message);
        }
    }
}
