/*
 * Merges dimensions that lie on one line of the view and touch or overlap into one continuous
 * dimension, separately along the view's right and up directions. References become coordinates on
 * the axis, taken from fixture centres or planar faces given by the caller, so pieces can be
 * grouped by line and span and their references united. Each group is rebuilt in its own
 * SubTransaction, reusing a chain stored under the same reference-set key or creating one, then
 * deleting the pieces. Snapshot taken before and FinalCounts taken after classify the result as
 * created, existing or moved.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.DB;

namespace Zalnetra.QuasaLin.JalveLioNative.LightingDim
{
// Dimensions within 0.1 mm of the same line are neighbours; a gap between
// them ends a chain, so separate runs are never merged into one.
internal static class LightingMerge
{
    /// <summary>
    /// Each tolerance is converted from millimetres to feet when read, so the comparisons below run
    /// in feet. The 0.1 mm value decides same line and same coordinate, 1 mm is the least gap
    /// between united references, and 150 mm is the least overhang of a chain line.
    /// </summary>
    private static double LineTolerance { get { return LightingGeometry.MillimetersToFeet(0.1); } }
    private static double MinSeparation { get { return LightingGeometry.MillimetersToFeet(1.0); } }
    private static double Margin { get { return LightingGeometry.MillimetersToFeet(150.0); } }
    private static bool Live(Element element) { return element != null && element.IsValidObject; }

    /// <summary>
    /// Unbound curves throw on GetEndPoint, so the origin is used instead; for anything but a Line
    /// the cast then throws to the caller.
    /// </summary>
    private static XYZ LinePoint(Curve curve)
    {
        try { return curve.GetEndPoint(0); }
        catch (Exception) { return ((Line)curve).Origin; }
    }

    private static XYZ LineDirection(Curve curve)
    {
        Line line = curve as Line;
        if (line != null) return line.Direction.Normalize();
        return curve.GetEndPoint(1).Subtract(curve.GetEndPoint(0)).Normalize();
    }

    /// <summary>
    /// Keys each dimension's line point and unit direction by id number, for FinalCounts to compare
    /// later. A dimension whose curve cannot be read is left out.
    /// </summary>
    internal static Dictionary<long, Tuple<XYZ, XYZ>> Snapshot(IEnumerable<Dimension> dimensions)
    {
        Dictionary<long, Tuple<XYZ, XYZ>> result = new Dictionary<long, Tuple<XYZ, XYZ>>();
        foreach (Dimension dimension in dimensions)
        {
            try
            {
                Curve curve = dimension.Curve;
                result[LightingGeometry.IdNumber(dimension.Id)] = Tuple.Create(LinePoint(curve), LineDirection(curve));
            }
            catch (Exception) { }
        }
        return result;
    }

    /// <summary>
    /// An id missing from the snapshot counts as created, and any other dimension counts as
    /// existing unless its line moved sideways. All three keys are present even when zero.
    /// </summary>
    internal static Dictionary<string, int> FinalCounts(IEnumerable<Dimension> dimensions, Dictionary<long, Tuple<XYZ, XYZ>> before)
    {
        Dictionary<string, int> result = new Dictionary<string, int> { { "created", 0 }, { "existing", 0 }, { "existing-relocated", 0 } };
        foreach (Dimension dimension in dimensions)
        {
            Tuple<XYZ, XYZ> snapshot;
            if (!before.TryGetValue(LightingGeometry.IdNumber(dimension.Id), out snapshot)) { result["created"]++; continue; }
            bool relocated = false;
            try
            {
                XYZ delta = LinePoint(dimension.Curve).Subtract(snapshot.Item1);
                // The component of the shift along the old direction is removed, so sliding along
                // its own line is not a relocation. Example: old direction (1,0,0) and shift (5,
                // 0.01, 0) ft leave 0.01 ft, about 3 mm, which is above 0.1 mm. An unreadable
                // curve counts as existing.
                relocated = delta.Subtract(snapshot.Item2.Multiply(delta.DotProduct(snapshot.Item2))).GetLength() > LineTolerance;
            }
            catch (Exception) { }
            result[relocated ? "existing-relocated" : "existing"]++;
        }
        return result;
    }

    /// <summary>
    /// A fixture reference sets Point to the fixture centre; a face reference leaves Point null and
    /// sets Origin and Normal.
    /// </summary>
    private sealed class RefSource { internal XYZ Point; internal XYZ Origin, Normal; }
    private sealed class MeasuredReference { internal double Coordinate; internal string Key; internal Reference Reference; }

    /// <summary>
    /// Describes a dimension along the current axis: its line point's offset across the axis and
    /// along the view direction, its references in sorted order, and the lowest and highest
    /// reference coordinates.
    /// </summary>
    private sealed class DimensionRecord
    {
        internal Dimension Dimension;
        internal ElementId ElementId;
        internal long Id;
        internal XYZ Point;
        internal double Perpendicular;
        internal double Depth;
        internal double Start;
        internal double End;
        internal readonly List<MeasuredReference> References = new List<MeasuredReference>();
    }

    /// <summary>
    /// Faces are added after the fixtures, so a face overwrites a fixture entry with the same key;
    /// references with no key are skipped.
    /// </summary>
    private static Dictionary<string, RefSource> Sources(Document document, IEnumerable<LightingFixtureRecord> fixtures, IEnumerable<LightingFaceRecord> faces, bool horizontal)
    {
        Dictionary<string, RefSource> result = new Dictionary<string, RefSource>(StringComparer.Ordinal);
        foreach (LightingFixtureRecord fixture in fixtures)
            foreach (Reference reference in (horizontal ? fixture.Horizontal : fixture.Vertical).References)
            {
                string key = LightingGeometry.ReferenceKey(document, reference);
                if (key != null) result[key] = new RefSource { Point = fixture.Centre };
            }
        foreach (LightingFaceRecord face in faces)
        {
            string key = LightingGeometry.ReferenceKey(document, face.Reference);
            if (key != null) result[key] = new RefSource { Origin = face.Origin, Normal = face.Normal };
        }
        return result;
    }

    /// <summary>
    /// A fixture centre is projected straight onto the axis. A face is cut by the line through
    /// point along axis, where n·(point + t·axis − origin) = 0 gives t = n·(origin −
    /// point)/(n·axis). Example: axis X, point x = 2, face at x = 5 with normal (−1,0,0) gives t =
    /// −3/−1 = 3, so the coordinate is 5. Faces tilted from the axis throw before the division.
    /// </summary>
    private static double Coordinate(RefSource source, XYZ point, XYZ axis)
    {
        if (source.Point != null) return source.Point.DotProduct(axis);
        double denominator = source.Normal.DotProduct(axis);
        if (Math.Abs(denominator) < 0.9999) throw new InvalidOperationException("A face is not parallel to the dimension reference planes.");
        return point.DotProduct(axis) + source.Normal.DotProduct(source.Origin.Subtract(point)) / denominator;
    }

    /// <summary>
    /// Returns null, leaving the dimension out of merging, when it is invalid or not a Line along
    /// the axis. It also returns null for a reference that has no key, repeats, or has no source,
    /// for a non-finite coordinate, for fewer than two references, or for any exception.
    /// </summary>
    private static DimensionRecord Record(Document document, Dimension dimension, Dictionary<string, RefSource> sources, XYZ axis, XYZ perpendicular, XYZ normal)
    {
        if (!Live(dimension)) return null;
        try
        {
            Curve curve = dimension.Curve;
            if (!(curve is Line) || Math.Abs(LineDirection(curve).DotProduct(axis)) < 0.99999999) return null;
            XYZ point = LinePoint(curve);
            DimensionRecord record = new DimensionRecord { Dimension = dimension, ElementId = dimension.Id, Id = LightingGeometry.IdNumber(dimension.Id), Point = point, Perpendicular = point.DotProduct(perpendicular), Depth = point.DotProduct(normal) };
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (Reference reference in dimension.References)
            {
                string key = LightingGeometry.ReferenceKey(document, reference); RefSource source;
                if (key == null || !keys.Add(key) || !sources.TryGetValue(key, out source)) return null;
                double value = Coordinate(source, point, axis); if (double.IsNaN(value) || double.IsInfinity(value)) return null;
                record.References.Add(new MeasuredReference { Coordinate = value, Key = key, Reference = reference });
            }
            if (record.References.Count < 2) return null;
            // After sorting, Start is the lowest and End the highest coordinate, whatever order
            // Revit lists the references in.
            record.References.Sort(CompareReferences);
            record.Start = record.References[0].Coordinate; record.End = record.References[record.References.Count - 1].Coordinate;
            return record;
        }
        catch (Exception) { return null; }
    }

    private static int CompareReferences(MeasuredReference a, MeasuredReference b)
    {
        int result = a.Coordinate.CompareTo(b.Coordinate);
        return (result == 0) ? StringComparer.Ordinal.Compare(a.Key, b.Key) : result;
    }

    private sealed class LineBucket
    {
        internal double PerpendicularMinimum;
        internal double DepthMinimum;
        internal double DepthMaximum;
        internal readonly List<DimensionRecord> Records = new List<DimensionRecord>();
    }

    /// <summary>
    /// Sorts by offset, depth, start and id; each record then joins the newest bucket whose first
    /// offset is within 0.1 mm and whose depth range, with the record added, stays within 0.1 mm,
    /// or else opens a new bucket. Anchoring to the first offset stops small steps from chaining
    /// far-apart lines. Each bucket is then cut into runs of touching or overlapping spans, and
    /// only runs of two or more are returned.
    /// </summary>
    private static List<List<DimensionRecord>> ContinuousGroups(List<DimensionRecord> records)
    {
        records.Sort(delegate(DimensionRecord a, DimensionRecord b) { int c = a.Perpendicular.CompareTo(b.Perpendicular); if (c != 0) return c; c = a.Depth.CompareTo(b.Depth); if (c != 0) return c; c = a.Start.CompareTo(b.Start); return c == 0 ? a.Id.CompareTo(b.Id) : c; });
        List<LineBucket> buckets = new List<LineBucket>();
        foreach (DimensionRecord record in records)
        {
            LineBucket target = null;
            for (int index = buckets.Count - 1; index >= 0; index--)
            {
                LineBucket bucket = buckets[index];
                if (record.Perpendicular - bucket.PerpendicularMinimum > LineTolerance) continue;
                if (Math.Max(bucket.DepthMaximum, record.Depth) - Math.Min(bucket.DepthMinimum, record.Depth) <= LineTolerance) { target = bucket; break; }
            }
            if (target == null) { target = new LineBucket { PerpendicularMinimum = record.Perpendicular, DepthMinimum = record.Depth, DepthMaximum = record.Depth }; buckets.Add(target); }
            target.Records.Add(record); target.DepthMinimum = Math.Min(target.DepthMinimum, record.Depth); target.DepthMaximum = Math.Max(target.DepthMaximum, record.Depth);
        }
        List<List<DimensionRecord>> result = new List<List<DimensionRecord>>();
        foreach (LineBucket bucket in buckets)
        {
            bucket.Records.Sort(delegate(DimensionRecord a, DimensionRecord b) { int c = a.Start.CompareTo(b.Start); if (c != 0) return c; c = a.End.CompareTo(b.End); return c == 0 ? a.Id.CompareTo(b.Id) : c; });
            List<DimensionRecord> current = new List<DimensionRecord>(); double end = 0;
            foreach (DimensionRecord record in bucket.Records)
            {
                // A run ends when the next start is more than 0.1 mm past the furthest end so far.
                // Example: spans [0,10], [10,20] and [25,30] group the first two, since end
                // becomes 20; the third starts a run alone and is dropped.
                if (current.Count > 0 && record.Start > end + LineTolerance) { if (current.Count > 1) result.Add(current); current = new List<DimensionRecord>(); }
                current.Add(record); end = (current.Count == 1) ? record.End : Math.Max(end, record.End);
            }
            if (current.Count > 1) result.Add(current);
        }
        return result;
    }

    /// <summary>
    /// Reads a public property by name through reflection. A missing property or a failed read
    /// gives null, which callers treat as not set.
    /// </summary>
    private static object Optional(object target, string name)
    {
        try { PropertyInfo property = target.GetType().GetProperty(name); return property == null ? null : property.GetValue(target, null); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Returns why a dimension must stay as it is, or null if it may be moved or replaced. A
    /// dimension is protected when it is pinned, grouped, locked or equality-constrained, has text
    /// on itself or a segment, or has a locked segment. Failing to read the group or the segments
    /// also protects it.
    /// </summary>
    private static string ProtectedReason(Dimension dimension)
    {
        if (dimension.Pinned) return "A dimension is pinned.";
        try { if (LightingGeometry.IdNumber(dimension.GroupId) >= 0) return "A dimension belongs to a group."; }
        catch (Exception) { return "Could not check the dimension group membership."; }
        foreach (string name in new[] { "IsLocked", "AreSegmentsEqual" }) if (Optional(dimension, name) is bool && (bool)Optional(dimension, name)) return "A dimension has a lock or equality constraint.";
        List<object> items = new List<object>(); items.Add(dimension);
        try { foreach (DimensionSegment segment in dimension.Segments) items.Add(segment); }
        catch (Exception) { return "Could not check dimension segment annotations."; }
        foreach (object item in items)
        {
            foreach (string name in new[] { "ValueOverride", "Above", "Below", "Prefix", "Suffix" }) { object value = Optional(item, name); if (value is string && !string.IsNullOrEmpty((string)value)) return "A dimension has custom text; it was preserved."; }
            if (Optional(item, "IsLocked") is bool && (bool)Optional(item, "IsLocked")) return "A dimension segment is locked.";
        }
        return null;
    }

    /// <summary>
    /// Unites the pieces' references by key into one sorted list. A repeated key must agree within
    /// 0.1 mm, and the later copy is kept. Example: pieces spanning 0–10 and 10–20 ft that share
    /// the reference at 10 give 0, 10 and 20. Fewer than two references, or neighbours 1 mm or less
    /// apart, throw, and the group then stays unmerged.
    /// </summary>
    private static List<MeasuredReference> CombinedReferences(IEnumerable<DimensionRecord> group)
    {
        Dictionary<string, MeasuredReference> references = new Dictionary<string, MeasuredReference>(StringComparer.Ordinal);
        foreach (DimensionRecord record in group)
            foreach (MeasuredReference reference in record.References) { MeasuredReference old; if (references.TryGetValue(reference.Key, out old) && Math.Abs(old.Coordinate - reference.Coordinate) > LineTolerance) throw new InvalidOperationException("One reference has inconsistent coordinates; pieces were preserved."); references[reference.Key] = reference; }
        List<MeasuredReference> result = new List<MeasuredReference>(references.Values); result.Sort(CompareReferences);
        if (result.Count < 2) throw new InvalidOperationException("Fewer than two distinct references.");
        for (int index = 1; index < result.Count; index++) if (result[index].Coordinate - result[index - 1].Coordinate <= MinSeparation) throw new InvalidOperationException("Distinct references are coincident or less than 1 mm apart; pieces were preserved.");
        return result;
    }

    /// <summary>
    /// Checks the chain after regeneration: it must be valid, its reference count must match, and
    /// every expected key must be present. With three or more references, it needs one segment per
    /// gap, each finite and above 1e-9; with two, its single value must be above 1e-9. Any mismatch
    /// throws, which rolls back the SubTransaction.
    /// </summary>
    private static void ValidateChain(Document document, Dimension dimension, List<MeasuredReference> expected)
    {
        if (!Live(dimension)) throw new InvalidOperationException("Revit did not return a valid continuous dimension.");
        HashSet<string> references = new HashSet<string>(StringComparer.Ordinal); int count = 0;
        foreach (Reference reference in dimension.References) { references.Add(LightingGeometry.ReferenceKey(document, reference)); count++; }
        if (count != expected.Count) throw new InvalidOperationException("Revit changed the reference set; the merge was rolled back.");
        foreach (MeasuredReference reference in expected) if (!references.Contains(reference.Key)) throw new InvalidOperationException("Revit changed the reference set; the merge was rolled back.");
        if (expected.Count > 2)
        {
            if (dimension.NumberOfSegments != expected.Count - 1) throw new InvalidOperationException("Revit did not create every requested dimension segment.");
            foreach (DimensionSegment segment in dimension.Segments)
                if (!segment.Value.HasValue || double.IsNaN(segment.Value.Value) || double.IsInfinity(segment.Value.Value) || segment.Value.Value <= 1e-9) throw new InvalidOperationException("Revit returned an empty or zero-length chain segment.");
        }
        else if (!dimension.Value.HasValue || dimension.Value.Value <= 1e-9) throw new InvalidOperationException("Revit returned an empty dimension.");
    }

    /// <summary>
    /// Protection and reference checks run before anything changes, so their failures leave the
    /// model untouched. Inside the SubTransaction the chain is created or moved, then validated,
    /// then the other pieces are deleted, and it is validated again before the commit. Any
    /// exception rolls back and is rethrown to Merge.
    /// </summary>
    private static LightingMergeDetail MergeGroup(Document document, View view, List<DimensionRecord> group, XYZ axis, XYZ perpendicular, XYZ normal, DimensionType type, Dictionary<string, Dimension> existing)
    {
        foreach (DimensionRecord record in group) { string protectedReason = ProtectedReason(record.Dimension); if (protectedReason != null) throw new InvalidOperationException(protectedReason); }
        List<MeasuredReference> references = CombinedReferences(group);
        List<Reference> selectedReferences = new List<Reference>(); foreach (MeasuredReference reference in references) selectedReferences.Add(reference.Reference);
        string key = LightingGeometry.CollectionKey(document, selectedReferences);
        XYZ seed = group[0].Point;
        double first = references[0].Coordinate, last = references[references.Count - 1].Coordinate;
        // The line runs along the axis through the seed, from first − margin to last + margin. The
        // margin is 150 mm or 5% of the span, whichever is larger: a 10 ft span gives max(0.49,
        // 0.5) = 0.5 ft. Subtracting seedCoordinate turns these coordinates into offsets from the
        // seed.
        double margin = Math.Max(Margin, (last - first) * 0.05), seedCoordinate = seed.DotProduct(axis);
        Line chainLine = Line.CreateBound(seed.Add(axis.Multiply(first - margin - seedCoordinate)), seed.Add(axis.Multiply(last + margin - seedCoordinate)));
        // A chain stored under the same reference-set key is reused if it is valid; it must lie on
        // this axis, at the seed's depth, and be unprotected.
        Dimension chain; if (!existing.TryGetValue(key, out chain) || !Live(chain)) chain = null;
        if (chain != null)
        {
            if (Math.Abs(LineDirection(chain.Curve).DotProduct(axis)) < 0.99999999) throw new InvalidOperationException("An existing reference match is on another dimension axis.");
            if (Math.Abs(LinePoint(chain.Curve).Subtract(seed).DotProduct(normal)) > LineTolerance) throw new InvalidOperationException("An existing reference match is on another view plane.");
            string protectedReason = ProtectedReason(chain); if (protectedReason != null) throw new InvalidOperationException(protectedReason);
        }
        using (SubTransaction transaction = new SubTransaction(document))
        {
            try
            {
                transaction.Start(); string state = "existing";
                if (chain == null)
                {
                    ReferenceArray points = new ReferenceArray(); foreach (Reference reference in selectedReferences) points.Append(reference);
                    chain = document.Create.NewDimension(view, chainLine, points, type); state = "created";
                }
                else
                {
                    // An existing chain is moved only across the axis, onto the seed's line, and
                    // only when more than 0.1 mm off.
                    double delta = seed.Subtract(LinePoint(chain.Curve)).DotProduct(perpendicular);
                    if (Math.Abs(delta) > LineTolerance) { ElementTransformUtils.MoveElement(document, chain.Id, perpendicular.Multiply(delta)); state = "existing-relocated"; }
                }
                document.Regenerate(); ValidateChain(document, chain, references);
                long chainId = LightingGeometry.IdNumber(chain.Id);
                List<DimensionRecord> redundant = new List<DimensionRecord>(); HashSet<long> allowed = new HashSet<long>();
                // A reused chain that is itself one of the pieces is kept; only the other pieces'
                // ids may be deleted.
                foreach (DimensionRecord record in group) if (record.Id != chainId) { redundant.Add(record); allowed.Add(record.Id); }
                LightingMergeDetail detail = new LightingMergeDetail { DimensionId = chainId, ElementId = chain.Id, ReferenceCount = references.Count, SegmentCount = references.Count - 1, State = state };
                foreach (DimensionRecord record in redundant)
                {
                    Element element = document.GetElement(record.ElementId); if (element == null) continue;
                    // Delete returns every element it removed, dependents included; an id outside
                    // the group aborts the merge.
                    foreach (ElementId deleted in document.Delete(element.Id)) { long id = LightingGeometry.IdNumber(deleted); if (!allowed.Contains(id)) throw new InvalidOperationException("Deleting a piece would affect another element; the merge was rolled back."); if (!detail.ReplacedIds.Contains(id)) detail.ReplacedIds.Add(id); }
                }
                document.Regenerate(); ValidateChain(document, chain, references);
                foreach (DimensionRecord record in redundant) if (document.GetElement(record.ElementId) != null) throw new InvalidOperationException("A redundant piece could not be removed.");
                if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit did not commit the continuous-chain merge.");
                // Storing the chain under its key lets a later group with the same references
                // reuse it.
                detail.ReplacedIds.Sort(); existing[key] = chain; return detail;
            }
            catch { if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack(); throw; }
        }
    }

    // Each axis is scanned independently. A group that cannot be merged is
    // kept as it is and reported as a warning.
    internal static LightingMergeResult Merge(Document document, View view, IEnumerable<Dimension> dimensions, IEnumerable<LightingFixtureRecord> fixtures, IEnumerable<LightingFaceRecord> faces, DimensionType type, Dictionary<string, Dimension> existing)
    {
        // Only dimensions valid at the start are scanned on either axis, so chains created in the
        // horizontal pass are not scanned vertically.
        List<ElementId> initialIds = new List<ElementId>();
        foreach (Dimension dimension in dimensions) if (Live(dimension)) initialIds.Add(dimension.Id);
        List<ElementId> diagnosticIds = new List<ElementId>(initialIds);
        LightingMergeResult result = new LightingMergeResult();
        HashSet<long> replacedIds = new HashSet<long>();
        XYZ normal = view.ViewDirection.Normalize();
        foreach (bool horizontal in new[] { true, false })
        {
            // Horizontal chains measure along the right direction and are offset along up;
            // vertical ones swap the two.
            XYZ axis = horizontal ? view.RightDirection.Normalize() : view.UpDirection.Normalize();
            XYZ perpendicular = horizontal ? view.UpDirection.Normalize() : view.RightDirection.Normalize();
            Dictionary<string, RefSource> sources = Sources(document, fixtures, faces, horizontal);
            List<DimensionRecord> records = new List<DimensionRecord>();
            foreach (ElementId id in initialIds)
            {
                // Ids are looked up again, so a piece deleted by a horizontal merge comes back
                // null and Record skips it.
                Dimension dimension = document.GetElement(id) as Dimension;
                DimensionRecord record = Record(document, dimension, sources, axis, perpendicular, normal);
                if (record != null) records.Add(record);
            }
            foreach (List<DimensionRecord> group in ContinuousGroups(records))
            {
                // A failing group leaves its pieces in place and adds a warning with the axis,
                // their ids and the message.
                try
                {
                    LightingMergeDetail detail = MergeGroup(document, view, group, axis, perpendicular, normal, type, existing);
                    detail.Axis = horizontal ? "horizontal" : "vertical"; result.Chains.Add(detail);
                    Dimension chain = document.GetElement(detail.ElementId) as Dimension;
                    if (chain != null) diagnosticIds.Add(chain.Id);
                    foreach (long id in detail.ReplacedIds) replacedIds.Add(id);
                    result.RemovedCount += detail.ReplacedIds.Count;
                }
                catch (Exception possibleFailure)
                {
                    List<string> ids = new List<string>();
                    foreach (DimensionRecord record in group) ids.Add(record.Id.ToString());
                    result.Warnings.Add((horizontal ? "horizontal" : "vertical") + ", dimensions " + string.Join(", ", ids) + ": " + possibleFailure.Message);
                }
            }
        }
        // Return each live dimension once, leaving out the pieces that were
        // replaced by a continuous chain.
        HashSet<long> finalIds = new HashSet<long>();
        foreach (ElementId id in diagnosticIds)
        {
            Dimension dimension = document.GetElement(id) as Dimension;
            if (!Live(dimension)) continue; long idNumber = LightingGeometry.IdNumber(id);
            // A reused chain is both an initial id and a chain id; finalIds keeps only its first
            // entry.
            if (finalIds.Add(idNumber) && !replacedIds.Contains(idNumber)) result.Dimensions.Add(dimension);
        }
        return result;
    }
}
}
