/*
 * Gathers the vertical planar faces of one room-boundary element as seen in a plan view, so they
 * can later serve as dimension references. The RoomGeometrySource constructor either accepts a
 * straight separation curve element as it is, or walks the element's view geometry, its wall side
 * faces and its child elements (stacked members, curtain panels and mullions, family
 * subcomponents), recursing with a depth limit. Faces found inside instance geometry are wrapped
 * in WorldRoomFace, which maps symbol-space face data into model coordinates through the combined
 * instance transform. Each face is keyed by its stable reference string, or by its sorted edge
 * references, so repeats are dropped from Faces and MaterialFaces. Unsupported cases throw
 * RoomUnsupportedException, while failing API calls on single elements are recorded in
 * GeometryNotes and the walk goes on.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    /// <summary>
    /// Presents a symbol-space PlanarFace in model coordinates: points and normals go out through
    /// the transform, and Project first maps its query point back in through the inverse.
    /// </summary>
    internal sealed class WorldRoomFace : IRoomFace
    {
        private readonly PlanarFace face;
        private readonly Transform transform;
        /// <summary>
        /// The inverse is computed once here and reused by every Project call.
        /// </summary>
        private readonly Transform inverse;
        internal WorldRoomFace(PlanarFace face, Transform transform)
        { this.face = face; this.transform = transform; inverse = transform.Inverse; }
        public Reference Reference { get { return face.Reference; } }
        public XYZ Origin { get { return transform.OfPoint(face.Origin); } }
        /// <summary>
        /// The normal is normalized after transforming, so the Z tolerance test in CollectGeometry
        /// compares a unit vector.
        /// </summary>
        public XYZ FaceNormal { get { return transform.OfVector(face.FaceNormal).Normalize(); } }
        /// <summary>
        /// Built lazily, one list per loop, with each edge wrapped in the same transform; each
        /// enumeration creates new wrappers.
        /// </summary>
        public IEnumerable<IEnumerable<IRoomEdge>> EdgeLoops
        {
            get
            {
                foreach(EdgeArray loop in face.EdgeLoops)
                {
                    var edges = new List<IRoomEdge>();
                    foreach(Edge edge in loop) edges.Add(new WorldRoomEdge(edge, transform));
                    yield return edges;
                }
            }
        }
        /// <summary>
        /// The result is expressed in the face's own parameter space, so its UVPoint can go
        /// straight to IsInside, while its XYZ point stays in symbol coordinates.
        /// </summary>
        public IntersectionResult Project(XYZ point) { return face.Project(inverse.OfPoint(point)); }
        public bool IsInside(UV point) { return face.IsInside(point); }
    }

    /// <summary>
    /// Faces holds every distinct face. MaterialFaces holds only faces reached while material
    /// collection is allowed. MajorFaces holds every accepted wall side face, repeats included.
    /// </summary>
    internal sealed class RoomGeometrySource
    {
        internal readonly Element Element;
        internal readonly long Id;
        /// <summary>
        /// Set only for separation curve boundaries, and in that case the face lists stay empty.
        /// </summary>
        internal Curve SeparationCurve;
        internal int NestedInstances;
        internal bool CurtainComponents;
        internal readonly List<IRoomFace> Faces = new List<IRoomFace>();
        internal readonly List<IRoomFace> MaterialFaces = new List<IRoomFace>();
        internal readonly List<IRoomFace> MajorFaces = new List<IRoomFace>();
        internal readonly List<string> GeometryNotes = new List<string>();
        internal readonly List<long> CurtainDoorIds = new List<long>();
        private readonly List<object> keepAlive = new List<object>();
        /// <summary>
        /// Stops an element that is listed as a child by several parents, or that appears in a
        /// cycle, from being collected twice.
        /// </summary>
        private readonly HashSet<long> seenElements = new HashSet<long>();
        /// <summary>
        /// The two key sets are kept apart. A face first met where material is disallowed still
        /// enters MaterialFaces if a permitted path reaches it later.
        /// </summary>
        private readonly HashSet<string> faceKeys = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> materialKeys = new HashSet<string>(StringComparer.Ordinal);

        internal RoomGeometrySource(Element element, View view)
        {
            Element = element;
            Id = RoomRevitIdentity.Number(element.Id);
            if(element is RevitLinkInstance)
                throw new RoomUnsupportedException("Boundary is in an RVT link. Linked references are not supported.");
            var curve = element as CurveElement;
            if(curve != null)
            {
                // The category number must equal the fixed value, and the curve must be a Line
                // with a stable reference. The constructor then returns without collecting any
                // faces.
                if(curve.Category == null || RoomRevitIdentity.Number(curve.Category.Id) != -2000066L)
                    throw new RoomUnsupportedException("Boundary curve is not a room separation line.");
                SeparationCurve = curve.GeometryCurve;
                if(!(SeparationCurve is Line) || RoomRevitIdentity.Stable(SeparationCurve.Reference, element.Document) == null)
                    throw new RoomUnsupportedException("Room separation line has no usable straight reference.");
                return;
            }
            CollectElement(element, view, 0, true);
            if(Faces.Count == 0)
                throw new RoomUnsupportedException("Boundary has no referenceable vertical planar faces in this plan.");
        }

        private void CollectElement(Element element, View view, int depth, bool materialAllowed)
        {
            // Counts element nesting only; geometry nesting has its own counter in
            // CollectGeometry.
            if(depth > 24)
                throw new RoomUnsupportedException("Model component nesting exceeds the safe traversal limit.");
            long idNumber = RoomRevitIdentity.Number(element.Id);
            if(!seenElements.Add(idNumber)) return;
            bool curtainDoor = element.Category != null &&
                RoomRevitIdentity.Number(element.Category.Id) == -2000023L;
            if(curtainDoor) CurtainDoorIds.Add(idNumber);
            // Once this is false it passes down to every descendant, so nothing below this element
            // adds material faces.
            materialAllowed = materialAllowed && !curtainDoor;
            // ComputeReferences is needed for the faces to carry the references used as keys. View
            // limits the geometry to what this plan shows.
            var options = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = false,
                View = view
            };
            keepAlive.Add(options);
            GeometryElement geometry = null;
            // A failure here is only noted; wall side faces and child elements are still
            // processed.
            try { geometry = element.get_Geometry(options); }
            catch(Exception e) { GeometryNotes.Add("Element " + idNumber + ": " + e.Message); }
            if(geometry != null)
            {
                keepAlive.Add(geometry);
                // A null transform means the geometry is already in model coordinates, so faces
                // are wrapped in DirectRoomFace.
                CollectGeometry(geometry, null, 0, materialAllowed);
            }
            var majorWall = element as Wall;
            if(majorWall != null)
            {
                foreach(ShellLayerType layerType in new[] { ShellLayerType.Exterior, ShellLayerType.Interior })
                {
                    try
                    {
                        foreach(Reference reference in HostObjectUtils.GetSideFaces(majorWall, layerType))
                        {
                            Element host = majorWall.Document.GetElement(reference.ElementId);
                            var face = host == null ? null : host.GetGeometryObjectFromReference(reference) as PlanarFace;
                            // Faces whose normal has a Z component beyond 1e-6 are not vertical
                            // and are skipped.
                            if(face == null || Math.Abs(face.FaceNormal.Z) > 1e-6) continue;
                            string key = RoomRevitIdentity.Stable(reference, majorWall.Document);
                            if(key == null) continue;
                            var direct = new DirectRoomFace(face, reference);
                            keepAlive.Add(reference);
                            keepAlive.Add(face);
                            // Added before the duplicate check, so MajorFaces keeps every side
                            // face even if its key was seen before.
                            MajorFaces.Add(direct);
                            if(faceKeys.Add(key))
                                Faces.Add(direct);
                            if(materialAllowed && materialKeys.Add(key))
                                MaterialFaces.Add(direct);
                        }
                    }
                    catch(Exception e) { GeometryNotes.Add("Major side faces " + idNumber + ": " + e.Message); }
                }
            }

            // Each child source has its own try block, so one failing call does not stop the
            // others.
            var children = new List<ElementId>();
            if(majorWall != null)
            {
                try
                {
                    if(majorWall.WallType.Kind == WallKind.Stacked)
                        children.AddRange(majorWall.GetStackedWallMemberIds());
                }
                catch(Exception e) { GeometryNotes.Add("Stacked wall " + idNumber + ": " + e.Message); }
                try
                {
                    CurtainGrid grid = majorWall.CurtainGrid;
                    if(grid != null)
                    {
                        CurtainComponents = true;
                        children.AddRange(grid.GetPanelIds());
                        children.AddRange(grid.GetMullionIds());
                    }
                }
                catch(Exception e) { GeometryNotes.Add("Curtain wall " + idNumber + ": " + e.Message); }
            }
            var family = element as FamilyInstance;
            if(family != null)
            {
                try { children.AddRange(family.GetSubComponentIds()); }
                catch(Exception e) { GeometryNotes.Add("Family instance " + idNumber + ": " + e.Message); }
            }
            // Children that the document cannot resolve are skipped. The rest recurse one level
            // deeper and inherit the current material flag.
            foreach(ElementId childId in children)
            {
                Element child = element.Document.GetElement(childId);
                if(child != null) CollectElement(child, view, depth + 1, materialAllowed);
            }
        }

        /// <summary>
        /// Accepts only orthonormal bases within 1e-7: each basis vector must have a squared length
        /// of 1 and each pair must have a dot product of 0. For example, BasisX scaled by 2 gives a
        /// squared length of 4, and the check fails. Mirrors still pass.
        /// </summary>
        private static bool RigidTransform(Transform transform)
        {
            XYZ[] basis = { transform.BasisX, transform.BasisY, transform.BasisZ };
            for(int i = 0; i < basis.Length; i++)
            {
                if(Math.Abs(basis[i].DotProduct(basis[i]) - 1.0) > 1e-7) return false;
                for(int j = i + 1; j < basis.Length; j++)
                    if(Math.Abs(basis[i].DotProduct(basis[j])) > 1e-7) return false;
            }
            return true;
        }

        /// <summary>
        /// transform is null for top-level geometry and holds the composed instance transform for
        /// nested symbol geometry.
        /// </summary>
        private void CollectGeometry(GeometryElement geometry, Transform transform, int depth, bool materialAllowed)
        {
            if(depth > 24)
                throw new RoomUnsupportedException("Geometry nesting exceeds the safe traversal limit.");
            foreach(GeometryObject item in geometry)
            {
                var solid = item as Solid;
                if(solid != null)
                {
                    foreach(Face rawFace in solid.Faces)
                    {
                        var planar = rawFace as PlanarFace;
                        if(planar == null) continue;
                        IRoomFace face = transform == null
                            ? (IRoomFace)new DirectRoomFace(planar, planar.Reference)
                            : (IRoomFace)new WorldRoomFace(planar, transform);
                        // Tested after wrapping, so instance rotations are taken into account
                        // before deciding whether the face is vertical.
                        if(Math.Abs(face.FaceNormal.Z) > 1e-6) continue;
                        string reference = RoomRevitIdentity.Stable(face.Reference, Element.Document);
                        if(reference == null)
                        {
                            // Without a stable face reference, the sorted
                            // edge references serve as the duplicate key.
                            var edgeIdentities = new List<string>();
                            foreach(IEnumerable<IRoomEdge> loop in face.EdgeLoops)
                                foreach(IRoomEdge edge in loop)
                                {
                                    string identity = RoomRevitIdentity.Stable(edge.Reference, Element.Document);
                                    if(identity != null) edgeIdentities.Add(identity);
                                }
                            // A face with neither a stable face reference nor any stable edge
                            // reference is dropped.
                            if(edgeIdentities.Count == 0) continue;
                            edgeIdentities.Sort(StringComparer.Ordinal);
                            reference = "edges:" + string.Join("|", edgeIdentities);
                        }
                        if(faceKeys.Add(reference))
                            Faces.Add(face);
                        if(materialAllowed && materialKeys.Add(reference))
                            MaterialFaces.Add(face);
                    }
                    continue;
                }
                var instance = item as GeometryInstance;
                if(instance != null)
                {
                    // The parent transform is applied after the instance's own transform, so
                    // symbol points pass through the instance first and then the chain above it.
                    Transform combined = transform == null
                        ? instance.Transform
                        : transform.Multiply(instance.Transform);
                    // Any scale or shear anywhere in the chain aborts the whole collection.
                    if(!RigidTransform(combined))
                        throw new RoomUnsupportedException("Scaled or sheared instance geometry is not supported.");
                    GeometryElement symbol = instance.GetSymbolGeometry();
                    // Counted even when the symbol geometry is null.
                    NestedInstances++;
                    keepAlive.Add(instance);
                    keepAlive.Add(symbol);
                    if(symbol != null)
                        CollectGeometry(symbol, combined, depth + 1, materialAllowed);
                    continue;
                }
                // A nested GeometryElement keeps the current transform, because it adds no
                // placement of its own.
                var child = item as GeometryElement;
                if(child != null)
                {
                    keepAlive.Add(child);
                    CollectGeometry(child, transform, depth + 1, materialAllowed);
                }
            }
        }
    }
}
