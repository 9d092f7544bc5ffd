// Stand-in for Revit's geometry objects: edges, planar faces and planes, with real vector maths
// (curves: Curve.cs; an element's solids, meshes and instances: GeometryElement.cs).
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public abstract class GeometryObject
    {
        /// <summary>The graphics style (a subcategory) drawing it, and whether it shows; unset: none, visible.</summary>
        [JsonProperty("GraphicsStyleId")] internal long? graphicsStyleId;
        [JsonProperty("Visibility")] internal Visibility? visibility;
        public ElementId GraphicsStyleId => new ElementId(graphicsStyleId ?? -1);
        public Visibility Visibility => visibility ?? Visibility.Visible;
    }

    public class Edge : GeometryObject
    {
        private readonly Curve curve;
        internal Edge(Curve curve) { this.curve = curve; }
        public Curve AsCurve() => curve;
    }

    public abstract class Face : GeometryObject
    {
        /// <summary>The face's outline, corners in order (empty: not known).</summary>
        internal List<XYZ> corners = new List<XYZ>();
        /// <summary>Set when the face is read from an element with references computed.</summary>
        public Reference Reference { get; internal set; }
        /// <summary>A fan of triangles over the outline.</summary>
        public Mesh Triangulate()
        {
            Mesh mesh = new Mesh();
            for (int i = 1; i + 1 < corners.Count; i++) mesh.vertices.AddRange(new[] { corners[0], corners[i], corners[i + 1] });
            return mesh;
        }
    }

    public class PlanarFace : Face
    {
        internal PlanarFace(XYZ normal, XYZ origin) { FaceNormal = normal.Normalize(); Origin = origin; }
        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
    }

    public class Plane
    {
        private Plane(XYZ normal, XYZ origin) { Normal = normal.Normalize(); Origin = origin; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            if (normal.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("The normal is zero.");
            return new Plane(normal, origin);
        }
        public XYZ Normal { get; }
        public XYZ Origin { get; }
    }
}
