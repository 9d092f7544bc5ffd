/*
 * Splits one source family instance into separate loaded families, one per solid part, and places
 * each where its part sits while the source element stays in the model. Create reads the source's
 * parts two independent ways and requires them to agree. Inside a single transaction group it
 * reuses a matching family from the cached catalog or builds a new one from the template, places
 * an instance, and copies part data onto it. It then verifies every part through CheckParts before
 * assimilating the group. Check repeats that verification for an item already converted. Any
 * exception leaves the group started, so the finally chain clears the item's mappings and rolls
 * the group back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies
{
    internal static class ReFamilyIndependent
    {
        /// <summary>
        /// Marks families generated here; the name built for each new family starts with it, and
        /// Owned requires it.
        /// </summary>
        internal const string Prefix = "ZENTANOR_ReFamilyPart_";

        /// <summary>
        /// Accepts only a top-level, non-in-place family instance whose family name starts with
        /// Prefix and whose type stores a definition key equal to that same family name. A family
        /// that merely carries the prefix without the matching key fails, and null returns false.
        /// </summary>
        internal static bool Owned(FamilyInstance value)
        {
            return value != null && !value.Symbol.Family.IsInPlace &&
                   value.SuperComponent == null &&
                   value.Symbol.Family.Name.StartsWith(Prefix, StringComparison.Ordinal) &&
                   ReFamilyPartData.Text(value.Symbol, "ZENTANOR_Nested_Definition_Key") ==
                   value.Symbol.Family.Name;
        }

        /// <summary>
        /// Writable is checked and the source resolved first, before anything is read or changed.
        /// </summary>
        internal static void Create(Document doc, ReFamilyRun run, BatchItem item,
            string template, AuditReport report, ReFamilyPassCache cache)
        {
            ReFamilyEngine.Writable(doc);
            report.UpdateProgress("Reading source geometry", 0, 0);
            FamilyInstance source = ReFamilyEngine.Source(doc, item.Source);
            // An item that already has part targets is only re-verified and the run re-saved, so
            // calling Create again does not duplicate parts.
            if (item.PartTargets.Count > 0)
            {
                Check(doc, item, report);
                item.Status = "Created";
                NestedSample.Tx(doc, report, "Retain independent checkpoint",
                    delegate() { ReFamilyStore.Save(doc, run); });
                return;
            }
            // A Target with no PartTargets means the item was converted in assembly mode, and the
            // two are never mixed.
            if (!string.IsNullOrEmpty(item.Target))
                throw new InvalidOperationException("This original already uses assembly mode. Existing replacement retained.");
            // These parts are disposed in the innermost finally whether or not conversion
            // succeeds.
            List<NestedSourcePart> parts = NestedSourceGeometry.Read(source, 64);
            // Taken before any change and compared at the end to prove the source's information
            // was not modified.
            string before = NestedSample.Snapshot(source);
            Stopwatch clock = Stopwatch.StartNew();
            TransactionGroup group = new TransactionGroup(doc,
                "ReFamily independent - " + item.SourceId);
            Shape shape = null;
            ReFamilyPlacementFailures prepare = null;
            try
            {
                // The inspected shape and the per-part bodies come from two independent readers;
                // they must match under the identity transform before the group starts, so a
                // disagreement aborts with nothing to roll back.
                shape = Inspector.Read(doc, source, report);
                ReFamilyEngine.CheckShape(shape, true);
                if (!GeometryMatch.Equivalent(shape.Parts,
                    parts.Select(delegate(NestedSourcePart p) { return p.Body; }).ToList(),
                    Transform.Identity, null))
                    throw new InvalidOperationException(
                        "Independent source readers disagree.");
                if (group.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Cannot start independent batch.");
                // Existing generated instances that later parts may reuse; represented holds their
                // family UniqueIds so that each family enters the catalog only once.
                List<FamilyInstance> catalog = cache.Independent(doc, run);
                HashSet<string> represented = new HashSet<string>(catalog.Select(
                    delegate(FamilyInstance c) { return c.Symbol.Family.UniqueId; }));
                int done = 0;
                foreach (NestedSourcePart part in parts)
                {
                    report.UpdateProgress("Matching existing families", ++done, parts.Count);
                    FamilySymbol symbol = null;
                    // The default placement moves the family origin to the part centroid, which
                    // matches how a new family's solid is shifted to sit centred on its origin.
                    Transform placement = Transform.CreateTranslation(part.Body.Centroid);
                    // The category of the import type, or of the source when the part has none, is
                    // replaced by the item's output category whenever that is non-zero.
                    long category = ReFamilyApi.Number(
                        ReFamilyOutputCategory.Expected(item,
                            part.ImportType == null
                                ? source.Category.Id : part.ImportType.Category.Id));
                    foreach (FamilyInstance candidate in catalog)
                    {
                        // Cheap filters come first: exactly one type, the same category, and a
                        // stored part volume near this part's volume. Only then is the candidate's
                        // geometry read.
                        if (candidate.Symbol.Family.GetFamilySymbolIds().Count != 1 ||
                            ReFamilyApi.Number(candidate.Category.Id) != category)
                            continue;
                        Parameter volume = candidate.LookupParameter("ZENTANOR_Part_Volume");
                        if (volume == null || !volume.HasValue ||
                            !MatchPolicy.Near(volume.AsDouble(), part.Body.Volume, 0, 1e-9))
                            continue;
                        // A candidate's shape is read once and cached under its UniqueId, and the
                        // lease is disposed after each comparison.
                        using (ReFamilyPrototypeCache<Shape>.Lease prototype = cache.Reference(
                            "Part:" + candidate.UniqueId,
                            delegate() { return Inspector.Read(doc, candidate, report); }, report))
                        {
                            Shape geometry = prototype.Value;
                            // Shifts the candidate's geometry so that its center lands on the part
                            // centroid; for example, a center at (1,0,0) and a centroid at (5,2,0)
                            // give a shift of (4,2,0).
                            Transform local = Transform.CreateTranslation(
                                part.Body.Centroid - geometry.Center());
                            using (local)
                            {
                            ReFamilyEngine.CheckShape(geometry, false);
                            if (!GeometryMatch.Equivalent(geometry.Parts,
                                new[] { part.Body }, local, null))
                                continue;
                            try
                            {
                                // A type whose part data does not fit throws
                                // InvalidOperationException, and the loop then moves to the next
                                // candidate.
                                ReFamilyPartData.Type(source, candidate.Symbol, part,
                                    false, report);
                            }
                            catch (InvalidOperationException)
                            {
                                continue;
                            }
                            // The shift is combined with the candidate's own transform, so the new
                            // instance keeps the reused family's orientation.
                            placement = local.Multiply(candidate.GetTransform());
                            symbol = candidate.Symbol;
                            break;
                            }
                        }
                    }
                    if (symbol == null)
                    {
                        report.UpdateProgress("Creating family", 0, 0);
                        // The new family document is closed without saving in the finally, even
                        // when building or loading it fails.
                        Document family = doc.Application.NewFamilyDocument(template);
                        try
                        {
                            // The name is Prefix plus the first 12 hex digits of a new GUID. The
                            // same string is written as the definition key that Owned compares
                            // against.
                            string name = Prefix + Guid.NewGuid().ToString("N").Substring(0, 12);
                            NestedSample.Tx(family, report, "Independent family definition",
                                delegate()
                                {
                                    NestedSample.SetCategory(family, ReFamilyApi.Id(category));
                                    // Makes sure a type exists, because the load below expects
                                    // exactly one symbol and Single throws otherwise.
                                    if (family.FamilyManager.CurrentType == null)
                                        family.FamilyManager.NewType("Part");
                                    NestedImportData.AddText(family,
                                        "ZENTANOR_Nested_Definition_Key", name);
                                    ReFamilyPartData.Prepare(family, source, part);
                                    // The solid is moved by the negative centroid so that it is
                                    // centred on the family origin, which matches the centroid
                                    // translation used for placement.
                                    using (Transform by = Transform.CreateTranslation(
                                        -part.Body.Centroid))
                                    using (Solid origin = SolidUtils.CreateTransformed(
                                        part.Body.Solid, by))
                                        FreeFormElement.Create(family, origin);
                                });
                            report.UpdateProgress("Loading family into Revit", 0, 0);
                            Family loaded = NestedSample.LoadNewFamily(
                                family, doc, name, ReFamilyApi.Id(category), false, report);
                            symbol = (FamilySymbol)doc.GetElement(
                                loaded.GetFamilySymbolIds().Single());
                            NestedSample.Tx(doc, report, "Independent part information",
                                delegate() { ReFamilyPartData.Type(source, symbol, part,
                                    true, report); });
                            // The creation counters are raised only when a new family is built,
                            // not when an existing one is reused.
                            run.Data.FamiliesCreated++;
                            run.Data.TypesCreated++;
                        }
                        finally { if (family != null) family.Close(false); }
                    }
                    FamilyInstance target = null;
                    report.UpdateProgress("Placing part", 0, 0);
                    using (Transaction place = new Transaction(doc,
                        "Place independent part"))
                    {
                        if (place.Start() != TransactionStatus.Started)
                            throw new InvalidOperationException("Cannot start independent placement.");
                        // The symbol is activated and the document regenerated before placement.
                        // The instance is placed at the placement origin and then rotated by the
                        // full transform.
                        if (!symbol.IsActive) symbol.Activate();
                        doc.Regenerate();
                        target = ReFamilyPlacement.Place(doc, source, symbol, placement.Origin);
                        Trial.Rotate(doc, target.Id, placement.Origin, placement);
                        doc.Regenerate();
                        // Prove returns a set of ids that is handed, together with the target's
                        // id, to the failures preprocessor. Because handling is forced modal, a
                        // commit that does not succeed throws with the preprocessor's description.
                        HashSet<long> expected = ReFamilyCoincidentPlacement.Prove(
                            doc, target, part, item, parts, report);
                        prepare = new ReFamilyPlacementFailures(
                            ReFamilyApi.Number(target.Id), expected, report);
                        FailureHandlingOptions options = place.GetFailureHandlingOptions()
                            .SetFailuresPreprocessor(prepare)
                            .SetClearAfterRollback(true)
                            .SetForcedModalHandling(true);
                        place.SetFailureHandlingOptions(options);
                        if (place.Commit() != TransactionStatus.Committed)
                            throw new InvalidOperationException(
                                "Independent placement rolled back. " + prepare.Description);
                    }
                    // The instance is re-fetched by its UniqueId after each commit instead of
                    // keeping the element reference.
                    string targetUid = target.UniqueId;
                    report.UpdateProgress("Copying part information", 0, 0);
                    NestedSample.Tx(doc, report, "Independent instance information",
                        delegate()
                        {
                            // Data is written inside the transaction with the flag set to true.
                            // After the commit it is re-read with the flag set to false to confirm
                            // it persisted.
                            target = (FamilyInstance)doc.GetElement(targetUid);
                            ReFamilyPartData.Instance(source, target, part, true, report);
                        });
                    target = (FamilyInstance)doc.GetElement(targetUid);
                    ReFamilyPartData.Instance(source, target, part, false, null);
                    report.Messages.Add("Part instance information PASS after commit | " +
                        ReFamilyApi.Number(target.Id));
                    item.PartTargets.Add(target.UniqueId);
                    item.PartTypes.Add(symbol.UniqueId);
                    // A family is added only the first time it is seen, so later parts of the same
                    // item can reuse a family created for an earlier part.
                    if (represented.Add(symbol.Family.UniqueId)) catalog.Add(target);
                }
                // The first part stands in as the item's single Target and TargetType.
                item.Target = item.PartTargets.First();
                item.TargetType = item.PartTypes.First();
                report.UpdateProgress("Verifying geometry and information", 0, 0);
                CheckParts(doc, source, item, parts, shape, report);
                // After CheckParts, both the source information snapshot and a fresh geometry read
                // must equal their values from before the conversion.
                if (NestedSample.Snapshot(source) != before)
                    throw new InvalidOperationException(
                        "Original information changed during independent conversion.");
                using (Shape original = Inspector.Read(doc, source, report))
                    if (!GeometryMatch.Equivalent(shape.Parts, original.Parts,
                        Transform.Identity, null))
                        throw new InvalidOperationException("Original geometry changed.");
                item.Status = "Created";
                item.Detail = parts.Count + " independent parts verified; original kept.";
                run.Seconds[item.Source] = clock.Elapsed.TotalSeconds;
                report.UpdateProgress("Saving completed element", 0, 0);
                // The run is saved inside the group, so the checkpoint commits or rolls back
                // together with the parts.
                NestedSample.Tx(doc, report, "Independent checkpoint",
                    delegate() { ReFamilyStore.Save(doc, run); });
                if (group.Assimilate() != TransactionStatus.Committed)
                    throw new InvalidOperationException(
                        "Independent batch did not commit.");
                report.Outcome = "INDEPENDENT PARTS COMMITTED; ORIGINAL KEPT";
            }
            finally
            {
                // The nested finally blocks make each step run even if an earlier one throws: the
                // shape is disposed, the group is rolled back if still started, the parts are
                // disposed, and finally the group is disposed.
                try
                {
                    try
                    {
                        if (shape != null) shape.Dispose();
                    }
                    finally
                    {
                        try
                        {
                            // A group still in the Started state means the code threw before
                            // Assimilate. The item's mappings are cleared so they do not point at
                            // rolled-back elements.
                            if (group.GetStatus() == TransactionStatus.Started)
                            {
                                item.PartTargets.Clear();
                                item.PartTypes.Clear();
                                item.Target = null;
                                item.TargetType = null;
                                if (group.RollBack() != TransactionStatus.RolledBack)
                                    throw new InvalidOperationException(
                                        "CRITICAL: independent rollback not confirmed.");
                            }
                        }
                        finally
                        {
                            foreach (NestedSourcePart part in parts) part.Dispose();
                        }
                    }
                }
                finally
                {
                    group.Dispose();
                }
            }
        }

        /// <summary>
        /// Re-reads the source, requires the two readers to agree, then runs CheckParts without
        /// opening any transaction; the parts are disposed afterwards.
        /// </summary>
        internal static void Check(Document doc, BatchItem item, AuditReport report)
        {
            report.UpdateProgress("Reading source geometry for check", 0, 0);
            FamilyInstance source = ReFamilyEngine.Source(doc, item.Source);
            List<NestedSourcePart> parts = NestedSourceGeometry.Read(source, 64);
            try
            {
                using (Shape shape = Inspector.Read(doc, source, report))
                {
                    ReFamilyEngine.CheckShape(shape, true);
                    if (!GeometryMatch.Equivalent(shape.Parts,
                        parts.Select(delegate(NestedSourcePart p) { return p.Body; })
                            .ToList(), Transform.Identity, null))
                        throw new InvalidOperationException(
                            "Independent source readers disagree.");
                    CheckParts(doc, source, item, parts, shape, report);
                }
            }
            finally
            {
                foreach (NestedSourcePart part in parts) part.Dispose();
            }
        }

        /// <summary>
        /// All three mapping counts must equal the part count, and the targets must be distinct.
        /// Each target must pass Owned, keep its recorded type, and have no subcomponents. Each
        /// target's path must select exactly one source part, used only once, in the expected
        /// category.
        /// </summary>
        private static void CheckParts(Document doc, FamilyInstance source,
            BatchItem item, List<NestedSourcePart> parts, Shape original,
            AuditReport report)
        {
            if (item.PartTargets.Count != parts.Count ||
                item.PartTargets.Distinct().Count() != parts.Count ||
                item.PartTypes.Count != parts.Count)
                throw new InvalidOperationException(
                    "Independent replacement mapping is incomplete.");
            double generated = 0;
            HashSet<string> matched = new HashSet<string>();
            for (int p = 0; p < item.PartTargets.Count; p++)
            {
                report.UpdateProgress("Checking part geometry and information",
                    p + 1, item.PartTargets.Count);
                FamilyInstance target = doc.GetElement(item.PartTargets[p])
                    as FamilyInstance;
                if (!Owned(target) ||
                    target.Symbol.UniqueId != item.PartTypes[p] ||
                    target.GetSubComponentIds().Count != 0)
                    throw new InvalidOperationException(
                        "Independent part identity/type changed.");
                string path = ReFamilyPartData.Text(target, "ZENTANOR_Source_Part_Path");
                // SingleOrDefault throws if two source parts share a path.
                NestedSourcePart sourcePart = parts.SingleOrDefault(
                    delegate(NestedSourcePart candidate) { return candidate.Path == path; });
                if (sourcePart == null || !matched.Add(path) ||
                    target.Category.Id != ReFamilyOutputCategory.Expected(item,
                        sourcePart.ImportType == null
                            ? source.Category.Id
                            : sourcePart.ImportType.Category.Id))
                    throw new InvalidOperationException(
                        "Independent category/path mapping differs.");
                using (Shape actual = Inspector.Read(doc, target, report))
                {
                    ReFamilyEngine.CheckShape(actual, false);
                    // The geometry is compared in world coordinates with no transform, which
                    // proves both the shape and the placement.
                    if (!GeometryMatch.Equivalent(new[] { sourcePart.Body },
                        actual.Parts, Transform.Identity, null))
                        throw new InvalidOperationException(
                            "Independent world geometry mismatch: " + path);
                    // The per-part volumes are summed; for example, parts of 2.0 and 3.5 give 5.5,
                    // which must be near the original total.
                    generated += actual.Parts.Sum(delegate(Part part)
                        { return part.Volume; });
                }
                ReFamilyPartData.Type(source, target.Symbol, sourcePart, false, report);
                ReFamilyPartData.Instance(source, target, sourcePart, false, null);
            }
            if (!MatchPolicy.Near(original.Parts.Sum(delegate(Part part)
                    { return part.Volume; }), generated, 0, 1e-9))
                throw new InvalidOperationException(
                    "Independent total solid volume differs.");
            report.Messages.Add("Independent parts PASS | " + parts.Count +
                " | geometry/category/placement/volume/part data and original " +
                "assembly context verified. Assembly numeric measures archived " +
                "as text, not added to part totals.");
        }
    }
}
