/*
 * Holds the export settings: an empty path, Detailed quality, links included and opening after
 * export by default. The chosen quality maps to a Revit level of detail.
 */
namespace Rocks.ArrayFamilyByPath
{
    internal sealed class ThreeDPdfOptions
    {
        public ThreeDPdfOptions()
        {
            OutputPath = string.Empty;
            Quality = ThreeDPdfQuality.Detailed;
            IncludeLinkedModels = true;
            OpenAfterExport = true;
        }

        public string OutputPath { get; set; }
        public ThreeDPdfQuality Quality { get; set; }
        public bool IncludeLinkedModels { get; set; }
        public bool OpenAfterExport { get; set; }

        /// <summary>
        /// Balanced gives 8, Maximum gives 15, and Detailed or any other value gives 12.
        /// </summary>
        public int LevelOfDetail
        {
            get
            {
                if (Quality == ThreeDPdfQuality.Balanced)
                {
                    return 8;
                }
                if (Quality == ThreeDPdfQuality.Maximum)
                {
                    return 15;
                }
                return 12;
            }
        }
    }
}
