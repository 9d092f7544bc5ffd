/*
 * Proves that replacement instances sharing one point and type each reproduce a different original
 * source part, and lets one specific warning pass only for instances proven this way. Prove
 * gathers the coincident instances from a batch item's part targets, checks the geometry and
 * provenance of each, and returns the id numbers it verified. ReFamilyPlacementFailures takes that
 * set when a transaction's failures are processed. It asks ReFamilyCoincidentPolicy about each
 * message, deletes the warnings that are allowed, and requests rollback if anything else remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies
{
    internal static class ReFamilyCoincidentPlacement
    {
        internal static HashSet<long> Prove(Document doc, FamilyInstance target, NestedSourcePart current, BatchItem item, List<NestedSourcePart> parts, AuditReport report)
        {
            HashSet<long> verified = new HashSet<long>();
            LocationPoint site = target.Location as LocationPoint;
            if (site == null) return verified;
            // Coincident means the same type and a point within 1e-7 of the target's point.
            List<FamilyInstance> others = item.PartTargets.Select(uid => doc.GetElement(uid) as FamilyInstance).Where(p => p != null && p.Symbol.Id == target.Symbol.Id && p.Location is LocationPoint && ((LocationPoint)p.Location).Point.DistanceTo(site.Point) <= 1e-7).ToList();
            // Without coincident partners, the target stays unverified and an empty set is
            // returned.
            if (others.Count == 0) return verified;
            Verify(doc, target, current, report);
            verified.Add(ReFamilyApi.Number(target.Id));
            HashSet<string> paths = new HashSet<string> { current.Path };
            foreach (FamilyInstance other in others)
            {
                string path = ReFamilyPartData.Text(other, "ZENTANOR_Source_Part_Path");
                NestedSourcePart original = parts.SingleOrDefault(p => p.Path == path);
                // Each partner must be owned according to ReFamilyIndependent, name a path found
                // among parts, not repeat a path already seen (including the target's own), and
                // record the same original element as the batch item. If any check fails, the
                // whole proof fails.
                if (!ReFamilyIndependent.Owned(other) || original == null || !paths.Add(path) || ReFamilyPartData.Text(other, "ZENTANOR_Original_Element_UniqueId") != item.Source)
                    throw new InvalidOperationException("Coincident part provenance is not a distinct original part. Original kept.");
                Verify(doc, other, original, report);
                verified.Add(ReFamilyApi.Number(other.Id));
                report.Messages.Add("Coincident placement proven against distinct source parts | " + current.Path + " -> " + ReFamilyApi.Number(target.Id) + " | " + path + " -> " + ReFamilyApi.Number(other.Id) + ". Source multiplicity retained; no parts removed.");
            }
            return verified;
        }
        private static void Verify(Document doc, FamilyInstance target, NestedSourcePart part, AuditReport report)
        {
            // The read shape is disposed when the check ends, whether it passes or throws.
            using (Shape found = Inspector.Read(doc, target, report))
            {
                ReFamilyEngine.CheckShape(found, false);
                // The comparison is done in world space: identity transform, with the part's
                // single body compared against all parts that were read.
                if (!GeometryMatch.Equivalent(new[] { part.Body }, found.Parts, Transform.Identity, null))
                    throw new InvalidOperationException("Coincident replacement differs from source world geometry: " + part.Path + ". Original kept.");
            }
        }
    }

    internal sealed class ReFamilyPlacementFailures : IFailuresPreprocessor
    {
        /// <summary>
        /// created and verified are passed unchanged to ReFamilyCoincidentPolicy.Allow for every
        /// message.
        /// </summary>
        private readonly long created; private readonly ISet<long> verified; private readonly AuditReport report;
        private readonly List<string> failures = new List<string>();
        /// <summary>
        /// Joins the text of each rejected message; the result is empty when nothing was rejected.
        /// </summary>
        internal string Description { get { return string.Join(" | ", failures); } }
        internal ReFamilyPlacementFailures(long created, ISet<long> verified, AuditReport report) { this.created = created; this.verified = verified; this.report = report; }
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            // A single disallowed message rolls back the whole transaction. Allowed messages are
            // deleted and processing continues.
            bool rejected = false;
            foreach (FailureMessageAccessor message in accessor.GetFailureMessages())
            {
                List<long> ids = message.GetFailingElementIds().Select(id => ReFamilyApi.Number(id)).ToList();
                string text = message.GetSeverity() + " | " + message.GetFailureDefinitionId().Guid + " | " + message.GetDescriptionText() + " | elements: " + string.Join(",", ids);
                bool allowed = ReFamilyCoincidentPolicy.Allow(message.GetFailureDefinitionId().Guid, message.GetSeverity() == FailureSeverity.Warning, created, ids, message.GetAdditionalElementIds().Select(id => ReFamilyApi.Number(id)), verified);
                report.Messages.Add("Independent placement " + (allowed ? "source-proven warning" : "rejected failure") + " | " + text);
                if (allowed) accessor.DeleteWarning(message);
                else { failures.Add(text); rejected = true; }
            }
            return rejected ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
        }
    }

    internal static class ReFamilyCoincidentPolicy
    {
        internal static readonly Guid DuplicateWarning = new Guid("b4176cef-6086-45a8-a066-c3fd424c9412");
        /// <summary>
        /// Every condition must hold. For example, failing ids 501, 502, 501 reduce to {501, 502}.
        /// That passes when created is 501 and verified holds both ids, but fails if 502 was never
        /// verified or if any additional element is reported.
        /// </summary>
        internal static bool Allow(Guid failure, bool warning, long created, IEnumerable<long> failing, IEnumerable<long> additional, ISet<long> verified)
        {
            List<long> ids = failing.Distinct().ToList();
            return warning && failure == DuplicateWarning && !additional.Any() && ids.Count >= 2 && ids.Contains(created) && ids.All(verified.Contains);
        }
    }
}
