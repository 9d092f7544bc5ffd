/*
 * Runs the command: it finds the source viewport, builds the context, shows the placement window,
 * and places the chosen views. On a sheet, the source is the single selected viewport; otherwise a
 * picker dialog or an interactive pick in the model supplies it. In any other view, Read treats
 * the active view itself as the source. Every exception is caught, and its message is shown as a
 * report titled "No views placed".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.SheetStage
{
    public static class SheetStageEntry
    {
        public static void Execute(object application)
        {
            try
            {
                UIApplication app = application as UIApplication;
                if (app == null)
                    throw new InvalidOperationException("A running Revit session is required.");
                UIDocument ui = app.ActiveUIDocument;
                if (ui == null)
                    throw new InvalidOperationException("Open a project sheet or a placed source view.");
                ElementId sourceViewportId = null;
                ViewSheet activeSheet = ui.ActiveView as ViewSheet;
                if (activeSheet != null)
                {
                    HashSet<ElementId> selectedIds = new HashSet<ElementId>(ui.Selection.GetElementIds());
                    // Only viewports on the active sheet count; a single one of them in the
                    // selection is used without asking.
                    List<ElementId> selectedViewports = activeSheet.GetAllViewports().Where(selectedIds.Contains).ToList();
                    if (selectedViewports.Count == 1) sourceViewportId = selectedViewports[0];
                    else using (SheetStageSourcePicker picker = new SheetStageSourcePicker(ui.Document, activeSheet))
                        {
                            DialogResult result = picker.ShowDialog();
                            // Any result other than OK or Retry ends the command; Retry means the
                            // user chose to pick the viewport on the sheet instead.
                            if (result != DialogResult.OK && result != DialogResult.Retry) return;
                            if (result == DialogResult.OK) sourceViewportId = picker.SelectedViewportId;
                            else try { sourceViewportId = ui.Selection.PickObject(ObjectType.Element,
                                    new SourceViewportFilter(activeSheet.Id),
                                    "Pick a source viewport on this sheet").ElementId; }
                                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
                        }
                }
                // A null id here means the active view is not a sheet, so Read uses the active
                // view as the source.
                SheetStageContext context = SheetStageContext.Read(app, sourceViewportId);
                using (SheetStageWindow window = new SheetStageWindow(context))
                {
                    // Views are placed only after the window closes with OK, and only on the
                    // destination and views it recorded.
                    if (window.ShowDialog() != DialogResult.OK) return;
                    SheetStagePlacement.Place(context, window.Destination, window.ChosenViews);
                }
            }
            catch (Exception ex)
            {
                ZalnetraUi.ShowReport(null, "Easy Place Views 0.01.4", "No views placed", ex.Message);
            }
        }

        /// <summary>Allows only viewports on the active sheet.</summary>
        private sealed class SourceViewportFilter : ISelectionFilter
        {
            private readonly ElementId sheetId;
            internal SourceViewportFilter(ElementId id) { sheetId = id; }
            /// <summary>
            /// Accepts only viewports on the given sheet; AllowReference returns false, so only
            /// whole elements can be picked.
            /// </summary>
            public bool AllowElement(Element element)
            {
                Viewport v = element as Viewport;
                return v != null && v.SheetId.Equals(sheetId);
            }
            public bool AllowReference(Reference reference, XYZ position) { return false; }
        }
    }
}
