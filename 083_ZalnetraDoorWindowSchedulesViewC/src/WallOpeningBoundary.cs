/*
 * Reads the cut an opening makes in its host wall and measures it, then finds the wall faces that
 * lie flush with each side of that cut. Read tessellates the cutout loop and projects its points
 * onto a horizontal wall axis measured from the given wall centre to get the horizontal span, and
 * takes their elevations for the vertical span. Read then lays grids of sample points across the
 * wall thickness on the left, right, bottom and top edges. Matches ranks the planar wall faces
 * those points touch, and Read stores up to eight face references per edge. Point and
 * HeadAboveLevel turn the stored extents back into model coordinates and heights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    /// <summary>
    /// Reads the actual host-wall cut formed by an opening.  Dimensions and
    /// candidate flush faces are taken from the true tessellated extents of
    /// the exporter's cutout CurveLoop rather than from nominal width/height.
    /// </summary>
    internal sealed class WallOpeningBoundary
    {
        internal XYZ Center;
        internal XYZ WallAxis;
        internal XYZ Exterior;
        internal double MinAlongWall;
        /// <summary>
        /// Signed offsets along WallAxis from Center, so the edge on one side of the centre is
        /// usually negative.
        /// </summary>
        internal double MaxAlongWall;
        internal double Bottom;
        internal double Top;
        internal double DatumElevation;

        /// <summary>
        /// Filled only by Read; each list holds at most eight references, best match first.
        /// </summary>
        internal readonly List<Reference> LeftReferences = new List<Reference>();
        internal readonly List<Reference> RightReferences = new List<Reference>();
        internal readonly List<Reference> BottomReferences = new List<Reference>();
        internal readonly List<Reference> TopReferences = new List<Reference>();

        internal double Width { get { return MaxAlongWall - MinAlongWall; } }
        internal double Height { get { return Top - Bottom; } }

        /// <summary>
        /// Uses the elevation passed in, not DatumElevation; e.g. Top 7.0 and level 0.5 give 6.5.
        /// </summary>
        internal double HeadAboveLevel(double level)
        {
            return Top - level;
        }

        /// <summary>
        /// Keeps Center's X and Y but replaces its Z with elevation; because WallAxis is
        /// horizontal, alongWall never changes the height. E.g. alongWall = MinAlongWall, elevation
        /// = Bottom gives the lower-left corner of the cut.
        /// </summary>
        internal XYZ Point(double alongWall, double elevation)
        {
            return new XYZ(Center.X, Center.Y, elevation) + WallAxis.Multiply(alongWall);
        }

        internal static WallOpeningBoundary Read(Document document, FamilyInstance opening,
            OpeningHostInfo host, XYZ wallCenter, XYZ wallAxis, XYZ exterior, double level)
        {
            // Curtain hosts and missing walls are rejected before any geometry is queried.
            if (host == null || host.Wall == null || host.Curtain)
                throw new InvalidOperationException("Wall-opening annotations require a basic host wall cutout.");
            var loopPoints = new List<XYZ>();
            XYZ unused;
            // The second output of the cutout call is discarded; only the loop is used.
            CurveLoop loop = ExporterIFCUtils.GetInstanceCutoutFromWall(
                document, host.Wall, opening, out unused);
            try
            {
                if (loop != null)
                    foreach (Curve curve in loop)
                        foreach (XYZ point in curve.Tessellate())
                            loopPoints.Add(point);
            }
            finally
            {
                // The loop is disposed even when tessellation throws.
                if (loop != null) loop.Dispose();
            }
            // At least four tessellated points are required before extents are trusted.
            if (loopPoints.Count < 4)
                throw new InvalidOperationException("The host-wall opening boundary could not be read.");

            // Flattening both directions keeps along-wall offsets free of any vertical tilt in the
            // supplied vectors.
            XYZ axis = Horizontal(wallAxis), outside = Horizontal(exterior);
            double minAlong = loopPoints.Min(point => (point - wallCenter).DotProduct(axis));
            double maxAlong = loopPoints.Max(point => (point - wallCenter).DotProduct(axis));
            double bottom = loopPoints.Min(point => point.Z);
            double top = loopPoints.Max(point => point.Z);
            // A span under 1e-7 ft in either direction is treated as a degenerate cut.
            if (maxAlong - minAlong < 1.0e-7 || top - bottom < 1.0e-7)
                throw new InvalidOperationException("The host-wall opening boundary has zero width or height.");

            Level openingLevel = ResolveLevel(document, opening, host.Wall);
            // The datum is the opening's level, then the wall's base constraint, then the level
            // argument.
            double datum = openingLevel != null ? openingLevel.Elevation : level;
            var result = new WallOpeningBoundary
            {
                Center = wallCenter,
                WallAxis = axis,
                Exterior = outside,
                MinAlongWall = minAlong,
                MaxAlongWall = maxAlong,
                Bottom = bottom,
                Top = top,
                DatumElevation = datum
            };
            var faces = Faces(host.Wall).Where(face => face.Reference != null).ToList();
            // Half the wall width, floored at 1 mm (1/304.8 ft) so a thin or zero-width wall still
            // spreads its samples.
            double wallHalf = Math.Max(host.Wall.Width / 2.0, 1.0 / 304.8);
            // Thirteen depths from -0.98 to +0.98 half-widths, stopping just inside both wall
            // faces; a 0.8 ft wall gives -0.392 to +0.392 ft in steps of about 0.065 ft.
            double[] depths = Enumerable.Range(0, 13)
                .Select(index => wallHalf * (-0.98 + 1.96 * index / 12.0))
                .ToArray();
            // Fractions 0.1 to 0.9 keep samples away from the cut's corners, where a neighbouring
            // face could match.
            double[] fractions = Enumerable.Range(1, 9).Select(index => index / 10.0).ToArray();
            // The left edge gets 13 × 9 = 117 points at minAlong spread over the height; the
            // BasisZ term moves each point from wallCenter.Z to the target elevation.
            result.LeftReferences.AddRange(Matches(document, faces, axis,
                depths.SelectMany(depth => fractions.Select(f => wallCenter + axis.Multiply(minAlong) +
                    outside.Multiply(depth) + XYZ.BasisZ.Multiply(bottom + (top - bottom) * f - wallCenter.Z)))));
            result.RightReferences.AddRange(Matches(document, faces, axis,
                depths.SelectMany(depth => fractions.Select(f => wallCenter + axis.Multiply(maxAlong) +
                    outside.Multiply(depth) + XYZ.BasisZ.Multiply(bottom + (top - bottom) * f - wallCenter.Z)))));
            // The bottom and top edges spread their samples along the width at a fixed elevation
            // and look for faces with vertical normals.
            result.BottomReferences.AddRange(Matches(document, faces, XYZ.BasisZ,
                depths.SelectMany(depth => fractions.Select(f => wallCenter + axis.Multiply(minAlong + (maxAlong - minAlong) * f) +
                    outside.Multiply(depth) + XYZ.BasisZ.Multiply(bottom - wallCenter.Z)))));
            result.TopReferences.AddRange(Matches(document, faces, XYZ.BasisZ,
                depths.SelectMany(depth => fractions.Select(f => wallCenter + axis.Multiply(minAlong + (maxAlong - minAlong) * f) +
                    outside.Multiply(depth) + XYZ.BasisZ.Multiply(top - wallCenter.Z)))));
            return result;
        }

        private static Level ResolveLevel(Document document, FamilyInstance opening, Wall wall)
        {
            // The opening's own level wins when it resolves to a Level element.
            Level level = document.GetElement(opening.LevelId) as Level;
            if (level != null) return level;
            Parameter wallLevel = wall == null ? null :
                wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
            return wallLevel == null ? null : document.GetElement(wallLevel.AsElementId()) as Level;
        }

        private static IEnumerable<PlanarFace> Faces(Wall wall)
        {
            // ComputeReferences is needed so that faces carry references that can be dimensioned;
            // faces without one are filtered out in Read.
            var options = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = true,
                DetailLevel = ViewDetailLevel.Fine
            };
            GeometryElement geometry = wall.get_Geometry(options);
            if (geometry == null) yield break;
            foreach (GeometryObject obj in geometry)
            {
                Solid solid = obj as Solid;
                // Empty or near-zero-volume solids are skipped.
                if (solid == null || solid.Faces == null || solid.Volume <= 1.0e-9) continue;
                foreach (Face face in solid.Faces)
                {
                    PlanarFace planar = face as PlanarFace;
                    if (planar != null) yield return planar;
                }
            }
        }

        private static IEnumerable<Reference> Matches(Document document,
            IEnumerable<PlanarFace> faces, XYZ normal, IEnumerable<XYZ> targets)
        {
            // A 10 mm tolerance, expressed in feet.
            double tolerance = 10.0 / 304.8;
            var points = targets.ToList();
            var found = new List<FaceMatch>();
            foreach (PlanarFace face in faces)
            {
                XYZ faceNormal = face.FaceNormal.Normalize();
                // A threshold of 0.995 allows a tilt of about 5.7° and ignores the sign, so faces
                // pointing either way along the normal qualify.
                if (Math.Abs(faceNormal.DotProduct(normal)) < 0.995) continue;
                int hits = 0;
                double distance = 0.0;
                foreach (XYZ point in points)
                {
                    double planeDistance = Math.Abs((point - face.Origin).DotProduct(faceNormal));
                    if (planeDistance > tolerance) continue;
                    IntersectionResult projection = face.Project(point);
                    // The point must project onto the face itself, not just onto its plane, within
                    // tolerance.
                    if (projection == null || projection.Distance > tolerance) continue;
                    hits++;
                    // The summed distances break ties between faces with equal hit counts.
                    distance += projection.Distance + planeDistance;
                }
                if (hits < 1 || face.Reference == null) continue;
                string stable;
                // A reference that cannot be made stable is dropped rather than failing the read.
                try { stable = face.Reference.ConvertToStableRepresentation(document); }
                catch { continue; }
                if (string.IsNullOrEmpty(stable)) continue;
                found.Add(new FaceMatch { Reference = face.Reference, Stable = stable,
                    Hits = hits, Distance = distance, Area = face.Area });
            }
            // Faces sharing a stable representation are collapsed to their best entry. Entries
            // rank by most hits, then least summed distance, then largest area, and only the top
            // eight are kept.
            return found
                .GroupBy(item => item.Stable, StringComparer.Ordinal)
                .Select(group => group.OrderByDescending(item => item.Hits)
                    .ThenBy(item => item.Distance).ThenByDescending(item => item.Area).First())
                .OrderByDescending(item => item.Hits).ThenBy(item => item.Distance)
                .ThenByDescending(item => item.Area).Take(8)
                .Select(item => item.Reference).ToList();
        }

        private static XYZ Horizontal(XYZ value)
        {
            var flat = new XYZ(value.X, value.Y, 0);
            // A vertical direction has no horizontal part and is rejected.
            if (flat.GetLength() < 1.0e-9)
                throw new InvalidOperationException("Opening direction is undefined.");
            return flat.Normalize();
        }

        /// <summary>
        /// Scoring record for one candidate face; Stable is the key used to merge duplicates.
        /// </summary>
        private sealed class FaceMatch
        {
            internal Reference Reference;
            internal string Stable;
            internal int Hits;
            internal double Distance;
            internal double Area;
        }
    }
}
