/*
 * Deletes the .pcp plot file that sits beside an exported .dwg, but only when the caller does not
 * ask to keep it and the .dwg path really exists.
 */
using System;
using System.IO;

namespace Rocks.ArrayFamilyByPath
{
    internal static class DwgCompanionFileCleaner
    {
        internal static void DeletePcpAfterSuccessfulExport(string dwgPath, bool keepPcp, Action<string> report)
        {
            if (keepPcp || string.IsNullOrWhiteSpace(dwgPath) ||
                !string.Equals(Path.GetExtension(dwgPath), ".dwg", StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(dwgPath))
                return;
            string pcp = Path.ChangeExtension(dwgPath, ".pcp");
            if (!File.Exists(pcp))
                return;
            // A failed delete is not thrown: it goes to the optional report callback, so a
            // successful DWG export is never undone by this cleanup.
            try { File.Delete(pcp); }
            catch (Exception ex) { if (report != null) report("The DWG was created, but its PCP plot file could not be removed: " + pcp + " - " + ex.Message); }
        }
    }
}
