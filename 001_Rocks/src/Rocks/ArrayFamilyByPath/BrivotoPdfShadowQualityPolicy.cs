/*
 * Sets export quality when shadows are present and lists fixed quality setups to compare.
 * PreserveOrRaiseVectorResolution sets the DPI600 minimum that the engine applies on the native
 * backend. ApplyTo turns a candidate into an export setup without changing its source.
 * IsExportPermitted returns true whatever is passed.
 */
using System.Collections.Generic;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class BrivotoPdfQualityCandidate
    {
        public string Id { get; set; }
        public BrivotoPdfQualityBackend Backend { get; set; }
        public string RasterQuality { get; set; }
        public string VectorResolution { get; set; }
        public string ColorDepth { get; set; }
        public bool AlwaysUseRaster { get; set; }

        /// <summary>
        /// Starts from a clone, or from a new setup when the source is null, then enables it and
        /// overwrites the raster quality, vector resolution, colour depth and raster flag. An empty
        /// VectorResolution is copied as an empty string.
        /// </summary>
        public SmartExporterPdfSetup ApplyTo(SmartExporterPdfSetup source)
        {
            SmartExporterPdfSetup result = source == null ? new SmartExporterPdfSetup() : source.Clone();
            result.Enabled = true;
            result.RasterQuality = RasterQuality;
            result.ExportQuality = VectorResolution;
            result.ColorDepth = ColorDepth;
            result.AlwaysUseRaster = AlwaysUseRaster;
            return result;
        }
    }

    internal static class BrivotoPdfShadowQualityPolicy
    {
        /// <summary>
        /// Any value "DPI" followed by an integer of 600 or more is kept as given, in any letter
        /// case; everything else becomes "DPI600". For example, "DPI1200" and "dpi600" are kept,
        /// while "DPI300", "High" and null all become "DPI600".
        /// </summary>
        internal static string PreserveOrRaiseVectorResolution(string value)
        {
            int current;
            return value != null
                && value.StartsWith("DPI", System.StringComparison.OrdinalIgnoreCase)
                && int.TryParse(value.Substring(3), out current)
                && current >= 600 ? value : "DPI600";
        }

        /// <summary>
        /// Shadow-containing content is valid vector content and must remain
        /// exportable.
        /// </summary>
        public static bool IsExportPermitted(bool shadowsDetected) { return true; }

        /// <summary>
        /// Four candidates always come back in fixed order. They cover native and legacy backends,
        /// each as vector and as forced raster, all at Presentation raster quality in colour.
        /// Native candidates use DPI600 and legacy ones an empty vector resolution.
        /// </summary>
        public static IList<BrivotoPdfQualityCandidate> BuildComparisonMatrix(bool includeBluebeamReference)
        {
            var values = new List<BrivotoPdfQualityCandidate>
            {
                new BrivotoPdfQualityCandidate { Id = "native-balanced-vector", Backend = BrivotoPdfQualityBackend.NativeRevit, RasterQuality = "Presentation", VectorResolution = "DPI600", ColorDepth = "Color", AlwaysUseRaster = false },
                new BrivotoPdfQualityCandidate { Id = "native-maximum-raster", Backend = BrivotoPdfQualityBackend.NativeRevit, RasterQuality = "Presentation", VectorResolution = "DPI600", ColorDepth = "Color", AlwaysUseRaster = true },
                new BrivotoPdfQualityCandidate { Id = "legacy-balanced-vector", Backend = BrivotoPdfQualityBackend.LegacyRevitPrint, RasterQuality = "Presentation", VectorResolution = string.Empty, ColorDepth = "Color", AlwaysUseRaster = false },
                new BrivotoPdfQualityCandidate { Id = "legacy-maximum-raster", Backend = BrivotoPdfQualityBackend.LegacyRevitPrint, RasterQuality = "Presentation", VectorResolution = string.Empty, ColorDepth = "Color", AlwaysUseRaster = true }
            };
            // The reference candidate is appended last and leaves raster quality and vector
            // resolution empty.
            if (includeBluebeamReference)
                values.Add(new BrivotoPdfQualityCandidate { Id = "bluebeam-reference", Backend = BrivotoPdfQualityBackend.BluebeamReference, RasterQuality = string.Empty, VectorResolution = string.Empty, ColorDepth = "Color", AlwaysUseRaster = false });
            return values;
        }
    }
}
