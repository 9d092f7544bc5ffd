/*
 * Holds the geometry and data types for insulation drawing, along with the planner for straight
 * thermal traces. Type definitions and libraries feed fixed settings, requests and results.
 * SmartInsulationPath measures a polyline by arc length, samples points offset sideways from it,
 * and can replace sharp bends with arcs. SmartInsulationThermalPlanner hands chains with real
 * corners to the recipe planner; for straight chains it lays reference shapes end to end at an
 * even pitch, scaled by width.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Rocks.ArrayFamilyByPath;

/// <summary>
/// A 2D vector with component-wise arithmetic; Cross returns the z part of the 3D cross product,
/// which is positive when b lies counterclockwise from a.
/// </summary>
internal struct InsulationPoint2
{
    public InsulationPoint2(double x, double y) : this() { X = x; Y = y; }
    public double X { get; private set; }
    public double Y { get; private set; }

    public static InsulationPoint2 operator +(InsulationPoint2 a, InsulationPoint2 b)
    {
        return new InsulationPoint2(a.X + b.X, a.Y + b.Y);
    }
    public static InsulationPoint2 operator -(InsulationPoint2 a, InsulationPoint2 b)
    {
        return new InsulationPoint2(a.X - b.X, a.Y - b.Y);
    }
    public static InsulationPoint2 operator *(InsulationPoint2 a, double scale)
    {
        return new InsulationPoint2(a.X * scale, a.Y * scale);
    }
    public double Length { get { return Math.Sqrt(X * X + Y * Y); } }
    public InsulationPoint2 Normalized()
    {
        double length = Length;
        // Vectors shorter than 1e-12 normalize to zero instead of dividing by a near-zero length,
        // so callers can get a zero direction back.
        return length < 1e-12 ? new InsulationPoint2(0, 0) : this * (1.0 / length);
    }
    public static double Cross(InsulationPoint2 a, InsulationPoint2 b)
    {
        return a.X * b.Y - a.Y * b.X;
    }
}

internal sealed class InsulationLoop2
{
    public InsulationLoop2(IList<InsulationPoint2> points) { Points = points; }
    public IList<InsulationPoint2> Points { get; private set; }
}

internal sealed class WaterproofRibbonPlan
{
    public WaterproofRibbonPlan(IList<InsulationLoop2> loops, int dashCount)
    {
        Loops = loops;
        DashCount = dashCount;
    }
    public IList<InsulationLoop2> Loops { get; private set; }
    public int DashCount { get; private set; }
}

internal sealed class ThermalWavePlan
{
    public ThermalWavePlan(IList<IList<InsulationPoint2>> curves, int cycleCount)
    {
        Curves = curves;
        CycleCount = cycleCount;
    }
    public IList<IList<InsulationPoint2>> Curves { get; private set; }
    public int CycleCount { get; private set; }
}

internal sealed class SmartInsulationTypeDefinition
{
    public SmartInsulationTypeDefinition(
        string id, string name, SmartInsulationMode mode,
        double widthMillimeters, double densityPerMeter)
        : this(id, name, mode, widthMillimeters, densityPerMeter, unchecked((int)0xff000000))
    {
    }

    public SmartInsulationTypeDefinition(
        string id, string name, SmartInsulationMode mode,
        double widthMillimeters, double densityPerMeter, int colorArgb)
    {
        // A null or empty id gets a fresh 32-hex-digit GUID, and a blank name falls back to a
        // fixed label; Copy relies on both rules.
        Id = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString("N") : id;
        Name = string.IsNullOrWhiteSpace(name) ? "Insulation Type" : name.Trim();
        Mode = mode;
        WidthMillimeters = widthMillimeters;
        DensityPerMeter = densityPerMeter;
        ColorArgb = colorArgb;
    }

    public string Id { get; private set; }
    public string Name { get; private set; }
    public SmartInsulationMode Mode { get; private set; }
    public double WidthMillimeters { get; private set; }
    public double DensityPerMeter { get; private set; }
    public int ColorArgb { get; private set; }

    /// <summary>
    /// The copy gets a new id, so it does not share its source's id inside a library; every other
    /// value is carried over.
    /// </summary>
    public SmartInsulationTypeDefinition Copy(string name)
    {
        return new SmartInsulationTypeDefinition(
            Guid.NewGuid().ToString("N"), name, Mode,
            WidthMillimeters, DensityPerMeter, ColorArgb);
    }

    public SmartInsulationSettings ToSettings()
    {
        return new SmartInsulationSettings(Id, Mode, WidthMillimeters, DensityPerMeter, ColorArgb);
    }

    public override string ToString()
    {
        return Name;
    }
}

internal sealed class SmartInsulationTypeLibrary
{
    public SmartInsulationTypeLibrary(
        IList<SmartInsulationTypeDefinition> types, string activeTypeId)
    {
        // The list is copied, so later changes to the caller's list leave the library alone;
        // ActiveTypeId is stored unchecked and may name no listed type.
        Types = types == null
            ? new List<SmartInsulationTypeDefinition>()
            : new List<SmartInsulationTypeDefinition>(types);
        ActiveTypeId = activeTypeId;
    }

    public IList<SmartInsulationTypeDefinition> Types { get; private set; }
    public string ActiveTypeId { get; private set; }

    public static SmartInsulationTypeLibrary CreateDefault()
        {
            // Fresh libraries begin the default waterproofing family at
            // 20 mm and the default thermal trace at 50 mm.
            var types = new List<SmartInsulationTypeDefinition>
            {
                new SmartInsulationTypeDefinition(
                    "zentanor-waterproof-standard", "Waterproof - Standard",
                    SmartInsulationMode.Waterproofing, 20, 10),
                new SmartInsulationTypeDefinition(
                    "zentanor-thermal-050", "Thermal - 50 mm",
                    SmartInsulationMode.Thermal, 50, 40),
                new SmartInsulationTypeDefinition(
                    "zentanor-thermal-075", "Thermal - 75 mm",
                    SmartInsulationMode.Thermal, 75, 26.7),
                new SmartInsulationTypeDefinition(
                    "zentanor-thermal-100", "Thermal - 100 mm",
                    SmartInsulationMode.Thermal, 100, 20)
            };
            // The first entry, the waterproofing type, becomes active. In each thermal entry,
            // width times density is about 2000; for example, 40 per metre gives a 25 mm repeat
            // for the 50 mm width.
            return new SmartInsulationTypeLibrary(types, types[0].Id);
        }
}

internal sealed class SmartInsulationSettings
{
    public SmartInsulationSettings(
        SmartInsulationMode mode, double widthMillimeters, double densityPerMeter)
        : this(string.Empty, mode, widthMillimeters, densityPerMeter)
    {
    }

    public SmartInsulationSettings(
        string typeId, SmartInsulationMode mode, double widthMillimeters, double densityPerMeter)
        : this(typeId, mode, widthMillimeters, densityPerMeter, unchecked((int)0xff000000))
    {
    }

    public SmartInsulationSettings(
        string typeId, SmartInsulationMode mode, double widthMillimeters,
        double densityPerMeter, int colorArgb)
    {
        // Null becomes the empty string, which the shorter constructors also pass, so TypeId is
        // never null.
        TypeId = typeId ?? string.Empty;
        Mode = mode;
        WidthMillimeters = widthMillimeters;
        DensityPerMeter = densityPerMeter;
        ColorArgb = colorArgb;
    }
    public string TypeId { get; private set; }
    public SmartInsulationMode Mode { get; private set; }
    public double WidthMillimeters { get; private set; }
    public double DensityPerMeter { get; private set; }
    public int ColorArgb { get; private set; }
    /// <summary>
    /// A foot is 304.8 mm, so 50 mm is about 0.164 ft; likewise, 0.3048 m per foot turns 40 per
    /// metre into 12.192 per foot.
    /// </summary>
    public double WidthFeet { get { return WidthMillimeters / 304.8; } }
    public double RepeatsPerFoot { get { return DensityPerMeter * 0.3048; } }
}

internal sealed class SmartInsulationRequest
{
    public SmartInsulationRequest(
        SmartInsulationRequestKind kind, SmartInsulationSettings settings,
        SmartInsulationTypeLibrary library, string sourcePath)
        : this(kind, settings, library, sourcePath, new InsulationDrawOptions())
    {
    }

    public SmartInsulationRequest(
        SmartInsulationRequestKind kind, SmartInsulationSettings settings,
        SmartInsulationTypeLibrary library, string sourcePath, InsulationDrawOptions drawOptions)
    {
        Kind = kind;
        Settings = settings;
        Library = library;
        SourcePath = sourcePath;
        // The options are copied, so later edits to the caller's instance do not reach the
        // request; null gets default options.
        DrawOptions = drawOptions == null ? new InsulationDrawOptions() : drawOptions.Copy();
    }
    public SmartInsulationRequestKind Kind { get; private set; }
    public SmartInsulationSettings Settings { get; private set; }
    public SmartInsulationTypeLibrary Library { get; private set; }
    public string SourcePath { get; private set; }
    public InsulationDrawOptions DrawOptions { get; private set; }
}

internal sealed class SmartInsulationResult
{
    private SmartInsulationResult(
        bool succeeded, string message, int elementCount,
        SmartInsulationTypeLibrary library)
    {
        Succeeded = succeeded; Message = message;
        ElementCount = elementCount; Library = library;
    }
    public bool Succeeded { get; private set; }
    public string Message { get; private set; }
    public int ElementCount { get; private set; }
    public SmartInsulationTypeLibrary Library { get; private set; }

    /// <summary>
    /// Failures always report zero elements, and the library is carried only when the caller passes
    /// one; otherwise it is null.
    /// </summary>
    public static SmartInsulationResult Success(string message, int count)
    {
        return new SmartInsulationResult(true, message, count, null);
    }
    public static SmartInsulationResult Success(
        string message, int count, SmartInsulationTypeLibrary library)
    {
        return new SmartInsulationResult(true, message, count, library);
    }
    public static SmartInsulationResult Failure(string message)
    {
        return new SmartInsulationResult(false, message, 0, null);
    }
    public static SmartInsulationResult Failure(
        string message, SmartInsulationTypeLibrary library)
    {
        return new SmartInsulationResult(false, message, 0, library);
    }
}

internal sealed class SmartInsulationPath
{
    public readonly IList<InsulationPoint2> Points;
    /// <summary>
    /// stations[i] is the arc length from the first point to point i, so stations[0] is 0 and the
    /// last entry is the total length.
    /// </summary>
    private readonly double[] stations;

    public double Length { get { return stations[stations.Length - 1]; } }

    public SmartInsulationPath(IList<InsulationPoint2> points)
    {
        if (points == null || points.Count < 2)
            throw new ArgumentException("A path needs two distinct points.");
        Points = points;
        stations = new double[points.Count];
        for (int i = 1; i < points.Count; i++)
        {
            double step = (points[i] - points[i - 1]).Length;
            // Rejecting near-zero steps keeps every segment length positive, and the division in
            // At depends on that.
            if (step < 1e-10)
                throw new ArgumentException("The path contains repeated adjacent points.");
            stations[i] = stations[i - 1] + step;
        }
    }

    public InsulationPoint2 At(double distance, double offset)
    {
        // Out-of-range distances clamp to the ends. With points (0,0), (10,0), (10,10), the
        // stations are 0, 10, 20; distance 15 is not found, its complement gives index 2, local is
        // 0.5 and the position is (10,5).
        distance = Math.Max(0.0, Math.Min(Length, distance));
        int segment = Array.BinarySearch(stations, distance);
        if (segment < 0)
            segment = ~segment;
        // An exact hit on station 0 would give index 0; clamping to 1 keeps segment - 1 a valid
        // start vertex.
        segment = Math.Max(1, Math.Min(stations.Length - 1, segment));
        double local = (distance - stations[segment - 1])
                     / (stations[segment] - stations[segment - 1]);
        InsulationPoint2 position = Points[segment - 1] * (1.0 - local) + Points[segment] * local;
        // Vertex normals are blended and renormalized so offset points bend smoothly past a
        // vertex; positive offsets lie to the left of the travel direction.
        InsulationPoint2 normal = Normal(segment - 1) * (1.0 - local) + Normal(segment) * local;
        return position + normal.Normalized() * offset;
    }

    private InsulationPoint2 Normal(int index)
    {
        InsulationPoint2 tangent;
        if (index == 0)
            tangent = Points[1] - Points[0];
        else if (index == Points.Count - 1)
            tangent = Points[index] - Points[index - 1];
        else
        {
            InsulationPoint2 before = Points[index] - Points[index - 1];
            // Interior tangents bisect the turn by summing the unit directions; a full reversal
            // sums to zero, and Normalized then returns the zero vector.
            tangent = before.Normalized() + (Points[index + 1] - Points[index]).Normalized();
        }
        tangent = tangent.Normalized();
        // Rotating the tangent a quarter turn counterclockwise gives the left-hand normal.
        return new InsulationPoint2(-tangent.Y, tangent.X);
    }

    // Circle-fit each bend subject to the line on at most half of each
    // adjoining segment. This follows a picked A-B-C path without sliding the
    // user's endpoints and without discarding the chain's turning direction.
    public static IList<InsulationPoint2> RoundCorners(
        IList<InsulationPoint2> path, double width)
    {
        List<InsulationPoint2> output = new List<InsulationPoint2> { path[0] };
        for (int index = 1; index < path.Count - 1; index++)
        {
            InsulationPoint2 before = path[index] - path[index - 1];
            InsulationPoint2 after = path[index + 1] - path[index];
            InsulationPoint2 beforeUnit = before.Normalized();
            InsulationPoint2 afterUnit = after.Normalized();
            double dot = Math.Max(-1.0, Math.Min(1.0,
                beforeUnit.X * afterUnit.X + beforeUnit.Y * afterUnit.Y));
            // angle is the turn between the incoming and outgoing directions, 0 when going
            // straight on; turns under 0.09 rad keep the vertex as is, and near-reversals are
            // rejected.
            double angle = Math.Acos(dot);
            if (angle < 0.09)
            {
                output.Add(path[index]);
                continue;
            }
            if (angle > Math.PI - 0.05)
                throw new ArgumentException(
                    "A thermal path cannot turn back on itself.");

            double tangent = Math.Tan(angle / 2);
            // The tangent length is width times tan(angle/2), which gives a radius equal to the
            // width, capped at 0.45 of the shorter leg so two cuts on one segment cannot overlap.
            // For example, a 90° turn with width 1 and legs of 10 gives cut 1 and radius 1; legs
            // of 1 give cut 0.45 and radius 0.45, which is below 0.55 and rejected.
            double cut = Math.Min(
                width * tangent,
                0.45 * Math.Min(before.Length, after.Length));
            double radius = cut / tangent;
            if (radius < width * 0.55)
                throw new ArgumentException(
                    "This corner is too tight for the selected insulation width. Extend the adjoining edges or reduce the width.");

            // A positive cross product means a left turn, so the centre sits on the left normal of
            // the incoming leg; otherwise it sits on the right.
            int sign = InsulationPoint2.Cross(beforeUnit, afterUnit) > 0 ? 1 : -1;
            InsulationPoint2 first = path[index] - beforeUnit * cut;
            InsulationPoint2 normal = new InsulationPoint2(-beforeUnit.Y, beforeUnit.X);
            InsulationPoint2 center = first + normal * (radius * sign);
            double start = Math.Atan2(first.Y - center.Y, first.X - center.X);
            output.Add(first);
            // The arc uses at least 12 steps, about 24 per radian, so a 90° turn gets 38. The last
            // arc point is the tangent point on the outgoing leg, so the corner vertex itself is
            // not emitted.
            int segments = Math.Max(12, (int)Math.Ceiling(angle * 24));
            for (int arc = 1; arc <= segments; arc++)
            {
                double theta = start + sign * angle * arc / segments;
                output.Add(center + new InsulationPoint2(Math.Cos(theta), Math.Sin(theta)) * radius);
            }
        }
        output.Add(path[path.Count - 1]);
        return output;
    }
}

internal static class SmartInsulationThermalPlanner
{
    public static IList<InsulationPoint2> Create(
        IList<InsulationPoint2> input, double width, double density)
    {
        if (width <= 0 || density <= 0)
            throw new ArgumentException("Width and density must be positive.");
        if (input == null || input.Count < 2)
            throw new ArgumentException("A thermal chain needs at least two points.");
        // A chain whose ends meet within 1e-8 counts as closed and is refused.
        InsulationPoint2 closingDelta = input[0] - input[input.Count - 1];
        if (closingDelta.Length < 1e-8)
            throw new ArgumentException("Closed thermal chains are not supported by this candidate. Draw an open chain.");
        for (int index = 1; index < input.Count - 1; index++)
        {
            InsulationPoint2 before = (input[index] - input[index - 1]).Normalized();
            InsulationPoint2 after = (input[index + 1] - input[index]).Normalized();
            // A turn of 0.09 rad or more at any interior vertex sends the whole chain to the
            // recipe planner as a one-part recipe with a one-type library; density is multiplied
            // by 1000 when stored as that type's DensityPerMeter.
            if (before.X * after.X + before.Y * after.Y
                <= Math.Cos(0.09))
            {
                SmartInsulationTypeDefinition enclosing = new SmartInsulationTypeDefinition(
                    "thermal-trace", "Thermal",
                    SmartInsulationMode.Thermal, width, density * 1000.0);
                SmartInsulationRecipe recipe = new SmartInsulationRecipe();
                recipe.Parts.Add(new InsulationRecipePart
                {
                    TypeId = enclosing.Id,
                    Path = input
                });
                return SmartInsulationRecipePlanner.Thermal(
                    new SmartInsulationRecipeProfile(recipe,
                        new SmartInsulationTypeLibrary(
                            new[] { enclosing }, enclosing.Id), 1));
            }
        }
        // Only chains whose interior turns are all under 0.09 rad reach this point, the same limit
        // below which RoundCorners keeps a vertex as is.
        SmartInsulationPath source = new SmartInsulationPath(
            SmartInsulationPath.RoundCorners(input, width));
        // The count is length × density − 0.5, rounded with the default round-half-to-even and
        // kept at least 1. For example, length 10 and density 2.34 give 22.9, so 23 repeats, and a
        // pitch of 10 / 23.5 ≈ 0.4255.
        int repeats = Math.Max(1, (int)Math.Round(
            source.Length * density - 0.5));
        if (repeats > 1500)
            throw new ArgumentException(
                "This thermal chain exceeds 1500 repeats. Split the chain or lower its density.");
        // The path holds repeats + 0.5 pitches, so origin repeats maps reference X 0 to half a
        // pitch before the end, where the closing DownLeft and EndCap go.
        double pitch = source.Length / (repeats + 0.5);
        List<InsulationPoint2> output = new List<InsulationPoint2>(
            repeats * 96 + 73);
        Append(output, source, SmartInsulationThermalReference.StartCap, 0, pitch, width);
        for (int repeat = 0; repeat < repeats; repeat++)
        {
            Append(output, source, SmartInsulationThermalReference.DownLeft, repeat, pitch, width);
            Append(output, source, SmartInsulationThermalReference.Bottom, repeat, pitch, width);
            Append(output, source, SmartInsulationThermalReference.UpLeft, repeat, pitch, width);
            Append(output, source, SmartInsulationThermalReference.Top, repeat, pitch, width);
        }
        Append(output, source, SmartInsulationThermalReference.DownLeft, repeats, pitch, width);
        Append(output, source, SmartInsulationThermalReference.EndCap, repeats, pitch, width);
        return output;
    }

    private static void Append(
        List<InsulationPoint2> output, SmartInsulationPath path,
        IList<InsulationPoint2> reference, double origin,
        double pitch, double width)
    {
        // Pieces after the first skip reference index 0, and any point within 1e-10 of the last
        // output point is dropped, so pieces join without doubled vertices. Reference X counts
        // pitches from origin and Y counts widths: origin 3, X 0.5 and pitch 0.4 sample distance
        // 1.4 along the path.
        for (int i = output.Count == 0 ? 0 : 1; i < reference.Count; i++)
        {
            InsulationPoint2 point = path.At(
                (origin + reference[i].X) * pitch,
                reference[i].Y * width);
            if (output.Count == 0 || (output[output.Count - 1] - point).Length > 1e-10)
                output.Add(point);
        }
    }
}
