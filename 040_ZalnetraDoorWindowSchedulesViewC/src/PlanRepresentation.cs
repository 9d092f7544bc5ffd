/*
 * Collects model-space points outlining a family instance as drawn in a plan view. Read asks Revit
 * for the view-specific geometry, and Add walks it, descending into nested instances with their
 * combined transforms. Along the way it takes curve tessellations, solid edges, mesh vertices and
 * polyline coordinates. AddCurve also adds exact arc extrema along two plan axes, which
 * tessellation alone can miss. An empty result throws instead of falling back to a bounding box.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace Zalnetra.DoorWindowSchedules.ViewCreator;

/// <summary>Reads horizontal opening boundary curves. Geometry is never scaled here.</summary>
internal static class PlanRepresentation
{
    /// <summary>
    /// Converts millimetres to Revit internal units.
    /// </summary>
    internal static double InternalMargin(double millimetres) { return UnitUtils.ConvertToInternalUnits(millimetres, UnitTypeId.Millimeters); }
    internal static List<Vector3> Read(FamilyInstance instance, ViewPlan view)
    {
        string diagnostic;
        // With no frame, arc extrema are taken along world X and Y.
        return Read(instance, view, null, out diagnostic);
    }

    internal static List<Vector3> Read(FamilyInstance instance, ViewPlan view, OpeningFrame frame, out string diagnostic)
    {
        List<Vector3> points = new List<Vector3>();
        int curves = 0;
        Options options = new Options { View = view, IncludeNonVisibleObjects = false };
        try
        {
            Add(instance.get_Geometry(options), Transform.Identity, points, frame, ref curves);
        }
        finally
        {
            if (options != null) ((IDisposable)options).Dispose();
        }
        if (points.Count == 0)
            throw new InvalidOperationException("No visible plan geometry returned. No bounding-box fallback was used; inspect this family in Revit.");
        // Only free-standing curves are counted; solid edges add points but do not add to the
        // count.
        diagnostic = "Plan boundary from view geometry; " + curves + " curves. " + (curves == 0 ? "No symbolic curves returned; visual acceptance required." : "Symbolic completeness requires Revit visual acceptance.");
        return points;
    }

    private static void Add(GeometryElement geometry, Transform transform, List<Vector3> points, OpeningFrame frame, ref int curves)
    {
        if (geometry == null) return;
        foreach (GeometryObject item in geometry)
        {
            GeometryInstance instance = item as GeometryInstance;
            // Multiplies the parent transform by the instance's own, so nested symbol geometry
            // lands in model coordinates.
            if (instance != null) Add(instance.GetSymbolGeometry(), transform.Multiply(instance.Transform), points, frame, ref curves);
            else
            {
                Curve curve = item as Curve;
                if (curve != null) { curves++; AddCurve(curve, transform, points, frame); continue; }
                Solid solid = item as Solid;
                if (solid != null) { foreach (Edge edge in solid.Edges) AddCurve(edge.AsCurve(), transform, points, frame); continue; }
                Mesh mesh = item as Mesh;
                if (mesh != null) foreach (XYZ point in mesh.Vertices) Include(transform.OfPoint(point), points);
                PolyLine polyline = item as PolyLine;
                if (polyline != null) foreach (XYZ point in polyline.GetCoordinates()) Include(transform.OfPoint(point), points);
            }
        }
    }

    private static void AddCurve(Curve curve, Transform transform, List<Vector3> points, OpeningFrame frame)
    {
        foreach (XYZ point in curve.Tessellate()) Include(transform.OfPoint(point), points);
        // Include arc extrema on both horizontal plan axes.
        Arc arc = curve as Arc;
        if (arc == null) return;
        XYZ center = transform.OfPoint(arc.Center);
        XYZ xAxis = transform.OfVector(arc.XDirection).Multiply(arc.Radius);
        XYZ yAxis = transform.OfVector(arc.YDirection).Multiply(arc.Radius);
        // With a frame, extrema are taken along its Right and Facing axes instead of world X and
        // Y.
        Vector3[] axes = frame == null
            ? new Vector3[] { new Vector3(1, 0, 0), new Vector3(0, 1, 0) }
            : new Vector3[] { frame.Right, frame.Facing };
        // An unbound arc is treated as a full circle from 0 to 2π.
        double start = arc.IsBound ? arc.GetEndParameter(0) : 0;
        double end = arc.IsBound ? arc.GetEndParameter(1) : Math.PI * 2;
        foreach (Vector3 axis in axes)
        {
            // Along a unit axis a, the arc point center + xAxis·cos t + yAxis·sin t has a
            // projection that peaks at t = atan2(yAxis·a, xAxis·a) and at t + π.
            double angle = Math.Atan2(yAxis.X * axis.X + yAxis.Y * axis.Y + yAxis.Z * axis.Z,
                xAxis.X * axis.X + xAxis.Y * axis.Y + xAxis.Z * axis.Z);
            for (int candidate = 0; candidate < 2; candidate++)
            {
                double value = angle + candidate * Math.PI;
                // Shifts the angle by whole turns into [start, start + 2π). For start 0, end π/2
                // and angle π/4, π/4 is kept and 5π/4 is dropped.
                value += Math.Ceiling((start - value) / (Math.PI * 2)) * Math.PI * 2;
                if (value > end + 1e-10) continue;
                Include(center.Add(xAxis.Multiply(Math.Cos(value))).Add(yAxis.Multiply(Math.Sin(value))), points);
            }
        }
    }

    private static void Include(XYZ point, List<Vector3> points) { points.Add(new Vector3(point.X, point.Y, point.Z)); }
}
