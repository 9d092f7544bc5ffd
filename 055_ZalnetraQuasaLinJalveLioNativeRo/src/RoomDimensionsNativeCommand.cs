/*
 * Runs a Revit external command that places linear dimensions on rooms in a floor plan view. It
 * first gathers the floor plan views, the linear dimension types and any rooms that are already
 * selected. It then shows a form whose request sets the view, the type, the settings and where the
 * rooms come from. The chosen rooms go to a batch run behind a progress window. The command then
 * selects what was created, saves a report and shows it. A user cancel returns Cancelled, and any
 * other exception shows an error box and returns Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using static Rocks.ArrayFamilyByPath.ZalnetraUi;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    /// <summary>
    /// Used only for interactive picking: it accepts a Room only when its area is positive, so
    /// zero-area rooms cannot be picked.
    /// </summary>
    sealed class NativeRoomFilter : ISelectionFilter
    {
        public bool AllowElement(Element element)
        {
            var room = element as Room;
            return room != null && room.Area > 0;
        }
        /// <summary>
        /// Reference-level picks are never accepted, so only whole elements pass this filter.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) { return false; }
    }

    /// <summary>
    /// In manual mode Revit opens no transaction for the command, so any model change needs a
    /// transaction opened by the code this command calls.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class RoomDimensionsNativeCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uiDocument = data.Application.ActiveUIDocument;
            // With no active document the command ends as Cancelled rather than Failed.
            if (uiDocument == null)
            {
                return Result.Cancelled;
            }
            Document document = uiDocument.Document;
            try
            {
                var floorPlans = RoomRevitContext.FloorPlanViews(document);
                if (floorPlans.Count == 0)
                {
                    // This aborts before any dialog is shown, and the message reaches the user
                    // through the general handler at the end.
                    throw new RoomUnsupportedException("No primary floor plan is available.");
                }
                var types = new List<DimensionType>();
                foreach (DimensionType type in new FilteredElementCollector(document)
                    .OfClass(typeof(DimensionType)))
                {
                    // Only linear-style types are offered, because the command places linear
                    // dimensions.
                    if (type.StyleType == DimensionStyleType.Linear)
                    {
                        types.Add(type);
                    }
                }
                // The ordinal case-insensitive compare gives the form an alphabetical list in
                // which "arial 2.5" sorts before "Arial 3".
                types.Sort((first, second) =>
                    StringComparer.OrdinalIgnoreCase.Compare(first.Name, second.Name));
                if (types.Count == 0)
                {
                    throw new RoomUnsupportedException("No linear dimension type is available.");
                }
                var preselected = new List<Room>();
                // The current selection is screened with the same rule as NativeRoomFilter, and
                // any non-room or zero-area element is silently dropped.
                foreach (ElementId id in uiDocument.Selection.GetElementIds())
                {
                    var room = document.GetElement(id) as Room;
                    if (room != null && room.Area > 0)
                    {
                        preselected.Add(room);
                    }
                }
                RoomDimensionRequest request;
                using (var form = new RoomDimensionForm(
                    document, document.ActiveView, floorPlans, types, preselected))
                {
                    // Closing the dialog in any way other than OK cancels with no changes.
                    if (form.ShowDialog() != DialogResult.OK)
                    {
                        return Result.Cancelled;
                    }
                    // The request is read before the form is disposed at the end of the using
                    // block.
                    request = form.Request;
                }
                // The chosen view is checked again before any room is processed.
                RoomRevitContext.ValidateView(document, request.View);
                List<Room> rooms;
                // Any scope other than Preselected or List falls through to interactive picking.
                if (request.Scope == RoomSelectionScope.Preselected)
                {
                    rooms = preselected;
                }
                else if (request.Scope == RoomSelectionScope.List)
                {
                    rooms = request.ListedRooms;
                }
                else
                {
                    rooms = new List<Room>();
                    // Pressing Escape here raises Revit's OperationCanceledException, which the
                    // handler below turns into Cancelled.
                    foreach (Reference reference in uiDocument.Selection.PickObjects(
                        ObjectType.Element, new NativeRoomFilter(), "Select rooms, then Finish"))
                    {
                        var room = document.GetElement(reference.ElementId) as Room;
                        if (room != null)
                        {
                            rooms.Add(room);
                        }
                    }
                }
                // An empty room set, for example when nothing was preselected, stops the command
                // before the batch runs.
                if (rooms.Count == 0)
                {
                    return Result.Cancelled;
                }
                RoomBatchResult result;
                using (var progress = new RoomProgressForm())
                {
                    progress.Show();
                    // The progress form's UpdateProgress is passed as the callback, so the batch
                    // reports into the window shown just before.
                    result = RoomDimensionBatch.Run(
                        document,
                        request.View,
                        rooms,
                        request.DimensionType,
                        request.Settings,
                        request.Create,
                        request.Replace,
                        progress.UpdateProgress);
                    progress.Hide();
                }
                // Selection and refresh happen only when the dimensioned view is the active one;
                // otherwise the selection is left as it was.
                if (result.CreatedIds.Count > 0 &&
                    document.ActiveView.Id.Equals(request.View.Id))
                {
                    uiDocument.Selection.SetElementIds(result.CreatedIds.ToList());
                    uiDocument.RefreshActiveView();
                }
                string reportPath = null;
                string reportStatus = null;
                // A failed save is not fatal: reportPath stays null and the error text is shown in
                // the report form instead.
                try
                {
                    reportPath = RoomDimensionReportWriter.Save(
                        result,
                        request.View,
                        request.DimensionType,
                        request.Settings,
                        request.Create);
                }
                catch (Exception exception)
                {
                    reportStatus = "Could not save the detailed report: " + exception.Message;
                }
                using (var report = new RoomDimensionReportForm(
                    result, request.Create, reportPath, reportStatus))
                {
                    report.ShowDialog();
                }
                // Succeeded is returned after the report is closed, even if the batch created
                // nothing.
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception exception)
            {
                ShowMessage(
                    null,
                    "Room Dimensions | 0.1.8",
                    "Room Dimensions",
                    exception.Message,
                    MessageBoxIcon.Error);
                return Result.Failed;
            }
        }
    }
}
