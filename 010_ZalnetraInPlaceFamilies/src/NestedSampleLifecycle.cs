/*
 * Reads a family instance's geometry into flattened world-space solids, applies pass/fail rules to
 * a nested sample, and builds a 3D review view that highlights it. NestedSourceGeometry.Read walks
 * nested geometry instances and tags each solid with its path and the nearest enclosing CAD link
 * type. On any failure it disposes every part already collected. NestedSamplePolicy holds the
 * identifiers and the boolean rules that checks apply to such results. NestedSampleView.Create
 * isolates the original, its parent and the children in a new view, colours them green and boxes
 * them around the original's bounds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
namespace Zalnetra.InPlaceFamilies
{
    internal static class NestedSamplePolicy
    {
        public const string Original = "c71787a5-bdd1-4746-8c8a-8bae011fd92d-0018538b";
        public const string ImportType = "c71787a5-bdd1-4746-8c8a-8bae011fd92d-001853ae";
        public const string ParentPrefix = "ZENTANOR_Nested_Sample_";
        public const string SourcePath = "ZENTANOR_Nested_Source_Path";
        public const string DefinitionKey = "ZENTANOR_Nested_Definition_Key";
        /// <summary>
        /// True only when exactly one text field was found and a non-empty expected path equals the
        /// actual one.
        /// </summary>
        public static bool PathMatches(int fieldCount, bool isText, string expected, string actual)
        {
            return fieldCount == 1 && isText && !String.IsNullOrEmpty(expected) && expected == actual;
        }
        /// <summary>
        /// A null shared flag counts as not shared, so when sharing is required an unknown state
        /// rejects the family.
        /// </summary>
        public static bool CanNameLoaded(bool loaded, bool existedBefore, string expectedKey,
            string actualKey, bool correctCategory, bool requiresShared, bool? shared)
        {
            return loaded && !existedBefore && !String.IsNullOrEmpty(expectedKey)
                && expectedKey == actualKey && correctCategory
                && (!requiresShared || (shared ?? false));
        }
        /// <summary>
        /// Requires exactly five solids, one of them imported, a complete mapping and no native
        /// children.
        /// </summary>
        public static bool Approved(string original, int solids, int importedSolids,
            bool complete, bool hasNativeChildren)
        {
            return original == Original && solids == 5 && importedSolids == 1 && complete
                && !hasNativeChildren;
        }
        /// <summary>
        /// Both sides must hold five distinct non-empty keys forming the same set, in any order.
        /// For example, {a,b,c,d,e} against {e,d,c,b,a} passes, while a repeated key in either side
        /// fails.
        /// </summary>
        public static bool CompleteMapping(IEnumerable<string> expected, IEnumerable<string> actual)
        {
            if (expected == null || actual == null)
            {
                return false;
            }
            string[] e = expected.ToArray(), a = actual.ToArray();
            return e.Length == 5 && a.Length == e.Length && e.All(x => !String.IsNullOrEmpty(x))
                && a.All(x => !String.IsNullOrEmpty(x))
                && e.Distinct().Count() == e.Length && a.Distinct().Count() == a.Length
                && new HashSet<string>(e).SetEquals(a);
        }
        /// <summary>
        /// Every check must hold and no duplicate may exist.
        /// </summary>
        public static bool CanRetain(bool confirmed, bool geometry, bool data,
            bool sharedChildren, bool originalUnchanged, bool view, bool duplicate)
        {
            return confirmed && geometry && data && sharedChildren && originalUnchanged
                && view && !duplicate;
        }
    }
    /// <summary>
    /// Owns the transformed solid in Body.
    /// </summary>
    internal sealed class NestedSourcePart : IDisposable
    {
        public string Path;
        public CADLinkType ImportType;
        public Part Body;
        public void Dispose()
        {
            // Nulling Body after disposing makes a second Dispose call do nothing.
            if (Body != null) { Body.Solid.Dispose(); Body = null; }
        }
    }
    internal static class NestedSourceGeometry
    {
        /// <summary>
        /// The default allows up to six parts.
        /// </summary>
        public static List<NestedSourcePart> Read(FamilyInstance source)
        {
            return Read(source, 6);
        }
        internal static List<NestedSourcePart> Read(FamilyInstance source, int maximumParts)
        {
            // The budget check in Walk throws once the list already holds maximumParts parts and
            // another geometry object is visited. With six as the limit, a seventh object of any
            // kind aborts the read.
            if (maximumParts < 1 || maximumParts > 64) throw new ArgumentOutOfRangeException("maximumParts");
            List<NestedSourcePart> parts = new List<NestedSourcePart>();
            Stopwatch clock = Stopwatch.StartNew();
            int nodes = 0;
            try
            {
                using (Options options = new Options())
                {
                    options.DetailLevel = ViewDetailLevel.Fine;
                    options.IncludeNonVisibleObjects = false;
                    using (GeometryElement g = source.get_Geometry(options))
                    {
                        if (g == null) throw new InvalidOperationException("Sample has no geometry.");
                        // The root path is the source element's id number. Children append their
                        // one-based position, so the third object inside the first child of
                        // element 123 gets "123/1/3".
                        Walk(source.Document, g, Transform.Identity,
                            ReFamilyApi.Number(source.Id).ToString(), null, parts,
                            clock, ref nodes, 0, maximumParts);
                    }
                }
                return parts;
            }
            catch
            {
                // Solids collected before the failure are disposed here, because the caller never
                // receives the list.
                foreach (NestedSourcePart p in parts) p.Dispose();
                throw;
            }
        }
        private static void Walk(Document doc, GeometryElement geometry, Transform world,
            string path, CADLinkType import, List<NestedSourcePart> parts,
            Stopwatch clock, ref int nodes, int depth, int maximumParts)
        {
            // Limits recursion, alongside the node, time and part budgets checked below.
            if (depth > 16) throw new InvalidOperationException("Nested sample depth limit reached.");
            int i = 0;
            foreach (GeometryObject obj in geometry)
            {
                string childPath = path + "/" + (++i).ToString(CultureInfo.InvariantCulture);
                // Nodes are counted across the whole walk through the ref parameter, and the clock
                // is shared, so both limits apply to the entire tree.
                if (++nodes > 10000 || clock.Elapsed.TotalSeconds > 15 || parts.Count >= maximumParts)
                    throw new InvalidOperationException("Nested sample geometry budget reached.");
                GeometryInstance inst = obj as GeometryInstance;
                if (inst != null)
                {
                    // An inner CAD link type replaces the inherited one, and a non-link symbol
                    // keeps the outer import. Solids therefore carry their nearest enclosing link.
                    CADLinkType nested = doc.GetElement(inst.GetSymbolGeometryId().SymbolId) as CADLinkType;
                    using (GeometryElement sym = inst.GetSymbolGeometry())
                    using (Transform next = world.Multiply(inst.Transform))
                    {
                        Walk(doc, sym, next, childPath, nested ?? import, parts, clock, ref nodes,
                            depth + 1, maximumParts);
                    }
                    continue;
                }
                Solid s = obj as Solid;
                // Curves, meshes or other non-solid objects stop the read rather than being
                // silently skipped.
                if (s == null)
                    throw new InvalidOperationException("Non-solid sample content will not be dropped: " + childPath);
                // Solids with no faces are skipped, but they still consume a path index and a
                // node.
                if (s.Faces.Size == 0) continue;
                if (s.Volume <= 1e-15)
                    throw new InvalidOperationException("Non-positive sample solid: " + childPath);
                // The transformed copy is owned by the new part; if computing the centroid or
                // adding the part throws, the copy is disposed here instead.
                Solid t = SolidUtils.CreateTransformed(s, world);
                try
                {
                    XYZ c = t.ComputeCentroid();
                    parts.Add(new NestedSourcePart {
                        Path = childPath,
                        ImportType = import,
                        Body = new Part { Solid = t, Volume = t.Volume, Material = ElementId.InvalidElementId, Centroid = new XYZ(c.X, c.Y, c.Z) } });
                }
                catch { t.Dispose(); throw; }
            }
        }
    }
    internal static class NestedSampleView
    {
        public static View3D Create(Document doc, FamilyInstance original,
            FamilyInstance parent, List<FamilyInstance> children, string token)
        {
            // First throws if the document has no 3D view family type.
            ViewFamilyType type = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .First(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            View3D v = View3D.CreateIsometric(doc, type.Id);
            v.Name = "ZENTANOR_Nested_Review_" + token;
            // Copies the orientation of the current 3D view when there is one; otherwise the
            // isometric default stays.
            if (doc.ActiveView is View3D active) v.SetOrientation(active.GetOrientation());
            v.DetailLevel = ViewDetailLevel.Fine;
            v.DisplayStyle = DisplayStyle.Realistic;
            ElementId solid = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                .First(f => f.GetFillPattern().IsSolidFill).Id;
            // The original is drawn at 75 percent transparency so that the children and parent
            // remain visible inside it. All other elements are opaque.
            List<Element> all = children.Cast<Element>().Concat(new Element[] { original, parent }).ToList();
            foreach (Element e in all)
                using (OverrideGraphicSettings o = new OverrideGraphicSettings())
                {
                    Color green = new Color(0, 170, 75);
                    o.SetProjectionLineColor(green).SetCutLineColor(green);
                    o.SetSurfaceForegroundPatternId(solid).SetSurfaceForegroundPatternColor(green).SetSurfaceForegroundPatternVisible(true);
                    o.SetCutForegroundPatternId(solid).SetCutForegroundPatternColor(green).SetCutForegroundPatternVisible(true);
                    o.SetSurfaceTransparency(e.Id == original.Id ? 75 : 0);
                    v.SetElementOverrides(e.Id, o);
                }
            // Temporary isolation hides everything else in this view only.
            v.IsolateElementsTemporary(all.Select(e => e.Id).ToList());
            using (BoundingBoxXYZ b = original.get_BoundingBox(null) ?? throw new InvalidOperationException("Sample review bounds unavailable."))
            {
                List<XYZ> pts = new List<XYZ>();
                // The eight corners go through the box transform, and their axis-aligned hull
                // gives world-space extents.
                foreach (double x in new double[] { b.Min.X, b.Max.X }) foreach (double y in new double[] { b.Min.Y, b.Max.Y }) foreach (double z in new double[] { b.Min.Z, b.Max.Z })
                            pts.Add(b.Transform.OfPoint(new XYZ(x, y, z)));
                XYZ min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z));
                XYZ max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z));
                // Pads by a tenth of the diagonal, but never less than 0.1. A 20-unit diagonal
                // gives a pad of 2, while a 0.5-unit diagonal gives 0.1 rather than 0.05.
                double pad = Math.Max(min.DistanceTo(max) * .1, 0.1);
                XYZ offset = new XYZ(pad, pad, pad);
                using (BoundingBoxXYZ box = new BoundingBoxXYZ { Min = min - offset, Max = max + offset })
                {
                    v.SetSectionBox(box);
                }
                v.IsSectionBoxActive = true;
            }
            return v;
        }
    }
}
