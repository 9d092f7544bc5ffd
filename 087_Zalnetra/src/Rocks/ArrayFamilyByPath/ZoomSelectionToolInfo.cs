/*
 * Holds compile-time string constants for the zoom selection tool: its display name, a task
 * number, a version string, and a dialog title that puts an upper-case label before the tool name.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using CoreXYZ = Rocks.ArrayFamilyByPath.ArrayGeometryMath.XYZ;

namespace Rocks.ArrayFamilyByPath
{
    internal static class ZoomSelectionToolInfo
    {
        public const string ToolName = "Zoom Selection";
        public const string TaskNumber = "06";
        /// <summary>
        /// Keep in step with ZentanorModuleBuildInfo.Release, which holds the same "0.2.0".
        /// </summary>
        public const string Version = "0.2.0";
        public const string DialogTitle =
            "ZENTANOR | Zoom Selection";
    }
}
