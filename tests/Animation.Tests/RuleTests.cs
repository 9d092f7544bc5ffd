/*
 * These tests check the animation's model-free rules directly, with no Revit host. FramePlan
 * counts frames and sets sizes and limits, and Timeline turns recorded element states into
 * keyframes and evaluates them at any time. ModelPose blends poses, VisibilityVariants splits
 * partial opacity into weighted visibility variants, and WeightedPngComposer blends the variant
 * images into one frame. SceneStore saves and loads scenes, checking them on both sides. Files are
 * written under a folder of the host's, created by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using TestSupport;
using Xunit;
using Zalnetra.JalveLio.Animation;

namespace Animation.Tests
{
    public class RuleTests
    {
        private static readonly string Folder = Path.Combine(Host.Folder, "animation-rules");

        public RuleTests() { Directory.CreateDirectory(Folder); }

        [Theory]
        [InlineData(5, 30, 1024, 16.0 / 9, 151, 576, 5.0)]
        [InlineData(1, 4, 320, 2, 5, 160, 1.0)]
        [InlineData(0.5, 3, 64, 1, 2, 64, 1.0 / 3)]
        public void FramesRunFromZeroToTheDurationOneEveryFrameTime(double duration, int fps, int width, double aspect, int count, int height, double last)
        {
            FramePlan plan = FramePlan.Create(duration, fps, width, aspect);

            Assert.Equal(count, plan.FrameCount);
            Assert.Equal(height, plan.Height);
            Assert.Equal(0, plan.GetTime(0));
            Assert.Equal(last, plan.GetTime(count - 1), 9);
            // Frame paths take a six-digit index under the given folder.
            Assert.Equal(Path.Combine("x", "frame-000001.png"), plan.GetFramePath("x", 1));
            // count is one past the last frame index, so it is out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => plan.GetTime(count));
        }

        [Theory]
        [InlineData(0, 30, 1024)]
        [InlineData(5, 0, 1024)]
        [InlineData(5, 30, 1023)]
        [InlineData(3601, 30, 1024)]
        public void FramePlansRefuseSettingsAScenesCannotHold(double duration, int fps, int width)
        {
            // The same exception type that SceneStore throws for invalid scenes.
            Assert.Throws<SerializationException>(() => FramePlan.Create(duration, fps, width, 16.0 / 9));
        }

        /// <summary>
        /// Elements default to X 0 and fully opaque.
        /// </summary>
        private static ElementState State(string id, double x = 0, double opacity = 1) => new ElementState { UniqueId = id, X = x, Opacity = opacity };

        [Fact]
        public void KeyframesInterpolateMotionAndOpacityFromTheChosenStart()
        {
            Timeline timeline = new Timeline(new Scene { DurationSeconds = 4 });
            // The first record at 0 s sets the baseline for a and b.
            timeline.Record(0, 0, new[] { State("a"), State("b") });
            // Record returns the elements that changed since the previous key, which at 2 s is
            // only a.
            Assert.Equal(1, timeline.Record(2, 0, new[] { State("a", 4), State("b") }).Count);
            // b fades out from the chosen start 2 s; c appears over the same span.
            Assert.Equal(2, timeline.Record(4, 2, new[] { State("a", 4), State("b", 0, 0), State("c") }).Count);
            // Recording identical states again changes nothing and gives an empty result.
            Assert.Equal(0, timeline.Record(4, 2, new[] { State("a", 4), State("b", 0, 0), State("c") }).Count);

            Func<double, string> at = time => string.Join(" ", timeline.Evaluate(time).Select(s => s.UniqueId + "=" + s.X + "/" + s.Opacity));
            // At 1 s a is halfway from 0 to 4. b keeps full opacity until its fade starts at 2 s,
            // and c, not yet present, counts as 0.
            Assert.Equal("a=2/1 b=0/1 c=0/0", at(1));
            // At 3 s, halfway through the 2 s to 4 s span, b has faded to 0.5 and c has reached
            // 0.5.
            Assert.Equal("a=4/1 b=0/0.5 c=0/0.5", at(3));
            // A start after the key's own time is refused.
            Assert.Throws<ArgumentException>(() => timeline.Record(2, 3, new ElementState[0]));
        }

        [Fact]
        public void PosesTurnAlongTheShorterArc()
        {
            // The identity pose at the origin.
            ModelPose start = ModelPose.FromAxes(new Vec3(), new Vec3 { X = 1 }, new Vec3 { Y = 1 }, new Vec3 { Z = 1 });
            // A quarter turn about Z, given with the quaternion's sign flipped.
            ModelPose turned = ModelPose.FromAxes(new Vec3 { X = 2 }, new Vec3 { Y = 1 }, new Vec3 { X = -1 }, new Vec3 { Z = 1 });
            // Negating the whole quaternion describes the same rotation.
            turned.Qz = -turned.Qz; turned.Qw = -turned.Qw;

            // Halfway through, the origin is at (1, 0, 0) and the turn is 45 degrees, so local (1,
            // 0, 0) lands at (1 + cos 45, sin 45, 0). A blend the other way round the circle would
            // land elsewhere.
            Vec3 half = ModelPose.Interpolate(start, turned, 0.5).WorldPoint(1, 0, 0);
            Assert.Equal(new[] { 1 + Math.Sqrt(0.5), Math.Sqrt(0.5), 0 }, new[] { half.X, half.Y, half.Z }, new Near());
        }

        [Fact]
        public void VariantWeightsAddUpToEachElementsOpacity()
        {
            // Every element has a track, which VisibilityVariants requires; untracked states are
            // refused below.
            Scene scene = new Scene { Tracks = new[] { "full", "quarter", "half", "gone" }.Select(id => new ElementTrack { UniqueId = id }).ToList() };
            var states = new[] { State("full"), State("quarter", 0, 0.25), State("half", 0, 0.5), State("gone", 0, 0) };
            VisibilityVariants variants = new VisibilityVariants(scene, states);

            // The distinct opacities 0.25, 0.5 and 1 split the range into spans of 0.25, 0.25 and
            // 0.5, one weight for each variant.
            Assert.Equal(new[] { 0.25, 0.25, 0.5 }, Enumerable.Range(0, variants.Count).Select(variants.Weight));
            foreach (ElementState state in states)
                Assert.Equal(state.Opacity, Enumerable.Range(0, variants.Count).Where(v => variants.IsVisible(state.UniqueId, v)).Sum(variants.Weight), 9);

            VisibilityVariants plain = new VisibilityVariants(scene, new[] { State("full"), State("gone", 0, 0) });
            // Opacities of only 1 and 0 need a single variant.
            Assert.Equal(1, plain.Count);
            Assert.Equal(new[] { true, false }, new[] { plain.IsVisible("full", 0), plain.IsVisible("gone", 0) });
            // A state whose id has no track in the scene is refused.
            Assert.Throws<ArgumentException>(() => new VisibilityVariants(scene, new[] { State("untracked") }));
        }

        private static string Png(string name, int width, int height, Color colour)
        {
            // Writes a solid-colour PNG of the given size and returns its path for the composer
            // tests.
            string path = Path.Combine(Folder, name + ".png");
            using (Bitmap image = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(image)) g.Clear(colour);
                image.Save(path, ImageFormat.Png);
            }
            return path;
        }

        [Fact]
        public void VariantImagesAreBlendedByWeightAndCentredOnTheFrame()
        {
            string frame = Path.Combine(Folder, "frame.png"), short_ = Path.Combine(Folder, "short.png");
            // Black at weight 0.25 and white at 0.75 blend to 0 * 0.25 + 255 * 0.75 = 191.25.
            WeightedPngComposer.Compose(new[] { Png("black", 4, 2, Color.Black), Png("white", 4, 2, Color.White) }, new[] { 0.25, 0.75 }, frame, 4, 2, CancellationToken.None);
            // A 4 by 2 image put into a 4 by 4 frame.
            WeightedPngComposer.Compose(new[] { Png("black", 4, 2, Color.Black) }, new[] { 1.0 }, short_, 4, 4, CancellationToken.None);

            using (Bitmap blended = new Bitmap(frame), centred = new Bitmap(short_))
            {
                // 191.25 is stored as 191.
                Assert.Equal(191, blended.GetPixel(1, 1).R);
                // The image is centred vertically, so rows 1 and 2 are black and rows 0 and 3 take
                // the 255 fill.
                Assert.Equal(new[] { 255, 0, 0, 255 }, Enumerable.Range(0, 4).Select(y => (int)centred.GetPixel(2, y).R));
            }
            // A single weight of 0 is refused.
            Assert.Throws<ArgumentException>(() => WeightedPngComposer.Compose(new[] { frame }, new[] { 0.0 }, frame, 4, 2, CancellationToken.None));
        }

        private static Scene Recorded()
        {
            // Settings that differ from their defaults, so the round trip shows each one kept.
            Scene scene = new Scene { DocumentIdentity = "project", ViewUniqueId = "view", DurationSeconds = 3, Fps = 24, Width = 640, Aspect = 2 };
            ModelPose pose = ModelPose.FromAxes(new Vec3 { X = 1 }, new Vec3 { X = 1 }, new Vec3 { Y = 1 }, new Vec3 { Z = 1 });
            // One triangle: nine coordinates for three points and one null material.
            RecordedGeometry triangle = new RecordedGeometry { Vertices = new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, Materials = new string[] { null } };
            Timeline timeline = new Timeline(scene);
            // The first key carries geometry under shape key k.
            timeline.Record(0, 0, new[] { new ElementState { UniqueId = "a", Pose = pose, ShapeKey = "k", Geometry = triangle } });
            // The 2 s key reuses shape key k without geometry, moving to X 1.5 at half opacity.
            timeline.Record(2, 0, new[] { new ElementState { UniqueId = "a", X = 1.5, Opacity = 0.5, Pose = pose, ShapeKey = "k", Label = "Crate [20]" } });
            return scene;
        }

        [Fact]
        public void SceneFilesRoundTripAndInvalidScenesLeaveTheFileAlone()
        {
            string path = Path.Combine(Folder, "scene.json");
            SceneStore.Save(path, Recorded());
            Scene loaded = SceneStore.Load(path);

            Assert.Equal(new object[] { "project", "view", 3.0, 24, 640, 2.0 }, new object[] { loaded.DocumentIdentity, loaded.ViewUniqueId, loaded.DurationSeconds, loaded.Fps, loaded.Width, loaded.Aspect });
            ElementTrack track = loaded.Tracks.Single();
            // Both motion keys survive: X 0 at 0 s and 1.5 at 2 s.
            Assert.Equal(new[] { "0:0", "2:1.5" }, track.Motion.Select(k => k.Time + ":" + k.X));
            Assert.Equal(new[] { "0:1", "2:0.5" }, track.Opacity.Select(k => k.Time + ":" + k.Value));
            // The geometry is stored once under its shape key.
            Assert.Equal(new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, track.Shapes["k"].Vertices);
            // The loaded scene still evaluates, and at a key's own time it gives the key's value.
            Assert.Equal(1.5, new Timeline(loaded).Evaluate(2).Single().X);
            // The states last captured are saved too, labels included.
            Assert.Equal("Crate [20]", loaded.LastCapturedStates.Single().Label);

            string saved = File.ReadAllText(path);
            Scene invalid = Recorded();
            // An opacity of 2 lies outside 0 to 1.
            invalid.Tracks[0].Opacity[1].Value = 2;
            Assert.Throws<SerializationException>(() => SceneStore.Save(path, invalid));
            // Save threw before touching the file, so the earlier scene is still there byte for
            // byte.
            Assert.Equal(saved, File.ReadAllText(path));
            // The stored vertex list is cut to four numbers.
            File.WriteAllText(path, saved.Replace("\"Vertices\":[0,0,0,1,0,0,0,1,0]", "\"Vertices\":[0,0,0,1]"));
            Assert.Throws<SerializationException>(() => SceneStore.Load(path));
        }

        /// <summary>
        /// Compares doubles within 1e-9.
        /// </summary>
        private sealed class Near : IEqualityComparer<double>
        {
            public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-9;
            /// <summary>
            /// A fixed hash is enough because Assert.Equal only calls Equals here.
            /// </summary>
            public int GetHashCode(double value) => 0;
        }
    }
}
