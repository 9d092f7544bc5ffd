/*
 * Reads an element's fine-detail geometry into an ElementGeometryResult and records a Limitation
 * string whenever nothing usable comes back. Extract resolves the element together with a
 * transform, requests its geometry, and passes both to ReadGeometry. CaptureBoundary turns a
 * planar face's edges into boundary points, using the same transform.
 */
using System;
using Autodesk.Revit.DB;

namespace Zalnetra.PlaneAlignmentCheck
{
    internal static partial class GeometryAnalyzer
    {
        internal static ElementGeometryResult Extract(TargetReference target)
        {
            var result = new ElementGeometryResult { Target = target };
            Transform transform;
            // ResolveElement hands back the transform that is later passed to ReadGeometry and
            // applied to every boundary curve.
            var element = target.ResolveElement(out transform);
            if (element == null) { result.Limitation = "The element or its linked document is unavailable."; return result; }
            // References are not computed, hidden objects are excluded, and Fine detail asks for
            // the most detailed representation.
            var options = new Options { ComputeReferences = false, IncludeNonVisibleObjects = false, DetailLevel = ViewDetailLevel.Fine };
            GeometryElement geometry;
            // A failed geometry read becomes a Limitation carrying the exception message instead
            // of propagating.
            try { geometry = element.get_Geometry(options); }
            catch (Exception ex) { result.Limitation = "Geometry could not be read: " + ex.Message; return result; }
            if (geometry == null) { result.Limitation = "No processable geometry was returned."; return result; }
            ReadGeometry(geometry, transform, result);
            // This is set only if ReadGeometry left Limitation null, so a more specific earlier
            // reason is kept.
            if (result.PlanarFaces.Count == 0 && result.Limitation == null) result.Limitation = "No planar solid face was found.";
            return result;
        }

        private static void CaptureBoundary(PlanarFace face, Transform transform, PlanarFaceCandidate candidate)
        {
            foreach (var loop in face.GetEdgesAsCurveLoops())
            {
                foreach (var source in loop)
                {
                    var curve = source.CreateTransformed(transform);
                    // A straight edge adds both endpoints, so a corner shared by two edges appears
                    // twice in BoundaryExtrema.
                    if (curve is Line line)
                    {
                        candidate.BoundaryExtrema.Add(ReferenceGeometry.ToMath(line.GetEndPoint(0)));
                        candidate.BoundaryExtrema.Add(ReferenceGeometry.ToMath(line.GetEndPoint(1)));
                    }
                    else
                    {
                        candidate.HasNonLinearBoundary = true;
                        // An unbound curve only sets HasNonLinearBoundary and contributes no
                        // points.
                        if (curve.IsBound)
                        {
                            // The normalized parameters 0, 1/128, … 1 give 129 points per curved
                            // edge, endpoints included.
                            const int samples = 128;
                            for (var i = 0; i <= samples; i++)
                            {
                                var point = curve.Evaluate(i / (double)samples, true);
                                candidate.BoundaryExtrema.Add(ReferenceGeometry.ToMath(point));
                            }
                        }
                    }
                }
            }
        }
    }
}
