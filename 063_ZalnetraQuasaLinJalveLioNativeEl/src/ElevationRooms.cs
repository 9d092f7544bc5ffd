/*
 * Finds the rooms that show in an elevation view, picks a point inside each room that also lies
 * inside the view's crop and depth, then creates, checks and labels room tags. Collect filters
 * rooms by phase, hidden state, design option and the projection's extents. It builds one
 * finish-face solid per room with a shared geometry calculator and asks Seed for an interior
 * point, keying results by room id and turning per-room failures into notes. The caller owns the
 * solids in the returned contexts; if an exception escapes Collect, every solid collected so far
 * is disposed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags{internal static class ElevationRooms{
/// <summary>
/// Returns -1 when the room has no phase parameter, so the room fails the phase filter in Collect
/// whenever the view has a positive phase.
/// </summary>
static long PhaseId(Room room){ Parameter p=room.get_Parameter(BuiltInParameter.ROOM_PHASE_ID); return p==null?-1L:ElevationRevit.Id(p.AsElementId()); }
/// <summary>
/// A room outside any design option always counts. If the view is pinned to an option and the
/// room's option belongs to a different option set, the room counts only when its option is
/// primary; otherwise its option must be the pinned one. With no pinned option, the document's
/// active option decides within its own set, and any other case falls back to IsPrimary.
/// </summary>
static bool InDesignOption(Room room,Document document,View view){DesignOption option=room.DesignOption; if(option==null)return true; Parameter vp=view.get_Parameter(BuiltInParameter.VIEW_DESIGN_OPTION); long viewOption=vp==null?-1L:ElevationRevit.Id(vp.AsElementId()); if(viewOption>0L){Element viewElement=document.GetElement(vp.AsElementId()); if(viewElement!=null){Parameter optionSet=option.get_Parameter(BuiltInParameter.OPTION_SET_ID); Parameter viewSet=viewElement.get_Parameter(BuiltInParameter.OPTION_SET_ID); if(optionSet!=null&&viewSet!=null&&!optionSet.AsElementId().Equals(viewSet.AsElementId()))return option.IsPrimary;} return ElevationRevit.Id(option.Id)==viewOption;} ElementId active=DesignOption.GetActiveDesignOptionId(document); if(ElevationRevit.Id(active)>0L){Element selected=document.GetElement(active); Parameter optionSet=option.get_Parameter(BuiltInParameter.OPTION_SET_ID); Parameter activeSet=selected==null?null:selected.get_Parameter(BuiltInParameter.OPTION_SET_ID); if(optionSet!=null&&activeSet!=null&&optionSet.AsElementId().Equals(activeSet.AsElementId()))return option.Id.Equals(active);} return option.IsPrimary; }
/// <summary>
/// If reading TaggedLocalRoomId throws, the id comes from tag.Room instead, and -1 means the tag
/// has no room.
/// </summary>
internal static long LocalTagRoomId(RoomTag tag){try{return ElevationRevit.Id(tag.TaggedLocalRoomId);}catch(Exception){Room room=tag.Room; return room==null?-1L:ElevationRevit.Id(room.Id);}}

/// <summary>
/// The identity transform returns a copy, so the solid stays usable after the results object is
/// disposed. Empty or near-zero-volume geometry throws, and Collect records that as a note.
/// </summary>
static Solid CopyRoomSolid(Room room,SpatialElementGeometryCalculator calculator){using(SpatialElementGeometryResults results=calculator.CalculateSpatialElementGeometry(room)){Solid solid=results.GetGeometry(); if(solid==null||solid.Faces.Size==0||solid.Volume<=1.0E-9)throw new InvalidOperationException("Room has no enclosed volume."); return SolidUtils.CreateTransformed(solid,Transform.Identity);}}
/// <summary>
/// Casts a line along the view-depth axis at projected (x, y), clipped to the overlap of the
/// solid's depth range and ZMin..ZMax. The midpoint of each segment inside the solid is kept only
/// if Revit also reports it inside the room. The kept point with the largest projected Z wins. It
/// throws when the depth overlap is thinner than 1e-7 or no midpoint qualifies.
/// </summary>
internal static XYZ InsideOnRay(Room room,Solid solid,ElevationProjection projection,double x,double y){List<Point3> corners=projection.BoxPoints(solid.GetBoundingBox(),null); double low=double.PositiveInfinity,high=double.NegativeInfinity; foreach(Point3 p in corners){low=Math.Min(low,p.Z); high=Math.Max(high,p.Z);} low=Math.Max(projection.ZMin,low); high=Math.Min(projection.ZMax,high); if(high-low<1.0E-7)throw new InvalidOperationException("Room does not intersect the view depth."); var matches=new List<Tuple<double,XYZ>>(); using(Line line=Line.CreateBound(projection.Unproject(x,y,low),projection.Unproject(x,y,high))){using(SolidCurveIntersectionOptions options=new SolidCurveIntersectionOptions()){options.ResultType=SolidCurveIntersectionMode.CurveSegmentsInside; using(SolidCurveIntersection result=solid.IntersectWithCurve(line,options)){for(int i=0;i<result.SegmentCount;i++){using(Curve segment=result.GetCurveSegment(i)){XYZ point=segment.Evaluate(.5,true); if(room.IsPointInRoom(point))matches.Add(Tuple.Create(projection.Project(point).Z,point));}}}}} if(matches.Count==0)throw new InvalidOperationException("The proposed room tag head is outside the room."); matches.Sort((a,b)=>b.Item1.CompareTo(a.Item1)); return matches[0].Item2;}
/// <summary>
/// Tries candidates in order: the solid's centroid, then the room's location X at the vertical
/// middle, then a 7×7 grid that spreads outward from the centre. For left=0 and right=10, the
/// grid's x values run 5, 3.5, 6.5, 2, 8 and so on. The rectangle is the solid's projected box
/// clipped to the view bounds, and candidates outside it are skipped. Each failed ray is swallowed,
/// and the first success is returned.
/// </summary>
static XYZ Seed(Room room,Solid solid,ElevationProjection projection){List<Point3> corners=projection.BoxPoints(solid.GetBoundingBox(),null); double left=double.PositiveInfinity,bottom=double.PositiveInfinity,right=double.NegativeInfinity,top=double.NegativeInfinity; foreach(Point3 p in corners){left=Math.Min(left,p.X); right=Math.Max(right,p.X); bottom=Math.Min(bottom,p.Y); top=Math.Max(top,p.Y);} left=Math.Max(left,projection.Bounds.Left); right=Math.Min(right,projection.Bounds.Right); bottom=Math.Max(bottom,projection.Bounds.Bottom); top=Math.Min(top,projection.Bounds.Top); var ordered=new List<Point2>(); try{var centroid=projection.Project(solid.ComputeCentroid()); ordered.Add(new Point2(centroid.X,centroid.Y));}catch(Exception){} try{var point=projection.Project(((LocationPoint)room.Location).Point); ordered.Add(new Point2(point.X,(bottom+top)*.5));}catch(Exception){} foreach(double v in new[]{.5,.35,.65,.2,.8,.08,.92})foreach(double u in new[]{.5,.35,.65,.2,.8,.08,.92})ordered.Add(new Point2(left+(right-left)*u,bottom+(top-bottom)*v)); foreach(Point2 p in ordered)if(p.X>=left&&p.X<=right&&p.Y>=bottom&&p.Y<=top){try{return InsideOnRay(room,solid,projection,p.X,p.Y);}catch(Exception){}} throw new InvalidOperationException("No room interior point inside the view crop/depth.");}
/// <summary>
/// Returns an empty result with a single note when the tag category is hidden in the view. A view
/// phase of -1 turns off the phase filter. Finish boundary location measures room solids to wall
/// finish faces.
/// </summary>
internal static Dictionary<long,ElevationRoomContext> Collect(Document document,View view,ElevationProjection projection,Func<int,int,bool> cancelled,List<ElevationNote> notes){var result=new Dictionary<long,ElevationRoomContext>(); try{if(view.GetCategoryHidden(ElevationRevit.ElementId(-2000480L))){notes.Add(new ElevationNote{Id=0L,Reason="Room Tags category is hidden in this view."});return result;} Parameter phaseParam=view.get_Parameter(BuiltInParameter.VIEW_PHASE); long viewPhase=phaseParam==null?-1L:ElevationRevit.Id(phaseParam.AsElementId()); using(SpatialElementBoundaryOptions options=new SpatialElementBoundaryOptions()){ options.SpatialElementBoundaryLocation=SpatialElementBoundaryLocation.Finish; options.StoreFreeBoundaryFaces=true; using(SpatialElementGeometryCalculator calculator=new SpatialElementGeometryCalculator(document,options)){
// The rooms are put into a list first, so the cancellation callback receives a fixed total.
List<Element> rooms=new List<Element>(); foreach(Element item in new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType())rooms.Add(item);
// Cancellation is thrown outside the per-room try. It reaches the outer catch, which disposes the
// solids and rethrows. The cheap bounding-box test runs before the costly solid calculation. If
// Seed fails, that room's solid is disposed and the error becomes a note carrying the room id.
for(int index=0;index<rooms.Count;index++){ if(cancelled!=null&&cancelled(index,rooms.Count))throw new OperationCanceledException(); Room room=rooms[index] as Room; if(room==null)continue; long id=ElevationRevit.Id(room.Id); try{ if(room.Area<=0||room.Location==null)continue; if(viewPhase>0&&PhaseId(room)!=viewPhase)continue; if(room.IsHidden(view)||!InDesignOption(room,document,view))continue; BoundingBoxXYZ bounds=room.get_BoundingBox(null); if(!projection.Intersects(bounds))continue; Solid solid=CopyRoomSolid(room,calculator); if(!projection.Intersects(solid.GetBoundingBox())){solid.Dispose();continue;} try{XYZ seed=Seed(room,solid,projection); result[id]=new ElevationRoomContext{Room=room,Solid=solid,Box=solid.GetBoundingBox(),Seed=seed};}catch{solid.Dispose();throw;} }catch(Exception ex){notes.Add(new ElevationNote{Id=id,Reason="Room: "+ex.Message});} }
}}} catch{foreach(ElevationRoomContext context in result.Values)if(context.Solid!=null)context.Solid.Dispose();throw;} return result;}
/// <summary>
/// Rejects points outside the room before creating anything, and activates an inactive symbol
/// first. After the tag is configured, a regeneration is needed before the check that orientation,
/// attachment and the tagged room id all held. Any mismatch throws.
/// </summary>
internal static RoomTag Create(Document document,View view,FamilySymbol symbol,Room room,XYZ point){ if(!room.IsPointInRoom(point))throw new InvalidOperationException("Room tag insertion point must be inside its room."); if(!symbol.IsActive){symbol.Activate();document.Regenerate();} RoomTag tag=document.Create.NewRoomTag(new LinkElementId(room.Id),new UV(point.X,point.Y),view.Id); if(tag==null)throw new InvalidOperationException("Revit did not create a room tag in this view."); RoomTagType typedType=symbol as RoomTagType; if(typedType==null)throw new InvalidOperationException("The selected symbol is not a Room Tag type."); tag.RoomTagType=typedType; tag.HasLeader=false; tag.TagOrientation=SpatialElementTagOrientation.Horizontal; tag.TagHeadPosition=point; document.Regenerate(); if(tag.TagOrientation!=SpatialElementTagOrientation.Horizontal||tag.IsOrphaned||LocalTagRoomId(tag)!=ElevationRevit.Id(room.Id))throw new InvalidOperationException("The created room tag did not retain its room or horizontal orientation."); return tag; }
/// <summary>
/// Uses a TagText property through reflection when the tag type exposes one. Otherwise it supports
/// only one family and type pair, matched case-insensitively after trimming. The label is name,
/// number and formatted area joined by newlines. It returns empty when the area is not positive or
/// any line fails ValidText.
/// </summary>
internal static string LabelText(Room room,RoomTag tag){PropertyInfo property=tag.GetType().GetProperty("TagText"); if(property!=null)return Convert.ToString(property.GetValue(tag,null)); RoomTagType type=tag.RoomTagType; string familyName=type.Family==null?type.FamilyName:type.Family.Name; Parameter paramName=type.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME); string tagName=paramName==null?"":paramName.AsString(); if(!string.Equals(familyName.Trim(),"tag_room_typical_lad",StringComparison.OrdinalIgnoreCase)||!string.Equals((tagName??"").Trim(),"room name number and area",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Room label fields are not mapped for this family/type. Use Tag_Room_Typical_LAD / Room Name Number and Area."); Parameter nameParam=room.get_Parameter(BuiltInParameter.ROOM_NAME); Parameter numberParam=room.get_Parameter(BuiltInParameter.ROOM_NUMBER); Parameter areaParam=room.get_Parameter(BuiltInParameter.ROOM_AREA); string[] lines={nameParam==null?"":nameParam.AsString(),numberParam==null?"":numberParam.AsString(),areaParam==null?"":areaParam.AsValueString()}; if(room.Area<=0)return ""; foreach(string line in lines)if(!ElevationLayout.ValidText(line))return ""; return string.Join("\n",lines);}
}}
