/*
 * Hosts the Revit session's signed module platform: startup builds paths, signing trust, a
 * migration checkpoint store and ribbon panels, then applies the installed catalog; later calls
 * reload it, stage and apply tool updates, and dispatch ribbon commands into the active modules.
 * All mutable state lives in static fields that callers touch under Gate, and the live catalog is
 * swapped only through the migrating controller, which drives the nested RuntimeTransitionPort to
 * preflight, activate, remove and lay out modules. Initialize must run before any other entry
 * point can succeed. Update staging and command dispatch call the account client, usually outside
 * Gate, and then re-check state under Gate before acting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Reflection;
using System.Security.AccessControl;
using System.Threading;
using System.Windows;
using Zalnetra.QuasaLin.AccessControl;
using Zalnetra.QuasaLin.Modules;
using Zalnetra.QuasaLin.ModuleHost.Migration;
using Zalnetra.QuasaLin.ModuleHost.Native;

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    /// <summary>
    /// Process-wide host for the ZENTANOR module platform: every mutable field below is read and written
    /// under Gate, and the three-phase initialization gate decides whether the session is usable,
    /// needs a retry on Reload, or requires a Revit restart.
    /// </summary>
    internal static class ZentanorNativeRuntime
    {
        /// <summary>
        /// Single monitor for every static field; C# locks are reentrant, so nested calls on the
        /// same thread (ApplyAndBind into SetGraphicStrength) do not deadlock.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Runs the prepare, commit and startup-reload phases passed in by InitializeModular, and
        /// its State decides whether Reload retries startup or a restart is needed.
        /// </summary>
        private static readonly ZentanorNativeInitializationGate initialization = new ZentanorNativeInitializationGate();
        /// <summary>
        /// Created lazily by RuntimeTransitionPort.SetAuthority the first time a catalog is
        /// applied, so it stays null until then.
        /// </summary>
        private static ZentanorModulePlatformBootstrap bootstrap;
        /// <summary>
        /// Shared with bootstrap as its catalog authority; it is repointed with Update or Clear as
        /// catalogs are applied or candidates are checked.
        /// </summary>
        private static ZentanorNativeCatalogAuthority authority;
        private static IZentanorModuleSigningTrustV1 signingTrust;
        private static ZentanorRevitHostServices services;
        private static ZentanorRevitRibbonComposer composer;
        /// <summary>
        /// The catalog the migration controller last reported as current; it is copied back after
        /// every Apply and drives ribbon, command and account lookups.
        /// </summary>
        private static ZentanorNativeCatalog currentCatalog;
        /// <summary>
        /// Null until a ribbon is first drawn, which makes the first theme refresh always redraw.
        /// </summary>
        private static bool? appliedRibbonLightTheme;
        /// <summary>
        /// Zero until a startup commit phase succeeds.
        /// </summary>
        private static int revitYear;
        private static string channel;
        private static string catalogPath;
        private static string packageRoot;
        private static ZentanorMigratingCatalogController migration;
        private static IZentanorMigrationCheckpointStore checkpointStore;
        private static ZentanorMigrationSnapshotAdapter snapshotAdapter;
        /// <summary>
        /// Kept so Reload can repeat a failed startup with the original arguments.
        /// </summary>
        private static UIControlledApplication startupApplication;
        private static string startupAssemblyPath;

        /// <summary>
        /// Holds the message of the last failure, or null after a successful reload or apply.
        /// </summary>
        public static string LastDiagnostic { get; private set; }
        /// <summary>
        /// Null until startup commits; compared against the requested channel before staging
        /// updates.
        /// </summary>
        internal static string ActiveToolChannel
        {
            get { lock (Gate) { return channel; } }
        }
        /// <summary>
        /// Formats the current catalog's issue time with the invariant culture as a dotted year,
        /// month, day and hour-minute-second stamp, or returns null when no catalog is loaded.
        /// </summary>
        internal static string InstalledToolsVersion
        {
            get
            {
                lock (Gate)
                {
                    return currentCatalog == null ? null :
                        currentCatalog.IssuedUtc.ToString("yyyy.MM.dd.HHmmss", CultureInfo.InvariantCulture);
                }
            }
        }
        /// <summary>
        /// True when the initialization gate reached its restart state or the migration controller
        /// has demanded one; many entry points refuse work while this holds.
        /// </summary>
        public static bool RestartRequired
        {
            get
            {
                return initialization.State == ZentanorNativeInitializationState.RestartRequired ||
                    (migration != null && migration.RestartRequired);
            }
        }

        /// <summary>
        /// Stores the startup arguments before running the phases so a failed attempt can be
        /// retried by Reload; exceptions from the gate propagate to the caller.
        /// </summary>
        public static void Initialize(UIControlledApplication application, string assemblyPath)
        {
            if (application == null) { throw new ArgumentNullException("application"); }
            lock (Gate)
            {
                startupApplication = application;
                startupAssemblyPath = assemblyPath;
                InitializeModular(application, assemblyPath);
            }
        }

        /// <summary>
        /// Returns false with detail set when a restart is needed or a repeated startup throws;
        /// otherwise it re-applies the catalog through ReloadUnderLock.
        /// </summary>
        public static bool Reload(out string detail)
        {
            lock (Gate)
            {
                if (RestartRequired)
                {
                    detail = "ZENTANOR initialization or catalog state requires a Revit restart.";
                    LastDiagnostic = detail;
                    return false;
                }

                // A startup that has not reached Ready is run again first, using the saved
                // application and assembly path.
                if (initialization.State != ZentanorNativeInitializationState.Ready &&
                    startupApplication != null)
                {
                    try
                    {
                        InitializeModular(startupApplication, startupAssemblyPath);
                    }
                    catch (Exception error)
                    {
                        detail = error.Message;
                        LastDiagnostic = detail;
                        return false;
                    }
                }

                // Runs even right after a retried startup, whose own final phase has already
                // reloaded once.
                return ReloadUnderLock(out detail);
            }
        }

        /// <summary>
        /// Builds an update stager for the requested channel. For Review it first asks the account
        /// for a reviewed release session, then for a trial session; both account calls run before
        /// Gate is taken, cancellation propagates, and any other failure there is ignored so the
        /// plain stager is used.
        /// </summary>
        internal static ZentanorToolUpdateStager CreateToolUpdater(
            Uri allowedOrigin, string requestedChannel, CancellationToken cancellation)
        {
            var account = ZentanorAccountGate.Client;
            NativeAccessState trialState = null;
            // Only the Review channel consults release or trial sessions; other channels go
            // straight to the plain stager.
            if (requestedChannel == "Review")
            {
                NativeUpdateReleaseSession releaseSession = null;
                try
                {
                    releaseSession = account.GetReleaseUpdateSessionAsync(
                        ActiveRevitYear, "tools", cancellation).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException) { throw; }
                catch { }
                // A release offer takes priority and is handed to CreateAccountReleaseToolUpdater
                // as a manual, non-automatic request.
                if (releaseSession != null && releaseSession.Offer != null)
                {
                    return CreateAccountReleaseToolUpdater(allowedOrigin, releaseSession, false);
                }
                try
                {
                    trialState = account.GetTrialUpdateSessionAsync(cancellation).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException) { throw; }
                catch { }
            }
            lock (Gate)
            {
                // State is re-checked under Gate because startup or shutdown may have changed it
                // while the account calls ran.
                if (services == null || migration == null || signingTrust == null)
                {
                    throw new InvalidOperationException("ZENTANOR tools are not initialized. Repair the ZENTANOR installation first.");
                }
                // The channel is fixed for the session, so an update for another channel is
                // refused until Revit restarts with it.
                if (requestedChannel != channel)
                {
                    throw new InvalidOperationException("The requested tool channel differs from the active session. Change the channel, then restart Revit before updating its tools.");
                }
                if (RestartRequired)
                {
                    throw new InvalidOperationException("Restart Revit before applying another tool update.");
                }
                // The trial path wires a token-bound transport, a validity window and download
                // redirection into the stager.
                if (trialState != null)
                {
                    var boundTrial = trialState;
                    var trialOrigin = new Uri("https://downloads.toolhost.example/");
                    // Transport authenticated with the trial token; it is disposed here only if
                    // the stager constructor throws.
                    var transport = new Zalnetra.QuasaLin.ToolTransport.ZentanorToolHttpsTransport(
                        trialOrigin, TimeSpan.FromMinutes(5d), boundTrial.Token);
                    // Stopwatch timestamp of the last successful trial validation; zero means it
                    // has not been validated yet, and Interlocked keeps reads and writes whole
                    // across threads.
                    long verified = 0;
                    string disposition;
                    // The disposition string carries a Base64 SHA-256 of the token, not the token
                    // itself.
                    using (var digest = System.Security.Cryptography.SHA256.Create())
                    {
                        disposition = "trial:" + Convert.ToBase64String(
                            digest.ComputeHash(System.Text.Encoding.UTF8.GetBytes(boundTrial.Token)));
                    }
                    // Re-validates the trial session with the account service and stamps the time
                    // of that success.
                    Action<CancellationToken> validate = cancel =>
                    {
                        account.ValidateTrialUpdateSessionAsync(boundTrial, cancel).GetAwaiter().GetResult();
                        Interlocked.Exchange(ref verified, Stopwatch.GetTimestamp());
                    };
                    // Guard run before installing: it needs a live trial session and a validation
                    // less than 120 seconds old. With a frequency of 10,000,000 ticks per second,
                    // a gap of 1,300,000,000 ticks is 130 seconds and throws.
                    Action beforeInstall = () =>
                    {
                        account.RequireTrialUpdateSession(boundTrial);
                        var at = Interlocked.Read(ref verified);
                        if (at == 0 || (Stopwatch.GetTimestamp() - at) / (double)Stopwatch.Frequency > 120d)
                        {
                            throw new InvalidOperationException("The staged experimental update expired. Check for updates again.");
                        }
                    };
                    // Every artifact is fetched through the trial transport by prefixing the
                    // requested path with the trial route on the trial origin, after checking the
                    // session is still held.
                    ZentanorArtifactDownload download = (source, target, maximum, length, hash, cancel) =>
                    {
                        account.RequireTrialUpdateSession(boundTrial);
                        transport.Download(
                            new Uri(trialOrigin, "v1/native/trial" + source.AbsolutePath),
                            target, maximum, length, hash, cancel);
                    };
                    // Fallback fetch straight from the allowed origin with a fresh transport that
                    // is disposed after each download.
                    ZentanorArtifactDownload fallbackDownload = (source, target, maximum, length, hash, cancel) =>
                    {
                        using (var shortTransport = new Zalnetra.QuasaLin.ToolTransport.ZentanorToolHttpsTransport(
                            allowedOrigin, TimeSpan.FromMinutes(5d)))
                        {
                            shortTransport.Download(source, target, maximum, length, hash, cancel);
                        }
                    };
                    try
                    {
                        return new ZentanorToolUpdateStager(allowedOrigin, catalogPath, packageRoot,
                            channel, revitYear, signingTrust,
                            new ZentanorRevitHostAssemblyTrust(), download, null, disposition, validate,
                            beforeInstall, transport, fallbackDownload);
                    }
                    catch { transport.Dispose(); throw; }
                }
                // Non-trial path: a stager with default download behaviour and no session checks.
                return new ZentanorToolUpdateStager(allowedOrigin, catalogPath, packageRoot,
                    channel, revitYear, signingTrust, new ZentanorRevitHostAssemblyTrust());
            }
        }

        /// <summary>
        /// Wraps the certificate-file trust so it is combined with whatever permanent-activation
        /// check the account client reports at call time.
        /// </summary>
        private static IZentanorModuleSigningTrustV1 CreateSigningTrust(string path)
        {
            IZentanorModuleSigningTrustV1 trust = new ZentanorWindowsCertificateTrust(path);
            return new ZentanorPermanentOfficeCatalogTrust(trust, () =>
                ZentanorAccountGate.Client.HasPermanentOfficeActivation());
        }

        /// <summary>
        /// Re-applies the catalog chosen by CaptureCandidate through the migration controller while
        /// holding the update lease on the catalog folder, and returns true only when the
        /// controller applied it and capture did not fail. Every failure is turned into detail and
        /// LastDiagnostic rather than thrown.
        /// </summary>
        private static bool ReloadUnderLock(out string detail)
        {
            detail = string.Empty;
            try
            {
                if (services == null)
                {
                    throw new InvalidOperationException("ZENTANOR module platform is not initialized.");
                }
                // Signing trust is rebuilt from the certificate file if Shutdown or an earlier
                // failure left it null.
                if (signingTrust == null)
                {
                    signingTrust = CreateSigningTrust(Path.Combine(ZentanorNativePaths.Root(revitYear), "trusted-certificates.v2.txt"));
                }
                if (migration == null)
                {
                    throw new InvalidOperationException("ZENTANOR catalog migration is not initialized.");
                }
                if (RestartRequired)
                {
                    detail = "Restart Revit before applying another catalog.";
                    LastDiagnostic = detail;
                    return false;
                }
                // The lease on the catalog directory is held for the whole capture and apply, and
                // released on every exit.
                using (var updateLease = ZentanorToolUpdateLease.Acquire(Path.GetDirectoryName(catalogPath)))
                {
                    ZentanorMigrationSignedSnapshot candidate = null;
                    string captureFailure = null;
                    // The operation time comes from the signing trust rather than the clock alone,
                    // and the same value is used for capture and apply.
                    DateTime operationTime = ZentanorPermanentOfficeCatalogTrust.InstalledOperationTime(
                        signingTrust, DateTime.UtcNow);
                    // A capture failure is remembered instead of aborting, so Apply still runs
                    // with a null candidate and the message is prefixed to its detail.
                    try
                    {
                        candidate = CaptureCandidate(operationTime);
                    }
                    catch (Exception error)
                    {
                        captureFailure = error.Message;
                    }
                    // The fresh transition port lets the controller drive activation, removal and
                    // ribbon layout during this apply.
                    var result = migration.Apply(candidate, operationTime, new RuntimeTransitionPort());
                    // Copied even when the apply fails, because the controller may have settled on
                    // a different catalog, such as the rollback.
                    currentCatalog = migration.CurrentCatalog;
                    detail = result.Detail;
                    if (captureFailure != null)
                    {
                        detail = "Candidate input was not applied: " + captureFailure + " " + detail;
                    }
                    // Success clears the diagnostic; a partial result where the apply went through
                    // but the capture failed still records the detail and returns false.
                    LastDiagnostic = result.Applied && captureFailure == null ? null : detail;
                    return result.Applied && captureFailure == null;
                }
            }
            catch (Exception error)
            {
                detail = error.Message;
                LastDiagnostic = detail;
                return false;
            }
        }

        /// <summary>
        /// Builds a stager bound to a reviewed release session. The session must hold a tools
        /// offer, is required by the account before Gate is taken, and is checked again before
        /// install and before each download.
        /// </summary>
        internal static ZentanorToolUpdateStager CreateAccountReleaseToolUpdater(
            Uri approvedOrigin, NativeUpdateReleaseSession session, bool automatic)
        {
            if (session == null || session.Offer == null || session.Offer.Kind != "tools")
            {
                throw new ArgumentException("No tool release selected.");
            }
            var account = ZentanorAccountGate.Client;
            account.RequireReleaseUpdateSession(session, automatic);
            Action<CancellationToken> validate = null;
            Action before = null;
            lock (Gate)
            {
                // The offer must match this session's Revit year, and reviewed releases are only
                // accepted on the Review channel.
                if (services == null || migration == null || signingTrust == null ||
                    revitYear != session.Offer.Year || channel != "Review")
                {
                    throw new InvalidOperationException("This session is not compatible with the reviewed update release.");
                }
                if (RestartRequired)
                {
                    throw new InvalidOperationException("The installed foundation must activate on a later normal Revit startup.");
                }
                var origin = new Uri("https://downloads.toolhost.example/");
                // Transport bound to the session token and the offer's release id; it is disposed
                // here only if the stager constructor throws.
                var transport = new Zalnetra.QuasaLin.ToolTransport.ZentanorToolHttpsTransport(
                    origin, TimeSpan.FromMinutes(5d), session.Binding.Token, session.Offer.ReleaseId);
                string disposition;
                // The disposition joins the offer digest with a Base64 SHA-256 of the token and
                // the invariant-formatted revision separated by a newline, so a new binding
                // revision yields a different disposition.
                using (var digest = System.Security.Cryptography.SHA256.Create())
                {
                    disposition = "release:" + session.Offer.Digest + ":" +
                        Convert.ToBase64String(digest.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
                            session.Binding.Token + "\n" + session.Binding.Revision.ToString(
                                CultureInfo.InvariantCulture))));
                }
                // Path of this year's catalog envelope; with year 2024 it reads
                // "/tools/v1/Review/Revit2024/catalog-v6.envelope".
                string pinnedPointer = "/tools/v1/Review/Revit" + revitYear.ToString(CultureInfo.InvariantCulture) + "/catalog-v6.envelope";
                validate = cancel => account.ValidateReleaseUpdateSessionAsync(session, automatic, cancel).GetAwaiter().GetResult();
                before = () => account.RequireReleaseUpdateSession(session, automatic);
                ZentanorArtifactDownload download = (source, destination, maximum, length, hash, cancel) =>
                {
                    account.RequireReleaseUpdateBinding(session);
                    // Only the pinned catalog envelope is checked against the offer's metadata
                    // hash; every other artifact keeps the hash the stager asked for.
                    string expected = source.AbsolutePath == pinnedPointer ?
                        session.Offer.MetadataSha256 : hash;
                    transport.Download(new Uri(origin, "v1/native/releases/" + session.Offer.ReleaseId + source.AbsolutePath),
                        destination, maximum, length, expected, cancel);
                };
                try
                {
                    return new ZentanorToolUpdateStager(approvedOrigin, catalogPath, packageRoot, channel,
                        revitYear, signingTrust, new ZentanorRevitHostAssemblyTrust(), download,
                        null, disposition, validate, before, transport, null);
                }
                catch { transport.Dispose(); throw; }
            }
        }

        /// <summary>
        /// Manual entry point: disposes the staged offer when done and disallows Publish provider
        /// preparation, so a changed provider is refused instead of prepared.
        /// </summary>
        internal static bool ApplyToolUpdate(ZentanorToolUpdateOffer staged, out string detail)
        {
            bool pending;
            bool ignoredPublishActivationFailure;
            using (staged)
            {
                return ApplyToolUpdate(staged, out detail, out pending,
                    out ignoredPublishActivationFailure, false);
            }
        }

        /// <summary>
        /// Applies a staged update through the migration controller. A changed Publish provider
        /// must be prepared first, which can report pending and return false so the caller retries
        /// later. On success, cleanup of old tools runs, and its failures only add to detail; any
        /// other exception cancels the prepared Publish provider and returns false.
        /// </summary>
        internal static bool ApplyToolUpdate(ZentanorToolUpdateOffer staged, out string detail,
            out bool pending, out bool publishActivationFailed,
            bool allowPublishPreparation = true)
        {
            pending = false;
            publishActivationFailed = false;
            lock (Gate)
            {
                // Needs a staged offer and a completed startup; the snapshot adapter is what turns
                // the offer into a migration snapshot.
                if (staged == null || services == null || migration == null || snapshotAdapter == null)
                {
                    detail = "No verified tool update is ready.";
                    return false;
                }
                if (RestartRequired)
                {
                    detail = "Restart Revit before applying another tool update.";
                    return false;
                }
                try
                {
                    // The staged offer must still hold the update lease for this catalog directory
                    // before anything changes.
                    staged.RequireUpdateLease(Path.GetDirectoryName(catalogPath));
                    DateTime now = DateTime.UtcNow;
                    foreach (ZentanorNativeModuleEntry entry in staged.Catalog.Modules)
                    {
                        // The Publish exporter module is the only entry that needs a signed
                        // preparation step before switching.
                        if (entry.ModuleId == "pdc-revit-exporter")
                        {
                            var current = currentCatalog == null ? null :
                                currentCatalog.Modules.Find(item => item.ModuleId == "pdc-revit-exporter");
                            // Without preparation allowed, an unchanged provider (same release,
                            // manifest hash and signing key) is skipped, and any other difference
                            // refuses the whole update.
                            if (!allowPublishPreparation)
                            {
                                if (current != null && current.Release == entry.Release &&
                                    current.ManifestSha256 == entry.ManifestSha256 &&
                                    current.SigningKeyId == entry.SigningKeyId)
                                {
                                    continue;
                                }
                                detail = "Managed Publish requires the manual Tools update to verify provider readiness.";
                                return false;
                            }
                            // The authority is pointed at the staged catalog so PrepareToolsSigned
                            // checks the new manifest against it; this call can also create
                            // bootstrap if it does not exist yet.
                            var candidateTransition = new RuntimeTransitionPort();
                            candidateTransition.SetAuthority(staged.Catalog);
                            bool prepared;
                            try
                            {
                                prepared = bootstrap.PrepareToolsSigned(entry.ManifestPath, now, services);
                            }
                            finally
                            {
                                // Authority goes back to the current catalog, or is cleared when
                                // none is loaded, whether preparation succeeded or threw.
                                if (currentCatalog == null) { candidateTransition.ClearAuthority(); }
                                else { candidateTransition.SetAuthority(currentCatalog); }
                            }
                            // Not prepared yet means verification is still running, which is
                            // reported as pending, not failure.
                            if (!prepared)
                            {
                                pending = true;
                                detail = "Verifying the signed Publish provider before switching tools.";
                                return false;
                            }
                        }
                    }
                    // The rollback point is the checkpoint's replay snapshot, or a fresh capture
                    // of the installed state when the checkpoint has none.
                    ZentanorMigrationSignedSnapshot rollback = checkpointStore.Read(now).ReplaySnapshot;
                    if (rollback == null)
                    {
                        rollback = CaptureCandidate(now);
                    }
                    ZentanorMigrationSignedSnapshot remote = snapshotAdapter.CaptureRemote(
                        staged.Payload, staged.Envelope, rollback, now);
                    var transition = new RuntimeTransitionPort();
                    // The port records whether activating the Publish provider was the failure,
                    // and that flag is copied to the caller.
                    ZentanorMigrationReloadResult result = migration.Apply(remote, now, transition);
                    publishActivationFailed = transition.PublishActivationFailed;
                    currentCatalog = migration.CurrentCatalog;
                    detail = result.Detail;
                    // Cleanup runs only after an apply that needs no restart, and is given the new
                    // current, staged and freshly loaded installed catalogs.
                    if (result.Applied && !result.RestartRequired)
                    {
                        try
                        {
                            var installedCatalog = ZentanorNativeCatalogStore.LoadInstalled(
                                catalogPath, packageRoot, channel, revitYear, signingTrust, now);
                            var cleanup = new ZentanorInstalledToolCleanup(
                                Path.GetDirectoryName(catalogPath), packageRoot, revitYear, null);
                            var outcome = cleanup.Clean(staged.UpdateLease, new[] {
                                currentCatalog, staged.Catalog, installedCatalog });
                            // The cleanup summary and each deferred item are appended on separate
                            // lines after the controller's detail.
                            detail += Environment.NewLine + outcome.Summary();
                            foreach (string item in outcome.Deferred)
                            {
                                detail += Environment.NewLine + item;
                            }
                        }
                        catch (Exception cleanError)
                        {
                            detail += Environment.NewLine + "Old tool cleanup deferred: " + cleanError.Message;
                        }
                    }
                    // Returns the controller's verdict; cleanup problems never turn a successful
                    // apply into a failure.
                    LastDiagnostic = result.Applied ? null : detail;
                    return result.Applied;
                }
                catch (Exception error)
                {
                    // Any thrown failure releases a Publish provider preparation that may have
                    // started for this offer.
                    CancelPreparedToolsPublish(staged);
                    detail = error.Message;
                    LastDiagnostic = detail;
                    return false;
                }
            }
        }

        /// <summary>
        /// Cancels signed preparation for every Publish exporter entry in the staged catalog; it
        /// does nothing when there is no offer or bootstrap.
        /// </summary>
        internal static void CancelPreparedToolsPublish(ZentanorToolUpdateOffer staged)
        {
            lock (Gate)
            {
                if (staged == null || bootstrap == null) { return; }
                foreach (ZentanorNativeModuleEntry entry in staged.Catalog.Modules)
                {
                    if (entry.ModuleId == "pdc-revit-exporter")
                    {
                        bootstrap.CancelToolsSigned(entry.ManifestPath);
                    }
                }
            }
        }

        /// <summary>
        /// Refused before the platform exists or while a restart is required; otherwise the
        /// bootstrap reports readiness of the model-sync command.
        /// </summary>
        internal static ZentanorCommandReadiness ManagedPublishReadiness()
        {
            lock (Gate)
            {
                return bootstrap == null || RestartRequired ? ZentanorCommandReadiness.Refused :
                    bootstrap.GetCommandReadiness("pdc-model-sync");
            }
        }

        /// <summary>
        /// Produces a line-by-line summary of what applying the offer would change, and sets
        /// changed. An offer older than the current catalog is reported as retained; otherwise the
        /// offer is captured and verified as a snapshot and compared with the installed modules by
        /// id.
        /// </summary>
        internal static string DescribeToolUpdate(ZentanorToolUpdateOffer offer, out bool changed)
        {
            lock (Gate)
            {
                if (offer == null) { throw new ArgumentNullException("offer"); }
                // Only a strictly older issue time short-circuits; an equal time still goes
                // through the full comparison.
                if (currentCatalog != null && offer.Catalog.IssuedUtc < currentCatalog.IssuedUtc)
                {
                    changed = false;
                    return "The published catalog is older than the installed generation. Installed tools were retained.";
                }
                ZentanorMigrationSignedSnapshot rollback = checkpointStore == null ? null :
                    checkpointStore.Read(DateTime.UtcNow).ReplaySnapshot;
                var candidate = snapshotAdapter.Verify(
                    snapshotAdapter.CaptureRemote(offer.Payload, offer.Envelope, rollback, DateTime.UtcNow),
                    DateTime.UtcNow);
                var changes = new List<string>();
                changed = false;
                // Ordinal map of installed entries; whatever is left after matching the candidate
                // has been removed.
                var installed = new Dictionary<string, ZentanorNativeModuleEntry>(StringComparer.Ordinal);
                if (currentCatalog != null)
                {
                    foreach (var entry in currentCatalog.Modules) { installed[entry.ModuleId] = entry; }
                }
                // Example: installed A (release r1) and B, candidate A with a new manifest hash at
                // r2 plus C at r1, gives "Update: A r1 -> r2", "Add: C r1", then "Remove: B".
                foreach (var entry in candidate.Modules)
                {
                    ZentanorNativeModuleEntry previous;
                    if (!installed.TryGetValue(entry.ModuleId, out previous))
                    {
                        changes.Add("Add: " + entry.ModuleId + " " + entry.Release);
                        changed = true;
                    }
                    else if (previous.ManifestSha256 != entry.ManifestSha256)
                    {
                        changes.Add("Update: " + entry.ModuleId + " " + previous.Release + " -> " + entry.Release);
                        changed = true;
                    }
                    // Matched or added ids are dropped, so the map ends up holding only modules
                    // absent from the candidate.
                    installed.Remove(entry.ModuleId);
                }
                foreach (var removed in installed.Values)
                {
                    changes.Add("Remove: " + removed.ModuleId);
                    changed = true;
                }
                // Even with identical modules, a different catalog hash (for example a ribbon-only
                // change) still marks the offer as changed.
                if (rollback != null)
                {
                    string currentHash;
                    using (var digest = System.Security.Cryptography.SHA256.Create())
                    {
                        // Uppercase hex without separators, as BitConverter prints it once the
                        // dashes are removed.
                        currentHash = BitConverter.ToString(digest.ComputeHash(
                            rollback.NativePayload)).Replace("-", "");
                    }
                    if (currentHash != offer.Catalog.CatalogSha256) { changed = true; }
                }
                // With no module lines, one summary line says whether the signed catalog differs
                // or matches.
                if (changes.Count == 0)
                {
                    changes.Add(changed ? "Signed catalog or ribbon update." : "Installed tools match the signed catalog.");
                }
                return string.Join(Environment.NewLine, changes.ToArray());
            }
        }

        /// <summary>
        /// Maps a ribbon slot to a command id under Gate, then dispatches outside the lock; an
        /// unassigned slot cancels without running anything.
        /// </summary>
        public static Result Dispatch(string panel, int index, ExternalCommandData data, ref string message, ElementSet elements)
        {
            string commandId;
            lock (Gate)
            {
                if (composer == null || !composer.TryGetCommand(panel, index, out commandId))
                {
                    message = "This ZENTANOR slot is not assigned.";
                    return Result.Cancelled;
                }
            }
            return DispatchCommand(commandId, data, ref message, elements);
        }
        /// <summary>
        /// Runs a catalog command, either an external command listed in the current catalog or a
        /// module entry type resolved by the bootstrap. The module and its account are found under
        /// Gate, authorization runs outside it, then a second locked pass checks that the
        /// assignment has not changed before taking a busy lease or dispatch handle, which is
        /// released in finally after execution.
        /// </summary>
        public static Result DispatchCommand(string commandId, ExternalCommandData data, ref string message, ElementSet elements)
        {
            try
            {
                if (RestartRequired)
                {
                    message = "ZENTANOR catalog state requires a Revit restart; commands are disabled.";
                    return Result.Cancelled;
                }
                ZentanorCommandRoute route = null;
                ZentanorExternalCommandEntry external = null;
                string moduleId;
                string accountId;
                lock (Gate)
                {
                    // External commands listed in the current catalog win over module routes with
                    // the same id.
                    var preflight = FindExternalCommand(currentCatalog, commandId);
                    if (preflight == null && bootstrap == null)
                    {
                        message = "The signed ZENTANOR module catalog is unavailable.";
                        return Result.Cancelled;
                    }
                    // A module route that cannot be resolved throws here and ends as Result.Failed
                    // through the outer catch.
                    moduleId = preflight == null ? bootstrap.ResolveCommand(commandId).ModuleId : preflight.ModuleId;
                    accountId = AccountForModule(moduleId);
                }
                // An account id of "-" skips authorization; a refused authorization cancels
                // without a message.
                if (accountId != "-" && !ZentanorAccountGate.Authorize(accountId)) { return Result.Cancelled; }
                IZentanorBusyLeaseV1 externalBusy = null;
                ZentanorCommandDispatch dispatch = null;
                try
                {
                    // Everything resolved before authorization is checked again, since the catalog
                    // may have been swapped in between.
                    lock (Gate)
                    {
                        // A changed account mapping aborts so that authorization always matches
                        // the account now assigned.
                        if (AccountForModule(moduleId) != accountId)
                        {
                            throw new InvalidOperationException("The tool account assignment changed. Open it again.");
                        }
                        ZentanorExternalCommandEntry candidate = FindExternalCommand(currentCatalog, commandId);
                        if (candidate != null)
                        {
                            if (candidate.ModuleId != moduleId)
                            {
                                throw new InvalidOperationException("The tool assignment changed. Open it again.");
                            }
                            if (services == null)
                            {
                                message = "The ZENTANOR command host is unavailable.";
                                return Result.Cancelled;
                            }
                            // The busy lease marks the module as running an external command, and
                            // PreflightRibbon checks outstanding leases before a catalog swap.
                            externalBusy = services.AcquireBusyLease(candidate.ModuleId, "external-command:" + candidate.CommandId);
                            if (externalBusy == null)
                            {
                                throw new InvalidOperationException("The host did not issue an external command busy lease.");
                            }
                            external = candidate;
                        }
                        else
                        {
                            if (bootstrap == null)
                            {
                                message = "The signed ZENTANOR module catalog is unavailable.";
                                return Result.Cancelled;
                            }
                            route = bootstrap.ResolveCommand(commandId);
                            if (route.ModuleId != moduleId)
                            {
                                throw new InvalidOperationException("The tool assignment changed. Open it again.");
                            }
                            // Publish exporter commands run only when the provider's readiness is
                            // Ready, with a separate message while it is still pending.
                            if (route.ModuleId == "pdc-revit-exporter")
                            {
                                var readiness = bootstrap.GetCommandReadiness(commandId);
                                if (readiness != ZentanorCommandReadiness.Ready)
                                {
                                    message = readiness == ZentanorCommandReadiness.Pending ?
                                        "PDC Publish is verifying the active provider. Try again when verification completes." :
                                        "The active PDC Publish provider was not verified.";
                                    return Result.Cancelled;
                                }
                            }
                            // The dispatch handle from BeginDispatch is held until the command
                            // returns.
                            dispatch = bootstrap.BeginDispatch(route);
                        }
                    }
                    // Both kinds of command execute outside Gate, so a long command does not block
                    // other callers.
                    if (external != null)
                    {
                        return ZentanorExternalCommandDispatcher.Execute(external, data, ref message, elements);
                    }
                    // The entry type is loaded by exact, case-sensitive name and a missing type
                    // throws; the instance is made with its public parameterless constructor.
                    var type = route.ModuleAssembly.GetType(route.EntryType, true, false);
                    var command = Activator.CreateInstance(type) as IExternalCommand;
                    if (command == null)
                    {
                        throw new InvalidDataException("The active module command does not implement the Revit command contract.");
                    }
                    return command.Execute(data, ref message, elements);
                }
                finally
                {
                    // Handles are released whether the command returned, failed or threw.
                    if (dispatch != null) { dispatch.Dispose(); }
                    if (externalBusy != null) { externalBusy.Dispose(); }
                }
            }
            catch (TargetInvocationException error)
            {
                // A constructor that throws inside Activator arrives wrapped, so the inner message
                // is reported.
                message = (error.InnerException ?? error).Message;
                return Result.Failed;
            }
            catch (Exception error)
            {
                message = error.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Uses the first catalog entry for the module that has a non-null account id, and falls
        /// back to the module id itself when there is none or no catalog; callers hold Gate.
        /// </summary>
        private static string AccountForModule(string moduleId)
        {
            if (currentCatalog != null)
            {
                foreach (var module in currentCatalog.Modules)
                {
                    if (module.ModuleId == moduleId && module.AccountId != null) { return module.AccountId; }
                }
            }
            return moduleId;
        }

        /// <summary>
        /// Sets the Graphic Properties tool's static enum Strength property through reflection. The
        /// choice ids for low and high map to Low and High, and anything else maps to Medium; it is
        /// skipped while a restart is required, with no bootstrap, or for an empty choice.
        /// </summary>
        public static void SetGraphicStrength(string choiceId)
        {
            lock (Gate)
            {
                if (RestartRequired)
                {
                    return;
                }
                // Also runs during ribbon apply through ApplyAndBind, where Gate is already held
                // on this thread.
                if (bootstrap == null || string.IsNullOrEmpty(choiceId)) { return; }
                try
                {
                    var route = bootstrap.ResolveCommand("graphic-properties-load");
                    var type = route.ModuleAssembly.GetType("ZENTANOR.Tools.GraphicProperties.GraphicPropertiesSession", true, false);
                    var property = type.GetProperty("Strength",
                        BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    if (property == null || !property.CanWrite || !property.PropertyType.IsEnum)
                    {
                        throw new InvalidDataException("Graphic Properties strength contract is unavailable.");
                    }
                    // Enum.Parse is case-sensitive here, so the enum must define these exact
                    // names.
                    string value = choiceId == "GraphicStrengthLow" ? "Low" :
                        choiceId == "GraphicStrengthHigh" ? "High" : "Medium";
                    property.SetValue(null, Enum.Parse(property.PropertyType, value, false), null);
                }
                catch (KeyNotFoundException) { }
            }
        }
        /// <summary>
        /// True for a catalog external command, or for any id the bootstrap can resolve; a resolve
        /// that throws KeyNotFoundException or InvalidOperationException counts as unavailable.
        /// </summary>
        public static bool IsCommandAvailable(string commandId)
        {
            lock (Gate)
            {
                if (RestartRequired)
                {
                    return false;
                }
                if (string.IsNullOrEmpty(commandId))
                {
                    return false;
                }
                // The external command lookup needs no bootstrap, so it is checked first.
                if (FindExternalCommand(currentCatalog, commandId) != null) { return true; }
                if (bootstrap == null)
                {
                    return false;
                }
                try
                {
                    bootstrap.ResolveCommand(commandId);
                    return true;
                }
                catch (KeyNotFoundException)
                {
                    return false;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Redraws ribbon images only when the theme has changed since the last apply or refresh;
        /// it is also hooked to Revit's ThemeChanged event during startup.
        /// </summary>
        public static void RefreshRibbonTheme()
        {
            lock (Gate)
            {
                if (composer == null || currentCatalog == null)
                {
                    return;
                }
                bool light = Rocks.ArrayFamilyByPath.ZalnetraUi.IsLightTheme;
                if (appliedRibbonLightTheme == light)
                {
                    return;
                }
                composer.RefreshImages(currentCatalog.Ribbon, new ZentanorNativeRibbonResources(currentCatalog), light);
                appliedRibbonLightTheme = light;
            }
        }

        /// <summary>
        /// Resets the initialization gate and drops migration state first, then disposes the
        /// bootstrap and clears the rest of the state, so a later Initialize starts from scratch.
        /// </summary>
        public static void Shutdown()
        {
            lock (Gate)
            {
                initialization.Reset();
                startupApplication = null;
                startupAssemblyPath = null;
                migration = null;
                checkpointStore = null;
                snapshotAdapter = null;
            }

            // The bootstrap is disposed before its reference and the objects it was built from are
            // cleared.
            lock (Gate)
            {
                if (bootstrap != null)
                {
                    bootstrap.Dispose();
                }
                bootstrap = null;
                authority = null;
                signingTrust = null;
                services = null;
                composer = null;
                currentCatalog = null;
                appliedRibbonLightTheme = null;
                LastDiagnostic = null;
            }
        }

        /// <summary>
        /// Replaces the diagnostic with the error's message, or clears it for null.
        /// </summary>
        public static void SetDiagnostic(Exception error)
        {
            lock (Gate)
            {
                LastDiagnostic = error == null ? null : error.Message;
            }
        }

        /// <summary>
        /// Linear search by exact command id; returns null for a missing catalog, missing list or
        /// empty id.
        /// </summary>
        private static ZentanorExternalCommandEntry FindExternalCommand(ZentanorNativeCatalog catalog, string commandId)
        {
            if (catalog == null || catalog.ExternalCommands == null || string.IsNullOrEmpty(commandId)) { return null; }
            foreach (var command in catalog.ExternalCommands)
            {
                if (command.CommandId == commandId) { return command; }
            }
            return null;
        }

        /// <summary>
        /// Runs startup in three gate phases. The prepare phase resolves year, channel, paths,
        /// trust, checkpoint store and controller into locals; the commit phase creates ribbon
        /// panels and publishes everything to the static fields; the final phase reloads the
        /// catalog and throws if that fails. Fields are assigned only in the commit phase, so a
        /// prepare failure leaves earlier state untouched.
        /// </summary>
        private static void InitializeModular(UIControlledApplication application, string assemblyPath)
        {
            int preparedYear = 0;
            string preparedChannel = null;
            string preparedCatalogPath = null;
            string preparedPackageRoot = null;
            IZentanorModuleSigningTrustV1 preparedTrust = null;
            IZentanorMigrationCheckpointStore preparedStore = null;
            ZentanorMigrationSnapshotAdapter preparedAdapter = null;
            ZentanorMigratingCatalogController preparedController = null;

            initialization.Run(() =>
            {
                // NumberStyles.None accepts digits only, so a sign, spaces or decimals mark the
                // version as unsupported.
                if (!Int32.TryParse(application.ControlledApplication.VersionNumber,
                        NumberStyles.None, CultureInfo.InvariantCulture, out preparedYear)
                    || !ZentanorRuntimeCompatibility.IsSupportedRevitYear(preparedYear))
                {
                    throw new InvalidOperationException("Unsupported Revit version.");
                }
                var versionRoot = ZentanorNativePaths.Root(preparedYear);
                preparedChannel = ZentanorNativePaths.Channel(versionRoot);
                preparedCatalogPath = Path.Combine(versionRoot, preparedChannel, "native.catalog.v1.txt");
                preparedPackageRoot = Path.Combine(versionRoot, preparedChannel, "packages");
                preparedTrust = CreateSigningTrust(
                    Path.Combine(versionRoot, "trusted-certificates.v2.txt"));
                // The checkpoint folder sits under the channel folder, so each year and channel
                // keeps its own migration history.
                var checkpointPath = Path.Combine(versionRoot, preparedChannel, "checkpoint");
                EnsurePrivateCheckpointDirectory(checkpointPath);
                // The checkpoint file is protected with current-user DPAPI, using a purpose string
                // that includes channel and year.
                preparedStore = new ZentanorWindowsMigrationCheckpointStore(checkpointPath, "catalog.bin",
                    "ZENTANOR:catalog-migration:v1:" + preparedChannel + ":" + preparedYear,
                    new ZentanorCurrentUserDpapiProtector());
                preparedAdapter = new ZentanorMigrationSnapshotAdapter(preparedCatalogPath,
                    preparedPackageRoot, preparedChannel, preparedYear, preparedTrust);
                preparedController = new ZentanorMigratingCatalogController(
                    new ZentanorMigrationCheckpointCoordinator<ZentanorNativeCatalog>(preparedStore,
                        preparedAdapter));
            }, () =>
            {
                // Empty panels are expected on a fresh session; items already present mean another
                // host registered into the same tab.
                var preparedZentanorPanel = GetOrCreatePanel(application, "ZENTANOR", "Tools");
                var preparedExperimentalPanel = GetOrCreatePanel(application, "ZENTANOR", "Experimental");
                if (preparedZentanorPanel.GetItems().Count != 0 ||
                    preparedExperimentalPanel.GetItems().Count != 0)
                {
                    throw new InvalidOperationException("Another ZENTANOR ribbon host is active. Restart Revit after correcting the duplicate registration.");
                }
                // An extra integration panel exists only for the Review channel in Revit 2024.
                var preparedDevelopmentPanel = preparedYear == 2024 && preparedChannel == "Review" ?
                    GetOrCreatePanel(application, "ZENTANOR", "Integration") : null;
                var preparedCustomPanels = ZentanorCustomToolFoundation.Register(application);
                var preparedComposer = new ZentanorRevitRibbonComposer(preparedZentanorPanel, preparedExperimentalPanel, assemblyPath, preparedCustomPanels, preparedDevelopmentPanel);
                var preparedServices = new ZentanorRevitHostServices(application, preparedZentanorPanel, preparedExperimentalPanel, preparedComposer, preparedYear);
                application.RegisterContextMenu("ZENTANOR", new ZentanorGraphicPropertiesContextMenuCreator(assemblyPath));
                // Theme changes redraw ribbon images through RefreshRibbonTheme.
                application.ThemeChanged += delegate { RefreshRibbonTheme(); };
                // Shared state is published in one step once every prepared object exists.
                revitYear = preparedYear;
                channel = preparedChannel;
                catalogPath = preparedCatalogPath;
                packageRoot = preparedPackageRoot;
                signingTrust = preparedTrust;
                checkpointStore = preparedStore;
                snapshotAdapter = preparedAdapter;
                migration = preparedController;
                composer = preparedComposer;
                services = preparedServices;
            }, () =>
            {
                // The startup reload's failure detail is carried into the thrown message so the
                // gate records the phase as failed.
                string detail;
                if (!ReloadUnderLock(out detail))
                {
                    throw new InvalidOperationException("ZENTANOR catalog startup failed: " + detail);
                }
            });
        }

        /// <summary>
        /// Picks the catalog source for a reload. An environment variable path wins; otherwise an
        /// existing checkpoint replay keeps its selector (re-reading its legacy path for an
        /// override); otherwise a per-user LiveRibbon ribbon.catalog.xml for this year is used if
        /// present, else native catalog only.
        /// </summary>
        private static ZentanorMigrationSignedSnapshot CaptureCandidate(DateTime utcNow)
        {
            var view = checkpointStore.Read(utcNow);
            // The environment path is captured without checking that the file exists; the adapter
            // decides what happens if it is missing.
            var explicitPath = Environment.GetEnvironmentVariable("ZALNETRA_RIBBON_CATALOG_PATH");
            if (!string.IsNullOrWhiteSpace(explicitPath))
            {
                return snapshotAdapter.Capture(ZentanorMigrationSelector.ExplicitOverride, explicitPath, utcNow);
            }
            // A recorded replay snapshot pins the source, so later reloads do not switch between
            // override and native.
            if (view.ReplaySnapshot != null)
            {
                if (view.ReplaySnapshot.Selector == ZentanorMigrationSelector.ExplicitOverride)
                {
                    return snapshotAdapter.Capture(ZentanorMigrationSelector.ExplicitOverride, view.ReplaySnapshot.LegacySourcePath, utcNow);
                }
                return snapshotAdapter.Capture(ZentanorMigrationSelector.NativeOnly, null, utcNow);
            }
            // The folder name depends on the channel: Review uses "beta" and every other channel
            // uses "stable".
            var candidatePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZALNETRA", "ZENTANOR", "LiveRibbon", revitYear.ToString(CultureInfo.InvariantCulture),
                channel == "Review" ? "beta" : "stable", "ribbon.catalog.xml");
            // The file's existence is checked twice, so it can change between the two checks.
            var selector = File.Exists(candidatePath) ? ZentanorMigrationSelector.ExplicitOverride : ZentanorMigrationSelector.NativeOnly;
            return snapshotAdapter.Capture(selector, File.Exists(candidatePath) ? candidatePath : null, utcNow);
        }

        /// <summary>
        /// Creates the checkpoint folder and replaces its access list so only the current user
        /// holds full control.
        /// </summary>
        private static void EnsurePrivateCheckpointDirectory(string path)
        {
            Directory.CreateDirectory(path);
            // A reparse point such as a junction or symbolic link is refused before any access
            // rules are written.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Checkpoint directory is unsafe.");
            }
            var owner = System.Security.Principal.WindowsIdentity.GetCurrent().User;
            var acl = new DirectorySecurity();
            acl.SetOwner(owner);
            // Protecting the list without keeping inherited rules removes every inherited entry
            // from the parent folder.
            acl.SetAccessRuleProtection(true, false);
            // The single rule is inherited by subfolders and files, so checkpoint files created
            // later get the same owner-only access.
            acl.AddAccessRule(new FileSystemAccessRule(owner, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(path, acl);
        }

        /// <summary>
        /// Any exception from creating the tab is ignored, so an existing tab is reused; a panel
        /// with the same name is returned instead of being created again.
        /// </summary>
        private static RibbonPanel GetOrCreatePanel(UIControlledApplication application, string tab, string panel)
        {
            try { application.CreateRibbonTab(tab); } catch { }
            foreach (var existing in application.GetRibbonPanels(tab))
            {
                if (existing.Name == panel) { return existing; }
            }
            return application.CreateRibbonPanel(tab, panel);
        }

        /// <summary>
        /// Port that the migration controller calls during Apply to preflight, checkpoint,
        /// activate, remove and lay out modules against the runtime's static state. It keeps one
        /// open bootstrap transaction and records whether the Publish provider failed activation.
        /// </summary>
        private sealed class RuntimeTransitionPort : IZentanorNativeCatalogTransitionPort
        {
            /// <summary>
            /// Set by BeginCheckpoint and cleared by commit or rollback, so a second commit or
            /// rollback does nothing.
            /// </summary>
            private ZentanorModulePlatformBootstrap.CatalogTransaction transaction;
            /// <summary>
            /// Reflects only the most recent activation failure, because each failing Activate
            /// overwrites it.
            /// </summary>
            internal bool PublishActivationFailed { get; private set; }

            /// <summary>
            /// Lazily builds the authority and then the bootstrap, whose installed-module trust
            /// combines the signing trust with the authority, and finally points the authority at
            /// this catalog.
            /// </summary>
            public void SetAuthority(ZentanorNativeCatalog catalog)
            {
                // A newly built authority still gets Update below, with the same catalog.
                if (authority == null) { authority = new ZentanorNativeCatalogAuthority(catalog); }
                if (bootstrap == null)
                {
                    bootstrap = new ZentanorModulePlatformBootstrap(services, packageRoot, channel,
                        new ZentanorInstalledModuleSigningTrust(signingTrust, authority), authority, new ZentanorRevitHostAssemblyTrust());
                }
                authority.Update(catalog);
            }

            /// <summary>
            /// Used after candidate preparation when no current catalog exists.
            /// </summary>
            public void ClearAuthority() { authority.Clear(); }

            /// <summary>
            /// Checks a catalog before switching: no module has outstanding leases that the change
            /// would disturb, and the ribbon validates through a preflight wrapper around the
            /// composer.
            /// </summary>
            public void PreflightRibbon(ZentanorNativeCatalog catalog)
            {
                ZentanorExternalCommandTransition.EnsureIdle(currentCatalog, catalog, services.GetOutstandingLeaseCount);
                composer.Prepare(catalog.Ribbon);
                new ZentanorRibbonSurface().ValidateAndApply(catalog.Ribbon, new ZentanorRibbonPreflightComposer(composer),
                    new ZentanorNativeRibbonResources(catalog), Rocks.ArrayFamilyByPath.ZalnetraUi.IsLightTheme);
            }

            /// <summary>
            /// A null result passes; any result other than NoChange fails the transition.
            /// </summary>
            public void PreflightActivate(ZentanorNativeModuleEntry entry)
            {
                var result = bootstrap.PreflightSigned(entry.ManifestPath, DateTime.UtcNow);
                if (result != null && result.Outcome != ZentanorModuleActivationOutcome.NoChange)
                {
                    Fail("preflight", entry.ModuleId, result);
                }
            }

            /// <summary>
            /// Same rule for removal: only NoChange or null lets the module leave.
            /// </summary>
            public void PreflightRemove(string moduleId)
            {
                var result = bootstrap.CheckDeactivateGate(moduleId);
                if (result != null && result.Outcome != ZentanorModuleActivationOutcome.NoChange)
                {
                    Fail("removal preflight", moduleId, result);
                }
            }

            /// <summary>
            /// Opens a bootstrap transaction over the listed modules, which later commit or
            /// rollback settles.
            /// </summary>
            public void BeginCheckpoint(string[] moduleIds) { transaction = bootstrap.BeginCatalogTransaction(moduleIds); }
            public void CommitCheckpoint()
            {
                var active = transaction;
                if (active != null) { active.Commit(); transaction = null; }
            }
            public void RollbackCheckpoint()
            {
                var active = transaction;
                if (active != null) { active.Rollback(); transaction = null; }
            }

            /// <summary>
            /// Activated and NoChange are accepted; any other outcome throws through Fail.
            /// </summary>
            public void Activate(ZentanorNativeModuleEntry entry)
            {
                try
                {
                    var result = bootstrap.ActivateSigned(entry.ManifestPath, DateTime.UtcNow);
                    if (result.Outcome != ZentanorModuleActivationOutcome.Activated &&
                        result.Outcome != ZentanorModuleActivationOutcome.NoChange)
                    {
                        Fail("activation", entry.ModuleId, result);
                    }
                }
                catch
                {
                    // Set for every exception, including the one Fail throws, and true only when
                    // the failing module is the Publish exporter.
                    PublishActivationFailed = entry.ModuleId == "pdc-revit-exporter";
                    throw;
                }
            }
            /// <summary>
            /// Deactivate results are judged the same way as activation, accepting Activated or
            /// NoChange.
            /// </summary>
            public void Remove(string moduleId)
            {
                var result = bootstrap.Deactivate(moduleId);
                if (result.Outcome != ZentanorModuleActivationOutcome.Activated &&
                    result.Outcome != ZentanorModuleActivationOutcome.NoChange)
                {
                    Fail("removal", moduleId, result);
                }
            }
            public void ApplyRibbon(ZentanorNativeCatalog catalog) { ApplyAndBind(catalog); }
            /// <summary>
            /// A null catalog means there is nothing to restore, so the ribbon surface is cleared.
            /// </summary>
            public void RestoreRibbon(ZentanorNativeCatalog catalog)
            {
                if (catalog == null) { composer.ClearSurface(); return; }
                ApplyAndBind(catalog);
            }

            /// <summary>
            /// Lays out the ribbon for a catalog, restores the graphic strength from the composer's
            /// current choice, records the theme used and binds lifecycle controls to the
            /// bootstrap.
            /// </summary>
            private static void ApplyAndBind(ZentanorNativeCatalog catalog)
            {
                composer.Prepare(catalog.Ribbon);
                // SetGraphicStrength takes Gate again, which the caller already holds on this
                // thread.
                ZentanorNativeRuntime.SetGraphicStrength(composer.GetChoice("ZENTANOR_GraphicProperties_Strength"));
                bool lightTheme = Rocks.ArrayFamilyByPath.ZalnetraUi.IsLightTheme;
                new ZentanorRibbonSurface().ValidateAndApply(catalog.Ribbon, composer,
                    new ZentanorNativeRibbonResources(catalog), lightTheme);
                // Recording the theme lets RefreshRibbonTheme skip redraws until Revit's theme
                // actually changes.
                appliedRibbonLightTheme = lightTheme;
                // Controls are looked up by command id (null when absent), checked against the
                // bootstrap's view of module, release and entry type, then bound to it.
                ZentanorNativeRibbonBinding.BindLifecycleControls(catalog, commandId =>
                {
                    object control;
                    return composer.TryGetControl(commandId, out control) ? control : null;
                }, (moduleId, release, commandId, entryType) =>
                    bootstrap.ValidateRibbonCommand(moduleId, release, commandId, entryType),
                (commandId, control) => bootstrap.BindRibbonControl(commandId, control));
            }
            /// <summary>
            /// Message shape: "Module X failed activation: Outcome. Detail".
            /// </summary>
            private static void Fail(string action, string id, ZentanorModuleActivationResult result)
            {
                throw new InvalidOperationException("Module " + id + " failed " + action + ": " + result.Outcome + ". " + result.Detail);
            }
        }
        /// <summary>
        /// Zero until startup commits.
        /// </summary>
        internal static int ActiveRevitYear { get { lock (Gate) { return revitYear; } } }
        /// <summary>
        /// An automatic-updates folder next to the catalog file, or null before startup.
        /// </summary>
        internal static string AutomaticUpdateWorkRoot
        { get { lock (Gate) { return catalogPath == null ? null : Path.Combine(Path.GetDirectoryName(catalogPath), "automatic-updates"); } } }
        /// <summary>
        /// True only when the offer's catalog hash equals the current catalog's; false when either
        /// one is missing.
        /// </summary>
        internal static bool MatchesInstalledToolCatalog(ZentanorToolUpdateOffer offer)
        { lock (Gate) { return offer != null && currentCatalog != null && currentCatalog.CatalogSha256 == offer.Catalog.CatalogSha256; } }
    }
}
