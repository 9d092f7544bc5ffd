using System;
using System.Collections.Generic;

namespace ZENTANOR.Tools.GraphicProperties
{
    /// <summary>
    /// Drives the load and save transactions through their interfaces: a load is one batch with a
    /// step per element (a failed element is rolled back alone, a batch that loaded nothing is
    /// rolled back whole); a save writes inside one transaction or rolls it back.
    /// </summary>
    internal static class GraphicTransactionCoordinator
    {
        public static int ApplyBatch<T>(IList<T> targets, IGraphicBatchTransaction transaction, Func<T, bool> apply)
        {
            if (targets == null) throw new ArgumentNullException("targets");
            if (transaction == null) throw new ArgumentNullException("transaction");
            if (apply == null) throw new ArgumentNullException("apply");
            if (targets.Count == 0) return 0;
            if (transaction.StartBatch() != GraphicTransactionState.Started)
                throw new InvalidOperationException("The Graphic Properties load could not start a transaction.");

            int loaded = 0;
            bool finished = false;
            try
            {
                foreach (T target in targets)
                {
                    if (transaction.StartItem() != GraphicTransactionState.Started)
                        throw new InvalidOperationException("The Graphic Properties load could not start an element step.");
                    bool applied;
                    try { applied = apply(target); }
                    catch { applied = false; }
                    if (applied && transaction.CommitItem() == GraphicTransactionState.Committed)
                        loaded++;
                    else if (transaction.RollBackItem() != GraphicTransactionState.RolledBack)
                        throw new InvalidOperationException("A failed Graphic Properties element step could not be rolled back.");
                }
                if (loaded == 0)
                {
                    finished = true;
                    transaction.RollBackBatch();
                    return 0;
                }
                if (transaction.CommitBatch() != GraphicTransactionState.Committed)
                    throw new InvalidOperationException("The Graphic Properties load could not be committed.");
                finished = true;
                return loaded;
            }
            finally
            {
                if (!finished) RollBackQuietly(transaction.RollBackBatch);
            }
        }

        public static void Save(IGraphicSaveTransaction transaction, Action write)
        {
            if (transaction == null) throw new ArgumentNullException("transaction");
            if (write == null) throw new ArgumentNullException("write");
            if (transaction.Start() != GraphicTransactionState.Started)
                throw new InvalidOperationException("The Graphic Properties library could not start a transaction.");
            bool committed = false;
            try
            {
                write();
                if (transaction.Commit() != GraphicTransactionState.Committed)
                    throw new InvalidOperationException("The Graphic Properties library could not be committed.");
                committed = true;
            }
            finally
            {
                if (!committed) RollBackQuietly(transaction.RollBack);
            }
        }

        /// <summary>A rollback after a failure must not hide that failure.</summary>
        private static void RollBackQuietly(Func<GraphicTransactionState> rollBack)
        {
            try { rollBack(); }
            catch { }
        }
    }
}
