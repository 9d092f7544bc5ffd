/*
 * Turns a Revit model export into millimeter triangle meshes and streams them to a scene writer.
 * The export calls the element, instance, link and material callbacks in nesting order. The
 * context keeps a stack of combined transforms and a stack of documents, so points from nested
 * instances and linked models land in world coordinates. Triangles are buffered by document,
 * element and material key. The buffer is flushed when an element begins or ends, when it would
 * exceed the chunk limit, and in Finish, which must run before the writer completes. Polymeshes
 * larger than the limit bypass the buffer and are split into chunks.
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
        /// Revit lengths are in feet, and multiplying by 304.8 gives millimeters, so a point at X =
        /// 10 ft becomes 3048 mm.
        /// </summary>
        private const double FeetToMillimeters = 304.8;
        /// <summary>
        /// Upper bound on triangles per written mesh: buffered meshes are kept at or below it, and
        /// a single polymesh above it is split into chunks of this size.
        /// </summary>
        private const int StreamingChunkTriangleCount = 250000;

        private readonly ThreeDPdfOptions options;
        private readonly ThreeDPdfSceneStreamWriter sceneWriter;
        /// <summary>
        /// Buffered meshes keyed by BuildMeshKey, so polymeshes with the same document, element and
        /// material merge into one mesh until the next flush.
        /// </summary>
        private readonly Dictionary<string, ThreeDPdfMesh> meshesByKey =
            new Dictionary<string, ThreeDPdfMesh>();
        /// <summary>
        /// The top entry is the combined transform for the current instance and link nesting; the
        /// identity at the bottom is never popped.
        /// </summary>
        private readonly Stack<Transform> transforms = new Stack<Transform>();
        /// <summary>
        /// Documents entered through links, with the host at the bottom; currentDocument mirrors
        /// the top and is where element ids are resolved.
        /// </summary>
        private readonly Stack<Document> documents = new Stack<Document>();

        private Document currentDocument;
        private Element currentElement;
        private string currentElementName;
        /// <summary>
        /// Current material color as 0..1 fractions plus opacity; these values go into meshes
        /// created afterwards and are part of the mesh key.
        /// </summary>
        private double red;
        private double green;
        private double blue;
        private double alpha;

        public ThreeDPdfExportContext(
            Document document,
            ThreeDPdfOptions options,
            ThreeDPdfSceneStreamWriter sceneWriter)
        {
            if (document == null)
                throw new ArgumentNullException("document");
            if (options == null)
                throw new ArgumentNullException("options");
            if (sceneWriter == null)
                throw new ArgumentNullException("sceneWriter");

            currentDocument = document;
            this.options = options;
            this.sceneWriter = sceneWriter;
            // Seeding both stacks means Peek always has an entry, even before any instance or link
            // begins.
            transforms.Push(Transform.Identity);
            documents.Push(document);
            SetDefaultMaterial();
        }

        public ThreeDPdfScene Scene
        {
            // Delegates to the writer; at that point, meshes still buffered in meshesByKey have
            // not yet been passed to it.
            get { return sceneWriter.CreateBoundsScene(); }
        }

        public long MeshCount
        {
            get { return sceneWriter.MeshCount; }
        }

        public long TriangleCount
        {
            get { return sceneWriter.TriangleCount; }
        }

        /// <summary>
        /// Returning true lets the export run, and IsCanceled returning false means it never stops
        /// early.
        /// </summary>
        public bool Start()
        {
            return true;
        }

        public void Finish()
        {
            // Buffered meshes must reach the writer before Complete, or the last element's
            // triangles would be left out.
            FlushMeshes();
            sceneWriter.Complete();
        }

        public bool IsCanceled()
        {
            return false;
        }

        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            // Tessellation detail comes from the chosen quality: 8 for Balanced, 12 for Detailed,
            // 15 for Maximum.
            node.LevelOfDetail = options.LevelOfDetail;
            return RenderNodeAction.Proceed;
        }

        public void OnViewEnd(ElementId elementId)
        {
        }

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            // Flushing at each element boundary keeps a buffered mesh from spanning two elements.
            FlushMeshes();
            // Ids are resolved in the current document, which inside a link is the linked
            // document.
            currentElement = currentDocument == null
                ? null
                : currentDocument.GetElement(elementId);
            currentElementName = BuildElementName(currentElement, elementId);
            // Each element starts in opaque default grey until a material node arrives.
            SetDefaultMaterial();
            return RenderNodeAction.Proceed;
        }

        public void OnElementEnd(ElementId elementId)
        {
            FlushMeshes();
            currentElement = null;
            currentElementName = null;
        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            // Instance transforms compose with the enclosing one, so nested family geometry is
            // placed in model coordinates.
            PushTransform(node.GetTransform());
            return RenderNodeAction.Proceed;
        }

        public void OnInstanceEnd(InstanceNode node)
        {
            PopTransform();
        }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            // A skipped link leaves both stacks untouched; OnLinkEnd repeats the same option check
            // so it pops nothing that was never pushed.
            if (!options.IncludeLinkedModels)
                return RenderNodeAction.Skip;

            PushTransform(node.GetTransform());
            currentDocument = node.GetDocument();
            documents.Push(currentDocument);
            return RenderNodeAction.Proceed;
        }

        public void OnLinkEnd(LinkNode node)
        {
            if (!options.IncludeLinkedModels)
                return;

            PopTransform();
            // The host document at the bottom is never popped, and currentDocument takes whatever
            // is now on top.
            if (documents.Count > 1)
                documents.Pop();

            currentDocument = documents.Peek();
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
            // A null material resets to opaque default grey.
            if (node == null)
            {
                SetDefaultMaterial();
                return;
            }

            Color color = node.Color;
            // Channels are bytes, so 128 becomes 128 / 255 ≈ 0.502; without a valid color the grey
            // 0.72 is used, but transparency still applies.
            if (color != null && color.IsValid)
            {
                red = color.Red / 255.0;
                green = color.Green / 255.0;
                blue = color.Blue / 255.0;
            }
            else
            {
                red = 0.72;
                green = 0.72;
                blue = 0.72;
            }

            // Opacity is one minus transparency, clamped to 0.04..1: transparency 0.3 gives 0.7,
            // and a fully transparent 1.0 gives 0.04, the lowest stored value.
            alpha = Math.Max(0.04, Math.Min(1.0, 1.0 - node.Transparency));
        }

        public void OnPolymesh(PolymeshTopology node)
        {
            // Missing or empty polymeshes add nothing.
            if (node == null || node.NumberOfPoints == 0 || node.NumberOfFacets == 0)
                return;

            // The key is built after OnMaterial has set the color, so it reflects this polymesh's
            // material.
            string key = BuildMeshKey();
            // Buffered triangles under the same key are written first, so the writer receives them
            // before this large polymesh's chunks.
            if (node.NumberOfFacets > StreamingChunkTriangleCount)
            {
                ThreeDPdfMesh existingMesh;
                if (meshesByKey.TryGetValue(key, out existingMesh))
                {
                    sceneWriter.WriteMesh(existingMesh);
                    meshesByKey.Remove(key);
                }

                WriteLargePolymesh(node);
                return;
            }

            ThreeDPdfMesh mesh;
            if (!meshesByKey.TryGetValue(key, out mesh))
            {
                mesh = new ThreeDPdfMesh(
                    currentElementName ?? "Revit geometry",
                    red,
                    green,
                    blue,
                    alpha);
                meshesByKey.Add(key, mesh);
            }
            else if (mesh.Triangles.Count > 0
                && mesh.Triangles.Count + node.NumberOfFacets > StreamingChunkTriangleCount)
            {
                // Adding these facets would pass the limit; for example, 200000 buffered plus
                // 60000 new is 260000. The full mesh is written, and a fresh one replaces it under
                // the same key, so a buffer never holds more than the limit.
                sceneWriter.WriteMesh(mesh);
                mesh = new ThreeDPdfMesh(
                    currentElementName ?? "Revit geometry",
                    red,
                    green,
                    blue,
                    alpha);
                meshesByKey[key] = mesh;
            }

            // New vertices are appended after the existing ones, so facet indices shift: with 300
            // vertices already buffered, facet (0, 1, 2) becomes (300, 301, 302).
            int vertexOffset = mesh.Vertices.Count;
            Transform transform = transforms.Peek();
            IList<XYZ> points = node.GetPoints();
            foreach (XYZ point in points)
            {
                // Points go through the current instance and link transform, then are scaled from
                // feet to millimeters.
                XYZ transformedPoint = transform.OfPoint(point);
                mesh.Vertices.Add(new ThreeDPdfVertex(
                    transformedPoint.X * FeetToMillimeters,
                    transformedPoint.Y * FeetToMillimeters,
                    transformedPoint.Z * FeetToMillimeters));
            }

            IList<PolymeshFacet> facets = node.GetFacets();
            foreach (PolymeshFacet facet in facets)
            {
                mesh.Triangles.Add(new ThreeDPdfTriangle(
                    vertexOffset + facet.V1,
                    vertexOffset + facet.V2,
                    vertexOffset + facet.V3));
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

        /// <summary>
        /// A null local transform pushes the parent again, so each push is still matched by one
        /// pop.
        /// </summary>
        private void PushTransform(Transform localTransform)
        {
            Transform parent = transforms.Peek();
            transforms.Push(localTransform == null
                ? parent
                : parent.Multiply(localTransform));
        }

        private void PopTransform()
        {
            // The bottom identity stays, so an unmatched pop cannot empty the stack and break
            // Peek.
            if (transforms.Count > 1)
                transforms.Pop();
        }

        private void SetDefaultMaterial()
        {
            red = 0.72;
            green = 0.72;
            blue = 0.72;
            alpha = 1.0;
        }

        /// <summary>
        /// Writes every buffered mesh and empties the buffer; with an empty buffer it does nothing.
        /// </summary>
        private void FlushMeshes()
        {
            foreach (ThreeDPdfMesh mesh in meshesByKey.Values)
            {
                sceneWriter.WriteMesh(mesh);
            }

            meshesByKey.Clear();
        }

        private void WriteLargePolymesh(PolymeshTopology node)
        {
            IList<XYZ> points = node.GetPoints();
            IList<PolymeshFacet> facets = node.GetFacets();
            Transform transform = transforms.Peek();

            // Facets are cut into runs of the chunk size: 600000 facets give ranges 0..250000,
            // 250000..500000 and 500000..600000, and each is written as its own mesh.
            for (int startIndex = 0; startIndex < facets.Count; startIndex +=
                StreamingChunkTriangleCount)
            {
                int endIndex = Math.Min(
                    facets.Count,
                    startIndex + StreamingChunkTriangleCount);
                ThreeDPdfMesh mesh = new ThreeDPdfMesh(
                    currentElementName ?? "Revit geometry",
                    red,
                    green,
                    blue,
                    alpha);
                // Maps source point indices to this chunk's vertex indices, so each chunk holds
                // only the points its facets use; points shared by two chunks are copied into
                // both.
                Dictionary<int, int> vertexMap = new Dictionary<int, int>();

                for (int facetIndex = startIndex; facetIndex < endIndex; facetIndex++)
                {
                    PolymeshFacet facet = facets[facetIndex];
                    mesh.Triangles.Add(new ThreeDPdfTriangle(
                        AddChunkVertex(points, facet.V1, transform, mesh, vertexMap),
                        AddChunkVertex(points, facet.V2, transform, mesh, vertexMap),
                        AddChunkVertex(points, facet.V3, transform, mesh, vertexMap)));
                }

                sceneWriter.WriteMesh(mesh);
            }
        }

        private static int AddChunkVertex(
            IList<XYZ> points,
            int sourceIndex,
            Transform transform,
            ThreeDPdfMesh mesh,
            IDictionary<int, int> vertexMap)
        {
            int targetIndex;
            // A point already added to this chunk keeps its index: a second facet using source
            // point 7 gets the same target index as the first.
            if (vertexMap.TryGetValue(sourceIndex, out targetIndex))
                return targetIndex;

            XYZ transformedPoint = transform.OfPoint(points[sourceIndex]);
            targetIndex = mesh.Vertices.Count;
            mesh.Vertices.Add(new ThreeDPdfVertex(
                transformedPoint.X * FeetToMillimeters,
                transformedPoint.Y * FeetToMillimeters,
                transformedPoint.Z * FeetToMillimeters));
            vertexMap.Add(sourceIndex, targetIndex);
            return targetIndex;
        }

        private string BuildMeshKey()
        {
            // -1 marks that no element was resolved.
            long elementId = currentElement == null ? -1 : GetElementIdValue(currentElement.Id);
            string documentTitle = currentDocument == null ? string.Empty : currentDocument.Title;
            // Colors are rounded to four decimals, giving keys such as
            // Title|1234|0.7200|0.7200|0.7200|1.0000. Materials that differ by less than that
            // rounding share one mesh.
            return documentTitle
                + "|" + elementId
                + "|" + red.ToString("F4", CultureInfo.InvariantCulture)
                + "|" + green.ToString("F4", CultureInfo.InvariantCulture)
                + "|" + blue.ToString("F4", CultureInfo.InvariantCulture)
                + "|" + alpha.ToString("F4", CultureInfo.InvariantCulture);
        }

        private string BuildElementName(Element element, ElementId elementId)
        {
            // An unresolved element is named by its id alone, for example Revit element 1234.
            if (element == null)
                return "Revit element " + GetElementIdValue(elementId);

            string categoryName = element.Category == null
                ? "Element"
                : element.Category.Name;
            string displayName = string.IsNullOrWhiteSpace(element.Name)
                ? element.GetType().Name
                : element.Name;
            string documentName = currentDocument == null
                ? string.Empty
                : currentDocument.Title + " | ";

            // Produces Title | Category | Name | Id; a missing category reads Element, and a blank
            // name falls back to the runtime type name.
            return documentName + categoryName + " | " + displayName + " | "
                + GetElementIdValue(element.Id);
        }

        private static long GetElementIdValue(ElementId elementId)
        {
            // Null maps to -1, the same value BuildMeshKey uses when there is no element.
            if (elementId == null)
                return -1;

#pragma warning disable 618
            return elementId.IntegerValue;
#pragma warning restore 618
        }
    }
}
