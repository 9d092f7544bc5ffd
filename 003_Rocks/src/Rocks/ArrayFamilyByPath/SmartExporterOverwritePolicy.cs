namespace Rocks.ArrayFamilyByPath
{
    /// <summary>Explicit destination collision behavior selected by the user.</summary>
    internal enum SmartExporterOverwritePolicy
    {
        /// <summary>
        /// What to do when the destination file already exists.
        /// </summary>
        SkipExisting,
        CreateNumberedCopy,
        ReplaceExisting
    }
}
