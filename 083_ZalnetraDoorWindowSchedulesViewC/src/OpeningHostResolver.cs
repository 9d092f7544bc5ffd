/*
 * Walks the hosting links of a door or window to find the one wall it sits in, then derives a
 * horizontal exterior direction from that wall. Resolve searches breadth-first over Host and
 * SuperComponent links and records any ambiguity in OpeningHostInfo.Problem instead of throwing.
 * PanelWalls builds the panel-to-curtain-wall map that Resolve uses to treat a panel as its wall.
 * Exterior takes Resolve's result and throws if a problem was recorded or no wall was found. Every
 * returned direction passes through Horizontal, which rejects sloped vectors.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    internal static class OpeningHostResolver
    {
        /// <summary>
        /// Each queue entry pairs an element with the ids on the route that reached it. The first
        /// problem found ends the search; with no problem, info.Wall stays null when no route
        /// reaches a wall.
        /// </summary>
        internal static OpeningHostInfo Resolve(FamilyInstance opening, IDictionary<long, Wall> panelWalls)
        {
            OpeningHostInfo info = new OpeningHostInfo();
            HashSet<long> visited = new HashSet<long>();
            Queue<Tuple<Element, HashSet<long>>> queue = new Queue<Tuple<Element, HashSet<long>>>();
            queue.Enqueue(Tuple.Create<Element, HashSet<long>>(opening, new HashSet<long>()));
            int visitedCount = 0;

            while (queue.Count > 0)
            {
                Tuple<Element, HashSet<long>> item = queue.Dequeue();
                Element current = item.Item1;
                if (current == null) continue;

                // An element already on its own route means the links loop back on themselves.
                // This is checked before the global visited set, so a loop is reported as a
                // problem rather than silently skipped.
                if (item.Item2.Contains(RevitElementId.ValueCompat(current.Id)))
                {
                    info.Problem = "Cyclic host chain.";
                    return info;
                }
                // An element reached by two different routes, such as through both Host and
                // SuperComponent, is processed once.
                if (!visited.Add(RevitElementId.ValueCompat(current.Id))) continue;

                HashSet<long> path = new HashSet<long>(item.Item2);
                path.Add(RevitElementId.ValueCompat(current.Id));
                // The count covers distinct elements, so processing the 65th one stops the search.
                if (++visitedCount > 64)
                {
                    info.Problem = "Host chain exceeds supported depth.";
                    return info;
                }

                Wall wall = current as Wall;
                Wall panelWall;
                // A curtain panel id maps to the curtain wall whose grid holds it, so the panel is
                // handled as that wall.
                if (panelWalls != null && panelWalls.TryGetValue(RevitElementId.ValueCompat(current.Id), out panelWall)) wall = panelWall;
                if (wall != null)
                {
                    // Two routes reaching the same wall are accepted; reaching different walls is
                    // ambiguous.
                    if (info.Wall != null && RevitElementId.ValueCompat(info.Wall.Id) != RevitElementId.ValueCompat(wall.Id))
                    {
                        info.Problem = "Conflicting wall hosts.";
                        return info;
                    }
                    info.Wall = wall;
                    info.Curtain = wall.WallType != null && wall.WallType.Kind == WallKind.Curtain;
                    // A wall ends its route, and the wall's own hosts are not followed.
                    continue;
                }

                FamilyInstance instance = current as FamilyInstance;
                if (instance != null)
                {
                    Element host = instance.Host;
                    Element parent = instance.SuperComponent;
                    if (host != null) queue.Enqueue(Tuple.Create(host, path));
                    if (parent != null) queue.Enqueue(Tuple.Create(parent, path));
                    continue;
                }

                if (current is CurtainSystem)
                {
                    info.Problem = "Curtain-system host has no unambiguous curtain-wall route.";
                    return info;
                }
                // Other host objects, reference planes and sketch planes end a route without
                // adding a wall.
                if (!(current is HostObject || current is ReferencePlane || current is SketchPlane))
                {
                    info.Problem = "Unsupported host route: " + current.GetType().Name;
                    return info;
                }
            }
            return info;
        }

        /// <summary>
        /// Makes one pass over all walls. Only curtain walls with a grid contribute. If a panel id
        /// appears in two grids, the wall visited later wins.
        /// </summary>
        internal static IDictionary<long, Wall> PanelWalls(Document document)
        {
            Dictionary<long, Wall> result = new Dictionary<long, Wall>();
            foreach (Wall wall in new FilteredElementCollector(document).OfClass(typeof(Wall)))
                if (wall.WallType.Kind == WallKind.Curtain && wall.CurtainGrid != null)
                    foreach (ElementId id in wall.CurtainGrid.GetPanelIds()) result[RevitElementId.ValueCompat(id)] = wall;
            return result;
        }

        /// <summary>
        /// For basic walls, uses the normal of the exterior side face nearest to center, falling
        /// back to wall.Orientation for straight walls. For curtain walls, uses the perpendicular
        /// to the curve tangent at center's projected parameter.
        /// </summary>
        internal static XYZ Exterior(FamilyInstance opening, OpeningHostInfo info, XYZ center)
        {
            if (!String.IsNullOrEmpty(info.Problem)) throw new InvalidOperationException(info.Problem);
            Wall wall = info.Wall;
            if (wall == null) throw new InvalidOperationException("Interior/exterior needs an unambiguous wall host; facing alone does not identify the exterior.");
            if (wall.WallType.Kind == WallKind.Basic)
            {
                XYZ candidate = null;
                double best = Double.MaxValue;
                foreach (Reference reference in HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior))
                {
                    Face face = wall.GetGeometryObjectFromReference(reference) as Face;
                    if (face == null) continue;
                    IntersectionResult result = face.Project(center);
                    // A null projection skips that face, and the smallest distance picks the face
                    // nearest the opening.
                    if (result != null && result.Distance < best)
                    {
                        best = result.Distance;
                        candidate = face.ComputeNormal(result.UVPoint);
                    }
                }
                if (candidate != null) return Horizontal(candidate);
                LocationCurve curve = wall.Location as LocationCurve;
                if (curve != null && curve.Curve is Line) return Horizontal(wall.Orientation);
                throw new InvalidOperationException("Exterior wall normal could not be resolved at the opening.");
            }
            if (wall.WallType.Kind == WallKind.Curtain)
            {
                LocationCurve curve = wall.Location as LocationCurve;
                if (curve == null) throw new InvalidOperationException("Curtain wall has no location curve.");
                IntersectionResult result = curve.Curve.Project(center);
                if (result == null) throw new InvalidOperationException("Cannot project opening onto curtain wall.");
                // The tangent at parameter 0 fixes which way the wall's plain perpendicular
                // points; if it opposes the unflipped Orientation, the local side at the opening is
                // flipped to match.
                XYZ wallFront = Horizontal(curve.Curve.ComputeDerivatives(0, true).BasisX).CrossProduct(XYZ.BasisZ);
                // The tangent crossed with Z gives the horizontal perpendicular. For example,
                // tangent (1,0,0) × (0,0,1) = (0,-1,0).
                XYZ side = Horizontal(curve.Curve.ComputeDerivatives(result.Parameter, false).BasisX).CrossProduct(XYZ.BasisZ);
                if (wallFront.DotProduct(wall.Flipped ? wall.Orientation.Negate() : wall.Orientation) < 0) side = side.Negate();
                if (wall.Flipped) side = side.Negate();
                return Horizontal(side);
            }
            throw new InvalidOperationException("Unsupported wall kind for interior/exterior.");
        }

        /// <summary>
        /// Gives only the instance's flattened facing. Exterior does not use it.
        /// </summary>
        internal static XYZ OpeningFacing(FamilyInstance opening)
        {
            if (opening == null) throw new ArgumentNullException("opening");
            return Horizontal(opening.FacingOrientation);
        }

        /// <summary>
        /// A vector with |Z| above 0.01 is rejected, such as (0.6,0,0.8). A vector like (1,0,0.005)
        /// passes and becomes (1,0,0) after Z is dropped and the result normalized. A near-zero
        /// horizontal part throws.
        /// </summary>
        private static XYZ Horizontal(XYZ vector)
        {
            if (vector == null || Math.Abs(vector.Z) > 0.01)
                throw new InvalidOperationException("Sloped opening orientation is outside vertical-view support.");
            XYZ result = new XYZ(vector.X, vector.Y, 0);
            if (result.GetLength() < 0.000000001) throw new InvalidOperationException("Host direction is undefined.");
            return result.Normalize();
        }
    }
}
