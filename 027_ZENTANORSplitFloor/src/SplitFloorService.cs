/*
 * Splits one Revit floor into several floors along a sketch curve, all inside one transaction
 * group that becomes a single Undo step. Split first collects the ids that may be deleted along
 * with the source: its sketch, its hosted openings and their sketch parts. It then snapshots the
 * type, level, offset, area, volume and selected parameters, reads an exact top footprint and asks
 * SplitFloorProfiles for regions. Next it deletes the source, creates one floor per region and
 * reapplies the snapshot. Finally it checks that total area and volume, each region's shape and
 * every other dependent element survived. Any exception rolls the whole group back and is rethrown
 * through SplitFloorFailures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZENTANOR.SplitFloor {
  internal static class SplitFloorService {
    public static FloorSplitOutcome Split(Document document, Floor source, Curve cutter) {
      // Cross-document elements are rejected because every later lookup and transaction runs
      // against document.
      if (document == null || source == null || cutter == null || !source.Document.Equals(document))
        throw new InvalidOperationException("Select a floor and a native sketch curve in the active project.");
      if (document.IsReadOnly || document.IsFamilyDocument)
        throw new InvalidOperationException("The active project is not editable.");
      // Grouped floors are rejected before any transaction starts, so nothing has to be undone.
      if (source.GroupId != ElementId.InvalidElementId)
        throw new InvalidOperationException("The floor belongs to a group. Revit cannot replace its sketch or membership outside the group's edit context.");

      // failures collects diagnostic lines such as the region count and created ids, and every
      // sub-transaction below is started and committed through it.
      var failures = new SplitFloorFailures(document, source);
      var sketch = FindSketch(document, source);
      // Taken before anything changes, because the source no longer exists once the first inner
      // transaction commits.
      var snapshot = new FloorSnapshot(source);
      // Openings are found by host id across the whole document.
      var openings = new FilteredElementCollector(document).OfClass(typeof(Opening)).Cast<Opening>()
        .Where(o => o.Host != null && o.Host.Id == source.Id).ToList();
      // owned is the set of ids allowed to disappear with the source: the floor's sketch, plane
      // and curves, plus each opening and its sketch elements.
      var owned = OwnedSketch(document, sketch);
      foreach (Opening opening in openings) {
        owned.Add(opening.Id);
        foreach (ElementId id in opening.GetDependentElements(null)) {
          var element = document.GetElement(id);
          if (element is Sketch) owned.UnionWith(OwnedSketch(document, (Sketch)element));
          if (element is Sketch || element is CurveElement || element is SketchPlane) owned.Add(id);
        }
      }
      // Every other dependent, such as hosted content, must still resolve after the split, or the
      // whole split is undone.
      var dependents = source.GetDependentElements(null).Where(id => !owned.Contains(id) && id != source.Id).ToList();
      var footprint = ReadFootprint(source);
      // The footprint is the merged top-face outline, and the application's short-curve tolerance
      // is passed along to the profile code.
      var regions = SplitFloorProfiles.Split(footprint, cutter, document.Application.ShortCurveTolerance);
      failures.Add("Regions: " + regions.Count + " | Source area: " + snapshot.Area + " | Volume: " + snapshot.Volume);

      // The inner transactions each commit, so later steps see regenerated results, and Assimilate
      // later merges them into one Undo entry.
      using (var outer = new TransactionGroup(document, "ZENTANOR | Split Floor")) {
        if (outer.Start() != TransactionStatus.Started) throw new InvalidOperationException("Revit could not start the floor split.");
        try {
          var floors = new List<Floor>();
          // The floor's own id is included so DeleteOwned accepts it in Revit's list of deleted
          // ids.
          owned.Add(source.Id);
          using (var t = failures.Start(document, "Remove legacy source floor")) {
            // The pin state is not lost, because the snapshot restores it on each new floor.
            if (source.Pinned) source.Pinned = false;
            DeleteOwned(document, source.Id, owned);
            failures.Commit(t);
          }
          // Floors are added in region order, and ValidateResult relies on that order to pair
          // floors[i] with regions[i].
          foreach (NativeFloorRegion region in regions)
            floors.Add(CreateRegion(document, region, snapshot, failures));

          using (var t = failures.Start(document, "Validate geometry and retained properties")) {
            for (int i = 0; i < floors.Count; i += 1) {
              // This runs a second time after all floors exist; Apply skips values that already
              // match.
              snapshot.Apply(document, floors[i]);
              floors[i].Pinned = snapshot.Pinned;
            }
            // Regeneration ensures that area, volume and geometry reflect the final parameter
            // values before they are compared.
            document.Regenerate();
            ValidateResult(document, floors, regions, snapshot);
            // A dependent that no longer resolves means replacing the source removed protected
            // content, so the split throws and rolls back.
            foreach (ElementId id in dependents) if (document.GetElement(id) == null) throw new InvalidOperationException("A protected dependent element was removed: " + SplitFloorFailures.Id(id));
            failures.Commit(t);
          }

          if (outer.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("Revit could not combine the split into one Undo operation.");
          return new FloorSplitOutcome { FloorCount = floors.Count, IncorporatedOpenings = openings.Count, KeptOriginal = false };
        } catch (Exception exception) {
          // Only a group still in the Started state is rolled back; otherwise its current status
          // is reported as it is.
          var status = outer.GetStatus();
          if (status == TransactionStatus.Started) {
            try { status = outer.RollBack(); }
            catch (Exception rollbackFailure) { failures.Add("Rollback exception: " + rollbackFailure); throw failures.Exception(exception, outer.GetStatus()); }
          }
          throw failures.Exception(exception, status);
        }
      }
    }

    /// <summary>
    /// Builds one floor in up to two committed transactions: the floor from the region's first
    /// loop, then one opening per remaining loop. For example, loops [outer, hole1, hole2] yield
    /// one floor with two openings.
    /// </summary>
    private static Floor CreateRegion(Document document, NativeFloorRegion region, FloorSnapshot snapshot, SplitFloorFailures failures) {
      Floor floor;
      using (var t = failures.Start(document, "Create floor region")) {
        // Only the first loop becomes the boundary; it passes through AtElevation with the
        // snapshot elevation (level elevation plus offset).
        floor = document.Create.NewFloor(ToArray(SplitFloorProfiles.AtElevation(region.Loops.Take(1), snapshot.Elevation)[0]),
          (FloorType)document.GetElement(snapshot.TypeId), (Level)document.GetElement(snapshot.LevelId), snapshot.Structural);
        // The snapshot is applied and the model regenerated before commit, so the created floor
        // already carries the source's values.
        snapshot.Apply(document, floor);
        document.Regenerate();
        failures.Add("Created floor: " + SplitFloorFailures.Id(floor.Id));
        failures.Commit(t);
      }

      if (region.Loops.Count > 1) {
        using (var t = failures.Start(document, "Create legacy region openings")) {
          foreach (CurveLoop loop in SplitFloorProfiles.AtElevation(region.Loops.Skip(1), snapshot.Elevation))
            document.Create.NewOpening(floor, ToArray(loop), true);
          failures.Commit(t);
        }
      }
      return floor;
    }

    /// <summary>
    /// Copies the loop's curves, in order, into the CurveArray form that NewFloor and NewOpening
    /// take.
    /// </summary>
    private static CurveArray ToArray(CurveLoop loop) {
      var array = new CurveArray();
      foreach (Curve curve in loop) array.Append(curve);
      return array;
    }

    /// <summary>
    /// Returns the first dependent Sketch, or null when there is none; OwnedSketch then contributes
    /// an empty set.
    /// </summary>
    private static Sketch FindSketch(Document document, Floor floor) {
      return floor.GetDependentElements(new ElementClassFilter(typeof(Sketch))).Select(id => document.GetElement(id) as Sketch).FirstOrDefault(s => s != null);
    }

    /// <summary>
    /// Includes the sketch, its plane and only those dependents that are CurveElements; any other
    /// dependent stays protected.
    /// </summary>
    private static HashSet<ElementId> OwnedSketch(Document document, Sketch sketch) {
      var result = new HashSet<ElementId>();
      if (sketch == null) return result;
      result.Add(sketch.Id);
      result.Add(sketch.SketchPlane.Id);
      var dependents = sketch.GetDependentElements(null);
      foreach (ElementId id in dependents) if (document.GetElement(id) is CurveElement) result.Add(id);
      return result;
    }

    /// <summary>
    /// Revit returns every id removed by the deletion, including cascaded ones. Any id outside
    /// allowed throws, and because this runs inside the group, the deletion is rolled back. For
    /// example, if allowed holds {floor, sketch, plane, curves} and a hosted element is also
    /// deleted, the message names that element.
    /// </summary>
    private static void DeleteOwned(Document document, ElementId id, ISet<ElementId> allowed) {
      var deleted = document.Delete(id);
      var unexpected = deleted.Where(value => !allowed.Contains(value)).ToList();
      if (unexpected.Count > 0) throw new InvalidOperationException("Revit's required deletion would also remove protected content: "
        + string.Join(", ", unexpected.Select(SplitFloorFailures.Id).ToArray()) + ". The whole split is being rolled back; hosted content has not been removed to bypass a reference failure.");
    }

    /// <summary>
    /// Makes two passes over the top faces. The first requires each face to be planar, facing
    /// straight up and at one shared elevation within 1e-7. The second extrudes each face's
    /// normalized loops, unions the solids and keeps the upward planar faces of the union, so two
    /// touching top faces come back as one merged outline. ValidateResult reuses this on each new
    /// floor.
    /// </summary>
    internal static List<CurveLoop> ReadFootprint(Floor floor) {
      var boundaries = new List<CurveLoop>();
      double? elevation = null;
      foreach (Reference reference in HostObjectUtils.GetTopFaces(floor)) {
        var face = floor.GetGeometryObjectFromReference(reference) as PlanarFace;
        if (face == null || face.FaceNormal.Z < 1.0 - 1e-8) throw new InvalidOperationException("The source has a sloped or non-planar top surface. This profile operation cannot preserve its slope/shape vertices; the source has not been flattened or changed.");
        if (elevation.HasValue && Math.Abs(elevation.Value - face.Origin.Z) > 1e-7) throw new InvalidOperationException("The source has top faces at different elevations. A single horizontal sketch would lose that geometry; no split was applied.");
        elevation = face.Origin.Z;
        boundaries.AddRange(face.GetEdgesAsCurveLoops());
      }
      // boundaries serves only this emptiness check; passing it guarantees parts below holds at
      // least one solid.
      if (boundaries.Count == 0) throw new InvalidOperationException("Revit did not return the floor's physical top-face boundaries.");

      var parts = new List<Solid>();
      foreach (Reference r in HostObjectUtils.GetTopFaces(floor)) {
        // The direct cast relies on the first pass having already thrown on non-planar faces.
        var face = (PlanarFace)floor.GetGeometryObjectFromReference(r);
        parts.Add(SplitFloorProfiles.Extrude(SplitFloorProfiles.Normalize(face.GetEdgesAsCurveLoops())));
      }
      Solid footprint = parts[0];
      for (int i = 1; i < parts.Count; i += 1) footprint = BooleanOperationsUtils.ExecuteBooleanOperation(footprint, parts[i], BooleanOperationsType.Union);
      var exact = new List<CurveLoop>();
      foreach (Face face in footprint.Faces) {
        var planar = face as PlanarFace;
        // Only upward faces of the union count, so its bottom and side faces contribute no loops.
        if (planar != null && planar.FaceNormal.Z > 1.0 - 1e-8)
          exact.AddRange(planar.GetEdgesAsCurveLoops());
      }
      return SplitFloorProfiles.Normalize(exact);
    }

    /// <summary>
    /// Totals are compared with a relative tolerance of 1e-7, with a floor of 1e-6; for a source
    /// area of 500 the allowed difference is 5e-5. Each floor is then checked against the snapshot,
    /// and its re-read footprint is extruded and differenced both ways against its region's prism.
    /// </summary>
    private static void ValidateResult(Document document, IList<Floor> floors, IList<NativeFloorRegion> regions, FloorSnapshot snapshot) {
      double area = floors.Sum(f => Read(f, (BuiltInParameter)(-1012805)));
      double volume = floors.Sum(f => Read(f, (BuiltInParameter)(-1012806)));
      if (Math.Abs(area - snapshot.Area) > Math.Max(1e-6, snapshot.Area * 1e-7) || Math.Abs(volume - snapshot.Volume) > Math.Max(1e-6, snapshot.Volume * 1e-7))
        throw new InvalidOperationException("Revit's resulting floor area or volume differs from the original. The split was not kept.");
      for (int i = 0; i < floors.Count; i += 1) {
        Floor floor = floors[i];
        snapshot.Validate(floor);
        Solid actual = SplitFloorProfiles.Extrude(ReadFootprint(floor));
        // The tolerance scales with the region's Area; an area of 200 gives 2e-5 for each leftover
        // volume.
        double tolerance = Math.Max(1e-6, regions[i].Area * 1e-7);
        Solid missing = BooleanOperationsUtils.ExecuteBooleanOperation(regions[i].Prism, actual, BooleanOperationsType.Difference);
        Solid added = BooleanOperationsUtils.ExecuteBooleanOperation(actual, regions[i].Prism, BooleanOperationsType.Difference);
        if (missing.Volume > tolerance || added.Volume > tolerance)
          throw new InvalidOperationException("Revit changed a split profile or opening while regenerating the floor.");
      }
    }

    /// <summary>
    /// Throws on a missing or valueless parameter, so required numbers are never silently taken as
    /// zero.
    /// </summary>
    internal static double Read(Element element, BuiltInParameter id) {
      Parameter p = element.get_Parameter(id);
      if (p == null || !p.HasValue) throw new InvalidOperationException("A required floor property is unavailable: " + id);
      return p.AsDouble();
    }

    private sealed class FloorSnapshot {
      public ElementId TypeId;
      public ElementId LevelId;
      public double Offset;
      public double Elevation;
      public double TopElevation;
      public double Area;
      public double Volume;
      public bool Structural;
      public bool Pinned;
      readonly List<ParameterValue> values;
      public FloorSnapshot(Floor source) {
        values = new List<ParameterValue>();
        TypeId = source.GetTypeId();
        LevelId = source.LevelId;
        Pinned = source.Pinned;
        var level = source.Document.GetElement(LevelId) as Level;
        if (level == null) throw new InvalidOperationException("The floor level is unavailable.");
        // Elevation is the level's project elevation plus this value; a level at 10.0 with 0.5
        // gives 10.5.
        Offset = Read(source, (BuiltInParameter)(-1001951));
        Elevation = level.ProjectElevation + Offset;
        // Only the first top face's Z is recorded, and Validate compares every top face of each
        // new floor against it.
        Reference top = HostObjectUtils.GetTopFaces(source).FirstOrDefault();
        var topFace = top == null ? null : source.GetGeometryObjectFromReference(top) as PlanarFace;
        if (topFace == null) throw new InvalidOperationException("The source top surface cannot be preserved by this planar profile operation.");
        TopElevation = topFace.Origin.Z;
        Area = Read(source, (BuiltInParameter)(-1012805));
        Volume = Read(source, (BuiltInParameter)(-1012806));
        Parameter st = source.get_Parameter((BuiltInParameter)(-1001954));
        // Structural is true only when the parameter exists and equals 1.
        Structural = st != null && st.AsInteger() == 1;
        // Parameters without a value on the source are skipped, so they are neither applied nor
        // validated.
        foreach (BuiltInParameter id in new[] {
          (BuiltInParameter)(-1001951), (BuiltInParameter)(-1001954), (BuiltInParameter)(-1001203),
          (BuiltInParameter)(-1010106), (BuiltInParameter)(-1012100), (BuiltInParameter)(-1012101),
          (BuiltInParameter)(-1002053)
        }) {
          Parameter p = source.get_Parameter(id);
          if (p != null && p.HasValue) values.Add(new ParameterValue(id, p));
        }
      }
      public void Apply(Document document, Floor target) {
        foreach (ParameterValue value in values) value.Apply(target);
      }
      /// <summary>
      /// The offset must match within 1e-8 and each top face within 1e-7.
      /// </summary>
      public void Validate(Floor target) {
        if (target.GetTypeId() != TypeId || target.LevelId != LevelId || Math.Abs(Read(target, (BuiltInParameter)(-1001951)) - Offset) > 1e-8)
          throw new InvalidOperationException("The floor type, level or height offset was not preserved.");
        foreach (Reference reference in HostObjectUtils.GetTopFaces(target)) {
          var face = target.GetGeometryObjectFromReference(reference) as PlanarFace;
          if (face == null || Math.Abs(face.Origin.Z - TopElevation) > 1e-7) throw new InvalidOperationException("The physical top elevation changed. The source shape was not preserved.");
        }
        foreach (ParameterValue value in values) value.Validate(target);
      }
    }

    /// <summary>
    /// Stores one parameter's storage type and value at snapshot time; a null string is stored as
    /// "", so null and "" compare equal.
    /// </summary>
    private sealed class ParameterValue {
      readonly BuiltInParameter id;
      readonly StorageType storage;
      readonly object value;
      public ParameterValue(BuiltInParameter id, Parameter parameter) {
        this.id = id;
        storage = parameter.StorageType;
        switch (storage) {
          case StorageType.Double: value = parameter.AsDouble(); break;
          case StorageType.Integer: value = parameter.AsInteger(); break;
          case StorageType.ElementId: value = parameter.AsElementId(); break;
          case StorageType.String: value = parameter.AsString() ?? ""; break;
        }
      }
      bool Matches(Parameter p) {
        // A missing parameter or a different storage type never matches.
        if (p == null || p.StorageType != storage) return false;
        switch (storage) {
          case StorageType.Double: return Math.Abs(p.AsDouble() - (double)value) <= 1e-8;
          case StorageType.Integer: return p.AsInteger() == (int)value;
          case StorageType.ElementId: return p.AsElementId() == (ElementId)value;
          case StorageType.String: return (p.AsString() ?? "") == (string)value;
        }
        // Reached only for storage types with no captured value, which are treated as matching.
        return true;
      }
      public void Apply(Element target) {
        Parameter p = target.get_Parameter(id);
        // Matching values are skipped, so read-only parameters that already agree do not throw.
        if (Matches(p)) return;
        if (p == null || p.IsReadOnly) throw new InvalidOperationException("Revit cannot preserve floor property: " + id);
        switch (storage) {
          case StorageType.Double: p.Set((double)value); break;
          case StorageType.Integer: p.Set((int)value); break;
          case StorageType.ElementId: p.Set((ElementId)value); break;
          case StorageType.String: p.Set((string)value); break;
        }
        // The value is re-read after Set, so one that Revit stores differently throws here.
        Validate(target);
      }
      public void Validate(Element target) {
        if (!Matches(target.get_Parameter(id))) throw new InvalidOperationException("Floor property was not preserved: " + id);
      }
    }
  }
}
