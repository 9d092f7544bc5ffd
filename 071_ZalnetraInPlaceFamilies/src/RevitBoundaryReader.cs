/*
 * Converts a Revit solid into BoundaryFace records for an analytic fallback, accepting only planar
 * faces and circular cylinders bounded by lines and arcs. Each record keeps the face area, its
 * plane or axis data, and its edge loops as BoundaryCurve lists. Curves are taken in the face's
 * own orientation. Any other face or curve type, a non-circular cylinder, or a count over the
 * budgets throws NotSupportedException instead of returning partial data.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies
{
  internal static class RevitBoundaryReader
  {
    public static List<BoundaryFace> Read(Solid solid)
    {
      // The face budget is checked before any face is read.
      if(solid.Faces.Size>256)throw new NotSupportedException("Analytic face count budget exceeded.");
      var faces=new List<BoundaryFace>();
      foreach(Face f in solid.Faces)
      {
        var bf=new BoundaryFace{Area=f.Area};
        var plane=f as PlanarFace;var cyl=f as CylindricalFace;
        if(plane!=null){bf.Kind="plane";bf.Origin=Point(plane.Origin);bf.Normal=Point(plane.FaceNormal.Normalize());}
        else if(cyl!=null)
        {
          var radiusX=cyl.get_Radius(0);var radiusY=cyl.get_Radius(1);var axis=cyl.Axis.Normalize();
          // The cylinder is accepted only if both radius vectors have nearly equal length and are
          // perpendicular to each other and to the axis. Otherwise an elliptical or skewed surface
          // would be recorded as round, using radiusX's length.
          if(!MatchPolicy.Near(radiusX.GetLength(),radiusY.GetLength(),3.2808398950131235e-06,1e-9)||Math.Abs(radiusX.Normalize().DotProduct(radiusY.Normalize()))>1e-10||Math.Abs(radiusX.Normalize().DotProduct(axis))>1e-10||Math.Abs(radiusY.Normalize().DotProduct(axis))>1e-10)throw new NotSupportedException("Non-circular cylinder is not supported by analytic fallback.");
          bf.Kind="cylinder";bf.Origin=Point(cyl.Origin);bf.Normal=Point(axis);bf.Radius=radiusX.GetLength();
        }
        else throw new NotSupportedException("Analytic fallback does not support "+f.GetType().Name+".");
        foreach(EdgeArray loop in f.EdgeLoops)
        {
          // The loop check runs before each loop is added, so at most 64 loops per face and 512
          // edges per loop get through.
          if(loop.Size>512||bf.Loops.Count>=64)throw new NotSupportedException("Analytic boundary budget exceeded.");
          var curves=new List<BoundaryCurve>();
          foreach(Edge edge in loop)
          {
            using(var curve=edge.AsCurveFollowingFace(f))
            {
              var boundary=new BoundaryCurve();
              var arc=curve as Arc;
              if(curve is Line&&curve.IsBound)boundary.Kind="line";
              else if(arc!=null)
              {
                boundary.Kind="arc";boundary.Center=Point(arc.Center);boundary.Normal=Point(arc.Normal.Normalize());boundary.Radius=arc.Radius;
                // An unbound arc, or one whose length is near 2πr, counts as a full circle. For
                // example, radius 1 with length 6.2832 matches. Full circles keep no start, mid or
                // end point.
                boundary.FullCircle=!curve.IsBound||MatchPolicy.Near(arc.Length,Math.PI*2*arc.Radius,1e-12,1e-12);
                if(!boundary.FullCircle)boundary.Mid=Point(arc.Evaluate(0.5,true));
              }
              else throw new NotSupportedException("Analytic fallback does not support "+curve.GetType().Name+".");
              if(!boundary.FullCircle){boundary.Start=Point(curve.GetEndPoint(0));boundary.End=Point(curve.GetEndPoint(1));}
              curves.Add(boundary);
            }
          }
          bf.Loops.Add(curves);
        }
        faces.Add(bf);
      }
      return faces;
    }
    static Point3 Point(XYZ p){return new Point3(p.X,p.Y,p.Z);}
  }
}
