using System;
using System.IO;

namespace Rocks.ArrayFamilyByPath
{
    internal static class SmartExporterStorage
    {
        /// <summary>Stable user-temp location; not dependent on the add-in/module load directory.</summary>
        internal static string TemporaryRoot
        {
            get { return Path.GetTempPath(); }
        }

        /// <summary>Per-user settings root; not the installed module directory.</summary>
        internal static string SettingsRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EXAMPLECO", "RevitToolbar", "SmartExporter"); }
        }

        /// <summary>Visible default export root: user's Desktop folder, without LocalApplicationData fallback.</summary>
        internal static string ExportRoot
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
        }
    }
}
