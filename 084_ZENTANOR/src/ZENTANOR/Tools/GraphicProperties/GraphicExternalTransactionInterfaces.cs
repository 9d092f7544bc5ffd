/*
 * Shared enums for the graphic-properties tool, plus two IDisposable transaction contracts whose
 * every operation reports its result as a GraphicTransactionState.
 */
using System;

namespace ZENTANOR.Tools.GraphicProperties
{
    /// <summary>
    /// ZentanorToolStateCodec stores this enum as its int value and on import accepts only 0 to 2,
    /// the values of Low, Medium and High.
    /// </summary>
    internal enum GraphicLoadStrength
    {
        Low,
        Medium,
        High
    }

    internal enum GraphicTransactionState
    {
        Uninitialized,
        Started,
        Committed,
        RolledBack,
        Pending,
        Error
    }

    internal interface IGraphicBatchTransaction : IDisposable
    {
        GraphicTransactionState StartBatch();
        GraphicTransactionState StartItem();
        GraphicTransactionState CommitItem();
        GraphicTransactionState RollBackItem();
        GraphicTransactionState CommitBatch();
        GraphicTransactionState RollBackBatch();
    }

    internal interface IGraphicSaveTransaction : IDisposable
    {
        GraphicTransactionState Start();
        GraphicTransactionState Commit();
        GraphicTransactionState RollBack();
    }
}
