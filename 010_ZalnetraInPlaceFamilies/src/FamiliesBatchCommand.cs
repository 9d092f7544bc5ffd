/*
 * Builds and refreshes a dedicated 3D review view for a batch run, and stores batch runs as JSON
 * in extensible storage on DataStorage elements. Update colours each item's source and target
 * elements green when the item's status is closed and red otherwise. It then isolates the subset
 * chosen by the visibility mode and fits a section box around all of them. Save writes the whole
 * run, including the ViewId that Update records, inside an open transaction. LoadLatest reads
 * every stored run back and returns the one whose Utc text sorts highest. Clone round-trips a run
 * through the serializer to get a separate copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.InPlaceFamilies
{
    internal static class BatchReviewView
    {
        public static View3D Update(Document doc, BatchRun run, string visibility)
        {
            // The mode is checked before any view is created or changed.
            if (visibility != "Both" && visibility != "Originals" && visibility != "Replacements") throw new InvalidOperationException("Unknown review visibility.");
            // A missing or deleted view id gives null, so a new view is created.
            View3D view = string.IsNullOrEmpty(run.ViewId) ? null : doc.GetElement(run.ViewId) as View3D;
            if (view == null)
            {
                ViewFamilyType viewType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
                if (viewType == null) throw new InvalidOperationException("No 3D view type available.");
                // The name uses the first 8 characters of run.Id, so a shorter Id makes Substring
                // throw. The new ViewId is only set in memory; BatchStore.Save is what persists
                // it.
                view = View3D.CreateIsometric(doc, viewType.Id); view.Name = "ZENTANOR_InPlace_Batch_" + run.Id.Substring(0, 8); run.ViewId = view.UniqueId;
                if (doc.ActiveView is View3D) view.SetOrientation(((View3D)doc.ActiveView).GetOrientation());
            }
            // A reused view that was turned into a template or renamed is rejected before any
            // overrides are written.
            if (view.IsTemplate || view.Name != "ZENTANOR_InPlace_Batch_" + run.Id.Substring(0, 8)) throw new InvalidOperationException("Review view identity changed. Other views were not modified.");
            view.DetailLevel = ViewDetailLevel.Fine; view.DisplayStyle = DisplayStyle.FlatColors;
            // Any existing temporary hide/isolate is cleared so that only this run's set ends up
            // isolated.
            if (view.IsTemporaryHideIsolateActive()) view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
            ElementId solidFill = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().Where(x => x.GetFillPattern().IsSolidFill).Select(x => x.Id).FirstOrDefault();
            // FirstOrDefault on ElementId gives null when no solid fill pattern exists.
            if (solidFill == null) throw new InvalidOperationException("Solid review fill unavailable.");
            // shown is the isolate set. seen holds every existing element for the section box,
            // keyed by id so an element shared by items counts once.
            HashSet<ElementId> shown = new HashSet<ElementId>(); Dictionary<ElementId, Element> seen = new Dictionary<ElementId, Element>();
            foreach (BatchItem item in run.Items)
            {
                Element source = doc.GetElement(item.Source), target = string.IsNullOrEmpty(item.Target) ? null : doc.GetElement(item.Target);
                foreach (Element element in new[] { source, target }.Where(e => e != null))
                {
                    seen[element.Id] = element; bool original = element == source;
                    bool closed = item.Status == "Passed" || item.Status == "Deleted" || item.Status == "Delete blocked";
                    // An open item whose counterpart is missing always shows its element. For
                    // example, in Replacements mode an open item with no target still shows its
                    // original.
                    if (visibility == "Both" || (original ? visibility == "Originals" : visibility == "Replacements") || (!closed && (original ? target == null : source == null)))
                        shown.Add(element.Id);
                    Color color = closed ? new Color(0, 170, 75) : new Color(220, 45, 45);
                    using (OverrideGraphicSettings s = new OverrideGraphicSettings())
                    {
                        s.SetProjectionLineColor(color).SetCutLineColor(color);
                        s.SetSurfaceForegroundPatternId(solidFill).SetSurfaceForegroundPatternColor(color);
                        s.SetCutForegroundPatternId(solidFill).SetCutForegroundPatternColor(color);
                        s.SetSurfaceForegroundPatternVisible(true).SetCutForegroundPatternVisible(true);
                        // In Both mode an original that has a replacement is drawn 75% transparent
                        // so the replacement shows through.
                        s.SetSurfaceTransparency(original && target != null && visibility == "Both" ? 75 : 0);
                        // Overrides go on every seen element, whether or not it is in the shown
                        // set.
                        view.SetElementOverrides(element.Id, s);
                    }
                }
            }
            // If no element qualifies, the view is left with overrides applied but nothing
            // isolated.
            if (shown.Count == 0) throw new InvalidOperationException("No review elements remain for this display mode.");
            view.IsolateElementsTemporary(shown.ToList());
            List<XYZ> points = new List<XYZ>();
            foreach (Element e in seen.Values) using (BoundingBoxXYZ b = e.get_BoundingBox(null))
            {
                if (b == null) continue;
                // Each box's 8 corners are moved into model coordinates through its transform.
                foreach (double x in new[] { b.Min.X, b.Max.X }) foreach (double y in new[] { b.Min.Y, b.Max.Y }) foreach (double z in new[] { b.Min.Z, b.Max.Z }) points.Add(b.Transform.OfPoint(new XYZ(x, y, z)));
            }
            if (points.Count > 0)
            {
                XYZ min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
                XYZ max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
                // The padding is 10% of the diagonal, with a floor of 0.1. A diagonal of 50 gives
                // 5 on each axis.
                double m = Math.Max(min.DistanceTo(max) * 0.1, 0.1); XYZ pad = new XYZ(m, m, m);
                using (BoundingBoxXYZ box = new BoundingBoxXYZ { Min = min - pad, Max = max + pad }) view.SetSectionBox(box);
                view.IsSectionBoxActive = true;
            }
            run.Visibility = visibility; return view;
        }
    }

    internal static class BatchStore
    {
        private static readonly Guid SchemaId = new Guid("39EEBEBE-5F11-483E-8917-47800CB125D9");
        /// <summary>
        /// The schema is created only here, which is reached from Save. A document that was never
        /// saved to therefore makes LoadLatest return null.
        /// </summary>
        private static Schema GetSchema()
        {
            Schema schema = Schema.Lookup(SchemaId); if (schema != null) return schema;
            SchemaBuilder builder = new SchemaBuilder(SchemaId); builder.SetSchemaName("ZalnetraInPlaceBatchRunV1");
            builder.SetReadAccessLevel(AccessLevel.Public); builder.SetWriteAccessLevel(AccessLevel.Public); builder.AddSimpleField("Json", typeof(string));
            return builder.Finish();
        }
        public static BatchRun LoadLatest(Document doc)
        {
            Schema schema = Schema.Lookup(SchemaId); if (schema == null) return null;
            List<BatchRun> runs = new List<BatchRun>();
            foreach (DataStorage storage in new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>())
            {
                Entity entity = storage.GetEntity(schema);
                // DataStorage elements without this schema's entity are skipped.
                if (!entity.IsValid()) continue;
                BatchRun run = Serializer().Deserialize<BatchRun>(entity.Get<string>("Json"));
                // One unreadable or wrong-version run aborts the whole load instead of being
                // skipped.
                if (run == null || run.SchemaVersion != 1 || run.Items == null) throw new InvalidOperationException("Unsupported review state. Existing elements were not changed.");
                // StorageId is reset to the element actually read, not taken from the JSON.
                run.StorageId = storage.UniqueId;
                runs.Add(run);
            }
            // Runs are compared by ordinal string order on Utc.
            return runs.OrderByDescending(r => r.Utc, StringComparer.Ordinal).FirstOrDefault();
        }
        public static void Save(Document doc, BatchRun run)
        {
            if (!doc.IsModifiable) throw new InvalidOperationException("Run storage requires its owning transaction.");
            DataStorage s = string.IsNullOrEmpty(run.StorageId) ? null : doc.GetElement(run.StorageId) as DataStorage;
            // A missing or deleted storage element is replaced by a new one, and its id is written
            // back to the run.
            if (s == null) { s = DataStorage.Create(doc); s.Name = "ZENTANOR_InPlace_Run_" + run.Id; run.StorageId = s.UniqueId; }
            // Each save replaces the entity, overwriting the previous JSON.
            Entity entity = new Entity(GetSchema()); entity.Set("Json", Serializer().Serialize(run)); s.SetEntity(entity);
        }
        public static BatchRun Clone(BatchRun run) { return Serializer().Deserialize<BatchRun>(Serializer().Serialize(run)); }
        /// <summary>
        /// MaxJsonLength is raised above the serializer's default so large runs can round-trip.
        /// </summary>
        private static System.Web.Script.Serialization.JavaScriptSerializer Serializer() { return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 16000000 }; }
    }
}
