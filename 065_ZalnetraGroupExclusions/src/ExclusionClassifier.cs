/*
 * Works out which members of a reference set are absent from an observed set, given that the
 * observed members are a copy of the reference moved by one Placement: turned about the Z axis,
 * optionally mirrored in X and flipped in Z. Compare builds candidate placements from a rotation
 * hint, zero and an anchor member. For each placement it links observed members to reference
 * members with the same Key whose placed centre and shape coincide within Tolerance. A bipartite
 * assignment must then cover every observed member, and unassigned reference indexes become
 * Missing. Ambiguity within one placement, or disagreement between placements, gives an unresolved
 * result carrying only a Reason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Zalnetra.GroupExclusions
{
    /// <summary>
    /// Value type, so assignments and arguments copy all three coordinates; the arithmetic methods
    /// return new points and leave this one unchanged.
    /// </summary>
    public struct Point3
    {
        public double X, Y, Z;
        public Point3(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3 Plus(Point3 p) { return new Point3(X + p.X, Y + p.Y, Z + p.Z); }
        public Point3 Minus(Point3 p) { return new Point3(X - p.X, Y - p.Y, Z - p.Z); }
        public Point3 Times(double n) { return new Point3(X * n, Y * n, Z * n); }
        public double Distance(Point3 p) { var d = Minus(p); return Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z); }
        public double Dot(Point3 p) { return X * p.X + Y * p.Y + Z * p.Z; }
        /// <summary>
        /// False when any coordinate is NaN or positive or negative infinity; Compare rejects input
        /// whose shape points fail this test.
        /// </summary>
        public bool Finite
        {
            get
            {
                return !double.IsNaN(X) && !double.IsNaN(Y) && !double.IsNaN(Z) &&
                    !double.IsInfinity(X) && !double.IsInfinity(Y) && !double.IsInfinity(Z);
            }
        }
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0.###}, {1:0.###}, {2:0.###}", X, Y, Z);
        }
    }

    public sealed class Frame
    {
        public Point3 Origin = new Point3(0, 0, 0);
        public Point3 X = new Point3(1, 0, 0);
        public Point3 Y = new Point3(0, 1, 0);
        public Point3 Z = new Point3(0, 0, 1);
        /// <summary>
        /// Projects onto the axes with dot products, which undoes World only while X, Y and Z are
        /// unit length and mutually perpendicular. With the default axes and Origin (1,0,0), the
        /// point (3,2,0) maps to (2,2,0).
        /// </summary>
        public Point3 Local(Point3 p)
        {
            var v = p.Minus(Origin);
            return new Point3(v.Dot(X), v.Dot(Y), v.Dot(Z));
        }
        public Point3 World(Point3 p)
        {
            return Origin.Plus(X.Times(p.X)).Plus(Y.Times(p.Y)).Plus(Z.Times(p.Z));
        }
    }

    public sealed class ValueRow
    {
        public string Section { get; set; }
        public string Property { get; set; }
        public string Value { get; set; }
        public ValueRow(string section, string property, string value)
        {
            Section = section; Property = property; Value = value;
        }
    }

    public sealed class Member
    {
        public string Key;
        public string Name;
        public string Category;
        public string Family;
        public string Type;
        public string ElementId;
        public string UniqueId;
        public List<Point3> Shape = new List<Point3>();
        public List<Point3> Bounds = new List<Point3>();
        public List<ValueRow> Values = new List<ValueRow>();
        public Point3 Center
        {
            get
            {
                // Mean of the shape points, so [(0,0,0),(2,4,0)] gives (1,2,0). A member with no
                // points reports the origin, which is why the matcher checks Shape.Count before
                // using a centre.
                return Shape.Count == 0 ? default(Point3) :
                    Shape.Aggregate(default(Point3), (a, b) => a.Plus(b)).Times(1.0 / Shape.Count);
            }
        }
    }

    public sealed class Placement
    {
        public double Angle;
        public int Mirror = 1;
        public int FlipZ = 1;
        /// <summary>
        /// Negates X when Mirror is -1, rotates about the Z axis by Angle radians, then negates Z
        /// when FlipZ is -1. With Angle π/2, (1,0,0) becomes (0,1,0); with Mirror -1 as well, it
        /// becomes (0,-1,0).
        /// </summary>
        public Point3 Apply(Point3 p)
        {
            double x = p.X * Mirror, c = Math.Cos(Angle), s = Math.Sin(Angle);
            return new Point3(c * x - s * p.Y, s * x + c * p.Y, FlipZ * p.Z);
        }
    }

    /// <summary>
    /// Resolved is set only on success; a failure carries just a Reason, a null Placement and an
    /// empty Missing list.
    /// </summary>
    public sealed class MatchResult
    {
        public bool Resolved;
        public string Reason;
        public Placement Placement;
        public List<int> Missing = new List<int>();
    }

    public static class ExclusionMatcher
    {
        /// <summary>
        /// Distance limit for every point and centre comparison, about 0.00328 coordinate units.
        /// </summary>
        public const double Tolerance = 0.001 / 0.3048;

        public static MatchResult Compare(IList<Member> definition, IList<Member> actual, double rotationHint)
        {
            if (actual.Count > definition.Count)
                return Failure("Reference has fewer members than the selected instance.");
            if (definition.Count > 5000)
                return Failure("More than 5000 direct members; this instance was not classified.");
            if (actual.Count == 0)
                return Failure("No accessible surviving members to establish the excluded locations.");
            if (definition.Concat(actual).Any(m => m.Shape.Any(p => !p.Finite)))
                return Failure("Invalid geometry coordinates.");
            var candidates = Candidates(definition, actual, rotationHint);
            if (candidates == null)
                return Failure("Too many symmetric placements to determine an unambiguous location.");
            MatchResult result = null;
            // Groups reference indexes by Key, so each actual member is tested only against
            // references with an equal Key. An actual Key that is absent here leaves that member
            // without edges, which rules out the placement.
            var byKey = definition.Select((m, i) => new { m.Key, i }).GroupBy(x => x.Key)
                .ToDictionary(g => g.Key, g => g.Select(x => x.i).ToArray());
            var actualCenters = actual.Select(m => m.Center).ToArray();
            var definitionCenters = definition.Select(m => m.Center).ToArray();
            // Counts pair tests across all placements together rather than per placement, so many
            // candidates combined with large key groups can end the whole call.
            int budget = 0;
            foreach (var placement in candidates)
            {
                var edges = new List<int>[actual.Count];
                for (int i = 0; i < actual.Count; i++)
                {
                    edges[i] = new List<int>();
                    int[] indexes;
                    if (!byKey.TryGetValue(actual[i].Key, out indexes)) continue;
                    foreach (var j in indexes)
                    {
                        if (++budget > 2000000)
                            return Failure("Matching limit reached; this selection was not classified.");
                        // Cheap centre test before the full shape test. It is skipped when the
                        // actual member has no points; SameShape then accepts only an equally
                        // empty reference.
                        if (actual[i].Shape.Count > 0 &&
                            actualCenters[i].Distance(placement.Apply(definitionCenters[j])) > Tolerance) continue;
                        if (Same(actual[i], definition[j], placement)) edges[i].Add(j);
                    }
                }
                // An actual member with no possible partner rules out only this placement, and the
                // loop moves on to the next candidate.
                if (edges.Any(e => e.Count == 0)) continue;
                var owners = Enumerable.Repeat(-1, definition.Count).ToArray();
                bool ok = true;
                // Each call gets a fresh visited array, as the augmenting-path search needs. If
                // one member cannot be assigned, the placement is rejected.
                for (int i = 0; i < actual.Count; i++)
                    if (!Assign(i, edges, owners, new bool[definition.Count])) { ok = false; break; }
                if (!ok) continue;
                var missing = Enumerable.Range(0, definition.Count).Where(i => owners[i] < 0).ToList();
                // An ambiguous edge count may not consume a different valid reference member.
                var incomplete = new HashSet<int>(missing);
                // Breadth-first walk from the missing references: an actual member that could also
                // take a missing reference marks the reference it currently owns as possibly
                // missing. If the set grows, the missing list depends on an arbitrary assignment,
                // so the whole call fails.
                var queue = new Queue<int>(missing);
                while (queue.Count > 0)
                {
                    int reference = queue.Dequeue();
                    for (int actualIndex = 0; actualIndex < edges.Length; actualIndex++)
                        if (edges[actualIndex].Contains(reference))
                        {
                            int owner = Array.IndexOf(owners, actualIndex);
                            if (owner >= 0 && incomplete.Add(owner)) queue.Enqueue(owner);
                        }
                }
                if (incomplete.Count != missing.Count)
                    return Failure("Coincident repeated members have more than one valid match.");
                var found = new MatchResult { Resolved = true, Missing = missing, Placement = placement };
                // A later accepted placement must give the same missing indexes, and each missing
                // reference must land on the same points under both placements. Placements that
                // differ only on present members are tolerated.
                if (result != null && (!result.Missing.SequenceEqual(missing) || missing.Any(i =>
                    !SameShape(definition[i].Shape.Select(result.Placement.Apply).ToList(),
                    definition[i].Shape.Select(placement.Apply).ToList()))))
                    return Failure("Surviving members allow different excluded locations; no location was guessed.");
                result = found;
            }
            return result ?? Failure("Members could not be matched safely to the definition (geometry, type or placement differs).");
        }

        /// <summary>
        /// Augmenting-path step of bipartite matching. Actual 0 owns reference 5 and actual 1 fits
        /// only 5; Assign(0) is retried, and if 0 can take 6, reference 5 passes to actual 1.
        /// </summary>
        private static bool Assign(int actual, List<int>[] edges, int[] owners, bool[] seen)
        {
            foreach (var reference in edges[actual])
            {
                if (seen[reference]) continue;
                seen[reference] = true;
                if (owners[reference] < 0 || Assign(owners[reference], edges, owners, seen))
                { owners[reference] = actual; return true; }
            }
            return false;
        }

        private static List<Placement> Candidates(IList<Member> definition, IList<Member> actual, double hint)
        {
            var results = new List<Placement>();
            Action<double, int, int> add = (angle, mirror, z) =>
            {
                // Normalises the angle to the range -π to π, so a hint of 2π+0.1 and a hint of 0.1
                // collapse to one entry.
                angle = Math.Atan2(Math.Sin(angle), Math.Cos(angle));
                if (!results.Any(p => p.Mirror == mirror && p.FlipZ == z &&
                    Math.Abs(Math.Atan2(Math.Sin(p.Angle - angle), Math.Cos(p.Angle - angle))) < 0.00000001))
                    results.Add(new Placement { Angle = angle, Mirror = mirror, FlipZ = z });
            };
            foreach (var mirror in new[] { 1, -1 })
                foreach (var z in new[] { 1, -1 })
                { add(hint, mirror, z); add(0, mirror, z); }
            // The anchor must sit off the Z axis, because a centre on the axis yields no angle.
            // Picking the Key that is rarest among references keeps the number of candidate angles
            // low; on a tie, the earlier actual member is used.
            var anchor = actual.Where(m => m.Shape.Count > 0 && Math.Sqrt(m.Center.X * m.Center.X + m.Center.Y * m.Center.Y) > Tolerance)
                .OrderBy(m => definition.Count(d => d.Key == m.Key)).FirstOrDefault();
            if (anchor != null)
            {
                var actualAnchor = anchor.Center;
                foreach (var reference in definition.Where(m => m.Key == anchor.Key && m.Shape.Count > 0))
                {
                    var candidate = reference.Center;
                    // Rotation and X mirroring keep the distance from the Z axis, so a reference
                    // at another radius cannot be the anchor's source.
                    if (Math.Abs(Math.Sqrt(actualAnchor.X * actualAnchor.X + actualAnchor.Y * actualAnchor.Y) -
                        Math.Sqrt(candidate.X * candidate.X + candidate.Y * candidate.Y)) > Tolerance) continue;
                    foreach (var mirror in new[] { 1, -1 })
                        foreach (var z in new[] { 1, -1 })
                        {
                            if (Math.Abs(actualAnchor.Z - z * candidate.Z) > Tolerance) continue;
                            // Angle that turns the mirrored reference centre onto the anchor.
                            // Reference (1,0,z) and anchor (0,1,z) give π/2 − 0 = π/2.
                            add(Math.Atan2(actualAnchor.Y, actualAnchor.X) - Math.Atan2(candidate.Y, mirror * candidate.X), mirror, z);
                        }
                    // Checked after each reference, so many equal-radius references with the
                    // anchor's Key end the search with null.
                    if (results.Count > 256) return null;
                }
            }
            return results;
        }

        private static bool Same(Member actual, Member reference, Placement pose)
        {
            return actual.Key == reference.Key &&
                SameShape(actual.Shape, reference.Shape.Select(pose.Apply).ToList());
        }

        /// <summary>
        /// Greedy one-to-one pairing: each point of a takes the nearest unused point of b within
        /// Tolerance, and because of &lt;= a later tie wins. Point order does not matter, but both
        /// lists must have the same length.
        /// </summary>
        private static bool SameShape(IList<Point3> a, IList<Point3> b)
        {
            if (a.Count != b.Count) return false;
            var used = new bool[b.Count];
            foreach (var point in a)
            {
                int found = -1;
                double best = Tolerance;
                for (int i = 0; i < b.Count; i++)
                {
                    if (used[i]) continue;
                    var distance = point.Distance(b[i]);
                    if (distance <= best) { found = i; best = distance; }
                }
                if (found < 0) return false;
                used[found] = true;
            }
            return true;
        }

        private static MatchResult Failure(string reason)
        {
            return new MatchResult { Reason = reason };
        }
    }
}
