/*
 * Checks whether the planar faces of model elements lie on a plane the user chooses.
 * ReferenceGeometry builds a PlaneReference from a picked planar face, a Revit reference plane or
 * two straight lines, and WithInspectionSide fixes which side of that plane faces are measured
 * from. TargetSelection gathers host or linked elements as de-duplicated TargetReferences.
 * ResolveElement turns each one back into an element plus a transform into host coordinates.
 * PlaneMath holds the math that does not touch Revit: it selects the faces turned toward the
 * inspection side, measures their boundary points against the reference plane and downgrades
 * results when geometry is unsupported. InspectionOwnership matches a recorded identity, session
 * and view id against an actual view, and CleanupLifecycle tracks repeated cleanup attempts and
 * whether a replacement may start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.PlaneAlignmentCheck
{
    internal static class InspectionOwnership
    {
        internal const string ToolIdentity = "ZENTANOR.PlaneAlignmentCheck.InspectionView/v1";
        /// <summary>
        /// Ownership needs all four checks to hold. The tool identity must equal ToolIdentity
        /// exactly and case-sensitively, the session id must parse as a non-empty GUID, and the
        /// recorded view unique id must be non-blank and ordinal-equal to the actual one. A blank
        /// recorded id never matches, even against a blank actual id.
        /// </summary>
        internal static bool IsExactOwner(string toolIdentity, string sessionId, string recordedViewUniqueId, string actualViewUniqueId)
        {
            Guid parsedSession;
            return string.Equals(toolIdentity, ToolIdentity, StringComparison.Ordinal)
                && Guid.TryParse(sessionId, out parsedSession)
                && parsedSession != Guid.Empty
                && !string.IsNullOrWhiteSpace(recordedViewUniqueId)
                && string.Equals(recordedViewUniqueId, actualViewUniqueId, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Every Record call counts as one attempt. Completed and DocumentClosed both end the lifecycle
    /// successfully and clear the failure text. Any other outcome marks it incomplete and stores
    /// the detail, or the outcome name when the detail is blank. A failure recorded after a
    /// completion sets Complete back to false, so CanStartReplacement follows only the latest
    /// outcome.
    /// </summary>
    internal sealed class CleanupLifecycle
    {
        internal bool Complete { get; private set; }
        internal int Attempts { get; private set; }
        internal string LastFailure { get; private set; }
        internal bool CanStartReplacement { get { return Complete; } }
        internal void Record(CleanupAttemptOutcome outcome, string detail)
        {
            Attempts++;
            if (outcome == CleanupAttemptOutcome.Completed || outcome == CleanupAttemptOutcome.DocumentClosed)
            {
                Complete = true;
                LastFailure = null;
                return;
            }
            Complete = false;
            LastFailure = string.IsNullOrWhiteSpace(detail) ? outcome.ToString() : detail;
        }
    }

    internal static class PlaneMath
    {
        /// <summary>
        /// Revit's internal lengths are in feet, and one foot is 304.8 mm, so multiplying
        /// millimetres by this value converts them to feet.
        /// </summary>
        internal const double FeetPerMillimetre = 1.0 / 304.8;
        internal const double DefaultLinearEpsilonFeet = 1e-8;
        internal const double DefaultAngularEpsilonRadians = 1e-8;
        internal const int FailureSurfaceTransparencyPercent = 10;
        internal const double RelevantFaceMaximumAngleRadians = 1.3962634015954636;
        /// <summary>
        /// Two relevant faces may differ in direction by at most one degree before they count as
        /// competing surfaces; RelevantFaceCoplanarBandFeet is the matching offset limit for their
        /// boundary points.
        /// </summary>
        internal const double RelevantFaceCompetingAngleRadians = Math.PI / 180.0;
        internal const double RelevantFaceCoplanarBandFeet = 3.280839895013123e-05;

        /// <summary>
        /// Order matters here. A linked element is reported as unverifiable whatever its
        /// visibility. A host element needs both visibility and section framing to count as a
        /// candidate, and missing either gives HostAbsentFromViewSet.
        /// </summary>
        internal static ViewCandidateState DetermineViewCandidateState(bool linked, bool hostOrLinkVisible, bool sectionFramed)
        {
            if (linked) return ViewCandidateState.LinkedElementUnverifiable;
            if (!hostOrLinkVisible || !sectionFramed) return ViewCandidateState.HostAbsentFromViewSet;
            return ViewCandidateState.HostCandidateInViewSet;
        }

        /// <summary>
        /// Returns face indices only when every face turned toward the reference normal agrees on
        /// one plane; otherwise Indices stays empty and Reason explains why. Faces are first
        /// filtered by direction, and then each further relevant face is compared with the first
        /// relevant one.
        /// </summary>
        internal static RelevantFaceSelection SelectRelevantFacingFaces(PlaneEquation reference, IList<FaceCandidateData> faces)
        {
            RelevantFaceSelection result = new RelevantFaceSelection();
            if (reference == null || faces == null || faces.Count == 0) { result.Reason = "No planar solid face is available."; return result; }
            double minimumCosine = Math.Cos(RelevantFaceMaximumAngleRadians);
            List<FaceCandidateData> relevant = new List<FaceCandidateData>();
            foreach (FaceCandidateData face in faces)
            {
                // Faces with no area, no boundary points or a normal too short to normalise are
                // skipped silently instead of failing the whole selection.
                if (face == null || face.Area <= 0.0 || face.Boundary == null || face.Boundary.Count == 0) continue;
                Vector3d normal; try { normal = face.Normal.Unit(DefaultLinearEpsilonFeet); } catch (ArgumentException) { continue; }
                // A face is kept when the dot product of the reference normal with its unit normal
                // is not below minimumCosine. Faces turned away from the inspection side drop out
                // here, so flipping the side changes which faces are kept.
                if (!(reference.Normal.Dot(normal) < minimumCosine)) relevant.Add(face);
            }
            if (relevant.Count == 0) { result.Reason = "No readable planar face points toward the selected inspection side. Flip the side or use a clearer reference face."; return result; }
            FaceCandidateData selected = relevant[0];
            // The first relevant face sets the baseline plane, through its first boundary point,
            // that every other relevant face must match.
            PlaneEquation selectedPlane = new PlaneEquation(selected.Boundary[0], selected.Normal, DefaultLinearEpsilonFeet);
            for (int index = 1; index < relevant.Count; index++)
            {
                FaceCandidateData candidate = relevant[index];
                // The absolute value treats opposite-facing normals as parallel, and the clamp
                // keeps rounding just above 1 from making Math.Acos return NaN.
                double cosine = Math.Abs(selected.Normal.Unit(DefaultLinearEpsilonFeet).Dot(candidate.Normal.Unit(DefaultLinearEpsilonFeet)));
                if (cosine > 1.0) cosine = 1.0;
                double candidateMaximum = 0.0;
                foreach (Vector3d point in candidate.Boundary) candidateMaximum = Math.Max(candidateMaximum, Math.Abs(selectedPlane.SignedDistance(point)));
                // Either a direction difference over one degree or any boundary point outside the
                // coplanar band rejects the whole selection, so the result carries no indices at
                // all instead of a partial set. Example: a second face parallel to the first but
                // offset by a step wider than the band fails on distance alone.
                if (Math.Acos(cosine) > RelevantFaceCompetingAngleRadians || candidateMaximum > RelevantFaceCoplanarBandFeet)
                {
                    result.Reason = "Conflicting outward-facing surfaces prevent a reliable single exterior face. Split the selection or clarify the intended face.";
                    return result;
                }
            }
            foreach (FaceCandidateData face in relevant) result.Indices.Add(face.Index);
            if (result.Indices.Count == 0) result.Reason = "A reliable exterior inspection face could not be determined.";
            return result;
        }

        /// <summary>
        /// Passes a result through unchanged only when no unsupported geometry was found. Otherwise
        /// a new NotEvaluated result replaces it, keeping RelevantFaceCount but dropping the
        /// measured distances. Its reason names the unsupported kind followed by the trimmed
        /// detail. A null result becomes NotEvaluated regardless of the other arguments.
        /// </summary>
        internal static FaceDistanceResult RequireCompleteGeometry(FaceDistanceResult result, UnsupportedGeometryKind unsupported, string detail)
        {
            if (result == null) return new FaceDistanceResult { State = AlignmentState.NotEvaluated, Reason = "Geometry evaluation did not produce a result." };
            if (unsupported == UnsupportedGeometryKind.None) return result;
            StringBuilder sb = new StringBuilder("The element also contains potentially relevant unsupported geometry (");
            sb.Append(unsupported.ToString()).Append("). A complete exterior-face result cannot be certified.");
            if (!string.IsNullOrWhiteSpace(detail)) sb.Append(" ").Append(detail.Trim());
            return new FaceDistanceResult { State = AlignmentState.NotEvaluated, RelevantFaceCount = result.RelevantFaceCount, Reason = sb.ToString() };
        }

        /// <summary>
        /// Builds a plane from two line segments and handles parallel lines separately, because
        /// their cross product cannot serve as a normal. Example: (0,0,0)-(1,0,0) and
        /// (0,0,0)-(0,1,0) give u×v = (0,0,1), zero coplanarity error and the plane z = 0.
        /// </summary>
        internal static bool TryCreateFromLines(Line3d first, Line3d second, double epsilon, out PlaneEquation plane, out string reason)
        {
            plane = null; reason = null;
            Vector3d first_direction = first.End - first.Start, second_direction = second.End - second.Start;
            if (first_direction.Length <= epsilon || second_direction.Length <= epsilon) { reason = "A reference line has zero or negligible length."; return false; }
            Vector3d u = first_direction.Unit(epsilon), v = second_direction.Unit(epsilon);
            Vector3d vector = u.Cross(v);
            // Parallel lines: because u is a unit vector, |u × between| is the perpendicular
            // distance from the second start point to the first line, so a near-zero value means
            // the lines are collinear. Example: (0,0,0)-(1,0,0) and (0,1,0)-(1,1,0) give between =
            // (0,1,0) and normal (0,0,1), again the plane z = 0.
            if (vector.Length <= epsilon)
            {
                Vector3d between = second.Start - first.Start; Vector3d normal = u.Cross(between);
                if (normal.Length <= epsilon) { reason = "The reference lines are collinear and do not define a unique plane."; return false; }
                plane = new PlaneEquation(first.Start, normal, epsilon); return true;
            }
            Vector3d unitNormal = vector.Unit(epsilon);
            // Measures the distance of the second line's start from the plane through the first
            // line's start with this unit normal. The normal is perpendicular to both directions,
            // so one point is enough to detect skew lines.
            double coplanarityError = Math.Abs((second.Start - first.Start).Dot(unitNormal));
            if (coplanarityError > epsilon) { reason = "The reference lines are skew and do not lie in one plane."; return false; }
            plane = new PlaneEquation(first.Start, vector, epsilon); return true;
        }

        /// <summary>
        /// In exact mode a face passes only if it is parallel within angularEpsilonRadians and
        /// every extremum lies within linearEpsilonFeet of the plane. In tolerance mode tilt is not
        /// tested on its own; only the largest absolute distance counts, against the tolerance plus
        /// epsilon. Example: a tolerance of 0.01 ft with extrema at -0.004 and +0.006 ft gives
        /// MaximumAbsolute 0.006 and Ok.
        /// </summary>
        internal static FaceDistanceResult EvaluatePlanarFace(PlaneEquation reference, PlaneEquation facePlane, IList<Vector3d> boundaryExtrema, bool exact, double acceptanceToleranceFeet, double linearEpsilonFeet, double angularEpsilonRadians)
        {
            if (reference == null || facePlane == null || boundaryExtrema == null || boundaryExtrema.Count == 0)
                return new FaceDistanceResult { State = AlignmentState.NotEvaluated, Reason = "The planar face boundary is unavailable." };
            if (linearEpsilonFeet <= 0.0 || angularEpsilonRadians <= 0.0 || acceptanceToleranceFeet < 0.0)
                throw new ArgumentOutOfRangeException("Tolerance values must be valid.");
            // Abs makes a face pointing the opposite way read as zero tilt, and the clamp guards
            // Math.Acos against rounding above 1.
            double cosine = Math.Abs(reference.Normal.Dot(facePlane.Normal)); if (cosine > 1) cosine = 1;
            double tilt = Math.Acos(cosine);
            // Starting at ±infinity lets the first point set both bounds. Minimum and Maximum keep
            // their signs, so a result shows which side of the plane the face lies on.
            double minimum = double.PositiveInfinity, maximum = double.NegativeInfinity;
            foreach (Vector3d point in boundaryExtrema)
            {
                double distance = reference.SignedDistance(point);
                minimum = Math.Min(minimum, distance); maximum = Math.Max(maximum, distance);
            }
            double absolute = Math.Max(Math.Abs(minimum), Math.Abs(maximum));
            bool pass = exact
                ? tilt <= angularEpsilonRadians && absolute <= linearEpsilonFeet
                : absolute <= acceptanceToleranceFeet + linearEpsilonFeet;
            // On failure the reason depends only on tilt. A tolerance-mode failure with any tilt
            // above angularEpsilonRadians is therefore reported as tilted, even if displacement
            // caused it.
            return new FaceDistanceResult
            {
                State = pass ? AlignmentState.Ok : AlignmentState.NeedsReview,
                Minimum = minimum, Maximum = maximum, MaximumAbsolute = absolute, TiltRadians = tilt,
                Reason = pass ? null : (tilt > angularEpsilonRadians
                    ? "The face is tilted or leaves the permitted plane band."
                    : "The face is parallel but displaced from the reference plane.")
            };
        }
    }

    internal sealed class PlaneReference
    {
        internal XYZ Origin;
        internal XYZ Normal;
        internal PlaneEquation Equation;
        internal string Description;
        /// <summary>
        /// Returns a new reference and leaves this one untouched. The equation is rebuilt from the
        /// chosen normal, so side-dependent checks such as SelectRelevantFacingFaces see the
        /// flipped direction. The description records which side was chosen.
        /// </summary>
        internal PlaneReference WithInspectionSide(bool flipped)
        {
            XYZ normal = flipped ? Normal.Negate() : Normal;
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
        /// Cancelling any pick in this class raises Revit's cancellation exception, which is not
        /// caught here. A pick that resolves to something other than the expected geometry raises
        /// InvalidOperationException instead.
        /// </summary>
        internal static PlaneReference PickPlanarFace(UIDocument ui)
        {
            Reference reference = ui.Selection.PickObject(ObjectType.Face, new PlanarFaceSelectionFilter(ui.Document), "Pick a planar reference face");
            PlanarFace face = ui.Document.GetElement(reference).GetGeometryObjectFromReference(reference) as PlanarFace;
            if (face == null) throw new InvalidOperationException("The selected reference is not a planar face.");
            return Create(face.Origin, face.FaceNormal, "Planar face");
        }
        internal static PlaneReference PickReferencePlane(UIDocument ui)
        {
            Reference reference = ui.Selection.PickObject(ObjectType.Element, new ReferencePlaneSelectionFilter(), "Pick a Revit reference plane");
            ReferencePlane referencePlane = ui.Document.GetElement(reference) as ReferencePlane;
            if (referencePlane == null) throw new InvalidOperationException("The selected element is not a reference plane.");
            // Direction is the bubble-to-free direction, so the plane's own normal is used; a
            // near-zero normal gives no usable plane.
            XYZ normal = referencePlane.Normal;
            if (normal.GetLength() <= PlaneMath.DefaultLinearEpsilonFeet) throw new InvalidOperationException("The selected reference plane has degenerate geometry.");
            // The bubble end serves as the plane origin; any point on the plane would give the
            // same plane equation.
            return Create(referencePlane.BubbleEnd, normal, "Reference plane: " + referencePlane.Name);
        }
        internal static PlaneReference PickTwoLines(UIDocument ui)
        {
            StraightLineSelectionFilter filter = new StraightLineSelectionFilter(ui.Document);
            Reference first = ui.Selection.PickObject(ObjectType.PointOnElement, filter, "Pick the first straight line or straight edge");
            Reference second = ui.Selection.PickObject(ObjectType.PointOnElement, filter, "Pick the second straight line or straight edge");
            // Each reference is resolved separately, so each pick may be a straight curve element
            // or a straight edge of an element's geometry.
            Line firstLine = ResolveLine(ui.Document, first), secondLine = ResolveLine(ui.Document, second);
            PlaneEquation plane; string reason;
            if (!PlaneMath.TryCreateFromLines(ToMath(firstLine), ToMath(secondLine), PlaneMath.DefaultLinearEpsilonFeet, out plane, out reason))
                throw new InvalidOperationException(reason);
            // Origin and Normal are taken from the computed plane rather than from the picked
            // lines, so they agree with Equation.
            return new PlaneReference { Origin = ToXyz(plane.Origin), Normal = ToXyz(plane.Normal), Equation = plane, Description = "Two straight lines" };
        }
        /// <summary>
        /// Normal is read back from the PlaneEquation so the stored XYZ matches the equation's
        /// normal, while Origin keeps the caller's point.
        /// </summary>
        private static PlaneReference Create(XYZ origin, XYZ normal, string description)
        {
            PlaneEquation plane = new PlaneEquation(ToMath(origin), ToMath(normal), PlaneMath.DefaultLinearEpsilonFeet);
            return new PlaneReference { Origin = origin, Normal = ToXyz(plane.Normal), Equation = plane, Description = description };
        }
        /// <summary>
        /// A curve element's own straight curve is tried first, and only if that fails is the
        /// reference read as an element edge. Arcs, splines and curved edges are rejected with an
        /// exception.
        /// </summary>
        private static Line ResolveLine(Document document, Reference reference)
        {
            Element element = document.GetElement(reference);
            CurveElement curveElement = element as CurveElement;
            if (curveElement != null && curveElement.GeometryCurve is Line) return (Line)curveElement.GeometryCurve;
            Edge edge = element == null ? null : element.GetGeometryObjectFromReference(reference) as Edge;
            Line line = edge == null ? null : edge.AsCurve() as Line;
            if (line == null) throw new InvalidOperationException("The selected reference is not a straight line.");
            return line;
        }
        private static Line3d ToMath(Line line) { return new Line3d(ToMath(line.GetEndPoint(0)), ToMath(line.GetEndPoint(1))); }
        internal static Vector3d ToMath(XYZ point) { return new Vector3d(point.X, point.Y, point.Z); }
        internal static XYZ ToXyz(Vector3d point) { return new XYZ(point.X, point.Y, point.Z); }
        private sealed class PlanarFaceSelectionFilter : ISelectionFilter
        {
            private readonly Document document;
            internal PlanarFaceSelectionFilter(Document source) { document = source; }
            /// <summary>
            /// Every element passes here so that the planar-face test happens per reference in
            /// AllowReference.
            /// </summary>
            public bool AllowElement(Element element) { return element != null; }
            public bool AllowReference(Reference reference, XYZ position)
            {
                Element element = document.GetElement(reference);
                return element != null && element.GetGeometryObjectFromReference(reference) is PlanarFace;
            }
        }
        private sealed class ReferencePlaneSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element element) { return element is ReferencePlane; }
            public bool AllowReference(Reference reference, XYZ position) { return false; }
        }
        private sealed class StraightLineSelectionFilter : ISelectionFilter
        {
            private readonly Document document;
            internal StraightLineSelectionFilter(Document source) { document = source; }
            /// <summary>
            /// Elements that are not curve elements pass so their edges can be tested in
            /// AllowReference, while curve elements pass only when their curve is straight.
            /// </summary>
            public bool AllowElement(Element element)
            {
                CurveElement curveElement = element as CurveElement;
                return curveElement == null || curveElement.GeometryCurve is Line;
            }
            public bool AllowReference(Reference reference, XYZ position)
            {
                // Any exception while resolving the reference counts as a rejection, so the pick
                // session continues instead of failing.
                try
                {
                    Element element = document.GetElement(reference);
                    CurveElement curveElement = element as CurveElement;
                    if (curveElement != null) return curveElement.GeometryCurve is Line;
                    Edge edge = element == null ? null : element.GetGeometryObjectFromReference(reference) as Edge;
                    return edge != null && edge.AsCurve() is Line;
                }
                catch { return false; }
            }
        }
    }

    internal sealed class TargetReference
    {
        /// <summary>
        /// LinkedElementId is InvalidElementId for host elements. For linked elements,
        /// HostElementId is the link instance in HostDocument.
        /// </summary>
        internal Document HostDocument; internal ElementId HostElementId, LinkedElementId;
        internal bool IsLinked { get { return LinkedElementId != null && !LinkedElementId.Equals(ElementId.InvalidElementId); } }
        /// <summary>
        /// For host elements it returns the element with toHost set to the identity. For linked
        /// ones the host id must resolve to a link instance with a loaded document, or null is
        /// returned. toHost then carries that instance's total transform, which maps linked
        /// coordinates into the host model.
        /// </summary>
        internal Element ResolveElement(out Transform toHost)
        {
            toHost = Transform.Identity; Element host = HostDocument.GetElement(HostElementId);
            if (!IsLinked) return host;
            RevitLinkInstance instance = host as RevitLinkInstance; Document linked = instance == null ? null : instance.GetLinkDocument();
            if (linked == null) return null;
            toHost = instance.GetTotalTransform(); return linked.GetElement(LinkedElementId);
        }
        /// <summary>
        /// Combines the host id with the linked id when one is present, so the same linked element
        /// seen through two link instances keeps two distinct keys; the selection methods
        /// de-duplicate on this key.
        /// </summary>
        internal string StableKey { get { return HostElementId + (IsLinked ? ":" + LinkedElementId : ""); } }
    }

    internal static class TargetSelection
    {
        /// <summary>
        /// Pre-selected ids go through IsProcessable because the current selection may hold types,
        /// views or non-model elements. Duplicates collapse to the first occurrence in enumeration
        /// order.
        /// </summary>
        internal static List<TargetReference> FromCurrent(UIDocument ui)
        {
            return ui.Selection.GetElementIds()
                .Select(id => CreateHost(ui.Document, id)).Where(target => IsProcessable(target))
                .GroupBy(target => target.StableKey).Select(group => group.First()).ToList();
        }

        /// <summary>
        /// Unlike FromCurrent, the picked results are not re-checked with IsProcessable; the pick
        /// filter already limits them to processable elements.
        /// </summary>
        internal static List<TargetReference> PickHost(UIDocument ui)
        {
            ModelElementFilter filter = new ModelElementFilter();
            return ui.Selection.PickObjects(ObjectType.Element, filter, "Pick model elements; Finish when done")
                .Select(reference => CreateHost(ui.Document, reference.ElementId))
                .GroupBy(target => target.StableKey).Select(group => group.First()).ToList();
        }
        internal static List<TargetReference> PickRectangle(UIDocument ui)
        {
            ModelElementFilter filter = new ModelElementFilter();
            return ui.Selection.PickElementsByRectangle(filter, "Window-select model elements")
                .Select(element => CreateHost(ui.Document, element.Id))
                .GroupBy(target => target.StableKey).Select(group => group.First()).ToList();
        }
        /// <summary>
        /// Each pick yields the link instance id and the element id inside the link document.
        /// IsProcessable rechecks every target after picking, so one whose link no longer resolves
        /// is dropped.
        /// </summary>
        internal static List<TargetReference> PickLinked(UIDocument ui)
        {
            LinkedModelElementFilter filter = new LinkedModelElementFilter(ui.Document);
            return ui.Selection.PickObjects(ObjectType.LinkedElement, filter, "Pick model elements in loaded links; Finish when done")
                .Select(reference => new TargetReference {
                    HostDocument = ui.Document,
                    HostElementId = reference.ElementId,
                    LinkedElementId = reference.LinkedElementId
                })
                .Where(IsProcessable)
                .GroupBy(target => target.StableKey).Select(group => group.First()).ToList();
        }
        /// <summary>
        /// Any resolution failure, including an unloaded link, makes the target unprocessable
        /// instead of throwing.
        /// </summary>
        internal static bool IsProcessable(TargetReference target)
        {
            if (target == null || target.HostDocument == null) return false;
            try { Transform unused; return IsProcessable(target.ResolveElement(out unused)); }
            catch { return false; }
        }
        /// <summary>
        /// Only instance elements of a model category qualify. Element types, views and elements
        /// with no category or a non-model category are excluded.
        /// </summary>
        private static bool IsProcessable(Element element)
        {
            return element != null && !(element is ElementType) && !(element is View) &&
                element.Category != null && element.Category.CategoryType == CategoryType.Model;
        }
        private static TargetReference CreateHost(Document document, ElementId id)
        { return new TargetReference { HostDocument = document, HostElementId = id, LinkedElementId = ElementId.InvalidElementId }; }
        private sealed class ModelElementFilter : ISelectionFilter
        {
            public bool AllowElement(Element element) { return IsProcessable(element); }
            public bool AllowReference(Reference reference, XYZ position) { return false; }
        }
        private sealed class LinkedModelElementFilter : ISelectionFilter
        {
            private readonly Document hostDocument;
            internal LinkedModelElementFilter(Document host) { hostDocument = host; }
            /// <summary>
            /// Only link instances can be hovered. The element inside the link is tested in
            /// AllowReference through the instance's linked document.
            /// </summary>
            public bool AllowElement(Element element) { return element is RevitLinkInstance; }
            public bool AllowReference(Reference reference, XYZ position)
            {
                try
                {
                    RevitLinkInstance instance = hostDocument.GetElement(reference.ElementId) as RevitLinkInstance;
                    Document linkedDocument = instance == null ? null : instance.GetLinkDocument();
                    return linkedDocument != null && IsProcessable(linkedDocument.GetElement(reference.LinkedElementId));
                }
                catch { return false; }
            }
        }
    }
}
