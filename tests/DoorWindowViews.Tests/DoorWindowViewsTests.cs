/*
 * Checks the door and window view wizard from start to finish. Each test opens a fresh copy of the
 * JSON model, drives the modeless command through scripted form steps, and then inspects the
 * document's views, markers, sheets, saved settings and undo history. Run passes the steps to
 * Host.RunModeless. The first script string works the wizard, and each later entry answers, in
 * turn, a further form that a click opens, such as a file dialog, the backdrop or a choice prompt.
 * Wizard runs begin with ToSettings, because the view settings and Create Views are reached only
 * after types are collected. The last tests call the catalog, classification and failure-policy
 * helpers directly.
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
using Zalnetra.DoorWindowSchedules.ViewCreator;
using View = Autodesk.Revit.DB.View;
using ComboBox = System.Windows.Forms.ComboBox;

namespace DoorWindowViews.Tests
{
    public class DoorWindowViewsTests
    {
        // stubs/models/DoorWindowViews.json: a 30 ft wall 21 on Level 1 (plan 3) hosting doors 32 and
        // 33 (type 31, mark D01) and window 42 (type 41, mark W01); plan, elevation and section types,
        // an elevation template, text, dimension and viewport types and a title block.
        private static readonly string Model = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "stubs", "models", "DoorWindowViews.json"));

        // Page 1: collect the types in use (all four scopes, as saved by default), then Next.
        private const string ToSettings = "click=Collect Unique Types;wait=Next;click=Next";
        /// <summary>
        /// Waits for the Add to Sheet control after the click, so that a following step or
        /// assertion runs only once the creation run has finished.
        /// </summary>
        private const string Create = "click=Create Views;wait=Add to Sheet";
        /// <summary>
        /// The expected names, sorted ordinally: type marks D01 and W01, each with the default
        /// suffixes EL, PL and SE. Doors 32 and 33 share type 31, so they yield one set of views,
        /// not two.
        /// </summary>
        private static readonly string[] Created = { "D01-EL", "D01-PL", "D01-SE", "W01-EL", "W01-PL", "W01-SE" };

        /// <summary>Runs the command as the platform does; Revit idles until the wizard closes.</summary>
        private static List<string> Run(UIApplication ui, params object[] steps)
            => Host.RunModeless(ui, () => { string message = ""; Assert.Equal(Result.Succeeded, new DoorWindowViewCreatorCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet())); }, steps);

        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;
        /// <summary>
        /// Reads the settings that the tool has stored in the document, not those shown on the
        /// form, so a value appears here only once it has been written to the model.
        /// </summary>
        private static PortableProjectSettings Saved(UIApplication ui) => RevitSettingsStore.Load(Doc(ui));
        private static List<View> Views(UIApplication ui)
            => new FilteredElementCollector(Doc(ui)).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate && v.Id.Value != 3 && !(v is ViewSheet)).ToList();
        /// <summary>
        /// The ordinal sort puts "D01-EL" before "D01-EL-02", which the duplicate test relies on
        /// when it compares against its concatenated list.
        /// </summary>
        private static string[] ViewNames(UIApplication ui) => Views(ui).Select(v => v.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        private static List<T> All<T>(UIApplication ui) where T : Element => new FilteredElementCollector(Doc(ui)).OfClass(typeof(T)).Cast<T>().ToList();

        /// <summary>The blurred backdrop the tool shows behind its own dialogs: left as it is.</summary>
        private const string Backdrop = "show";

        /// <summary>Answers Windows Forms' file dialog (Save or Open) with the path.</summary>
        private static Action<Form> FileDialog(string path, string button) => form =>
        {
            // Uses the second ComboBox that FormScript.All finds as the file-name box. ElementAt
            // throws if the dialog has fewer than two.
            FormScript.All(form).OfType<ComboBox>().ElementAt(1).Text = path;
            // First throws if no button carries exactly the given text, so the button argument has
            // to match the dialog's caption.
            FormScript.All(form).OfType<Button>().First(b => b.Text == button).PerformClick();
        };

        [Fact]
        public void CollectsTheTypesInUseAndKeepsThemInTheModel()
        {
            UIApplication ui = Host.Open(Model);
            // Closes the wizard right after collecting, without Next or any save, so the
            // assertions show that collection alone writes the keys into the model.
            Run(ui, "click=Collect Unique Types;wait=Next;close");

            PortableProjectSettings settings = Saved(ui);
            // One key per type in use, in the form category|family|type in upper case. The two
            // doors give a single DOORS key because they share a type.
            Assert.Equal(new[] { "DOORS|SINGLE-FLUSH|900 X 2100", "WINDOWS|CASEMENT|1200 X 1500" }, settings.CollectedTypeKeys.OrderBy(k => k).ToArray());
            // Every collected type starts out checked, so the selected keys equal the collected
            // keys.
            Assert.Equal(settings.CollectedTypeKeys.OrderBy(k => k), settings.SelectedTypeKeys.OrderBy(k => k));
            // The saved scope value when the four scope boxes are left as they are.
            Assert.Equal(15, settings.Scopes);
        }

        [Fact]
        public void ViewChoicesAreSavedInTheModel()
        {
            UIApplication ui = Host.Open(Model);
            // ComboBox[4] and ComboBox[5] set the elevation view type and template, and TextBox[2]
            // sets its name suffix. Waiting for Create Views after the save makes sure the save
            // has finished before the form closes.
            Run(ui, ToSettings, "ComboBox[4]=Elevation | Building Elevation;ComboBox[5]=Opening Elevations;TextBox[2]=ELEV;click=Save Settings in Project;wait=Create Views;close");

            PortableProjectSettings settings = Saved(ui);
            Assert.Equal("Building Elevation", settings.DefaultElevation.ViewType);
            Assert.Equal("Opening Elevations", settings.DefaultElevation.Template);
            Assert.Equal("ELEV", settings.DefaultElevation.NameSuffix);
            // A view type the user never picked stays null, while the plan suffix keeps its
            // default of PL.
            Assert.Null(settings.DefaultPlan.ViewType);
            Assert.Equal("PL", settings.DefaultPlan.NameSuffix);
            // The save shows up as a named step in the document's undo history.
            Assert.Contains("ZENTANOR Save Door Window View Settings", Doc(ui).UndoHistory);
        }

        [Fact]
        public void SettingsAreExportedAndImportedAsJson()
        {
            // A new file name on each run keeps a rerun from reading an earlier export.
            string file = Path.Combine(Host.Folder, "openings-" + Guid.NewGuid().ToString("N") + ".json");
            // TextBox[3] holds the section name suffix. FileDialog answers the Save dialog that
            // Export Settings opens.
            Run(Host.Open(Model), ToSettings, "TextBox[3]=SECT;click=Export Settings;close", FileDialog(file, "Save"));
            // Checks the raw JSON text, which expects camel-case keys written without spaces.
            Assert.Contains("\"nameSuffix\":\"SECT\"", File.ReadAllText(file));

            UIApplication ui = Host.Open(Model);
            // The import passes through the Open dialog, the backdrop and a prompt answered with
            // Import Mapped Settings. Save Settings in Project then writes the result into the
            // second model.
            Run(ui, ToSettings, "click=Import Settings;click=Save Settings in Project;wait=Create Views;close", FileDialog(file, "Open"), Backdrop, "click=Import Mapped Settings");
            // The second model was never edited, so SECT can only have come from the imported
            // file.
            Assert.Equal("SECT", Saved(ui).DefaultSection.NameSuffix);
        }

        [Fact]
        public void CreatesPlanElevationAndSectionPerTypeInOneUndoItem()
        {
            UIApplication ui = Host.Open(Model);
            Run(ui, ToSettings, Create + ";close");

            // Two doors of one type and one window give six views, three per type.
            Assert.Equal(Created, ViewNames(ui));
            // One elevation marker per created elevation view.
            Assert.Equal(2, All<ElevationMarker>(ui).Count);
            // Every created plan is placed on element 2, the level that the model's plan 3 shows.
            Assert.All(Views(ui).OfType<ViewPlan>(), plan => Assert.Equal(2, plan.GenLevel.Id.Value));
            // The whole batch of six views is one undo item, not one item per view.
            Assert.Single(Doc(ui).UndoHistory, step => step == "ZENTANOR Create Openings Views");
        }

        [Fact]
        public void ExistingViewsAreDuplicatedReplacedOrSkipped()
        {
            UIApplication ui = Host.Open(Model);
            string[] duplicated = null; List<long> before = null, replaced = null;
            // A single form handler runs several creations on the same wizard, so the views can be
            // captured between them.
            Run(ui, ToSettings, (Action<Form>)(form =>
            {
                // The second Create finds the views already present and asks what to do. The first
                // backdrop and "click=Duplicate" answer that prompt.
                FormScript.Apply(form, Create + ";" + Create);
                // After Duplicate, each name exists twice, with the second copy suffixed -02.
                duplicated = ViewNames(ui);
                before = Views(ui).Select(v => v.Id.Value).ToList();
                // The third Create is answered with Replace.
                FormScript.Apply(form, Create);
                replaced = Views(ui).Select(v => v.Id.Value).ToList();
                // After Replace, all six requested views count as created, and none as skipped or
                // failed.
                Assert.Contains("Requested: 6 | Created: 6 | Existing skipped: 0 | Not created: 0", FormScript.Describe(form));
                // The fourth Create is answered with Skip, and then the wizard closes.
                FormScript.Apply(form, Create + ";close");
            }), Backdrop, "click=Duplicate", Backdrop, "click=Replace", Backdrop, "click=Skip", "close");

            Assert.Equal(Created.Concat(Created.Select(n => n + "-02")).OrderBy(n => n, StringComparer.Ordinal), duplicated);
            // Replace deletes every recorded view of the outputs (both sets) and creates one set anew.
            Assert.Equal(6, replaced.Count);
            // No id survives, so Replace deleted the old views rather than reusing them.
            Assert.Empty(replaced.Intersect(before));
            // The Skip run added or removed nothing: the final views are exactly those that
            // Replace left.
            Assert.Equal(replaced.OrderBy(i => i), Views(ui).Select(v => v.Id.Value).OrderBy(i => i));
        }

        [Fact]
        public void DeletesTheCreatedViews()
        {
            // The wizard's Delete Created Views hands the checked types to the maintenance service;
            // its selection dialog is answered here by calling the service as the dialog does.
            UIApplication ui = Host.Open(Model);
            Run(ui, ToSettings, Create + ";close");
            // One bundle per created type, read back from what the wizard recorded in the model.
            var bundles = SheetPreparationCatalog.Read(Doc(ui), Saved(ui)).Bundles;
            Assert.Equal(2, bundles.Count);
            // The progress callback is ignored. Success is judged only by the report text and the
            // document.
            string report = new OpeningMaintenanceService(Doc(ui)).DeleteCreatedViews(bundles, (done, total) => { });

            // The report carries a "Not deleted:" line only when some view remained.
            Assert.DoesNotContain("Not deleted:", report);
            Assert.Empty(Views(ui));
            // The markers go together with their elevation views.
            Assert.Empty(All<ElevationMarker>(ui));
        }

        [Fact]
        public void PreparesTheSheetWithViewsFramesAndCaptions()
        {
            UIApplication ui = Host.Open(Model);
            // Add to Sheet opens the second form, where Prepare Sheet runs. The wait for Prepare
            // Sheet lets the run finish before close.
            Run(ui, ToSettings, Create + ";click=Add to Sheet", "click=Prepare Sheet;wait=Prepare Sheet;close");

            ViewSheet sheet = Assert.Single(All<ViewSheet>(ui));
            // The first sheet number the preparation assigns.
            Assert.Equal("D&W-001", sheet.SheetNumber);
            // All six created views are placed as viewports on the one sheet.
            Assert.Equal(6, sheet.GetAllViewports().Count);
            List<FamilyInstance> onSheet = All<FamilyInstance>(ui).Where(i => i.OwnerViewId == sheet.Id).ToList();
            // One frame instance per type, owned by the sheet.
            Assert.Equal(2, onSheet.Count(i => i.Symbol.Family.Name == "BRIVOTO_D&W SHEET FRAME"));
            // Each frame carries its type's mark, so the frames are told apart by mark, not by
            // order.
            Assert.Equal(new[] { "D01", "W01" }, onSheet.Where(i => i.Symbol.Family.Name == "BRIVOTO_D&W SHEET FRAME").Select(i => i.LookupParameter("Type Mark").AsString()).OrderBy(m => m));
            // One ELEVATION caption per elevation viewport, two in all.
            Assert.Equal(2, All<TextNote>(ui).Count(t => t.Text == "• ELEVATION"));
            Assert.NotEmpty(All<Dimension>(ui));
        }

        [Fact]
        public void RemovesThePreparedViewsFromSheets()
        {
            UIApplication ui = Host.Open(Model);
            // Remove From Sheets opens a selection dialog behind the backdrop. That dialog selects
            // all, removes, and closes, and then the sheet form closes.
            Run(ui, ToSettings, Create + ";click=Add to Sheet",
                "click=Prepare Sheet;wait=Prepare Sheet;click=Remove From Sheets;wait=Prepare Sheet;close", Backdrop, "show;click=Select All;click=Remove Selected From Sheets;click=Close");

            // Every viewport is gone after the removal.
            Assert.Empty(All<Viewport>(ui));
            // The six views stay in the model; only their placement on sheets was removed.
            Assert.Equal(6, Views(ui).Count);
        }

        [Fact]
        public void ClosingTheDeleteDialogMidRunKeepsItOpenUntilTheRunEnds()
        {
            UIApplication ui = Host.Open(Model);
            string afterRun = null;
            // Delete Created Views opens a selection dialog behind the backdrop, and the handler
            // below drives that dialog.
            Run(ui, ToSettings, Create + ";click=Delete Created Views;wait=Create Views;close", Backdrop, (Action<Form>)(form =>
            {
                // The title bar's close, handled while the run pumps messages.
                form.BeginInvoke((Action)form.Close);
                // Deletion pumps messages while it runs, so the queued Close arrives in the middle
                // of the run and has to be held off.
                FormScript.Apply(form, "click=Select All;click=Delete Selected Views");
                // Records the dialog's text if it survived the close request, and "closed"
                // otherwise.
                afterRun = form.Visible ? FormScript.Describe(form) : "closed";
                // Closes the dialog only if it is still open, so the run does not hang waiting on
                // it.
                if (form.Visible) FormScript.Apply(form, "click=Close");
            }));

            // The dialog stayed open and reports completion, so the mid-run close was deferred
            // rather than acted on.
            Assert.Contains("Completed. You can close this window.", afterRun);
            Assert.Empty(Views(ui));
        }

        [Fact]
        public void APastedTitleBlockIsTheOneSavedForANewSheet()
        {
            UIApplication ui = Host.Open(Model);
            Run(ui, ToSettings, Create + ";click=Add to Sheet", (Action<Form>)(form =>
            {
                // The pasted text uses the same name | size form as the title block list entries.
                Clipboard.SetText("A1 Title Block | A1");
                ((ComboBox)FormScript.Find(form, "Title block")).ContextMenuStrip.Items[1].PerformClick();
                FormScript.Apply(form, "click=Save Settings in Project;wait=Prepare Sheet;close");
            }));

            // The store keeps the UniqueId of the pasted title block (element 18), not a display
            // name.
            Assert.Equal(Doc(ui).GetElement(new ElementId(18)).UniqueId, SheetPreparationSettingsStore.Load(Doc(ui)).TitleBlockUniqueId);
        }

        [Fact]
        public void ScopesSelectDoorsWindowsAndCurtainWallOpenings()
        {
            Document doc = Doc(Host.Open(Model));
            // With only the Doors scope, only the door type is collected.
            Assert.Equal(new[] { "Doors" }, RevitViewCatalog.CollectUsedTypes(doc, OpeningScope.Doors).Select(t => t.Identity.Category));
            // The model hosts no curtain wall doors, so adding that scope leaves only the window
            // type.
            Assert.Equal(new[] { "Windows" }, RevitViewCatalog.CollectUsedTypes(doc, OpeningScope.Windows | OpeningScope.CurtainWallDoors).Select(t => t.Identity.Category));
            // The model has no curtain wall openings, so the two curtain scopes find nothing.
            Assert.Empty(RevitViewCatalog.CollectUsedTypes(doc, OpeningScope.CurtainWallDoors | OpeningScope.CurtainWallWindows));
            // A Windows category with the flag set to true is classified as a curtain wall window.
            Assert.Equal(OpeningScope.CurtainWallWindows, CollectionCore.Classify("Windows", true));
        }

        [Fact]
        public void ViewsAreNamedByTypeMarkCleanedOrElseByTypeName()
        {
            // Changes mark D01 to D:01 and empties mark W01, to test how names are cleaned and
            // what happens without a mark.
            UIApplication ui = Host.Open(Model.Replace("\"D01\"", "\"D:01\"").Replace("\"W01\"", "\"\""));
            Run(ui, ToSettings, Create + ";close");

            // The colon in D:01 becomes a hyphen, giving D-01. The window has no mark, so its type
            // name "1200 x 1500" is used as the base.
            Assert.Equal(new[] { "1200 x 1500-EL", "1200 x 1500-PL", "1200 x 1500-SE", "D-01-EL", "D-01-PL", "D-01-SE" }, ViewNames(ui));
        }

        [Fact]
        public void OnlyErrorsRollBackAndOnlyUnknownOutcomesStopTheBatch()
        {
            // Warnings alone never force a rollback.
            Assert.False(FailurePolicyCore.MustRollback(new[] { FailureLevel.Warning }));
            // A single error among warnings forces one.
            Assert.True(FailurePolicyCore.MustRollback(new[] { FailureLevel.Warning, FailureLevel.Error }));
            // A rolled-back item lets the batch go on, as does a committed one below. Only an
            // outcome that is neither stops it.
            Assert.False(TransactionOutcomeCore.MustStop("RolledBack"));
            Assert.True(TransactionOutcomeCore.MustStop("Pending"));
            Assert.False(TransactionOutcomeCore.MustStop("Committed"));
        }
    }
}
