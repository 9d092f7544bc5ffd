/*
 * Revit external command that copies shared parameter definitions from one loadable family into
 * another. Run gathers candidate families from open family documents, the active project's
 * editable families and remembered files. It then loops around a modal TransferForm, re-reading
 * the source's shared parameters into snapshots whenever the source changes. On "copy" it acquires
 * the target, adds the checked definitions through a temporary shared parameter file, and then
 * reloads the family into the project or saves the file. Documents that Acquire opens itself go
 * into the static retained set, which StopInApiContext later closes.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Rocks.ArrayFamilyByPath;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Zalnetra.JalveLio.SharedParameterTransfer
{
    /// <summary>
    /// Manual mode is needed because Copy starts and commits its own transaction for each
    /// parameter.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TransferCommand : IExternalCommand
    {
        /// <summary>
        /// True only while Execute is on the stack. StopInApiContext refuses to close anything
        /// during that time.
        /// </summary>
        static bool running;
        /// <summary>
        /// Family documents that Acquire opened or edited are recorded here. They stay until
        /// StopInApiContext closes them or Release drops them.
        /// </summary>
        static readonly HashSet<Document> retained = new HashSet<Document>(ReferenceIdentityComparer<Document>.Instance);
        internal static void Release(Document doc) => retained.Remove(doc);
        /// <summary>
        /// Quiescent means no command is running and no acquired document is still held.
        /// </summary>
        public static bool IsQuiescent() => !running && retained.Count == 0;
        /// <summary>
        /// Closes every retained document without saving and returns true only once the set is
        /// empty. It returns false at once while a command runs.
        /// </summary>
        public static bool StopInApiContext()
        {
            if (running) return false;
            foreach (Document doc in retained.ToArray())
            {
                try
                {
                    // An invalid document is dropped without closing. A Close that returns false
                    // or throws leaves the document in the set, so a later call can try again.
                    if (!doc.IsValidObject || doc.Close(false)) retained.Remove(doc);
                }
                catch { }
            }
            return retained.Count == 0;
        }
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // The finally block clears the flag on success, cancellation and failure alike.
            running = true;
            try { Run(data.Application); return Result.Succeeded; }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception e)
            {
                // The error reaches Revit through message and is also shown to the user in a
                // dialog owned by Revit's main window.
                message = e.Message;
                ZalnetraUi.ShowMessage(new RevitOwner(data.Application.MainWindowHandle),
                    "Shared Parameter Transfer", "Transfer stopped", e.Message, MessageBoxIcon.Error);
                return Result.Failed;
            }
            finally { running = false; }
        }
        /// <summary>
        /// Lets picking land only on elements whose family is editable and not in-place, the same
        /// test the choice list uses. References are never accepted.
        /// </summary>
        class FamilyFilter : ISelectionFilter
        {
            public bool AllowElement(Element element)
            {
                Family f = FamilyOf(element);
                return f != null && f.IsEditable && !f.IsInPlace;
            }
            public bool AllowReference(Reference reference, XYZ point) { return false; }
        }
        static void Run(UIApplication ui)
        {
            Autodesk.Revit.ApplicationServices.Application app = ui.Application;
            List<FamilyChoice> choices = new List<FamilyChoice>();
            // Each open family document becomes a choice keyed "open:" plus its path, or plus its
            // title when it has never been saved.
            foreach (Document d in app.Documents)
                if (d.IsFamilyDocument && !d.IsLinked)
                    choices.Add(new FamilyChoice { Key = "open:" + (string.IsNullOrEmpty(d.PathName) ? d.Title : d.PathName),
                        Label = "Open | " + d.Title, Path = d.PathName, OpenDocument = d });
            Document project = ui.ActiveUIDocument == null ? null : ui.ActiveUIDocument.Document;
            // Project families are offered only when the active document is a project, and they
            // are sorted by name.
            if (project != null && !project.IsFamilyDocument)
                choices.AddRange(new FilteredElementCollector(project).OfClass(typeof(Family)).Cast<Family>()
                    .Where(f => f.IsEditable && !f.IsInPlace).OrderBy(f => f.Name).Select(f => new FamilyChoice
                    { Key = "project:" + f.UniqueId, Label = "Project | " + (f.FamilyCategory == null ? "" : f.FamilyCategory.Name + " : ") + f.Name,
                      Project = project, Family = f }));
            TransferSettings settings = TransferSettings.Load();
            // Remembered "file:" keys are re-added only if the file still exists. Otherwise the
            // saved key matches no choice and that side starts empty.
            foreach (string value in new[] { settings.Source, settings.Target })
                if (value.StartsWith("file:", StringComparison.Ordinal) && File.Exists(value.Substring(5))) AddFile(choices, value.Substring(5));
            string sourceKey = settings.Source, targetKey = settings.Target;
            // The current selection overrides the remembered keys: the first distinct family
            // becomes the source and the second the target. Selecting two instances of one family
            // yields one key, so only the source changes.
            if (project != null && ui.ActiveUIDocument != null)
            {
                string[] selected = ui.ActiveUIDocument.Selection.GetElementIds()
                    .Select(id => FamilyOf(project.GetElement(id))).Where(f => f != null && f.IsEditable && !f.IsInPlace)
                    .Select(f => "project:" + f.UniqueId).Distinct().ToArray();
                if (selected.Length > 0) sourceKey = selected[0];
                if (selected.Length > 1) targetKey = selected[1];
            }
            // With nothing chosen yet, an active family document becomes the source.
            if (string.IsNullOrEmpty(sourceKey) && ui.ActiveUIDocument != null && ui.ActiveUIDocument.Document.IsFamilyDocument)
                sourceKey = choices.First(c => c.OpenDocument == ui.ActiveUIDocument.Document).Key;
            List<ParameterSnapshot> parameters = new List<ParameterSnapshot>();
            string sourceRead = null;
            string state = "Choose a source and target family. Only definitions are copied.";
            bool sourceFromSettings = false;
            // Each pass shows the dialog once. The only way out is the "close" action, or an
            // exception thrown outside the inner try blocks.
            while (true)
            {
                FamilyChoice source = choices.FirstOrDefault(c => c.Key == sourceKey);
                // The source is read again only when its key differs from the last one read. A
                // failed read still records the key, so the same failure is not retried on every
                // pass.
                if (source != null && sourceRead != sourceKey)
                {
                    try
                    {
                        // The snapshot is a plain list taken while the acquired document is held.
                        // The list stays usable after disposal.
                        using (AcquiredFamily acquired = Acquire(app, source)) parameters = Snapshot(acquired.Document);
                        // The form receives true when the saved checked set was recorded for a
                        // different source key. After the first dialog closes, the flag is reset
                        // to false.
                        sourceFromSettings = settings.ParameterSource != sourceKey;
                        state = parameters.Count + " shared parameter definitions available.";
                    }
                    catch (Exception e) { parameters.Clear(); state = "Cannot read source: " + e.Message; }
                    sourceRead = sourceKey;
                }
                using (TransferForm ui2 = new TransferForm(choices, sourceKey, targetKey, parameters, settings,
                    sourceFromSettings, state, project != null && !project.IsFamilyDocument))
                {
                    ui2.ShowDialog(new RevitOwner(ui.MainWindowHandle));
                    sourceKey = ui2.SourceKey; targetKey = ui2.TargetKey;
                    // The checked GUIDs are stored only when the form reports the parameter list
                    // of the source actually read, and that list is non-empty. The choice of
                    // source and target is always saved.
                    if (parameters.Count > 0 && ui2.ParameterSourceKey == sourceRead)
                    {
                        settings.Checked = ui2.CheckedGuids;
                        settings.ParameterSource = sourceRead;
                    }
                    settings.Source = sourceKey;
                    settings.Target = targetKey;
                    settings.Save();
                    sourceFromSettings = false;
                    if (ui2.Action == "close") break;
                    // Clearing sourceRead forces a fresh snapshot on the next pass.
                    if (ui2.Action == "refresh") sourceRead = null;
                    if (ui2.Action == "browse-source" || ui2.Action == "browse-target")
                    {
                        // A cancelled file dialog keeps both keys unchanged.
                        using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Revit families (*.rfa)|*.rfa", CheckFileExists = true, Multiselect = false, Title = "Choose family" })
                            if (dlg.ShowDialog(new RevitOwner(ui.MainWindowHandle)) == DialogResult.OK)
                            {
                                // AddFile returns the key of any existing choice with the same
                                // path. That choice is then selected instead of a duplicate.
                                string key = AddFile(choices, dlg.FileName);
                                if (ui2.Action == "browse-source") sourceKey = key; else targetKey = key;
                            }
                        continue;
                    }
                    if (ui2.Action == "pick-source" || ui2.Action == "pick-target")
                    {
                        try
                        {
                            Reference reference = ui.ActiveUIDocument.Selection.PickObject(ObjectType.Element, new FamilyFilter(), "Pick a loadable family instance");
                            Family family = FamilyOf(project.GetElement(reference));
                            if (ui2.Action == "pick-source") sourceKey = "project:" + family.UniqueId; else targetKey = "project:" + family.UniqueId;
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { state = "Picking cancelled. Your choices were kept."; }
                        continue;
                    }
                    // Any other action simply redisplays the dialog with the updated keys.
                    if (ui2.Action != "copy") continue;
                    source = choices.FirstOrDefault(c => c.Key == sourceKey);
                    FamilyChoice target = choices.FirstOrDefault(c => c.Key == targetKey);
                    try
                    {
                        if (source == null || target == null) throw new InvalidOperationException("Choose both families.");
                        // The two sides count as the same family when the keys match, or when both
                        // have paths that resolve to the same full path ignoring case.
                        if (source.Key == target.Key || (!string.IsNullOrEmpty(source.Path) && !string.IsNullOrEmpty(target.Path) &&
                            string.Equals(Path.GetFullPath(source.Path), Path.GetFullPath(target.Path), StringComparison.OrdinalIgnoreCase)))
                            throw new InvalidOperationException("The source and target must be different families.");
                        // Only snapshots whose GUID string is in the checked set are copied. Both
                        // sides use Guid.ToString, and the set compares ignoring case.
                        List<ParameterSnapshot> chosen = parameters.Where(p => settings.Checked.Contains(p.Identity.Guid.ToString())).ToList();
                        if (chosen.Count == 0) throw new InvalidOperationException("Check at least one shared parameter.");
                        using (AcquiredFamily targetDoc = Acquire(app, target))
                        {
                            string report;
                            // Saving or reloading happens only when at least one definition was
                            // added. When none were, the report alone is shown.
                            if (Copy(app, targetDoc.Document, chosen, out report) > 0)
                            {
                                if (target.Project != null)
                                {
                                    // A null result from LoadFamily is treated as a failure, so
                                    // the success line is not appended.
                                    if (targetDoc.Document.LoadFamily(target.Project,
                                            new PreserveValuesLoadOptions(target.Family.Name)) == null)
                                        throw new InvalidOperationException(
                                            "The family could not be reloaded. No project reload was confirmed.");
                                    report += "\r\nTarget reloaded into project; existing type values retained.";
                                }
                                else if (targetDoc.Owned)
                                {
                                    // Owned marks a document that Acquire opened from a file. It
                                    // is written back over its own path. Documents the user
                                    // already had open are left unsaved.
                                    targetDoc.Document.SaveAs(target.Path,
                                        new SaveAsOptions { OverwriteExistingFile = true });
                                    report += "\r\nTarget family file saved.";
                                }
                                else
                                    report += "\r\nTarget is open. Save it normally when ready.";
                            }
                            state = report;
                        }
                    }
                    catch (Exception e) { state = "Transfer stopped: " + e.Message; }
                }
            }
        }
        /// <summary>
        /// An instance maps to its symbol's family, and a symbol to its family. A family maps to
        /// itself, and anything else gives null.
        /// </summary>
        static Family FamilyOf(Element element)
        {
            FamilyInstance fi = element as FamilyInstance;
            if (fi != null) return fi.Symbol.Family;
            FamilySymbol fs = element as FamilySymbol;
            if (fs != null) return fs.Family;
            return element as Family;
        }
        /// <summary>
        /// The path is normalised before the case-insensitive match. A file already present as any
        /// choice, including an open document, is therefore not listed twice.
        /// </summary>
        static string AddFile(List<FamilyChoice> choices, string path)
        {
            path = Path.GetFullPath(path);
            FamilyChoice existing = choices.FirstOrDefault(c => string.Equals(c.Path, path, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing.Key;
            FamilyChoice choice = new FamilyChoice { Key = "file:" + path, Path = path, Label = "File | " + path };
            choices.Add(choice);
            return choice.Key;
        }
        /// <summary>
        /// Tried in order: the choice's open document, then any open document with the same path,
        /// then EditFamily for a project family or OpenDocumentFile for a file. Only the last route
        /// sets Owned and adds the document to retained.
        /// </summary>
        static AcquiredFamily Acquire(Autodesk.Revit.ApplicationServices.Application app, FamilyChoice choice)
        {
            if (choice.OpenDocument != null) return new AcquiredFamily { Document = choice.OpenDocument };
            if (!string.IsNullOrEmpty(choice.Path))
                foreach (Document open in app.Documents)
                    if (string.Equals(open.PathName, choice.Path, StringComparison.OrdinalIgnoreCase)) return new AcquiredFamily { Document = open };
            Document document = choice.Project != null ? choice.Project.EditFamily(choice.Family) : app.OpenDocumentFile(choice.Path);
            // A non-family file is closed unsaved before the error, so it is never left open or
            // retained.
            if (!document.IsFamilyDocument)
            {
                document.Close(false);
                throw new InvalidOperationException("Choose a loadable family file.");
            }
            retained.Add(document);
            return new AcquiredFamily { Document = document, Owned = true };
        }
        /// <summary>
        /// Only shared parameters are captured, sorted by name ignoring case. Visible, the
        /// description and HideWhenNoValue are read by reflection, so a missing member falls back
        /// to true, "" and false.
        /// </summary>
        static List<ParameterSnapshot> Snapshot(Document doc)
        {
            List<ParameterSnapshot> list = new List<ParameterSnapshot>();
            foreach (FamilyParameter parameter in doc.FamilyManager.Parameters)
                if (parameter.IsShared)
                {
                    System.Reflection.PropertyInfo visibleProperty = parameter.Definition.GetType().GetProperty("Visible");
                    ParameterSnapshot snapshot = new ParameterSnapshot
                    {
                        Identity = Identity(parameter),
                        Visible = visibleProperty == null || (bool)visibleProperty.GetValue(parameter.Definition, null),
                        UserModifiable = parameter.UserModifiable,
                        Reporting = parameter.IsReporting,
                        Description = ""
                    };
                    snapshot.Type = parameter.Definition.GetDataType();
                    snapshot.Group = parameter.Definition.GetGroupTypeId();
                    SharedParameterElement shared = doc.GetElement(parameter.Id) as SharedParameterElement;
                    if (shared != null)
                    {
                        System.Reflection.MethodInfo describe = shared.GetType().GetMethod("GetDescription", Type.EmptyTypes);
                        if (describe != null) snapshot.Description = describe.Invoke(shared, null) as string ?? "";
                    }
                    System.Reflection.PropertyInfo hideProperty = parameter.Definition.GetType().GetProperty("HideWhenNoValue");
                    if (hideProperty != null) snapshot.HideWhenNoValue = (bool)hideProperty.GetValue(parameter.Definition, null);
                    list.Add(snapshot);
                }
            return list.OrderBy(p => p.Identity.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// Non-shared parameters get an empty GUID. The target's existing parameters, shared or
        /// not, are described the same way for the conflict check in Copy.
        /// </summary>
        static ParameterIdentity Identity(FamilyParameter fp)
        {
            return new ParameterIdentity
            {
                Guid = fp.IsShared ? fp.GUID : Guid.Empty,
                Name = fp.Definition.Name,
                Instance = fp.IsInstance,
                DataType = fp.Definition.GetDataType().TypeId,
                Group = fp.Definition.GetGroupTypeId().TypeId
            };
        }
        /// <summary>
        /// AddParameter needs an ExternalDefinition, so Copy points the application at a fresh
        /// temporary shared parameter file. It creates each definition there with the source GUID,
        /// then adds it to the target.
        /// </summary>
        static int Copy(Autodesk.Revit.ApplicationServices.Application app, Document target,
            List<ParameterSnapshot> parameters, out string report)
        {
            // The target must be writable and have no open transaction, because each parameter
            // gets its own transaction below.
            if (target.IsReadOnly || target.IsModifiable)
                throw new InvalidOperationException("Finish the active edit/transaction before copying.");
            List<ParameterIdentity> existing = target.FamilyManager.Parameters.Cast<FamilyParameter>().Select(Identity).ToList();
            List<string> rows = new List<string>();
            int added = 0;
            string original = app.SharedParametersFilename;
            // A new GUID in the name gives every call its own temporary file.
            string temp = Path.Combine(Path.GetTempPath(), "ZENTANOR-Shared-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(temp, "# ZENTANOR temporary shared definitions\r\n");
            try
            {
                app.SharedParametersFilename = temp;
                DefinitionFile file = app.OpenSharedParameterFile();
                if (file == null) throw new InvalidOperationException("Temporary definition file could not be opened.");
                DefinitionGroup group = file.Groups.Create("ZENTANOR Transfer");
                foreach (ParameterSnapshot snapshot in parameters)
                {
                    // A non-null result is the reason to skip. Skipped parameters are reported
                    // with that reason and counted as unchanged.
                    string skip = TransferPlan.Conflict(snapshot.Identity, existing);
                    if (skip != null) { rows.Add(snapshot.Identity.Name + " — " + skip); continue; }
                    try
                    {
                        ExternalDefinition definition;
                        using (ExternalDefinitionCreationOptions options = new ExternalDefinitionCreationOptions(snapshot.Identity.Name, snapshot.Type))
                        {
                            options.GUID = snapshot.Identity.Guid;
                            options.Visible = snapshot.Visible;
                            options.UserModifiable = snapshot.UserModifiable;
                            options.Description = snapshot.Description;
                            System.Reflection.PropertyInfo hide = options.GetType().GetProperty("HideWhenNoValue");
                            if (hide != null) hide.SetValue(options, snapshot.HideWhenNoValue, null);
                            definition = group.Definitions.Create(options) as ExternalDefinition;
                        }
                        // One transaction per parameter means a rollback discards only that
                        // parameter, and the loop goes on with the rest.
                        using (Transaction transaction = new Transaction(target, "ZENTANOR | Copy shared parameter definition"))
                        {
                            transaction.Start();
                            // RollbackErrors deletes warnings and rolls back on any error. A
                            // rolled-back parameter then fails the Commit check and is reported as
                            // not added.
                            transaction.SetFailureHandlingOptions(transaction.GetFailureHandlingOptions()
                                .SetFailuresPreprocessor(new RollbackErrors()).SetClearAfterRollback(true));
                            FamilyParameter added2 = target.FamilyManager.AddParameter(definition, snapshot.Group, snapshot.Identity.Instance);
                            if (snapshot.Reporting) target.FamilyManager.MakeReporting(added2);
                            if (transaction.Commit() != TransactionStatus.Committed)
                                throw new InvalidOperationException("Revit rolled back the parameter.");
                        }
                        // The new identity joins the existing list, so later snapshots in the same
                        // batch are checked against it.
                        existing.Add(snapshot.Identity);
                        added++;
                        rows.Add(snapshot.Identity.Name + " — Added");
                    }
                    catch (Exception e) { rows.Add(snapshot.Identity.Name + " — Not added: " + e.Message); }
                }
            }
            finally
            {
                // A null original filename is restored as an empty string. The nested finally
                // deletes the temporary file even if restoring throws.
                try { app.SharedParametersFilename = original ?? ""; }
                finally { File.Delete(temp); }
            }
            // For example, five chosen parameters with three added give "3 added; 2 unchanged."
            // followed by one row per parameter.
            report = added + " added; " + (parameters.Count - added) + " unchanged.\r\n" + string.Join("\r\n", rows);
            return added;
        }
        /// <summary>
        /// Warnings are deleted and any failure of another severity forces a rollback. With no
        /// failures at all, processing continues.
        /// </summary>
        class RollbackErrors : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor access)
            {
                bool fatal = false;
                foreach (FailureMessageAccessor failure in access.GetFailureMessages())
                    if (failure.GetSeverity() == FailureSeverity.Warning) access.DeleteWarning(failure); else fatal = true;
                return fatal ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
            }
        }
        /// <summary>
        /// Parameter values are never overwritten on reload. For nested shared families, the one
        /// named like the reloaded root keeps the project's version and the others take the
        /// family's version.
        /// </summary>
        sealed class PreserveValuesLoadOptions : IFamilyLoadOptions
        {
            readonly string rootName;
            internal PreserveValuesLoadOptions(string name) { rootName = name; }
            public bool OnFamilyFound(bool used, out bool overwrite) { overwrite = false; return true; }
            public bool OnSharedFamilyFound(Family family, bool used, out FamilySource source, out bool overwrite)
            {
                overwrite = false;
                source = family.Name == rootName ? FamilySource.Project : FamilySource.Family;
                return true;
            }
        }
        /// <summary>
        /// Wraps Revit's main window handle so WinForms dialogs open modal to Revit.
        /// </summary>
        sealed class RevitOwner : IWin32Window
        {
            readonly IntPtr handle;
            internal RevitOwner(IntPtr value) { handle = value; }
            public IntPtr Handle { get { return handle; } }
        }
    }
}
