/*
 * Keeps four host event handlers attached to one controlled application, with one flag per handler
 * so that attaching and detaching can stop partway and resume later. Initialize records the owner
 * and subscribes the idle, document-closing, document-changed and view-activated handlers in that
 * order, setting each flag right after its subscription. Shutdown removes them in reverse order
 * and leaves the idle handler until last, so that idle ticks can call Shutdown again for any
 * removal that failed. The other three handlers pass the affected document on to the window
 * manager.
 */
using System;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System.Linq;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Attaches the exporter's lifecycle handlers to the controlled application and removes
    /// them again, retrying unfinished cleanup on later idle ticks.
    /// </summary>
    public static class SmartExporterModelessModule
    {
        /// <summary>
        /// The owner stays set until every handler is removed, so a later Initialize sees it and
        /// refuses to attach while cleanup is unfinished.
        /// </summary>
        static UIControlledApplication owner;
        static bool initialized;
        /// <summary>
        /// Each of these four flags is true only while its handler is attached, so Shutdown removes
        /// only what was actually added.
        /// </summary>
        static bool idle;
        static bool closing;
        static bool changed;
        static bool activated;
        /// <summary>
        /// This latch is set by a failed Initialize and by every Shutdown, and cleared only when
        /// all four flags are false. While it is set, Initialize refuses and the idle handler keeps
        /// retrying.
        /// </summary>
        static volatile bool cleanupRequested;
        internal static bool CleanupPending { get { return cleanupRequested; } }

        public static void Initialize(UIControlledApplication application)
        {
            if (application == null) throw new ArgumentNullException("application");
            if (cleanupRequested)
                throw new InvalidOperationException("Previous lifecycle cleanup is pending.");
            // A repeat call with the same application does nothing, while a call with a different
            // application throws.
            if (initialized)
            {
                if (!ReferenceEquals(owner, application))
                    throw new InvalidOperationException("Exporter lifecycle is attached to another application.");
                return;
            }
            // Owner set but not initialized means an earlier Shutdown left at least one handler
            // attached.
            if (owner != null)
                throw new InvalidOperationException("Previous lifecycle cleanup is pending. Stop and retry.");
            owner = application;
            try
            {
                // Hooks are installed only after the owner checks pass. Any subscription
                // fault latches pending cleanup, which is retried on a later idle tick.
                application.Idling += OnLifecycleIdle;
                idle = true;
                application.ControlledApplication.DocumentClosing += OnDocumentClosing;
                closing = true;
                application.ControlledApplication.DocumentChanged += OnDocumentChanged;
                changed = true;
                application.ViewActivated += OnViewActivated;
                activated = true;
                initialized = true;
            }
            catch
            {
                // Shutdown removes whichever handlers were flagged before the fault, and the
                // original exception is rethrown either way.
                cleanupRequested = true;
                try { Shutdown(application); } catch { /* pending cleanup remains */ }
                throw;
            }
        }

        public static void Shutdown(UIControlledApplication application)
        {
            // A null application skips the owner check, so StopInApiContext can call this without
            // knowing the owner.
            if (application != null && owner != null && !ReferenceEquals(application, owner))
                throw new InvalidOperationException("Lifecycle owner mismatch.");
            // Latch cleanup before removing subscriptions; unfinished removals are retried
            // on a later idle tick.
            cleanupRequested = true;
            SmartExporterWindowManager.Shutdown();
            var app = owner;
            // Each removal is tried on its own, so one failure does not skip the rest; only the
            // last failure is kept as the inner exception.
            Exception pending = null;
            if (app != null)
            {
                if (activated)
                {
                    try { app.ViewActivated -= OnViewActivated; activated = false; } catch (Exception ex) { pending = ex; }
                }
                if (changed)
                {
                    try { app.ControlledApplication.DocumentChanged -= OnDocumentChanged; changed = false; } catch (Exception ex) { pending = ex; }
                }
                if (closing)
                {
                    try { app.ControlledApplication.DocumentClosing -= OnDocumentClosing; closing = false; } catch (Exception ex) { pending = ex; }
                }
                // The idle hook is removed only after all other handlers are removed.
                if (!activated && !changed && !closing && idle)
                {
                    try { app.Idling -= OnLifecycleIdle; idle = false; } catch (Exception ex) { pending = ex; }
                }
            }
            // Example: if removing DocumentChanged throws, changed stays true, so the idle hook,
            // owner and latch all remain and the next idle tick retries just that removal.
            if (!activated && !changed && !closing && !idle)
            {
                owner = null;
                initialized = false;
                cleanupRequested = false;
            }
            if (pending != null)
                throw new InvalidOperationException("Exporter lifecycle cleanup is pending.", pending);
        }

        static void OnLifecycleIdle(object sender, IdlingEventArgs e)
        {
            // Retry pending cleanup.
            if (cleanupRequested)
            {
                try { Shutdown(owner); } catch { /* retried on the next idle tick */ }
            }
        }
        static void OnDocumentClosing(object sender, DocumentClosingEventArgs args)
        {
            SmartExporterWindowManager.OnDocumentClosing(args == null ? null : args.Document);
        }
        static void OnDocumentChanged(object sender, DocumentChangedEventArgs args)
        {
            // Changes that only add or modify DataStorage elements are ignored.
            if (args != null && args.GetDeletedElementIds().Count == 0)
            {
                Autodesk.Revit.DB.Document document = args.GetDocument();
                System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> ids =
                    args.GetAddedElementIds().Concat(args.GetModifiedElementIds()).ToList();
                // All() is true for an empty list, so the Count check keeps a change with no added
                // or modified ids from being ignored.
                if (ids.Count > 0 && ids.All(delegate(Autodesk.Revit.DB.ElementId id) { return document.GetElement(id) is Autodesk.Revit.DB.ExtensibleStorage.DataStorage; }))
                    return;
            }
            SmartExporterWindowManager.OnDocumentChanged(args == null ? null : args.GetDocument());
        }
        static void OnViewActivated(object sender, ViewActivatedEventArgs args)
        {
            SmartExporterWindowManager.OnViewActivated(args == null || args.CurrentActiveView == null
                                                       ? null : args.CurrentActiveView.Document);
        }
    }
}
