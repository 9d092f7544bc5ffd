// Stand-in for Revit's links and imports: Revit and CAD link types, link instances and imports. A
// Revit link type names its model file ("Path", relative to the host's file), which is opened once per
// host document when an instance asks for it (unloaded when the file is missing); an instance places
// it by an origin and a turn about Z ("Origin", "Rotation" in radians).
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
        [JsonProperty("Origin")] internal XYZ origin = XYZ.Zero;
        [JsonProperty("Rotation")] internal double rotation;
        public Document GetLinkDocument() => (document?.GetElement(GetTypeId()) as RevitLinkType)?.LinkDocument();
        public Transform GetTotalTransform()
        {
            Transform t = Transform.CreateRotationAtPoint(XYZ.BasisZ, rotation, XYZ.Zero);
            t.Origin = origin;
            return t;
        }
    }
    public class ImportInstance : Element { }
}
