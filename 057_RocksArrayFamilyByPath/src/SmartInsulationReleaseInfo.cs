using System;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>The tool's name and version for the window footer (no release history ships with it).</summary>
    internal static class SmartInsulationReleaseInfo
    {
        public static readonly ToolReleaseInfo Current = new ToolReleaseInfo(
            "Smart Insulation", "0.1.0", new ToolRelease("0.1.0", new DateTime(2026, 10, 1)));
    }
}
