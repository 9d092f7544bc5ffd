/*
 * Applies an engine-supplied list of tag placements to a Revit view inside one transaction, giving
 * each placement its own subtransaction. For each item it skips hosts that are already tagged,
 * creates the tag at the projected head, and checks the tag's text. It then checks that the
 * measured bounds match the proposed box and are clear of obstacles, and that any leader or
 * horizontal fix leaves the layout intact. A committed tag adds its host to the covered set and
 * its body to the obstacles, so later items must avoid it. Ordinary failures roll back only that
 * item and leave a note. Cancellation or an existing-tag request rolls back everything and clears
 * the result.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json.Linq;

namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags
{
	internal sealed class ElevationPlacementResult
	{
		/// <summary>
		/// Both lists are cleared when the outer transaction fails, so callers never see ids of
		/// rolled-back tags.
		/// </summary>
		internal readonly List<JObject> Created = new List<JObject>();
		internal readonly List<JObject> MovedRooms = new List<JObject>();
	}

	internal static class ElevationPlacement
	{
		#region Private Methods

		private static void Check(Func<bool> cancelled)
		{
			// A null callback means placement is never cancelled.
			if (cancelled != null && cancelled()) throw new OperationCanceledException();
		}

		private static Point2 Point(JToken token)
		{
			return new Point2((double)token[0], (double)token[1]);
		}

		private static Point3 Point3(JToken token)
		{
			return new Point3((double)token[0], (double)token[1], (double)token[2]);
		}

		private static Rect2 Rect(JToken token)
		{
			return new Rect2((double)token[0], (double)token[1], (double)token[2], (double)token[3]);
		}

		private static JArray Array(Rect2 rect)
		{
			return new JArray(rect.Left, rect.Bottom, rect.Right, rect.Top);
		}

		/// <summary>
		/// The actual rectangle must be valid, and each of its four edges must lie within tolerance
		/// of the proposed edge.
		/// </summary>
		private static bool Matches(Rect2 actual, Rect2 proposed, double tolerance)
		{
			return ElevationLayout.GoodRect(actual) && Math.Abs(actual.Left - proposed.Left) <= tolerance
				&& Math.Abs(actual.Bottom - proposed.Bottom) <= tolerance && Math.Abs(actual.Right - proposed.Right) <= tolerance
				&& Math.Abs(actual.Top - proposed.Top) <= tolerance;
		}

		private static bool IsLeaderKind(string kind, ElevationConfig config)
		{
			// && binds tighter than ||, so walls take a leader only when WallLeader is set, while
			// skirting, ceiling and lighting always do.
			return kind == "wall" && config.WallLeader || kind == "skirting"
				|| kind == "ceiling" || kind == "lighting";
		}

		private static bool GoodOptionalRect(JToken value)
		{
			// A missing or malformed leader box yields false, and the leader obstacle checks are
			// then skipped.
			if (value == null || value.Type != JTokenType.Array || ((JArray)value).Count != 4) return false;
			return ElevationLayout.GoodRect(Rect(value));
		}

		#endregion

		internal static ElevationPlacementResult Place(Document document, View view, ElevationConfig config,
			ElevationProjection projection, ElevationSceneState state, JArray placements,
			Func<bool> cancelled, List<ElevationNote> notes)
		{
			var result = new ElevationPlacementResult();
			using (Transaction transaction = new Transaction(document, "ZENTANOR Elevation Tags"))
			{
				if (transaction.Start() != TransactionStatus.Started) throw new InvalidOperationException("Could not start tag placement.");
				try
				{
					var covered = ElevationCoverage.Collect(document, view);
					covered.UnionWith(state.Covered);
					var obstacles = new List<Rect2>(state.FixedObstacles);
					// Converts clearance from paper millimetres to model feet at the view scale.
					// Example: Clearance 2 at scale 100 gives 2 × 100 × 0.0032808 ≈ 0.656 ft.
					double clearance = config.Clearance * view.Scale * 0.0032808398950131233;

					foreach (JObject item in placements)
					{
						// This throw happens outside the subtransaction, so the outer catch rolls
						// back every tag placed so far.
						if (item["existing_tag_id"] != null && (long?)item["existing_tag_id"] > 0)
							throw new InvalidOperationException("The engine attempted to change an existing tag. No new tags kept.");
						Check(cancelled);
						long hostId = (long)item["id"];
						string kind = (string)item["kind"];
						// Covers hosts tagged before this run as well as in this run, so a
						// repeated host is skipped after its first success.
						if (covered.Contains(hostId)) continue;

						using (var sub = new SubTransaction(document))
						{
							sub.Start();
							try
							{
								Element host = document.GetElement(ElevationRevit.ElementId(hostId));
								// Throws inside the subtransaction, so a deleted host, a changed
								// kind or an unconfigured type only adds a note.
								if (host == null || ElevationTagApi.Kind(host) != kind || !config.Types.ContainsKey(kind))
									throw new InvalidOperationException("Host element is no longer available.");

								Point2 head = Point(item["head"]);
								// Heads default to the front of the view depth. Room heads are
								// instead moved onto a point inside the room along the view ray.
								var headWorld = projection.Unproject(head.X, head.Y, projection.ZMax);
								if (kind == "room")
								{
									var room = state.Rooms[hostId];
									headWorld = ElevationRooms.InsideOnRay(room.Room, room.Solid, projection, head.X, head.Y);
								}
								var anchorPoint = Point3(item["anchor"]);
								var anchorWorld = projection.Unproject(anchorPoint.X, anchorPoint.Y, anchorPoint.Z);
								Element tag = ElevationTagApi.CreatePlain(document, view, config.Types[kind], host, headWorld);
								// Regenerates before reading text and bounds so the new tag's
								// geometry is current.
								document.Regenerate();
								string expectedText = ElevationTagApi.RequireText(document, tag, host, kind);

								var box = tag.get_BoundingBox(view);
								if (box == null) throw new InvalidOperationException("Created tag has no measurable bounds.");
								var actualRect = projection.Rectangle(box);
								var proposedRect = Rect(item["box"]);
								// Uses the larger of 0.02 paper-mm and 1% of the sampling, both in
								// feet. Example: scale 100 and sampling 50 give max(0.00656,
								// 0.00164) = 0.00656 ft.
								double boundsTolerance = Math.Max(0.02 * view.Scale * 0.0032808398950131233,
									0.01 * config.Sampling * 0.0032808398950131233);
								if (!Matches(actualRect, proposedRect, boundsTolerance))
									throw new InvalidOperationException("Actual tag body differs from measured layout.");
								// The obstacles include tags committed earlier in this loop.
								if (!ElevationLayout.FreeOf(actualRect, obstacles, clearance))
									throw new InvalidOperationException("No collision-free tag position remains.");
								if (IsLeaderKind(kind, config))
								{
									if (GoodOptionalRect(item["leader_box"])
										&& !ElevationLayout.FreeOf(Rect(item["leader_box"]), obstacles, clearance))
										throw new InvalidOperationException("Leader would cross another tag.");
									var independent = tag as IndependentTag;
									if (independent == null) throw new InvalidOperationException("The chosen tag does not support a leader.");
									// After the leader is set, the head must stay within
									// headTolerance of the planned head; at scale 100 that is
									// about 0.00066 ft.
									ElevationTagApi.SetVerticalLeader(document, independent, projection, anchorWorld, head.Y, actualRect);
									var actualHead = projection.Project(independent.TagHeadPosition);
									double headTolerance = Math.Max(1e-6, 0.002 * view.Scale * 0.0032808398950131233);
									if (Math.Abs(actualHead.X - head.X) > headTolerance || Math.Abs(actualHead.Y - head.Y) > headTolerance)
										throw new InvalidOperationException("Leader correction moved the label out of its safe layout.");
								}
								else if (kind == "wall") ElevationTagApi.EnsureHorizontal((IndependentTag)tag, document);
								// Text is read again after the leader or orientation change and
								// must match what was first read.
								if (ElevationTagApi.RequireText(document, tag, host, kind) != expectedText)
									throw new InvalidOperationException("Tag text changed during placement.");
								if (!IsLeaderKind(kind, config))
								{
									var finalBox = tag.get_BoundingBox(view);
									var finalRect = finalBox == null ? new Rect2() : projection.Rectangle(finalBox);
									if (!Matches(finalRect, proposedRect, boundsTolerance) || !ElevationLayout.FreeOf(finalRect, obstacles, clearance))
										throw new InvalidOperationException("Final tag bounds do not fit the collision-free layout.");
									actualRect = finalRect;
								}

								ElementId tagId = tag.Id;
								// The tag id is read before the commit. covered and obstacles are
								// updated only after the commit succeeds, so a failed item blocks
								// nothing.
								if (sub.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Tag placement could not be committed.");
								covered.Add(hostId);
								obstacles.Add(actualRect);
								if (IsLeaderKind(kind, config) && GoodOptionalRect(item["leader_box"])) obstacles.Add(Rect(item["leader_box"]));
								result.Created.Add(new JObject(
									new JProperty("tag_id", ElevationRevit.Id(tagId)),
									new JProperty("host_id", hostId),
									new JProperty("kind", kind),
									new JProperty("patch", item["patch"] == null ? 0 : (int)item["patch"])
								));
							}
							catch (OperationCanceledException)
							{
								// Rolls back this item, then rethrows so the outer catch discards
								// the whole run.
								if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
								throw;
							}
							catch (Exception exception)
							{
								if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
								// Any other failure skips only this host and records the reason.
								notes.Add(new ElevationNote { Id = hostId, Reason = "Placement: " + exception.Message });
							}
						}
					}

					// With nothing created, the transaction is rolled back so the document is left
					// unchanged.
					if (result.Created.Count > 0 || result.MovedRooms.Count > 0)
					{
						if (transaction.Commit() != TransactionStatus.Committed)
							throw new InvalidOperationException("Revit did not commit the tag transaction.");
					}
					else transaction.RollBack();
					return result;
				}
				catch
				{
					if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
					result.MovedRooms.Clear();
					result.Created.Clear();
					throw;
				}
			}
		}
	}
}
