// Stand-in for Revit's links and imports: Revit and CAD link types, link instances and imports. A
// link instance keeps the linked model (none: unloaded), placed at its origin turned about Z. Else
// its Revit link type names the model file ("Path", relative to the host's file), which is opened
// once per host document when an instance asks for it (unloaded when the file is missing).
using System.IO;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class RevitLinkType : ElementType
    {
        [JsonProperty("Path")] internal string path = "";
        [JsonProperty("IsNestedLink")] internal bool isNestedLink;
        public bool IsNestedLink => isNestedLink;

        internal Document LinkDocument()
        {
            string file = Path.Combine(Path.GetDirectoryName(document.PathName) ?? "", path);
            Document linked;
            if (document.linkDocuments.TryGetValue(file, out linked) && linked.IsValidObject) return linked;
            if (!File.Exists(file)) return null;
            linked = Document.Load(file);
            document.application?.Adopt(linked);
            return document.linkDocuments[file] = linked;
        }
    }
    public class CADLinkType : ElementType { }
    public class RevitLinkInstance : Element
    {
        [JsonProperty("LinkDocument")] internal Document linkDocument;
        [JsonProperty("Origin")] internal XYZ origin = XYZ.Zero;
        [JsonProperty("Rotation")] internal double rotation;

        public Document GetLinkDocument()
        {
            if (linkDocument == null) return (document?.GetElement(GetTypeId()) as RevitLinkType)?.LinkDocument();
            linkDocument.Reindex();
            return linkDocument;
        }
        public Transform GetTotalTransform()
        {
            Transform t = Transform.Identity;
            t.Origin = origin;
            t.BasisX = new XYZ(System.Math.Cos(rotation), System.Math.Sin(rotation), 0);
            t.BasisY = new XYZ(-System.Math.Sin(rotation), System.Math.Cos(rotation), 0);
            return t;
        }
    }
    public class ImportInstance : Element
    {
        [JsonProperty("IsLinked")] internal bool isLinked;
        public bool IsLinked => isLinked;
    }
}
