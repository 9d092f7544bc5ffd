/*
 * Lets the user respace leader annotations in the active 2D view or sheet through a dialog that
 * can be reopened on a new selection. Each pass wraps one showing of the dialog in a transaction
 * group. The group becomes a single undo step when the dialog reports Applied and is rolled back
 * otherwise. The dialog's Request either ends the loop or asks Choose for a fresh selection, and
 * the gap carries over between passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using InvalidOperationException = Autodesk.Revit.Exceptions.InvalidOperationException;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace Zalnetra.LeaderSpacing
{
    public static class LeaderSpacingEntry
    {
        /// <summary>
        /// Keeps each candidate id once, in first-seen order, and only when the filter built for
        /// the active view accepts the element it resolves to.
        /// </summary>
        private static List<ElementId> EligibleIds(UIDocument ui, IEnumerable<ElementId> candidates)
        {
            EligibleAnnotationFilter filter = new EligibleAnnotationFilter(ui.ActiveGraphicalView);
            return candidates.Distinct().Where(id => filter.AllowElement(ui.Document.GetElement(id))).ToList();
        }

        /// <summary>
        /// Gathers ids in the mode given by request; Pick and any value not tested here fall
        /// through to picking elements one by one.
        /// </summary>
        private static List<ElementId> Choose(UIDocument ui, SelectionRequest request)
        {
            EligibleAnnotationFilter filter = new EligibleAnnotationFilter(ui.ActiveGraphicalView);
            if (request == SelectionRequest.Current) return EligibleIds(ui, ui.Selection.GetElementIds());
            if (request == SelectionRequest.AllInView) return new FilteredElementCollector(ui.Document, ui.ActiveGraphicalView.Id)
                .WhereElementIsNotElementType().ToElements().Where(filter.AllowElement).Select(element => element.Id).ToList();
            if (request == SelectionRequest.Rectangle) return ui.Selection.PickElementsByRectangle(
                filter, "Select leader tags and text notes").Select(element => element.Id).Distinct().ToList();
            return ui.Selection.PickObjects(ObjectType.Element, filter,
                "Pick leader tags and text notes; Finish when done").Select(reference => reference.ElementId)
                .Distinct().ToList();
        }

        public static void Execute(object application)
        {
            // An argument that is not a UIApplication leaves this null, and the first check turns
            // that into a message instead of a crash.
            UIApplication uiApplication = application as UIApplication;
            try
            {
                if (uiApplication == null || uiApplication.ActiveUIDocument == null)
                    throw new InvalidOperationException("Open a 2D Revit view or sheet first.");
                UIDocument ui = uiApplication.ActiveUIDocument;
                if (ui.ActiveGraphicalView == null || ui.ActiveGraphicalView is View3D)
                    throw new InvalidOperationException("Open the source 2D view or sheet first.");
                // IsModifiable is true while a transaction is already open, so a group could not
                // start then; a read-only document cannot be edited at all.
                if (ui.Document.IsReadOnly || ui.Document.IsModifiable)
                    throw new InvalidOperationException("Finish the current edit operation before arranging leaders.");

                List<ElementId> ids = EligibleIds(ui, ui.Selection.GetElementIds());
                if (ids.Count == 0)
                {
                    // With nothing usable preselected the user is asked to pick, and cancelling
                    // that pick ends the command silently.
                    try { ids = Choose(ui, SelectionRequest.Pick); }
                    catch (OperationCanceledException) { return; }
                }
                decimal gap = SpacingPreferences.LoadGap();
                while (true)
                {
                    // A session exists only for two or more ids, so with fewer the dialog opens
                    // without one and no transaction group is created.
                    SpacingSession session = ids.Count >= 2 ? new SpacingSession(ui, ids) : null;
                    SelectionRequest request;
                    bool accepted;
                    using (TransactionGroup group = session == null ? null : new TransactionGroup(
                        ui.Document, "ZENTANOR - Leader Spacing"))
                    {
                        if (group != null && group.Start() != TransactionStatus.Started)
                            throw new InvalidOperationException("Could not start leader spacing.");
                        // The finally below rolls back a group still in the Started state, so an
                        // exception thrown while the dialog is open discards the group's changes.
                        try
                        {
                            using (SpacingWindow window = new SpacingWindow(
                                session, ids.Count, ui.ActiveGraphicalView.Name, gap))
                            {
                                window.ShowDialog();
                                gap = window.GapValue;
                                request = window.Request;
                                accepted = window.Applied;
                            }
                            if (group != null)
                            {
                                if (accepted)
                                {
                                    // Assimilate merges the transactions committed inside the
                                    // group into one undo step under the group's name.
                                    if (group.Assimilate() != TransactionStatus.Committed)
                                        throw new InvalidOperationException("Revit did not save the spacing.");
                                }
                                else group.RollBack();
                            }
                        }
                        finally { if (group != null && group.GetStatus() == TransactionStatus.Started) group.RollBack(); }
                    }
                    if (request == SelectionRequest.Close)
                    {
                        break;
                    }
                    try
                    {
                        // A selection with fewer than two items is reported and the previous ids
                        // are kept, so the next pass reopens the dialog on the old set; a
                        // cancelled pick does the same silently.
                        List<ElementId> next = Choose(ui, request);
                        if (next.Count < 2) Rocks.ArrayFamilyByPath.ZalnetraUi.ShowReport(null, "Leader Spacing",
                            "Selection needs two items", "Select at least two supported leader annotations in the active view.");
                        else ids = next;
                    }
                    catch (OperationCanceledException) { }
                }
                ui.RefreshActiveView();
            }
            catch (Exception ex) { Rocks.ArrayFamilyByPath.ZalnetraUi.ShowReport(null, "Leader Spacing", "Nothing changed", ex.Message); }
        }
    }
}
