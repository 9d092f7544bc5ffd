/*
 * Drives a Revit animation tool: buttons on a modeless form become named requests that run inside
 * Revit's API context through an external event, and longer work proceeds in slices on the
 * application's Idling event. Execute dispatches each request: binding a 3D view, recording
 * keyframes, saving or loading a scene, or starting a preview or MP4 export. Capture, frame
 * rendering and encoding are held in fields and advanced one step per Idling call until they
 * finish, fail or are cancelled. Document-change and closing events mark the scene stale or cancel
 * active work. Teardown waits until no request or job remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.JalveLio.Animation
{
    /// <summary>
    /// Handles the external event and owns all shared state; every callback runs on Revit's UI
    /// thread, and the executing flag keeps Execute and Idling from overlapping.
    /// </summary>
    internal sealed class AnimationController : IExternalEventHandler
    {
        internal readonly Document Document;
        private readonly UIApplication application;
        private readonly ExternalEvent externalEvent;
        private readonly AnimationForm form;
        /// <summary>
        /// Unique ids of elements changed by the last non-baseline capture, indexed in the same
        /// order as the form's affected list.
        /// </summary>
        private List<string> affected = new List<string>();
        private NativeScene native;
        private Scene scene;
        /// <summary>
        /// At most one queued action name; Submit refuses new ones while it is set.
        /// </summary>
        private string pending;
        private bool executing;
        private bool stopping;
        private bool pendingCancelled;
        /// <summary>
        /// One source is shared by the current capture or job and disposed when that work ends.
        /// </summary>
        private CancellationTokenSource cancellation;
        private NativeFrameJob job;
        private Task<EncodingResult> encoding;
        private string output;
        private NativeCapture capture;
        private double captureTime;
        private double captureStart;
        private bool baselineCapture;
        /// <summary>
        /// Set by DocumentChanged and cleared by a completed capture; export and preview refuse to
        /// start while it is true.
        /// </summary>
        private bool sceneDirty;
        /// <summary>
        /// True once a capture has finished or a scene has loaded; until then Add Keyframe records
        /// a baseline at 0 s.
        /// </summary>
        private bool baselineReady;

        internal bool Released { get; private set; }

        internal AnimationController(UIApplication app)
        {
            application = app;
            Document = app.ActiveUIDocument.Document;
            form = new AnimationForm();
            // If event creation fails, the form is disposed so the failed constructor leaves
            // nothing behind.
            try { externalEvent = ExternalEvent.Create(this); }
            catch { form.Dispose(); throw; }
            form.CaptureRequested += () => Submit("capture");
            form.PreviewRequested += () => Submit("preview");
            form.ExportRequested += () => Submit("export");
            form.SelectAffectedRequested += () => Submit("select");
            form.SaveRequested += () => Submit("save");
            form.LoadRequested += () => Submit("load");
            // Cancel works at both stages: a queued request is flagged so Execute drops it, and
            // running work sees its token cancelled.
            form.CancelRequested += () =>
            {
                if (pending != null) pendingCancelled = true;
                if (cancellation != null) cancellation.Cancel();
            };
            // Closing is refused while work is active so cleanup can run; the token is cancelled
            // so that work ends first.
            form.FormClosing += (sender, args) => { if (Busy) { args.Cancel = true; if (cancellation != null) cancellation.Cancel(); } };
            form.FormClosed += (sender, args) => stopping = true;
            try
            {
                application.Idling += OnIdling;
                application.Application.DocumentClosing += OnDocumentClosing;
                application.Application.DocumentChanged += OnDocumentChanged;
            }
            catch
            {
                application.Idling -= OnIdling;
                application.Application.DocumentClosing -= OnDocumentClosing;
                application.Application.DocumentChanged -= OnDocumentChanged;
                externalEvent.Dispose(); form.Dispose(); throw;
            }
        }

        /// <summary>
        /// True while a request is queued or running, or while capture, frame rendering or encoding
        /// is in progress.
        /// </summary>
        private bool Busy { get { return pending != null || capture != null || job != null || encoding != null || executing; } }

        internal void Show()
        {
            if (!form.Visible) form.Show(new Owner(application.MainWindowHandle));
            form.Activate();
        }

        public string GetName() { return "ZENTANOR Animation 0.1.5"; }

        /// <summary>
        /// Queues an action unless work is active or teardown has begun; the form is marked busy
        /// before raising so no second click can slip in.
        /// </summary>
        private void Submit(string action)
        {
            if (Busy || stopping) return;
            pending = action; pendingCancelled = false; form.SetBusy(true);
            try
            {
                ExternalEventRequest request = externalEvent.Raise();
                // Any result other than Accepted or Pending means Revit will not run the handler,
                // so the request is undone in the catch below.
                if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending) throw new InvalidOperationException("Finish the active Revit command and retry.");
                if (action == "capture") form.SetStatus("Waiting for Revit to record the keyframe.");
            }
            catch (Exception e) { pending = null; form.SetBusy(false); form.SetStatus(e.Message); }
        }

        /// <summary>
        /// Runs inside Revit's API context; the pending action is cleared first so a failure cannot
        /// leave it queued.
        /// </summary>
        public void Execute(UIApplication app)
        {
            if (Released || pending == null) return;
            string action = pending; pending = null; executing = true;
            try
            {
                if (stopping) return;
                if (pendingCancelled) { pendingCancelled = false; form.SetStatus("Animation request cancelled."); return; }
                // Requests are refused when the original document is no longer valid or active.
                if (app.ActiveUIDocument == null || !Document.IsValidObject || !Document.Equals(app.ActiveUIDocument.Document)) throw new InvalidOperationException("Return to the document that opened Animation.");
                // Add Keyframe before any view is bound falls back to binding the active view.
                if (action == "bind" || (action == "capture" && native == null)) BindActiveView(app.ActiveUIDocument);
                else if (action == "load") Load(app.ActiveUIDocument);
                else
                {
                    if (native == null) throw new InvalidOperationException("Open the 3D view to record, then press Add Keyframe.");
                    native.Validate(app.ActiveUIDocument, action == "preview" || action == "export");
                    if (action == "capture") Capture();
                    else if (action == "select") { var ids = form.SelectedAffectedIndices.ToList(); var selected = (ids.Count != 0 ? ids.Where(i => i >= 0 && i < affected.Count).Select(i => affected[i]) : affected); app.ActiveUIDocument.Selection.SetElementIds(selected.Select(id => Document.GetElement(id)).Where(e => e != null).Select(e => e.Id).ToList()); }
                    else if (action == "save") { ReadSettings(); SceneStore.Save(form.ScenePath, scene); form.SetStatus("Scene saved."); }
                    else if (action == "preview" || action == "export") StartJob(action == "preview");
                }
            }
            catch (Exception e) { if (capture == null && job == null && cancellation != null) { cancellation.Dispose(); cancellation = null; } form.SetStatus(e.Message); }
            finally { executing = false; if (capture == null && job == null && encoding == null) form.SetBusy(false); }
        }

        internal void StartFromActiveView() { Submit("bind"); }

        /// <summary>
        /// Starts a new scene from the active 3D view and begins the baseline capture.
        /// </summary>
        private void BindActiveView(UIDocument ui)
        {
            View3D active = ui.ActiveView as View3D; NativeScene.ValidateView(active);
            native = new NativeScene(Document, active); BoundingBoxXYZ box = active.CropBox;
            // Aspect comes from crop-box width over height, falling back to 16:9 when the box is
            // missing or empty; a crop of 20 by 10 gives 2.0.
            double aspect = box == null || box.Max.Y <= box.Min.Y || box.Max.X <= box.Min.X ? 16.0 / 9.0 : (box.Max.X - box.Min.X) / (box.Max.Y - box.Min.Y);
            scene = new Scene { DocumentIdentity = Document.ProjectInformation.UniqueId, ViewUniqueId = active.UniqueId, Aspect = aspect };
            ReadSettings(); scene.Frame = ReadFrame(active); scene.ViewSettingsSignature = native.FixedFrameSignature; baselineReady = false;
            affected.Clear(); form.SetAffected(new string[0]); BeginCapture(true);
        }

        /// <summary>
        /// The first capture after binding becomes the baseline, even when requested through Add
        /// Keyframe.
        /// </summary>
        private void Capture() { ReadSettings(); BeginCapture(!baselineReady); }
        private void BeginCapture(bool baseline)
        {
            // A baseline is always recorded at 0 s with start 0; later keyframes use the form's
            // current and previous keyframe times.
            baselineCapture = baseline; captureTime = baseline ? 0 : form.TimeSeconds; captureStart = baseline ? 0 : form.PreviousTimeSeconds;
            cancellation = new CancellationTokenSource(); capture = native.BeginCapture(scene.LastCapturedStates); form.SetStatus("Capturing the animation state. Cancellation is available between batches.");
        }

        private void CompleteCapture()
        {
            // Captured states are recorded onto the scene's tracks between the start and capture
            // times.
            var result = new Timeline(scene).Record(captureTime, captureStart, capture.States);
            // Baseline captures never report affected elements, so the list is emptied.
            affected = baselineCapture ? new List<string>() : result.Affected.Select(s => s.UniqueId).ToList();
            form.SetAffected((baselineCapture ? Enumerable.Empty<ElementState>() : result.Affected).Select(state => (state.Label ?? native.Label(state.UniqueId)) + (state.Deleted ? " — disappeared" : "")));
            UpdateKeys();
            sceneDirty = false;
            baselineReady = true;
            form.SetStatus(baselineCapture ? "Baseline captured at 0 s. Edit the model, select the previous keyframe, then Add Keyframe." : result.Count == 0 ? "No keyframe added. Change a recorded element or its visibility, then try again." : result.Count + " elements changed. Recorded at " + captureTime + " s.");
            // Owned resources are released here because Idling does not reach its own cleanup
            // after a successful capture.
            capture.Dispose(); capture = null; cancellation.Dispose(); cancellation = null; form.SetBusy(false);
        }

        /// <summary>
        /// Load checks, in order, that the scene belongs to this project, that its view exists,
        /// that it has a frame, and that the view's frame settings still match.
        /// </summary>
        private void Load(UIDocument ui)
        {
            Scene loaded = SceneStore.Load(form.ScenePath); if (loaded.DocumentIdentity != Document.ProjectInformation.UniqueId) throw new InvalidOperationException("This scene belongs to another project.");
            View3D view = Document.GetElement(loaded.ViewUniqueId) as View3D; if (view == null) throw new InvalidOperationException("The saved animation scene view is missing."); if (loaded.Frame == null) throw new InvalidOperationException("The scene has no saved frame.");
            string change = FrameFence.ChangedSetting(loaded.ViewSettingsSignature, NativeScene.FrameSignature(view), true); if (change != null) throw new InvalidOperationException("Saved scene setting changed: " + change + ". Restore it before loading the scene.");
            // The loaded scene counts as ready, so preview and export may run without a new
            // capture.
            ui.ActiveView = view; native = new NativeScene(Document, view); scene = loaded; sceneDirty = false; baselineReady = true; form.SetSceneSettings(scene.DurationSeconds, scene.Fps, scene.Width, 0); UpdateKeys(); form.SetStatus("Scene loaded. Ready to export MP4 or preview.");
        }

        /// <summary>
        /// Copies duration, fps and width from the form into the scene, but only when the duration
        /// still covers every keyframe.
        /// </summary>
        private void ReadSettings()
        {
            // The plan's result is not kept here.
            FramePlan.Create(form.DurationSeconds, form.Fps, form.ExportWidth, scene.Aspect);
            // Finds the latest motion or opacity key time, or 0 when there are none; keys at 2 s
            // and 5 s with a 4 s duration throw below.
            double last = scene.Tracks.SelectMany(t => t.Motion.Select(k => k.Time).Concat(t.Opacity.Select(k => k.Time))).DefaultIfEmpty(0).Max();
            if (last > form.DurationSeconds) throw new InvalidOperationException("The duration must include the last recorded keyframe at " + last + " s.");
            scene.DurationSeconds = form.DurationSeconds; scene.Fps = form.Fps; scene.Width = form.ExportWidth;
        }

        private void UpdateKeys()
        {
            // Key times from all tracks, plus 0 s, deduplicated and sorted ascending.
            form.SetKeyframes(scene.Tracks.SelectMany(t => t.Motion.Select(k => k.Time).Concat(t.Opacity.Select(k => k.Time))).Concat(new[] { 0.0 }).Distinct().OrderBy(t => t));
        }

        /// <summary>
        /// Validates settings and capture state, then creates the frame job; rendering begins on
        /// the next Idling call.
        /// </summary>
        private void StartJob(bool preview)
        {
            ReadSettings();
            if (!baselineReady) throw new InvalidOperationException("Complete the initial scene capture before previewing or exporting.");
            if (sceneDirty) throw new InvalidOperationException("The model changed after its last capture. Add a keyframe to capture the latest model changes.");
            if (!preview && string.IsNullOrWhiteSpace(form.OutputPath)) throw new InvalidOperationException("Choose the MP4 output path.");
            output = form.OutputPath; cancellation = new CancellationTokenSource();
            job = new NativeFrameJob(native, scene, preview);
            form.SetStatus("Preparing " + (preview ? "preview" : job.Plan.FrameCount + " frames") + ". Cancel is checked between native image exports.");
        }

        /// <summary>
        /// Advances one slice of active work per call: capture first, then waiting on encoding,
        /// then rendering frames.
        /// </summary>
        private void OnIdling(object sender, IdlingEventArgs args)
        {
            if (executing || Released) return;
            // Deferred teardown happens here once stopping is set and every task has ended.
            if (stopping && pending == null && capture == null && job == null && encoding == null) { Release(); return; }
            if (capture == null && job == null && encoding == null) return;
            executing = true;
            try
            {
                if (capture != null)
                {
                    native.Validate(application.ActiveUIDocument, false);
                    if (capture.Step(cancellation.Token)) CompleteCapture();
                    else form.SetStatus("Captured " + capture.Processed + " element-state operations.");
                    return;
                }
                if (encoding != null)
                {
                    // Awaiting the finished task surfaces encoding errors and cancellation in the
                    // catch below.
                    if (!encoding.IsCompleted) return; encoding.GetAwaiter().GetResult(); encoding = null;
                    form.SetStatus("MP4 created: " + output); FinishJob(); return;
                }
                native.Validate(application.ActiveUIDocument, true);
                // Each step renders frames until complete, checking the token between native image
                // exports.
                bool complete = job.Step(cancellation.Token); form.SetStatus((job.Preview ? "Preview: " : "Export: ") + job.CompletedFrames + " / " + job.Plan.FrameCount + " frames ready.");
                if (!complete) return;
                job.Cleanup();
                if (job.Preview)
                {
                    form.ShowPreviewSequence(Enumerable.Range(0, job.Plan.FrameCount).Select(i => job.Plan.GetFramePath(job.DirectoryPath, i)), job.Plan.Fps);
                    form.SetStatus("Animation preview ready. PNG frames: " + job.DirectoryPath);
                    FinishJob();
                }
                else { encoding = WindowsVideoEncoder.EncodeAsync(job.Plan, job.DirectoryPath, output, cancellation.Token); form.SetStatus("Frames complete. Encoding MP4 locally."); }
            }
            catch (Exception e)
            {
                // Any failure abandons all active work, and a cleanup failure is only reported,
                // since the exception is already being handled.
                encoding = null;
                if (capture != null) { capture.Dispose(); capture = null; }
                if (cancellation != null) cancellation.Cancel();
                form.SetStatus(e is OperationCanceledException ? "Animation cancelled. Completed PNG frames remain in the staging directory." : e.Message);
                try { FinishJob(); } catch (Exception cleanup) { form.SetStatus("Render view cleanup pending: " + cleanup.Message); }
            }
            finally { executing = false; if (capture != null || job != null || encoding != null) args.SetRaiseWithoutDelay(); }
        }

        /// <summary>
        /// Cleans up the job's render view, releases the token and re-enables the form.
        /// </summary>
        private void FinishJob()
        {
            if (job != null) job.Cleanup();
            job = null;
            if (cancellation != null) { cancellation.Dispose(); cancellation = null; }
            form.SetBusy(false);
        }
        /// <summary>
        /// Only the bound document matters; a busy close is cancelled until work stops, and an idle
        /// close starts teardown.
        /// </summary>
        private void OnDocumentClosing(object sender, DocumentClosingEventArgs args)
        {
            if (!Document.Equals(args.Document)) return;
            if (Busy) { args.Cancel(); if (cancellation != null) cancellation.Cancel(); form.SetStatus("Cancelling animation and removing the render view. Close the document after cancellation completes."); }
            else stopping = true;
        }

        /// <summary>
        /// Changes made during Execute or an Idling step are ignored; any other change to the
        /// document marks the scene stale and cancels current work.
        /// </summary>
        private void OnDocumentChanged(object sender, DocumentChangedEventArgs args)
        {
            if (executing || Released || !Document.Equals(args.GetDocument())) return;
            sceneDirty = true; if (cancellation != null) cancellation.Cancel();
            if (capture != null || job != null || encoding != null) form.SetStatus("The model changed. Cancelling the current operation; record the latest changes and try again.");
        }

        /// <summary>
        /// Releases now when idle; otherwise Idling releases after cancellation finishes.
        /// </summary>
        internal void Stop() { stopping = true; if (cancellation != null) cancellation.Cancel(); if (!Busy) Release(); }
        private void Release()
        {
            // Release does nothing while anything is still queued, running or already released.
            if (Released || pending != null || executing || capture != null || encoding != null || job != null) return;
            application.Application.DocumentClosing -= OnDocumentClosing;
            application.Application.DocumentChanged -= OnDocumentChanged;
            application.Idling -= OnIdling;
            externalEvent.Dispose(); form.Dispose(); Released = true;
        }

        private static Vec3 V(XYZ v) { return new Vec3 { X = v.X, Y = v.Y, Z = v.Z }; }
        /// <summary>
        /// Copies camera orientation and crop box, including its transform, into a plain frame
        /// state stored with the scene.
        /// </summary>
        private static FrameState ReadFrame(View3D view) { ViewOrientation3D o = NativeScene.FrameOrientation(view); BoundingBoxXYZ b = view.CropBox; return new FrameState { CameraEye = V(o.EyePosition), CameraUp = V(o.UpDirection), CameraForward = V(o.ForwardDirection), CropMin = V(b.Min), CropMax = V(b.Max), CropTransformOrigin = V(b.Transform.Origin), CropTransformBasisX = V(b.Transform.BasisX), CropTransformBasisY = V(b.Transform.BasisY), CropTransformBasisZ = V(b.Transform.BasisZ), Perspective = view.IsPerspective, CropActive = view.CropBoxActive, CropVisible = view.CropBoxVisible }; }
        /// <summary>
        /// Wraps Revit's main window handle so the form stays owned by it.
        /// </summary>
        private sealed class Owner : IWin32Window { public IntPtr Handle { get; private set; } internal Owner(IntPtr handle) { Handle = handle; } }
    }
}
