/*
 * Writes the chosen views as viewports on one sheet, and stores the window's two mode preferences
 * as a small XML file. Place checks every choice first, then creates every viewport in a single
 * transaction, so a failure leaves the sheet unchanged. The preferences load with false defaults
 * when the file is missing, unreadable or malformed, and a save that fails is ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.SheetStage
{
    /// <summary>Transactional view placement on a chosen sheet.</summary>
    internal static class SheetStagePlacement
    {
        private const double MillimetersPerFoot = 304.8;
        /// <summary>
        /// Step between successive viewports, applied to both X and Y in sheet units.
        /// </summary>
        private const double PlacementOffset = 0.03280839895013123;
        /// <summary>
        /// Returns the number of viewports created; it throws before any change if the document is
        /// read-only or a family, if the list is empty, or if any view is duplicated, already
        /// placed or not allowed on the sheet.
        /// </summary>
        internal static int Place(SheetStageContext context, ViewSheet sheet, IList<ViewChoice> choices)
        {
            Document d = context.Document;
            if (d.IsReadOnly || d.IsFamilyDocument || choices == null || choices.Count == 0)
                throw new InvalidOperationException("A writable project and at least one view are required.");
            // Two entries for the same view, for example [A, B, A], give 2 distinct ids against a
            // count of 3 and are rejected.
            if (choices.Select(c => c.View.Id).Distinct().Count() != choices.Count)
                throw new InvalidOperationException("The view selection contains duplicates.");
            foreach (ViewChoice choice in choices)
                if (choice.State != "Not placed" || !Viewport.CanAddViewToSheet(d, sheet.Id, choice.View.Id))
                    throw new InvalidOperationException("A selected view is already placed or cannot go on this sheet: " + choice.View.Name);
            // The sheet outline's midpoint in U and V becomes the anchor for the first viewport.
            XYZ center = new XYZ((sheet.Outline.Min.U + sheet.Outline.Max.U) / 2, (sheet.Outline.Min.V + sheet.Outline.Max.V) / 2, 0);
            using (Transaction t = new Transaction(d, "ZENTANOR SheetStage - place views"))
            {
                if (t.Start() != TransactionStatus.Started) throw new InvalidOperationException("Could not start sheet placement.");
                try
                {
                    int i = 0;
                    foreach (ViewChoice choice in choices)
                    {
                        // Each view is checked again just before it is created, because earlier
                        // creations in this transaction can change what the sheet accepts.
                        if (!Viewport.CanAddViewToSheet(d, sheet.Id, choice.View.Id))
                            throw new InvalidOperationException("The view became unavailable: " + choice.View.Name);
                        // Views cascade diagonally from the center: view i sits i steps right and
                        // i steps down, so the third view is at center.X + 2 × offset, center.Y −
                        // 2 × offset.
                        Viewport.Create(d, sheet.Id, choice.View.Id,
                            new XYZ(center.X + i * PlacementOffset, center.Y - i * PlacementOffset, 0));
                        i++;
                    }
                    // If the commit fails, or anything above throws, the transaction is still
                    // started and the finally block rolls back every viewport created so far.
                    if (t.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Sheet placement did not commit.");
                }
                finally { if (t.GetStatus() == TransactionStatus.Started) t.RollBack(); }
                return choices.Count;
            }
        }
    }

    /// <summary>
    /// Remembers whether the window last used all marks and another sheet; the file lives under the
    /// user's application data folder.
    /// </summary>
    internal sealed class SheetStagePreferences
    {
        internal bool PreferAllMarks;
        internal bool PreferAnotherSheet;
        private static string PathName
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ZALNETRA", "SheetStage", "settings.xml");
            }
        }
        internal static SheetStagePreferences Load() { return Load(PathName); }
        /// <summary>
        /// The root must be named "sheetStage"; any other root, a missing file, an access error or
        /// bad XML returns both flags false.
        /// </summary>
        internal static SheetStagePreferences Load(string path)
        {
            SheetStagePreferences preferences = new SheetStagePreferences();
            try
            {
                XmlDocument document = new XmlDocument();
                document.Load(path);
                XmlElement root = document.DocumentElement;
                if (root == null || root.Name != "sheetStage") return preferences;
                // Only the exact text "true" sets a flag, so "True" or a missing attribute reads
                // as false.
                preferences.PreferAllMarks = root.GetAttribute("allMarks") == "true";
                preferences.PreferAnotherSheet = root.GetAttribute("anotherSheet") == "true";
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (XmlException) { }
            return preferences;
        }
        internal void Save() { Save(PathName); }
        internal void Save(string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                XmlDocument document = new XmlDocument();
                XmlElement root = document.CreateElement("sheetStage");
                root.SetAttribute("allMarks", PreferAllMarks ? "true" : "false");
                root.SetAttribute("anotherSheet", PreferAnotherSheet ? "true" : "false");
                document.AppendChild(root);
                // The XML is written to a side file first and then swapped in, through
                // File.Replace or File.Move, so a failed write does not truncate the existing
                // settings.
                string temporary = path + ".tmp";
                document.Save(temporary);
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
