/*
 * Hosts a dockable project browser pane inside Revit and moves work between Revit's API context
 * and the pane's WPF dispatcher. The public entry registers the pane once and shows it. The
 * runtime keeps all state in static fields: the pane, an external event with its handler, a dirty
 * flag and a count of queued UI callbacks. Revit view and document events only set the dirty flag.
 * A refresh, open or action request is stored on the handler and then signalled by raising the
 * external event. Results come back through AcceptSnapshot and ReportFailure, which run on the
 * pane's dispatcher. A reflection-based theme helper and small file and table types complete the
 * file.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Zalnetra.ZentanorProjectBrowser
{
    /// <summary>
    /// Entry point for script callers: it validates the UIApplication and turns every failure into
    /// an exception instead of the runtime's bool-and-error-string results.
    /// </summary>
    public static class ZentanorProjectBrowserPyRevitEntry
    {
        public static string Version => "0.2.13";

        /// <summary>
        /// Does nothing if the runtime is already live or Revit already has a pane under this id,
        /// because Revit allows one registration per id and a second one would fail.
        /// </summary>
        public static void Initialize(UIApplication application)
        {
            if (application == null)
                throw new ArgumentNullException(nameof(application));
            if (ZentanorProjectBrowserRuntime.IsInitialized ||
                DockablePane.PaneIsRegistered(ZentanorProjectBrowserRuntime.PaneId))
                return;
            // An empty or whitespace error string is replaced with a generic message, so the
            // exception always carries text.
            if (!ZentanorProjectBrowserRuntime.Initialize(application, out string error))
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                    ? "BRIVOTO Browser could not be initialized." : error);
        }

        /// <summary>
        /// Needs an earlier Initialize in the same process. Without one, the only case that works
        /// is a pane Revit still has registered.
        /// </summary>
        public static void Show(UIApplication application)
        {
            if (application == null)
                throw new ArgumentNullException(nameof(application));
            if (!ZentanorProjectBrowserRuntime.IsInitialized)
            {
                // Reload/hot-swap can leave Revit's immutable pane registration
                // in place while our managed pane instance is gone.
                if (DockablePane.PaneIsRegistered(ZentanorProjectBrowserRuntime.PaneId))
                {
                    // This shows Revit's pane without any live runtime behind it. No refresh is
                    // requested because no handler or external event exists.
                    application.GetDockablePane(ZentanorProjectBrowserRuntime.PaneId).Show();
                    return;
                }
                throw new InvalidOperationException(
                    "BRIVOTO Browser was not registered during pyRevit startup. Use pyRevit Reload, then try again.");
            }
            // The runtime's Show also forces a refresh after the pane becomes visible.
            if (!ZentanorProjectBrowserRuntime.Show(application, out string error))
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                    ? "BRIVOTO Browser could not be shown." : error);
        }

        /// <summary>
        /// Initialize returns early when the runtime or the pane is already present, so calling
        /// Execute again only shows the pane.
        /// </summary>
        public static void Execute(UIApplication application)
        {
            Initialize(application);
            Show(application);
        }
    }

    /// <summary>
    /// Holds all shared state as statics, so there is at most one browser per process. Callers
    /// check IsInitialized before they use the handler or the event.
    /// </summary>
    internal static class ZentanorProjectBrowserRuntime
    {
        private static readonly DockablePaneId PaneIdValue = new DockablePaneId(
            ZentanorProjectBrowserConstants.PaneGuid);
        /// <summary>
        /// 1 means the pane's catalog is stale and a non-forced refresh should go ahead. 0 means
        /// the last snapshot is current. It starts at 1, so the first refresh always runs.
        /// </summary>
        private static int _dirty = 1;
        private static UIControlledApplication _controlledApplication;
        private static UIApplication _uiApplication;
        private static ZentanorProjectBrowserPane _pane;
        private static ZentanorProjectBrowserExternalEventHandler _handler;
        private static ExternalEvent _externalEvent;
        /// <summary>
        /// An int rather than a bool so it can be read and written through Volatile from any
        /// thread. Nonzero means initialized.
        /// </summary>
        private static int _initialized;
        /// <summary>
        /// Set only on the attached path, where the pane becomes a Border's child instead of a
        /// registered dockable pane.
        /// </summary>
        private static System.Windows.Controls.Border _attachedContainer;
        /// <summary>
        /// Counts dispatcher callbacks that QueueUi has posted but that have not finished yet.
        /// IsQuiescent treats any nonzero value as busy.
        /// </summary>
        private static int _queuedUiWork;
        /// <summary>
        /// Stays true if ShutdownAttached throws partway through, and that keeps IsQuiescent false
        /// afterwards.
        /// </summary>
        private static bool _attachedCleanupFailed;
        /// <summary>
        /// An optional callback set through ConfigureExporterHandoff. ShutdownAttached clears it,
        /// but ClearRuntime does not.
        /// </summary>
        internal static Action<UIApplication, Autodesk.Revit.DB.Document, string[]> ExporterHandoff;
        /// <summary>
        /// True only when no attached cleanup failed, no queued UI callback is pending, and neither
        /// the handler nor the pane reports pending work. A missing handler or pane counts as idle.
        /// </summary>
        public static bool IsQuiescent()
        {
            if (_attachedCleanupFailed || Volatile.Read(ref _queuedUiWork) != 0)
                return false;
            if (_handler != null && _handler.HasPendingWork)
                return false;
            return _pane == null || !_pane.HasPendingWork;
        }

        /// <summary>
        /// Sets up the runtime to show the pane inside a Border the caller supplies, with no
        /// dockable pane registration. A second call succeeds only for the same container object.
        /// For a different one it returns false and leaves error null.
        /// </summary>
        public static bool InitializeAttached(
            UIControlledApplication application,
            System.Windows.Controls.Border container,
            out string error)
        {
            error = null;
            if (IsInitialized)
                return ReferenceEquals(container, _attachedContainer);
            if (application == null || container == null)
            {
                error = "The registered browser container is unavailable.";
                return false;
            }
            try
            {
                _controlledApplication = application;
                _attachedContainer = container;
                _handler = new ZentanorProjectBrowserExternalEventHandler();
                _externalEvent = ExternalEvent.Create(_handler);
                _pane = new ZentanorProjectBrowserPane();
                application.ViewActivated += OnViewActivated;
                application.ControlledApplication.DocumentChanged += OnDocumentChanged;
                application.ControlledApplication.DocumentClosed += OnDocumentClosed;
                // Marked dirty before the initialized flag is published, so the first refresh
                // after initialization is not skipped.
                Volatile.Write(ref _dirty, 1);
                Volatile.Write(ref _initialized, 1);
                // The pane is attached last, after the events are wired, so an exception in any
                // earlier step leaves the container untouched.
                container.Child = _pane;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.ToString();
                // Rollback runs inside its own try, so a failure during cleanup is added to the
                // error text instead of replacing the original exception.
                try { ShutdownAttached(application); }
                catch (Exception cleanup) { error += "\nCleanup failed: " + cleanup; }
                return false;
            }
        }

        /// <summary>
        /// The flag is set first and cleared only on the last line. If any step in between throws,
        /// the flag stays true and the runtime keeps reporting itself busy. Unlike Shutdown, these
        /// steps are not wrapped in try blocks.
        /// </summary>
        public static void ShutdownAttached(UIControlledApplication application)
        {
            _attachedCleanupFailed = true;
            // With a null argument, the application stored at initialization is used. With
            // neither, no event is unsubscribed.
            UIControlledApplication owner = application ?? _controlledApplication;
            if (owner != null)
            {
                owner.ViewActivated -= OnViewActivated;
                owner.ControlledApplication.DocumentChanged -= OnDocumentChanged;
                owner.ControlledApplication.DocumentClosed -= OnDocumentClosed;
            }
            if (_pane != null)
                _pane.DisposePane();
            // The container is cleared only if it still holds this pane, so other content placed
            // there later is left alone.
            if (_attachedContainer != null && ReferenceEquals(_attachedContainer.Child, _pane))
                _attachedContainer.Child = null;
            if (_externalEvent != null) _externalEvent.Dispose();
            ExporterHandoff = null;
            _externalEvent = null;
            _handler = null;
            _pane = null;
            _controlledApplication = null;
            _uiApplication = null;
            _attachedContainer = null;
            Volatile.Write(ref _initialized, 0);
            _attachedCleanupFailed = false;
        }


        /// <summary>
        /// Posts a callback to the pane's dispatcher and counts it in _queuedUiWork until it
        /// finishes. The callback runs only if _pane is still the same instance. Work queued before
        /// a shutdown or re-initialization is therefore dropped, but it still decrements the
        /// counter.
        /// </summary>
        private static void QueueUi(ZentanorProjectBrowserPane pane,
            System.Windows.Threading.DispatcherPriority priority,
            System.Action callback)
        {
            Interlocked.Increment(ref _queuedUiWork);
            // The decrement is in finally, so a callback that throws still releases its count.
            try { pane.Dispatcher.BeginInvoke(priority, (System.Action)(() =>
            { try { if (ReferenceEquals(_pane, pane)) callback(); }
              finally { Interlocked.Decrement(ref _queuedUiWork); } })); }
            catch { Interlocked.Decrement(ref _queuedUiWork); throw; }
        }


        /// <summary>
        /// Replaces any earlier callback. Passing null removes it.
        /// </summary>
        public static void ConfigureExporterHandoff(Action<UIApplication, Autodesk.Revit.DB.Document, string[]> handoff)
        { ExporterHandoff = handoff; }

        internal static void RememberActionChoice(string context, string folder, string sheet)
        {
            // The pane is read into a local once, so a concurrent shutdown that nulls _pane
            // between the check and the call cannot cause a null dereference.
            ZentanorProjectBrowserPane pane = _pane; if (pane != null)
            pane.RememberActionChoice(context, folder, sheet);
        }

        /// <summary>
        /// Queues one browser action on the handler and raises the external event, so the action
        /// runs in Revit's API context. It does nothing silently before initialization.
        /// </summary>
        public static void RequestAction(BrowserActionRequest request)
        {
            if (!IsInitialized || _handler == null || _externalEvent == null) return;
            // A null UniqueIds becomes an empty array. Otherwise the array is copied shallowly, so
            // later changes to the caller's array do not reach the queued request.
            request.UniqueIds = (string[])(request.UniqueIds ?? new string[0]).Clone();
            // When the handler refuses the request, the refusal is reported on the pane and the
            // event is not raised.
            if (!_handler.RequestAction(request))
            { ReportFailure("Browser action already queued or running.", null); return; }
            try
            {
                ExternalEventRequest raised = _externalEvent.Raise();
                // Accepted and Pending both mean Revit will run the handler. Any other result is
                // turned into an exception so that it reaches the rollback below.
                if (raised != ExternalEventRequest.Accepted
                    && raised != ExternalEventRequest.Pending)
                    throw new InvalidOperationException("Revit is busy. Finish the active command and try again.");
            }
            catch (Exception ex) { _handler.CancelAction(request); ReportFailure("Browser action could not be queued.", ex); }
        }




        public static DockablePaneId PaneId => PaneIdValue;

        public static bool IsInitialized => Volatile.Read(ref _initialized) != 0;

        /// <summary>
        /// Initializes from an external application's UIControlledApplication and registers the
        /// pane. The pane is wrapped in a provider that Revit calls to build the dockable pane.
        /// Returns true at once if the runtime is already initialized, from either overload.
        /// </summary>
        public static bool Initialize(UIControlledApplication application, out string error)
        {
            error = null;
            if (IsInitialized) return true;
            if (application == null)
            {
                error = "UIControlledApplication is required.";
                return false;
            }

            try
            {
                _controlledApplication = application;
                _handler = new ZentanorProjectBrowserExternalEventHandler();
                _externalEvent = ExternalEvent.Create(_handler);
                _pane = new ZentanorProjectBrowserPane();
                ZentanorProjectBrowserPaneProvider provider = new ZentanorProjectBrowserPaneProvider(_pane);
                application.RegisterDockablePane(
                    PaneIdValue, "BRIVOTO Browser", provider);
                application.ViewActivated += OnViewActivated;
                application.ControlledApplication.DocumentChanged += OnDocumentChanged;
                application.ControlledApplication.DocumentClosed += OnDocumentClosed;
                Volatile.Write(ref _dirty, 1);
                Volatile.Write(ref _initialized, 1);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.ToString();
                // The rollback unsubscribes whatever was wired and clears the runtime, but the
                // pane registration stays with Revit.
                Shutdown(application);
                return false;
            }
        }

        /// <summary>
        /// Does the same as the overload above for a UIApplication, which script callers have. It
        /// stores the application in _uiApplication, so that Shutdown can unsubscribe the matching
        /// events.
        /// </summary>
        public static bool Initialize(UIApplication application, out string error)
        {
            error = null;
            if (IsInitialized) return true;
            if (application == null)
            {
                error = "UIApplication is required.";
                return false;
            }

            try
            {
                _uiApplication = application;
                _handler = new ZentanorProjectBrowserExternalEventHandler();
                _externalEvent = ExternalEvent.Create(_handler);
                _pane = new ZentanorProjectBrowserPane();
                ZentanorProjectBrowserPaneProvider provider = new ZentanorProjectBrowserPaneProvider(_pane);
                application.RegisterDockablePane(PaneIdValue, "BRIVOTO Browser", provider);
                application.ViewActivated += OnViewActivated;
                application.Application.DocumentChanged += OnDocumentChanged;
                application.Application.DocumentClosed += OnDocumentClosed;
                Volatile.Write(ref _dirty, 1);
                Volatile.Write(ref _initialized, 1);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.ToString();
                Shutdown(application);
                return false;
            }
        }

        /// <summary>
        /// Each unsubscribe sits in its own try, so one failure does not keep the others from
        /// running. Both the controlled-application and UI-application subscriptions are removed,
        /// because either Initialize overload may have created the runtime.
        /// </summary>
        public static void Shutdown(UIControlledApplication application)
        {
            UIControlledApplication owner = application ?? _controlledApplication;
            if (owner != null)
            {
                try { owner.ViewActivated -= OnViewActivated; } catch {}
                try { owner.ControlledApplication.DocumentChanged -= OnDocumentChanged; }
                catch {}
                try { owner.ControlledApplication.DocumentClosed -= OnDocumentClosed; }
                catch {}
            }
            UnsubscribeUiApplication(_uiApplication);
            ClearRuntime();
        }

        /// <summary>
        /// Mirror of the overload above. It unsubscribes the given or stored UIApplication first,
        /// then any stored UIControlledApplication, and then clears the state.
        /// </summary>
        public static void Shutdown(UIApplication application)
        {
            UnsubscribeUiApplication(application ?? _uiApplication);
            UIControlledApplication owner = _controlledApplication;
            if (owner != null)
            {
                try { owner.ViewActivated -= OnViewActivated; } catch {}
                try { owner.ControlledApplication.DocumentChanged -= OnDocumentChanged; }
                catch {}
                try { owner.ControlledApplication.DocumentClosed -= OnDocumentClosed; }
                catch {}
            }
            ClearRuntime();
        }

        /// <summary>
        /// Removing a handler that was never added is a no-op for .NET events. Calling this for an
        /// application that was never subscribed is therefore harmless.
        /// </summary>
        private static void UnsubscribeUiApplication(UIApplication owner)
        {
            if (owner == null) return;
            try { owner.ViewActivated -= OnViewActivated; } catch {}
            try { owner.Application.DocumentChanged -= OnDocumentChanged; } catch {}
            try { owner.Application.DocumentClosed -= OnDocumentClosed; } catch {}
        }

        /// <summary>
        /// Disposes the pane and the external event and ignores any failures, then drops every
        /// reference. Dirty is set so that the next initialization starts stale.
        /// </summary>
        private static void ClearRuntime()
        {
            if (_pane != null) { try { _pane.DisposePane(); } catch {} }
            if (_externalEvent != null) { try { _externalEvent.Dispose(); } catch {} }
            _externalEvent = null;
            _handler = null;
            _pane = null;
            _controlledApplication = null;
            _uiApplication = null;
            Volatile.Write(ref _dirty, 1);
            Volatile.Write(ref _initialized, 0);
        }

        /// <summary>
        /// The forced refresh rebuilds the pane contents each time it is shown, even when the dirty
        /// flag is clear.
        /// </summary>
        public static bool Show(UIApplication application, out string error)
        {
            error = null;
            if (!IsInitialized || application == null)
            {
                error = "BRIVOTO Browser is not initialized.";
                return false;
            }

            try
            {
                DockablePane pane = application.GetDockablePane(PaneIdValue);
                pane.Show();
                RequestRefresh(force: true);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Can be called from Revit events on any thread. The flag is set at once. The pane is
        /// notified directly on its own thread, or through QueueUi at Background priority
        /// otherwise.
        /// </summary>
        public static void MarkDirty()
        {
            Volatile.Write(ref _dirty, 1);
            ZentanorProjectBrowserPane pane = _pane;
            if (pane == null) return;
            if (pane.Dispatcher.CheckAccess()) pane.MarkCatalogDirty();
            else QueueUi(pane, System.Windows.Threading.DispatcherPriority.Background,
                    new Action(pane.MarkCatalogDirty));
        }

        /// <summary>
        /// A non-forced call returns early while _dirty is 0. For example, two views activated in a
        /// row cause one snapshot, and the second call after AcceptSnapshot is skipped unless
        /// something changed again. Raise results are not checked here. Only thrown exceptions are
        /// reported.
        /// </summary>
        public static void RequestRefresh(bool force)
        {
            if (!IsInitialized || _handler == null || _externalEvent == null) return;
            if (!force && Volatile.Read(ref _dirty) == 0) return;
            _handler.RequestRefresh();
            try { _externalEvent.Raise(); }
            catch (Exception ex) { ReportFailure("The refresh request could not be queued.", ex); }
        }

        /// <summary>
        /// Null, empty and whitespace ids are ignored. Otherwise the id is stored on the handler
        /// before the event is raised, so the handler can read it when Revit calls it.
        /// </summary>
        public static void RequestOpen(string uniqueId)
        {
            if (!IsInitialized || string.IsNullOrWhiteSpace(uniqueId) ||
                _handler == null || _externalEvent == null)
                return;
            _handler.RequestOpen(uniqueId);
            try { _externalEvent.Raise(); }
            catch (Exception ex)
            { ReportFailure("The open-view request could not be queued.", ex); }
        }

        /// <summary>
        /// Clears the dirty flag before handing off, so a change arriving during the handoff sets
        /// it to 1 again and is not lost. DataBind priority runs the update ahead of Background
        /// work that QueueUi posted.
        /// </summary>
        public static void AcceptSnapshot(BrowserSnapshot snapshot)
        {
            Volatile.Write(ref _dirty, 0);
            ZentanorProjectBrowserPane pane = _pane;
            if (pane == null) return;
            if (pane.Dispatcher.CheckAccess()) pane.AcceptSnapshot(snapshot);
            else QueueUi(pane, System.Windows.Threading.DispatcherPriority.DataBind, (Action)(() => pane.AcceptSnapshot(snapshot)));
        }

        /// <summary>
        /// Builds the status text from the message, plus a space and the exception's Message when
        /// there is one. It does nothing once the pane is gone.
        /// </summary>
        public static void ReportFailure(string message, Exception exception)
        {
            ZentanorProjectBrowserPane pane = _pane;
            if (pane == null) return;
            string detail = exception == null ? message : message + " " + exception.Message;
            if (pane.Dispatcher.CheckAccess()) pane.ShowStatus(detail, true);
            else QueueUi(pane, System.Windows.Threading.DispatcherPriority.Background, (Action)(() => pane.ShowStatus(detail, true)));
        }

        /// <summary>
        /// None of the three handlers does any work beyond flagging the catalog stale. The rebuild
        /// waits for the next refresh request.
        /// </summary>
        private static void OnViewActivated(object sender, ViewActivatedEventArgs args)
        { MarkDirty(); }

        private static void OnDocumentChanged(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs args)
        { MarkDirty(); }

        private static void OnDocumentClosed(object sender, Autodesk.Revit.DB.Events.DocumentClosedEventArgs args)
        { MarkDirty(); }
    }

    /// <summary>
    /// Supplies Revit with the pane element and its initial dock state when the pane is registered.
    /// </summary>
    internal sealed class ZentanorProjectBrowserPaneProvider : IDockablePaneProvider
    {
        private readonly ZentanorProjectBrowserPane _pane;

        public ZentanorProjectBrowserPaneProvider(ZentanorProjectBrowserPane pane)
        {
            _pane = pane;
        }

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            // The pane is set up tabbed behind Revit's built-in project browser and hidden until
            // Show is called. Properties that may not exist on every Revit runtime are set through
            // reflection.
            data.FrameworkElement = _pane;
            DockablePaneState state = new DockablePaneState();
            state.DockPosition = DockPosition.Tabbed;
            state.TabBehind = DockablePanes.BuiltInDockablePanes.ProjectBrowser;
            TrySetProperty(state, "MinimumWidth", 200);
            TrySetProperty(state, "MinimumHeight", 200);
            data.InitialState = state;
            TrySetProperty(data, "VisibleByDefault", false);
            TrySetProjectBrowserInteraction(data);
        }

        /// <summary>
        /// Looks up the property and both Revit UI types by name in the assembly that defines
        /// DockablePaneProviderData. It builds the value from the enum member, and if any piece is
        /// missing or throws, the data is left unchanged.
        /// </summary>
        private static void TrySetProjectBrowserInteraction(DockablePaneProviderData data)
        {
            // Opt in only on Revit runtimes exposing EditorInteraction.Dismiss.
            try
            {
                PropertyInfo property = data.GetType().GetProperty("EditorInteraction");
                if (property == null || !property.CanWrite) return;
                Assembly revitUi = data.GetType().Assembly;
                Type mode = revitUi.GetType("Autodesk.Revit.UI.EditorInteractionType", false);
                Type options = revitUi.GetType("Autodesk.Revit.UI.EditorInteraction", false);
                if (mode == null || options == null) return;
                object dismiss = Enum.Parse(mode, "Dismiss");
                object value = Activator.CreateInstance(options, new object[] { dismiss });
                property.SetValue(data, value, null);
            }
            catch { }
        }

        /// <summary>
        /// Sets a public instance property by name only if it exists and is writable. A type
        /// mismatch or setter failure is swallowed, so an unsupported option is skipped.
        /// </summary>
        private static void TrySetProperty(object instance, string propertyName, object value)
        {
            try
            {
                PropertyInfo property = instance.GetType().GetProperty(propertyName);
                if (property != null && property.CanWrite) property.SetValue(instance, value, null);
            }
            catch { }
        }
    }
    /// <summary>
    /// Writes eleven brushes into an element's resources under fixed keys, so XAML can reference
    /// them.
    /// </summary>
    internal static class ZentanorProjectBrowserTheme
    {
        /// <summary>
        /// Each name must be present on the shared UI type. If even one is missing or cannot be
        /// converted, the whole shared palette is rejected.
        /// </summary>
        private static readonly string[] SharedPropertyNames =
        {
            "WindowBackground", "PanelBackground", "RaisedBackground",
            "InputBackground", "Border", "BorderStrong", "TextPrimary",
            "TextSecondary", "TextMuted", "Accent", "Danger"
        };

        public static void Apply(System.Windows.FrameworkElement target)
        {
            if (target == null) return;
            // Uses the shared palette when it can be read completely, and otherwise the built-in
            // light or dark palette. Both provide every key indexed below, so the lookups cannot
            // fail.
            IDictionary<string, System.Windows.Media.Color> colors =
                ReadSharedZalnetraUi() ?? FallbackPalette(DetectLightTheme());
            Set(target, "Ppb.Window", colors["WindowBackground"]);
            Set(target, "Ppb.Panel", colors["PanelBackground"]);
            Set(target, "Ppb.Raised", colors["RaisedBackground"]);
            Set(target, "Ppb.Input", colors["InputBackground"]);
            Set(target, "Ppb.Border", colors["Border"]);
            Set(target, "Ppb.StrongBorder", colors["BorderStrong"]);
            Set(target, "Ppb.Text", colors["TextPrimary"]);
            Set(target, "Ppb.SecondaryText", colors["TextSecondary"]);
            Set(target, "Ppb.MutedText", colors["TextMuted"]);
            Set(target, "Ppb.Accent", colors["Accent"]);
            Set(target, "Ppb.Danger", colors["Danger"]);
        }

        /// <summary>
        /// Scans loaded assemblies for one fixed type name. The first assembly that defines it
        /// decides the result, and later assemblies are not tried even when this one yields null.
        /// </summary>
        private static IDictionary<string, System.Windows.Media.Color> ReadSharedZalnetraUi()
        {
            try
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type type = assembly.GetType("Rocks.ArrayFamilyByPath.ZalnetraUi", false);
                    if (type == null) continue;
                    Dictionary<string, System.Windows.Media.Color> colors =
                        new Dictionary<string, System.Windows.Media.Color>(StringComparer.Ordinal);
                    for (int i = 0; i < SharedPropertyNames.Length; i++)
                    {
                        string name = SharedPropertyNames[i];
                        PropertyInfo property = type.GetProperty(name,
                            BindingFlags.Public | BindingFlags.Static);
                        System.Windows.Media.Color? mediaColor =
                            ToMediaColor(property != null ? property.GetValue(null, null) : null);
                        if (!mediaColor.HasValue) return null;
                        colors[name] = mediaColor.Value;
                    }
                    return colors;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Accepts any object with readable A, R, G and B properties, such as a
        /// System.Drawing.Color. Convert.ToByte throws when a component is outside 0 to 255, and
        /// ReadSharedZalnetraUi's catch handles that.
        /// </summary>
        private static System.Windows.Media.Color? ToMediaColor(object drawingColor)
        {
            if (drawingColor == null) return null;
            Type type = drawingColor.GetType();
            PropertyInfo a = type.GetProperty("A"), r = type.GetProperty("R");
            PropertyInfo g = type.GetProperty("G"), b = type.GetProperty("B");
            if (a == null || r == null || g == null || b == null) return null;
            return System.Windows.Media.Color.FromArgb(
                Convert.ToByte(a.GetValue(drawingColor, null)),
                Convert.ToByte(r.GetValue(drawingColor, null)),
                Convert.ToByte(g.GetValue(drawingColor, null)),
                Convert.ToByte(b.GetValue(drawingColor, null)));
        }

        /// <summary>
        /// Builds a full eleven-entry palette. Colors are created with FromRgb, so each one is
        /// fully opaque.
        /// </summary>
        private static IDictionary<string, System.Windows.Media.Color> FallbackPalette(bool light)
        {
            Dictionary<string, System.Windows.Media.Color> colors =
                new Dictionary<string, System.Windows.Media.Color>(StringComparer.Ordinal);
            if (light)
            {
                colors["WindowBackground"] = FromRgb(248, 248, 248);
                colors["PanelBackground"] = FromRgb(243, 243, 243);
                colors["RaisedBackground"] = FromRgb(238, 238, 238);
                colors["InputBackground"] = FromRgb(255, 255, 255);
                colors["Border"] = FromRgb(208, 208, 208);
                colors["BorderStrong"] = FromRgb(180, 180, 180);
                colors["TextPrimary"] = FromRgb(10, 10, 10);
                colors["TextSecondary"] = FromRgb(68, 68, 68);
                colors["TextMuted"] = FromRgb(122, 122, 122);
                colors["Accent"] = FromRgb(105, 109, 116);
                colors["Danger"] = FromRgb(181, 52, 52);
                return colors;
            }
            colors["WindowBackground"] = FromRgb(7, 8, 10);
            colors["PanelBackground"] = FromRgb(12, 14, 17);
            colors["RaisedBackground"] = FromRgb(17, 20, 24);
            colors["InputBackground"] = FromRgb(21, 24, 29);
            colors["Border"] = FromRgb(47, 51, 58);
            colors["BorderStrong"] = FromRgb(75, 80, 88);
            colors["TextPrimary"] = FromRgb(245, 245, 245);
            colors["TextSecondary"] = FromRgb(187, 190, 195);
            colors["TextMuted"] = FromRgb(132, 137, 145);
            colors["Accent"] = FromRgb(207, 158, 53);
            colors["Danger"] = FromRgb(255, 116, 116);
            return colors;
        }

        /// <summary>
        /// Order of checks: the ZENTANOR_UI_THEME environment override, then Revit's
        /// UIThemeManager, then the Windows app theme. If all are missing, light is chosen.
        /// </summary>
        private static bool DetectLightTheme()
        {
            // The override is compared without regard to case, and any value other than light or
            // dark is ignored.
            string forced = Environment.GetEnvironmentVariable("ZENTANOR_UI_THEME");
            if (string.Equals(forced, "light", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(forced, "dark", StringComparison.OrdinalIgnoreCase)) return false;

            try
            {
                Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < loaded.Length; i++)
                {
                    AssemblyName name = loaded[i].GetName();
                    if (name == null ||
                        !string.Equals(name.Name, "RevitAPIUI", StringComparison.OrdinalIgnoreCase))
                        continue;
                    Type themeType = loaded[i].GetType("Autodesk.Revit.UI.UIThemeManager", false);
                    PropertyInfo current = themeType == null
                        ? null : themeType.GetProperty("CurrentTheme", BindingFlags.Public | BindingFlags.Static);
                    object theme = current == null ? null : current.GetValue(null, null);
                    // Only the first RevitAPIUI assembly whose theme value is not null decides.
                    // Its enum name is compared with Light, so any other theme counts as dark.
                    if (theme != null) return string.Equals(theme.ToString(), "Light", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { }

            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", false))
                {
                    object value = key == null ? null : key.GetValue("AppsUseLightTheme");
                    // A registry value of 0 means dark. A missing key or value means light. A
                    // value that Convert.ToInt32 cannot read throws and lands in the catch below,
                    // which also picks light.
                    return value == null || Convert.ToInt32(value) != 0;
                }
            }
            catch { return true; }
        }

        private static void Set(System.Windows.FrameworkElement target, string key,
            System.Windows.Media.Color color)
        {
            // Replaces any existing resource under the key with a new brush, so calling Apply
            // again updates the theme.
            target.Resources[key] = new System.Windows.Media.SolidColorBrush(color);
        }

        private static System.Windows.Media.Color FromRgb(byte red, byte green, byte blue)
        {
            return System.Windows.Media.Color.FromRgb(red, green, blue);
        }
    }

    /// <summary>
    /// Holds a title and its rows. Each row is a string array, and rows are not required to have
    /// the same length.
    /// </summary>
    internal sealed class ScheduleTable
{
    internal string Title;
    internal readonly System.Collections.Generic.List<string[]> Rows =
        new System.Collections.Generic.List<string[]>();
}
/// <summary>
/// Wraps file-system calls in virtual methods, so a subclass can replace each of them.
/// </summary>
internal class ScheduleFileIo
{
    /// <summary>
    /// The N format gives 32 hexadecimal digits with no hyphens.
    /// </summary>
    internal virtual string Token() { return Guid.NewGuid().ToString("N"); }
    /// <summary>
    /// CreateNew throws if the file already exists, and FileShare.None blocks other opens until the
    /// stream is disposed.
    /// </summary>
    internal virtual System.IO.Stream OpenNew(string path)
    { return new System.IO.FileStream(path, System.IO.FileMode.CreateNew,
          System.IO.FileAccess.ReadWrite, System.IO.FileShare.None); }
    /// <summary>
    /// File.Move throws when the target already exists.
    /// </summary>
    internal virtual void Move(string source, string target)
    { System.IO.File.Move(source, target); }
    internal virtual void Delete(string path) { System.IO.File.Delete(path); }
}
}
