/*
 * Stores a modeless window in AppDomain data under a fixed key, so a repeated Execute re-shows a
 * live window instead of building another. Otherwise Execute passes the active document to
 * ReFamilyEngine.Writable, loads run data, begins a lifecycle session and builds a handler that
 * owns the window and its external event. A close handler clears the key and closes the handler.
 * IsQuiescent reports idle only when no live window is stored and the lifecycle reports idle.
 */
using System;
using System.Windows.Forms;
using Autodesk.Revit.UI;
namespace Zalnetra.InPlaceFamilies {
    public static class ReFamilyEntry {
        private const string WindowKey = "ZALNETRA.ReFamily.ActiveWindow";

        public static bool IsQuiescent() {
            try {
                object visible = AppDomain.CurrentDomain.GetData(WindowKey);
                // A value under the key that is not a Form counts as busy, not idle.
                if (visible != null && !(visible is Form)) return false;
                Form window = visible as Form;
                return (window == null || window.IsDisposed)
                    && ReFamilyLifecycle.IsQuiescent();
            } catch {
                // Any exception while checking also reports not quiescent.
                return false;
            }
        }

        public static void Execute(UIApplication app) {
            Form open = AppDomain.CurrentDomain.GetData(WindowKey) as Form;
            // A disposed window counts as absent, so a fresh one is built.
            if (open != null && !open.IsDisposed) {
                if (open.WindowState == FormWindowState.Minimized) open.WindowState = FormWindowState.Normal;
                open.Show();
                open.Activate();
                return;
            }

            if (app.ActiveUIDocument == null) throw new InvalidOperationException("Open a Revit project first.");
            Autodesk.Revit.DB.Document doc = app.ActiveUIDocument.Document;
            ReFamilyEngine.Writable(doc);
            ReFamilyRun run = ReFamilyStore.Load(doc);
            ReFamilyLifecycle.Session session = ReFamilyLifecycle.Begin();
            ReFamilyHandler handler = null;
            try {
                handler = new ReFamilyHandler(doc, run, session);
                handler.Event = ExternalEvent.Create(handler);
                AppDomain.CurrentDomain.SetData(WindowKey, handler.Window);
                handler.Window.FormClosed += delegate {
                    // Clears the key only while it still points to this window, so a later window
                    // stored there stays registered.
                    if (AppDomain.CurrentDomain.GetData(WindowKey) == handler.Window)
                        AppDomain.CurrentDomain.SetData(WindowKey, null);
                    handler.Close();
                };
                handler.Window.Show(new ReFamilyOwner(app.MainWindowHandle));
            } catch {
                // Before the handler exists only the session needs failing; afterwards the handler
                // undoes its partial setup. The exception is rethrown either way.
                if (handler == null) session.Fail();
                else handler.AbortInitialization();
                throw;
            }
        }

        /// <summary>
        /// Wraps Revit's main window handle so Show makes the form owned by it.
        /// </summary>
        private sealed class ReFamilyOwner : IWin32Window {
            private readonly IntPtr handle;
            internal ReFamilyOwner(IntPtr value) { handle = value; }
            public IntPtr Handle { get { return handle; } }
        }
    }
}
