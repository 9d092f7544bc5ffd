// Stand-in for Revit's datums and line elements: grids, levels, reference planes and curve elements
// (detail and model lines), each kept in the model file by its end points or elevation; levels, grids
// and reference planes are named uniquely per kind.
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public abstract class DatumPlane : Element { }

    public class Grid : DatumPlane
    {
        [JsonProperty("Start")] internal XYZ start = XYZ.Zero;
        [JsonProperty("End")] internal XYZ end = XYZ.BasisY;
        public Curve Curve => Line.CreateBound(start, end);
        internal override string NameScope => "grid";
    }

    public class Level : DatumPlane
    {
        [JsonProperty("Elevation")] internal double elevation;
        /// <summary>The stand-in's project base point is the origin, so project and internal elevations agree.</summary>
        public double ProjectElevation => elevation;
        internal override string NameScope => "level";
    }

    public class ReferencePlane : Element
    {
        [JsonProperty("BubbleEnd")] internal XYZ bubbleEnd = XYZ.Zero;
        [JsonProperty("FreeEnd")] internal XYZ freeEnd = XYZ.BasisY;
        [JsonProperty("CutVector")] internal XYZ cutVector = XYZ.BasisZ;
        public XYZ Direction => (freeEnd - bubbleEnd).Normalize();
        /// <summary>The plane holds the line from bubble to free end and the cut vector.</summary>
        public XYZ Normal => Direction.CrossProduct(cutVector).Normalize();
        public Plane GetPlane() => Plane.CreateByNormalAndOrigin(Normal, bubbleEnd);
        internal override string NameScope => "reference-plane";
    }

    public abstract class CurveElement : Element
    {
        [JsonProperty("Start")] internal XYZ start = XYZ.Zero;
        [JsonProperty("End")] internal XYZ end = XYZ.BasisX;
        [JsonProperty("LineStyleId")] internal long lineStyleId = -1;
        public Curve GeometryCurve => Line.CreateBound(start, end);
        /// <summary>The graphics style the curve is drawn in (a line style).</summary>
        public Element LineStyle
        {
            get => document?.GetElement(new ElementId(lineStyleId));
            set
            {
                if (!(value is GraphicsStyle) || value.document != document) throw new Autodesk.Revit.Exceptions.ArgumentException("The line style is not a graphics style of this document.");
                document?.EnsureModifiable();
                lineStyleId = value.id;
            }
        }
        internal override void MoveBy(XYZ delta) { base.MoveBy(delta); start += delta; end += delta; }
        public override BoundingBoxXYZ get_BoundingBox(View view) => AnnotationGeometry.Box(new[] { start, end });
    }

    public class DetailCurve : CurveElement { }
    public class DetailLine : DetailCurve { }
}
