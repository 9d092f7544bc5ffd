/*
 * Turns the geometry delivered through Revit's custom-export callbacks into triangle meshes for a
 * ThreeDPdfSceneStreamWriter, converting coordinates from feet to millimetres. A stack of composed
 * transforms follows nested instances and links. A stack of documents lets element lookups and
 * names use the linked model while the walk is inside it. Triangles are buffered per element in
 * meshes keyed by document, element id and material, and written at element begin and end and in
 * Finish. Large polymeshes are split into chunks, and a buffered mesh is written before an append
 * would take it past StreamingChunkTriangleCount triangles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class ThreeDPdfExportContext : IModelExportContext
    {
        /// <summary>
        /// Revit's internal length unit is the foot, and 1 ft = 304.8 mm, so a point at X = 10 ft
        /// is written as 3048.
        /// </summary>
        private const double FeetToMillimeters = 304.8;
        /// <summary>
        /// Triangle cap per written mesh: a polymesh above it goes through WriteLargePolymesh, and
        /// a buffered mesh is written and replaced before an append would pass it.
        /// </summary>
        private const int StreamingChunkTriangleCount = 250000;

        private readonly ThreeDPdfOptions _options;
        private readonly ThreeDPdfSceneStreamWriter _sceneWriter;
        /// <summary>
        /// Meshes of the current element waiting to be written, keyed by BuildMeshKey so triangles
        /// with the same document, element and material merge into one mesh; emptied by
        /// FlushMeshes.
        /// </summary>
        private readonly Dictionary<string, ThreeDPdfMesh> _meshesByKey;
        /// <summary>
        /// The top entry is the full world transform for the current nesting level; the Identity
        /// entry at the bottom is never popped.
        /// </summary>
        private readonly Stack<Transform> _transforms;
        private readonly Stack<Document> _documents;
        private Document _currentDocument;
        private Element _currentElement;
        private string _currentElementName;
        /// <summary>
        /// Current colour as 0–1 fractions plus opacity, set by OnMaterial and SetDefaultMaterial,
        /// and copied into each new mesh and into its key.
        /// </summary>
        private double _red;
        private double _green;
        private double _blue;
        private double _alpha;

        /// <summary>
        /// Seeds both stacks so Peek always has a base entry before any instance or link, and
        /// starts with the grey default material.
        /// </summary>
        public ThreeDPdfExportContext(Document document, ThreeDPdfOptions options, ThreeDPdfSceneStreamWriter sceneWriter)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (options == null) throw new ArgumentNullException("options");
            if (sceneWriter == null) throw new ArgumentNullException("sceneWriter");
            _currentDocument = document;
            _options = options;
            _sceneWriter = sceneWriter;
            _meshesByKey = new Dictionary<string, ThreeDPdfMesh>();
            _transforms = new Stack<Transform>();
            _documents = new Stack<Document>();
            _transforms.Push(Transform.Identity);
            _documents.Push(document);
            SetDefaultMaterial();
        }

        /// <summary>
        /// Each read asks the writer for a new bounds scene; nothing is cached here.
        /// </summary>
        public ThreeDPdfScene Scene { get { return _sceneWriter.CreateBoundsScene(); } }
        public long MeshCount { get { return _sceneWriter.MeshCount; } }
        public long TriangleCount { get { return _sceneWriter.TriangleCount; } }

        public bool Start()
        {
            return true;
        }

        /// <summary>
        /// Meshes still buffered are written before Complete, so Complete follows every WriteMesh
        /// made from this context.
        /// </summary>
        public void Finish()
        {
            FlushMeshes();
            _sceneWriter.Complete();
        }

        public bool IsCanceled()
        {
            return false;
        }

        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            // Tessellation detail comes from the chosen quality through
            // ThreeDPdfOptions.LevelOfDetail.
            node.LevelOfDetail = _options.LevelOfDetail;
            return RenderNodeAction.Proceed;
        }

        public void OnViewEnd(ElementId elementId)
        {
        }

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            // Writes whatever the previous element left, so a mesh never mixes elements. The
            // element is then looked up in the current document, which is the linked one inside a
            // link, and the material is reset so no colour carries over.
            FlushMeshes();
            _currentElement = _currentDocument == null ? null : _currentDocument.GetElement(elementId);
            _currentElementName = BuildElementName(_currentElement, elementId);
            SetDefaultMaterial();
            return RenderNodeAction.Proceed;
        }

        public void OnElementEnd(ElementId elementId)
        {
            // Clearing the name makes geometry outside any element fall back to the name "Revit
            // geometry".
            FlushMeshes();
            _currentElement = null;
            _currentElementName = null;
        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            // PushTransform composes this transform with the parent's, so nested instance geometry
            // lands in world coordinates.
            PushTransform(node.GetTransform());
            return RenderNodeAction.Proceed;
        }

        public void OnInstanceEnd(InstanceNode node)
        {
            PopTransform();
        }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            // With links excluded, Skip keeps Revit from walking the link, and nothing is pushed.
            if (!_options.IncludeLinkedModels)
            {
                return RenderNodeAction.Skip;
            }
            PushTransform(node.GetTransform());
            // GetElement and Title lookups use the linked document until OnLinkEnd.
            _currentDocument = node.GetDocument();
            _documents.Push(_currentDocument);
            return RenderNodeAction.Proceed;
        }

        public void OnLinkEnd(LinkNode node)
        {
            // Matches the early return in OnLinkBegin: with links excluded nothing was pushed, so
            // nothing is popped.
            if (!_options.IncludeLinkedModels)
            {
                return;
            }
            PopTransform();
            // The host document at the bottom is never removed; the current document returns to
            // the enclosing one.
            if (_documents.Count > 1)
            {
                _documents.Pop();
            }
            _currentDocument = _documents.Peek();
        }

        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public void OnFaceEnd(FaceNode node)
        {
        }

        public void OnMaterial(MaterialNode node)
        {
            // A null node resets to the default grey, fully opaque.
            if (node == null)
            {
                SetDefaultMaterial();
                return;
            }
            Autodesk.Revit.DB.Color color = node.Color;
            // Revit colour channels are bytes 0–255 and are scaled to 0–1; for example, 128
            // becomes about 0.502.
            if (color != null && color.IsValid)
            {
                _red = color.Red / 255.0;
                _green = color.Green / 255.0;
                _blue = color.Blue / 255.0;
            }
            else
            {
                // An invalid colour falls back to the default grey but still takes its opacity
                // from the transparency below.
                _red = 0.72;
                _green = 0.72;
                _blue = 0.72;
            }
            // Opacity is 1 minus transparency, clamped to 0.04..1: a transparency of 0.25 gives
            // 0.75, while 0.99 gives 0.01, which is raised to 0.04.
            _alpha = Math.Max(0.04, Math.Min(1.0, 1.0 - node.Transparency));
        }

        public void OnPolymesh(PolymeshTopology node)
        {
            // Empty polymeshes add nothing and create no mesh entry.
            if (node == null || node.NumberOfPoints == 0 || node.NumberOfFacets == 0)
            {
                return;
            }
            string meshKey = BuildMeshKey();
            ThreeDPdfMesh mesh;
            // First writes any buffered mesh with the same key, so its triangles come out ahead of
            // this one's. It then streams the polymesh in chunks, and the polymesh never enters
            // the buffer.
            if (node.NumberOfFacets > StreamingChunkTriangleCount)
            {
                if (_meshesByKey.TryGetValue(meshKey, out mesh))
                {
                    _sceneWriter.WriteMesh(mesh);
                    _meshesByKey.Remove(meshKey);
                }
                WriteLargePolymesh(node);
                return;
            }

            if (!_meshesByKey.TryGetValue(meshKey, out mesh))
            {
                mesh = new ThreeDPdfMesh(_currentElementName ?? "Revit geometry", _red, _green, _blue, _alpha);
                _meshesByKey.Add(meshKey, mesh);
            }
            else if (mesh.Triangles.Count > 0 &&
                     mesh.Triangles.Count + node.NumberOfFacets > StreamingChunkTriangleCount)
            {
                // When an append would pass the cap, the filled mesh is written and a fresh one
                // takes its key; for example, 200000 buffered plus 60000 new is 260000, so the
                // 60000 start a new mesh.
                _sceneWriter.WriteMesh(mesh);
                mesh = new ThreeDPdfMesh(_currentElementName ?? "Revit geometry", _red, _green, _blue, _alpha);
                _meshesByKey[meshKey] = mesh;
            }
            // Facet indices are local to the polymesh and are shifted past the mesh's existing
            // vertices; with 10 vertices already present, facet (0,1,2) becomes (10,11,12).
            int baseVertex = mesh.Vertices.Count;
            Transform transform = _transforms.Peek();
            IList<XYZ> points = node.GetPoints();
            foreach (XYZ point in points)
            {
                XYZ transformed = transform.OfPoint(point);
                mesh.Vertices.Add(new ThreeDPdfVertex(
                    transformed.X * FeetToMillimeters,
                    transformed.Y * FeetToMillimeters,
                    transformed.Z * FeetToMillimeters));
            }

            IList<PolymeshFacet> facets = node.GetFacets();
            foreach (PolymeshFacet facet in facets)
            {
                mesh.Triangles.Add(new ThreeDPdfTriangle(baseVertex + facet.V1, baseVertex + facet.V2, baseVertex + facet.V3));
            }
        }

        public RenderNodeAction OnPoint(PointNode node)
        {
            return RenderNodeAction.Skip;
        }

        public RenderNodeAction OnCurve(CurveNode node)
        {
            return RenderNodeAction.Skip;
        }

        public RenderNodeAction OnPolyline(PolylineNode node)
        {
            return RenderNodeAction.Skip;
        }

        public void OnLineSegment(LineSegment segment)
        {
        }

        public void OnPolylineSegments(PolylineSegments segments)
        {
        }

        public void OnText(TextNode node)
        {
        }

        public void OnLight(LightNode node)
        {
        }

        public void OnRPC(RPCNode node)
        {
        }

        private void PushTransform(Transform localTransform)
        {
            // A null local transform pushes the parent again, so the matching pop stays balanced.
            Transform current = _transforms.Peek();
            _transforms.Push(localTransform == null ? current : current.Multiply(localTransform));
        }

        private void PopTransform()
        {
            // Keeping the Identity base means Peek cannot fail after an unmatched end call.
            if (_transforms.Count > 1)
            {
                _transforms.Pop();
            }
        }

        private void SetDefaultMaterial()
        {
            _red = 0.72;
            _green = 0.72;
            _blue = 0.72;
            _alpha = 1.0;
        }

        private void FlushMeshes()
        {
            foreach (ThreeDPdfMesh mesh in _meshesByKey.Values)
            {
                _sceneWriter.WriteMesh(mesh);
            }
            _meshesByKey.Clear();
        }

        private void WriteLargePolymesh(PolymeshTopology node)
        {
            IList<XYZ> points = node.GetPoints();
            IList<PolymeshFacet> facets = node.GetFacets();
            Transform transform = _transforms.Peek();
            // Splits the facets into runs of the cap; 600000 facets give chunks 0–249999,
            // 250000–499999 and 500000–599999, and each is written as its own mesh.
            for (int offset = 0; offset < facets.Count; offset += StreamingChunkTriangleCount)
            {
                int end = Math.Min(facets.Count, offset + StreamingChunkTriangleCount);
                ThreeDPdfMesh mesh = new ThreeDPdfMesh(
                    _currentElementName ?? "Revit geometry",
                    _red,
                    _green,
                    _blue,
                    _alpha);
                // A new map for each chunk holds only the points that chunk uses, so a point
                // shared by two chunks is copied into both.
                Dictionary<int, int> vertexMap = new Dictionary<int, int>();
                for (int i = offset; i < end; i++)
                {
                    PolymeshFacet facet = facets[i];
                    mesh.Triangles.Add(new ThreeDPdfTriangle(
                        AddChunkVertex(points, facet.V1, transform, mesh, vertexMap),
                        AddChunkVertex(points, facet.V2, transform, mesh, vertexMap),
                        AddChunkVertex(points, facet.V3, transform, mesh, vertexMap)));
                }
                _sceneWriter.WriteMesh(mesh);
            }
        }

        /// <summary>
        /// Returns the chunk-local index of a source point and adds its transformed millimetre
        /// vertex on first use; for example, source points 7, 3, 7 map to 0, 1, 0.
        /// </summary>
        private static int AddChunkVertex(
            IList<XYZ> points,
            int sourceIndex,
            Transform transform,
            ThreeDPdfMesh mesh,
            IDictionary<int, int> vertexMap)
        {
            int target;
            if (vertexMap.TryGetValue(sourceIndex, out target))
            {
                return target;
            }
            XYZ transformed = transform.OfPoint(points[sourceIndex]);
            target = mesh.Vertices.Count;
            mesh.Vertices.Add(new ThreeDPdfVertex(
                transformed.X * FeetToMillimeters,
                transformed.Y * FeetToMillimeters,
                transformed.Z * FeetToMillimeters));
            vertexMap.Add(sourceIndex, target);
            return target;
        }

        /// <summary>
        /// Builds a key such as "Title|123|0.7200|0.7200|0.7200|1.0000". The invariant culture
        /// fixes the decimal point across locales, and colours that round to the same four decimals
        /// share a mesh. With no current element the id part is -1.
        /// </summary>
        private string BuildMeshKey()
        {
            long elementId = _currentElement == null ? -1 : GetElementIdValue(_currentElement.Id);
            string document = _currentDocument == null ? String.Empty : _currentDocument.Title;
            return document + "|" + elementId + "|" +
                   _red.ToString("F4", CultureInfo.InvariantCulture) + "|" +
                   _green.ToString("F4", CultureInfo.InvariantCulture) + "|" +
                   _blue.ToString("F4", CultureInfo.InvariantCulture) + "|" +
                   _alpha.ToString("F4", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Produces names such as "Title | Walls | Basic Wall | 123". A missing category becomes
        /// "Element" and a blank name becomes the .NET type name. An element that is not found
        /// gives "Revit element 123" with no document prefix.
        /// </summary>
        private string BuildElementName(Element element, ElementId elementId)
        {
            if (element == null)
            {
                return "Revit element " + GetElementIdValue(elementId);
            }

            string category = element.Category == null ? "Element" : element.Category.Name;
            string name = String.IsNullOrWhiteSpace(element.Name) ? element.GetType().Name : element.Name;
            string document = _currentDocument == null ? String.Empty : _currentDocument.Title + " | ";
            return document + category + " | " + name + " | " + GetElementIdValue(element.Id);
        }

        /// <summary>
        /// A null id gives -1, the same value BuildMeshKey uses when there is no element.
        /// </summary>
        private static long GetElementIdValue(ElementId elementId)
        {
            return elementId == null ? -1 : elementId.Value;
        }
    }
}
