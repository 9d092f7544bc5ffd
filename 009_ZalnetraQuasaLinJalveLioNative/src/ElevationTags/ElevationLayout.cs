/*
 * Supplies the plain checks used while laying out tags in a view plane, plus a lock-guarded record
 * of one tool session's lifecycle. ValidText decides whether a tag's text counts as real content.
 * GoodRect, Overlaps and FreeOf reject bad bounds and test a rectangle against obstacles padded by
 * a clearance. ElevationLifecycleState keeps counters and ownership flags under one lock. A start
 * is allowed only when everything has been released, work is queued only while a session is live,
 * and cleanup may finish only after the window, event, handlers, subscription, queued work and
 * engine have all been let go.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags
{
	internal static class ElevationLayout
	{
		internal static bool ValidText(object value)
		{
			if (value == null) return false;
			// NFKC folds compatibility forms, such as full-width letters, into their plain forms
			// before any check runs. The invariant culture keeps number formatting the same on
			// every machine.
			var raw = Convert.ToString(value, CultureInfo.InvariantCulture).Normalize(NormalizationForm.FormKC);
			var builder = new StringBuilder(raw.Length);
			foreach (var item in raw)
			{
				// Format-category characters, such as zero-width and direction marks, are dropped
				// so invisible text does not count as content.
				if (char.GetUnicodeCategory(item) != UnicodeCategory.Format) builder.Append(item);
			}
			var text = builder.ToString().Trim();
			// Text containing a question mark, in either the Latin or the Arabic form, is rejected
			// even if it also has letters.
			if (text.Length == 0 || text.IndexOf('?') >= 0 || text.IndexOf('؟') >= 0) return false;
			// At least one letter or digit is required, so text such as "--" fails.
			foreach (var item in text) if (char.IsLetterOrDigit(item)) return true;
			return false;
		}

		internal static bool GoodRect(Rect2 rect)
		{
			// Rejects NaN or infinite edges and zero or negative extents; a rectangle whose Right
			// equals its Left fails.
			return !double.IsNaN(rect.Left) && !double.IsNaN(rect.Bottom) && !double.IsNaN(rect.Right)
				&& !double.IsNaN(rect.Top) && !double.IsInfinity(rect.Left) && !double.IsInfinity(rect.Bottom)
				&& !double.IsInfinity(rect.Right) && !double.IsInfinity(rect.Top) && rect.Right > rect.Left
				&& rect.Top > rect.Bottom;
		}

		internal static bool Overlaps(Rect2 first, Rect2 second, double clearance)
		{
			// The tolerance makes edges that sit exactly at the clearance distance count as apart.
			// Example: first.Left = 10, second.Right = 8, clearance 2 gives 10 < 10 - 1e-9, which
			// is false, so there is no overlap.
			const double tolerance = 1e-9;
			return first.Left < second.Right + clearance - tolerance
				&& first.Right > second.Left - clearance + tolerance
				&& first.Bottom < second.Top + clearance - tolerance
				&& first.Top > second.Bottom - clearance + tolerance;
		}

		internal static bool FreeOf(Rect2 rect, IEnumerable<Rect2> obstacles, double clearance)
		{
			// A rectangle with bad bounds is never free. With no obstacles, any good rectangle is
			// free.
			if (!GoodRect(rect)) return false;
			foreach (var obstacle in obstacles) if (Overlaps(rect, obstacle, clearance)) return false;
			return true;
		}

		internal static TagBodyMetrics BodyMetrics(Rect2 rect, Point2 head)
		{
			if (!GoodRect(rect)) throw new ArgumentException("The tag body has no reliable bounds.");
			// Returns width, height and the offset of the body centre from the head. Example: rect
			// (0,0,4,2) and head (1,1) give 4, 2, (1,0).
			return new TagBodyMetrics(rect.Right - rect.Left, rect.Top - rect.Bottom,
				(rect.Left + rect.Right) * 0.5 - head.X, (rect.Bottom + rect.Top) * 0.5 - head.Y);
		}

		internal static Rect2 SegmentBox(Point2 first, Point2 second, double halfWidth)
		{
			// Pads the segment's bounding box by halfWidth on every side, with the endpoints in
			// either order. Example: (0,0)-(3,-1) with halfWidth 0.5 gives (-0.5,-1.5,3.5,0.5).
			return new Rect2(Math.Min(first.X, second.X) - halfWidth, Math.Min(first.Y, second.Y) - halfWidth,
				Math.Max(first.X, second.X) + halfWidth, Math.Max(first.Y, second.Y) + halfWidth);
		}
	}

	internal sealed class ElevationLifecycleState
	{
		private readonly object sync = new object();
		private int starts;
		private int work;
		private bool session;
		private bool windowOpen;
		private bool queued;
		private bool eventOwned;
		private bool handlersOwned;
		private bool subscribed;
		private bool cleaning;
		private bool stopRequested;
		private bool engineOwned;
		private bool cleanupFault;

		/// <summary>
		/// True only when every counter is zero and every ownership flag is clear; stopRequested is
		/// not part of this test.
		/// </summary>
		internal bool CanQuiesce { get { lock (sync) return starts == 0 && work == 0 && !session && !windowOpen && !queued
			&& !eventOwned && !handlersOwned && !subscribed && !cleaning && !engineOwned && !cleanupFault; } }
		internal bool StopRequested { get { lock (sync) return stopRequested; } }
		internal bool WorkPending { get { lock (sync) return queued || work > 0; } }
		internal bool Subscribed { get { lock (sync) return subscribed; } }
		/// <summary>
		/// A new start clears any earlier stop request. It is refused while a previous session or
		/// cleanup fault is still held.
		/// </summary>
		internal bool TryBeginStart() { lock (sync) { if (!CanQuiesce) return false; stopRequested = false; starts++; return true; } }
		internal void EndStart() { lock (sync) { if (starts <= 0) throw new InvalidOperationException("No startup is active."); starts--; } }
		/// <summary>
		/// Sets four ownership flags at once. Each is then released by its own call: WindowClosed,
		/// EventDisposed or FormHandlersRemoved, and CompleteCleanup for the session.
		/// </summary>
		internal void AttachSession() { lock (sync) { if (session) throw new InvalidOperationException("A tool session is already owned."); session = windowOpen = eventOwned = handlersOwned = true; } }
		internal void SubscriptionAdded() { lock (sync) subscribed = true; }
		internal void RequestStop() { lock (sync) stopRequested = true; }
		/// <summary>
		/// Allows at most one request to be queued or running at a time, and none while an engine
		/// is owned or a stop has been requested.
		/// </summary>
		internal bool TryQueue() { lock (sync) { if (!session || !windowOpen || !eventOwned || stopRequested || queued || work > 0 || engineOwned) return false; queued = true; return true; } }
		internal void RequestRejected() { lock (sync) queued = false; }
		/// <summary>
		/// Moving from queued to running clears queued, so TryQueue stays blocked by work &gt; 0.
		/// </summary>
		internal void BeginWork() { lock (sync) { queued = false; work++; } }
		internal void EndWork() { lock (sync) { if (work <= 0) throw new InvalidOperationException("No callback is active."); work--; } }
		internal void WindowClosed() { lock (sync) windowOpen = false; }
		internal void EngineStarted() { lock (sync) { if (engineOwned) throw new InvalidOperationException("An analysis process is already owned."); engineOwned = true; } }
		internal void EngineDisposed() { lock (sync) engineOwned = false; }
		internal void RecordCleanupFailure() { lock (sync) cleanupFault = true; }
		/// <summary>
		/// Cleanup may begin only once the window is closed, no work is queued or running, and the
		/// engine is disposed. The cleaning flag stops a second cleanup from starting alongside it.
		/// </summary>
		internal bool TryBeginCleanup() { lock (sync) { if (!session || windowOpen || queued || work > 0 || cleaning || engineOwned) return false; cleaning = true; return true; } }
		internal void EventDisposed() { lock (sync) eventOwned = false; }
		internal void FormHandlersRemoved() { lock (sync) handlersOwned = false; }
		internal void SubscriptionRemoved() { lock (sync) subscribed = false; }
		/// <summary>
		/// Releases the session only if every resource flag is already clear. cleanupFault is left
		/// untouched here, so once it is recorded CanQuiesce stays false for this instance.
		/// </summary>
		internal void CompleteCleanup() { lock (sync) { if (!cleaning || eventOwned || handlersOwned || subscribed || windowOpen || queued || work > 0 || engineOwned) throw new InvalidOperationException("Tool resources have not quiesced."); session = cleaning = false; } }
		/// <summary>
		/// Clears only cleaning, so the session stays owned and TryBeginCleanup can run again.
		/// </summary>
		internal void CleanupFailed() { lock (sync) cleaning = false; }
	}
}
