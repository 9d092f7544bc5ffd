/*
 * Decides whether an element's relevant planar faces can be measured against a reference plane,
 * returning either a measurement or a NotEvaluated reason. Evaluate copies each planar face into a
 * FaceCandidateData and lets PlaneMath pick the relevant facing faces. It builds the measured
 * plane from the first picked face and pools the boundary points of all picked faces for
 * PlaneMath.EvaluatePlanarFace. Results from the ambiguous, curved-tilt and measured paths go
 * through RequireCompleteGeometry with the element's unsupported flags and details.
 */
using System;
using System.Collections.Generic;

namespace Zalnetra.PlaneAlignmentCheck
{
    /// <summary>
    /// Uses complete boundary extrema, rejects ambiguous selections,
    /// and carries curved-boundary contract violations.
    /// </summary>
    internal static class RelevantFaceClassificationContract
    {
        internal const bool IsConfirmed = true;

        internal static FaceDistanceResult Evaluate(ElementGeometryResult geometry, PlaneReference reference, bool exact, double toleranceFeet)
        {
            if (reference == null || reference.Equation == null) return new FaceDistanceResult { State = AlignmentState.NotEvaluated, Reason = "A reference plane is required." };
            // With no faces, the geometry's own Limitation becomes the reason.
            if (geometry == null || geometry.PlanarFaces.Count == 0) return new FaceDistanceResult { State = AlignmentState.NotEvaluated, Reason = geometry == null ? "Geometry is unavailable." : geometry.Limitation };

            var candidates = new List<FaceCandidateData>();
            for (var i = 0; i < geometry.PlanarFaces.Count; i++)
            {
                var face = geometry.PlanarFaces[i];
                // Index keeps each face's position in PlanarFaces, so selection.Indices can be
                // mapped back to the original faces.
                candidates.Add(new FaceCandidateData { Index = i, Origin = face.Origin, Normal = face.Normal, Area = face.AreaSquareFeet, Boundary = face.BoundaryExtrema, HasUnsupportedCurvedBoundary = face.HasNonLinearBoundary });
            }
            var selection = PlaneMath.SelectRelevantFacingFaces(reference.Equation, candidates);
            if (selection.IsAmbiguous) return PlaneMath.RequireCompleteGeometry(new FaceDistanceResult { State = AlignmentState.NotEvaluated, Reason = selection.Reason }, geometry.UnsupportedGeometry, geometry.UnsupportedDetails.ToString());

            var boundary = new List<Vector3d>();
            // When the selection is not ambiguous, it is expected to hold at least one index. The
            // first picked face defines the measured plane.
            var first = geometry.PlanarFaces[selection.Indices[0]];
            var curved = false;
            foreach (var index in selection.Indices)
            {
                var face = geometry.PlanarFaces[index];
                boundary.AddRange(face.BoundaryExtrema);
                curved = curved || face.HasNonLinearBoundary;
            }
            PlaneEquation measuredPlane;
            // The plane passes through the first face's first boundary point along its normal.
            // That face needs at least one boundary point, and only an ArgumentException from a
            // degenerate normal is turned into a result here.
            try { measuredPlane = new PlaneEquation(first.BoundaryExtrema[0], first.Normal, 1e-8); }
            catch (ArgumentException) { return new FaceDistanceResult { State = AlignmentState.NotEvaluated, Reason = "The relevant face has a degenerate normal." }; }
            var dot = Math.Abs(reference.Equation.Normal.Dot(measuredPlane.Normal));
            // Rounding can push |dot| just above 1, which would make Math.Acos return NaN.
            if (dot > 1) dot = 1;
            // Acos of |dot| is the angle between the normals, ignoring their direction. For
            // example, dot = 1 gives 0, and curved faces are still measured. Any tilt above 1e-8
            // radians with a curved boundary is refused.
            if (curved && Math.Acos(dot) > 1e-8) return PlaneMath.RequireCompleteGeometry(new FaceDistanceResult { State = AlignmentState.NotEvaluated, RelevantFaceCount = selection.Indices.Count, Reason = "The relevant tilted face has a curved boundary whose exact plane-band extrema cannot be certified." }, geometry.UnsupportedGeometry, geometry.UnsupportedDetails.ToString());
            var result = PlaneMath.EvaluatePlanarFace(reference.Equation, measuredPlane, boundary, exact, toleranceFeet, 1e-8, 1e-8);
            result.RelevantFaceCount = selection.Indices.Count;
            return PlaneMath.RequireCompleteGeometry(result, geometry.UnsupportedGeometry, geometry.UnsupportedDetails.ToString());
        }
    }
}
