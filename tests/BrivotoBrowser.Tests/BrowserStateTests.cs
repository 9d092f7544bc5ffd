/*
 * Tests the project browser's state layer. BrowserStateCore edits the nested groups and their
 * items in a BrowserState and formats item labels. BrowserSelection tracks row selection and glyph
 * ticks over a display order, each with its own anchor. BrowserStateStore saves and reloads one
 * state per project key in its own folder. The last test joins them through
 * ZentanorProjectBrowserPane, which restores a project's ticks from the store when it accepts a
 * snapshot of the open model, and writes remembered action choices back.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Zalnetra.ZentanorProjectBrowser;

namespace BrivotoBrowser.Tests
{
    public class BrowserStateTests
    {
        /// <summary>
        /// Door has an empty number, so a pattern asking only for {number} falls back to its name;
        /// Sheet carries number A101 and id 11 for the full pattern.
        /// </summary>
        private static readonly BrowserItem Door = new BrowserItem("schedule-doors", 6, "Door Schedule", BrowserItemKind.Schedule, "Schedule", "", "");
        private static readonly BrowserItem Sheet = new BrowserItem("sheet-a101", 11, "Plans", BrowserItemKind.Sheet, "DrawingSheet", "A101", "A101");

        [Fact]
        public void GroupsNestAndGoWithTheirSubgroups()
        {
            BrowserState state = new BrowserState();
            // Leading and trailing spaces are trimmed, so the stored name is Issue; a null parent
            // makes a top-level group.
            BrowserFolder top = BrowserStateCore.AddFolder(state, "  Issue ", null);
            BrowserFolder sub = BrowserStateCore.AddFolder(state, "", top.Id);
            // An unknown parent id does not fail: Stray is added at the top level beside Issue, as
            // the next assertion shows.
            BrowserFolder stray = BrowserStateCore.AddFolder(state, "Stray", "no such group");
            Assert.Equal(new[] { "Issue", "Stray" }, state.Folders.Select(f => f.Name).ToArray());
            // The subgroup created with an empty name was given the default name Group.
            Assert.Equal("Group", top.Children.Single().Name);
            Assert.True(BrowserStateCore.RenameFolder(state, sub.Id, "Sheets"));
            // A blank new name is refused and leaves the previous name, Sheets, in place.
            Assert.False(BrowserStateCore.RenameFolder(state, sub.Id, "   "));
            Assert.Equal("Sheets", sub.Name);
            // Removing a group takes its subgroups with it, so sub can no longer be found and the
            // second removal returns false.
            Assert.True(BrowserStateCore.RemoveFolder(state, top.Id));
            Assert.False(BrowserStateCore.RemoveFolder(state, sub.Id));
            Assert.Same(stray, state.Folders.Single());
        }

        [Fact]
        public void AnItemStandsOnceInAGroup()
        {
            BrowserState state = new BrowserState();
            BrowserFolder sub = BrowserStateCore.AddFolder(state, "Sub", BrowserStateCore.AddFolder(state, "Top", null).Id);
            // A second add of the same item to the same group is refused, and an add to a group id
            // that does not exist returns false rather than throwing.
            Assert.True(BrowserStateCore.AddItem(state, sub.Id, Door));
            Assert.False(BrowserStateCore.AddItem(state, sub.Id, Door));
            Assert.False(BrowserStateCore.AddItem(state, "gone", Sheet));
            Assert.Equal("Schedule", sub.Items.Single().Kind);
            Assert.False(BrowserStateCore.RemoveItem(state, sub.Id, "sheet-a101"));
            // Item ids match without regard to case: the upper-case id removes schedule-doors,
            // while an item never added returns false.
            Assert.True(BrowserStateCore.RemoveItem(state, sub.Id, "SCHEDULE-DOORS"));
            Assert.Empty(sub.Items);
        }

        [Fact]
        public void LabelsFollowThePatternAndFallBackToTheName()
        {
            // {id} takes the numeric id, 11 here, and a null pattern gives the bare name.
            Assert.Equal("A101 - Plans (11)", BrowserStateCore.FormatLabel(Sheet, "{number} - {name} ({id})"));
            Assert.Equal("Door Schedule", BrowserStateCore.FormatLabel(Door, "{number}"));
            Assert.Equal("Plans", BrowserStateCore.FormatLabel(Sheet, null));
        }

        [Fact]
        public void RowsAndTicksTakeRangesFromTheirOwnAnchors()
        {
            string[] order = { "a", "b", "c", "d", "e" };
            BrowserSelection selection = new BrowserSelection();
            // A plain click on b sets the row anchor, and the fourth flag set on d fills the range
            // b to d in display order.
            selection.Row("b", order, false, false);
            selection.Row("d", order, false, true);
            Assert.Equal(new[] { "b", "c", "d" }, selection.Selected.OrderBy(x => x).ToArray());
            // Toggling c with the third flag leaves only the ends; with nothing ticked, Effective
            // equals the row selection.
            selection.Row("c", order, true, false);
            Assert.Equal(new[] { "b", "d" }, selection.Selected.OrderBy(x => x).ToArray());
            Assert.Equal(new[] { "b", "d" }, selection.Effective.OrderBy(x => x).ToArray());
            // A shift-click with no tick yet ticks the one item; the next shift-click ticks the range from it.
            selection.Glyph("e", order, true);
            // The tick range runs from the tick anchor e, not from the row anchor, giving c to e;
            // once anything is ticked, Effective follows the ticks instead of the rows.
            selection.Glyph("c", order, true);
            Assert.Equal(new[] { "c", "d", "e" }, selection.Checked.OrderBy(x => x).ToArray());
            Assert.Equal(new[] { "c", "d", "e" }, selection.Effective.OrderBy(x => x).ToArray());
            // Without the range flag a glyph click toggles one tick.
            selection.Glyph("d", order, false);
            Assert.Equal(new[] { "c", "e" }, selection.Checked.OrderBy(x => x).ToArray());
            // An anchor no longer shown starts afresh.
            selection.Row("z", order, false, true);
            Assert.Equal(new[] { "z" }, selection.Selected.ToArray());
        }

        [Fact]
        public void TheStoreKeepsEachProjectsGroupsAndTicks()
        {
            // A fresh folder under the temp path keeps each run's store apart from other runs.
            BrowserStateStore store = new BrowserStateStore(Path.Combine(Path.GetTempPath(), "brivoto-" + Guid.NewGuid().ToString("N")));
            BrowserState state = new BrowserState { CheckedItemIds = new[] { "sheet-a101" }.ToList(), ScheduleOutputFolder = "/tmp/out" };
            BrowserStateCore.AddItem(state, BrowserStateCore.AddFolder(state, "Issue", null).Id, Door);
            store.Save("project-tower", state);
            // Loading with the key in a different case finds the saved state, so project keys
            // match case-insensitively; an unknown key yields an empty state rather than null.
            BrowserState again = store.Load("PROJECT-TOWER");
            Assert.Equal("Issue", again.Folders.Single().Name);
            Assert.Equal("schedule-doors", again.Folders.Single().Items.Single().UniqueId);
            Assert.Equal(new[] { "sheet-a101" }, again.CheckedItemIds.ToArray());
            Assert.Equal("/tmp/out", again.ScheduleOutputFolder);
            Assert.Empty(store.Load("another project").Folders);
        }

        [Fact]
        public void ThePaneRestoresAProjectsTicksAndKeepsItsChoices()
        {
            BrowserStateStore store = new BrowserStateStore(Path.Combine(Path.GetTempPath(), "brivoto-" + Guid.NewGuid().ToString("N")));
            // The saved ticks include gone, an id the opened model does not contain.
            store.Save("project-tower", new BrowserState { CheckedItemIds = new[] { "sheet-a101", "gone" }.ToList() });
            Autodesk.Revit.DB.Document doc = TestSupport.Host.Open(BrivotoBrowserTests.Model).ActiveUIDocument.Document;
            ZentanorProjectBrowserPane pane = new ZentanorProjectBrowserPane(store);
            BrowserSnapshot snapshot = BrowserCatalogBuilder.Build(doc);
            pane.AcceptSnapshot(snapshot);
            // The selection is a private field, so reflection reads it to see what AcceptSnapshot
            // restored: only the tick still present in the snapshot survives.
            BrowserSelection selection = (BrowserSelection)typeof(ZentanorProjectBrowserPane).GetField("_selection", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(pane);
            Assert.Equal(new[] { "sheet-a101" }, selection.Checked.ToArray());
            pane.RememberActionChoice("another project", "/elsewhere", "sheet-a102");
            // The snapshot's context key is the project-tower key the store was filled under, as
            // the reload shows; the saved state holds this call's folder, a null destination and
            // the filtered ticks.
            pane.RememberActionChoice(snapshot.ContextKey, "/out", null);
            BrowserState saved = store.Load("project-tower");
            Assert.Equal("/out", saved.ScheduleOutputFolder);
            Assert.Null(saved.DestinationSheetUniqueId);
            Assert.Equal(new[] { "sheet-a101" }, saved.CheckedItemIds.ToArray());
            // Another project starts from its own (empty) state.
            pane.AcceptSnapshot(new BrowserSnapshot("project-other", "Other", snapshot.Items));
            Assert.Empty(selection.Checked);
            pane.DisposePane();
        }
    }
}
