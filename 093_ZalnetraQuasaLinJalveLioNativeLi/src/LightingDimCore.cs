/*
 * Creates or reuses Revit dimensions in one view, tying lighting fixture centre references either
 * to nearby faces along one view axis or to each other in chains of aligned fixtures. Existing
 * first builds a map of the view's dimensions of one type, keyed by their reference set.
 * FixtureRecords projects each fixture onto the view plane and stores its right/up coordinates and
 * centre references. AxisDimension and AlignedChains then build reference sets and pass them to
 * CreateOrReuse, which adds each new dimension to that same map so later identical sets reuse it.
 * Every change runs in a SubTransaction, so callers must already have a Transaction open.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace Zalnetra.QuasaLin.JalveLioNative.LightingDim
{
    /// <summary>
    /// Outcome of dimensioning one fixture along one axis; Reason is filled only on the failure
    /// paths, and LastError can hold a relocation error even when a dimension was found.
    /// </summary>
    internal sealed class LightingAxisResult
    {
        internal string Axis, Reason, LastError, CentreReferenceType;
        internal double CentreAlignment, DistanceMm;
        internal long TargetElementId;
        internal int CandidateCount;
        internal Dimension Dimension;
        /// <summary>
        /// Stays "not-created" unless a dimension is found, then becomes "created", "existing" or
        /// "existing-relocated".
        /// </summary>
        internal string State = "not-created";
    }

    /// <summary>
    /// Outcome of one chain dimension; GroupIndex and RunIndex are 1-based positions in the lists
    /// AlignedChains walks.
    /// </summary>
    internal sealed class LightingChainResult
    {
        internal string Axis, Reason, LastError;
        internal int GroupIndex, RunIndex;
        internal Dimension Dimension;
        internal string State = "not-created";
        /// <summary>
        /// ElementIds and ReferenceTypes run parallel in chain order, while SegmentDistancesMm
        /// holds one fewer entry, one for each gap between neighbours.
        /// </summary>
        internal readonly List<long> ElementIds = new List<long>();
        internal readonly List<string> ReferenceTypes = new List<string>();
        internal readonly List<double> SegmentDistancesMm = new List<double>();
    }

    internal static class LightingDimensionsCore
    {
        /// <summary>
        /// Only dimensions of the given type count, and the first dimension seen for a key wins. A
        /// dimension whose references throw, or whose key comes back null, is skipped silently, so
        /// a broken dimension never blocks the scan.
        /// </summary>
        internal static Dictionary<string, Dimension> Existing(Document document, View view, DimensionType type)
        {
            Dictionary<string, Dimension> map = new Dictionary<string, Dimension>(StringComparer.Ordinal);
            long typeId = LightingGeometry.IdNumber(type.Id);
            foreach (Dimension dimension in new FilteredElementCollector(document, view.Id).OfClass(typeof(Dimension)))
            {
                try
                {
                    // Types are compared by numeric id rather than as ElementId objects.
                    if (LightingGeometry.IdNumber(dimension.GetTypeId()) != typeId)
                        continue;
                    List<Reference> references = new List<Reference>();
                    foreach (Reference reference in dimension.References)
                        references.Add(reference);
                    string key = LightingGeometry.CollectionKey(document, references);
                    if (key != null && !map.ContainsKey(key))
                        map.Add(key, dimension);
                }
                catch (Exception)
                {
                }
            }
            return map;
        }

        /// <summary>
        /// Builds a line along axis that covers the span from 0 to distance, padded on both ends by
        /// the larger of 150 mm and 5% of the span, and shifted by offset along perpendicular. For
        /// example, distance -10 ft gives padding max(0.492, 0.5) = 0.5, so the line runs from
        /// -10.5 to 0.5 ft along the axis.
        /// </summary>
        private static Line DimensionLine(XYZ point, XYZ axis, XYZ perpendicular, double distance, double offset)
        {
            double end = LightingGeometry.MillimetersToFeet(150.0);
            double extension = Math.Max(end, Math.Abs(distance) * 0.05);
            double start = Math.Min(0.0, distance) - extension;
            double finish = Math.Max(0.0, distance) + extension;
            XYZ origin = point.Add(perpendicular.Multiply(offset));
            return Line.CreateBound(origin.Add(axis.Multiply(start)), origin.Add(axis.Multiply(finish)));
        }

        /// <summary>
        /// Gives the curve's position across the dimension line as the dot product of its first end
        /// point with perpendicular. If GetEndPoint throws, it falls back to a Line's Origin, and
        /// it returns null for a null or non-line curve.
        /// </summary>
        private static double? PerpendicularCoordinate(Curve curve, XYZ perpendicular)
        {
            if (curve == null)
                return null;

            try
            {
                return curve.GetEndPoint(0).DotProduct(perpendicular);
            }
            catch (Exception)
            {
            }

            Line line = curve as Line;
            return line == null ? (double?)null : line.Origin.DotProduct(perpendicular);
        }

        /// <summary>
        /// Returns true only when the dimension was actually moved. It returns false both on
        /// failure (error set) and when the line is already within 0.1 mm of the target (error
        /// null), so callers must check error to tell these apart.
        /// </summary>
        private static bool Relocate(Document document, Dimension dimension, Line desired, XYZ perpendicular, out string error)
        {
            error = null;
            Curve current;
            try
            {
                current = dimension.Curve;
            }
            catch (Exception ex)
            {
                error = "Could not read the existing dimension line: " + ex.Message;
                return false;
            }

            double? existingCoordinate = PerpendicularCoordinate(current, perpendicular);
            double? desiredCoordinate = PerpendicularCoordinate(desired, perpendicular);
            if (!existingCoordinate.HasValue || !desiredCoordinate.HasValue)
            {
                error = "Could not calculate the existing dimension-line position.";
                return false;
            }
            // For example, existing 2.0 ft and desired 2.5 ft gives delta 0.5 ft, and the
            // dimension moves 0.5 ft along perpendicular.
            double delta = desiredCoordinate.Value - existingCoordinate.Value;
            if (Math.Abs(delta) <= LightingGeometry.MillimetersToFeet(0.1))
                return false;

            // The SubTransaction lets a failed move roll back alone, leaving the caller's other
            // changes in the enclosing transaction intact.
            using (SubTransaction subTransaction = new SubTransaction(document))
            {
                try
                {
                    subTransaction.Start();
                    ElementTransformUtils.MoveElement(document, dimension.Id, perpendicular.Multiply(delta));
                    // Regenerating before the commit makes a move that Revit cannot resolve fail
                    // inside this try, not later.
                    document.Regenerate();
                    if (subTransaction.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit did not commit the dimension-line relocation.");
                    return true;
                }
                catch (Exception ex)
                {
                    // Rolls back only while the SubTransaction is still open; a failed Start or a
                    // Commit that already ended it needs no rollback.
                    if (subTransaction.GetStatus() == TransactionStatus.Started)
                        subTransaction.RollBack();
                    error = ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// A reference set whose key is already in the map reuses that dimension and only shifts
        /// its line. In that case the dimension is returned even if the relocation failed, so a
        /// non-null result can come with a non-null error.
        /// </summary>
        private static Dimension CreateOrReuse(Document document, View view, Line line, XYZ perpendicular, IList<Reference> references, DimensionType type, Dictionary<string, Dimension> existing, out string state, out string error)
        {
            state = null;
            error = null;
            string key = LightingGeometry.CollectionKey(document, references);
            Dimension existingDimension;
            // A null key never matches, so such reference sets always get a new dimension and are
            // never recorded.
            if (key != null && existing.TryGetValue(key, out existingDimension))
            {
                bool moved = Relocate(document, existingDimension, line, perpendicular, out error);
                state = moved ? "existing-relocated" : "existing";
                return existingDimension;
            }

            using (SubTransaction subTransaction = new SubTransaction(document))
            {
                try
                {
                    subTransaction.Start();
                    ReferenceArray array = new ReferenceArray();
                    foreach (Reference reference in references)
                        array.Append(reference);
                    Dimension dimension = document.Create.NewDimension(view, line, array, type);
                    if (dimension == null)
                        throw new InvalidOperationException("Revit returned no dimension.");
                    document.Regenerate();
                    if (subTransaction.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit did not commit the dimension.");
                    // Recording the new dimension in the shared map means later calls with the
                    // same references, from either axis or chain dimensioning, reuse it instead of
                    // creating a duplicate.
                    if (key != null)
                        existing[key] = dimension;
                    state = "created";
                    return dimension;
                }
                catch (Exception ex)
                {
                    if (subTransaction.GetStatus() == TransactionStatus.Started)
                        subTransaction.RollBack();
                    error = ex.Message;
                    return null;
                }
            }
        }

        /// <summary>
        /// Tries the candidate faces in the order Candidates returns them, and for each face tries
        /// every centre reference in turn; the first pair Revit accepts (new or reused) ends the
        /// search. DistanceMm is |SignedDistance| converted and rounded to 0.1 mm, so 1.0 ft gives
        /// 304.8.
        /// </summary>
        internal static LightingAxisResult AxisDimension(Document document, View view, string axisLabel, IEnumerable<LightingFaceRecord> faces, LightingFixtureRecord fixture, XYZ axis, XYZ perpendicular, bool perpendicularAlongUp, LightingCentreReference centreRefs, DimensionType type, double lineOffset, Dictionary<string, Dimension> existing)
        {
            LightingAxisResult result = new LightingAxisResult
            {
                Axis = axisLabel,
                CentreReferenceType = centreRefs.Type,
                CentreAlignment = centreRefs.Alignment
            };

            // With no centre reference on the fixture there is nothing to pair, so the Reason
            // supplied by the centre-reference lookup is passed on when it has one.
            if (centreRefs.References.Count == 0)
            {
                result.Reason = centreRefs.Reason == null ? "No compatible family centre reference." : centreRefs.Reason;
                return result;
            }

            List<LightingFaceCandidate> candidates = LightingGeometry.Candidates(faces, fixture.Centre, axis, perpendicular, perpendicularAlongUp);
            result.CandidateCount = candidates.Count;
            if (candidates.Count == 0)
            {
                result.Reason = "No target outer face is aligned with this view axis and overlaps the element centre in the other direction.";
                return result;
            }

            foreach (LightingFaceCandidate candidate in candidates)
            {
                // The line depends only on the candidate face, so every centre reference tried
                // against that face shares it.
                Line line = DimensionLine(fixture.PointOnPlane, axis, perpendicular, candidate.SignedDistance, lineOffset);
                foreach (Reference target in centreRefs.References)
                {
                    string state;
                    string error;
                    Dimension dimension = CreateOrReuse(document, view, line, perpendicular, new Reference[] { target, candidate.Face.Reference }, type, existing, out state, out error);
                    if (dimension != null)
                    {
                        result.Dimension = dimension;
                        result.State = state;
                        result.LastError = error;
                        result.TargetElementId = candidate.Face.ElementId;
                        result.DistanceMm = Math.Round(LightingGeometry.FeetToMillimeters(Math.Abs(candidate.SignedDistance)), 1);
                        return result;
                    }
                    // Keeps the most recent failure message, so a later error replaces an earlier
                    // one.
                    if (error != null)
                        result.LastError = error;
                }
            }

            result.Reason = "Revit rejected all geometrically compatible face pairs.";
            return result;
        }

        /// <summary>
        /// Fixtures whose centre cannot be found are left out. The centre is projected onto the
        /// plane through view.Origin along the view direction, and RightCoordinate and UpCoordinate
        /// are its dot products with the normalized view directions, measured in feet. Horizontal
        /// references are looked up against the right direction and Vertical ones against the up
        /// direction.
        /// </summary>
        internal static List<LightingFixtureRecord> FixtureRecords(Document document, View view, IEnumerable<Element> fixtures)
        {
            List<LightingFixtureRecord> records = new List<LightingFixtureRecord>();
            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();
            XYZ normal = view.ViewDirection.Normalize();

            foreach (Element fixture in fixtures)
            {
                XYZ centre = LightingGeometry.CentreOf(fixture, view);
                if (centre == null)
                    continue;
                XYZ point = LightingGeometry.ProjectPoint(centre, view.Origin, normal);
                records.Add(new LightingFixtureRecord
                {
                    Element = fixture,
                    Id = LightingGeometry.IdNumber(fixture.Id),
                    Centre = centre,
                    PointOnPlane = point,
                    RightCoordinate = point.DotProduct(right),
                    UpCoordinate = point.DotProduct(up),
                    Horizontal = LightingGeometry.CentreReferences(document, fixture, right, normal),
                    Vertical = LightingGeometry.CentreReferences(document, fixture, up, normal)
                });
            }
            return records;
        }

        /// <summary>
        /// Selects the right coordinate when right is true, else the up coordinate; the sort and
        /// grouping code relies on this switch.
        /// </summary>
        private static double Coordinate(LightingFixtureRecord record, bool right)
        {
            return right ? record.RightCoordinate : record.UpCoordinate;
        }

        /// <summary>
        /// Sorts by the alignment coordinate, then by the other coordinate, then by Id, so equal
        /// inputs always give the same order. A new group starts when a fixture lies more than
        /// tolerance beyond the group's first fixture, not its previous one, so slow drift cannot
        /// stretch a group. For example, tolerance 0.1 with coordinates 0, 0.05, 0.12, 0.2 gives
        /// {0, 0.05} and {0.12, 0.2}.
        /// </summary>
        internal static List<List<LightingFixtureRecord>> AlignedGroups(IEnumerable<LightingFixtureRecord> records, bool alignOnRight, double tolerance)
        {
            List<LightingFixtureRecord> ordered = new List<LightingFixtureRecord>(records);
            ordered.Sort(delegate(LightingFixtureRecord a, LightingFixtureRecord b)
            {
                int result = Coordinate(a, alignOnRight).CompareTo(Coordinate(b, alignOnRight));
                if (result != 0)
                    return result;
                result = Coordinate(a, !alignOnRight).CompareTo(Coordinate(b, !alignOnRight));
                return result != 0 ? result : a.Id.CompareTo(b.Id);
            });

            List<List<LightingFixtureRecord>> groups = new List<List<LightingFixtureRecord>>();
            List<LightingFixtureRecord> current = new List<LightingFixtureRecord>();
            // This starting value is never read, because the first record always overwrites it.
            double currentCoordinate = 0.0;
            foreach (LightingFixtureRecord record in ordered)
            {
                double coordinate = Coordinate(record, alignOnRight);
                if (current.Count == 0)
                    currentCoordinate = coordinate;
                else if (coordinate - currentCoordinate > tolerance)
                {
                    // A group with a single fixture has nothing to chain to and is dropped.
                    if (current.Count >= 2)
                        groups.Add(OrderGroup(current, alignOnRight));
                    current = new List<LightingFixtureRecord>();
                    currentCoordinate = coordinate;
                }
                current.Add(record);
            }
            if (current.Count >= 2)
                groups.Add(OrderGroup(current, alignOnRight));
            return groups;
        }

        /// <summary>
        /// Sorts the list in place along the other coordinate, with Id breaking ties, and returns
        /// the same list.
        /// </summary>
        private static List<LightingFixtureRecord> OrderGroup(List<LightingFixtureRecord> group, bool alignOnRight)
        {
            group.Sort(delegate(LightingFixtureRecord a, LightingFixtureRecord b)
            {
                int result = Coordinate(a, !alignOnRight).CompareTo(Coordinate(b, !alignOnRight));
                return result != 0 ? result : a.Id.CompareTo(b.Id);
            });
            return group;
        }

        /// <summary>
        /// Walks a group already ordered along the chain axis and cuts it wherever a fixture lacks
        /// references for that axis, or sits within 1 mm of the previous fixture. The cutting
        /// fixture is discarded and does not start the next run, and only runs of two or more are
        /// kept. For example, A at 0, B at 1.0, C within 1 mm of B and D at 2.0 give one run [A,
        /// B], and D alone is dropped.
        /// </summary>
        internal static List<List<LightingFixtureRecord>> ValidRuns(IEnumerable<LightingFixtureRecord> group, bool horizontal)
        {
            List<List<LightingFixtureRecord>> runs = new List<List<LightingFixtureRecord>>();
            List<LightingFixtureRecord> current = new List<LightingFixtureRecord>();
            foreach (LightingFixtureRecord record in group)
            {
                LightingCentreReference option = horizontal ? record.Horizontal : record.Vertical;
                if (option.References.Count == 0)
                {
                    if (current.Count >= 2)
                        runs.Add(current);
                    current = new List<LightingFixtureRecord>();
                }
                else if (current.Count > 0)
                {
                    double previous = Coordinate(current[current.Count - 1], horizontal);
                    double coordinate = Coordinate(record, horizontal);
                    if (Math.Abs(coordinate - previous) <= LightingGeometry.MillimetersToFeet(1.0))
                    {
                        if (current.Count >= 2)
                            runs.Add(current);
                        current = new List<LightingFixtureRecord>();
                    }
                    else
                        current.Add(record);
                }
                else
                    current.Add(record);
            }
            if (current.Count >= 2)
                runs.Add(current);
            return runs;
        }

        /// <summary>
        /// Caps how many reference sets one chain may try, because the number of combinations
        /// multiplies with each fixture that has several centre references.
        /// </summary>
        private const int MaxReferenceCombinations = 128;

        /// <summary>
        /// Expands the per-fixture choices into full reference sets, varying the last fixture
        /// fastest: sizes 2 and 3 give [a1,b1], [a1,b2], [a1,b3], [a2,b1] and so on. Each stage
        /// stops at 128, so the sets kept favour earlier choices. An empty choice list yields no
        /// sets and stops the expansion.
        /// </summary>
        private static IEnumerable<List<Reference>> Combinations(IList<List<Reference>> options)
        {
            List<List<Reference>> result = new List<List<Reference>> { new List<Reference>() };
            foreach (List<Reference> choices in options)
            {
                List<List<Reference>> expanded = new List<List<Reference>>();
                foreach (List<Reference> prefix in result)
                {
                    foreach (Reference choice in choices)
                    {
                        List<Reference> combination = new List<Reference>(prefix) { choice };
                        expanded.Add(combination);
                        if (expanded.Count >= MaxReferenceCombinations)
                            break;
                    }
                    if (expanded.Count >= MaxReferenceCombinations)
                        break;
                }
                result = expanded;
                if (result.Count == 0)
                    break;
            }
            return result;
        }

        /// <summary>
        /// A horizontal chain measures along the right direction between fixtures that share an up
        /// coordinate within tolerance, and the line is offset along the up direction; a vertical
        /// chain swaps the two directions. One result is added per run, whether or not a dimension
        /// was made.
        /// </summary>
        internal static List<LightingChainResult> AlignedChains(Document document, View view, IEnumerable<LightingFixtureRecord> fixtures, bool horizontal, double tolerance, double lineOffset, DimensionType type, Dictionary<string, Dimension> existing)
        {
            List<LightingChainResult> results = new List<LightingChainResult>();
            XYZ axis = horizontal ? view.RightDirection.Normalize() : view.UpDirection.Normalize();
            XYZ pointAxis = horizontal ? view.UpDirection.Normalize() : view.RightDirection.Normalize();
            // Passing !horizontal groups fixtures by the coordinate across the chain, so
            // OrderGroup sorts each group along the chain axis, which ValidRuns depends on.
            List<List<LightingFixtureRecord>> groups = AlignedGroups(fixtures, !horizontal, tolerance);

            for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
            {
                List<List<LightingFixtureRecord>> runs = ValidRuns(groups[groupIndex], horizontal);
                for (int runIndex = 0; runIndex < runs.Count; runIndex++)
                {
                    List<LightingFixtureRecord> run = runs[runIndex];
                    LightingChainResult result = new LightingChainResult
                    {
                        Axis = horizontal ? "horizontal" : "vertical",
                        GroupIndex = groupIndex + 1,
                        RunIndex = runIndex + 1
                    };

                    List<List<Reference>> options = new List<List<Reference>>();
                    foreach (LightingFixtureRecord fixture in run)
                    {
                        result.ElementIds.Add(fixture.Id);
                        LightingCentreReference choice = horizontal ? fixture.Horizontal : fixture.Vertical;
                        result.ReferenceTypes.Add(choice.Type);
                        options.Add(choice.References);
                    }
                    // Each gap is rounded to 0.1 mm; for example, coordinates 0 and 3.0 ft give
                    // 914.4.
                    for (int index = 1; index < run.Count; index++)
                        result.SegmentDistancesMm.Add(Math.Round(LightingGeometry.FeetToMillimeters(Math.Abs(Coordinate(run[index], horizontal) - Coordinate(run[index - 1], horizontal))), 1));

                    // The run is sorted ascending along the chain axis, so this span is never
                    // negative and DimensionLine starts at the first fixture.
                    double distance = Coordinate(run[run.Count - 1], horizontal) - Coordinate(run[0], horizontal);
                    // The line sits at the mean cross-axis coordinate of the run's fixtures, so
                    // coordinates 1.0, 1.02 and 0.98 place it at 1.0.
                    double sharedPoint = 0.0;
                    foreach (LightingFixtureRecord fixture in run)
                        sharedPoint += Coordinate(fixture, !horizontal);
                    sharedPoint = sharedPoint / run.Count;
                    XYZ anchor = run[0].PointOnPlane;
                    // Moves the first fixture's projected point only across the chain, keeping its
                    // position along the axis so that the line's zero point is that fixture.
                    XYZ point = anchor.Add(pointAxis.Multiply(sharedPoint - anchor.DotProduct(pointAxis)));
                    Line line = DimensionLine(point, axis, pointAxis, distance, lineOffset);

                    // Sets are tried in combination order and the first accepted or reused
                    // dimension ends the search; sets with a null key are skipped without a
                    // creation attempt.
                    foreach (List<Reference> references in Combinations(options))
                    {
                        string key = LightingGeometry.CollectionKey(document, references);
                        if (key == null)
                            continue;
                        string state;
                        string error;
                        Dimension dimension = CreateOrReuse(document, view, line, pointAxis, references, type, existing, out state, out error);
                        if (dimension != null)
                        {
                            result.Dimension = dimension;
                            result.State = state;
                            result.LastError = error;
                            break;
                        }
                        result.LastError = error;
                    }
                    // A reused dimension counts as success, so Reason is set only when every set
                    // was skipped or rejected.
                    if (result.Dimension == null)
                        result.Reason = "Revit rejected the aligned centre-reference chain.";
                    results.Add(result);
                }
            }
            return results;
        }
    }

    /// <summary>
    /// Per-chain details holding both a Revit ElementId and a numeric dimension id. The readonly
    /// ReplacedIds list can be filled but never swapped for a new list.
    /// </summary>
    internal sealed class LightingMergeDetail
    {
        internal string Axis, State;
        internal ElementId ElementId;
        internal long DimensionId;
        internal int ReferenceCount;
        internal int SegmentCount;
        internal readonly List<long> ReplacedIds = new List<long>();
    }

    /// <summary>
    /// The readonly lists here are meant to be added to in place and cannot be replaced;
    /// RemovedCount is a plain counter.
    /// </summary>
    internal sealed class LightingMergeResult
    {
        internal int RemovedCount;
        internal readonly List<Dimension> Dimensions = new List<Dimension>();
        internal readonly List<LightingMergeDetail> Chains = new List<LightingMergeDetail>();
        internal readonly List<string> Warnings = new List<string>();
    }
}
