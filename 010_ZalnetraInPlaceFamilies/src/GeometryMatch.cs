/*
 * Finds a rigid transform that carries one shape's solids onto another's, and proves it by
 * comparing every transformed solid with a target solid. Find first checks that a shape matches
 * itself, then tries a boundary-anchor shift and a centroid shift, and finally rotations built
 * from each shape's dominant directions. It returns the first transform that Equivalent accepts
 * and throws otherwise. Every attempt is logged in the MatchDiagnostics entries added to the
 * report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
namespace Zalnetra.InPlaceFamilies{
internal static class GeometryMatch
{public static Transform Find(Shape a,Shape b,AuditReport report){var self=new MatchDiagnostics{Name="Reference self-match control"};report.MatchChecks.Add(self);if(!Equivalent(a.Parts,a.Parts,Transform.Identity,self))throw new InvalidOperationException("Matcher self-control failed. Pair result is not reliable; see diagnostics. No model changes.");report.Messages.Add("Reference self-match control: PASS.");var diagnostics=new MatchDiagnostics{Name="Candidate pair"};report.MatchChecks.Add(diagnostics);var ac=a.Center();var bc=b.Center();var aa=a.Parts.SelectMany(p=>p.AnchorPoints).ToList();var ba=b.Parts.SelectMany(p=>p.AnchorPoints).ToList();Point3 am=default(Point3),bm=default(Point3);bool bothBoundary=aa.Count==ba.Count&&BoundaryAnchor.TryMean(aa,out am)&&BoundaryAnchor.TryMean(ba,out bm);XYZ aBoundary=ac,bBoundary=bc;if(bothBoundary){aBoundary=new XYZ(am.X,am.Y,am.Z);bBoundary=new XYZ(bm.X,bm.Y,bm.Z);report.Messages.Add("Boundary anchor candidate enabled; points: "+aa.Count+"; translation difference from approximate centroid (mm): "+((bBoundary-aBoundary-(bc-ac)).GetLength()*304.8).ToString("G12",CultureInfo.InvariantCulture));var translation=Transform.CreateTranslation(bBoundary-aBoundary);if(Equivalent(a.Parts,b.Parts,translation,diagnostics))return translation;}
// The shift between the approximate centres is still tried when the boundary-anchor shift fails,
// and it logs into the same diagnostics entry.
var translationOnly=Transform.CreateTranslation(bc-ac);if(Equivalent(a.Parts,b.Parts,translationOnly,diagnostics))return translationOnly;
var candidates=Directions(a);var targetDirections=Directions(b);
// The source frame sits at a's centre and uses a's first pair of directions that are not
// near-parallel (|dot| < 0.999).
Transform source=null;foreach(var first in candidates){foreach(var second in candidates)if(Math.Abs(first.DotProduct(second))<.999){source=Frame(ac,first,second);break;}if(source!=null)break;}if(source==null)throw new InvalidOperationException("Rotation frame unavailable; pair NOT PROVEN.");
var searchStart=Stopwatch.StartNew();int searches=0;
foreach(var sourceAxis in targetDirections)foreach(var secondAxis in targetDirections)
{if(Math.Abs(sourceAxis.DotProduct(secondAxis))>.999)continue;
// Each ordered pair of non-parallel target directions is tried with four sign flips, so eight
// directions give at most 56 pairs and 224 trials.
for(int sx=1;sx>=-1;sx-=2)for(int sy=1;sy>=-1;sy-=2){if(++searches>256||searchStart.Elapsed.TotalSeconds>15)throw new InvalidOperationException("Rigid-match search budget exhausted; pair NOT PROVEN.");
// Both frames are right-handed, so this is a proper rotation taking a's centre to b's, and a
// mirror image is never produced.
var rotation=Frame(bc,sourceAxis*sx,secondAxis*sy).Multiply(source.Inverse);
// The anchored variant keeps the rotation but sets the origin so that R·aBoundary + origin =
// bBoundary.
if(bothBoundary){var r=Transform.Identity;r.BasisX=rotation.BasisX;r.BasisY=rotation.BasisY;r.BasisZ=rotation.BasisZ;r.Origin=bBoundary-r.OfVector(aBoundary);if(Equivalent(a.Parts,b.Parts,r,diagnostics))return r;}
if(Equivalent(a.Parts,b.Parts,rotation,diagnostics))return rotation;}}
throw new InvalidOperationException("No verified rigid match. Different, mirrored-only, or unsupported geometry.");}
/// <summary>
/// Directions are ranked by their weight and normalised, then dropped when |dot| &gt; 0.999999999
/// with one already kept, so opposite directions count once. At most eight are kept.
/// </summary>
static List<XYZ> Directions(Shape shape){var all=new List<Tuple<double,XYZ>>();foreach(var part in shape.Parts)all.AddRange(part.Directions);var result=new List<XYZ>();foreach(var item in all.OrderByDescending(x=>x.Item1)){var v=item.Item2.Normalize();if(!result.Any(x=>Math.Abs(x.DotProduct(v))>.999999999))result.Add(v);if(result.Count==8)break;}return result;}
/// <summary>
/// y loses its component along x, and BasisZ = x × y, which makes the frame orthonormal and
/// right-handed.
/// </summary>
static Transform Frame(XYZ origin,XYZ x,XYZ y){x=x.Normalize();y=(y-x*x.DotProduct(y)).Normalize();Transform t=Transform.Identity;t.Origin=origin;t.BasisX=x;t.BasisY=y;t.BasisZ=x.CrossProduct(y);return t;}
/// <summary>
/// Each source solid is transformed once and compared with every target, so matrix[i,j] says
/// whether source i can pair with target j. A transform exception rejects the whole candidate.
/// </summary>
public static bool Equivalent(IList<Part> source,IList<Part> target,Transform transform,MatchDiagnostics diagnostics=null)
{diagnostics=diagnostics??new MatchDiagnostics();diagnostics.Transforms++;if(source.Count!=target.Count||source.Count==0||source.Count>64)return diagnostics.Reject("Solid count / budget",source.Count+" versus "+target.Count);var matrix=new bool[source.Count,target.Count];for(int i=0;i<source.Count;i++)
    {Solid transformed;try{transformed=SolidUtils.CreateTransformed(source[i].Solid,transform);}catch(Exception ex){return diagnostics.Reject("Solid transform exception",ex.Message);}
        // When MatchPolicy.RequireMaterials is set, different materials reject the pair without
        // any geometry comparison.
        using(transformed)for(int j=0;j<target.Count;j++){diagnostics.SolidComparisons++;matrix[i,j]=MatchPolicy.RequireMaterials&&source[i].Material!=target[j].Material?diagnostics.Reject("Material identity",ReFamilyApi.Number(source[i].Material)+" versus "+ReFamilyApi.Number(target[j].Material)):SameSolid(transformed,target[j].Solid,diagnostics);}}
    return MatchPolicy.OneToOne(matrix);}
/// <summary>
/// canonical is one micrometre in feet, cubed (about 3.53e-17 ft³), and it is the absolute floor
/// passed to the volume and area checks.
/// </summary>
static bool SameSolid(Solid a,Solid b,MatchDiagnostics diagnostics)
{double canonical=Math.Pow(3.2808398950131235e-06,3);if(!MatchPolicy.Near(a.Volume,b.Volume,canonical,1e-9))return diagnostics.Reject("Volume",a.Volume.ToString("G17",CultureInfo.InvariantCulture)+" versus "+b.Volume.ToString("G17",CultureInfo.InvariantCulture));
if(!MatchPolicy.Near(a.SurfaceArea,b.SurfaceArea,canonical,1e-8))return diagnostics.Reject("Surface area",a.SurfaceArea.ToString("G17",CultureInfo.InvariantCulture)+" versus "+b.SurfaceArea.ToString("G17",CultureInfo.InvariantCulture));
// Box corners that differ by more than one micrometre are only logged. 304.8 converts feet to
// millimetres.
XYZ[] ba=Bounds(a),bb=Bounds(b);if(ba[0].DistanceTo(bb[0])>3.2808398950131235e-06||ba[1].DistanceTo(bb[1])>3.2808398950131235e-06)diagnostics.Observe("Enclosing box difference (not a rejection)","corner delta mm: "+(ba[0].DistanceTo(bb[0])*304.8).ToString("G12",CultureInfo.InvariantCulture)+", "+(ba[1].DistanceTo(bb[1])*304.8).ToString("G12",CultureInfo.InvariantCulture));
// A false analytic result is final. Only an exception lets the check go on to the boolean test.
try
{if(AnalyticBoundary.Same(RevitBoundaryReader.Read(a),RevitBoundaryReader.Read(b)))return diagnostics.Accept("analytic surfaces and closed boundary loops");return diagnostics.Reject("Analytic boundary mismatch","Supported boundary comparison did not prove equality; no tolerance relaxation.");}
catch(Exception ex){diagnostics.Observe("Analytic boundary unavailable",ex.Message);}
try{
    // For volumes of 2 and 3 ft³, the limit is max(3.53e-17, 2e-9) = 2e-9 ft³.
    double limit=Math.Max(canonical,Math.Min(a.Volume,b.Volume)*1e-9);
    using(var difference=BooleanOperationsUtils.ExecuteBooleanOperation(a,b,BooleanOperationsType.Difference))
    using(var reverse=BooleanOperationsUtils.ExecuteBooleanOperation(b,a,BooleanOperationsType.Difference))
    {
        // Both differences are needed, because a − b alone is empty whenever a lies inside b.
        if(Math.Abs(difference.Volume)<=limit&&Math.Abs(reverse.Volume)<=limit)return diagnostics.Accept("Boolean difference");
        return diagnostics.Reject("Boolean difference","difference ft3: "+difference.Volume.ToString("G12",CultureInfo.InvariantCulture)+", "+reverse.Volume.ToString("G12",CultureInfo.InvariantCulture)+"; limit: "+limit.ToString("G12",CultureInfo.InvariantCulture));
    }
}
catch(Exception ex)
{diagnostics.Reject("Boolean exception",ex.Message);try{if(AnalyticBoundary.Same(RevitBoundaryReader.Read(a),RevitBoundaryReader.Read(b)))return diagnostics.Accept("analytic surfaces and closed boundary loops");return diagnostics.Reject("Analytic boundary mismatch","Supported surface/loop comparison did not prove equality.");}catch(Exception fallbackError){return diagnostics.Reject("Analytic boundary unavailable",fallbackError.Message);}}}
/// <summary>
/// The box is expressed in its own Transform, so its eight corners are mapped to model space and
/// reduced to an axis-aligned min and max.
/// </summary>
static XYZ[] Bounds(Solid solid){var box=solid.GetBoundingBox();var points=new List<XYZ>();foreach(double x in new[]{box.Min.X,box.Max.X})foreach(double y in new[]{box.Min.Y,box.Max.Y})foreach(double z in new[]{box.Min.Z,box.Max.Z})points.Add(box.Transform.OfPoint(new XYZ(x,y,z)));return new[]{new XYZ(points.Min(p=>p.X),points.Min(p=>p.Y),points.Min(p=>p.Z)),new XYZ(points.Max(p=>p.X),points.Max(p=>p.Y),points.Max(p=>p.Z))};}
}
}
