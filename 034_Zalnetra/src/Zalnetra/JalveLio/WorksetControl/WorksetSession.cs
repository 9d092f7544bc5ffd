/*
 * Runs a rule-driven workset audit and correction window for a single workshared Revit document.
 * WinForms buttons on the main form and the rule editor only store a command string in `pending`
 * and raise an ExternalEvent. `Execute` later runs that command inside Revit API context. Long
 * jobs are only set up there: a scan, an exact-value search or a correction run is then advanced
 * in small batches from the Idling handler, which asks to be raised again until the job is done. A
 * `generation` counter goes up on every rule save, model change, view isolation and correction
 * run. A finished report is trusted only while `scanGeneration` still equals it. DocumentChanged
 * and DocumentClosing only set flags; Idling and `TryRelease` act on them, and release happens
 * only when no job is queued or running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
namespace Zalnetra.JalveLio.WorksetControl
{
    /// <summary>
    /// Is its own external-event handler, so `Execute` always runs whatever command `Request` last
    /// stored in `pending`. An instance stays bound to the document that was active when it was
    /// constructed.
    /// </summary>
    internal sealed class WorksetSession : IExternalEventHandler
    {
        private readonly UIApplication application;
        /// <summary>
        /// Fixed at construction. `Validate` rejects a callback once this document is invalid or is
        /// no longer the active one.
        /// </summary>
        internal readonly Document Document;
        /// <summary>
        /// The project's ProjectInformation UniqueId. It is passed to every rule-store read and
        /// stamped into every rule book this class builds.
        /// </summary>
        private readonly string projectIdentity;
        private RuleBook book;
        private WorksetForm form;
        private RuleEditorForm editor;
        private ReferenceValueForm chooser;
        private ExactValueScan exactValueScan;
        private bool exactValueCancelled;
        private ConflictChoiceForm conflictChooser;
        private ExternalEvent externalEvent;
        /// <summary>
        /// The command waiting for `Execute`. While it is non-null, a request is in flight, and the
        /// entry points, form closing and release all hold off.
        /// </summary>
        private string pending;
        /// <summary>
        /// `closed` means the window or the document is gone. `cancelled` asks a running batch job
        /// to stop, and each new `Request` resets it. The three Subscribed flags and
        /// `disposedEvent` record which teardown steps `TryRelease` still has to finish, so a
        /// retried release skips what already succeeded.
        /// </summary>
        private bool processing, closed, cancelled, idleSubscribed, changedSubscribed, closingSubscribed, disposedEvent;
        /// <summary>
        /// Set when this document starts closing. It lets the form close and release go ahead
        /// despite running work or a live isolation. Idling clears it again if the document is
        /// still valid afterwards.
        /// </summary>
        private bool closingDocument;
        /// <summary>
        /// Set by OnChanged so the next idle call re-reads the stored rules outside of any running
        /// command.
        /// </summary>
        private bool reloadPending;
        /// <summary>
        /// Goes up whenever the model, the rules or the view state may have changed. Scans,
        /// corrections and conflict choices compare their recorded value against it to detect a
        /// stale report.
        /// </summary>
        private int generation;
        /// <summary>
        /// Starts at -1 and is reset to -1 whenever the report becomes stale. It takes a real
        /// generation only when a scan completes.
        /// </summary>
        private int scanGeneration = -1;
        /// <summary>
        /// The generation at which the running scan began. If `generation` moves on before the scan
        /// finishes, `ScanStep` abandons the scan.
        /// </summary>
        private int scanRequestGeneration;
        /// <summary>
        /// Counts the elements consumed so far. It serves as the index into `scanIds` and as the
        /// progress count on the whole-project route, where `scanIds` is null.
        /// </summary>
        private int scanIndex;
        private IList<ElementId> scanIds;
        /// <summary>
        /// On the whole-project route the collector and its iterator are kept across idle calls.
        /// `EndScan` disposes both.
        /// </summary>
        private FilteredElementCollector scanCollector;
        private FilteredElementIdIterator scanIterator;
        private bool scanning;
        /// <summary>
        /// A snapshot of the user worksets taken at scan start. It supplies the valid target ids
        /// and the display names for the whole scan.
        /// </summary>
        private int[] scanTargetIds;
        private IDictionary<int, string> scanTargetNames;
        /// <summary>
        /// The last completed report. A cancelled or failed scan never touches it, so the previous
        /// report stays visible.
        /// </summary>
        private readonly List<AuditFinding> findings = new List<AuditFinding>();
        /// <summary>
        /// The enabled rules, compiled once at scan start and reused for every element of that
        /// scan.
        /// </summary>
        private readonly List<CompiledRule> compiled = new List<CompiledRule>();
        private List<AuditFinding> scanFindings;
        /// <summary>
        /// Non-null exactly while a correction run is in progress. It is a copy of the ids checked
        /// when Apply was clicked.
        /// </summary>
        private IList<long> applyIds;
        private int applyIndex;
        private readonly List<string> applyOutcomes = new List<string>();
        /// <summary>
        /// Counts elements skipped because they have no category, no longer resolve, or are
        /// governed by no rule.
        /// </summary>
        private int scanExcluded;
        internal bool Released { get; private set; }
        private ViewIsolation isolation;
        /// <summary>
        /// Captured on the UI thread when Apply is clicked, before the request reaches Revit.
        /// </summary>
        private IList<long> requestedCorrections;
        /// <summary>
        /// The position of the next imported rule that still needs binding. The import is ready to
        /// commit once this equals the number of pending rules.
        /// </summary>
        private int importIndex;
        private RuleBook pendingImport;

        /// <summary>
        /// Captures the active document and its project identity. All later work is checked against
        /// this document.
        /// </summary>
        internal WorksetSession(UIApplication app)
        {
            application = app;
            Document = app.ActiveUIDocument.Document;
            projectIdentity = Document.ProjectInformation.UniqueId;
        }
        /// <summary>
        /// Must run once before `Show`. The workshared check comes first, so on failure no form,
        /// event subscription or external event has been created yet. Subscriptions come after the
        /// form is filled, and each one sets a flag that `TryRelease` later uses to undo exactly
        /// the steps that succeeded.
        /// </summary>
        internal void Initialize()
        {
            if (!Document.IsWorkshared)
            {
                throw new InvalidOperationException("Workset Control requires a workshared project.");
            }
            book = ProjectRuleStore.Read(Document, projectIdentity);
            form = new WorksetForm();
            form.Requested += OnRequested;
            form.FormClosing += (sender, args) =>
            {
                // While any command is queued or a batch job is running, closing is refused and
                // turned into a cancel request. The user can close once the current callback has
                // seen the flag. Document closing overrides this.
                if (!closingDocument && (scanning || exactValueScan != null || applyIds != null || pending != null || processing))
                {
                    args.Cancel = true;
                    cancelled = true;
                    form.Status.Text = "Cancellation requested. Close after the current Revit callback completes.";
                    return;
                }
                // A live isolation blocks closing so the captured view overrides are not lost.
                if (isolation != null && !closingDocument)
                {
                    args.Cancel = true;
                    form.Status.Text = "Restore the original view visibility before closing Workset Control.";
                }
            };
            form.FormClosed += (object param0, FormClosedEventArgs param1) =>
            {
                // Marks the session closed so the next idle call goes on to `TryRelease`.
                closed = true;
                cancelled = true;
            };
            RefreshWorksets();
            // Keeps only categories whose converted id value is negative. `OpenEditor` builds the
            // editor's category list with the same filter.
            form.SetCategories(Document.Settings.Categories.Cast<Category>()
                .Where(c => c != null && NativeIds.CategoryValue(c.Id) < 0)
                .Select(c => new KeyValuePair<int, string>(NativeIds.CategoryValue(c.Id), c.Name)));
            form.SetRules(book.Rules);
            form.RestoreOptions(book);
            application.Idling += OnIdling;
            idleSubscribed = true;
            application.Application.DocumentChanged += OnChanged;
            changedSubscribed = true;
            application.Application.DocumentClosing += OnClosing;
            closingSubscribed = true;
            // Created last. `Request` depends on it, and `TryRelease` disposes it.
            externalEvent = ExternalEvent.Create(this);
        }
        /// <summary>
        /// Restores a minimized window. The form is shown with the Revit main window as its owner
        /// only when it is not already visible, and it is then brought to the front.
        /// </summary>
        internal void Show()
        {
            if (form.WindowState == FormWindowState.Minimized)
            {
                form.WindowState = FormWindowState.Normal;
            }
            if (!form.Visible)
            {
                form.Show(new Owner(application.MainWindowHandle));
            }
            form.Activate();
        }
        private void RefreshWorksets()
        {
            IEnumerable<KeyValuePair<int, string>> worksets = UserWorksets()
                .Select(w => new KeyValuePair<int, string>(w.Id.IntegerValue, w.Name));
            form.SetWorksets(worksets);
        }
        /// <summary>
        /// Only user worksets are ever offered as rule targets, scan targets or isolation choices.
        /// </summary>
        private IList<Workset> UserWorksets()
        {
            return new FilteredWorksetCollector(Document).OfKind(WorksetKind.UserWorkset).ToWorksets();
        }
        /// <summary>
        /// Called at the start of `Execute` and of every idle batch. It throws if the session is
        /// closed, the document is invalid, or the user has switched to another active document, so
        /// no API call reaches the wrong model.
        /// </summary>
        private void Validate(UIApplication app)
        {
            if (closed || !Document.IsValidObject || app.ActiveUIDocument == null || !object.Equals(app.ActiveUIDocument.Document, Document))
            {
                throw new InvalidOperationException("Return to the originating open project.");
            }
        }
        /// <summary>
        /// Cancel is honoured even while busy and stops both scans and corrections. Every other
        /// command is dropped while a request is queued, a command is running, a scan is running or
        /// a correction run is active. Starting a new command also stops a running exact-value
        /// search. Import and Export run directly here on the UI thread because they touch only
        /// files and in-memory state.
        /// </summary>
        private void OnRequested(string command)
        {
            if (command == "Cancel")
            {
                cancelled = true;
                exactValueCancelled = true;
                form.Status.Text = "Cancellation requested.";
                return;
            }
            if (closed || pending != null || processing || scanning || applyIds != null)
            {
                return;
            }
            if (exactValueScan != null)
            {
                exactValueCancelled = true;
            }
            if (command == "Import" || command == "Export")
            {
                FileAction(command);
                return;
            }
            if (command == "Select")
            {
                Request(command);
                return;
            }
            if (command == "Apply")
            {
                // Takes the checked ids now, while the form state is what the user saw when
                // clicking Apply.
                requestedCorrections = form.CheckedCorrectionIds();
            }
            Request(command);
        }
        /// <summary>
        /// Uses the same busy guard as the main form. ExactValues does not flag the current search
        /// as cancelled here because `Execute` ends it and `StartExactValues` then starts a fresh
        /// one.
        /// </summary>
        private void OnEditorRequested(string command)
        {
            if (closed || pending != null || processing || scanning || applyIds != null)
            {
                return;
            }
            if (command != "ExactValues" && exactValueScan != null)
            {
                exactValueCancelled = true;
            }
            Request(command);
        }
        /// <summary>
        /// Clears `cancelled` so an earlier Cancel cannot abort this new command. A Pending result
        /// is also accepted, since the stored command will still run. If raising fails, `pending`
        /// is cleared and busy is released, so the UI is not left stuck waiting.
        /// </summary>
        private void Request(string command)
        {
            pending = command;
            cancelled = false;
            form.SetBusy(true);
            form.Status.Text = "Waiting for Revit API context.";
            try
            {
                ExternalEventRequest request = externalEvent.Raise();
                if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending)
                {
                    throw new InvalidOperationException("Revit did not accept the request.");
                }
            }
            catch (Exception exception)
            {
                pending = null;
                form.SetBusy(false);
                form.Status.Text = exception.Message;
            }
        }
        public string GetName()
        {
            return "Workset Control 0.1.4";
        }
        /// <summary>
        /// Takes the command and clears `pending` before anything can throw, so a failing command
        /// never runs twice. A command that succeeds clears busy itself, and a failure does so
        /// through `Fail`. Scan and Apply leave busy set because their batches continue in Idling.
        /// </summary>
        public void Execute(UIApplication app)
        {
            string command = pending;
            pending = null;
            if (command == null || closed)
            {
                return;
            }
            processing = true;
            try
            {
                // Any exact-value search ends before a command runs, since most commands change
                // the editor's inputs or the model.
                if (exactValueScan != null)
                {
                    EndExactValueScan();
                }
                exactValueCancelled = false;
                Validate(app);
                if (cancelled)
                {
                    // This is the System exception, not the Revit one, so it reaches the general
                    // handler and shows its own message.
                    throw new OperationCanceledException("Cancelled before execution.");
                }
                switch (command)
                {
                    case "Scan":
                        BeginScan(app);
                        break;
                    case "NewRule":
                        OpenEditor(null);
                        break;
                    case "EditRule":
                        OpenEditor(book.Rules.FirstOrDefault(r => r.RuleId == form.SelectedRuleId));
                        break;
                    case "Parameters":
                        RefreshParameters();
                        break;
                    case "ExactValues":
                        StartExactValues();
                        break;
                    case "PickValue":
                        PickValue(app);
                        break;
                    case "ChooseConflict":
                        ChooseConflict();
                        break;
                    case "SaveEditor":
                        SaveEditor();
                        break;
                    case "ToggleRule":
                        ToggleRule();
                        break;
                    case "DeleteRule":
                        DeleteRule();
                        break;
                    case "SaveOptions":
                        SaveOptions();
                        break;
                    case "BindImport":
                        BindImport();
                        break;
                    case "CommitImport":
                        CommitImport();
                        break;
                    case "Select":
                        SelectFinding(app);
                        break;
                    case "Apply":
                        ApplyCorrections(app);
                        break;
                    case "Isolate":
                        Isolate(app);
                        break;
                    case "Restore":
                        Restore(app);
                        break;
                    default:
                        throw new InvalidOperationException("Unsupported command.");
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                if (command == "Scan")
                {
                    EndScan();
                }
                Fail("Picking cancelled. Existing report and model selection are retained.");
            }
            catch (Exception exception)
            {
                if (command == "Scan")
                {
                    EndScan();
                }
                Fail(exception.Message);
            }
            finally
            {
                processing = false;
            }
        }
        /// <summary>
        /// Prepares a scan without examining any element, which `ScanStep` does in batches. Enabled
        /// rules are compiled once and the user worksets are snapshotted. The element source is
        /// chosen by the route text: a lazy iterator over all non-type elements, the current
        /// selection, or an interactive pick. Picking is limited to elements
        /// `RelevantSelectionFilter` accepts.
        /// </summary>
        private void BeginScan(UIApplication app)
        {
            compiled.Clear();
            foreach (CompiledRule rule in book.Rules
                .Where(r => r.Enabled)
                .Select(r => NativeRules.Compile(Document, r)))
            {
                compiled.Add(rule);
            }
            string route = Convert.ToString(form.Route.SelectedItem);
            scanTargetNames = UserWorksets().ToDictionary(w => w.Id.IntegerValue, w => w.Name);
            scanTargetIds = scanTargetNames.Keys.ToArray();
            IList<ElementId> ids = null;
            if (route == "Whole project")
            {
                // On the whole-project route `ids` stays null, which later selects the iterator
                // branch and lets the empty-selection check pass.
                scanCollector = new FilteredElementCollector(Document).WhereElementIsNotElementType();
                scanIterator = scanCollector.GetElementIdIterator();
            }
            else if (route == "Current selection")
            {
                ids = app.ActiveUIDocument.Selection.GetElementIds().ToList();
            }
            else
            {
                IList<ElementId> selected = app.ActiveUIDocument.Selection.GetElementIds().ToList();
                // The form is hidden so the user can pick in the model view.
                form.Hide();
                try
                {
                    RelevantSelectionFilter filter = new RelevantSelectionFilter(compiled);
                    if (route == "Pick elements")
                    {
                        ids = app.ActiveUIDocument.Selection
                            .PickObjects(ObjectType.Element, filter, "Pick elements for Workset Control")
                            .Select(r => r.ElementId).Distinct().ToList();
                    }
                    else if (route == "Pick area")
                    {
                        ids = app.ActiveUIDocument.Selection
                            .PickElementsByRectangle(filter, "Pick a Workset Control area")
                            .Select(e => e.Id).Distinct().ToList();
                    }
                    else
                    {
                        throw new InvalidOperationException("Unknown selection route.");
                    }
                }
                catch
                {
                    // On any failure, including Esc, the selection held before picking is restored
                    // before the exception reaches `Execute`.
                    app.ActiveUIDocument.Selection.SetElementIds(selected);
                    throw;
                }
                finally
                {
                    // The form is not shown again if the session was closed while picking.
                    if (!closed)
                    {
                        form.Show();
                        form.Activate();
                    }
                }
            }
            // An empty list fails before any scan state changes, so the previous report and scan
            // scope stay as they were.
            if (ids != null && ids.Count == 0)
            {
                throw new InvalidOperationException("Selection is empty; scan scope was not changed.");
            }
            scanIds = ids;
            scanning = true;
            scanIndex = 0;
            scanExcluded = 0;
            scanFindings = new List<AuditFinding>();
            // Records the generation at start. A model or rule change during the scan makes
            // `ScanStep` abandon it.
            scanRequestGeneration = generation;
            form.Status.Text = "Scanning. Cancel remains available.";
        }
        /// <summary>
        /// Handles up to 100 elements per idle call. Each element is tested against the rules whose
        /// categories include it. It is still kept if a destination-bound rule targets its current
        /// workset. Rules that failed to compile or threw while matching are reported as invalid,
        /// not skipped. `RuleEngine.Evaluate` runs twice: first to learn the expected workset, then
        /// again with the eligibility result for that workset filled in.
        /// </summary>
        private void ScanStep()
        {
            if (!scanning)
            {
                return;
            }
            // Abandons the scan without touching `findings`, so the previous report remains,
            // though `scanGeneration` has usually already been reset by whatever bumped
            // `generation`.
            if (cancelled || scanRequestGeneration != generation || !Document.IsValidObject)
            {
                EndScan();
                form.SetBusy(false);
                form.Status.Text = "Scan cancelled or invalidated. Previous report is retained.";
                return;
            }
            bool complete = false;
            const int maxSteps = 100;
            for (int step = 0; step < maxSteps; step++)
            {
                ElementId id;
                if (scanIterator != null)
                {
                    if (!scanIterator.MoveNext())
                    {
                        complete = true;
                        break;
                    }
                    id = scanIterator.Current;
                }
                else
                {
                    if (scanIndex == scanIds.Count)
                    {
                        complete = true;
                        break;
                    }
                    id = scanIds[scanIndex];
                }
                // Incremented on both routes. On the iterator route it is only a progress count.
                scanIndex++;
                Element element = Document.GetElement(id);
                if (element == null || element.Category == null)
                {
                    scanExcluded++;
                    continue;
                }
                CompiledRule[] relevant = compiled
                    .Where(r => r.Categories.Contains(NativeIds.CategoryValue(element.Category.Id)))
                    .ToArray();
                // Catches an element sitting in a workset that some bound rule writes to, even
                // when none of its categories match, so it can be reported for that workset.
                bool invalidDestination = compiled.Any(r => r.Descriptor.DestinationBound
                    && r.Descriptor.TargetWorksetId == element.WorksetId.IntegerValue);
                if (relevant.Length == 0 && !invalidDestination)
                {
                    scanExcluded++;
                    continue;
                }
                // Ordinal comparison and a set: a rule id that is both a relevant compile failure
                // and a bound-destination failure is listed once.
                HashSet<string> invalid = new HashSet<string>(
                    relevant.Where(r => r.Error != null).Select(r => r.Descriptor.RuleId),
                    StringComparer.Ordinal);
                foreach (CompiledRule rule in compiled.Where(r =>
                    r.Error != null && r.Descriptor.DestinationBound
                    && r.Descriptor.TargetWorksetId == element.WorksetId.IntegerValue))
                {
                    invalid.Add(rule.Descriptor.RuleId);
                }
                List<string> matches = new List<string>();
                foreach (CompiledRule rule in relevant.Where(r => r.Error == null))
                {
                    try
                    {
                        if (rule.Matches(Document, element))
                        {
                            matches.Add(rule.Descriptor.RuleId);
                        }
                    }
                    catch
                    {
                        invalid.Add(rule.Descriptor.RuleId);
                    }
                }
                ElementFacts facts = new ElementFacts
                {
                    ElementId = NativeIds.ElementValue(element.Id),
                    CurrentWorksetId = element.WorksetId.IntegerValue,
                    GroupMember = element is Group || element.GroupId != ElementId.InvalidElementId ,
                    MatchingRuleIds = matches.ToArray(),
                    InvalidRuleIds = invalid.ToArray(),
                    AvailableTargetIds = scanTargetIds,
                    Assignable = true
                };
                AuditFinding result = RuleEngine.Evaluate(facts, book.Rules);
                // With no expected workset, eligibility is checked against the element's current
                // workset.
                int destinationId = result.ExpectedWorksetId ?? element.WorksetId.IntegerValue;
                // An id that was not a user workset at scan start gives a null destination, which
                // is passed on to the eligibility check.
                Workset destination = scanTargetIds.Contains(destinationId)
                    ? Document.GetWorksetTable().GetWorkset(new WorksetId(destinationId))
                    : null;
                string unavailable;
                try
                {
                    unavailable = NativeEligibility.Reason(Document, element, destination);
                }
                catch (Exception exception)
                {
                    unavailable = "Eligibility could not be determined: " + exception.Message;
                }
                facts.Assignable = unavailable == null;
                facts.UnavailableReason = unavailable;
                // The second evaluation sees the real `Assignable` value and reason, so the
                // finding's state and whether it can be corrected reflect eligibility.
                AuditFinding finding = RuleEngine.Evaluate(facts, book.Rules);
                finding.ElementName = element.Name;
                finding.CategoryName = element.Category.Name;
                // Names come from the scan snapshot and so must be resolved before `EndScan`
                // clears it. An id not in the snapshot shows as "Missing workset [id]".
                finding.CurrentWorksetName = UserWorksetName(facts.CurrentWorksetId);
                finding.ExpectedWorksetName = finding.ExpectedWorksetId.HasValue
                    ? UserWorksetName(finding.ExpectedWorksetId.Value) : null;
                // Built from the stored rules, not the compiled ones, listing every matched rule
                // with its target name and id.
                finding.MatchDetails = string.Join("; ", book.Rules
                    .Where(r => matches.Contains(r.RuleId))
                    .Select(r => r.Name + " -> " + r.TargetWorksetName + " [" + r.TargetWorksetId + "]"));
                scanFindings.Add(finding);
            }
            form.Status.Text = scanIds == null
                ? "Scanning " + scanIndex + " project elements."
                : "Scanning " + scanIndex + " / " + scanIds.Count + ".";
            // A list route can finish in the same call in which its last element was consumed. For
            // example, with exactly 100 ids the loop ends by its step limit with `complete` false,
            // but `scanIndex` equals 100, so the report is published now. The iterator route
            // always needs one more `MoveNext` to find the end.
            if (complete || (scanIds != null && scanIndex == scanIds.Count))
            {
                findings.Clear();
                findings.AddRange(scanFindings);
                // Only here does a report become trusted, and only for the generation in which its
                // scan started.
                scanGeneration = scanRequestGeneration;
                EndScan();
                form.SetFindings(findings);
                form.SetBusy(false);
                Dictionary<AuditState, int> counts = findings.GroupBy(f => f.State)
                    .ToDictionary(g => g.Key, g => g.Count());
                form.Status.Text = "Scan: " + findings.Count + " relevant, " + scanExcluded
                    + " outside categories/no category. Wrong " + Count(counts, AuditState.WrongWorkset)
                    + ", conflicts " + Count(counts, AuditState.DestinationConflict)
                    + ", groups " + Count(counts, AuditState.GroupMember)
                    + ", unavailable " + Count(counts, AuditState.Unavailable)
                    + ", invalid " + Count(counts, AuditState.InvalidRule) + ".";
            }
        }
        /// <summary>
        /// Drops all per-scan state and disposes the iterator before the collector it came from. It
        /// touches neither `findings` nor the busy state, so callers set those themselves.
        /// </summary>
        private void EndScan()
        {
            scanning = false;
            scanIds = null;
            scanTargetIds = null;
            scanTargetNames = null;
            scanFindings = null;
            if (scanIterator != null)
            {
                scanIterator.Dispose();
                scanIterator = null;
            }
            if (scanCollector != null)
            {
                scanCollector.Dispose();
                scanCollector = null;
            }
        }
        /// <summary>
        /// Returns 0 for a state that no finding has.
        /// </summary>
        private static int Count(IDictionary<AuditState,int> counts, AuditState state)
        {
            int value;
            return counts.TryGetValue(state, out value) ? value : 0;
        }
        /// <summary>
        /// Falls back to a "Missing workset" label when no snapshot exists, which is the case
        /// outside a running scan.
        /// </summary>
        private string UserWorksetName(int id)
        {
            string name;
            return scanTargetNames != null && scanTargetNames.TryGetValue(id, out name)
                ? name : "Missing workset [" + id + "]";
        }
        /// <summary>
        /// Closes and disposes any open editor, so its unsaved input is lost. A null rule opens a
        /// blank editor for a new rule. The parameter list is filled at once for the categories the
        /// editor starts with.
        /// </summary>
        private void OpenEditor(WorksetRule rule)
        {
            if (editor != null && !editor.IsDisposed)
            {
                editor.Close();
                editor.Dispose();
            }
            List<KeyValuePair<int,string>> categories = Document.Settings.Categories.Cast<Category>()
                .Where(c => c != null && NativeIds.CategoryValue(c.Id) < 0)
                .Select(c => new KeyValuePair<int,string>(NativeIds.CategoryValue(c.Id), c.Name))
                .ToList();
            List<KeyValuePair<int,string>> worksets = UserWorksets()
                .Select(w => new KeyValuePair<int,string>(w.Id.IntegerValue, w.Name)).ToList();
            editor = new RuleEditorForm(categories, worksets, rule);
            editor.Requested += OnEditorRequested;
            editor.Show(new Owner(application.MainWindowHandle));
            RefreshParameters();
            form.SetBusy(false);
            form.Status.Text = "Rule editor opened.";
        }
        private void RefreshParameters()
        {
            // The parameter list is about to change, which would make a running exact-value search
            // meaningless.
            EndExactValueScan();
            if (editor == null || editor.IsDisposed)
            {
                form.SetBusy(false);
                return;
            }
            try
            {
                editor.SetParameters(ParameterCatalog.Common(Document, editor.CheckedCategories()));
            }
            catch (Exception exception)
            {
                editor.SetParameters(new List<ParameterChoice>());
                editor.SetStatus(exception.Message);
            }
            form.SetBusy(false);
        }
        /// <summary>
        /// Only creates the search and resets both cancel flags. `ExactValuesStep` does the element
        /// work in idle batches.
        /// </summary>
        private void StartExactValues()
        {
            if (editor == null || editor.IsDisposed || !editor.CanOfferExactValues())
            {
                throw new InvalidOperationException("Choose Equals or NotEquals and a string or numeric parameter first.");
            }
            EndExactValueScan();
            exactValueScan = new ExactValueScan(Document, editor.SelectedParameter, editor.CheckedCategories());
            exactValueCancelled = false;
            cancelled = false;
            form.SetBusy(false);
            editor.SetStatus("Collecting exact current-project values in small batches.");
        }
        /// <summary>
        /// Can be called any number of times. It only disposes when a search exists.
        /// </summary>
        private void EndExactValueScan()
        {
            if (exactValueScan != null)
            {
                exactValueScan.Dispose();
                exactValueScan = null;
            }
        }
        /// <summary>
        /// Takes one batch of 128 elements per idle call. The search stops if the user cancelled,
        /// the editor closed, or the editor's selected parameter is no longer the same object. It
        /// also stops if the checked categories changed. That check sorts the editor's categories
        /// in ascending order, so it succeeds only when the search holds its categories in the same
        /// order.
        /// </summary>
        private void ExactValuesStep()
        {
            if (exactValueScan == null)
            {
                return;
            }
            if (cancelled || exactValueCancelled || editor == null || editor.IsDisposed
                || !editor.CanOfferExactValues() || !ReferenceEquals(
                    editor.SelectedParameter, exactValueScan.Choice)
                || !editor.CheckedCategories().OrderBy(x => x).SequenceEqual(exactValueScan.Categories))
            {
                EndExactValueScan();
                if (editor != null && !editor.IsDisposed)
                {
                    editor.SetStatus("Exact-value search cancelled or selection changed.");
                }
                return;
            }
            bool complete = exactValueScan.Step(128);
            if (!complete)
            {
                editor.SetStatus("Examined " + exactValueScan.Examined
                    + " elements for exact values.");
                return;
            }
            // The results are read out before the search is disposed.
            string[] values = exactValueScan.Values;
            bool truncated = exactValueScan.Truncated;
            EndExactValueScan();
            editor.SetExactValues(values, truncated);
        }
        /// <summary>
        /// Offers the possible values of the selected parameter as a list window, not a model pick.
        /// A previous chooser is replaced. A chosen option is written back only if the editor is
        /// still open at that moment.
        /// </summary>
        private void PickValue(UIApplication app)
        {
            if (editor == null || editor.IsDisposed)
            {
                throw new InvalidOperationException("Open the rule editor first.");
            }
            ParameterChoice parameter = editor.SelectedParameter;
            IList<ReferenceOption> options = ReferenceValueCatalog.Options(
                Document, parameter, editor.CheckedCategories());
            if (chooser != null && !chooser.IsDisposed)
            {
                chooser.Close();
                chooser.Dispose();
            }
            chooser = new ReferenceValueForm(parameter.ReferenceDomain.ToString(), options);
            chooser.Chosen += option =>
            {
                if (editor != null && !editor.IsDisposed)
                {
                    editor.SetPickedValue(option.Id, option.UniqueId, option.Display);
                }
            };
            chooser.Show(new Owner(application.MainWindowHandle));
            form.SetBusy(false);
        }
        /// <summary>
        /// Lets the user choose one of the competing destinations of a destination-conflict
        /// finding. The options are the finding's matching destinations that still exist as user
        /// worksets, so fewer than two means a target has disappeared since the scan. The choice is
        /// only recorded on the form row; `ApplyStep` acts on it later.
        /// </summary>
        private void ChooseConflict()
        {
            AuditFinding finding = form.SelectedFinding;
            if (finding == null || finding.State != AuditState.DestinationConflict
                || finding.GroupMember)
            {
                throw new InvalidOperationException("Select an ungrouped destination-conflict finding first.");
            }
            if (scanGeneration != generation)
            {
                throw new InvalidOperationException("Report changed; scan again before resolving a conflict.");
            }
            List<KeyValuePair<int,string>> options = UserWorksets()
                .Where(w => finding.MatchingDestinationIds.Contains(w.Id.IntegerValue))
                .Select(w => new KeyValuePair<int,string>(w.Id.IntegerValue, w.Name))
                .ToList();
            if (options.Count < 2)
            {
                throw new InvalidOperationException("Conflict targets are missing; rescan before choosing.");
            }
            if (conflictChooser != null && !conflictChooser.IsDisposed)
            {
                conflictChooser.Close();
                conflictChooser.Dispose();
            }
            // The chooser is modeless, so the generation is captured now and checked again when
            // the user picks, in case the model or rules changed in between.
            int generationAtOpen = generation;
            long elementId = finding.ElementId;
            conflictChooser = new ConflictChoiceForm(finding, options);
            conflictChooser.Chosen += target =>
            {
                if (generationAtOpen != generation || scanGeneration != generation)
                {
                    Fail("Report changed while choosing a conflict target; rescan.");
                    return;
                }
                if (!options.Any(o => o.Key == target))
                {
                    Fail("Chosen target does not match the finding.");
                    return;
                }
                form.SetConflictChoice(elementId, target, options.First(o => o.Key == target).Value);
                form.Status.Text = "Conflict target chosen for this finding. Check its glyph and use Correct checked to authorize a move.";
            };
            conflictChooser.Show(new Owner(application.MainWindowHandle));
            form.SetBusy(false);
        }
        /// <summary>
        /// Walks the filter tree depth first and yields predicates in pre-order. A null node or
        /// null child list yields nothing.
        /// </summary>
        private static IEnumerable<PredicateDescriptor> Predicates(FilterNode node)
        {
            if (node == null)
            {
                yield break;
            }
            if (node.Kind == FilterNodeKind.Predicate)
            {
                yield return node.Predicate;
            }
            foreach (FilterNode child in node.Children ?? new FilterNode[0])
            {
                foreach (PredicateDescriptor predicate in Predicates(child))
                {
                    yield return predicate;
                }
            }
        }
        /// <summary>
        /// Validates the rule the editor built and either stores it in the pending import or saves
        /// it to the project. A double value not yet in internal units is normalised against the
        /// matching parameter of the rule's categories. The rule must then compile cleanly. Nothing
        /// is written when any of these steps throws.
        /// </summary>
        private void SaveEditor()
        {
            if (editor == null || editor.IsDisposed)
            {
                throw new InvalidOperationException("Open the rule editor first.");
            }
            WorksetRule rule = editor.BuildRule(projectIdentity);
            foreach (PredicateDescriptor predicate in Predicates(rule.FilterRoot))
            {
                // Only doubles entered in display units need normalising. Other value kinds and
                // internal values pass through unchanged.
                if (predicate.ValueKind == RuleValueKind.Double && !predicate.ValueIsInternal)
                {
                    ParameterChoice parameter = ParameterCatalog.Common(Document, rule.CategoryIds)
                        .FirstOrDefault(c => c.IdentityKind == predicate.IdentityKind
                            && ((c.BuiltInName == predicate.BuiltInParameter
                                && c.IdentityKind == ParameterIdentityKind.BuiltIn)
                            || (c.SharedGuid == predicate.SharedParameterGuid
                                && c.IdentityKind == ParameterIdentityKind.SharedGuid)
                            || (c.ProjectUniqueId == predicate.ProjectParameterUniqueId
                                && c.IdentityKind == ParameterIdentityKind.ProjectParameter)));
                    if (parameter == null)
                    {
                        throw new InvalidOperationException("Resolve the double parameter in the current project.");
                    }
                    NativeValueParser.NormalizeDouble(Document, parameter, rule.CategoryIds, predicate);
                }
            }
            CompiledRule compiled = NativeRules.Compile(Document, rule);
            if (compiled.Error != null)
            {
                throw new InvalidOperationException(compiled.Error);
            }
            // An editor opened by Bind import carries the pending rule's id. Its result replaces
            // that slot and moves on to the next rule, without saving anything to the project yet.
            if (pendingImport != null && importIndex < pendingImport.Rules.Length
                && editor.OriginalRuleId == pendingImport.Rules[importIndex].RuleId)
            {
                pendingImport.Rules[importIndex] = rule;
                importIndex++;
                editor.Close();
                editor = null;
                form.SetBusy(false);
                form.Status.Text = importIndex == pendingImport.Rules.Length
                    ? "All imported rules explicitly rebound. Save import."
                    : ImportPrompt();
                return;
            }
            WorksetRule[] rules;
            // An original id found in the book means an edit in place, keeping the rule's
            // position. Otherwise the rule is appended.
            WorksetRule selectedRule = book.Rules.FirstOrDefault(r => r.RuleId == editor.OriginalRuleId);
            if (selectedRule == null)
            {
                rules = book.Rules.Concat(new[] { rule }).ToArray();
            }
            else
            {
                rules = book.Rules.Select(r => r.RuleId == selectedRule.RuleId ? rule : r).ToArray();
            }
            RuleBook copy = CopyWithOptions(rules);
            // The in-memory book is swapped only after the save returns, so a failed save leaves
            // `book` unchanged.
            ProjectRuleStore.Save(Document, copy);
            book = copy;
            // The report is made stale because the rule set it was judged against has changed.
            generation++;
            scanGeneration = -1;
            form.SetRules(book.Rules);
            form.SetBusy(false);
            editor.Close();
            editor = null;
            form.Status.Text = "Rule saved for this project. Scan again to refresh the report.";
        }
        /// <summary>
        /// Flips the enabled flag on a clone and saves the whole book. The stored rule object
        /// itself is not modified.
        /// </summary>
        private void ToggleRule()
        {
            WorksetRule selected = book.Rules.FirstOrDefault(r => r.RuleId == form.SelectedRuleId);
            if (selected == null)
            {
                throw new InvalidOperationException("Select a rule first.");
            }
            WorksetRule[] rules = book.Rules.Select(r => r.RuleId == selected.RuleId
                ? CloneWithEnabled(r, !r.Enabled) : r).ToArray();
            RuleBook copy = CopyWithOptions(rules);
            ProjectRuleStore.Save(Document, copy);
            book = copy;
            generation++;
            scanGeneration = -1;
            form.SetRules(book.Rules);
            form.SetBusy(false);
            form.Status.Text = "Rule enabled state saved. Scan again.";
        }
        /// <summary>
        /// Copies the rule field by field with only `Enabled` changed. Fields are assigned as-is,
        /// so reference-typed members are shared with the original.
        /// </summary>
        private static WorksetRule CloneWithEnabled(WorksetRule r, bool enabled)
        {
            return new WorksetRule
            {
                RuleId = r.RuleId,
                Name = r.Name,
                Enabled = enabled,
                CategoryIds = r.CategoryIds,
                Join = r.Join,
                Predicates = r.Predicates,
                FilterRoot = r.FilterRoot,
                TargetWorksetId = r.TargetWorksetId,
                TargetWorksetName = r.TargetWorksetName,
                DestinationBound = r.DestinationBound,
                InvalidReason = r.InvalidReason
            };
        }
        /// <summary>
        /// If the selected id is not in the book, the same rules are saved again and the message
        /// still reports a deletion.
        /// </summary>
        private void DeleteRule()
        {
            string id = form.SelectedRuleId;
            if (id == null)
            {
                throw new InvalidOperationException("Select a rule first.");
            }
            RuleBook copy = CopyWithOptions(book.Rules.Where(r => r.RuleId != id).ToArray());
            ProjectRuleStore.Save(Document, copy);
            book = copy;
            generation++;
            scanGeneration = -1;
            form.SetRules(book.Rules);
            form.SetBusy(false);
            form.Status.Text = "Selected rule deleted from project data. Revit Undo can reverse the save transaction.";
        }
        /// <summary>
        /// Builds the next rule book from the given rules plus the form's current option values, so
        /// every rule save also stores the last-used options. The join is Any when index 1 is
        /// selected and All otherwise.
        /// </summary>
        private RuleBook CopyWithOptions(WorksetRule[] rules)
        {
            return new RuleBook
            {
                SchemaVersion = 3,
                ProjectIdentity = projectIdentity,
                Rules = rules,
                LastRoute = Convert.ToString(form.Route.SelectedItem),
                LastCategoryId = form.ChosenCategory,
                LastTargetWorksetId = form.ChosenTarget,
                LastJoin = form.Join.SelectedIndex == 1 ? RuleJoin.Any : RuleJoin.All,
                LastParameterLines = form.ParameterId.Text,
                LastValueLines = form.ParameterValue.Text
            };
        }
        /// <summary>
        /// Rewrites the same rules with the current options. Even so, `generation` advances and the
        /// report becomes stale.
        /// </summary>
        private void SaveOptions()
        {
            RuleBook copy = CopyWithOptions(book.Rules);
            ProjectRuleStore.Save(Document, copy);
            book = copy;
            generation++;
            scanGeneration = -1;
            form.SetBusy(false);
            form.Status.Text = "Last chosen editor and scan options saved for this project.";
        }
        /// <summary>
        /// Opens the editor on the next unbound imported rule. `SaveEditor` recognises the result
        /// by its id and advances `importIndex`.
        /// </summary>
        private void BindImport()
        {
            if (pendingImport == null || importIndex >= pendingImport.Rules.Length)
            {
                throw new InvalidOperationException("No imported rule awaits destination binding.");
            }
            WorksetRule rule = pendingImport.Rules[importIndex];
            OpenEditor(rule);
            form.Status.Text = "Choose the target and explicitly update each imported parameter and element value before saving this rule.";
        }
        /// <summary>
        /// Numbering is 1-based. With `importIndex` 0 and three pending rules the prompt begins
        /// "Bind import 1/3".
        /// </summary>
        private string ImportPrompt()
        {
            WorksetRule rule = pendingImport.Rules[importIndex];
            return "Bind import " + (importIndex + 1) + "/" + pendingImport.Rules.Length
                + ": " + rule.Name + " (source workset " + rule.TargetWorksetName
                + "). Open Bind import and resolve its choices.";
        }
        /// <summary>
        /// Accepted only after every imported rule has passed through the editor. New GUIDs in N
        /// format (32 hex digits) are assigned only now, because until this point `SaveEditor`
        /// matched editor results by the old ids. Imported rules are appended after the existing
        /// ones.
        /// </summary>
        private void CommitImport()
        {
            if (pendingImport == null || importIndex != pendingImport.Rules.Length)
            {
                throw new InvalidOperationException("Bind every imported rule destination before saving.");
            }
            foreach (WorksetRule rule in pendingImport.Rules)
            {
                rule.RuleId = Guid.NewGuid().ToString("N");
            }
            RuleBook copy = CopyWithOptions(book.Rules.Concat(pendingImport.Rules).ToArray());
            ProjectRuleStore.Save(Document, copy);
            book = copy;
            pendingImport = null;
            importIndex = 0;
            generation++;
            scanGeneration = -1;
            form.SetRules(book.Rules);
            form.SetBusy(false);
            form.Status.Text = "Imported rules saved with explicit destinations. Scan again.";
        }
        /// <summary>
        /// Selects and zooms to the element of the selected report row. The row's check box is left
        /// alone.
        /// </summary>
        private void SelectFinding(UIApplication app)
        {
            long? id = form.SelectedFindingId;
            if (id == null)
            {
                throw new InvalidOperationException("Select a report row first.");
            }
            ElementId elementId = NativeIds.FromElementValue(id.Value);
            Element element = Document.GetElement(elementId);
            if (element == null)
            {
                throw new InvalidOperationException("Element no longer exists.");
            }
            app.ActiveUIDocument.Selection.SetElementIds(new[] { elementId });
            app.ActiveUIDocument.ShowElements(elementId);
            form.SetBusy(false);
            form.Status.Text = "Element selected and shown. Check state was not changed.";
        }
        /// <summary>
        /// Only validates and queues the run; `ApplyStep` does the writes. The report must be
        /// current, and the document must be writable with no transaction already open, which is
        /// what `IsModifiable` being true would mean. The checked ids are copied so later clicks on
        /// check boxes do not change the run.
        /// </summary>
        private void ApplyCorrections(UIApplication app)
        {
            if (scanGeneration != generation || scanning)
            {
                throw new InvalidOperationException("Report is stale; scan again before correction.");
            }
            if (Document.IsReadOnly || Document.IsModifiable)
            {
                throw new InvalidOperationException("Writable idle document required.");
            }
            if (requestedCorrections == null || requestedCorrections.Count == 0)
            {
                throw new InvalidOperationException("Check at least one correctable element.");
            }
            applyIds = requestedCorrections.ToArray();
            applyIndex = 0;
            applyOutcomes.Clear();
            form.Status.Text = "Correcting checked elements 0 / " + applyIds.Count + ". Cancel remains available.";
        }
        /// <summary>
        /// Corrects up to 10 elements per idle call, re-evaluating each one against the current
        /// rules instead of trusting the report. For example, with 25 ids and `applyIndex` 20,
        /// `limit` is 25 and this call finishes the run. Each element gets exactly one outcome
        /// line, whether moved, skipped or failed.
        /// </summary>
        private void ApplyStep()
        {
            if (applyIds == null)
            {
                return;
            }
            if (cancelled || !Document.IsValidObject || application.ActiveUIDocument == null
                || !object.Equals(application.ActiveUIDocument.Document, Document))
            {
                FinishApply("Correction stopped. Completed transactions remain undoable.");
                return;
            }
            int limit = Math.Min(applyIds.Count, applyIndex + 10);
            for (; applyIndex < limit; applyIndex++)
            {
                long id = applyIds[applyIndex];
                // The finding comes from the last report. An id with no finding, or a finding that
                // was not correctable there, is only recorded.
                AuditFinding finding = findings.FirstOrDefault(f => f.ElementId == id);
                if (finding == null || !finding.Correctable)
                {
                    applyOutcomes.Add(id + ": not checked/correctable");
                    continue;
                }
                Element element = Document.GetElement(NativeIds.FromElementValue(id));
                // The rules are compiled again for every element, so a rule edit is not needed to
                // see current parameter values.
                CompiledRule[] compiled = book.Rules.Where(r => r.Enabled)
                    .Select(r => NativeRules.Compile(Document, r)).ToArray();
                List<string> matches = new List<string>();
                HashSet<string> invalid = new HashSet<string>(StringComparer.Ordinal);
                if (element != null && element.Category != null)
                {
                    foreach (CompiledRule rule in compiled.Where(r =>
                        r.Categories.Contains(NativeIds.CategoryValue(element.Category.Id))))
                    {
                        if (rule.Error != null)
                        {
                            invalid.Add(rule.Descriptor.RuleId);
                            continue;
                        }
                        try
                        {
                            if (rule.Matches(Document, element))
                            {
                                matches.Add(rule.Descriptor.RuleId);
                            }
                        }
                        catch
                        {
                            invalid.Add(rule.Descriptor.RuleId);
                        }
                    }
                }
                // -1 stands for a missing element. A bound rule whose target id is -1 would be
                // treated like one targeting the element's workset.
                int current = element == null ? -1 : element.WorksetId.IntegerValue;
                foreach (CompiledRule rule in compiled.Where(r =>
                    r.Error != null && r.Descriptor.DestinationBound
                    && r.Descriptor.TargetWorksetId == current))
                {
                    invalid.Add(rule.Descriptor.RuleId);
                }
                // Unlike `ScanStep`, `Assignable` stays true here. Eligibility is checked directly
                // against the destination further down.
                ElementFacts facts = new ElementFacts
                {
                    ElementId = id,
                    CurrentWorksetId = current,
                    GroupMember = element != null && (element is Group
                        || element.GroupId != ElementId.InvalidElementId),
                    Assignable = true,
                    MatchingRuleIds = matches.ToArray(),
                    InvalidRuleIds = invalid.ToArray(),
                    AvailableTargetIds = UserWorksets().Select(w => w.Id.IntegerValue).ToArray()
                };
                AuditFinding fresh = RuleEngine.Evaluate(facts, book.Rules);
                // A chosen conflict target is used only if the conflict still exists with that
                // target among its destinations. Then the fresh finding is turned into an ordinary
                // correction to that target.
                if (finding.ChosenConflictTargetId.HasValue)
                {
                    int chosenTarget = finding.ChosenConflictTargetId.Value;
                    if (fresh.State != AuditState.DestinationConflict || fresh.GroupMember
                        || fresh.MissingDestination || fresh.InvalidEvaluation
                        || fresh.MatchingDestinationIds == null
                        || !fresh.MatchingDestinationIds.Contains(chosenTarget))
                    {
                        applyOutcomes.Add(id + ": conflict or choice changed; skipped");
                        continue;
                    }
                    if (chosenTarget == current)
                    {
                        applyOutcomes.Add(id + ": already in chosen target; unchanged");
                        continue;
                    }
                    fresh.ExpectedWorksetId = chosenTarget;
                    fresh.Correctable = true;
                }
                // The fresh expectation must equal what the user approved: the chosen conflict
                // target, if one exists, or else the reported expected workset.
                if (!fresh.Correctable || fresh.ExpectedWorksetId != (finding.ChosenConflictTargetId
                    ?? finding.ExpectedWorksetId))
                {
                    applyOutcomes.Add(id + ": rules or element changed; skipped");
                    continue;
                }
                try
                {
                    Workset destination = Document.GetWorksetTable()
                        .GetWorkset(new WorksetId(fresh.ExpectedWorksetId.Value));
                    string unavailable = NativeEligibility.Reason(Document, element, destination);
                    if (unavailable != null)
                    {
                        applyOutcomes.Add(id + ": " + unavailable);
                        continue;
                    }
                    applyOutcomes.Add(id + ": " + CorrectOne(id, element, destination));
                }
                catch (Exception exception)
                {
                    applyOutcomes.Add(id + ": " + exception.Message);
                }
            }
            form.Status.Text = "Correcting checked elements " + applyIndex + " / " + applyIds.Count + ".";
            if (applyIndex == applyIds.Count)
            {
                FinishApply("Correction finished.");
            }
        }
        /// <summary>
        /// Moves one element inside its own transaction group so each correction is a single undo
        /// step. Success is claimed only after the element is re-read after commit and both its
        /// WorksetId and its workset parameter equal the destination. In every other case the group
        /// is rolled back and a rolled-back outcome is returned; an exception is thrown when even
        /// that cannot be confirmed.
        /// </summary>
        private string CorrectOne(long id, Element element, Workset destination)
        {
            using (TransactionGroup group = new TransactionGroup(Document, "Workset Control: correct element " + id))
            {
                if (group.Start() != TransactionStatus.Started)
                {
                    throw new InvalidOperationException("Correction group did not start.");
                }
                try
                {
                    using (Transaction transaction = new Transaction(Document, "Set selected element workset"))
                    {
                        if (transaction.Start() != TransactionStatus.Started)
                        {
                            throw new InvalidOperationException("Correction transaction did not start.");
                        }
                        string reason;
                        // A write that did not verify is undone first in the inner transaction and
                        // then in the group, so no empty group is left behind.
                        if (!NativeEligibility.SetAndVerify(element, destination, out reason))
                        {
                            if (transaction.RollBack() != TransactionStatus.RolledBack)
                            {
                                throw new InvalidOperationException("Correction transaction rollback was not confirmed.");
                            }
                            RequireRollback(group);
                            return "Write not verified; rolled back.";
                        }
                        if (transaction.Commit() != TransactionStatus.Committed)
                        {
                            // After a failed commit the group is rolled back only if it is still
                            // open.
                            if (group.GetStatus() == TransactionStatus.Started)
                            {
                                RequireRollback(group);
                            }
                            return "Transaction not committed; rolled back.";
                        }
                    }
                    Element postcommit = Document.GetElement(NativeIds.FromElementValue(id));
                    Parameter workset = postcommit == null ? null
                        : postcommit.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                    if (postcommit == null
                        || postcommit.WorksetId.IntegerValue != destination.Id.IntegerValue
                        || workset == null || workset.StorageType != StorageType.Integer
                        || workset.AsInteger() != destination.Id.IntegerValue)
                    {
                        // The commit succeeded, but the element reads back differently, so the
                        // whole group is undone.
                        RequireRollback(group);
                        return "Postcommit state differed; transaction group rolled back.";
                    }
                    // Merges the inner transaction into one undo entry named after the element id.
                    if (group.Assimilate() != TransactionStatus.Committed)
                    {
                        throw new InvalidOperationException("Correction group did not commit; outcome requires review.");
                    }
                    return "Postcommit destination verified.";
                }
                catch
                {
                    // On any exception a still-open group is rolled back before the error is
                    // passed on to `ApplyStep`.
                    if (group.GetStatus() == TransactionStatus.Started)
                    {
                        RequireRollback(group);
                    }
                    throw;
                }
            }
        }
        /// <summary>
        /// Raises an error if Revit does not confirm the rollback, so the caller cannot report a
        /// clean undo.
        /// </summary>
        private static void RequireRollback(TransactionGroup group)
        {
            if (group.RollBack() != TransactionStatus.RolledBack)
            {
                throw new InvalidOperationException("Correction group rollback could not be verified; inspect model state.");
            }
        }
        /// <summary>
        /// Ends the run, whether finished or stopped. The model may have changed, so the report is
        /// made stale, and the outcomes so far are shown.
        /// </summary>
        private void FinishApply(string prefix)
        {
            applyIds = null;
            generation++;
            scanGeneration = -1;
            form.SetOutcomeLines(applyOutcomes);
            form.SetBusy(false);
            form.Status.Text = prefix + " Every actual outcome is listed below. Scan again for current compliance.";
        }
        /// <summary>
        /// Shows only the checked worksets in the active view. The view's original overrides are
        /// captured only on the first isolation, so repeated isolations still restore the true
        /// original state. If that first capture or isolation fails, the snapshot is dropped so a
        /// later attempt captures again.
        /// </summary>
        private void Isolate(UIApplication app)
        {
            HashSet<int> chosen = new HashSet<int>(form.CheckedWorksets());
            Autodesk.Revit.DB.View view = Document.ActiveView;
            IList<Workset> worksets = UserWorksets();
            bool capture = isolation == null;
            try
            {
                if (capture)
                {
                    isolation = ViewIsolation.Capture(Document, view, worksets);
                }
                isolation.Isolate(view, worksets, chosen);
            }
            catch
            {
                if (capture)
                {
                    isolation = null;
                }
                throw;
            }
            generation++;
            scanGeneration = -1;
            form.SetBusy(false);
            form.Status.Text = "Selected workset union isolated in this view. Restore returns captured overrides.";
        }
        /// <summary>
        /// Puts back the captured overrides in the current active view. The snapshot is then
        /// cleared, which allows the form to close and the session to release again.
        /// </summary>
        private void Restore(UIApplication app)
        {
            if (isolation == null)
            {
                throw new InvalidOperationException("No Workset Control isolation snapshot exists.");
            }
            isolation.Restore(Document.ActiveView, UserWorksets());
            isolation = null;
            generation++;
            scanGeneration = -1;
            form.SetBusy(false);
            form.Status.Text = "Original per-view workset overrides restored.";
        }
        /// <summary>
        /// Runs on the UI thread, outside Revit API context. Export writes the current book to the
        /// chosen file. Import only prepares a pending rule book and its binding prompt; nothing
        /// reaches the project until every rule is bound and `CommitImport` runs. Any error is
        /// shown in the status line.
        /// </summary>
        private void FileAction(string command)
        {
            try
            {
                if (command == "Export")
                {
                    using (SaveFileDialog dialog = new SaveFileDialog())
                    {
                        dialog.Filter = "JSON (*.json)|*.json";
                        dialog.FileName = "Workset Control rules.json";
                        if (dialog.ShowDialog(form) == DialogResult.OK)
                        {
                            RuleStorage.Write(dialog.FileName, book);
                            form.Status.Text = "Rules exported.";
                        }
                    }
                    return;
                }
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Filter = "JSON (*.json)|*.json";
                    if (dialog.ShowDialog(form) == DialogResult.OK)
                    {
                        RuleBook imported = ImportRebinding.Prepare(
                            RuleStorage.ReadExport(dialog.FileName), projectIdentity);
                        pendingImport = imported;
                        importIndex = 0;
                        form.Status.Text = imported.Rules.Length == 0
                            ? "Import contains no rules." : ImportPrompt();
                    }
                }
            }
            catch (Exception exception)
            {
                form.Status.Text = exception.Message;
            }
        }
        /// <summary>
        /// Shows the message on both windows where they still exist, and clears busy on the main
        /// form.
        /// </summary>
        private void Fail(string message)
        {
            if (form != null && !form.IsDisposed)
            {
                form.SetBusy(false);
                form.Status.Text = message;
            }
            if (editor != null && !editor.IsDisposed)
            {
                editor.SetStatus(message);
            }
        }
        /// <summary>
        /// Idle calls proceed in order. A document close that did not happen is detected first. A
        /// closed session is released. A pending rule reload is done. Finally one batch of the
        /// running job is done, in the order scan, correction, exact-value search, and the handler
        /// asks Revit to call again while a job remains.
        /// </summary>
        private void OnIdling(object sender, IdlingEventArgs args)
        {
            // `closingDocument` is set but the document is still valid, which means the close did
            // not go through, so the session becomes usable again.
            if (closingDocument && Document.IsValidObject)
            {
                closingDocument = false;
                closed = false;
                if (form != null && !form.IsDisposed)
                {
                    form.Status.Text = "Document close was cancelled; isolation snapshot retained.";
                }
                return;
            }
            if (closed || !Document.IsValidObject)
            {
                TryRelease();
                return;
            }
            // Waits until no command is running. The reloaded book replaces the current one only
            // when its serialised text differs, so changes to other parts of the model do not
            // refresh the rule list.
            if (reloadPending && !processing)
            {
                reloadPending = false;
                try
                {
                    RuleBook reloaded = ProjectRuleStore.Read(Document, projectIdentity);
                    if (!string.Equals(RuleStorage.Serialize(reloaded), RuleStorage.Serialize(book),
                        StringComparison.Ordinal))
                    {
                        book = reloaded;
                        form.SetRules(book.Rules);
                        form.Status.Text = "Project rules reloaded after external change.";
                    }
                }
                catch (Exception exception)
                {
                    Fail("Project rule reload failed: " + exception.Message);
                }
            }
            if (processing || (!scanning && applyIds == null && exactValueScan == null))
            {
                return;
            }
            // Marks the batch as running, so commands are refused and `OnChanged` ignores the
            // model changes this batch makes.
            processing = true;
            try
            {
                Validate(application);
                if (scanning)
                {
                    ScanStep();
                }
                else if (applyIds != null)
                {
                    ApplyStep();
                }
                else
                {
                    ExactValuesStep();
                }
                if (scanning || applyIds != null || exactValueScan != null)
                {
                    args.SetRaiseWithoutDelay();
                }
            }
            catch (Exception exception)
            {
                // An error ends whichever job was running. A correction run still reports its
                // outcomes, including the element that failed. A failed scan makes the report
                // stale.
                if (exactValueScan != null)
                {
                    EndExactValueScan();
                    Fail("Exact-value search stopped: " + exception.Message);
                }
                else
                {
                    EndScan();
                    if (applyIds != null)
                    {
                        if (applyIndex < applyIds.Count)
                        {
                            applyOutcomes.Add(applyIds[applyIndex] + ": " + exception.Message);
                        }
                        FinishApply("Correction stopped by an API error.");
                    }
                    else
                    {
                        generation++;
                        scanGeneration = -1;
                        Fail(exception.Message);
                    }
                }
            }
            finally
            {
                processing = false;
            }
        }
        /// <summary>
        /// Reacts only to changes in this document. The editor's offered exact values are always
        /// invalidated. Changes made while a command or batch is running are ignored. Any other
        /// change makes the report stale, cancels running scans and corrections, stops an
        /// exact-value search and queues a rule reload.
        /// </summary>
        private void OnChanged(object sender, DocumentChangedEventArgs args)
        {
            if (!object.Equals(args.GetDocument(), Document))
            {
                return;
            }
            if (editor != null && !editor.IsDisposed)
            {
                editor.InvalidateExactValues();
            }
            if (processing)
            {
                return;
            }
            generation++;
            scanGeneration = -1;
            cancelled = true;
            EndExactValueScan();
            reloadPending = true;
            if (form != null && !form.IsDisposed)
            {
                form.Status.Text = "Project changed; report invalidated. Scan again.";
            }
        }
        /// <summary>
        /// Only sets flags. Idling then either releases the session or, if the document survives,
        /// undoes them.
        /// </summary>
        private void OnClosing(object sender, DocumentClosingEventArgs args)
        {
            if (object.Equals(args.Document, Document))
            {
                closingDocument = true;
                closed = true;
                cancelled = true;
            }
        }
        /// <summary>
        /// Tears the session down in steps and returns false while any step is blocked, so the
        /// caller can try again later. A live isolation blocks release unless the document is
        /// closing, and running work is only asked to cancel. Forms are closed, then the document
        /// events are unsubscribed and the external event is disposed. The Idling subscription is
        /// removed last and only if everything else succeeded, so a later idle call can retry.
        /// </summary>
        internal bool TryRelease()
        {
            if (Released)
            {
                return true;
            }
            if (isolation != null && !closingDocument)
            {
                if (form != null && !form.IsDisposed)
                {
                    form.Status.Text = "Restore the originating view before unloading Workset Control.";
                }
                return false;
            }
            if (!closingDocument && (scanning || applyIds != null || pending != null || processing))
            {
                cancelled = true;
                return false;
            }
            closed = true;
            cancelled = true;
            EndScan();
            EndExactValueScan();
            applyIds = null;
            // `EndScan` has just cleared `scanIds`. Only a queued or running command, or a request
            // Revit still holds, can block here.
            if (processing || pending != null || scanIds != null || (externalEvent != null && externalEvent.IsPending))
            {
                return false;
            }
            bool complete = true;
            try
            {
                if (conflictChooser != null && !conflictChooser.IsDisposed)
                {
                    conflictChooser.Close();
                    conflictChooser.Dispose();
                }
                if (chooser != null && !chooser.IsDisposed)
                {
                    chooser.Close();
                    chooser.Dispose();
                }
                if (editor != null && !editor.IsDisposed)
                {
                    editor.Close();
                    editor.Dispose();
                }
                if (form != null && !form.IsDisposed)
                {
                    form.Close();
                    form.Dispose();
                }
            }
            catch (Exception)
            {
                complete = false;
            }
            if (changedSubscribed)
            {
                try
                {
                    application.Application.DocumentChanged -= OnChanged;
                    changedSubscribed = false;
                }
                catch (Exception)
                {
                    complete = false;
                }
            }
            if (closingSubscribed)
            {
                try
                {
                    application.Application.DocumentClosing -= OnClosing;
                    closingSubscribed = false;
                }
                catch (Exception)
                {
                    complete = false;
                }
            }
            if (!disposedEvent && externalEvent != null)
            {
                try
                {
                    externalEvent.Dispose();
                    disposedEvent = true;
                }
                catch (Exception)
                {
                    complete = false;
                }
            }
            if (complete && idleSubscribed)
            {
                try
                {
                    application.Idling -= OnIdling;
                    idleSubscribed = false;
                }
                catch (Exception)
                {
                    complete = false;
                }
            }
            // Reports released only when every subscription is gone and the external event is
            // disposed or was never created.
            Released = complete && !idleSubscribed && !changedSubscribed && !closingSubscribed
                && (disposedEvent || externalEvent == null);
            return Released;
        }

        /// <summary>
        /// Wraps Revit's main window handle so the modeless forms stay owned by, and above, the
        /// Revit window.
        /// </summary>
        private sealed class Owner : IWin32Window
        {
            private readonly IntPtr handle;
            internal Owner(IntPtr value) { handle = value; }
            public IntPtr Handle { get { return handle; } }
        }
        /// <summary>
        /// Accepts the same elements `ScanStep` treats as relevant: a category covered by any
        /// compiled rule, including rules with errors, or a current workset that a
        /// destination-bound rule targets. References are always refused, so only whole elements
        /// can be picked.
        /// </summary>
        private sealed class RelevantSelectionFilter : ISelectionFilter
        {
            private readonly HashSet<int> categories;
            private readonly HashSet<int> governedWorksets;
            internal RelevantSelectionFilter(IEnumerable<CompiledRule> rules)
            {
                categories = new HashSet<int>(rules.SelectMany(r => r.Categories));
                governedWorksets = new HashSet<int>(rules.Where(r => r.Descriptor.DestinationBound)
                    .Select(r => r.Descriptor.TargetWorksetId));
            }
            public bool AllowElement(Element element)
            {
                return element != null && element.Category != null
                    && (categories.Contains(NativeIds.CategoryValue(element.Category.Id))
                    || governedWorksets.Contains(element.WorksetId.IntegerValue));
            }
            public bool AllowReference(Reference reference, Autodesk.Revit.DB.XYZ point) { return false; }
        }
    }
}
