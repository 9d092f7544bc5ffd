/*
 * Creates a disposable 3D view that shows the results of a plane-alignment inspection, and later
 * deletes that view again. Start checks that any earlier session has been cleaned up and deletes
 * leftover views that carry this tool's ownership record. It then builds the view (phase,
 * orientation, section box, overrides on failed hosts), isolates and zooms to the targets, stores
 * a per-result visibility verdict, and opens the results window. When the window asks for cleanup,
 * the request is routed through a Revit external event to TryCleanup. TryCleanup moves the user
 * off the view, deletes it, and checks that it is gone. The static active field lets only one
 * session be live at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace Zalnetra.PlaneAlignmentCheck
{
    /// <summary>
    /// Acts as its own external-event handler, so cleanup that the modeless window requests runs
    /// inside a Revit API context through Execute.
    /// </summary>
    internal sealed class InspectionViewSession : IExternalEventHandler
    {
        /// <summary>
        /// Surface transparency applied to failed hosts by CreateFailureStyle; internal so other
        /// code can read it.
        /// </summary>
        internal const int FailureSurfaceTransparency = 10;
        /// <summary>
        /// Base name for created views; UniqueViewName adds a numeric or GUID suffix when the name
        /// is taken.
        /// </summary>
        private const string TemporaryViewPrefix = "ZENTANOR Plane Alignment - Temporary";
        /// <summary>
        /// The three field names must match an existing schema with the same GUID; otherwise
        /// GetOrCreateOwnershipSchema throws.
        /// </summary>
        private const string ToolIdentityField = "ToolIdentity";
        private const string SessionIdField = "SessionId";
        private const string ViewUniqueIdField = "ViewUniqueId";
        /// <summary>
        /// Fixed identity of the ownership schema; orphan detection in later runs looks the schema
        /// up by this value.
        /// </summary>
        private static readonly Guid OwnershipSchemaGuid =
            new Guid("b63da9cf-3c76-41fb-9400-b213164c6a31");
        /// <summary>
        /// The single live session; Start refuses to continue while its cleanup cannot finish, and
        /// FinishSuccessfulCleanup clears it.
        /// </summary>
        private static InspectionViewSession active;
        private readonly Document document;
        private readonly ElementId originalViewId;
        private readonly ElementId inspectionViewId;
        /// <summary>
        /// Created in the constructor and bound to this instance; disposed only in
        /// FinishSuccessfulCleanup.
        /// </summary>
        private readonly ExternalEvent cleanupEvent;
        /// <summary>
        /// Assigned by Start after the view is prepared, so it stays null if setup fails before the
        /// window exists.
        /// </summary>
        private InspectionResultsWindow window;
        private readonly CleanupLifecycle cleanup = new CleanupLifecycle();

        private InspectionViewSession(Document document, ElementId originalViewId, ElementId inspectionViewId)
        {
            this.document = document;
            this.originalViewId = originalViewId;
            this.inspectionViewId = inspectionViewId;
            cleanupEvent = ExternalEvent.Create(this);
        }

        /// <summary>
        /// Throws on any setup failure, after first trying to remove the view it created, so a
        /// failed run leaves no tool view behind when removal succeeds.
        /// </summary>
        internal static void Start(UIApplication application, IList<AlignmentInspectionResult> results,
            string referenceDescription, bool exact, decimal toleranceMillimetres)
        {
            if (application == null || application.ActiveUIDocument == null)
                throw new InvalidOperationException("An active Revit document is required.");
            // A leftover session is cleaned up here first; if its view cannot be deleted, the new
            // run stops and reports the recorded failure reason.
            if (active != null && !active.TryCleanup(application))
                throw new InvalidOperationException("The prior inspection view could not be removed. Retry its cleanup before starting another run. "
                    + active.cleanup.LastFailure);

            UIDocument ui = application.ActiveUIDocument;
            // Runs before the active view is read, because removing an orphan that is currently
            // active switches the active view to another one.
            RemoveVerifiedOwnedOrphanViews(ui);
            Document document = ui.Document;
            ElementId originalViewId = ui.ActiveView.Id;
            // Starts as invalid so the catch block can tell whether a view was created before the
            // exception.
            ElementId createdViewId = ElementId.InvalidElementId;
            InspectionViewSession session = null;
            try
            {
                HashSet<string> framedKeys;
                string setupNote;
                createdViewId = CreateInspectionView(document, ui.ActiveView, results, out framedKeys, out setupNote);
                session = new InspectionViewSession(document, originalViewId, createdViewId);
                // Registered as active before the view is activated, so an exception after this
                // point is handled by session.TryCleanup rather than a plain delete.
                active = session;

                View3D view = document.GetElement(createdViewId) as View3D;
                ui.ActiveView = view;
                // Collects distinct valid host-document ids of results that have a target; these
                // are isolated, zoomed to and later checked for presence.
                ICollection<ElementId> hostOrLinkIds = results.Where(item => item.Target != null)
                    .Select(item => item.HostElementId).Where(id => id != null && !id.Equals(ElementId.InvalidElementId)).Distinct().ToList();
                // Isolation problems come back as a note rather than an exception, so the run
                // continues without isolation.
                string isolationNote = ApplyTemporaryIsolation(document, view, hostOrLinkIds);
                if (hostOrLinkIds.Count > 0)
                {
                    try
                    {
                        // A zoom failure is also turned into a note; the view stays open and
                        // unzoomed.
                        ui.ShowElements(hostOrLinkIds);
                    }
                    catch (Exception error)
                    {
                        isolationNote = AppendNote(isolationNote,
                            "Revit could not zoom to every host or link instance: " + error.Message);
                    }
                }
                ui.RefreshActiveView();
                // Must run after isolation and refresh, since the view-scoped collector reflects
                // what the view currently shows.
                RecordQualifiedViewCandidateStatus(document, view, results, framedKeys,
                    AppendNote(setupNote, isolationNote));
                int linkedFailureCount = results.Count(item => item.Target != null && item.Target.IsLinked
                    && item.Measurement.State == AlignmentState.Fail);
                session.window = new InspectionResultsWindow(results, referenceDescription, exact,
                    toleranceMillimetres, linkedFailureCount);
                // Subscribed before Show so a cleanup request from the window always reaches this
                // session.
                session.window.CleanupRequested += session.OnCleanupRequested;
                session.window.Show();
            }
            catch
            {
                // With a session in place, normal cleanup handles activation and deletion; without
                // one, only the created id is known, so it is deleted directly. Either way the
                // original exception is rethrown.
                if (session != null)
                    session.TryCleanup(application);
                else
                    DeleteUnactivatedInspectionView(document, createdViewId);
                throw;
            }
        }

        /// <summary>
        /// Deletes a view created by a run that failed before its session existed. It does nothing
        /// when no view was created or the view is already gone, and throws when the document is
        /// read-only or the view survives the commit.
        /// </summary>
        private static void DeleteUnactivatedInspectionView(Document document, ElementId viewId)
        {
            if (document == null || viewId == null || viewId.Equals(ElementId.InvalidElementId)
                || document.GetElement(viewId) == null)
                return;
            if (document.IsReadOnly)
                throw new InvalidOperationException("The failed inspection view remains managed because the document is read-only. Retry the tool when it becomes editable.");
            using (Transaction deleteTransaction = new Transaction(document, "Remove failed ZENTANOR Plane Alignment inspection view"))
            {
                if (deleteTransaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("The failed-view cleanup transaction did not start.");
                document.Delete(viewId);
                // The view is looked up again after commit, so a commit that reports success but
                // leaves the view in place still counts as a failure.
                if (deleteTransaction.Commit() != TransactionStatus.Committed || document.GetElement(viewId) != null)
                    throw new InvalidOperationException("The failed inspection view was not removed.");
            }
        }

        /// <summary>
        /// Builds the view in one transaction and returns its id. framedKeys gets the stable keys
        /// of targets that contributed to the section box. setupNote joins the non-fatal problems
        /// met along the way, or is empty when there were none.
        /// </summary>
        private static ElementId CreateInspectionView(Document document, View original,
            IList<AlignmentInspectionResult> results, out HashSet<string> framedKeys, out string setupNote)
        {
            framedKeys = new HashSet<string>(StringComparer.Ordinal);
            StringBuilder nonfatalNotes = new StringBuilder();
            // Uses the first three-dimensional view family type found; the run cannot proceed
            // without one.
            ViewFamilyType type = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>().FirstOrDefault(item => item.ViewFamily == ViewFamily.ThreeDimensional);
            if (type == null)
                throw new InvalidOperationException("No 3D view type is available for the disposable inspection view.");

            ElementId inspectionViewId = ElementId.InvalidElementId;
            using (Transaction transaction = new Transaction(document, "ZENTANOR Plane Alignment inspection view"))
            {
                transaction.Start();
                View3D view = View3D.CreateIsometric(document, type.Id);
                view.Name = UniqueViewName(document, TemporaryViewPrefix);
                // The ownership record is written with a new session GUID in the same transaction
                // that creates the view, so a committed view always carries it.
                WriteOwnershipRecord(view, Guid.NewGuid());
                // A view template can control the view's properties, so it is detached before the
                // phase, section box and overrides are set.
                if (!view.ViewTemplateId.Equals(ElementId.InvalidElementId))
                    view.ViewTemplateId = ElementId.InvalidElementId;
                string phaseNote = ConfigureInspectionPhase(document, view);
                if (!string.IsNullOrEmpty(phaseNote))
                    nonfatalNotes.AppendLine(phaseNote);
                View3D originalView3d = original as View3D;
                if (originalView3d != null && !originalView3d.IsTemplate)
                {
                    // Copies the camera of the user's current 3D view when there is one; if
                    // copying fails, the view keeps its default isometric orientation.
                    try { view.SetOrientation(originalView3d.GetOrientation()); }
                    catch { }
                }

                HashSet<string> sectionFrameKeys = ConfigureSectionBox(view, results);
                foreach (string key in sectionFrameKeys)
                    framedKeys.Add(key);
                // Fewer framed keys than results means at least one result, including ones with no
                // target, added nothing to the box.
                if (sectionFrameKeys.Count < results.Count)
                    nonfatalNotes.AppendLine("One or more targets had no reliable bounding box for the inspection section box.");
                OverrideGraphicSettings failureStyle = CreateFailureStyle(document);
                foreach (AlignmentInspectionResult result in results)
                {
                    // Only results flagged as host failures get the override, applied by
                    // host-document id.
                    if (result.IsHostFailure)
                        view.SetElementOverrides(result.HostElementId, failureStyle);
                }

                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("The inspection-view transaction did not commit.");

                // Assigned only after a successful commit; a failed commit throws instead.
                setupNote = nonfatalNotes.ToString().Trim();
                inspectionViewId = view.Id;
            }
            return inspectionViewId;
        }

        /// <summary>
        /// Sets the view to the last phase in the document's phase list, using the first phase
        /// filter that hides no status. Returns a note explaining why it could not, or null on
        /// success.
        /// </summary>
        private static string ConfigureInspectionPhase(Document document, View3D view)
        {
            // document.Phases is in phase-sequence order, so the last one enumerated is the
            // latest.
            Phase latest = null;
            foreach (Phase phase in document.Phases)
                latest = phase;
            PhaseFilter showAll = new FilteredElementCollector(document).OfClass(typeof(PhaseFilter))
                .Cast<PhaseFilter>().FirstOrDefault(FilterShowsAllPhaseStatuses);
            if (latest == null || showAll == null)
                return "A latest phase and an all-status phase filter could not both be established; visibility is verified per result.";

            Parameter phaseParameter = view.get_Parameter(BuiltInParameter.VIEW_PHASE);
            Parameter filterParameter = view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER);
            if (phaseParameter == null || filterParameter == null || phaseParameter.IsReadOnly || filterParameter.IsReadOnly)
                return "The inspection view phase parameters are unavailable or read-only; visibility is verified per result.";
            phaseParameter.Set(latest.Id);
            filterParameter.Set(showAll.Id);
            return null;
        }

        /// <summary>
        /// True only if none of the four statuses Existing, Demolished, New and Temporary is set to
        /// DontShow; a null filter is false.
        /// </summary>
        private static bool FilterShowsAllPhaseStatuses(PhaseFilter filter)
        {
            if (filter == null)
                return false;
            foreach (ElementOnPhaseStatus status in new[]
            {
                ElementOnPhaseStatus.Existing, ElementOnPhaseStatus.Demolished,
                ElementOnPhaseStatus.New, ElementOnPhaseStatus.Temporary
            })
            {
                if (filter.GetPhaseStatusPresentation(status) == PhaseStatusPresentation.DontShow)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Builds one section box around every target whose element resolves to a bounding box, and
        /// returns the stable keys of those targets. A target that throws while resolving is
        /// skipped. If no target yields a box, the section box is left untouched.
        /// </summary>
        private static HashSet<string> ConfigureSectionBox(View3D view, IList<AlignmentInspectionResult> results)
        {
            HashSet<string> frameKeys = new HashSet<string>(StringComparer.Ordinal);
            XYZ minimum = null;
            XYZ maximum = null;
            foreach (AlignmentInspectionResult result in results)
            {
                if (result == null || result.Target == null)
                    continue;
                try
                {
                    Transform hostTransform;
                    // The returned transform maps the element's coordinates into the host model;
                    // for a linked element this places it where the link instance puts it.
                    Element element = result.Target.ResolveElement(out hostTransform);
                    BoundingBoxXYZ boundingBox = element == null ? null : element.get_BoundingBox(null);
                    if (boundingBox == null)
                        continue;
                    // The box's own transform is applied first, then the host transform, so
                    // corners land in host-model coordinates.
                    Transform combined = hostTransform.Multiply(boundingBox.Transform);
                    // All eight corners are transformed, because after rotation any corner can set
                    // a new extreme on any axis.
                    foreach (XYZ point in BoxCorners(boundingBox.Min, boundingBox.Max))
                    {
                        XYZ model = combined.OfPoint(point);
                        minimum = minimum == null ? model : new XYZ(
                            Math.Min(minimum.X, model.X), Math.Min(minimum.Y, model.Y), Math.Min(minimum.Z, model.Z));
                        maximum = maximum == null ? model : new XYZ(
                            Math.Max(maximum.X, model.X), Math.Max(maximum.Y, model.Y), Math.Max(maximum.Z, model.Z));
                    }
                    // The key is added only after every corner has been merged, so a partial
                    // failure does not mark the target as framed.
                    frameKeys.Add(result.Target.StableKey);
                }
                catch { }
            }
            if (minimum == null || maximum == null)
                return frameKeys;

            double diagonal = maximum.DistanceTo(minimum);
            // Padding is 8% of the union's diagonal but at least 1.0 in model units. For example,
            // a diagonal of 50 gives 4.0, while a diagonal of 10 gives 0.8, which is raised to
            // 1.0.
            double padding = Math.Max(1.0, diagonal * 0.08);
            view.SetSectionBox(new BoundingBoxXYZ
            {
                Transform = Transform.Identity,
                Min = new XYZ(minimum.X - padding, minimum.Y - padding, minimum.Z - padding),
                Max = new XYZ(maximum.X + padding, maximum.Y + padding, maximum.Z + padding)
            });
            view.IsSectionBoxActive = true;
            return frameKeys;
        }

        /// <summary>
        /// Yields the eight corners with z changing fastest: (min,min,min), (min,min,max),
        /// (min,max,min), and so on up to (max,max,max).
        /// </summary>
        private static IEnumerable<XYZ> BoxCorners(XYZ minimum, XYZ maximum)
        {
            for (int x = 0; x < 2; x++)
            for (int y = 0; y < 2; y++)
            for (int z = 0; z < 2; z++)
                yield return new XYZ(x == 0 ? minimum.X : maximum.X,
                    y == 0 ? minimum.Y : maximum.Y, z == 0 ? minimum.Z : maximum.Z);
        }

        /// <summary>
        /// Temporarily isolates the given ids inside a transaction. Returns null on success, or a
        /// note when there is nothing to isolate, the transaction fails, or the call throws.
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
            catch (Exception error)
            {
                return "Selection isolation was unavailable: " + error.Message;
            }
        }

        /// <summary>
        /// Sets CandidateInInspectionViewSet and VisualNote on every result with a target. The
        /// verdict is true or false for host targets, and null for linked targets or when the
        /// view-scoped collector fails. Every note starts with the setup note.
        /// </summary>
        private static void RecordQualifiedViewCandidateStatus(Document document, View view,
            IList<AlignmentInspectionResult> results, HashSet<string> framedKeys, string setupNote)
        {
            HashSet<ElementId> visibleHostOrLinkIds = null;
            try
            {
                // A view-scoped collector lists the non-type elements the view includes;
                // membership is checked by host-document id.
                visibleHostOrLinkIds = new HashSet<ElementId>(new FilteredElementCollector(document, view.Id)
                    .WhereElementIsNotElementType().ToElementIds());
            }
            catch (Exception error)
            {
                setupNote = AppendNote(setupNote,
                    "Visible-element verification failed: " + error.Message);
            }

            foreach (AlignmentInspectionResult result in results)
            {
                if (result == null || result.Target == null)
                    continue;
                bool framed = framedKeys.Contains(result.Target.StableKey);
                // When the collector failed, no result gets a true or false verdict; the note only
                // adds whether the target was framed.
                if (visibleHostOrLinkIds == null)
                {
                    result.CandidateInInspectionViewSet = null;
                    result.VisualNote = AppendNote(setupNote,
                        framed ? null : "No reliable target bounding box was available.");
                    continue;
                }

                bool hostPresent = visibleHostOrLinkIds.Contains(result.HostElementId);
                // The decision uses three inputs: whether the target is linked, whether its host
                // or link id is in the view set, and whether it was framed.
                ViewCandidateState candidateState = PlaneMath.DetermineViewCandidateState(
                    result.Target.IsLinked, hostPresent, framed);
                // Linked results never get a boolean verdict; the note says whether the link
                // instance was present and framed.
                if (candidateState == ViewCandidateState.LinkedElementUnverifiable)
                {
                    result.CandidateInInspectionViewSet = null;
                    result.VisualNote = AppendNote(setupNote, hostPresent && framed
                        ? "The view-scoped collector lists the link instance and the linked target is section-framed, but actual linked-element rendering is unverified."
                        : "The linked target is absent from the qualified host/link view set or lacks framing; actual rendering is unverified.");
                    continue;
                }
                result.CandidateInInspectionViewSet = candidateState == ViewCandidateState.HostCandidateInViewSet;
                result.VisualNote = AppendNote(setupNote, result.CandidateInInspectionViewSet.Value
                    ? "The host target is returned by the view-scoped collector and section-framed; actual pixels, occlusion, and final rendered visibility are not proven."
                    : "The host target is absent from the qualified view set or framing; phase, design option, workset, crop, or bounding-box constraints may apply.");
            }
        }

        /// <summary>
        /// Joins two notes with one space, trims each part, and treats blank parts as absent. For
        /// example, ("a ", null) gives "a", (null, " ") gives null, and ("a", "b") gives "a b".
        /// </summary>
        private static string AppendNote(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first))
                return string.IsNullOrWhiteSpace(second) ? null : second.Trim();
            if (string.IsNullOrWhiteSpace(second))
                return first.Trim();
            return first.Trim() + " " + second.Trim();
        }

        /// <summary>
        /// Builds the override used for failed hosts: projection line color and surface
        /// transparency. When the document has a solid fill pattern, it also sets a solid surface
        /// foreground in the same color; otherwise only the first two settings apply.
        /// </summary>
        private static OverrideGraphicSettings CreateFailureStyle(Document document)
        {
            OverrideGraphicSettings style = new OverrideGraphicSettings();
            Color color = new Color(220, 38, 38);
            style.SetProjectionLineColor(color);
            style.SetSurfaceTransparency(FailureSurfaceTransparency);
            FillPatternElement solid = new FilteredElementCollector(document).OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>().FirstOrDefault(item => item.GetFillPattern().IsSolidFill);
            if (solid != null)
            {
                style.SetSurfaceForegroundPatternId(solid.Id);
                style.SetSurfaceForegroundPatternColor(color);
            }
            return style;
        }

        /// <summary>
        /// Returns the registered schema when all three fields exist, and throws when it exists
        /// without them. Otherwise it registers a new schema whose read and write access are
        /// public.
        /// </summary>
        private static Schema GetOrCreateOwnershipSchema()
        {
            Schema schema = Schema.Lookup(OwnershipSchemaGuid);
            if (schema != null)
            {
                if (schema.GetField(ToolIdentityField) == null || schema.GetField(SessionIdField) == null
                    || schema.GetField(ViewUniqueIdField) == null)
                    throw new InvalidOperationException("The Plane Alignment ownership schema is incompatible; no orphan view was touched.");
                return schema;
            }
            SchemaBuilder builder = new SchemaBuilder(OwnershipSchemaGuid);
            builder.SetSchemaName("ZENTANORPlaneAlignmentInspectionOwnershipV1");
            builder.SetDocumentation("Exact ownership record for disposable ZENTANOR Plane Alignment inspection views.");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(ToolIdentityField, typeof(string));
            builder.AddSimpleField(SessionIdField, typeof(string));
            builder.AddSimpleField(ViewUniqueIdField, typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Stores the tool identity string, the session GUID in "D" format and the view's UniqueId
        /// on the view; must run inside an open transaction, as it does in CreateInspectionView.
        /// </summary>
        private static void WriteOwnershipRecord(View view, Guid sessionId)
        {
            if (view == null || sessionId == Guid.Empty)
                throw new InvalidOperationException("A valid view and session identity are required for ownership.");
            Schema schema = GetOrCreateOwnershipSchema();
            Entity entity = new Entity(schema);
            entity.Set(schema.GetField(ToolIdentityField), "ZENTANOR.PlaneAlignmentCheck.InspectionView/v1");
            entity.Set(schema.GetField(SessionIdField), sessionId.ToString("D"));
            entity.Set(schema.GetField(ViewUniqueIdField), view.UniqueId);
            view.SetEntity(entity);
        }

        /// <summary>
        /// Read-only check used for orphan detection. It returns false when the schema is missing
        /// or incomplete, when the view has no valid entity, or when reading throws. Otherwise the
        /// stored strings and the view's current UniqueId go to InspectionOwnership.IsExactOwner.
        /// </summary>
        private static bool HasExactOwnershipRecord(View view)
        {
            if (view == null)
                return false;
            Schema schema = Schema.Lookup(OwnershipSchemaGuid);
            if (schema == null || schema.GetField(ToolIdentityField) == null || schema.GetField(SessionIdField) == null
                || schema.GetField(ViewUniqueIdField) == null)
                return false;
            try
            {
                Entity entity = view.GetEntity(schema);
                if (entity == null || !entity.IsValid())
                    return false;
                return InspectionOwnership.IsExactOwner(entity.Get<string>(schema.GetField(ToolIdentityField)),
                    entity.Get<string>(schema.GetField(SessionIdField)),
                    entity.Get<string>(schema.GetField(ViewUniqueIdField)), view.UniqueId);
            }
            catch { return false; }
        }

        /// <summary>
        /// Deletes every non-template view that has an exact ownership record. It does nothing when
        /// there are none, and throws when the document is read-only, when an owned view is active
        /// and no other view can be activated, or when any owned view survives the commit.
        /// </summary>
        private static void RemoveVerifiedOwnedOrphanViews(UIDocument ui)
        {
            if (ui == null || ui.Document == null)
                return;
            Document document = ui.Document;
            List<View> owned = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>()
                .Where(view => !view.IsTemplate && HasExactOwnershipRecord(view)).ToList();
            if (owned.Count == 0)
                return;
            if (document.IsReadOnly)
                throw new InvalidOperationException("A prior tool-owned inspection view still exists and the document is read-only. Retry when it becomes editable.");

            List<ElementId> orphanIds = owned.Select(view => view.Id).ToList();
            // UniqueIds are kept as well as ElementIds, so the check after commit can look the
            // views up both ways.
            List<string> orphanUniqueIds = owned.Select(view => view.UniqueId).ToList();
            if (ui.ActiveView != null && owned.Any(view => view.Id.Equals(ui.ActiveView.Id)))
            {
                // TryActivateView runs inside FirstOrDefault, so views are tried in collector
                // order until one actually becomes active, and the search stops there.
                View adoptiveView = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>()
                    .FirstOrDefault(view => !view.IsTemplate && !orphanIds.Any(id => id.Equals(view.Id))
                        && TryActivateView(ui, view));
                // Also rechecks the active view, since activation must really have moved away from
                // every owned view before deletion.
                if (adoptiveView == null || orphanIds.Any(id => id.Equals(ui.ActiveView.Id)))
                    throw new InvalidOperationException("A prior inspection view is active and no fallback view could be activated for cleanup.");
            }

            using (Transaction transaction = new Transaction(document, "Remove orphaned ZENTANOR Plane Alignment views"))
            {
                if (transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("The orphaned-view cleanup transaction did not start.");
                foreach (ElementId orphanId in orphanIds)
                {
                    if (document.GetElement(orphanId) != null)
                        document.Delete(orphanId);
                }
                if (transaction.Commit() != TransactionStatus.Committed
                    || orphanIds.Any(id => document.GetElement(id) != null)
                    || orphanUniqueIds.Any(uniqueId => document.GetElement(uniqueId) != null))
                    throw new InvalidOperationException("A prior tool-owned inspection view could not be removed and remains managed.");
            }
        }

        /// <summary>
        /// Returns baseName when no view has that name, comparing case-insensitively. Otherwise it
        /// tries suffixes 2 to 9999: if "name" and "name 2" both exist, "name 3" is returned. After
        /// that it falls back to a GUID suffix.
        /// </summary>
        private static string UniqueViewName(Document document, string baseName)
        {
            HashSet<string> existing = new HashSet<string>(new FilteredElementCollector(document).OfClass(typeof(View))
                .Cast<View>().Select(view => view.Name), StringComparer.OrdinalIgnoreCase);
            if (!existing.Contains(baseName))
                return baseName;
            for (int suffix = 2; suffix < 10000; suffix++)
            {
                string candidate = baseName + " " + suffix.ToString();
                if (!existing.Contains(candidate))
                    return candidate;
            }
            return baseName + " " + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// The window cannot edit the document directly, so the request is raised as an external
        /// event. A rejected raise or an exception is recorded and shown in the window, which stays
        /// subscribed so the user can retry.
        /// </summary>
        private void OnCleanupRequested(object sender, EventArgs args)
        {
            if (cleanup.Complete)
                return;
            try
            {
                ExternalEventRequest request = cleanupEvent.Raise();
                if (request != ExternalEventRequest.Accepted)
                {
                    cleanup.Record(CleanupAttemptOutcome.ExternalEventRejected,
                        "Revit did not accept the cleanup request: " + request.ToString() + ".");
                    ShowCleanupFailure();
                }
            }
            catch (Exception error)
            {
                cleanup.Record(CleanupAttemptOutcome.ExternalEventRejected,
                    "The cleanup request failed: " + error.Message);
                ShowCleanupFailure();
            }
        }

        /// <summary>
        /// Called by Revit in an API context after cleanupEvent is raised; the result is kept in
        /// cleanup rather than returned.
        /// </summary>
        public void Execute(UIApplication application) { TryCleanup(application); }

        public string GetName() { return "ZENTANOR Plane Alignment inspection cleanup"; }

        /// <summary>
        /// Returns true when the view is gone or the document is closed. Returns false, after
        /// recording the reason and showing it in the window, when the document is read-only, no
        /// other view can be activated, or deletion fails or throws.
        /// </summary>
        private bool TryCleanup(UIApplication application)
        {
            if (cleanup.Complete)
                return true;
            // A closed or invalid document leaves nothing to delete here, so the attempt counts as
            // successful.
            if (document == null || !document.IsValidObject)
            {
                cleanup.Record(CleanupAttemptOutcome.DocumentClosed, null);
                FinishSuccessfulCleanup();
                return true;
            }
            if (document.IsReadOnly)
            {
                cleanup.Record(CleanupAttemptOutcome.ReadOnlyDocument, "The document is temporarily read-only.");
                ShowCleanupFailure();
                return false;
            }

            try
            {
                UIDocument ui = application == null ? null : application.ActiveUIDocument;
                // An active view cannot be deleted, so when this document is showing the
                // inspection view, the original view is tried first and then any other
                // non-template view.
                if (ui != null && ui.Document.Equals(document) && ui.ActiveView != null
                    && ui.ActiveView.Id.Equals(inspectionViewId))
                {
                    View original = document.GetElement(originalViewId) as View;
                    if (!TryActivateView(ui, original))
                    {
                        bool activated = false;
                        foreach (View candidate in new FilteredElementCollector(document).OfClass(typeof(View))
                            .Cast<View>().Where(item => !item.IsTemplate && !item.Id.Equals(inspectionViewId)))
                        {
                            if (TryActivateView(ui, candidate))
                            {
                                activated = true;
                                break;
                            }
                        }
                        if (!activated)
                        {
                            cleanup.Record(CleanupAttemptOutcome.ViewActivationFailed,
                                "No valid view could be activated before deleting the inspection view.");
                            ShowCleanupFailure();
                            return false;
                        }
                    }
                }

                View created = document.GetElement(inspectionViewId) as View;
                // Rechecked after the activation attempts, because activation can fail silently.
                bool stillActive = ui != null && ui.Document.Equals(document) && ui.ActiveView != null
                    && ui.ActiveView.Id.Equals(inspectionViewId);
                // A view that is already missing counts as verified removal, so repeated cleanup
                // calls still succeed.
                if (created == null)
                {
                    cleanup.Record(CleanupAttemptOutcome.VerifiedRemoved, null);
                    FinishSuccessfulCleanup();
                    return true;
                }
                if (stillActive)
                {
                    cleanup.Record(CleanupAttemptOutcome.ViewActivationFailed,
                        "The inspection view is still active and cannot be deleted.");
                    ShowCleanupFailure();
                    return false;
                }

                using (Transaction transaction = new Transaction(document, "Remove ZENTANOR Plane Alignment inspection view"))
                {
                    TransactionStatus start = transaction.Start();
                    if (start != TransactionStatus.Started)
                    {
                        cleanup.Record(CleanupAttemptOutcome.DeleteFailed,
                            "The cleanup transaction did not start: " + start.ToString() + ".");
                        ShowCleanupFailure();
                        return false;
                    }
                    document.Delete(inspectionViewId);
                    TransactionStatus commit = transaction.Commit();
                    // Success requires both a committed transaction and a failed lookup of the
                    // view id.
                    if (commit != TransactionStatus.Committed || document.GetElement(inspectionViewId) != null)
                    {
                        cleanup.Record(CleanupAttemptOutcome.DeleteFailed,
                            "The cleanup transaction was not verified: " + commit.ToString() + ".");
                        ShowCleanupFailure();
                        return false;
                    }
                }
                cleanup.Record(CleanupAttemptOutcome.VerifiedRemoved, null);
                FinishSuccessfulCleanup();
                return true;
            }
            catch (Exception error)
            {
                cleanup.Record(CleanupAttemptOutcome.DeleteFailed,
                    "The inspection view could not be removed: " + error.Message);
                ShowCleanupFailure();
                return false;
            }
        }

        /// <summary>
        /// Returns true only when reading the active view back confirms the switch; templates, null
        /// input and exceptions all give false.
        /// </summary>
        private static bool TryActivateView(UIDocument ui, View view)
        {
            if (ui == null || view == null || view.IsTemplate)
                return false;
            try
            {
                ui.ActiveView = view;
                return ui.ActiveView != null && ui.ActiveView.Id.Equals(view.Id);
            }
            catch { return false; }
        }

        /// <summary>
        /// Shows the latest recorded failure in the window when it is still open; the window
        /// remains open so cleanup can be requested again.
        /// </summary>
        private void ShowCleanupFailure()
        {
            if (window != null && !window.IsDisposed)
                window.ShowCleanupFailure(cleanup.LastFailure);
        }

        /// <summary>
        /// Acts only when the lifecycle reports completion. It unsubscribes from the window and
        /// closes it, then disposes the external event. It clears active only if active still
        /// refers to this session, so a newer session is not cleared. The nested finally blocks let
        /// the later steps run even when an earlier one throws.
        /// </summary>
        private void FinishSuccessfulCleanup()
        {
            if (!cleanup.Complete)
                return;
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
                try { cleanupEvent.Dispose(); }
                finally
                {
                    if (ReferenceEquals(active, this))
                        active = null;
                }
            }
        }
    }
}
