/*
 * Defines the state values shared by the alignment check: evaluation results, cleanup outcomes,
 * the requested reference and target pick modes, unsupported geometry kinds, and how a target
 * relates to the view set.
 */
using System;

namespace Zalnetra.PlaneAlignmentCheck
{
    internal enum AlignmentState
    {
        Pass = 0,
        Fail = 1,
        NotEvaluated = 2
    }

    internal enum CleanupAttemptOutcome
    {
        VerifiedRemoved = 0,
        DocumentClosed = 1,
        ReadOnlyDocument = 2,
        ViewActivationFailed = 3,
        DeleteFailed = 4,
        ExternalEventRejected = 5
    }

    internal enum ReferenceRequest
    {
        None = 0,
        Face = 1,
        ReferencePlane = 2,
        TwoLines = 3
    }

    internal enum TargetSelectionRequest
    {
        None = 0,
        Current = 1,
        Pick = 2,
        Rectangle = 3,
        PickLinked = 4
    }

    /// <summary>
    /// Values are powers of two so that several kinds can be combined; ToString then lists them
    /// separated by commas, as used in RequireCompleteGeometry's reason text.
    /// </summary>
    [Flags]
    internal enum UnsupportedGeometryKind
    {
        None = 0,
        Mesh = 1,
        NonPlanarFace = 2,
        UnreadableNestedGeometry = 4
    }

    internal enum ViewCandidateState
    {
        HostCandidateInViewSet = 0,
        HostAbsentFromViewSet = 1,
        LinkedElementUnverifiable = 2
    }
}
