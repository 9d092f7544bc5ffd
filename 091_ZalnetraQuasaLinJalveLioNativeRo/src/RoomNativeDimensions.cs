/*
 * Creates native Revit dimensions along a room edge by trying combinations of candidate references
 * until one measures correctly. CandidateSets turns the per-group choice lists into combinations
 * with distinct keys, lowest indexes first. Create tries each combination in its own
 * SubTransaction: it creates, regenerates and validates the dimension, and keeps the first one
 * that passes. Validate compares Revit's measured segment values with lengths taken from the
 * expected positions, in either direction.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    /// <summary>
    /// Labels are in the same order as the references given to the dimension.
    /// </summary>
    internal sealed class RoomNativeDimensionResult
    {
        internal readonly Dimension Dimension;
        internal readonly List<string> ReferenceLabels;
        internal RoomNativeDimensionResult(Dimension dimension, List<string> labels)
        {
            Dimension = dimension; ReferenceLabels = labels;
        }
    }

    internal static class RoomNativeDimensions
    {
        /// <summary>
        /// Asks RoomCandidateOrder for max(512, limit*8) tuples, because sets that reuse a key are
        /// dropped and do not count toward limit. Any empty group gives no tuples. Example: with
        /// groups {k1,k2} and {k1,k3}, the first tuple pairs k1 with k1 and is skipped. The yielded
        /// sets are then k1 with k3, k2 with k1, and k2 with k3.
        /// </summary>
        internal static IEnumerable<List<ReferenceChoice>> CandidateSets(IList<List<ReferenceChoice>> groups, int limit)
        {
            if (groups == null || groups.Count == 0 || limit <= 0)
                yield break;
            var lengths = new List<int>();
            foreach (var group in groups)
                lengths.Add(group.Count);
            foreach (var indexes in RoomCandidateOrder.Enumerate(lengths, Math.Max(512, limit * 8)))
            {
                var candidate = new List<ReferenceChoice>();
                var keys = new HashSet<string>(StringComparer.Ordinal);
                bool distinct = true;
                for (int axis = 0; axis < groups.Count; ++axis)
                {
                    var choice = groups[axis][indexes[axis]];
                    candidate.Add(choice);
                    // A null key also disqualifies the whole set.
                    if (choice.Key == null || !keys.Add(choice.Key))
                        distinct = false;
                }
                if (distinct)
                {
                    yield return candidate;
                    if (--limit == 0)
                        yield break;
                }
            }
        }

        /// <summary>
        /// Passes if every segment matches its expected length within tolerance in order, or every
        /// one matches in reverse order. For example, expected [1, 2] accepts measured [2, 1]. A
        /// dimension without segments counts as one value.
        /// </summary>
        internal static void Validate(Dimension dimension, IList<double> expected, double tolerance)
        {
            if (dimension == null || !dimension.IsValidObject)
                throw new RoomUnsupportedException("Revit did not create a valid dimension.");
            if (!dimension.AreReferencesAvailable)
                throw new RoomUnsupportedException("Dimension references are unavailable in this view.");
            var actual = new List<double>();
            if (dimension.NumberOfSegments > 0)
                foreach (DimensionSegment segment in dimension.Segments)
                    actual.Add(Convert.ToDouble(segment.Value));
            else actual.Add(Convert.ToDouble(dimension.Value));
            if (actual.Count != expected.Count)
                throw new RoomUnsupportedException("Native dimension has the wrong number of segments.");
            bool forward = true, reverse = true;
            for (int index = 0; index < actual.Count; ++index)
            {
                if (Math.Abs(actual[index] - expected[index]) > tolerance)
                    forward = false;
                if (Math.Abs(actual[index] - expected[actual.Count - 1 - index]) > tolerance)
                    reverse = false;
            }
            if (!forward && !reverse)
                throw new RoomUnsupportedException("Native dimension measurement does not match the physical room boundary.");
        }

        /// <summary>
        /// The dimension line runs parallel to the edge, offset distance inward. Positions [0, 3,
        /// 5] give expected lengths [3, 2]. With fewer than two positions, expected is empty and
        /// every candidate fails the segment-count check.
        /// </summary>
        internal static RoomNativeDimensionResult Create(Document document, ViewPlan view, RoomViewFrame frame,
            DimensionType dimensionType, PhysicalRoomEdge side, IList<List<ReferenceChoice>> groups,
            IList<double> positions, double offset)
        {
            var lineStart = RoomGeometry.Add(side.Start, RoomGeometry.Mul(side.InwardNormal, offset));
            var lineEnd = RoomGeometry.Add(side.End, RoomGeometry.Mul(side.InwardNormal, offset));
            var line = Line.CreateBound(frame.Xyz(lineStart), frame.Xyz(lineEnd));
            var expected = new List<double>();
            for (int index = 0; index + 1 < positions.Count; ++index)
                expected.Add(positions[index + 1] - positions[index]);
            var failures = new List<string>();
            // At most 64 combinations are tried. Each SubTransaction needs an enclosing open
            // transaction.
            foreach (var set in CandidateSets(groups, 64))
            {
                using (var transaction = new SubTransaction(document))
                {
                    transaction.Start();
                    try
                    {
                        var references = new ReferenceArray();
                        var labels = new List<string>();
                        foreach (var choice in set)
                        {
                            references.Append(choice.Reference);
                            labels.Add(choice.Label);
                        }
                        var created = document.Create.NewDimension(view, line, references, dimensionType);
                        // Regeneration makes the segment values current before Validate reads
                        // them.
                        document.Regenerate();
                        Validate(created, expected, 0.0016404199475065617);
                        if (transaction.Commit() != TransactionStatus.Committed)
                            throw new RoomUnsupportedException("Native dimension subtransaction did not commit.");
                        return new RoomNativeDimensionResult(created, labels);
                    }
                    catch (RegenerationFailedException)
                    {
                        if (transaction.GetStatus() == TransactionStatus.Started)
                            transaction.RollBack();
                        throw;
                    }
                    catch (Exception exception)
                    {
                        if (transaction.GetStatus() == TransactionStatus.Started)
                            transaction.RollBack();
                        failures.Add(exception.Message);
                    }
                }
            }
            // Keeps the first occurrence of each message and then only the last five distinct
            // ones. failures.Count still reports every combination attempted.
            var distinct = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var failure in failures)
                if (seen.Add(failure))
                    distinct.Add(failure);
            if (distinct.Count > 5)
                distinct.RemoveRange(0, distinct.Count - 5);
            throw new RoomUnsupportedException(side.Key + ": Revit rejected native references after " +
                failures.Count + " combinations. " +
                (distinct.Count > 0 ? string.Join("; ", distinct) : "No distinct native references."));
        }
    }
}
