/*
 * Converts a Revit solid into plain BoundaryFace records for an analytic fallback, accepting only
 * planar faces and circular cylinders whose edges are lines or arcs. Each face records its kind,
 * area, origin, normal and, for cylinders, radius, plus its edge loops as BoundaryCurve lists
 * built from face-oriented curves. Any other geometry, or anything over the face, loop or edge
 * budgets, throws NotSupportedException instead of returning a partial result.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies {
    internal static class RevitBoundaryReader {
        public static List<BoundaryFace> Read(Solid solid) {
            // The budget is checked up front, so an oversized solid fails before any face is read.
            if (solid.Faces.Size > 256) throw new NotSupportedException("Analytic face count budget exceeded.");
            var faces = new List<BoundaryFace>();
            foreach (Face face in solid.Faces) {
                var item = new BoundaryFace { Area = face.Area };
                PlanarFace planar = face as PlanarFace;
                CylindricalFace cylinder = face as CylindricalFace;
                if (planar != null) { item.Kind = "plane"; item.Origin = Point(planar.Origin); item.Normal = Point(planar.FaceNormal.Normalize()); }
                else if (cylinder != null) {
                    XYZ r0 = cylinder.get_Radius(0), r1 = cylinder.get_Radius(1), n = cylinder.Axis.Normalize();
                    // The two radius vectors must have near-equal length and be perpendicular to
                    // each other and to the axis; otherwise the cross-section is not a circle.
                    if (!MatchPolicy.Near(r0.GetLength(), r1.GetLength(), 3.2808398950131235e-06, 1e-9) ||
                        Math.Abs(r0.Normalize().DotProduct(r1.Normalize())) > 1e-10 ||
                        Math.Abs(r0.Normalize().DotProduct(n)) > 1e-10 || Math.Abs(r1.Normalize().DotProduct(n)) > 1e-10)
                        throw new NotSupportedException("Non-circular cylinder is not supported by analytic fallback.");
                    item.Kind = "cylinder"; item.Origin = Point(cylinder.Origin); item.Normal = Point(n); item.Radius = r0.GetLength();
                }
                else throw new NotSupportedException("Analytic fallback does not support " + face.GetType().Name + ".");
                foreach (EdgeArray edges in face.EdgeLoops) {
                    // The loop count is checked before adding, so the 65th loop throws, as does
                    // any loop with more than 512 edges.
                    if (edges.Size > 512 || item.Loops.Count >= 64) throw new NotSupportedException("Analytic boundary budget exceeded.");
                    var loop = new List<BoundaryCurve>();
                    // Curves follow the face's orientation, so loop direction and endpoints
                    // reflect this face rather than the shared edge.
                    foreach (Edge edge in edges) using (Curve c = edge.AsCurveFollowingFace(face)) {
                        var out_ = new BoundaryCurve(); Arc arc = c as Arc;
                        if (c is Line && c.IsBound) out_.Kind = "line";
                        else if (arc != null) { out_.Kind = "arc"; out_.Center = Point(arc.Center); out_.Normal = Point(arc.Normal.Normalize()); out_.Radius = arc.Radius;
                            // Unbound arcs, or arcs whose length nearly equals 2πr, count as full
                            // circles and store no endpoints or midpoint.
                            out_.FullCircle = !arc.IsBound || MatchPolicy.Near(arc.Length, Math.PI * 2 * arc.Radius, 1e-12, 1e-12);
                            if (!out_.FullCircle) out_.Mid = Point(arc.Evaluate(.5, true)); }
                        else throw new NotSupportedException("Analytic fallback does not support " + c.GetType().Name + ".");
                        if (!out_.FullCircle) { out_.Start = Point(c.GetEndPoint(0)); out_.End = Point(c.GetEndPoint(1)); }
                        loop.Add(out_);
                    }
                    item.Loops.Add(loop);
                }
                faces.Add(item);
            }
            return faces;
        }
        static Point3 Point(XYZ p) { return new Point3(p.X, p.Y, p.Z); }
    }
}
