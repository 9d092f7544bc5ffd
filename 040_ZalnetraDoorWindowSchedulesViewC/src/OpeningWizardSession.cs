/*
 * Runs a three-page modeless wizard for one Revit project: pick a scope and collect opening types,
 * edit view settings and create views, then prepare sheets. Every action that reads or writes the
 * model goes through a single Revit external event. UI events call Queue, which stores one pending
 * request, locks the page and raises the event. Revit later calls Execute in API context, which
 * checks that the project is still active and editable and then dispatches on the request. Shared
 * fields hold the working settings, the selected types, the catalogs and the three forms, and only
 * one request can be pending or running at a time. Page swaps set a switching flag so the close
 * handlers ignore forms that the session hides or closes itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    /// <summary>
    /// Revit calls Execute through the ExternalEvent created in the constructor, and that event
    /// stays bound to the document passed in.
    /// </summary>
    internal sealed class OpeningWizardSession : IExternalEventHandler
    {
        /// <summary>
        /// None means nothing is queued. Only Collect, Create and PrepareSheet drive a progress
        /// bar; the other requests only lock the page or swap pages.
        /// </summary>
        private enum Request { None, Collect, SaveScope, Next, Save, Create, DeleteViews, OpenSheet, BackSettings, SaveSheet, PrepareSheet, RemoveFromSheets, BackSheet }
        /// <summary>
        /// Sentinel compared by exact ordinal match with the creation and preparation reports; a
        /// report equal to it opens no results dialog.
        /// </summary>
        private const string NoIssuesReport = "No unexecuted or failed items.";
        private readonly Document document;
        private readonly ExternalEvent externalEvent;
        /// <summary>
        /// The one queued request. Execute reads it and resets it to None before doing any work.
        /// </summary>
        private Request pending;
        /// <summary>
        /// True while Execute dispatches. Queue refuses new requests and Closing cancels the close
        /// while it is set.
        /// </summary>
        private bool running;
        /// <summary>
        /// Set once the user closes any page or AbortOpen runs, and never reset. It blocks further
        /// requests, stops the creation loop between views and makes Execute's finally tear
        /// everything down.
        /// </summary>
        private bool closeRequested;
        /// <summary>
        /// Raised while the session itself hides, closes or disposes its forms, so Closing and
        /// Closed don't treat that as the user ending the wizard.
        /// </summary>
        private bool switching;
        /// <summary>
        /// Stays set for the rest of the session once any step has written to the project; the
        /// error handler then adds that earlier committed work is kept.
        /// </summary>
        private bool retainedCommit;
        internal bool IsDisposed { get; private set; }
        /// <summary>
        /// True from Queue until Execute's finally, covering both the wait for Revit and the run
        /// itself.
        /// </summary>
        internal bool HasPendingWork { get { return pending != Request.None || running; } }
        private OpeningScopeForm scope;
        private ViewCreatorForm form;
        private SheetPreparationForm sheetForm;
        private SheetPreparationCatalog sheetCatalog;
        private SheetPreparationSettings sheetSettings;
        private PortableProjectSettings settings;
        /// <summary>
        /// Null until Next succeeds. SaveSettingsPreservingLatest handles that null case.
        /// </summary>
        private List<SelectedOpeningType> selected;
        private RevitViewCatalog catalog;

        internal OpeningWizardSession(Document document)
        {
            this.document = document;
            // The single event raised for every request in this session; DisposeEvent releases it.
            externalEvent = ExternalEvent.Create(this);
        }

        /// <summary>
        /// Loads stored settings or falls back to defaults, shows the scope page and wires its
        /// events. If a previous collection was saved, it queues Collect straight away so the list
        /// comes back without a click.
        /// </summary>
        internal void Open()
        {
            try
            {
                settings = RevitSettingsStore.Load(document);
            }
            catch (Exception exception)
            {
                ZalnetraUi.ShowMessage(null, "Create Openings Views", "Saved Settings Ignored",
                    "Saved settings are invalid and were not changed.\n\n" + exception.Message, MessageBoxIcon.Warning);
                settings = new PortableProjectSettings();
            }
            scope = new OpeningScopeForm(document, settings.Scopes);
            scope.CollectRequested += delegate { Queue(Request.Collect); };
            // Only updates the in-memory scope; it is written on the next save.
            scope.ScopeChanged += delegate { settings.Scopes = scope.ScopeMask; };
            scope.TypeSelectionChanged += delegate { };
            scope.NextRequested += delegate { Queue(Request.Next); };
            scope.FormClosing += Closing;
            scope.FormClosed += Closed;
            WindowPlacementStore.Attach(scope);
            scope.Show();
            if (settings.CollectedTypeKeys.Count > 0)
            {
                scope.SetStatus("Restoring the saved collection...");
                Queue(Request.Collect);
            }
        }

        /// <summary>
        /// Marks the session as closing before tearing down, so the close handlers and any later
        /// Queue calls do nothing.
        /// </summary>
        internal void AbortOpen()
        {
            closeRequested = true;
            CloseWindows();
            DisposeEvent();
        }

        /// <summary>
        /// Brings the furthest live page forward, checking the sheet page, then the view settings
        /// page, then the scope page, and restores it if minimized.
        /// </summary>
        internal void ShowExisting()
        {
            var target = (sheetForm != null && !sheetForm.IsDisposed) ? (Form)sheetForm : (form != null && !form.IsDisposed) ? form : scope;
            if (target == null || target.IsDisposed) return;
            if (target.WindowState == FormWindowState.Minimized)
                target.WindowState = FormWindowState.Normal;
            target.Show();
            target.Activate();
        }

        /// <summary>
        /// Drops the request silently when the session is disposed, closing or already busy, so
        /// repeated clicks never stack. Progress starts and the page locks before the event is
        /// raised, and both are undone if Revit refuses to queue it.
        /// </summary>
        private void Queue(Request request)
        {
            if (IsDisposed || closeRequested || HasPendingWork) return;
            pending = request;
            BeginOperationProgress(request);
            if (BlocksCurrentPage(request))
                Busy(true);
            try
            {
                var result = externalEvent.Raise();
                // Accepted and Pending both mean Execute will run later. Any other result counts
                // as a failure and goes to the catch below.
                if (result != ExternalEventRequest.Accepted && result != ExternalEventRequest.Pending)
                    throw new InvalidOperationException("Revit could not queue the request. Try again.");
            }
            catch (Exception exception)
            {
                pending = Request.None;
                if (BlocksCurrentPage(request))
                    Busy(false);
                CompleteOperationProgress(request, false);
                Status(exception.Message);
            }
        }

        public string GetName() { return "ZENTANOR Create Openings Views — project-bound wizard"; }

        /// <summary>
        /// Called by Revit on its API thread. Every failure ends as a status message on the current
        /// page, and the finally always clears running and then either tears down or unlocks the
        /// page and ends its progress.
        /// </summary>
        public void Execute(UIApplication application)
        {
            if (IsDisposed || running) return;
            Request request = pending;
            pending = Request.None;
            running = true;
            bool succeeded = false;
            try
            {
                // Returning here still runs the finally, which closes the windows when a close was
                // requested while the request waited.
                if (closeRequested || request == Request.None) return;
                SetOperationProgress(request, 5);
                // The project may have been closed or switched away from while the request waited,
                // so the document and the active document are compared before touching the model.
                if (!document.IsValidObject || application.ActiveUIDocument == null || !document.Equals(application.ActiveUIDocument.Document))
                    throw new InvalidOperationException("The original project is closed or inactive. Activate that project and try again, or close this window.");
                if (document.IsReadOnly || document.IsFamilyDocument)
                    throw new InvalidOperationException("The original project is not currently editable.");
                // Collect: progress moves to 70 after the model is scanned and to 95 once the
                // collection is stored. Unclassified instances are listed in a report afterward.
                if (request == Request.Collect)
                {
                    string skippedReport;
                    var collected = RevitViewCatalog.CollectUsedTypes(document, scope.ScopeMask, out skippedReport);
                    SetOperationProgress(request, 70);
                    scope.SetCollected(collected, settings.CollectedTypeKeys, settings.SelectedTypeKeys);
                    SaveScopeMemory();
                    SetOperationProgress(request, 95);
                    if (!string.IsNullOrEmpty(skippedReport)) ZalnetraUi.ShowReport(scope, "Create Openings Views", "Unclassified instances skipped", skippedReport);
                }
                else if (request == Request.SaveScope)
                {
                    settings.Scopes = scope.ScopeMask;
                    // Without a current collection, the stored collected and selected keys are
                    // left alone and only the rest of the settings is saved.
                    if (scope.HasCurrentCollection) SaveScopeMemory(); else { SaveSettingsPreservingLatest(); retainedCommit = true; }
                }
                else if (request == Request.Next)
                {
                    // Next: validates the selection, stores the scope, reads the view catalog and
                    // builds the view settings page. It saves again if choices the project no
                    // longer offers were replaced.
                    selected = scope.SelectedTypes;
                    settings.Scopes = scope.ScopeMask;
                    if (selected == null || selected.Count == 0) throw new InvalidOperationException("Check at least one family type.");
                    SaveScopeMemory();
                    catalog = RevitViewCatalog.Read(document);
                    catalog.ReadNameParameters(document, selected);
                    if (catalog.ReplaceUnavailableChoices(settings))
                    {
                        SaveSettingsPreservingLatest();
                        retainedCommit = true;
                    }
                    form = new ViewCreatorForm(document, selected, catalog, settings);
                    form.SaveRequested += delegate { Queue(Request.Save); };
                    form.DraftChanged += delegate { settings = PortableSettingsCodec.Deserialize(PortableSettingsCodec.Serialize(form.Settings)); };
                    form.CreateRequested += delegate { Queue(Request.Create); };
                    form.DeleteViewsRequested += delegate { Queue(Request.DeleteViews); };
                    form.AddToSheetRequested += delegate { Queue(Request.OpenSheet); };
                    form.BackRequested += delegate { Queue(Request.BackSettings); };
                    form.FormClosing += Closing;
                    form.FormClosed += Closed;
                    // Shows the new page only after the scope page is hidden and the flag is back
                    // to false, so a real close on the new page counts.
                    switching = true;
                    WindowPlacementStore.Capture(scope);
                    scope.Hide();
                    WindowPlacementStore.Attach(form);
                    var maintenance = new OpeningMaintenanceService(document);
                    // Delete Views is offered only when at least one opening bundle already has
                    // views made by the tool.
                    form.SetMaintenanceAvailability(SheetPreparationCatalog.Read(document, settings).Bundles.Any(maintenance.HasCreatedViews));
                    switching = false; form.Show();
                }
                else if (request == Request.DeleteViews)
                {
                    // Each page action first takes the form's current settings through the codec,
                    // so what is stored matches the draft on screen.
                    settings = PortableSettingsCodec.Deserialize(PortableSettingsCodec.Serialize(form.Settings));
                    sheetCatalog = SheetPreparationCatalog.Read(document, settings);
                    var maintenance = new OpeningMaintenanceService(document);
                    var views = sheetCatalog.Bundles.Where(maintenance.HasCreatedViews).ToList();
                    if (views.Count == 0)
                    {
                        form.SetMaintenanceAvailability(false); Status("No tool-created views are available to delete."); return;
                    }
                    var report = RunMaintenanceDialog(form, views, "Select door / window types whose tool-created views will be deleted", "Delete Selected Views",
                        (chosen, progress) => maintenance.DeleteCreatedViews(chosen, (complete, total) => progress(5 + (total <= 0 ? 90 : complete * 90 / total))));
                    // A null report means the dialog closed without a successful run, so nothing
                    // is marked as committed.
                    if (report == null) { Status("Delete cancelled; no views were changed."); return; }
                    retainedCommit = true;
                    sheetCatalog = SheetPreparationCatalog.Read(document, settings);
                    form.SetMaintenanceAvailability(sheetCatalog.Bundles.Any(maintenance.HasCreatedViews));
                    // A follow-up report opens only when some item was not deleted.
                    if (report.IndexOf("Not deleted:", StringComparison.Ordinal) >= 0)
                        ZalnetraUi.ShowReport(form, "Create Openings Views", "Delete Created Views — one Undo item", report);
                }
                else if (request == Request.OpenSheet)
                {
                    settings = PortableSettingsCodec.Deserialize(PortableSettingsCodec.Serialize(form.Settings));
                    SaveSettingsPreservingLatest();
                    retainedCommit = true;
                    form.ProjectSettingsCommitted = true;
                    sheetCatalog = SheetPreparationCatalog.Read(document, settings);
                    if (sheetCatalog.Bundles.Count == 0)
                        throw new InvalidOperationException("Create at least one opening view before preparing a sheet.");
                    sheetSettings = SheetPreparationSettingsStore.Load(document);
                    if (SheetPreparationSettingsStore.NormalizeForCatalog(sheetSettings, sheetCatalog))
                    {
                        SheetPreparationSettingsStore.Save(document, sheetSettings);
                        retainedCommit = true;
                    }
                    sheetForm = new SheetPreparationForm(sheetCatalog, sheetSettings);
                    sheetForm.SaveRequested += delegate { Queue(Request.SaveSheet); };
                    // Unlike the view settings page, the sheet draft is taken by reference from
                    // the form, with no codec round trip.
                    sheetForm.DraftChanged += delegate { sheetSettings = sheetForm.Settings; };
                    sheetForm.PrepareRequested += delegate { Queue(Request.PrepareSheet); };
                    sheetForm.RemoveFromSheetsRequested += delegate { Queue(Request.RemoveFromSheets); };
                    sheetForm.BackRequested += delegate { Queue(Request.BackSheet); };
                    sheetForm.FormClosing += Closing;
                    sheetForm.FormClosed += Closed;
                    // Remove From Sheets is offered only when some bundle already has a placement
                    // made by the tool.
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
                    settings = PortableSettingsCodec.Deserialize(PortableSettingsCodec.Serialize(form.Settings));
                    SaveSettingsPreservingLatest();
                    retainedCommit = true;
                    form.ProjectSettingsCommitted = true;
                    Back();
                }
                else if (request == Request.BackSheet)
                {
                    sheetSettings = sheetForm.Settings;
                    SheetPreparationSettingsStore.Save(document, sheetSettings);
                    retainedCommit = true;
                    BackFromSheet();
                }
                else if (request == Request.RemoveFromSheets)
                {
                    sheetCatalog = SheetPreparationCatalog.Read(document, settings);
                    var maintenance = new OpeningMaintenanceService(document);
                    var placed = sheetCatalog.Bundles.Where(maintenance.HasSheetPlacement).ToList();
                    if (placed.Count == 0)
                    {
                        sheetForm.SetRemoveAvailability(false); Status("No tool-created sheet placement is available to remove."); return;
                    }
                    var report = RunMaintenanceDialog(sheetForm, placed, "Select door / window types to remove from sheets", "Remove Selected From Sheets",
                        (chosen, progress) => maintenance.RemoveFromSheets(chosen, (complete, total) => progress(5 + (total <= 0 ? 90 : complete * 90 / total))));
                    if (report == null) { Status("Removal cancelled; no sheet placement was changed."); return; }
                    retainedCommit = true;
                    sheetCatalog = SheetPreparationCatalog.Read(document, settings);
                    sheetForm.SetRemoveAvailability(sheetCatalog.Bundles.Any(maintenance.HasSheetPlacement));
                    if (report.IndexOf("Not removed:", StringComparison.Ordinal) >= 0)
                        ZalnetraUi.ShowReport(sheetForm, "Create / Prepare Doors & Windows Sheet", "Remove From Sheets — one Undo item", report);
                }
                else if (request == Request.SaveSheet || request == Request.PrepareSheet)
                {
                    sheetSettings = sheetForm.Settings;
                    sheetCatalog = SheetPreparationCatalog.Read(document, settings);
                    SheetPreparationSettingsStore.NormalizeForCatalog(sheetSettings, sheetCatalog);
                    if (request == Request.SaveSheet)
                    {
                        SheetPreparationSettingsStore.Save(document, sheetSettings);
                        retainedCommit = true;
                        Status("Sheet settings saved inside this project.");
                    }
                    else
                    {
                        string preparedReport;
                        // The group merges the settings save and every preparation transaction
                        // into one Undo item. Any exception rolls the group back if it is still
                        // open and is then rethrown to the outer handler.
                        using (TransactionGroup group = new TransactionGroup(document, "ZENTANOR Prepare Doors Windows Sheet"))
                        {
                            if (group.Start() != TransactionStatus.Started)
                                throw new InvalidOperationException("Unable to start the sheet-preparation Undo group.");
                            try
                            {
                                SheetPreparationSettingsStore.Save(document, sheetSettings);
                                // Only bundles whose keys the user checked on the sheet page are
                                // prepared.
                                var bundles = sheetCatalog.Bundles.Where(item => sheetSettings.SelectedKeys.Contains(item.Key)).ToList();
                                SetOperationProgress(request, 12);
                                // Progress runs from 12 to 90: 5 of 10 done gives 12 + 390/10 =
                                // 51. DoEvents keeps the page repainting and lets a close click
                                // through during the loop.
                                preparedReport = new SheetPreparationService(document).Prepare(sheetCatalog, sheetSettings, bundles, settings.PlanCropOffsetMm, (complete, total) =>
                                {
                                    SetOperationProgress(request, 12 + (total <= 0 ? 0 : complete * 78 / total));
                                    System.Windows.Forms.Application.DoEvents();
                                });
                                if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("Sheet preparation did not commit.");
                                SetOperationProgress(request, 95);
                            }
                            catch { if (group.GetStatus() == TransactionStatus.Started) group.RollBack(); throw; }
                        }
                        retainedCommit = true;
                        sheetCatalog = SheetPreparationCatalog.Read(document, settings);
                        sheetForm.SetRemoveAvailability(sheetCatalog.Bundles.Any(new OpeningMaintenanceService(document).HasSheetPlacement));
                        if (!string.Equals(preparedReport, NoIssuesReport, StringComparison.Ordinal))
                            ZalnetraUi.ShowReport(sheetForm, "Create / Prepare Doors & Windows Sheet", "Preparation Results — one Undo item", preparedReport);
                    }
                }
                else
                {
                    settings = PortableSettingsCodec.Deserialize(PortableSettingsCodec.Serialize(form.Settings));
                    PortableSettingsCodec.UseGlobalChoices(settings, selected.Select(item => item.Identity));
                    if (request == Request.Create && !PortableSettingsCodec.HasRequestedViews(settings))
                        throw new InvalidOperationException("Nothing to create. Check Plan, Elevation or Section.");
                    catalog = RevitViewCatalog.Read(document);
                    catalog.ReadNameParameters(document, selected);
                    catalog.ReplaceUnavailableChoices(settings);
                    // Holds only the three defaults, so ValidateMappings checks them on their own
                    // against the current catalog.
                    var transient = new PortableProjectSettings
                    {
                        DefaultPlan = settings.DefaultPlan,
                        DefaultElevation = settings.DefaultElevation,
                        DefaultSection = settings.DefaultSection
                    };
                    var defaultError = RevitSettingsStore.ValidateMappings(transient, catalog);
                    if (!string.IsNullOrEmpty(defaultError)) throw new InvalidOperationException(defaultError);
                    // Merges per-type entries. Types outside the selection come from what is
                    // stored now, and selected types come from the draft. Stored A and B with B
                    // selected and B' in the draft gives A then B'.
                    var saved = RevitSettingsStore.Load(document);
                    var keys = new HashSet<string>(selected.Select(item => item.Identity.Key), StringComparer.Ordinal);
                    settings.Types = saved.Types.Where(item => !keys.Contains(item.Identity.Key))
                        .Concat(settings.Types.Where(item => keys.Contains(item.Identity.Key))).ToList();
                    if (request == Request.Save)
                    {
                        RevitSettingsStore.Save(document, settings);
                        retainedCommit = true;
                        form.ProjectSettingsCommitted = true;
                        Status("Settings saved inside this project. Save/synchronize the Revit file to share them.");
                    }
                    else
                    {
                        // Asked before any transaction starts, so cancelling leaves both the
                        // project and the stored settings untouched.
                        string existingAction = ChooseExistingAction();
                        if (existingAction == null)
                        {
                            Status("Cancelled; project settings and views were not changed.");
                            return;
                        }
                        string report;
                        // The settings save and every view created form one Undo item. On failure
                        // the group is rolled back if still open, and the final status is put into
                        // the error message.
                        using (TransactionGroup group = new TransactionGroup(document, "ZENTANOR Create Openings Views"))
                        {
                            if (group.Start() != TransactionStatus.Started)
                                throw new InvalidOperationException("Unable to start the creation Undo group.");
                            try
                            {
                                RevitSettingsStore.Save(document, settings);
                                report = CreateViews(existingAction);
                                if (group.Assimilate() != TransactionStatus.Committed)
                                    throw new InvalidOperationException("Creation batch did not commit; no successful batch is reported.");
                            }
                            catch (Exception error)
                            {
                                TransactionStatus status = group.GetStatus();
                                if (status == TransactionStatus.Started) status = group.RollBack();
                                throw new InvalidOperationException("Creation batch ended with status " + status + "; no successful batch is reported. " + error.Message, error);
                            }
                        }
                        // Once the group has committed, the Delete Views button is refreshed from
                        // a newly read catalog, and a report appears only if something was
                        // skipped, failed or stopped.
                        retainedCommit = true;
                        form.ProjectSettingsCommitted = true;
                        sheetCatalog = SheetPreparationCatalog.Read(document, settings);
                        form.SetMaintenanceAvailability(sheetCatalog.Bundles.Any(new OpeningMaintenanceService(document).HasCreatedViews));
                        if (!string.Equals(report, NoIssuesReport, StringComparison.Ordinal))
                            ZalnetraUi.ShowReport(form, "Create Openings Views", "Creation Results — one Undo item", report);
                    }
                }
                succeeded = true;
            }
            catch (Exception exception) { Status(exception.Message); if (retainedCommit) Status("Stopped; previously committed work is retained. " + exception.Message); }
            finally
            {
                running = false;
                if (closeRequested) { CloseWindows(); DisposeEvent(); }
                else { if (BlocksCurrentPage(request)) Busy(false); CompleteOperationProgress(request, succeeded); }
            }
        }

        /// <summary>
        /// Expands each selected type into its CategoryOutputs when it has any, or keeps the type
        /// itself. A type with two outputs plus one plain type gives three entries.
        /// </summary>
        private List<SelectedOpeningType> OutputTypes()
        {
            return selected.SelectMany(item => item.CategoryOutputs != null && item.CategoryOutputs.Count > 0 ? item.CategoryOutputs.AsEnumerable() : new[] { item }).ToList();
        }

        /// <summary>
        /// Always yields three pairs in the order Plan, Elevation, Section, including disabled
        /// ones. Callers filter on Enabled.
        /// </summary>
        private static IEnumerable<KeyValuePair<RequestedViewKind, PortableViewChoice>> Tasks(SelectedOpeningType item)
        {
            yield return new KeyValuePair<RequestedViewKind, PortableViewChoice>(RequestedViewKind.Plan, item.Choices.Plan);
            yield return new KeyValuePair<RequestedViewKind, PortableViewChoice>(RequestedViewKind.Elevation, item.Choices.Elevation);
            yield return new KeyValuePair<RequestedViewKind, PortableViewChoice>(RequestedViewKind.Section, item.Choices.Section);
        }

        /// <summary>
        /// Shows a modal selection dialog that runs the execute callback itself. It returns the
        /// dialog's report only when that run succeeded, and null for a cancel or a failed run.
        /// </summary>
        private static string RunMaintenanceDialog(Form owner, List<SheetOpeningBundle> candidates, string instruction, string action,
            Func<IList<SheetOpeningBundle>, Action<int>, string> execute)
        {
            using (var dialog = new BundleSelectionForm(candidates, Enumerable.Empty<string>(), instruction, action, true, true, execute))
            {
                ModalBackdrop.ShowDialog(owner, dialog);
                return dialog.ExecutionSucceeded ? dialog.ExecutionReport : null;
            }
        }

        /// <summary>
        /// Stores the scope mask and the collected and selected keys from the scope page, then
        /// marks that the project was written.
        /// </summary>
        private void SaveScopeMemory()
        {
            settings.Scopes = scope.ScopeMask; settings.CollectedTypeKeys = scope.CollectedTypeKeys; settings.SelectedTypeKeys = scope.SelectedTypeKeys;
            SaveSettingsPreservingLatest();
            retainedCommit = true;
        }

        /// <summary>
        /// Rereads stored settings before saving so entries for types outside the current selection
        /// are written as they are stored, not from this session's copy. Before Next, selected is
        /// null, so the key set is empty and every type entry comes from storage.
        /// </summary>
        private void SaveSettingsPreservingLatest()
        {
            var saved = RevitSettingsStore.Load(document);
            var keys = new HashSet<string>(selected == null ? Enumerable.Empty<string>() : selected.Select(item => item.Identity.Key), StringComparer.Ordinal);
            settings.Types = saved.Types.Where(item => !keys.Contains(item.Identity.Key)).Concat(settings.Types.Where(item => keys.Contains(item.Identity.Key))).ToList();
            RevitSettingsStore.Save(document, settings);
        }

        /// <summary>
        /// Collects every existing view that creation would hit, keyed by UniqueId so a view found
        /// for two tasks is counted once. The value says whether the view is recorded as owned for
        /// that output, kind and side. With no existing views the answer is skip without asking;
        /// otherwise the dialog gets the total and the count not recorded as owned. A null result
        /// means cancel.
        /// </summary>
        private string ChooseExistingAction()
        {
            var existing = new Dictionary<string, bool>();
            foreach (var item in OutputTypes())
            {
                item.Choices = PortableSettingsCodec.Effective(settings, item.Identity);
                foreach (var task in Tasks(item).Where(task => task.Value.Enabled))
                    foreach (string side in task.Key == RequestedViewKind.Elevation && settings.ElevationSide == "Both" ? new[] { "Interior", "Exterior" } : new[] { settings.ElevationSide })
                        foreach (var view in RevitViewCreationService.Existing(document, item, task.Key, side))
                            existing[view.UniqueId] = RevitViewOwnership.IsRecorded(view, RevitViewCreationService.OwnerKey(item, task.Key, side));
            }
            return existing.Count == 0 ? "skip" : ExistingViewDecisionForm.Ask(form, existing.Count, existing.Values.Count(value => !value));
        }

        /// <summary>
        /// Processes every enabled view of every output in order and collects the results. It stops
        /// after the current view when a close is requested or a result sets StopProcessing. It
        /// then sets a summary status and returns the issue report, or NoIssuesReport when there is
        /// nothing to list.
        /// </summary>
        private string CreateViews(string existingAction)
        {
            var outputs = OutputTypes();
            foreach (var item in outputs)
                item.Choices = PortableSettingsCodec.Effective(settings, item.Identity);
            // Both counts an elevation twice. Plan, section and a Both elevation give 1 + 1 + 2 =
            // 4 requested views for that output.
            int requestedCount = outputs.Sum(item => (item.Choices.Plan.Enabled ? 1 : 0) + (item.Choices.Section.Enabled ? 1 : 0) + (item.Choices.Elevation.Enabled ? (settings.ElevationSide == "Both" ? 2 : 1) : 0));
            var results = new List<ViewCreationResult>();
            bool cancelled = false;
            var service = new RevitViewCreationService(document, catalog);
            foreach (var item in outputs)
            {
                foreach (var task in Tasks(item))
                {
                    if (!task.Value.Enabled) continue;
                    if (closeRequested) break;
                    foreach (string side in task.Key == RequestedViewKind.Elevation && settings.ElevationSide == "Both" ? new[] { "Interior", "Exterior" } : new[] { settings.ElevationSide })
                    {
                        if (closeRequested) break;
                        results.Add(service.Process(item, task.Key, task.Value, existingAction, side, settings.PlanCropOffsetMm, true));
                        // Progress is capped at 95. With 4 requested and 2 done it is 5 + 180/4 =
                        // 50, and a zero count gives 95.
                        SetOperationProgress(Request.Create, requestedCount <= 0 ? 95 : Math.Min(95, 5 + results.Count * 90 / requestedCount));
                        // DoEvents lets a close click run Closing, which sets closeRequested, so
                        // the next check ends the loop.
                        System.Windows.Forms.Application.DoEvents();
                        if (results.Last().StopProcessing) break;
                    }
                    if (results.Any(result => result.StopProcessing)) break;
                }
                if (closeRequested) break;
                if (results.Any(result => result.StopProcessing)) break;
            }
            cancelled = closeRequested;
            var report = new StringBuilder();
            // Created counts committed results whose status starts with Created:. Skipped counts
            // uncommitted ones that mention existing. Failed counts the other uncommitted ones,
            // leaving out Not requested.
            int createdCount = results.Count(result => result.Committed && result.Status.StartsWith("Created:", StringComparison.Ordinal));
            int skippedCount = results.Count(result => !result.Committed && result.Status.IndexOf("existing", StringComparison.OrdinalIgnoreCase) >= 0);
            int failedCount = results.Count(result => !result.Committed && result.Status.IndexOf("existing", StringComparison.OrdinalIgnoreCase) < 0 && result.Status != "Not requested");
            // Lists uncommitted results other than Not requested, and committed ones that carry
            // non-blocking issues.
            foreach (var result in results.Where(item => (!item.Committed && item.Status != "Not requested") || !string.IsNullOrEmpty(item.NonBlockingIssues)))
            {
                if (result.Committed) report.AppendLine("[CREATED — OPTIONAL STEP NOT APPLIED] " + result.TypeLabel + " | " + result.Kind + " | " + result.NonBlockingIssues);
                else
                {
                    string label = result.Status.IndexOf("existing", StringComparison.OrdinalIgnoreCase) >= 0 ? "NOT EXECUTED — EXISTS" : "FAILED";
                    report.AppendLine("[" + label + "] " + result.ToString());
                }
            }
            // When the loop stopped early, the gap between requested and processed views is
            // reported as not executed.
            if (requestedCount > results.Count) report.AppendLine("[NOT EXECUTED] Batch stopped before " + (requestedCount - results.Count) + " requested view(s) were processed.");
            Status("Requested: " + requestedCount + " | Created: " + createdCount + " | Existing skipped: " + skippedCount + " | Not created: " + failedCount + (cancelled ? " | Cancelled; completed work retained." : ""));
            if (cancelled) report.AppendLine("[NOT EXECUTED] Cancelled after the current view; completed outputs are retained in the single Undo item.");
            return report.Length > 0 ? report.ToString() : NoIssuesReport;
        }

        /// <summary>
        /// Keeps the draft, then closes and disposes the view settings page with switching raised
        /// so the session stays open, and shows the scope page again at its saved placement.
        /// </summary>
        private void Back()
        {
            if (closeRequested || form == null || form.IsDisposed) return;
            settings = PortableSettingsCodec.Deserialize(PortableSettingsCodec.Serialize(form.Settings));
            switching = true;
            WindowPlacementStore.Capture(form);
            form.Close();
            form.Dispose();
            form = null;
            WindowPlacementStore.Restore(scope);
            scope.Show();
            scope.Activate();
            switching = false;
        }

        /// <summary>
        /// Closes and disposes the sheet page and shows the hidden view settings page again at its
        /// saved placement.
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
        /// Page swaps are ignored. A user close marks the session as closing, and while Execute
        /// runs the close is cancelled so the current operation can finish first.
        /// </summary>
        private void Closing(object sender, FormClosingEventArgs args)
        {
            if (switching) return;
            closeRequested = true;
            if (running) { args.Cancel = true; Status("Cancelling after the current operation; committed work is retained."); }
        }

        /// <summary>
        /// Tears down right away only when nothing is queued or running; otherwise Execute's
        /// finally does it after the current request.
        /// </summary>
        private void Closed(object sender, FormClosedEventArgs args)
        {
            if (switching) return;
            closeRequested = true;
            if (!HasPendingWork) { CloseWindows(); DisposeEvent(); }
        }

        /// <summary>
        /// Sets switching so closing each remaining form doesn't re-enter the close handlers.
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
        /// Can be called more than once; IsDisposed makes later calls do nothing.
        /// </summary>
        private void DisposeEvent()
        {
            if (!IsDisposed) { externalEvent.Dispose(); IsDisposed = true; }
        }
        /// <summary>
        /// Locks or unlocks every live page, not just the one in front.
        /// </summary>
        private void Busy(bool value)
        {
            if (scope != null && !scope.IsDisposed) scope.SetBusy(value);
            if (form != null && !form.IsDisposed) form.SetBusy(value);
            if (sheetForm != null && !sheetForm.IsDisposed) sheetForm.SetBusy(value);
        }
        /// <summary>
        /// Page swaps such as Next, OpenSheet, BackSettings and BackSheet are left out, because
        /// those change which page is showing instead of locking one.
        /// </summary>
        private static bool BlocksCurrentPage(Request request)
        {
            return request == Request.Collect || request == Request.Create || request == Request.DeleteViews ||
                request == Request.PrepareSheet || request == Request.RemoveFromSheets || request == Request.Save || request == Request.SaveSheet;
        }
        /// <summary>
        /// Only Collect, Create and PrepareSheet have a progress bar, each on its own page; for any
        /// other request these helpers do nothing.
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
        /// Shows the message on the furthest live page: sheet first, then view settings, then
        /// scope.
        /// </summary>
        private void Status(string message)
        {
            if (sheetForm != null && !sheetForm.IsDisposed) sheetForm.SetStatus(message);
            else if (form != null && !form.IsDisposed) form.SetStatus(message);
            else if (scope != null && !scope.IsDisposed) scope.SetStatus(message);
        }
    }
}
