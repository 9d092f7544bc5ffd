/*
 * Marks, finds and positions the dimensions this tool creates. RoomDimensionOwnership writes an
 * extensible-storage entity onto each dimension, holding tool, room, view, side and role strings.
 * It later groups a view's tagged dimensions by room unique id. RoomDimensionPlacement works out
 * which side of the line the text landed on and moves the line to an exact inward offset,
 * verifying the result. RoomDimensionSettings validates the three offsets, and
 * RoomFailureCollector turns any transaction failure into a rollback.
 */
namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions;
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;

internal static class RoomDimensionOwnership
{
    private static readonly Guid SchemaId=new Guid("e5b541f5-3a13-4b6c-b4f4-1c2c4d7863ea");
    /// <summary>
    /// Field order matches the values array in Tag, because the two are paired by index.
    /// </summary>
    private static readonly string[] Fields={"Tool","Version","RoomUid","ViewUid","SideKey","Role"};
    private const string ToolName="ZENTANOR Room Dimensions";
    private const string Version="0.1.8";
    internal static Schema GetSchema(bool create)
    {
        var schema=Schema.Lookup(SchemaId);
        // When create is false and the schema is not yet registered, the result is null, so a
        // lookup never registers it.
        if(schema!=null||!create)return schema;
        var builder=new SchemaBuilder(SchemaId);
        builder.SetSchemaName("ZENTANORRoomDimensionsV1");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        foreach(var field in Fields)builder.AddSimpleField(field,typeof(string));
        return builder.Finish();
    }
    internal static void Tag(Dimension dimension,Room room,ViewPlan view,PhysicalRoomEdge side,string role)
    {
        var schema=GetSchema(true);
        var entity=new Entity(schema);
        var values=new[]{ToolName,Version,room.UniqueId,view.UniqueId,side.Key,role};
        for(int index=0;index<Fields.Length;index++)entity.Set(schema.GetField(Fields[index]),values[index]);
        dimension.SetEntity(entity);
    }
    internal static Dictionary<string,List<ElementId>> ExistingByRoom(Document document,ViewPlan view)
    {
        var result=new Dictionary<string,List<ElementId>>(StringComparer.Ordinal);
        var schema=GetSchema(false);
        if(schema==null)return result;
        foreach(Dimension dimension in new FilteredElementCollector(document).OfClass(typeof(Dimension)).OwnedByView(view.Id))
        {
            if(!dimension.OwnerViewId.Equals(view.Id))continue;
            var entity=dimension.GetEntity(schema);
            // A dimension without the entity returns an invalid entity and is skipped, as is an
            // entity carrying another tool name.
            if(!entity.IsValid()||entity.Get<string>(schema.GetField("Tool"))!=ToolName)continue;
            var room=entity.Get<string>(schema.GetField("RoomUid"));
            List<ElementId> list;
            if(!result.TryGetValue(room,out list))
            {
                list=new List<ElementId>();
                result.Add(room,list);
            }
            list.Add(dimension.Id);
        }
        return result;
    }
}

internal static class RoomDimensionPlacement
{
    /// <summary>
    /// Returns -1 if any segment's text is offset against the inward normal, otherwise 1. For
    /// example, offsets 0.3 and -0.2 give -1. With no usable offset, it returns the dot product of
    /// the axis turned a quarter turn with the inward normal, which the caller only tests for sign.
    /// </summary>
    internal static double TextSide(Dimension dimension,PhysicalRoomEdge side,RoomViewFrame frame)
    {
        var signed=new List<double>();
        if(dimension.NumberOfSegments>0)
            foreach(DimensionSegment segment in dimension.Segments)AddTextSide(segment.TextPosition,segment.Origin,side,frame,signed);
        else AddTextSide(dimension.TextPosition,dimension.Origin,side,frame,signed);
        if(signed.Count>0)
        {
            var smallest=signed[0];
            foreach(var value in signed)smallest=Math.Min(smallest,value);
            return smallest<0?-1:1;
        }
        return RoomGeometry.Dot(new Point2(-side.Axis.Y,side.Axis.X),side.InwardNormal);
    }
    private static void AddTextSide(XYZ text,XYZ origin,PhysicalRoomEdge side,RoomViewFrame frame,List<double> signed)
    {
        if(text==null||origin==null)return;
        var value=RoomGeometry.Dot(RoomGeometry.Sub(frame.Uv(text),frame.Uv(origin)),side.InwardNormal);
        // Offsets within 0.05 mm count as text sitting on the line and are ignored.
        if(Math.Abs(value)>RoomRevitContext.MillimetersToFeet(0.05))signed.Add(value);
    }
    internal static void SetOffset(Document document,Dimension dimension,RoomViewFrame frame,PhysicalRoomEdge side,double current,double target,IList<IList<Point2>> polygons)
    {
        // The target line is the side shifted by target along the inward normal. It is checked
        // before any move, so a line outside the room aborts with nothing moved.
        var start=RoomGeometry.Add(side.Start,RoomGeometry.Mul(side.InwardNormal,target));
        var end=RoomGeometry.Add(side.End,RoomGeometry.Mul(side.InwardNormal,target));
        if(!RoomGeometry.LineInsideRegion(start,end,polygons,6.561679790026247e-05))throw new RoomUnsupportedException("Prescribed dimension line would leave the room.");
        // Moves only by target minus current, so current must be the offset the dimension was
        // actually created at.
        if(Math.Abs(target-current)>6.561679790026247e-05)
        {
            ElementTransformUtils.MoveElement(document,dimension.Id,frame.Vector(RoomGeometry.Mul(side.InwardNormal,target-current)));
            document.Regenerate();
        }
        // Measures the offset of the line's midpoint from the side start after regeneration. A
        // drift over 0.5 mm throws.
        var actual=RoomGeometry.Dot(RoomGeometry.Sub(frame.Uv(dimension.Curve.Evaluate(0.5,true)),side.Start),side.InwardNormal);
        if(Math.Abs(actual-target)>0.0016404199475065617)throw new RoomUnsupportedException("Revit did not retain the required dimension-line offset.");
    }
}

internal sealed class RoomDimensionSettings
{
    internal readonly double Toward,Away,Gap;
    internal RoomDimensionSettings(double toward,double away,double gap)
    {
        // Each value must be finite and from 1 to 5000 mm in feet, and toward must be at least
        // away. For example, toward 8 mm with away 5 mm passes, while toward 3 mm with away 5 mm
        // throws.
        var minimum=RoomRevitContext.MillimetersToFeet(1.0);
        var maximum=RoomRevitContext.MillimetersToFeet(5000.0);
        foreach(var value in new[]{toward,away,gap})
            if(double.IsNaN(value)||double.IsInfinity(value)||value<minimum||value>maximum)throw new ArgumentException("Dimension offsets must be between 1 and 5000 mm.");
        if(toward<away)throw new ArgumentException("The text-toward-wall distance must be at least the text-away distance.");
        Toward=toward;Away=away;Gap=gap;
    }
}

internal sealed class RoomFailureCollector:IFailuresPreprocessor
{
    internal readonly List<string> Messages=new List<string>();
    public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
    {
        foreach(var failure in accessor.GetFailureMessages())Messages.Add(failure.GetDescriptionText());
        // Any message, warning or error, rolls the transaction back, so Commit does not return
        // Committed. Messages is never cleared and accumulates across calls.
        return Messages.Count>0?FailureProcessingResult.ProceedWithRollBack:FailureProcessingResult.Continue;
    }
}
