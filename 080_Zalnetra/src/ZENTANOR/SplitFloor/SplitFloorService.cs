/*
 * Splits one Revit floor along a sketch curve. The original floor keeps the first resulting
 * region, and a new floor is created for each remaining region. Split checks its inputs and
 * records the source's type, level, offset, area, volume and selected parameters. It reads a
 * merged top-face footprint and passes it with the cutter to SplitFloorProfiles. Inside one
 * transaction group it deletes hosted openings, rewrites the original sketch, creates the other
 * floors, reapplies the recorded values and validates the result before merging everything into
 * one Undo step. Any exception rolls the group back and is rethrown through SplitFloorFailures.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZENTANOR.SplitFloor
{
    /// <summary>
    /// FloorSplitOutcome is the result of a successful split. IncorporatedOpenings counts the
    /// hosted openings deleted during preparation, and KeptOriginal is set to true on every
    /// successful return.
    /// </summary>
    internal sealed class FloorSplitOutcome { public int FloorCount; public int IncorporatedOpenings; public bool KeptOriginal; }

    internal static class SplitFloorService
    {
        /// <summary>
        /// The checks run in order: valid arguments from the same document, then an editable
        /// project document, then an ungrouped floor. Each check throws before anything is
        /// modified.
        /// </summary>
        public static FloorSplitOutcome Split(Document document, Floor source, Curve cutter)
        {
            if (document == null || source == null || cutter == null || !source.Document.Equals(document))
                throw new InvalidOperationException("Select a floor and a native sketch curve in the active project.");
            if (document.IsReadOnly || document.IsFamilyDocument)
                throw new InvalidOperationException("The active project is not editable.");
            if (source.GroupId != ElementId.InvalidElementId)
                throw new InvalidOperationException("The floor belongs to a group. Revit cannot replace its sketch or membership outside the group's edit context.");

            // The failures object starts and commits every transaction, collects diagnostic lines,
            // and builds the final exception if the split fails.
            var failures = new SplitFloorFailures(document, source);
            var sketch = FindSketch(document, source);
            var snapshot = new FloorSnapshot(source);
            // This scans every Opening in the document and keeps those hosted by the source floor.
            var hostedOpenings = new FilteredElementCollector(document).OfClass(typeof(Opening)).Cast<Opening>().Where(o => o.Host != null && o.Host.Id == source.Id).ToList();
            // The owned set lists the only element ids that deletions may remove. It holds the
            // floor's sketch, its plane and its curves, plus each hosted opening with its
            // dependent sketches, curves and sketch planes.
            var owned = OwnedSketch(document, sketch);
            foreach (var opening in hostedOpenings)
            {
                owned.Add(opening.Id);
                foreach (var id in opening.GetDependentElements(null))
                {
                    var dependent = document.GetElement(id);
                    if (dependent is Sketch openingSketch) owned.UnionWith(OwnedSketch(document, openingSketch));
                    if (dependent is Sketch || dependent is CurveElement || dependent is SketchPlane) owned.Add(id);
                }
            }
            // Dependents of the floor that are outside the owned set must still exist after
            // regeneration; each one is checked before the final commit.
            var protectedDependents = source.GetDependentElements(null).Where(id => !owned.Contains(id)).ToList();
            var loops = ReadFootprint(source);
            // Index 0 of the split result is given to the original floor. Every later index
            // becomes a new floor, so the floors list stays aligned with the split list.
            var split = SplitFloorProfiles.Split(loops, cutter, document.Application.ShortCurveTolerance);
            failures.Add("Regions: " + split.Count + " | Source area: " + snapshot.Area + " | Volume: " + snapshot.Volume);
            // A missing sketch is only detected here, after the footprint and split have been
            // computed but before any transaction starts.
            if (sketch == null) throw new InvalidOperationException("Revit did not expose an editable sketch for this floor.");

            // The group lets several committed transactions be assimilated into one Undo entry, or
            // rolled back together when a later step throws.
            var group = new TransactionGroup(document, "ZENTANOR | Split Floor");
            try
            {
                if (group.Start() != TransactionStatus.Started) throw new InvalidOperationException("Revit could not start the floor split.");
                try
                {
                    var floors = new List<Floor>();
                    using (var transaction = failures.Start(document, "Prepare original floor sketch"))
                    {
                        // A pinned floor is unpinned so it can be edited. Its original pinned
                        // state is restored from the snapshot after all floors exist.
                        if (source.Pinned) source.Pinned = false;
                        // Openings are deleted before the sketch is replaced. Any deletion that
                        // cascades beyond the owned set throws and aborts the whole split.
                        foreach (var opening in hostedOpenings) DeleteOwned(document, opening.Id, owned);
                        failures.Commit(transaction);
                    }
                    using (var edit = new SketchEditScope(document, "Retain original largest floor"))
                    {
                        // Editing the floor boundary requires the sketch edit scope to be active
                        // on the floor's sketch.
                        edit.Start(sketch.Id);
                        try
                        {
                        using (var transaction = failures.Start(document, "Replace original floor boundary"))
                        {
                            // The old boundary curves are captured first. The existence check
                            // skips curves that an earlier deletion already removed as a side
                            // effect, and oldSet lets deleting one curve cascade only to other old
                            // curves.
                            var old = sketch.GetAllElements().Where(id => document.GetElement(id) is CurveElement).ToList();
                            var oldSet = new HashSet<ElementId>(old);
                            foreach (var id in old) if (document.GetElement(id) != null) DeleteOwned(document, id, oldSet);
                            // The first region's loops are moved to the Z of the sketch plane
                            // origin before they become model curves on that plane.
                            foreach (var curveLoop in SplitFloorProfiles.AtElevation(split[0].Loops, sketch.SketchPlane.GetPlane().Origin.Z))
                                foreach (Curve curve in curveLoop) document.Create.NewModelCurve(curve, sketch.SketchPlane);
                            failures.Commit(transaction);
                        }
                        failures.Stage = "Commit retained floor sketch";
                        // The scope is committed with failures as the failure handler. Errors it
                        // records are turned into an exception, and the catch cancels a
                        // still-active scope.
                        edit.Commit(failures);
                        if (failures.HasErrors) throw new InvalidOperationException("Revit rejected the retained floor sketch.");
                        }
                        catch { if (edit.IsActive) edit.Cancel(); throw; }
                    }
                    floors.Add(source);
                    for (var i = 1; i < split.Count; i++) floors.Add(CreateRegion(document, split[i], snapshot, failures));
                    using (var transaction = failures.Start(document, "Validate geometry and retained properties"))
                    {
                        // The snapshot parameters and the original pinned state are applied to
                        // every floor, the retained one included. Regenerate then runs so
                        // validation reads the updated geometry.
                        foreach (var floor in floors) { snapshot.Apply(document, floor); floor.Pinned = snapshot.Pinned; }
                        document.Regenerate();
                        ValidateResult(document, floors, split, snapshot);
                        foreach (var id in protectedDependents)
                            if (document.GetElement(id) == null) throw new InvalidOperationException("A protected dependent element was removed: " + SplitFloorFailures.Id(id));
                        failures.Commit(transaction);
                    }
                    // Assimilate only succeeds when all inner transactions were committed; any
                    // other status is reported as a failure.
                    if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("Revit could not combine the split into one Undo operation.");
                    return new FloorSplitOutcome { FloorCount = floors.Count, IncorporatedOpenings = hostedOpenings.Count, KeptOriginal = true };
                }
                catch (Exception original)
                {
                    // Rollback is attempted only while the group is still Started. If rollback
                    // itself throws, that exception is logged and the group's current status is
                    // reported.
                    var status = group.GetStatus();
                    if (status == TransactionStatus.Started)
                    {
                        try { status = group.RollBack(); }
                        catch (Exception rollback) { failures.Add("Rollback exception: " + rollback); throw failures.Exception(original, group.GetStatus()); }
                    }
                    throw failures.Exception(original, status);
                }
            }
            finally { group.Dispose(); }
        }

        private static Floor CreateRegion(Document document, NativeFloorRegion region, FloorSnapshot snapshot, SplitFloorFailures failures)
        {
            // Each region is created in its own transaction from its loops, the source type, level
            // and structural flag, with no slope arrow and zero slope. The recorded parameters are
            // applied and the floor is regenerated before commit.
            Floor created; using (var transaction = failures.Start(document, "Create floor region")) { created = Floor.Create(document, region.Loops, snapshot.TypeId, snapshot.LevelId, snapshot.Structural, null, 0); snapshot.Apply(document, created); document.Regenerate(); failures.Add("Created floor: " + SplitFloorFailures.Id(created.Id)); failures.Commit(transaction); } return created;
        }
        private static CurveArray ToArray(CurveLoop loop) { var a = new CurveArray(); foreach (var c in loop) a.Append(c); return a; }
        private static Sketch FindSketch(Document document, Floor floor) => document.GetElement(floor.SketchId) as Sketch;
        /// <summary>
        /// OwnedSketch returns an empty set when the sketch is null. Otherwise it returns the
        /// sketch, its sketch plane and every CurveElement the sketch contains.
        /// </summary>
        private static HashSet<ElementId> OwnedSketch(Document document, Sketch sketch)
        {
            var ids=new HashSet<ElementId>(); if (sketch==null) return ids;
            ids.Add(sketch.Id); ids.Add(sketch.SketchPlane.Id);
            foreach (var id in sketch.GetAllElements()) if (document.GetElement(id)is CurveElement) ids.Add(id);
            return ids;
        }
        /// <summary>
        /// Document.Delete returns every id removed, cascades included. Any id not in the allowed
        /// set throws, and because this runs inside the group, the whole split is rolled back.
        /// </summary>
        private static void DeleteOwned(Document document, ElementId id, ISet<ElementId> allowed)
        { var deleted=document.Delete(id); var unexpected=deleted.Where(value=>!allowed.Contains(value)).ToList(); if(unexpected.Count>0) throw new InvalidOperationException("Revit's required deletion would also remove protected content: "+string.Join(", ",unexpected.Select(SplitFloorFailures.Id).ToArray())+". The whole split is being rolled back; hosted content has not been removed to bypass a reference failure."); }
        /// <summary>
        /// ReadFootprint makes two passes over the top faces. The first requires each face to be
        /// planar with a normal Z of at least 0.99999999, and all faces to share one elevation
        /// within 1e-7. The second extrudes each face's normalized loops and unions the solids, so
        /// adjacent top faces merge into one upward face. For example, two top faces sharing an
        /// edge end up as one outer loop.
        /// </summary>
        internal static List<CurveLoop> ReadFootprint(Floor floor)
        {
            var profiles = new List<CurveLoop>(); double? level = null;
            foreach (var reference in HostObjectUtils.GetTopFaces(floor))
            {
                var face = floor.GetGeometryObjectFromReference(reference) as PlanarFace; if (face == null || face.FaceNormal.Z < .99999999) throw new InvalidOperationException("The source has a sloped or non-planar top surface. This profile operation cannot preserve its slope/shape vertices; the source has not been flattened or changed.");
                if (level.HasValue && Math.Abs(level.Value - face.Origin.Z) > .0000001) throw new InvalidOperationException("The source has top faces at different elevations. A single horizontal sketch would lose that geometry; no split was applied.");
                level = face.Origin.Z; profiles.AddRange(face.GetEdgesAsCurveLoops());
            }
            // The list collected in the first pass is used only for this emptiness check; the
            // loops that are returned come from the union.
            if (profiles.Count == 0) throw new InvalidOperationException("Revit did not return the floor's physical top-face boundaries.");
            var solids = new List<Solid>();
            foreach (var reference in HostObjectUtils.GetTopFaces(floor)) { var face = (PlanarFace)floor.GetGeometryObjectFromReference(reference); solids.Add(SplitFloorProfiles.Extrude(SplitFloorProfiles.Normalize(face.GetEdgesAsCurveLoops()))); }
            var body = solids[0]; for (var i = 1; i < solids.Count; i++) body = BooleanOperationsUtils.ExecuteBooleanOperation(body, solids[i], BooleanOperationsType.Union);
            var boloops = new List<CurveLoop>();
            // Only upward planar faces of the union give loops, so the bottom and side faces are
            // ignored.
            foreach (Face face in body.Faces) { var p=face as PlanarFace; if (p!=null && p.FaceNormal.Z>.99999999) boloops.AddRange(p.GetEdgesAsCurveLoops()); }
            return SplitFloorProfiles.Normalize(boloops);
        }
        /// <summary>
        /// ValidateResult first compares summed area and volume with the snapshot. The tolerance is
        /// the larger of 1e-6 and 1e-7 of the original, so an area of 1000 allows a difference of
        /// 0.0001.
        /// </summary>
        private static void ValidateResult(Document document, IList<Floor> floors, IList<NativeFloorRegion> regions, FloorSnapshot snapshot)
        {
            var area = floors.Sum(f => Read(f, BuiltInParameter.HOST_AREA_COMPUTED));
            var volume = floors.Sum(f => Read(f, BuiltInParameter.HOST_VOLUME_COMPUTED));
            if (Math.Abs(area - snapshot.Area) > Math.Max(.000001, snapshot.Area * .0000001) || Math.Abs(volume - snapshot.Volume) > Math.Max(.000001, snapshot.Volume * .0000001)) throw new InvalidOperationException("Revit's resulting floor area or volume differs from the original. The split was not kept.");
            for (var i = 0; i < floors.Count; i++)
            {
                var floor=floors[i]; snapshot.Validate(floor);
                // Each floor's footprint is read again, extruded, and compared with its region
                // prism by subtraction in both directions. For a region of area 50, the tolerance
                // is max(1e-6, 5e-6) = 5e-6 for each leftover volume.
                var expected = SplitFloorProfiles.Extrude(ReadFootprint(floor));
                var tolerance=Math.Max(1e-6, regions[i].Area * 1e-7);
                var missing = BooleanOperationsUtils.ExecuteBooleanOperation(regions[i].Prism, expected, BooleanOperationsType.Difference);
                var extra = BooleanOperationsUtils.ExecuteBooleanOperation(expected, regions[i].Prism, BooleanOperationsType.Difference);
                if (missing.Volume > tolerance || extra.Volume > tolerance) throw new InvalidOperationException("Revit changed a split profile or opening while regenerating the floor.");
            }
        }
        /// <summary>
        /// Read throws when the parameter is missing or has no value, instead of returning zero.
        /// </summary>
        internal static double Read(Element element, BuiltInParameter id){ var p=element.get_Parameter(id); if(p==null || !p.HasValue) throw new InvalidOperationException("A required floor property is unavailable: "+id); return p.AsDouble(); }
        /// <summary>
        /// FloorSnapshot records the source's type, level, offset, top elevation, area, volume,
        /// structural flag, pinned state and a fixed set of parameters. Later floors are set and
        /// checked against these values.
        /// </summary>
        private sealed class FloorSnapshot
        {
            public ElementId TypeId, LevelId; public double Offset, Elevation, TopElevation, Area, Volume; public bool Structural, Pinned; private readonly List<ParameterValue> values = new List<ParameterValue>();
            public FloorSnapshot(Floor source)
            {
                TypeId = source.GetTypeId(); LevelId = source.LevelId; Pinned = source.Pinned;
                var level = source.Document.GetElement(LevelId) as Level; if (level == null) throw new InvalidOperationException("The floor level is unavailable.");
                // Elevation is the level's project elevation plus the height offset above that
                // level.
                Offset = Read(source, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM); Elevation = level.ProjectElevation + Offset;
                // The top elevation is taken from the first top face only. If that face is missing
                // or not planar, construction fails.
                var top = HostObjectUtils.GetTopFaces(source).FirstOrDefault(); var face = top == null ? null : source.GetGeometryObjectFromReference(top) as PlanarFace; if (face == null) throw new InvalidOperationException("The source top surface cannot be preserved by this planar profile operation."); TopElevation = face.Origin.Z;
                Area = Read(source, BuiltInParameter.HOST_AREA_COMPUTED); Volume = Read(source, BuiltInParameter.HOST_VOLUME_COMPUTED);
                // Structural is true only when the parameter exists and its integer value is 1.
                var structural = source.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL); Structural = structural != null && structural.AsInteger() == 1;
                var ids = new[] { BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, BuiltInParameter.ALL_MODEL_MARK, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, BuiltInParameter.PHASE_CREATED, BuiltInParameter.PHASE_DEMOLISHED, BuiltInParameter.DESIGN_OPTION_ID };
                // Only parameters that exist and have a value are recorded, so an absent one is
                // neither applied nor validated later.
                foreach (var id in ids) { var parameter = source.get_Parameter(id); if (parameter != null && parameter.HasValue) values.Add(new ParameterValue(id, parameter)); }
            }
            public void Apply(Document document, Floor target)
            {
                foreach (var value in values) value.Apply(target);
            }
            public void Validate(Floor target)
            {
                // The type and level must be identical, and the height offset must match within
                // 1e-8.
                if (target.GetTypeId() != TypeId || target.LevelId != LevelId || Math.Abs(Read(target, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM) - Offset) > .00000001) throw new InvalidOperationException("The floor type, level or height offset was not preserved.");
                // Every top face of the target must be planar and lie within 1e-7 of the recorded
                // top elevation.
                foreach (var reference in HostObjectUtils.GetTopFaces(target)) { var face = target.GetGeometryObjectFromReference(reference) as PlanarFace; if (face == null || Math.Abs(face.Origin.Z - TopElevation) > .0000001) throw new InvalidOperationException("The physical top elevation changed. The source shape was not preserved."); }
                foreach (var value in values) value.Validate(target);
            }
        }
        /// <summary>
        /// ParameterValue stores one built-in parameter's value in the form given by its storage
        /// type, with null strings normalized to empty.
        /// </summary>
        private sealed class ParameterValue
        {
            private readonly BuiltInParameter id; private readonly StorageType storage; private readonly object value;
            public ParameterValue(BuiltInParameter id, Parameter parameter)
            { this.id=id; storage=parameter.StorageType; switch(storage){case StorageType.Double:value=parameter.AsDouble();break;case StorageType.Integer:value=parameter.AsInteger();break;case StorageType.ElementId:value=parameter.AsElementId();break;case StorageType.String:value=parameter.AsString()??"";break;}}
            /// <summary>
            /// A parameter matches only when it exists with the same storage type. Doubles may
            /// differ by up to 1e-8, and a storage type outside the four handled ones always
            /// matches.
            /// </summary>
            private bool Matches(Parameter p){ if(p==null || p.StorageType!=storage)return false; switch(storage){case StorageType.Double:return Math.Abs(p.AsDouble()-(double)value)<=.00000001;case StorageType.Integer:return p.AsInteger()==(int)value;case StorageType.ElementId:return p.AsElementId()==(ElementId)value;case StorageType.String:return (p.AsString()??"")==(string)value;default:return true;}}
            /// <summary>
            /// Apply writes nothing when the value already matches. A missing or read-only
            /// parameter that does not match throws, and after writing, the value is checked again.
            /// </summary>
            public void Apply(Element target){ var p=target.get_Parameter(id); if(Matches(p))return; if(p==null || p.IsReadOnly)throw new InvalidOperationException("Revit cannot preserve floor property: "+id); switch(storage){case StorageType.Double:p.Set((double)value);break;case StorageType.Integer:p.Set((int)value);break;case StorageType.ElementId:p.Set((ElementId)value);break;case StorageType.String:p.Set((string)value);break;} Validate(target); }
            public void Validate(Element target){ if(!Matches(target.get_Parameter(id)))throw new InvalidOperationException("Floor property was not preserved: "+id); }
        }
    }

    /// <summary>
    /// SplitFloorReleaseInfo holds the tool's version constant and its release notes, which are
    /// passed to a ToolReleaseInfo instance.
    /// </summary>
    internal static class SplitFloorReleaseInfo
    {
        public const string Version="0.1.2";
        public static readonly Rocks.ArrayFamilyByPath.ToolReleaseInfo Release=new Rocks.ArrayFamilyByPath.ToolReleaseInfo("Split Floor",Version,
            new Rocks.ArrayFamilyByPath.ToolRelease("0.1.2",new DateTime(2026,10,10),"Excluded the exterior face from resulting openings using complete native-solid containment.","Retained small material regions without applying the whole-floor area tolerance as a minimum piece size.","Corrected the ribbon icon density metadata while preserving the approved artwork."));
    }
}
