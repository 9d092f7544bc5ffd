/*
 * Moves a section viewport vertically on a sheet so that a datum point in it lands at the same
 * paper height as a datum point in an elevation viewport. GroundY turns a model point into a sheet
 * Y coordinate in feet. Align shifts the section by the difference, regenerates and calls Verify,
 * which throws if the gap still exceeds 0.1 mm on paper.
 */
using System;
using Autodesk.Revit.DB;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    internal static class SheetDatumAlignment
    {
        internal const double TolerancePaperMm = 0.1;

        /// <summary>
        /// Projects the datum onto the view's up direction, divides by scale for paper feet, then
        /// offsets from the viewport centre by the outline midpoint. Example: scale 20, datum 2 ft
        /// up gives 0.1 ft; centre Y 1.0 and outline midpoint 0.05 give 1.05.
        /// </summary>
        internal static double GroundY(Viewport viewport, View view, XYZ datum)
        {
            // The formula treats view up as sheet Y, which only holds without rotation.
            if (viewport.Rotation != ViewportRotation.None)
                throw new InvalidOperationException("Ground alignment requires an unrotated sheet viewport.");
            var outline = view.Outline;
            var up = view.UpDirection;
            if (outline == null || view.Scale <= 0 || view.Origin == null || up == null
                || up.GetLength() < 1e-9
                || outline.Max.V - outline.Min.V <= 1e-9)
                throw new InvalidOperationException("The view has no usable paper outline for ground alignment.");
            var modelDistance = datum.Subtract(view.Origin).DotProduct(up.Normalize());
            var paperY = viewport.GetBoxCenter().Y + modelDistance / view.Scale
                - (outline.Min.V + outline.Max.V) / 2.0;
            if (double.IsNaN(paperY) || double.IsInfinity(paperY))
                throw new InvalidOperationException("The view ground coordinate is not finite.");
            return paperY;
        }

        internal static void Align(Document document, Viewport section, View sectionView, XYZ sectionDatum,
            Viewport elevation, View elevationView, XYZ elevationDatum)
        {
            // The section is moved, so the elevation stays fixed on the sheet.
            var delta = GroundY(elevation, elevationView, elevationDatum) - GroundY(section, sectionView, sectionDatum);
            if (Math.Abs(delta) > 1e-12)
                section.SetBoxCenter(section.GetBoxCenter().Add(new XYZ(0, delta, 0)));
            // Regenerating updates the viewport and outline values before Verify reads them.
            document.Regenerate();
            Verify(section, sectionView, sectionDatum, elevation, elevationView, elevationDatum);
        }

        internal static void Verify(Viewport section, View sectionView, XYZ sectionDatum,
            Viewport elevation, View elevationView, XYZ elevationDatum)
        {
            // 304.8 converts feet to millimetres.
            var delta = Math.Abs(GroundY(elevation, elevationView, elevationDatum)
                - GroundY(section, sectionView, sectionDatum)) * 304.8;
            if (delta > TolerancePaperMm)
                throw new InvalidOperationException("Section ground line is not aligned with elevation '" + elevationView.Name + "' ("
                    + delta.ToString("0.###") + " mm on sheet). Preparation was not accepted.");
        }
    }
}
