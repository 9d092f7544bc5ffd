/*
 * Decides whether Smart Insulation can draw in a given document and view, and returns false with a
 * user-facing reason at the first failed check. The checks cover, in order, waterproofing in model
 * families, a missing or template view, sheet, schedule and browser views, and 3D views.
 */
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>Ensures the feature is offered only where output has a stable view plane.</summary>
    internal static class SmartInsulationViewSupport
    {
        public static bool TryValidate(Document document, View view, SmartInsulationMode mode, out string reason)
        {
            // This family check comes before the view checks, so it fires even when the view is
            // null.
            if (SmartInsulationFamilyContext.IsModelFamily(document) && mode == SmartInsulationMode.Waterproofing && !SmartInsulationFamilyContext.SupportsModelFamilyRegions)
            {
                reason = "This Revit version cannot create waterproof filled regions in model families. Use a supported Revit version or a project detail view.";
                return false;
            }
            if (view == null || view.IsTemplate)
            {
                reason = "Open a drawable 2D view before using Smart Insulation.";
                return false;
            }
            var type = view.ViewType;
            if (type == ViewType.DrawingSheet || type == ViewType.Schedule ||
                type == ViewType.ProjectBrowser || type == ViewType.SystemBrowser)
            {
                reason = "Smart Insulation needs a model, detail, drafting, section, elevation, or family view—not a sheet or schedule.";
                return false;
            }
            // Perspective views get their own message, and the next check rejects every other 3D
            // view, so no View3D passes.
            if (view is View3D view3D && view3D.IsPerspective)
            {
                reason = "Perspective views do not provide a stable drawing plane.";
                return false;
            }
            if (view is View3D)
            {
                reason = "Open a plan, section, elevation, drafting, detail, or annotation-family view. This insulation output is view-specific.";
                return false;
            }
            // On success the reason is empty, never null.
            reason = string.Empty;
            return true;
        }
    }
}
