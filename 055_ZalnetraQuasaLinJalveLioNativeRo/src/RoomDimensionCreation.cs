/*
 * Builds one room's native Revit dimensions as a single undo step and proves they measure what the
 * plan expects. CreateRoom opens a transaction group and a transaction, deletes the room's earlier
 * tool dimensions, then creates, offsets and tags a chain dimension for each planned side, adding
 * an endpoint-only dimension when the chain has inner points. Every created id is paired with its
 * expected lengths so ValidateCreated can recheck them before and after commit. Any failure rolls
 * the whole group back.
 */
namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

/// <summary>
/// Ids[i] and Expected[i] describe the same dimension. Add keeps the two lists aligned and copies
/// the expected lengths.
/// </summary>
internal sealed class RoomCreatedDimensions
{
    internal readonly List<ElementId> Ids=new List<ElementId>();
    internal readonly List<List<double>> Expected=new List<List<double>>();
    internal void Add(Dimension dimension,IEnumerable<double> expected){Ids.Add(dimension.Id);Expected.Add(new List<double>(expected));}
}

internal static class RoomDimensionCreation
{
    internal static RoomCreatedDimensions CreateRoom(Document document,ViewPlan view,RoomPlanner planner,RoomPhysicalPlan plan,RoomDimensionSettings settings,DimensionType dimensionType,IList<ElementId> existing)
    {
        var created=new RoomCreatedDimensions();
        // Each loop becomes a polygon of its edges' start points. SetOffset later requires every
        // dimension line to stay inside these polygons.
        var polygons=new List<IList<Point2>>();
        foreach(var loop in plan.Loops)
        {
            var points=new List<Point2>();
            foreach(var edge in loop)points.Add(edge.Start);
            polygons.Add(points);
        }
        using(var group=new TransactionGroup(document,"ZENTANOR Room Dimensions: "+plan.Room.Number))
        {
            group.Start();
            using(var transaction=new Transaction(document,"Dimension room "+plan.Room.Number))
            {
                var collector=new RoomFailureCollector();
                try
                {
                    transaction.Start();
                    var options=transaction.GetFailureHandlingOptions();
                    options.SetFailuresPreprocessor(collector);
                    // The collector turns any failure into a rollback. Clearing after rollback
                    // stops those failures from being reported again, while their text stays in
                    // collector.Messages for the error thrown below.
                    options.SetClearAfterRollback(true);
                    transaction.SetFailureHandlingOptions(options);
                    if(existing!=null&&existing.Count>0)
                    {
                        // Delete also returns the dependents removed along with the listed ids.
                        // Ids are compared through RoomRevitIdentity.Number, and any extra id
                        // aborts the room so no other element is lost.
                        var planned=new HashSet<long>();
                        foreach(var id in existing)planned.Add(RoomRevitIdentity.Number(id));
                        var deleted=document.Delete(existing);
                        foreach(var id in deleted)if(!planned.Contains(RoomRevitIdentity.Number(id)))throw new RoomUnsupportedException("Replacing old tool dimensions would delete a dependent element.");
                    }
                    foreach(var sideResult in plan.Sides)
                    {
                        var side=sideResult.Edge;
                        // More than two positions means the chain has inner break points, so it
                        // gets a second, endpoint-only dimension.
                        var detailed=sideResult.Positions.Length>2;
                        var overall=RoomNativeDimensions.Create(document,view,planner.Frame,dimensionType,side,sideResult.Choices,sideResult.Positions,settings.Away);
                        // The chain is created at the Away offset. If TextSide reports its text on
                        // the negative inward side, the chain moves to the Toward offset instead.
                        var tow=RoomDimensionPlacement.TextSide(overall.Dimension,side,planner.Frame)<0?settings.Toward:settings.Away;
                        RoomDimensionPlacement.SetOffset(document,overall.Dimension,planner.Frame,side,settings.Away,tow,polygons);
                        RoomDimensionOwnership.Tag(overall.Dimension,plan.Room,view,side,detailed?"details":"overall");
                        var expected=new List<double>();
                        // Expected lengths are consecutive differences, so positions 0, 1.2 and
                        // 3.0 give 1.2 and 1.8.
                        for(int index=0;index+1<sideResult.Positions.Length;index++)expected.Add(sideResult.Positions[index+1]-sideResult.Positions[index]);
                        created.Add(overall.Dimension,expected);
                        if(detailed)
                        {
                            // The endpoint dimension sits one Gap further inward than the chain
                            // and is created at that offset. SetOffset therefore only checks
                            // containment and the retained offset.
                            var offset=tow+settings.Gap;
                            var endpoints=new List<List<ReferenceChoice>>{sideResult.Choices[0],sideResult.Choices[sideResult.Choices.Count-1]};
                            var endpoint=RoomNativeDimensions.Create(document,view,planner.Frame,dimensionType,side,endpoints,new[]{0,side.Length},offset);
                            RoomDimensionPlacement.SetOffset(document,endpoint.Dimension,planner.Frame,side,offset,offset,polygons);
                            RoomDimensionOwnership.Tag(endpoint.Dimension,plan.Room,view,side,"overall");
                            created.Add(endpoint.Dimension,new[]{side.Length});
                        }
                    }
                    document.Regenerate();
                    ValidateCreated(document,created);
                    if(transaction.Commit()!=TransactionStatus.Committed)throw new RoomUnsupportedException("Revit rolled back the room: "+string.Join("; ",collector.Messages));
                    // Checked again after commit, because failure processing runs during Commit.
                    ValidateCreated(document,created);
                    // Assimilate merges the group into a single undoable entry under the group's
                    // name.
                    if(group.Assimilate()!=TransactionStatus.Committed)throw new RoomUnsupportedException("The room transaction group did not commit.");
                    return created;
                }
                catch
                {
                    // After the transaction has committed, only the group is still started, and
                    // rolling it back also undoes the committed transaction.
                    if(transaction.GetStatus()==TransactionStatus.Started)transaction.RollBack();
                    if(group.GetStatus()==TransactionStatus.Started)group.RollBack();
                    throw;
                }
            }
        }
    }
    /// <summary>
    /// Each dimension must match its recorded lengths, in order or reversed, within 0.5 mm
    /// expressed in feet.
    /// </summary>
    private static void ValidateCreated(Document document,RoomCreatedDimensions created)
    {
        for(int index=0;index<created.Ids.Count;index++)
            RoomNativeDimensions.Validate(document.GetElement(created.Ids[index]) as Dimension,created.Expected[index],0.0016404199475065617);
    }
}

internal sealed class RoomBatchRecord
{
    internal readonly Room Room;
    internal RoomPhysicalPlan Plan;
    internal int DimensionCount;
    internal string Status="pending";
    internal string Message="";
    internal RoomBatchRecord(Room room){Room=room;}
}

internal sealed class RoomBatchResult
{
    internal readonly List<RoomBatchRecord> Records=new List<RoomBatchRecord>();
    internal readonly List<ElementId> CreatedIds=new List<ElementId>();
    internal bool Cancelled;
}
