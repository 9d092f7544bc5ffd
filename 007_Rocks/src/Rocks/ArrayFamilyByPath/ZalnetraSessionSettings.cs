namespace Rocks.ArrayFamilyByPath
{
    internal static class ZalnetraSessionSettings
    {
        /// <summary>
        /// Stores only the last 3D PDF export options used in this
        /// Revit session.
        /// The value is never serialized by the formal ZENTANOR state
        /// codec.
        /// </summary>
        public static ThreeDPdfOptions LastThreeDPdfOptions { get; set; }

        /// <summary>
        /// Returns a shallow field copy, so later edits to the stored options do not change the
        /// caller's copy. Null gives null.
        /// </summary>
        public static ThreeDPdfOptions Clone(ThreeDPdfOptions options)
        {
            if (options == null)
            {
                return null;
            }

            return new ThreeDPdfOptions
            {
                OutputPath = options.OutputPath,
                Quality = options.Quality,
                IncludeLinkedModels = options.IncludeLinkedModels,
                OpenAfterExport = options.OpenAfterExport
            };
        }
    }
}
