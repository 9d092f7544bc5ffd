/*
 * Turns drawn 2D polylines into insulation geometry and the data passed around it.
 * SmartInsulationChains.Join merges edge endpoints that lie within a tolerance into nodes and
 * walks them into unbranched chains. SmartInsulationRecipe.Assemble uses those chains to order and
 * orient recipe parts, and it records which part's options apply at each joint. For a thermal
 * chain, the corners are filleted, the result is measured by cumulative arc length, and a
 * repeating reference pattern is laid along it at a computed pitch and offset sideways by the
 * width. The type definitions, library, settings, request and result objects carry widths in
 * millimetres and densities per metre, and the capture lifecycle decides when idle callbacks may
 * act.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Gates idle-time processing for a capture session. Until a drawing has been observed, the
    /// first idle call after Start is swallowed, so work begins no earlier than the second idle
    /// tick.
    /// </summary>
    internal sealed class SmartInsulationCaptureLifecycle
    {
        /// <summary>
        /// Set only while Active, and cleared by both Start and Stop, so a drawing seen before
        /// Start never counts.
        /// </summary>
        private bool observedDrawing;
        /// <summary>
        /// Records that the single idle tick allowed to pass without a drawing has already been
        /// used.
        /// </summary>
        private bool idleBarrier;
public bool Active
        {
get;
            private set;
}

        public bool CloseRequested
        {
get;
            private set;
}

        /// <summary>
        /// Resets both flags so each session gets its own one-tick barrier. CloseRequested is left
        /// as it was.
        /// </summary>
        public void Start()
        {
            Active = true;
            observedDrawing = false;
            idleBarrier = false;
        }

        public void ObserveDrawing()
        {
            if (Active)
            {
                observedDrawing = true;
            }
        }

        /// <summary>
        /// Trace: after Start, the first OnIdle sets the barrier and returns false, and the second
        /// returns true. After Start plus ObserveDrawing, the first call returns true. Once
        /// RequestClose has run, every call returns false.
        /// </summary>
        public bool OnIdle()
        {
            if (!Active || CloseRequested)
            {
                return false;
            }
            if (!observedDrawing && !idleBarrier)
            {
                idleBarrier = true;
                return false;
            }
            return true;
        }

        public void Stop()
        {
            Active = false;
            observedDrawing = false;
            idleBarrier = false;
        }

        /// <summary>
        /// One-way: neither Start nor Stop clears this flag.
        /// </summary>
        public void RequestClose()
        {
            CloseRequested = true;
        }
    }

    /// <summary>
    /// Groups polyline edges whose endpoints touch within a tolerance into continuous chains.
    /// </summary>
    internal static class SmartInsulationChains
    {
        /// <summary>
        /// Endpoints become shared nodes, and any node used by more than two edge ends is rejected
        /// as a branch. Each edge is consumed once, in the direction the walk reaches it. Empty
        /// input yields an empty list. The tolerance is also the grid cell size used as a divisor
        /// in FindNode, so it must be positive.
        /// </summary>
        public static IList<IList<InsulationPoint2>> Join(IList<IList<InsulationPoint2>> edges, double tolerance)
        {
            var nodes = new List<Node>();
            var buckets = new Dictionary<string, List<int>>();
            // startNode[i] and endNode[i] hold the node indices of edge i's first and last points.
            var startNode = new int[edges.Count];
            var endNode = new int[edges.Count];
            for (var i = 0; i < edges.Count; i++)
            {
                if (edges[i].Count < 2)
                {
                    throw new ArgumentException("An input edge is empty.");
                }
                // An edge whose two ends lie within tolerance of each other maps both to one node,
                // which then lists that edge twice. This is how a single closed edge counts as two
                // uses.
                startNode[i] = FindNode(edges[i][0], tolerance, nodes, buckets);
                endNode[i] = FindNode(edges[i][edges[i].Count - 1], tolerance, nodes, buckets);
                nodes[startNode[i]].Edges.Add(i);
                nodes[endNode[i]].Edges.Add(i);
            }
            foreach (var node in nodes)
            {
                // Two uses is a pass-through point or an open end pair. Three or more would leave
                // the walk with a choice of direction.
                if (node.Edges.Count > 2)
                {
                    throw new ArgumentException("The drawn paths branch at an endpoint. Draw each unbranched chain separately.");
                }
            }

            var chains = new List<IList<InsulationPoint2>>();
            var visited = new bool[edges.Count];
            // Phase 0 starts only at nodes with exactly one edge, so each open chain is walked
            // from one free end to the other. Phase 1 then starts at every node and picks up
            // closed loops, where every node has two edges.
            for (var phase = 0; phase < 2; phase++)
            {
                for (var start = 0; start < nodes.Count; start++)
                {
                    if (phase == 0 && nodes[start].Edges.Count != 1)
                    {
                        continue;
                    }
                    var node = start;
                    var chain = new List<InsulationPoint2>();
                    // At each step the first unvisited edge at the current node is taken. Because
                    // no node has more than two edges, there is at most one real choice.
                    for (;;)
                    {
                        var edge = -1;
                        foreach (var candidate in nodes[node].Edges)
                        {
                            if (!visited[candidate])
                            {
                                edge = candidate;
                                break;
                            }
                        }
                        if (edge < 0)
                        {
                            break;
                        }
                        visited[edge] = true;
                        // An edge is read forwards when the walk arrives at its start node, and
                        // backwards otherwise, so the chain's points stay in travel order.
                        var forward = startNode[edge] == node;
                        var points = edges[edge];
                        for (var j = 0; j < points.Count; j++)
                        {
                            var point = points[forward ? j : points.Count - 1 - j];
                            // Points within tolerance of the last kept point are dropped, so the
                            // endpoint shared by two consecutive edges appears only once.
                            if (chain.Count == 0 || (point - chain[chain.Count - 1]).Length > tolerance)
                            {
                                chain.Add(point);
                            }
                        }
                        // Move to the edge's far end. The walk stops at an open end or when it
                        // returns to the start of a loop, because no unvisited edge is left there.
                        node = forward ? endNode[edge] : startNode[edge];
                    }
                    // In phase 1 most start nodes have already been fully visited and produce
                    // empty chains, which are discarded here.
                    if (chain.Count >= 2)
                    {
                        chains.Add(chain);
                    }
                }
            }
            return chains;
        }

        /// <summary>
        /// Hashes points into square cells of side tolerance, keyed "x:y". Any node within
        /// tolerance must sit in the point's cell or an adjacent one, so checking the 3×3 block is
        /// enough. It returns the first node found within tolerance, not necessarily the nearest.
        /// Example: with tolerance 0.01, the point (0.025, -0.004) falls in cell "2:-1".
        /// </summary>
        private static int FindNode(InsulationPoint2 point, double tolerance, List<Node> nodes, Dictionary<string, List<int>> buckets)
        {
            var x = (long)Math.Floor(point.X / tolerance);
            var y = (long)Math.Floor(point.Y / tolerance);
            for (var dx = -1; dx <= 1; dx++)
            {
                for (var dy = -1; dy <= 1; dy++)
                {
                    List<int> bucket;
                    if (!buckets.TryGetValue((x + dx) + ":" + (y + dy), out bucket))
                    {
                        continue;
                    }
                    foreach (var index in bucket)
                    {
                        if ((point - nodes[index].Point).Length <= tolerance)
                        {
                            return index;
                        }
                    }
                }
            }
            // A new node is registered only in its own cell. The neighbour search above is what
            // lets nearby points find it.
            var id = nodes.Count;
            nodes.Add(new Node { Point = point });
            var key = x + ":" + y;
            List<int> fresh;
            if (!buckets.TryGetValue(key, out fresh))
            {
                fresh = new List<int>();
                buckets.Add(key, fresh);
            }
            fresh.Add(id);
            return id;
        }

        /// <summary>
        /// Edges holds the indices of input edges that start or end at this node, with an edge
        /// listed twice if both ends land here.
        /// </summary>
        private sealed class Node
        {
            public InsulationPoint2 Point;
            public readonly List<int> Edges = new List<int>();
        }
    }

    /// <summary>
    /// Immutable 2D value used both for positions and for direction vectors.
    /// </summary>
    internal struct InsulationPoint2
    {
        public InsulationPoint2(double x, double y) : this()
        {
            X = x;
            Y = y;
        }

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

        public double Length
        {
            get { return Math.Sqrt(X * X + Y * Y); }
        }

        /// <summary>
        /// Returns the zero vector for lengths below 1e-12, so degenerate directions yield zero
        /// instead of NaN components.
        /// </summary>
        public InsulationPoint2 Normalized()
        {
            var length = Length;
            return length < 1e-12 ? new InsulationPoint2(0, 0) : this * (1 / length);
        }

        /// <summary>
        /// The z component of the 3D cross product. It is positive when b points counterclockwise
        /// of a; for example, (1,0) and (0,1) give 1.
        /// </summary>
        public static double Cross(InsulationPoint2 a, InsulationPoint2 b)
        {
            return a.X * b.Y - a.Y * b.X;
        }
    }

    /// <summary>
    /// Holds the given point list as-is; no copy is made.
    /// </summary>
    internal sealed class InsulationLoop2
    {
        public InsulationLoop2(IList<InsulationPoint2> points)
        {
            Points = points;
        }

        public IList<InsulationPoint2> Points { get; private set; }
    }

    /// <summary>
    /// Pairs a set of loops with a dash count.
    /// </summary>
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

    /// <summary>
    /// Pairs a set of curves with a cycle count.
    /// </summary>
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

    /// <summary>
    /// A named insulation preset: its mode, width in millimetres, repeats per metre, and an ARGB
    /// colour.
    /// </summary>
    internal sealed class SmartInsulationTypeDefinition
    {
        /// <summary>
        /// Without a colour, the value 0xFF000000 is used, which in ARGB is opaque black.
        /// </summary>
        public SmartInsulationTypeDefinition(string id, string name, SmartInsulationMode mode, double widthMillimeters, double densityPerMeter)
            : this(id, name, mode, widthMillimeters, densityPerMeter, unchecked((int)0xFF000000))
        {
        }

        public SmartInsulationTypeDefinition(string id, string name, SmartInsulationMode mode, double widthMillimeters, double densityPerMeter, int colorArgb)
        {
            // A null or empty id gets a new GUID in "N" form (32 hex digits). A blank name becomes
            // "Insulation Type", and any other name is trimmed.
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
        /// Always mints a new id, so a copy never shares its source's identity. The name goes
        /// through the same defaulting as the constructor.
        /// </summary>
        public SmartInsulationTypeDefinition Copy(string name)
        {
            return new SmartInsulationTypeDefinition(Guid.NewGuid().ToString("N"), name, Mode, WidthMillimeters, DensityPerMeter, ColorArgb);
        }

        /// <summary>
        /// Id is passed through as the settings' TypeId, so settings can be traced back to their
        /// type.
        /// </summary>
        public SmartInsulationSettings ToSettings()
        {
            return new SmartInsulationSettings(Id, Mode, WidthMillimeters, DensityPerMeter, ColorArgb);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Holds the type list together with the id of the active type. The active id is not checked
    /// against the list.
    /// </summary>
    internal sealed class SmartInsulationTypeLibrary
    {
        public SmartInsulationTypeLibrary(IList<SmartInsulationTypeDefinition> types, string activeTypeId)
        {
            // Copies the caller's list, so later edits to that list do not change the library. A
            // null list becomes an empty library.
            Types = types == null
                ? new List<SmartInsulationTypeDefinition>()
                : new List<SmartInsulationTypeDefinition>(types);
            ActiveTypeId = activeTypeId;
        }

        public IList<SmartInsulationTypeDefinition> Types { get; private set; }

        public string ActiveTypeId { get; private set; }

        /// <summary>
        /// For each thermal preset, density × width ≈ 2000, so the pitch (1000 ÷ density, in mm) is
        /// about half the width. For example, 50 mm at 40 per metre gives a 25 mm pitch. The
        /// waterproofing entry, which comes first, is made active.
        /// </summary>
        public static SmartInsulationTypeLibrary CreateDefault()
        {
            var types = new List<SmartInsulationTypeDefinition>
            {
                new SmartInsulationTypeDefinition("zentanor-waterproof-standard", "Waterproof - Standard", SmartInsulationMode.Waterproofing, 20, 10),
                new SmartInsulationTypeDefinition("zentanor-thermal-050", "Thermal - 50 mm", SmartInsulationMode.Thermal, 50, 40),
                new SmartInsulationTypeDefinition("zentanor-thermal-075", "Thermal - 75 mm", SmartInsulationMode.Thermal, 75, 26.7),
                new SmartInsulationTypeDefinition("zentanor-thermal-100", "Thermal - 100 mm", SmartInsulationMode.Thermal, 100, 20)
            };
            return new SmartInsulationTypeLibrary(types, types[0].Id);
        }
    }

    /// <summary>
    /// Per-operation parameters taken from a type, with conversions into feet for the geometry
    /// code.
    /// </summary>
    internal sealed class SmartInsulationSettings
    {
        public SmartInsulationSettings(SmartInsulationMode mode, double widthMillimeters, double densityPerMeter)
            : this(string.Empty, mode, widthMillimeters, densityPerMeter)
        {
        }

        public SmartInsulationSettings(string typeId, SmartInsulationMode mode, double widthMillimeters, double densityPerMeter)
            : this(typeId, mode, widthMillimeters, densityPerMeter, unchecked((int)0xFF000000))
        {
        }

        public SmartInsulationSettings(string typeId, SmartInsulationMode mode, double widthMillimeters, double densityPerMeter, int colorArgb)
        {
            // A null type id is stored as an empty string.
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
        /// There are 304.8 mm in a foot, so 50 mm gives about 0.164 ft.
        /// </summary>
        public double WidthFeet
        {
            get { return WidthMillimeters / 304.8; }
        }

        /// <summary>
        /// A foot is 0.3048 m, so 40 repeats per metre become 12.192 per foot.
        /// </summary>
        public double RepeatsPerFoot
        {
            get { return DensityPerMeter * 0.3048; }
        }
    }

    /// <summary>
    /// Bundles the requested action with the settings, type library, source path and draw options.
    /// </summary>
    internal sealed class SmartInsulationRequest
    {
        public SmartInsulationRequest(SmartInsulationRequestKind kind, SmartInsulationSettings settings, SmartInsulationTypeLibrary library, string sourcePath)
            : this(kind, settings, library, sourcePath, new InsulationDrawOptions())
        {
        }

        public SmartInsulationRequest(SmartInsulationRequestKind kind, SmartInsulationSettings settings, SmartInsulationTypeLibrary library, string sourcePath, InsulationDrawOptions drawOptions)
        {
            Kind = kind;
            Settings = settings;
            Library = library;
            SourcePath = sourcePath;
            // The draw options are copied, so later changes to the caller's object do not reach
            // the request. A null value gets defaults.
            DrawOptions = drawOptions == null ? new InsulationDrawOptions() : drawOptions.Copy();
        }

        public SmartInsulationRequestKind Kind { get; private set; }

        public SmartInsulationSettings Settings { get; private set; }

        public SmartInsulationTypeLibrary Library { get; private set; }

        public string SourcePath { get; private set; }

        public InsulationDrawOptions DrawOptions { get; private set; }
    }

    /// <summary>
    /// Immutable outcome built only through the factories. Failures always report zero elements,
    /// and the library is optional in both cases.
    /// </summary>
    internal sealed class SmartInsulationResult
    {
        private SmartInsulationResult(bool succeeded, string message, int elementCount, SmartInsulationTypeLibrary library)
        {
            Succeeded = succeeded;
            Message = message;
            ElementCount = elementCount;
            Library = library;
        }

        public bool Succeeded { get; private set; }

        public string Message { get; private set; }

        public int ElementCount { get; private set; }

        public SmartInsulationTypeLibrary Library { get; private set; }

        public static SmartInsulationResult Success(string message, int count)
        {
            return new SmartInsulationResult(true, message, count, null);
        }

        public static SmartInsulationResult Success(string message, int count, SmartInsulationTypeLibrary library)
        {
            return new SmartInsulationResult(true, message, count, library);
        }

        public static SmartInsulationResult Failure(string message)
        {
            return new SmartInsulationResult(false, message, 0, null);
        }

        public static SmartInsulationResult Failure(string message, SmartInsulationTypeLibrary library)
        {
            return new SmartInsulationResult(false, message, 0, library);
        }
    }

    /// <summary>
    /// A polyline with cumulative arc lengths (stations), able to return a point at a given
    /// distance along it, shifted sideways.
    /// </summary>
    internal sealed class SmartInsulationPath
    {
        public readonly IList<InsulationPoint2> Points;
        /// <summary>
        /// stations[i] is the distance along the path to point i, starting from 0. For the points
        /// (0,0), (3,0), (3,4), the stations are 0, 3, 7 and Length is 7.
        /// </summary>
        private readonly double[] stations;

        public double Length
        {
            get { return stations[stations.Length - 1]; }
        }

        public SmartInsulationPath(IList<InsulationPoint2> points)
        {
            if (points == null || points.Count < 2)
            {
                throw new ArgumentException("A path needs two distinct points.");
            }
            Points = points;
            stations = new double[points.Count];
            for (var i = 1; i < points.Count; i++)
            {
                var length = (points[i] - points[i - 1]).Length;
                // Zero-length segments would make the interpolation in At divide by zero, so they
                // are rejected here.
                if (length < 1e-10)
                {
                    throw new ArgumentException("The path contains repeated adjacent points.");
                }
                stations[i] = stations[i - 1] + length;
            }
        }

        /// <summary>
        /// The distance is clamped to [0, Length]. The segment is then found by binary search,
        /// which returns the index on an exact hit or the complement of the insertion index
        /// otherwise. Both the position and the vertex normals are linearly interpolated, and the
        /// blended normal is renormalised before it is scaled by offset. A positive offset lies to
        /// the left of the direction of travel.
        /// </summary>
        public InsulationPoint2 At(double distance, double offset)
        {
            distance = Math.Max(0, Math.Min(Length, distance));
            var segment = Array.BinarySearch(stations, distance);
            if (segment < 0)
            {
                segment = ~segment;
            }
            // Clamping to at least 1 makes a distance of 0 use the first segment. Example on
            // stations 0, 3, 7: distance 5 gives ~2 → segment 2, local 0.5, and a centre of (3,2).
            // Distance 3 hits station 1 exactly and gives the point (3,0).
            segment = Math.Max(1, Math.Min(stations.Length - 1, segment));
            var local = (distance - stations[segment - 1]) / (stations[segment] - stations[segment - 1]);
            var center = Points[segment - 1] * (1 - local) + Points[segment] * local;
            var normal = Normal(segment - 1) * (1 - local) + Normal(segment) * local;
            return center + normal.Normalized() * offset;
        }

        /// <summary>
        /// At interior vertices the tangent is the sum of the unit directions before and after the
        /// vertex, i.e. the bisector. That tangent is then rotated +90° to give a left-pointing
        /// normal.
        /// </summary>
        private InsulationPoint2 Normal(int index)
        {
            InsulationPoint2 tangent;
            if (index == 0)
            {
                tangent = Points[1] - Points[0];
            }
            else if (index == Points.Count - 1)
            {
                tangent = Points[index] - Points[index - 1];
            }
            else
            {
                var before = (Points[index] - Points[index - 1]).Normalized();
                var after = (Points[index + 1] - Points[index]).Normalized();
                tangent = before + after;
            }
            tangent = tangent.Normalized();
            return new InsulationPoint2(-tangent.Y, tangent.X);
        }

        /// <summary>
        /// Replaces each interior vertex that turns by at least 0.09 rad with a circular arc. The
        /// arc starts at a tangent point on the incoming segment and ends on the outgoing one; the
        /// corner vertex itself is dropped. Near-straight vertices are kept unchanged, and turns
        /// within 0.05 rad of a full reversal are rejected.
        /// </summary>
        public static IList<InsulationPoint2> RoundCorners(IList<InsulationPoint2> path, double width)
        {
            var rounded = new List<InsulationPoint2> { path[0] };
            for (var index = 1; index < path.Count - 1; index++)
            {
                var before = path[index] - path[index - 1];
                var after = path[index + 1] - path[index];
                var beforeUnit = before.Normalized();
                var afterUnit = after.Normalized();
                var dot = Math.Max(-1.0, Math.Min(1.0, beforeUnit.X * afterUnit.X + beforeUnit.Y * afterUnit.Y));
                var turn = Math.Acos(dot);
                if (turn < 0.09)
                {
                    rounded.Add(path[index]);
                    continue;
                }
                if (turn > Math.PI - 0.05)
                {
                    throw new ArgumentException("A thermal path cannot turn back on itself.");
                }
                // The distance from a vertex back to its tangent points is radius × tan(turn/2).
                // Asking for width × tan(turn/2) therefore gives a fillet radius equal to the
                // width when nothing limits it.
                var trim = Math.Tan(turn / 2);
                var requested = width * trim;
                // Each fillet may use at most 45% of either adjoining segment, so the fillets at
                // both ends of a segment together take at most 90% of it and cannot overlap.
                var cap = 0.45 * Math.Min(before.Length, after.Length);
                var actual = Math.Min(requested, cap);
                var radius = actual / trim;
                // Example for a 90° turn with width 1: segments of 10 give radius 1. Segments of
                // 1.5 cap the trim at 0.675, which is accepted. Segments of 1.2 give 0.54, which
                // is below 0.55 and is rejected.
                if (radius < width * 0.55)
                {
                    throw new ArgumentException("This corner is too tight for the selected insulation width. Extend the adjoining edges or reduce the width.");
                }
                // For a left turn (positive cross product) the centre lies to the left of the
                // incoming direction and the arc sweeps counterclockwise; for a right turn both
                // are mirrored.
                var sign = InsulationPoint2.Cross(beforeUnit, afterUnit) > 0 ? 1 : -1;
                var tangentStart = path[index] - beforeUnit * actual;
                var center = tangentStart + new InsulationPoint2(-beforeUnit.Y, beforeUnit.X) * (radius * sign);
                var startAngle = Math.Atan2(tangentStart.Y - center.Y, tangentStart.X - center.X);
                rounded.Add(tangentStart);
                // At least 12 steps are used, and more for larger turns; for example, a 90° turn
                // gives ceil(1.571 × 24) = 38. The final step lands on the tangent point of the
                // outgoing segment.
                var segments = Math.Max(12, (int)Math.Ceiling(turn * 24));
                for (var step = 1; step <= segments; step++)
                {
                    var angle = startAngle + sign * turn * step / segments;
                    rounded.Add(center + new InsulationPoint2(Math.Cos(angle), Math.Sin(angle)) * radius);
                }
            }
            rounded.Add(path[path.Count - 1]);
            return rounded;
        }
    }

    /// <summary>
    /// Builds one continuous polyline for a thermal chain by repeating reference pattern pieces
    /// along the rounded path.
    /// </summary>
    internal static class SmartInsulationThermalPlanner
    {
        /// <summary>
        /// Open chains with no interior turn of 0.09 rad or more are processed here. Any sharper
        /// vertex sends the whole chain, as a single-part recipe with a one-type library, to
        /// SmartInsulationRecipePlanner.Thermal instead. Chains whose first and last points
        /// coincide are rejected.
        /// </summary>
        public static IList<InsulationPoint2> Create(IList<InsulationPoint2> input, double width, double density)
        {
            if (width <= 0 || density <= 0)
            {
                throw new ArgumentException("Width and density must be positive.");
            }
            if (input == null || input.Count < 2)
            {
                throw new ArgumentException("A thermal chain needs at least two points.");
            }
            var endGap = input[0] - input[input.Count - 1];
            if (endGap.Length < 1e-8)
            {
                throw new ArgumentException("Closed thermal chains are not supported by this candidate. Draw an open chain.");
            }
            for (var i = 1; i < input.Count - 1; i++)
            {
                var incoming = (input[i] - input[i - 1]).Normalized();
                var outgoing = (input[i + 1] - input[i]).Normalized();
                // The dot product of unit directions is at most cos(0.09) exactly when the turn is
                // 0.09 rad or more. This matches the threshold at which RoundCorners starts
                // filleting.
                if (incoming.X * outgoing.X + incoming.Y * outgoing.Y <= Math.Cos(0.09))
                {
                    var definition = new SmartInsulationTypeDefinition("thermal-trace", "Thermal", SmartInsulationMode.Thermal, width, density * 1000);
                    var fallbackRecipe = new SmartInsulationRecipe { Parts = { new InsulationRecipePart { TypeId = definition.Id, Path = input } } };
                    return SmartInsulationRecipePlanner.Thermal(new SmartInsulationRecipeProfile(fallbackRecipe, new SmartInsulationTypeLibrary(new[] { definition }, definition.Id), 1));
                }
            }
            var path = new SmartInsulationPath(SmartInsulationPath.RoundCorners(input, width));
            // Example: a length of 1 at density 12.192 gives round(11.692) = 12 cycles. The
            // spacing is then 1 / 12.5 = 0.08, so the cycles plus an extra half pitch span the
            // whole length.
            var cycles = Math.Max(1, (int)Math.Round(path.Length * density - 0.5));
            if (cycles > 1500)
            {
                throw new ArgumentException("This thermal chain exceeds 1500 repeats. Split the chain or lower its density.");
            }
            var spacing = path.Length / (cycles + 0.5);
            var output = new List<InsulationPoint2>(cycles * 96 + 73);
            // The order is: start cap, four pieces per cycle, then one more DownLeft piece and the
            // end cap at origin cycles. The output is a single joined polyline.
            Append(output, path, SmartInsulationThermalReference.StartCap, 0, spacing, width);
            for (var cycle = 0; cycle < cycles; cycle++)
            {
                Append(output, path, SmartInsulationThermalReference.DownLeft, cycle, spacing, width);
                Append(output, path, SmartInsulationThermalReference.Bottom, cycle, spacing, width);
                Append(output, path, SmartInsulationThermalReference.UpLeft, cycle, spacing, width);
                Append(output, path, SmartInsulationThermalReference.Top, cycle, spacing, width);
            }
            Append(output, path, SmartInsulationThermalReference.DownLeft, cycles, spacing, width);
            Append(output, path, SmartInsulationThermalReference.EndCap, cycles, spacing, width);
            return output;
        }

        /// <summary>
        /// Reference X values are in pitch units, shifted by origin, so cycle k lands k pitches
        /// further along. Y values are scaled by width to give the sideways offset. Points past
        /// either end are pinned there by At's clamping.
        /// </summary>
        private static void Append(List<InsulationPoint2> output, SmartInsulationPath path, IList<InsulationPoint2> reference, double origin, double pitch, double width)
        {
            // The first reference point is skipped once output has points, because each piece
            // starts where the previous one ended. Points within 1e-10 of the last output point
            // are also dropped.
            for (var index = output.Count == 0 ? 0 : 1; index < reference.Count; index++)
            {
                var point = path.At((origin + reference[index].X) * pitch, reference[index].Y * width);
                if (output.Count == 0 || (output[output.Count - 1] - point).Length > 1e-10)
                {
                    output.Add(point);
                }
            }
        }
    }

    /// <summary>
    /// Drawing choices for one part; the radius defaults to 100 mm. Copy duplicates all three
    /// fields.
    /// </summary>
    internal sealed class InsulationDrawOptions
    {
        public InsulationLocation Location;
        public InsulationCorner Corner;
        public double RadiusMillimeters = 100;

        public InsulationDrawOptions Copy()
        {
            return new InsulationDrawOptions { Location = Location, Corner = Corner, RadiusMillimeters = RadiusMillimeters };
        }
    }

    /// <summary>
    /// One drawn piece of a recipe. EntryOptions is set by Assemble and Reversed for every part
    /// except the first.
    /// </summary>
    internal sealed class InsulationRecipePart
    {
        public string TypeId;
        public IList<InsulationPoint2> Path;
        public InsulationDrawOptions Options = new InsulationDrawOptions();
        public InsulationDrawOptions EntryOptions;
        public int CaptureOrder;

        /// <summary>
        /// The path is copied into a new list. When reversing, the point order is flipped and the
        /// integer value of Location is negated.
        /// </summary>
        public InsulationRecipePart Copy(bool reverse)
        {
            var points = Path.ToList();
            var options = Options.Copy();
            if (reverse)
            {
                points.Reverse();
                options.Location = (InsulationLocation)(-(int)options.Location);
            }
            return new InsulationRecipePart { TypeId = TypeId, Path = points, Options = options, EntryOptions = EntryOptions == null ? null : EntryOptions.Copy(), CaptureOrder = CaptureOrder };
        }
    }

    internal sealed class SmartInsulationRecipe
    {
        public readonly List<InsulationRecipePart> Parts = new List<InsulationRecipePart>();

        /// <summary>
        /// Each distinct type id used by the parts.
        /// </summary>
        public IEnumerable<string> TypeIds { get { return Parts.Select(p => p.TypeId).Distinct(); } }

        /// <summary>
        /// Rebuilt on every access. Part paths are concatenated in order, and any point within 1e-9
        /// of the previous one is skipped, so the joint shared by consecutive parts appears once.
        /// </summary>
        public IList<InsulationPoint2> Path
        {
            get
            {
                var result = new List<InsulationPoint2>();
                foreach (var part in Parts)
                {
                    foreach (var point in part.Path)
                    {
                        if (result.Count == 0 || (result[result.Count - 1] - point).Length > 1e-9) result.Add(point);
                    }
                }
                return result;
            }
        }
        public SmartInsulationRecipe Copy()
        {
            var result = new SmartInsulationRecipe();
            result.Parts.AddRange(Parts.Select(p => p.Copy(false)));
            return result;
        }

        /// <summary>
        /// Both the part order and each part's direction are reversed. Each joint keeps the entry
        /// options it had originally. For P0,P1,P2 the result is P2',P1',P0', and P1' gets P2's
        /// entry options (or its own options if it had none), because P2 followed that joint
        /// before.
        /// </summary>
        public SmartInsulationRecipe Reversed()
        {
            var result = new SmartInsulationRecipe();
            result.Parts.AddRange(Parts.AsEnumerable().Reverse().Select(p => p.Copy(true)));
            result.Parts[0].EntryOptions = null;
            for (var index = 1; index < result.Parts.Count; index++)
            {
                var source = Parts[Parts.Count - index];
                result.Parts[index].EntryOptions = (source.EntryOptions ?? source.Options).Copy();
            }
            return result;
        }

        /// <summary>
        /// Join validates the connectivity and rejects branches, but its chains are used here only
        /// for their first points. From each starting point, an unused part whose start or end lies
        /// within tolerance is chained on. A part matched by its end is added reversed. Any part
        /// left unplaced makes the call throw.
        /// </summary>
        public static IList<SmartInsulationRecipe> Assemble(IList<InsulationRecipePart> input, double tolerance)
        {
            var edges = input.Select(p => p.Path).ToList();
            var chains = SmartInsulationChains.Join(edges, tolerance);
            var recipes = new List<SmartInsulationRecipe>();
            var used = new HashSet<int>();
            // Both endpoints of every part are indexed by cell. A part whose two ends share a cell
            // is listed twice, and the used check keeps it from being placed twice.
            var starts = new Dictionary<string, List<int>>();
            for (var i = 0; i < input.Count; i++)
            {
                foreach (var end in new[] { input[i].Path[0], input[i].Path[input[i].Path.Count - 1] })
                {
                    var key = Bucket(end, tolerance, 0, 0);
                    List<int> bucket;
                    if (!starts.TryGetValue(key, out bucket))
                    {
                        bucket = new List<int>();
                        starts.Add(key, bucket);
                    }
                    bucket.Add(i);
                }
            }
            foreach (var chain in chains)
            {
                var recipe = new SmartInsulationRecipe();
                var point = chain[0];
                for (;;)
                {
                    var index = -1;
                    var reverse = false;
                    // The index < 0 conditions stop the neighbour scan at the first match. For
                    // each candidate, the start is tested before the end.
                    for (var dx = -1; dx <= 1 && index < 0; dx++)
                    {
                        for (var dy = -1; dy <= 1 && index < 0; dy++)
                        {
                            List<int> bucket;
                            if (!starts.TryGetValue(Bucket(point, tolerance, dx, dy), out bucket))
                            {
                                continue;
                            }
                            foreach (var candidate in bucket)
                            {
                                if (used.Contains(candidate))
                                {
                                    continue;
                                }
                                if ((input[candidate].Path[0] - point).Length <= tolerance)
                                {
                                    index = candidate;
                                    break;
                                }
                                if ((input[candidate].Path[input[candidate].Path.Count - 1] - point).Length <= tolerance)
                                {
                                    index = candidate;
                                    reverse = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (index < 0)
                    {
                        break;
                    }
                    var part = input[index].Copy(reverse);
                    if (recipe.Parts.Count > 0)
                    {
                        var previous = recipe.Parts[recipe.Parts.Count - 1];
                        // The joint takes the options of whichever part was captured later, and a
                        // tie goes to the new part. For example, if the previous part has
                        // CaptureOrder 2 and the new part has 1, the previous part's options are
                        // used.
                        part.EntryOptions = (part.CaptureOrder >= previous.CaptureOrder ? part.Options : previous.Options).Copy();
                    }
                    recipe.Parts.Add(part);
                    used.Add(index);
                    // The walk continues from the end of the part just placed, which, after any
                    // reversal, is the end that touches the next part.
                    point = part.Path[part.Path.Count - 1];
                }
                if (recipe.Parts.Count > 0)
                {
                    recipes.Add(recipe);
                }
            }
            if (used.Count != input.Count)
            {
                throw new ArgumentException("Some recipe parts could not be connected.");
            }
            return recipes;
        }

        /// <summary>
        /// Uses the same cell scheme as FindNode, shifted by (dx, dy). For example, with tolerance
        /// 0.01 the point (0.025, -0.004) and dx = 1 gives "3:-1".
        /// </summary>
        private static string Bucket(InsulationPoint2 point, double tolerance, int dx, int dy)
        {
            return (((long)Math.Floor(point.X / tolerance)) + dx) + ":" + (((long)Math.Floor(point.Y / tolerance)) + dy);
        }
    }
}
