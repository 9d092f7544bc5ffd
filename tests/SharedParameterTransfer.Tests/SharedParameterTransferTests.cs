/*
 * Tests the shared parameter transfer command, which copies the checked shared parameter
 * definitions from a source family into a target family. Model is a small project whose families
 * hold their own family documents; Shelf and Bench become family files on disk through Write. Run
 * executes TransferCommand under the host, asserts that it succeeds, and returns what the host
 * recorded for each step. The asserts read shown[i] as the window as it stands when step i begins.
 * Results are checked through the window text, the undo history, the open documents and the family
 * parameters read back by Parameters. The last tests call TransferPlan and TransferSettings
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitHost;
using TestSupport;
using Xunit;
using Zalnetra.JalveLio.SharedParameterTransfer;
using ComboBox = System.Windows.Forms.ComboBox;

namespace SharedParameterTransfer.Tests
{
    public class SharedParameterTransferTests
    {
        // Desk (100) has three shared parameters and a plain one; Cabinet (110) already has Fire Rating;
        // Lamp (130) has another parameter named "asset code"; 120 is an in-place family.
        private const string Model = @"{ ""Title"": ""Furniture"", ""Selection"": [SELECTION], ""Elements"": [
    { ""$type"": ""Family"", ""Id"": 100, ""Name"": ""Desk"", ""Category"": ""OST_Furniture"", ""FamilyDocument"": { ""Elements"": [
      { ""$type"": ""SharedParameterElement"", ""Id"": 1, ""Name"": ""Fire Rating"", ""Guid"": ""00000000-0000-0000-0000-000000000001"", ""DataType"": ""autodesk.spec:spec.string-2.0.0"", ""Group"": ""autodesk.parameter.group:identityData-1.0.0"" },
      { ""$type"": ""SharedParameterElement"", ""Id"": 2, ""Name"": ""Asset Code"", ""Guid"": ""00000000-0000-0000-0000-000000000002"", ""DataType"": ""autodesk.spec:spec.string-2.0.0"", ""Group"": ""autodesk.parameter.group:data-1.0.0"", ""IsInstance"": true },
      { ""$type"": ""SharedParameterElement"", ""Id"": 3, ""Name"": ""Top Height"", ""Guid"": ""00000000-0000-0000-0000-000000000003"", ""DataType"": ""autodesk.spec.aec:length-2.0.0"", ""Group"": ""autodesk.parameter.group:geometry-1.0.0"", ""IsInstance"": true, ""IsReporting"": true },
      { ""$type"": ""ParameterElement"", ""Id"": 4, ""Name"": ""Width"", ""DataType"": ""autodesk.spec.aec:length-2.0.0"", ""Group"": ""autodesk.parameter.group:geometry-1.0.0"" } ] } },
    { ""$type"": ""FamilySymbol"", ""Id"": 101, ""Name"": ""Desk 1600"", ""FamilyId"": 100, ""Category"": ""OST_Furniture"" },
    { ""$type"": ""FamilyInstance"", ""Id"": 102, ""TypeId"": 101, ""Category"": ""OST_Furniture"" },
    { ""$type"": ""Family"", ""Id"": 110, ""Name"": ""Cabinet"", ""Category"": ""OST_Furniture"", ""FamilyDocument"": { ""Elements"": [
      { ""$type"": ""SharedParameterElement"", ""Id"": 1, ""Name"": ""Fire Rating"", ""Guid"": ""00000000-0000-0000-0000-000000000001"", ""DataType"": ""autodesk.spec:spec.string-2.0.0"", ""Group"": ""autodesk.parameter.group:identityData-1.0.0"" } ] } },
    { ""$type"": ""FamilySymbol"", ""Id"": 111, ""Name"": ""Cabinet 600"", ""FamilyId"": 110, ""Category"": ""OST_Furniture"", ""Parameters"": [ { ""Name"": ""Fire Rating"", ""Guid"": ""00000000-0000-0000-0000-000000000001"", ""Value"": ""45 min"" } ] },
    { ""$type"": ""FamilyInstance"", ""Id"": 112, ""TypeId"": 111, ""Category"": ""OST_Furniture"" },
    { ""$type"": ""Family"", ""Id"": 120, ""Name"": ""Counter"", ""Category"": ""OST_Furniture"", ""IsInPlace"": true },
    { ""$type"": ""Family"", ""Id"": 130, ""Name"": ""Lamp"", ""Category"": ""OST_GenericModel"", ""FamilyDocument"": { ""Elements"": [
      { ""$type"": ""SharedParameterElement"", ""Id"": 1, ""Name"": ""asset code"", ""Guid"": ""00000000-0000-0000-0000-000000000009"", ""DataType"": ""autodesk.spec:spec.string-2.0.0"", ""Group"": ""autodesk.parameter.group:data-1.0.0"" } ] } },
    { ""$type"": ""FamilySymbol"", ""Id"": 131, ""Name"": ""Lamp 60W"", ""FamilyId"": 130, ""Category"": ""OST_GenericModel"" },
    { ""$type"": ""FamilyInstance"", ""Id"": 132, ""TypeId"": 131, ""Category"": ""OST_GenericModel"" } ] }";

        /// <summary>
        /// Its Fire Rating has another GUID than the project's, and Shelf Load is a type parameter
        /// the user can't edit, with a description.
        /// </summary>
        private const string Shelf = @"{ ""Title"": ""Shelf"", ""IsFamilyDocument"": true, ""Elements"": [
    { ""$type"": ""SharedParameterElement"", ""Id"": 1, ""Name"": ""Fire Rating"", ""Guid"": ""00000000-0000-0000-0000-000000000005"", ""DataType"": ""autodesk.spec:spec.string-2.0.0"", ""Group"": ""autodesk.parameter.group:identityData-1.0.0"" },
    { ""$type"": ""SharedParameterElement"", ""Id"": 2, ""Name"": ""Shelf Load"", ""Guid"": ""00000000-0000-0000-0000-000000000006"", ""DataType"": ""autodesk.spec:spec.double-2.0.0"", ""Group"": ""autodesk.parameter.group:structural-1.0.0"", ""Description"": ""Load per shelf"", ""UserModifiable"": false } ] }";

        /// <summary>
        /// Holds only a non-shared parameter and serves as the browsed target.
        /// </summary>
        private const string Bench = @"{ ""Title"": ""Bench"", ""IsFamilyDocument"": true, ""Elements"": [
    { ""$type"": ""ParameterElement"", ""Id"": 1, ""Name"": ""Length"", ""DataType"": ""autodesk.spec.aec:length-2.0.0"", ""Group"": ""autodesk.parameter.group:geometry-1.0.0"" } ] }";

        /// <summary>
        /// A per-user XML file; each test deletes it first, so no earlier choices carry over.
        /// </summary>
        private static string SettingsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALNETRA", "SharedParameterTransfer", "settings.xml");

        // Host first points the settings folders at the run's own folder (its static constructor).
        public SharedParameterTransferTests() { _ = Host.Folder; File.Delete(SettingsFile); }

        /// <summary>
        /// Selecting Desk (102) and Cabinet (112) sets the window's source and target; with an
        /// empty selection the steps must choose them.
        /// </summary>
        private static UIApplication Open(string selection = "102, 112") => Host.Open(Model.Replace("SELECTION", selection));
        /// <summary>
        /// Appends one digit to the GUID text, so only 0 to 9 give a valid GUID; for example, G(3)
        /// is Top Height's GUID in the model.
        /// </summary>
        private static Guid G(int n) => new Guid("00000000-0000-0000-0000-00000000000" + n);
        private static string Write(string name, string json)
        {
            // A fresh folder for each call, so two files with the same name never collide.
            string path = Path.Combine(Host.Folder, Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, json);
            return path;
        }

        private static List<string> Run(UIApplication ui, params object[] steps) => Host.Run(() =>
        {
            string message = "";
            // Must succeed whatever the steps do, including cancelled picks and refused copies.
            Assert.Equal(Result.Succeeded, new TransferCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet()));
        }, steps);

        /// <summary>The parameters of a family as the project holds it, read through Edit Family.</summary>
        private static List<FamilyParameter> Parameters(Document project, long familyId)
        {
            // Closing the family without saving leaves the project as the only open document. The
            // list is sorted by name, so the indexes the tests use are stable.
            Document family = project.EditFamily((Family)project.GetElement(new ElementId(familyId)));
            family.Close(false);
            return family.FamilyManager.Parameters.Cast<FamilyParameter>().OrderBy(p => p.Definition.Name).ToList();
        }

        [Fact]
        public void CopyAddsCheckedDefinitionsToTheTargetProjectFamilyAndReloadsItKeepingValues()
        {
            UIApplication ui = Open();
            var shown = Run(ui, "click=Copy definitions", "close");

            // Desk's Asset Code and Top Height are added; Fire Rating, with the same GUID and
            // definition, is already on Cabinet.
            Assert.Contains("2 added; 1 unchanged.", shown[1]);
            Assert.Contains("Fire Rating — Already present", shown[1]);
            Assert.Contains("Target reloaded into project", shown[1]);
            Document project = ui.ActiveUIDocument.Document;
            // Reloading the target is the only change committed to the project.
            Assert.Equal(new[] { "Load Family" }, project.UndoHistory);
            // The family document opened for the copy has been closed again.
            Assert.Same(project, Assert.Single(ui.Application.Documents));
            List<FamilyParameter> cabinet = Parameters(project, 110);
            Assert.Equal(new[] { "Asset Code", "Fire Rating", "Top Height" }, cabinet.Select(p => p.Definition.Name));
            // Top Height keeps its instance and reporting flags and its GUID.
            Assert.True(cabinet[2].IsInstance && cabinet[2].IsReporting && cabinet[2].GUID == G(3));
            // The reload keeps Cabinet 600's Fire Rating value, while the newly added instance
            // parameter has no value.
            Assert.Equal("45 min", project.GetElement(new ElementId(111)).get_Parameter(G(1)).AsString());
            Assert.False(project.GetElement(new ElementId(112)).get_Parameter(G(2)).HasValue);
        }

        [Fact]
        public void OpenFamilyDocumentCopiesIntoABrowsedFamilyFileWhichIsSaved()
        {
            UIApplication ui = Open("");
            string shelf = Write("Shelf.rfa", Shelf), bench = Write("Bench.rfa", Bench);
            ui.Application.OpenDocumentFile(shelf);
            // The source is the open Shelf document. The target is Bench, chosen through the
            // second Browse button and a file dialog.
            var shown = Run(ui, "ComboBox[1]=Open | Shelf", "click=Browse file[2]", "ComboBox[2]=" + bench + ";click=Open", "click=Copy definitions", "close");

            Assert.Contains("2 shared parameter definitions available.", shown[1]);
            // Both definitions are new to Bench, which has only a plain Length.
            Assert.Contains("2 added; 0 unchanged.", shown[4]);
            Assert.Contains("Target family file saved.", shown[4]);
            // The browsed target is saved and closed, so its contents are checked by loading the
            // file again.
            Assert.DoesNotContain(ui.Application.Documents, d => d.PathName == bench);
            Document saved = Document.Load(bench);
            FamilyParameter load = saved.FamilyManager.Parameters.Cast<FamilyParameter>().Single(p => p.Definition.Name == "Shelf Load");
            Assert.Equal(G(6), load.GUID);
            Assert.Equal("autodesk.spec:spec.double-2.0.0", load.Definition.GetDataType().TypeId);
            Assert.Equal("autodesk.parameter.group:structural-1.0.0", load.Definition.GetGroupTypeId().TypeId);
            // Shelf Load arrives as a type parameter the user can't modify, with its description.
            Assert.False(load.IsInstance || load.UserModifiable);
            Assert.Equal("Load per shelf", ((SharedParameterElement)saved.GetElement(load.Id)).GetDescription());
        }

        [Fact]
        public void PickedInstanceChoosesTheTargetFamilyAndACancelledPickKeepsTheChoices()
        {
            UIApplication ui = Open();
            // Three answers for two pick clicks. The first pick is cancelled. The copy lands in
            // Lamp (130), so the in-place Counter (120) did not become the target, and picking
            // went on to 132.
            PickAnswers.Enqueue("cancel", "e:120", "e:132");
            var shown = Run(ui, "click=Pick in project[2]", "click=Pick in project[2]", "click=Copy definitions", "close");

            Assert.Contains("Picking cancelled. Your choices were kept.", shown[1]);
            // Lamp's own asset code has another GUID and differs only in case, so Desk's Asset
            // Code is not copied.
            Assert.Contains("Asset Code — Conflict: this name belongs to another parameter", shown[3]);
            Assert.Contains("Fire Rating — Added", shown[3]);
            Assert.Equal(new[] { "asset code", "Fire Rating", "Top Height" }, Parameters(ui.ActiveUIDocument.Document, 130).Select(p => p.Definition.Name));
            // Cabinet, the target before the pick, gets nothing new.
            Assert.Empty(Parameters(ui.ActiveUIDocument.Document, 110).Where(p => p.Definition.Name != "Fire Rating"));
        }

        [Fact]
        public void BrowsedSourceFileIsReadAgainOnRefresh()
        {
            UIApplication ui = Open("");
            string shelf = Write("Shelf.rfa", Shelf);
            // Text for a third definition, written into the file only after it has first been
            // read.
            string third = @", { ""$type"": ""SharedParameterElement"", ""Id"": 3, ""Name"": ""Shelf Span"", ""Guid"": ""00000000-0000-0000-0000-000000000007"", ""DataType"": ""autodesk.spec.aec:length-2.0.0"" } ] }";
            var shown = Run(ui, "click=Browse file", "ComboBox[2]=" + shelf + ";click=Open",
                (Action<Form>)(f => { File.WriteAllText(shelf, Shelf.Replace(" ] }", third)); FormScript.Apply(f, "click=Refresh"); }), "close");

            Assert.Contains("2 shared parameter definitions available.", shown[2]);
            Assert.Contains("3 shared parameter definitions available.", shown[3]);
            // The browsed source was read without being left open.
            Assert.Same(ui.ActiveUIDocument.Document, Assert.Single(ui.Application.Documents));
        }

        [Fact]
        public void ChoicesAndCheckedDefinitionsAreSavedAndReadBack()
        {
            UIApplication ui = Open();
            // Leaves only Top Height checked and closes, which saves these choices.
            Run(ui, "click=Clear checks;parameters=Top Height  |  Instance;click=Close");
            // With nothing selected, the second run can't take its families from the selection, so
            // what it shows comes from the saved settings.
            ui.ActiveUIDocument.Selection.SetElementIds(new List<ElementId>());
            string source = null, target = null;
            string[] checkedGuids = null;
            Run(ui, (Action<Form>)(f =>
            {
                TransferForm form = (TransferForm)f;
                source = form.SourceKey; target = form.TargetKey; checkedGuids = form.CheckedGuids.ToArray();
                f.Close();
            }));

            Document project = ui.ActiveUIDocument.Document;
            // A project family is keyed as "project:" followed by its UniqueId.
            Assert.Equal("project:" + project.GetElement(new ElementId(100)).UniqueId, source);
            Assert.Equal("project:" + project.GetElement(new ElementId(110)).UniqueId, target);
            Assert.Equal(new[] { G(3).ToString() }, checkedGuids);
        }

        [Fact]
        public void TheVersionFootersWhatsNewButtonLiesInsideTheWindow()
        {
            UIApplication ui = Open();
            int buttonBottom = -1, clientHeight = 0;
            Run(ui, (Action<Form>)(f =>
            {
                Control footer = FormScript.Find(f, "versionFooter");
                // The button's Bottom is relative to the footer, so the footer's Top is added to
                // get the form's client coordinates.
                buttonBottom = footer.Top + footer.Controls["whatsNewButton"].Bottom;
                clientHeight = f.ClientSize.Height;
                f.Close();
            }));

            // The button's bottom edge lies within the client area, so the button is not cut off
            // below.
            Assert.InRange(buttonBottom, 1, clientHeight);
        }

        [Fact]
        public void StopIsRefusedWhileTheToolRunsAndNoFamilyItOpenedIsLeftOpen()
        {
            UIApplication ui = Open();
            bool quiet = true, stopped = true;
            Run(ui, (Action<Form>)(f =>
            {
                // Read while the window is up: the tool is busy and refuses to stop.
                quiet = TransferCommand.IsQuiescent();
                stopped = TransferCommand.StopInApiContext();
                FormScript.Apply(f, "click=Copy definitions");
            }), "close");

            Assert.False(quiet);
            Assert.False(stopped);
            // After the copy and the close, no family document is still open, and the tool is idle
            // and stops on request.
            Assert.Same(ui.ActiveUIDocument.Document, Assert.Single(ui.Application.Documents));
            Assert.True(TransferCommand.IsQuiescent());
            Assert.True(TransferCommand.StopInApiContext());
        }

        [Fact]
        public void ParameterIdentityIsTheGuidWithItsWholeDefinitionAndNamesClashIgnoringCase()
        {
            ParameterIdentity source = new ParameterIdentity { Guid = G(1), Name = "Fire Rating", DataType = "text", Group = "data", Instance = false };
            // The candidate differs from the source in one field at a time; Group stays the same
            // throughout.
            Func<Guid, string, string, bool, string> against = (guid, name, type, instance) => TransferPlan.Conflict(source,
                new[] { new ParameterIdentity { Guid = guid, Name = name, DataType = type, Group = "data", Instance = instance } });

            // The same GUID with the whole definition equal means there is nothing to copy.
            Assert.Equal("Already present", against(G(1), "Fire Rating", "text", false));
            // The same GUID with a different instance flag, data type or name is a conflict, not a
            // match.
            Assert.Equal("Conflict: this GUID has a different definition", against(G(1), "Fire Rating", "text", true));
            Assert.Equal("Conflict: this GUID has a different definition", against(G(1), "Fire Rating", "length", false));
            Assert.Equal("Conflict: this GUID has a different definition", against(G(1), "Rating", "text", false));
            // A different GUID whose name matches, ignoring case, clashes by name.
            Assert.Equal("Conflict: this name belongs to another parameter", against(Guid.Empty, "fire rating", "text", false));
            // A new GUID and a new name give no conflict, so the definition can be added.
            Assert.Null(against(G(2), "Fire Rating 2", "text", false));
            Assert.Null(TransferPlan.Conflict(new ParameterIdentity { Guid = Guid.Empty, Name = "A" }, new[] { new ParameterIdentity { Guid = Guid.Empty, Name = "B" } }));
        }

        [Fact]
        public void NothingIsCopiedOrReloadedForTheSameFamilyNoCheckOrOnlyPresentDefinitions()
        {
            UIApplication ui = Open();
            string[] sources = null, offered = null;
            var shown = Run(ui,
                (Action<Form>)(f =>
                {
                    // The first combo lists the project's families by category and name; the
                    // in-place Counter (120) is absent.
                    sources = FormScript.All(f).OfType<ComboBox>().First().Items.Cast<object>().Select(o => o.ToString()).ToArray();
                    // Only shared definitions are offered, so Desk's plain Width is not.
                    offered = ((CheckedListBox)FormScript.Find(f, "parameters")).Items.Cast<object>().Select(o => o.ToString()).ToArray();
                    // Desk as its own target is refused. The next steps try Cabinet with nothing
                    // checked, then with only Fire Rating, which Cabinet already has.
                    FormScript.Apply(f, "ComboBox[2]=Project | Furniture : Desk;click=Copy definitions");
                }),
                "ComboBox[2]=Project | Furniture : Cabinet;click=Clear checks;click=Copy definitions",
                "parameters=Fire Rating  |  Type;click=Copy definitions", "close");

            Assert.Equal(new[] { "Project | Furniture : Cabinet", "Project | Furniture : Desk", "Project | GenericModel : Lamp" }, sources);
            Assert.Equal(new[] { "Asset Code  |  Instance", "Fire Rating  |  Type", "Top Height  |  Instance" }, offered);
            Assert.Contains("The source and target must be different families.", shown[1]);
            Assert.Contains("Check at least one shared parameter.", shown[2]);
            Assert.Contains("0 added; 1 unchanged.", shown[3]);
            // None of the three attempts changed the project, so nothing was reloaded.
            Assert.Empty(ui.ActiveUIDocument.Document.UndoHistory);
        }

        [Fact]
        public void TheUsersSharedParameterFileIsPutBackAndTheTemporaryOneDeleted()
        {
            UIApplication ui = Open();
            string mine = Write("Shared.txt", "# mine\r\n*GROUP\tID\tNAME\r\nGROUP\t1\tOffice\r\n");
            // The user's own shared parameter file is set before the run; the setting and the file
            // must be the same after it.
            ui.Application.SharedParametersFilename = mine;
            Func<string[]> temporary = () => Directory.GetFiles(Path.GetTempPath(), "ZENTANOR-Shared-*.txt");
            string[] before = temporary();
            var shown = Run(ui, "click=Copy definitions", "close");

            Assert.Contains("2 added", shown[1]);
            Assert.Equal(mine, ui.Application.SharedParametersFilename);
            Assert.Equal("# mine\r\n*GROUP\tID\tNAME\r\nGROUP\t1\tOffice\r\n", File.ReadAllText(mine));
            // The same set of the tool's temporary files before and after shows that the one made
            // for the run was deleted.
            Assert.Equal(before, temporary());
        }

        [Fact]
        public void SettingsKeepOnlyValidGuidsAndIgnoreAForeignFile()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            // One invalid GUID and one in braces: only the valid one is kept, and it is read back
            // without braces.
            File.WriteAllText(SettingsFile, "<SharedParameterTransfer source=\"file:a\"><parameter>not a guid</parameter><parameter>{00000000-0000-0000-0000-000000000003}</parameter></SharedParameterTransfer>");
            TransferSettings settings = TransferSettings.Load();
            Assert.Equal("file:a", settings.Source);
            Assert.Equal(new[] { G(3).ToString() }, settings.Checked);

            // A file whose root element isn't the tool's is ignored, so no source is read from it.
            File.WriteAllText(SettingsFile, "<other source=\"file:a\" />");
            Assert.Equal("", TransferSettings.Load().Source);
        }
    }
}
