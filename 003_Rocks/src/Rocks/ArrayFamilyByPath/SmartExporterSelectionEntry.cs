/*
 * Opens, refreshes and tears down a single modeless exporter window bound to one Revit document,
 * along with the selection, capability and table helpers it uses. The entry class checks a browser
 * selection or host version and then hands off to the window manager. The window manager's static
 * fields (form, dispatcher, cache and four subscription flags) hold one session at a time. Open
 * either reuses a live form for the same document or subscribes to host events and builds a new
 * form. Closing that document, activating another document's view, or closing the form sets
 * stopping, after which idle ticks run Cleanup once no export is executing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Entry points for opening the exporter with a browser selection and for attaching
    /// or detaching the exporter lifecycle.
    /// </summary>
    public static class SmartExporterSelectionEntry
    {
        /// <summary>
        /// This default text stays until ConfigureHostProductVersion succeeds; after that it is
        /// always stored as Major.Minor.Build.
        /// </summary>
        internal static string HostProductVersion = "Host version unavailable";
        public static void ConfigureHostProductVersion(string version)
        {
            Version parsed;
            if (!Version.TryParse(version, out parsed) || parsed.Build < 0)
                throw new ArgumentException("A three-component host product version is required.");
            string normalized = parsed.Major + "." + parsed.Minor + "." + parsed.Build;
            // A different value is refused while a session is not released, but setting the same
            // normalized string is allowed at any time.
            if (!SmartExporterWindowManager.IsQuiescent && HostProductVersion != normalized)
                throw new InvalidOperationException("Cannot change host version while exporter is open.");
            HostProductVersion = normalized;
        }
        public static void OpenSelection(UIApplication application, Document expectedDocument,
                                         string[] uniqueIds)
        {
            if (application == null || expectedDocument == null || uniqueIds == null)
                throw new ArgumentNullException("application/document/uniqueIds");
            // This uses the same 16384 limit that ExactExportSelection enforces; oversized input
            // is refused, never cut down.
            if (uniqueIds.Length > 16384)
                throw new ArgumentException("Selection exceeds16384 items; nothing was truncated.");
            foreach (string uid in uniqueIds)
                if (String.IsNullOrWhiteSpace(uid))
                    throw new ArgumentException("Selection contains an empty identity.");
            if (application.ActiveUIDocument == null ||
                !SmartExporterDocumentIdentity.Matches(expectedDocument, application.ActiveUIDocument.Document))
                throw new InvalidOperationException("Browser selection belongs to another or closed document.");
            // A copy is passed so that later changes to the caller's array cannot alter the
            // selection handed to the form.
            SmartExporterWindowManager.ShowSelection(application, expectedDocument, (string[])uniqueIds.Clone());
        }
        public static void StartAttached(UIControlledApplication application) { SmartExporterModelessModule.Initialize(application); }
        public static void StopAttached(UIControlledApplication application) { SmartExporterModelessModule.Shutdown(application); }
        /// <summary>
        /// True only when the window session is released and the lifecycle module has no latched
        /// cleanup.
        /// </summary>
        public static bool IsQuiescent() { return SmartExporterWindowManager.IsQuiescent &&
                                               !SmartExporterModelessModule.CleanupPending; }
        /// <summary>
        /// Returns false if lifecycle shutdown threw, leaving handlers attached. Shutdown already
        /// runs the window manager's stop, so the second call returns true at once if that stop
        /// released everything; otherwise it retries cleanup.
        /// </summary>
        public static bool StopInApiContext()
        {
            try { SmartExporterModelessModule.Shutdown(null); }
            catch { return false; }
            return SmartExporterWindowManager.StopInApiContext();
        }
    }
    internal static class SmartExporterWindowManager
    {
        static SmartExporterForm window;
        static SmartExporterExternalEventDispatcher dispatcher;
        static UIApplication uiApplication;
        /// <summary>
        /// executing is true for the duration of ExecuteRequest. stopping marks a session being
        /// torn down and makes Restore, ExecuteRequest and Open back off.
        /// </summary>
        static bool executing;
        static bool stopping;
        /// <summary>
        /// True when no session holds subscriptions, a form or a dispatcher. It starts true, Open
        /// clears it, and only the last step of Cleanup sets it again.
        /// </summary>
        static volatile bool released = true;
        internal static bool IsQuiescent { get { return released; } }
        static bool idleSubscribed;
        static bool changedSubscribed;
        static bool closingSubscribed;
        static bool viewSubscribed;
        /// <summary>
        /// Incremented for each selection handed to a form, so every ExactExportSelection carries a
        /// new, higher generation.
        /// </summary>
        static int selectionGeneration;
        /// <summary>
        /// Open reuses this cache only if it matches the active document; Cleanup, Shutdown and
        /// closing of its document all drop it.
        /// </summary>
        static SmartExporterDocumentCache sessionCache;

        public static void ShowOrActivate(UIApplication app) { Open(app, null, null); }

        internal static void ShowSelection(UIApplication app, Document document, string[] ids)
        { Open(app, document, ids); }

        static void Open(UIApplication app, Document expected, string[] ids)
        {
            if (app == null || app.ActiveUIDocument == null)
                throw new InvalidOperationException("Open a Revit document first.");
            Document doc = app.ActiveUIDocument.Document;
            if (expected != null && !SmartExporterDocumentIdentity.Matches(expected, doc))
                throw new InvalidOperationException("The browser document changed.");
            // Opening is refused while an export runs or a teardown is under way, even for the
            // same document.
            if (executing || stopping)
                throw new InvalidOperationException("Exporter is busy or draining. Retry when idle.");
            // A live form must not later migrate onto another document's adapter.
            if (window != null && !window.IsDisposed && dispatcher != null &&
                SmartExporterDocumentIdentity.Matches(dispatcher.ExpectedDocument, doc))
            {
                // When the live form is reused, a new selection is applied with the next
                // generation, and then the form is shown and focused.
                if (ids != null)
                    window.ApplyExactBrowserSelection(new ExactExportSelection(
                        doc, ids, ++selectionGeneration));
                Restore();
                return;
            }
            // A session for another document, or one whose form is gone, is torn down first. If
            // cleanup cannot finish, opening fails rather than running two sessions.
            if (!released)
            {
                StopInApiContext();
                if (!released)
                    throw new InvalidOperationException("Previous exporter resources are still draining.");
            }
            // Each subscription flag is set right after its +=, so if a fault occurs partway,
            // TryCleanup in the catch undoes exactly what was attached.
            released = false;
            stopping = false;
            uiApplication = app;
            try
            {
                app.Idling += OnIdle; idleSubscribed = true;
                app.Application.DocumentChanged += Changed; changedSubscribed = true;
                app.Application.DocumentClosing += Closing; closingSubscribed = true;
                app.ViewActivated += Activated; viewSubscribed = true;
                dispatcher = new SmartExporterExternalEventDispatcher(doc);
                if (sessionCache == null ||
                    !SmartExporterDocumentIdentity.Matches(sessionCache.DocumentIdentity, doc))
                    sessionCache = new SmartExporterDocumentCache(doc);
                window = new SmartExporterForm(doc, SmartExporterSessionSettings.Load(doc), dispatcher, sessionCache);
                window.ExportRequested += ExecuteRequest;
                // A user closing the form only sets stopping; the real teardown happens on a later
                // idle tick through OnIdle.
                window.FormClosed += (s, e) => { stopping = true; };
                if (ids != null)
                    window.ApplyExactBrowserSelection(new ExactExportSelection(doc, ids,
                                                                            ++selectionGeneration));
                // The form is owned by the host main window handle, which keeps it above the host
                // window without making it modal.
                window.Show(new Owner(app.MainWindowHandle));
                window.Activate();
            }
            catch { stopping = true; TryCleanup(); throw; }
        }
        static void Restore()
        {
            // Nothing is shown while stopping or once the form is gone.
            if (stopping || window == null || window.IsDisposed) return;
            if (!window.Visible) window.Show();
            if (window.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                window.WindowState = System.Windows.Forms.FormWindowState.Normal;
            window.Activate();
        }
        static void ExecuteRequest(SmartExportRequest request)
        {
            // Requests are ignored while another export runs or a teardown has begun. While set,
            // executing makes Open refuse and makes Cleanup return early.
            if (request == null || window == null || executing || stopping) return;
            executing = true; window.SetExecutionInProgress(true);
            try
            {
                if (uiApplication.ActiveUIDocument == null ||
                    !SmartExporterDocumentIdentity.Matches(dispatcher.ExpectedDocument,
                                                           uiApplication.ActiveUIDocument.Document))
                    throw new InvalidOperationException("Exporter document changed.");
                // The form is hidden during the run and shown again by Restore after both success
                // and failure.
                window.Hide();
                using (var progress = new SmartExporterProgressForm())
                    progress.Run(new Owner(uiApplication.MainWindowHandle), options =>
                    {
                        Func<bool> originalCancel = options.IsCancellationRequested;
                        // Cancellation is wrapped so that a teardown request also cancels the
                        // running export, in addition to any cancel source the progress form
                        // already provides.
                        options.IsCancellationRequested = () =>
                            stopping || (originalCancel != null && originalCancel());
                        // The export runs against the dispatcher's document using the form's own
                        // document cache.
                        return new SmartExporterCore(window.DocumentCache).Execute(
                            dispatcher.ExpectedDocument, request, options);
                    }, request.OutputFolder);
                Restore();
            }
            catch (Exception ex)
            {
                Restore();
                ZalnetraUi.ShowReport(window, "BRIVOTO Exporter", "Error Details", ex.ToString());
            }
            finally { executing = false; if (window != null && !window.IsDisposed && !stopping) window.SetExecutionInProgress(false); }
        }
        public static void OnDocumentClosing(Document doc)
        {
            // Closing the session's document tears the session down. The cache is dropped if it
            // belongs to the closing document, even when no session exists.
            if (dispatcher != null && SmartExporterDocumentIdentity.Matches(dispatcher.ExpectedDocument, doc))
                { stopping = true; TryCleanup(); }
            if (sessionCache != null && sessionCache.Matches(doc)) sessionCache = null;
        }
        public static void OnViewActivated(Document doc)
        {
            // Activating a view in a different document also ends the session, so the form never
            // acts on another document.
            if (dispatcher != null && !SmartExporterDocumentIdentity.Matches(dispatcher.ExpectedDocument, doc))
                { stopping = true; TryCleanup(); }
        }
        public static void OnDocumentChanged(Document doc)
        {
            // Changes made while an export is running do not invalidate the cache.
            if (!executing && window != null && !window.IsDisposed && dispatcher != null &&
                SmartExporterDocumentIdentity.Matches(dispatcher.ExpectedDocument, doc))
                window.InvalidateDocumentCache();
        }
        public static void Shutdown() { StopInApiContext(); sessionCache = null; }
        internal static bool StopInApiContext()
        {
            // When already released, this clears any leftover stopping flag and reports success.
            if (released) { stopping = false; return true; }
            // Returns false when Cleanup exits early, for example during an export or when the
            // dispatcher refuses disposal.
            stopping = true; TryCleanup();
            return released;
        }
        static void OnIdle(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            // Idle ticks drive deferred teardown. Once stopping is set or the form is gone, each
            // tick retries Cleanup until released; otherwise the tick goes to the dispatcher.
            if (stopping || window == null || window.IsDisposed) { TryCleanup(); return; }
            if (dispatcher != null) dispatcher.OnIdle(uiApplication);
        }
        static void Changed(object s, DocumentChangedEventArgs e) { OnDocumentChanged(e.GetDocument()); }
        static void Closing(object s, DocumentClosingEventArgs e) { OnDocumentClosing(e.Document); }
        static void Activated(object s, ViewActivatedEventArgs e)
        {
            OnViewActivated(e.CurrentActiveView == null ? null : e.CurrentActiveView.Document);
        }
        static void TryCleanup() { try { Cleanup(); } catch { /* retried on the next idle tick */ } }
        static void Cleanup()
        {
            if (released) return;
            // Keep the form and dispatcher while an export is running.
            if (executing)
                return;
            stopping = true;
            // The form is closed and disposed before the dispatcher is touched; the IsDisposed
            // check skips this step on a retry.
            if (window != null && !window.IsDisposed)
            {
                window.CloseForDocumentLifecycle("Exporter is closing.");
                window.Close(); window.Dispose();
            }
            // If the dispatcher cannot be disposed yet, Cleanup stops here with released false and
            // all host handlers attached, so the next idle tick retries.
            if (dispatcher != null && !dispatcher.TryDisposeInApiContext()) return;
            // The export handler is detached and the form reference cleared only after the
            // dispatcher is gone.
            if (window != null) { window.ExportRequested -= ExecuteRequest; window = null; }
            dispatcher = null;
            // Host handlers are removed only after the dispatcher has been disposed.
            if (changedSubscribed)
            {
                uiApplication.Application.DocumentChanged -= Changed; changedSubscribed = false;
            }
            if (closingSubscribed)
            {
                uiApplication.Application.DocumentClosing -= Closing; closingSubscribed = false;
            }
            if (viewSubscribed)
            {
                uiApplication.ViewActivated -= Activated; viewSubscribed = false;
            }
            if (idleSubscribed)
            {
                uiApplication.Idling -= OnIdle; idleSubscribed = false;
            }
            uiApplication = null;
            sessionCache = null;
            // Reached only when every step succeeded; a throw from any removal leaves released
            // false and the remaining flags set for the next attempt.
            released = true; stopping = false;
        }
        /// <summary>
        /// Wraps a raw window handle so WinForms can use the host main window as an owner.
        /// </summary>
        sealed class Owner : System.Windows.Forms.IWin32Window
        { internal Owner(IntPtr h) { Handle = h; } public IntPtr Handle { get; private set; } }
    }
    /// <summary>A versioned selection of distinct unique ids for one document.</summary>
    internal sealed class ExactExportSelection
    {
        internal readonly object Document;
        internal readonly string[] UniqueIds;
        internal readonly int Generation;
        /// <summary>
        /// At most 16385 ids are read, so an oversized sequence is refused without being fully
        /// enumerated. Blank ids are refused, and duplicates are removed using ordinal comparison;
        /// for example "a", "a", "B" becomes "a", "B".
        /// </summary>
        internal ExactExportSelection(object document, System.Collections.Generic.IEnumerable<string> ids, int generation)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (ids == null) throw new ArgumentNullException("ids");
            Document = document;
            string[] raw = ids.Take(16384 + 1).ToArray();
            if (raw.Length > 16384)
                throw new ArgumentException("Selection exceeds16384 items; no truncated handoff was accepted.");
            if (raw.Any(String.IsNullOrWhiteSpace))
                throw new ArgumentException("Selection contains an empty identity; no checks were changed.");
            UniqueIds = raw.Distinct(StringComparer.Ordinal).ToArray();
            if (UniqueIds.Length > 16384)
                throw new ArgumentException("Selection exceeds16384 items; no truncated handoff was accepted.");
            Generation = generation;
        }
        internal bool Owns(object current)
        {
            // Both arguments are cast to documents, so any non-document object reaches the
            // identity check as null.
            return SmartExporterDocumentIdentity.Matches(Document as Autodesk.Revit.DB.Document, current as Autodesk.Revit.DB.Document);
        }
        internal System.Collections.Generic.HashSet<string> Checks()
        {
            // A fresh ordinal set is built on every call, so callers may change it without
            // affecting UniqueIds.
            return new System.Collections.Generic.HashSet<string>(UniqueIds, StringComparer.Ordinal);
        }
    }
    internal static class MixedCapabilityPolicy
    {
        /// <summary>
        /// Missing elements, non-views, templates and placeholders get no formats. Schedules get
        /// the three table-style flags whether or not they are printable. Other views must be
        /// printable and get the value 6, or 7 when native PDF is supported or the view is a sheet
        /// with sheet PDF support.
        /// </summary>
        internal static MixedFormat Classify(bool exists, bool view, bool template,
                                                    bool placeholder, bool schedule, bool printable,
                                                    bool nativePdf, bool sheet,
                                                    bool legacySheetPdf)
        {
            if (!exists || !view || template || placeholder) return MixedFormat.None;
            if (schedule) return MixedFormat.Png | MixedFormat.Xlsx | MixedFormat.Tsv;
            if (!printable) return MixedFormat.None;
            int drawing = 2 + 4, pdf = nativePdf || (sheet && legacySheetPdf) ? 1 : 0;
            return (MixedFormat)(drawing | pdf);
        }
        internal static string Describe(MixedFormat formats)
        {
            // Set flags are listed in the fixed order of Values; for example Png|Tsv gives "PNG,
            // TSV (displayed text)", and no flags give an empty string.
            return String.Join(", ", Values(formats).Select(delegate(MixedFormat f)
            {
                return f == MixedFormat.Tsv ? "TSV (displayed text)" :
                    f == MixedFormat.Xlsx ? "XLSX (displayed text)" : f.ToString().ToUpperInvariant();
            }).ToArray());
        }
        internal static System.Collections.Generic.IEnumerable<MixedFormat> Values(MixedFormat formats)
        {
            MixedFormat[] all = new[] {
                MixedFormat.Pdf, MixedFormat.Dwg, MixedFormat.Png,
                MixedFormat.Xlsx, MixedFormat.Tsv };
            // Only these five flags are reported; any other bits in formats are ignored.
            foreach (MixedFormat f in all) if ((formats & f) != 0) yield return f;
        }
    }
    internal static class MixedExportApi
    {
        internal static long Id(Autodesk.Revit.DB.ElementId id) { return id.IntegerValue; }
        internal static SheetExportItem Describe(Autodesk.Revit.DB.Document document, string uid)
        {
            // The item starts as a rejected row keyed by the given id, so a missing element or an
            // exception still yields a displayable item.
            SheetExportItem i = new SheetExportItem
            {
                UniqueId = uid ?? "", SheetName = uid ?? "(null identity)",
                SheetNumber = "Rejected", TransferReason = ""
            };
            try
            {
                Autodesk.Revit.DB.Element e = String.IsNullOrWhiteSpace(uid) ? null : document.GetElement(uid);
                Autodesk.Revit.DB.View v = e as Autodesk.Revit.DB.View;
                Autodesk.Revit.DB.ViewSheet s = v as Autodesk.Revit.DB.ViewSheet;
                bool schedule = v is Autodesk.Revit.DB.ViewSchedule || v is Autodesk.Revit.DB.Electrical.PanelScheduleView;
                // Every argument is guarded against null, so an id that resolves to a non-view
                // element still produces a described row.
                i.Formats = MixedCapabilityPolicy.Classify(e != null, v != null,
                    v != null && v.IsTemplate, s != null && s.IsPlaceholder, schedule,
                    v != null && v.CanBePrinted, RevitExportCompatibility.SupportsNativePdf(document),
                    s != null, s != null && RevitExportCompatibility.SupportsPdfExport(document));
                // Reasons are checked in the same order as Classify's rejections, so the first
                // failing rule explains an empty format set.
                if (e == null) i.TransferReason = "Identity is missing in the current document.";
                else if (v == null) i.TransferReason = "This element has no supported native view/schedule export route.";
                else if (v.IsTemplate) i.TransferReason = "View templates are not exportable content.";
                else if (s != null && s.IsPlaceholder) i.TransferReason = "Placeholder sheets cannot be exported.";
                else if (i.Formats == MixedFormat.None) i.TransferReason = "This view is not printable/exportable through the supported routes.";
                if (e != null)
                {
                    i.SheetId = e.Id; i.SheetName = e.Name;
                    // Sheets show their sheet number, schedules the word Schedule, other views
                    // their view type, and non-view elements their runtime type name.
                    i.SheetNumber = s != null ? s.SheetNumber : schedule ? "Schedule" : v != null ? v.ViewType.ToString() : e.GetType().Name;
                    i.ItemKind = s != null ? "Sheet" : v is Autodesk.Revit.DB.Electrical.PanelScheduleView ? "Panel schedule" : schedule ? "Schedule" : "View";
                    i.CanBePrinted = v != null && v.CanBePrinted;
                }
                // Rows are marked checked even when rejected. A non-empty reason becomes the
                // preview text; otherwise the preview is the format list plus a route note.
                i.IsChecked = true;
                i.PreviewStatus = i.TransferReason.Length > 0 ? i.TransferReason :
                    MixedCapabilityPolicy.Describe(i.Formats) + (schedule ? "; graphic cells are rejected, not flattened" : "; native export may reject current mode/modules");
            }
            catch (Exception ex) { i.Formats = MixedFormat.None; i.IsChecked = true; i.TransferReason = ex.Message; i.PreviewStatus = ex.Message; }
            return i;
        }
        internal static Rocks.ArrayFamilyByPath.MixedTables.ScheduleTable ReadTable(Autodesk.Revit.DB.View view)
        {
            var schedule = view as Autodesk.Revit.DB.ViewSchedule;
            var panelSchedule = view as Autodesk.Revit.DB.Electrical.PanelScheduleView;
            var tableView = view as Autodesk.Revit.DB.TableView;
            // Only schedules and panel schedules that are also table views pass this check.
            if (tableView == null || (schedule == null && panelSchedule == null))
                throw new InvalidOperationException("No supported displayed-table route for this view.");
            var table = new Rocks.ArrayFamilyByPath.MixedTables.ScheduleTable { Title = view.Name };
            using (Autodesk.Revit.DB.TableData data = schedule != null ? schedule.GetTableData() : panelSchedule.GetTableData())
            {
                // Panel schedules read four sections, while ordinary schedules read only the
                // header and body.
                Autodesk.Revit.DB.SectionType[] types = panelSchedule != null
                    ? new[] {
                        Autodesk.Revit.DB.SectionType.Header,
                        Autodesk.Revit.DB.SectionType.Body,
                        Autodesk.Revit.DB.SectionType.Summary,
                        Autodesk.Revit.DB.SectionType.Footer }
                    : new[] { Autodesk.Revit.DB.SectionType.Header, Autodesk.Revit.DB.SectionType.Body };
                foreach (Autodesk.Revit.DB.SectionType type in types)
                    using (Autodesk.Revit.DB.TableSectionData section = data.GetSectionData(type))
                    {
                        // Empty sections are skipped. The limits (1048576 rows across all sections
                        // and 16384 columns per section) are checked before any row of the section
                        // is added.
                        if (section.NumberOfRows == 0 || section.NumberOfColumns == 0) continue;
                        if (table.Rows.Count + section.NumberOfRows > 1048576 ||
                            section.NumberOfColumns > 16384)
                            throw new InvalidOperationException("Table exceeds supported dimensions; no truncated table was created.");
                        // The loops cover the inclusive first-to-last row and column ranges that
                        // the section reports.
                        for (int r = section.FirstRowNumber; r <= section.LastRowNumber; r++)
                        {
                            var row = new System.Collections.Generic.List<string>();
                            for (int c = section.FirstColumnNumber; c <= section.LastColumnNumber; c++)
                            {
                                // A single graphic cell aborts the whole read rather than
                                // producing a partial table.
                                if (section.GetCellType(r, c) == Autodesk.Revit.DB.CellType.Graphic)
                                    throw new InvalidOperationException("Schedule contains graphic cells; a displayed-text export would lose content.");
                                // Null cell text becomes an empty string, so each row array has
                                // one entry per column.
                                row.Add(tableView.GetCellText(type, r, c) ?? "");
                            }
                            table.Rows.Add(row.ToArray());
                        }
                    }
            }
            // A schedule whose sections are all empty is refused.
            if (table.Rows.Count == 0) throw new InvalidOperationException("Schedule has no readable cells.");
            return table;
        }
        internal static string WriteTsv(string folder, string name, Rocks.ArrayFamilyByPath.MixedTables.ScheduleTable table)
        {
            string path = System.IO.Path.Combine(folder, name + ".tsv");
            // CreateNew throws if the file already exists, so an existing file is never
            // overwritten. The writer emits a UTF-8 byte-order mark.
            using (var stream = new System.IO.FileStream(path, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
            using (var streamWriter = new System.IO.StreamWriter(stream, new System.Text.UTF8Encoding(true)))
                foreach (string[] row in table.Rows)
                    streamWriter.WriteLine(String.Join("\t", row.Select(delegate(string t)
                    { return "\"" + (t ?? "").Replace("\"", "\"\"") + "\""; }).ToArray()));
            return path;
        }
    }
}
