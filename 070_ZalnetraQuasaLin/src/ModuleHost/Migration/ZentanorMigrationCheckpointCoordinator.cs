using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Zalnetra.QuasaLin.ModuleHost.Migration
{
    /// <summary>
    /// Chooses which signed catalog runs and, when that means a change, opens the durable
    /// checkpoint operation for it. A candidate that verifies and differs from the checkpointed
    /// snapshot needs activation; one equal to it is selected as it stands; a missing or failing
    /// candidate is rejected and the checkpointed snapshot stays selected.
    /// </summary>
    public sealed class ZentanorMigrationCheckpointCoordinator<TCatalog>
    {
        private readonly IZentanorMigrationCheckpointStore store;
        private readonly IZentanorMigrationSnapshotVerifier<TCatalog> verifier;

        public ZentanorMigrationCheckpointCoordinator(IZentanorMigrationCheckpointStore checkpointStore, IZentanorMigrationSnapshotVerifier<TCatalog> snapshotVerifier)
        {
            store = checkpointStore;
            verifier = snapshotVerifier;
        }

        public ZentanorMigrationDecision<TCatalog> Evaluate(ZentanorMigrationSignedSnapshot candidate, DateTime utcNow)
        {
            ZentanorMigrationCheckpointView view = store.Read(utcNow);
            string rejected = null;
            ZentanorMigrationVerifiedSnapshot<TCatalog> next = null;
            if (candidate == null) rejected = "No candidate catalog was captured.";
            else
            {
                try { next = VerifyOne(candidate, utcNow); }
                catch (Exception error) { rejected = error.Message; }
            }
            if (next != null)
            {
                bool current = ZentanorMigrationCheckpointCodec.Equivalent(view.ReplaySnapshot, candidate);
                return Decide(view, next, !current, false, current ? "Installed tools match the signed catalog." : "The signed catalog was applied.");
            }
            // Without a usable candidate the checkpointed snapshot is verified again and kept; with
            // neither, nothing can run.
            if (view.ReplaySnapshot == null) throw new InvalidDataException("No verified ZENTANOR catalog is available. " + rejected);
            ZentanorMigrationVerifiedSnapshot<TCatalog> replay = VerifyOne(view.ReplaySnapshot, utcNow);
            return Decide(view, replay, false, true, "The candidate catalog was rejected; the checkpointed catalog stays active. " + rejected);
        }

        /// <summary>
        /// Opens the durable operation for a decision this coordinator made; the lease bounds how
        /// long the prepared operation may stay open.
        /// </summary>
        public ZentanorMigrationCheckpointTransaction<TCatalog> Prepare(ZentanorMigrationDecision<TCatalog> decision, string operationId, DateTime utcNow, TimeSpan lease)
        {
            if (decision == null || decision.Authorization == null || !object.ReferenceEquals(decision.Authorization.Owner, this) || !decision.RequiresActivation)
                throw new InvalidOperationException("The migration decision was not made by this coordinator for activation.");
            ZentanorMigrationAuthorizedDecision<TCatalog> authorized = decision.Authorization;
            // The snapshot written is the one that was verified, unchanged since.
            if (Sha256(authorized.Snapshot.NativePayload) != authorized.NativeGenerationSha256 || Sha256(authorized.Snapshot.LegacyEnvelope) != authorized.LegacyEnvelopeSha256)
                throw new InvalidDataException("The verified migration snapshot changed.");
            ZentanorMigrationPreparedWrite write = store.Prepare(decision.BaseRevision, operationId, utcNow, utcNow + lease, authorized.Snapshot);
            return new ZentanorMigrationCheckpointTransaction<TCatalog>(store, write, decision.Selected.Catalog);
        }

        private ZentanorMigrationVerifiedSnapshot<TCatalog> VerifyOne(ZentanorMigrationSignedSnapshot snapshot, DateTime utcNow)
        {
            ZentanorMigrationCheckpointCodec.ValidateSnapshot(snapshot);
            ZentanorMigrationSignedSnapshot copy = ZentanorMigrationCheckpointCodec.Clone(snapshot);
            TCatalog catalog = verifier.Verify(copy, utcNow);
            if (catalog == null) throw new InvalidDataException("The signed catalog did not verify.");
            return new ZentanorMigrationVerifiedSnapshot<TCatalog>
            {
                Snapshot = copy,
                Catalog = catalog,
                NativeGenerationSha256 = Sha256(copy.NativePayload),
                LegacyEnvelopeSha256 = Sha256(copy.LegacyEnvelope)
            };
        }

        private ZentanorMigrationDecision<TCatalog> Decide(ZentanorMigrationCheckpointView view, ZentanorMigrationVerifiedSnapshot<TCatalog> selected, bool activate, bool rejected, string detail)
        {
            return new ZentanorMigrationDecision<TCatalog>
            {
                BaseRevision = view.Revision,
                RequiresActivation = activate,
                CandidateRejected = rejected,
                Detail = detail,
                Selected = selected,
                Authorization = new ZentanorMigrationAuthorizedDecision<TCatalog>
                {
                    Owner = this,
                    Snapshot = ZentanorMigrationCheckpointCodec.Clone(selected.Snapshot),
                    NativeGenerationSha256 = selected.NativeGenerationSha256,
                    LegacyEnvelopeSha256 = selected.LegacyEnvelopeSha256
                }
            };
        }

        internal static string Sha256(byte[] bytes)
        {
            if (bytes == null) return null;
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }
    }

    /// <summary>
    /// One open checkpoint operation: the catalog it activates and the durable steps the commit
    /// protocol drives, each naming the revision the last step returned. Disposing releases the
    /// operation's ownership.
    /// </summary>
    public sealed class ZentanorMigrationCheckpointTransaction<TCatalog> : IDisposable
    {
        private readonly IZentanorMigrationCheckpointStore store;
        private readonly ZentanorMigrationPreparedWrite write;
        private long revision;

        internal ZentanorMigrationCheckpointTransaction(IZentanorMigrationCheckpointStore checkpointStore, ZentanorMigrationPreparedWrite prepared, TCatalog catalog)
        {
            store = checkpointStore;
            write = prepared;
            revision = prepared.Revision;
            ActivationCatalog = catalog;
        }

        public TCatalog ActivationCatalog { get; }

        internal void CommitCandidate(DateTime utcNow) { revision = store.CommitCandidate(write.OperationId, revision, utcNow).Revision; }
        internal void CommitDecision(DateTime utcNow) { revision = store.CommitDecision(write.OperationId, revision, utcNow).Revision; }
        internal void FinalizeCandidate(DateTime utcNow) { revision = store.FinalizeCandidate(write.OperationId, revision, utcNow).Revision; }

        /// <summary>
        /// Returns the durable checkpoint to the snapshot it held before Prepare. The store refuses
        /// once the decision is durable.
        /// </summary>
        public void RollbackDurable(DateTime utcNow) { revision = store.Rollback(write.OperationId, revision, utcNow).Revision; }

        public void Dispose() { if (write.Ownership != null) write.Ownership.Dispose(); }
    }

    /// <summary>
    /// Commits an activated catalog in the one order that keeps disk and runtime recoverable: the
    /// candidate is made durable, then the decision, then the runtime commits, then the candidate
    /// becomes the committed snapshot. A failure before the decision rolls back runtime and disk
    /// and rethrows (as an AggregateException when a rollback also fails); after the decision the
    /// outcome says what is left to do.
    /// </summary>
    internal static class ZentanorMigrationCommitProtocol
    {
        internal static ZentanorMigrationCommitResult Commit<TCatalog>(ZentanorMigrationCheckpointTransaction<TCatalog> checkpoint, IZentanorMigrationRuntimeCommitPort runtime, DateTime utcNow)
        {
            try { checkpoint.CommitCandidate(utcNow); }
            catch (Exception error)
            {
                List<Exception> failures = new List<Exception> { error };
                try { runtime.Rollback(); } catch (Exception rollback) { failures.Add(rollback); }
                try { checkpoint.RollbackDurable(utcNow); } catch (Exception rollback) { failures.Add(rollback); }
                if (failures.Count > 1) throw new AggregateException("The catalog commit failed and could not be rolled back.", failures);
                throw;
            }
            // Whether a failed decision write reached the disk cannot be known here.
            try { checkpoint.CommitDecision(utcNow); }
            catch (Exception error) { return new ZentanorMigrationCommitResult { Outcome = ZentanorMigrationCommitOutcome.DecisionIndeterminateRestartRequired, PostDecisionError = error }; }
            try { runtime.Commit(); }
            catch (Exception error) { return new ZentanorMigrationCommitResult { Outcome = ZentanorMigrationCommitOutcome.CommittedRuntimeRestartRequired, PostDecisionError = error }; }
            // A durable decision is rolled forward by the store's next mutation, so a failed
            // finalize only leaves cleanup pending.
            try { checkpoint.FinalizeCandidate(utcNow); }
            catch (Exception error) { return new ZentanorMigrationCommitResult { Outcome = ZentanorMigrationCommitOutcome.CommittedCleanupPending, PostDecisionError = error }; }
            return new ZentanorMigrationCommitResult { Outcome = ZentanorMigrationCommitOutcome.Committed };
        }
    }
}
