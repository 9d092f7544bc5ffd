/*
 * Embeds a SmartExporterForm as a child form in a scrolling panel and ties its lifetime to a
 * single Revit document. The first Attach builds the dispatcher and the form and hooks the form's
 * export and close events plus Revit's document-closing, document-changed and view-activated
 * events. Later Attach calls only re-add the form and must target the same document. Export
 * requests go through Submit, which blocks re-entry using the executing and operationBusy flags
 * and passes the request on with the dispatcher's document. The document closing, a view from
 * another document becoming active, or the form closing all end in Cleanup, after which the host
 * stays closed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Control = System.Windows.Forms.Control;
using Panel = System.Windows.Forms.Panel;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Hosts the exporter form inside a panel. Its sheet list is
    /// temporarily relocated into this panel only when sheets are
    /// focused, then restored when the focus is cleared.
    /// </summary>
    internal sealed class SmartExporterEmbeddedHost : Panel
    {
        /// <summary>
        /// Receives the document the dispatcher was built for, not whichever document happens to be
        /// active when the request arrives.
        /// </summary>
        private readonly Action<Document, SmartExportRequest, SmartExporterSessionState> submit;
        private readonly Action minimizeHost;
        /// <summary>
        /// Null before the first Attach and after Cleanup; Release only detaches it, so it can
        /// exist without being a child of this panel.
        /// </summary>
        private SmartExporterForm surface;
        private SmartExporterExternalEventDispatcher dispatcher;
        private UIApplication application;
        /// <summary>
        /// executing is true only while the submit callback runs, and operationBusy is set from
        /// outside. Either one keeps the form busy and blocks new submits.
        /// </summary>
        private bool executing;
        private bool operationBusy;
        /// <summary>
        /// Never reset once set: Attach then throws, RequestSubmit throws, Submit returns early and
        /// Dispose skips its teardown.
        /// </summary>
        private bool closing;
        private bool sheetFocused;
        /// <summary>
        /// Non-null only while the sheet list is borrowed into this panel. The fields below record
        /// its original parent, z-order index, Dock, Anchor and Bounds so that it can be put back
        /// exactly.
        /// </summary>
        private Control focusedList;
        private Control listParent;
        private Rectangle listBounds;
        private AnchorStyles listAnchor;
        private DockStyle listDock;
        private int listIndex;
        /// <summary>
        /// Stored so that a value set before the form exists is applied on the next Attach.
        /// </summary>
        private bool submitVisible = true;

        public SmartExporterEmbeddedHost(
            Action<Document, SmartExportRequest, SmartExporterSessionState> submit,
            Action minimizeHost)
        {
            if (submit == null) throw new ArgumentNullException("submit");
            if (minimizeHost == null) throw new ArgumentNullException("minimizeHost");
            this.submit = submit;
            this.minimizeHost = minimizeHost;
            AutoScroll = true;
            Margin = Padding.Empty;
            Padding = Padding.Empty;
            BackColor = ZalnetraUi.PanelBackground;
        }

        public bool IsAttached
        {
            get { return surface != null && !surface.IsDisposed && surface.Parent == this; }
        }

        public void Attach(UIApplication app)
        {
            if (IsDisposed || closing)
                throw new ObjectDisposedException(GetType().Name);
            if (app == null || app.ActiveUIDocument == null || app.ActiveUIDocument.Document == null)
                throw new InvalidOperationException("Open a Revit document before running BRIVOTO Exporter.");

            Document document = app.ActiveUIDocument.Document;
            // If the form constructor throws, the new dispatcher is disposed and cleared so that a
            // retry starts from scratch.
            if (surface == null)
            {
                dispatcher = new SmartExporterExternalEventDispatcher(document);
                try
                {
                    surface = new SmartExporterForm(
                        document,
                        SmartExporterSessionSettings.Load(document),
                        dispatcher);
                }
                catch
                {
                    dispatcher.Dispose();
                    dispatcher = null;
                    throw;
                }

                application = app;
                // Must be false before the form can be added to this panel's Controls; WinForms
                // rejects a top-level form as a child.
                surface.TopLevel = false;
                surface.EmbeddedMinimizeRequested = minimizeHost;
                surface.ExportRequested += Submit;
                surface.FormClosed += OnSurfaceClosed;
                // Removed only in Cleanup; application is kept so that Cleanup unsubscribes from
                // the same objects.
                application.Application.DocumentClosing += OnDocumentClosing;
                application.Application.DocumentChanged += OnDocumentChanged;
                application.ViewActivated += OnViewActivated;
            }
            else if (!SmartExporterDocumentIdentity.Matches(dispatcher.ExpectedDocument, document))
            {
                throw new InvalidOperationException("Create a new exporter host for the active Revit document.");
            }

            if (!IsAttached)
            {
                Controls.Add(surface);
            }
            // Applies a visibility that SetSubmitVisible may have recorded while no form existed.
            surface.SetEmbeddedSubmitVisible(submitVisible);
            ApplyPresentation();
        }

        public void SetSheetFocused(bool value)
        {
            sheetFocused = value;
            ApplyPresentation();
        }

        public void SetSubmitVisible(bool value)
        {
            submitVisible = value;
            if (surface != null && !surface.IsDisposed)
                surface.SetEmbeddedSubmitVisible(value);
        }

        public void RequestSubmit()
        {
            // An unusable host throws, but a busy one ignores the request without error.
            if (closing || IsDisposed || surface == null || surface.IsDisposed)
                throw new InvalidOperationException("The embedded exporter is not available.");
            if (executing || operationBusy) return;
            surface.RequestEmbeddedSubmit();
        }

        private void ApplyPresentation()
        {
            if (!IsAttached) return;
            // Focused mode borrows the form's sheet list: it records where the list sits, hides
            // the form, drops scrolling and docks the list to fill this panel.
            if (sheetFocused)
            {
                // Without this guard a second call would record this panel and Fill as the list's
                // home and lose its real placement.
                if (focusedList != null) return;
                focusedList = surface.EmbeddedSheetList;
                listParent = focusedList.Parent;
                listBounds = focusedList.Bounds;
                listAnchor = focusedList.Anchor;
                listDock = focusedList.Dock;
                // Captured before the move, because adding the list here removes it from
                // listParent.
                listIndex = listParent.Controls.GetChildIndex(focusedList);

                surface.Hide();
                AutoScrollMinSize = Size.Empty;
                AutoScrollPosition = Point.Empty;
                Controls.Add(focusedList);
                focusedList.Dock = DockStyle.Fill;
                focusedList.BringToFront();
                return;
            }

            RestoreSheetList();
            // With a 900 x 600 minimum in a 700 x 500 panel, scrollbars appear and FitSurface
            // sizes the form to 900 x 600.
            AutoScrollMinSize = surface.MinimumSize;
            FitSurface();
            surface.Show();
        }

        private void RestoreSheetList()
        {
            if (focusedList == null) return;
            listParent.Controls.Add(focusedList);
            // Restoring the z-order index matters because WinForms lays out docked siblings in
            // z-order.
            listParent.Controls.SetChildIndex(focusedList, listIndex);
            focusedList.Dock = listDock;
            focusedList.Anchor = listAnchor;
            // Bounds go after Dock and Anchor, so a list that was not docked regains its saved
            // position and size.
            focusedList.Bounds = listBounds;
            focusedList = null;
            listParent = null;
        }

        /// <summary>
        /// Detaches the form without disposing it or unhooking events, and returns the list first
        /// so a later Attach re-adds an intact form.
        /// </summary>
        public void Release()
        {
            if (surface == null || surface.IsDisposed) return;
            RestoreSheetList();
            surface.Hide();
            Controls.Remove(surface);
        }

        public void SetOperationBusy(bool value)
        {
            operationBusy = value;
            if (surface != null && !surface.IsDisposed)
                surface.SetExecutionInProgress(value || executing);
        }

        /// <summary>
        /// An exception from the callback is shown as a full report instead of reaching the form's
        /// event. The finally block leaves the form busy only if operationBusy is still set.
        /// </summary>
        private void Submit(SmartExportRequest request)
        {
            if (request == null || executing || operationBusy || closing || surface == null) return;
            executing = true;
            surface.SetExecutionInProgress(true);
            try
            {
                submit(dispatcher.ExpectedDocument, request, surface.CaptureSessionState());
            }
            catch (Exception exception)
            {
                ZalnetraUi.ShowReport(
                    surface,
                    "BRIVOTO Exporter",
                    "Error Details",
                    exception.ToString());
            }
            finally
            {
                executing = false;
                // Re-checked because Cleanup sets surface to null and disposes it.
                if (surface != null && !surface.IsDisposed)
                    surface.SetExecutionInProgress(operationBusy);
            }
        }

        private void OnDocumentChanged(object sender, DocumentChangedEventArgs args)
        {
            // DocumentChanged fires for any open document; only changes to the exporter's own
            // document invalidate its cache.
            if (Matches(args == null ? null : args.GetDocument()))
                surface.InvalidateDocumentCache();
        }

        private void OnDocumentClosing(object sender, DocumentClosingEventArgs args)
        {
            if (Matches(args == null ? null : args.Document))
                CloseForDocument("The Revit document is closing.");
        }

        private void OnViewActivated(object sender, ViewActivatedEventArgs args)
        {
            Document document = args == null || args.CurrentActiveView == null
                ? null
                : args.CurrentActiveView.Document;
            // A null view or args gives a null document, which Matches rejects, so the host
            // closes.
            if (surface != null && !Matches(document))
                CloseForDocument("The active Revit document changed.");
        }

        private bool Matches(Document document)
        {
            return surface != null
                && !surface.IsDisposed
                && dispatcher != null
                && SmartExporterDocumentIdentity.Matches(dispatcher.ExpectedDocument, document);
        }

        private void CloseForDocument(string reason)
        {
            // Set first so that submits are refused during teardown. The list is returned to the
            // form before Close so that it is disposed with the form rather than left in this
            // panel.
            closing = true;
            RestoreSheetList();
            surface.CloseForDocumentLifecycle(reason);
            surface.Close();
            // If Close raised FormClosed, OnSurfaceClosed has already run Cleanup and this call
            // finds every field null.
            Cleanup();
        }

        private void OnSurfaceClosed(object sender, FormClosedEventArgs args)
        {
            closing = true;
            Cleanup();
        }

        /// <summary>
        /// Each block nulls its field, so repeat calls do nothing. Revit events are unhooked before
        /// the form is disposed, so no handler reaches a disposed form.
        /// </summary>
        private void Cleanup()
        {
            if (application != null)
            {
                application.Application.DocumentClosing -= OnDocumentClosing;
                application.Application.DocumentChanged -= OnDocumentChanged;
                application.ViewActivated -= OnViewActivated;
                application = null;
            }
            if (surface != null)
            {
                surface.ExportRequested -= Submit;
                surface.FormClosed -= OnSurfaceClosed;
                surface.EmbeddedMinimizeRequested = null;
                Controls.Remove(surface);
                surface.Dispose();
                surface = null;
            }
            if (dispatcher != null)
            {
                dispatcher.Dispose();
                dispatcher = null;
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            FitSurface();
        }

        private void FitSurface()
        {
            // Skipped while the list is focused, since the form is hidden. Otherwise the form
            // grows with the panel but never below its minimum, and the panel scrolls past that.
            if (surface == null || surface.IsDisposed || sheetFocused) return;
            surface.Size = new Size(
                Math.Max(ClientSize.Width, surface.MinimumSize.Width),
                Math.Max(ClientSize.Height, surface.MinimumSize.Height));
        }

        protected override void Dispose(bool disposing)
        {
            // Close can reach Cleanup through OnSurfaceClosed, which nulls surface. The check
            // below runs Cleanup only when the form was disposed without that happening.
            if (disposing && !closing)
            {
                closing = true;
                Release();
                if (surface != null)
                {
                    surface.Close();
                    if (surface != null && surface.IsDisposed) Cleanup();
                }
                else Cleanup();
            }
            base.Dispose(disposing);
        }
    }
}
