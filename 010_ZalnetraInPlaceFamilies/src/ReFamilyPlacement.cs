/*
 * Proves and then tolerates coincident placement of replacement part instances. Prove collects
 * instances of the same type at the target's point, checks each one's provenance and world
 * geometry against a distinct source part, and returns their element numbers.
 * ReFamilyPlacementFailures receives that set, and ReFamilyCoincidentPolicy decides which failure
 * messages it may delete as warnings. Any other failure rolls the transaction back, and its text
 * stays available through Description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies
{
    internal static class ReFamilyCoincidentPlacement
    {
        /// <summary>
        /// Returns an empty set when the target has no point location or no coincident sibling.
        /// Otherwise the result holds the target plus every sibling, and each one has passed
        /// Verify.
        /// </summary>
        internal static System.Collections.Generic.HashSet<long> Prove(Document doc, FamilyInstance target, NestedSourcePart current, BatchItem item, System.Collections.Generic.List<NestedSourcePart> parts, AuditReport report)
        {
            var ids = new HashSet<long>();
            var location = target.Location as LocationPoint;
            if (location == null) return ids;
            // The distance is in Revit's internal length units, so only effectively identical
            // points count as coincident.
            var siblings = item.PartTargets.Select(uid => doc.GetElement(uid) as FamilyInstance).Where(p =>
                p != null && p.Symbol.Id == target.Symbol.Id && p.Location is LocationPoint && ((LocationPoint)p.Location).Point.DistanceTo(location.Point) <= 1.0e-7).ToList();
            if (siblings.Count == 0) return ids;
            Verify(doc, target, current, report); ids.Add(ReFamilyApi.Number(target.Id));
            // Seeded with the current part's path, so a sibling claiming the same source path is
            // rejected as not distinct.
            var paths = new HashSet<string> { current.Path };
            foreach (var sibling in siblings) {
                var path = ReFamilyPartData.Text(sibling, "ZENTANOR_Source_Part_Path");
                var source = parts.SingleOrDefault(p => p.Path == path);
                // A sibling needs Owned to pass, a source part with its recorded path, a path not
                // yet seen, and the same original element UniqueId as the batch item.
                // SingleOrDefault also throws if two parts share the path.
                if (!ReFamilyIndependent.Owned(sibling) || source == null || !paths.Add(path) || ReFamilyPartData.Text(sibling, "ZENTANOR_Original_Element_UniqueId") != item.Source)
                    throw new InvalidOperationException("Coincident part provenance is not a distinct original part. Original kept.");
                Verify(doc, sibling, source, report); ids.Add(ReFamilyApi.Number(sibling.Id));
                report.Messages.Add("Coincident placement proven against distinct source parts | " + current.Path + " -> " + ReFamilyApi.Number(target.Id) +
                    " | " + path + " -> " + ReFamilyApi.Number(sibling.Id) + ". Source multiplicity retained; no parts removed.");
            }
            return ids;
        }

        /// <summary>
        /// Reads the placed instance's actual geometry and checks its shape. It then compares that
        /// geometry with the source body using an identity transform, so the two must already match
        /// in world coordinates. The inspection result is disposed when done.
        /// </summary>
        private static void Verify(Document doc, FamilyInstance target, NestedSourcePart part, AuditReport report)
        {
            using (var actual = Inspector.Read(doc, target, report)) {
                ReFamilyEngine.CheckShape(actual, false);
                if (!GeometryMatch.Equivalent(new[] { part.Body }, actual.Parts, Transform.Identity, null))
                    throw new InvalidOperationException("Coincident replacement differs from source world geometry: " + part.Path + ". Original kept.");
            }
        }
    }

    /// <summary>Transaction-scoped handling for expected duplicate-placement geometry from multiple source parts.</summary>
    internal sealed class ReFamilyPlacementFailures : IFailuresPreprocessor
    {
        /// <summary>
        /// Element number of the instance just placed. Every allowed warning must name it.
        /// </summary>
        private readonly long created;
        /// <summary>
        /// Element numbers returned by Prove. Every failing element of an allowed warning must be
        /// in this set.
        /// </summary>
        private readonly ISet<long> verified;
        private readonly AuditReport report;
        /// <summary>
        /// Texts of rejected messages, joined by Description for the caller.
        /// </summary>
        private readonly List<string> failures = new List<string>();
        internal string Description { get { return string.Join(" | ", failures); } }

        internal ReFamilyPlacementFailures(long created, ISet<long> verified, AuditReport report) { this.created = created; this.verified = verified; this.report = report; }

        /// <summary>
        /// Logs every message. It deletes the ones Allow accepts and records the rest. A single
        /// rejection turns the whole result into a rollback.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            var rejected = false;
            foreach (FailureMessageAccessor message in accessor.GetFailureMessages()) {
                var ids = message.GetFailingElementIds().Select(id => ReFamilyApi.Number(id)).ToList();
                var text = message.GetSeverity() + " | " + message.GetFailureDefinitionId().Guid + " | " + message.GetDescriptionText() + " | elements: " + string.Join(",", ids);
                var warning = ReFamilyCoincidentPolicy.Allow(message.GetFailureDefinitionId().Guid, message.GetSeverity() == FailureSeverity.Warning, created, ids,
                    message.GetAdditionalElementIds().Select(id => ReFamilyApi.Number(id)), verified);
                report.Messages.Add("Independent placement " + (warning ? "source-proven warning" : "rejected failure") + " | " + text);
                if (warning) accessor.DeleteWarning(message);
                else { failures.Add(text); rejected = true; }
            }
            return rejected ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
        }
    }

    internal static class ReFamilyCoincidentPolicy
    {
        /// <summary>
        /// Failure definition id that Allow accepts. Messages with any other id are rejected.
        /// </summary>
        internal static readonly Guid DuplicateWarning = new Guid("b4176cef-6086-45a8-a066-c3fd424c9412");

        /// <summary>A warning may name only the just-created instance plus already verified source siblings.</summary>
        internal static bool Allow(Guid failure, bool warning, long created, IEnumerable<long> failing, IEnumerable<long> additional, ISet<long> verified)
        {
            // Distinct stops a repeated id from counting twice toward the two-element minimum.
            var ids = failing.Distinct().ToList();
            return warning && failure == DuplicateWarning && !additional.Any() && ids.Count >= 2 && ids.Contains(created) && ids.All(verified.Contains);
        }
    }
}
