namespace Rocks.ArrayFamilyByPath
{
    /// <summary>Final non-fatal state for one discovered export pair.</summary>
    internal enum SmartExportProgressOutcome
    {
        /// <summary>
        /// Final outcome of one export pair.
        /// </summary>
        Succeeded,
        Skipped,
        Failed
    }
}
