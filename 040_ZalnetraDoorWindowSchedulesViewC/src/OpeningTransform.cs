/*
 * Small geometry kit that describes an opening in its own orthonormal frame. OpeningFrame.Create
 * builds the axes from the instance's facing, with world Z as Up. ToLocal and FromLocal convert
 * between model and frame coordinates, and Bounds gathers padded local extents into a LocalBounds.
 * SectionFrame, ElevationMarkerPoint and SectionPlacement derive view positions and extents from
 * those bounds, and SignedPlanAngle measures the plan rotation between two directions.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace Zalnetra.DoorWindowSchedules.ViewCreator;

public struct Vector3
{
    public double X, Y, Z;
    public Vector3(double x, double y, double z) { X=x; Y=y; Z=z; }
    public Vector3 Add(Vector3 other) { return new Vector3(X+other.X, Y+other.Y, Z+other.Z); }
    public Vector3 Subtract(Vector3 other) { return new Vector3(X-other.X, Y-other.Y, Z-other.Z); }
    public Vector3 Multiply(double value) { return new Vector3(X*value, Y*value, Z*value); }
    public double Dot(Vector3 other) { return X*other.X+Y*other.Y+Z*other.Z; }
    public Vector3 Cross(Vector3 other) { return new Vector3(Y*other.Z-Z*other.Y, Z*other.X-X*other.Z, X*other.Y-Y*other.X); }
    public double Length { get { return Math.Sqrt(Dot(this)); } }
    /// <summary>
    /// Vectors shorter than 1e-9 cannot be normalised and throw here, which is also what happens to
    /// a vertical direction flattened to plan.
    /// </summary>
    public Vector3 Unit() { double length = Length; if (length < 1e-9) throw new InvalidOperationException("Opening orientation vector is zero."); return Multiply(1.0 / length); }
}

public sealed class LocalBounds
{
    /// <summary>
    /// Starting at the opposite extremes lets the first Include set both min and max; MinX still at
    /// MaxValue means no point was included.
    /// </summary>
    public double MinX = double.MaxValue, MinY = double.MaxValue, MinZ = double.MaxValue;
    public double MaxX = double.MinValue, MaxY = double.MinValue, MaxZ = double.MinValue;
    public void Include(Vector3 point)
    {
        MinX=Math.Min(MinX,point.X); MinY=Math.Min(MinY,point.Y); MinZ=Math.Min(MinZ,point.Z);
        MaxX=Math.Max(MaxX,point.X); MaxY=Math.Max(MaxY,point.Y); MaxZ=Math.Max(MaxZ,point.Z);
    }
}

public sealed class OpeningFrame
{
    public Vector3 Origin, Right, Up, Facing;
    /// <summary>
    /// Facing is flattened to plan and Right = Up × Facing, so Facing (0,1,0) gives Right (-1,0,0).
    /// Hand is used only as a check: if its absolute cosine with Right is below 0.25 (between about
    /// 75.5° and 104.5°), the frame is rejected.
    /// </summary>
    public static OpeningFrame Create(Vector3 origin, Vector3 hand, Vector3 facing, bool mirrored)
    { Vector3 up = new Vector3(0,0,1), horizontalFacing = new Vector3(facing.X, facing.Y, 0).Unit(); Vector3 right = up.Cross(horizontalFacing).Unit(); if (hand.Length > 1e-9) { double agreement = Math.Abs(right.Dot(hand.Unit())); if (agreement < .25) throw new InvalidOperationException("Opening hand and facing directions are inconsistent."); } return new OpeningFrame { Origin=origin, Right=right, Up=up, Facing=horizontalFacing }; }
    /// <summary>
    /// Dot products invert FromLocal because Right, Up and Facing are unit length and mutually
    /// perpendicular.
    /// </summary>
    public Vector3 ToLocal(Vector3 point) { Vector3 value = point.Subtract(Origin); return new Vector3(value.Dot(Right), value.Dot(Up), value.Dot(Facing)); }
    public Vector3 FromLocal(double x, double y, double z) { return Origin.Add(Right.Multiply(x)).Add(Up.Multiply(y)).Add(Facing.Multiply(z)); }
    /// <summary>
    /// The section looks along Facing × Up, which is minus Right. For Facing (0,1,0) it faces
    /// (1,0,0), and its Right becomes the old Facing.
    /// </summary>
    public OpeningFrame SectionFrame() { Vector3 sectionFacing = Facing.Cross(Up).Unit(); Vector3 sectionRight = Up.Cross(sectionFacing).Unit(); return new OpeningFrame { Origin=Origin, Right=sectionRight, Up=Up, Facing=sectionFacing }; }
    public Vector3 ElevationMarkerPoint(IEnumerable<Vector3> points, double clearance)
    {
        if (clearance <= 0) throw new ArgumentOutOfRangeException("clearance");
        LocalBounds bounds = Bounds(points, 0.0, 0.0, 0.0);
        // Lies on the frame's origin line, clearance beyond the geometry's most negative Facing
        // extent.
        return FromLocal(0.0, 0.0, bounds.MinZ - clearance);
    }
    public LocalBounds Bounds(IEnumerable<Vector3> points, double side, double vertical, double depth)
    {
        LocalBounds bounds = new LocalBounds();
        foreach (Vector3 point in points) bounds.Include(ToLocal(point));
        if (bounds.MinX == double.MaxValue) throw new InvalidOperationException("Opening bounds are unavailable.");
        bounds.MinX -= side; bounds.MaxX += side;
        bounds.MinY -= vertical; bounds.MaxY += vertical;
        bounds.MinZ -= depth; bounds.MaxZ += depth;
        return bounds;
    }

    public SectionPlacement SectionPlacement(IEnumerable<Vector3> points, double side, double vertical, double forwardDepth)
    {
        if (forwardDepth <= 0) throw new ArgumentOutOfRangeException("forwardDepth");
        LocalBounds geometry = Bounds(points, 0.0, 0.0, 0.0);
        // The cut plane is local Z = 0, so the points must lie on both sides of it, within a 1e-7
        // tolerance.
        if (geometry.MinZ > 1e-7 || geometry.MaxZ < -1e-7)
            throw new InvalidOperationException("The section cut plane does not intersect the opening bounds.");
        // Far reaches the farther of the two Z extents plus forwardDepth: MinZ -0.4, MaxZ 0.6 and
        // forwardDepth 1 give Far 1.6.
        return new SectionPlacement
        {
            MinX = geometry.MinX - side,
            MaxX = geometry.MaxX + side,
            MinY = geometry.MinY - vertical,
            MaxY = geometry.MaxY + vertical,
            // Near bound is the section picture plane itself.
            Near = 0,
            Far = Math.Max(Math.Abs(geometry.MinZ), Math.Abs(geometry.MaxZ)) + forwardDepth,
            CutPlaneIntersectsOpening = true
        };
    }

    public static double SignedPlanAngle(Vector3 from, Vector3 to)
    {
        Vector3 first = new Vector3(from.X, from.Y, 0).Unit();
        Vector3 second = new Vector3(to.X, to.Y, 0).Unit();
        // Atan2 of the plan cross and dot products gives a counterclockwise-positive angle in (-π,
        // π]; (1,0) to (0,1) yields π/2.
        return Math.Atan2(first.X * second.Y - first.Y * second.X,
            first.X * second.X + first.Y * second.Y);
    }
}

public sealed class SectionPlacement
{
    public double MinX;
    public double MaxX;
    public double MinY;
    public double MaxY;
    public double Near;
    public double Far;
    public bool CutPlaneIntersectsOpening;
}
