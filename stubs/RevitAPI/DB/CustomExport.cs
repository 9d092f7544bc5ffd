// Stand-in for Revit's custom export: CustomExporter walks a 3D view's model elements (and the visible
// Revit links' model elements, in the link's transform) and hands their geometry to an export context:
// each solid's faces triangulated (Face.Triangulate) as polymeshes, meshes as they are, a type's geometry
// inside its instance's transform, each after its material (the face's or mesh's, else the element's own
// first material, else its type's: colour and transparency; none: an invalid colour). Points, curves,
// text, lights and RPCs are not handed on. Every *End call follows its *Begin call, whatever it returned.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction { Proceed, Skip }

    public class ViewNode
    {
        internal ViewNode() { }
        /// <summary>How finely curved faces are tessellated (planar faces: whatever the value).</summary>
        public int LevelOfDetail { get; set; }
    }

    public class InstanceNode
    {
        private readonly Transform transform;
        internal InstanceNode(Transform transform) { this.transform = transform; }
        public Transform GetTransform() => transform;
    }

    public class LinkNode
    {
        private readonly Document document;
        private readonly Transform transform;
        internal LinkNode(Document document, Transform transform) { this.document = document; this.transform = transform; }
        public Document GetDocument() => document;
        public Transform GetTransform() => transform;
    }

    public class FaceNode
    {
        internal FaceNode() { }
    }

    public class MaterialNode
    {
        internal MaterialNode(Color color, double transparency) { Color = color; Transparency = transparency; }
        public Color Color { get; }
        /// <summary>0 (opaque) to 1.</summary>
        public double Transparency { get; }
    }

    public class PolymeshFacet
    {
        internal PolymeshFacet(int v1, int v2, int v3) { V1 = v1; V2 = v2; V3 = v3; }
        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
    }

    /// <summary>A mesh's points, each once, and its triangles as indices into them.</summary>
    public class PolymeshTopology
    {
        private readonly IList<XYZ> points;
        private readonly IList<PolymeshFacet> facets;
        internal PolymeshTopology(Mesh mesh)
        {
            points = mesh.Vertices;
            facets = Enumerable.Range(0, mesh.NumTriangles).Select(mesh.get_Triangle)
                .Select(t => new PolymeshFacet((int)t.get_Index(0), (int)t.get_Index(1), (int)t.get_Index(2))).ToList();
        }
        public int NumberOfPoints => points.Count;
        public int NumberOfFacets => facets.Count;
        public IList<XYZ> GetPoints() => points.ToList();
        public IList<PolymeshFacet> GetFacets() => facets.ToList();
    }

    public class PointNode { private PointNode() { } }
    public class CurveNode { private CurveNode() { } }
    public class PolylineNode { private PolylineNode() { } }
    public class LineSegment { private LineSegment() { } }
    public class PolylineSegments { private PolylineSegments() { } }
    public class TextNode { private TextNode() { } }
    public class LightNode { private LightNode() { } }
    public class RPCNode { private RPCNode() { } }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    /// <summary>A context for model geometry (its point, curve and text callbacks are never made here).</summary>
    public interface IModelExportContext : IExportContext { }

    public class CustomExporter : IDisposable
    {
        private readonly Document document;
        private readonly IExportContext context;

        public CustomExporter(Document document, IExportContext context)
        {
            this.document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            this.context = context ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("context");
        }

        public void Export(View3D view)
        {
            if (view == null || view.document != document) throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not a 3D view of the exported document.");
            if (!context.Start()) return;
            try
            {
                if (context.OnViewBegin(new ViewNode()) == RenderNodeAction.Proceed)
                {
                    Options options = new Options { DetailLevel = view.DetailLevel };
                    foreach (Element element in new FilteredElementCollector(document, view.Id))
                    {
                        if (context.IsCanceled()) break;
                        if (element.Category?.CategoryType == CategoryType.Model) Walk(element, options);
                    }
                    foreach (RevitLinkInstance link in document.elements.OfType<RevitLinkInstance>().Where(l => !view.hidden.Contains(l.id)).ToList())
                    {
                        Document linked = link.GetLinkDocument();
                        if (linked == null || context.IsCanceled()) continue;
                        LinkNode node = new LinkNode(linked, link.GetTotalTransform());
                        if (context.OnLinkBegin(node) == RenderNodeAction.Proceed)
                            foreach (Element element in linked.elements.Where(e => e.ownerViewId < 0 && !(e is ElementType) && !(e is View) && e.Category?.CategoryType == CategoryType.Model).ToList())
                                Walk(element, options);
                        context.OnLinkEnd(node);
                    }
                }
                context.OnViewEnd(view.Id);
            }
            finally
            {
                context.Finish();
            }
        }

        private void Walk(Element element, Options options)
        {
            GeometryElement geometry = element.get_Geometry(options);
            if (geometry == null) return;
            if (context.OnElementBegin(element.Id) == RenderNodeAction.Proceed)
            {
                Element type = element.Document.GetElement(element.GetTypeId());
                long own = element.GetMaterialIds(false).Concat(type?.GetMaterialIds(false) ?? new List<ElementId>()).Select(id => id.Value).DefaultIfEmpty(-1).First();
                Walk(geometry, element.Document, Material(element.Document, own) ?? new MaterialNode(Color.InvalidColorValue, 0));
            }
            context.OnElementEnd(element.Id);
        }

        private void Walk(IEnumerable<GeometryObject> geometry, Document source, MaterialNode material)
        {
            foreach (GeometryObject item in geometry)
            {
                if (item is Solid solid)
                {
                    foreach (Face face in solid.faces)
                    {
                        FaceNode node = new FaceNode();
                        // Triangulate is called with no level of detail, so a LevelOfDetail the
                        // context sets on the ViewNode in OnViewBegin changes nothing here. In
                        // Revit, that value sets how finely faces are tessellated during export.
                        if (context.OnFaceBegin(node) == RenderNodeAction.Proceed) Polymesh(face.Triangulate(), Material(source, face.materialId) ?? material);
                        context.OnFaceEnd(node);
                    }
                }
                else if (item is Mesh mesh) Polymesh(mesh, Material(source, mesh.materialId) ?? material);
                else if (item is GeometryInstance instance)
                {
                    InstanceNode node = new InstanceNode(instance.Transform);
                    if (context.OnInstanceBegin(node) == RenderNodeAction.Proceed) Walk(instance.GetSymbolGeometry(), source, material);
                    context.OnInstanceEnd(node);
                }
            }
        }

        private void Polymesh(Mesh mesh, MaterialNode material)
        {
            context.OnMaterial(material);
            context.OnPolymesh(new PolymeshTopology(mesh));
        }

        private static MaterialNode Material(Document document, long id)
            => document.GetElement(new ElementId(id)) is Material material ? new MaterialNode(material.Color, material.Transparency / 100.0) : null;

        /// <summary>
        /// The body is empty in this stub, whereas Revit's CustomExporter releases its native
        /// exporter when disposed.
        /// </summary>
        public void Dispose() { }
    }
}
