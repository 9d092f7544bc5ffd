/*
 * Builds a reference plane for the alignment check from one of three interactive Revit picks: a
 * planar face, a reference plane element, or two straight lines or edges. Each pick method calls
 * PickObject with a selection filter that limits what can be hovered. It then resolves the picked
 * reference and converts Revit XYZ values into the Vector3d and Line3d types that PlaneMath uses.
 * The result is a PlaneReference that carries both the Revit origin and normal and a PlaneEquation
 * built with PlaneMath.DefaultLinearEpsilonFeet. WithInspectionSide then yields a copy whose
 * normal may be reversed to choose which side of the plane is inspected.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.PlaneAlignmentCheck
{
    /// <summary>
    /// Pairs the Revit-side origin and normal with the PlaneEquation computed from them, so that
    /// Revit code and PlaneMath read the same plane; if either is changed, the other has to be
    /// rebuilt to match.
    /// </summary>
    internal sealed class PlaneReference
    {
        internal XYZ Origin, Normal;
        internal PlaneEquation Equation;
        internal string Description;

        /// <summary>
        /// Returns a new reference and leaves this one unchanged. When flipped is true, the normal
        /// is negated and the equation is rebuilt from it, so every signed distance changes sign.
        /// The suffix is appended each call, so deriving from an already derived reference stacks
        /// two suffixes.
        /// </summary>
        internal PlaneReference WithInspectionSide(bool flipped)
        {
            var normal = flipped ? Normal.Negate() : Normal;
            return new PlaneReference
            {
                Origin = Origin,
                Normal = normal,
                Equation = new PlaneEquation(ReferenceGeometry.ToMath(Origin), ReferenceGeometry.ToMath(normal), PlaneMath.DefaultLinearEpsilonFeet),
                Description = Description + (flipped ? " | flipped side" : " | reference-normal side")
            };
        }
    }

    internal static class ReferenceGeometry
    {
        /// <summary>
        /// The face's own Origin and FaceNormal define the plane. If the picked geometry is not a
        /// PlanarFace, the method throws InvalidOperationException.
        /// </summary>
        internal static PlaneReference PickPlanarFace(UIDocument ui)
        {
            var reference = ui.Selection.PickObject(
                ObjectType.Face,
                new PlanarFaceSelectionFilter(ui.Document),
                "Pick a planar reference face");
            var element = ui.Document.GetElement(reference);
            var face = element.GetGeometryObjectFromReference(reference) as PlanarFace;
            if (face == null) throw new InvalidOperationException("The selected reference is not a planar face.");
            return Create(face.Origin, face.FaceNormal, "Planar face");
        }

        internal static PlaneReference PickReferencePlane(UIDocument ui)
        {
            var reference = ui.Selection.PickObject(
                ObjectType.Element,
                new ReferencePlaneSelectionFilter(),
                "Pick a Revit reference plane");
            var plane = ui.Document.GetElement(reference) as ReferencePlane;
            if (plane == null) throw new InvalidOperationException("The selected element is not a reference plane.");
            // The bubble-to-free vector and Direction are parallel in-plane vectors, so the
            // plane's own normal is used.
            var normal = plane.Normal;
            // A near-zero normal gives no usable plane.
            if (normal.GetLength() <= PlaneMath.DefaultLinearEpsilonFeet)
                throw new InvalidOperationException("The selected reference plane has degenerate geometry.");
            // The bubble end is used as the origin; any point on the plane would give the same
            // equation.
            return Create(plane.BubbleEnd, normal, "Reference plane: " + plane.Name);
        }

        /// <summary>
        /// Both picks share one filter. The resolved lines are reduced to their end points, and
        /// TryCreateFromLines decides whether they span a plane; its failure reason becomes the
        /// exception message.
        /// </summary>
        internal static PlaneReference PickTwoLines(UIDocument ui)
        {
            var filter = new StraightLineSelectionFilter(ui.Document);
            var a = ui.Selection.PickObject(ObjectType.PointOnElement, filter, "Pick the first straight line or straight edge");
            var b = ui.Selection.PickObject(ObjectType.PointOnElement, filter, "Pick the second straight line or straight edge");
            var lineA = ResolveLine(ui.Document, a);
            var lineB = ResolveLine(ui.Document, b);
            PlaneEquation plane;
            string reason;
            if (!PlaneMath.TryCreateFromLines(ToMath(lineA), ToMath(lineB), PlaneMath.DefaultLinearEpsilonFeet,
                out plane, out reason))
                throw new InvalidOperationException(reason);
            // Origin and normal are read from the computed equation, because here no element
            // supplies them.
            return new PlaneReference { Origin = ToXyz(plane.Origin), Normal = ToXyz(plane.Normal), Equation = plane, Description = "Two straight lines" };
        }

        /// <summary>
        /// Normal is read back from the equation rather than from the argument, so Normal and
        /// Equation agree on whatever form PlaneEquation stores.
        /// </summary>
        private static PlaneReference Create(XYZ origin, XYZ normal, string description)
        {
            var equation = new PlaneEquation(ToMath(origin), ToMath(normal), PlaneMath.DefaultLinearEpsilonFeet);
            return new PlaneReference { Origin = origin, Normal = ToXyz(equation.Normal), Equation = equation, Description = description };
        }

        /// <summary>
        /// Curve elements are read through their GeometryCurve. Anything else must resolve to an
        /// Edge whose curve is a Line. Arcs, splines and other curves end in
        /// InvalidOperationException.
        /// </summary>
        private static Line ResolveLine(Document document, Reference reference)
        {
            var element = document.GetElement(reference);
            var curveElement = element as CurveElement;
            if (curveElement != null && curveElement.GeometryCurve is Line) return (Line)curveElement.GeometryCurve;
            var edge = element == null ? null : element.GetGeometryObjectFromReference(reference) as Edge;
            var line = edge == null ? null : edge.AsCurve() as Line;
            if (line == null) throw new InvalidOperationException("The selected reference is not a straight line.");
            return line;
        }

        private static Line3d ToMath(Line line)
        {
            // Only end 0 and end 1 are kept, so the line becomes a segment between them.
            return new Line3d(ToMath(line.GetEndPoint(0)), ToMath(line.GetEndPoint(1)));
        }

        internal static Vector3d ToMath(XYZ p) { return new Vector3d(p.X, p.Y, p.Z); }
        internal static XYZ ToXyz(Vector3d p) { return new XYZ(p.X, p.Y, p.Z); }

        /// <summary>
        /// Any element passes the element stage so that its faces can be hovered; the planar test
        /// is made per reference.
        /// </summary>
        private sealed class PlanarFaceSelectionFilter : ISelectionFilter
        {
            private readonly Document _document;
            internal PlanarFaceSelectionFilter(Document document) { _document = document; }
            public bool AllowElement(Element element) { return element != null; }
            public bool AllowReference(Reference reference, XYZ position)
            {
                var element = _document.GetElement(reference);
                return element != null &&
                    element.GetGeometryObjectFromReference(reference) is PlanarFace;
            }
        }

        private sealed class ReferencePlaneSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element element) { return element is ReferencePlane; }
            /// <summary>
            /// Rejects every sub-element reference, so only whole reference plane elements can be
            /// picked.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) { return false; }
        }

        private sealed class StraightLineSelectionFilter : ISelectionFilter
        {
            private readonly Document _document;
            internal StraightLineSelectionFilter(Document document) { _document = document; }
            /// <summary>
            /// Non-curve elements pass so that their edges can be tested in AllowReference. Curve
            /// elements pass only when their curve is a Line.
            /// </summary>
            public bool AllowElement(Element element)
            {
                var curveElement = element as CurveElement;
                return curveElement == null || curveElement.GeometryCurve is Line;
            }
            public bool AllowReference(Reference reference, XYZ position)
            {
                // Any exception during the geometry lookup rejects that reference instead of
                // breaking the pick.
                try
                {
                    var element = _document.GetElement(reference);
                    var curveElement = element as CurveElement;
                    if (curveElement != null) return curveElement.GeometryCurve is Line;
                    var geometry = element == null
                        ? null
                        : element.GetGeometryObjectFromReference(reference);
                    var edge = geometry as Edge;
                    return edge != null && edge.AsCurve() is Line;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
