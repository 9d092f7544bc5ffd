/*
 * Ties check state to Revit's application lifetime. Start subscribes to DocumentClosing so that a
 * closing document's queued actions, results window and stored runs are dropped. Stop
 * unsubscribes, shuts down the modeless controller and clears all run history.
 */
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Services
{
    internal static class ZalnetraCheckLifecycle
    {
        private static readonly object SyncRoot = new object();
        private static Autodesk.Revit.ApplicationServices.ControlledApplication subscribedApplication;

        public static void Start(UIControlledApplication application)
        {
            Autodesk.Revit.ApplicationServices.ControlledApplication controlledApplication = application == null
                ? null
                : application.ControlledApplication;
            if (controlledApplication == null)
            {
                return;
            }

            lock (SyncRoot)
            {
                // Calling Start again with the same application does nothing, so the handler is
                // never attached twice. A different application moves the subscription to it.
                if (object.ReferenceEquals(subscribedApplication, controlledApplication))
                {
                    return;
                }

                if (subscribedApplication != null)
                {
                    subscribedApplication.DocumentClosing -= OnDocumentClosing;
                }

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

            ZalnetraCheckModelessController.Shutdown();
            ZalnetraCheckHistoryStore.Clear();
        }

        private static void OnDocumentClosing(object sender, DocumentClosingEventArgs args)
        {
            // Events without a document are ignored.
            if (args == null || args.Document == null)
            {
                return;
            }

            // The controller is told first so it can cancel queued requests and close the window
            // before the document's runs leave the history store.
            ZalnetraCheckModelessController.HandleDocumentClosing(args.Document);
            ZalnetraCheckHistoryStore.Remove(args.Document);
        }
    }
}
