/*
 * Opens one modeless window for the active Revit document, or brings back the one already open.
 * The window is kept in AppDomain data under a fixed key, so any caller in the process finds the
 * same instance; the key is cleared when that window closes. IsQuiescent reports idle only when no
 * live window is stored and the lifecycle also reports quiescent.
 */
using System;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Zalnetra.InPlaceFamilies
{
    public static class ReFamilyEntry
    {
        private const string WindowKey = "ZALNETRA.ReFamily.ActiveWindow";

        public static bool IsQuiescent()
        {
            try
            {
                object host = AppDomain.CurrentDomain.GetData(WindowKey);
                // Anything under the key that is not a Form counts as busy rather than being
                // ignored.
                if (host != null && !(host is Form))
                {
                    return false;
                }
                Form form = host as Form;
                return (form == null || form.IsDisposed)
                    && ReFamilyLifecycle.IsQuiescent();
            }
            catch
            {
                // Any failure while checking is treated as not quiescent.
                return false;
            }
        }

        public static void Execute(UIApplication app)
        {
            Form existing = AppDomain.CurrentDomain.GetData(WindowKey) as Form;
            // Reuse the live window instead of opening a second one, restoring it first if it is
            // minimized.
            if (existing != null && !existing.IsDisposed)
            {
                if (existing.WindowState == FormWindowState.Minimized)
                {
                    existing.WindowState = FormWindowState.Normal;
                }
                existing.Show();
                existing.Activate();
                return;
            }
            if (app.ActiveUIDocument == null)
            {
                throw new InvalidOperationException("Open a Revit project first.");
            }
            Document document = app.ActiveUIDocument.Document;
            ReFamilyEngine.Writable(document);
            ReFamilyRun run = ReFamilyStore.Load(document);
            // The session starts before the handler exists, so a constructor failure can only fail
            // the session, while later failures go through the handler.
            ReFamilyLifecycle.Session session = ReFamilyLifecycle.Begin();
            ReFamilyHandler handler = null;
            try
            {
                handler = new ReFamilyHandler(document, run, session);
                handler.Event = ExternalEvent.Create(handler);
                AppDomain.CurrentDomain.SetData(WindowKey, handler.Window);
                handler.Window.FormClosed += delegate
                {
                    // Clear the key only if it still holds this window, so a newer window stored
                    // meanwhile stays registered.
                    if (ReferenceEquals(AppDomain.CurrentDomain.GetData(WindowKey), handler.Window))
                    {
                        AppDomain.CurrentDomain.SetData(WindowKey, null);
                    }
                    handler.Close();
                };
                // Owning the form by Revit's main window keeps it above Revit while staying
                // modeless.
                handler.Window.Show(new ReFamilyOwner(app.MainWindowHandle));
            }
            catch
            {
                if (handler == null)
                {
                    session.Fail();
                }
                else
                {
                    handler.AbortInitialization();
                }
                throw;
            }
        }

        /// <summary>
        /// Wraps a raw window handle so WinForms accepts it as an owner.
        /// </summary>
        private sealed class ReFamilyOwner : IWin32Window
        {
            private readonly IntPtr handle;

            internal ReFamilyOwner(IntPtr value)
            {
                handle = value;
            }

            public IntPtr Handle
            {
                get { return handle; }
            }
        }
    }
}
