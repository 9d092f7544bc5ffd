/*
 * Creates a native Revit dimension for one side by trying alternative reference combinations until
 * one measures the planned lengths. RoomCandidateOrder walks index tuples over the reference
 * groups from the lowest index sum upward. CandidateSets turns those tuples into reference sets
 * with distinct keys. Create tries each set in its own subtransaction and keeps the first one that
 * passes Validate, gathering the messages from rejected attempts into the final error.
 */
namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions;
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

internal static class RoomCandidateOrder
{
    private sealed class Combination
    {
        internal readonly int[] Indexes;
        /// <summary>
        /// Rank is the sum of the indexes, so tuples made of earlier choices rank lower.
        /// </summary>
        internal readonly int Rank;
        internal Combination(int[] indexes)
        {
            Indexes=indexes;
            foreach(var i in indexes) Rank+=i;
        }
    }
    /// <summary>
    /// Orders by rank, then lexicographically by index, which makes the order deterministic.
    /// </summary>
    private static int Compare(Combination first,Combination second)
    {
        var result=first.Rank.CompareTo(second.Rank);
        if(result!=0)return result;
        for(int i=0;i<first.Indexes.Length;i++)
        {
            result=first.Indexes[i].CompareTo(second.Indexes[i]);
            if(result!=0)return result;
        }
        return 0;
    }
    /// <summary>
    /// Best-first walk: it pops the smallest tuple, yields it, then adds each neighbour that raises
    /// one index by one, deduplicated by string key. For lengths 2 and 3 the order is 0,0 then 0,1,
    /// 1,0, 0,2, 1,1 and 1,2. A zero or negative length yields nothing.
    /// </summary>
    internal static IEnumerable<int[]> Enumerate(IList<int> lengths,int limit)
    {
        if(lengths==null||lengths.Count==0||limit<=0)yield break;
        foreach(var length in lengths)if(length<=0)yield break;
        var pending=new List<Combination>{new Combination(new int[lengths.Count])};
        var seen=new HashSet<string>(StringComparer.Ordinal){string.Join(",",pending[0].Indexes)};
        int examined=0,emitted=0;
        while(pending.Count>0&&emitted<limit&&examined<Math.Max(512,limit*8))
        {
            examined++;
            pending.Sort(Compare);
            var current=pending[0];
            pending.RemoveAt(0);
            emitted++;
            // The yielded array is never modified afterwards, because neighbours are built from
            // clones.
            yield return current.Indexes;
            for(int index=0;index<lengths.Count;index++)
            {
                if(current.Indexes[index]+1>=lengths[index])continue;
                var next=(int[])current.Indexes.Clone();
                next[index]++;
                if(seen.Add(string.Join(",",next)))pending.Add(new Combination(next));
            }
        }
    }
}

internal sealed class RoomNativeDimensionResult
{
    internal readonly Dimension Dimension;
    internal readonly List<string> ReferenceLabels;
    internal RoomNativeDimensionResult(Dimension dimension,List<string> labels){Dimension=dimension;ReferenceLabels=labels;}
}

internal static class RoomNativeDimensions
{
    /// <summary>
    /// Requests up to max(512, limit*8) tuples but yields at most limit sets. A set is skipped if
    /// any choice has a null key or two choices share a key.
    /// </summary>
    internal static IEnumerable<List<ReferenceChoice>> CandidateSets(IList<List<ReferenceChoice>> groups,int limit)
    {
        if(groups==null||groups.Count==0)yield break;
        if(limit<=0)yield break;
        var lengths=new List<int>();
        foreach(var group in groups)lengths.Add(group.Count);
        foreach(var indexes in RoomCandidateOrder.Enumerate(lengths,Math.Max(512,limit*8)))
        {
            var set=new List<ReferenceChoice>();
            var keys=new HashSet<string>(StringComparer.Ordinal);
            var distinct=true;
            for(int index=0;index<groups.Count;index++)
            {
                // Takes one choice per group, so the set keeps the group order.
                var choice=groups[index][indexes[index]];
                set.Add(choice);
                if(choice.Key==null||!keys.Add(choice.Key))distinct=false;
            }
            if(!distinct)continue;
            yield return set;
            if(--limit==0)yield break;
        }
    }
    /// <summary>
    /// Reads segment values, or the single value when there are no segments. The counts must match,
    /// and all values must match expected either in order or all in reverse, within tolerance. For
    /// example, expected 1.2, 1.8 accepts 1.8, 1.2.
    /// </summary>
    internal static void Validate(Dimension dimension,IList<double> expected,double tolerance)
    {
        if(dimension==null||!dimension.IsValidObject)throw new RoomUnsupportedException("Revit did not create a valid dimension.");
        if(!dimension.AreReferencesAvailable)throw new RoomUnsupportedException("Dimension references are unavailable in this view.");
        var actual=new List<double>();
        if(dimension.NumberOfSegments>0)
            foreach(DimensionSegment segment in dimension.Segments)actual.Add(Convert.ToDouble(segment.Value));
        else actual.Add(Convert.ToDouble(dimension.Value));
        if(actual.Count!=expected.Count)throw new RoomUnsupportedException("Native dimension has the wrong number of segments.");
        var same=true;var reverse=true;
        for(int index=0;index<actual.Count;index++)
        {
            if(Math.Abs(actual[index]-expected[index])>tolerance)same=false;
            if(Math.Abs(actual[index]-expected[actual.Count-1-index])>tolerance)reverse=false;
        }
        if(!same&&!reverse)throw new RoomUnsupportedException("Native dimension measurement does not match the physical room boundary.");
    }
    /// <summary>
    /// Needs an open transaction, because each attempt is a SubTransaction. The line runs parallel
    /// to the side at offset inward, and at most 64 distinct-key sets are tried.
    /// </summary>
    internal static RoomNativeDimensionResult Create(Document document,ViewPlan view,RoomViewFrame frame,DimensionType dimensionType,PhysicalRoomEdge side,IList<List<ReferenceChoice>> groups,IList<double> positions,double offset)
    {
        var start=RoomGeometry.Add(side.Start,RoomGeometry.Mul(side.InwardNormal,offset));
        var end=RoomGeometry.Add(side.End,RoomGeometry.Mul(side.InwardNormal,offset));
        var line=Line.CreateBound(frame.Xyz(start),frame.Xyz(end));
        var expected=new List<double>();
        for(int index=0;index+1<positions.Count;index++)expected.Add(positions[index+1]-positions[index]);
        var failures=new List<string>();
        foreach(var set in CandidateSets(groups,64))
        {
            using(var attempt=new SubTransaction(document))
            {
                attempt.Start();
                try
                {
                    var references=new ReferenceArray();
                    var labels=new List<string>();
                    foreach(var choice in set)
                    {
                        references.Append(choice.Reference);
                        labels.Add(choice.Label);
                    }
                    var dimension=document.Create.NewDimension(view,line,references,dimensionType);
                    // Regenerates so the new dimension's values are computed before Validate reads
                    // them.
                    document.Regenerate();
                    Validate(dimension,expected,0.0016404199475065617);
                    if(attempt.Commit()!=TransactionStatus.Committed)throw new RoomUnsupportedException("Native dimension subtransaction did not commit.");
                    return new RoomNativeDimensionResult(dimension,labels);
                }
                catch(RegenerationFailedException)
                {
                    if(attempt.GetStatus()==TransactionStatus.Started)attempt.RollBack();
                    throw;
                }
                catch(Exception error)
                {
                    if(attempt.GetStatus()==TransactionStatus.Started)attempt.RollBack();
                    // Any other error, including a failed Validate, discards only this attempt and
                    // records its message before the next set is tried.
                    failures.Add(error.Message);
                }
            }
        }
        var distinct=new List<string>();
        var seenFailures=new HashSet<string>(StringComparer.Ordinal);
        foreach(var failure in failures)
            if(seenFailures.Add(failure))distinct.Add(failure);
        // Keeps the last five distinct messages, so eight distinct messages drop the first three.
        // The count reported covers all attempts.
        if(distinct.Count>5)distinct.RemoveRange(0,distinct.Count-5);
        throw new RoomUnsupportedException(side.Key+": Revit rejected native references after "+failures.Count+" combinations. "+(distinct.Count>0?string.Join("; ",distinct):"No distinct native references."));
    }
}
