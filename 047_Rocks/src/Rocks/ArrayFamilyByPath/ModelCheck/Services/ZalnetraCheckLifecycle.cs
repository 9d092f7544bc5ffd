/*
 * Ties the zalnetra check's per-document state to the Revit application's lifetime. Start keeps at
 * most one DocumentClosing subscription. When a document closes, the handler clears that
 * document's controller state and history. Stop removes the subscription, disposes the modeless
 * controller and empties all history.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Services
{
    internal static class ZalnetraCheckLifecycle
    {
        private static readonly object SyncRoot = new object();
        private static ControlledApplication subscribedApplication;

        public static void Start(UIControlledApplication application)
        {
            var controlledApplication = application == null ? null : application.ControlledApplication;
            if (controlledApplication == null)
                return;

            lock (SyncRoot)
            {
                // Calling Start again with the same application does nothing. A different
                // application takes over the single subscription, so the handler is never attached
                // twice.
                if (ReferenceEquals(subscribedApplication, controlledApplication))
                    return;

                if (subscribedApplication != null)
                    subscribedApplication.DocumentClosing -= OnDocumentClosing;

                subscribedApplication = controlledApplication;
                subscribedApplication.DocumentClosing += OnDocumentClosing;
            }
        }

        public static void Stop(UIControlledApplication application)
        {
            lock (SyncRoot)
            {
                if (subscribedApplication != null)
                {
                    subscribedApplication.DocumentClosing -= OnDocumentClosing;
                    subscribedApplication = null;
                }
            }

            // The controller shuts down and the history is cleared outside the lock, after the
            // subscription is gone.
            ZalnetraCheckModelessController.Shutdown();
            ZalnetraCheckHistoryStore.Clear();
        }

        private static void OnDocumentClosing(object sender, DocumentClosingEventArgs args)
        {
            if (args == null || args.Document == null)
                return;

            // The controller first cancels queued requests for this document and closes a form
            // showing one of its runs. Only then are the document's runs dropped from history.
            ZalnetraCheckModelessController.HandleDocumentClosing(args.Document);
            ZalnetraCheckHistoryStore.Remove(args.Document);
        }
    }
}
