/*
 * Turns the plan-view geometry of a Revit family instance into world points and measures it in a
 * frame aligned with the opening. OpeningFrame builds horizontal right, vertical up and outward
 * facing axes from the instance's facing direction. It projects the points into those axes to get
 * padded bounds, an elevation marker position, or a section box. PlanRepresentation walks the
 * instance's view-specific geometry and collects tessellated points, adding each arc's extreme
 * points along the frame axes so the bounds are not undercut by tessellation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Element = Autodesk.Revit.DB.Element;
namespace Zalnetra.DoorWindowSchedules.ViewCreator{
/// <summary>
/// Unit throws when the length is below 1e-9, so a zero direction fails loudly instead of producing
/// NaN components.
/// </summary>
public struct Vector3{public Vector3(double x,double y,double z){X=x;Y=y;Z=z;}public double X,Y,Z;public Vector3 Add(Vector3 other)=>new Vector3(X+other.X,Y+other.Y,Z+other.Z);public Vector3 Subtract(Vector3 other)=>new Vector3(X-other.X,Y-other.Y,Z-other.Z);public Vector3 Multiply(double value)=>new Vector3(X*value,Y*value,Z*value);public double Dot(Vector3 other)=>X*other.X+Y*other.Y+Z*other.Z;public Vector3 Cross(Vector3 other)=>new Vector3(Y*other.Z-Z*other.Y,Z*other.X-X*other.Z,X*other.Y-Y*other.X);public double Length=>Math.Sqrt(Dot(this));public Vector3 Unit(){double length=Length;if(length<1e-9)throw new InvalidOperationException("Opening orientation vector is zero.");return Multiply(1/length);}}
/// <summary>
/// The fields start inverted, so the first Include sets both minimum and maximum; a MinX still at
/// double.MaxValue means no point was added.
/// </summary>
public sealed class LocalBounds{public double MinX=double.MaxValue,MinY=double.MaxValue,MinZ=double.MaxValue,MaxX=double.MinValue,MaxY=double.MinValue,MaxZ=double.MinValue;public void Include(Vector3 point){MinX=Math.Min(MinX,point.X);MinY=Math.Min(MinY,point.Y);MinZ=Math.Min(MinZ,point.Z);MaxX=Math.Max(MaxX,point.X);MaxY=Math.Max(MaxY,point.Y);MaxZ=Math.Max(MaxZ,point.Z);} }
/// <summary>
/// Facing is flattened to horizontal, and right is up × outward; facing (0,1,0) gives right
/// (-1,0,0). Hand only checks consistency: a non-zero hand less than 0.25 aligned with right
/// throws. SectionFrame keeps up and uses facing × up as its new facing, so for facing (0,1,0) the
/// section facing is (1,0,0) and its right is the old facing. SectionPlacement requires the points
/// to straddle local z=0; with MinZ -0.3, MaxZ 0.5 and depth 1, Far is 1.5. SignedPlanAngle returns
/// radians in (-π, π], positive counter-clockwise: from (1,0) to (0,1) it is π/2.
/// </summary>
public sealed class OpeningFrame{public static OpeningFrame Create(Vector3 origin,Vector3 hand,Vector3 facing,bool mirrored){var worldUp=new Vector3(0,0,1);var outward=new Vector3(facing.X,facing.Y,0).Unit();var right=worldUp.Cross(outward).Unit();if(hand.Length>1e-9){var alignment=Math.Abs(right.Dot(hand.Unit()));if(alignment<.25)throw new InvalidOperationException("Opening hand and facing directions are inconsistent.");}return new OpeningFrame{Origin=origin,Right=right,Up=worldUp,Facing=outward};}public Vector3 Origin,Right,Up,Facing;public Vector3 ToLocal(Vector3 point){var offset=point.Subtract(Origin);return new Vector3(offset.Dot(Right),offset.Dot(Up),offset.Dot(Facing));}public Vector3 FromLocal(double x,double y,double z)=>Origin.Add(Right.Multiply(x)).Add(Up.Multiply(y)).Add(Facing.Multiply(z));public OpeningFrame SectionFrame(){var viewDirection=Facing.Cross(Up);var right=viewDirection.Unit();var orthogonalUp=Up.Cross(right).Unit();return new OpeningFrame{Origin=Origin,Right=orthogonalUp,Up=Up,Facing=right};}public Vector3 ElevationMarkerPoint(IEnumerable<Vector3> points,double clearance){if(clearance<=0)throw new ArgumentOutOfRangeException(nameof(clearance));var bounds=Bounds(points,0,0,0);return FromLocal(0,0,bounds.MinZ-clearance);}public LocalBounds Bounds(IEnumerable<Vector3> points,double side,double vertical,double depth){var bounds=new LocalBounds();foreach(var point in points)bounds.Include(ToLocal(point));if(bounds.MinX==double.MaxValue)throw new InvalidOperationException("Opening bounds are unavailable.");bounds.MinX-=side;bounds.MaxX+=side;bounds.MinY-=vertical;bounds.MaxY+=vertical;bounds.MinZ-=depth;bounds.MaxZ+=depth;return bounds;}public SectionPlacement SectionPlacement(IEnumerable<Vector3> points,double side,double vertical,double forwardDepth){if(forwardDepth<=0)throw new ArgumentOutOfRangeException(nameof(forwardDepth));var bounds=Bounds(points,0,0,0);if(bounds.MinZ>1e-7||bounds.MaxZ<-1e-7)throw new InvalidOperationException("The section cut plane does not intersect the opening bounds.");return new SectionPlacement{MinX=bounds.MinX-side,MaxX=bounds.MaxX+side,MinY=bounds.MinY-vertical,MaxY=bounds.MaxY+vertical,Near=0,Far=Math.Max(Math.Abs(bounds.MinZ),Math.Abs(bounds.MaxZ))+forwardDepth,CutPlaneIntersectsOpening=true};}public static double SignedPlanAngle(Vector3 from,Vector3 to){var first=new Vector3(from.X,from.Y,0).Unit();var second=new Vector3(to.X,to.Y,0).Unit();return Math.Atan2(first.X*second.Y-first.Y*second.X,first.X*second.X+first.Y*second.Y);} }
/// <summary>
/// Extents are in the local frame coordinates used to build the placement.
/// </summary>
public sealed class SectionPlacement{public double MinX,MaxX,MinY,MaxY,Near,Far;public bool CutPlaneIntersectsOpening;}
/// <summary>
/// Margins are converted from millimetres to Revit internal units. Geometry is requested for the
/// given view with hidden objects excluded, so only the plan representation is read, and the
/// options are disposed even if reading throws. An empty result throws instead of falling back to a
/// bounding box.
/// </summary>
internal static class PlanRepresentation{internal static double InternalMargin(double millimetres)=>UnitUtils.ConvertToInternalUnits(millimetres,UnitTypeId.Millimeters);internal static List<Vector3> Read(FamilyInstance instance,ViewPlan view){string diagnostic;return Read(instance,view,null,out diagnostic);}internal static List<Vector3> Read(FamilyInstance instance,ViewPlan view,OpeningFrame frame,out string diagnostic){var points=new List<Vector3>();int curves=0;var options=new Autodesk.Revit.DB.Options{View=view,IncludeNonVisibleObjects=false};try{Add(instance.get_Geometry(options),Transform.Identity,points,frame,ref curves);}finally{options.Dispose();}if(points.Count==0)throw new InvalidOperationException("No visible plan geometry returned. No bounding-box fallback was used; inspect this family in Revit.");diagnostic="Plan boundary from view geometry; "+curves+" curves. "+(curves==0?"No symbolic curves returned; visual acceptance required.":"Symbolic completeness requires Revit visual acceptance.");return points;}
/// <summary>
/// Recurses through nested geometry and carries the accumulated transform into world coordinates.
/// </summary>
static void Add(GeometryElement geometry,Transform transform,List<Vector3> points,OpeningFrame frame,ref int curves){if(geometry==null)return;foreach(var item in geometry){
    // The outer transform is multiplied by the instance's own transform, so deeply nested symbol
    // geometry lands in the right place.
    if(item is GeometryInstance instance){Add(instance.GetSymbolGeometry(),transform.Multiply(instance.Transform),points,frame,ref curves);continue;}
    // Only free-standing curves are counted, and that count is what the diagnostic reports.
    if(item is Curve curve){curves++;AddCurve(curve,transform,points,frame);}
    else if(item is Solid solid){
        // Solid edges add points but do not raise the curve count.
        foreach(Edge edge in solid.Edges)AddCurve(edge.AsCurve(),transform,points,frame);
    }
    else if(item is Mesh mesh){foreach(XYZ point in mesh.Vertices)Include(transform.OfPoint(point),points);}
    else if(item is PolyLine poly){foreach(XYZ point in poly.GetCoordinates())Include(transform.OfPoint(point),points);}
}}
/// <summary>
/// The tessellated points come first, and for arcs the extreme points below are added on top.
/// </summary>
static void AddCurve(Curve curve,Transform transform,List<Vector3> points,OpeningFrame frame){foreach(XYZ point in curve.Tessellate())Include(transform.OfPoint(point),points);
    // Along an axis a, the point c+u·cos t+v·sin t is extreme where t = atan2(v·a, u·a) and at
    // that angle plus π. Each candidate is shifted by whole turns to the first value not below
    // start and kept only if it is at most end. For example, start 0, end π/2 and candidate -π/4
    // moves to 7π/4 and is dropped. Unbound arcs use the full circle 0..2π, and without a frame
    // the world X and Y axes are used.
    var arc=curve as Arc;if(arc==null)return;var center=transform.OfPoint(arc.Center);var uAxis=transform.OfVector(arc.XDirection).Multiply(arc.Radius);var vAxis=transform.OfVector(arc.YDirection).Multiply(arc.Radius);var localAxes=frame==null?new[]{new Vector3(1,0,0),new Vector3(0,1,0)}:new[]{frame.Right,frame.Facing};double start=arc.IsBound?arc.GetEndParameter(0):0,end=arc.IsBound?arc.GetEndParameter(1):Math.PI*2;foreach(var axis in localAxes){double angle=Math.Atan2(vAxis.X*axis.X+vAxis.Y*axis.Y+vAxis.Z*axis.Z,uAxis.X*axis.X+uAxis.Y*axis.Y+uAxis.Z*axis.Z);for(int branch=0;branch<2;branch++){double candidate=angle+branch*Math.PI;candidate+=Math.Ceiling((start-candidate)/(Math.PI*2))*2*Math.PI;if(candidate<=end+1e-10)Include(center.Add(uAxis.Multiply(Math.Cos(candidate))).Add(vAxis.Multiply(Math.Sin(candidate))),points);}}
    }static void Include(XYZ point,List<Vector3> points){points.Add(new Vector3(point.X,point.Y,point.Z));}}
}
