/*
 * Builds a coloured 3D review view around converted family instances and refuses to run when a
 * retained review already exists. RejectExisting scans non-in-place instances whose family name
 * starts with the review prefix. It throws if any of them stores a source's UniqueId in its
 * original-element parameter. Create then makes an isometric view named with the same prefix,
 * section-boxed around four instances, isolated to them and overridden in green. The view reuses
 * the active 3D view's orientation when there is one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.InPlaceFamilies
{
  internal static class ReviewView
  {
    public static void RejectExisting(Document doc,IEnumerable<FamilyInstance> sources)
    {
      // Sources are compared by UniqueId strings because that is what the original-element
      // parameter holds, and any repeated sources collapse in the set.
      var ids=new HashSet<string>(sources.Select(delegate(FamilyInstance x){return x.UniqueId;}));
      foreach(FamilyInstance f in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)))
        if(!f.Symbol.Family.IsInPlace&&f.Symbol.Family.Name.StartsWith("ZENTANOR_InPlace_Review_",StringComparison.Ordinal))
          foreach(Parameter p in f.GetParameters("ZENTANOR_Original_Element_UniqueId"))
            if(p.StorageType==StorageType.String&&ids.Contains(p.AsString()))throw new InvalidOperationException("A retained review already exists for this source. Inspect the existing ZENTANOR_InPlace_Review family/view; no duplicate was created.");
    }
    public static View3D Create(Document doc,FamilyInstance first,FamilyInstance second,FamilyInstance one,FamilyInstance two)
    {
      var vft=new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(delegate(ViewFamilyType x){return x.ViewFamily==ViewFamily.ThreeDimensional;});
      if(vft==null)throw new InvalidOperationException("No 3D review view type available.");
      var v=View3D.CreateIsometric(doc,vft.Id);
      v.Name="ZENTANOR_InPlace_Review_"+ReFamilyApi.Number(one.Id);
      v.DetailLevel=ViewDetailLevel.Fine;
      v.DisplayStyle=DisplayStyle.FlatColors;
      var active=doc.ActiveView as View3D;
      if(active!=null)v.SetOrientation(active.GetOrientation());
      var sources=new[]{first,second,one,two};
      var points=new List<XYZ>();
      foreach(var s in sources)
      {
        using(var b=s.get_BoundingBox(null))
        {
          if(b==null)throw new InvalidOperationException("Review framing bounds unavailable.");
          // Each of the eight box corners is mapped through the box Transform, so the collected
          // points are in model coordinates even when an instance's box is rotated.
          foreach(double x in new[]{b.Min.X,b.Max.X})
            foreach(double y in new[]{b.Min.Y,b.Max.Y})
              foreach(double z in new[]{b.Min.Z,b.Max.Z})points.Add(b.Transform.OfPoint(new XYZ(x,y,z)));
        }
      }
      var min=new XYZ(points.Min(delegate(XYZ p){return p.X;}),points.Min(delegate(XYZ p){return p.Y;}),points.Min(delegate(XYZ p){return p.Z;}));
      var max=new XYZ(points.Max(delegate(XYZ p){return p.X;}),points.Max(delegate(XYZ p){return p.Y;}),points.Max(delegate(XYZ p){return p.Z;}));
      // Padding is 15 percent of the diagonal with a floor of 0.1. A diagonal of 20 pads every
      // axis by 3, while a diagonal of 0.4 gives 0.06, which is raised to 0.1.
      double pad=Math.Max(min.DistanceTo(max)*0.15,0.1);
      var pp=new XYZ(pad,pad,pad);
      using(var section=new BoundingBoxXYZ{Min=min-pp,Max=max+pp})v.SetSectionBox(section);
      v.IsSectionBoxActive=true;
      // Temporary isolation hides everything in the view except the four instances.
      v.IsolateElementsTemporary(sources.Select(delegate(FamilyInstance x){return x.Id;}).ToList());
      // A solid fill pattern is needed so surfaces and cuts render as flat green rather than only
      // green outlines.
      var fill=new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().Where(delegate(FillPatternElement x){return x.GetFillPattern().IsSolidFill;}).Select(delegate(FillPatternElement x){return x.Id;}).FirstOrDefault();
      if(fill==null)throw new InvalidOperationException("Solid fill for review unavailable.");
      foreach(FamilyInstance s in sources)
        using(var o=new OverrideGraphicSettings())
        {
          var green=new Autodesk.Revit.DB.Color(0,170,75);
          o.SetProjectionLineColor(green);o.SetCutLineColor(green);
          o.SetSurfaceForegroundPatternId(fill);o.SetSurfaceForegroundPatternColor(green);
          o.SetCutForegroundPatternId(fill);o.SetCutForegroundPatternColor(green);
          // first and second get 75 percent surface transparency, while one and two stay opaque
          // and remain visible through them.
          o.SetSurfaceTransparency(s.Id==first.Id||s.Id==second.Id?75:0);
          v.SetElementOverrides(s.Id,o);
        }
      return v;
    }
  }
}
