/*
 * Works out which members of a group definition are missing from a placed instance by trying rigid
 * placements of the definition against the members that survive. Point3 and Placement do the
 * vector and transform arithmetic, and Member.Center gives each member a centroid for a quick
 * distance filter. For each placement, Compare links each surviving member to the definition
 * members it could be, then finds a one-to-one matching. Definition members left unmatched are
 * reported as missing. Ambiguous results and results that disagree across placements are returned
 * as failures rather than guessed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Zalnetra.GroupExclusions {
public struct Point3 {
 public double X, Y, Z;
 public Point3(double x,double y,double z){X=x;Y=y;Z=z;}
 public Point3 Plus(Point3 p)=>new Point3(X+p.X,Y+p.Y,Z+p.Z);
 public Point3 Minus(Point3 p)=>new Point3(X-p.X,Y-p.Y,Z-p.Z);
 public Point3 Times(double n)=>new Point3(X*n,Y*n,Z*n);
 public double Distance(Point3 p){var d=Minus(p);return Math.Sqrt(d.X*d.X+d.Y*d.Y+d.Z*d.Z);}
 public double Dot(Point3 p)=>X*p.X+Y*p.Y+Z*p.Z;
 /// <summary>
 /// True only when none of the three coordinates is NaN or infinite; Compare rejects any shape that
 /// has a point failing this.
 /// </summary>
 public bool Finite=>!(double.IsNaN(X)||double.IsNaN(Y)||double.IsNaN(Z)||double.IsInfinity(X)||double.IsInfinity(Y)||double.IsInfinity(Z));
 /// <summary>
 /// Uses the invariant culture so the decimal separator is always '.', with at most three decimals
 /// and no trailing zeros.
 /// </summary>
 public override string ToString()=>string.Format(CultureInfo.InvariantCulture,"{0:0.###}, {1:0.###}, {2:0.###}",X,Y,Z);
}
public sealed class Frame {
 public Point3 Origin;public Point3 X=new Point3(1,0,0),Y=new Point3(0,1,0),Z=new Point3(0,0,1);
 /// <summary>
 /// Subtracts Origin, then projects onto each axis with a dot product. This undoes World only while
 /// X, Y and Z are unit length and mutually perpendicular, as the defaults are.
 /// </summary>
 public Point3 Local(Point3 p){var r=p.Minus(Origin);return new Point3(r.Dot(X),r.Dot(Y),r.Dot(Z));}
 public Point3 World(Point3 p)=>Origin.Plus(X.Times(p.X)).Plus(Y.Times(p.Y)).Plus(Z.Times(p.Z));
}
public sealed class ValueRow {public string Section{get;set;} public string Property{get;set;} public string Value{get;set;} public ValueRow(string section,string property,string value){Section=section;Property=property;Value=value;}}
public sealed class Member {
 public string Key,Name,Category,Family,Type,ElementId,UniqueId;
 public List<Point3> Shape=new List<Point3>(), Bounds=new List<Point3>(); public List<ValueRow> Values=new List<ValueRow>();
 /// <summary>
 /// Arithmetic mean of the shape points, and the zero point for an empty shape. For example,
 /// (0,0,0) and (2,4,0) give (1,2,0).
 /// </summary>
 public Point3 Center=>Shape.Count==0?default(Point3):Shape.Aggregate((a,b)=>a.Plus(b)).Times(1.0/Shape.Count);
}
public sealed class Placement { public double Angle; public int Mirror=1,FlipZ=1;
 /// <summary>
 /// Negates X when mirrored, rotates about Z by Angle, then scales Z by FlipZ. Example: Angle π/2,
 /// Mirror -1, point (1,2,3) gives x=-1, c=0, s=1 and the result (-2,-1,3).
 /// </summary>
 public Point3 Apply(Point3 p){double x=p.X*Mirror,c=Math.Cos(Angle),s=Math.Sin(Angle);return new Point3(c*x-s*p.Y,s*x+c*p.Y,FlipZ*p.Z);}}
public sealed class MatchResult { public bool Resolved;public string Reason;public Placement Placement;public List<int> Missing=new List<int>();}
public static class ExclusionMatcher {
 /// <summary>
 /// Single distance threshold shared by centroid, radius, height and point-by-point comparisons.
 /// </summary>
 public const double Tolerance=0.0032808398950131233;
 /// <summary>
 /// Returns Resolved with the unmatched definition indices and the placement used, or a Failure
 /// with a Reason. Surviving members may never outnumber the definition, and at least one must
 /// remain.
 /// </summary>
 public static MatchResult Compare(IList<Member> definition,IList<Member> actual,double rotationHint) {
  if(actual.Count>definition.Count) return Failure("Reference has fewer members than the selected instance.");
  if(definition.Count>5000) return Failure("More than 5000 direct members; this instance was not classified.");
  if(actual.Count==0) return Failure("No accessible surviving members to establish the excluded locations.");
  if(definition.Concat(actual).Any(m=>m.Shape.Any(p=>!p.Finite))) return Failure("Invalid geometry coordinates.");
  var candidates=Candidates(definition,actual,rotationHint);
  if(candidates==null) return Failure("Too many symmetric placements to determine an unambiguous location.");
  MatchResult best=null;
  // Maps each key to every definition index with that key, so an actual member is only compared
  // with definition members of the same key.
  var byKey=definition.Select((d,i)=>new{Key=d.Key,Index=i}).GroupBy(x=>x.Key).ToDictionary(g=>g.Key,g=>g.Select(x=>x.Index).ToArray());
  var ac=actual.Select(m=>m.Center).ToArray();var dc=definition.Select(m=>m.Center).ToArray();
  int checks=0;
  foreach(var placement in candidates) {
   var edges=new List<int>[actual.Count];
   for(int a=0;a<actual.Count;a++){edges[a]=new List<int>();int[] group;
    if(!byKey.TryGetValue(actual[a].Key,out group))continue;
    foreach(int d in group){
     // The counter is shared across all candidate placements, so the two-million cap limits the
     // total work of one call.
     if(++checks>2000000){return Failure("Matching limit reached; this selection was not classified.");}
     // Cheap centroid necessary condition before invoking the exact multiset comparison.
     if(actual[a].Shape.Count>0&&ac[a].Distance(placement.Apply(dc[d]))>Tolerance)continue;
     if(Same(actual[a],definition[d],placement))edges[a].Add(d);}}
   // A placement is discarded as soon as any surviving member has no compatible definition member
   // under it.
   if(edges.Any(e=>e.Count==0))continue;
   int[] owners=Enumerable.Repeat(-1,definition.Count).ToArray();
   // Builds a maximum bipartite matching one actual member at a time, giving each attempt a fresh
   // visited array. owners[d] ends up as the actual index holding definition member d, or -1.
   bool perfect=true; for(int a=0;a<actual.Count;a++){if(!Assign(a,edges,owners,new bool[definition.Count])){perfect=false;break;}}
   if(!perfect)continue;
   var missing=Enumerable.Range(0,definition.Count).Where(i=>owners[i]<0).ToList();
   // Propagate candidate ambiguity through connected coincident components. A tied partner may be assigned to either member.
   var missingSet=new HashSet<int>(missing);var queue=new Queue<int>(missing);
   // For each missing index q, any actual member that could also have matched q frees the
   // definition member it currently owns. That member is added and followed in turn, so a set
   // larger than the unmatched list means the tie reaches a missing slot.
   while(queue.Count>0){var q=queue.Dequeue();for(int a=0;a<edges.Length;a++){if(!edges[a].Contains(q))continue;int owner=Array.IndexOf(owners,a);if(owner>=0&&missingSet.Add(owner))queue.Enqueue(owner);}}
   // Ends the whole call, not just this placement.
   if(missingSet.Count!=missing.Count)return Failure("Coincident repeated members have more than one valid match.");
   var result=new MatchResult{Resolved=true,Missing=missing,Placement=placement};
   if(best!=null){
     // Candidate transforms may produce different mathematical location assignments when
     // the shape has rotational/mirror symmetry. Those candidates are equivalent only when
     // their corresponding geometry is congruent at every missing member.
     if(!best.Missing.SequenceEqual(missing)||best.Missing.Any(i=>!SameShape(definition[i].Shape.Select(best.Placement.Apply).ToList(),definition[i].Shape.Select(placement.Apply).ToList()))) return Failure("Surviving members allow different excluded locations; no location was guessed.");
   }
   // Kept only after agreeing with every earlier resolved placement on the same missing indices
   // and congruent transformed shapes.
   best=result;
  }
  return best??Failure("Members could not be matched safely to the definition (geometry, type or placement differs).");
 }
 /// <summary>
 /// Augmenting-path step. It tries each allowed definition member for this actual member, and if
 /// that member is taken it recursively tries to move its current owner elsewhere. seen stops a
 /// definition member being revisited in one search.
 /// </summary>
 static bool Assign(int actual,List<int>[] edges,int[] owners,bool[] seen){foreach(int d in edges[actual]){if(seen[d])continue;seen[d]=true;if(owners[d]<0||Assign(owners[d],edges,owners,seen)){owners[d]=actual;return true;}}return false;}
 /// <summary>
 /// Returns null once more than 256 distinct placements accumulate, which Compare reports as too
 /// symmetric.
 /// </summary>
 static List<Placement> Candidates(IList<Member> definition,IList<Member> actual,double hint){
  var results=new List<Placement>();
  // Normalises the angle through Atan2 of its sine and cosine, then skips it if a placement with
  // the same mirror and flip lies within 1e-8 radians, measured around the circle.
  Action<double,int,int>add=(angle,mirror,flip)=>{angle=Math.Atan2(Math.Sin(angle),Math.Cos(angle));if(!results.Any(p=>p.Mirror==mirror&&p.FlipZ==flip&&Math.Abs(Math.Atan2(Math.Sin(p.Angle-angle),Math.Cos(p.Angle-angle)))<1e-8))results.Add(new Placement{Angle=angle,Mirror=mirror,FlipZ=flip});};
  // Seeds up to eight placements: the hint angle and zero, each with all four mirror and flip sign
  // combinations.
  foreach(int m in new[]{1,-1})foreach(int f in new[]{1,-1}){add(hint,m,f);add(0,m,f);}
  // Bounded fallback only. The rarest off-axis surviving member, if any, provides additional candidate angles.
  var anchor=actual.Where(m=>m.Shape.Count>0&&Math.Sqrt(m.Center.X*m.Center.X+m.Center.Y*m.Center.Y)>ExclusionMatcher.Tolerance).OrderBy(m=>definition.Count(d=>d.Key==m.Key)).FirstOrDefault();
  // A definition member can only be the anchor's image if its distance from the Z axis matches the
  // anchor's within Tolerance, since rotation about Z preserves that distance.
  if(anchor!=null){var value=anchor.Center;foreach(var a in definition.Where(m=>m.Key==anchor.Key&&m.Shape.Count>0)){var d=a.Center;if(Math.Abs(Math.Sqrt(value.X*value.X+value.Y*value.Y)-Math.Sqrt(d.X*d.X+d.Y*d.Y))>ExclusionMatcher.Tolerance)continue;
   foreach(int mirror in new[]{1,-1}){
    foreach(int flip in new[]{1,-1}){
     if(Math.Abs(value.Z-flip*d.Z)>ExclusionMatcher.Tolerance)continue;
    // The angle rotates the mirrored definition centroid onto the anchor centroid. Actual (0,1)
    // against definition (1,0) with mirror 1 gives π/2 − 0 = π/2.
    add(Math.Atan2(value.Y,value.X)-Math.Atan2(d.Y,mirror*d.X),mirror,flip);}}
    // Checked after each definition member of the anchor's key.
    if(results.Count>256)return null;}}
  return results;
 }
 static bool Same(Member actual,Member reference,Placement pose){return actual.Key==reference.Key&&SameShape(actual.Shape,reference.Shape.Select(pose.Apply).ToList());}
 /// <summary>
 /// Needs equal point counts. It greedily pairs each point of a with the nearest unused point of b
 /// within Tolerance, and on equal distances the later index wins.
 /// </summary>
 static bool SameShape(IList<Point3>a,IList<Point3>b){if(a.Count!=b.Count)return false;bool[] used=new bool[b.Count];foreach(var p in a){int best=-1;double score=Tolerance;for(int i=0;i<b.Count;i++){if(used[i])continue;double d=p.Distance(b[i]);if(d<=score){best=i;score=d;}}if(best<0)return false;used[best]=true;}return true;}
 static MatchResult Failure(string reason)=>new MatchResult{Reason=reason};
}
}
