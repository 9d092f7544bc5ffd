/*
 * Runs a modeless report window inside Revit and routes each request from the window through an
 * external event, so Revit API work happens when Revit raises that event. Submit queues at most
 * one request and raises the event. Execute takes that request, checks the document and the model
 * revision, and then lists views, navigates, or collects groups and scans them. DocumentChanged
 * bumps a revision counter and invalidates the report, so navigation built from an older report is
 * refused. ReleaseFromApiContext removes every handler and disposes the event once, and report
 * settings persist as XML under local application data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.Exceptions;
using InvalidOperationException = System.InvalidOperationException;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.GroupExclusions
{
    /// <summary>
    /// Bound to the one document active at construction; pending, processing and revision
    /// coordinate requests from the form with Execute, which runs later when Revit raises the
    /// external event.
    /// </summary>
    internal sealed class ReportSession : IExternalEventHandler
    {
        private readonly UIApplication application;
        internal readonly Document Document;
        internal readonly ReportForm Form;
        private readonly ExternalEvent externalEvent;
        private ReportRequest pending;
        private bool processing;
        private bool changedSubscribed;
        private bool closingSubscribed;
        private bool idlingSubscribed;
        private bool released;
        private int revision;
        internal bool Closed;
        /// <summary>
        /// True only once handlers are removed and nothing is queued or running, so a released
        /// session is never cut off mid-Execute.
        /// </summary>
        internal bool IsReleased
        {
            get
            {
                return released && !processing && pending == null;
            }
        }
        /// <summary>
        /// Group ids from the last pick or selection, reused by later scan requests while nonempty.
        /// </summary>
        private List<ElementId> selected = new List<ElementId>();
        internal ReportSession(UIApplication app)
        {
            application = app;
            Document = app.ActiveUIDocument.Document;
            Entry.Track(this);
            try
            {
                externalEvent = ExternalEvent.Create(this);
                Form = new ReportForm(Submit, ReportSettings.Load());
                // Closing the form only flags the session and drops any queued request;
                // unsubscribing happens later in one of the Revit event handlers below.
                Form.FormClosed += (a, b) =>
                {
                    Closed = true;
                    pending = null;
                };
                application.Application.DocumentChanged += OnDocumentChanged;
                changedSubscribed = true;
                application.Application.DocumentClosing += OnDocumentClosing;
                closingSubscribed = true;
                application.Idling += OnIdling;
                idlingSubscribed = true;
            }
            catch
            {
                // The subscription flags let release undo only what succeeded; Form is null if
                // ReportForm construction threw.
                ReleaseFromApiContext();
                if (Form != null) Form.Dispose();
                throw;
            }
        }
        internal void Open()
        {
            Form.Show(new WindowOwner(application.MainWindowHandle));
            // Runs a report at once only when the current Revit selection already holds groups.
            if (RevitService.Groups(Document, application.ActiveUIDocument.Selection.GetElementIds()).Count > 0)
                Submit(new ReportRequest { Kind = RequestKind.Current });
        }
        private void Submit(ReportRequest request)
        {
            // Requests arriving while Execute runs are dropped, since Execute reads pending only
            // at its start.
            if (Closed || Form.IsDisposed || processing) return;
            // Stamped with the current revision; for example, a Zoom stamped 3 is refused if an
            // edit moved revision to 4 before Execute.
            request.Revision = revision;
            if (pending != null)
            {
                // One request waits at a time: a newer Views request replaces a waiting Views one,
                // and any other request is discarded.
                if (pending.Kind == RequestKind.Views && request.Kind == RequestKind.Views) pending = request;
                return;
            }
            pending = request;
            try
            {
                ExternalEventRequest result = externalEvent.Raise();
                // Accepted or Pending means Execute will run; any other result clears pending so
                // later submits are not blocked forever.
                if (result != ExternalEventRequest.Accepted
                    && result != ExternalEventRequest.Pending)
                {
                    pending = null;
                    Form.SetStatus("Revit is busy. Try again after the active command ends.");
                    return;
                }
                Form.SetBusy(true);
            }
            catch (Exception ex)
            {
                pending = null;
                Form.SetBusy(false);
                Form.SetStatus("Request could not be sent to Revit: " + ex.Message);
            }
        }
        public string GetName()
        {
            return "ZENTANOR Group Exclusions";
        }
        public void Execute(UIApplication app)
        {
            // Taken and cleared first so the form can queue a new request while this one runs.
            ReportRequest request = pending;
            pending = null;
            if (Closed || Form.IsDisposed || request == null) return;
            processing = true;
            Form.SetBusy(true);
            try
            {
                // The user may have switched projects; all work targets the document captured at
                // construction.
                if (!Document.IsValidObject || app.ActiveUIDocument == null
                    || !app.ActiveUIDocument.Document.Equals(Document))
                    throw new InvalidOperationException(
                        "Return to the project used by this report.");
                UIDocument uiDocument = app.ActiveUIDocument;
                // Only navigation and view listing depend on an earlier report, so only they need
                // the revision check; scan requests rebuild the report anyway.
                if ((request.Kind == RequestKind.Views
                    || request.Kind == RequestKind.Zoom
                    || request.Kind == RequestKind.OpenView)
                    && request.Revision != revision)
                    throw new InvalidOperationException(
                        "Model changed before navigation. Refresh the report.");
                if (request.Kind == RequestKind.Views)
                {
                    Form.SetViews(request.Item,
                        RevitService.Views(Document, request.Item));
                }
                else if (request.Kind == RequestKind.Zoom
                    || request.Kind == RequestKind.OpenView)
                {
                    RevitService.Navigate(uiDocument, request.Item,
                        request.Kind == RequestKind.Zoom ? null : request.ViewId);
                    Form.SetStatus("Projected excluded location | Element remains excluded");
                }
                else
                {
                    if (request.Kind == RequestKind.Pick
                        || request.Kind == RequestKind.Area)
                    {
                        // The form is hidden during picking and shown again by finally, even when
                        // the user cancels.
                        Form.Hide();
                        try
                        {
                            if (request.Kind == RequestKind.Pick)
                            {
                                selected = uiDocument.Selection.PickObjects(
                                    ObjectType.Element, new GroupFilter(),
                                    "Pick groups to inspect").Select(r => r.ElementId).ToList();
                            }
                            else
                            {
                                selected = uiDocument.Selection.PickElementsByRectangle(
                                    new GroupFilter(),
                                    "Window-select groups to inspect")
                                    .Select(e => e.Id).ToList();
                            }
                        }
                        finally { Form.Show(); }
                    }
                    else if (request.Kind == RequestKind.Current || selected.Count == 0)
                    {
                        selected = uiDocument.Selection.GetElementIds().ToList();
                    }
                    List<Group> found = RevitService.Groups(Document, selected);
                    if (found.Count == 0)
                        throw new InvalidOperationException(
                            "No groups selected. Choose Pick groups or Window selection.");
                    Form.SetReport(RevitService.Scan(Document, found, Form.SetStatus));
                    // Keeps the views list in step with the item still selected after the report
                    // is rebuilt.
                    if (Form.Selected != null)
                        Form.SetViews(Form.Selected,
                            RevitService.Views(Document, Form.Selected));
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Cancelling throws before selected is reassigned, so the earlier ids and report
                // stay intact.
                Form.SetStatus("Selection cancelled | Previous report retained");
            }
            catch (Exception ex)
            {
                Form.SetStatus(ex.Message);
            }
            finally
            {
                // Clearing processing here lets Submit accept requests again after success or
                // failure.
                processing = false;
                if (!Closed) Form.SetBusy(false);
            }
        }
        private void OnDocumentChanged(object sender, DocumentChangedEventArgs args)
        {
            if (Closed || Form.IsDisposed)
            {
                // A closed form is released from whichever Revit event fires next, rather than
                // from the form's own close handler.
                ReleaseFromApiContext();
                return;
            }
            // Changes raised while Execute runs do not bump revision or invalidate the report
            // being built.
            if (!Closed && !processing && args.GetDocument().Equals(Document))
            {
                revision++;
                Form.InvalidateReport();
            }
        }
        private void OnDocumentClosing(object sender, DocumentClosingEventArgs args)
        {
            if (Closed || Form.IsDisposed)
            {
                ReleaseFromApiContext();
                return;
            }
            // The report closes together with its document, and the session releases at once
            // instead of waiting for Idling.
            if (args.Document.Equals(Document))
            {
                Form.AllowClose = true;
                Form.Close();
                ReleaseFromApiContext();
            }
        }
        private void OnIdling(object sender, IdlingEventArgs args)
        {
            if (Closed || Form.IsDisposed) ReleaseFromApiContext();
        }
        internal void ReleaseFromApiContext()
        {
            // Called from several handlers and the constructor; the early return and flags remove
            // each handler only once.
            if (released) return;
            Closed = true;
            pending = null;
            if (changedSubscribed)
            {
                application.Application.DocumentChanged -= OnDocumentChanged;
                changedSubscribed = false;
            }
            if (closingSubscribed)
            {
                application.Application.DocumentClosing -= OnDocumentClosing;
                closingSubscribed = false;
            }
            if (idlingSubscribed)
            {
                application.Idling -= OnIdling;
                idlingSubscribed = false;
            }
            // Null when construction failed before ExternalEvent.Create returned.
            if (externalEvent != null) externalEvent.Dispose();
            released = true;
        }
    }
    /// <summary>
    /// Item and ViewId are read only for Views, Zoom and OpenView; Zoom passes a null view to
    /// Navigate.
    /// </summary>
    internal sealed class ReportRequest
    {
        internal RequestKind Kind;
        internal ExcludedItem Item;
        internal string ViewId;
        internal int Revision;
    }
    /// <summary>
    /// Public type and public fields, as XmlSerializer requires; Width and Height are the defaults
    /// used when no file loads.
    /// </summary>
    public sealed class ReportSettings
    {
        public int Scope;
        public int Width = 1000;
        public int Height = 760;
        private static string PathName
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    "ZALNETRA", "GroupExclusions", "settings.xml");
            }
        }
        /// <summary>
        /// Any failure, such as a missing file or malformed XML, yields default settings.
        /// </summary>
        internal static ReportSettings Load()
        {
            try
            {
                using (FileStream stream = File.OpenRead(PathName))
                    return (ReportSettings)new XmlSerializer(typeof(ReportSettings))
                        .Deserialize(stream);
            }
            catch { return new ReportSettings(); }
        }
        internal void Save()
        {
            // Writing to a temp file first means an interrupted write never truncates the existing
            // settings; File.Replace needs an existing target, so the first save uses Move.
            string temp = PathName + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PathName));
                using (FileStream stream = File.Create(temp))
                    new XmlSerializer(typeof(ReportSettings)).Serialize(stream, this);
                if (File.Exists(PathName)) File.Replace(temp, PathName, null);
                else File.Move(temp, PathName);
            }
            catch {}
        }
    }
}
