using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// The module's command: exports the active 3D view as an interactive 3D PDF. The options form
    /// starts from the project's saved options (else the session's) and its choice is kept in both;
    /// the view's meshes are streamed into a scene file, the converter beside this assembly turns
    /// the scene into the PDF's 3D stream, and InteractivePdfWriter writes the PDF around it with
    /// the view's image as its poster, the view's camera as Home and the seven navigation views.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ThreeDPdfCommand : IExternalCommand
    {
        private const string ToolName = "Interactive 3D PDF";
        /// <summary>The scene converter, run as: converter scene-file 3d-stream-file.</summary>
        internal const string ConverterFileName = "ZENTANOR.Converter.exe";
        /// <summary>Every view is framed to the exported geometry with this margin around it.</summary>
        private const double FitMargin = 1.15;
        private const double PerspectiveFieldOfView = 30;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDocument = commandData.Application.ActiveUIDocument;
            View3D view = uiDocument == null ? null : uiDocument.ActiveView as View3D;
            if (view == null)
            {
                message = "Open a 3D view before exporting an interactive 3D PDF.";
                return Result.Cancelled;
            }

            Document document = uiDocument.Document;
            ThreeDPdfOptions saved;
            if (!ThreeDPdfProjectSettingsStore.TryLoad(document, out saved))
                saved = ZalnetraSessionSettings.Clone(ZalnetraSessionSettings.LastThreeDPdfOptions);
            ThreeDPdfOptions options;
            string outputPath;
            using (ThreeDPdfOptionsForm form = new ThreeDPdfOptionsForm(view.Name, DefaultOutputPath(document, view), saved))
            {
                if (form.ShowDialog() != DialogResult.OK || form.Options == null)
                    return Result.Cancelled;
                options = form.Options;
                outputPath = form.OutputPath;
            }

            ZalnetraSessionSettings.LastThreeDPdfOptions = ZalnetraSessionSettings.Clone(options);
            ThreeDPdfProjectSettingsStore.TrySave(document, options);

            string work = Path.Combine(Path.GetTempPath(), "ZENTANOR-3DPDF-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                string scenePath = Path.Combine(work, "scene.brivoto3d");
                ThreeDPdfScene bounds;
                long meshCount;
                long triangleCount;
                using (ThreeDPdfSceneStreamWriter sceneWriter = new ThreeDPdfSceneStreamWriter(scenePath))
                {
                    ThreeDPdfExportContext context = new ThreeDPdfExportContext(document, options, sceneWriter);
                    using (CustomExporter exporter = new CustomExporter(document, context))
                        exporter.Export(view);
                    bounds = context.Scene;
                    meshCount = context.MeshCount;
                    triangleCount = context.TriangleCount;
                }

                string zentanorPath = Path.Combine(work, "model.zentanor");
                string converter = Path.Combine(Path.GetDirectoryName(typeof(ThreeDPdfCommand).Assembly.Location), ConverterFileName);
                if (File.Exists(converter))
                {
                    using (Process process = Process.Start(new ProcessStartInfo(converter, "\"" + scenePath + "\" \"" + zentanorPath + "\"") { UseShellExecute = false, CreateNoWindow = true }))
                        process.WaitForExit();
                }

                string posterPath = ExportPoster(document, view, work);
                ViewOrientation3D orientation = view.GetOrientation();
                ThreeDPdfCamera home = FitCamera(bounds, orientation.ForwardDirection, orientation.UpDirection, view.IsPerspective);
                InteractivePdfWriter.Write(outputPath, zentanorPath, posterPath, document.Title + " - " + view.Name, home, NavigationViews(bounds));

                if (options.OpenAfterExport)
                    Process.Start(outputPath);
                ZalnetraUi.ShowReport(
                    null,
                    ToolName,
                    "Export Complete",
                    "PDF: " + outputPath + "\r\n3D view: " + view.Name + "\r\nMeshes: " + meshCount + "\r\nTriangles: " + triangleCount,
                    "Open File",
                    () => Process.Start(outputPath),
                    "Open File Location",
                    () => Process.Start("explorer.exe", "/select,\"" + outputPath + "\""));
                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                message = exception.Message;
                return Result.Failed;
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>The model's folder (else Documents) and "title - view.pdf".</summary>
        internal static string DefaultOutputPath(Document document, Autodesk.Revit.DB.View view)
        {
            string folder = string.IsNullOrEmpty(document.PathName)
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : Path.GetDirectoryName(document.PathName);
            string name = new string((document.Title + " - " + view.Name).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            return Path.Combine(folder, name + ".pdf");
        }

        /// <summary>The view's image as a JPEG, for the PDF's poster.</summary>
        private static string ExportPoster(Document document, View3D view, string folder)
        {
            using (ImageExportOptions image = new ImageExportOptions
            {
                ExportRange = ExportRange.SetOfViews,
                FilePath = Path.Combine(folder, "poster"),
                HLRandWFViewsFileType = ImageFileType.JPEGLossless,
                ShadowViewsFileType = ImageFileType.JPEGLossless,
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = 1600,
                FitDirection = FitDirectionType.Horizontal
            })
            {
                image.SetViewsAndSheets(new List<ElementId> { view.Id });
                document.ExportImage(image);
            }

            return Directory.GetFiles(folder, "poster*.jpg").FirstOrDefault() ?? Path.Combine(folder, "poster.jpg");
        }

        /// <summary>Isometric, Top, Front, Right, Left, Back and Bottom, orthographic, each framing the whole model.</summary>
        internal static IList<ThreeDPdfNamedView> NavigationViews(ThreeDPdfScene bounds)
        {
            XYZ iso = new XYZ(1, 1, -1).Normalize();
            return new List<ThreeDPdfNamedView>
            {
                new ThreeDPdfNamedView("Isometric", FitCamera(bounds, iso, iso.CrossProduct(XYZ.BasisZ).CrossProduct(iso), false)),
                new ThreeDPdfNamedView("Top", FitCamera(bounds, XYZ.BasisZ.Negate(), XYZ.BasisY, false)),
                new ThreeDPdfNamedView("Front", FitCamera(bounds, XYZ.BasisY, XYZ.BasisZ, false)),
                new ThreeDPdfNamedView("Right", FitCamera(bounds, XYZ.BasisX.Negate(), XYZ.BasisZ, false)),
                new ThreeDPdfNamedView("Left", FitCamera(bounds, XYZ.BasisX, XYZ.BasisZ, false)),
                new ThreeDPdfNamedView("Back", FitCamera(bounds, XYZ.BasisY.Negate(), XYZ.BasisZ, false)),
                new ThreeDPdfNamedView("Bottom", FitCamera(bounds, XYZ.BasisZ, XYZ.BasisY.Negate(), false)),
            };
        }

        /// <summary>
        /// A camera looking along forward (up kept square to it) at the centre of the exported
        /// geometry's box (millimetres), from far enough to frame all of it in the PDF's viewport:
        /// a perspective camera by its field of view, an orthographic one by its scale (viewport
        /// points per millimetre). With nothing exported it frames a 1 mm box at the origin.
        /// </summary>
        internal static ThreeDPdfCamera FitCamera(ThreeDPdfScene bounds, XYZ forward, XYZ up, bool perspective)
        {
            List<XYZ> corners = bounds.Meshes.SelectMany(m => m.Vertices).Select(v => new XYZ(v.X, v.Y, v.Z)).ToList();
            if (corners.Count == 0)
                corners.Add(XYZ.Zero);
            XYZ min = new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z));
            XYZ max = new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z));
            XYZ center = (min + max) / 2;
            double radius = Math.Max(0.5, (max - min).GetLength() / 2);
            XYZ f = forward.Normalize();
            XYZ right = f.CrossProduct(up).Normalize();
            XYZ u = right.CrossProduct(f);
            double halfWidth = Math.Max(0.5, corners.Max(p => Math.Abs((p - center).DotProduct(right))));
            double halfHeight = Math.Max(0.5, corners.Max(p => Math.Abs((p - center).DotProduct(u))));
            double distance = perspective
                ? radius * FitMargin / Math.Sin(PerspectiveFieldOfView * Math.PI / 360)
                : radius * 2;
            XYZ eye = center - f * distance;
            return new ThreeDPdfCamera
            {
                IsPerspective = perspective,
                RightX = right.X, RightY = right.Y, RightZ = right.Z,
                UpX = u.X, UpY = u.Y, UpZ = u.Z,
                ForwardX = f.X, ForwardY = f.Y, ForwardZ = f.Z,
                EyeX = eye.X, EyeY = eye.Y, EyeZ = eye.Z,
                OrbitDistance = distance,
                ProjectionValue = perspective
                    ? PerspectiveFieldOfView
                    : Math.Min(InteractivePdfWriter.ViewportWidth / (2 * halfWidth * FitMargin), InteractivePdfWriter.ViewportHeight / (2 * halfHeight * FitMargin))
            };
        }
    }
}
