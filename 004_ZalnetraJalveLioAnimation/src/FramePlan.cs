using System;
using System.Globalization;
using System.IO;

namespace Zalnetra.JalveLio.Animation {
    /// <summary>
    /// The frames of one preview or export: their count, size, times and PNG file names.
    /// </summary>
    internal sealed class FramePlan {
        internal double DurationSeconds { get; private set; }
        internal int Fps { get; private set; }
        internal int Width { get; private set; }
        internal int Height { get; private set; }
        internal int FrameCount { get; private set; }

        /// <summary>
        /// Settings are checked as a saved scene's are, so a plan exists only for settings a scene
        /// may hold. Frames run from 0 s to the duration inclusive, one every 1/fps second: 5 s at
        /// 30 fps gives 151 frames, the last one showing the state at 5 s.
        /// </summary>
        internal static FramePlan Create(double durationSeconds, int fps, int width, double aspect) {
            Scene settings = new Scene { DurationSeconds = durationSeconds, Fps = fps, Width = width, Aspect = aspect };
            SceneValidation.ValidateSettings(settings);
            return new FramePlan {
                DurationSeconds = durationSeconds,
                Fps = fps,
                Width = width,
                Height = settings.Height,
                FrameCount = checked((int)Math.Floor(durationSeconds * fps + 1E-9) + 1)
            };
        }

        internal double GetTime(int index) {
            if (index < 0 || index >= FrameCount) {
                throw new ArgumentOutOfRangeException("index");
            }
            return Math.Min(DurationSeconds, (double)index / Fps);
        }

        internal string GetFramePath(string directory, int index) {
            if (index < 0 || index >= FrameCount) {
                throw new ArgumentOutOfRangeException("index");
            }
            return Path.Combine(directory, "frame-" + index.ToString("D6", CultureInfo.InvariantCulture) + ".png");
        }
    }
}
