// Stand-in for Revit's annotations: text notes with leaders, tags (independent and spatial
// element tags), filled regions and annotation family instances. Sizes of text and tag bodies are
// kept in paper feet, as Revit keeps text widths, and drawn at the owner view's scale; bounding
// boxes hold the body and its leaders, in model coordinates.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public enum LeaderEndCondition { Attached, Free }
    public enum LeaderShape { Straight, Kinked, Arc }
    public enum TagOrientation { Horizontal, Vertical }
    public enum SpatialElementTagOrientation { Horizontal, Vertical, Model }

    public class Leader
    {
        [JsonProperty("End")] internal XYZ end = XYZ.Zero;
        [JsonProperty("Elbow")] internal XYZ elbow;
        [JsonProperty("IsReadOnly")] internal bool isReadOnly;
        /// <summary>A datum head's leader: where the head sits.</summary>
        [JsonProperty("Anchor")] internal XYZ anchor;
        [JsonIgnore] internal Element owner;
        public XYZ End { get => end; set { owner?.document?.EnsureModifiable(); end = value; } }
        /// <summary>A leader with an elbow is kinked; without one it is straight.</summary>
        public LeaderShape LeaderShape => elbow == null ? LeaderShape.Straight : LeaderShape.Kinked;
        public bool IsReadOnly => isReadOnly;
        public XYZ Elbow { get => elbow ?? end; set { owner?.document?.EnsureModifiable(); elbow = value; } }
        public XYZ Anchor { get => anchor; set { owner?.document?.EnsureModifiable(); anchor = value; } }
    }

    public class TextNote : Element
    {
        [JsonProperty("Coord")] internal XYZ coord = XYZ.Zero;
        [JsonProperty("Text")] internal string text = "";
        [JsonProperty("Width")] internal double width = 0.05;
        /// <summary>Stand-in only: the height of the text block in paper feet (Revit works it out from the lines).</summary>
        [JsonProperty("Height")] internal double height = 0.01;
        [JsonProperty("BaseDirection")] internal XYZ baseDirection;
        [JsonProperty("Leaders")] internal List<Leader> leaders = new List<Leader>();

        public string Text { get => text; set { document?.EnsureModifiable(); text = value; } }
        public double Width { get => width; set { document?.EnsureModifiable(); width = value; } }
        public XYZ BaseDirection => baseDirection ?? AnnotationGeometry.OwnerView(this)?.RightDirection ?? XYZ.BasisX;
        public XYZ UpDirection => (AnnotationGeometry.OwnerView(this)?.ViewDirection ?? XYZ.BasisZ).CrossProduct(BaseDirection).Normalize();
        public int LeaderCount => leaders.Count;

        /// <summary>The insertion point, the top left of the text. Moving it carries the leaders along.</summary>
        public XYZ Coord
        {
            get => coord;
            set { document?.EnsureModifiable(); XYZ delta = value - coord; coord = value; MoveLeaders(delta); }
        }

        /// <summary>A text note in the view at the point (paper size from its type), with the options' alignment.</summary>
        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            document.EnsureModifiable();
            if (!(document.GetElement(viewId) is View view) || view.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view that takes text.");
            if (!(document.GetElement(options.TypeId) is TextNoteType)) throw new Autodesk.Revit.Exceptions.ArgumentException("The options name no text note type.");
            if (string.IsNullOrEmpty(text)) throw new Autodesk.Revit.Exceptions.ArgumentException("The text is empty.");
            return document.AddElement(new TextNote { coord = position, text = text, alignment = options.HorizontalAlignment, typeId = options.TypeId.Value, ownerViewId = view.id, category = BuiltInCategory.OST_TextNotes });
        }
        [JsonProperty("HorizontalAlignment")] internal HorizontalTextAlignment alignment;
        public HorizontalTextAlignment HorizontalAlignment => alignment;

        public IList<Leader> GetLeaders()
        {
            foreach (Leader l in leaders) l.owner = this;
            return leaders.ToList();
        }
        public void RemoveLeaders() { document?.EnsureModifiable(); leaders.Clear(); }

        internal override void MoveBy(XYZ delta) { base.MoveBy(delta); coord += delta; MoveLeaders(delta); }
        private void MoveLeaders(XYZ delta)
        {
            foreach (Leader l in leaders) { l.end += delta; if (l.elbow != null) l.elbow += delta; }
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            double scale = AnnotationGeometry.Scale(this);
            XYZ right = BaseDirection.Multiply(width * scale), down = UpDirection.Multiply(-height * scale);
            List<XYZ> points = new List<XYZ> { coord, coord + right, coord + down, coord + right + down };
            foreach (Leader l in leaders) { points.Add(l.end); if (l.elbow != null) points.Add(l.elbow); }
            return AnnotationGeometry.Box(points);
        }
    }

    public class IndependentTag : Element
    {
        [JsonProperty("TagHeadPosition")] internal XYZ head = XYZ.Zero;
        [JsonProperty("HasLeader")] internal bool hasLeader;
        [JsonProperty("LeaderEndCondition")] internal LeaderEndCondition endCondition = LeaderEndCondition.Attached;
        [JsonProperty("TaggedIds")] internal List<long> tagged = new List<long>();
        [JsonProperty("TagOrientation")] internal TagOrientation orientation;
        /// <summary>Free leader ends by tagged element id.</summary>
        [JsonProperty("LeaderEnds")] internal Dictionary<long, XYZ> ends = new Dictionary<long, XYZ>();
        /// <summary>Leader elbows by tagged element id; a leader without one is straight.</summary>
        [JsonProperty("LeaderElbows")] internal Dictionary<long, XYZ> elbows = new Dictionary<long, XYZ>();
        /// <summary>Stand-in only: the size of the tag's label in paper feet.</summary>
        [JsonProperty("Width")] internal double width = 0.02;
        [JsonProperty("Height")] internal double height = 0.008;

        /// <summary>A tag of the given tag type on the referenced element, its head at the point, owned by the view.</summary>
        public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerViewId, Reference reference, bool addLeader, TagOrientation orientation, XYZ point)
        {
            document.EnsureModifiable();
            FamilySymbol symbol = document.GetElement(symbolId) as FamilySymbol;
            if (symbol == null || !(document.GetElement(ownerViewId) is View) || document.GetElement(reference) == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The tag type, view or reference is not in the document.");
            return document.AddElement(new IndependentTag
            {
                typeId = symbolId.Value, category = symbol.category, ownerViewId = ownerViewId.Value,
                tagged = new List<long> { reference.ElementId.Value }, hasLeader = addLeader, head = point,
            });
        }

        public bool HasLeader { get => hasLeader; set { document?.EnsureModifiable(); hasLeader = value; } }
        public TagOrientation TagOrientation { get => orientation; set { document?.EnsureModifiable(); orientation = value; } }
        public ICollection<ElementId> GetTaggedLocalElementIds() => tagged.Select(i => new ElementId(i)).ToList();
        /// <summary>The label: the tagged element's (or its type's) parameter the tag type names, else the element's name.</summary>
        public string TagText
        {
            get
            {
                Element host = tagged.Count == 0 ? null : document?.GetElement(new ElementId(tagged[0]));
                string label = (document?.GetElement(new ElementId(typeId)) as FamilySymbol)?.label;
                if (host == null) return "";
                if (label == null) return host.Name;
                Parameter p = host.LookupParameter(label) ?? document.GetElement(host.GetTypeId())?.LookupParameter(label);
                return p == null ? "" : p.StorageType == StorageType.String ? p.AsString() ?? "" : p.AsValueString() ?? "";
            }
        }
        public LeaderEndCondition LeaderEndCondition { get => endCondition; set { document?.EnsureModifiable(); endCondition = value; } }

        /// <summary>Moving the head drags free leader ends along by the same amount.</summary>
        public XYZ TagHeadPosition
        {
            get => head;
            set { document?.EnsureModifiable(); XYZ delta = value - head; head = value; if (hasLeader && endCondition == LeaderEndCondition.Free) MoveEnds(delta); }
        }

        public IList<Reference> GetTaggedReferences() => tagged.Select(i => document?.GetElement(new ElementId(i))).Where(e => e != null).Select(e => new Reference(e)).ToList();

        public XYZ GetLeaderEnd(Reference reference)
        {
            CheckFreeLeader(reference);
            XYZ end;
            return ends.TryGetValue(reference.ElementId.Value, out end) ? end : AttachedEnd(reference.ElementId.Value);
        }
        public void SetLeaderEnd(Reference reference, XYZ point)
        {
            CheckFreeLeader(reference);
            document?.EnsureModifiable();
            ends[reference.ElementId.Value] = point;
        }

        public bool HasLeaderElbow(Reference reference) { CheckLeader(reference); return elbows.ContainsKey(reference.ElementId.Value); }
        public XYZ GetLeaderElbow(Reference reference)
        {
            if (!HasLeaderElbow(reference)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The leader has no elbow.");
            return elbows[reference.ElementId.Value];
        }
        public void SetLeaderElbow(Reference reference, XYZ point)
        {
            CheckLeader(reference);
            document?.EnsureModifiable();
            elbows[reference.ElementId.Value] = point;
        }

        private void CheckFreeLeader(Reference reference)
        {
            if (!hasLeader || endCondition != LeaderEndCondition.Free) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The tag has no free leader end.");
            CheckLeader(reference);
        }
        private void CheckLeader(Reference reference)
        {
            if (!hasLeader) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The tag has no leader.");
            if (reference == null || !tagged.Contains(reference.ElementId.Value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is not tagged by this tag.");
        }

        /// <summary>An attached leader ends at the tagged element: its location point, else the centre of its box.</summary>
        private XYZ AttachedEnd(long id)
        {
            Element e = document?.GetElement(new ElementId(id));
            if (e?.Location is LocationPoint p) return p.Point;
            BoundingBoxXYZ box = e?.get_BoundingBox(null);
            return box == null ? head : (box.Min + box.Max) / 2;
        }

        private void MoveEnds(XYZ delta)
        {
            foreach (long id in tagged) ends[id] = GetEnd(id) + delta;
        }
        private XYZ GetEnd(long id) { XYZ end; return ends.TryGetValue(id, out end) ? end : AttachedEnd(id); }

        internal override bool DependsOn(long other) => base.DependsOn(other) || tagged.Contains(other);
        internal override void MoveBy(XYZ delta)
        {
            base.MoveBy(delta); head += delta; if (hasLeader && endCondition == LeaderEndCondition.Free) MoveEnds(delta);
            foreach (long id in elbows.Keys.ToList()) elbows[id] += delta;
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            List<XYZ> points = AnnotationGeometry.Label(this, head, width, height);
            if (hasLeader) points.AddRange(tagged.Select(i => endCondition == LeaderEndCondition.Free ? GetEnd(i) : AttachedEnd(i)).Concat(elbows.Values));
            return AnnotationGeometry.Box(points);
        }
    }

    public abstract class SpatialElementTag : Element
    {
        [JsonProperty("TagHeadPosition")] internal XYZ head;
        [JsonProperty("HasLeader")] internal bool hasLeader;
        [JsonProperty("LeaderElbow")] internal XYZ elbow;
        [JsonProperty("TagOrientation")] internal SpatialElementTagOrientation orientation;
        /// <summary>Stand-in only: the size of the tag's label in paper feet.</summary>
        [JsonProperty("Width")] internal double width = 0.02;
        [JsonProperty("Height")] internal double height = 0.008;

        private LocationPoint Point => location as LocationPoint ?? (LocationPoint)(location = new LocationPoint());

        /// <summary>
        /// The tag's point (its location) is where its leader ends; without a leader the head sits on
        /// that point, and moving the head moves the point.
        /// </summary>
        public XYZ TagHeadPosition
        {
            get => hasLeader && head != null ? head : Point.point;
            set { document?.EnsureModifiable(); if (hasLeader) head = value; else Point.point = value; }
        }
        /// <summary>Taking the leader away brings the head back onto the tag's point.</summary>
        public bool HasLeader
        {
            get => hasLeader;
            set { document?.EnsureModifiable(); if (value && !hasLeader) head = Point.point; hasLeader = value; if (!value) head = elbow = null; }
        }
        public XYZ LeaderEnd
        {
            get => Point.point;
            set { document?.EnsureModifiable(); Point.point = value; }
        }
        /// <summary>Where the leader bends; a leader drawn without one bends at its end.</summary>
        public XYZ LeaderElbow
        {
            get { if (!hasLeader) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The tag has no leader."); return elbow ?? Point.point; }
            set { document?.EnsureModifiable(); if (!hasLeader) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The tag has no leader."); elbow = value; }
        }

        public SpatialElementTagOrientation TagOrientation { get => orientation; set { document?.EnsureModifiable(); orientation = value; } }
        internal override void MoveBy(XYZ delta) { base.MoveBy(delta); if (head != null) head += delta; if (elbow != null) elbow += delta; }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            List<XYZ> points = AnnotationGeometry.Label(this, TagHeadPosition, width, height);
            if (hasLeader) points.Add(Point.point);
            if (hasLeader && elbow != null) points.Add(elbow);
            return AnnotationGeometry.Box(points);
        }
    }

    public class RoomTag : SpatialElementTag
    {
        [JsonProperty("RoomId")] internal long roomId = -1;
        /// <summary>A tag of a room in a linked model (its room is not in this document).</summary>
        [JsonProperty("TaggingLink")] internal bool taggingLink;

        public ElementId TaggedLocalRoomId => taggingLink ? ElementId.InvalidElementId : new ElementId(roomId);
        public Autodesk.Revit.DB.Architecture.Room Room => taggingLink ? null : document?.GetElement(new ElementId(roomId)) as Autodesk.Revit.DB.Architecture.Room;
        public bool IsTaggingLink => taggingLink;
        public bool IsOrphaned => !taggingLink && Room == null;
        public Autodesk.Revit.DB.Architecture.RoomTagType RoomTagType
        {
            get => document?.GetElement(new ElementId(typeId)) as Autodesk.Revit.DB.Architecture.RoomTagType;
            set { document?.EnsureModifiable(); typeId = value.id; }
        }
    }

    public class FilledRegion : Element
    {
        /// <summary>One closed boundary loop, its corners in order.</summary>
        [JsonProperty("Boundary")] internal List<XYZ> boundary = new List<XYZ>();
        /// <summary>The region's further loops, each its corners in order.</summary>
        [JsonProperty("MoreBoundaries", NullValueHandling = NullValueHandling.Ignore)] internal List<List<XYZ>> more;

        internal override void MoveBy(XYZ delta) { base.MoveBy(delta); boundary = boundary.Select(p => p + delta).ToList(); more = more?.Select(l => l.Select(p => p + delta).ToList()).ToList(); }
        public IList<CurveLoop> GetBoundaries() => new[] { boundary }.Concat(more ?? new List<List<XYZ>>()).Select(CurveLoop.Through).ToList();
        public override BoundingBoxXYZ get_BoundingBox(View view) => boundary.Count == 0 ? null : AnnotationGeometry.Box(boundary.Concat((more ?? new List<List<XYZ>>()).SelectMany(l => l)));

        /// <summary>A region of the type in the view, bounded by the loops (their curves' start points as corners).</summary>
        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            document.EnsureModifiable();
            if (!(document.GetElement(typeId) is FilledRegionType)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a filled region type.");
            if (!(document.GetElement(viewId) is View view) || view is View3D) throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot hold a filled region.");
            if (boundaries == null || boundaries.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The boundaries are empty.");
            List<List<XYZ>> loops = boundaries.Select(l => l.Select(c => c.GetEndPoint(0)).ToList()).ToList();
            return document.AddElement(new FilledRegion { boundary = loops[0], more = loops.Count > 1 ? loops.Skip(1).ToList() : null, typeId = typeId.Value, ownerViewId = viewId.Value, category = BuiltInCategory.OST_DetailComponents });
        }

        /// <summary>Edge N runs from corner N to the next; the face is the region's plane.</summary>
        public override GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            if (reference.index < 0 || boundary.Count < 2) return null;
            if (reference.kind == "SURFACE") return reference.index == 0 ? new PlanarFace(AnnotationGeometry.OwnerView(this)?.ViewDirection ?? XYZ.BasisZ, boundary[0]) : null;
            return reference.index < boundary.Count ? new Edge(Line.CreateBound(boundary[reference.index], boundary[(reference.index + 1) % boundary.Count])) : null;
        }
    }

    internal static class AnnotationGeometry
    {
        internal static View OwnerView(Element e) => e.document?.GetElement(new ElementId(e.ownerViewId)) as View;
        internal static double Scale(Element e) => OwnerView(e)?.Scale ?? 1;

        /// <summary>The corners of a label of the given paper size centred on a point, in the owner view's plane.</summary>
        internal static List<XYZ> Label(Element e, XYZ centre, double width, double height)
        {
            View v = OwnerView(e);
            double scale = Scale(e);
            XYZ r = (v?.RightDirection ?? XYZ.BasisX).Multiply(width * scale / 2), u = (v?.UpDirection ?? XYZ.BasisY).Multiply(height * scale / 2);
            return new List<XYZ> { centre - r - u, centre + r - u, centre - r + u, centre + r + u };
        }

        internal static BoundingBoxXYZ Box(IEnumerable<XYZ> points)
        {
            List<XYZ> p = points.ToList();
            return new BoundingBoxXYZ
            {
                Min = new XYZ(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z)),
                Max = new XYZ(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z)),
            };
        }
    }
}

namespace Autodesk.Revit.DB
{
    public enum HorizontalTextAlignment { Left, Center, Right }

    public class TextNoteOptions
    {
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }
        public ElementId TypeId { get; set; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
    }
}
