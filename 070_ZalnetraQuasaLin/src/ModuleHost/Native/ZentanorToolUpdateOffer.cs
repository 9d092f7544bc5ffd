/*
 * Holds a staged tool update: private copies of its payload and signature bytes, its catalog, and
 * an optional lease that the offer owns until it is disposed. The byte properties hand out fresh
 * copies, so callers cannot change the stored arrays. RequireUpdateLease checks the lease before
 * any activation hook runs.
 */
using System;
using System.Threading;

namespace Zalnetra.QuasaLin.ModuleHost.Native {
    internal sealed class ZentanorToolUpdateOffer : IDisposable {
        private readonly byte[] payload;
        private readonly byte[] envelope;
        internal readonly ZentanorNativeCatalog Catalog;
        private ZentanorToolUpdateLease lease;
        internal Action RequireActivation;
        internal string Audience = "approved";
        internal ZentanorToolUpdateOffer(byte[] data, byte[] signature, ZentanorNativeCatalog catalog) {
            // Cloning both arrays on entry means later changes to the caller's buffers do not
            // reach the offer; a null array throws here.
            payload = (byte[])data.Clone(); envelope = (byte[])signature.Clone(); Catalog = catalog;
        }
        internal ZentanorToolUpdateOffer(byte[] data, byte[] signature, ZentanorNativeCatalog catalog, ZentanorToolUpdateLease ownership) : this(data, signature, catalog) { lease = ownership; }
        internal byte[] Payload { get { return (byte[])payload.Clone(); } }
        internal byte[] Envelope { get { return (byte[])envelope.Clone(); } }
        internal ZentanorToolUpdateLease UpdateLease { get { return lease; } }
        internal void RequireUpdateLease(string root) {
            // Throws when the lease is absent, whether it was never given or already released by
            // Dispose; otherwise the lease checks the root first, and only then does the optional
            // activation hook run.
            ZentanorToolUpdateLease current = lease; if (current == null) throw new InvalidOperationException("The tool update is not staged or has already been released."); current.Require(root);
            if (RequireActivation != null) RequireActivation();
        }
        /// <summary>
        /// Interlocked.Exchange takes the lease and clears the field in one step, so repeated or
        /// concurrent Dispose calls dispose it at most once.
        /// </summary>
        public void Dispose() { ZentanorToolUpdateLease current = Interlocked.Exchange(ref lease, null); if (current != null) current.Dispose(); }
    }
}
