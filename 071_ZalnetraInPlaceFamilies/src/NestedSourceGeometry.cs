/*
 * Reads a sample's fine-detail solids into parts with instance transforms applied. Each part is
 * tagged with a route and the nearest enclosing CAD link type. Read starts the recursive Walk,
 * which composes transforms on the way down and shares one part list, node counter and clock
 * across all levels. A non-solid object, a tiny-volume solid, or hitting the depth, node, time or
 * part limit aborts the read. Read then disposes the parts gathered so far before rethrowing.
 */
using System; using System.Collections.Generic; using System.Diagnostics;
using Autodesk.Revit.DB;
namespace Zalnetra.InPlaceFamilies
{
    internal sealed class NestedSourcePart : IDisposable
    {
        public string Path;
        public CADLinkType ImportType;
        public Part Body;
        public void Dispose() { if (Body != null) { Body.Solid.Dispose(); Body = null; } }
    }
    internal static class NestedSourceGeometry
    {
        public static List<NestedSourcePart> Read(FamilyInstance source) { return Read(source, 6); }
        internal static List<NestedSourcePart> Read(FamilyInstance source, int maximumParts)
        {
            if (maximumParts < 1 || maximumParts > 64) throw new ArgumentOutOfRangeException("maximumParts");
            var result = new List<NestedSourcePart>(); var clock = Stopwatch.StartNew(); int nodes = 0;
            try
            {
                using (var options = new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false })
                using (GeometryElement root = source.get_Geometry(options))
                {
                    if (root == null) throw new InvalidOperationException("Sample has no geometry.");
                    // Routes start at the source's id number, and each level appends a 1-based
                    // position. The first object inside the second top-level instance of element N
                    // therefore gets N/2/1.
                    Walk(source.Document, root, Transform.Identity, ReFamilyApi.Number(source.Id).ToString(), null, result, clock, ref nodes, 0, maximumParts);
                }
                return result;
            }
            catch { foreach (var part in result) part.Dispose(); throw; }
        }
        private static void Walk(Document doc, GeometryElement geometry, Transform world, string path, CADLinkType import,
            List<NestedSourcePart> parts, Stopwatch clock, ref int nodes, int depth, int maximumParts)
        {
            if (depth > 16) throw new InvalidOperationException("Nested sample depth limit reached.");
            int ordinal = 0;
            foreach (GeometryObject obj in geometry)
            {
                string route = path + "/" + (++ordinal).ToString();
                // The cap is checked before each object. Once maximumParts parts exist, any
                // further object aborts the read, even one that would be skipped.
                if (++nodes > 10000 || clock.Elapsed.TotalSeconds > 15 || parts.Count >= maximumParts)
                    throw new InvalidOperationException("Nested sample geometry budget reached.");
                if (obj is GeometryInstance instance)
                {
                    // An instance whose symbol is not a CAD link type inherits the import of its
                    // nearest ancestor that is one.
                    CADLinkType childImport = doc.GetElement(instance.GetSymbolGeometryId().SymbolId) as CADLinkType;
                    using (GeometryElement symbol = instance.GetSymbolGeometry())
                    using (Transform childWorld = world.Multiply(instance.Transform))
                        Walk(doc, symbol, childWorld, route, childImport ?? import, parts, clock, ref nodes, depth + 1, maximumParts);
                }
                else if (obj is Solid solid)
                {
                    // Faceless solids are skipped, but they still count toward the node budget.
                    if (solid.Faces.Size == 0) continue;
                    if (solid.Volume <= 1e-15) throw new InvalidOperationException("Non-positive sample solid: " + route);
                    // Symbol geometry is in local coordinates, so each solid is copied through the
                    // accumulated transform. The copy is disposed if building its part fails.
                    Solid body = SolidUtils.CreateTransformed(solid, world);
                    try
                    {
                        XYZ center = body.ComputeCentroid();
                        parts.Add(new NestedSourcePart { Path = route, ImportType = import, Body = new Part { Solid = body, Volume = body.Volume, Material = ElementId.InvalidElementId, Centroid = new XYZ(center.X, center.Y, center.Z) } });
                    }
                    catch { body.Dispose(); throw; }
                }
                else throw new InvalidOperationException("Non-solid sample content will not be dropped: " + route);
            }
        }
    }
}
