/*
 * Carries a staging step's outcome as settable flags and file paths, with no behavior of its own.
 */
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace Zalnetra.QuasaLin.UnifiedInstaller
{
    internal sealed class LiveRibbonStageResult
    {
        public bool PackageInstalled { get; set; }
        public bool CatalogInstalled { get; set; }
        public bool CatalogWasFresh { get; set; }
        /// <summary>
        /// Path properties stay null until a caller assigns them.
        /// </summary>
        public string PackagePath { get; set; }
        public string CatalogPath { get; set; }
        public string PreviousCatalogPath { get; set; }
    }
}
