/*
 * Tracks the progress of a staged run and draws it. Begin starts counting and timing, BeginElement
 * and Update describe the current element and part, and Advance counts each finished item. Finish
 * or Pause then stops the clock. The text properties build status lines from these counters.
 * ReFamilyProgressBar paints a bordered bar whose fill uses the danger colour once failures are
 * reported.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.InPlaceFamilies {
    internal sealed class ReFamilyProgress {
        internal string Stage = "Ready", State = "Ready", Detail = "";
        /// <summary>
        /// A Total of -1 means the work has not been counted yet. Advance and Finish refuse to run
        /// in that state.
        /// </summary>
        internal int Total = -1, Done, Failed;
        internal long Element;
        internal int Part, Parts;
        readonly Stopwatch clock = new Stopwatch();
        internal bool Running { get { return clock.IsRunning; } }
        /// <summary>
        /// Percent is held at 99 until State is Finished, so a run never shows 100% before Finish.
        /// The 100L factor prevents overflow. For example, Done 5 of Total 5 while Running gives
        /// 99, and Total 0 gives 0.
        /// </summary>
        internal int Percent { get { return Total > 0 ? Math.Min(
            State == "Finished" ? 100 : 99, (int) (100L *
            Done / Total)) : 0; } }
        /// <summary>
        /// Hours come from TotalHours, so a run longer than a day shows as, for example, 25:03:07.
        /// </summary>
        internal string Elapsed { get { return string.Format("{0:00}:{1:00}" +
            ":{2:00}", (int) clock.Elapsed.TotalHours, clock.Elapsed.Minutes,
            clock.Elapsed.Seconds); } }

        internal void Begin(string stage, int total) {
            Stage = stage; State = "Running"; Total = total;
            Done = Failed = Part = Parts = 0; Element = 0;
            Detail = "Waiting for Revit"; clock.Restart();
        }
        internal void BeginElement(long id) {
            Element = id; Part = Parts = 0; Detail = "Reading element";
        }
        internal void Update(string detail, int part = 0, int parts = 0) {
            Detail = detail;
            if (parts > 0) { Part = part; Parts = parts; }
        }
        /// <summary>
        /// Throws when Total is unknown or every queued item has already been counted. On success
        /// it also clears the current element and part.
        /// </summary>
        internal void Advance(bool success) {
            if (Total < 0 || Done >= Total) throw new InvalidOperationException(
                "Progress count exceeded the queued work.");
            ++Done; if (!success) ++Failed; Element = 0; Part = Parts = 0;
        }
        /// <summary>
        /// Finishing is allowed only when Done equals Total.
        /// </summary>
        internal void Finish() {
            if (Total < 0 || Done != Total) throw new InvalidOperationException(
                "Progress cannot finish before all queued work is processed.");
            State = "Finished"; Detail = Failed == 0 ? "Completed" :
                "Completed with " + Failed + " failed"; clock.Stop();
        }
        internal void Pause(string detail) {
            State = "Paused"; Detail = detail; clock.Stop();
        }
        internal void Reset() {
            clock.Reset(); Stage = State = "Ready"; Detail = ""; Total = -1;
            Done = Failed = Part = Parts = 0; Element = 0;
        }
        internal string Caption { get { return Stage + " | " + State + " | " +
            Elapsed; } }
        internal string CountText { get { return Total >= 0 ? Done + " / " +
            Total + " processed | " + Percent + "%" : Running ?
            "Counting elements..." : ""; } }
        /// <summary>
        /// The element index is Done + 1, capped at Total. For example, Done 3 of Total 10 shows
        /// "Element 4 of 10".
        /// </summary>
        internal string DetailText { get { return (Element == 0 ? "" : "Element " +
            Math.Min(Done + 1, Total) + " of " + Total + " (" + Element +
            ") | ") + (Parts > 0 ? "Part " + Part + " of " + Parts + " | " : "") +
            Detail; } }
    }

    public sealed class ReFamilyProgressBar : Control {
        public int Value { get; private set; }
        public bool HasFailures { get; private set; }
        public ReFamilyProgressBar() {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.
                OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            AccessibleRole = AccessibleRole.ProgressBar;
            AccessibleName = "Operation progress";
        }
        public void SetProgress(int value, bool failures) {
            // Clamped to the range 0 to 100.
            Value = Math.Max(0, Math.Min(100, value));
            HasFailures = failures;
            AccessibleDescription = Value.ToString() + "% processed";
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e) {
            using (SolidBrush background = new SolidBrush(ZalnetraUi.
                InputBackground)) e.Graphics.FillRectangle(background,
                ClientRectangle);
            // The fill is drawn inside the 1-pixel border. For example, Width 102 at Value 50
            // fills 50 pixels. The long cast keeps the multiplication from overflowing.
            int fill = (int) ((long) Math.Max(0, Width - 2) * Value / 100);
            using (SolidBrush bar = new SolidBrush(HasFailures ?
                ZalnetraUi.Danger : ZalnetraUi.Accent))
                if (fill > 0 && Height > 2) e.Graphics.FillRectangle(bar,
                1, 1, fill, Height - 2);
            using (Pen p = new Pen(ZalnetraUi.Border)) if (Width > 0
                && Height > 0) e.Graphics.DrawRectangle(p, 0, 0, Width - 1,
                Height - 1);
        }
    }
}
