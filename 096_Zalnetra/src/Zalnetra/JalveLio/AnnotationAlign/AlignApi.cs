/*
 * Decides whether an annotation in the active Revit view may be aligned, measures its body without
 * leaders, and moves it while keeping leader endpoints in place. Unsupported gates the work: Item
 * reports its verdict, and AnnotationFilter uses it to limit picking. Body runs inside a
 * SubTransaction that rolls back on success and on failure, so it needs an open transaction and
 * leaves the model as it was. Project maps model points to view right/up coordinates, shared by
 * Body, CurveLine and Delta. AlignReference records a picked datum or edge as an AlignLine in
 * those coordinates, and Validate rereads it, throwing if it changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.JalveLio.AnnotationAlign
{
static class AlignApi
{
 internal static long Number(ElementId id) { return id.Value; }
 /// <summary>
 /// Returns null when the element can be aligned, otherwise a reason for the user. The view, pin
 /// and group checks run before the type check, so a pinned TextNote gets the pin message; a
 /// GroupId value of -1 means no group.
 /// </summary>
 internal static string Unsupported(Element e, View view)
 { if (e == null || e is ElementType) return "No annotation instance.";
if (!e.OwnerViewId.Equals(view.Id)) return "Annotation must belong to the active view.";
if (e.Pinned) return "Pinned annotation: unpin explicitly before alignment.";
if (Number(e.GroupId)!=-1) return "Grouped annotation: edit the group explicitly.";
 if (e is TextNote || e is IndependentTag || e is SpatialElementTag || e is FilledRegion) return null;
if (e is FamilyInstance && e.Category!=null && e.Category.CategoryType == CategoryType.Annotation) return null;
return "This annotation has no supported body-only measurement and move route in this API (dimensions, internal family labels and datum heads included)."; }
 /// <summary>
 /// Reason is empty and State is "Selected" when Unsupported returns null; an element without a
 /// category is listed under "Annotations".
 /// </summary>
 internal static AlignItem Item(Element e, View v)
 { return new AlignItem{UniqueId=e.UniqueId,Id=Number(e.Id),Category=e.Category==null?"Annotations":e.Category.Name,Name=e.Name,
 Reason=Unsupported(e,v) ?? "",State=Unsupported(e,v)==null?"Selected":"Unsupported"}; }
 internal static IList<Point2> Body(Document doc,Element e,View view)
 {
 using (var sub=new SubTransaction(doc)) { if (sub.Start()!=TransactionStatus.Started) throw new InvalidOperationException("Body probe could not start.");
 // Leaders are stripped so the box covers only the body. TextNote uses RemoveLeaders, and other
 // types use a writable bool HasLeader found by reflection. Tags without that property throw, and
 // other elements are measured as they are.
 try { var n=e as TextNote; if (n!=null) n.RemoveLeaders();
  else { var p=e.GetType().GetProperty("HasLeader"); if (p!=null && p.CanWrite && p.PropertyType==typeof(bool)) p.SetValue(e,false,null);
  else if (e is IndependentTag || e is SpatialElementTag) throw new InvalidOperationException("This API cannot isolate the annotation body from its leaders."); }
 // Regenerate makes the bounding box reflect the leader removal before it is read.
 doc.Regenerate(); BoundingBoxXYZ bb=e.get_BoundingBox(view); if (bb==null) throw new InvalidOperationException("No body bounding box in this view.");
 var points=new List<Point2>();
 // Each of the eight corners goes through the box Transform into model coordinates before
 // projection, so a transformed box still yields its real corners.
 foreach(double x in new[]{bb.Min.X,bb.Max.X}) foreach(double y in new[]{bb.Min.Y,bb.Max.Y}) foreach(double z in new[]{bb.Min.Z,bb.Max.Z})
 { XYZ p=bb.Transform.OfPoint(new XYZ(x,y,z)); points.Add(Project(p,view)); }
 // The points were read before this rollback, so they still describe the leaderless body, while
 // the model gets its leaders back.
 if (sub.RollBack()!=TransactionStatus.RolledBack) throw new InvalidOperationException("Body probe rollback failed.");
 return points; } catch { if (sub.GetStatus()==TransactionStatus.Started) sub.RollBack(); throw; } } }
 /// <summary>
 /// Depth along the view direction is dropped. Example: with origin (0,0,0), right (1,0,0) and up
 /// (0,1,0), the point (3,4,7) maps to (3,4).
 /// </summary>
 internal static Point2 Project(XYZ p,View v) { XYZ d=p-v.Origin; return new Point2(d.DotProduct(v.RightDirection),d.DotProduct(v.UpDirection)); }
 /// <summary>
 /// Maps a 2D direction back into the model: with line.X 1, line.Y 0 and distance 2, the result is
 /// twice the view's RightDirection.
 /// </summary>
 internal static XYZ Delta(AlignLine line,double distance,View v) { return v.RightDirection.Multiply(line.X*distance)+v.UpDirection.Multiply(line.Y*distance); }
 internal static void Move(Document doc,Element e,XYZ delta) {
 var n=e as TextNote;
 // The note moves through Coord, then each leader end is set back to its recorded point by index,
 // so the leaders stretch instead of travelling with the text.
 if (n!=null) { var old=n.GetLeaders().Select(l=>l.End).ToArray(); n.Coord=n.Coord+delta; var leaders=n.GetLeaders(); if (leaders.Count!=old.Length) throw new InvalidOperationException("Leader count changed."); for(int i=0;i<old.Length;i++) leaders[i].End=old[i]; return; }
 var tag=e as IndependentTag;
 if (tag!=null) {
  TagEnds before=TagEnds.Capture(tag);
  tag.TagHeadPosition=tag.TagHeadPosition+delta;
  before.Restore(tag);
  return;
 }
 if (e is SpatialElementTag) {
  var head=e.GetType().GetProperty("TagHeadPosition"); if (head==null || !head.CanWrite) throw new InvalidOperationException("Spatial tag head cannot be moved by this API.");
  // The leader end is read before anything moves; if a leader exists but cannot be written back,
  // the method throws while the tag is still unchanged.
  var leaderProp=e.GetType().GetProperty("LeaderEnd"); object oldLeader=null; var hasLeader=e.GetType().GetProperty("HasLeader"); if (hasLeader!=null && (bool)hasLeader.GetValue(e,null)) { if (leaderProp==null || !leaderProp.CanWrite) throw new InvalidOperationException("Spatial leader endpoint cannot be preserved by this API."); oldLeader=leaderProp.GetValue(e,null); }
  head.SetValue(e,(XYZ)head.GetValue(e,null)+delta,null); if (oldLeader!=null) leaderProp.SetValue(e,oldLeader,null); return; }
 ElementTransformUtils.MoveElement(doc,e.Id,delta); }
 internal sealed class TagEnds
 {
  internal string[] References; internal XYZ Legacy; internal bool HasLeader; internal LeaderEndCondition Condition;
  internal List<KeyValuePair<Reference,XYZ>> Ends=new List<KeyValuePair<Reference,XYZ>>();
  internal static TagEnds Capture(IndependentTag tag)
  {
   var e=new TagEnds{HasLeader=tag.HasLeader};
   if (!e.HasLeader) return e; e.Condition=tag.LeaderEndCondition;
   var refs=tag.GetTaggedReferences();
   // References are sorted ordinally by stable representation, so Restore's comparison ignores the
   // order in which the API returns them.
   e.References=refs.Select(r=>r.ConvertToStableRepresentation(tag.Document)).OrderBy(x=>x,StringComparer.Ordinal).ToArray();
   // Ends are recorded only for a free condition. A reference is skipped when IsLeaderVisible
   // exists and returns false, and all references are kept when that method is absent.
   if (e.Condition==LeaderEndCondition.Free) foreach(var r in refs)
   { var visible=tag.GetType().GetMethod("IsLeaderVisible",new[]{typeof(Reference)}); if (visible==null || (bool)visible.Invoke(tag,new object[]{r})) e.Ends.Add(new KeyValuePair<Reference,XYZ>(r,tag.GetLeaderEnd(r))); }
   return e;
  }
  internal void Verify(IndependentTag tag)
  {
   var actual=Capture(tag);
   if (actual.HasLeader!=HasLeader || (HasLeader && (actual.Condition!=Condition || !actual.References.SequenceEqual(References) || actual.Ends.Count!=Ends.Count)))
    throw new InvalidOperationException("Tag leader/reference state changed after regeneration.");
   // Ends are compared by position, which relies on GetTaggedReferences giving the same order on
   // both captures.
   for(int i=0;i<Ends.Count;i++) if (!actual.Ends[i].Value.IsAlmostEqualTo(Ends[i].Value)) throw new InvalidOperationException("Free tag leader endpoint moved.");
   if (Legacy!=null && (actual.Legacy==null || !actual.Legacy.IsAlmostEqualTo(Legacy))) throw new InvalidOperationException("Free tag leader endpoint moved.");
  }
  internal void Restore(IndependentTag tag)
  {
   if (tag.HasLeader!=HasLeader) throw new InvalidOperationException("Tag leader state changed.");
   if (!HasLeader) return;
   if (tag.LeaderEndCondition!=Condition) throw new InvalidOperationException("Tag leader condition changed.");
   if (!tag.GetTaggedReferences().Select(r=>r.ConvertToStableRepresentation(tag.Document)).OrderBy(x=>x,StringComparer.Ordinal).SequenceEqual(References)) throw new InvalidOperationException("Tagged references changed.");
   foreach(var end in Ends) tag.SetLeaderEnd(end.Key,end.Value);
  }
 }
}
sealed class AnnotationFilter:ISelectionFilter { readonly Document doc; readonly View view;
 internal AnnotationFilter(Document d,View v) { doc=d; view=v; }
 /// <summary>
 /// Only elements from this filter's document that pass Unsupported can be picked; references are
 /// refused, so picking stays element-level.
 /// </summary>
 public bool AllowElement(Element e) { return doc.Equals(e.Document) && AlignApi.Unsupported(e,view)==null; }
 public bool AllowReference(Reference r,XYZ p) { return false; } }
sealed class DatumFilter:ISelectionFilter { public bool AllowElement(Element e) { return e is CurveElement || e is ReferencePlane || e is Grid || e is Level; } public bool AllowReference(Reference r,XYZ p) { return false; } }
sealed class AlignReference
{
 readonly string stable,owner; readonly bool geometry; internal readonly AlignLine Line;
 internal AlignReference(Document doc,View view,Reference reference,bool isGeometry)
 { stable=reference.ConvertToStableRepresentation(doc); var e=doc.GetElement(reference.ElementId); if(e==null) throw new InvalidOperationException("Reference owner is missing."); owner=e.UniqueId; geometry=isGeometry; Line=Read(doc,view,reference,geometry); }
 /// <summary>
 /// Reparses the stored reference and rereads its line; a missing owner, a different owner or a
 /// different line throws.
 /// </summary>
 internal void Validate(Document doc,View view) { Reference r=Reference.ParseFromStableRepresentation(doc,stable); Element e=doc.GetElement(r.ElementId); if(e==null || e.UniqueId!=owner || !Line.Same(Read(doc,view,r,geometry))) throw new InvalidOperationException("Alignment reference changed. Pick it again."); }
 static AlignLine PlaneLine(Plane p,View v) { return new AlignLine(p.Normal.DotProduct(v.RightDirection),p.Normal.DotProduct(v.UpDirection),p.Normal.DotProduct(p.Origin-v.Origin)); }
 static AlignLine Read(Document doc,View view,Reference r,bool geometry)
 { Element e=doc.GetElement(r.ElementId);
if (e is RevitLinkInstance) throw new InvalidOperationException("Pick a reference in the host document; linked geometry is not supported in this candidate.");
// A level becomes a horizontal plane at its project elevation. Any element that is neither a
// CurveElement nor a Grid gives a null curve, which CurveLine rejects.
if (!geometry) { if(e is ReferencePlane plane) return PlaneLine(plane.GetPlane(),view); if(e is Level level) return PlaneLine(Plane.CreateByNormalAndOrigin(XYZ.BasisZ,new XYZ(0,0,level.ProjectElevation)),view); return CurveLine((e as CurveElement)?.GeometryCurve ?? (e as Grid)?.Curve,view); }
 if (e is FamilyInstance) throw new InvalidOperationException("Family-instance geometry may use symbol coordinates. Pick a host line or datum reference instead.");
var obj=e.GetGeometryObjectFromReference(r); Edge edge=obj as Edge; if(edge!=null) return CurveLine(edge.AsCurve(),view);
PlanarFace face=obj as PlanarFace; if(face!=null) return PlaneLine(Plane.CreateByNormalAndOrigin(face.FaceNormal,face.Origin),view); throw new InvalidOperationException("Select a straight edge or planar face."); }
 /// <summary>
 /// The line passes through two projected points one unit apart along its direction, so only
 /// position and direction count, not the curve's end points.
 /// </summary>
 static AlignLine CurveLine(Curve curve,View view) { Line line=curve as Line; if(line==null) throw new InvalidOperationException("Curved references are unsupported. Select a straight line."); XYZ a=line.Origin,b=a+line.Direction; return AlignLine.Through(AlignApi.Project(a,view),AlignApi.Project(b,view)); }
}
}
