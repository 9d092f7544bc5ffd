/*
 * Guards against duplicate retained reviews and builds a 3D view that frames four family
 * instances. RejectExisting throws when a review-prefixed loadable family instance already stores
 * any source's UniqueId. Create makes an isometric view, fits a padded section box around the four
 * instances, isolates them and paints them with a green solid fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies {
    internal static class ReviewView {
        public static void RejectExisting(Document doc, IEnumerable<FamilyInstance> sources) {
            // Duplicate sources collapse here, and each parameter value then becomes a
            // constant-time lookup.
            var uniqueIds = new HashSet<string>(sources.Select(x => x.UniqueId));
            foreach (FamilyInstance instance in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))) {
                // Only loadable families whose name carries the review prefix can hold a retained
                // review; in-place families are skipped.
                if (instance.Symbol.Family.IsInPlace || !instance.Symbol.Family.Name.StartsWith("ZENTANOR_InPlace_Review_", StringComparison.Ordinal)) continue;
                // Only string-typed parameters are compared, and the first match throws.
                foreach (Parameter p in instance.GetParameters("ZENTANOR_Original_Element_UniqueId")) if (p.StorageType == StorageType.String && uniqueIds.Contains(p.AsString())) throw new InvalidOperationException("A retained review already exists for this source. Inspect the existing ZENTANOR_InPlace_Review family/view; no duplicate was created.");
            }
        }

        public static View3D Create(Document doc, FamilyInstance first, FamilyInstance second, FamilyInstance one, FamilyInstance two) {
            ViewFamilyType type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
            if (type == null) throw new InvalidOperationException("No 3D review view type available.");
            View3D view = View3D.CreateIsometric(doc, type.Id); view.Name = "ZENTANOR_InPlace_Review_" + ReFamilyApi.Number(one.Id);
            view.DetailLevel = ViewDetailLevel.Fine; view.DisplayStyle = DisplayStyle.Realistic;
            // If the active view is 3D its camera orientation is copied; otherwise the default
            // isometric orientation remains.
            View3D active = doc.ActiveView as View3D; if (active != null) view.SetOrientation(active.GetOrientation());
            var relevant = new[] { first, second, one, two }; var points = new List<XYZ>();
            foreach (FamilyInstance i in relevant) using (BoundingBoxXYZ b = i.get_BoundingBox(null)) {
                if (b == null) throw new InvalidOperationException("Review framing bounds unavailable.");
                // Bounding box Min and Max lie in the box's own coordinates, so all eight corners
                // go through its Transform to become model points before the extremes are taken.
                foreach (double x in new[] { b.Min.X, b.Max.X }) foreach (double y in new[] { b.Min.Y, b.Max.Y }) foreach (double z in new[] { b.Min.Z, b.Max.Z }) points.Add(b.Transform.OfPoint(new XYZ(x, y, z)));
            }
            var min = new XYZ(points.Min(x => x.X), points.Min(x => x.Y), points.Min(x => x.Z));
            var max = new XYZ(points.Max(x => x.X), points.Max(x => x.Y), points.Max(x => x.Z));
            // Padding is 15% of the box diagonal, with a floor of 0.1: a diagonal of 10 gives 1.5,
            // while a diagonal of 0.4 gives 0.06, which is raised to 0.1.
            double padding = Math.Max(min.DistanceTo(max) * 0.15, 0.1), paddingX = padding, paddingY = padding, paddingZ = padding;
            var padVector = new XYZ(paddingX, paddingY, paddingZ);
            // The using covers only SetSectionBox; the section box is switched on afterwards.
            using (BoundingBoxXYZ box = new BoundingBoxXYZ { Min = min - padVector, Max = max + padVector }) view.SetSectionBox(box); view.IsSectionBoxActive = true;
            view.IsolateElementsTemporary(relevant.Select(x => x.Id).ToList());
            ElementId fill = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().Where(x => x.GetFillPattern().IsSolidFill).Select(x => x.Id).FirstOrDefault();
            if (fill == null) throw new InvalidOperationException("Solid fill for review unavailable.");
            // All four instances share one colour, but first and second get 75% surface
            // transparency while one and two stay opaque, so the latter stand out.
            foreach (FamilyInstance i in relevant) using (OverrideGraphicSettings o = new OverrideGraphicSettings()) {
                Color highlight = new Color(0, 170, 75);
                o.SetProjectionLineColor(highlight); o.SetCutLineColor(highlight); o.SetSurfaceForegroundPatternId(fill); o.SetSurfaceForegroundPatternColor(highlight); o.SetCutForegroundPatternId(fill); o.SetCutForegroundPatternColor(highlight);
                o.SetSurfaceTransparency(i.Id == first.Id || i.Id == second.Id ? 75 : 0);
                view.SetElementOverrides(i.Id, o);
            }
            return view;
        }
    }
}
