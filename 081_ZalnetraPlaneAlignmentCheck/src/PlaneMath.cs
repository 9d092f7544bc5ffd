/*
 * Holds the geometric rules of the check as pure math on Vector3d and PlaneEquation, with no Revit
 * calls. TryCreateFromLines builds a plane from two lines. SelectRelevantFacingFaces keeps the
 * element faces that point toward the inspection side and agree on one plane. EvaluatePlanarFace
 * measures a face against the reference plane, and RequireCompleteGeometry downgrades a result
 * when unsupported geometry was found. Lengths are in feet, and these constants set tolerances
 * that ReferenceGeometry also uses.
 */
using System;
using System.Collections.Generic;

namespace Zalnetra.PlaneAlignmentCheck
{
    internal static class PlaneMath
    {
        /// <summary>
        /// Multiplying millimetres by this gives feet; for example, 3.048 mm becomes 0.01 ft.
        /// </summary>
        internal const double FeetPerMillimetre = 1.0d / 304.8d;
        internal const double DefaultLinearEpsilonFeet = 1.0e-8;
        internal const double DefaultAngularEpsilonRadians = 1.0e-8;
        internal const int FailureSurfaceTransparencyPercent = 10;
        /// <summary>
        /// SelectRelevantFacingFaces drops candidate faces whose normal lies farther than this
        /// angle from the reference normal.
        /// </summary>
        internal const double RelevantFaceMaximumAngleRadians = 1.3962634015954636;
        /// <summary>
        /// Kept faces whose normals differ by more than one degree count as conflicting.
        /// </summary>
        internal const double RelevantFaceCompetingAngleRadians = 1.0 * Math.PI / 180.0;
        /// <summary>
        /// Kept faces with any boundary point farther than this distance, in feet, from the first
        /// kept face's plane count as conflicting.
        /// </summary>
        internal const double RelevantFaceCoplanarBandFeet = 3.280839895013123e-05;

        /// <summary>
        /// A linked element is unverifiable whatever the other flags say. A host element counts as
        /// in the view set only when it is both visible and framed, so visible but not framed gives
        /// HostAbsentFromViewSet.
        /// </summary>
        internal static ViewCandidateState DetermineViewCandidateState(
            bool linked, bool hostOrLinkVisible, bool sectionFramed)
        {
            if (linked) return ViewCandidateState.LinkedElementUnverifiable;
            return hostOrLinkVisible && sectionFramed
                ? ViewCandidateState.HostCandidateInViewSet
                : ViewCandidateState.HostAbsentFromViewSet;
        }

        /// <summary>
        /// On success, Indices holds the Index of every kept face. On every failure, Indices stays
        /// empty and Reason explains why.
        /// </summary>
        internal static RelevantFaceSelection SelectRelevantFacingFaces(
            PlaneEquation reference, IList<FaceCandidateData> faces)
        {
            var result = new RelevantFaceSelection();
            if (reference == null || faces == null || faces.Count == 0)
            {
                result.Reason = "No planar solid face is available.";
                return result;
            }
            double maximumCosine = Math.Cos(RelevantFaceMaximumAngleRadians);
            var candidates = new List<FaceCandidateData>();
            foreach (var candidate in faces)
            {
                // Skips faces with no area or no boundary points, and faces whose normal cannot be
                // made a unit vector, which Unit reports with ArgumentException.
                if (candidate == null || candidate.Area <= 0.0 || candidate.Boundary == null ||
                    candidate.Boundary.Count == 0) continue;
                Vector3d candidateNormal;
                try { candidateNormal = candidate.Normal.Unit(DefaultLinearEpsilonFeet); }
                catch (ArgumentException) { continue; }
                // Keeps a face when its unit normal's dot product with the reference normal
                // reaches the cosine of the maximum angle, that is, when it faces the inspection
                // side within that angle; a face exactly at the limit is kept.
                if (!(reference.Normal.Dot(candidateNormal) < maximumCosine)) candidates.Add(candidate);
            }
            if (candidates.Count == 0)
            {
                result.Reason = "No readable planar face points toward the selected inspection side. " +
                    "Flip the side or use a clearer reference face.";
                return result;
            }
            // The first kept face in input order is the yardstick for agreement; its plane passes
            // through its first boundary point.
            FaceCandidateData strongest = candidates[0];
            var strongestPlane = new PlaneEquation(
                strongest.Boundary[0], strongest.Normal, DefaultLinearEpsilonFeet);
            for (int index = 1; index < candidates.Count; index++)
            {
                FaceCandidateData candidate = candidates[index];
                // The absolute value lets parallel faces that point opposite ways agree. Clamping
                // to 1 keeps Math.Acos from returning NaN when rounding pushes the product just
                // above 1.
                double dot = Math.Abs(strongest.Normal.Unit(DefaultLinearEpsilonFeet).Dot(candidate.Normal.Unit(DefaultLinearEpsilonFeet)));
                if (dot > 1.0) dot = 1.0;
                // Holds the largest distance of any of this face's boundary points from the first
                // face's plane.
                double coplanar = 0.0;
                foreach (var point in candidate.Boundary)
                    coplanar = Math.Max(coplanar, Math.Abs(strongestPlane.SignedDistance(point)));
                // A single disagreeing face rejects the whole selection rather than being dropped
                // from it.
                if (Math.Acos(dot) > RelevantFaceCompetingAngleRadians ||
                    coplanar > RelevantFaceCoplanarBandFeet)
                {
                    result.Reason = "Conflicting outward-facing surfaces prevent a reliable single exterior face. " +
                        "Split the selection or clarify the intended face.";
                    return result;
                }
            }
            foreach (FaceCandidateData candidate in candidates) result.Indices.Add(candidate.Index);
            if (result.Indices.Count == 0)
                result.Reason = "A reliable exterior inspection face could not be determined.";
            return result;
        }

        /// <summary>
        /// Passes the result through unchanged when nothing unsupported was seen. Otherwise it
        /// returns a NotEvaluated result that keeps only RelevantFaceCount, drops distances and
        /// tilt, and gives a reason such as "(Mesh, NonPlanarFace)" followed by the trimmed detail.
        /// </summary>
        internal static FaceDistanceResult RequireCompleteGeometry(FaceDistanceResult result,
            UnsupportedGeometryKind unsupported, string detail)
        {
            if (result == null)
                return new FaceDistanceResult { State = AlignmentState.NotEvaluated, Reason = "Geometry evaluation did not produce a result." };
            if (unsupported == UnsupportedGeometryKind.None) return result;
            var reason = new System.Text.StringBuilder("The element also contains potentially relevant unsupported geometry (")
                .Append(unsupported.ToString()).Append("). A complete exterior-face result cannot be certified.");
            if (!string.IsNullOrWhiteSpace(detail)) reason.Append(" ").Append(detail.Trim());
            return new FaceDistanceResult
            {
                State = AlignmentState.NotEvaluated,
                RelevantFaceCount = result.RelevantFaceCount,
                Reason = reason.ToString()
            };
        }

        /// <summary>
        /// Returns false with a reason for short, collinear or skew lines. Otherwise the plane
        /// passes through first.Start and contains both lines.
        /// </summary>
        internal static bool TryCreateFromLines(Line3d first, Line3d second, double epsilon,
            out PlaneEquation plane, out string reason)
        {
            plane = null;
            reason = null;
            var firstDirection = first.End - first.Start;
            var secondDirection = second.End - second.Start;
            if (firstDirection.Length <= epsilon || secondDirection.Length <= epsilon)
            {
                reason = "A reference line has zero or negligible length.";
                return false;
            }
            var a = firstDirection.Unit(epsilon);
            var b = secondDirection.Unit(epsilon);
            var cross = a.Cross(b);
            // For parallel lines, the normal is a crossed with the offset between the start
            // points, so the plane holds both the shared direction and the gap. For example,
            // (0,0,0)-(1,0,0) and (0,1,0)-(1,1,0) give (1,0,0)×(0,1,0) = (0,0,1), the plane z = 0.
            if (cross.Length <= epsilon)
            {
                var delta = second.Start - first.Start;
                var horizontalNormal = a.Cross(delta);
                // A near-zero product means the second start lies on the first line, so the two
                // lines coincide.
                if (horizontalNormal.Length <= epsilon)
                {
                    reason = "The reference lines are collinear and do not define a unique plane.";
                    return false;
                }
                plane = new PlaneEquation(first.Start, horizontalNormal, epsilon);
                return true;
            }
            var normal = cross.Unit(epsilon);
            var offset = second.Start - first.Start;
            // Testing second.Start is enough, because the second direction is perpendicular to the
            // normal and its end therefore lies at the same distance. For example, (0,0,0)-(1,0,0)
            // and (0,0,1)-(0,1,1) give normal (0,0,1) and skew 1, so they are rejected.
            double skew = Math.Abs(offset.Dot(normal));
            if (skew > epsilon)
            {
                reason = "The reference lines are skew and do not lie in one plane.";
                return false;
            }
            plane = new PlaneEquation(first.Start, cross, epsilon);
            return true;
        }

        /// <summary>
        /// Compares a face with the reference plane using the signed distances of its boundary
        /// extrema and the angle between the two normals. Missing input returns NotEvaluated before
        /// the tolerances are validated, so bad tolerances throw only when data is present.
        /// </summary>
        internal static FaceDistanceResult EvaluatePlanarFace(PlaneEquation reference,
            PlaneEquation facePlane, IList<Vector3d> boundaryExtrema,
            bool exact, double acceptanceToleranceFeet,
            double linearEpsilonFeet, double angularEpsilonRadians)
        {
            if (reference == null || facePlane == null || boundaryExtrema == null || boundaryExtrema.Count == 0)
                return new FaceDistanceResult
                {
                    State = AlignmentState.NotEvaluated,
                    Reason = "The planar face boundary is unavailable."
                };
            if (linearEpsilonFeet <= 0.0 || angularEpsilonRadians <= 0.0 || acceptanceToleranceFeet < 0.0)
                throw new ArgumentOutOfRangeException("Tolerance values must be valid.");
            // Opposite-facing normals count as parallel, and the clamp guards Math.Acos against
            // rounding above 1.
            double dot = Math.Abs(reference.Normal.Dot(facePlane.Normal));
            if (dot > 1.0) dot = 1.0;
            double tilt = Math.Acos(dot);
            double minimum = double.PositiveInfinity, maximum = double.NegativeInfinity;
            foreach (var point in boundaryExtrema)
            {
                double distance = reference.SignedDistance(point);
                minimum = Math.Min(minimum, distance);
                maximum = Math.Max(maximum, distance);
            }
            // The worst deviation on either side of the plane decides the check.
            double absolute = Math.Max(Math.Abs(minimum), Math.Abs(maximum));
            // Exact mode needs both the tilt and the distance within the epsilons. Tolerance mode
            // checks distance only, so tilt fails it only by moving a boundary point out of the
            // band. For example, with a 0.01 ft tolerance, distances -0.004 and 0.006 give 0.006
            // and Pass.
            bool pass = exact
                ? (tilt <= angularEpsilonRadians && absolute <= linearEpsilonFeet)
                : absolute <= acceptanceToleranceFeet + linearEpsilonFeet;
            return new FaceDistanceResult
            {
                State = pass ? AlignmentState.Pass : AlignmentState.Fail,
                Minimum = minimum,
                Maximum = maximum,
                MaximumAbsolute = absolute,
                TiltRadians = tilt,
                Reason = pass ? null : (tilt > angularEpsilonRadians
                    ? "The face is tilted or leaves the permitted plane band."
                    : "The face is parallel but displaced from the reference plane.")
            };
        }
    }
}
