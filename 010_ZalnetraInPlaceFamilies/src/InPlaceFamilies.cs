/*
 * Audits in-place family instances in a Revit document and gathers the findings into an
 * AuditReport that can be written out as JSON and text. Inspector.Inspect counts instances, picks
 * candidates, and for each one captures parameter data and calls Read. Read takes a fine-detail
 * geometry snapshot, and Walk recurses through it, cloning each positive-volume solid into a Part
 * held by a Shape. Each ElementAudit is added to the report before its geometry is walked. Inspect
 * disposes each Shape right after reading it, so only the audit records outlive the inspection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies {
    public sealed class AuditReport {
        /// <summary>
        /// Internal, so JavaScriptSerializer leaves it out of the JSON; UpdateProgress calls it
        /// only when a handler has been assigned.
        /// </summary>
        internal Action<string, int, int> Progress;
        public string DocumentTitle, DocumentPath, RevitVersion;
        public bool ReviewRetained;
        public long ReviewViewId;
        public PartsInspectionRecord PartsInspection;
        public NestedVolumeRecord NestedVolume;
        internal void UpdateProgress(string phase, int part = 0, int parts = 0) { if (Progress != null) Progress(phase, part, parts); }
        public static string Folder { get { return ReFamilyWorkspace.DirectoryFor("reports"); } }
        /// <summary>
        /// A report saved without changing these defaults reads as cancelled, with rollback not
        /// started.
        /// </summary>
        public string Build = Assembly.GetExecutingAssembly().GetName().Name, Utc = DateTime.UtcNow.ToString("o"), Outcome = "CANCELLED", Rollback = "NOT STARTED";
        public List<string> Messages = new List<string>();
        public List<ElementAudit> Elements = new List<ElementAudit>();
        public string ReportPath;
        public List<MatchDiagnostics> MatchChecks = new List<MatchDiagnostics>();
        public List<ElementDataRecord> ParameterData = new List<ElementDataRecord>();
        public List<DeletionImpactRecord> DeletionImpacts = new List<DeletionImpactRecord>();
        public AuditReport(Document doc) { DocumentTitle = doc.Title; DocumentPath = doc.PathName; RevitVersion = doc.Application.VersionNumber; }
        /// <summary>
        /// Writes the sections in a fixed order: outcome header, messages, match checks, elements,
        /// then parameter data. ReportPath is the last line, so it is empty unless Save has set it.
        /// </summary>
        public string Text() {
            var x = new StringBuilder();
            x.AppendLine(Outcome).AppendLine("Rollback: " + Rollback).AppendLine("Document: " + DocumentTitle).AppendLine("Build: " + Build);
            foreach (string m in Messages) x.AppendLine(m);
            foreach (MatchDiagnostics m in MatchChecks) {
                x.AppendLine().AppendLine("Match check: " + m.Name + "; transforms: " + m.Transforms + "; solid comparisons: " + m.SolidComparisons);
                foreach (var item in m.Rejections) x.AppendLine("  " + item.Key + ": " + item.Value);
                foreach (var item in m.Observations) x.AppendLine("  Observation - " + item.Key + ": " + item.Value);
                foreach (var item in m.Proofs) x.AppendLine("  Verified solid assignments via " + item.Key + ": " + item.Value);
                foreach (string example in m.Examples) x.AppendLine("  " + example);
            }
            foreach (var e in Elements) {
                x.AppendLine().AppendLine("ID " + e.Id + " | " + e.Category + " | " + e.Family);
                x.AppendLine("Solids: " + e.Solids + " | Meshes: " + e.Meshes + " | Other: " + e.Other);
                x.AppendLine("Nested geometry instances: " + e.NestedGeometryInstances + " | Traversal depth: " + e.MaxGeometryDepth);
                // G12 with the invariant culture keeps the volume text the same whatever the
                // machine's locale.
                x.AppendLine("Volume (ft3): " + e.Volume.ToString("G12", CultureInfo.InvariantCulture));
                foreach (string issue in e.Issues) x.AppendLine("  " + issue);
            }
            foreach (ElementDataRecord data in ParameterData) {
                x.AppendLine().AppendLine(data.Scope + " DATA | " + data.Id + " | " + data.Family + " | " + data.Name);
                foreach (ParameterRecord p in data.Parameters) {
                    // Shows DisplayValue, then RawValue, then "<null>" when both are null; a
                    // parameter with no value shows "<unset>".
                    x.AppendLine("  " + p.Name + " [" + p.Id + "; " + p.Storage + "] = " + (p.HasValue ? (p.DisplayValue ?? p.RawValue ?? "<null>") : "<unset>") + (p.ReadOnly ? " [READ-ONLY]" : "") + (p.Shared ? " [SHARED " + p.SharedGuid + "]" : ""));
                    foreach (string issue in p.Issues) x.AppendLine("    " + issue);
                }
                foreach (string issue in data.Issues) x.AppendLine("  " + issue);
            }
            x.AppendLine().AppendLine("Parameter data above is an inventory, not proof of transfer. Materials are not required by the BOSS.");
            x.AppendLine().AppendLine("Report: " + ReportPath);
            return x.ToString();
        }
        /// <summary>
        /// ReportPath is set before serializing, so both the JSON file and the text file contain
        /// the path. The name is a UTC timestamp to the millisecond plus eight hex digits of a new
        /// GUID, so two saves in the same millisecond still get different files.
        /// </summary>
        public void Save() {
            Directory.CreateDirectory(Folder);
            string name = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0,8);
            ReportPath = Path.Combine(Folder, name + ".json");
            // Raises the serializer's output limit; a report larger than this makes Serialize
            // throw, and then no file is written.
            string json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 16000000 }.Serialize(this);
            File.WriteAllText(ReportPath, json, Encoding.UTF8);
            File.WriteAllText(Path.ChangeExtension(ReportPath, ".txt"), Text(), Encoding.UTF8);
        }
    }
    public sealed class ElementAudit {
        public long Id, CategoryId;
        public string UniqueId, Family, Category;
        public int Solids, Meshes, Other;
        public int NestedGeometryInstances;
        public int MaxGeometryDepth;
        public double Volume;
        public List<string> Issues = new List<string>();
        public List<PartAudit> Parts = new List<PartAudit>();
    }
    public sealed class PartAudit {
        public double Volume, Area;
        public long MaterialId; public string MaterialName; public int Faces, Edges;
        public Dictionary<string, int> FaceKinds;
    }
    public sealed class MatchDiagnostics {
        public string Name;
        public int Transforms, SolidComparisons;
        public Dictionary<string, int> Rejections = new Dictionary<string, int>(), Proofs = new Dictionary<string, int>(),
            Observations = new Dictionary<string, int>();
        public List<string> Examples = new List<string>();
        /// <summary>
        /// Counts the reason and keeps a detail only the first time that reason is seen. Example: a
        /// first Observe("gap", "a") stores count 1 and adds "gap: a"; a second call raises the
        /// count to 2 and adds nothing. Examples is shared with Reject and capped at ten entries in
        /// total.
        /// </summary>
        public void Observe(string reason, string detail) {
            int count; Observations.TryGetValue(reason, out count); Observations[reason] = count + 1;
            if (count == 0 && detail != null && Examples.Count < 10) Examples.Add(reason + ": " + detail);
        }
        /// <summary>
        /// Always returns false, so a check can end with "return diagnostics.Reject(...)" and
        /// record the reason while failing.
        /// </summary>
        public bool Reject(string reason, string detail) {
            int count; Rejections.TryGetValue(reason, out count); Rejections[reason] = count + 1;
            if (count == 0 && detail != null && Examples.Count < 10) Examples.Add(reason + ": " + detail);
            return false;
        }
        /// <summary>
        /// Always returns true, the accepting counterpart of Reject, and counts the proof method by
        /// name.
        /// </summary>
        public bool Accept(string method) { int count; Proofs.TryGetValue(method, out count); Proofs[method] = count + 1; return true; }
    }
    /// <summary>
    /// Directions pairs a weight with a direction: an edge's length for straight edges, or the
    /// square root of the area for planar faces. AnchorPoints holds edge endpoints and arc centres.
    /// </summary>
    internal sealed class Part { public Solid Solid; public ElementId Material; public double Volume; public XYZ Centroid; public readonly List<Tuple<double, XYZ>> Directions = new List<Tuple<double, XYZ>>(); public readonly List<Point3> AnchorPoints = new List<Point3>(); }
    /// <summary>
    /// Owns the cloned solids in Parts. Dispose releases each solid and empties the list, so Center
    /// called afterwards throws.
    /// </summary>
    internal sealed class Shape : IDisposable {
        public int GeometryObjects;
        public FamilyInstance Source;
        public ElementAudit Audit;
        public readonly Stopwatch Clock = Stopwatch.StartNew();
        public readonly List<Part> Parts = new List<Part>();
        /// <summary>
        /// Volume-weighted centroid of all parts. Example: volume 1 at (0,0,0) and volume 3 at
        /// (4,0,0) give a total of 4 and the point (4,0,0)·0.75 = (3,0,0). Throws when the total is
        /// at most 1e-15, which includes having no parts.
        /// </summary>
        public XYZ Center() {
            double volume = Parts.Sum(x => x.Volume); if (volume <= 1e-15) throw new InvalidOperationException("No closed positive-volume solid geometry.");
            var point = XYZ.Zero; foreach (Part part in Parts) point += part.Centroid * (part.Volume / volume); return point;
        }
        public void Dispose() { foreach (Part part in Parts) part.Solid.Dispose(); Parts.Clear(); }
    }
    internal static class Inspector {
        public static void Inspect(Document doc, System.Collections.Generic.IList<ElementId> selected, AuditReport report) {
            var instances = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
            var inPlace = instances.Where(x => x.Symbol.Family.IsInPlace).ToList();
            report.Messages.Add("In-place instances: " + inPlace.Count + "; loadable instances: " + (instances.Count - inPlace.Count));
            report.Messages.Add("DirectShapes: " + new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).GetElementCount());
            report.Messages.Add("ImportInstance records exposed by the project collector: " + new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).GetElementCount());
            report.Messages.Add("This is not an inventory of imports inside family definitions. Solid geometry may have imported origin.");
            // An empty selection means every in-place instance; otherwise the selection is reduced
            // to in-place instances.
            var candidates = selected.Count == 0 ? inPlace : inPlace.Where(x => selected.Contains(x.Id)).ToList();
            report.Messages.Add("Geometry scope: " + (selected.Count == 0 ? "all in-place, limited to 200" : "selected in-place"));
            Stopwatch observed = Stopwatch.StartNew();
            // At most 200 candidates are read. The 20-second budget is checked only before each
            // element, so one slow element can still run past it.
            foreach (FamilyInstance instance in candidates.Take(200)) {
                if (observed.Elapsed.TotalSeconds > 20) { report.Messages.Add("Audit time budget reached; remaining elements NOT INSPECTED."); break; }
                // The shape is disposed straight away because only the ElementAudit that Read adds
                // to the report is needed here.
                try { ParameterInventory.Capture(instance, report); using (Shape shape = Read(doc, instance, report)) { } }
                catch (Exception x) { report.Messages.Add("ID " + ReFamilyApi.Number(instance.Id) + ": geometry inspection failed: " + x.Message); }
            }
            // Counts candidates that left no ElementAudit, such as those beyond the 200 cap or
            // after the time budget ran out.
            if (report.Elements.Count < candidates.Count) report.Messages.Add("Not inspected: " + (candidates.Count - report.Elements.Count));
            // Groups on category, solid count and volume rounded to six places. Volumes 1.2345671
            // and 1.2345669 both round to 1.234567, so same-category elements with equal solid
            // counts are listed together as candidates.
            foreach (IGrouping<string,ElementAudit> group in report.Elements.GroupBy(x=>x.CategoryId + "/" + x.Solids + "/" + Math.Round(x.Volume,6)).Where(x=>x.Count()>1))
                report.Messages.Add("CANDIDATES ONLY (not duplicate proof): " + string.Join(", ", group.Select(x=>x.Id.ToString()).ToArray()));
        }
        /// <summary>
        /// The caller owns the returned Shape and must dispose it. The flagged issues are recorded
        /// without stopping the read.
        /// </summary>
        public static Shape Read(Document doc, FamilyInstance instance, AuditReport report) {
            var shape = new Shape { Source = instance, Audit = new ElementAudit { Id = ReFamilyApi.Number(instance.Id), UniqueId = instance.UniqueId, Family = instance.Symbol.Family.Name, Category = instance.Category == null ? "NONE" : instance.Category.Name, CategoryId = instance.Category == null ? -1 : ReFamilyApi.Number(instance.Category.Id) } };
            report.Elements.Add(shape.Audit);
            if (!instance.Symbol.Family.IsInPlace) shape.Audit.Issues.Add("Not an in-place family.");
            if (instance.Pinned) shape.Audit.Issues.Add("Pinned source: trial unsupported.");
            if (instance.GroupId != ElementId.InvalidElementId) shape.Audit.Issues.Add("Grouped source: trial unsupported.");
            if (instance.Host != null || instance.SuperComponent != null) shape.Audit.Issues.Add("Hosted or nested source: trial unsupported.");
            try {
                using (Options options = new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false, ComputeReferences = false })
                using (GeometryElement geometry = instance.get_Geometry(options)) {
                    if (geometry == null) shape.Audit.Issues.Add("No geometry."); else Walk(doc, instance.Id, geometry, shape, 0);
                }
            } catch (Exception x) { shape.Audit.Issues.Add("Geometry snapshot failed: " + x.Message); shape.Dispose(); throw; }
            // Counts only solids kept as parts, so faceless or zero-volume solids are not
            // included.
            shape.Audit.Solids = shape.Parts.Count;
            shape.Audit.Volume = shape.Parts.Sum(x => x.Volume);
            if (shape.Parts.Count == 0) shape.Audit.Issues.Add("No supported solid. Meshes and surfaces will not be dropped or approximated.");
            if (shape.Audit.Meshes > 0 || shape.Audit.Other > 0) shape.Audit.Issues.Add("Additional non-solid geometry: trial unsupported.");
            return shape;
        }
        /// <summary>
        /// Depth starts at 0 and goes up by one per nested GeometryInstance; reaching depth 21
        /// throws. The object count and the 8-second clock are per Shape, and the clock runs from
        /// the Shape's creation.
        /// </summary>
        private static void Walk(Document doc, ElementId owner, GeometryElement geometry, Shape result, int depth) {
            if (depth > 20) throw new InvalidOperationException("Geometry nesting limit exceeded.");
            result.Audit.MaxGeometryDepth = Math.Max(result.Audit.MaxGeometryDepth, depth);
            // Treats geometry that is not enumerable as empty instead of failing.
            foreach (GeometryObject obj in geometry as IEnumerable<GeometryObject> ?? new GeometryObject[0]) {
                if (++result.GeometryObjects > 20000 || result.Clock.Elapsed.TotalSeconds > 8) throw new InvalidOperationException("Per-element geometry budget exceeded; element NOT VERIFIED.");
                var instance = obj as GeometryInstance;
                if (instance != null) {
                    result.Audit.NestedGeometryInstances++;
                    using (GeometryElement child = instance.GetInstanceGeometry()) {
                        Walk(doc, owner, child, result, depth + 1);
                    }
                } else if (obj is Solid) {
                    var source = (Solid)obj;
                    // Solids with no faces are skipped without being counted anywhere.
                    if (source.Faces.Size == 0) continue;
                    // Solids with no positive volume are counted as Other, not as parts.
                    if (source.Volume <= 1e-15) { result.Audit.Other++; continue; }
                    var materials = new HashSet<ElementId>();
                    foreach (Face face in source.Faces) { materials.Add(face.MaterialElementId);
                        // The paint check runs only when MatchPolicy.RequireMaterials is set. A
                        // failing IsPainted call is recorded as an issue rather than stopping the
                        // walk.
                        if (MatchPolicy.RequireMaterials) { try { if (doc.IsPainted(owner, face)) result.Audit.Issues.Add("Painted face: trial unsupported."); } catch { result.Audit.Issues.Add("Paint state could not be verified: trial unsupported."); } } }
                    if (MatchPolicy.RequireMaterials && materials.Count > 1) result.Audit.Issues.Add("Multiple face materials within one solid: trial unsupported.");
                    // The clone belongs to the Part and is released by Shape.Dispose, apart from
                    // the GeometryElement that Read disposes when its using block ends.
                    Solid solid = SolidUtils.Clone(source);
                    // If building the part fails, the clone is disposed here, because it is not
                    // yet in Parts where Shape.Dispose would reach it.
                    try {
                        // Uses one of the collected face materials, or InvalidElementId when there
                        // were none.
                        var part = new Part { Solid = solid, Material = materials.FirstOrDefault() ?? ElementId.InvalidElementId, Volume = solid.Volume, Centroid = CopyPoint(solid.ComputeCentroid()) };
                        foreach (Edge edge in solid.Edges) { Curve curve = edge.AsCurve(); try {
                            // Straight edges at or below the length threshold add no direction.
                            Line line = curve as Line; if (line != null && line.Length > 3.2808398950131235e-06) part.Directions.Add(Tuple.Create(line.Length, CopyPoint(line.Direction)));
                            // Bound curves add both endpoints; an unbound arc adds only its
                            // centre.
                            if (curve.IsBound) foreach (int endpoint in new[] { 0, 1 }) { XYZ p = curve.GetEndPoint(endpoint); part.AnchorPoints.Add(new Point3(p.X, p.Y, p.Z)); }
                            else if (curve is Arc) { XYZ center = ((Arc)curve).Center; part.AnchorPoints.Add(new Point3(center.X, center.Y, center.Z)); }
                        } finally { curve.Dispose(); } }
                        // The square root of the area turns a face into a length-like weight: a 4
                        // sq ft face weighs 2, which can be compared with edge lengths.
                        foreach (Face face in solid.Faces) { var planar = face as PlanarFace; if (planar != null) part.Directions.Add(Tuple.Create(Math.Sqrt(planar.Area), CopyPoint(planar.FaceNormal))); }
                        var material = doc.GetElement(part.Material) as Autodesk.Revit.DB.Material;
                        var kinds = new Dictionary<string,int>();
                        // Tallies faces by their runtime type name, such as PlanarFace.
                        foreach (Face face in solid.Faces) { string key = face.GetType().Name; int quantity; kinds.TryGetValue(key, out quantity); kinds[key] = quantity + 1; }
                        result.Audit.Parts.Add(new PartAudit { Volume = part.Volume, Area = solid.SurfaceArea, MaterialId = ReFamilyApi.Number(part.Material), MaterialName = material == null ? "By Category / None" : material.Name, Faces = solid.Faces.Size, Edges = solid.Edges.Size, FaceKinds = kinds });
                        result.Parts.Add(part);
                    } catch { solid.Dispose(); throw; }
                } else if (obj is Mesh) result.Audit.Meshes++; else result.Audit.Other++;
            }
        }
        /// <summary>
        /// Returns a new XYZ with the same coordinates, so the stored point does not depend on the
        /// solid, edge or face it came from.
        /// </summary>
        private static XYZ CopyPoint(XYZ point) { return new XYZ(point.X, point.Y, point.Z); }
    }
}
