/*
 * Connects the update coordinator to the host and supplies its port. Start creates the coordinator
 * only on the beta channel, together with an external event handler. It also starts a ten-second
 * timer that calls Tick under Gate. OnIdling raises the external event while an item is pending,
 * and Execute then calls DrainOnApi in the API context. Stop tears these down. Event disposal is
 * deferred through retired until a handler is no longer executing. RuntimePort reads account state
 * and prepares tool or application updates. ToolPending then applies on the API thread, and
 * ApplicationPending downloads and installs on the worker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath;
using AC = Zalnetra.QuasaLin.AccessControl;

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    internal static class ZentanorSilentUpdateRuntime
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Requests whose events still need disposal. They are retried by Start, OnIdling and Stop.
        /// </summary>
        private static readonly List<ApplyRequest> retired = new List<ApplyRequest>();
        private static ZentanorSilentUpdateCoordinator coordinator;
        private static Timer timer;
        private static ApplyRequest request;

        internal static void Start()
        {
            lock (Gate)
            {
                DisposeRetired();
                // A second Start while running, or any channel other than beta, does nothing.
                if (coordinator != null || ZalnetraProductInfo.GetUpdateChannel() != "beta")
                {
                    return;
                }
                ZentanorSilentUpdateCoordinator port = new ZentanorSilentUpdateCoordinator(new RuntimePort());
                ApplyRequest applyRequest = new ApplyRequest(port);
                try
                {
                    // If event creation fails, the handler is marked stopping and retired, and the
                    // new coordinator is disposed. The failure becomes a diagnostic instead of an
                    // exception.
                    applyRequest.Event = ExternalEvent.Create(applyRequest);
                    coordinator = port;
                    request = applyRequest;
                    // The first call is immediate, then every ten seconds. Tick runs while Gate is
                    // held, so Start, Stop, Wake and OnIdling wait for it. Tick only starts the
                    // worker and does not wait for it.
                    timer = new Timer(_ => {
                        lock (Gate) if (coordinator != null) coordinator.Tick(DateTime.UtcNow);
                    }, null, TimeSpan.Zero, TimeSpan.FromSeconds(10));
                }
                catch (Exception exception)
                {
                    coordinator = null;
                    request = null;
                    applyRequest.Stopping = true;
                    retired.Add(applyRequest);
                    DisposeRetired();
                    port.Dispose();
                    ZentanorNativeRuntime.SetDiagnostic(new InvalidOperationException(
                        "Automatic update dispatcher could not start: " + exception.Message, exception));
                    return;
                }
            }
        }
        internal static void Wake()
        {
            lock (Gate) if (coordinator != null) coordinator.Wake(DateTime.UtcNow);
        }
        internal static void OnIdling()
        {
            lock (Gate)
            {
                DisposeRetired();
                // The event is raised only while an item waits; Queue ignores repeats until
                // Execute runs.
                if (request != null && coordinator != null && coordinator.HasPending) request.Queue();
            }
        }
        internal static void Stop()
        {
            lock (Gate)
            {
                if (timer != null) { timer.Dispose(); timer = null; }
                // Retired instead of disposed here, because its Execute may still be running.
                if (request != null) { request.Stopping = true; retired.Add(request); request = null; }
                if (coordinator != null) { coordinator.Dispose(); coordinator = null; }
                DisposeRetired();
            }
        }
        private static void DisposeRetired()
        {
            // Iterates backwards so RemoveAt does not shift the entries still to visit.
            for (int index = retired.Count - 1; index >= 0; index--)
            {
                ApplyRequest candidate = retired[index];
                // A handler in Execute keeps its event until a later cleanup pass.
                if (candidate.Executing) continue;
                try
                {
                    if (candidate.Event != null) candidate.Event.Dispose();
                    candidate.Event = null;
                    retired.RemoveAt(index);
                }
                catch (Exception exception)
                {
                    ZentanorNativeRuntime.SetDiagnostic(new InvalidOperationException(
                        "Automatic update dispatcher cleanup failed: " + exception.Message, exception));
                }
            }
        }

        private sealed class ApplyRequest : IExternalEventHandler
        {
            private readonly ZentanorSilentUpdateCoordinator owner;
            internal ExternalEvent Event;
            internal bool Executing;
            internal bool Stopping;
            /// <summary>
            /// Prevents raising the event again while a raise is outstanding.
            /// </summary>
            private bool queued;
            internal ApplyRequest(ZentanorSilentUpdateCoordinator value) { owner = value; }
            internal void Queue()
            {
                if (Stopping || queued || Executing || Event == null) return;
                queued = true;
                try
                {
                    ExternalEventRequest state = Event.Raise();
                    // Accepted or Pending means Execute will run and clear queued. Any other
                    // result clears queued at once so a later idle can try again.
                    if (state != ExternalEventRequest.Accepted && state != ExternalEventRequest.Pending) queued = false;
                }
                catch (Exception exception)
                {
                    queued = false;
                    ZentanorNativeRuntime.SetDiagnostic(new InvalidOperationException(
                        "Automatic update dispatch request failed: " + exception.Message, exception));
                }
            }
            public void Execute(Autodesk.Revit.UI.UIApplication application)
            {
                lock (Gate)
                {
                    queued = false;
                    // queued is cleared first so later idles can raise again. The handler then
                    // exits unless it is still the current request for the current coordinator.
                    if (Stopping || Executing || request != this || coordinator != owner) return;
                    Executing = true;
                }
                // Called outside Gate; DrainOnApi uses the coordinator's own lock.
                try { owner.DrainOnApi(DateTime.UtcNow); }
                catch (Exception exception)
                {
                    ZentanorNativeRuntime.SetDiagnostic(new InvalidOperationException(
                        "Automatic update dispatch failed: " + exception.Message, exception));
                }
                finally { lock (Gate) Executing = false; }
            }
            public string GetName() { return "ZENTANOR automatic tool update"; }
        }
        private sealed class RuntimePort : IZentanorSilentUpdatePort
        {
            /// <summary>
            /// Any change in these fields, including Revision, counts as a new binding and resets
            /// the coordinator's history. Signed out yields null, which keeps it idle.
            /// </summary>
            public string Binding()
            {
                ZalnetraUpdateService.RefreshToolUpdateAccount();
                AC.NativeAccessState state = AC.ZentanorAccountGate.Client.ReadState();
                return state == null || !state.SignedIn ? null :
                    state.AccountId + ":" + state.DeviceId + ":" + state.InstallationId + ":" + state.KeyThumbprint + ":" + state.Revision.ToString(CultureInfo.InvariantCulture);
            }
            public AC.NativeUpdateReleaseSession Read(string kind, CancellationToken cancel)
            {
                // Blocks on the async call; only the worker thread calls this.
                return AC.ZentanorAccountGate.Client.GetReleaseUpdateSessionAsync(
                    ZentanorNativeRuntime.ActiveRevitYear, kind, cancel).GetAwaiter().GetResult();
            }
            public IZentanorPendingSilentUpdate Prepare(AC.NativeUpdateReleaseSession session, CancellationToken cancel)
            {
                // Returns null when the offered catalog matches the installed one. It throws when
                // the catalog is not newer, and the coordinator reports that as deferred and backs
                // off.
                if (session.Offer.Kind == "tools")
                {
                    using (ZentanorToolUpdateStager stager = ZentanorNativeRuntime.CreateAccountReleaseToolUpdater(
                        new Uri("https://updates.example/"), session, true))
                    using (ZentanorToolUpdateOffer offered = ZalnetraUpdateService.CheckToolUpdateAvailability(stager, cancel))
                    {
                        if (ZentanorNativeRuntime.MatchesInstalledToolCatalog(offered))
                        {
                            return null;
                        }
                        bool newer;
                        ZentanorNativeRuntime.DescribeToolUpdate(offered, out newer);
                        if (!newer) throw new InvalidOperationException("An older or incompatible catalog cannot replace the current tools.");
                        // The stager and the checked offer are disposed when the using blocks end;
                        // ToolPending keeps the prepared offer.
                        ZentanorToolUpdateOffer prepared = stager.Stage(offered, cancel, null);
                        return new ToolPending(session, prepared);
                    }
                }
                ZentanorAccountApplicationUpdate update = new ZentanorAccountApplicationUpdate(AC.ZentanorAccountGate.Client, session, cancel);
                // Equal to the installed version means nothing to do. A version that is not newer
                // is refused, and the update object is disposed before the throw.
                if (update.Manifest.CompareToInstalled("0.20.155") == 0)
                {
                    update.Dispose();
                    return null;
                }
                if (!update.Manifest.IsNewerThan("0.20.155"))
                {
                    update.Dispose();
                    throw new InvalidOperationException("Automatic application downgrade is not allowed.");
                }
                return new ApplicationPending(update);
            }
            public void Report(AC.NativeUpdateReleaseSession session, string status, string code, CancellationToken cancel)
            {
                AC.ZentanorAccountGate.Client.ReportUpdateAsync(session, status, code, cancel).GetAwaiter().GetResult();
            }
        }
        private sealed class ToolPending : IZentanorPendingSilentUpdate
        {
            private ZentanorToolUpdateOffer staged;
            public AC.NativeUpdateReleaseSession Session { get; private set; }
            /// <summary>
            /// Always true, so the coordinator parks tool updates for DrainOnApi.
            /// </summary>
            public bool NeedsApi { get { return true; } }
            internal ToolPending(AC.NativeUpdateReleaseSession session, ZentanorToolUpdateOffer value)
            {
                Session = session; staged = value;
            }
            /// <summary>
            /// Validates the session before the item is parked.
            /// </summary>
            public void Refresh(CancellationToken cancel)
            {
                AC.ZentanorAccountGate.Client.ValidateReleaseUpdateSessionAsync(Session, true, cancel).GetAwaiter().GetResult();
            }
            public string Apply(CancellationToken cancel)
            {
                cancel.ThrowIfCancellationRequested();
                // The session is checked again at apply time, because up to 90 seconds may pass
                // after Refresh.
                AC.ZentanorAccountGate.Client.RequireReleaseUpdateSession(Session, true);
                string error;
                bool applied = ZentanorNativeRuntime.ApplyToolUpdate(staged, out error);
                if (applied && !ZentanorNativeRuntime.RestartRequired) ZalnetraUpdateService.BeginToolAvailabilityCheck(true);
                // "applied" needs all three: the apply succeeded, no restart is required, and the
                // installed catalog matches. Anything else is "deferred", which the coordinator
                // retries after five minutes.
                return applied && !ZentanorNativeRuntime.RestartRequired && ZentanorNativeRuntime.MatchesInstalledToolCatalog(staged) ?
                    "applied" : "deferred";
            }
            public void Dispose() { if (staged != null) { staged.Dispose(); staged = null; } }
        }
        private sealed class ApplicationPending : IZentanorPendingSilentUpdate
        {
            private readonly ZentanorAccountApplicationUpdate application;
            public AC.NativeUpdateReleaseSession Session { get { return application.Session; } }
            /// <summary>
            /// False, so Refresh and Apply both run on the worker thread.
            /// </summary>
            public bool NeedsApi { get { return false; } }
            internal ApplicationPending(ZentanorAccountApplicationUpdate value) { application = value; }
            public void Refresh(CancellationToken cancel) { AC.ZentanorAccountGate.Client.ValidateReleaseUpdateSessionAsync(Session, true, cancel).GetAwaiter().GetResult(); }
            public string Apply(CancellationToken cancel)
            {
                string root = ZentanorNativeRuntime.AutomaticUpdateWorkRoot;
                if (root == null) throw new InvalidOperationException("Application staging root is not initialized.");
                string receipt;
                // The lease on the parent directory is held across the checks, the download, the
                // install and the receipt write.
                using (ZentanorToolUpdateLease recoveryLease = ZentanorToolUpdateLease.Acquire(Path.GetDirectoryName(root)))
                {
                    ZentanorToolUpdateLease.RequireDirectory(Path.GetDirectoryName(root));
                    Directory.CreateDirectory(root); ZentanorToolUpdateLease.RequireDirectory(root);
                    // The receipt name comes from the package hash. A matching receipt means this
                    // package was already installed, so no download happens and "staged" is still
                    // returned.
                    receipt = Path.Combine(root,
                        "application-" + application.Manifest.Sha256 + ".staged");
                    string expectedText = application.Manifest.Version + "\n" + application.Manifest.Sha256;
                    if (File.Exists(receipt))
                    {
                        ZentanorNativeCatalogStore.RequireOrdinaryPath(root, receipt);
                        // A receipt over 256 bytes, or one whose text differs from version plus
                        // hash, is rejected.
                        if (new FileInfo(receipt).Length > 256L || File.ReadAllText(receipt) != expectedText)
                            throw new InvalidDataException("Application staging receipt differs.");
                    }
                    else
                    {
                        string msi = application.Download(root, cancel);
                        application.RunQuietly(msi, cancel);
                        // Written only after the installer returns, so a failed install leaves no
                        // receipt and the next poll repeats it. CreateNew refuses to overwrite an
                        // existing file.
                        using (FileStream output = new FileStream(receipt, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                        using (StreamWriter writer = new StreamWriter(output, new UTF8Encoding(false))) writer.Write(expectedText);
                    }
                    return "staged";
                }
            }
            /// <summary>
            /// Releases the prepared update, both after applying and when the item is dropped
            /// unused.
            /// </summary>
            public void Dispose() { application.Dispose(); }
        }
    }
}
