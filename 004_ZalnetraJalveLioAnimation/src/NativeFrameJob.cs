/*
 * Renders an animation scene frame by frame through Revit's own image export, doing one small step
 * per call so a caller can drive it from repeated callbacks. The constructor keeps only the tracks
 * that move, fade or replay archived geometry, and builds a timeline and a frame plan from them.
 * Each Step either checks the background blend of the previous frame or sets up one visibility
 * variant in a private duplicate of the source view and exports it as a PNG. When every variant of
 * a frame has been exported, the images are blended by weight into the frame file on a worker
 * task. Cleanup deletes the duplicate view once that blend has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;

namespace Zalnetra.JalveLio.Animation {
    internal sealed class NativeFrameJob {
        private readonly Document document;
        internal readonly FramePlan Plan;
        internal readonly string DirectoryPath;
        internal readonly bool Preview;
        private View3D renderView;
        private readonly View3D sourceView;
        private readonly Timeline timeline;
        private readonly Scene scene;
        private readonly Dictionary<string, ElementTrack> tracks;
        /// <summary>
        /// Evaluated states for the current frame. Null means the next Step must evaluate the
        /// timeline for frame CompletedFrames, which starts a new frame.
        /// </summary>
        private List<ElementState> states;
        private VisibilityVariants visibility;
        /// <summary>
        /// Index of the visibility variant to export next within the current frame; it is reset to
        /// zero when the frame's composition completes.
        /// </summary>
        private int variant;
        private bool cleaned;
        /// <summary>
        /// Paths of exported variant PNGs and their matching weights, kept in the same order so
        /// that index i of each list describes one image.
        /// </summary>
        private readonly List<string> variants = new List<string>();
        private readonly List<double> weights = new List<double>();
        /// <summary>
        /// Background blend of the current frame. While it is non-null, Step only polls it.
        /// </summary>
        private Task composition;
        internal int CompletedFrames { get; private set; }
        internal string PreviewPath { get; private set; }

        internal NativeFrameJob(NativeScene native, Scene scene, bool preview) {
            document = native.Document;
            Preview = preview;
            // A track is kept if it replays geometry, has a motion key whose summed absolute
            // offset exceeds 1E-9, has more than one motion or opacity key, or has any opacity
            // below 1. Static, fully opaque tracks need no per-frame work, and tracks whose
            // element resolves to a View are dropped.
            List<ElementTrack> nativeTracks = scene.Tracks.Where(t => t.ReplayGeometry || t.Motion.Any(k =>
                Math.Abs(k.X) + Math.Abs(k.Y) + Math.Abs(k.Z) > 1E-9) || t.Motion.Count > 1 ||
                t.Opacity.Any(k => k.Value < 1.0) || t.Opacity.Count > 1)
                .Where(t => !(document.GetElement(t.UniqueId) is View)).ToList();
            this.scene = new Scene {
                DurationSeconds = scene.DurationSeconds,
                Fps = scene.Fps,
                Width = scene.Width,
                Aspect = scene.Aspect,
                Tracks = nativeTracks
            };
            timeline = new Timeline(this.scene);
            // Ordinal lookup by UniqueId used by Step and ApplyVariant; ToDictionary throws if two
            // kept tracks share an id.
            tracks = nativeTracks.ToDictionary(t => t.UniqueId, StringComparer.Ordinal);
            Plan = FramePlan.Create(scene.DurationSeconds, scene.Fps, scene.Width, scene.Aspect);
            // Each job writes to its own random folder under the temp path, so its variant and
            // frame files cannot collide with those of other jobs.
            DirectoryPath = Path.Combine(Path.GetTempPath(), "ZENTANOR", "Animation", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DirectoryPath);
            sourceView = native.View;
        }

        private void Initialize() {
            // Called lazily from the first Step. It clears temporary hide/isolate and any existing
            // displacement sets in the copy, so only this job's changes affect the export.
            renderView = NativeScene.Duplicate(document, sourceView, "ZENTANOR Animation Render");
            using (Transaction transaction = new Transaction(document, "Prepare animation render view")) {
                if (transaction.Start() != TransactionStatus.Started) {
                    throw new InvalidOperationException("Could not prepare the render view.");
                }
                if (renderView.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate)) {
                    renderView.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                }
                List<ElementId> displacements = DisplacementElement.GetDisplacementElementIds(renderView).ToList();
                if (displacements.Count > 0) {
                    document.Delete(displacements);
                }
                Commit(transaction);
            }
        }

        internal bool Step(CancellationToken cancellation) {
            // Composition phase: Step returns false while the blend runs. GetResult rethrows any
            // failure or cancellation from the task before the variant files are deleted.
            // CompletedFrames then rises by one, and true is returned only when it reaches
            // Plan.FrameCount.
            if (composition != null) {
                if (!composition.IsCompleted) {
                    return false;
                }
                composition.GetAwaiter().GetResult();
                composition = null;
                foreach (string image in variants) {
                    System.IO.File.Delete(image);
                }
                variants.Clear();
                weights.Clear();
                variant = 0;
                // Clearing states makes the next call evaluate the following frame.
                states = null;
                ++CompletedFrames;
                return CompletedFrames == Plan.FrameCount;
            }
            cancellation.ThrowIfCancellationRequested();
            if (renderView == null) {
                Initialize();
            }
            if (states == null) {
                // The timeline is evaluated once per frame, and VisibilityVariants supplies the
                // number of exports the frame needs and their weights.
                states = timeline.Evaluate(Plan.GetTime(CompletedFrames));
                visibility = new VisibilityVariants(scene, states);
            }
            // This is a unique prefix, not a full file name. The export adds its own suffix and
            // extension, which is why the folder is later searched for this prefix.
            string path = Path.Combine(DirectoryPath, "variant-" + Guid.NewGuid().ToString("N"));
            double probability = visibility.Weight(variant);
            // When any state replays archived geometry, the variant changes, including the
            // DirectShapes it creates, are made inside a transaction group that is always rolled
            // back after export, so nothing from the replay stays in the model. Otherwise the
            // changes are committed and stay in the render view until the next ApplyVariant resets
            // them.
            if (states.Any(state => tracks[state.UniqueId].ReplayGeometry)) {
                using (TransactionGroup group = new TransactionGroup(document, "Render archived animation state")) {
                    if (group.Start() != TransactionStatus.Started) {
                        throw new InvalidOperationException("Could not start an archived frame.");
                    }
                    try {
                        ApplyVariant();
                        ExportNative(path);
                    } finally {
                        if (group.RollBack() != TransactionStatus.RolledBack) {
                            throw new InvalidOperationException("Could not roll back the archived frame.");
                        }
                    }
                }
            } else {
                ApplyVariant();
                ExportNative(path);
            }
            // Exactly one matching PNG must appear; zero or several would break the pairing of
            // images with weights.
            string[] created = Directory.GetFiles(DirectoryPath, Path.GetFileName(path) + "*.png");
            if (created.Length != 1) {
                throw new IOException("Revit did not produce exactly one PNG for this frame variant.");
            }
            variants.Add(created[0]);
            weights.Add(probability);
            ++variant;
            // Example: with a visibility Count of 3, successive calls export variants 0, 1 and 2,
            // and only the third call goes on to composition.
            if (variant < visibility.Count) {
                return false;
            }
            string framePath = Plan.GetFramePath(DirectoryPath, CompletedFrames);
            if (Preview) {
                PreviewPath = framePath;
            }
            // The task receives its own copies of the lists and the plan size rather than reading
            // the fields.
            List<string> images = variants.ToList();
            List<double> probabilities = weights.ToList();
            int width = Plan.Width;
            int height = Plan.Height;
            // The same token cancels both the start of the task and the composer itself.
            composition = Task.Run(() => WeightedPngComposer.Compose(images, probabilities, framePath, width, height, cancellation), cancellation);
            return false;
        }

        private void ExportNative(string path) {
            // Exports only the render view as a PNG, fitted horizontally so the image is
            // Plan.Width pixels wide. Both hidden-line and shaded view types are set to PNG.
            using (ImageExportOptions options = new ImageExportOptions {
                ExportRange = ExportRange.SetOfViews,
                FilePath = path,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ZoomType = ZoomFitType.FitToPage,
                FitDirection = FitDirectionType.Horizontal,
                PixelSize = Plan.Width
            }) {
                options.SetViewsAndSheets(new[] { renderView.Id });
                document.ExportImage(options);
            }
        }

        private void ApplyVariant() {
            using (Transaction transaction = new Transaction(document, "Animation frame variant")) {
                if (transaction.Start() != TransactionStatus.Started) {
                    throw new InvalidOperationException("Could not prepare the frame.");
                }
                // Displacements left by the previous committed variant are removed first, so
                // offsets do not pile up across frames.
                List<ElementId> displacements = DisplacementElement.GetDisplacementElementIds(renderView).ToList();
                if (displacements.Count > 0) {
                    document.Delete(displacements);
                }
                foreach (ElementState item in states) {
                    Element element = document.GetElement(item.UniqueId);
                    bool shouldBeVisible = visibility.IsVisible(item.UniqueId, variant);
                    ElementTrack track = tracks[item.UniqueId];
                    // For a replayed track, the current element is always hidden. When the track
                    // is visible in this variant, its archived shape for item.ShapeKey is
                    // recreated as a DirectShape and unhidden. A missing pose, shape key or
                    // archive stops the render.
                    if (track.ReplayGeometry) {
                        if (element != null && !element.IsHidden(renderView)) {
                            if (!element.CanBeHidden(renderView)) {
                                throw new InvalidOperationException("Could not hide the current model element while replaying its prior state: " + element.Id);
                            }
                            renderView.HideElements(new[] { element.Id });
                        }
                        if (shouldBeVisible) {
                            RecordedGeometry archive;
                            if (item.Pose == null || item.ShapeKey == null || track.Shapes == null ||
                                    !track.Shapes.TryGetValue(item.ShapeKey, out archive)) {
                                throw new InvalidOperationException("No archived geometry is available for an earlier frame of " +
                                    item.UniqueId + ". Record this scene from a new baseline.");
                            }
                            DirectShape shape = GeometryArchive.Replay(document, item, archive);
                            if (shape.IsHidden(renderView)) {
                                renderView.UnhideElements(new[] { shape.Id });
                            }
                        }
                        continue;
                    }
                    if (element == null) {
                        throw new InvalidOperationException("Recorded element is missing: " + item.UniqueId);
                    }
                    // An element that cannot be hidden is left alone if it should be visible, but
                    // is an error if this variant needs it hidden.
                    if (!element.CanBeHidden(renderView)) {
                        if (!shouldBeVisible) {
                            throw new InvalidOperationException("Revit cannot hide this recorded element: " + element.Id);
                        }
                    } else if (shouldBeVisible && element.IsHidden(renderView)) {
                        renderView.UnhideElements(new[] { element.Id });
                    } else if (!shouldBeVisible && !element.IsHidden(renderView)) {
                        renderView.HideElements(new[] { element.Id });
                    }
                    OverrideGraphicSettings overrides = new OverrideGraphicSettings(renderView.GetElementOverrides(element.Id));
                    // Surface transparency is reset to 0 so each variant image shows the element
                    // opaque; the weights applied when the variant images are blended set how
                    // strongly it appears in the frame.
                    overrides.SetSurfaceTransparency(0);
                    renderView.SetElementOverrides(element.Id, overrides);
                    XYZ displacement = new XYZ(item.X, item.Y, item.Z);
                    // A non-zero offset becomes a displacement set in the render view only, which
                    // moves the element on screen without changing the model.
                    if (!displacement.IsZeroLength()) {
                        if (!DisplacementElement.IsAllowedAsDisplacedElement(element)) {
                            throw new InvalidOperationException("Revit cannot displace this element. Linked contents require a host element or a separate working-copy workflow: " + element.Id);
                        }
                        DisplacementElement.Create(document, new[] { element.Id }, displacement, renderView, null);
                    }
                }
                Commit(transaction);
            }
        }

        internal void Cleanup() {
            if (cleaned) {
                return;
            }
            // Throws while composition is still running so the caller can retry later; the cleaned
            // flag turns calls after a successful cleanup into no-ops. The temp folder is not
            // removed here.
            if (composition != null && !composition.IsCompleted) {
                throw new InvalidOperationException("Waiting for image composition to cancel before completing cleanup.");
            }
            // The view is deleted only while both the document and the view are still valid
            // objects.
            if (document.IsValidObject && renderView != null && renderView.IsValidObject) {
                using (Transaction transaction = new Transaction(document, "Remove animation render view")) {
                    if (transaction.Start() != TransactionStatus.Started) {
                        throw new InvalidOperationException("Could not remove the render view.");
                    }
                    document.Delete(renderView.Id);
                    Commit(transaction);
                }
            }
            cleaned = true;
        }

        /// <summary>
        /// Any commit result other than Committed is treated as a failure.
        /// </summary>
        private static void Commit(Transaction transaction) {
            if (transaction.Commit() != TransactionStatus.Committed) {
                throw new InvalidOperationException("Revit rolled back an animation view update.");
            }
        }
    }
}
