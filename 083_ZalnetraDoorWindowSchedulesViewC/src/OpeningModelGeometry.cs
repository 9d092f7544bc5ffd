/*
 * Collects the model-space points of an opening's fine-detail visible geometry. It recurses into
 * nested geometry instances, composing their transforms. Solids contribute tessellated edge points
 * and meshes contribute vertices; duplicates are kept. Read throws when no points are found.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    internal static class OpeningModelGeometry
    {
        internal static List<Vector3> Read(FamilyInstance instance)
        {
            List<Vector3> result = new List<Vector3>();
            Options options = new Options { IncludeNonVisibleObjects = false, DetailLevel = ViewDetailLevel.Fine };
            // Starting from Identity means top-level geometry is taken as already being in model
            // coordinates.
            try { Add(instance.get_Geometry(options), Transform.Identity, result); }
            finally { if (options != null) options.Dispose(); }
            if (result.Count == 0) throw new InvalidOperationException("Opening has no physical geometry boundary; view placement cannot be established.");
            return result;
        }

        private static void Add(GeometryElement geometry, Transform transform, List<Vector3> points)
        {
            if (geometry == null) return;
            foreach (GeometryObject raw in geometry)
            {
                GeometryInstance instance = raw as GeometryInstance;
                // The outer transform times the instance's own transform maps symbol geometry into
                // model space, and nesting composes again at each level.
                if (instance != null) { Add(instance.GetSymbolGeometry(), transform.Multiply(instance.Transform), points); continue; }
                Solid solid = raw as Solid;
                if (solid != null)
                    foreach (Edge edge in solid.Edges)
                        foreach (XYZ point in edge.Tessellate())
                            Include(transform.OfPoint(point), points);
                Mesh mesh = raw as Mesh;
                if (mesh != null)
                    foreach (XYZ point in mesh.Vertices)
                        Include(transform.OfPoint(point), points);
            }
        }

        private static void Include(XYZ point, List<Vector3> points)
        {
            points.Add(new Vector3(point.X, point.Y, point.Z));
        }
    }
}
