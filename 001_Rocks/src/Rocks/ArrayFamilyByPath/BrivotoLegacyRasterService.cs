/*
 * Turns a set of Revit sheets into one raster PDF. Revit exports each sheet as a PNG whose pixel
 * size is bounded by a target DPI and a memory and component budget, and each image's shape is
 * checked against its page. An external component process then assembles all pages into a PDF
 * inside a per-job folder. Export and ExportUsingComponent both route into
 * ExportUsingComponentWithReport, which moves the finished PDF to the target and then deletes the
 * job folder in a finally block. TargetDpi maps the quality settings to a DPI and is shared with
 * DescribeQuality, which gives the pre-export description.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.Revit.DB;
using Zalnetra.PdfPro;
namespace Rocks.ArrayFamilyByPath{internal static class BrivotoLegacyRasterService{
 /// <summary>
 /// Reflection checks whether the running Revit API has Document.ExportImage(ImageExportOptions),
 /// so availability can be tested without calling a method that may be absent.
 /// </summary>
 internal static bool IsAvailable(Document document){return document!=null&&BrivotoPdfProLauncher.IsInstalled&&typeof(Document).GetMethod("ExportImage",new System.Type[]{typeof(ImageExportOptions)})!=null;}
 internal static bool Export(Document document,string targetPath,IList<ElementId> sheetIds,SmartExporterPdfSetup setup,System.Action<string>report=null){return ExportUsingComponentWithReport(document,targetPath,sheetIds,setup,BrivotoPdfProLauncher.InstalledComponentDirectory,report);}
 internal static bool ExportUsingComponent(Document document,string targetPath,IList<ElementId> sheetIds,SmartExporterPdfSetup setup,string component){return ExportUsingComponentWithReport(document,targetPath,sheetIds,setup,component,null);}
 /// <summary>
 /// Bad input is rejected before any folder or file is created.
 /// </summary>
 internal static bool ExportUsingComponentWithReport(Document document,string targetPath,IList<ElementId> sheetIds,SmartExporterPdfSetup setup,string component,System.Action<string>report){if(document==null||sheetIds==null||sheetIds.Count==0)throw new System.ArgumentException("Choose at least one complete Sheet.");
  // An existing target is refused rather than overwritten, so conflicts must be resolved before
  // this call. Grayscale is on only when a setup exists, is enabled, and its ColorDepth is not
  // "Color" (case-insensitive); a null setup gives a colour PDF.
  if(File.Exists(targetPath))throw new IOException("The planned PDF target is not empty. Paired conflict handling must run before rendering.");PdfProComponentManifest manifest=BrivotoPdfProLauncher.ValidateComponent(component);string jobRoot=Path.Combine(PdfRasterProcessContract.JobsRoot,System.Guid.NewGuid().ToString("N"));Directory.CreateDirectory(jobRoot);PdfRasterRequest request=new PdfRasterRequest{OutputPath=Path.Combine(jobRoot,"result.pdf"),Grayscale=setup!=null&&setup.Enabled&&!string.Equals(setup.ColorDepth,"Color",System.StringComparison.OrdinalIgnoreCase)};
  // Paper millimetres become PDF points as mm / 25.4 * 72, so an 841 x 594 mm sheet gives about
  // 2383.9 x 1683.8 points. The budget is recomputed for each sheet from the memory free at that
  // moment. Each sheet gets its own numbered folder (0001, 0002, ...), so the PNG count that
  // follows sees only that sheet's image. The fit direction follows the longer page edge.
  try{int index=0;List<string>sizeEvidence=new List<string>();foreach(ElementId id in sheetIds){ViewSheet sheet=document.GetElement(id)as ViewSheet;if(sheet==null||!sheet.CanBePrinted)throw new System.InvalidOperationException("A selected Sheet is unavailable or not printable.");BrivotoPdfPaperGeometry geometry=BrivotoPdfPaperGeometry.FromSheet(sheet);double w=geometry.WidthMillimetres/25.4*72.0,h=geometry.HeightMillimetres/25.4*72.0;long budget=PdfRasterSizing.BudgetForMemory(PdfRasterSizing.AvailableMemoryBytes(),manifest.MaximumRasterPixels);string folder=Path.Combine(jobRoot,(++index).ToString("0000"));Directory.CreateDirectory(folder);using(ImageExportOptions options=new ImageExportOptions()){options.ExportRange=ExportRange.SetOfViews;options.SetViewsAndSheets(new List<ElementId>{id});options.FilePath=Path.Combine(folder,"sheet");options.HLRandWFViewsFileType=ImageFileType.PNG;options.ShadowViewsFileType=ImageFileType.PNG;options.ShouldCreateWebSite=false;options.ImageResolution=ImageResolution.DPI_600;options.ZoomType=ZoomFitType.FitToPage;options.FitDirection=w>=h?FitDirectionType.Horizontal:FitDirectionType.Vertical;options.PixelSize=PdfRasterSizing.LongEdgePixels(w,h,TargetDpi(setup),budget);document.ExportImage(options);}
   // The achieved DPI is pixels / points * 72; for example, 7000 px across 2383.9 points is about
   // 211.4 DPI, which may be below the requested value when the budget caps the pixel size.
   string[] images=Directory.GetFiles(folder,"*.png");if(images.Length!=1)throw new IOException("Revit did not produce exactly one complete Sheet image.");using(System.Drawing.Image image=System.Drawing.Image.FromFile(images[0])){PdfRasterSizing.ValidateAspect(image.Width,image.Height,w,h);string note=sheet.SheetNumber+": actual raster PDF image "+image.Width+" x "+image.Height+" px; "+(image.Width/w*72.0).ToString("0.0",System.Globalization.CultureInfo.InvariantCulture)+" x "+(image.Height/h*72.0).ToString("0.0",System.Globalization.CultureInfo.InvariantCulture)+" DPI; "+TargetDpi(setup)+" DPI requested; memory/component limit "+budget+" pixels. Shadows and tones unchanged; no vector source text.";sizeEvidence.Add(note);}
   // The page points at the PNG inside the job folder, so that folder must survive until Run has
   // read it.
   request.Pages.Add(new PdfRasterPage{ImagePath=images[0],WidthPoints=w,HeightPoints=h});}
   // The size notes are reported only after the PDF has reached the target, and errors thrown by
   // the report callback are swallowed so they cannot fail an export that has finished. Cleanup
   // deletes jobRoot only when its full path lies inside JobsRoot.
   PdfRasterProcessContract.Run(component,request,jobRoot);File.Move(request.OutputPath,targetPath);if(report!=null)foreach(string note in sizeEvidence){try{report(note);}catch{}}return true;}finally{if(Path.GetFullPath(jobRoot).StartsWith(Path.GetFullPath(PdfRasterProcessContract.JobsRoot)+Path.DirectorySeparatorChar,System.StringComparison.OrdinalIgnoreCase))try{Directory.Delete(jobRoot,true);}catch{}}}
 /// <summary>
 /// Quality names are compared case-sensitively; any value other than "Low" or "Medium", including
 /// null, gives 600, as does a null or disabled setup.
 /// </summary>
 internal static int TargetDpi(SmartExporterPdfSetup setup){if(setup==null||!setup.Enabled)return 600;if(setup.RasterQuality=="Low")return 150;if(setup.RasterQuality=="Medium")return 300;return 600;}
 /// <summary>
 /// Only the requested DPI is known here; the real pixel size and DPI are reported by Export after
 /// rendering.
 /// </summary>
 internal static string DescribeQuality(ViewSheet sheet,SmartExporterPdfSetup setup){BrivotoPdfPaperGeometry geometry=BrivotoPdfPaperGeometry.FromSheet(sheet);return sheet.SheetNumber+": BRIVOTO full-Sheet raster PDF, "+TargetDpi(setup)+" DPI requested, "+geometry.DisplaySize+". Adaptive memory/component bounds may reduce DPI; actual pixel dimensions and DPI are reported after conversion. Current Sheet appearance; no vector/searchable source text. Native print-only visibility/placement/scale overrides do not apply.";}
}}
