/*
 * Data holders passed between geometry extraction and alignment checking. An ElementGeometryResult
 * gathers planar face candidates for one target, along with unsupported-geometry flags and notes.
 * An AlignmentInspectionResult pairs a target with its measured face distance.
 */
using System.Collections.Generic;

namespace Zalnetra.PlaneAlignmentCheck
{
    internal sealed class AlignmentInspectionResult
    {
        internal TargetReference Target;
        internal string ElementIdText;
        internal string Category;
        internal FaceDistanceResult Measurement;
        internal bool? CandidateInInspectionViewSet;
        internal string VisualNote;
        /// <summary>
        /// True only for a non-linked target whose measurement exists and is in the Fail state. A
        /// null Target or Measurement gives false rather than throwing.
        /// </summary>
        internal bool IsHostFailure => Target != null && !Target.IsLinked && Measurement != null && Measurement.State == AlignmentState.Fail;
        /// <summary>
        /// Falls back to InvalidElementId when Target is null, so callers always get an id to
        /// compare.
        /// </summary>
        internal Autodesk.Revit.DB.ElementId HostElementId => Target != null ? Target.HostElementId : Autodesk.Revit.DB.ElementId.InvalidElementId;
    }

    internal sealed class PlanarFaceCandidate
    {
        internal Vector3d Origin;
        internal Vector3d Normal;
        internal double AreaSquareFeet;
        internal bool HasNonLinearBoundary;
        /// <summary>
        /// The reference is readonly but the list is filled after construction, one point per
        /// sampled boundary position.
        /// </summary>
        internal readonly List<Vector3d> BoundaryExtrema = new List<Vector3d>();
    }

    internal sealed class ElementGeometryResult
    {
        internal TargetReference Target;
        internal string Limitation;
        internal UnsupportedGeometryKind UnsupportedGeometry;
        /// <summary>
        /// Kinds are OR-ed, so flags from repeated calls add up. A blank detail sets the flag but
        /// adds no text. The 1800-character check runs before appending, so one long detail can
        /// push the text past that size.
        /// </summary>
        internal void RecordUnsupported(UnsupportedGeometryKind kind, string detail)
        { UnsupportedGeometry |= kind; if (!string.IsNullOrWhiteSpace(detail) && UnsupportedDetails.Length < 1800) UnsupportedDetails.AppendLine(detail.Trim()); }
        internal readonly List<PlanarFaceCandidate> PlanarFaces = new List<PlanarFaceCandidate>();
        internal readonly System.Text.StringBuilder UnsupportedDetails = new System.Text.StringBuilder();
    }
}
