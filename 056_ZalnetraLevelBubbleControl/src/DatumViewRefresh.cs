/*
 * Refreshes the active view at once and again on the next Idling event, but only while the same
 * document and view are still active. The static fields hold at most one pending Idling handler,
 * and Cancel unsubscribes it before a new one is added, so repeated calls do not stack handlers.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Zalnetra.LevelBubbleControl
{
    internal static class DatumViewRefresh
    {
        private static UIApplication pendingApplication;
        private static EventHandler<IdlingEventArgs> pending;

        internal static void AfterReport(UIApplication application, UIDocument document, View view)
        {
            System.Exception trigger;
            Cancel();
            Document expectedDocument = document.Document;
            ElementId expectedView = view.Id;
            try { Refresh(application, expectedDocument, expectedView); }
            catch (System.Exception error) { trigger = error; }
            pendingApplication = application;
            pending = (sender, idling) =>
            {
                // The handler unsubscribes itself first, so it runs only once.
                Cancel();
                try { Refresh(application, expectedDocument, expectedView); }
                catch (System.Exception) { }
            };
            try { application.Idling += pending; }
            catch (System.Exception error) { trigger = error; pending = null; pendingApplication = null; }
        }

        private static void Refresh(UIApplication application, Document document, ElementId view)
        {
            UIDocument ui = application.ActiveUIDocument;
            // The refresh is skipped if the document is invalid, another document is active, or
            // the active view is no longer the original one.
            if (ui == null || !document.IsValidObject || !ui.Document.Equals(document) || ui.ActiveView == null || !ui.ActiveView.Id.Equals(view)) return;
            ui.RefreshActiveView();
        }

        private static void Cancel()
        {
            if (pendingApplication != null && pending != null) pendingApplication.Idling -= pending;
            pending = null;
            pendingApplication = null;
        }
    }
}
