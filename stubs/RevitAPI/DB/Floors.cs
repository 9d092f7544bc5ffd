// Stand-in for Revit's floors and their types: a floor type keeps its layers (material and width
// in feet, outside first) as its compound structure; a type without layers has none.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class Floor : Element { }

    public class HostObjAttributes : ElementType
    {
        [JsonProperty("Layers")] internal List<CompoundStructureLayer> layers = new List<CompoundStructureLayer>();

        public CompoundStructure GetCompoundStructure() => layers.Count == 0 ? null : new CompoundStructure(layers.Select(l => new CompoundStructureLayer(l.Width, l.MaterialId)));
    }

    public class FloorType : HostObjAttributes { }

    public class CompoundStructure
    {
        private readonly List<CompoundStructureLayer> layers;
        internal CompoundStructure(IEnumerable<CompoundStructureLayer> layers) { this.layers = layers.ToList(); }
        public IList<CompoundStructureLayer> GetLayers() => layers.ToList();
    }

    public class CompoundStructureLayer
    {
        [JsonProperty("Width")] internal double width;
        [JsonProperty("MaterialId")] internal long materialId = -1;

        public CompoundStructureLayer() { }
        public CompoundStructureLayer(double width, ElementId materialId) { this.width = width; this.materialId = materialId.Value; }
        public double Width { get => width; set => width = value; }
        public ElementId MaterialId { get => new ElementId(materialId); set => materialId = value.Value; }
    }
}
