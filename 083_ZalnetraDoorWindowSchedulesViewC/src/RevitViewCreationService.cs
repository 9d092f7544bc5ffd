/*
 * Creates, reuses or replaces Revit plan, elevation and section views for a representative door or
 * window instance. Process resolves the requested view type and template through the catalog and
 * checks that the representative still has the selected symbol. It then finds views already
 * stamped with ownership keys and applies the skip, replace and reuse rules before opening a
 * transaction. CreatePlan, CreateElevation and CreateSection place the new view from the host-wall
 * cutout or the model geometry, and run template, crop, depth and orientation steps through
 * TryOptional, which gathers their failures as non-blocking issues. The created view is then
 * named, checked for the representative's visibility, marked with ownership keys and given a
 * request signature that later runs compare against. Lengths are Revit internal feet; millimetre
 * inputs are divided by 304.8.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    /// <summary>
    /// Instance members share the document, the catalog and a panel-wall map captured at
    /// construction. The static helpers take the document or view they need, so callers can use
    /// them on their own.
    /// </summary>
    internal sealed class RevitViewCreationService
    {
        /// <summary>
        /// Cap in millimetres on how far the crop may reach above the opening top. It is divided by
        /// 304.8 wherever it is used, so 350 mm becomes about 1.148 ft.
        /// </summary>
        internal const double MaximumTopCropOffsetMm = 350.0;
        private readonly Document document;
        private readonly RevitViewCatalog catalog;
        /// <summary>
        /// Computed once from the document and passed to every OpeningHostResolver.Resolve call
        /// made by instance methods. The static helpers ApplyOrientedPlanCrop and LimitUpperCrop
        /// rebuild it from their own document instead.
        /// </summary>
        private readonly IDictionary<long, Wall> panelWalls;
        internal RevitViewCreationService(Document document, RevitViewCatalog catalog)
        {
            this.document = document;
            this.catalog = catalog;
            panelWalls = OpeningHostResolver.PanelWalls(document);
        }

        /// <summary>
        /// Builds the ownership key for a selection. If SourceUniqueId is set, the key is built
        /// from it plus the upper-cased kind; otherwise RevitViewOwnership.Key on the identity is
        /// used. A category starting with "Curtain Wall " (ordinal match, trailing space included)
        /// appends "|CURTAIN", and elevations append the upper-cased side. For example, source X,
        /// an Elevation and side "Exterior" give "...source:X|ELEVATION|EXTERIOR". The side is read
        /// only for elevations, so it may be null for plans and sections.
        /// </summary>
        internal static string OwnerKey(SelectedOpeningType selected, RequestedViewKind kind, string side)
        {
            string key = string.IsNullOrEmpty(selected.SourceUniqueId)
                ? RevitViewOwnership.Key(selected.Identity, kind)
                : "zentanor.openingviews|source:" + selected.SourceUniqueId + "|" + kind.ToString().ToUpperInvariant();
            return key + ((selected.ViewCategory ?? selected.Identity.Category).StartsWith("Curtain Wall ", StringComparison.Ordinal) ? "|CURTAIN" : "") + (kind == RequestedViewKind.Elevation ? "|" + side.ToUpperInvariant() : "");
        }

        /// <summary>
        /// Collects views under the current owner key first, then views found under the two legacy
        /// key forms that are not recorded against that legacy key. Legacy keys equal to the owner
        /// key are skipped. The list is de-duplicated by element id value, keeping the first hit,
        /// so a view found under both the owner and a legacy key appears once.
        /// </summary>
        internal static List<View> Existing(Document document, SelectedOpeningType selected, RequestedViewKind kind, string side)
        {
            var owner = OwnerKey(selected, kind, side);
            List<View> views = RevitViewOwnership.Find(document, owner);
            string legacy = RevitViewOwnership.Key(selected.Identity, kind);
            string legacySided = legacy + (kind == RequestedViewKind.Elevation ? "|" + side.ToUpperInvariant() : "");

            // For plans and sections legacy and legacySided are the same string, so Distinct
            // leaves a single lookup.
            foreach (var key in new[] { legacy, legacySided }.Distinct().Where(k => k != owner))
                views.AddRange(RevitViewOwnership.Find(document, key).Where(v => !RevitViewOwnership.IsRecorded(v, key)));
            return views.GroupBy(view => RevitElementId.ValueCompat(view.Id)).Select(group => group.First()).ToList();
        }

        /// <summary>
        /// Always returns a result with Status set. ViewId stays invalid unless an existing view is
        /// reported or a new view commits, and Committed is set only after a successful commit. The
        /// only exception thrown is when the transaction fails to start; any failure inside the
        /// transaction is caught and reported as "Not created: ...".
        /// </summary>
        internal ViewCreationResult Process(SelectedOpeningType selected, RequestedViewKind kind, PortableViewChoice choice,
            string existingBehavior, string elevationSide, double planOffsetMm, bool categoryTypesApproved)
        {
            var result = new ViewCreationResult
            {
                TypeLabel = selected.Identity.Label + (kind == RequestedViewKind.Elevation ? " / " + elevationSide : ""),
                Kind = kind,
                ViewId = ElementId.InvalidElementId
            };
            // A disabled choice returns "Not requested" before any document access; a resolution
            // problem is returned as the status text unchanged.
            ChoiceResolution selectedChoice = catalog.Resolve(kind, choice);
            if (!selectedChoice.Enabled) { result.Status = "Not requested"; return result; }
            if (!string.IsNullOrEmpty(selectedChoice.Problem)) { result.Status = selectedChoice.Problem; return result; }

            // The representative must still be a FamilyInstance whose symbol id value equals the
            // selected SymbolId, so a type swap made after selection stops the request.
            var instance = document.GetElement(selected.RepresentativeId) as FamilyInstance;
            if (instance == null || instance.Symbol == null ||
                RevitElementId.ValueCompat(instance.Symbol.Id) != RevitElementId.ValueCompat(selected.SymbolId))
            { result.Status = "Representative instance is no longer valid"; return result; }

            string namingIssue;
            // namingIssue collects notes for the final status. The checks below add text only when
            // cleaning or shortening changed what the user supplied.
            string namingValue = TypeNamingParameters.Value(instance.Symbol, choice.NameParameter, out namingIssue);
            string requestedName = ViewNamePolicy.BaseName(namingValue, instance.Symbol.Name, choice.NameSuffix);
            // Hashing the requested name together with the naming parameter lets reuse tell a
            // changed naming request apart from an unchanged one.
            string nameSignature = "|name:" + RevitViewOwnership.Hash(requestedName + "|" + choice.NameParameter);
            if (ViewNamePolicy.Clean(namingValue) != (namingValue ?? "").Trim() ||
                ViewNamePolicy.Clean(choice.NameSuffix) != (choice.NameSuffix ?? "").Trim())
                namingIssue = (namingIssue == null ? "" : namingIssue + " ") + "Invalid name characters replaced with hyphens.";
            // The +1 counts the separator between value and suffix; for example, a 190-character
            // value with a 15-character suffix gives 206, which is over 200 and adds the note.
            if ((namingValue ?? "").Length + (choice.NameSuffix ?? "").Length + 1 > 200)
                namingIssue = (namingIssue == null ? "" : namingIssue + " ") + "Long naming value shortened; the assigned name is shown below.";
            string legacyOwner = RevitViewOwnership.Key(selected.Identity, kind);
            string owner = OwnerKey(selected, kind, elevationSide);
            string cat = selected.ViewCategory ?? selected.Identity.Category;
            List<View> existing = Existing(document, selected, kind, elevationSide);

            // Skip returns the first existing view's id as soon as any owned view exists. Replace
            // refuses when any found view, such as a legacy-only match, is not recorded under the
            // current owner, so nothing is deleted on a guess. Reuse with two or more candidates
            // is ambiguous and stops.
            if (existingBehavior == "skip" && existing.Count > 0)
            { result.Status = "Existing owned views skipped: " + existing.Count; result.ViewId = existing[0].Id; return result; }
            if (existingBehavior == "replace" && existing.Any(view => !RevitViewOwnership.IsRecorded(view, owner)))
            { result.Status = "Not replaced: legacy ownership has no verified original ID. Views preserved; use Duplicate or Skip."; return result; }
            if (existingBehavior == "reuse" && existing.Count > 1)
            { result.Status = "Multiple owned views found; choose Duplicate, Replace or Skip"; return result; }

            // For a reuse request with no view, an elevation marker still owned by this key would
            // be orphaned by a new marker, so the request stops and asks for explicit cleanup.
            if (existingBehavior == "reuse" && kind == RequestedViewKind.Elevation && existing.Count == 0 &&
                RevitViewOwnership.FindMarkers(document, owner).Count > 0)
            { result.Status = "An owned elevation marker exists without its view; explicit cleanup is required"; return result; }
            // Reuse keeps the single view only when all three checks pass. The type must match:
            // the named category type of a compatible family, or else the exact chosen type id.
            // The template must match, where no template means the invalid id. The recorded
            // signature must equal the current geometry signature plus the name signature. On any
            // mismatch the view is left untouched and its id is returned.
            if (existingBehavior == "reuse" && existing.Count == 1)
            {
                View owned = existing[0];
                var typeNow = document.GetElement(owned.GetTypeId()) as ViewFamilyType;
                bool typeOk = selectedChoice.NeedsCategoryType
                    ? typeNow != null && typeNow.Name == CategoryViewTypes.Name(cat, kind) &&
                      RevitViewCatalog.Compatible(kind, typeNow.ViewFamily)
                    : RevitElementId.ValueCompat(owned.GetTypeId()) == RevitElementId.ValueCompat(selectedChoice.ViewType.Id);
                ElementId expectedTemplate = selectedChoice.Template == null ? ElementId.InvalidElementId : selectedChoice.Template.Id;
                bool templateOk = RevitElementId.ValueCompat(owned.ViewTemplateId) == RevitElementId.ValueCompat(expectedTemplate);
                if (!typeOk || !templateOk || !RevitViewOwnership.Matches(owned, RequestSignature(instance, kind, elevationSide,
                    planOffsetMm) + nameSignature))
                { result.Status = "Owned view exists but requested type/template changed; no manual edits were overwritten"; result.ViewId = owned.Id; return result; }
                result.Status = existingBehavior == "skip"
                    ? "Existing owned view skipped" : "Existing owned view reused without changes";
                result.ViewId = owned.Id;
                return result;
            }

            // Reaching this point means a new view is needed: replace with recorded views or with
            // none, reuse with none found, skip with none found, or any other behaviour string
            // such as duplicate.
            using (var transaction = new Transaction(document, "ZENTANOR Create " + kind + " for " + selected.Identity.Type))
            {
                if (transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Revit did not start the view transaction.");
                // The policy is applied right after Start and before any change, so it covers
                // every operation in this transaction.
                RevitTransactionPolicy.Configure(transaction);
                try
                {
                    var issues = new List<string>();
                    // Deletion happens inside the same transaction, so a later exception and
                    // rollback bring the recorded views back.
                    if (existingBehavior == "replace" && existing.Count > 0)
                        RevitViewOwnership.DeleteRecorded(document, owner, existing);
                    // The category-specific view type is resolved or created only now, inside the
                    // transaction, and written back into the choice so the creation methods below
                    // receive it.
                    if (selectedChoice.NeedsCategoryType)
                        selectedChoice.ViewType = CategoryViewTypes.ResolveOrCreate(document, cat, kind);
                    View created;
                    switch (kind)
                    {
                        case RequestedViewKind.Plan: created = CreatePlan(instance, selectedChoice.ViewType, selectedChoice.Template, elevationSide, planOffsetMm, issues); break;
                        case RequestedViewKind.Elevation: created = CreateElevation(instance, selectedChoice.ViewType, selectedChoice.Template, elevationSide, owner, planOffsetMm, issues); break;
                        // Section and any other kind value go through CreateSection.
                        default: created = CreateSection(instance, selectedChoice.ViewType, selectedChoice.Template, planOffsetMm, issues); break;
                    }
                    // Naming is optional: if it fails, the view keeps its default name and the
                    // failure becomes an issue. UniqueName checks case-insensitively against every
                    // view name in the document.
                    TryOptional(issues, "Requested view name", () => { created.Name = UniqueName(requestedName); });
                    // Regenerating first lets the view-scoped collector reflect the template, crop
                    // and range just applied.
                    document.Regenerate();
                    TryOptional(issues, "Representative visibility", () =>
                    {
                        // This throws only to record an issue; a view that does not show the
                        // representative is still kept and committed.
                        if (!new FilteredElementCollector(document, created.Id).OfCategoryId(instance.Category.Id)
                            .WhereElementIsNotElementType().Any(element => RevitElementId.ValueCompat(element.Id) == RevitElementId.ValueCompat(instance.Id)))
                            throw new InvalidOperationException("The representative is not visible; check the template, phase and view range.");
                    });
                    // Both the legacy-form key (with the side for elevations) and the current
                    // owner key are passed, so both key styles that Existing searches can locate
                    // the view.
                    RevitViewOwnership.Mark(created, legacyOwner + (kind == RequestedViewKind.Elevation ? "|" + elevationSide.ToUpperInvariant() : ""), owner);
                    // This is the same string that reuse compares with RevitViewOwnership.Matches,
                    // so an unchanged request on an unchanged instance is later recognised as
                    // reusable.
                    RevitViewOwnership.RecordSignature(created, RequestSignature(instance, kind, elevationSide, planOffsetMm) + nameSignature);
                    // The commit status is classified by its text. A non-committed outcome reports
                    // it and may set StopProcessing, and ViewId is left invalid.
                    string outcome = transaction.Commit().ToString();
                    if (!TransactionOutcomeCore.IsCommitted(outcome))
                    {
                        result.Status = "Transaction did not commit: " + outcome;
                        result.StopProcessing = TransactionOutcomeCore.MustStop(outcome);
                        return result;
                    }
                    result.ViewId = created.Id;
                    result.NonBlockingIssues = string.Join(" | ", issues);
                    // Example status: "Created: D-01. Invalid name characters replaced with
                    // hyphens. Optional steps not applied: Plan crop: ...".
                    result.Status = (existingBehavior == "replace" && existing.Count > 0
                        ? "Replaced " + existing.Count + " recorded views: " : "Created: ") + created.Name +
                        (namingIssue == null ? "" : ". " + namingIssue) + (issues.Count == 0 ? "" : ". Optional steps not applied: " + result.NonBlockingIssues);
                    result.Committed = true;
                }
                catch (Exception exception)
                {
                    // Rollback runs only while the transaction is still open, which undoes
                    // deletions, new view types and the created view together.
                    if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
                    result.Status = "Not created: " + exception.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// Creates the plan on the instance's resolved level, applies the template and regenerates
        /// so the crop sees the template's view range, then rotates the crop. The crop's note text
        /// is discarded. Orientation failures come back as a message and are recorded only when
        /// they carry the "Plan orientation not applied" prefix.
        /// </summary>
        private View CreatePlan(FamilyInstance instance, ViewTypeOption type, TemplateOption template,
            string elevationSide, double offsetMm, List<string> issues)
        {
            var view = ViewPlan.Create(document, type.Id, LevelFor(instance));
            TryOptional(issues, "Plan template", () => ApplyTemplate(view, template));
            document.Regenerate();
            TryOptional(issues, "Plan crop", () => ApplyOrientedPlanCrop(view, instance, offsetMm));
            string orientation = NormalizePlanOrientation(document, view, instance, elevationSide);
            if (orientation.StartsWith("Plan orientation not applied", StringComparison.Ordinal)) issues.Add(orientation);
            return view;
        }

        /// <summary>
        /// Needs an existing non-template floor or engineering plan on the same level; the first
        /// one by name hosts the marker, and if none exists the method throws. The view origin is
        /// the centre of the opening boundary. "Exterior" looks opposite to the opening facing, and
        /// any other side looks along it.
        /// </summary>
        private View CreateElevation(FamilyInstance instance, ViewTypeOption type, TemplateOption template,
            string side, string owner, double offsetMm, List<string> issues)
        {
            ElementId level = LevelFor(instance);
            ViewPlan host = new FilteredElementCollector(document).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(view => !view.IsTemplate && view.GenLevel != null && RevitElementId.ValueCompat(view.GenLevel.Id) == RevitElementId.ValueCompat(level)
                    && (view.ViewType == ViewType.FloorPlan || view.ViewType == ViewType.EngineeringPlan))
                .OrderBy(view => view.Name).FirstOrDefault();
            if (host == null) throw new InvalidOperationException("No compatible existing same-level plan is available for an elevation marker.");
            OpeningHostInfo host2 = OpeningHostResolver.Resolve(instance, panelWalls);
            List<Vector3> points = OpeningBoundaryPoints(instance, host2);
            XYZ origin = PointsCenter(points);
            XYZ inward = OpeningHostResolver.OpeningFacing(instance);
            XYZ look = side == "Exterior" ? inward.Negate() : inward;
            var frame = OpeningFrame.Create(ToVector(origin), default(Vector3), ToVector(look), instance.Mirrored);
            XYZ markerPoint; XYZ farFace = null;
            // Anchor markers and depth to wall faces, not to trim geometry.
            if (host2.Wall != null && !host2.Curtain && host2.Wall.WallType.Kind == WallKind.Basic)
            {
                // For basic walls the marker sits 3 ft behind whichever is nearer along the look
                // axis: the closest opening point or the near wall face. For example, a point at
                // -0.4 ft and a face at -0.5 ft put the marker at -3.5 ft. farFace is kept for the
                // depth step below.
                try
                {
                    XYZ origFace = WallSideAtOpening(host2.Wall, side == "Exterior" ? ShellLayerType.Exterior : ShellLayerType.Interior, origin, look);
                    farFace = WallSideAtOpening(host2.Wall, side == "Exterior" ? ShellLayerType.Interior : ShellLayerType.Exterior, origin, look);
                    double pointSide = points.Min(point => point.Subtract(ToVector(origin)).Dot(ToVector(look)));
                    double origSide = origFace.Subtract(origin).DotProduct(look);
                    markerPoint = origin.Add(look.Multiply(Math.Min(pointSide, origSide) - 3.0));
                }
                catch (Exception faceException) { issues.Add("Elevation wall faces: " + faceException.Message); markerPoint = ToXyz(frame.ElevationMarkerPoint(points, 3.0)); farFace = null; }
            }
            else markerPoint = ToXyz(frame.ElevationMarkerPoint(points, 3.0));
            // The marker is created at scale 50 and its index 0 elevation is generated in the
            // chosen host plan.
            ElevationMarker marker = ElevationMarker.CreateElevationMarker(document, type.Id, markerPoint, 50);
            ViewSection elevation = marker.CreateElevation(document, host.Id, 0);
            TryOptional(issues, "Elevation template", () => ApplyTemplate(elevation, template));
            document.Regenerate();
            // The target view direction is the reverse of the frame facing. The marker is rotated
            // about a vertical line through its own point by the signed plan angle. The result
            // counts as retained only if the cosine to the target is within 1e-6 of 1.
            Vector3 sectionViewer = frame.Facing.Multiply(-1);
            TryOptional(issues, "Elevation orientation", () =>
            {
                double angle = OpeningFrame.SignedPlanAngle(ToVector(elevation.ViewDirection), sectionViewer);
                if (Math.Abs(angle) > 1e-9)
                {
                    ElementTransformUtils.RotateElement(document, marker.Id,
                        Line.CreateBound(markerPoint, markerPoint.Add(XYZ.BasisZ)), angle);
                    document.Regenerate();
                }
                Vector3 actual = ToVector(elevation.ViewDirection);
                if (actual.Unit().Dot(sectionViewer.Unit()) < 1.0 - 1e-6)
                    throw new InvalidOperationException("Revit did not retain the requested direction.");
            });
            // The crop bottom is placed 100 mm (100/304.8 ft) below the level elevation. Without a
            // far face the crop gets a fixed 2 ft depth on each side of the points; with one,
            // depth is left to far clipping at the opposite wall face.
            double margin = PlanRepresentation.InternalMargin(offsetMm);
            TryOptional(issues, "Elevation crop and depth", () =>
            {
                double sillElevation = LevelElevation(instance) - 100.0 / 304.8;
                if (farFace == null)
                {
                    ApplyViewCrop(elevation, points, margin, margin, 2.0, sillElevation);
                    return;
                }
                ApplyViewCrop(elevation, points, margin, margin, null, sillElevation);
                ApplyElevationDepth(elevation, look, farFace, margin);
            });
            // The marker is tagged with the owner key plus "|MARKER". A failure here is only
            // recorded as an issue.
            TryOptional(issues, "Elevation marker ownership", () => RevitViewOwnership.Mark(marker, owner + "|MARKER", null));
            return elevation;
        }

        /// <summary>
        /// Finds where the axis from center along look meets a wall side face. Only planar faces
        /// whose normal is within about 2.6 degrees of the look axis (|cosine| &gt;= 0.999) count.
        /// Each hit is center + look*t with t = (faceOrigin-center)·n / cosine. For example, center
        /// at the origin, look (1,0,0) and a face at x=0.4 with normal (-1,0,0) give t = 0.4 and
        /// the point (0.4,0,0). The nearest hit is returned, but the method throws if there are no
        /// hits or if the hits lie on planes more than 1e-6 ft apart along look.
        /// </summary>
        private static XYZ WallSideAtOpening(Wall wall, ShellLayerType side, XYZ center, XYZ look)
        {
            List<XYZ> parallel = new List<XYZ>();
            // Compare candidate face normals with the opening's actual viewing axis.
            foreach (Reference reference in HostObjectUtils.GetSideFaces(wall, side))
            {
                var face = wall.GetGeometryObjectFromReference(reference) as PlanarFace;
                if (face == null) continue;
                XYZ normal = face.FaceNormal.Normalize();
                double cosine = look.DotProduct(normal);
                if (!(Math.Abs(cosine) < 0.999)) parallel.Add(center.Add(look.Multiply(face.Origin.Subtract(center).DotProduct(normal) / cosine)));
            }
            if (parallel.Count == 0)
                throw new InvalidOperationException("No unambiguous parallel planar " + side + " wall face; no elevation depth was guessed.");
            XYZ nearest = parallel.OrderBy(point => point.Subtract(center).GetLength()).First();
            if (parallel.Any(point => Math.Abs(point.Subtract(nearest).DotProduct(look)) > 1e-6))
                throw new InvalidOperationException("Multiple wall face planes exist at this opening; no elevation depth was guessed.");
            return nearest;
        }
        /// <summary>
        /// The far offset is the distance from the view origin to the opposite face along look,
        /// plus the margin; for example 0.8 ft + 0.5 ft = 1.3 ft. Read-only parameters that already
        /// hold the right value are accepted, and only differing read-only values throw. Both
        /// values are re-read after regeneration to confirm they persisted.
        /// </summary>
        private static void ApplyElevationDepth(ViewSection view, XYZ look, XYZ farFace, double margin)
        {
            double toFace = farFace.Subtract(view.Origin).DotProduct(look);
            if (toFace <= 0 || double.IsNaN(toFace) || double.IsInfinity(toFace))
                throw new InvalidOperationException("The opposite wall face is not in front of the elevation; no depth was guessed.");
            double depth = toFace + margin;
            // Far clipping carries the wall-depth control: enable it, set the
            // opposite-face plane explicitly, then verify the persisted state.
            Parameter clip = view.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING);
            Parameter far = view.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR);
            if (clip == null || far == null) throw new InvalidOperationException("Elevation clipping parameters are unavailable.");
            if (clip.AsInteger() == 0)
            {
                if (clip.IsReadOnly)
                    throw new InvalidOperationException("The selected template locks elevation far clipping off.");
                clip.Set(2); // clip without line
            }
            if (Math.Abs(far.AsDouble() - depth) > 1e-7)
            {
                if (far.IsReadOnly) throw new InvalidOperationException("The selected template locks a different elevation depth.");
                far.Set(depth);
            }
            view.Document.Regenerate();
            double actual = view.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR).AsDouble();
            if (view.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING).AsInteger() == 0 || Math.Abs(actual - toFace - margin) > 1e-7)
                throw new InvalidOperationException("Elevation far plane did not retain the requested opposite-face margin.");
        }

        /// <summary>
        /// The section box has X along frame Right, Y on world up and Z along the frame facing,
        /// with its origin on the cut plane from OpeningSectionExtent. It runs from placement.Near
        /// to extent.Depth. Exceptions from host resolution, face lookup or extent reading escape
        /// to Process and cancel creation; only the template, crop and depth steps are optional.
        /// </summary>
        private View CreateSection(FamilyInstance instance, ViewTypeOption type, TemplateOption template,
            double offsetMm, List<string> issues)
        {
            var host = OpeningHostResolver.Resolve(instance, panelWalls);
            var rawPoints = OpeningBoundaryPoints(instance, host);
            XYZ center = PointsCenter(rawPoints);
            XYZ normal = OpeningHostResolver.OpeningFacing(instance);
            List<Vector3> cropPoints = SectionCropPoints(instance, host, rawPoints, center, normal);
            var frame = OpeningFrame.Create(ToVector(center), default(Vector3), ToVector(normal), instance.Mirrored).SectionFrame();
            var extent = OpeningSectionExtent.Read(document, instance, host, frame);
            double margin = PlanRepresentation.InternalMargin(offsetMm);
            // The top margin is capped at 350 mm: a 0.5 ft margin stays 0.5 ft, while a 2 ft
            // margin becomes about 1.148 ft.
            var placement = frame.SectionPlacement(cropPoints, margin, Math.Min(margin, MaximumTopCropOffsetMm / 304.8), 2.0);
            var transform = Transform.Identity;
            transform.Origin = ToXyz(extent.CutPlaneOrigin(frame));
            transform.BasisX = ToXyz(frame.Right); transform.BasisY = XYZ.BasisZ; transform.BasisZ = ToXyz(frame.Facing);
            var bounds = new BoundingBoxXYZ { Transform = transform, Min = new XYZ(placement.MinX, placement.MinY, placement.Near),
                Max = new XYZ(placement.MaxX, placement.MaxY, extent.Depth) };
            ViewSection section = ViewSection.CreateSection(document, type.Id, bounds);
            TryOptional(issues, "Section template", () => ApplyTemplate(section, template));
            document.Regenerate();
            // The crop is reapplied after the template, since a template can change it, with the
            // bottom again 100 mm below the level.
            TryOptional(issues, "Section crop", () => ApplyViewCrop(section, cropPoints, margin, margin, null,
                LevelElevation(instance) - 100.0 / 304.8));
            TryOptional(issues, "Section depth", () => OpeningSectionExtent.ApplyDepth(document, section, extent.Depth));
            return section;
        }

        /// <summary>
        /// Catches every exception and records it as "label: message". Partial changes the action
        /// made before failing stay in the transaction.
        /// </summary>
        private static void TryOptional(List<string> issues, string label, Action action)
        {
            try { action(); }
            catch (Exception exception) { issues.Add(label + ": " + exception.Message); }
        }

        /// <summary>
        /// Uses the instance's own level when it resolves to a Level, otherwise the host wall's
        /// base constraint, and throws when neither does.
        /// </summary>
        private ElementId LevelFor(FamilyInstance instance)
        {
            if (document.GetElement(instance.LevelId) is Level) return instance.LevelId;
            OpeningHostInfo host = OpeningHostResolver.Resolve(instance, panelWalls);
            if (host.Wall != null)
            {
                Parameter p = host.Wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
                if (p != null && document.GetElement(p.AsElementId()) is Level) return p.AsElementId();
            }
            throw new InvalidOperationException("Representative opening has no resolvable project level.");
        }

        private double LevelElevation(FamilyInstance instance)
        {
            var level = document.GetElement(LevelFor(instance)) as Level;
            if (level == null) throw new InvalidOperationException("Representative opening level elevation is unavailable.");
            return level.Elevation;
        }

        /// <summary>
        /// A null template clears the view template; a template not valid for the view throws
        /// before anything is assigned.
        /// </summary>
        private static void ApplyTemplate(View view, TemplateOption template)
        {
            if (template != null && !view.IsValidViewTemplate(template.Id))
                throw new InvalidOperationException("Selected template is not valid for this view family.");
            view.ViewTemplateId = template == null ? ElementId.InvalidElementId : template.Id;
        }

        /// <summary>
        /// Hashes everything that decides the geometry of the view: unique id, kind, side
        /// (elevations only), the offset, the model points, the facing orientation and, for
        /// non-plans, the resolved exterior point. Moving, flipping or reshaping the instance
        /// changes the hash, so reuse reports a change instead of silently keeping a stale view.
        /// </summary>
        private string RequestSignature(FamilyInstance instance, RequestedViewKind kind, string side, double offsetMm)
        {
            string partition = "";
            if (kind != RequestedViewKind.Plan)
            {
                XYZ outside = OpeningHostResolver.Exterior(instance, OpeningHostResolver.Resolve(instance, panelWalls), BoundsCenter(instance));
                partition = RevitViewOwnership.Point(outside.X, outside.Y, outside.Z);
            }
            // The "R" round-trip format with invariant culture gives the same text for the same
            // double on any machine locale.
            return RevitViewOwnership.Hash(instance.UniqueId + "|" + kind + "|" + (kind == RequestedViewKind.Elevation ? side : "") + "|" + offsetMm.ToString("R", CultureInfo.InvariantCulture) + "|" +
                string.Join(";", BoundingPoints(instance).Select(p => RevitViewOwnership.Point(p.X, p.Y, p.Z))) + "|" +
                RevitViewOwnership.Point(instance.FacingOrientation.X, instance.FacingOrientation.Y, instance.FacingOrientation.Z) + "|" + partition);
        }
        /// <summary>
        /// The category label comes from comparing the category id value with a fixed value; every
        /// other category is labelled "Windows".
        /// </summary>
        private static PortableTypeIdentity Identity(FamilyInstance instance) { return new PortableTypeIdentity { Category = RevitElementId.ValueCompat(instance.Category.Id) == -2000023L ? "Doors" : "Windows", Family = instance.Symbol.Family.Name, Type = instance.Symbol.Name }; }
        /// <summary>
        /// Falls back to the geometry bounds centre when the instance is not point-based.
        /// </summary>
        private static XYZ Origin(FamilyInstance instance) { var p = instance.Location as LocationPoint; return p != null ? p.Point : BoundsCenter(instance); }
        /// <summary>
        /// A frame at the world origin gives bounds in the instance's hand, up and facing axes;
        /// their midpoint is mapped back to world coordinates.
        /// </summary>
        private static XYZ BoundsCenter(FamilyInstance instance)
        {
            var frame = Frame(instance, new XYZ(0, 0, 0)); var b = frame.Bounds(BoundingPoints(instance), 0, 0, 0);
            return ToXyz(frame.FromLocal((b.MinX + b.MaxX) / 2, (b.MinY + b.MaxY) / 2, (b.MinZ + b.MaxZ) / 2));
        }

        private static OpeningFrame Frame(FamilyInstance instance, XYZ origin)
        {
            XYZ hand = instance.HandOrientation; XYZ facing = instance.FacingOrientation;
            if (hand == null || facing == null) throw new InvalidOperationException("Opening orientation is unavailable.");
            return OpeningFrame.Create(ToVector(origin), ToVector(hand), ToVector(facing), instance.Mirrored);
        }

        private static List<Vector3> BoundingPoints(FamilyInstance instance)
        {
            return OpeningModelGeometry.Read(instance);
        }

        /// <summary>
        /// Builds a rectangular crop in the opening's Right and Facing axes. It combines the
        /// view-range representation points with four physical points spanning the opening width
        /// and ±halfDepth. halfDepth is half the host wall width (at least 1 mm), or else the
        /// largest |Z| of the opening bounds; for example, a 0.7 ft wall gives 0.35 ft. The method
        /// throws only when both sources fail, and returns the notes text.
        /// </summary>
        internal static string ApplyOrientedPlanCrop(ViewPlan view, FamilyInstance instance, double offsetMm)
        {
            XYZ origin = Origin(instance);
            var frame = Frame(instance, origin);
            double margin = PlanRepresentation.InternalMargin(offsetMm);
            string notes = "";
            var cropPoints = new List<Vector3>();
            try { cropPoints.AddRange(PlanRepresentation.Read(instance, view, frame, out notes)); }
            catch (Exception exception) { notes = "View-range representation unavailable: " + exception.Message; }
            try
            {
                var host = OpeningHostResolver.Resolve(instance, OpeningHostResolver.PanelWalls(view.Document));
                var openingPoints = OpeningBoundaryPoints(instance, host);
                var opening = frame.Bounds(openingPoints, 0, 0, 0);
                double halfDepth = host != null && host.Wall != null
                    ? Math.Max(host.Wall.Width / 2, 1.0 / 304.8)
                    : Math.Max(Math.Abs(opening.MinZ), Math.Abs(opening.MaxZ));
                foreach (double x in new[] { opening.MinX, opening.MaxX })
                    foreach (double z in new[] { -halfDepth, halfDepth })
                        cropPoints.Add(frame.FromLocal(x, 0, z));
                notes = notes + (notes.Length == 0 ? "" : " ") + "Host-opening width and wall depth retained independently of view range.";
            }
            catch (Exception exception)
            {
                if (cropPoints.Count == 0)
                    throw new InvalidOperationException("Neither visible plan geometry nor the physical host opening could define the crop. " + exception.Message);
                notes = notes + (notes.Length == 0 ? "" : " ") + "Physical opening fallback unavailable: " + exception.Message;
            }
            // The margin widens X and Z only; the Y margin is 0 because the loop is flattened to
            // one height anyway.
            var bounds = frame.Bounds(cropPoints, margin, 0, margin);
            double reference = origin.Z;
            var p1 = origin.Add(ToXyz(frame.Right.Multiply(bounds.MinX))).Add(ToXyz(frame.Facing.Multiply(bounds.MinZ)));
            var p2 = origin.Add(ToXyz(frame.Right.Multiply(bounds.MaxX))).Add(ToXyz(frame.Facing.Multiply(bounds.MinZ)));
            var p3 = origin.Add(ToXyz(frame.Right.Multiply(bounds.MaxX))).Add(ToXyz(frame.Facing.Multiply(bounds.MaxZ)));
            var p4 = origin.Add(ToXyz(frame.Right.Multiply(bounds.MinX))).Add(ToXyz(frame.Facing.Multiply(bounds.MaxZ)));
            // Every corner takes the origin's Z so the crop loop is horizontal and planar, as a
            // plan crop shape requires.
            p1 = new XYZ(p1.X, p1.Y, reference); p2 = new XYZ(p2.X, p2.Y, reference); p3 = new XYZ(p3.X, p3.Y, reference); p4 = new XYZ(p4.X, p4.Y, reference);
            var loop = new CurveLoop(); loop.Append(Line.CreateBound(p1, p2)); loop.Append(Line.CreateBound(p2, p3)); loop.Append(Line.CreateBound(p3, p4)); loop.Append(Line.CreateBound(p4, p1));
            view.CropBoxActive = true; view.CropBoxVisible = false;
            ViewCropRegionShapeManager shape = view.GetCropRegionShapeManager();
            if (!shape.CanHaveShape) throw new InvalidOperationException("Selected plan type does not support an oriented crop.");
            shape.SetCropShape(loop);
            // Annotation crop is turned on when editable, and after regeneration it must read 1; a
            // template-locked value of 0 throws.
            Parameter annotationCrop = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
            if (annotationCrop != null && !annotationCrop.IsReadOnly) annotationCrop.Set(1);
            view.Document.Regenerate();
            if (annotationCrop != null && annotationCrop.AsInteger() != 1)
                throw new InvalidOperationException("Revit did not retain the plan annotation crop; distant view markers could distort sheet placement.");
            return notes;
        }

        /// <summary>
        /// Defaults the side to "Exterior".
        /// </summary>
        internal static string NormalizePlanOrientation(Document document, ViewPlan view, FamilyInstance instance)
        {
            return NormalizePlanOrientation(document, view, instance, "Exterior");
        }

        /// <summary>
        /// Never throws. Failures are returned as text starting "Plan orientation not applied",
        /// which is the prefix CreatePlan looks for.
        /// </summary>
        internal static string NormalizePlanOrientation(Document document, ViewPlan view, FamilyInstance instance, string elevationSide)
        {
            try { return NormalizePlanOrientationCore(document, view, instance, elevationSide); }
            catch (Exception exception) { return "Plan orientation not applied: " + exception.Message; }
        }

        /// <summary>
        /// Measures the on-screen angle of the opening facing in the crop axes. The target is -90
        /// degrees (facing points down) for Exterior and +90 degrees for Interior. The crop
        /// boundary element is rotated about a vertical line through the crop centre by the
        /// normalized difference. For example, a facing at 0 with an Exterior target gives a delta
        /// of π/2. After one corrective rotation, a remaining error above 0.5 degrees throws.
        /// </summary>
        private static string NormalizePlanOrientationCore(Document document, ViewPlan view, FamilyInstance instance, string elevationSide)
        {
            XYZ outside = OpeningHostResolver.OpeningFacing(instance);
            bool interior = string.Equals(elevationSide, "Interior", StringComparison.OrdinalIgnoreCase);
            double target = interior ? Math.PI / 2.0 : -Math.PI / 2.0;
            string label = interior ? "IN down and OUT up" : "OUT down and IN up";
            double current = PlanScreenAngle(view, outside);
            double delta = NormalizeAngle(current - target);
            if (Math.Abs(delta) < 1e-7) return "Plan orientation already has " + label;
            Element crop = ResolvePlanCropBoundary(document, view);
            if (crop == null) throw new InvalidOperationException("The plan crop boundary could not be resolved for orientation normalization.");
            BoundingBoxXYZ box = view.CropBox; Transform transform = box == null ? null : box.Transform;
            if (transform == null) throw new InvalidOperationException("The plan crop box has no usable rotation axis.");
            XYZ centre = transform.OfPoint(box.Min.Add(box.Max).Multiply(0.5));
            ElementTransformUtils.RotateElement(document, crop.Id,
                Line.CreateBound(centre, centre.Add(XYZ.BasisZ)), delta);
            document.Regenerate();
            double verified = NormalizeAngle(PlanScreenAngle(view, outside) - target);
            if (Math.Abs(verified) > 0.5 * Math.PI / 180.0)
            {
                box = view.CropBox; transform = box == null ? null : box.Transform;
                if (transform == null) throw new InvalidOperationException("The rotated plan crop box has no usable verification axis.");
                centre = transform.OfPoint(box.Min.Add(box.Max).Multiply(0.5));
                ElementTransformUtils.RotateElement(document, crop.Id,
                    Line.CreateBound(centre, centre.Add(XYZ.BasisZ)), verified);
                document.Regenerate();
                verified = NormalizeAngle(PlanScreenAngle(view, outside) - target);
            }
            if (Math.Abs(verified) > 0.5 * Math.PI / 180.0)
                throw new InvalidOperationException("Revit did not retain the required plan orientation: " + label + ".");
            return "Plan orientation normalized from the opening family so " + label;
        }

        /// <summary>
        /// Finds the crop boundary element by collecting the view's elements with the crop hidden
        /// and again with it shown. The new elements that have a bounding box are candidates, and
        /// the one with the largest summed face area wins. The original visibility is restored in
        /// finally even when a step throws. Returns null if nothing new appeared.
        /// </summary>
        private static Element ResolvePlanCropBoundary(Document document, ViewPlan view)
        {
            bool original = view.CropBoxVisible;
            List<Element> added;
            try
            {
                view.CropBoxVisible = false;
                document.Regenerate();
                HashSet<long> baseline = new HashSet<long>(new FilteredElementCollector(document, view.Id)
                    .WhereElementIsNotElementType().Select(item => RevitElementId.ValueCompat(item.Id)));
                view.CropBoxVisible = true;
                document.Regenerate();
                added = new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType()
                    .Where(item => item != null && !baseline.Contains(RevitElementId.ValueCompat(item.Id)) && item.get_BoundingBox(view) != null).ToList();
            }
            finally { view.CropBoxVisible = original; document.Regenerate(); }
            return added.OrderByDescending(item =>
            {
                BoundingBoxXYZ bounds = item.get_BoundingBox(view);
                if (bounds == null) return 0.0;
                XYZ size = bounds.Max.Subtract(bounds.Min);
                return Math.Abs(size.X * size.Y) + Math.Abs(size.X * size.Z) + Math.Abs(size.Y * size.Z);
            }).FirstOrDefault();
        }

        /// <summary>
        /// Uses the crop box axes when there is a crop box, otherwise the view's right and up
        /// directions; atan2 of the up and right projections gives the angle in (-π, π].
        /// </summary>
        private static double PlanScreenAngle(ViewPlan view, XYZ outside)
        {
            BoundingBoxXYZ box = view.CropBox;
            XYZ right = box == null ? view.RightDirection : box.Transform.BasisX;
            XYZ up = box == null ? view.UpDirection : box.Transform.BasisY;
            return Math.Atan2(outside.DotProduct(up), outside.DotProduct(right));
        }

        /// <summary>
        /// Wraps the angle into (-π, π]; for example, 3π/2 becomes -π/2 and -π becomes π.
        /// </summary>
        private static double NormalizeAngle(double value)
        {
            while (value > Math.PI) value -= 2.0 * Math.PI;
            while (value <= -Math.PI) value += 2.0 * Math.PI;
            return value;
        }

        /// <summary>
        /// Fits the crop box in its own local coordinates around the given points. side pads X, and
        /// the top is padded by vertical but never more than 350 mm. The bottom is placed at
        /// bottomWorldZ when given and the view's up axis is close to vertical (|dot| &gt; 0.9);
        /// otherwise it is the lowest point minus vertical. depth widens Z when given, and
        /// otherwise Z is kept. X and Y must survive regeneration within 0.5 mm or the method
        /// throws.
        /// </summary>
        private static void ApplyViewCrop(View view, IEnumerable<Vector3> points, double side, double vertical,
            double? depth, double? bottomWorldZ = null)
        {
            BoundingBoxXYZ box = view.CropBox;
            if (box == null) throw new InvalidOperationException("Created view has no crop box.");
            Transform inverse = box.Transform.Inverse;
            var bounds = new LocalBounds();
            foreach (Vector3 point in points) bounds.Include(ToVector(inverse.OfPoint(ToXyz(point))));
            double bottom = bottomWorldZ.HasValue && Math.Abs(box.Transform.BasisY.DotProduct(XYZ.BasisZ)) > 0.9
                ? inverse.OfPoint(new XYZ(box.Transform.Origin.X, box.Transform.Origin.Y, bottomWorldZ.Value)).Y
                : bounds.MinY - vertical;
            box.Min = new XYZ(bounds.MinX - side, bottom, depth.HasValue ? bounds.MinZ - depth.Value : box.Min.Z);
            box.Max = new XYZ(bounds.MaxX + side, bounds.MaxY + Math.Min(vertical, MaximumTopCropOffsetMm / 304.8), depth.HasValue ? bounds.MaxZ + depth.Value : box.Max.Z);
            view.CropBox = box; view.CropBoxActive = true; view.CropBoxVisible = false;
            view.Document.Regenerate();
            BoundingBoxXYZ saved = view.CropBox;
            const double tolerance = 0.5 / 304.8;
            if (Math.Abs(saved.Min.X - box.Min.X) > tolerance || Math.Abs(saved.Max.X - box.Max.X) > tolerance ||
                Math.Abs(saved.Min.Y - box.Min.Y) > tolerance || Math.Abs(saved.Max.Y - box.Max.Y) > tolerance)
                throw new InvalidOperationException("Revit did not retain the requested crop offset after template application.");
        }

        /// <summary>
        /// Only lowers the crop top, to the opening head plus the capped margin, and leaves a crop
        /// already below that limit untouched. It throws when the limit would fall at or below the
        /// crop bottom, and after setting the new top it checks that it was retained.
        /// </summary>
        internal static void LimitUpperCrop(View view, FamilyInstance instance, double offsetMm)
        {
            BoundingBoxXYZ box = view.CropBox;
            if (box == null) throw new InvalidOperationException("View crop is unavailable for the upper crop limit.");
            OpeningHostInfo host = OpeningHostResolver.Resolve(instance, OpeningHostResolver.PanelWalls(instance.Document));
            Transform inverse = box.Transform.Inverse;
            double openingHead = OpeningBoundaryPoints(instance, host).Max(point => inverse.OfPoint(ToXyz(point)).Y);
            double upperLimit = openingHead + Math.Min(PlanRepresentation.InternalMargin(offsetMm), MaximumTopCropOffsetMm / 304.8);
            if (box.Max.Y <= upperLimit) return;
            if (upperLimit <= box.Min.Y) throw new InvalidOperationException("The opening head is outside the usable view crop.");
            box.Max = new XYZ(box.Max.X, upperLimit, box.Max.Z);
            view.CropBox = box;
            view.Document.Regenerate();
            if (view.CropBox.Max.Y > upperLimit + 0.5 / 304.8)
                throw new InvalidOperationException("Revit did not retain the upper crop limit.");
        }

        /// <summary>
        /// For non-curtain wall hosts, tessellates the wall cutout loop from the IFC exporter
        /// utilities and requires at least 4 points. Curtain hosts and instances with no wall use
        /// the model geometry points.
        /// </summary>
        private static List<Vector3> OpeningBoundaryPoints(FamilyInstance instance, OpeningHostInfo host)
        {
            if (host != null && host.Wall != null && !host.Curtain)
            {
                List<Vector3> points = new List<Vector3>();
                XYZ rotation; using (CurveLoop loop = ExporterIFCUtils.GetInstanceCutoutFromWall(instance.Document, host.Wall, instance, out rotation))
                {
                    if (loop != null) foreach (Curve curve in loop) foreach (XYZ point in curve.Tessellate()) points.Add(ToVector(point));
                }
                if (points.Count < 4) throw new InvalidOperationException("Cannot read the host-wall opening boundary for view placement.");
                return points;
            }
            return BoundingPoints(instance);
        }

        /// <summary>
        /// For non-curtain wall hosts, replaces the opening points with four points at the exterior
        /// and interior face hits, spanning the opening's Z range, so the section crop covers the
        /// full wall thickness. Face lookup failures throw.
        /// </summary>
        private static List<Vector3> SectionCropPoints(FamilyInstance instance, OpeningHostInfo host,
            List<Vector3> openingPoints, XYZ center, XYZ outside)
        {
            if (host == null || host.Wall == null || host.Curtain) return openingPoints;
            XYZ exterior = WallSideAtOpening(host.Wall, ShellLayerType.Exterior, center, outside);
            XYZ interior = WallSideAtOpening(host.Wall, ShellLayerType.Interior, center, outside);
            double minZ = openingPoints.Min(point => point.Z), maxZ = openingPoints.Max(point => point.Z);
            return new List<Vector3>
            {
                new Vector3(exterior.X, exterior.Y, minZ), new Vector3(exterior.X, exterior.Y, maxZ),
                new Vector3(interior.X, interior.Y, minZ), new Vector3(interior.X, interior.Y, maxZ)
            };
        }

        /// <summary>
        /// Returns the bounding-box midpoint, not the average of the points. The check on MinX
        /// still being double.MaxValue detects that no point was included.
        /// </summary>
        private static XYZ PointsCenter(IEnumerable<Vector3> points)
        {
            var bounds = new LocalBounds();
            foreach (Vector3 point in points) bounds.Include(point);
            if (bounds.MinX == double.MaxValue) throw new InvalidOperationException("Opening boundary is unavailable.");
            return new XYZ((bounds.MinX + bounds.MaxX) / 2, (bounds.MinY + bounds.MaxY) / 2, (bounds.MinZ + bounds.MaxZ) / 2);
        }
        /// <summary>
        /// Collects every view name case-insensitively, using the current culture, and lets
        /// ViewNamePolicy.Unique choose a name that is not among them.
        /// </summary>
        private string UniqueName(string baseName)
        {
            var names = new HashSet<string>(new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().Select(view => view.Name), StringComparer.CurrentCultureIgnoreCase);
            return ViewNamePolicy.Unique(baseName, names);
        }
        /// <summary>
        /// Component-wise conversions between Revit XYZ and Vector3; they add no transform or unit
        /// change.
        /// </summary>
        private static Vector3 ToVector(XYZ point) { return new Vector3(point.X, point.Y, point.Z); }
        private static XYZ ToXyz(Vector3 point) { return new XYZ(point.X, point.Y, point.Z); }
    }
}
