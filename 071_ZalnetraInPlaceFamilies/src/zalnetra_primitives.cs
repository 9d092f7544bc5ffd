/*
 * Compares two analytic boundary descriptions for geometric equality: lists of plane or cylinder
 * faces, each bounded by closed loops of line and arc edges. The fixed distance tolerance is
 * 1e-6/0.3048, one micrometre expressed in feet. Same first validates both inputs. It then fills
 * boolean matrices covering every face pair, and inside SameFace every loop pair, and leaves the
 * final matching of each matrix to MatchPolicy.OneToOne. Loops compare regardless of their
 * starting edge or direction, and curves regardless of endpoint order.
 */
using System;
using System.Collections.Generic;

namespace Zalnetra.InPlaceFamilies
{
    public struct Point3
    {
        public double X, Y, Z;
        public Point3(double x, double y, double z) { X=x; Y=y; Z=z; }
        public static Point3 operator -(Point3 a, Point3 b) { return new Point3(a.X-b.X,a.Y-b.Y,a.Z-b.Z); }
        public double Dot(Point3 b) { return X*b.X+Y*b.Y+Z*b.Z; }
        public double Length { get { return Math.Sqrt(Dot(this)); } }
        public bool Finite { get { return MatchPolicy.Near(X,X,0,0) && MatchPolicy.Near(Y,Y,0,0) && MatchPolicy.Near(Z,Z,0,0); } }
    }

    public sealed class BoundaryCurve
    {
        public string Kind;
        public Point3 Start,End,Mid,Center,Normal;
        public double Radius;
        public bool FullCircle;
    }

    public sealed class BoundaryFace
    {
        public string Kind;
        public Point3 Origin,Normal;
        public double Radius,Area;
        /// <summary>
        /// Each inner list is one closed loop of edges; Valid requires 1 to 64 loops per face and 1
        /// to 512 edges per loop.
        /// </summary>
        public readonly List<List<BoundaryCurve>> Loops=new List<List<BoundaryCurve>>();
    }

    public static class AnalyticBoundary
    {
        public static bool Same(IList<BoundaryFace> a,IList<BoundaryFace> b)
        {
            if(!Valid(a)||!Valid(b)||a.Count!=b.Count)return false;
            // Each face of a is tested against every face of b, so face order in the two lists
            // does not affect the matrix; OneToOne decides the result from it.
            bool[,] af=new bool[a.Count,b.Count];for(int i=0;i<a.Count;i++)for(int j=0;j<b.Count;j++)af[i,j]=SameFace(a[i],b[j]);return MatchPolicy.OneToOne(af);
        }
        static bool Valid(IList<BoundaryFace> faces)
        {
            if(faces==null||faces.Count==0||faces.Count>256)return false;
            foreach(BoundaryFace face in faces)
            {
                if(face==null||(face.Kind!="plane"&&face.Kind!="cylinder")||!face.Origin.Finite||!Unit(face.Normal)||!Positive(face.Area)||(face.Kind=="cylinder"&&!Positive(face.Radius))||face.Loops.Count==0||face.Loops.Count>64)return false;
                foreach(List<BoundaryCurve> loop in face.Loops)
                {
                    if(loop==null||loop.Count==0||loop.Count>512)return false;
                    for(int i=0;i<loop.Count;i++)
                    {
                        BoundaryCurve edge=loop[i];
                        if(!ValidCurve(edge))return false;
                        // A full-circle edge closes on itself, so it is accepted only as the
                        // single edge of its loop and skips the join check.
                        if(edge.FullCircle){if(loop.Count==1)continue;return false;}
                        // The modulo wraps the last edge back to the first: in a three-edge loop,
                        // i=2 checks loop[2].End against loop[0].Start, so the loop must be
                        // closed.
                        if(loop[(i+1)%loop.Count]==null||!Close(edge.End,loop[(i+1)%loop.Count].Start))return false;
                    }
                }
            }
            return true;
        }
        static bool ValidCurve(BoundaryCurve c)
        {
            if(c==null)return false;
            // A line must not be flagged FullCircle and must be longer than the tolerance, so
            // degenerate segments fail.
            if(c.Kind=="line")return !c.FullCircle&&c.Start.Finite&&c.End.Finite&&(c.End-c.Start).Length>1e-6/0.3048;
            if(c.Kind!="arc"||!c.Center.Finite||!Unit(c.Normal)||!Positive(c.Radius))return false;
            if(c.FullCircle)return true;
            foreach(Point3 p in new[]{c.Start,c.End,c.Mid})
                if(!p.Finite||!MatchPolicy.Near((p-c.Center).Length,c.Radius,1e-6/0.3048,1e-9)||Math.Abs((p-c.Center).Dot(c.Normal))>1e-6/0.3048)return false;
            // Coinciding endpoints are rejected, so a closed arc has to be flagged FullCircle
            // instead.
            return !Close(c.Start,c.End);
        }
        static bool SameFace(BoundaryFace a,BoundaryFace b)
        {
            if(a.Kind!=b.Kind||a.Loops.Count!=b.Loops.Count||!Parallel(a.Normal,b.Normal)||!MatchPolicy.Near(a.Area,b.Area,Math.Pow(1e-6/0.3048,2),1e-8))return false;
            Point3 d=b.Origin-a.Origin;
            // Planes may have different origins, as long as b's origin lies on a's plane within
            // tolerance.
            if(a.Kind=="plane"){if(Math.Abs(d.Dot(a.Normal))>1e-6/0.3048)return false;}
            else
            {
                if(!MatchPolicy.Near(a.Radius,b.Radius,1e-6/0.3048,1e-9))return false;
                // For cylinders only the part of the origin offset perpendicular to the axis
                // counts, so the origins may slide along the axis.
                double n=d.Dot(a.Normal);Point3 r=new Point3(d.X-n*a.Normal.X,d.Y-n*a.Normal.Y,d.Z-n*a.Normal.Z);if(r.Length>1e-6/0.3048)return false;
            }
            bool[,] ah=new bool[a.Loops.Count,b.Loops.Count];for(int i=0;i<a.Loops.Count;i++)for(int j=0;j<b.Loops.Count;j++)ah[i,j]=SameLoop(a.Loops[i],b.Loops[j]);return MatchPolicy.OneToOne(ah);
        }
        static bool SameLoop(IList<BoundaryCurve> a,IList<BoundaryCurve> b)
        {
            if(a.Count!=b.Count)return false;
            // Tries every starting offset in both directions. Adding b.Count keeps the index
            // non-negative: with 3 edges, offset 0, dir -1 and i=1 give (0-1+3)%3=2.
            for(int offset=0;offset<b.Count;offset++)foreach(int dir in new[]{1,-1}){bool ok=true;for(int i=0;i<a.Count;i++)if(!SameCurve(a[i],b[(offset+dir*i+b.Count)%b.Count])){ok=false;break;}if(ok)return true;}return false;
        }
        public static bool SameCurve(BoundaryCurve a,BoundaryCurve b)
        {
            if(!ValidCurve(a)||!ValidCurve(b)||a.Kind!=b.Kind||a.FullCircle!=b.FullCircle)return false;
            if(a.Kind=="arc"&&(!Close(a.Center,b.Center)||!Parallel(a.Normal,b.Normal)||!MatchPolicy.Near(a.Radius,b.Radius,1e-6/0.3048,1e-9)))return false;
            if(a.FullCircle)return true;
            // Endpoints may match in either order, so a reversed curve counts as the same.
            if((!Close(a.Start,b.Start)||!Close(a.End,b.End))&&(!Close(a.Start,b.End)||!Close(a.End,b.Start)))return false;
            // For arcs Mid must also match, which tells apart the two complementary arcs that
            // share the same ends.
            return a.Kind=="line"||Close(a.Mid,b.Mid);
        }
        static bool Positive(double x) { return x>0 && MatchPolicy.Near(x,x,0,0); }
        static bool Unit(Point3 p) { return p.Finite && MatchPolicy.Near(p.Length,1.0,1e-10,0); }
        /// <summary>
        /// Opposite normals also count as parallel, because the absolute value of the dot product
        /// is compared with 1.
        /// </summary>
        static bool Parallel(Point3 a,Point3 b) { return Unit(a)&&Unit(b)&&Math.Abs(Math.Abs(a.Dot(b))-1)<1e-12; }
        static bool Close(Point3 a,Point3 b) { return a.Finite&&b.Finite&&(a-b).Length<=1e-6/0.3048; }
    }
}
