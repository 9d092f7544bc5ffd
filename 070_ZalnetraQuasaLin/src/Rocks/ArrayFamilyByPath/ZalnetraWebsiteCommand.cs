/*
 * Revit external command that opens a fixed website through the operating system shell. A failure
 * to launch is turned into Result.Failed, with the exception text in Revit's message.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath
{
    [Transaction(TransactionMode.Manual)]
    public class ZalnetraWebsiteCommand : IExternalCommand
    {
        internal const string WebsiteUrl = "https://vendor-site.example/";

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                OpenWebsite();
                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                message = "Could not open the vendor website. " +
                    exception.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// UseShellExecute must be true for a URL to open in the default handler rather than be run
        /// as an executable. It is also callable without a Revit command context.
        /// </summary>
        internal static void OpenWebsite()
        {
            var start = new ProcessStartInfo
            {
                FileName = WebsiteUrl,
                UseShellExecute = true
            };

            Process.Start(start);
        }
    }
}
