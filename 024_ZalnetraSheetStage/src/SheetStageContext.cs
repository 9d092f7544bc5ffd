/*
 * Gathers the document state for placing views on sheets: it finds the source view and, when
 * known, its viewport and sheet, then lists the views that its section and detail marks point to.
 * The entry point fills a context through Read, the window shows the context's lists, and the
 * placement code writes viewports from the user's choices. Read needs an open project and throws
 * with a message the user can read when the source is unclear. The context is built once and not
 * refreshed, so the view states and the sheet list describe the document as it was when Read ran.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Zalnetra.SheetStage
{
    /// <summary>
    /// One list entry per target view, shared by the All and Selected lists; ToString supplies the
    /// row text in the window's checked list.
    /// </summary>
    internal sealed class ViewChoice
    {
        internal View View;
        /// <summary>
        /// Holds exactly "Not placed" or "On " plus a sheet number; the window and the placement
        /// code compare this text literally to decide whether a view may be checked or placed.
        /// </summary>
        internal string State;
        public override string ToString()
        {
            return View.Name + "  |  " + View.ViewType + "  |  " + State;
        }
    }

    /// <summary>
    /// Wraps a sheet so the sheet drop-down shows "number | name".
    /// </summary>
    internal sealed class SheetChoice
    {
        internal ViewSheet Sheet;
        public override string ToString()
        {
            return Sheet.SheetNumber + "  |  " + Sheet.Name;
        }
    }

    internal sealed class SheetStageContext
    {
        internal Document Document;
        internal View SourceView;
        internal ViewSheet CurrentSheet;
        internal Viewport SourceViewport;
        internal List<ViewChoice> All = new List<ViewChoice>();
        internal List<ViewChoice> Selected = new List<ViewChoice>();
        internal List<SheetChoice> Sheets = new List<SheetChoice>();
        internal List<Viewport> ExistingViewports = new List<Viewport>();
        /// <summary>
        /// Counts viewer marks whose target could not be found, or whose target is a template or
        /// neither a section nor a plan; the window reports this number.
        /// </summary>
        internal int Unresolved;

        internal static SheetStageContext Read(UIApplication app, ElementId sourceViewportId = null)
        {
            UIDocument ui = app.ActiveUIDocument;
            if (ui == null || ui.Document == null || ui.Document.IsFamilyDocument)
                throw new InvalidOperationException("Open a project sheet or a placed source view.");

            SheetStageContext c = new SheetStageContext { Document = ui.Document };
            Document d = c.Document;
            // All viewports in the document are collected once and reused to find the source
            // placement and each target's current sheet.
            c.ExistingViewports.AddRange(new FilteredElementCollector(d)
                .OfClass(typeof(Viewport)).Cast<Viewport>());
            HashSet<ElementId> selectedIds = new HashSet<ElementId>(ui.Selection.GetElementIds());
            View active = ui.ActiveView;
            ViewSheet sheet = active as ViewSheet;
            if (sheet != null)
            {
                // With no explicit id, the viewport must be among the current selection; in both
                // cases it must sit on the active sheet.
                List<Viewport> sourceViewports = c.ExistingViewports.Where(v => (sourceViewportId == null
                    ? selectedIds.Contains(v.Id) : sourceViewportId.Equals(v.Id)) &&
                    v.SheetId.Equals(sheet.Id)).ToList();
                // Zero matches, or several selected viewports on the sheet, stop the command.
                if (sourceViewports.Count != 1)
                    throw new InvalidOperationException("Choose one source viewport on the active sheet.");
                c.CurrentSheet = sheet;
                c.SourceViewport = sourceViewports[0];
                c.SourceView = d.GetElement(c.SourceViewport.ViewId) as View;
            }
            else
            {
                c.SourceView = active;
                // A non-sheet view placed exactly once also yields its viewport and sheet; if it
                // is unplaced, CurrentSheet stays null and the window disables the current-sheet
                // option.
                List<Viewport> placements = c.ExistingViewports.Where(v => v.ViewId.Equals(active.Id)).ToList();
                if (placements.Count == 1)
                {
                    c.SourceViewport = placements[0];
                    c.CurrentSheet = d.GetElement(placements[0].SheetId) as ViewSheet;
                }
            }
            if (c.SourceView == null || c.SourceView.IsTemplate)
                throw new InvalidOperationException("The selected viewport has no usable source view.");

            c.Sheets.AddRange(new FilteredElementCollector(d).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder).OrderBy(s => s.SheetNumber).Select(s => new SheetChoice { Sheet = s }));
            // Non-template sections and plans grouped by name, case-insensitively, used as a
            // fallback when a mark cannot give its view id directly.
            Dictionary<string, List<View>> byName = new FilteredElementCollector(d).OfClass(typeof(View))
                .Cast<View>().Where(v => !v.IsTemplate && (v is ViewSection || v is ViewPlan))
                .GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            Dictionary<ElementId, ViewChoice> choices = new Dictionary<ElementId, ViewChoice>();

            // Each viewer mark collected for the source view is resolved to a target view.
            foreach (Element viewRef in new FilteredElementCollector(d, c.SourceView.Id)
                .OfCategory(BuiltInCategory.OST_Viewers).WhereElementIsNotElementType())
            {
                View target = null;
                try
                {
                    ElementId targetId = ReferenceableViewUtils.GetReferencedViewId(d, viewRef.Id);
                    target = d.GetElement(targetId) as View;
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { }
                if (target == null)
                {
                    Parameter field = viewRef.get_Parameter(BuiltInParameter.REFERENCE_VIEWER_REFERENCE_TEXT);
                    string label = field == null ? null : field.AsString();
                    List<View> candidates;
                    // The label must match exactly one view: if "Detail 3" names two views, the
                    // mark counts as unresolved rather than guessing.
                    if (!string.IsNullOrWhiteSpace(label) && byName.TryGetValue(label, out candidates) && candidates.Count == 1)
                        target = candidates[0];
                }
                if (target == null || target.IsTemplate || (!(target is ViewSection) && !(target is ViewPlan)))
                {
                    c.Unresolved++;
                    continue;
                }
                ViewChoice choice;
                // Several marks that point to the same view share one choice; its State comes from
                // the first viewport found for that view.
                if (!choices.TryGetValue(target.Id, out choice))
                {
                    Viewport placement = c.ExistingViewports.FirstOrDefault(v => v.ViewId.Equals(target.Id));
                    ViewSheet placedSheet = placement == null ? null : d.GetElement(placement.SheetId) as ViewSheet;
                    choice = new ViewChoice
                    {
                        View = target,
                        State = placedSheet == null ? "Not placed" : "On " + placedSheet.SheetNumber
                    };
                    choices.Add(target.Id, choice);
                }
                // A choice enters Selected when any of its marks was selected, added only once.
                if (selectedIds.Contains(viewRef.Id) && !c.Selected.Contains(choice)) c.Selected.Add(choice);
            }
            c.All.AddRange(choices.Values.OrderBy(c2 => c2.View.Name, StringComparer.OrdinalIgnoreCase));
            c.Selected = c.Selected.OrderBy(c2 => c2.View.Name, StringComparer.OrdinalIgnoreCase).ToList();
            return c;
        }
    }
}
