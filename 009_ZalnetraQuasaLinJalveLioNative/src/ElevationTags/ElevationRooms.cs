/*
 * Gathers the rooms an elevation view can tag, then places room tags and builds their label text.
 * Collect drops rooms that fail cheap checks such as area, phase, visibility, design option and
 * box overlap. It then copies each remaining room's finish-boundary solid and asks Seed for an
 * interior point within the view's crop and depth. Seed tries 2D candidates through InsideOnRay,
 * which casts a depth ray through the solid. Each returned context owns its copied solid, and
 * Collect disposes every collected solid if the whole scan fails. Create and LabelText work on one
 * room and tag at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags {
internal static class ElevationRooms{
/// <summary>
/// Returns -1 when the room lacks this parameter, so when the view has a positive phase id, such a
/// room fails the comparison in Collect and is skipped.
/// </summary>
static long PhaseId(Room room){var p=room.get_Parameter((BuiltInParameter)(-1012113));return p==null?-1:ElevationRevit.Id(p.AsElementId());}
/// <summary>
/// Rooms without a design option always pass. If the view names an option and both options carry
/// this parameter with differing values, the room passes only when primary; otherwise its option id
/// must equal the view's. With no view option, a room sharing that parameter with the active option
/// passes only if it is the active option; any other room passes only when primary.
/// </summary>
static bool InDesignOption(Room room,Document document,View view){var option=room.DesignOption;if(option==null)return true;var view0=view.get_Parameter((BuiltInParameter)(-1005001));long viewOption=view0==null?-1:ElevationRevit.Id(view0.AsElementId());if(viewOption>0){var viewOptionElement=document.GetElement(view0.AsElementId());if(viewOptionElement!=null){var a=option.get_Parameter((BuiltInParameter)(-1133603));var b=viewOptionElement.get_Parameter((BuiltInParameter)(-1133603));if(a!=null&&b!=null&&!a.AsElementId().Equals(b.AsElementId()))return option.IsPrimary;}return ElevationRevit.Id(option.Id)==viewOption;}var activeId=DesignOption.GetActiveDesignOptionId(document);if(ElevationRevit.Id(activeId)>0){var active=document.GetElement(activeId);var a=option.get_Parameter((BuiltInParameter)(-1133603));var b=active==null?null:active.get_Parameter((BuiltInParameter)(-1133603));if(a!=null&&b!=null&&a.AsElementId().Equals(b.AsElementId()))return option.Id.Equals(activeId);}return option.IsPrimary;}
/// <summary>
/// Reads the tagged local room id; if that throws, falls back to the tag's Room id, or -1 when the
/// tag has no room. Create uses this to confirm the new tag stayed bound.
/// </summary>
internal static long LocalTagRoomId(RoomTag tag){
    try{return ElevationRevit.Id(tag.TaggedLocalRoomId);}catch(Exception){return tag.Room==null?-1:ElevationRevit.Id(tag.Room.Id);}
}
/// <summary>
/// Rejects geometry with no faces or a volume of 1e-9 or less. It returns a new solid from
/// CreateTransformed with the identity transform, so the caller holds its own solid after the
/// results are disposed; the caller must dispose it.
/// </summary>
static Solid CopyRoomSolid(Room room,SpatialElementGeometryCalculator calculator){
using(SpatialElementGeometryResults results=calculator.CalculateSpatialElementGeometry(room)){
Solid solid=results.GetGeometry();if(solid==null|| solid.Faces.Size==0||solid.Volume<=1e-9)throw new InvalidOperationException("Room has no enclosed volume.");
return SolidUtils.CreateTransformed(solid,Transform.Identity);}
}
/// <summary>
/// The ray's depth is the overlap of the solid box's projected Z range with ZMin..ZMax. For
/// example, a box spanning Z 2..9 in a view of 0..5 gives a ray from 2 to 5; an overlap under 1e-7
/// throws.
/// </summary>
internal static XYZ InsideOnRay(Room room,Solid solid,ElevationProjection projection,double x,double y){
List<Point3> corners=projection.BoxPoints(solid.GetBoundingBox(),null);double minZ=double.PositiveInfinity,maxZ=double.NegativeInfinity;
foreach(var corner in corners){minZ=Math.Min(minZ,corner.Z);maxZ=Math.Max(maxZ,corner.Z);}
minZ=Math.Max(projection.ZMin,minZ);maxZ=Math.Min(projection.ZMax,maxZ);if(maxZ-minZ<1e-7)throw new InvalidOperationException("Room does not intersect the view depth.");
var hits=new List<Tuple<double,XYZ>>();
using(Line ray=Line.CreateBound(projection.Unproject(x,y,minZ),projection.Unproject(x,y,maxZ)))
using(SolidCurveIntersectionOptions options=new SolidCurveIntersectionOptions()){
options.ResultType=SolidCurveIntersectionMode.CurveSegmentsInside;
using(SolidCurveIntersection intersection=solid.IntersectWithCurve(ray,options)){
for(int i=0;i<intersection.SegmentCount;i++)using(Curve segment=intersection.GetCurveSegment(i)){
// Takes the midpoint of each inside segment by normalized parameter and keeps it only when Revit
// also reports the point inside the room.
XYZ point=segment.Evaluate(.5,true);
if(room.IsPointInRoom(point))hits.Add(Tuple.Create(projection.Project(point).Z,point));}}}
if(hits.Count==0)throw new InvalidOperationException("The proposed room tag head is outside the room.");
hits.Sort((a,b)=>b.Item1.CompareTo(a.Item1));return hits[0].Item2;}
/// <summary>
/// Clips the solid's projected box to the view bounds, then returns the first candidate InsideOnRay
/// accepts. If clipping leaves an empty rectangle, every candidate is skipped and the method
/// throws.
/// </summary>
static XYZ Seed(Room room,Solid solid,ElevationProjection projection){
List<Point3> corners=projection.BoxPoints(solid.GetBoundingBox(),null);
double left=double.PositiveInfinity,bottom=double.PositiveInfinity,right=double.NegativeInfinity,top=double.NegativeInfinity;
foreach(var corner in corners){left=Math.Min(left,corner.X);right=Math.Max(right,corner.X);bottom=Math.Min(bottom,corner.Y);top=Math.Max(top,corner.Y);}
left=Math.Max(left,projection.Bounds.Left);right=Math.Min(right,projection.Bounds.Right);bottom=Math.Max(bottom,projection.Bounds.Bottom);top=Math.Min(top,projection.Bounds.Top);
var candidates=new List<Point2>();
// A failed centroid or a non-point location only drops that candidate.
try{var c=projection.Project(solid.ComputeCentroid());candidates.Add(new Point2(c.X,c.Y));}catch(Exception){}
try{var p=projection.Project(((LocationPoint)room.Location).Point);candidates.Add(new Point2(p.X,(bottom+top)*.5));}catch(Exception){}
// The outer loop runs over fy and the inner over fx, giving 49 grid points ordered from the centre
// outward. For left 0, right 10, bottom 0, top 4, the order is (5,2), (3.5,2), (6.5,2), and so on,
// before Y moves to 1.4.
double[] fx={.5,.35,.65,.2,.8,.08,.92},fy={.5,.35,.65,.2,.8,.08,.92};
foreach(double vy in fy)foreach(double vx in fx)candidates.Add(new Point2(left+(right-left)*vx,bottom+(top-bottom)*vy));
foreach(Point2 p in candidates){if(p.X<left||p.X>right||p.Y<bottom||p.Y>top)continue;try{return InsideOnRay(room,solid,projection,p.X,p.Y);}catch(Exception){}}
throw new InvalidOperationException("No room interior point inside the view crop/depth.");}
/// <summary>
/// The cancelled callback gets the scan index and room count; when it returns true,
/// OperationCanceledException escapes. Per-room failures become notes prefixed "Room: ", and that
/// room is skipped.
/// </summary>
internal static Dictionary<long,ElevationRoomContext> Collect(Document document,View view,ElevationProjection projection,Func<int,int,bool> cancelled,List<ElevationNote> notes){
    var result=new Dictionary<long,ElevationRoomContext>();
    try{
        // Returns an empty result with a note carrying Id 0 instead of scanning.
        if(view.GetCategoryHidden(ElevationRevit.ElementId(-2000480))){notes.Add(new ElevationNote{Id=0,Reason="Room Tags category is hidden in this view."});return result;}
        var phase=view.get_Parameter((BuiltInParameter)(-1012102));long phaseId=phase==null?-1:ElevationRevit.Id(phase.AsElementId());
        using(var options=new SpatialElementBoundaryOptions()){options.SpatialElementBoundaryLocation=SpatialElementBoundaryLocation.Finish;options.StoreFreeBoundaryFaces=true;
        using(var calculator=new SpatialElementGeometryCalculator(document,options)){
            var rooms=new List<Element>();
            foreach(Element element in new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType())rooms.Add(element);
            // Cancellation is checked before each room, including elements that are not Room.
            for(int scan=0;scan<rooms.Count;scan++){if(cancelled!=null&&cancelled(scan,rooms.Count))throw new OperationCanceledException();Room room=rooms[scan] as Room;if(room==null)continue;long id=ElevationRevit.Id(room.Id);
                // Cheap filters and the element bounding-box test run before the costly solid
                // calculation. The copied solid's own box is then tested again, and a rejected
                // solid is disposed.
                try{if(room.Area<=0||room.Location==null)continue;if(phaseId>0&&PhaseId(room)!=phaseId)continue;if(room.IsHidden(view))continue;if(!InDesignOption(room,document,view))continue;if(!projection.Intersects(room.get_BoundingBox(null)))continue;Solid solid=CopyRoomSolid(room,calculator);if(!projection.Intersects(solid.GetBoundingBox())){solid.Dispose();continue;}
                    // If Seed throws, the solid is disposed before the error reaches the per-room
                    // catch, so no undisposed solid is left behind.
                    try{XYZ seed=Seed(room,solid,projection);result[id]=new ElevationRoomContext{Room=room,Solid=solid,Box=solid.GetBoundingBox(),Seed=seed};}catch{solid.Dispose();throw;}
                }catch(Exception ex){notes.Add(new ElevationNote{Id=id,Reason="Room: "+ex.Message});}
            }
        }
        }
        return result;
    }catch{foreach(var item in result.Values)if(item.Solid!=null)item.Solid.Dispose();throw;}
}
/// <summary>
/// Checks that the point lies inside the room before changing the document. An inactive symbol is
/// activated and the document regenerated before the tag is created.
/// </summary>
internal static RoomTag Create(Document document,View view,FamilySymbol symbol,Room room,XYZ point){
if(!room.IsPointInRoom(point))throw new InvalidOperationException("Room tag insertion point must be inside its room.");
if(!symbol.IsActive){symbol.Activate();document.Regenerate();}
RoomTag tag=document.Create.NewRoomTag(new LinkElementId(room.Id),new UV(point.X,point.Y),view.Id);
if(tag==null)throw new InvalidOperationException("Revit did not create a room tag in this view.");
RoomTagType roomType=symbol as RoomTagType;
if(roomType==null)throw new InvalidOperationException("The selected symbol is not a Room Tag type.");
tag.RoomTagType=roomType;
tag.HasLeader=false;
tag.TagOrientation=SpatialElementTagOrientation.Horizontal;
tag.TagHeadPosition=point;
// After regeneration the tag must still be horizontal, not orphaned, and bound to this room;
// otherwise this throws.
document.Regenerate();
if(tag.TagOrientation!=SpatialElementTagOrientation.Horizontal||tag.IsOrphaned||LocalTagRoomId(tag)!=ElevationRevit.Id(room.Id))throw new InvalidOperationException("The created room tag did not retain its room or horizontal orientation.");
return tag;}
/// <summary>
/// Uses a TagText property by reflection when the runtime RoomTag type has one. Otherwise only the
/// family "tag_room_typical_lad" with label "room name number and area" is supported, matched
/// trimmed and case-insensitively.
/// </summary>
internal static string LabelText(Room room,RoomTag tag){
var textProperty=tag.GetType().GetProperty("TagText");
if(textProperty!=null)return Convert.ToString(textProperty.GetValue(tag,null));
var type=tag.RoomTagType;
string family=type.Family==null?type.FamilyName:type.Family.Name;
var label=type.get_Parameter((BuiltInParameter)(-1002001));
string labelText=label==null?"":label.AsString();
if(!string.Equals(family.Trim(),"tag_room_typical_lad",StringComparison.OrdinalIgnoreCase)||!string.Equals((labelText??"").Trim(),"room name number and area",StringComparison.OrdinalIgnoreCase))
throw new InvalidOperationException("Room label fields are not mapped for this family/type. Use Tag_Room_Typical_LAD / Room Name Number and Area.");
var name=room.get_Parameter((BuiltInParameter)(-1006900));var number=room.get_Parameter((BuiltInParameter)(-1006901));var area=room.get_Parameter((BuiltInParameter)(-1006902));
// Name and number come as strings, and area as the display-formatted value; a missing parameter
// yields an empty line.
string[] lines={name==null?"":name.AsString(),number==null?"":number.AsString(),area==null?"":area.AsValueString()};
// A zero-area room or any line failing ValidText yields an empty string instead of an exception;
// otherwise the lines are joined with "\n".
if(room.Area<=0)return "";foreach(string line in lines)if(!ElevationLayout.ValidText(line))return "";
return string.Join("\n",lines);}}}
