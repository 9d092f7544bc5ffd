/*
 * Builds a signed-module platform from a host and its trust settings, and exposes it behind one
 * disposable object. It creates one lifecycle host and a loader that pairs that host with a
 * package verifier. Activation, preflight, deactivation, tool publishing and catalog transactions
 * go to the loader. Command routing, dispatch, ribbon binding and activity queries go to the
 * lifecycle host. Public calls check the disposed flag first. Shutdown leaves the object usable,
 * while Dispose shuts down and then releases the loader.
 */
using Zalnetra.QuasaLin.Modules;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Zalnetra.QuasaLin.ModuleHost
{
    public sealed class ZentanorModulePlatformBootstrap : IDisposable
    {
        private readonly ZentanorModuleLifecycleHost lifecycle;
        private readonly ZentanorSignedModuleLoader loader;
        private bool disposed;

        /// <summary>
        /// Convenience overload that passes no entry assembly selector.
        /// </summary>
        public ZentanorModulePlatformBootstrap(IZentanorModuleHostV1 host,
            string approvedPackageRoot,
            string channel,
            IZentanorModuleSigningTrustV1 signingTrust,
            IZentanorModuleCatalogAuthorityV1 catalogAuthority,
            IZentanorHostAssemblyTrustV1 hostAssemblyTrust)
            : this(host, approvedPackageRoot, channel, signingTrust, catalogAuthority, hostAssemblyTrust, null)
        {
        }

        public ZentanorModulePlatformBootstrap(IZentanorModuleHostV1 host,
            string approvedPackageRoot,
            string channel,
            IZentanorModuleSigningTrustV1 signingTrust,
            IZentanorModuleCatalogAuthorityV1 catalogAuthority,
            IZentanorHostAssemblyTrustV1 hostAssemblyTrust,
            Func<string,string> entryAssemblySelector)
        {
            // The host is checked first because its RevitYear and RuntimeFamily are read to build
            // the verifier; the other arguments are passed on without checks here.
            if (host == null) throw new ArgumentNullException("host");
            lifecycle = new ZentanorModuleLifecycleHost(host);
            var verifier = new ZentanorSignedModulePackageVerifier(approvedPackageRoot, host.RevitYear, host.RuntimeFamily, channel, signingTrust, catalogAuthority, hostAssemblyTrust, entryAssemblySelector);
            // The loader and the routing calls below share this one lifecycle instance.
            loader = new ZentanorSignedModuleLoader(verifier, lifecycle);
        }

        public ZentanorModuleActivationResult ActivateSigned(string manifestPath, DateTime utcNow)
        {
            ThrowIfDisposed();
            return loader.VerifyLoadAndActivate(manifestPath, utcNow);
        }

        internal bool PrepareToolsSigned(string manifestPath,DateTime utcNow,IZentanorModuleHostV1 services)
        {
            ThrowIfDisposed();
            return loader.PrepareToolsPublish(manifestPath, utcNow, services);
        }

        internal void CancelToolsSigned(string manifestPath)
        {
            // Unlike the other calls, cancelling after disposal does nothing instead of throwing.
            if(disposed)return;
            loader.CancelToolsPublish(manifestPath);
        }

        public ZentanorModuleActivationResult PreflightSigned(string manifestPath, DateTime utcNow)
        {
            ThrowIfDisposed();
            return loader.Preflight(manifestPath, utcNow);
        }

        public ZentanorModuleActivationResult CheckDeactivateGate(string moduleId)
        {
            ThrowIfDisposed();
            return loader.CheckDeactivateGate(moduleId);
        }

        public ZentanorModuleActivationResult Deactivate(string moduleId)
        {
            ThrowIfDisposed();
            return loader.Deactivate(moduleId);
        }

        public CatalogTransaction BeginCatalogTransaction(IEnumerable<string> moduleIds)
        {
            ThrowIfDisposed();
            return new CatalogTransaction(loader.BeginCatalogTransaction(moduleIds));
        }

        public ZentanorCommandRoute ResolveCommand(string commandId)
        {
            ThrowIfDisposed();
            return lifecycle.ResolveCommand(commandId);
        }

        internal ZentanorCommandReadiness GetCommandReadiness(string commandId)
        {
            ThrowIfDisposed();
            return lifecycle.GetCommandReadiness(commandId);
        }

        public ZentanorCommandDispatch BeginDispatch(ZentanorCommandRoute route)
        {
            ThrowIfDisposed();
            return lifecycle.BeginDispatch(route);
        }

        public void BindRibbonControl(string commandId, object control)
        {
            ThrowIfDisposed();
            lifecycle.BindRibbonControl(commandId, control);
        }

        /// <summary>
        /// Throws when the route resolved for the command names a different module, release or
        /// entry type; all three comparisons are ordinal and case-sensitive.
        /// </summary>
        public void ValidateRibbonCommand(string moduleId,string release,string commandId,string entryType)
        {
            ThrowIfDisposed();
            ZentanorCommandRoute route=lifecycle.ResolveCommand(commandId);
            if(!string.Equals(route.ModuleId,moduleId,StringComparison.Ordinal)||
               !string.Equals(route.Release,release,StringComparison.Ordinal)||
               !string.Equals(route.EntryType,entryType,StringComparison.Ordinal))
                throw new InvalidOperationException("The signed ribbon command does not match the active verified module descriptor.");
        }

        public ZentanorModuleActivity GetActivity(string moduleId)
        {
            ThrowIfDisposed();
            return lifecycle.GetActivity(moduleId);
        }

        /// <summary>
        /// Does not set the disposed flag, so calls made after Shutdown still reach the lifecycle
        /// host and the loader.
        /// </summary>
        public void Shutdown()
        {
            if (disposed) return;
            lifecycle.Shutdown();
        }

        public void Dispose()
        {
            if (disposed) return;
            // The finally block disposes the loader and sets the flag even if shutdown throws; the
            // exception still propagates, and a second Dispose then returns at once.
            try { lifecycle.Shutdown(); }
            finally
            {
                loader.Dispose();
                disposed = true;
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed) throw new ObjectDisposedException("ZentanorModulePlatformBootstrap");
        }

        /// <summary>
        /// Public wrapper around the loader's transaction that allows a single completion: once
        /// Commit or Rollback succeeds, the inner reference is cleared and any later Commit or
        /// Rollback throws.
        /// </summary>
        public sealed class CatalogTransaction : IDisposable
        {
            ZentanorSignedModuleLoader.CatalogTransaction inner;

            internal CatalogTransaction(ZentanorSignedModuleLoader.CatalogTransaction value)
            {
                inner = value;
            }

            public void Commit()
            {
                var transaction = Require();
                transaction.Commit();
                // Cleared only after the inner commit returns, so if the commit throws, the
                // transaction stays available for Rollback or Dispose.
                inner = null;
            }

            public void Rollback()
            {
                var transaction = Require();
                transaction.Rollback();
                inner = null;
            }

            public void Dispose()
            {
                var transaction = inner;
                // Cleared before disposing, so a repeated Dispose, or a Dispose after completion,
                // does nothing.
                inner = null;
                if (transaction != null) transaction.Dispose();
            }

            private ZentanorSignedModuleLoader.CatalogTransaction Require()
            {
                var transaction = inner;
                if (transaction == null) throw new InvalidOperationException("Catalog transaction is complete.");
                return transaction;
            }
        }
    }

}
