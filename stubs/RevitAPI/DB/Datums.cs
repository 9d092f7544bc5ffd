// Stand-in for Revit's datums and line elements: grids, levels, reference planes and curve elements
// (detail and model lines), each kept in the model file by its end points or elevation; levels, grids
// and reference planes are named uniquely per kind. A datum keeps, per view it shows in ("Views" by
// view id), its heads at End0 and End1, its 2D extent (when the view has its own) and the leaders of
// its heads; a grid shows in every plan, other views list it.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public enum DatumEnds { End0, End1 }
    public enum DatumExtentType { Model, ViewSpecific }

    public abstract class DatumPlane : Element
    {
        [JsonProperty("Views")] internal Dictionary<long, DatumInView> views = new Dictionary<long, DatumInView>();

        /// <summary>The datum's line in the model (its 3D extents).</summary>
        internal abstract Line ModelLine { get; }
        internal virtual bool ShownIn(View view) => views.ContainsKey(view.id);

        public IList<Curve> GetCurvesInView(DatumExtentType extentType, View view)
        {
            XYZ[] extent = extentType == DatumExtentType.ViewSpecific ? In(view).extent : null;
            return new List<Curve> { extent == null ? ModelLine : Line.CreateBound(extent[0], extent[1]) };
        }
        public DatumExtentType GetDatumExtentTypeInView(DatumEnds datumEnd, View view) => In(view).extent == null ? DatumExtentType.Model : DatumExtentType.ViewSpecific;
        public bool IsBubbleVisibleInView(DatumEnds datumEnd, View view) => In(view).heads[(int)datumEnd];
        public void ShowBubbleInView(DatumEnds datumEnd, View view) => SetBubble(datumEnd, view, true);
        public void HideBubbleInView(DatumEnds datumEnd, View view) => SetBubble(datumEnd, view, false);

        /// <summary>A copy of the head's leader (null when it has none); SetLeader applies a changed copy.</summary>
        public Leader GetLeader(DatumEnds datumEnd, View view)
        {
            Leader l = In(view).leaders[(int)datumEnd];
            return l == null ? null : new Leader { end = l.end, elbow = l.elbow, anchor = l.anchor };
        }
        /// <summary>Adds a leader at the line's end, with elbow and head still there.</summary>
        public Leader AddLeader(DatumEnds datumEnd, View view)
        {
            DatumInView shown = Writable(view);
            if (shown.leaders[(int)datumEnd] != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The head already has a leader.");
            Curve line = GetCurvesInView(GetDatumExtentTypeInView(datumEnd, view), view)[0];
            XYZ at = line.GetEndPoint((int)datumEnd);
            shown.leaders[(int)datumEnd] = new Leader { end = at, elbow = at, anchor = at };
            return GetLeader(datumEnd, view);
        }
        public void SetLeader(DatumEnds datumEnd, View view, Leader leader)
        {
            DatumInView shown = Writable(view);
            if (shown.leaders[(int)datumEnd] == null || leader == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The head has no leader.");
            shown.leaders[(int)datumEnd] = new Leader { end = leader.end, elbow = leader.elbow, anchor = leader.anchor };
        }

        private void SetBubble(DatumEnds datumEnd, View view, bool visible) => Writable(view).heads[(int)datumEnd] = visible;
        private DatumInView In(View view)
        {
            if (view == null || !ShownIn(view)) throw new Autodesk.Revit.Exceptions.ArgumentException("The datum is not shown in this view.");
            DatumInView shown;
            return views.TryGetValue(view.id, out shown) ? shown : new DatumInView();
        }
        private DatumInView Writable(View view)
        {
            DatumInView shown = In(view);
            document?.EnsureModifiable();
            views[view.id] = shown;
            return shown;
        }
    }

    /// <summary>Stand-in only: what one view shows of a datum (heads at End0 and End1: by default only End1's).</summary>
    public class DatumInView
    {
        [JsonProperty("Heads")] internal bool[] heads = { false, true };
        [JsonProperty("Extent")] internal XYZ[] extent;
        [JsonProperty("Leaders")] internal Leader[] leaders = new Leader[2];
    }

    public class Grid : DatumPlane
    {
        [JsonProperty("Start")] internal XYZ start = XYZ.Zero;
        [JsonProperty("End")] internal XYZ end = XYZ.BasisY;
        public Curve Curve => Line.CreateBound(start, end);
        public bool IsCurved => false;
        internal override Line ModelLine => Line.CreateBound(start, end);
        internal override bool ShownIn(View view) => view is ViewPlan || base.ShownIn(view);
        internal override string NameScope => "grid";
    }

    public class Level : DatumPlane
    {
        [JsonProperty("Elevation")] internal double elevation;
        /// <summary>Where the level's line runs in plan; it lies at its elevation.</summary>
        [JsonProperty("Start")] internal XYZ start = XYZ.Zero;
        [JsonProperty("End")] internal XYZ end = XYZ.BasisX;
        internal override Line ModelLine => Line.CreateBound(new XYZ(start.X, start.Y, elevation), new XYZ(end.X, end.Y, elevation));
        /// <summary>The stand-in's project base point is the origin, so project and internal elevations agree.</summary>
        public double ProjectElevation => elevation;
        public double Elevation => elevation;
        internal override string NameScope => "level";
    }

    public class ReferencePlane : Element
    {
        [JsonProperty("BubbleEnd")] internal XYZ bubbleEnd = XYZ.Zero;
        [JsonProperty("FreeEnd")] internal XYZ freeEnd = XYZ.BasisY;
        [JsonProperty("CutVector")] internal XYZ cutVector = XYZ.BasisZ;
        public XYZ BubbleEnd => bubbleEnd;
        public XYZ FreeEnd => freeEnd;
        /// <summary>The plane holds the line from bubble to free end (its direction) and the cut vector.</summary>
        public XYZ Direction => (freeEnd - bubbleEnd).Normalize();
        public XYZ Normal => Direction.CrossProduct(cutVector.Normalize()).Normalize();
        public Plane GetPlane() => Plane.CreateByNormalAndOrigin(Normal, bubbleEnd);
        internal override string NameScope => "reference-plane";
    }

    public abstract class CurveElement : Element
    {
        [JsonProperty("Start")] internal XYZ start = XYZ.Zero;
        [JsonProperty("End")] internal XYZ end = XYZ.BasisX;
        /// <summary>A curve of its own (an arc); none: the line from Start to End.</summary>
        [JsonProperty("Curve")] internal Curve curve;
        [JsonProperty("LineStyleId", DefaultValueHandling = DefaultValueHandling.Ignore), System.ComponentModel.DefaultValue(-1L)] internal long lineStyleId = -1;
        /// <summary>The sketch the curve belongs to (it goes with it); none: -1.</summary>
        [JsonProperty("SketchId", DefaultValueHandling = DefaultValueHandling.Ignore), System.ComponentModel.DefaultValue(-1L)] internal long sketchId = -1;
        internal override bool DependsOn(long other) => base.DependsOn(other) || other == sketchId;
        /// <summary>Its curve, referring to the element (and, by GetEndPointReference, to its ends).</summary>
        public Curve GeometryCurve { get { Curve c = (curve ?? Line.CreateBound(start, end)).Clone(); c.reference = new Reference(this); c.owner = this; c.index = 0; return c; } }
        /// <summary>An end reference (GetEndPointReference) names the curve's end point.</summary>
        public override GeometryObject GetGeometryObjectFromReference(Reference reference)
            => reference.kind == "END" && (reference.index == 0 || reference.index == 1) ? new Point { coord = GeometryCurve.GetEndPoint(reference.index) } : null;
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
        internal override void Remap(System.Func<long, long> map) { base.Remap(map); lineStyleId = map(lineStyleId); }
        internal override void MoveBy(XYZ delta) { base.MoveBy(delta); start += delta; end += delta; curve = curve?.CreateTransformed(Transform.CreateTranslation(delta)); }
        internal override void TransformBy(Transform transform) { base.TransformBy(transform); start = transform.OfPoint(start); end = transform.OfPoint(end); curve = curve?.CreateTransformed(transform); }
        public override BoundingBoxXYZ get_BoundingBox(View view) => AnnotationGeometry.Box(curve?.Tessellate() ?? new[] { start, end });
    }

    public class DetailCurve : CurveElement { }
    public class DetailLine : DetailCurve { }
    public class ModelCurve : CurveElement { }
    public class SymbolicCurve : CurveElement
    {
        [JsonProperty("SketchPlaneId")] internal long sketchPlaneId = -1;
        public SketchPlane SketchPlane => document?.GetElement(new ElementId(sketchPlaneId)) as SketchPlane;
        internal override void Remap(System.Func<long, long> map) { base.Remap(map); sketchPlaneId = map(sketchPlaneId); }
    }
}
