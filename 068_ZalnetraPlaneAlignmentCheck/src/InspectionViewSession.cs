/*
 * Builds a disposable 3D Revit view that frames, colours and isolates the targets of a
 * plane-alignment run. It then tags each result with whether a view-scoped collector lists its
 * host or link instance, and shows a modeless results window. A static active session allows one
 * such view at a time: Start first cleans up any prior session and then deletes leftover views
 * from earlier runs. Those leftovers are found only by an extensible-storage ownership record
 * written in the same transaction that creates the view. Cleanup is requested by the window, runs
 * through an external event, and switches away from the inspection view before deleting it,
 * because the active view cannot be deleted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace Zalnetra.PlaneAlignmentCheck
{
    /// <summary>
    /// Implements IExternalEventHandler so that a cleanup request raised from the modeless window
    /// is carried out later in Revit's API context through Execute.
    /// </summary>
    internal sealed class InspectionViewSession : IExternalEventHandler
    {
        /// <summary>
        /// Surface transparency percentage that CreateFailureStyle applies to failing host
        /// elements.
        /// </summary>
        internal const int FailureSurfaceTransparency = 10;
        /// <summary>
        /// Base name for the inspection view; UniqueViewName appends a number when this name is
        /// already taken.
        /// </summary>
        private const string TemporaryViewPrefix = "ZENTANOR Plane Alignment - Temporary";
        /// <summary>
        /// Identifies the ownership schema looked up by GetOrCreateOwnershipSchema and
        /// HasExactOwnershipRecord.
        /// </summary>
        private static readonly Guid OwnershipSchemaGuid = new Guid("b63da9cf-3c76-41fb-9400-b213164c6a31");
        private const string ToolIdentityField = "ToolIdentity";
        private const string SessionIdField = "SessionId";
        private const string ViewUniqueIdField = "ViewUniqueId";
        /// <summary>
        /// The one current session. It is set in Start as soon as the view exists and is cleared
        /// only by FinishSuccessfulCleanup of that same instance.
        /// </summary>
        private static InspectionViewSession active;
        private readonly Document document;
        private readonly ElementId originalViewId;
        private readonly ElementId inspectionViewId;
        private readonly ExternalEvent cleanupEvent;
        /// <summary>
        /// Records each cleanup outcome. Its Complete flag stops repeat work, and its LastFailure
        /// text reaches the window and the Start exception.
        /// </summary>
        private readonly CleanupLifecycle cleanup = new CleanupLifecycle();
        /// <summary>
        /// Assigned only after the view has been set up in Start, so it may still be null when
        /// cleanup runs from Start's catch block.
        /// </summary>
        private InspectionResultsWindow window;

        private InspectionViewSession(
            Document document,
            ElementId originalViewId,
            ElementId inspectionViewId)
        {
            this.document = document;
            this.originalViewId = originalViewId;
            this.inspectionViewId = inspectionViewId;
            // Created in the constructor, which runs inside Start's API context, so that the
            // window can later raise it from outside that context.
            cleanupEvent = ExternalEvent.Create(this);
        }

        /// <summary>
        /// Cleans up the prior session, removes orphan views, creates the view in its own
        /// transaction, activates it, isolates targets in a second transaction, records visibility
        /// notes, and only then opens the window.
        /// </summary>
        internal static void Start(
            UIApplication application,
            IList<AlignmentInspectionResult> results,
            string referenceDescription,
            bool exact,
            decimal toleranceMillimetres)
        {
            if (application == null || application.ActiveUIDocument == null)
                throw new InvalidOperationException("An active Revit document is required.");
            // If the previous session's view cannot be removed, no second disposable view is
            // created; the prior failure text is included in the exception.
            if (active != null && !active.TryCleanup(application))
                throw new InvalidOperationException("The prior inspection view could not be removed. Retry its cleanup before starting another run. " + active.cleanup.LastFailure);
            UIDocument ui = application.ActiveUIDocument;
            RemoveVerifiedOwnedOrphanViews(ui);
            Document document = ui.Document;
            // Kept so that TryCleanup can return the user to this view before deleting the
            // inspection view.
            ElementId originalViewId = ui.ActiveView.Id;
            ElementId inspectionViewId = ElementId.InvalidElementId;
            InspectionViewSession session = null;
            try
            {
                HashSet<string> framedKeys;
                string setupNote;
                inspectionViewId = CreateInspectionView(document, ui.ActiveView, results, out framedKeys, out setupNote);
                session = new InspectionViewSession(document, originalViewId, inspectionViewId);
                // Registered before any further step so that a later exception is handled by
                // TryCleanup, which restores the original view and deletes the inspection view.
                active = session;
                View3D inspectionView = document.GetElement(inspectionViewId) as View3D;
                // The inspection view must be active here because ShowElements zooms, and
                // RefreshActiveView redraws, the active view.
                ui.ActiveView = inspectionView;
                // Collects the distinct valid HostElementId values of results that have a target;
                // for example, three failures on the same element give a single id.
                ICollection<ElementId> hostOrLinkIds = new List<ElementId>(results
                    .Where(item => item.Target != null)
                    .Select(item => item.HostElementId)
                    .Where(id => id != null && !id.Equals(ElementId.InvalidElementId))
                    .Distinct());
                string isolationNote = ApplyTemporaryIsolation(document, inspectionView, hostOrLinkIds);
                if (hostOrLinkIds.Count > 0)
                {
                    // A failed zoom is only added to the notes and does not abort the run.
                    try { ui.ShowElements(hostOrLinkIds); }
                    catch (Exception ex) { isolationNote = AppendNote(isolationNote, "Revit could not zoom to every host or link instance: " + ex.Message); }
                }
                ui.RefreshActiveView();
                RecordQualifiedViewCandidateStatus(document, inspectionView, results, framedKeys, AppendNote(setupNote, isolationNote));
                // Counts linked targets that failed, for display in the window.
                int linkedPending = results.Count(item => item.Target != null && item.Target.IsLinked && item.Measurement.State == AlignmentState.Fail);

                session.window = new InspectionResultsWindow(results, referenceDescription, exact,
                    toleranceMillimetres, linkedPending);
                // The window raises CleanupRequested; the handler only raises the external event,
                // and the deletion happens later in Execute.
                session.window.CleanupRequested += session.OnCleanupRequested;
                session.window.Show();
            }
            catch
            {
                // Without a session, the view was created but never registered, so it is deleted
                // directly. If CreateInspectionView threw, inspectionViewId is still invalid and
                // that call returns at once. A failed TryCleanup leaves active set, so the next
                // Start retries it.
                if (session != null) session.TryCleanup(application);
                else DeleteUnactivatedInspectionView(document, inspectionViewId);
                // Rethrows the original exception after the best-effort cleanup.
                throw;
            }
        }


        /// <summary>
        /// Deletes a view that never got a session. It does nothing when the id is invalid or the
        /// element is already gone, and throws if deletion cannot be confirmed.
        /// </summary>
        private static void DeleteUnactivatedInspectionView(
            Document document,
            ElementId viewId)
        {
            if (document == null || viewId == null || viewId.Equals(ElementId.InvalidElementId)
                || document.GetElement(viewId) == null)
            {
                return;
            }
            if (document.IsReadOnly)
                throw new InvalidOperationException("The failed inspection view remains managed because the document is read-only. Retry the tool when it becomes editable.");
            using (Transaction transaction = new Transaction(document, "Remove failed ZENTANOR Plane Alignment inspection view"))
            {
                if (transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("The failed-view cleanup transaction did not start.");
                document.Delete(viewId);
                // Both the commit status and the element's absence afterwards must confirm the
                // deletion.
                if (transaction.Commit() != TransactionStatus.Committed || document.GetElement(viewId) != null)
                    throw new InvalidOperationException("The failed inspection view was not removed.");
            }
        }

        /// <summary>
        /// Creates and configures the whole view in one transaction. It returns the new view id,
        /// the StableKeys of targets included in the section box, and the setup notes joined into
        /// one string.
        /// </summary>
        private static ElementId CreateInspectionView(
            Document document,
            View original,
            IList<AlignmentInspectionResult> results,
            out HashSet<string> framedKeys,
            out string setupNote)
        {
            framedKeys = new HashSet<string>(StringComparer.Ordinal);
            StringBuilder notes = new StringBuilder();
            // Uses the first view family type whose family is ThreeDimensional.
            ViewFamilyType type = new FilteredElementCollector(document)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(item => item.ViewFamily == ViewFamily.ThreeDimensional);
            if (type == null) throw new InvalidOperationException("No 3D view type is available for the disposable inspection view.");

            using (Transaction transaction = new Transaction(document, "ZENTANOR Plane Alignment inspection view"))
            {
                transaction.Start();
                View3D view = View3D.CreateIsometric(document, type.Id);
                view.Name = UniqueViewName(document, TemporaryViewPrefix);
                // The ownership record is written in the same transaction as the view, so no
                // committed view exists without it. Later runs find orphan views through this
                // record.
                WriteOwnershipRecord(view, Guid.NewGuid());
                // A view template can control the settings made below, so any template is removed
                // first.
                if (!view.ViewTemplateId.Equals(ElementId.InvalidElementId)) view.ViewTemplateId = ElementId.InvalidElementId;
                string phaseNote = ConfigureInspectionPhase(document, view);
                if (!string.IsNullOrEmpty(phaseNote)) notes.AppendLine(phaseNote);

                View3D source = original as View3D;
                // The orientation is copied only from a non-template 3D view; otherwise Revit's
                // isometric orientation is kept.
                if (source != null && !source.IsTemplate)
                {
                    try { view.SetOrientation(source.GetOrientation()); }
                    catch { /* Keep Revit's isometric orientation if the source orientation cannot be copied. */ }
                }

                HashSet<string> sectionKeys = ConfigureSectionBox(view, results);
                foreach (string key in sectionKeys) framedKeys.Add(key);
                // The count includes results without a target and duplicate keys. For example, 5
                // results with 4 distinct framed keys add the note.
                if (sectionKeys.Count < results.Count)
                {
                    notes.AppendLine("One or more targets had no reliable bounding box for the inspection section box.");
                }

                // One override style is built and reused for every failing host element.
                OverrideGraphicSettings hostFailureStyle = CreateFailureStyle(document);
                foreach (AlignmentInspectionResult result in results)
                {
                    // Only results flagged as host failures get the red override.
                    if (result.IsHostFailure)
                        view.SetElementOverrides(result.HostElementId, hostFailureStyle);
                }

                // If this throws, disposing the uncommitted transaction rolls back the view, and
                // Start's catch sees an invalid id.
                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("The inspection-view transaction did not commit.");
                setupNote = notes.ToString().Trim();
                return view.Id;
            }
        }

        /// <summary>
        /// Sets the view to the last phase with an all-status phase filter. It returns null on
        /// success, or a note that is later prefixed to every result's VisualNote.
        /// </summary>
        private static string ConfigureInspectionPhase(Document document, View3D view)
        {
            Phase latestPhase = null;
            // document.Phases is ordered from first to last, so the last item is the latest phase.
            foreach (Phase phase in document.Phases) latestPhase = phase;
            var filters = new FilteredElementCollector(document).OfClass(typeof(PhaseFilter))
                .Cast<PhaseFilter>().ToArray();
            // Picks the first phase filter that shows all four phase statuses.
            PhaseFilter showAll = filters.FirstOrDefault(FilterShowsAllPhaseStatuses);
            if (latestPhase == null || showAll == null)
                return "A latest phase and an all-status phase filter could not both be established; visibility is verified per result.";

            Parameter phaseParameter = view.get_Parameter(BuiltInParameter.VIEW_PHASE);
            Parameter phaseFilterParameter = view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER);
            if (phaseParameter == null || phaseFilterParameter == null
                || phaseParameter.IsReadOnly || phaseFilterParameter.IsReadOnly)
            {
                return "The inspection view phase parameters are unavailable or read-only; visibility is verified per result.";
            }
            phaseParameter.Set(latestPhase.Id);
            phaseFilterParameter.Set(showAll.Id);
            return null;
        }

        /// <summary>
        /// Returns true only when none of Existing, Demolished, New or Temporary is set to
        /// DontShow.
        /// </summary>
        private static bool FilterShowsAllPhaseStatuses(PhaseFilter filter)
        {
            if (filter == null) return false;
            ElementOnPhaseStatus[] statuses = new[] {
                ElementOnPhaseStatus.Existing, ElementOnPhaseStatus.Demolished,
                ElementOnPhaseStatus.New, ElementOnPhaseStatus.Temporary
            };
            return statuses.All(status => filter.GetPhaseStatusPresentation(status) != PhaseStatusPresentation.DontShow);
        }

        /// <summary>
        /// Builds one axis-aligned section box that encloses the transformed bounding boxes of all
        /// resolvable targets, and returns the StableKeys of the targets included.
        /// </summary>
        private static HashSet<string> ConfigureSectionBox(View3D view, IList<AlignmentInspectionResult> results)
        {
            HashSet<string> framed = new HashSet<string>(StringComparer.Ordinal);
            XYZ min = null, max = null;
            foreach (AlignmentInspectionResult result in results)
            {
                if (result == null || result.Target == null) continue;
                try
                {
                    Transform transform;
                    Element element = result.Target.ResolveElement(out transform);
                    // A null view argument requests the element's model bounding box.
                    BoundingBoxXYZ box = element == null ? null : element.get_BoundingBox(null);
                    if (box == null) continue;
                    // Box Min and Max are in the box's own coordinates. Combining the resolve
                    // transform with the box transform maps them to host-model space, and all
                    // eight corners are mapped so that rotated boxes are still fully enclosed.
                    Transform exact = transform.Multiply(box.Transform);
                    foreach (XYZ corner in BoxCorners(box.Min, box.Max))
                    {
                        XYZ point = exact.OfPoint(corner);
                        min = min == null ? point : new XYZ(Math.Min(min.X, point.X), Math.Min(min.Y, point.Y), Math.Min(min.Z, point.Z));
                        max = max == null ? point : new XYZ(Math.Max(max.X, point.X), Math.Max(max.Y, point.Y), Math.Max(max.Z, point.Z));
                    }
                    // A key is added only after all eight of its corners are merged into the
                    // extents.
                    framed.Add(result.Target.StableKey);
                }
                catch { /* A stale target is already a verified failure. */ }
            }
            // When no target has a bounding box, no section box is set and the view stays
            // unframed.
            if (min == null || max == null) return framed;

            double diagonal = max.DistanceTo(min);
            // The margin is 8% of the diagonal but at least 1 internal unit. A diagonal of 50
            // gives 4; a diagonal of 5 gives 0.4, which is raised to 1.
            double margin = Math.Max(1.0, diagonal * 0.08);
            // The identity transform keeps Min and Max in the same model coordinates as the
            // corners collected above.
            BoundingBoxXYZ section = new BoundingBoxXYZ
            {
                Transform = Transform.Identity,
                Min = new XYZ(min.X - margin, min.Y - margin, min.Z - margin),
                Max = new XYZ(max.X + margin, max.Y + margin, max.Z + margin)
            };
            view.SetSectionBox(section);
            view.IsSectionBoxActive = true;
            return framed;
        }

        /// <summary>
        /// Yields the eight corners of the box spanned by the two points, with x varying slowest
        /// and z fastest.
        /// </summary>
        private static IEnumerable<XYZ> BoxCorners(XYZ minimum, XYZ maximum)
        {
            for (int x = 0; x < 2; x++)
            for (int y = 0; y < 2; y++)
            for (int z = 0; z < 2; z++)
                yield return new XYZ(x == 0 ? minimum.X : maximum.X, y == 0 ? minimum.Y : maximum.Y, z == 0 ? minimum.Z : maximum.Z);
        }

        /// <summary>
        /// Applies temporary isolation in its own transaction after the view has been committed and
        /// activated. It returns null on success or a note on failure, and never throws.
        /// </summary>
        private static string ApplyTemporaryIsolation(Document document, View view, ICollection<ElementId> hostOrLinkIds)
        {
            if (hostOrLinkIds == null || hostOrLinkIds.Count == 0)
                return "No host or link instance could be isolated in the inspection view.";
            try
            {
                using (Transaction transaction = new Transaction(document, "Isolate Plane Alignment targets"))
                {
                    if (transaction.Start() != TransactionStatus.Started)
                        return "The selection-isolation transaction did not start.";
                    view.IsolateElementsTemporary(hostOrLinkIds);
                    if (transaction.Commit() != TransactionStatus.Committed)
                        return "Selection isolation did not commit.";
                }
                return null;
            }
            catch (Exception ex) { return "Selection isolation was unavailable: " + ex.Message; }
        }

        /// <summary>
        /// Sets each result's CandidateInInspectionViewSet, which is true, false or null when
        /// unverifiable, and its VisualNote, based on whether the view-scoped collector lists the
        /// host id and whether the target was framed.
        /// </summary>
        private static void RecordQualifiedViewCandidateStatus(
            Document document,
            View view,
            IList<AlignmentInspectionResult> results,
            HashSet<string> framedKeys,
            string setupNote)
        {
            HashSet<ElementId> ids = null;
            try
            {
                // A collector scoped to the view id returns only the elements Revit considers part
                // of that view.
                ids = new HashSet<ElementId>(new FilteredElementCollector(document, view.Id)
                    .WhereElementIsNotElementType().ToElementIds());
            }
            catch (Exception ex) { setupNote = AppendNote(setupNote, "Visible-element verification failed: " + ex.Message); }

            foreach (AlignmentInspectionResult result in results)
            {
                if (result == null || result.Target == null) continue;
                bool framed = framedKeys.Contains(result.Target.StableKey);
                // When the collector failed, no result gets a true or false state; each keeps only
                // a note.
                if (ids == null)
                {
                    result.CandidateInInspectionViewSet = null;
                    // The section-box vertices are a conservative proxy for the box
                    // framing, but they do not prove camera visibility or rendering.
                    result.VisualNote = AppendNote(setupNote, framed ? null : "No reliable target bounding box was available.");
                    continue;
                }
                // Membership is checked for HostElementId, not for the target element itself.
                bool listed = ids.Contains(result.HostElementId);
                ViewCandidateState state = PlaneMath.DetermineViewCandidateState(
                    result.Target.IsLinked, listed, framed);
                if (state == ViewCandidateState.LinkedElementUnverifiable)
                {
                    result.CandidateInInspectionViewSet = null;
                    result.VisualNote = AppendNote(setupNote, listed && framed
                        ? "The view-scoped collector lists the link instance and the linked target is section-framed, but actual linked-element rendering is unverified."
                        : "The linked target is absent from the qualified host/link view set or lacks framing; actual rendering is unverified.");
                }
                else
                {
                    // True only for HostCandidateInViewSet; every other non-linked state becomes
                    // false.
                    result.CandidateInInspectionViewSet = state == ViewCandidateState.HostCandidateInViewSet;
                    result.VisualNote = AppendNote(setupNote, result.CandidateInInspectionViewSet == true
                        ? "The host target is returned by the view-scoped collector and section-framed; actual pixels, occlusion, and final rendered visibility are not proven."
                        : "The host target is absent from the qualified view set or framing; phase, design option, workset, crop, or bounding-box constraints may apply.");
                }
            }
        }

        /// <summary>
        /// Joins two notes with a single space after trimming, and returns null when both are
        /// blank. ("A ", null) gives "A"; (" ", "") gives null; ("A", " B") gives "A B".
        /// </summary>
        private static string AppendNote(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first)) return string.IsNullOrWhiteSpace(second) ? null : second.Trim();
            if (string.IsNullOrWhiteSpace(second)) return first.Trim();
            return first.Trim() + " " + second.Trim();
        }

        /// <summary>
        /// Builds the failure override: red projection lines, FailureSurfaceTransparency, and a red
        /// solid surface fill when a solid fill pattern exists.
        /// </summary>
        private static OverrideGraphicSettings CreateFailureStyle(Document document)
        {
            OverrideGraphicSettings settings = new OverrideGraphicSettings();
            Autodesk.Revit.DB.Color red = new Autodesk.Revit.DB.Color(220, 38, 38);
            settings.SetProjectionLineColor(red);
            settings.SetSurfaceTransparency(FailureSurfaceTransparency);

            // Uses the first solid fill pattern found. Without one, only the line colour and
            // transparency are applied.
            FillPatternElement solidFill = new FilteredElementCollector(document)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(item => item.GetFillPattern().IsSolidFill);
            if (solidFill != null)
            {
                settings.SetSurfaceForegroundPatternId(solidFill.Id);
                settings.SetSurfaceForegroundPatternColor(red);
            }
            return settings;
        }

        /// <summary>
        /// Reuses a registered schema with this GUID only if it has all three fields; otherwise it
        /// builds a new one.
        /// </summary>
        private static Schema GetOrCreateOwnershipSchema()
        {
            Schema existing = Schema.Lookup(OwnershipSchemaGuid);
            if (existing != null)
            {
                if (existing.GetField(ToolIdentityField) == null
                    || existing.GetField(SessionIdField) == null
                    || existing.GetField(ViewUniqueIdField) == null)
                {
                    // Throws instead of writing records into an incompatible schema. From
                    // WriteOwnershipRecord this happens inside the view transaction, so the new
                    // view is rolled back.
                    throw new InvalidOperationException("The Plane Alignment ownership schema is incompatible; no orphan view was touched.");
                }
                return existing;
            }
            SchemaBuilder builder = new SchemaBuilder(OwnershipSchemaGuid);
            builder.SetSchemaName("ZENTANORPlaneAlignmentInspectionOwnershipV1");
            builder.SetDocumentation("Exact ownership record for disposable ZENTANOR Plane Alignment inspection views.");
            // Public read and write access lets any add-in read and set these entities.
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(ToolIdentityField, typeof(string));
            builder.AddSimpleField(SessionIdField, typeof(string));
            builder.AddSimpleField(ViewUniqueIdField, typeof(string));
            return builder.Finish();
        }

        private static void WriteOwnershipRecord(View view, Guid sessionId)
        {
            if (view == null || sessionId == Guid.Empty)
                throw new InvalidOperationException("A valid view and session identity are required for ownership.");
            Schema schema = GetOrCreateOwnershipSchema();
            Entity entity = new Entity(schema);
            // The tool identity, the session Guid in "D" format and the view's own UniqueId are
            // all later checked together by InspectionOwnership.IsExactOwner.
            entity.Set(schema.GetField(ToolIdentityField), "ZENTANOR.PlaneAlignmentCheck.InspectionView/v1");
            entity.Set(schema.GetField(SessionIdField), sessionId.ToString("D"));
            entity.Set(schema.GetField(ViewUniqueIdField), view.UniqueId);
            view.SetEntity(entity);
        }

        /// <summary>
        /// Returns false rather than throwing when the schema, a field or the entity is missing, or
        /// when reading fails, so unrelated views are never treated as orphans.
        /// </summary>
        private static bool HasExactOwnershipRecord(View view)
        {
            if (view == null) return false;
            Schema schema = Schema.Lookup(OwnershipSchemaGuid);
            if (schema == null || schema.GetField(ToolIdentityField) == null
                || schema.GetField(SessionIdField) == null || schema.GetField(ViewUniqueIdField) == null)
            {
                return false;
            }
            try
            {
                Entity entity = view.GetEntity(schema);
                if (entity == null || !entity.IsValid()) return false;
                return InspectionOwnership.IsExactOwner(
                    entity.Get<string>(schema.GetField(ToolIdentityField)),
                    entity.Get<string>(schema.GetField(SessionIdField)),
                    entity.Get<string>(schema.GetField(ViewUniqueIdField)),
                    view.UniqueId);
            }
            catch { return false; }
        }

        /// <summary>
        /// Deletes every non-template view that carries an exact ownership record. It does nothing
        /// when none exist and throws whenever a view cannot be removed.
        /// </summary>
        private static void RemoveVerifiedOwnedOrphanViews(UIDocument ui)
        {
            if (ui == null || ui.Document == null) return;
            Document document = ui.Document;
            // Only the fixed record written by this tool is eligible. Name matching,
            // ownership-looking schemas, and other tools' owner identities are ignored.
            List<View> orphans = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>()
                .Where(view => !view.IsTemplate && HasExactOwnershipRecord(view)).ToList();
            if (orphans.Count == 0) return;
            // A read-only document blocks the run only when orphan views actually exist.
            if (document.IsReadOnly)
                throw new InvalidOperationException("A prior tool-owned inspection view still exists and the document is read-only. Retry when it becomes editable.");

            List<ElementId> orphanIds = orphans.Select(view => view.Id).ToList();
            List<string> orphanUniqueIds = orphans.Select(view => view.UniqueId).ToList();
            // The active view cannot be deleted, so another view is activated first when an orphan
            // is active.
            if (ui.ActiveView != null && orphans.Any(view => view.Id.Equals(ui.ActiveView.Id)))
            {
                // TryActivateView runs inside FirstOrDefault, so views are tried in collector
                // order until one actually becomes active.
                View replacement = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>()
                    .FirstOrDefault(view => !view.IsTemplate && !orphanIds.Any(id => id.Equals(view.Id))
                        && TryActivateView(ui, view));
                // The active view is checked again because a view counts as replaced only if the
                // switch really happened.
                if (replacement == null || orphanIds.Any(id => id.Equals(ui.ActiveView.Id)))
                    throw new InvalidOperationException("A prior inspection view is active and no fallback view could be activated for cleanup.");
            }

            using (Transaction transaction = new Transaction(document, "Remove orphaned ZENTANOR Plane Alignment views"))
            {
                if (transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("The orphaned-view cleanup transaction did not start.");
                foreach (ElementId id in orphanIds)
                    if (document.GetElement(id) != null) document.Delete(id);
                // Removal is confirmed both by ElementId and by UniqueId after commit.
                if (transaction.Commit() != TransactionStatus.Committed || orphanIds.Any(id => document.GetElement(id) != null)
                    || orphanUniqueIds.Any(uniqueId => document.GetElement(uniqueId) != null))
                {
                    throw new InvalidOperationException("A prior tool-owned inspection view could not be removed and remains managed.");
                }
            }
        }

        /// <summary>
        /// Compares names case-insensitively. If the base name and "base 2" are taken, it returns
        /// "base 3". After indexes 2 to 9999 are exhausted, it appends a Guid.
        /// </summary>
        private static string UniqueViewName(Document document, string baseName)
        {
            HashSet<string> names = new HashSet<string>(
                new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().Select(view => view.Name),
                StringComparer.OrdinalIgnoreCase);
            if (!names.Contains(baseName)) return baseName;
            for (int index = 2; index < 10000; index++)
            {
                string candidate = baseName + " " + index;
                if (!names.Contains(candidate)) return candidate;
            }
            return baseName + " " + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Runs in the window's context, not the API context, so it only raises the event. A
        /// rejected or failed request is recorded and shown, and the window stays open.
        /// </summary>
        private void OnCleanupRequested(object sender, EventArgs args)
        {
            if (cleanup.Complete) return;
            try
            {
                ExternalEventRequest request = cleanupEvent.Raise();
                if (request != ExternalEventRequest.Accepted)
                {
                    cleanup.Record(CleanupAttemptOutcome.ExternalEventRejected,
                        "Revit did not accept the cleanup request: " + request + ".");
                    ShowCleanupFailure();
                }
            }
            catch (Exception ex)
            {
                cleanup.Record(CleanupAttemptOutcome.ExternalEventRejected,
                    "The cleanup request failed: " + ex.Message);
                ShowCleanupFailure();
            }
        }

        /// <summary>
        /// Revit calls this in API context after an accepted Raise.
        /// </summary>
        public void Execute(UIApplication application)
        {
            TryCleanup(application);
        }

        public string GetName() { return "ZENTANOR Plane Alignment inspection cleanup"; }

        /// <summary>
        /// Returns true once the view is confirmed gone or its document is closed. On false, the
        /// failure is recorded and shown, and active is kept so that a later request or Start can
        /// retry.
        /// </summary>
        private bool TryCleanup(UIApplication application)
        {
            if (cleanup.Complete) return true;
            // A closed document has nothing left to delete, so this counts as a successful
            // cleanup.
            if (document == null || !document.IsValidObject)
            {
                cleanup.Record(CleanupAttemptOutcome.DocumentClosed, null);
                FinishSuccessfulCleanup();
                return true;
            }
            if (document.IsReadOnly)
            {
                cleanup.Record(CleanupAttemptOutcome.ReadOnlyDocument,
                    "The document is temporarily read-only.");
                ShowCleanupFailure();
                return false;
            }
            try
            {
                UIDocument ui = application == null ? null : application.ActiveUIDocument;
                // Applies only when the inspection view is the active view of this same document.
                // The original view is tried first, then every other non-template view.
                if (ui != null && ui.Document.Equals(document) && ui.ActiveView != null
                    && ui.ActiveView.Id.Equals(inspectionViewId))
                {
                    View original = document.GetElement(originalViewId) as View;
                    if (!TryActivateView(ui, original))
                    {
                        bool replacementActivated = false;
                        foreach (View candidate in new FilteredElementCollector(document)
                            .OfClass(typeof(View)).Cast<View>()
                            .Where(item => !item.IsTemplate && !item.Id.Equals(inspectionViewId)))
                        {
                            if (TryActivateView(ui, candidate)) { replacementActivated = true; break; }
                        }
                        if (!replacementActivated)
                        {
                            cleanup.Record(CleanupAttemptOutcome.ViewActivationFailed,
                                "No valid view could be activated before deleting the inspection view.");
                            ShowCleanupFailure();
                            return false;
                        }
                    }
                }

                View view = document.GetElement(inspectionViewId) as View;
                // Recomputed because the activation attempt above may have changed the active
                // view.
                bool isActiveInspectionView = ui != null && ui.Document.Equals(document)
                    && ui.ActiveView != null && ui.ActiveView.Id.Equals(inspectionViewId);
                // A view that no longer exists counts as removed.
                if (view == null)
                {
                    cleanup.Record(CleanupAttemptOutcome.VerifiedRemoved, null);
                    FinishSuccessfulCleanup();
                    return true;
                }
                if (isActiveInspectionView)
                {
                    cleanup.Record(CleanupAttemptOutcome.ViewActivationFailed,
                        "The inspection view is still active and cannot be deleted.");
                    ShowCleanupFailure();
                    return false;
                }

                using (Transaction transaction = new Transaction(document, "Remove ZENTANOR Plane Alignment inspection view"))
                {
                    TransactionStatus startStatus = transaction.Start();
                    if (startStatus != TransactionStatus.Started)
                    {
                        cleanup.Record(CleanupAttemptOutcome.DeleteFailed,
                            "The cleanup transaction did not start: " + startStatus + ".");
                        ShowCleanupFailure();
                        return false;
                    }
                    document.Delete(inspectionViewId);
                    TransactionStatus commitStatus = transaction.Commit();
                    // Deletion counts only when the commit succeeded and the element can no longer
                    // be found.
                    if (commitStatus != TransactionStatus.Committed || document.GetElement(inspectionViewId) != null)
                    {
                        cleanup.Record(CleanupAttemptOutcome.DeleteFailed,
                            "The cleanup transaction was not verified: " + commitStatus + ".");
                        ShowCleanupFailure();
                        return false;
                    }
                }
                cleanup.Record(CleanupAttemptOutcome.VerifiedRemoved, null);
                FinishSuccessfulCleanup();
                return true;
            }
            catch (Exception ex)
            {
                cleanup.Record(CleanupAttemptOutcome.DeleteFailed,
                    "The inspection view could not be removed: " + ex.Message);
                ShowCleanupFailure();
                return false;
            }
        }

        /// <summary>
        /// Assigns the view, then confirms it is really active. Templates, nulls and exceptions
        /// return false.
        /// </summary>
        private static bool TryActivateView(UIDocument ui, View view)
        {
            if (ui == null || view == null || view.IsTemplate) return false;
            try
            {
                ui.ActiveView = view;
                return ui.ActiveView != null && ui.ActiveView.Id.Equals(view.Id);
            }
            catch { return false; }
        }

        /// <summary>
        /// Shows the last failure only when the window exists and has not been disposed.
        /// </summary>
        private void ShowCleanupFailure()
        {
            if (window != null && !window.IsDisposed) window.ShowCleanupFailure(cleanup.LastFailure);
        }

        /// <summary>
        /// Returns early unless the recorded outcome marked cleanup complete. It unsubscribes
        /// before closing the window so that closing does not raise another cleanup request.
        /// </summary>
        private void FinishSuccessfulCleanup()
        {
            if (!cleanup.Complete) return;
            try
            {
                if (window != null && !window.IsDisposed)
                {
                    window.CleanupRequested -= OnCleanupRequested;
                    window.CloseAfterVerifiedCleanup();
                }
            }
            finally
            {
                // The nested finally clears active even if Dispose throws, and only when it still
                // refers to this instance.
                try { cleanupEvent.Dispose(); }
                finally { if (ReferenceEquals(active, this)) active = null; }
            }
        }
    }
}
