/*
 * Manages the lifecycle of pluggable Revit modules. It validates a candidate's descriptor and
 * commands, starts the first instance, and swaps releases. A swap exports the old module's state,
 * stops it, imports the state into the new instance and starts it, and rolls back to the old
 * instance if that fails. One lock, `gate`, guards all shared tables: active modules, command
 * routes, quarantined ids and instances. The `transitionActive` flag makes other lifecycle calls
 * and command resolution back off while a swap, deactivation, shutdown, checkpoint capture or
 * restore is running. Command routes carry a generation number, so a route cached before a swap is
 * refused afterwards. Catalog work follows a fixed order: BeginCatalogCheckpoint, then any number
 * of Activate calls, then exactly one of CommitCatalogCheckpoint or RestoreCatalogCheckpoint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.ModuleHost
{
    public sealed class ZentanorModuleLifecycleHost
    {
        /// <summary>
        /// Compiled once and shared by every instance. RequireId applies it after the null,
        /// whitespace and length checks.
        /// </summary>
        private static readonly Regex IdPattern = new Regex(
            "^[a-z][a-z0-9]*(?:[.-][a-z0-9]+)*$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Host services are fixed at construction. Every module Start receives this same object,
        /// and the lifecycle also uses it for reports, busy leases, outstanding-lease counts and
        /// the optional session-object transition service.
        /// </summary>
        private readonly IZentanorModuleHostV1 services;
        /// <summary>
        /// Single monitor for all mutable state below. Monitor locks are re-entrant, so Deactivate
        /// can call CheckDeactivateGate, and BeginDispatch can call GetCommandReadiness, while
        /// already holding it.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Module id to running module, compared ordinally. An id appears here only while its
        /// instance has started successfully and its commands are routed.
        /// </summary>
        private readonly Dictionary<string, ActiveModule> active =
            new Dictionary<string, ActiveModule>(StringComparer.Ordinal);
        /// <summary>
        /// Command id to route, compared ordinally. Each route records the owning module id and the
        /// generation of the ActiveModule that added it; readiness and dispatch compare that
        /// generation against the current entry in `active`.
        /// </summary>
        private readonly Dictionary<string, ZentanorCommandRoute> commands =
            new Dictionary<string, ZentanorCommandRoute>(StringComparer.Ordinal);
        /// <summary>
        /// Module ids refused by every later activation, gate and dispatch call. Nothing in this
        /// class removes an id, so quarantine lasts for the life of this host object.
        /// </summary>
        private readonly HashSet<string> quarantined =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Instances whose stop or cleanup failed. They are kept only so Shutdown can make one more
        /// stop attempt on them.
        /// </summary>
        private readonly List<IZentanorModuleV1> quarantinedInstances = new List<IZentanorModuleV1>();
        /// <summary>
        /// Set only while the lock is held and always cleared in a finally block. Because the lock
        /// is re-entrant, the flag, not the lock, is what blocks nested lifecycle calls on the same
        /// thread.
        /// </summary>
        private bool transitionActive;
        /// <summary>
        /// The one open catalog checkpoint, or null. It stays set between BeginCatalogCheckpoint
        /// and Commit/Restore, even though transitionActive is false in that window.
        /// </summary>
        private CatalogCheckpoint catalogCheckpoint;
        /// <summary>
        /// Incremented before each use, so the first ActiveModule gets generation 1. Every start,
        /// upgrade or restore gets a fresh value, which makes older cached routes fail the
        /// generation comparison.
        /// </summary>
        private long nextGeneration;

        public ZentanorModuleLifecycleHost(IZentanorModuleHostV1 services)
        {
            if (services == null) throw new ArgumentNullException("services");
            try
            {
                // A bad Revit year or runtime family surfaces as an ArgumentException on
                // `services`, with the original exception kept as the inner one.
                ZentanorRuntimeCompatibility.Validate(services.RevitYear, services.RuntimeFamily);
            }
            catch (ArgumentException error)
            {
                throw new ArgumentException(
                    "The host Revit/runtime mapping is invalid.", "services", error);
            }

            // The object registry and its fenced mutation gate are one unit.
            // Accept neither an identity-only host nor a mismatched transition
            // instance, which would leave object mutation without its barrier.
            Object identityService = services.GetService("zentanor.session-object-identity.v1", 1);
            Object transitionService = services.GetService("zentanor.session-object-transition.v1", 1);
            // Accepted combinations are both services absent, or both present as the same object
            // implementing both interfaces. Identity alone, a transition object of the wrong type,
            // or two different objects are rejected, and so is transition without identity.
            if (identityService != null)
            {
                if (!(identityService is IZentanorSessionObjectIdentityV1) ||
                    !(transitionService is IZentanorSessionObjectTransitionV1) ||
                    !Object.ReferenceEquals(identityService, transitionService))
                {
                    throw new ArgumentException(
                        "Session object identity and transition must be supplied by the same registry instance.",
                        "services");
                }
            }
            else if (transitionService != null)
            {
                throw new ArgumentException(
                    "Session object transition cannot be registered without session object identity.",
                    "services");
            }

            // Assigned only after every check passes, so a throwing constructor leaves no partly
            // configured host.
            this.services = services;
        }

        /// <summary>
        /// Returns a result for business outcomes, but an invalid descriptor or command list throws
        /// InvalidDataException out of Validate. The finally block still clears transitionActive in
        /// that case. Order matters: validate, then quarantine, then command ownership, then choose
        /// first start, no change, or replace.
        /// </summary>
        public ZentanorModuleActivationResult Activate(IZentanorModuleV1 candidate)
        {
            if (candidate == null) throw new ArgumentNullException("candidate");

            // The flag check and set happen under the lock, so a second caller, or a re-entrant
            // call from a module callback on this thread, gets Rejected instead of interleaving
            // with this transition.
            lock (gate)
            {
                if (transitionActive)
                {
                    return Result(ZentanorModuleActivationOutcome.Rejected, null, null,
                        "A module lifecycle transition is already running.");
                }

                transitionActive = true;
                try
                {
                    ValidatedModule module = Validate(candidate);
                    string moduleId = module.Descriptor.ModuleId;
                    // Checked after validation because the id comes from the validated descriptor
                    // copy, not from the candidate object.
                    if (quarantined.Contains(moduleId))
                    {
                        return Result(ZentanorModuleActivationOutcome.Quarantined, moduleId,
                            null, "The module is quarantined until Revit restarts.");
                    }

                    // Conflicts are detected before any module is stopped. A command owned by
                    // another module id rejects the candidate while the current module keeps
                    // running.
                    try { EnsureCommandsAvailable(moduleId, module.Commands); }
                    catch (InvalidDataException error)
                    {
                        return Result(ZentanorModuleActivationOutcome.Rejected, moduleId,
                            null, error.Message);
                    }

                    // Dispatches on the current state: no active entry starts the candidate fresh,
                    // an identical identity is a no-op, and anything else goes through the guarded
                    // replace path.
                    ActiveModule previous;
                    if (!active.TryGetValue(moduleId, out previous))
                        return ActivateFirst(module);
                    // Identity is module id, release and assembly identity. A rebuilt assembly
                    // with the same release but a different full name therefore counts as a change
                    // and is replaced.
                    if (SameIdentity(previous.Descriptor, module.Descriptor))
                    {
                        return Result(ZentanorModuleActivationOutcome.NoChange, moduleId,
                            previous.Descriptor.Release,
                            "The same module identity is already active.");
                    }
                    return Replace(previous, module);
                }
                finally
                {
                    transitionActive = false;
                }
            }
        }


        /// <summary>
        /// Read-only status query. Quarantine wins over everything, an active module reports
        /// NoChange with its release and an empty detail, and an unknown id reports Rejected. The
        /// id is validated before the lock, so a malformed id throws InvalidDataException.
        /// </summary>
        public ZentanorModuleActivationResult GetActive(string moduleId)
        {
            RequireId(moduleId, "module id");
            lock (gate)
            {
                if (quarantined.Contains(moduleId))
                    return Result(ZentanorModuleActivationOutcome.Quarantined, moduleId, null,
                        "The module is quarantined until Revit restarts.");

                ActiveModule module;
                return active.TryGetValue(moduleId, out module)
                    ? Result(ZentanorModuleActivationOutcome.NoChange, moduleId,
                        module.Descriptor.Release, string.Empty)
                    : Result(ZentanorModuleActivationOutcome.Rejected, moduleId, null,
                        "The module is not active.");
            }
        }

        /// <summary>
        /// Strict lookup for callers that need a route now. It throws during any transition rather
        /// than return a route that may be about to be removed, and throws KeyNotFoundException
        /// when no active module owns the id.
        /// </summary>
        public ZentanorCommandRoute ResolveCommand(string commandId)
        {
            RequireId(commandId, "command id");
            lock (gate)
            {
                ZentanorCommandRoute route;
                if (transitionActive)
                    throw new InvalidOperationException(
                        "Commands cannot be resolved during a module lifecycle transition.");
                if (!commands.TryGetValue(commandId, out route))
                    throw new KeyNotFoundException("No active module owns command " + commandId + ".");
                return route;
            }
        }

        /// <summary>
        /// Never throws for a missing or stale route; it returns Refused instead. Pending during a
        /// transition lets callers wait rather than fail.
        /// </summary>
        public ZentanorCommandReadiness GetCommandReadiness(string commandId)
        {
            lock (gate)
            {
                if (transitionActive) return ZentanorCommandReadiness.Pending;
                ZentanorCommandRoute route;
                ActiveModule module;
                // The route must still belong to the module entry currently active under its
                // module id, with the same generation. A route left from an earlier generation is
                // Refused.
                if (!commands.TryGetValue(commandId, out route) ||
                    !active.TryGetValue(route.ModuleId, out module) ||
                    module.Generation != route.Generation)
                    return ZentanorCommandReadiness.Refused;
                // The readiness interface is optional. A module without it is Ready as soon as its
                // route is current; one with it reports whatever its CommandReadiness property
                // returns.
                IZentanorModuleCommandReadinessV1 providerReadiness =
                    module.Instance as IZentanorModuleCommandReadinessV1;
                return providerReadiness == null
                    ? ZentanorCommandReadiness.Ready
                    : providerReadiness.CommandReadiness;
            }
        }

        /// <summary>
        /// Carries ResolveCommand's validation and exceptions unchanged, including the transition
        /// and unknown-command throws.
        /// </summary>
        public string ResolveCommandEntryType(string commandId)
        {
            return ResolveCommand(commandId).EntryType;
        }

        /// <summary>
        /// Only a blank command id is checked here, not the id pattern. A module that does not
        /// implement the ribbon binding interface makes the call a silent no-op after the route
        /// checks pass.
        /// </summary>
        public void BindRibbonControl(string commandId, Object control)
        {
            if (string.IsNullOrWhiteSpace(commandId))
                throw new ArgumentException("A command id is required.", "commandId");
            lock (gate)
            {
                ZentanorCommandRoute route;
                if (!commands.TryGetValue(commandId, out route))
                    throw new KeyNotFoundException("No active module owns command " + commandId + ".");
                ActiveModule module;
                if (!active.TryGetValue(route.ModuleId, out module) ||
                    module.Generation != route.Generation)
                    throw new InvalidOperationException("The command route is stale.");
                IZentanorRibbonControlBindingV1 binding =
                    module.Instance as IZentanorRibbonControlBindingV1;
                // Called while holding `gate`, so the module's binding code runs under the host
                // lock.
                if (binding != null)
                    binding.BindRibbonControl(commandId, control);
            }
        }

        /// <summary>
        /// A null return means the load may proceed: either the module is not active, or its
        /// release differs and it is idle with no outstanding leases. Non-null results explain why
        /// not. The release must be three dotted numbers, e.g. "2.1.0".
        /// </summary>
        public ZentanorModuleActivationResult CheckLoadGate(string moduleId, string release)
        {
            lock (gate)
            {
                // Invalid input is turned into a Rejected result here instead of propagating,
                // unlike GetActive or Activate.
                try { RequireId(moduleId, "module id"); ValidateVersion(release, 3, "release"); }
                catch (InvalidDataException)
                {
                    return Result(ZentanorModuleActivationOutcome.Rejected, moduleId,
                        null, "Candidate identity is invalid.");
                }
                if (transitionActive)
                {
                    return Result(ZentanorModuleActivationOutcome.Rejected, moduleId, null,
                        "A module lifecycle transition is already running.");
                }
                if (quarantined.Contains(moduleId))
                {
                    return Result(ZentanorModuleActivationOutcome.Quarantined, moduleId, null,
                        "The module is quarantined until Revit restarts.");
                }

                // This local shadows the field, which is why the lookup spells out `this.active`.
                ActiveModule active;
                if (!this.active.TryGetValue(moduleId, out active)) return null;
                // Only the release string is compared. Module id is already equal, and unlike
                // Activate's SameIdentity, assembly identity is not checked.
                if (active.Descriptor.Release == release)
                {
                    return Result(ZentanorModuleActivationOutcome.NoChange, moduleId,
                        release, "The same module release is already active.");
                }

                ZentanorModuleActivity preflight;
                // GetActivity is called directly rather than through SafeActivity, so a throwing
                // module yields Rejected with its message instead of DeferredBusy.
                try { preflight = active.Instance.GetActivity(); }
                catch (Exception error)
                {
                    return Result(ZentanorModuleActivationOutcome.Rejected, moduleId,
                        active.Descriptor.Release, error.Message);
                }
                // A null activity, a busy or pending flag, or any outstanding host lease defers.
                // Example: an idle module with one lease still counted gives DeferredBusy with the
                // module's own detail text.
                if (preflight == null || preflight.IsBusy || preflight.HasPendingWork ||
                    services.GetOutstandingLeaseCount(moduleId) != 0)
                {
                    return Result(ZentanorModuleActivationOutcome.DeferredBusy, moduleId,
                        active.Descriptor.Release,
                        preflight == null ? "Module activity is unavailable." : preflight.Detail);
                }
                // Reaching here means the active module is idle, has no leases, and runs a
                // different release.
                return null;
            }
        }

        /// <summary>
        /// Revalidates a route the caller cached earlier and, if everything still matches, hands
        /// back a dispatch holding a host busy lease for the command.
        /// </summary>
        public ZentanorCommandDispatch BeginDispatch(ZentanorCommandRoute cachedRoute)
        {
            if (cachedRoute == null) throw new ArgumentNullException("cachedRoute");
            lock (gate)
            {
                if (transitionActive)
                {
                    throw new InvalidOperationException(
                        "Commands cannot execute during a module lifecycle transition.");
                }
                if (quarantined.Contains(cachedRoute.ModuleId))
                    throw new InvalidOperationException("The command module is quarantined until Revit restarts.");

                ZentanorCommandRoute current;
                // Every route field must match the current table entry: generation, the Assembly
                // object by reference, assembly identity and entry type. Any swap or restore
                // produces a new generation, so a route cached before it fails here.
                if (!commands.TryGetValue(cachedRoute.CommandId, out current) ||
                    current.Generation != cachedRoute.Generation ||
                    !object.ReferenceEquals(current.ModuleAssembly, cachedRoute.ModuleAssembly) ||
                    !string.Equals(current.AssemblyIdentity, cachedRoute.AssemblyIdentity, StringComparison.Ordinal) ||
                    !string.Equals(current.EntryType, cachedRoute.EntryType, StringComparison.Ordinal))
                    throw new InvalidOperationException("The cached command route is stale.");

                // Re-enters the lock. This stays consistent because transitionActive was already
                // checked false above and no other thread can change state meanwhile.
                switch (GetCommandReadiness(current.CommandId))
                {
                    case ZentanorCommandReadiness.Ready:
                    {
                        // The lease is tagged "command:" plus the command id. A null lease throws,
                        // so no dispatch exists without one.
                        IZentanorBusyLeaseV1 lease = services.AcquireBusyLease(
                            current.ModuleId, "command:" + current.CommandId);
                        if (lease == null) throw new InvalidOperationException("The host did not issue a command busy lease.");
                        return new ZentanorCommandDispatch(current, lease);
                    }
                    case ZentanorCommandReadiness.Pending:
                        throw new InvalidOperationException("The active command is waiting for provider verification.");
                    default:
                        throw new InvalidOperationException("The active command provider is unavailable.");
                }
            }
        }

        /// <summary>
        /// A module that is not active reports Idle. An active one goes through SafeActivity, so a
        /// throwing or null-returning module reads as busy with pending work.
        /// </summary>
        public ZentanorModuleActivity GetActivity(string moduleId)
        {
            RequireId(moduleId, "module id");
            lock (gate)
            {
                ActiveModule module;
                return !active.TryGetValue(moduleId, out module)
                    ? ZentanorModuleActivity.Idle
                    : SafeActivity(module.Instance);
            }
        }

        /// <summary>
        /// Null means deactivation may proceed. The checks run in a fixed order: transition,
        /// quarantine, inactive (NoChange), activity and leases (DeferredBusy), then the module's
        /// own stop decision. Deactivate depends on each of these preconditions.
        /// </summary>
        public ZentanorModuleActivationResult CheckDeactivateGate(string moduleId)
        {
            RequireId(moduleId, "module id");
            lock (gate)
            {
                if (transitionActive)
                    return Result(ZentanorModuleActivationOutcome.Rejected, moduleId, null,
                        "A module lifecycle transition is already running.");
                if (quarantined.Contains(moduleId))
                {
                    return Result(ZentanorModuleActivationOutcome.Quarantined, moduleId, null,
                        "The module is quarantined until Revit restarts.");
                }
                ActiveModule module;
                if (!active.TryGetValue(moduleId, out module))
                    return Result(ZentanorModuleActivationOutcome.NoChange, moduleId, null,
                        "The module is already inactive.");
                // The host lease count and the module's own flags are independent, and either one
                // alone defers the deactivation.
                ZentanorModuleActivity activity = SafeActivity(module.Instance);
                if (activity.IsBusy || activity.HasPendingWork ||
                    services.GetOutstandingLeaseCount(moduleId) != 0)
                {
                    return Result(ZentanorModuleActivationOutcome.DeferredBusy, moduleId,
                        module.Descriptor.Release,
                        string.IsNullOrWhiteSpace(activity.Detail)
                            ? "The module still owns active work." : activity.Detail);
                }
                // PrepareStop is asked with reason Upgrade even on this deactivation path. Busy
                // maps to DeferredBusy, and any other non-Ready disposition, including a throw or
                // null, maps to Rejected.
                ZentanorModuleStopDecision stopDecision = SafePrepare(module.Instance,
                    new ZentanorModuleStopContext(ZentanorModuleStopReason.Upgrade, DateTime.UtcNow));
                if (stopDecision.Disposition == ZentanorModuleStopDisposition.Busy)
                {
                    return Result(ZentanorModuleActivationOutcome.DeferredBusy, moduleId,
                        module.Descriptor.Release, stopDecision.Detail);
                }
                if (stopDecision.Disposition != ZentanorModuleStopDisposition.Ready)
                {
                    return Result(ZentanorModuleActivationOutcome.Rejected, moduleId,
                        module.Descriptor.Release, stopDecision.Detail);
                }
                // The module has approved stopping, but it has not been stopped yet.
                return null;
            }
        }

        /// <summary>
        /// Runs the whole gate first. A successful stop removes routes and the active entry and
        /// reports success with the Activated outcome and a null release.
        /// </summary>
        public ZentanorModuleActivationResult Deactivate(string moduleId)
        {
            RequireId(moduleId, "module id");
            lock (gate)
            {
                // Must run before transitionActive is set, because the gate itself rejects when
                // the flag is already true.
                ZentanorModuleActivationResult preflight = CheckDeactivateGate(moduleId);
                if (preflight != null) return preflight;
                // The indexer cannot miss here: a null gate result proves the id is active, and
                // the lock has been held since.
                ActiveModule module = active[moduleId];
                transitionActive = true;
                try
                {
                    try
                    {
                        module.Instance.Stop(new ZentanorModuleStopContext(
                            ZentanorModuleStopReason.Upgrade, DateTime.UtcNow));
                    }
                    catch (Exception error)
                    {
                        // Routes and the active entry are removed before quarantining, so a module
                        // whose stop failed can no longer be resolved or dispatched.
                        RemoveCommands(moduleId);
                        active.Remove(moduleId);
                        Quarantine(moduleId, module.Instance, "The module failed during catalog removal.");
                        Report(moduleId, "deactivation.stop.failed", error.ToString());
                        return Result(ZentanorModuleActivationOutcome.Quarantined, moduleId, null,
                            "The module failed to stop and is quarantined until Revit restarts.");
                    }
                    // After a clean stop the module is simply dropped; it is not quarantined and
                    // may be activated again later.
                    RemoveCommands(moduleId);
                    active.Remove(moduleId);
                    Report(moduleId, "deactivation.succeeded", module.Descriptor.Release);
                    return Result(ZentanorModuleActivationOutcome.Activated, moduleId, null, string.Empty);
                }
                finally
                {
                    transitionActive = false;
                }
            }
        }

        /// <summary>
        /// Captures exported state for each listed module so a multi-module catalog change can
        /// later be undone as a unit. The checkpoint stays open after this returns.
        /// </summary>
        internal CatalogCheckpoint BeginCatalogCheckpoint(IEnumerable<string> moduleIds)
        {
            if (moduleIds == null) throw new ArgumentNullException("moduleIds");
            lock (gate)
            {
                // Only one checkpoint may be open. A second Begin before Commit or Restore throws
                // even though transitionActive is false between the calls.
                if (transitionActive || catalogCheckpoint != null)
                    throw new InvalidOperationException("A module lifecycle transition is already running.");
                CatalogCheckpoint checkpoint = new CatalogCheckpoint();
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                transitionActive = true;
                try
                {
                    IZentanorSessionObjectTransitionV1 objectTransition =
                        services.GetService("zentanor.session-object-transition.v1", 1)
                            as IZentanorSessionObjectTransitionV1;
                    // When the service exists, a single object lease covers the whole catalog.
                    // While it is open, Replace does not take its own lease. A null lease from the
                    // service is stored as is.
                    checkpoint.ObjectLease = objectTransition == null
                        ? null : objectTransition.BeginTransition("catalog-transition");
                    foreach (string moduleId in moduleIds)
                    {
                        RequireId(moduleId, "module id");
                        // Duplicates are skipped, but ModuleIds keeps first-seen order, and
                        // Restore walks that order in reverse.
                        if (!seen.Add(moduleId)) continue;
                        checkpoint.ModuleIds.Add(moduleId);
                        ActiveModule original;
                        // An absent module gets a placeholder with Original null. If it is active
                        // at restore time, Restore stops it as a catalog addition and does not
                        // restart anything for it.
                        if (!active.TryGetValue(moduleId, out original))
                        {
                            checkpoint.Modules.Add(moduleId, new CheckpointModule());
                            continue;
                        }
                        // One busy module aborts the whole checkpoint with an exception. Nothing
                        // is stored, and the object lease is released in the catch below.
                        ZentanorModuleActivity activity = SafeActivity(original.Instance);
                        if (activity.IsBusy || activity.HasPendingWork ||
                            services.GetOutstandingLeaseCount(moduleId) != 0)
                        {
                            throw new InvalidOperationException(
                                "Module " + moduleId + " became busy before the catalog checkpoint.");
                        }
                        // State is validated and cloned at capture time, so later mutation by the
                        // module cannot alter what Restore imports.
                        ZentanorModuleStateEnvelope state = ValidateState(
                            original.Instance.ExportState(), moduleId);
                        checkpoint.Modules.Add(moduleId, new CheckpointModule
                        {
                            Original = original,
                            State = state
                        });
                    }
                    // Published only after every id succeeded. A failure on any id leaves
                    // catalogCheckpoint null.
                    catalogCheckpoint = checkpoint;
                    return checkpoint;
                }
                catch
                {
                    // The bare rethrow keeps the original exception, whether it came from a bad
                    // id, a busy module, an export failure or an invalid envelope.
                    if (checkpoint.ObjectLease != null)
                        checkpoint.ObjectLease.Dispose();
                    throw;
                }
                finally
                {
                    transitionActive = false;
                }
            }
        }

        /// <summary>
        /// Accepts the catalog's changes as they stand. No module is touched; the checkpoint is
        /// marked finished, cleared and its object lease released.
        /// </summary>
        internal void CommitCatalogCheckpoint(CatalogCheckpoint checkpoint)
        {
            lock (gate)
            {
                RequireCurrentCheckpoint(checkpoint);
                checkpoint.Finished = true;
                catalogCheckpoint = null;
                if (checkpoint.ObjectLease != null) checkpoint.ObjectLease.Dispose();
            }
        }

        /// <summary>
        /// Rewinds every checkpointed module in reverse capture order. Example: a checkpoint of
        /// ["a","b"] with "b" absent, after the catalog started "b" and upgraded "a". "b" is
        /// stopped as a candidate and left inactive; then "a"'s candidate is stopped and the
        /// original "a" instance re-imports its saved state and restarts.
        /// </summary>
        internal void RestoreCatalogCheckpoint(CatalogCheckpoint checkpoint)
        {
            lock (gate)
            {
                RequireCurrentCheckpoint(checkpoint);
                transitionActive = true;
                List<string> failures = new List<string>();
                try
                {
                    // Reverse order undoes later catalog steps first.
                    for (int index = checkpoint.ModuleIds.Count - 1; index >= 0; index--)
                    {
                        string moduleId = checkpoint.ModuleIds[index];
                        CheckpointModule original = checkpoint.Modules[moduleId];
                        ActiveModule current;
                        // When nothing is active under this id, there is no candidate to clear.
                        // Only the original, if any, is restored below.
                        if (active.TryGetValue(moduleId, out current))
                        {
                            // An original instance that is still active was never stopped, so it
                            // keeps running as it is and its routes stay in place.
                            if (original.Original != null &&
                                object.ReferenceEquals(current.Instance, original.Original.Instance))
                                continue;
                            // Stop the failed candidate before restoring the
                            // previous module.
                            RemoveCommands(moduleId);
                            active.Remove(moduleId);
                            // A candidate that is not the checkpointed instance is stopped as
                            // failed activation cleanup. The original instance is re-imported
                            // and restarted below.
                            if (original.Original == null ||
                                !object.ReferenceEquals(current.Instance, original.Original.Instance))
                            {
                                if (!TryCleanup(current.Instance, moduleId))
                                {
                                    Quarantine(moduleId, current.Instance,
                                        "Catalog rollback candidate cleanup failed.");
                                    failures.Add(moduleId + ":candidate cleanup");
                                }
                            }
                        }

                        // Modules that were absent at checkpoint time end here, once any added
                        // instance has been removed.
                        if (original.Original == null) continue;
                        // A quarantined id is never restarted. If candidate cleanup just failed
                        // above, this adds a second entry, e.g. "a:candidate cleanup,
                        // a:quarantined".
                        if (quarantined.Contains(moduleId))
                        {
                            failures.Add(moduleId + ":quarantined");
                            continue;
                        }
                        try
                        {
                            // A fresh clone is imported, so the checkpoint's captured state stays
                            // unchanged.
                            original.Original.Instance.ImportState(CloneState(original.State));
                            original.Original.Instance.Start(services);
                            // The restored entry gets a new generation, so routes cached before or
                            // during the catalog change are stale.
                            ActiveModule restored = new ActiveModule(
                                original.Original.Instance, original.Original.Descriptor,
                                original.Original.Commands, original.Original.ModuleAssembly,
                                ++nextGeneration);
                            AddCommands(restored);
                            active[moduleId] = restored;
                            Report(moduleId, "catalog.rollback.succeeded", original.Original.Descriptor.Release);
                        }
                        catch (Exception error)
                        {
                            RemoveCommands(moduleId);
                            active.Remove(moduleId);
                            TryCleanup(original.Original.Instance, moduleId);
                            Quarantine(moduleId, original.Original.Instance,
                                "Exact catalog checkpoint restore failed.");
                            Report(moduleId, "catalog.rollback.failed", error.ToString());
                            failures.Add(moduleId + ":state restore");
                        }
                    }
                }
                finally
                {
                    // Runs even if a module throws something unexpected, so the checkpoint cannot
                    // stay open or keep its lease.
                    checkpoint.Finished = true;
                    catalogCheckpoint = null;
                    transitionActive = false;
                    if (checkpoint.ObjectLease != null)
                        checkpoint.ObjectLease.Dispose();
                }
                // The aggregated failure is thrown only after the lock state is cleared. Modules
                // that restored successfully stay active.
                if (failures.Count != 0)
                {
                    throw new InvalidOperationException(
                        "Catalog rollback failed: " + string.Join(", ", failures.ToArray()) +
                        ". Restart Revit before retrying.");
                }
            }
        }

        /// <summary>
        /// Compared by reference to the open checkpoint. A finished, foreign or null checkpoint
        /// throws, so Commit and Restore can each act at most once per checkpoint.
        /// </summary>
        private void RequireCurrentCheckpoint(CatalogCheckpoint checkpoint)
        {
            if (checkpoint == null || checkpoint.Finished ||
                !object.ReferenceEquals(catalogCheckpoint, checkpoint))
                throw new InvalidOperationException("The catalog checkpoint is not active.");
        }

        /// <summary>
        /// Stops every active module, then every quarantined instance, and clears routes and
        /// tables. Each stop failure is reported and swallowed so the rest still get their stop
        /// call. Quarantined ids are not cleared.
        /// </summary>
        public void Shutdown()
        {
            lock (gate)
            {
                if (transitionActive)
                    throw new InvalidOperationException("A module lifecycle transition is already running.");
                transitionActive = true;
                try
                {
                    // The copy is reversed from the dictionary's enumeration order.
                    List<ActiveModule> ordered = new List<ActiveModule>(active.Values);
                    ordered.Reverse();
                    foreach (ActiveModule module in ordered)
                    {
                        StopForShutdown(module.Instance, module.Descriptor.ModuleId);
                    }
                    // Quarantined instances get a RevitShutdown stop even though an earlier stop
                    // or cleanup on them failed. SafeModuleId keeps a broken descriptor from
                    // aborting the loop.
                    foreach (IZentanorModuleV1 module in quarantinedInstances)
                        StopForShutdown(module, SafeModuleId(module));
                    // The tables are cleared after all stops, so nothing can resolve a command
                    // while modules are shutting down.
                    active.Clear();
                    commands.Clear();
                    quarantinedInstances.Clear();
                }
                finally
                {
                    transitionActive = false;
                }
            }
        }

        /// <summary>
        /// Guards an upgrade in stages: activity and leases, then PrepareStop, then the session
        /// object lease. Any refusal returns before the previous module is touched. The lease is
        /// released in the finally block whatever the swap's outcome.
        /// </summary>
        private ZentanorModuleActivationResult Replace(
            ActiveModule previous, ValidatedModule candidate)
        {
            string moduleId = previous.Descriptor.ModuleId;
            ZentanorModuleStopContext stopContext = new ZentanorModuleStopContext(
                ZentanorModuleStopReason.Upgrade, DateTime.UtcNow);
            // SafeActivity makes a throwing or null activity read as busy, so a faulty module
            // defers rather than being replaced blindly.
            ZentanorModuleActivity prepared = SafeActivity(previous.Instance);
            // The host fence and the module still use independently formed
            // exclusive-work definitions. Either may defer; neither may veto
            // the other by itself.
            if (prepared.IsBusy || prepared.HasPendingWork ||
                services.GetOutstandingLeaseCount(moduleId) > 0)
            {
                return Result(ZentanorModuleActivationOutcome.DeferredBusy, moduleId,
                    previous.Descriptor.Release, string.IsNullOrWhiteSpace(prepared.Detail)
                        ? "The module still owns active work." : prepared.Detail);
            }

            // Busy maps to DeferredBusy. Any other non-Ready disposition, including a null or
            // throwing PrepareStop, maps to Rejected and the previous module keeps running.
            ZentanorModuleStopDecision stopDecision = SafePrepare(previous.Instance, stopContext);
            if (stopDecision.Disposition == ZentanorModuleStopDisposition.Busy)
            {
                return Result(ZentanorModuleActivationOutcome.DeferredBusy, moduleId,
                    previous.Descriptor.Release, stopDecision.Detail);
            }
            if (stopDecision.Disposition != ZentanorModuleStopDisposition.Ready)
            {
                return Result(ZentanorModuleActivationOutcome.Rejected, moduleId,
                    previous.Descriptor.Release, stopDecision.Detail);
            }

            // Turn the preflight into a bounded attempt: no casual operation
            // scheduled after this fence may overlap the old-to-new swap.
            IZentanorSessionObjectTransitionLeaseV1 objectTransition;
            // A failure to obtain the lease is reported and returned as Rejected. Nothing has been
            // stopped yet.
            try { objectTransition = BeginSessionObjectTransition(moduleId); }
            catch (Exception error)
            {
                Report(moduleId, "upgrade.object-transition.failed", error.ToString());
                return Result(ZentanorModuleActivationOutcome.Rejected, moduleId,
                    previous.Descriptor.Release, "The process-session object transition could not start.");
            }
            try
            {
                // The return value passes through unchanged; the finally only releases the lease.
                return ReplaceWithinObjectTransition(previous, candidate, stopContext);
            }
            finally
            {
                if (objectTransition != null) objectTransition.Dispose();
            }
        }

        /// <summary>
        /// Does the actual swap: export, stop old, import into new, start new. Every failure ends
        /// in one of three states: previous still active, previous restored, or the id quarantined.
        /// </summary>
        private ZentanorModuleActivationResult ReplaceWithinObjectTransition(
            ActiveModule previous, ValidatedModule candidate,
            ZentanorModuleStopContext stopContext)
        {
            string moduleId = previous.Descriptor.ModuleId;
            ZentanorModuleStateEnvelope exported;
            // Export happens before Stop. A failure here returns Rejected and leaves the previous
            // module active and routed.
            try { exported = ValidateState(previous.Instance.ExportState(), moduleId); }
            catch (Exception error)
            {
                Report(moduleId, "upgrade.state-export.failed", error.ToString());
                return Result(ZentanorModuleActivationOutcome.Rejected, moduleId,
                    previous.Descriptor.Release, "The active module state could not be preserved.");
            }

            try
            {
                // From this point the previous instance may be torn down. A throwing Stop
                // quarantines the id and does not try the candidate.
                previous.Instance.Stop(stopContext);
            }
            catch (Exception error)
            {
                Report(moduleId, "upgrade.stop.failed", error.ToString());
                RemoveCommands(moduleId);
                active.Remove(moduleId);
                Quarantine(moduleId, previous.Instance, "The previous module failed during stop and may be partially torn down.");
                return Result(ZentanorModuleActivationOutcome.Quarantined, moduleId, null,
                    "The module failed to stop cleanly and is quarantined until Revit restarts.");
            }

            // Old routes and the active entry go before the candidate starts, so no command can
            // reach the stopped instance.
            RemoveCommands(moduleId);
            active.Remove(moduleId);
            try
            {
                // The candidate gets its own clone. `exported` stays untouched for RollBack, which
                // clones it again.
                candidate.Instance.ImportState(CloneState(exported));
                candidate.Instance.Start(services);
                ActiveModule next = CreateActive(candidate);
                AddCommands(next);
                active[moduleId] = next;
                Report(moduleId, "activation.succeeded", candidate.Descriptor.Release);
                return Result(ZentanorModuleActivationOutcome.Activated, moduleId,
                    candidate.Descriptor.Release, string.Empty);
            }
            catch (Exception error)
            {
                Report(moduleId, "activation.failed", error.ToString());
                // RollBack runs only if the candidate cleanup succeeded. When cleanup fails, the
                // id is quarantined and the previous module stays stopped.
                if (!TryCleanup(candidate.Instance, moduleId))
                {
                    Quarantine(moduleId, candidate.Instance, "The failed candidate could not be cleaned up.");
                    return Result(ZentanorModuleActivationOutcome.Quarantined, moduleId, null,
                        "Activation failed and candidate cleanup was incomplete. Restart Revit before retrying.");
                }
                // The activation error's message becomes the RolledBack result's detail.
                return RollBack(previous, exported, error);
            }
        }

        /// <summary>
        /// Returns null, with no lease taken, when a catalog checkpoint already holds one or no
        /// transition service is registered. A null lease from a registered service throws; Replace
        /// turns that into Rejected.
        /// </summary>
        private IZentanorSessionObjectTransitionLeaseV1 BeginSessionObjectTransition(string moduleId)
        {
            if (catalogCheckpoint != null) return null;
            IZentanorSessionObjectTransitionV1 transition =
                services.GetService("zentanor.session-object-transition.v1", 1)
                    as IZentanorSessionObjectTransitionV1;
            if (transition == null) return null;
            IZentanorSessionObjectTransitionLeaseV1 lease = transition.BeginTransition(moduleId);
            if (lease == null) throw new InvalidOperationException(
                "The host returned no process-session object transition lease.");
            return lease;
        }

        /// <summary>
        /// Starts a module with no predecessor. Start runs before routes and the active entry are
        /// added, so a failed start never exposes a route.
        /// </summary>
        private ZentanorModuleActivationResult ActivateFirst(ValidatedModule candidate)
        {
            string moduleId = candidate.Descriptor.ModuleId;
            try
            {
                candidate.Instance.Start(services);
                ActiveModule module = CreateActive(candidate);
                AddCommands(module);
                active.Add(moduleId, module);
                Report(moduleId, "startup.succeeded", candidate.Descriptor.Release);
                return Result(ZentanorModuleActivationOutcome.Activated, moduleId,
                    candidate.Descriptor.Release, string.Empty);
            }
            catch (Exception error)
            {
                // Cleanup runs before the table removals. Its result decides between Rejected,
                // which allows a retry, and Quarantined.
                bool cleanupComplete = TryCleanup(candidate.Instance, moduleId);
                RemoveCommands(moduleId);
                active.Remove(moduleId);
                Report(moduleId, "startup.failed", error.ToString());
                if (!cleanupComplete)
                {
                    Quarantine(moduleId, candidate.Instance, "Initial activation cleanup failed.");
                    return Result(ZentanorModuleActivationOutcome.Quarantined, moduleId, null,
                        "Startup failed and cleanup was incomplete. Restart Revit before retrying.");
                }
                return Result(ZentanorModuleActivationOutcome.Rejected, moduleId, null, error.Message);
            }
        }

        /// <summary>
        /// Restarts the previous instance from the exported state after a failed upgrade. If that
        /// also fails, the id is quarantined and nothing is left active.
        /// </summary>
        private ZentanorModuleActivationResult RollBack(
            ActiveModule previous, ZentanorModuleStateEnvelope exported, Exception activationError)
        {
            string moduleId = previous.Descriptor.ModuleId;
            try
            {
                // A new clone is imported, because the candidate's import may have received a
                // different clone of the same state.
                previous.Instance.ImportState(CloneState(exported));
                previous.Instance.Start(services);
                // The restored entry gets a new generation even though it wraps the same instance,
                // so routes cached before the upgrade stay stale.
                ActiveModule restored = new ActiveModule(
                    previous.Instance, previous.Descriptor, previous.Commands,
                    previous.ModuleAssembly, ++nextGeneration);
                AddCommands(restored);
                active[moduleId] = restored;
                Report(moduleId, "rollback.succeeded", previous.Descriptor.Release);
                return Result(ZentanorModuleActivationOutcome.RolledBack, moduleId,
                    previous.Descriptor.Release, activationError.Message);
            }
            catch (Exception rollbackError)
            {
                RemoveCommands(moduleId);
                active.Remove(moduleId);
                TryCleanup(previous.Instance, moduleId);
                Quarantine(moduleId, previous.Instance, "Rollback failed after the previous module had stopped.");
                Report(moduleId, "rollback.failed", rollbackError.ToString());
                return Result(ZentanorModuleActivationOutcome.Quarantined, moduleId, null,
                    "Activation and rollback both failed. Restart Revit before retrying.");
            }
        }

        /// <summary>
        /// Takes the next generation. Example: the first successful start gets 1, and a later
        /// upgrade of any module gets 2.
        /// </summary>
        private ActiveModule CreateActive(ValidatedModule module)
        {
            return new ActiveModule(module.Instance, module.Descriptor,
                module.Commands, module.ModuleAssembly, ++nextGeneration);
        }

        /// <summary>
        /// Ownership is by module id, not instance. Example: if "walls" owns "walls.run", a new
        /// "walls" release may declare "walls.run", but a "doors" module declaring it is refused.
        /// </summary>
        private void EnsureCommandsAvailable(
            string moduleId, ZentanorCommandBinding[] bindings)
        {
            foreach (ZentanorCommandBinding binding in bindings)
            {
                ZentanorCommandRoute existing;
                // Routes already owned by the same module id are allowed, because a replacement
                // takes over its predecessor's commands.
                if (commands.TryGetValue(binding.CommandId, out existing) &&
                    existing.ModuleId != moduleId)
                {
                    throw new InvalidDataException(
                        "Command " + binding.CommandId + " is already owned by another module.");
                }
            }
        }

        /// <summary>
        /// Re-runs the ownership check, then adds or overwrites each route. Each route is stamped
        /// with this module's generation, release, assembly identity and Assembly object.
        /// </summary>
        private void AddCommands(ActiveModule module)
        {
            EnsureCommandsAvailable(module.Descriptor.ModuleId, module.Commands);
            foreach (ZentanorCommandBinding binding in module.Commands)
            {
                commands[binding.CommandId] = new ZentanorCommandRoute(
                    binding.CommandId, module.Descriptor.ModuleId, module.Descriptor.Release,
                    module.Descriptor.AssemblyIdentity, binding.EntryType,
                    module.ModuleAssembly, module.Generation);
            }
        }

        /// <summary>
        /// Keys are collected first because removing entries while enumerating a Dictionary throws
        /// InvalidOperationException.
        /// </summary>
        private void RemoveCommands(string moduleId)
        {
            List<string> remove = new List<string>();
            foreach (KeyValuePair<string, ZentanorCommandRoute> item in commands)
                if (item.Value.ModuleId == moduleId) remove.Add(item.Key);
            foreach (string commandId in remove) commands.Remove(commandId);
        }

        /// <summary>
        /// Builds the host's private view of a candidate. Every check runs on a copy of the
        /// descriptor, so later changes to the module's own descriptor do not affect this host.
        /// </summary>
        private ValidatedModule Validate(IZentanorModuleV1 module)
        {
            ZentanorModuleDescriptor descriptor = module.Descriptor;
            if (descriptor == null) throw new InvalidDataException("The module descriptor is missing.");
            // The descriptor getter is read only once; every check below uses the copy.
            ZentanorModuleDescriptor localDescriptor = CloneDescriptor(descriptor);

            RequireId(localDescriptor.ModuleId, "module id");
            ValidateVersion(localDescriptor.Release, 3, "module release");
            if (localDescriptor.ContractVersion != 1)
                throw new InvalidDataException("The module contract version is unsupported.");
            // Both the declared window and the host year must fit. Example: Minimum 2022 and
            // Maximum 2024 with host 2025 is refused, and so is a Minimum of 2018 on any host.
            if (localDescriptor.MinimumRevitYear < 2019 ||
                localDescriptor.MaximumRevitYear > 2027 ||
                localDescriptor.MaximumRevitYear < localDescriptor.MinimumRevitYear ||
                services.RevitYear < localDescriptor.MinimumRevitYear ||
                services.RevitYear > localDescriptor.MaximumRevitYear)
                throw new InvalidDataException("The module is incompatible with this Revit year.");

            // The declared identity must equal the full name of the assembly that defines the
            // candidate's runtime type, compared ordinally.
            Assembly assembly = module.GetType().Assembly;
            if (string.IsNullOrWhiteSpace(localDescriptor.AssemblyIdentity) ||
                localDescriptor.AssemblyIdentity.Length > 240 ||
                !string.Equals(localDescriptor.AssemblyIdentity, assembly.FullName, StringComparison.Ordinal))
                throw new InvalidDataException("The module assembly identity does not match the loaded assembly.");
            if (!string.Equals(localDescriptor.RuntimeFamily, services.RuntimeFamily, StringComparison.Ordinal))
                throw new InvalidDataException("The module runtime family does not match the host.");
            // Exactly 64 uppercase hexadecimal characters; a lowercase digest fails.
            if (string.IsNullOrEmpty(localDescriptor.SurfaceSchemaSha256) ||
                !Regex.IsMatch(localDescriptor.SurfaceSchemaSha256, "^[A-F0-9]{64}$",
                    RegexOptions.CultureInvariant))
                throw new InvalidDataException("The module surface schema hash is invalid.");

            return new ValidatedModule(module, localDescriptor,
                CloneAndValidateCommands(module.Commands), assembly);
        }

        /// <summary>
        /// Turns a null array into an empty command set and copies each binding, so later changes
        /// to the module's array or bindings cannot alter routes. Duplicate ids within one module
        /// are refused.
        /// </summary>
        private static ZentanorCommandBinding[] CloneAndValidateCommands(
            ZentanorCommandBinding[] source)
        {
            // A module may declare no commands; it then adds and removes no routes.
            ZentanorCommandBinding[] commands = source ?? new ZentanorCommandBinding[0];
            ZentanorCommandBinding[] copies = new ZentanorCommandBinding[commands.Length];
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < commands.Length; index++)
            {
                ZentanorCommandBinding value = commands[index];
                if (value == null) throw new InvalidDataException("A module command binding is null.");
                RequireId(value.CommandId, "command id");
                if (!ids.Add(value.CommandId))
                    throw new InvalidDataException("A module contains duplicate command ids.");
                if (string.IsNullOrWhiteSpace(value.EntryType) || value.EntryType.Length > 240)
                    throw new InvalidDataException("A module command entry type is invalid.");
                copies[index] = new ZentanorCommandBinding
                {
                    CommandId = value.CommandId,
                    EntryType = value.EntryType
                };
            }
            return copies;
        }

        /// <summary>
        /// Field-by-field copy. The original object is not referenced after this.
        /// </summary>
        private static ZentanorModuleDescriptor CloneDescriptor(ZentanorModuleDescriptor value)
        {
            return new ZentanorModuleDescriptor
            {
                ModuleId = value.ModuleId,
                Release = value.Release,
                AssemblyIdentity = value.AssemblyIdentity,
                RuntimeFamily = value.RuntimeFamily,
                SurfaceSchemaSha256 = value.SurfaceSchemaSha256,
                ContractVersion = value.ContractVersion,
                MinimumRevitYear = value.MinimumRevitYear,
                MaximumRevitYear = value.MaximumRevitYear
            };
        }

        /// <summary>
        /// Turns a throw or a null decision into a Rejected decision, so callers only have to
        /// switch on the disposition.
        /// </summary>
        private static ZentanorModuleStopDecision SafePrepare(
            IZentanorModuleV1 module, ZentanorModuleStopContext context)
        {
            try
            {
                return module.PrepareStop(context) ?? ZentanorModuleStopDecision.Rejected(
                    "The module returned no stop decision.");
            }
            catch (Exception error) { return ZentanorModuleStopDecision.Rejected(error.Message); }
        }

        /// <summary>
        /// A throw or null result becomes busy and pending, so every gate that uses this defers
        /// rather than proceeds.
        /// </summary>
        private static ZentanorModuleActivity SafeActivity(IZentanorModuleV1 module)
        {
            try
            {
                ZentanorModuleActivity activity = module.GetActivity();
                return activity ?? new ZentanorModuleActivity(
                    true, true, "The module returned no activity state.");
            }
            catch (Exception error) { return new ZentanorModuleActivity(true, true, error.Message); }
        }

        /// <summary>
        /// Rejects a null envelope, a module id mismatch, a schema version outside 1–65535, a blank
        /// scope or one over 80 characters, a scope key over 512, and a null payload or one over
        /// 16,777,216 bytes. A null scope key is allowed.
        /// </summary>
        private static ZentanorModuleStateEnvelope ValidateState(
            ZentanorModuleStateEnvelope state, string moduleId)
        {
            if (state == null) throw new InvalidDataException("The module returned no state envelope.");
            // The module id must match exactly, so one module cannot hand over another module's
            // state.
            if (state.ModuleId != moduleId || state.SchemaVersion <= 0 ||
                state.SchemaVersion > 65535 || string.IsNullOrWhiteSpace(state.Scope) ||
                state.Scope.Length > 80 ||
                (state.ScopeKey ?? string.Empty).Length > 512 ||
                state.Payload == null || state.Payload.Length > 16777216)
                throw new InvalidDataException("The module state envelope is invalid.");
            return CloneState(state);
        }

        /// <summary>
        /// The payload array is cloned, so each consumer gets its own buffer. A null scope key
        /// becomes empty.
        /// </summary>
        private static ZentanorModuleStateEnvelope CloneState(ZentanorModuleStateEnvelope state)
        {
            return new ZentanorModuleStateEnvelope
            {
                ModuleId = state.ModuleId,
                SchemaVersion = state.SchemaVersion,
                Scope = state.Scope,
                ScopeKey = state.ScopeKey ?? string.Empty,
                Payload = (byte[])state.Payload.Clone()
            };
        }

        /// <summary>
        /// Stops with reason ActivationFailureCleanup. The boolean tells callers whether to
        /// quarantine, and a failure is reported.
        /// </summary>
        private bool TryCleanup(IZentanorModuleV1 module, string moduleId)
        {
            try
            {
                module.Stop(new ZentanorModuleStopContext(
                    ZentanorModuleStopReason.ActivationFailureCleanup, DateTime.UtcNow));
                return true;
            }
            catch (Exception error)
            {
                Report(moduleId, "activation.cleanup.failed", error.ToString());
                return false;
            }
        }

        /// <summary>
        /// Stop failures at shutdown are reported and swallowed so Shutdown can continue with the
        /// remaining modules.
        /// </summary>
        private void StopForShutdown(IZentanorModuleV1 module, string moduleId)
        {
            try
            {
                module.Stop(new ZentanorModuleStopContext(
                    ZentanorModuleStopReason.RevitShutdown, DateTime.UtcNow));
            }
            catch (Exception error)
            {
                Report(moduleId, "shutdown.stop.failed", error.ToString());
            }
        }

        /// <summary>
        /// Adds the id, and the instance for Shutdown's final stop. The same instance is not listed
        /// twice, and a null instance is only recorded by id.
        /// </summary>
        private void Quarantine(string moduleId, IZentanorModuleV1 instance, string detail)
        {
            quarantined.Add(moduleId);
            if (instance != null && !quarantinedInstances.Contains(instance))
                quarantinedInstances.Add(instance);
            Report(moduleId, "module.quarantined", detail);
        }

        /// <summary>
        /// Reporting must not break lifecycle paths, so any exception from the host's Report is
        /// discarded.
        /// </summary>
        private void Report(string moduleId, string eventName, string detail)
        {
            try { services.Report(moduleId, eventName, detail); }
            catch { }
        }

        /// <summary>
        /// Used where the descriptor may be missing or its getter may throw, as with quarantined
        /// instances.
        /// </summary>
        private static string SafeModuleId(IZentanorModuleV1 module)
        {
            try { return module.Descriptor == null ? "unknown-module" : module.Descriptor.ModuleId; }
            catch { return "unknown-module"; }
        }

        /// <summary>
        /// Ordinal string equality on three fields; contract version, years and schema hash are not
        /// compared.
        /// </summary>
        private static bool SameIdentity(
            ZentanorModuleDescriptor left, ZentanorModuleDescriptor right)
        {
            return left.ModuleId == right.ModuleId &&
                left.Release == right.Release &&
                left.AssemblyIdentity == right.AssemblyIdentity;
        }

        private static void RequireId(string value, string field)
        {
            // An id is lowercase letters and digits, starting with a letter, with single dots or
            // hyphens between segments, and at most 80 characters. For example, "zentanor.walls-2"
            // passes and "Zentanor..walls" fails.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 80 || !IdPattern.IsMatch(value))
                throw new InvalidDataException("The " + field + " is invalid.");
        }

        /// <summary>
        /// Requires exactly `parts` dotted pieces, each a plain decimal 0–65535 with no leading
        /// zeros. Example with 3 parts: "1.2.3" passes; "1.02.3" fails the round-trip check, "1.2"
        /// fails the count, "+1.2.3" fails NumberStyles.None, and "1.70000.0" fails the range.
        /// </summary>
        private static void ValidateVersion(string value, int parts, string field)
        {
            // A null value becomes a single empty piece, which fails both the count and the parse.
            string[] pieces = (value ?? string.Empty).Split('.');
            if (pieces.Length != parts) throw new InvalidDataException("The " + field + " is invalid.");
            foreach (string piece in pieces)
            {
                int number;
                if (!int.TryParse(piece, NumberStyles.None,
                        CultureInfo.InvariantCulture, out number) ||
                    number < 0 || number > 65535 ||
                    number.ToString(CultureInfo.InvariantCulture) != piece)
                    throw new InvalidDataException("The " + field + " is invalid.");
            }
        }

        /// <summary>
        /// Normalizes a null detail to empty. The release is null for quarantine, rejection of
        /// inactive modules, and successful deactivation.
        /// </summary>
        private static ZentanorModuleActivationResult Result(
            ZentanorModuleActivationOutcome outcome, string id, string release, string detail)
        {
            return new ZentanorModuleActivationResult
            {
                Outcome = outcome,
                ModuleId = id,
                ActiveRelease = release,
                Detail = detail ?? string.Empty
            };
        }

        /// <summary>
        /// Immutable bundle produced by Validate: the candidate instance, the descriptor copy, the
        /// command copies and the candidate's defining assembly.
        /// </summary>
        private sealed class ValidatedModule
        {
            public ValidatedModule(
                IZentanorModuleV1 instance, ZentanorModuleDescriptor descriptor,
                ZentanorCommandBinding[] commands, Assembly assembly)
            {
                Instance = instance;
                Descriptor = descriptor;
                Commands = commands;
                ModuleAssembly = assembly;
            }

            public IZentanorModuleV1 Instance { get; private set; }
            public ZentanorModuleDescriptor Descriptor { get; private set; }
            public ZentanorCommandBinding[] Commands { get; private set; }
            public Assembly ModuleAssembly { get; private set; }
        }

        /// <summary>
        /// One running module with the generation used to stamp its routes. Restoring the same
        /// instance creates a new object with a new generation.
        /// </summary>
        internal sealed class ActiveModule
        {
            public ActiveModule(IZentanorModuleV1 instance, ZentanorModuleDescriptor descriptor,
                ZentanorCommandBinding[] commands, Assembly assembly, long generation)
            {
                Instance = instance; Descriptor = descriptor; Commands = commands;
                ModuleAssembly = assembly; Generation = generation;
            }
            public IZentanorModuleV1 Instance { get; private set; }
            public ZentanorModuleDescriptor Descriptor { get; private set; }
            public ZentanorCommandBinding[] Commands { get; private set; }
            public Assembly ModuleAssembly { get; private set; }
            public long Generation { get; private set; }
        }

        /// <summary>
        /// Lives from BeginCatalogCheckpoint until Commit or Restore. It is mutated only under the
        /// host lock.
        /// </summary>
        internal sealed class CatalogCheckpoint
        {
            /// <summary>
            /// Null when no transition service is registered, or when the service returned none. It
            /// is disposed exactly once, by whichever of Commit, Restore or the failed Begin ends
            /// the checkpoint.
            /// </summary>
            internal IZentanorSessionObjectTransitionLeaseV1 ObjectLease;
            /// <summary>
            /// Set by Commit and Restore so a reused checkpoint reference is refused by
            /// RequireCurrentCheckpoint.
            /// </summary>
            internal bool Finished;
            /// <summary>
            /// Deduplicated ids in the order given; Restore walks them backwards.
            /// </summary>
            internal readonly List<string> ModuleIds = new List<string>();
            internal readonly Dictionary<string, CheckpointModule> Modules =
                new Dictionary<string, CheckpointModule>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Per-id snapshot. Original and State are both null for a module that was not active at
        /// capture.
        /// </summary>
        internal sealed class CheckpointModule
        {
            public ActiveModule Original;
            public ZentanorModuleStateEnvelope State;
        }
    }
}
