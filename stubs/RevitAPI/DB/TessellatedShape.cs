// Stand-in for Revit's TessellatedShapeBuilder: faces given as loops of points, each with a
// material, built into a mesh of their triangles per material (a fan over each loop).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum TessellatedShapeBuilderTarget { AnyGeometry, Solid, Mesh }
    public enum TessellatedShapeBuilderFallback { Mesh, Abort, Salvage }

    public class TessellatedFace
    {
        internal readonly List<XYZ> loop;
        internal readonly ElementId material;
        public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId) { loop = outerLoopVertices.ToList(); material = materialId; }
        /// <summary>A face needs three points that are not on one line.</summary>
        public bool IsValidObject => loop.Count >= 3 && Enumerable.Range(2, loop.Count - 2).Any(i => !(loop[1] - loop[0]).CrossProduct(loop[i] - loop[0]).IsZeroLength());
    }

    public class TessellatedShapeBuilder
    {
        private readonly List<TessellatedFace> faces = new List<TessellatedFace>();
        private bool open;
        private TessellatedShapeBuilderResult result;
        public TessellatedShapeBuilderTarget Target { get; set; } = TessellatedShapeBuilderTarget.Solid;
        public TessellatedShapeBuilderFallback Fallback { get; set; } = TessellatedShapeBuilderFallback.Mesh;

        /// <summary>
        /// The isSolid flag is ignored here; in Revit it tells the builder that the face set is
        /// meant to close into a solid.
        /// </summary>
        public void OpenConnectedFaceSet(bool isSolid) { open = true; }
        public void AddFace(TessellatedFace face)
        {
            if (!open) throw new Autodesk.Revit.Exceptions.InvalidOperationException("No face set is open.");
            faces.Add(face);
        }
        public void CloseConnectedFaceSet() { open = false; }
        public void Build()
        {
            if (open) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A face set is still open.");
            // Only meshes come out here, whatever Target and Fallback ask for; Revit builds solids
            // when the target asks for them and the faces close.
            List<GeometryObject> meshes = new List<GeometryObject>();
            foreach (IGrouping<long, TessellatedFace> material in faces.GroupBy(f => f.material.Value))
            {
                Mesh mesh = new Mesh { materialId = material.Key };
                foreach (TessellatedFace face in material)
                    for (int i = 1; i + 1 < face.loop.Count; i++) mesh.vertices.AddRange(new[] { face.loop[0], face.loop[i], face.loop[i + 1] });
                meshes.Add(mesh);
            }
            result = new TessellatedShapeBuilderResult(meshes);
        }
        public TessellatedShapeBuilderResult GetBuildResult() => result ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("Build has not run.");
    }

    public class TessellatedShapeBuilderResult
    {
        private readonly IList<GeometryObject> objects;
        internal TessellatedShapeBuilderResult(IList<GeometryObject> objects) { this.objects = objects; }
        public IList<GeometryObject> GetGeometricalObjects() => objects;
    }
}
