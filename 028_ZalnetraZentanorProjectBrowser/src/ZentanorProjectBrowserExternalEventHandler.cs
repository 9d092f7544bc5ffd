using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Zalnetra.ZentanorProjectBrowser
{
    /// <summary>
    /// Runs the pane's requests inside Revit's API context: a catalog refresh, opening a view and one
    /// browser action at a time. Failures go to the pane's status line.
    /// </summary>
    internal sealed class ZentanorProjectBrowserExternalEventHandler : IExternalEventHandler
    {
        private readonly object _gate = new object();
        private bool _refresh;
        private string _open;
        private BrowserActionRequest _action;
        private bool _running;

        /// <summary>
        /// A running action counts as pending work until its finally block clears the flag.
        /// </summary>
        internal bool HasPendingWork { get { lock (_gate) return _refresh || _open != null || _action != null || _running; } }

        internal void RequestRefresh() { lock (_gate) _refresh = true; }

        /// <summary>
        /// A newer open request replaces one not yet handled, and repeated refresh requests
        /// collapse into one.
        /// </summary>
        internal void RequestOpen(string uniqueId) { lock (_gate) _open = uniqueId; }

        /// <summary>False while another action is queued or running.</summary>
        internal bool RequestAction(BrowserActionRequest request)
        {
            lock (_gate)
            {
                if (_action != null || _running || request == null) return false;
                _action = request;
                return true;
            }
        }

        /// <summary>
        /// Only a still-queued action can be cancelled, and only by the same request object. A
        /// running action is not affected.
        /// </summary>
        internal void CancelAction(BrowserActionRequest request) { lock (_gate) if (ReferenceEquals(_action, request)) _action = null; }

        public void Execute(UIApplication app)
        {
            bool refresh; string open; BrowserActionRequest action;
            // Requests are taken and cleared under the lock and then run outside it, so requests
            // arriving meanwhile wait for the next raise. The running flag makes RequestAction
            // refuse a new action until this one ends.
            lock (_gate) { refresh = _refresh; open = _open; action = _action; _refresh = false; _open = null; _action = null; _running = action != null; }
            // Refresh, open and action run in that order, each in its own try, so one failure does
            // not skip the rest.
            if (refresh)
            {
                try { ZentanorProjectBrowserRuntime.AcceptSnapshot(BrowserCatalogBuilder.Build(app.ActiveUIDocument == null ? null : app.ActiveUIDocument.Document)); }
                catch (Exception ex) { ZentanorProjectBrowserRuntime.ReportFailure("The view catalog could not be read.", ex); }
            }
            if (open != null)
            {
                try
                {
                    UIDocument ui = app.ActiveUIDocument;
                    View view = ui == null ? null : ui.Document.GetElement(open) as View;
                    // A view template cannot be made the active view, so it is reported like a
                    // missing item.
                    if (view == null || view.IsTemplate) throw new InvalidOperationException("The item no longer exists.");
                    ui.ActiveView = view;
                }
                catch (Exception ex) { ZentanorProjectBrowserRuntime.ReportFailure("The view could not be opened.", ex); }
            }
            if (action != null)
            {
                // The running flag is cleared in the finally block even when the action throws.
                try { BrowserActions.Execute(app, action); }
                catch (Exception ex) { ZentanorProjectBrowserRuntime.ReportFailure("Browser action failed.", ex); }
                finally { lock (_gate) _running = false; }
            }
        }

        public string GetName() { return "BRIVOTO Browser"; }
    }
}
