namespace Rocks.ArrayFamilyByPath.ModelCheck.Core {
    internal enum CheckSeverity { Info, Warning, Error }
    internal enum ModelCheckScope { ActiveView, CurrentSelection, EntireModel }
    internal enum ModelCheckElementKind { All, ModelOnly, NonModelOnly }
    /// <summary>
    /// The order of these enums gives their numeric values, so adding members anywhere but the end
    /// changes any stored or compared numbers.
    /// </summary>
    internal enum CheckResultStatus { Open, Resolved, Unavailable, Ignored }
    internal enum CoordinateReferenceMode { InternalOrigin, ProjectBasePoint, PickPoint }

    /// <summary>Outcome of a modeless raise operation.</summary>
    internal enum PendingRequestRaiseResult {
        Accepted,
        /// <summary>
        /// Pending is kept apart from Accepted and Rejected, so callers can tell a request still
        /// waiting from a final outcome.
        /// </summary>
        Pending,
        Rejected
    }

    /// <summary>Recognized immutable diagnostic.</summary>
    internal interface IModelCheck {
        /// <summary>Stable qualified identifier.</summary>
        string Id { get; }
        /// <summary>Display name.</summary>
        string Name { get; }
        /// <summary>Runs the check.</summary>
        /// <param name="context">Run context.</param>
        /// <returns>The check results.</returns>
        System.Collections.Generic.IEnumerable<CheckResult> Run(CheckContext context);
    }
}
