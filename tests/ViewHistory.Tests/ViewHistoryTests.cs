/*
 * Checks the back and next view history: each activation of a view is recorded, NavigateFromScript
 * moves through the record, and the two ribbon buttons bound by direction are enabled only when a
 * move that way exists. The history belongs to the process, so the constructor, run before every
 * test, opens a fresh model, imports an empty session, attaches the application and binds -1 to
 * Back and +1 to Next. A session exports as bytes, with each host object swapped for a token from
 * the caller, and imports with the reverse mapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TestSupport;
using Xunit;
using Zalnetra.ViewHistoryNavigation;

namespace ViewHistory.Tests
{
    public class ViewHistoryTests
    {
        // Views 10-14; 10 is active when the model opens.
        private const string Model = @"{ ""ActiveViewId"": 10, ""Elements"": [
  { ""$type"": ""ViewPlan"", ""Id"": 10, ""Name"": ""Level 1"" }, { ""$type"": ""ViewPlan"", ""Id"": 11, ""Name"": ""Level 2"" },
  { ""$type"": ""ViewPlan"", ""Id"": 12, ""Name"": ""Level 3"" }, { ""$type"": ""ViewPlan"", ""Id"": 13, ""Name"": ""Roof"" },
  { ""$type"": ""ViewSheet"", ""Id"": 14, ""Name"": ""Plans"" } ] }";

        /// <summary>
        /// The bytes a session with no entries exports, as the closed-document test checks;
        /// importing them clears the history.
        /// </summary>
        private static readonly byte[] Empty = { 1, 0, 0, 0, 0 };
        private readonly UIApplication ui;
        private readonly RibbonItem back, next;

        public ViewHistoryTests()
        {
            ui = Host.Open(Model);
            // Each test starts from an empty session (the history is the process's).
            ViewHistoryApplication.ImportSession(Empty, t => null);
            ViewHistoryApplication.StartAttached(new UIControlledApplication(ui));
            ui.CreateRibbonTab("ZENTANOR");
            RibbonPanel panel = ui.CreateRibbonPanel("ZENTANOR", "Views");
            back = panel.AddItem(new PushButtonData("back", "Back", "wrapper.dll", "ZentanorToolCommand0"));
            next = panel.AddItem(new PushButtonData("next", "Next", "wrapper.dll", "ZentanorToolCommand1"));
            ViewHistoryApplication.BindDirection(-1, back);
            ViewHistoryApplication.BindDirection(1, next);
        }

        private Document Doc => ui.ActiveUIDocument.Document;
        private long Active => Doc.ActiveView.Id.Value;
        private void Activate(params long[] ids) { foreach (long id in ids) ui.ActiveUIDocument.ActiveView = (View)Doc.GetElement(new ElementId(id)); }
        /// <summary>
        /// Moves once in the given direction and returns the view then active.
        /// </summary>
        private long Go(int direction) { ViewHistoryApplication.NavigateFromScript(ui, direction); return Active; }

        [Fact]
        public void BackAndNextMoveThroughTheViewsActivatedBeforeAndTheButtonsFollow()
        {
            Assert.False(back.Enabled);
            Activate(11, 12);
            Assert.True(back.Enabled);
            Assert.False(next.Enabled);

            // The history is 10, 11, 12: Back gives 11, then 10, and at the oldest entry a further
            // Back leaves 10 active.
            Assert.Equal(11, Go(-1));
            Assert.Equal(10, Go(-1));
            Assert.False(back.Enabled);
            Assert.Equal(10, Go(-1));
            Assert.Equal(11, Go(1));
            Assert.Equal(12, Go(1));
            Assert.Equal(12, Go(1));
            // No navigation may still be pending once the moves are done.
            Assert.True(ViewHistoryApplication.IsQuiescent());
        }

        [Fact]
        public void TheSessionCarriesAcrossAModuleReloadAsHostTokens()
        {
            Activate(11, 12);
            Go(-1);
            List<object> objects = new List<object>();
            // Each exported object gets the token "t" plus its position in objects, which the
            // import below turns back into the object.
            byte[] session = ViewHistoryApplication.ExportSession(o => { objects.Add(o); return "t" + (objects.Count - 1); });
            ViewHistoryApplication.StopInApiContext();

            // With the history cleared Back has nowhere to go, so 11, the view reached before the
            // export, stays active.
            ViewHistoryApplication.ImportSession(Empty, t => null);
            Assert.Equal(11, Go(-1));
            // The saved session restores both the entries and the position at 11, so Back reaches
            // 10 and Next returns through 11 to 12.
            ViewHistoryApplication.ImportSession(session, t => objects[int.Parse(t.Substring(1))]);
            Assert.Equal(10, Go(-1));
            Assert.Equal(11, Go(1));
            Assert.Equal(12, Go(1));
        }

        [Fact]
        public void AViewAgainInARowIsKeptOnceAndAViewActivatedAfterGoingBackDropsTheViewsAhead()
        {
            // 11 twice in a row is kept once, so one Back from 12 reaches 11; activating 13 there
            // drops 12, leaving 10, 11, 13 with nothing ahead.
            Activate(11, 11, 12);
            Assert.Equal(11, Go(-1));
            Activate(13);
            Assert.Equal(13, Go(1));
            Assert.Equal(11, Go(-1));
            Assert.Equal(10, Go(-1));
        }

        [Fact]
        public void OnlyTheLatestFiftyViewsAreKept()
        {
            // Starting at 10, thirty rounds of 11 then 12 record 61 entries; 50 stay, so 49 Back
            // moves reach the oldest kept, the twelfth recorded, which is 11.
            for (int index = 0; index < 30; index++) Activate(11, 12);
            int moves = 0;
            while (back.Enabled) { Go(-1); moves++; }
            Assert.Equal(49, moves);
            Assert.Equal(11, Active);
        }

        [Fact]
        public void DeletedViewsAreSkippedAndClosedDocumentsLeaveTheSession()
        {
            Activate(11, 12, 13);
            // With 12 deleted, moves from 13 back and from 11 forward pass over it.
            using (Transaction t = new Transaction(Doc, "Delete")) { t.Start(); Doc.Delete(new ElementId(12)); t.Commit(); }
            Assert.Equal(11, Go(-1));
            Assert.Equal(13, Go(1));

            // Closing the document takes its entries out, so the export calls the token function
            // for nothing and equals the empty session.
            Doc.Close(false);
            List<object> objects = new List<object>();
            byte[] session = ViewHistoryApplication.ExportSession(o => { objects.Add(o); return "t"; });
            Assert.Empty(objects);
            Assert.Equal(Empty, session);
        }

        /// <summary>
        /// The first case differs from the empty session only in its first byte, the second only by
        /// one byte more; the last two carry counts the reader refuses.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 2, 0, 0, 0, 0 }, "View history schema is unsupported.")]
        [InlineData(new byte[] { 1, 0, 0, 0, 0, 9 }, "View history contains trailing data.")]
        [InlineData(new byte[] { 1, 129, 0, 0, 0 }, "Invalid view history count.")]
        [InlineData(new byte[] { 1, 1, 0, 0, 0, 1, 0, 0, 0, 100, 0, 0, 0, 0, 51, 0, 0, 0 }, "Invalid view history count.")]
        public void AnUnreadableSessionIsRefusedAndTheHistoryStays(byte[] session, string message)
        {
            // One entry is recorded first, so after the refused import Back still reaching 10
            // shows the history was left as it was.
            Activate(11);
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => ViewHistoryApplication.ImportSession(session, t => Doc)).Message);
            Assert.Equal(10, Go(-1));
        }
    }
}
