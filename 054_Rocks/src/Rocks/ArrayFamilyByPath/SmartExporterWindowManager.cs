/*
 * Keeps at most one modeless exporter window, bound to the document that was active when it
 * opened, and runs its exports. ShowOrActivate reuses the window while the active document still
 * matches the dispatcher's. Otherwise it closes the window and builds a new dispatcher, a document
 * cache and the form. Document events close the window when its document closes or another
 * document's view activates, and they invalidate caches on change. ExecuteRequest hides the
 * window, runs the export core inside a progress form, then shows the window again.
 */
using System;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath
{
    internal static class SmartExporterWindowManager
    {
        private static SmartExporterForm window;
        private static SmartExporterExternalEventDispatcher dispatcher;
        private static UIApplication uiApplication;
        /// <summary>
        /// Stops ExecuteRequest from starting a second export while one is running.
        /// </summary>
        private static bool executing;
        /// <summary>
        /// Outlives individual windows. It is reused when the next window opens on the same
        /// document and dropped when that document closes or Revit shuts down.
        /// </summary>
        private static SmartExporterDocumentCache sessionCache;

        public static void ShowOrActivate( UIApplication application )
        {
            if( application == null ) throw new ArgumentNullException( "application" );
            UIDocument uiDocument = application.ActiveUIDocument;
            if( uiDocument == null || uiDocument.Document == null )
                throw new InvalidOperationException( "Open a Revit document before running BRIVOTO Exporter." );
            if( window != null && !window.IsDisposed )
            {
                // For the same document, the existing window is brought back instead of opening a
                // second one.
                if( dispatcher != null && SmartExporterDocumentIdentity.Matches( dispatcher.ExpectedDocument, uiDocument.Document ) )
                {
                    RestoreAndActivate();
                    return;
                }
                CloseCurrent( "The active Revit document changed." );
            }
            uiApplication = application;
            dispatcher = new SmartExporterExternalEventDispatcher( uiDocument.Document );
            if( sessionCache == null || !sessionCache.Matches( uiDocument.Document ) )
                sessionCache = new SmartExporterDocumentCache( uiDocument.Document );
            window = new SmartExporterForm( uiDocument.Document, SmartExporterSessionSettings.Load( uiDocument.Document ), dispatcher, sessionCache );
            window.ExportRequested += ExecuteRequest;
            // Closing the form by any route clears the static fields and disposes the dispatcher.
            window.FormClosed += ( sender, args ) => CleanupClosedWindow();
            window.Show( new RevitWindowOwner( application.MainWindowHandle ) );
            window.Activate();
        }

        public static void OnDocumentClosing( Document document )
        {
            if( sessionCache != null && sessionCache.Matches( document ) )
                sessionCache = null;
            if( dispatcher != null && SmartExporterDocumentIdentity.Matches( dispatcher.ExpectedDocument, document ) )
                CloseCurrent( "The Revit document is closing." );
        }

        public static void OnViewActivated( Document document )
        {
            // A null document never closes the window. Only activating a view of a different
            // document does.
            if( dispatcher != null && document != null && !SmartExporterDocumentIdentity.Matches( dispatcher.ExpectedDocument, document ) )
                CloseCurrent( "The active Revit document changed." );
        }

        public static void OnDocumentChanged( Document document )
        {
            if( sessionCache != null && sessionCache.Matches( document ) )
                sessionCache.Invalidate();
            if( window != null && !window.IsDisposed && dispatcher != null
                && SmartExporterDocumentIdentity.Matches( dispatcher.ExpectedDocument, document ) )
                window.InvalidateDocumentCache();
        }

        public static void Shutdown()
        {
            CloseCurrent( "Revit is shutting down." );
            sessionCache = null;
        }

        private static void ExecuteRequest( SmartExportRequest request )
        {
            // Ignored when no window is open or an export is already running. The window is marked
            // busy until the finally block.
            if( request == null || window == null || executing ) return;
            executing = true;
            window.SetExecutionInProgress( true );
            try
            {
                Document document = dispatcher.ExpectedDocument;
                window.Hide();
                using( SmartExporterProgressForm progress = new SmartExporterProgressForm() )
                {
                    SmartExporterCore core = new SmartExporterCore( window.DocumentCache );
                    // The document comes from the dispatcher, not from whatever is active now. The
                    // progress form is owned by the Revit main window and calls the core with its
                    // options.
                    progress.Run( new RevitWindowOwner( uiApplication.MainWindowHandle ), options => core.Execute( document, request, options ), request.OutputFolder );
                }
                RestoreAndActivate();
            }
            catch( Exception exception )
            {
                RestoreAndActivate();
                // The window is restored before the error report, which is shown with the window
                // as its owner.
                ZalnetraUi.ShowReport( window, "BRIVOTO Exporter", "Error Details", exception.ToString() );
            }
            finally
            {
                executing = false;
                if( window != null && !window.IsDisposed ) window.SetExecutionInProgress( false );
            }
        }

        private static void RestoreAndActivate()
        {
            if( window == null || window.IsDisposed ) return;
            if( !window.Visible ) window.Show();
            if( window.WindowState == FormWindowState.Minimized ) window.WindowState = FormWindowState.Normal;
            window.Activate();
            window.BringToFront();
        }

        private static void CloseCurrent( string reason )
        {
            SmartExporterForm current = window;
            // CloseForDocumentLifecycle receives the reason before Close. The FormClosed handler
            // already cleans up, and the explicit call afterward covers a window that was never
            // open or already disposed. Running cleanup twice does nothing more, since it checks
            // each field for null.
            if( current != null && !current.IsDisposed )
            {
                current.CloseForDocumentLifecycle( reason );
                current.Close();
            }
            CleanupClosedWindow();
        }

        private static void CleanupClosedWindow()
        {
            if( window != null )
            {
                window.ExportRequested -= ExecuteRequest;
                window = null;
            }
            if( dispatcher != null )
            {
                dispatcher.Dispose();
                dispatcher = null;
            }
            uiApplication = null;
            executing = false;
        }

        private sealed class RevitWindowOwner : IWin32Window
        {
            public RevitWindowOwner( IntPtr handle ) { Handle = handle; }
            public IntPtr Handle { get; private set; }
        }
    }
}
