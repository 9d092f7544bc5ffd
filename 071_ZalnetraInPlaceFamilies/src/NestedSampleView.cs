/*
 * Builds a 3D review view for a converted sample. It creates an isometric view named from the
 * token and copies the active 3D view's orientation when there is one. The original, the parent
 * and each child are painted solid green and temporarily isolated, and a section box is cropped
 * around the original. The original is drawn 75% transparent so the children inside it stay
 * visible. Because it creates and changes elements, it needs an open transaction on doc.
 */
using System; using System.Collections.Generic; using System.Linq;
using Autodesk.Revit.DB;
namespace Zalnetra.InPlaceFamilies
{
    internal static class NestedSampleView
    {
        public static View3D Create(Document doc, FamilyInstance original, FamilyInstance parent, List<FamilyInstance> children, string token)
        {
            // First throws if the document has no 3D view family type. Otherwise the first one
            // found is used.
            var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            var view = View3D.CreateIsometric(doc, type.Id);
            view.Name = "ZENTANOR_Nested_Review_" + token;
            if (doc.ActiveView is View3D av) view.SetOrientation(av.GetOrientation());
            view.DetailLevel = ViewDetailLevel.Fine;
            view.DisplayStyle = DisplayStyle.Realistic;
            // Likewise throws when the document has no solid fill pattern.
            ElementId solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                .First(f => f.GetFillPattern().IsSolidFill).Id;
            var review = children.Cast<Element>().Concat(new Element[] { original, parent }).ToList();
            foreach (var element in review)
            {
                using (var settings = new OverrideGraphicSettings())
                {
                    var green = new Color(0, 170, 75);
                    settings.SetProjectionLineColor(green).SetCutLineColor(green);
                    settings.SetSurfaceForegroundPatternId(solid).SetSurfaceForegroundPatternColor(green).SetSurfaceForegroundPatternVisible(true);
                    settings.SetCutForegroundPatternId(solid).SetCutForegroundPatternColor(green).SetCutForegroundPatternVisible(true);
                    // Transparency 75 applies only to the original. The parent and the children
                    // stay opaque.
                    settings.SetSurfaceTransparency(element.Id == original.Id ? 75 : 0);
                    view.SetElementOverrides(element.Id, settings);
                }
            }
            view.IsolateElementsTemporary(review.Select(e => e.Id).ToList());
            using (var bounds = original.get_BoundingBox(null))
            {
                if (bounds == null) throw new InvalidOperationException("Sample review bounds unavailable.");
                var corners = new List<XYZ>();
                // The box's Min and Max are in its own coordinates. All eight corners are
                // therefore mapped through its Transform, and a world-aligned box is taken around
                // them.
                foreach (double x in new[] { bounds.Min.X, bounds.Max.X })
                    foreach (double y in new[] { bounds.Min.Y, bounds.Max.Y })
                        foreach (double z in new[] { bounds.Min.Z, bounds.Max.Z })
                            corners.Add(bounds.Transform.OfPoint(new XYZ(x, y, z)));
                XYZ min = new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z));
                XYZ max = new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z));
                // Padding is 10% of the box diagonal with a floor of 0.1. A 3.0 diagonal gives 0.3
                // on every side, while a 0.5 diagonal gives 0.1.
                double pad = Math.Max(min.DistanceTo(max) * 0.10, 0.1); XYZ padding = new XYZ(pad, pad, pad);
                using (var crop = new BoundingBoxXYZ { Min = min - padding, Max = max + padding }) view.SetSectionBox(crop);
                view.IsSectionBoxActive = true;
            }
            return view;
        }
    }
}
