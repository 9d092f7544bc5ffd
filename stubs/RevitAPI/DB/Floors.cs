// Stand-in for Revit's floors and their types: a floor type keeps its layers (material and width
// in feet, outside first) as its compound structure; a type without layers has none. A floor with a
// sketch is a prism of the sketch's loops less its openings' (PlanRegions.cs): its top at its level
// plus its height offset, as thick as its type's layers (a foot without layers); its area and volume
// are computed from it. A floor without a sketch shows the model file's geometry.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class Floor : HostObject
    {
        [JsonProperty("SketchId", DefaultValueHandling = DefaultValueHandling.Ignore), System.ComponentModel.DefaultValue(-1L)] internal long sketchId = -1;
        public ElementId SketchId => new ElementId(sketchId);

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool isStructural, Line slopeArrow, double slope)
        {
            document.EnsureModifiable();
            FloorType type = document.GetElement(floorTypeId) as FloorType;
            Level level = document.GetElement(levelId) as Level;
            if (type == null || level == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The floor type or level is not valid.");
            // Revit builds a sloped floor when given a slope arrow and a slope, but this stub
            // throws for any slope arrow or any slope other than zero.
            if (slopeArrow != null || slope != 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The stand-in makes flat floors only.");
            // Checks the loops close and are horizontal, as Revit does.
            PlanPrism.Extrude(profile, 1);
            if (profile.SelectMany(l => l).Any(c => System.Math.Abs(c.GetEndPoint(0).Z - c.GetEndPoint(1).Z) > 1e-9 || !c.IsBound)) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is not horizontal.");
            // Revit gives a new floor many more built-in parameters, its thickness among them.
            // This stub starts the floor with only these four, and adds area and volume when they
            // are read through AllParameters.
            Floor floor = document.AddElement(new Floor { name = type.Name, category = BuiltInCategory.OST_Floors, typeId = type.id, levelId = level.id, parameters = new List<Parameter>
            {
                new Parameter { name = "Height Offset From Level", builtIn = BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, storage = StorageType.Double, value = 0.0, spec = SpecTypeId.Length.TypeId },
                new Parameter { name = "Structural", builtIn = BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, storage = StorageType.Integer, value = isStructural ? 1L : 0L },
                new Parameter { name = "Mark", builtIn = BuiltInParameter.ALL_MODEL_MARK, storage = StorageType.String, value = "" },
                new Parameter { name = "Comments", builtIn = BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, storage = StorageType.String, value = "" },
            } });
            SketchPlane plane = document.AddElement(new SketchPlane { name = "Floor sketch", origin = new XYZ(0, 0, level.elevation) });
            Sketch sketch = document.AddElement(new Sketch { name = "Sketch", ownerId = floor.id, sketchPlaneId = plane.id });
            floor.sketchId = sketch.id;
            Transform onPlane = Transform.CreateTranslation(new XYZ(0, 0, level.elevation - profile[0].First().GetEndPoint(0).Z));
            foreach (Curve c in profile.SelectMany(l => l)) document.AddElement(new ModelCurve { curve = c.CreateTransformed(onPlane), sketchId = sketch.id, category = BuiltInCategory.OST_SketchLines });
            return floor;
        }

        private double Top => ((document?.GetElement(LevelId) as Level)?.elevation ?? 0) + (parameters.FirstOrDefault(p => p.builtIn == BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.AsDouble() ?? 0);
        private double Thickness { get { double t = ((document?.GetElement(GetTypeId()) as HostObjAttributes)?.layers ?? new List<CompoundStructureLayer>()).Sum(l => l.width); return t > 0 ? t : 1; } }

        /// <summary>The sketch's prism less the hosted openings; nothing while the sketch has no closed loops.</summary>
        internal PlanPrism Prism
        {
            get
            {
                List<CurveLoop> loops = (document?.GetElement(SketchId) as Sketch)?.Profile();
                if (loops == null || loops.Count == 0) return null;
                double bottom = Top - Thickness;
                List<CurveLoop> Moved(IEnumerable<CurveLoop> l) => l.Select(loop => new CurveLoop(loop.Select(c => c.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, bottom - c.GetEndPoint(0).Z)))))).ToList();
                PlanPrism prism = PlanPrism.Extrude(Moved(loops), Thickness);
                foreach (Opening opening in document.elements.OfType<Opening>().Where(o => o.hostId == id && o.boundary != null))
                    prism = PlanPrism.Combine(prism, PlanPrism.Extrude(Moved(new[] { new CurveLoop(opening.boundary) }), Thickness), BooleanOperationsType.Difference);
                return prism;
            }
        }

        internal override List<GeometryObject> Shape => sketchId < 0 ? geometry : Prism is PlanPrism prism ? new List<GeometryObject> { prism.ToSolid() } : new List<GeometryObject>();

        internal override IEnumerable<Parameter> AllParameters
        {
            get
            {
                if (sketchId < 0 || parameters.Any(p => p.builtIn == BuiltInParameter.HOST_AREA_COMPUTED)) return parameters;
                PlanPrism prism = Prism;
                return parameters.Concat(new[]
                {
                    new Parameter { name = "Area", builtIn = BuiltInParameter.HOST_AREA_COMPUTED, storage = StorageType.Double, value = prism?.Area, readOnly = true, spec = SpecTypeId.Area.TypeId, Owner = this },
                    new Parameter { name = "Volume", builtIn = BuiltInParameter.HOST_VOLUME_COMPUTED, storage = StorageType.Double, value = prism?.Volume, readOnly = true, spec = SpecTypeId.Volume.TypeId, Owner = this },
                });
            }
        }
    }

    /// <summary>An opening cut in its host floor by a loop of curves (the model file's "Boundary").</summary>
    public class Opening : Element
    {
        [JsonProperty("HostId")] internal long hostId = -1;
        [JsonProperty("Boundary")] internal List<Curve> boundary;
        public Element Host => document?.GetElement(new ElementId(hostId));
        internal override bool DependsOn(long other) => base.DependsOn(other) || other == hostId;
    }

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
        /// <summary>
        /// Revit's constructor also takes the layer's function as a MaterialFunctionAssignment.
        /// This stub takes only the width and the material, so its layers carry no function.
        /// </summary>
        public CompoundStructureLayer(double width, ElementId materialId) { this.width = width; this.materialId = materialId.Value; }
        public double Width { get => width; set => width = value; }
        public ElementId MaterialId { get => new ElementId(materialId); set => materialId = value.Value; }
    }
}
