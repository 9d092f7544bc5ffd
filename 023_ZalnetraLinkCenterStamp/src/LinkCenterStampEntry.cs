/*
 * Stamps copies of a chosen detail family at the centres of small curved openings found in
 * elements of linked models, shown in the active 2D view. Execute reads the source instance and
 * the linked references, and ReadTargets turns each linked element's geometry into outlines
 * through ReadOutline or ClosedSegmentOutlines and ReadPoints. Targets are dropped if they sit
 * outside the crop or within 1 mm of another centre. Inside one transaction, TraceCenter draws
 * each outline as temporary detail lines so the centre is re-measured from Revit's own curves
 * before the source is copied there. The lines are then deleted, and the user decides whether the
 * transaction group is kept or rolled back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.LinkCenterStamp {
  public static class LinkCenterStampEntry {
    /// <summary>
    /// GetReferences is found by reflection at run time, so if the Selection type has no
    /// parameterless method of that name the list is empty. The result is filtered down to
    /// Reference objects only.
    /// </summary>
    private static IList<Reference> CurrentReferences(UIDocument ui) {
      var method = ui.Selection.GetType().GetMethod("GetReferences", Type.EmptyTypes);
      if (method == null)
        return new List<Reference>();
      var result = method.Invoke(ui.Selection, null) as System.Collections.IEnumerable;
      return result == null ? new List<Reference>() : result.Cast<object>().OfType<Reference>().ToList();
    }

    /// <summary>
    /// Uses the selection when it holds exactly one element that passes the filter, and throws when
    /// it holds more than one. When none pass, it prompts for a pick. A pick that is not a family
    /// instance comes back as null, and Execute checks for that.
    /// </summary>
    private static FamilyInstance SelectedSource(UIDocument ui, View view, IList<Reference> references) {
      var filter = new SourceFilter(view);
      // Only references whose LinkedElementId is invalid point at host elements, so linked
      // references are kept out. Distinct stops an element that is both selected and referenced
      // from counting twice.
      var ids = ui.Selection.GetElementIds().Concat(references.Where(reference => reference.LinkedElementId.Equals(ElementId.InvalidElementId)).Select(reference => reference.ElementId)).Distinct();
      var selected = ids.Select(id => ui.Document.GetElement(id)).Where(filter.AllowElement).Cast<FamilyInstance>().ToList();
      if (selected.Count > 1)
        throw new System.InvalidOperationException("Select only one detail family as the source.");
      if (selected.Count == 1)
        return selected[0];
      var result = ui.Selection.PickObject(ObjectType.Element, filter, "Pick the detail family to copy");
      return ui.Document.GetElement(result.ElementId) as FamilyInstance;
    }

    /// <summary>
    /// One closed loop measured in the view plane. Area, Width and Height are in internal feet,
    /// Center is a model point, and Points keeps the unprojected loop for later tracing.
    /// </summary>
    private sealed class Outline {
      internal double Area;
      internal XYZ Center;
      internal bool Curved;
      internal double Width;
      internal double Height;
      internal bool Convex;
      internal IList<XYZ> Points;
    }

    /// <summary>
    /// An open polyline of tessellated model points. Start and End assume at least one point, which
    /// CollectSegments guarantees by keeping only lists of two or more.
    /// </summary>
    private sealed class Segment {
      internal List<XYZ> Points;
      internal bool Curved;
      internal XYZ Start { get { return Points[0]; } }
      internal XYZ End { get { return Points[Points.Count - 1]; } }
    }

    /// <summary>
    /// Projects the loop onto the view's right/up axes relative to its first point. It then applies
    /// the shoelace sums for area and centroid and tracks the turn direction for convexity. For the
    /// unit square (0,0),(1,0),(1,1),(0,1), twiceArea is 2 and cx = cy = 3, which gives a centre of
    /// (3/(3·2), 3/(3·2)) = (0.5, 0.5). Returns null for fewer than three points or a zero area.
    /// </summary>
    private static Outline ReadPoints(IList<XYZ> points, bool curved, XYZ right, XYZ up) {
      if (points.Count < 3)
        return null;
      right = right.Normalize();
      up = up.Normalize();
      var origin = points[0];
      double twiceArea = 0;
      double cx = 0;
      double cy = 0;
      double minX = double.MaxValue;
      double maxX = double.MinValue;
      double minY = double.MaxValue;
      double maxY = double.MinValue;
      // turn is 0 until the first real bend, then ±1 for a consistent direction, and 2 once both
      // directions have been seen.
      int turn = 0;
      for (int index = 0; index < points.Count; index++) {
        var localA = points[index].Subtract(origin);
        var localB = points[(index + 1) % points.Count].Subtract(origin);
        double ax = localA.DotProduct(right);
        double ay = localA.DotProduct(up);
        double bx = localB.DotProduct(right);
        double by = localB.DotProduct(up);
        double cross = ax * by - bx * ay;
        twiceArea += cross;
        cx += (ax + bx) * cross;
        cy += (ay + by) * cross;
        minX = Math.Min(minX, ax); maxX = Math.Max(maxX, ax);
        minY = Math.Min(minY, ay); maxY = Math.Max(maxY, ay);
        var localC = points[(index + 2) % points.Count].Subtract(origin);
        // The signed turn at vertex B between edges AB and BC. Near-collinear triples below 1e-8
        // are ignored so tessellation noise cannot mark a shape concave.
        var cross2 = (bx - ax) * (localC.DotProduct(up) - by) - (by - ay) * (localC.DotProduct(right) - bx);
        if (Math.Abs(cross2) > 1e-8) {
          int sign = Math.Sign(cross2);
          if (turn != 0 && turn != sign) turn = 2; else if (turn == 0) turn = sign;
        }
      }
      if (Math.Abs(twiceArea) < 1e-8)
        return null;
      // Dividing by 3·twiceArea keeps the sign, so the centre is correct for clockwise and
      // counter-clockwise loops alike. The centre lies in the plane through the first point
      // parallel to the view.
      var center = origin.Add(right.Multiply(cx / (3 * twiceArea))).Add(up.Multiply(cy / (3 * twiceArea)));
      return new Outline { Area = Math.Abs(twiceArea) / 2, Center = center, Curved = curved, Width = maxX - minX, Height = maxY - minY, Convex = turn != 2, Points = points.ToList() };
    }

    /// <summary>
    /// Chains the tessellated edges of one face loop into world points, dropping consecutive points
    /// within 0.5 mm. Any arc or ellipse edge marks the loop as curved.
    /// </summary>
    private static Outline ReadOutline(EdgeArray edges, Face face, Transform transform, XYZ right, XYZ up) {
      var points = new List<XYZ>();
      bool curved = false;
      foreach (Edge edge in edges) {
        var curve = edge.AsCurveFollowingFace(face);
        if (curve is Arc || curve is Ellipse)
          curved = true;
        foreach (var point in curve.Tessellate().Select(transform.OfPoint))
          if (points.Count == 0 || !Near(points[points.Count - 1], point))
            points.Add(point);
      }
      // A loop ends where it began, so the repeated first point is removed before the loop is
      // measured.
      if (points.Count > 1 && Near(points[points.Count - 1], points[0]))
        points.RemoveAt(points.Count - 1);
      return ReadPoints(points, curved, right, up);
    }

    /// <summary>
    /// Walks free curves and polylines, and descends into nested instances with the composed
    /// transform so that every point ends up in host-model coordinates.
    /// </summary>
    private static void CollectSegments(GeometryElement geometry, Transform transform, List<Segment> segments) {
      if (geometry == null)
        return;
      foreach (var item in geometry) {
        var curve = item as Curve;
        if (curve != null) {
          var points = curve.Tessellate().Select(transform.OfPoint).ToList();
          if (points.Count >= 2)
            segments.Add(new Segment { Points = points, Curved = curve is Arc || curve is Ellipse });
        }
        var line = item as PolyLine;
        if (line != null) {
          // A polyline has no arc type, so one with eight or more points is treated as curved.
          var points = line.GetCoordinates().Select(transform.OfPoint).ToList();
          if (points.Count >= 2)
            segments.Add(new Segment { Points = points, Curved = points.Count >= 8 });
        }
        var instance = item as GeometryInstance;
        if (instance != null)
          CollectSegments(instance.GetSymbolGeometry(), transform.Multiply(instance.Transform), segments);
      }
    }

    /// <summary>
    /// Revit lengths are in feet, so 0.5 / 304.8 is half a millimetre.
    /// </summary>
    private static bool Near(XYZ a, XYZ b) { return a.DistanceTo(b) <= 0.5 / 304.8; }

    private static System.Collections.Generic.IEnumerable<Outline> DirectOutlines(GeometryElement geometry, Transform transform, View view) {
      var segments = new List<Segment>();
      CollectSegments(geometry, transform, segments);
      return ClosedSegmentOutlines(segments, view.RightDirection, view.UpDirection);
    }

    /// <summary>
    /// Lazily joins segments end to end, beginning only at curved ones, and yields each chain that
    /// closes on itself. Because of the yield, the size check throws when enumeration starts, not
    /// when the method is called.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Outline> ClosedSegmentOutlines(IList<Segment> segments, XYZ right, XYZ up) {
      if (segments.Count > 10000)
        throw new System.InvalidOperationException("The selected linked element has too many curves to analyze safely.");
      var used = new HashSet<int>();
      for (int first = 0; first < segments.Count; first++) {
        // Segments already consumed by a closed chain are skipped. Chains may only begin at a
        // curved segment.
        if (used.Contains(first) || !segments[first].Curved)
          continue;
        var component = new HashSet<int> { first };
        var ordered = new List<XYZ>(segments[first].Points);
        var start = ordered[0];
        var end = ordered[ordered.Count - 1];
        // A segment that is already closed, such as a tessellated circle, skips the loop. The
        // count bound stops the walk once every segment has joined.
        while (!Near(end, start) && component.Count < segments.Count) {
          var matches = new List<Tuple<int, bool>>();
          for (int index = 0; index < segments.Count; index++) {
            if (component.Contains(index) || used.Contains(index))
              continue;
            if (Near(end, segments[index].Start)) matches.Add(Tuple.Create(index, false));
            else if (Near(end, segments[index].End)) matches.Add(Tuple.Create(index, true));
          }
          // Extension stops on a dead end or on a branch, where two or more segments touch the
          // current end, because the next step would be ambiguous.
          if (matches.Count != 1)
            break;
          int match = matches[0].Item1;
          var points = new List<XYZ>(segments[match].Points);
          // A segment matched by its End is reversed so its points continue the chain. Skip(1)
          // then drops the shared joint point.
          if (matches[0].Item2)
            points.Reverse();
          ordered.AddRange(points.Skip(1));
          component.Add(match);
          end = ordered[ordered.Count - 1];
        }
        // Open chains leave their segments unmarked, so a later curved start can still claim them.
        if (!Near(end, start))
          continue;
        foreach (int item in component)
          used.Add(item);
        var outline = ReadPoints(ordered, true, right, up);
        if (outline != null)
          yield return outline;
      }
    }

    /// <summary>
    /// A small opening is a curved, convex loop whose width and height are each between 2 mm and
    /// 250 mm in the view plane.
    /// </summary>
    private static bool IsSmallOpening(Outline outline) {
      return outline != null && outline.Curved && outline.Convex &&
        outline.Width >= 2 / 304.8 &&
        outline.Height >= 2 / 304.8 &&
        outline.Width <= 250 / 304.8 &&
        outline.Height <= 250 / 304.8;
    }

    private static System.Collections.Generic.IEnumerable<Outline> FaceCandidates(IList<Outline> outlines) {
      // With several loops on one face, the largest by area is taken as the outer boundary and
      // excluded. A face with a single loop keeps it as a candidate.
      var outer = outlines.Count > 1 ? outlines.OrderByDescending(item => item.Area).First() : null;
      return outlines.Where(item => !ReferenceEquals(item, outer) && IsSmallOpening(item));
    }

    /// <summary>
    /// counts slots: 0 solids, 1 planar faces, 2 face loops, 3 curved edges, 4 free curves, 5
    /// polylines, 6 nested instances. Nested geometry is added into the same totals.
    /// </summary>
    private static void CountGeometry(GeometryElement geometry, int[] counts) {
      if (geometry == null)
        return;
      foreach (var item in geometry) {
        var solid = item as Solid;
        if (solid != null) {
          counts[0]++;
          foreach (Face candidate in solid.Faces) {
            var face = candidate as PlanarFace;
            if (face == null) continue;
            counts[1]++;
            foreach (EdgeArray edges in face.EdgeLoops) {
              counts[2]++;
              foreach (Edge edge in edges)
                if (edge.AsCurve() is Arc || edge.AsCurve() is Ellipse) counts[3]++;
            }
          }
        }
        if (item is Curve) counts[4]++;
        if (item is PolyLine) counts[5]++;
        var instance = item as GeometryInstance;
        if (instance != null) {
          counts[6]++;
          CountGeometry(instance.GetSymbolGeometry(), counts);
        }
      }
    }

    private static string GeometrySummary(GeometryElement geometry) {
      var counts = new int[7];
      CountGeometry(geometry, counts);
      return "Solids " + counts[0] + ", planar faces " + counts[1] + ", face loops " + counts[2] + ", curved edges " + counts[3] + ", curves " + counts[4] + ", polylines " + counts[5] + ", instances " + counts[6] + ".";
    }

    /// <summary>
    /// With no active crop, or no crop box, every point passes. Otherwise the point is tested in
    /// crop-box coordinates on X and Y only, with a 1 mm margin, and depth is ignored.
    /// </summary>
    private static bool InCrop(View view, XYZ point) {
      if (!view.CropBoxActive)
        return true;
      var box = view.CropBox;
      if (box == null)
        return true;
      var local = box.Transform.Inverse.OfPoint(point);
      return local.X >= box.Min.X - 1 / 304.8 && local.X <= box.Max.X + 1 / 304.8 &&
        local.Y >= box.Min.Y - 1 / 304.8 && local.Y <= box.Max.Y + 1 / 304.8;
    }

    /// <summary>
    /// Builds placement targets from linked references only. Each link/element pair is read once,
    /// and any unloaded link or missing element or geometry throws. Face loops are tried first, and
    /// closed free curves only when no face produced a shape.
    /// </summary>
    private static List<PlacementTarget> ReadTargets(UIDocument ui, View view, IEnumerable<Reference> references) {
      var targets = new List<PlacementTarget>();
      var keys = new HashSet<string>(StringComparer.Ordinal);
      foreach (var reference in references) {
        if (reference == null || reference.LinkedElementId.Equals(ElementId.InvalidElementId)) continue;
        var host = ui.Document.GetElement(reference.ElementId) as RevitLinkInstance;
        if (host == null || host.GetLinkDocument() == null)
          throw new System.InvalidOperationException("A selected link is unloaded or unavailable.");
        // The key joins the link instance id with the linked element id, so the same element seen
        // through two link instances is read twice.
        string key = host.Id + ":" + reference.LinkedElementId;
        if (!keys.Add(key)) continue;
        var linked = host.GetLinkDocument().GetElement(reference.LinkedElementId);
        if (linked == null)
          throw new System.InvalidOperationException("A selected linked element is unavailable: " + key);
        var options = new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false };
        var geometry = linked.get_Geometry(options);
        if (geometry == null)
          throw new System.InvalidOperationException("No geometry in selected linked element: " + key);
        int shapes = 0;
        // GetTotalTransform maps link coordinates into the host, and SolidTransforms composes any
        // nested instance transforms on top.
        foreach (var pair in SolidTransforms(geometry, host.GetTotalTransform())) {
          foreach (Face faceItem in pair.Item1.Faces) {
            var face = faceItem as PlanarFace;
            if (face == null) continue;
            var worldNormal = pair.Item2.OfVector(face.FaceNormal).Normalize();
            // Keeps faces whose normal is within about 37° of the view direction, facing toward or
            // away from it, since |cos| must be at least 0.8.
            if (Math.Abs(worldNormal.DotProduct(view.ViewDirection.Normalize())) < 0.8) continue;
            var candidates = new List<Outline>();
            foreach (EdgeArray loop in face.EdgeLoops) {
              var candidate = ReadOutline(loop, faceItem, pair.Item2, view.RightDirection, view.UpDirection);
              if (candidate != null && candidate.Area > 1e-8)
                candidates.Add(candidate);
            }
            foreach (var candidate in FaceCandidates(candidates)) {
              if (!InCrop(view, candidate.Center))
                continue;
              if (double.IsNaN(candidate.Center.X) || double.IsNaN(candidate.Center.Y) || double.IsNaN(candidate.Center.Z))
                continue;
              // shapes counts every accepted opening, even one dropped as a duplicate, so a linked
              // element whose openings all coincide with earlier ones does not throw below.
              shapes++;
              if (!IsAlreadyPlaced(targets.Select(item => item.Center), candidate.Center, view))
                targets.Add(new PlacementTarget { Key = key, Center = candidate.Center, OutlinePoints = candidate.Points });
              // Raises once a 1001st target would be kept, before any model change.
              if (targets.Count > 1000)
                throw new System.InvalidOperationException("Too many openings detected; nothing changed.");
            }
          }
        }
        // Fallback for elements drawn with free curves or polylines instead of planar solid faces.
        if (shapes == 0)
          foreach (Outline candidate in DirectOutlines(geometry, host.GetTotalTransform(), view))
            if (IsSmallOpening(candidate) && InCrop(view, candidate.Center)) {
              shapes++;
              if (!IsAlreadyPlaced(targets.Select(item => item.Center), candidate.Center, view))
                targets.Add(new PlacementTarget { Key = key, Center = candidate.Center, OutlinePoints = candidate.Points });
              if (targets.Count > 1000)
                throw new System.InvalidOperationException("Too many openings detected; nothing changed.");
            }
        // GeometrySummary is appended so the message shows what geometry the element did contain.
        if (shapes == 0)
          throw new System.InvalidOperationException("No separate curved openings or closed curve outlines found in selected linked element " + key + ". Nothing changed. " + GeometrySummary(geometry));
      }
      return targets;
    }

    /// <summary>
    /// Yields only solids with faces and volume above 1e-9, each paired with the transform that
    /// maps it into host coordinates.
    /// </summary>
    private static IEnumerable<Tuple<Solid, Transform>> SolidTransforms(GeometryElement geometry, Transform transform) {
      if (geometry == null)
        yield break;
      foreach (var item in geometry) {
        var solid = item as Solid;
        if (solid != null && solid.Faces.Size > 0 && solid.Volume > 1e-9)
          yield return Tuple.Create(solid, transform);
        var instance = item as GeometryInstance;
        if (instance != null)
          foreach (var nested in SolidTransforms(instance.GetSymbolGeometry(), transform.Multiply(instance.Transform)))
            yield return nested;
      }
    }

    /// <summary>
    /// Drops the component along the view direction. With direction (0,0,1), source (0,0,0) and
    /// target (3,4,5), the result is (3,4,0).
    /// </summary>
    private static XYZ InViewTranslation(View view, XYZ source, XYZ target) {
      var normal = view.ViewDirection.Normalize();
      var raw = target.Subtract(source);
      return raw.Subtract(normal.Multiply(raw.DotProduct(normal)));
    }

    /// <summary>
    /// Two points count as the same placement when they are within 1 mm of each other once depth
    /// along the view direction is ignored.
    /// </summary>
    private static bool IsAlreadyPlaced(IEnumerable<XYZ> locations, XYZ point, View view) {
      return locations.Any(location => InViewTranslation(view, location, point).GetLength() <= 1 / 304.8);
    }

    /// <summary>
    /// Flattens the boundary onto the plane through viewPoint normal to the view and removes points
    /// closer than minimum to the previous kept point.
    /// </summary>
    private static List<XYZ> TracePoints(IList<XYZ> boundary, XYZ viewPoint, XYZ normal, double minimum) {
      var projected = new List<XYZ>();
      foreach (XYZ item in boundary) {
        var relative = item.Subtract(viewPoint);
        var point = viewPoint.Add(relative.Subtract(normal.Multiply(relative.DotProduct(normal))));
        if (projected.Count == 0 || projected[projected.Count - 1].DistanceTo(point) > minimum)
          projected.Add(point);
      }
      // The closing repeat is removed once, and the check below still rejects a loop whose new
      // last point lies within minimum of the first.
      if (projected.Count > 1 && projected[projected.Count - 1].DistanceTo(projected[0]) <= minimum)
        projected.RemoveAt(projected.Count - 1);
      if (projected.Count < 3 || projected[projected.Count - 1].DistanceTo(projected[0]) <= minimum)
        throw new System.InvalidOperationException("A selected closed shape is too small to trace accurately.");
      return projected;
    }

    /// <summary>
    /// Draws one detail line per edge, including the closing edge, and rebuilds the loop from the
    /// endpoints Revit actually stored. It returns the centroid of that traced loop.
    /// </summary>
    private static XYZ TraceCenter(Document document, View view, XYZ viewPoint, IList<XYZ> boundary, IList<ElementId> traceIds) {
      // Lines shorter than Revit's short-curve tolerance cannot be created, so points are spaced
      // at least 10% beyond it, and never closer than 0.25 mm.
      double minimum = Math.Max(document.Application.ShortCurveTolerance * 1.1, 0.25 / 304.8);
      var cleaned = TracePoints(boundary, viewPoint, view.ViewDirection.Normalize(), minimum);
      // traceIds gathers lines from every call, so this caps the total across all outlines at
      // 5000.
      if (traceIds.Count + cleaned.Count > 5000)
        throw new System.InvalidOperationException("Too many temporary detail lines would be needed; nothing changed.");
      var created = new List<XYZ>();
      for (int index = 0; index < cleaned.Count; index++) {
        XYZ first = cleaned[index];
        XYZ second = cleaned[(index + 1) % cleaned.Count];
        DetailCurve trace = document.Create.NewDetailCurve(view, Line.CreateBound(first, second));
        if (trace == null)
          throw new System.InvalidOperationException("Revit could not trace a selected outline.");
        // The id is recorded before the endpoint check so that a failing line is still tracked
        // with the rest.
        traceIds.Add(trace.Id);
        XYZ start = trace.GeometryCurve.GetEndPoint(0);
        XYZ end = trace.GeometryCurve.GetEndPoint(1);
        if (Math.Min(start.DistanceTo(first), end.DistanceTo(first)) > 1 / 304.8 ||
          Math.Min(start.DistanceTo(second), end.DistanceTo(second)) > 1 / 304.8)
          throw new System.InvalidOperationException("A temporary detail line did not follow the selected shape.");
        // The stored line may run in either direction, so the endpoint nearer the intended vertex
        // is taken.
        created.Add(start.DistanceTo(first) <= end.DistanceTo(first) ? start : end);
      }
      Outline outline = ReadPoints(created, true, view.RightDirection, view.UpDirection);
      if (outline == null || !outline.Convex)
        throw new System.InvalidOperationException("A traced outline is not a valid closed shape.");
      return outline.Center;
    }

    /// <summary>
    /// Takes an untyped argument and returns quietly unless it is a UIApplication with an active
    /// document. Failures are reported to the user, and a user cancel ends silently.
    /// </summary>
    public static void Execute(object application) {
      var app = application as UIApplication;
      if (app == null || app.ActiveUIDocument == null)
        return;
      var ui = app.ActiveUIDocument;
      var document = ui.Document;
      try {
        var view = ui.ActiveGraphicalView as View;
        // IsModifiable is true while a transaction is open, so the command refuses to run inside
        // one since it starts its own group.
        if (view == null || view is View3D || document.IsReadOnly || document.IsModifiable)
          throw new System.InvalidOperationException("Open an editable 2D view before placing detail families.");
        var references = CurrentReferences(ui);
        var source = SelectedSource(ui, view, references) as FamilyInstance;
        if (source == null)
          throw new System.InvalidOperationException("The detail family could not be read.");
        // Linked references already in the selection are used as targets. Without any, the user
        // picks them.
        var reusedTargets = references.Where(reference => !reference.LinkedElementId.Equals(ElementId.InvalidElementId)).ToList();
        if (reusedTargets.Count == 0)
          reusedTargets = ui.Selection.PickObjects(ObjectType.LinkedElement, new LinkedTargetFilter(), "Pick linked targets; use Ctrl to add, then Finish").ToList();
        var targets = ReadTargets(ui, view, reusedTargets);
        if (targets.Count == 0)
          throw new System.InvalidOperationException("No linked targets were selected. Nothing changed.");
        XYZ sourcePoint = ((LocationPoint)source.Location).Point;
        // Centres of same-type instances visible in this view, so repeated runs skip openings that
        // already carry the family.
        var existing = new FilteredElementCollector(document, view.Id).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
          .Where(item => item.Symbol.Id.Equals(source.Symbol.Id) && item.Location is LocationPoint)
          .Select(item => ((LocationPoint)item.Location).Point).ToList();
        var planned = new List<PlacementTarget>();
        foreach (var target in targets) {
          // Only the in-view offset is applied, so each destination stays at the source's depth
          // along the view direction.
          XYZ destination = sourcePoint.Add(InViewTranslation(view, sourcePoint, target.Center));
          if (!IsAlreadyPlaced(existing, destination, view) && !IsAlreadyPlaced(planned.Select(item => item.Center), destination, view))
            planned.Add(new PlacementTarget { Key = target.Key, Center = destination, OutlinePoints = target.OutlinePoints });
        }
        if (planned.Count == 0)
          throw new System.InvalidOperationException("Every selected center already has this detail family. Nothing changed.");
        // The inner transaction is committed so the user can see the result. The group keeps or
        // discards it after confirmation.
        using (var outer = new TransactionGroup(document, "ZENTANOR - Link Center Stamp")) {
          if (outer.Start() != TransactionStatus.Started)
            throw new System.InvalidOperationException("Could not start placement.");
          try {
            using (var txn = new Transaction(document, "Trace shapes and place detail families")) {
              if (txn.Start() != TransactionStatus.Started)
                throw new System.InvalidOperationException("Could not start placement transaction.");
              var copies = new List<KeyValuePair<ElementId, XYZ>>();
              var traceIds = new List<ElementId>();
              var traces = new List<XYZ>();
              foreach (var item in planned) {
                XYZ trace = TraceCenter(document, view, sourcePoint, item.OutlinePoints, traceIds);
                // A traced centre more than 1 mm from the centre measured from the linked geometry
                // aborts the whole run.
                if (InViewTranslation(view, trace, item.Center).GetLength() > 1 / 304.8)
                  throw new System.InvalidOperationException("The traced shape center differs from the linked outline.");
                traces.Add(trace);
              }
              // Regenerates after all traces exist and before any copying.
              document.Regenerate();
              foreach (XYZ trace in traces) {
                // Each copy is moved by the in-view offset from the source to the traced centre.
                ICollection<ElementId> copiedIds = ElementTransformUtils.CopyElement(document, source.Id, InViewTranslation(view, sourcePoint, trace));
                if (copiedIds == null || copiedIds.Count == 0)
                  throw new System.InvalidOperationException("Revit did not copy a detail family.");
                ICollection<ElementId> addedIds = copiedIds;
                var copiedInstances = addedIds.Select(id => document.GetElement(id)).OfType<FamilyInstance>();
                // A copy can return several ids. The instance sharing the source's type is the one
                // tracked.
                var copied = copiedInstances.FirstOrDefault(item => item.Symbol.Id.Equals(source.Symbol.Id));
                if (copied == null)
                  throw new System.InvalidOperationException("Revit did not return the copied detail family.");
                copies.Add(new KeyValuePair<ElementId, XYZ>(copied.Id, trace));
              }
              // The temporary lines only served to measure centres, so they are removed before
              // committing and their removal is checked.
              document.Delete(traceIds);
              var remainingTraces = traceIds;
              if (remainingTraces.Any(id => document.GetElement(id) != null))
                throw new System.InvalidOperationException("Temporary detail lines were not fully removed.");
              // Locations are read after a regenerate and must match the traced centres within 1
              // mm.
              document.Regenerate();
              foreach (var item in copies) {
                var copied = document.GetElement(item.Key) as FamilyInstance;
                if (copied == null || !(copied.Location is LocationPoint) || InViewTranslation(view, ((LocationPoint)copied.Location).Point, item.Value).GetLength() > 1 / 304.8)
                  throw new System.InvalidOperationException("Revit placed a detail family away from its selected center.");
              }
              if (txn.Commit() != TransactionStatus.Committed)
                throw new System.InvalidOperationException("Revit did not commit the placement preview.");
            }
            ui.RefreshActiveView();
            // planned.Count is reported because every planned item was copied by this point.
            bool keep = ZalnetraUi.Confirm(null, "Link Center Stamp", "Review placements", planned.Count + " placed at individual curved openings. Keep these copies?", "Apply");
            if (keep) {
              // Assimilate merges the committed transaction into a single undo step. Otherwise the
              // group is rolled back.
              if (outer.Assimilate() != TransactionStatus.Committed)
                throw new System.InvalidOperationException("Revit did not save the placements.");
            } else outer.RollBack();
          } finally {
            // Rolls the group back if an exception left it started, so a failed run leaves no
            // copies or trace lines behind.
            if (outer.GetStatus() == TransactionStatus.Started)
              outer.RollBack();
          }
        }
        ui.RefreshActiveView();
      } catch (Autodesk.Revit.Exceptions.OperationCanceledException) {
      } catch (Exception exception) {
        ZalnetraUi.ShowReport(null, "Link Center Stamp", "Nothing placed", exception.Message);
      }
    }
  }
}
