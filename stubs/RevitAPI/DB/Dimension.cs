// Stand-in for Revit's dimensions. A dimension measures between its references along its curve:
// on a line, the distances between the references' points projected on it; on an arc, the angles
// about its centre. A chain of n + 1 references has n segments; each segment keeps its own texts,
// text position, leader end and lock in the model file ("Segments", in order).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public enum DimensionStyleType { Linear, Angular, Radial, ArcLength, SpotElevation, SpotCoordinate, SpotSlope, Diameter, LinearFixed }

    public class DimensionType : ElementType
    {
        [JsonProperty("StyleType")] internal DimensionStyleType styleType;
        public DimensionStyleType StyleType => styleType;
    }

    public class Dimension : Element
    {
        [JsonProperty("Curve")] internal Curve curve;
        [JsonProperty("References")] internal List<DimensionReference> references = new List<DimensionReference>();
        [JsonProperty("Segments")] internal List<DimensionSegmentState> segments = new List<DimensionSegmentState>();
        [JsonProperty("AreSegmentsEqual")] internal bool areSegmentsEqual;

        public Curve Curve => curve;
        public View View => document?.GetElement(OwnerViewId) as View;
        public DimensionType DimensionType => document?.GetElement(GetTypeId()) as DimensionType;
        public bool AreSegmentsEqual => areSegmentsEqual;
        public bool AreReferencesAvailable => references.All(r => document != null && document.Contains(r.elementId));
        /// <summary>The middle of the dimension, between its first and last references.</summary>
        public XYZ Origin => curve.PointAt((ParameterOf(0) + ParameterOf(references.Count - 1)) / 2);
        public int NumberOfSegments => Count > 1 ? Count : 0;

        public ReferenceArray References
        {
            get
            {
                ReferenceArray result = new ReferenceArray();
                foreach (DimensionReference r in references) result.Append(new Reference(new ElementId(r.elementId), r.point, r.index ?? -1, r.kind));
                return result;
            }
        }


        /// <summary>A one-segment dimension has no Segments; its value and texts are its own.</summary>
        public DimensionSegmentArray Segments => new DimensionSegmentArray(Enumerable.Range(0, NumberOfSegments).Select(i => new DimensionSegment(this, i)));

        public double? Value => Count == 1 ? Measure(0) : (double?)null;
        public string Above { get => Single().Above; set => Single().Above = value; }
        public string Below { get => Single().Below; set => Single().Below = value; }
        public string Prefix { get => Single().Prefix; set => Single().Prefix = value; }
        public string Suffix { get => Single().Suffix; set => Single().Suffix = value; }
        public string ValueOverride { get => Single().ValueOverride; set => Single().ValueOverride = value; }
        public XYZ TextPosition { get => Single().TextPosition; set => Single().TextPosition = value; }
        public XYZ LeaderEndPosition { get => Single().LeaderEndPosition; set => Single().LeaderEndPosition = value; }

        private DimensionSegment Single()
        {
            if (Count != 1) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The dimension has multiple segments; use its Segments.");
            return new DimensionSegment(this, 0);
        }

        internal int Count => Math.Max(0, references.Count - 1);

        internal XYZ PointOf(int index)
        {
            DimensionReference r = references[index];
            XYZ point = r.point ?? (document?.GetElement(new ElementId(r.elementId))?.Location as LocationPoint)?.Point;
            if (point == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A reference of the dimension has no geometry.");
            return point;
        }

        internal double ParameterOf(int index) => curve.ParameterOf(PointOf(index));
        internal double Measure(int segment) => Math.Abs(ParameterOf(segment + 1) - ParameterOf(segment));
        internal double Middle(int segment) => (ParameterOf(segment) + ParameterOf(segment + 1)) / 2;

        /// <summary>Unmoved text sits over the segment's middle, half a text height and 1 mm (on paper) off the line.</summary>
        internal XYZ DefaultTextPosition(int segment)
        {
            Parameter size = DimensionType?.get_Parameter(BuiltInParameter.TEXT_SIZE);
            double height = size != null && size.HasValue ? size.AsDouble() : 2.5 / 304.8;
            View view = View;
            double lift = (height / 2 + 1 / 304.8) * (view?.Scale ?? 100);
            double t = Middle(segment);
            return curve.PointAt(t) + curve.SideAt(t, view?.ViewDirection ?? XYZ.BasisZ) * lift;
        }

        internal string Format(double value)
            => curve is Arc ? (value * 180 / Math.PI).ToString("0.##", CultureInfo.InvariantCulture) + "°" : Math.Round(value * 304.8).ToString(CultureInfo.InvariantCulture);

        internal DimensionSegmentState State(int segment) => segment < segments.Count ? segments[segment] : new DimensionSegmentState();

        internal DimensionSegmentState Writable(int segment)
        {
            document?.EnsureModifiable();
            while (segments.Count <= segment) segments.Add(new DimensionSegmentState());
            return segments[segment];
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (curve == null || references.Count == 0) return null;
            return AnnotationGeometry.Box(Enumerable.Range(0, references.Count).Select(i => curve.PointAt(ParameterOf(i)))
                .Concat(Enumerable.Range(0, Count).Select(i => new DimensionSegment(this, i).TextPosition)));
        }

        internal override bool DependsOn(long other) => base.DependsOn(other) || references.Any(r => r.elementId == other);
        /// <summary>The line and the texts moved away from it move along; the measured points stay (a move off the line changes no value).</summary>
        internal override void MoveBy(XYZ delta)
        {
            base.MoveBy(delta);
            if (curve != null) curve = curve.CreateTransformed(Transform.CreateTranslation(delta));
            foreach (DimensionSegmentState s in segments) { if (s.textPosition != null) s.textPosition += delta; if (s.leaderEnd != null) s.leaderEnd += delta; }
        }

        /// <summary>
        /// Where a reference to an element's geometry falls on a dimension line: a face or reference
        /// plane square to the line at its origin, an edge square to it at its start, a point or a
        /// curve's end where it is. Others are refused as Revit does.
        /// </summary>
        internal static XYZ Measured(Document document, Reference reference, Line line)
        {
            Element e = document.GetElement(reference.ElementId);
            GeometryObject g = e.GetGeometryObjectFromReference(reference);
            if (g is PlanarFace face)
            {
                if (Math.Abs(face.FaceNormal.DotProduct(line.Direction)) < 1 - 1e-6) throw new Autodesk.Revit.Exceptions.ArgumentException("The references are not square to the dimension line.");
                return face.Origin;
            }
            if ((g as Edge)?.AsCurve() is Line edge)
            {
                if (Math.Abs(edge.Direction.DotProduct(line.Direction)) > 1e-6) throw new Autodesk.Revit.Exceptions.ArgumentException("The references are not square to the dimension line.");
                return edge.GetEndPoint(0);
            }
            return g is Point point ? point.Coord : e.PointOf(reference);
        }
    }

    /// <summary>Stand-in only: what a dimension keeps of a reference (the element, and a point on its geometry).</summary>
    internal class DimensionReference
    {
        [JsonProperty("ElementId")] internal long elementId;
        [JsonProperty("Point")] internal XYZ point;
        /// <summary>A reference to the element's geometry (a face, a curve end; see GeometryElement.cs).</summary>
        [JsonProperty("Index")] internal int? index;
        [JsonProperty("Kind")] internal string kind;
    }

    /// <summary>Stand-in only: what a dimension keeps of a segment (null text position: where Revit puts it).</summary>
    internal class DimensionSegmentState
    {
        [JsonProperty("Locked")] internal bool locked;
        [JsonProperty("Above")] internal string above;
        [JsonProperty("Below")] internal string below;
        [JsonProperty("Prefix")] internal string prefix;
        [JsonProperty("Suffix")] internal string suffix;
        [JsonProperty("ValueOverride")] internal string valueOverride;
        [JsonProperty("TextPosition")] internal XYZ textPosition;
        [JsonProperty("LeaderEndPosition")] internal XYZ leaderEnd;
    }

    public class DimensionSegment
    {
        private readonly Dimension owner;
        private readonly int index;
        internal DimensionSegment(Dimension owner, int index) { this.owner = owner; this.index = index; }

        public double? Value => owner.Measure(index);
        public string ValueString => owner.Format(owner.Measure(index));
        public XYZ Origin => owner.curve.PointAt(owner.Middle(index));
        public bool IsLocked { get => owner.State(index).locked; set => owner.Writable(index).locked = value; }
        public string Above { get => owner.State(index).above; set => owner.Writable(index).above = value; }
        public string Below { get => owner.State(index).below; set => owner.Writable(index).below = value; }
        public string Prefix { get => owner.State(index).prefix; set => owner.Writable(index).prefix = value; }
        public string Suffix { get => owner.State(index).suffix; set => owner.Writable(index).suffix = value; }
        public string ValueOverride { get => owner.State(index).valueOverride; set => owner.Writable(index).valueOverride = value; }
        public XYZ TextPosition
        {
            get => owner.State(index).textPosition ?? owner.DefaultTextPosition(index);
            set => owner.Writable(index).textPosition = value ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("TextPosition");
        }
        public XYZ LeaderEndPosition { get => owner.State(index).leaderEnd; set => owner.Writable(index).leaderEnd = value; }
        public bool IsTextPositionAdjustable() => true;
    }

    public class DimensionSegmentArray : IEnumerable<DimensionSegment>
    {
        private readonly List<DimensionSegment> items;
        internal DimensionSegmentArray(IEnumerable<DimensionSegment> items) { this.items = items.ToList(); }
        public int Size => items.Count;
        [System.Runtime.CompilerServices.IndexerName("ItemAt")] public DimensionSegment this[int index] => items[index];
        public IEnumerator<DimensionSegment> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
