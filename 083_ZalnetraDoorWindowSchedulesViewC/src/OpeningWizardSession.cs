/*
 * Runs a modeless, three-page Revit wizard bound to one document: a scope page that collects the
 * door and window types in use, a settings page that creates or deletes their views, and a sheet
 * page that places them on sheets. Form events never touch the model directly; they call Queue,
 * which stores one Request and raises an ExternalEvent, and Revit later calls Execute, which reads
 * that request and acts on it. Only one request can be queued or running at a time. The shared
 * settings object is written back through a merge that keeps the stored entries of types not being
 * edited. Page swaps set the switching flag so the close handlers can tell them apart from a user
 * closing the wizard, and a close during a run is deferred until Execute's finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    /// <summary>
    /// Revit calls Execute on its API thread after externalEvent.Raise succeeds, and GetName to
    /// label the handler.
    /// </summary>
    internal sealed class OpeningWizardSession : IExternalEventHandler
    {
        /// <summary>
        /// Sentinel report meaning nothing needs showing; CreateViews returns it when its report is
        /// empty, and results are compared to it ordinally to decide whether to open a report
        /// dialog.
        /// </summary>
        private const string NoIssuesReport = "No unexecuted or failed items.";
        private readonly Document document;
        private readonly ExternalEvent externalEvent;
        /// <summary>
        /// The single queued request; Queue sets it and Execute reads it and resets it to None
        /// before doing any work.
        /// </summary>
        private Request pending = Request.None;
        /// <summary>
        /// True only while Execute is inside its try block; Closing uses it to refuse a close
        /// mid-run, and HasPendingWork uses it to block new requests.
        /// </summary>
        private bool running;
        /// <summary>
        /// Once true, it is never cleared: Queue refuses new work, Execute skips any queued
        /// request, and the CreateViews loops stop after the view in progress.
        /// </summary>
        private bool closeRequested;
        /// <summary>
        /// Set around programmatic Hide, Close and Dispose of pages so Closing and Closed ignore
        /// them rather than ending the session.
        /// </summary>
        private bool switching;
        /// <summary>
        /// Every assignment sets it to true, so once anything has been written to the project, each
        /// later failure in this session also reports that earlier committed work is kept.
        /// </summary>
        private bool retainedCommit;
        private OpeningScopeForm scope;
        private ViewCreatorForm form;
        private SheetPreparationForm sheetForm;
        private SheetPreparationCatalog sheetCatalog;
        private SheetPreparationSettings sheetSettings;
        private PortableProjectSettings settings;
        /// <summary>
        /// Types checked on the scope page when Next ran; it stays null until then, and
        /// SaveSettingsPreservingLatest treats null as no edited types.
        /// </summary>
        private List<SelectedOpeningType> selected;
        private RevitViewCatalog catalog;

        internal bool IsDisposed { get; private set; }
        /// <summary>
        /// A request counts as pending from Queue until Execute picks it up, then running covers
        /// the rest of the run, so there is no gap between the two.
        /// </summary>
        internal bool HasPendingWork { get { return pending != Request.None || running; } }

        internal OpeningWizardSession(Document document)
        {
            this.document = document;
            // One event per session; it is raised for every request and disposed only through
            // DisposeEvent.
            externalEvent = ExternalEvent.Create(this);
        }

        /// <summary>
        /// Shows the scope page and, when a saved collection exists, queues a Collect at once so
        /// the previous type list and checks come back.
        /// </summary>
        internal void Open()
        {
            // A failed load does not stop the wizard: a warning is shown and default settings are
            // used, and the stored settings are left as they are.
            try { settings = RevitSettingsStore.Load(document); }
            catch (Exception exception)
            {
                ZalnetraUi.ShowMessage(null, "Create Openings Views", "Saved Settings Ignored",
                    "Saved settings are invalid and were not changed.\n\n" + exception.Message, MessageBoxIcon.Warning);
                settings = new PortableProjectSettings();
            }
            scope = new OpeningScopeForm(document, settings.Scopes);
            scope.CollectRequested += delegate { Queue(Request.Collect); };
            // Only updates the in-memory mask; it reaches the project on the next save path, such
            // as SaveScopeMemory.
            scope.ScopeChanged += delegate { settings.Scopes = scope.ScopeMask; };
            scope.TypeSelectionChanged += delegate { };
            scope.NextRequested += delegate { Queue(Request.Next); };
            scope.FormClosing += Closing;
            scope.FormClosed += Closed;
            WindowPlacementStore.Attach(scope);
            scope.Show();
            // CollectedTypeKeys being non-empty is the only sign that a previous collection was
            // saved.
            if (settings.CollectedTypeKeys.Count > 0)
            {
                scope.SetStatus("Restoring the saved collection...");
                Queue(Request.Collect);
            }
        }

        /// <summary>
        /// closeRequested is set first so no request can be queued while the pages close;
        /// CloseWindows sets switching, so the close handlers do not run a second teardown.
        /// </summary>
        internal void AbortOpen()
        {
            closeRequested = true;
            CloseWindows();
            DisposeEvent();
        }

        /// <summary>
        /// Brings the deepest live page forward, sheet page before settings page before scope page,
        /// restoring it first if it is minimized.
        /// </summary>
        internal void ShowExisting()
        {
            System.Windows.Forms.Form active = sheetForm != null && !sheetForm.IsDisposed ? (System.Windows.Forms.Form)sheetForm : (form != null && !form.IsDisposed ? (System.Windows.Forms.Form)form : scope);
            if (active != null && !active.IsDisposed)
            {
                if (active.WindowState == FormWindowState.Minimized) active.WindowState = FormWindowState.Normal;
                active.Show();
                active.Activate();
            }
        }

        /// <summary>
        /// Refused while disposed, closing, or with a request already queued or running, so a
        /// second click during work is dropped rather than queued behind it.
        /// </summary>
        private void Queue(Request request)
        {
            if (IsDisposed || closeRequested || HasPendingWork) return;
            // pending must be set before Raise, because Execute may read it as soon as Revit
            // accepts the event.
            pending = request;
            BeginOperationProgress(request);
            // Only requests that change the model or collect types disable the pages; navigation
            // requests such as Next, OpenSheet or the Back requests leave them enabled.
            if (BlocksCurrentPage(request)) Busy(true);
            try
            {
                ExternalEventRequest queued = externalEvent.Raise();
                // Pending is accepted too, since it means the event is already waiting to run; any
                // other result is turned into an exception so the catch below undoes the busy
                // state.
                if (queued != ExternalEventRequest.Accepted && queued != ExternalEventRequest.Pending)
                    throw new InvalidOperationException("Revit could not queue the request. Try again.");
            }
            catch (Exception exception)
            {
                // Undoes what was set above in reverse, so the page is usable again and the
                // progress bar shows failure.
                pending = Request.None;
                if (BlocksCurrentPage(request)) Busy(false);
                CompleteOperationProgress(request, false);
                Status(exception.Message);
            }
        }

        public string GetName() { return "ZENTANOR Create Openings Views — project-bound wizard"; }

        /// <summary>
        /// Handles one queued request per call; every branch runs inside one try whose finally
        /// clears running and either finishes the progress or, if a close was requested, tears the
        /// session down.
        /// </summary>
        public void Execute(UIApplication application)
        {
            // Guards against a second call while a run is still active, for example one reached
            // during DoEvents inside CreateViews or sheet preparation.
            if (IsDisposed || running) return;
            Request request = pending;
            pending = Request.None;
            running = true;
            bool succeeded = false;
            try
            {
                // Returning here still runs the finally block, which performs the deferred close
                // or clears the busy state.
                if (closeRequested || request == Request.None) return;
                SetOperationProgress(request, 5);
                // The wizard stays bound to the document it was opened on; if another project is
                // active or this one was closed, every request fails here with an instruction to
                // the user.
                if (!document.IsValidObject || application.ActiveUIDocument == null || !document.Equals(application.ActiveUIDocument.Document))
                    throw new InvalidOperationException("The original project is closed or inactive. Activate that project and try again, or close this window.");
                if (document.IsReadOnly || document.IsFamilyDocument) throw new InvalidOperationException("The original project is not currently editable.");
                if (request == Request.Collect)
                {
                    // Collects the types placed in the model for the current scope mask; skipped
                    // receives a report of instances that could not be classified, shown after the
                    // list is updated.
                    List<SelectedOpeningType> values = RevitViewCatalog.CollectUsedTypes(document, (OpeningScope)scope.ScopeMask, out string skipped);
                    SetOperationProgress(request, 70);
                    // The saved collected and selected keys are passed in so the page can restore
                    // earlier check states on the new list.
                    scope.SetCollected(values, settings.CollectedTypeKeys, settings.SelectedTypeKeys);
                    SaveScopeMemory();
                    SetOperationProgress(request, 95);
                    if (!string.IsNullOrEmpty(skipped)) ZalnetraUi.ShowReport(scope, "Create Openings Views", "Unclassified instances skipped", skipped);
                }
                else if (request == Request.SaveScope)
                {
                    settings.Scopes = scope.ScopeMask;
                    // With a current collection the keys are saved along with the mask; without
                    // one only the mask changes, so a saved collection is not overwritten with
                    // empty keys.
                    if (scope.HasCurrentCollection)
                    {
                        SaveScopeMemory();
                    }
                    else
                    {
                        SaveSettingsPreservingLatest();
                        retainedCommit = true;
                    }
                }
                else if (request == Request.Next)
                {
                    // The checked types are fixed here and reused by every later request of the
                    // settings page, including the merge in SaveSettingsPreservingLatest.
                    selected = scope.SelectedTypes;
                    settings.Scopes = scope.ScopeMask;
                    if (selected == null || selected.Count == 0) throw new InvalidOperationException("Check at least one family type.");
                    SaveScopeMemory();
                    catalog = RevitViewCatalog.Read(document);
                    catalog.ReadNameParameters(document, selected);
                    // Returns true when stored choices pointed at view types or templates not in
                    // this project and were swapped, so the corrected settings are saved at once.
                    if (catalog.ReplaceUnavailableChoices(settings))
                    {
                        SaveSettingsPreservingLatest();
                        retainedCommit = true;
                    }
                    form = new ViewCreatorForm(document, selected, catalog, settings);
                    form.SaveRequested += delegate { Queue(Request.Save); };
                    // The session's settings are rebuilt from the form's state after each edit, so
                    // Closing, Back and later requests see the latest draft.
                    form.DraftChanged += delegate { settings = PortableSettingsCodec.Deserialize(PortableSettingsCodec.Serialize(form.Settings)); };
                    form.CreateRequested += delegate { Queue(Request.Create); };
                    form.DeleteViewsRequested += delegate { Queue(Request.DeleteViews); };
                    form.AddToSheetRequested += delegate { Queue(Request.OpenSheet); };
                    form.BackRequested += delegate { Queue(Request.BackSettings); };
                    form.FormClosing += Closing;
                    form.FormClosed += Closed;
                    // The scope page is hidden, not closed, so Back can show it again with its
                    // collection intact.
                    switching = true;
                    WindowPlacementStore.Capture(scope);
                    scope.Hide();
                    WindowPlacementStore.Attach(form);
                    var maintenanceService = new OpeningMaintenanceService(document);
                    // The delete button is enabled only if at least one bundle already has views
                    // created by the tool.
                    form.SetMaintenanceAvailability(SheetPreparationCatalog.Read(document, settings).Bundles.Any(maintenanceService.HasCreatedViews));
                    switching = false;
                    form.Show();
                }
                else if (request == Request.DeleteViews)
                {
                    // Picks up the form's latest draft before reading bundles, so the bundle list
                    // reflects the current settings.
                    settings = PortableSettingsCodec.Deserialize(PortableSettingsCodec.Serialize(form.Settings));
                    sheetCatalog = SheetPreparationCatalog.Read(document, settings);
                    var maintenance = new OpeningMaintenanceService(document);
                    var candidates = sheetCatalog.Bundles.Where(maintenance.HasCreatedViews).ToList();
                    // With nothing to delete, the button is disabled and the branch returns;
                    // succeeded stays false, but finally still clears the busy state.
                    if (candidates.Count == 0)
                    {
                        form.SetMaintenanceAvailability(false);
                        Status("No tool-created views are available to delete.");
                        return;
                    }
                    // The dialog reports progress on a 5 to 95 scale: 3 of 6 types deleted gives 5
                    // + 3 * 90 / 6 = 50, and a total of 0 jumps straight to 95.
                    string report = RunMaintenanceDialog(form, candidates,
                        "Select door / window types whose tool-created views will be deleted",
                        "Delete Selected Views",
                        (chosen, progress) => maintenance.DeleteCreatedViews(chosen, (complete, total) => progress(5 + (total <= 0 ? 90 : complete * 90 / total))));
                    // A null report means the dialog was closed without a successful run, so
                    // nothing was deleted.
                    if (report == null) { Status("Delete cancelled; no views were changed."); return; }
                    retainedCommit = true;
                    sheetCatalog = SheetPreparationCatalog.Read(document, settings);
                    form.SetMaintenanceAvailability(sheetCatalog.Bundles.Any(maintenance.HasCreatedViews));
                    // A report is shown only when some views were kept; a full success updates the
                    // availability silently.
                    if (report.IndexOf("Not deleted:", StringComparison.Ordinal) >= 0)
                        ZalnetraUi.ShowReport(form, "Create Openings Views", "Delete Created Views — one Undo item", report);
                }
                else if (request == Request.OpenSheet)
                {
                    // Settings are saved before reading bundles, so the sheet page works from the
                    // same settings the project now holds.
                    settings = PortableSettingsCodec.Deserialize(PortableSettingsCodec.Serialize(form.Settings));
                    SaveSettingsPreservingLatest();
                    retainedCommit = true;
                    form.ProjectSettingsCommitted = true;
                    sheetCatalog = SheetPreparationCatalog.Read(document, settings);
                    // The sheet page needs at least one bundle of created views; otherwise the
                    // wizard stays on the settings page with this message.
                    if (sheetCatalog.Bundles.Count == 0) throw new InvalidOperationException("Create at least one opening view before preparing a sheet.");
                    sheetSettings = SheetPreparationSettingsStore.Load(document);
                    // Stored sheet settings are adjusted to the current bundle list, and saved
                    // only if that adjustment changed something.
                    if (SheetPreparationSettingsStore.NormalizeForCatalog(sheetSettings, sheetCatalog))
                    {
                        SheetPreparationSettingsStore.Save(document, sheetSettings);
                        retainedCommit = true;
                    }
                    sheetForm = new SheetPreparationForm(sheetCatalog, sheetSettings);
                    sheetForm.SaveRequested += delegate { Queue(Request.SaveSheet); };
                    sheetForm.DraftChanged += delegate { sheetSettings = sheetForm.Settings; };
                    sheetForm.PrepareRequested += delegate { Queue(Request.PrepareSheet); };
                    sheetForm.RemoveFromSheetsRequested += delegate { Queue(Request.RemoveFromSheets); };
                    sheetForm.BackRequested += delegate { Queue(Request.BackSheet); };
                    sheetForm.FormClosing += Closing;
                    sheetForm.FormClosed += Closed;
                    // Remove From Sheets is enabled only when at least one bundle is already
                    // placed on a sheet by the tool.
                    sheetForm.SetRemoveAvailability(sheetCatalog.Bundles.Any(new OpeningMaintenanceService(document).HasSheetPlacement));
                    switching = true;
                    WindowPlacementStore.Capture(form);
                    form.Hide();
                    WindowPlacementStore.Attach(sheetForm);
                    switching = false;
                    sheetForm.Show();
                }
                else if (request == Request.BackSettings)
                {
                    // The draft is saved before leaving so the settings page can be rebuilt from
                    // stored settings next time.
                    settings = PortableSettingsCodec.Deserialize(PortableSettingsCodec.Serialize(form.Settings));
                    SaveSettingsPreservingLatest();
                    retainedCommit = true;
                    form.ProjectSettingsCommitted = true;
                    Back();
                }
                else if (request == Request.BackSheet)
                {
                    // Sheet settings are saved before going back, so reopening the sheet page
                    // loads the same choices.
                    sheetSettings = sheetForm.Settings;
                    SheetPreparationSettingsStore.Save(document, sheetSettings);
                    retainedCommit = true;
                    BackFromSheet();
                }
                else if (request == Request.RemoveFromSheets)
                {
                    // Uses the session settings as they stand; the settings page is hidden while
                    // this page is open, so they are not refreshed from it.
                    sheetCatalog = SheetPreparationCatalog.Read(document, settings);
                    var maintenance = new OpeningMaintenanceService(document);
                    var candidates = sheetCatalog.Bundles.Where(maintenance.HasSheetPlacement).ToList();
                    if (candidates.Count == 0)
                    {
                        sheetForm.SetRemoveAvailability(false);
                        Status("No tool-created sheet placement is available to remove.");
                        return;
                    }
                    // Same 5 to 95 progress mapping as the delete dialog; a null report means
                    // nothing was removed.
                    string report = RunMaintenanceDialog(sheetForm, candidates,
                        "Select door / window types to remove from sheets",
                        "Remove Selected From Sheets",
                        (chosen, progress) => maintenance.RemoveFromSheets(chosen, (complete, total) => progress(5 + (total <= 0 ? 90 : complete * 90 / total))));
                    if (report == null) { Status("Removal cancelled; no sheet placement was changed."); return; }
                    retainedCommit = true;
                    sheetCatalog = SheetPreparationCatalog.Read(document, settings);
                    sheetForm.SetRemoveAvailability(sheetCatalog.Bundles.Any(maintenance.HasSheetPlacement));
                    // The report dialog opens only when some placements were left in place.
                    if (report.IndexOf("Not removed:", StringComparison.Ordinal) >= 0)
                        ZalnetraUi.ShowReport(sheetForm, "Create / Prepare Doors & Windows Sheet", "Remove From Sheets — one Undo item", report);
                }
                else if (request == Request.SaveSheet || request == Request.PrepareSheet)
                {
                    sheetSettings = sheetForm.Settings;
                    sheetCatalog = SheetPreparationCatalog.Read(document, settings);
                    // The result is ignored here: the normalized settings are either saved below
                    // or passed to preparation without a separate save.
                    SheetPreparationSettingsStore.NormalizeForCatalog(sheetSettings, sheetCatalog);
                    if (request == Request.SaveSheet)
                    {
                        SheetPreparationSettingsStore.Save(document, sheetSettings);
                        retainedCommit = true;
                        Status("Sheet settings saved inside this project.");
                    }
                    else
                    {
                        string report;
                        // Groups the settings save and every sheet transaction, so the whole
                        // preparation becomes one Undo item.
                        using (TransactionGroup group = new TransactionGroup(document, "ZENTANOR Prepare Doors Windows Sheet"))
                        {
                            if (group.Start() != TransactionStatus.Started)
                                throw new InvalidOperationException("Unable to start the sheet-preparation Undo group.");
                            try
                            {
                                SheetPreparationSettingsStore.Save(document, sheetSettings);
                                // Only bundles whose keys are in SelectedKeys are prepared; an
                                // empty selection passes an empty list.
                                List<SheetOpeningBundle> chosen = sheetCatalog.Bundles.Where(item => sheetSettings.SelectedKeys.Contains(item.Key)).ToList();
                                SetOperationProgress(request, 12);
                                // Progress maps to 12 through 90: 5 of 10 bundles gives 12 + 5 *
                                // 78 / 10 = 51, and a total of 0 stays at 12; DoEvents lets the
                                // page repaint and receive a close click, which Closing defers.
                                report = new SheetPreparationService(document).Prepare(sheetCatalog, sheetSettings, chosen, settings.PlanCropOffsetMm, (complete, total) =>
                                {
                                    SetOperationProgress(request, 12 + (total <= 0 ? 0 : complete * 78 / total));
                                    System.Windows.Forms.Application.DoEvents();
                                });
                                // Assimilate merges the inner transactions into the group's single
                                // Undo entry; any other status is treated as failure and goes to
                                // the rollback below.
                                if (group.Assimilate() != TransactionStatus.Committed)
                                    throw new InvalidOperationException("Sheet preparation did not commit.");
                                SetOperationProgress(request, 95);
                            }
                            catch
                            {
                                // The group is rolled back only if it is still open, and the
                                // original exception is rethrown to the outer catch.
                                if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
                                throw;
                            }
                        }
                        retainedCommit = true;
                        sheetCatalog = SheetPreparationCatalog.Read(document, settings);
                        sheetForm.SetRemoveAvailability(sheetCatalog.Bundles.Any(new OpeningMaintenanceService(document).HasSheetPlacement));
                        if (!string.Equals(report, NoIssuesReport, StringComparison.Ordinal))
                            ZalnetraUi.ShowReport(sheetForm, "Create / Prepare Doors & Windows Sheet", "Preparation Results — one Undo item", report);
                    }
                }
                else
                {
                    settings = PortableSettingsCodec.Deserialize(PortableSettingsCodec.Serialize(form.Settings));
                    PortableSettingsCodec.UseGlobalChoices(settings, selected.Select(item => item.Identity));
                    // Create needs at least one Plan, Elevation or Section requested; Save is
                    // allowed even with none.
                    if (request == Request.Create && !PortableSettingsCodec.HasRequestedViews(settings)) throw new InvalidOperationException("Nothing to create. Check Plan, Elevation or Section.");
                    catalog = RevitViewCatalog.Read(document);
                    catalog.ReadNameParameters(document, selected);
                    // The catalog is re-read because the project may have changed since Next; any
                    // replaced choices are saved with the rest below.
                    catalog.ReplaceUnavailableChoices(settings);
                    // A copy holding only the three defaults, so ValidateMappings checks just
                    // those mappings against this project.
                    PortableProjectSettings defaults = new PortableProjectSettings
                    {
                        DefaultPlan = settings.DefaultPlan,
                        DefaultElevation = settings.DefaultElevation,
                        DefaultSection = settings.DefaultSection
                    };
                    string error = RevitSettingsStore.ValidateMappings(defaults, catalog);
                    if (!string.IsNullOrEmpty(error)) throw new InvalidOperationException(error);
                    PortableProjectSettings latest = RevitSettingsStore.Load(document);
                    var editedKeys = new HashSet<string>(selected.Select(item => item.Identity.Key), StringComparer.Ordinal);
                    // Merges with what is stored now: entries of unselected types come from the
                    // stored settings and entries of selected types from the draft. With A, B and
                    // C stored and A selected, the result is stored B and C followed by the
                    // draft's A.
                    settings.Types = latest.Types.Where(item => !editedKeys.Contains(item.Identity.Key))
                        .Concat(settings.Types.Where(item => editedKeys.Contains(item.Identity.Key))).ToList();
                    if (request == Request.Save)
                    {
                        RevitSettingsStore.Save(document, settings);
                        retainedCommit = true;
                        form.ProjectSettingsCommitted = true;
                        Status("Settings saved inside this project. Save/synchronize the Revit file to share them.");
                    }
                    else
                    {
                        // Decide existing-view handling before opening the Undo group.
                        string existingAction = ChooseExistingAction();
                        // null means the user cancelled the existing-view dialog; the branch
                        // returns before any transaction, so the project is unchanged.
                        if (existingAction == null) { Status("Cancelled; project settings and views were not changed."); return; }
                        string report;
                        using (TransactionGroup group = new TransactionGroup(document, "ZENTANOR Create Openings Views"))
                        {
                            if (group.Start() != TransactionStatus.Started) throw new InvalidOperationException("Unable to start the creation Undo group.");
                            try
                            {
                                // The settings save is inside the group, so undoing the creation
                                // also undoes the save.
                                RevitSettingsStore.Save(document, settings);
                                report = CreateViews(existingAction);
                                if (group.Assimilate() != TransactionStatus.Committed)
                                    throw new InvalidOperationException("Creation batch did not commit; no successful batch is reported.");
                            }
                            catch (Exception rollbackException)
                            {
                                // Rolls back only if the group is still open; the status is
                                // included in the message so the user sees whether anything was
                                // committed.
                                TransactionStatus status = group.GetStatus();
                                if (status == TransactionStatus.Started) status = group.RollBack();
                                throw new InvalidOperationException("Creation batch ended with status " + status + "; no successful batch is reported. " + rollbackException.Message, rollbackException);
                            }
                        }
                        retainedCommit = true;
                        form.ProjectSettingsCommitted = true;
                        sheetCatalog = SheetPreparationCatalog.Read(document, settings);
                        form.SetMaintenanceAvailability(sheetCatalog.Bundles.Any(new OpeningMaintenanceService(document).HasCreatedViews));
                        // The dialog opens only when CreateViews found failures, existing views,
                        // optional steps not applied, or an early stop.
                        if (!string.Equals(report, NoIssuesReport, StringComparison.Ordinal))
                            ZalnetraUi.ShowReport(form, "Create Openings Views", "Creation Results — one Undo item", report);
                    }
                }
                succeeded = true;
            }
            catch (Exception exception)
            {
                // The exception text goes to the frontmost live page; when committed work exists,
                // a second status follows with the retained-work note.
                Status(exception.Message);
                if (retainedCommit) Status("Stopped; previously committed work is retained. " + exception.Message);
            }
            finally
            {
                running = false;
                // A close that came in during the run was deferred by Closing and Closed, so this
                // is where the windows close and the event is disposed.
                if (closeRequested) { CloseWindows(); DisposeEvent(); }
                else { if (BlocksCurrentPage(request)) Busy(false); CompleteOperationProgress(request, succeeded); }
            }
        }

        /// <summary>
        /// Replaces each selected type with its per-category outputs when it has any; two selected
        /// types, one with three outputs, give four items.
        /// </summary>
        private List<SelectedOpeningType> OutputTypes()
        {
            return selected.SelectMany(item => item.CategoryOutputs != null && item.CategoryOutputs.Count > 0 ? item.CategoryOutputs : new List<SelectedOpeningType> { item }).ToList();
        }

        /// <summary>
        /// Shows the bundle picker modally over owner; it runs execute itself and returns the
        /// report only after a successful run, otherwise null, which callers treat as cancelled.
        /// </summary>
        private static string RunMaintenanceDialog(System.Windows.Forms.Form owner, List<SheetOpeningBundle> candidates,
            string instruction, string action,
            Func<System.Collections.Generic.IList<SheetOpeningBundle>, Action<int>, string> execute)
        {
            using (BundleSelectionForm dialog = new BundleSelectionForm(candidates, Enumerable.Empty<string>(), instruction, action, true, true, execute))
            {
                ModalBackdrop.ShowDialog(owner, dialog);
                return dialog.ExecutionSucceeded ? dialog.ExecutionReport : null;
            }
        }

        /// <summary>
        /// Saves the scope mask and the collected and selected keys, so the next Open can restore
        /// the collection.
        /// </summary>
        private void SaveScopeMemory()
        {
            settings.Scopes = scope.ScopeMask;
            settings.CollectedTypeKeys = scope.CollectedTypeKeys;
            settings.SelectedTypeKeys = scope.SelectedTypeKeys;
            SaveSettingsPreservingLatest();
            retainedCommit = true;
        }

        /// <summary>
        /// Before Next has run, selected is null and editedKeys is empty, so every type entry is
        /// taken from stored settings and no draft type entry is written.
        /// </summary>
        private void SaveSettingsPreservingLatest()
        {
            PortableProjectSettings latest = RevitSettingsStore.Load(document);
            HashSet<string> editedKeys = new HashSet<string>(selected == null ? Enumerable.Empty<string>() : selected.Select(item => item.Identity.Key), StringComparer.Ordinal);
            settings.Types = latest.Types.Where(item => !editedKeys.Contains(item.Identity.Key))
                .Concat(settings.Types.Where(item => editedKeys.Contains(item.Identity.Key))).ToList();
            RevitSettingsStore.Save(document, settings);
        }

        /// <summary>
        /// Looks for existing views for every enabled view kind and side, keyed by UniqueId so a
        /// view found twice counts once, with a flag for whether the view's ownership record
        /// matches this output.
        /// </summary>
        private string ChooseExistingAction()
        {
            Dictionary<string, bool> existing = new Dictionary<string, bool>();
            foreach (SelectedOpeningType item in OutputTypes())
            {
                // Choices are resolved here because Tasks reads item.Choices; CreateViews resolves
                // them again before creating.
                item.Choices = PortableSettingsCodec.Effective(settings, item.Identity);
                foreach (var task in Tasks(item).Where(task => task.Value.Enabled))
                    foreach (string side in task.Key == RequestedViewKind.Elevation && settings.ElevationSide == "Both" ? new[] { "Interior", "Exterior" } : new[] { settings.ElevationSide })
                    foreach (Autodesk.Revit.DB.View view in RevitViewCreationService.Existing(document, item, task.Key, side))
                        existing[view.UniqueId] = RevitViewOwnership.IsRecorded(view, RevitViewCreationService.OwnerKey(item, task.Key, side));
            }
            // With no existing views it returns "skip" without asking; otherwise the dialog is
            // given the total count and the number of views without a matching ownership record.
            return existing.Count == 0 ? "skip" : ExistingViewDecisionForm.Ask(form, existing.Count, existing.Values.Count(value => !value));
        }

        /// <summary>
        /// Runs inside the caller's transaction group and returns the text report, or
        /// NoIssuesReport when nothing needs reporting.
        /// </summary>
        private string CreateViews(string existingAction)
        {
            List<SelectedOpeningType> output = OutputTypes();
            foreach (SelectedOpeningType item in output) item.Choices = PortableSettingsCodec.Effective(settings, item.Identity);
            // Expected number of Process calls: Plan and Section count one each, and Elevation
            // counts two when ElevationSide is "Both". Three types with Plan and Elevation on Both
            // give 3 * (1 + 2) = 9.
            int total = output.Sum(item => (item.Choices.Plan.Enabled ? 1 : 0) + (item.Choices.Section.Enabled ? 1 : 0) + (item.Choices.Elevation.Enabled ? (settings.ElevationSide == "Both" ? 2 : 1) : 0));

            List<ViewCreationResult> results = new List<ViewCreationResult>();
            bool cancelled = false;
            RevitViewCreationService service = new RevitViewCreationService(document, catalog);
            foreach (SelectedOpeningType item in output)
            {
                foreach (var task in Tasks(item))
                {
                    if (!task.Value.Enabled) continue;
                    if (closeRequested) break;
                    // With "Both" the elevation runs Interior then Exterior; for any other value
                    // the single stored side is passed through.
                    foreach (string side in task.Key == RequestedViewKind.Elevation && settings.ElevationSide == "Both" ? new[] { "Interior", "Exterior" } : new[] { settings.ElevationSide })
                    {
                        if (closeRequested) break;
                        ViewCreationResult result = service.Process(item, task.Key, task.Value, existingAction, side, settings.PlanCropOffsetMm, true);
                        results.Add(result);
                        // Progress is capped at 95: 3 of 9 results gives 5 + 3 * 90 / 9 = 35, and
                        // a total of 0 stays at 95.
                        SetOperationProgress(Request.Create, total <= 0 ? 95 : Math.Min(95, 5 + results.Count * 90 / total));
                        // Lets a close click reach Closing, which sets closeRequested and keeps
                        // the window open, so the loops stop after the view in progress.
                        System.Windows.Forms.Application.DoEvents();
                        // A StopProcessing result ends the whole batch; the checks below break the
                        // outer loops too.
                        if (result.StopProcessing) break;
                    }
                    if (results.Any(result => result.StopProcessing)) break;
                }
                if (closeRequested) break;
                if (results.Any(result => result.StopProcessing)) break;
            }
            cancelled = closeRequested;

            StringBuilder report = new StringBuilder();
            // Counts only committed results whose status starts with "Created:" or "Replaced ";
            // committed results with other statuses are not counted.
            int committed = results.Count(result => result.Committed && (result.Status.StartsWith("Created:", StringComparison.Ordinal) || result.Status.StartsWith("Replaced ", StringComparison.Ordinal)));
            int existing = results.Count(result => !result.Committed && result.Status.IndexOf("existing", StringComparison.OrdinalIgnoreCase) >= 0);
            // Everything not committed that neither mentions an existing view nor reads "Not
            // requested" counts as not created.
            int wouldFail = results.Count(result => !result.Committed && result.Status.IndexOf("existing", StringComparison.OrdinalIgnoreCase) < 0 && result.Status != "Not requested");
            // Because && binds before ||, this lists every uncommitted requested result plus every
            // result with NonBlockingIssues, committed or not.
            foreach (ViewCreationResult result in results.Where(item => !item.Committed && item.Status != "Not requested" || !string.IsNullOrEmpty(item.NonBlockingIssues)))
            {
                // A committed result is listed only for its non-blocking issue, not as a failure.
                if (result.Committed) { report.AppendLine("[CREATED — OPTIONAL STEP NOT APPLIED] " + result.TypeLabel + " | " + result.Kind + " | " + result.NonBlockingIssues); continue; }
                string label = result.Status.IndexOf("existing", StringComparison.OrdinalIgnoreCase) >= 0 ? "NOT EXECUTED — EXISTS" : "FAILED";
                report.AppendLine("[" + label + "] " + result.ToString());
            }
            // Results fewer than the expected total means a stop or cancel cut the batch short;
            // the line gives the shortfall.
            if (total > results.Count) report.AppendLine("[NOT EXECUTED] Batch stopped before " + (total - results.Count) + " requested view(s) were processed.");
            Status("Requested: " + total + " | Created: " + committed + " | Existing skipped: " + existing + " | Not created: " + wouldFail + (cancelled ? " | Cancelled; completed work retained." : ""));
            if (cancelled) report.AppendLine("[NOT EXECUTED] Cancelled after the current view; completed outputs are retained in the single Undo item.");
            return report.Length == 0 ? NoIssuesReport : report.ToString();
        }

        /// <summary>
        /// Discards the settings page after reading its draft; the next Next builds a new page from
        /// the saved settings.
        /// </summary>
        private void Back()
        {
            if (closeRequested || form == null || form.IsDisposed) return;
            settings = PortableSettingsCodec.Deserialize(PortableSettingsCodec.Serialize(form.Settings));
            switching = true;
            WindowPlacementStore.Capture(form);
            // Close and Dispose run with switching set, so Closing and Closed return early instead
            // of ending the session.
            form.Close();
            form.Dispose();
            form = null;
            WindowPlacementStore.Restore(scope);
            scope.Show();
            scope.Activate();
            switching = false;
        }

        /// <summary>
        /// Same as Back one page deeper; the settings page was only hidden, so it returns with its
        /// state.
        /// </summary>
        private void BackFromSheet()
        {
            if (closeRequested || sheetForm == null || sheetForm.IsDisposed) return;
            sheetSettings = sheetForm.Settings;
            switching = true;
            WindowPlacementStore.Capture(sheetForm);
            sheetForm.Close();
            sheetForm.Dispose();
            sheetForm = null;
            WindowPlacementStore.Restore(form);
            form.Show();
            form.Activate();
            switching = false;
        }

        /// <summary>
        /// Any close by the user marks the session as closing; during a run the close is cancelled
        /// and the window stays until Execute's finally block closes it.
        /// </summary>
        private void Closing(object sender, FormClosingEventArgs args)
        {
            if (switching) return;
            closeRequested = true;
            if (running)
            {
                args.Cancel = true;
                Status("Cancelling after the current operation; committed work is retained.");
            }
        }

        /// <summary>
        /// With nothing queued or running, the session ends here; otherwise Execute's finally block
        /// does it once the request has been handled.
        /// </summary>
        private void Closed(object sender, FormClosedEventArgs args)
        {
            if (switching) return;
            closeRequested = true;
            if (!HasPendingWork) { CloseWindows(); DisposeEvent(); }
        }

        /// <summary>
        /// switching stops each page's close handlers from running while the others are torn down.
        /// </summary>
        private void CloseWindows()
        {
            switching = true;
            if (scope != null && !scope.IsDisposed) { scope.Close(); scope.Dispose(); }
            if (form != null && !form.IsDisposed) { form.Close(); form.Dispose(); }
            if (sheetForm != null && !sheetForm.IsDisposed) { sheetForm.Close(); sheetForm.Dispose(); }
            switching = false;
        }

        /// <summary>
        /// Safe to call more than once; only the first call disposes the event.
        /// </summary>
        private void DisposeEvent()
        {
            if (!IsDisposed) { externalEvent.Dispose(); IsDisposed = true; }
        }

        private void Busy(bool value)
        {
            if (scope != null && !scope.IsDisposed) scope.SetBusy(value);
            if (form != null && !form.IsDisposed) form.SetBusy(value);
            if (sheetForm != null && !sheetForm.IsDisposed) sheetForm.SetBusy(value);
        }

        /// <summary>
        /// Requests that modify the project or collect types; navigation and page-opening requests
        /// are left out.
        /// </summary>
        private static bool BlocksCurrentPage(Request request)
        {
            return request == Request.Collect || request == Request.Create || request == Request.DeleteViews || request == Request.PrepareSheet
                || request == Request.RemoveFromSheets || request == Request.Save || request == Request.SaveSheet;
        }

        /// <summary>
        /// Only Collect, Create and PrepareSheet have a progress bar, each on its own page; other
        /// requests leave progress untouched.
        /// </summary>
        private void BeginOperationProgress(Request request)
        {
            if (request == Request.Collect && scope != null && !scope.IsDisposed) scope.BeginOperationProgress();
            else if (request == Request.Create && form != null && !form.IsDisposed) form.BeginOperationProgress();
            else if (request == Request.PrepareSheet && sheetForm != null && !sheetForm.IsDisposed) sheetForm.BeginOperationProgress();
        }

        private void SetOperationProgress(Request request, int percent)
        {
            if (request == Request.Collect && scope != null && !scope.IsDisposed) scope.SetOperationProgress(percent);
            else if (request == Request.Create && form != null && !form.IsDisposed) form.SetOperationProgress(percent);
            else if (request == Request.PrepareSheet && sheetForm != null && !sheetForm.IsDisposed) sheetForm.SetOperationProgress(percent);
        }

        private void CompleteOperationProgress(Request request, bool succeeded)
        {
            if (request == Request.Collect && scope != null && !scope.IsDisposed) scope.CompleteOperationProgress(succeeded);
            else if (request == Request.Create && form != null && !form.IsDisposed) form.CompleteOperationProgress(succeeded);
            else if (request == Request.PrepareSheet && sheetForm != null && !sheetForm.IsDisposed) sheetForm.CompleteOperationProgress(succeeded);
        }

        /// <summary>
        /// Writes to the deepest live page only, matching the one ShowExisting would bring forward.
        /// </summary>
        private void Status(string message)
        {
            if (sheetForm != null && !sheetForm.IsDisposed) sheetForm.SetStatus(message);
            else if (form != null && !form.IsDisposed) form.SetStatus(message);
            else if (scope != null && !scope.IsDisposed) scope.SetStatus(message);
        }

        /// <summary>
        /// Fixed order Plan, Elevation, Section; ChooseExistingAction and CreateViews both rely on
        /// it, so both see the views in the same sequence.
        /// </summary>
        private static IEnumerable<KeyValuePair<RequestedViewKind, PortableViewChoice>> Tasks(SelectedOpeningType item)
        {
            yield return new KeyValuePair<RequestedViewKind, PortableViewChoice>(RequestedViewKind.Plan, item.Choices.Plan);
            yield return new KeyValuePair<RequestedViewKind, PortableViewChoice>(RequestedViewKind.Elevation, item.Choices.Elevation);
            yield return new KeyValuePair<RequestedViewKind, PortableViewChoice>(RequestedViewKind.Section, item.Choices.Section);
        }

        private enum Request { None, Collect, SaveScope, Next, Save, Create, DeleteViews, OpenSheet, BackSettings, SaveSheet, PrepareSheet, RemoveFromSheets, BackSheet }
    }
}
