/*
 * Averages the points by adding each offset from the first point, divided by the count, back onto
 * that first point. Returns false for null, empty or non-finite input.
 */
using System; using System.Collections.Generic;
namespace Zalnetra.InPlaceFamilies {
 public static class BoundaryAnchor { public static bool TryMean(IList<Point3> points, out Point3 mean){mean=default(Point3);if(points==null||points.Count==0)return false;Point3 anchor=points[0],offset=new Point3(0,0,0);foreach(var p in points){if(!p.Finite)return false;var d=p-anchor;offset=new Point3(offset.X+d.X/points.Count,offset.Y+d.Y/points.Count,offset.Z+d.Z/points.Count);}mean=new Point3(anchor.X+offset.X,anchor.Y+offset.Y,anchor.Z+offset.Z);return mean.Finite;}}
}
