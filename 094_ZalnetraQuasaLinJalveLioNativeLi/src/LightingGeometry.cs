/*
 * Geometry helpers for dimensioning lighting fixtures against nearby faces in a Revit view, plus
 * plain result holders. A fixture's centre and its family centre-plane references are found first,
 * keeping only a plane pair that lines up with the required axis. TargetFaces then gathers the
 * planar faces of target elements, with their extents along the view's right and up vectors, and
 * Candidates ranks those faces by distance from a centre along one axis. Stable reference strings
 * are the deduplication keys throughout. Candidates reads the right or up extents stored by
 * TargetFaces, so both calls must use the same right/up vectors.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalnetra.QuasaLin.JalveLioNative.LightingDim
{
    internal static class LightingGeometry
    {
        /// <summary>
        /// Cosine threshold for "parallel": acos(0.9999) is about 0.0141 rad, roughly 0.81 degrees,
        /// so anything tilted more than that is rejected.
        /// </summary>
        internal const double AxisAlignmentCos = 0.9999;
        /// <summary>
        /// Lengths and dot products at or below this are treated as zero.
        /// </summary>
        internal const double VectorTolerance = 1e-9;

        /// <summary>
        /// Widens the element id's IntegerValue to long.
        /// </summary>
        internal static long IdNumber(ElementId id) { return id.IntegerValue; }

        /// <summary>
        /// Revit stores lengths in feet internally, so 304.8 mm converts to 1.0 here and back again
        /// in FeetToMillimeters.
        /// </summary>
        internal static double MillimetersToFeet(double millimeters)
        {
            return UnitUtils.ConvertToInternalUnits(millimeters, DisplayUnitType.DUT_MILLIMETERS);
        }

        internal static double FeetToMillimeters(double feet)
        {
            return UnitUtils.ConvertFromInternalUnits(feet, DisplayUnitType.DUT_MILLIMETERS);
        }

        /// <summary>
        /// Returns null instead of throwing for null, near-zero or unnormalizable vectors; callers
        /// test for null.
        /// </summary>
        internal static XYZ Normalize(XYZ vector)
        {
            if (vector == null || vector.GetLength() <= VectorTolerance) return null;
            try { return vector.Normalize(); } catch (Exception) { return null; }
        }

        /// <summary>
        /// Removes the component along normal, which must be unit length for this to be a true
        /// projection. For example (1,0,1) with normal (0,0,1) becomes (1,0,0); a vector parallel
        /// to normal leaves nothing and yields null.
        /// </summary>
        internal static XYZ ProjectVector(XYZ vector, XYZ normal)
        {
            return Normalize(vector.Subtract(normal.Multiply(vector.DotProduct(normal))));
        }

        /// <summary>
        /// Moves point along normal onto the plane through origin; normal must be unit length, and
        /// the result is not normalized.
        /// </summary>
        internal static XYZ ProjectPoint(XYZ point, XYZ origin, XYZ normal)
        {
            return point.Subtract(normal.Multiply(point.Subtract(origin).DotProduct(normal)));
        }

        /// <summary>
        /// Tries sources in order: the family transform origin, a location point, the curve
        /// midpoint (normalized parameter 0.5), then the centre of the view bounding box, falling
        /// back to the model box. Returns null when none is available.
        /// </summary>
        internal static XYZ CentreOf(Element element, View view)
        {
            FamilyInstance instance = element as FamilyInstance;
            if (instance != null) { try { return instance.GetTransform().Origin; } catch (Exception) { } }
            LocationPoint point = element.Location as LocationPoint;
            if (point != null) return point.Point;
            LocationCurve curve = element.Location as LocationCurve;
            if (curve != null) return curve.Curve.Evaluate(0.5, true);
            BoundingBoxXYZ bounds = null;
            try { bounds = element.get_BoundingBox(view); } catch (Exception) { }
            if (bounds == null) { try { bounds = element.get_BoundingBox(null); } catch (Exception) { } }
            return bounds == null ? null : bounds.Min.Add(bounds.Max).Multiply(0.5);
        }

        /// <summary>
        /// The stable representation string serves as a comparable key for a reference; any failure
        /// gives null.
        /// </summary>
        internal static string ReferenceKey(Document document, Reference reference)
        {
            if (reference == null) return null;
            try { return reference.ConvertToStableRepresentation(document); } catch (Exception) { return null; }
        }

        /// <summary>
        /// Builds an order-independent key for a reference set. It returns null if any reference
        /// has no key, any key repeats, or fewer than two remain. Sorting ordinally means keys
        /// "b","a" and "a","b" both give "a\nb".
        /// </summary>
        internal static string CollectionKey(Document document, IEnumerable<Reference> references)
        {
            List<string> keys = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Reference reference in references)
            {
                string key = ReferenceKey(document, reference);
                if (key == null || !seen.Add(key)) return null;
                keys.Add(key);
            }
            if (keys.Count < 2) return null;
            keys.Sort(StringComparer.Ordinal);
            return string.Join("\n", keys);
        }

        /// <summary>
        /// Keeps the first reference for each stable key and drops unkeyed ones; a failing lookup
        /// gives an empty list.
        /// </summary>
        private static List<Reference> FamilyRefs(Document document, FamilyInstance family, FamilyInstanceReferenceType type)
        {
            List<Reference> result = new List<Reference>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            IList<Reference> references;
            try { references = family.GetReferences(type); } catch (Exception) { return result; }
            if (references == null) return result;
            foreach (Reference reference in references)
            {
                string key = ReferenceKey(document, reference);
                if (key != null && seen.Add(key)) result.Add(reference);
            }
            return result;
        }

        /// <summary>
        /// Chooses between the Left/Right and Front/Back centre references. Left/Right is scored by
        /// the family BasisX projected into the view plane, Front/Back by BasisY, each as the
        /// absolute dot product with requiredAxis; a missing set or degenerate basis scores -1.
        /// </summary>
        internal static LightingCentreReference CentreReferences(Document document, Element element, XYZ requiredAxis, XYZ viewNormal)
        {
            LightingCentreReference result = new LightingCentreReference();
            FamilyInstance family = element as FamilyInstance;
            if (family == null) { result.Reason = "Element A is not a FamilyInstance."; return result; }
            List<Reference> leftRight = FamilyRefs(document, family, FamilyInstanceReferenceType.CenterLeftRight);
            List<Reference> frontBack = FamilyRefs(document, family, FamilyInstanceReferenceType.CenterFrontBack);
            if (leftRight.Count == 0 && frontBack.Count == 0) { result.Reason = "The family exposes neither Center (Left/Right) nor Center (Front/Back) as dimensionable references."; return result; }
            XYZ basisX, basisY;
            try { Transform transform = family.GetTransform(); basisX = ProjectVector(transform.BasisX, viewNormal); basisY = ProjectVector(transform.BasisY, viewNormal); }
            catch (Exception exception) { result.Reason = "Could not read the family orientation: " + exception.Message; return result; }
            double leftRightScore = leftRight.Count > 0 && basisX != null ? Math.Abs(basisX.DotProduct(requiredAxis)) : -1.0;
            double frontBackScore = frontBack.Count > 0 && basisY != null ? Math.Abs(basisY.DotProduct(requiredAxis)) : -1.0;
            if (leftRightScore < 0 && frontBackScore < 0) { result.Reason = "No usable centre reference was found in the view plane."; return result; }
            // Ties go to Left/Right. At 45 degrees both score about 0.7071, Left/Right is picked,
            // and the 0.707107 alignment then fails the threshold.
            bool useLeftRight = leftRightScore >= frontBackScore;
            result.Type = useLeftRight ? "Center (Left/Right)" : "Center (Front/Back)";
            // Rounding to 6 places lets 0.99989996 become 0.9999 and pass. Type and Alignment stay
            // set even when the check below rejects the result.
            result.Alignment = Math.Round(useLeftRight ? leftRightScore : frontBackScore, 6);
            if (result.Alignment < AxisAlignmentCos) { result.Reason = "The family centre planes are rotated relative to the active view; a strict horizontal/vertical Revit dimension cannot use them."; return result; }
            result.References.AddRange(useLeftRight ? leftRight : frontBack);
            return result;
        }

        /// <summary>
        /// Tessellates every edge of every loop, falling back to a curve's two endpoints when
        /// tessellation throws. Triangulation vertices are used only when no edge yielded points.
        /// </summary>
        private static List<XYZ> BoundaryPoints(PlanarFace face)
        {
            List<XYZ> points = new List<XYZ>();
            try
            {
                foreach (CurveLoop loop in face.GetEdgesAsCurveLoops())
                {
                    foreach (Curve curve in loop)
                    {
                        try { points.AddRange(curve.Tessellate()); }
                        catch (Exception) { try { points.Add(curve.GetEndPoint(0)); points.Add(curve.GetEndPoint(1)); } catch (Exception) { } }
                    }
                }
            }
            catch (Exception) { }
            if (points.Count > 0) return points;
            try { foreach (XYZ point in face.Triangulate().Vertices) points.Add(point); } catch (Exception) { }
            return points;
        }

        /// <summary>
        /// Recurses into GeometryInstance instance geometry, so nested faces come out in model
        /// coordinates; non-planar faces are skipped.
        /// </summary>
        private static IEnumerable<PlanarFace> PlanarFaces(GeometryElement geometry)
        {
            if (geometry == null) yield break;
            foreach (GeometryObject geometryObject in geometry)
            {
                Solid solid = geometryObject as Solid;
                if (solid != null) foreach (Face face in solid.Faces) { PlanarFace planar = face as PlanarFace; if (planar != null) yield return planar; }
                GeometryInstance instance = geometryObject as GeometryInstance;
                if (instance == null) continue;
                GeometryElement nested = null;
                try { nested = instance.GetInstanceGeometry(); } catch (Exception) { }
                if (nested != null) foreach (PlanarFace face in PlanarFaces(nested)) yield return face;
            }
        }

        /// <summary>
        /// Records a face's normal, origin and the min/max of its boundary points along right and
        /// up. The key is added to seen only after the record is added, so a face rejected for a
        /// bad normal or missing points can still be taken by a later pass.
        /// </summary>
        private static void AddFace(Document document, List<LightingFaceRecord> records, HashSet<string> seen, Element element, Reference reference, PlanarFace face, int priority, XYZ right, XYZ up)
        {
            if (reference == null || face == null) return;
            string key = ReferenceKey(document, reference);
            if (key == null || seen.Contains(key)) return;
            XYZ normal = Normalize(face.FaceNormal);
            List<XYZ> points = BoundaryPoints(face);
            if (normal == null || points.Count == 0) return;
            LightingFaceRecord record = new LightingFaceRecord
            {
                Reference = reference,
                StableKey = key,
                ElementId = IdNumber(element.Id),
                Normal = normal,
                Origin = face.Origin,
                Priority = priority,
                RightMin = double.PositiveInfinity,
                RightMax = double.NegativeInfinity,
                UpMin = double.PositiveInfinity,
                UpMax = double.NegativeInfinity
            };
            foreach (XYZ point in points)
            {
                double rightCoordinate = point.DotProduct(right);
                double upCoordinate = point.DotProduct(up);
                record.RightMin = Math.Min(record.RightMin, rightCoordinate);
                record.RightMax = Math.Max(record.RightMax, rightCoordinate);
                record.UpMin = Math.Min(record.UpMin, upCoordinate);
                record.UpMax = Math.Max(record.UpMax, upCoordinate);
            }
            records.Add(record);
            seen.Add(key);
        }

        /// <summary>
        /// Host objects first contribute exterior and interior side faces at priority 0, then every
        /// element's geometry faces follow at priority 1. Because seen is shared, a face found by
        /// both passes keeps priority 0.
        /// </summary>
        internal static List<LightingFaceRecord> TargetFaces(Document document, IEnumerable<Element> targets, XYZ right, XYZ up)
        {
            List<LightingFaceRecord> records = new List<LightingFaceRecord>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // ComputeReferences is needed so face.Reference is filled; AddFace ignores faces
            // without one.
            Options options = new Options { ComputeReferences = true, IncludeNonVisibleObjects = false, DetailLevel = ViewDetailLevel.Fine };
            foreach (Element element in targets)
            {
                HostObject host = element as HostObject;
                if (host != null)
                {
                    foreach (ShellLayerType shellType in new[] { ShellLayerType.Exterior, ShellLayerType.Interior })
                    {
                        IList<Reference> references = null;
                        try { references = HostObjectUtils.GetSideFaces(host, shellType); } catch (Exception) { }
                        if (references == null) continue;
                        foreach (Reference reference in references)
                        {
                            PlanarFace face = null;
                            try { face = element.GetGeometryObjectFromReference(reference) as PlanarFace; } catch (Exception) { }
                            AddFace(document, records, seen, element, reference, face, 0, right, up);
                        }
                    }
                }
                GeometryElement geometry = null;
                try { geometry = element.get_Geometry(options); } catch (Exception) { }
                if (geometry == null) continue;
                foreach (PlanarFace face in PlanarFaces(geometry)) AddFace(document, records, seen, element, face.Reference, face, 1, right, up);
            }
            return records;
        }

        /// <summary>
        /// Keeps faces whose normal is parallel to axis, whose extent across the axis contains the
        /// centre within 10 mm, and whose plane is more than 1 mm away.
        /// </summary>
        internal static List<LightingFaceCandidate> Candidates(IEnumerable<LightingFaceRecord> faces, XYZ centre, XYZ axis, XYZ perpendicular, bool alongUp)
        {
            // When alongUp is true this coordinate is compared with the up extents, so
            // perpendicular should be the same up vector given to TargetFaces, and likewise for
            // right.
            double centrePerp = centre.DotProduct(perpendicular);
            double tolerance = MillimetersToFeet(10.0);
            double minimumDistance = MillimetersToFeet(1.0);
            List<LightingFaceCandidate> candidates = new List<LightingFaceCandidate>();
            foreach (LightingFaceRecord face in faces)
            {
                double alignment = Math.Abs(face.Normal.DotProduct(axis));
                if (alignment < AxisAlignmentCos) continue;
                double low = alongUp ? face.UpMin : face.RightMin;
                double high = alongUp ? face.UpMax : face.RightMax;
                if (centrePerp < low - tolerance || centrePerp > high + tolerance) continue;
                double denominator = face.Normal.DotProduct(axis);
                if (Math.Abs(denominator) <= VectorTolerance) continue;
                // Distance from the centre to the face plane, measured along axis. With normal
                // (1,0,0), origin x=5, centre x=2 and axis (1,0,0) it is 3. Flipping the normal
                // flips both numerator and denominator, so the sign follows axis and not the face
                // orientation.
                double signedDistance = face.Normal.DotProduct(face.Origin.Subtract(centre)) / denominator;
                if (Math.Abs(signedDistance) <= minimumDistance) continue;
                candidates.Add(new LightingFaceCandidate { Face = face, SignedDistance = signedDistance, Alignment = alignment });
            }
            // Orders by absolute distance, then lower priority (host side faces first), then
            // higher alignment.
            candidates.Sort(delegate(LightingFaceCandidate a, LightingFaceCandidate b)
            {
                int comparison = Math.Abs(a.SignedDistance).CompareTo(Math.Abs(b.SignedDistance));
                if (comparison != 0) return comparison;
                comparison = a.Face.Priority.CompareTo(b.Face.Priority);
                return comparison == 0 ? b.Alignment.CompareTo(a.Alignment) : comparison;
            });
            return candidates;
        }
    }

    /// <summary>
    /// Plain per-fixture data with no logic: the centre, its point on the view plane, its right/up
    /// coordinates, and a centre-reference outcome for each direction.
    /// </summary>
    internal sealed class LightingFixtureRecord
    {
        internal Element Element;
        internal long Id;
        internal XYZ Centre;
        internal XYZ PointOnPlane;
        internal double RightCoordinate;
        internal double UpCoordinate;
        internal LightingCentreReference Horizontal;
        internal LightingCentreReference Vertical;
    }

    /// <summary>
    /// Outcome of one single-axis dimension; State starts as "not-created" and the other fields
    /// stay default until set.
    /// </summary>
    internal sealed class LightingAxisResult
    {
        internal string Axis, State = "not-created", Reason, LastError, CentreReferenceType;
        internal double CentreAlignment, DistanceMm;
        internal long TargetElementId;
        internal int CandidateCount;
        internal Dimension Dimension;
    }
    /// <summary>
    /// Outcome of one chained dimension; the lists are readonly and initialized here, so they are
    /// never null.
    /// </summary>
    internal sealed class LightingChainResult
    {
        internal string Axis, State = "not-created", Reason, LastError;
        internal int GroupIndex, RunIndex;
        internal Dimension Dimension;
        internal readonly List<long> ElementIds = new List<long>();
        internal readonly List<string> ReferenceTypes = new List<string>();
        internal readonly List<double> SegmentDistancesMm = new List<double>();
    }
}
