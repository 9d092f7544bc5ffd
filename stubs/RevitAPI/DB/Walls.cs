// Stand-in for Revit's walls: wall types (kind, width) and walls drawn along a straight
// location line. Unless the model file gives its own "Geometry", a wall's geometry is its box: the
// exterior face (Orientation: left of the line, as walls drawn clockwise face out; reversed when
// flipped), the interior face, the two ends, top and bottom, from its level's elevation up its
// height, with a rectangular opening cut through it for each insert it hosts (a door or window:
// "Width", "Height" and "Sill Height" parameters of the insert or its type), lined by its jambs, head
// and sill. Faces are numbered in that order for references (see Element.get_Geometry).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }

    public enum ShellLayerType { Exterior, Interior }

    public class WallType : ElementType
    {
        [JsonProperty("Kind")] internal WallKind kind = WallKind.Basic;
        [JsonProperty("Width")] internal double width = 0.5;
        public WallKind Kind => kind;
        public double Width => width;
    }

    /// <summary>A curtain wall's grid: the panels and mullions the model file lists for the wall.</summary>
    public class CurtainGrid
    {
        private readonly Wall wall;
        internal CurtainGrid(Wall wall) { this.wall = wall; }
        public ICollection<ElementId> GetPanelIds() => (wall.panelIds ?? new List<long>()).Select(i => new ElementId(i)).ToList();
        public ICollection<ElementId> GetMullionIds() => (wall.mullionIds ?? new List<long>()).Select(i => new ElementId(i)).ToList();
    }

    public class Wall : HostObject
    {
        [JsonProperty("Height")] internal double height = 10;
        [JsonProperty("Flipped")] internal bool flipped;
        [JsonProperty("StackedMemberIds")] internal List<long> stackedMemberIds;
        [JsonProperty("PanelIds")] internal List<long> panelIds;
        [JsonProperty("MullionIds")] internal List<long> mullionIds;

        public WallType WallType => document?.GetElement(GetTypeId()) as WallType;
        public double Width => WallType?.Width ?? 0;
        public bool Flipped => flipped;
        public XYZ Orientation
        {
            get
            {
                XYZ d = Axis?.Direction ?? XYZ.BasisX;
                XYZ left = new XYZ(-d.Y, d.X, 0).Normalize();
                return flipped ? left * -1 : left;
            }
        }
        public CurtainGrid CurtainGrid => WallType?.Kind == WallKind.Curtain ? new CurtainGrid(this) : null;
        public IList<ElementId> GetStackedWallMemberIds() => (stackedMemberIds ?? new List<long>()).Select(i => new ElementId(i)).ToList();

        internal override List<GeometryObject> Shape => geometry ?? Box();

        private Line Axis => (location as LocationCurve)?.Curve as Line;

        private List<GeometryObject> Box()
        {
            Line line = Axis;
            if (line == null || !line.IsBound) return new List<GeometryObject>();
            double z0 = (document?.GetElement(LevelId) as Level)?.ProjectElevation ?? line.Origin.Z, z1 = z0 + height;
            double half = Width / 2, length = line.Length;
            XYZ d = new XYZ(line.Direction.X, line.Direction.Y, 0).Normalize(), n = Orientation, up = XYZ.BasisZ;
            XYZ start = new XYZ(line.Origin.X, line.Origin.Y, z0);
            // A point s along the wall, t towards its exterior, at height z.
            Func<double, double, double, XYZ> at = (s, t, z) => start + d * s + n * t + up * (z - z0);
            List<double[]> openings = Openings(start, d, z0, length, z1);
            List<Face> faces = new List<Face>
            {
                Side(n, at(0, half, z0), d, length, up, height, openings, half, at),
                Side(n * -1, at(0, -half, z0), d, length, up, height, openings, -half, at),
                Rectangle(d * -1, at(0, -half, z0), n, 2 * half, up, height),
                Rectangle(d, at(length, -half, z0), n, 2 * half, up, height),
                Rectangle(up, at(0, -half, z1), d, length, n, 2 * half),
                Rectangle(up * -1, at(0, -half, z0), d, length, n, 2 * half),
            };
            foreach (double[] o in openings)
            {
                faces.Add(Rectangle(d, at(o[0], -half, o[2]), n, 2 * half, up, o[3] - o[2]));
                faces.Add(Rectangle(d * -1, at(o[1], -half, o[2]), n, 2 * half, up, o[3] - o[2]));
                faces.Add(Rectangle(up * -1, at(o[0], -half, o[3]), d, o[1] - o[0], n, 2 * half));
                if (o[2] > z0 + 1e-9) faces.Add(Rectangle(up, at(o[0], -half, o[2]), d, o[1] - o[0], n, 2 * half));
            }
            return new List<GeometryObject> { new Solid { faces = faces } };
        }

        /// <summary>The hosted inserts' openings as [from, to] along the wall and [bottom, top], cut to the wall.</summary>
        private List<double[]> Openings(XYZ start, XYZ d, double z0, double length, double z1)
        {
            List<double[]> result = new List<double[]>();
            foreach (FamilyInstance insert in document?.elements.OfType<FamilyInstance>().Where(i => i.hostId == id) ?? Enumerable.Empty<FamilyInstance>())
            {
                XYZ p = (insert.Location as LocationPoint)?.Point;
                double width = Size(insert, "Width"), tall = Size(insert, "Height"), sill = Size(insert, "Sill Height");
                if (p == null || width <= 0 || tall <= 0) continue;
                double s = (p - start).DotProduct(d);
                double from = Math.Max(0, s - width / 2), to = Math.Min(length, s + width / 2), bottom = z0 + sill, top = Math.Min(z1, z0 + sill + tall);
                if (to - from > 1e-9 && top - bottom > 1e-9) result.Add(new[] { from, to, bottom, top });
            }
            return result.OrderBy(o => o[0]).ToList();
        }

        /// <summary>The opening the insert cuts, as [from, to] along the wall and [bottom, top] (null: none).</summary>
        internal double[] OpeningOf(FamilyInstance insert)
        {
            Line line = Axis;
            if (line == null || !line.IsBound || insert.hostId != id) return null;
            double z0 = (document?.GetElement(LevelId) as Level)?.ProjectElevation ?? line.Origin.Z;
            XYZ d = new XYZ(line.Direction.X, line.Direction.Y, 0).Normalize(), start = new XYZ(line.Origin.X, line.Origin.Y, z0);
            XYZ p = (insert.Location as LocationPoint)?.Point;
            if (p == null) return null;
            double s = (p - start).DotProduct(d);
            return Openings(start, d, z0, line.Length, z0 + height).FirstOrDefault(o => o[0] <= s + 1e-9 && s <= o[1] + 1e-9);
        }

        /// <summary>An opening's corners at t towards the exterior (bottom left, bottom right, top right, top left).</summary>
        internal IEnumerable<XYZ> OpeningCorners(double[] opening, double t)
        {
            Line line = Axis;
            double z0 = (document?.GetElement(LevelId) as Level)?.ProjectElevation ?? line.Origin.Z;
            XYZ d = new XYZ(line.Direction.X, line.Direction.Y, 0).Normalize(), n = Orientation;
            XYZ start = new XYZ(line.Origin.X, line.Origin.Y, 0) + n * t;
            yield return start + d * opening[0] + XYZ.BasisZ * opening[2];
            yield return start + d * opening[1] + XYZ.BasisZ * opening[2];
            yield return start + d * opening[1] + XYZ.BasisZ * opening[3];
            yield return start + d * opening[0] + XYZ.BasisZ * opening[3];
        }

        private static double Size(FamilyInstance insert, string name)
            => (insert.LookupParameter(name) ?? insert.Symbol?.LookupParameter(name))?.AsDouble() ?? 0;

        /// <summary>A side face: the wall's length by its height at t, with the openings as holes in it.</summary>
        private static Face Side(XYZ normal, XYZ origin, XYZ along, double length, XYZ up, double height, List<double[]> openings, double t, Func<double, double, double, XYZ> at)
        {
            Face face = Rectangle(normal, origin, along, length, up, height);
            foreach (double[] o in openings) face.loops.Add(Loop(at(o[0], t, o[2]), along, o[1] - o[0], up, o[3] - o[2]));
            return face;
        }

        private static Face Rectangle(XYZ normal, XYZ origin, XYZ u, double lu, XYZ v, double lv)
        {
            PlanarFace face = new PlanarFace(normal, origin);
            face.loops.Add(Loop(origin, u, lu, v, lv));
            return face;
        }

        private static List<Curve> Loop(XYZ p, XYZ u, double lu, XYZ v, double lv)
        {
            XYZ[] corners = { p, p + u * lu, p + u * lu + v * lv, p + v * lv };
            return corners.Select((c, i) => (Curve)Line.CreateBound(c, corners[(i + 1) % 4])).ToList();
        }
    }

    public static class HostObjectUtils
    {
        /// <summary>The host's faces looking straight up (a floor's top).</summary>
        public static IList<Reference> GetTopFaces(HostObject hostObject)
            => (hostObject.get_Geometry(new Options { ComputeReferences = true }) ?? Enumerable.Empty<GeometryObject>()).OfType<Solid>().SelectMany(s => s.faces).OfType<PlanarFace>()
                .Where(f => f.FaceNormal.Z > 1 - 1e-9).Select(f => f.Reference).ToList();
        /// <summary>A wall's faces that look out of its exterior (or interior) side.</summary>
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType shellLayerType)
        {
            Wall wall = hostObject as Wall;
            if (wall == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The host object has no side faces.");
            XYZ outward = shellLayerType == ShellLayerType.Exterior ? wall.Orientation : wall.Orientation * -1;
            return wall.get_Geometry(new Options { ComputeReferences = true }).OfType<Solid>().SelectMany(s => s.faces).OfType<PlanarFace>()
                .Where(f => f.FaceNormal.DotProduct(outward) > 1 - 1e-9).Select(f => f.Reference).ToList();
        }
    }
}
