/*
 * Works out how far a section through an opening should reach and applies that depth to a Revit
 * section view. Read collects boundary points, taken from the wall cutout for openings in ordinary
 * walls and from the model geometry otherwise. It measures those points along the frame's Facing
 * axis and stores the midpoint and half of that extent, and CutPlaneOrigin and Depth are derived
 * from those two values. ApplyDepth then sets the view's far clipping and checks after
 * regeneration that Revit kept it.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using System;
using System.Collections.Generic;

namespace Zalnetra.DoorWindowSchedules.ViewCreator;

internal sealed class OpeningSectionExtent
{
    internal const double CutPlaneOffsetMm = 100.0;
    internal double CenterShift;
    internal double HalfWidth;

    /// <summary>
    /// Converts millimetres to Revit's internal feet: 100 / 304.8 ≈ 0.328.
    /// </summary>
    internal double CutPlaneOffset { get { return CutPlaneOffsetMm / 304.8; } }
    internal double Depth { get { return HalfWidth + CutPlaneOffset; } }
    internal Vector3 CutPlaneOrigin(OpeningFrame frame)
    {
        if (frame == null) throw new ArgumentNullException("frame");
        // The cut plane sits CutPlaneOffset behind the opening's centre along Facing, which is why
        // Depth adds that offset to HalfWidth.
        return frame.FromLocal(0.0, 0.0, CenterShift - CutPlaneOffset);
    }

    internal static OpeningSectionExtent Read(
        Document document, FamilyInstance instance, OpeningHostInfo host, OpeningFrame frame)
    {
        List<Vector3> points = new List<Vector3>();
        if (host.Wall != null && !host.Curtain)
        {
            XYZ origin;
            using (CurveLoop loop = ExporterIFCUtils.GetInstanceCutoutFromWall(
                document, host.Wall, instance, out origin))
            {
                if (loop != null)
                {
                    foreach (Curve curve in loop)
                    {
                        foreach (XYZ point in curve.Tessellate())
                            points.Add(new Vector3(point.X, point.Y, point.Z));
                    }
                }
            }
            if (points.Count == 0)
                throw new InvalidOperationException("Cannot read the wall opening boundary for this instance; no section depth was guessed.");
        }
        else
        {
            points = OpeningModelGeometry.Read(instance);
        }

        LocalBounds local = frame.Bounds(points, 0.0, 0.0, 0.0);
        // Extent along local Z, the frame's Facing axis. MinZ -0.2 and MaxZ 0.3 give width 0.5,
        // CenterShift 0.05 and HalfWidth 0.25.
        double width = local.MaxZ - local.MinZ;
        if (double.IsNaN(width) || double.IsInfinity(width) || width <= 1e-7)
            throw new InvalidOperationException("Opening width is unavailable; no section depth was guessed.");
        return new OpeningSectionExtent
        {
            CenterShift = (local.MinZ + local.MaxZ) / 2.0,
            HalfWidth = width / 2.0
        };
    }

    internal static void ApplyDepth(Document document, ViewSection section, double requestedDepth)
    {
        Parameter far = section.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING);
        Parameter offset = section.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR);
        if (far == null || offset == null)
            throw new InvalidOperationException("Section far clipping parameters are unavailable.");
        const double tolerance = 1e-7;
        // A value of zero means far clipping is off. If the parameter is read-only or Set fails,
        // the template controls it and the method throws.
        if (far.AsInteger() == 0)
        {
            bool locked = far.IsReadOnly;
            bool changed = !locked && far.Set(2);
            if (locked || !changed)
                throw new InvalidOperationException("The chosen template disables far clipping; the section was not retained.");
        }
        if (Math.Abs(offset.AsDouble() - requestedDepth) > tolerance)
        {
            bool locked = offset.IsReadOnly;
            bool changed = !locked && offset.Set(requestedDepth);
            if (locked || !changed)
                throw new InvalidOperationException("The chosen template locks a different section depth; the section was not retained.");
        }
        // Both values are read again after regeneration because a template applied to the view can
        // override them.
        document.Regenerate();
        if (far.AsInteger() == 0 || Math.Abs(offset.AsDouble() - requestedDepth) > tolerance)
            throw new InvalidOperationException("Revit did not retain the requested section depth.");
    }
}
