namespace Zalnetra.JalveLio.ProductionBatches
{
    /// <summary>
    /// How one issued or current piece compares with an imported Batch Info file; the import
    /// window's filter lists these in this order.
    /// </summary>
    internal enum BatchInfoStatus { Matching, Modified, Missing, New, Review }
}
