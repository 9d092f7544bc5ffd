/*
 * Traces a Revit view's crop boundary as detail lines in that view. The entry point builds a
 * context from the active document: it picks a target view from the current selection or the
 * active view, and gathers the drawable views and line styles. It then shows a dialog in a loop,
 * and a Retry result lets the user pick a viewport on a sheet, whose view replaces the target
 * before the dialog shows again. The drawing routine checks and projects every crop segment first
 * and only then creates all lines inside one transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Rocks.ArrayFamilyByPath;
using System;
using System.Collections.Generic;
using System.Linq;
using View = Autodesk.Revit.DB.View;

namespace Zalnetra.CropTrace
{
    /// <summary>
    /// Wraps a line style, and ToString returns its subcategory name, which Read uses to sort the
    /// choices.
    /// </summary>
    internal sealed class LineStyleChoice
    {
        internal GraphicsStyle Style;
        public override string ToString() { return Style.GraphicsStyleCategory.Name; }
    }

    /// <summary>
    /// Holds the document, the target view, and the candidate views and line styles; Read builds it
    /// once and PickViewport then changes the target in place.
    /// </summary>
    internal sealed class CropTraceContext
    {
        internal Document Document;
        internal UIDocument UIDocument;
        internal View PickedView;
        internal List<View> Views;
        internal List<LineStyleChoice> LineStyles;

        internal static CropTraceContext Read(UIApplication application)
        {
            UIDocument uidoc = application == null ? null : application.ActiveUIDocument;
            if (uidoc == null || uidoc.Document == null) throw new InvalidOperationException("Open a Revit project or family first.");
            Document document = uidoc.Document;
            CropTraceContext context = new CropTraceContext { Document = document, UIDocument = uidoc };
            List<Element> selected = uidoc.Selection.GetElementIds()
                .Select(document.GetElement).ToList();

            List<View> selectedViews = selected.OfType<View>()
                .Where(v => !v.IsTemplate && !(v is ViewSheet)).ToList();
            List<Viewport> selectedViewports = selected.OfType<Viewport>().ToList();
            // The selection sets the target only when it is exactly one viewport or exactly one
            // view, and a viewport maps to the view it shows. A mixed or multiple selection leaves
            // the target null, and an empty selection falls back to the active view.
            if (selectedViewports.Count == 1 && selectedViews.Count == 0)
                context.PickedView = document.GetElement(selectedViewports[0].ViewId) as View;
            else if (selectedViews.Count == 1 && selectedViewports.Count == 0)
                context.PickedView = selectedViews[0];
            else if (selectedViews.Count == 0 && selectedViewports.Count == 0)
            {
                View active = uidoc.ActiveGraphicalView;
                // Sheets cannot be traced, so a sheet as the active graphical view falls back to
                // ActiveView, and that view is also used only if it is not a sheet.
                if (active == null || active is ViewSheet) active = uidoc.ActiveView;
                if (active != null && !(active is ViewSheet)) context.PickedView = active;
            }
            // Candidate views exclude templates, sheets, schedules and 3D views, and are sorted
            // case-insensitively by view type text and then by name.
            context.Views = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && !(v is ViewSheet) && !(v is ViewSchedule) && !(v is View3D))
                .OrderBy(v => $"{v.ViewType}", StringComparer.OrdinalIgnoreCase)
                .ThenBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // A target found earlier but absent from the candidates, such as a 3D view behind a
            // selected viewport, is dropped, so a non-null target is one of Views.
            if (context.PickedView != null && !context.Views.Any(v => v.Id.Equals(context.PickedView.Id)))
                context.PickedView = null;

            Category category = document.Settings.Categories[BuiltInCategory.OST_Lines];
            if (category == null) throw new InvalidOperationException("Line styles are unavailable in this document.");
            List<GraphicsStyle> rawStyles = new List<GraphicsStyle>();
            foreach (Category candidate in category.SubCategories)
            {
                GraphicsStyle style = candidate.GetGraphicsStyle(GraphicsStyleType.Projection);
                if (style != null) rawStyles.Add(style);
            }
            // Each subcategory of the Lines category contributes its projection style, and
            // grouping by Id lists a repeated style only once.
            context.LineStyles = rawStyles.GroupBy(s => s.Id).Select(g => new LineStyleChoice { Style = g.First() })
                .OrderBy(s => s.ToString(), StringComparer.OrdinalIgnoreCase).ToList();
            if (context.LineStyles.Count == 0) throw new InvalidOperationException("No usable detail-line styles were found.");
            return context;
        }

        internal void PickViewport()
        {
            if (!(UIDocument.ActiveView is ViewSheet))
                throw new InvalidOperationException("Open a sheet to pick a viewport.");
            // Pressing Esc here throws Revit's OperationCanceledException, which the entry loop
            // ignores.
            Reference reference = UIDocument.Selection.PickObject(
                ObjectType.Element, new ViewportFilter(),
                "Pick a viewport on the sheet. Press Esc to cancel.");
            Viewport viewport = Document.GetElement(reference.ElementId) as Viewport;
            View view = viewport == null ? null : Document.GetElement(viewport.ViewId) as View;
            // A viewport whose view is not among the candidates, for example a schedule or a 3D
            // view, is rejected, and the target stays unchanged.
            if (view == null || !Views.Any(candidate => candidate.Id.Equals(view.Id)))
                throw new InvalidOperationException("The selected viewport does not contain a supported view.");
            PickedView = view;
        }

        /// <summary>
        /// Allows whole viewport elements only; returning false from AllowReference rules out
        /// picking sub-element references.
        /// </summary>
        private sealed class ViewportFilter : ISelectionFilter
        {
            public bool AllowElement(Element element) { return element is Viewport; }
            public bool AllowReference(Reference reference, Autodesk.Revit.DB.XYZ point) { return false; }
        }
    }

    internal static class CropTraceDraw
    {
        /// <summary>
        /// Returns the number of detail lines created. Every crop curve is collected and checked
        /// before the transaction starts, so an exception at that stage leaves the document
        /// untouched.
        /// </summary>
        internal static int Draw(Document document, View view, GraphicsStyle style)
        {
            if (document == null || view == null || style == null || document.IsReadOnly || view.IsTemplate)
                throw new InvalidOperationException("Choose a writable view and a line style.");
            if (!view.CropBoxActive || view.CropBox == null)
                throw new InvalidOperationException("The selected view has no active crop boundary.");

            List<Curve> curves = new List<Curve>();
            using (ViewCropRegionShapeManager manager = view.GetCropRegionShapeManager())
            {
                IList<CurveLoop> loops = manager.GetCropShape();
                if (loops == null || loops.Count == 0)
                    throw new InvalidOperationException("The selected view has no readable crop shape.");
                bool split = manager.Split;
                // For split crops the per-region offset method is found by reflection. If the
                // method is missing, or the loop count differs from the split-region count, loops
                // cannot be paired with offsets, so the method throws rather than draw.
                System.Reflection.MethodInfo offsetMethod = split
                    ? manager.GetType().GetMethod("GetSplitRegionOffset", new[] { typeof(int) }) : null;
                if (split && (offsetMethod == null || loops.Count != manager.NumberOfSplitRegions))
                    throw new InvalidOperationException(
                        "This Revit version cannot locate every split crop region precisely.");
                XYZ normal = view.ViewDirection.Normalize();
                XYZ plane = view.Origin;
                for (int loopIndex = 0; loopIndex < loops.Count; loopIndex++)
                {
                    Transform offset = Transform.Identity;
                    if (split)
                    {
                        XYZ value = offsetMethod.Invoke(manager, new object[] { loopIndex }) as XYZ;
                        if (value == null) throw new InvalidOperationException("A split crop offset is missing.");
                        // Loop i takes the offset reported for split region i.
                        offset = Transform.CreateTranslation(value);
                    }
                    foreach (Curve source in loops[loopIndex])
                    {
                        if (source == null || !source.IsBound || source.Length <= document.Application.ShortCurveTolerance)
                            throw new InvalidOperationException(
                                "The crop contains an invalid or too-short segment. Nothing was drawn.");
                        Curve shifted = split ? source.CreateTransformed(offset) : source;
                        // The signed distance of the start point from the view plane moves the
                        // whole curve onto the plane. For example, normal (0,0,1), origin at z 0
                        // and start at z 3 give distance 3 and a shift of (0,0,-3).
                        double distance = (shifted.GetEndPoint(0) - plane).DotProduct(normal);
                        Curve projected = Math.Abs(distance) < 1.0E-08 ? shifted
                            : shifted.CreateTransformed(Transform.CreateTranslation(normal.Multiply(-distance)));
                        // Only the start point is aligned, so the end point measures tilt: a
                        // segment from z 3 to z 5 ends at z 2 after the shift and is rejected
                        // because 2 exceeds the tolerance.
                        double residual = Math.Abs((projected.GetEndPoint(1) - plane).DotProduct(normal));
                        if (residual > 1.0E-06)
                            throw new InvalidOperationException(
                                "A crop segment is not parallel to the view plane. Nothing was drawn.");
                        curves.Add(projected);
                    }
                }
            }
            if (curves.Count == 0) throw new InvalidOperationException("The crop has no drawable segments.");

            using (Transaction transaction = new Transaction(document, "ZENTANOR Crop Trace"))
            {
                if (transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Could not start drawing transaction.");
                try
                {
                    foreach (Curve curve in curves)
                    {
                        // Family documents create detail curves through FamilyCreate, and projects
                        // create them through Create.
                        DetailCurve created = document.IsFamilyDocument
                            ? document.FamilyCreate.NewDetailCurve(view, curve)
                            : document.Create.NewDetailCurve(view, curve);
                        if (created == null) throw new InvalidOperationException("Revit did not create a detail line.");
                        created.LineStyle = style;
                    }
                    // If creation or commit throws, the finally block rolls back the still-started
                    // transaction, so no partial set of lines remains.
                    if (transaction.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit did not commit the detail lines.");
                }
                finally { if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack(); }
                return curves.Count;
            }
        }
    }

    public static class CropTraceEntry
    {
        /// <summary>
        /// Takes the application as object and requires it to be a UIApplication. The context is
        /// read once, and each Retry from the dialog runs a viewport pick and then shows the dialog
        /// again with the updated context. Any other result ends the loop.
        /// </summary>
        public static void Execute(object application)
        {
            try
            {
                UIApplication uiApp = application as UIApplication;
                if (uiApp == null) throw new InvalidOperationException("A running Revit session is required.");
                CropTraceContext context = CropTraceContext.Read(uiApp);
                for (;;)
                {
                    System.Windows.Forms.DialogResult result;
                    using (CropTraceWindow window = new CropTraceWindow(context))
                        result = window.ShowDialog();
                    if (result != System.Windows.Forms.DialogResult.Retry) break;
                    // Esc during the pick is silent, other pick errors are reported, and in both
                    // cases the loop shows the dialog again.
                    try { context.PickViewport(); }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                    catch (Exception exception)
                    {
                        ZalnetraUi.ShowReport(null, "Crop Trace", "Viewport not selected", exception.Message);
                    }
                }
            }
            catch (Exception exception)
            {
                // Failures before the loop, such as no open document or no line styles, end the
                // tool with a report.
                ZalnetraUi.ShowReport(null, "Crop Trace", "Cannot open tool", exception.Message);
            }
        }
    }
}
