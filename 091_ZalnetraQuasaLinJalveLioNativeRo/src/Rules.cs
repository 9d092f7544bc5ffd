/*
 * Declares the data passed between room boundary steps: edges with their source element ids,
 * finish offsets and intervals, and reference choices. It also slices a room face into intervals
 * along a plan axis. RoomFaceSections cuts a face's edge loops with a horizontal plane and orders
 * the crossing positions along the axis. It keeps only the spans whose midpoints lie on the face,
 * and returns the crossing vertical straight edges with their references. Copy methods build new
 * lists, so a copy's lists can be edited without touching the original.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions {
	internal sealed class RoomEdge {
		internal Point2 Start;
		internal Point2 End;
		internal readonly List<long> Sources;

		internal RoomEdge(Point2 start, Point2 end, IEnumerable<long> sources) {
			Start = start;
			End = end;
			Sources = new List<long>(sources);
		}

		/// <summary>
		/// Goes through the constructor, which builds a fresh Sources list for the copy.
		/// </summary>
		internal RoomEdge Copy() {
			return new RoomEdge(Start, End, Sources);
		}
	}

	internal struct TurnDiagnostic {
		internal readonly int Corner;
		internal readonly Point2 Point;
		internal readonly double Degrees;
		internal readonly bool Orthogonal;

		internal TurnDiagnostic(int corner, Point2 point, double degrees, bool orthogonal) {
			Corner = corner;
			Point = point;
			Degrees = degrees;
			Orthogonal = orthogonal;
		}
	}

	internal struct DirectionResult {
		internal readonly Point2 Unit;
		internal readonly bool Reversed;
		internal DirectionResult(Point2 unit, bool reversed) { Unit = unit; Reversed = reversed; }
	}

	internal sealed class PhysicalRoomEdge {
		internal Point2 Start;
		internal Point2 End;
		internal Point2 SupportStart;
		internal Point2 GuideUnit;
		internal Point2 GuideNormal;
		internal Point2 GuideStart;
		internal Point2 GuideEnd;
		internal double PlaneShift;
		internal Point2 Axis;
		internal Point2 InwardNormal;
		internal double Length;
		internal string Key;
		internal readonly List<long> Sources;
		internal List<FinishProfile> SupportProfiles = new List<FinishProfile>();
		internal List<long> GuideSources = new List<long>();

		/// <summary>
		/// Guide endpoints start equal to the edge endpoints; Copy then overwrites them and every
		/// other settable field.
		/// </summary>
		internal PhysicalRoomEdge(Point2 start, Point2 end, Point2 supportStart, Point2 guideUnit, Point2 guideNormal, IEnumerable<long> sources) {
			Start = start; End = end; SupportStart = supportStart; GuideUnit = guideUnit; GuideNormal = guideNormal; GuideStart = start; GuideEnd = end; Sources = new List<long>(sources);
		}
		internal PhysicalRoomEdge Copy() {
			return new PhysicalRoomEdge(Start, End, SupportStart, GuideUnit, GuideNormal, Sources) { GuideStart = GuideStart, GuideEnd = GuideEnd, SupportProfiles = new List<FinishProfile>(SupportProfiles), GuideSources = new List<long>(GuideSources), PlaneShift = PlaneShift, Axis = Axis, InwardNormal = InwardNormal, Length = Length, Key = Key };
		}
	}

	internal sealed class ReferenceChoice {
		internal readonly Reference Reference;
		internal readonly string Label;
		internal readonly double Priority;
		internal readonly string Key;

		internal ReferenceChoice(Reference reference, string label, double priority, Document document) {
			Reference = reference;
			Label = label;
			Priority = priority;
			// Null when no stable string can be produced for the reference.
			Key = RoomRevitIdentity.Stable(reference, document);
		}
	}

	internal sealed class FaceSection {
		internal readonly List<Interval> Intervals;
		internal readonly List<KeyValuePair<double, Reference>> EdgeReferences;

		internal FaceSection(List<Interval> intervals, List<KeyValuePair<double, Reference>> edgeReferences) {
			Intervals = intervals;
			EdgeReferences = edgeReferences;
		}
	}

	internal sealed class RoomFinishProfile {
		internal readonly long SourceId;
		internal readonly double Offset;
		internal readonly List<Interval> Intervals;
		internal readonly IRoomFace Face;

		internal RoomFinishProfile(long sourceId, double offset, IEnumerable<Interval> intervals, IRoomFace face) {
			SourceId = sourceId;
			Offset = offset;
			Intervals = new List<Interval>(intervals);
			Face = face;
		}
	}

	internal static class RoomFaceSections {
		/// <summary>
		/// A projection that throws counts as not on the face, so callers simply drop the span
		/// being tested.
		/// </summary>
		internal static bool ContainsOnFace(IRoomFace face, XYZ point, double tolerance) {
			try {
				IntersectionResult result = face.Project(point);
				return result != null && result.Distance <= tolerance && face.IsInside(result.UVPoint);
			} catch {
				return false;
			}
		}

		internal static FaceSection Slice(IRoomFace face, double elevation, RoomViewFrame frame, Point2 start, Point2 axis) {
			var values = new List<double>();
			var references = new List<KeyValuePair<double, Reference>>();
			foreach (IEnumerable<IRoomEdge> loop in face.EdgeLoops) {
				foreach (IRoomEdge edge in loop) {
					Curve curve = edge.AsCurve();
					IList<XYZ> points = curve.Tessellate();
					for (int index = 0; index + 1 < points.Count; index++) {
						XYZ a = points[index];
						XYZ b = points[index + 1];
						// Half-open crossing test: a tessellation vertex exactly at the elevation
						// is counted by only one of its two segments, and a horizontal segment
						// never matches, so the division below never sees equal Z values.
						if (!((a.Z <= elevation && elevation < b.Z) || (b.Z <= elevation && elevation < a.Z))) {
							continue;
						}
						// For a.Z of 0, b.Z of 10 and an elevation of 4, the fraction is 0.4,
						// giving the point 40% of the way from a to b; its plan position is then
						// measured along axis from start.
						double fraction = (elevation - a.Z) / (b.Z - a.Z);
						XYZ vertical = a.Add(b.Subtract(a).Multiply(fraction));
						double position = RoomGeometry.Dot(RoomGeometry.Sub(frame.Uv(vertical), start), axis);
						values.Add(position);
						Line line = curve as Line;
						// Only straight edges running vertically within 1e-6 register their
						// reference at the crossing position.
						if (line != null && Math.Abs(line.Direction.Z) > 0.999999) {
							references.Add(new KeyValuePair<double, Reference>(position, edge.Reference));
						}
					}
				}
			}
			// Positions closer than the tolerance merge, and consecutive positions bound candidate
			// spans: for 0, 2 and 5 the candidates are 0 to 2 and 2 to 5, and an opening covering
			// 3.5 leaves only 0 to 2.
			List<double> unique = RoomGeometry.UniqueSorted(values, 6.561679790026247e-05);
			var intervals = new List<Interval>();
			for (int index = 0; index + 1 < unique.Count; index++) {
				double from = unique[index];
				double to = unique[index + 1];
				if (to - from <= 6.561679790026247e-05) {
					continue;
				}
				Point2 midpoint = RoomGeometry.Add(start, RoomGeometry.Mul(axis, (from + to) * 0.5));
				if (ContainsOnFace(face, frame.Xyz(midpoint, elevation), 0.0016404199475065617)) {
					intervals.Add(new Interval(from, to));
				}
			}
			return new FaceSection(intervals, references);
		}

		internal static double SourceReach(RoomGeometrySource source) {
			double width = 0;
			Wall wall = source.Element as Wall;
			if (wall != null) {
				try { width = wall.Width; } catch { }
			}
			// Returns wall width plus a fixed margin, never less than the margin; a non-wall, or a
			// wall whose width throws, gets the margin alone.
			return Math.Max(0.06561679790026247, width + 0.06561679790026247);
		}
	}

	internal sealed class FinishProfile {
		internal readonly double Offset;
		internal readonly long SourceId;
		internal readonly List<Interval> Intervals;
		internal readonly object Tag;

		internal FinishProfile(double offset, long sourceId, IEnumerable<Interval> intervals, object tag = null) {
			Offset = offset;
			SourceId = sourceId;
			Intervals = new List<Interval>(intervals);
			Tag = tag;
		}
	}

	internal sealed class FinishPlane {
		internal readonly double Offset;
		internal List<Interval> Intervals;
		internal double Coverage;
		internal bool Owned;
		internal readonly List<FinishProfile> Profiles = new List<FinishProfile>();

		internal FinishPlane(double offset) { Offset = offset; }
	}
}
