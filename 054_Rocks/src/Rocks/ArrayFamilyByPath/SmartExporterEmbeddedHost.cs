/*
 * Hosts the exporter form as a non-top-level child panel bound to one Revit document, and forwards
 * its export requests to a callback together with that document and a snapshot of session state.
 * Attach builds the form and its external-event dispatcher on first use, then subscribes to
 * document-closing, document-changed and view-activated events. When the bound document closes, or
 * a view from another document becomes active, the host closes the form and unhooks everything. A
 * sheet-focus mode borrows the form's sheet list, fills the panel with it and later puts it back
 * exactly where it was. The executing and operationBusy flags together decide whether the form
 * shows work in progress and whether new submits are ignored.
 */
using System;
using System.Drawing;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using WinForms = System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class SmartExporterEmbeddedHost : WinForms.Panel
    {
        private readonly Action<Document, SmartExportRequest, SmartExporterSessionState> submit;
        private readonly Action minimizeHost;
        private SmartExporterForm surface;
        private SmartExporterExternalEventDispatcher dispatcher;
        private UIApplication application;
        /// <summary>
        /// True only while the submit callback runs; operationBusy is set from outside and the two
        /// are combined when updating the form's busy state.
        /// </summary>
        private bool executing;
        private bool operationBusy;
        /// <summary>
        /// Once set, the host never attaches again, and Dispose skips its own teardown.
        /// </summary>
        private bool closing;
        private bool sheetFocused;
        /// <summary>
        /// Non-null exactly while the sheet list is borrowed; the five fields below hold the layout
        /// needed to return it.
        /// </summary>
        private WinForms.Control focusedList;
        private WinForms.Control listParent;
        private Rectangle listBounds;
        private WinForms.AnchorStyles listAnchor;
        private WinForms.DockStyle listDock;
        private int listIndex;
        /// <summary>
        /// Remembered so a value set before Attach is applied to the form once it exists.
        /// </summary>
        private bool submitVisible = true;

        public SmartExporterEmbeddedHost(Action<Document, SmartExportRequest, SmartExporterSessionState> submit,
            Action minimizeHost)
        {
            if (submit == null) throw new ArgumentNullException("submit");
            if (minimizeHost == null) throw new ArgumentNullException("minimizeHost");

            this.submit = submit;
            this.minimizeHost = minimizeHost;
            AutoScroll = true;
            Margin = WinForms.Padding.Empty;
            Padding = WinForms.Padding.Empty;
            BackColor = ZalnetraUi.PanelBackground;
        }

        public bool IsAttached
        {
            get { return surface != null && !surface.IsDisposed && ReferenceEquals(surface.Parent, this); }
        }

        public void Attach(UIApplication app)
        {
            if (IsDisposed || closing) throw new ObjectDisposedException(GetType().Name);
            if (app == null || app.ActiveUIDocument == null || app.ActiveUIDocument.Document == null)
                throw new InvalidOperationException("Open a Revit document before running BRIVOTO Exporter.");

            var document = app.ActiveUIDocument.Document;
            // The form and dispatcher are created once per host. Later calls only re-add the form,
            // and only for the same document.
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
                    // Disposing the dispatcher when form construction fails lets a later Attach
                    // start fresh instead of leaving a half-built host.
                    dispatcher.Dispose();
                    dispatcher = null;
                    throw;
                }
                // Events are hooked only after construction succeeds, so a failed Attach leaves no
                // subscriptions to undo.
                application = app;
                surface.TopLevel = false;
                surface.EmbeddedMinimizeRequested = minimizeHost;
                surface.ExportRequested += Submit;
                surface.FormClosed += OnSurfaceClosed;
                application.Application.DocumentClosing += OnDocumentClosing;
                application.Application.DocumentChanged += OnDocumentChanged;
                application.ViewActivated += OnViewActivated;
            }
            else if (!SmartExporterDocumentIdentity.Matches(dispatcher.ExpectedDocument, document))
            {
                throw new InvalidOperationException("Create a new exporter host for the active Revit document.");
            }

            // Release removes the form from Controls without disposing it, so this re-adds a
            // detached form.
            if (!IsAttached) Controls.Add(surface);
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
            if (surface != null && !surface.IsDisposed) surface.SetEmbeddedSubmitVisible(value);
        }

        public void RequestSubmit()
        {
            if (closing || IsDisposed || surface == null || surface.IsDisposed)
                throw new InvalidOperationException("The embedded exporter is not available.");
            // Busy states are ignored silently, while an unusable host throws so the caller knows
            // no submit can happen.
            if (executing || operationBusy) return;
            surface.RequestEmbeddedSubmit();
        }

        private void ApplyPresentation()
        {
            if (!IsAttached) return;
            if (sheetFocused)
            {
                // The guard stops a second capture from overwriting the saved layout with the Fill
                // dock applied below.
                if (focusedList != null) return;
                focusedList = surface.EmbeddedSheetList;
                listParent = focusedList.Parent;
                listBounds = focusedList.Bounds;
                listAnchor = focusedList.Anchor;
                listDock = focusedList.Dock;
                listIndex = listParent.Controls.GetChildIndex(focusedList);
                surface.Hide();
                AutoScrollMinSize = Size.Empty;
                AutoScrollPosition = Point.Empty;
                // Adding the list here removes it from its original parent, because a control has
                // only one parent.
                Controls.Add(focusedList);
                focusedList.Dock = WinForms.DockStyle.Fill;
                focusedList.BringToFront();
            }
            else
            {
                RestoreSheetList();
                // Setting the minimum scroll size to the form's minimum makes the panel scroll
                // instead of squeezing the form below it.
                AutoScrollMinSize = surface.MinimumSize;
                FitSurface();
                surface.Show();
            }
        }

        private void RestoreSheetList()
        {
            if (focusedList == null) return;
            listParent.Controls.Add(focusedList);
            // Restoring the child index keeps the list's z-order and docking order among its
            // siblings. Bounds are applied last so an undocked list returns to its saved
            // rectangle.
            listParent.Controls.SetChildIndex(focusedList, listIndex);
            focusedList.Dock = listDock;
            focusedList.Anchor = listAnchor;
            focusedList.Bounds = listBounds;
            focusedList = null;
            listParent = null;
        }

        /// <summary>
        /// Detaches the form but keeps it, its dispatcher and its event hooks alive for a later
        /// Attach. sheetFocused is not reset, so that Attach borrows the list again if focus was
        /// on.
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
            // The form stays busy while either flag is set, so clearing one flag alone does not
            // re-enable it.
            if (surface != null && !surface.IsDisposed) surface.SetExecutionInProgress(value || executing);
        }

        private void Submit(SmartExportRequest request)
        {
            if (request == null || executing || operationBusy || closing || surface == null) return;
            executing = true;
            surface.SetExecutionInProgress(true);
            try
            {
                // The document comes from the dispatcher rather than the active document, so a
                // request always targets the document the host was built for.
                submit(dispatcher.ExpectedDocument, request, surface.CaptureSessionState());
            }
            catch (Exception ex)
            {
                ZalnetraUi.ShowReport(surface, "BRIVOTO Exporter", "Error Details", ex.ToString());
            }
            finally
            {
                executing = false;
                // The callback can lead to Cleanup, for example through a document-closing event,
                // which nulls surface; hence the re-check. The busy state then falls back to
                // operationBusy.
                if (surface != null && !surface.IsDisposed) surface.SetExecutionInProgress(operationBusy);
            }
        }

        private void OnDocumentChanged(object sender, DocumentChangedEventArgs args)
        {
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
            // A null argument or view yields a null document, which fails Matches and so closes
            // the host.
            var document = args == null || args.CurrentActiveView == null
                ? null : args.CurrentActiveView.Document;
            if (surface != null && !Matches(document))
                CloseForDocument("The active Revit document changed.");
        }

        private bool Matches(Document document)
        {
            return surface != null && !surface.IsDisposed && dispatcher != null
                && SmartExporterDocumentIdentity.Matches(dispatcher.ExpectedDocument, document);
        }

        private void CloseForDocument(string reason)
        {
            // closing is set first so a FormClosed callback raised by Close below finds the host
            // already shutting down. Cleanup may then run twice, which is harmless because each
            // block nulls its field.
            closing = true;
            RestoreSheetList();
            surface.CloseForDocumentLifecycle(reason);
            surface.Close();
            Cleanup();
        }

        private void OnSurfaceClosed(object sender, WinForms.FormClosedEventArgs args)
        {
            closing = true;
            Cleanup();
        }

        /// <summary>
        /// Unhooks Revit events, detaches and disposes the form, then disposes the dispatcher; each
        /// step is skipped once its field is null.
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
            if (surface == null || surface.IsDisposed || sheetFocused) return;
            // Each dimension takes the larger of the panel's client size and the form's minimum,
            // so a 800x500 panel with a 900x600 minimum gives a 900x600 form and the panel
            // scrolls.
            surface.Size = new Size(
                Math.Max(ClientSize.Width, surface.MinimumSize.Width),
                Math.Max(ClientSize.Height, surface.MinimumSize.Height));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !closing)
            {
                closing = true;
                Release();
                if (surface != null)
                {
                    surface.Close();
                    // Close can run OnSurfaceClosed, which cleans up and nulls surface, so the
                    // field is checked again before calling Cleanup.
                    if (surface != null && surface.IsDisposed) Cleanup();
                }
                else
                {
                    Cleanup();
                }
            }
            base.Dispose(disposing);
        }
    }
}
