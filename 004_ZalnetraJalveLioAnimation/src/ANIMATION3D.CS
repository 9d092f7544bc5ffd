using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using System.Xml;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Zalnetra.JalveLio.Animation
{
    public sealed class Timeline
    {
        private const double Tolerance = 0.000000001;
        public Scene Scene { get; private set; }

        public Timeline(Scene scene)
        {
            SceneValidation.Validate(scene);
            Scene = scene;
        }

        public RecordResult Record(double time, double previousSelectedTime,
            IEnumerable<ElementState> captured)
        {
            SceneValidation.Validate(Scene);
            ValidateTime(time);
            ValidateTime(previousSelectedTime);
            if (previousSelectedTime > time)
            {
                throw new ArgumentException("The selected start must precede the recording time.");
            }
            if (captured == null)
            {
                throw new ArgumentNullException("captured");
            }
            List<ElementState> states = captured.Select(delegate(ElementState state)
            {
                SceneValidation.ValidateState(state);
                return state.Copy();
            }).ToList();
            if (states.Select(delegate(ElementState state) { return state.UniqueId; })
                .Distinct(StringComparer.Ordinal).Count() != states.Count)
            {
                throw new ArgumentException("Each captured element must have one state.");
            }
            Dictionary<string, ElementState> current = Scene.LastCapturedStates.ToDictionary(
                delegate(ElementState state) { return state.UniqueId; }, StringComparer.Ordinal);
            Dictionary<string, ElementTrack> tracks = Scene.Tracks.ToDictionary(
                delegate(ElementTrack track) { return track.UniqueId; }, StringComparer.Ordinal);
            bool animationStarted = tracks.Count > 0 || time > 0;
            List<ElementState> changed = new List<ElementState>();
            foreach (ElementState pending in states)
            {
                ElementTrack track;
                if (!tracks.TryGetValue(pending.UniqueId, out track))
                {
                    track = new ElementTrack { UniqueId = pending.UniqueId };
                    Scene.Tracks.Add(track);
                    RememberShape(track, pending);
                    AddMotion(track, time, pending);
                    if (animationStarted && previousSelectedTime < time)
                    {
                        AddOpacity(track, previousSelectedTime, 0);
                    }
                    track.ReplayGeometry = animationStarted;
                    track.AppearsAfterStart = animationStarted && time > 0;
                    AddOpacity(track, time, pending.Opacity);
                    changed.Add(pending.Copy());
                }
                else
                {
                    ElementState before;
                    if (!current.TryGetValue(pending.UniqueId, out before))
                    {
                        before = EvaluateTrack(track, time);
                    }
                    bool move = !ModelPose.Same(before.Pose, pending.Pose) ||
                        before.ShapeKey != pending.ShapeKey;
                    bool show = before.Deleted != pending.Deleted;
                    bool position = !Near(before.X, pending.X) || !Near(before.Y, pending.Y) ||
                        !Near(before.Z, pending.Z) || move;
                    bool visibility = !Near(before.Opacity, pending.Opacity);
                    RememberShape(track, pending);
                    if (position || visibility || show)
                    {
                        track.ReplayGeometry |= move || show;
                        ElementState start = EvaluateTrack(track, previousSelectedTime);
                        if (position)
                        {
                            AddMotion(track, previousSelectedTime, start);
                            AddMotion(track, time, pending);
                        }
                        if (visibility)
                        {
                            AddOpacity(track, previousSelectedTime, start.Opacity);
                            AddOpacity(track, time, pending.Opacity);
                        }
                        changed.Add(pending.Copy());
                    }
                }
                pending.Geometry = null;
                current[pending.UniqueId] = pending.Copy();
            }
            Scene.LastCapturedStates = current.Values
                .OrderBy(delegate(ElementState state) { return state.UniqueId; }, StringComparer.Ordinal)
                .ToList();
            return new RecordResult(changed);
        }

        // A model shape is remembered only once per shape key.
        private static void RememberShape(ElementTrack track, ElementState state)
        {
            if (state.Geometry == null || String.IsNullOrEmpty(state.ShapeKey)) { return; }
            if (track.Shapes == null)
            {
                track.Shapes = new Dictionary<string, RecordedGeometry>(StringComparer.Ordinal);
            }
            if (!track.Shapes.ContainsKey(state.ShapeKey))
            {
                track.Shapes.Add(state.ShapeKey, state.Geometry);
            }
        }

        public List<ElementState> Evaluate(double time)
        {
            ValidateTime(time);
            return Scene.Tracks.Select(delegate(ElementTrack track)
            {
                return EvaluateTrack(track, time);
            }).ToList();
        }

        private void ValidateTime(double time)
        {
            if (!SceneValidation.Finite(time) || time < 0 || time > Scene.DurationSeconds)
            {
                throw new ArgumentOutOfRangeException("time");
            }
        }

        private static bool Near(double first, double second)
        {
            return Math.Abs(first - second) <= Tolerance;
        }

        private static void AddMotion(ElementTrack track, double time, ElementState state)
        {
            track.Motion.RemoveAll(delegate(MotionKey key) { return key.Time == time; });
            track.Motion.Add(new MotionKey
            {
                Time = time, X = state.X, Y = state.Y, Z = state.Z, Pose = state.Pose,
                ShapeKey = state.ShapeKey
            });
            track.Motion.Sort(delegate(MotionKey first, MotionKey second)
            { return first.Time.CompareTo(second.Time); });
        }

        private static void AddOpacity(ElementTrack track, double time, double value)
        {
            track.Opacity.RemoveAll(delegate(OpacityKey key) { return key.Time == time; });
            track.Opacity.Add(new OpacityKey { Time = time, Value = value });
            track.Opacity.Sort(delegate(OpacityKey first, OpacityKey second)
            { return first.Time.CompareTo(second.Time); });
        }

        private static ElementState EvaluateTrack(ElementTrack track, double time)
        {
            MotionKey first = track.Motion.LastOrDefault(delegate(MotionKey key)
            { return key.Time <= time; }) ?? track.Motion[0];
            MotionKey next = track.Motion.FirstOrDefault(delegate(MotionKey key)
            { return key.Time >= time; }) ?? track.Motion[track.Motion.Count - 1];
            double motion = Fraction(first.Time, next.Time, time);
            OpacityKey opacityFirst = track.Opacity.LastOrDefault(delegate(OpacityKey key)
            { return key.Time <= time; }) ?? track.Opacity[0];
            OpacityKey opacityNext = track.Opacity.FirstOrDefault(delegate(OpacityKey key)
            { return key.Time >= time; }) ?? track.Opacity[track.Opacity.Count - 1];
            double visibility = Fraction(opacityFirst.Time, opacityNext.Time, time);
            return new ElementState
            {
                UniqueId = track.UniqueId,
                X = Lerp(first.X, next.X, motion),
                Y = Lerp(first.Y, next.Y, motion),
                Z = Lerp(first.Z, next.Z, motion),
                Pose = ModelPose.Interpolate(first.Pose, next.Pose, motion),
                ShapeKey = motion < 1 ? first.ShapeKey : next.ShapeKey,
                Opacity = track.AppearsAfterStart && time < track.Opacity[0].Time ? 0 :
                    Lerp(opacityFirst.Value, opacityNext.Value, visibility)
            };
        }

        private static double Fraction(double first, double last, double time)
        {
            return first == last ? 0 : Math.Max(0, Math.Min(1, (time - first) / (last - first)));
        }

        private static double Lerp(double first, double last, double amount)
        {
            return first + (last - first) * amount;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class AnimationCommand : IExternalCommand
    {
        private static readonly List<AnimationController> sessions = new List<AnimationController>();

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            try
            {
                Open(data.Application);
                return Result.Succeeded;
            }
            catch (Exception error)
            {
                message = error.Message;
                return Result.Failed;
            }
        }

        // Entry used by PyRevit's macro.
        public static void RunFromPyRevit(UIApplication app)
        {
            Open(app);
        }

        public static bool IsQuiescent()
        {
            return sessions.All(delegate(AnimationController session) { return session.Released; });
        }

        public static bool StopInApiContext()
        {
            foreach (AnimationController session in sessions.ToArray())
            {
                session.Stop();
            }
            sessions.RemoveAll(delegate(AnimationController session) { return session.Released; });
            return IsQuiescent();
        }

        private static void Open(UIApplication app)
        {
            if (app == null || app.ActiveUIDocument == null || app.ActiveUIDocument.Document.IsFamilyDocument)
            {
                throw new InvalidOperationException("Open a Revit project and a cropped 3D view.");
            }
            sessions.RemoveAll(delegate(AnimationController session) { return session.Released; });
            AnimationController existing = sessions.FirstOrDefault(delegate(AnimationController session)
            {
                return session.Document.Equals(app.ActiveUIDocument.Document);
            });
            if (existing != null)
            {
                existing.Show();
                return;
            }
            AnimationController controller = new AnimationController(app);
            sessions.Add(controller);
            controller.Show();
            controller.StartFromActiveView();
        }
    }
}
