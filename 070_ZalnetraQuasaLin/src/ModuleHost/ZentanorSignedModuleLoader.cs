/*
 * Verifies signed module packages, loads their entry assembly into the current AppDomain and hands
 * the entry module to the lifecycle host, tracking the verified package active for each module id.
 * Each public operation runs under one lock in this order: verify, check the lifecycle gate, then
 * load. A package is disposed in a finally block unless it has been handed to the active map, the
 * retained list or a pending publish preparation. An AssemblyResolve handler serves dependencies
 * from the package being loaded or the package owning the requester. Catalog transactions defer
 * disposal of replaced packages until commit or rollback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.ModuleHost
{
    public sealed class ZentanorSignedModuleLoader : IDisposable
    {
        private readonly ZentanorSignedModulePackageVerifier verifier;
        private readonly ZentanorModuleLifecycleHost lifecycle;
        private readonly object gate = new object();
        /// <summary>
        /// Module id to the exact verified package whose module the lifecycle host reports as
        /// activated.
        /// </summary>
        private readonly Dictionary<string, ZentanorVerifiedModulePackage> active = new Dictionary<string, ZentanorVerifiedModulePackage>(StringComparer.Ordinal);
        /// <summary>
        /// Managed assembly full name to the package that lists it, so ResolveAssembly can serve
        /// dependency requests raised later by already loaded module code.
        /// </summary>
        private readonly Dictionary<string, ZentanorVerifiedModulePackage> assemblyOwners = new Dictionary<string, ZentanorVerifiedModulePackage>(StringComparer.Ordinal);
        /// <summary>
        /// Packages that are neither active nor disposable yet, such as quarantined ones or ones
        /// left over from a failed rollback; they are disposed only in Dispose.
        /// </summary>
        private readonly List<ZentanorVerifiedModulePackage> retained = new List<ZentanorVerifiedModulePackage>();
        /// <summary>
        /// Package whose assembly is being loaded right now; set by CreateVerifiedModule and
        /// cleared in finally blocks, it takes precedence in ResolveAssembly.
        /// </summary>
        private ZentanorVerifiedModulePackage resolving;
        private CatalogTransaction catalogTransaction;
        private bool disposed;
        /// <summary>
        /// At most one asynchronous Tools Publish preparation, keyed by manifest hash and full
        /// path.
        /// </summary>
        private PreparedPublish preparedPublish;

        public ZentanorSignedModuleLoader(ZentanorSignedModulePackageVerifier packageVerifier, ZentanorModuleLifecycleHost lifecycleHost)
        {
            if (packageVerifier == null || lifecycleHost == null) throw new ArgumentNullException();
            verifier = packageVerifier;
            lifecycle = lifecycleHost;
            // The handler stays subscribed for the loader's lifetime and is removed only in
            // Dispose.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }

        public ZentanorModuleActivationResult VerifyLoadAndActivate(string manifestPath, DateTime utcNow)
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("ZentanorSignedModuleLoader");
                // Verification happens before the gate so the gate is asked about the signed
                // module id and release, not about unverified manifest text.
                var package = verifier.VerifyStoredContent(manifestPath, utcNow);
                try
                {
                    var gate = lifecycle.CheckLoadGate(package.ModuleId, package.Release);
                    if (gate != null)
                    {
                        // A NoChange gate is accepted only when the active package is the
                        // identical signed package; otherwise RequireExactActivePackage throws.
                        if (gate.Outcome == ZentanorModuleActivationOutcome.NoChange) RequireExactActivePackage(package);
                        return gate;
                    }
                    ZentanorSignedModulePackageVerifier.EnsureLoadCompatible(package);
                    IZentanorModuleV1 entry;
                    // A completed preparation for the same manifest hash is reused: the freshly
                    // verified copy is disposed and the prepared package, whose assembly and
                    // module are already loaded, takes its place.
                    if (package.ToolsPublish && preparedPublish != null && preparedPublish.ManifestHash == package.ManifestSha256)
                    {
                        // The old module stays active; the caller retries once the preparation
                        // task finishes.
                        if (!preparedPublish.Work.IsCompleted) return new ZentanorModuleActivationResult { Outcome = ZentanorModuleActivationOutcome.DeferredBusy, ModuleId = package.ModuleId, Detail = "Publish provider verification is pending." };
                        // Rethrows the preparation's exception if the task faulted.
                        preparedPublish.Work.GetAwaiter().GetResult();
                        entry = preparedPublish.Module;
                        package.Dispose();
                        package = preparedPublish.Package;
                        preparedPublish = null;
                    }
                    else
                    {
                        entry = CreateVerifiedModule(package, manifestPath);
                        // A Tools Publish module that supports preparation may not replace an
                        // active one directly; it must go through PrepareToolsPublish first. The
                        // freshly created module is dropped and its package disposed in the
                        // finally block.
                        if (package.ToolsPublish && entry is IZentanorToolsPublishPreparationV1 && active.ContainsKey(package.ModuleId)) return new ZentanorModuleActivationResult { Outcome = ZentanorModuleActivationOutcome.Rejected, ModuleId = package.ModuleId, Detail = "Prepare managed Publish through the signed Tools update before switching." };
                    }
                    var result = lifecycle.Activate(entry);
                    // Only an Activated outcome makes this package the active one and registers
                    // its assembly owners.
                    if (result.Outcome == ZentanorModuleActivationOutcome.Activated)
                    {
                        ZentanorVerifiedModulePackage old;
                        if (active.TryGetValue(package.ModuleId, out old))
                        {
                            active.Remove(package.ModuleId);
                            RemoveOwner(old);
                            // Inside a catalog transaction the replaced package stays alive,
                            // because the transaction's Originals still refers to it for commit or
                            // rollback.
                            if (catalogTransaction == null || !catalogTransaction.Affected.Contains(package.ModuleId)) old.Dispose();
                        }
                        active.Add(package.ModuleId, package);
                        package = null;
                        AddOwner(active[result.ModuleId]);
                    }
                    else if (result.Outcome == ZentanorModuleActivationOutcome.Quarantined)
                    {
                        // A quarantined package is kept alive rather than disposed, but it gets no
                        // owner entries.
                        retained.Add(package);
                        package = null;
                    }
                    return result;
                }
                finally
                {
                    // Always cleared, even on failure, so later resolve requests fall back to the
                    // owner map.
                    resolving = null;
                    // RemoveOwner drops only owner entries that point to this exact package, so a
                    // package that is still active keeps its entries.
                    if (package != null) { RemoveOwner(package); package.Dispose(); }
                }
            }
        }

        // Nonblocking: the exact old module remains active while preparation is pending.
        public bool PrepareToolsPublish(string manifestPath, DateTime utcNow, IZentanorModuleHostV1 services)
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("ZentanorSignedModuleLoader");
                // A repeat call for the same manifest path while its preparation is still running
                // returns false without verifying again.
                if (preparedPublish != null && !preparedPublish.Work.IsCompleted && string.Equals(preparedPublish.ManifestPath, Path.GetFullPath(manifestPath), StringComparison.OrdinalIgnoreCase)) return false;
                var package = verifier.VerifyStoredContent(manifestPath, utcNow);
                try
                {
                    // Packages outside Tools Publish need no preparation and report ready at once.
                    if (!package.ToolsPublish) return true;
                    var gate = lifecycle.CheckLoadGate(package.ModuleId, package.Release);
                    if (gate != null)
                    {
                        // Any gate result other than NoChange is an error here, since there is no
                        // activation result to return.
                        if (gate.Outcome != ZentanorModuleActivationOutcome.NoChange) throw new InvalidOperationException(gate.Detail);
                        RequireExactActivePackage(package);
                        return true;
                    }
                    // A preparation started for a different signed manifest is cancelled before
                    // this one replaces it.
                    if (preparedPublish != null && preparedPublish.ManifestHash != package.ManifestSha256) CancelPreparedPublish();
                    if (preparedPublish == null)
                    {
                        ZentanorSignedModulePackageVerifier.EnsureLoadCompatible(package);
                        try
                        {
                            var entry = CreateVerifiedModule(package, manifestPath);
                            var preparation = entry as IZentanorToolsPublishPreparationV1;
                            // Only modules that implement the preparation interface can be
                            // admitted through this path.
                            if (preparation == null) throw new InvalidDataException("Managed Publish Tools requires preparation before activation.");
                            try
                            {
                                // PrepareToolsPackage returns a task that is polled on later
                                // calls; the lock is not held while it runs.
                                preparedPublish = new PreparedPublish { ManifestHash = package.ManifestSha256, ManifestPath = Path.GetFullPath(manifestPath), Module = entry, Package = package, Work = preparation.PrepareToolsPackage(services) };
                                // The active release keeps the identities both packages list.
                                foreach (var identity in package.ManagedFiles.Keys) if (!assemblyOwners.ContainsKey(identity)) assemblyOwners[identity] = package;
                                package = null;
                            }
                            catch
                            {
                                // Reached only if PrepareToolsPackage or the owner registration
                                // throws; preparedPublish is then either unset or still holds this
                                // package.
                                preparation.CancelToolsPreparation();
                                throw;
                            }
                        }
                        finally { resolving = null; }
                    }
                    // False means preparation is still pending, and the caller polls again later.
                    if (!preparedPublish.Work.IsCompleted) return false;
                    try { preparedPublish.Work.GetAwaiter().GetResult(); }
                    catch { CancelPreparedPublish(); throw; }
                    return true;
                }
                finally { if (package != null) package.Dispose(); }
            }
        }

        internal void CancelToolsPublish(string manifestPath)
        {
            lock (gate)
            {
                // Cancels only when the pending preparation came from the same full manifest path,
                // compared case-insensitively.
                if (preparedPublish != null && string.Equals(preparedPublish.ManifestPath, Path.GetFullPath(manifestPath), StringComparison.OrdinalIgnoreCase)) CancelPreparedPublish();
            }
        }

        private void CancelPreparedPublish()
        {
            // The field is cleared first so the loader holds no preparation even if cancellation
            // throws.
            var value = preparedPublish; preparedPublish = null;
            if (value != null)
            {
                // The package is released in finally, so a failing cancel still disposes it and
                // drops its owner entries.
                try { ((IZentanorToolsPublishPreparationV1)value.Module).CancelToolsPreparation(); }
                finally { RemoveOwner(value.Package); value.Package.Dispose(); }
            }
        }

        private sealed class PreparedPublish
        {
            public string ManifestHash, ManifestPath;
            public IZentanorModuleV1 Module;
            public ZentanorVerifiedModulePackage Package;
            public Task Work;
        }

        /// <summary>
        /// Loads the package's assembly, finds its single entry type, creates it and checks that
        /// its descriptor matches the verified package. Callers clear resolving afterwards.
        /// </summary>
        private IZentanorModuleV1 CreateVerifiedModule(ZentanorVerifiedModulePackage package, string manifestPath)
        {
            // Set before loading so dependency requests raised while loading or reading types are
            // served from this package's files.
            resolving = package;
            var assembly = LoadVerifiedAssembly(package);
            // Checked again here even though LoadVerifiedAssembly compared the identity.
            if (assembly.FullName != package.AssemblyIdentity) throw new InvalidDataException("The runtime did not load the verified module assembly identity.");
            Type type = null;
            // Exactly one concrete type may implement IZentanorModuleV1. Two such types are rejected
            // rather than choosing one.
            foreach (var candidate in assembly.GetTypes())
            {
                if (candidate.IsAbstract || !typeof(IZentanorModuleV1).IsAssignableFrom(candidate)) continue;
                if (type != null) throw new InvalidDataException("Module assembly exposes multiple entry modules.");
                type = candidate;
            }
            // The entry type needs a public parameterless constructor, because
            // Activator.CreateInstance(Type) is used to create it.
            if (type == null || type.GetConstructor(Type.EmptyTypes) == null) throw new InvalidDataException("Module entry type is missing.");
            var entry = (IZentanorModuleV1)Activator.CreateInstance(type);
            var descriptor = entry.Descriptor;
            // Module id, release, surface schema hash and assembly identity must all equal the
            // verified values; the message lists each descriptor/package pair.
            if (descriptor == null || descriptor.ModuleId != package.ModuleId || descriptor.Release != package.Release || descriptor.SurfaceSchemaSha256 != package.SurfaceSchemaSha256 || descriptor.AssemblyIdentity != assembly.FullName)
                throw new InvalidDataException("Loaded module descriptor does not match its verified package: " + (descriptor == null ? "missing descriptor" : "module=" + descriptor.ModuleId + "/" + package.ModuleId + ", release=" + descriptor.Release + "/" + package.Release + ", surface=" + descriptor.SurfaceSchemaSha256 + "/" + package.SurfaceSchemaSha256 + ", assembly=" + descriptor.AssemblyIdentity + "/" + assembly.FullName));
            if (package.ToolsPublish)
            {
                var setter = entry as IZentanorToolsPublishModuleV1;
                if (setter == null) throw new InvalidDataException("Managed Publish does not support authenticated Tools admission.");
                // Tools Publish modules receive the loaded assembly, the package and the manifest
                // path as evidence before any activation.
                setter.SetVerifiedToolsPackage(new ZentanorToolsPublishPackageEvidence(assembly, package, manifestPath));
            }
            return entry;
        }

        /// <summary>
        /// Runs the same verification, gate and compatibility checks as VerifyLoadAndActivate
        /// without loading anything. Null means a load may proceed; a non-null result is the gate
        /// outcome. The package is always disposed.
        /// </summary>
        public ZentanorModuleActivationResult Preflight(string manifestPath, DateTime utcNow)
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("ZentanorSignedModuleLoader");
                var package = verifier.VerifyStoredContent(manifestPath, utcNow);
                try
                {
                    var gate = lifecycle.CheckLoadGate(package.ModuleId, package.Release);
                    if (gate != null)
                    {
                        if (gate.Outcome == ZentanorModuleActivationOutcome.NoChange) RequireExactActivePackage(package);
                        return gate;
                    }
                    ZentanorSignedModulePackageVerifier.EnsureLoadCompatible(package);
                    return null;
                }
                finally { if (package != null) package.Dispose(); }
            }
        }

        /// <summary>
        /// Equal module id and release are not enough: channel, manifest hash, signing key,
        /// assembly identity and hash, and surface hash must all match. Changed content under an
        /// unchanged release therefore throws.
        /// </summary>
        private void RequireExactActivePackage(ZentanorVerifiedModulePackage package)
        {
            ZentanorVerifiedModulePackage active;
            if (!this.active.TryGetValue(package.ModuleId, out active) || active.Channel != package.Channel || active.Release != package.Release
                || active.ManifestSha256 != package.ManifestSha256 || active.SigningKeyId != package.SigningKeyId || active.AssemblyIdentity != package.AssemblyIdentity
                || active.AssemblySha256 != package.AssemblySha256 || active.SurfaceSchemaSha256 != package.SurfaceSchemaSha256)
                throw new InvalidDataException("Module " + package.ModuleId + ": the active release does not match this exact signed package. Publish changed content with a new module release.");
        }

        public ZentanorModuleActivationResult CheckDeactivateGate(string moduleId)
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("ZentanorSignedModuleLoader");
                return lifecycle.CheckDeactivateGate(moduleId);
            }
        }

        public ZentanorModuleActivationResult Deactivate(string moduleId)
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("ZentanorSignedModuleLoader");
                var result = lifecycle.Deactivate(moduleId);
                // Both Activated and NoChange are treated as a successful deactivation that
                // removes the tracked package.
                if (result.Outcome == ZentanorModuleActivationOutcome.Activated || result.Outcome == ZentanorModuleActivationOutcome.NoChange)
                {
                    ZentanorVerifiedModulePackage package;
                    if (active.TryGetValue(moduleId, out package))
                    {
                        active.Remove(moduleId);
                        RemoveOwner(package);
                        // As in activation, disposal waits for the transaction when this module is
                        // one of its affected ids.
                        if (catalogTransaction == null || !catalogTransaction.Affected.Contains(moduleId)) package.Dispose();
                    }
                }
                return result;
            }
        }

        internal CatalogTransaction BeginCatalogTransaction(IEnumerable<string> moduleIds)
        {
            // Checked before taking the lock, so a null argument throws even on a disposed loader.
            if (moduleIds == null) throw new ArgumentNullException("moduleIds");
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("ZentanorSignedModuleLoader");
                // Only one transaction may exist at a time; it is cleared by commit or rollback.
                if (catalogTransaction != null) throw new InvalidOperationException("A catalog transaction is already active.");
                List<string> affected = new List<string>();
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                // Deduplicates with ordinal comparison while keeping the first occurrence order,
                // so ["a","b","a"] becomes ["a","b"].
                foreach (string id in moduleIds) if (seen.Add(id)) affected.Add(id);
                ZentanorModuleLifecycleHost.CatalogCheckpoint checkpoint = lifecycle.BeginCatalogCheckpoint(affected);
                CatalogTransaction transaction = new CatalogTransaction(this, affected, checkpoint);
                foreach (string id in affected)
                {
                    ZentanorVerifiedModulePackage old;
                    // Snapshots the currently active package for each affected id; ids with no
                    // active package get no entry.
                    if (active.TryGetValue(id, out old)) transaction.Originals.Add(id, old);
                }
                catalogTransaction = transaction;
                return transaction;
            }
        }

        /// <summary>
        /// Commits the lifecycle checkpoint, then disposes each original package that is no longer
        /// the active reference for its id. Originals that are still active are kept.
        /// </summary>
        private void CommitCatalogTransaction(CatalogTransaction transaction)
        {
            lock (gate)
            {
                RequireCatalogTransaction(transaction);
                lifecycle.CommitCatalogCheckpoint(transaction.Lifecycle);
                foreach (var pair in transaction.Originals)
                {
                    ZentanorVerifiedModulePackage current;
                    // A module replaced during the transaction had its old package kept alive by
                    // the activation path, and this is where it is released.
                    if (!active.TryGetValue(pair.Key, out current) || !ReferenceEquals(current, pair.Value)) pair.Value.Dispose();
                }
                catalogTransaction = null;
            }
        }

        /// <summary>
        /// Restores the lifecycle checkpoint and puts the original packages back. If restoring
        /// fails, each id is reconciled against what the lifecycle host reports.
        /// </summary>
        private void RollbackCatalogTransaction(CatalogTransaction transaction)
        {
            lock (gate)
            {
                RequireCatalogTransaction(transaction);
                Dictionary<string, ZentanorVerifiedModulePackage> current = new Dictionary<string, ZentanorVerifiedModulePackage>(StringComparer.Ordinal);
                foreach (string id in transaction.Affected)
                {
                    ZentanorVerifiedModulePackage package;
                    // Owner entries move back to the originals before the lifecycle restore, so
                    // dependency resolution follows the originals from then on.
                    if (active.TryGetValue(id, out package)) { current[id] = package; RemoveOwner(package); }
                    ZentanorVerifiedModulePackage original;
                    if (transaction.Originals.TryGetValue(id, out original)) AddOwner(original);
                }
                try
                {
                    lifecycle.RestoreCatalogCheckpoint(transaction.Lifecycle);
                    foreach (string id in transaction.Affected)
                    {
                        active.Remove(id);
                        ZentanorVerifiedModulePackage original;
                        if (transaction.Originals.TryGetValue(id, out original)) active[id] = original;
                        ZentanorVerifiedModulePackage replacement;
                        // A replacement is disposed only if it is a different object from the
                        // original being reinstated.
                        if (current.TryGetValue(id, out replacement) && !ReferenceEquals(replacement, original)) replacement.Dispose();
                    }
                }
                catch
                {
                    foreach (string id in transaction.Affected)
                    {
                        active.Remove(id);
                        bool hadOriginal = transaction.Originals.TryGetValue(id, out ZentanorVerifiedModulePackage original);
                        bool hadReplacement = current.TryGetValue(id, out ZentanorVerifiedModulePackage replacement);
                        ZentanorModuleActivationResult lifecycleActive = lifecycle.GetActive(id);
                        // The original counts as live again only if the lifecycle host reports
                        // NoChange with the original's release as active.
                        bool lifecycleMatchesOriginal = hadOriginal && lifecycleActive.Outcome == ZentanorModuleActivationOutcome.NoChange
                            && lifecycleActive.ActiveRelease == original.Release;
                        if (lifecycleMatchesOriginal)
                        {
                            active[id] = original;
                            AddOwner(original);
                            if (hadReplacement && !ReferenceEquals(replacement, original)) replacement.Dispose();
                        }
                        else
                        {
                            // When the lifecycle host's state is uncertain, both packages are
                            // parked in retained instead of being disposed, and the id is left
                            // without an active entry.
                            if (hadOriginal && !retained.Contains(original)) retained.Add(original);
                            if (hadReplacement && !retained.Contains(replacement)) retained.Add(replacement);
                        }
                    }
                    throw;
                }
                finally { catalogTransaction = null; }
            }
        }

        private void RequireCatalogTransaction(CatalogTransaction transaction)
        {
            // Guards against a stale or foreign transaction object reaching commit or rollback.
            if (transaction == null || !ReferenceEquals(catalogTransaction, transaction)) throw new InvalidOperationException("The catalog transaction is not active.");
        }

        internal sealed class CatalogTransaction : IDisposable
        {
            /// <summary>
            /// Set to null after Commit or Rollback completes, which makes any second call throw.
            /// </summary>
            private ZentanorSignedModuleLoader owner;
            internal readonly HashSet<string> Affected;
            internal readonly ZentanorModuleLifecycleHost.CatalogCheckpoint Lifecycle;
            internal readonly Dictionary<string, ZentanorVerifiedModulePackage> Originals = new Dictionary<string, ZentanorVerifiedModulePackage>(StringComparer.Ordinal);

            internal CatalogTransaction(ZentanorSignedModuleLoader value, IEnumerable<string> ids, ZentanorModuleLifecycleHost.CatalogCheckpoint checkpoint)
            {
                owner = value;
                Affected = new HashSet<string>(ids, StringComparer.Ordinal);
                Lifecycle = checkpoint;
            }

            public void Commit()
            {
                ZentanorSignedModuleLoader current = owner;
                if (current == null) throw new InvalidOperationException("Catalog transaction is complete.");
                // If the commit throws, owner stays set, so Dispose will still attempt a rollback.
                current.CommitCatalogTransaction(this);
                owner = null;
            }

            public void Rollback()
            {
                ZentanorSignedModuleLoader current = owner;
                if (current == null) throw new InvalidOperationException("Catalog transaction is complete.");
                current.RollbackCatalogTransaction(this);
                owner = null;
            }

            /// <summary>
            /// Rolls back only when neither Commit nor Rollback has completed.
            /// </summary>
            public void Dispose() { if (owner != null) Rollback(); }
        }

        /// <summary>
        /// Resolves dependency requests for module code. The package currently being loaded takes
        /// precedence; otherwise the owner of the requesting assembly is used. Unknown requesters
        /// get null, so normal probing continues.
        /// </summary>
        private Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            // Resolve events raised while this thread already holds the lock, as during
            // CreateVerifiedModule, re-enter the lock because Monitor is reentrant.
            lock (gate)
            {
                var package = resolving;
                if (package == null && args.RequestingAssembly != null)
                    assemblyOwners.TryGetValue(args.RequestingAssembly.FullName, out package);
                if (package == null) return null;
                ZentanorManagedFile file;
                // The lookup uses the requested full name as given by the runtime.
                if (package.ManagedFiles.TryGetValue(args.Name, out file)) return Assembly.LoadFrom(file.Path);
                var requested = new AssemblyName(args.Name);
                // Permitted host assemblies return null, so the runtime loads them itself.
                if (verifier.IsAllowedHostAssembly(requested)) return null;
                // Any other name is refused with an exception instead of being left to normal
                // probing.
                throw new FileLoadException("A module requested an unlisted managed dependency: " + requested.FullName);
            }
        }

        private void AddOwner(ZentanorVerifiedModulePackage package)
        {
            // Overwrites existing entries, so the last package added owns each shared identity.
            foreach (var identity in package.ManagedFiles.Keys) assemblyOwners[identity] = package;
        }

        private void RemoveOwner(ZentanorVerifiedModulePackage package)
        {
            ZentanorVerifiedModulePackage owner;
            foreach (var identity in package.ManagedFiles.Keys)
                if (assemblyOwners.TryGetValue(identity, out owner) && ReferenceEquals(owner, package)) assemblyOwners.Remove(identity);
        }

        private static bool SamePath(string left, string right) { return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Returns the module assembly only when its loaded file hashes to the verified SHA-256. An
        /// already loaded assembly with the same full name is reused on that condition and
        /// otherwise rejected.
        /// </summary>
        private static Assembly LoadVerifiedAssembly(ZentanorVerifiedModulePackage package)
        {
            foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (loaded.FullName != package.AssemblyIdentity) continue;
                string location;
                // Location can throw, and assemblies loaded from bytes have an empty Location, so
                // neither case can be hashed and both are rejected.
                try { location = loaded.Location; }
                catch { throw new InvalidDataException("A matching module assembly is loaded from an unverifiable source."); }
                if (string.IsNullOrEmpty(location) || FileHash(location) != package.AssemblySha256)
                    throw new InvalidDataException("A different module assembly with the same identity is already loaded.");
                return loaded;
            }
            var assembly = Assembly.LoadFrom(package.AssemblyPath);
            string loaded_location;
            try { loaded_location = assembly.Location; }
            catch { throw new InvalidDataException("The loaded module assembly location is unavailable."); }
            // The identity and the hash are checked on the file the runtime reports, not only on
            // the requested path.
            if (assembly.FullName != package.AssemblyIdentity || string.IsNullOrEmpty(loaded_location) || FileHash(loaded_location) != package.AssemblySha256)
                throw new InvalidDataException("The runtime did not load the exact verified module assembly.");
            return assembly;
        }

        /// <summary>
        /// Produces uppercase hex without separators, e.g. bytes AB 01 become "AB01", so the
        /// ordinal comparisons require the package hash in the same form.
        /// </summary>
        private static string FileHash(string path)
        {
            // The share flags let the file be opened while other handles have it open for writing
            // or deletion.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        public void Dispose()
        {
            lock (gate)
            {
                // Repeat calls return without doing anything.
                if (disposed) return;
                disposed = true;
                AppDomain.CurrentDomain.AssemblyResolve -= ResolveAssembly;
                CancelPreparedPublish();
                // Every active and retained package is disposed; the lifecycle host is not asked
                // to deactivate anything here.
                foreach (var package in active.Values) package.Dispose();
                foreach (var package in retained) package.Dispose();
                active.Clear(); retained.Clear(); assemblyOwners.Clear();
            }
        }
    }
}
