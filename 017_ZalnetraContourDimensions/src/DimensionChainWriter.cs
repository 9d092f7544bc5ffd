/*
 * Creates one native Revit dimension across a list of faces and checks that it matches the
 * selected geometry before keeping it. TryCreate resolves each stable reference string and draws
 * the line parallel to axis, offset by lineV along cross from origin. It creates the dimension in
 * an inner transaction, then runs Validate on the committed element. The surrounding transaction
 * group is assimilated only if that check passes and is rolled back otherwise, so a mismatching
 * dimension does not remain. Outcomes are returned as ChainAttempt values and written to the
 * shared log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using InvalidOperationException = System.InvalidOperationException;

namespace Zalnetra.ContourDimensions {
    internal sealed class DimensionChainWriter {
        private readonly Document doc;
        private readonly View view;
        private readonly DimensionType type;
        private readonly XYZ origin;
        private readonly XYZ axis;
        private readonly XYZ cross;
        private readonly double lineV;
        private readonly System.Text.StringBuilder log;

        internal DimensionChainWriter(Document doc, View view,
            DimensionType type, XYZ origin, XYZ axis, XYZ cross, double lineV,
            System.Text.StringBuilder log) {
            this.doc = doc;
            this.view = view;
            this.type = type;
            this.origin = origin;
            this.axis = axis;
            this.cross = cross;
            this.lineV = lineV;
            this.log = log;
        }

        /// <summary>
        /// Faces must be ordered by ascending U: the line spans the first and last face, and
        /// Validate pairs the sorted segments with consecutive faces. Any failure other than a
        /// regeneration failure becomes a Rejected result with a log line.
        /// </summary>
        internal ChainAttempt TryCreate(IList<FaceCandidate> faces) {
            // A matching dimension is reported as Duplicate before any transaction is opened.
            if (Entry.IsDuplicate(doc, view, faces, axis, cross, lineV, origin))
                return ChainAttempt.Duplicate;
            using (var group = new TransactionGroup(doc, "ZENTANOR - Verify dimension")) {
                group.Start();
                try {
                    var references = new ReferenceArray();
                    foreach (var face in faces) {
                        var reference = Reference.ParseFromStableRepresentation(doc,
                            face.Reference);
                        // Confirms that the parsed reference belongs to the element the face was
                        // collected from.
                        if (RevitIdCompat.Value(reference.ElementId) != face.ElementId)
                            throw new InvalidOperationException(
                                "Reference owner differs from the selected element.");
                        references.Append(reference);
                    }
                    var chain = origin + cross * lineV;
                    // Extends one unit past each end along axis. For example, faces at U = 2 and U
                    // = 7 give a line from U = 1 to U = 8.
                    var line = Line.CreateBound(chain + axis *
                        (faces.First().U - 1.0), chain + axis *
                        (faces.Last().U + 1.0));
                    var failures = new Failures();
                    ElementId id;
                    using (var createTransaction = new Transaction(doc,
                        "ZENTANOR - Create dimension")) {
                        createTransaction.Start();
                        // The preprocessor gathers failure messages so that a failed commit can
                        // report them in the exception below.
                        createTransaction.SetFailureHandlingOptions(
                            createTransaction.GetFailureHandlingOptions()
                                .SetFailuresPreprocessor(failures)
                                .SetClearAfterRollback(true));
                        var dimension = doc.Create.NewDimension(view, line,
                            references, type);
                        if (dimension == null)
                            throw new InvalidOperationException(
                                "Revit returned no dimension.");
                        id = dimension.Id;
                        // Regenerating before the commit lets geometry failures surface inside
                        // this transaction.
                        doc.Regenerate();
                        if (createTransaction.Commit() !=
                            TransactionStatus.Committed)
                            throw new InvalidOperationException(
                                string.Join(" | ", failures.Messages));
                    }
                    // Runs after the inner commit so the stored element is what gets checked. A
                    // throw here reaches the catch, which rolls back the group and, with it, the
                    // committed dimension.
                    Validate(doc.GetElement(id) as Dimension, faces);
                    if (group.Assimilate() != TransactionStatus.Committed)
                        throw new InvalidOperationException(
                            "Dimension validation group did not commit.");
                    log.AppendLine("Created dimension: " + RevitIdCompat.Value(id) +
                        " | segments=" + (faces.Count - 1));
                    return ChainAttempt.Created;
                } catch (RegenerationFailedException) {
                    // Regeneration failures propagate to the caller instead of becoming a rejected
                    // attempt.
                    throw;
                } catch (Exception exception) {
                    if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
                    log.AppendLine("Rejected dimension attempt: " +
                        exception.Message);
                    return ChainAttempt.Rejected;
                }
            }
        }

        /// <summary>
        /// Compares each segment's value, and its centre projected onto axis from origin, against
        /// the face positions. The tolerance is 0.1/304.8, which is 0.1 mm in Revit's internal
        /// feet.
        /// </summary>
        private void Validate(Dimension dimension, IList<FaceCandidate> faces) {
            if (dimension == null || !dimension.IsValidObject ||
                !dimension.AreReferencesAvailable)
                throw new InvalidOperationException(
                    "Native dimension references are unavailable after commit.");
            // A single-segment dimension reports no segments, so its own origin and value stand in
            // as the one entry. Otherwise the segments are sorted by position along axis.
            var segments = dimension.NumberOfSegments == 0 ?
                new List<Tuple<double, double?>> {
                    Tuple.Create((dimension.Origin - origin).DotProduct(axis),
                        dimension.Value)
                } : dimension.Segments.Cast<DimensionSegment>().Select(s =>
                Tuple.Create((s.Origin - origin).DotProduct(axis), s.Value))
                .OrderBy(s => s.Item1).ToList();
            if (segments.Count != faces.Count - 1)
                throw new InvalidOperationException(
                    "Native segment count differs.");
            for (var i = 0; i < segments.Count; i++) {
                // For faces at U = 0, 2 and 5 this expects values 2 and 3, with centres at 1 and
                // 3.5. A segment with no value always fails.
                var expectedValue = faces[i + 1].U - faces[i].U;
                var expectedCenter = (faces[i + 1].U + faces[i].U) / 2.0;
                if (segments[i].Item2.HasValue && (!(Math.Abs(segments[i].Item2.Value -
                    expectedValue) > 0.1 / 304.8) &&
                    !(Math.Abs(segments[i].Item1 - expectedCenter) > 0.1 / 304.8)))
                    continue;
                throw new InvalidOperationException(
                    "Native dimension value or absolute location differs from the selected geometry.");
            }
        }
    }
}
