/*
 * Defines the serializable animation scene: output settings, an optional fixed camera and crop
 * frame, per-element tracks of timed motion and opacity keys, and the last captured element
 * states. SceneStore reads and writes it as JSON through DataContractJsonSerializer. It runs
 * SceneValidation on every load and before every save, so bad times, poses, identities or archived
 * shapes raise SerializationException. ModelPose stores a position plus a quaternion and provides
 * conversion from axes, comparison, interpolation and point transformation for archived poses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Zalnetra.JalveLio.Animation {
    /// <summary>
    /// ValidateArchive requires Vertices to be a nonzero multiple of nine finite values, with one
    /// Materials entry per nine values.
    /// </summary>
    [DataContract]
    public sealed class RecordedGeometry {
        [DataMember] public double[] Vertices { get; set; }
        [DataMember] public string[] Materials { get; set; }
    }

    /// <summary>
    /// Position X, Y, Z plus rotation quaternion Qx, Qy, Qz, Qw. FromAxes and Interpolate normalize
    /// every quaternion they build.
    /// </summary>
    [DataContract]
    public sealed class ModelPose {
        [DataMember] public double X { get; set; }
        [DataMember] public double Y { get; set; }
        [DataMember] public double Z { get; set; }
        [DataMember] public double Qx { get; set; }
        [DataMember] public double Qy { get; set; }
        [DataMember] public double Qz { get; set; }
        [DataMember] public double Qw { get; set; }

        /// <summary>
        /// Turns the rotation whose columns are the x, y and z axis vectors into a quaternion. The
        /// branch is picked by the largest of the trace and the diagonal terms, which keeps the
        /// divisor s from being small. Example: identity axes give trace 3, s = 4, Qw = 1 and the
        /// other parts 0.
        /// </summary>
        public static ModelPose FromAxes(Vec3 origin, Vec3 x, Vec3 y, Vec3 z) {
            ModelPose pose = new ModelPose { X = origin.X, Y = origin.Y, Z = origin.Z };
            double trace = x.X + y.Y + z.Z;
            if (trace > 0) { double s = 2 * Math.Sqrt(trace + 1); pose.Qw = s / 4; pose.Qx = (y.Z - z.Y) / s; pose.Qy = (z.X - x.Z) / s; pose.Qz = (x.Y - y.X) / s; }
            else if (x.X > y.Y && x.X > z.Z) { double s = 2 * Math.Sqrt(1 + x.X - y.Y - z.Z); pose.Qx = s / 4; pose.Qw = (y.Z - z.Y) / s; pose.Qy = (y.X + x.Y) / s; pose.Qz = (z.X + x.Z) / s; }
            else if (y.Y > z.Z) { double s = 2 * Math.Sqrt(1 + y.Y - x.X - z.Z); pose.Qy = s / 4; pose.Qx = (y.X + x.Y) / s; pose.Qw = (z.X - x.Z) / s; pose.Qz = (z.Y + y.Z) / s; }
            else { double s = 2 * Math.Sqrt(1 + z.Z - x.X - y.Y); pose.Qz = s / 4; pose.Qx = (z.X + x.Z) / s; pose.Qy = (z.Y + y.Z) / s; pose.Qw = (x.Y - y.X) / s; }
            // Renormalizing absorbs axes that are not exactly orthonormal.
            return pose.Normalized();
        }

        /// <summary>
        /// Positions must agree within 1e-6. Rotations are compared by the absolute dot product
        /// because q and -q describe the same rotation.
        /// </summary>
        internal static bool Same(ModelPose a, ModelPose b) {
            if (a == null || b == null) return a == b;
            return Math.Abs(a.X - b.X) < 1e-6 && Math.Abs(a.Y - b.Y) < 1e-6 && Math.Abs(a.Z - b.Z) < 1e-6 &&
                   Math.Abs(Dot(a, b)) > 1 - 1e-10;
        }

        internal static ModelPose Interpolate(ModelPose a, ModelPose b, double t) {
            // With a null end the result does not blend: it returns a until t reaches 1, then b.
            if (a == null || b == null) return t < 1 ? a : b;
            // A negative dot flips b's weight so the blend follows the shorter arc.
            double dot = Dot(a, b), sign = dot < 0 ? -1 : 1;
            dot = Math.Min(1, Math.Abs(dot));
            double wa = 1 - t, wb = t;
            // Spherical weights are used unless the rotations are nearly equal. There sin(angle)
            // approaches zero, so the linear weights 1 - t and t are kept and the result is
            // renormalized.
            if (dot < .9995) {
                double angle = Math.Acos(dot), sin = Math.Sin(angle);
                wa = Math.Sin((1 - t) * angle) / sin;
                wb = Math.Sin(t * angle) / sin;
            }
            wb *= sign;
            // Position is interpolated linearly, independently of the rotation.
            return new ModelPose { X = a.X + (b.X - a.X) * t, Y = a.Y + (b.Y - a.Y) * t, Z = a.Z + (b.Z - a.Z) * t,
                Qx = wa * a.Qx + wb * b.Qx, Qy = wa * a.Qy + wb * b.Qy, Qz = wa * a.Qz + wb * b.Qz, Qw = wa * a.Qw + wb * b.Qw }.Normalized();
        }

        /// <summary>
        /// Rotates the local point by the quaternion as v + w·t + q×t with t = 2(q×v), then adds
        /// the pose position. For the identity quaternion this is a plain translation.
        /// </summary>
        public Vec3 WorldPoint(double x, double y, double z) {
            double ax = 2 * (Qy * z - Qz * y), ay = 2 * (Qz * x - Qx * z), az = 2 * (Qx * y - Qy * x);
            return new Vec3 { X = X + x + Qw * ax + Qy * az - Qz * ay,
                Y = Y + y + Qw * ay + Qz * ax - Qx * az, Z = Z + z + Qw * az + Qx * ay - Qy * ax };
        }
        /// <summary>
        /// Scales this instance's quaternion in place and returns it; both callers apply it to a
        /// pose they just created.
        /// </summary>
        ModelPose Normalized() { double n = Math.Sqrt(Dot(this, this)); Qx /= n; Qy /= n; Qz /= n; Qw /= n; return this; }
        static double Dot(ModelPose a, ModelPose b) { return a.Qx * b.Qx + a.Qy * b.Qy + a.Qz * b.Qz + a.Qw * b.Qw; }
    }

    [DataContract]
    public sealed class Vec3 { [DataMember] public double X { get; set; } [DataMember] public double Y { get; set; } [DataMember] public double Z { get; set; } }

    [DataContract]
    public sealed class ElementState {
        [DataMember] public string UniqueId { get; set; }
        [DataMember] public double X { get; set; }
        [DataMember] public double Y { get; set; }
        [DataMember] public double Z { get; set; }
        [DataMember] public double Opacity { get; set; }
        [DataMember(EmitDefaultValue = false)] public bool Deleted { get; set; }
        [DataMember(EmitDefaultValue = false)] public ModelPose Pose { get; set; }
        [DataMember(EmitDefaultValue = false)] public string ShapeKey { get; set; }
        [DataMember(EmitDefaultValue = false)] public string Label { get; set; }
        public RecordedGeometry Geometry { get; set; }
        public ElementState() { Opacity = 1; }
        /// <summary>
        /// Shallow copy: the new state shares the same Pose and Geometry objects, so setting their
        /// properties through one state affects the other.
        /// </summary>
        public ElementState Copy() { return new ElementState { UniqueId = UniqueId, X = X, Y = Y, Z = Z, Opacity = Opacity, Deleted = Deleted, Pose = Pose, ShapeKey = ShapeKey, Label = Label, Geometry = Geometry }; }
    }

    /// <summary>
    /// Validate requires Pose and ShapeKey to be both set or both absent. A set ShapeKey must name
    /// an entry in the track's Shapes.
    /// </summary>
    [DataContract]
    public sealed class MotionKey { [DataMember] public double Time { get; set; } [DataMember] public double X { get; set; } [DataMember] public double Y { get; set; } [DataMember] public double Z { get; set; } [DataMember(EmitDefaultValue = false)] public ModelPose Pose { get; set; } [DataMember(EmitDefaultValue = false)] public string ShapeKey { get; set; } }
    /// <summary>
    /// Value must lie between 0 and 1 inclusive.
    /// </summary>
    [DataContract]
    public sealed class OpacityKey { [DataMember] public double Time { get; set; } [DataMember] public double Value { get; set; } }

    /// <summary>
    /// Validate requires a unique non-blank UniqueId and at least one motion key and one opacity
    /// key. Key times must increase strictly within each list.
    /// </summary>
    [DataContract]
    public sealed class ElementTrack {
        [DataMember] public string UniqueId { get; set; }
        [DataMember] public List<MotionKey> Motion { get; set; }
        [DataMember] public List<OpacityKey> Opacity { get; set; }
        [DataMember(EmitDefaultValue = false)] public bool ReplayGeometry { get; set; }
        [DataMember(EmitDefaultValue = false)] public bool AppearsAfterStart { get; set; }
        [DataMember(EmitDefaultValue = false)] public Dictionary<string, RecordedGeometry> Shapes { get; set; }
        public ElementTrack() { Motion = new List<MotionKey>(); Opacity = new List<OpacityKey>(); }
    }

    [DataContract]
    public sealed class FrameState {
        [DataMember] public Vec3 CameraEye { get; set; }
        [DataMember] public Vec3 CameraUp { get; set; }
        [DataMember] public Vec3 CameraForward { get; set; }
        [DataMember] public Vec3 CropMin { get; set; }
        [DataMember] public Vec3 CropMax { get; set; }
        [DataMember] public Vec3 CropTransformOrigin { get; set; }
        [DataMember] public Vec3 CropTransformBasisX { get; set; }
        [DataMember] public Vec3 CropTransformBasisY { get; set; }
        [DataMember] public Vec3 CropTransformBasisZ { get; set; }
        [DataMember] public bool Perspective { get; set; }
        [DataMember] public bool CropActive { get; set; }
        [DataMember] public bool CropVisible { get; set; }
    }

    [DataContract]
    public sealed class Scene {
        [DataMember] public int SchemaVersion { get; set; }
        [DataMember] public string DocumentIdentity { get; set; }
        [DataMember] public string ViewUniqueId { get; set; }
        [DataMember] public string ViewSettingsSignature { get; set; }
        [DataMember] public double DurationSeconds { get; set; }
        [DataMember] public int Fps { get; set; }
        [DataMember] public int Width { get; set; }
        [DataMember] public double Aspect { get; set; }
        [DataMember] public FrameState Frame { get; set; }
        [DataMember] public List<ElementTrack> Tracks { get; set; }
        [DataMember] public List<ElementState> LastCapturedStates { get; set; }
        /// <summary>
        /// These defaults apply to scenes built in code. DataContractJsonSerializer does not run
        /// this constructor when loading, and Validate rejects a loaded scene whose lists are
        /// missing.
        /// </summary>
        public Scene() { SchemaVersion = 1; DurationSeconds = 5; Fps = 30; Width = 1024; Aspect = 16.0 / 9.0; Tracks = new List<ElementTrack>(); LastCapturedStates = new List<ElementState>(); }
        /// <summary>
        /// Rounded away from zero. At 16/9, a width of 1024 gives exactly 576, while 1000 gives
        /// 562.5, which rounds to 563.
        /// </summary>
        public int Height { get { return (int)Math.Round(Width / Aspect, MidpointRounding.AwayFromZero); } }
    }

    public sealed class RecordResult {
        public List<ElementState> Affected { get; private set; }
        /// <summary>
        /// Read live from Affected, so it follows later changes to that list.
        /// </summary>
        public int Count { get { return Affected.Count; } }
        internal RecordResult(List<ElementState> affected) { Affected = affected; }
    }

    public static class SceneValidation {
        public static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Limits: duration in (0, 3600] seconds, 1 to 120 fps, even width from 64 to 8192, aspect
        /// from 0.1 to 10, and derived height from 2 to 16384.
        /// </summary>
        public static void ValidateSettings(Scene scene) {
            if (scene == null) throw new ArgumentNullException("scene");
            if (scene.SchemaVersion != 1) throw new SerializationException("Unsupported animation scene version.");
            if (!Finite(scene.DurationSeconds) || scene.DurationSeconds <= 0 || scene.DurationSeconds > 3600) throw new SerializationException("Duration must be greater than zero and at most 3600 seconds.");
            if (scene.Fps < 1 || scene.Fps > 120 || scene.Width < 64 || scene.Width > 8192 || scene.Width % 2 != 0 || !Finite(scene.Aspect) || scene.Aspect < .1 || scene.Aspect > 10 || scene.Height < 2 || scene.Height > 16384) throw new SerializationException("Invalid output frame settings.");
        }
        public static void ValidateState(ElementState state) {
            if (state == null || string.IsNullOrWhiteSpace(state.UniqueId) || state.UniqueId.Length > 2048) throw new SerializationException("An element state requires a unique identity.");
            if (!Finite(state.X) || !Finite(state.Y) || !Finite(state.Z) || !Finite(state.Opacity) || state.Opacity < 0 || state.Opacity > 1) throw new SerializationException("An element state has invalid motion or opacity values.");
            ValidatePose(state.Pose);
        }
        public static void Validate(Scene scene) {
            ValidateSettings(scene);
            if (scene.Tracks == null || scene.LastCapturedStates == null || scene.Tracks.Count > 1000000 || scene.LastCapturedStates.Count > 1000000) throw new SerializationException("The scene contains invalid element collections.");
            // Collects every track identity so that captured states can later be required to have
            // a track.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (ElementTrack track in scene.Tracks) {
                if (track == null || string.IsNullOrWhiteSpace(track.UniqueId) || track.UniqueId.Length > 2048 || !ids.Add(track.UniqueId) || track.Motion == null || track.Opacity == null || track.Motion.Count == 0 || track.Opacity.Count == 0) throw new SerializationException("The scene contains an incomplete or duplicate element track.");
                // Coordinates are checked by running ValidateState on a temporary state. The key's
                // Pose and ShapeKey must come together, and the ShapeKey must resolve in Shapes.
                double previous = -1; foreach (MotionKey key in track.Motion) { if (key == null) throw new SerializationException("A motion key is missing."); CheckTime(scene, key.Time, previous); ValidateState(new ElementState { UniqueId = track.UniqueId, X = key.X, Y = key.Y, Z = key.Z }); ValidatePose(key.Pose); if ((key.ShapeKey == null) != (key.Pose == null) || (key.ShapeKey != null && (track.Shapes == null || !track.Shapes.ContainsKey(key.ShapeKey)))) throw new SerializationException("An archived motion key has no valid geometry."); previous = key.Time; }
                // Reusing ValidateState on a temporary state enforces an opacity from 0 to 1.
                previous = -1; foreach (OpacityKey key in track.Opacity) { if (key == null) throw new SerializationException("An opacity key is missing."); CheckTime(scene, key.Time, previous); ValidateState(new ElementState { UniqueId = track.UniqueId, Opacity = key.Value }); previous = key.Time; }
            }
            HashSet<string> captured = new HashSet<string>(StringComparer.Ordinal);
            // Each captured identity may appear once and must match a track collected above.
            foreach (ElementState state in scene.LastCapturedStates) { ValidateState(state); if (!captured.Add(state.UniqueId) || !ids.Contains(state.UniqueId)) throw new SerializationException("A captured identity is duplicated or has no track."); }
            if (scene.Frame != null) ValidateFrame(scene.Frame);
        }
        static void ValidatePose(ModelPose pose) {
            // A null pose is allowed. Otherwise the position must be finite and the squared
            // quaternion length within 1e-6 of 1.
            if (pose == null) return;
            double length = pose.Qx * pose.Qx + pose.Qy * pose.Qy + pose.Qz * pose.Qz + pose.Qw * pose.Qw;
            if (!Finite(pose.X) || !Finite(pose.Y) || !Finite(pose.Z) || !Finite(length) || Math.Abs(length - 1) > 1e-6) throw new SerializationException("An archived camera-independent pose is invalid.");
        }
        /// <summary>
        /// Dereferences Tracks and each track without null checks, so Validate must run first.
        /// Example: 18 vertex values need exactly 2 materials.
        /// </summary>
        internal static void ValidateArchive(Scene scene) {
            foreach (ElementTrack track in scene.Tracks) {
                if (track.Shapes == null) continue;
                foreach (RecordedGeometry shape in track.Shapes.Values) {
                    if (shape == null || shape.Vertices == null || shape.Materials == null || shape.Vertices.Length == 0 || shape.Vertices.Length % 9 != 0 || shape.Materials.Length != shape.Vertices.Length / 9 || !shape.Vertices.All(Finite)) throw new SerializationException("An archived element shape has invalid geometry.");
                }
            }
        }
        /// <summary>
        /// The caller starts previous at -1, so the first key may sit at time 0 and each later key
        /// must be strictly later.
        /// </summary>
        static void CheckTime(Scene scene, double time, double previous) { if (!Finite(time) || time < 0 || time > scene.DurationSeconds || time <= previous) throw new SerializationException("Track times must be finite, distinct, ordered and inside the scene."); }
        static void ValidateFrame(FrameState frame) {
            Vec3[] values = new Vec3[] { frame.CameraEye, frame.CameraUp, frame.CameraForward, frame.CropMin, frame.CropMax, frame.CropTransformOrigin, frame.CropTransformBasisX, frame.CropTransformBasisY, frame.CropTransformBasisZ };
            foreach (var value in values) if (value == null || !Finite(value.X) || !Finite(value.Y) || !Finite(value.Z)) throw new SerializationException("The fixed frame contains an invalid vector.");
        }
    }

    public static class SceneStore {
        /// <summary>
        /// The same limit applies to reading and writing.
        /// </summary>
        const long MaximumBytes = 512L * 1024 * 1024;
        public static Scene Load(string path) {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // Length is checked before parsing, so an oversized file is rejected without being
                // deserialized.
                if (stream.Length > MaximumBytes) throw new SerializationException("The scene archive exceeds 512 MiB.");
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Scene));
                Scene scene = (Scene)serializer.ReadObject(stream);
                // Validate must come before ValidateArchive, which relies on the collections it
                // checks.
                SceneValidation.Validate(scene);
                SceneValidation.ValidateArchive(scene);
                return scene;
            }
        }
        public static void Save(string path, Scene scene) {
            // Validation runs before the disk is touched, so an invalid scene leaves the target
            // file unchanged.
            SceneValidation.Validate(scene); SceneValidation.ValidateArchive(scene); string final = Path.GetFullPath(path), folder = Path.GetDirectoryName(final);
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
            // The temporary file sits in the target's folder under a random name with a leading
            // dot. FileMode.CreateNew refuses to open an existing file.
            string temp = Path.Combine(folder, "." + Path.GetFileName(final) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            // Size is checked after writing. Flush(true) pushes the data to disk before the swap.
            try { using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { new DataContractJsonSerializer(typeof(Scene)).WriteObject(stream, scene); if (stream.Length > MaximumBytes) throw new SerializationException("The scene archive exceeds 512 MiB."); stream.Flush(true); }
                // File.Replace swaps an existing target without a backup; otherwise the temporary
                // file is moved into place. The finally block deletes the temporary file if
                // writing, checking or swapping left it behind.
                if (File.Exists(final)) File.Replace(temp, final, null); else File.Move(temp, final);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
