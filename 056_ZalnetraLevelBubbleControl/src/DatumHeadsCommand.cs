/*
 * Runs the datum-heads command in Revit, starting either from the external-command interface or
 * from pyRevit. It checks the document, collects any preselected levels and grids, and reads the
 * user's settings from an options dialog. Cleaning grid circles across chosen or all views is
 * handled first, and every other action needs an eligible active view. The datums are then
 * collected by the chosen scope, which can be the preselection, picked elements, the active view,
 * or picked ends. They go to GridCircleCleaner or DatumHeadVisibility, and a report follows. The
 * Filter class and DatumGeometry decide which datums are eligible and which end lies where.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using Rocks.ArrayFamilyByPath;
using View = Autodesk.Revit.DB.View;

namespace Zalnetra.LevelBubbleControl;

[Transaction(TransactionMode.Manual)]
public sealed class DatumHeadsCommand : IExternalCommand
{
    /// <summary>
    /// Used as the caption of both the warning window and the report window.
    /// </summary>
    internal const string Title = "Datum Heads | v0.2.2";

    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        return Run(data.Application, ref message);
    }

    /// <summary>In-process entry for pyRevit (same AppDomain; avoids double API invoke in CLR assembly mode).</summary>
    public static void RunFromPyRevit(UIApplication application)
    {
        // The message is thrown away here; Run already shows failures to the user in a warning
        // dialog.
        string message = "";
        Run(application, ref message);
    }

    private static Result Run(UIApplication app, ref string message)
    {
        try
        {
            UIDocument ui = app.ActiveUIDocument;
            // An active document must exist and be an editable project, not a family.
            if (ui == null || ui.Document.IsFamilyDocument || ui.Document.IsReadOnly)
                throw new InvalidOperationException("Open an editable project.");
            Document doc = ui.Document;
            View view = ui.ActiveView;

            IEnumerable<DatumPlane> preSelection = ui.Selection.GetElementIds()
                .Select(doc.GetElement).OfType<DatumPlane>();
            // Only Level and Grid elements are kept, and their count goes to the options dialog.
            List<DatumPlane> allPre = preSelection.Where(d => d is Grid || d is Level).ToList();

            HeadSettings settings;
            using (DatumHeadsOptions dialog = new DatumHeadsOptions(allPre.Count))
            {
                if (dialog.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                settings = dialog.Settings;
            }
            // Cleaning across chosen or all views does not depend on the active view, so it runs
            // before the eligibility check at the active view.
            if (settings.Action == HeadAction.CleanGrids && (settings.Scope == HeadScope.ChooseViews || settings.Scope == HeadScope.AllViews))
            {
                // Views are sorted by view type name, then by view name, for the picker.
                List<View> views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(DatumGeometry.EligibleView).OrderBy(v => v.ViewType.ToString()).ThenBy(v => v.Name).ToList();
                if (settings.Scope == HeadScope.ChooseViews)
                {
                    string currentProject = doc.ProjectInformation.UniqueId;
                    // The saved view ids are offered as preselected only when they were saved for
                    // this project's ProjectInformation UniqueId; otherwise the picker starts
                    // empty.
                    using (DatumViewPicker picker = new DatumViewPicker(views.Select(v => new ViewChoice { Id = v.UniqueId, Name = v.ViewType + " | " + v.Name }).ToList(), settings.Project == currentProject ? settings.Views : new List<string>()))
                    {
                        if (picker.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                        // The picker's choice is saved together with the current project id, so
                        // the next run can restore it.
                        settings.Project = currentProject; settings.Views = picker.ResultIds; settings.Save();
                        views = views.Where(v => settings.Views.Contains(v.UniqueId)).ToList();
                    }
                }
                // Null is passed for the element-id set, where the single-view call below passes
                // the picked grid ids.
                GridCircleCleaner.Run(doc, views, null, settings.Gap);
                return Result.Succeeded;
            }
            // Every later path picks or collects datums in the active view, so it must be a plan
            // or section that is not a template.
            if (!DatumGeometry.EligibleView(view)) throw new InvalidOperationException("Activate a plan, section or elevation for picking. Project view scopes can run from any view.");
            Filter filter = new Filter { Settings = settings, View = view };
            List<DatumPlane> list = new List<DatumPlane>();
            List<HeadTarget> targets = new List<HeadTarget>();
            switch (settings.Scope)
            {
                // Preselected datums go through the same filter as picked ones, so the kind and
                // action rules apply to them as well.
                case HeadScope.Selection: list.AddRange(allPre.Where(filter.AllowElement)); break;
                case HeadScope.Pick: list.AddRange(ui.Selection.PickObjects(ObjectType.Element, filter, "Select levels or grids, then Finish").Select(r => (DatumPlane)doc.GetElement(r.ElementId))); break;
                case HeadScope.ActiveView: list.AddRange(new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().Where(filter.AllowElement).Cast<DatumPlane>()); break;
                // Point picks fill targets directly, one end for each picked point: the end
                // nearest that point. Show is set later, by Apply.
                case HeadScope.PickEnds:
                    foreach (Reference reference in ui.Selection.PickObjects(ObjectType.PointOnElement, filter, "Pick near the required ends, then Finish"))
                    {
                        DatumPlane datum = (DatumPlane)doc.GetElement(reference.ElementId);
                        XYZ[] ends = DatumHeadPicking.HeadPoints(datum, view);
                        if (reference.GlobalPoint == null) continue;
                        targets.Add(new HeadTarget { Datum = datum, End = DatumHeadPicking.ClosestEnd(ends, reference.GlobalPoint, view.ViewDirection) });
                    }
                    break;
            }
            // Only list is used here, so the PickEnds scope, which fills targets instead, reaches
            // the exception below.
            if (settings.Action == HeadAction.CleanGrids)
            {
                if (list.Count == 0)
                    throw new InvalidOperationException("No eligible straight grids were selected.");
                GridCircleCleaner.Run(doc, new List<View> { view }, new HashSet<ElementId>(list.Select(e => e.Id)), settings.Gap);
                return Result.Succeeded;
            }
            if (list.Count == 0 && targets.Count == 0) throw new InvalidOperationException("No eligible levels or grids were selected.");
            if (settings.Action == HeadAction.Swap)
            {
                // The view is checked again after picking, because the heads are read and written
                // in the view captured at the start.
                if (!ui.ActiveView.Id.Equals(view.Id))
                    throw new InvalidOperationException("The active view changed. No heads were changed.");
                HeadChangeResult swapResult = DatumHeadVisibility.Swap(doc, view, list);
                ui.RefreshActiveView();
                Report(view, swapResult, "swapped between the two ends");
                DatumViewRefresh.AfterReport(app, ui, view);
                return Result.Succeeded;
            }
            // The user picks one side point for the whole run, and each datum gets its end nearest
            // that point. This is skipped when both ends are requested or when the list is empty.
            XYZ side = list.Count > 0 && settings.End != HeadEnd.Both ? DatumHeadPicking.PickSide(ui, view) : null;
            foreach (DatumPlane datum in list)
            {
                if (settings.End == HeadEnd.Both) { targets.Add(new HeadTarget { Datum = datum, End = DatumEnds.End0 }); targets.Add(new HeadTarget { Datum = datum, End = DatumEnds.End1 }); }
                else { XYZ[] ends = DatumHeadPicking.HeadPoints(datum, view); targets.Add(new HeadTarget { Datum = datum, End = DatumHeadPicking.ClosestEnd(ends, side, view.ViewDirection) }); }
            }
            if (!ui.ActiveView.Id.Equals(view.Id))
                throw new InvalidOperationException("The active view changed. No heads were changed.");
            // Any action that is neither Swap nor CleanGrids hides heads, unless the action is
            // Show.
            bool show = settings.Action == HeadAction.Show;
            HeadChangeResult result = DatumHeadVisibility.Apply(doc, view, targets, show);
            ui.RefreshActiveView();
            Report(view, result, "set to " + (show ? "shown" : "hidden"));
            DatumViewRefresh.AfterReport(app, ui, view);
            return Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception error)
        {
            // The message is returned to Revit and also shown in a warning dialog.
            message = error.Message;
            ZalnetraUi.ShowMessage(null, Title, "Action not completed", message, MessageBoxIcon.Warning);
            return Result.Failed;
        }
    }

    /// <summary>
    /// The heading is chosen in this order: "No heads changed" when Applied is 0, otherwise
    /// "Complete" when there are no failures, otherwise "Completed with skipped heads".
    /// </summary>
    private static void Report(View view, HeadChangeResult result, string action)
    {
        ZalnetraUi.ShowReport(null, Title, result.Applied == 0 ? "No heads changed" : result.Failures.Count == 0 ? "Complete" : "Completed with skipped heads",
            "View: " + view.Name + " [" + view.Id + "]\n" + result.Applied + " ends " + action + "; API state verified after commit.\n" + string.Join("\n", result.Details) + (result.Failures.Count == 0 ? "" : "\n\nNot changed:\n" + string.Join("\n", result.Failures)));
    }

    private sealed class Filter : ISelectionFilter
    {
        internal HeadSettings Settings;
        internal View View;
        public bool AllowElement(Element e)
        {
            // Only levels and grids pass. CleanGrids accepts only straight grids, and the other
            // actions keep only the kind chosen in the settings.
            if (!(e is Level || e is Grid)) return false;
            if (Settings.Action == HeadAction.CleanGrids && (!(e is Grid) || ((Grid)e).IsCurved)) return false;
            if (Settings.Action != HeadAction.CleanGrids && ((Settings.Kind == HeadKind.Grids && !(e is Grid)) || (Settings.Kind == HeadKind.Levels && !(e is Level)))) return false;
            // A datum whose ends cannot be worked out in this view throws in DatumGeometry.Ends,
            // for example when it has no curves there. Such a datum is rejected.
            try { DatumGeometry.Ends((DatumPlane)e, View); return true; } catch { return false; }
        }
        public bool AllowReference(Reference reference, XYZ point)
        {
            // Every picked point on an allowed element is accepted.
            return true;
        }
    }
}

internal static class DatumGeometry
{
    /// <summary>
    /// A view qualifies if it is a ViewPlan or ViewSection and is not a template.
    /// </summary>
    internal static bool EligibleView(View view) { return view != null && !view.IsTemplate && (view is ViewPlan || view is ViewSection); }
    /// <summary>
    /// This removes the part of the vector that lies along the view direction. For example, with
    /// direction (0,0,1), the value (3,4,5) becomes (3,4,0).
    /// </summary>
    internal static XYZ InPlane(XYZ value, View view) { return value.Subtract(view.ViewDirection.Multiply(value.DotProduct(view.ViewDirection))); }
    internal static XYZ[] Ends(DatumPlane datum, View view)
    {
        IList<Curve> model = datum.GetCurvesInView(DatumExtentType.Model, view);
        IList<Curve> head = datum.GetCurvesInView(DatumExtentType.ViewSpecific, view);
        // View-specific curves are used when there are any, and model curves otherwise. The
        // longest curve stands for the head line.
        IList<Curve> selected = head != null && head.Count > 0 ? head : model;
        Curve headCurve = selected.OrderByDescending(c => c.Length).First();
        XYZ first = headCurve.GetEndPoint(0), second = headCurve.GetEndPoint(1);
        Curve axisCurve = (datum is Grid)
            ? ((Grid)datum).Curve
            : model.OrderByDescending(c => c.Length).First();
        Curve axis = axisCurve;
        // The ends are swapped when the head line runs against the axis in the view plane. For
        // example, a head from (10,0,0) to (0,0,0) against an axis from (0,0,0) to (5,0,0) gives a
        // dot product of -50, so the ends are returned as (0,0,0) and (10,0,0).
        if (InPlane(second.Subtract(first), view).DotProduct(InPlane(axis.GetEndPoint(1).Subtract(axis.GetEndPoint(0)), view)) < 0) { XYZ swap = first; first = second; second = swap; }
        return new[] { first, second };
    }
}

internal sealed class HeadTarget
{
    internal DatumPlane Datum;
    internal DatumEnds End;
    internal bool Show;
    /// <summary>
    /// Builds the text used in reports, for example "Name [Id] / End0".
    /// </summary>
    internal string Label { get { return Datum.Name + " [" + Datum.Id + "] / " + End; } }
}

internal sealed class HeadChangeResult
{
    /// <summary>
    /// The number of ends that were verified after the commit. It is set only when Execute
    /// finishes.
    /// </summary>
    internal int Applied;
    internal readonly List<string> Details = new List<string>();
    internal readonly List<string> Failures = new List<string>();
}
