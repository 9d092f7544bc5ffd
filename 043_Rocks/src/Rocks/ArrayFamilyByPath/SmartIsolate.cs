/*
 * Temporarily isolates, in the active Revit view, either the selected elements or the categories
 * of those elements, and can later put back the view's earlier temporary hide/isolate state.
 * Collect turns the selection into candidates and per-category summaries. SmartIsolatePlanner
 * filters those by the chosen categories and the mode into a plan. Apply checks the view's current
 * temporary state, then either captures a baseline of visible element ids or reuses a saved one,
 * and isolates inside a transaction. Only after a commit is the baseline stored in a static,
 * locked registry keyed by document and view id, which Restore reads back and releases.
 * SmartIsolateRibbonState watches view activation and idling, and switches the button between
 * isolate and restore labels from that registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Output of Collect. It holds one candidate for each selected element that has a category, and
    /// the categories without duplicates, sorted by name. It also counts the whole selection and
    /// the selected ids that had no element or no category.
    /// </summary>
    internal sealed class SmartIsolateContext
    {
        public SmartIsolateContext()
        {
            Candidates = new List<SmartIsolateCandidate>();
            Categories = new List<SmartIsolateCategory>();
        }

        public IList<SmartIsolateCandidate> Candidates { get; private set; }
        public IList<SmartIsolateCategory> Categories { get; private set; }
        /// <summary>
        /// Counts every selected id, including the ones also counted in UncategorizedCount.
        /// </summary>
        public int SelectedCount { get; set; }
        public int UncategorizedCount { get; set; }
    }

    /// <summary>
    /// Snapshot of one selected element. The ids are raw long values of Revit ElementIds, so the
    /// planner can work without touching the Revit API.
    /// </summary>
    internal sealed class SmartIsolateCandidate
    {
        public long ElementId { get; set; }
        public long CategoryId { get; set; }
        public string CategoryName { get; set; }
        /// <summary>
        /// False both when Revit says the element cannot be hidden and when the check threw.
        /// </summary>
        public bool ElementCanBeHidden { get; set; }
        public bool CategoryCanBeHiddenTemporarily { get; set; }
    }

    /// <summary>
    /// Per-category summary meant for display; ToString builds its label.
    /// </summary>
    internal sealed class SmartIsolateCategory
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public int SelectedElementCount { get; set; }
        public int HideableElementCount { get; set; }
        public bool CanBeHiddenTemporarily { get; set; }

        /// <summary>
        /// Example: Name "Walls", SelectedElementCount 3, CanBeHiddenTemporarily false gives "Walls
        /// (3 selected, category isolation unavailable)"; a null Name shows as "Uncategorized".
        /// </summary>
        public override string ToString()
        {
            string elements = SelectedElementCount == 1
                ? "1 selected"
                : SelectedElementCount + " selected";
            if (!CanBeHiddenTemporarily)
                elements += ", category isolation unavailable";
            return (Name ?? "Uncategorized") + "  (" + elements + ")";
        }
    }

    /// <summary>
    /// Result of the planner. In SelectedElements mode only ElementIds and SkippedElements are
    /// filled; in any other mode only CategoryIds and SkippedCategories are.
    /// </summary>
    internal sealed class SmartIsolatePlan
    {
        public SmartIsolatePlan()
        {
            ElementIds = new List<long>();
            CategoryIds = new List<long>();
        }

        public IList<long> ElementIds { get; private set; }
        public IList<long> CategoryIds { get; private set; }
        public int SkippedElements { get; set; }
        public int SkippedCategories { get; set; }

        /// <summary>
        /// When this is false, Apply returns early and never opens a transaction.
        /// </summary>
        public bool HasTargets
        {
            get { return ElementIds.Count > 0 || CategoryIds.Count > 0; }
        }
    }

    /// <summary>
    /// Applied is true only after the transaction committed and the baseline was registered for the
    /// view.
    /// </summary>
    internal sealed class SmartIsolateApplyResult
    {
        public bool Applied { get; set; }
        public bool ReplacedPreviousRun { get; set; }
        public int TargetCount { get; set; }
        public int SkippedCount { get; set; }
        public string Detail { get; set; }
    }

    /// <summary>
    /// Snapshot of a view before a run: whether temporary hide/isolate was active, and which
    /// hideable elements were visible under it. Apply treats HadTemporaryState true with an empty
    /// list as a capture that failed.
    /// </summary>
    internal sealed class SmartIsolateBaselineState
    {
        public SmartIsolateBaselineState()
        {
            VisibleElementIds = new List<long>();
        }

        public bool HadTemporaryState { get; set; }
        /// <summary>
        /// Elements whose visibility check threw while capturing. Any value above zero blocks both
        /// Apply and Restore.
        /// </summary>
        public int CaptureErrorCount { get; set; }
        public IList<long> VisibleElementIds { get; private set; }
    }

    /// <summary>
    /// Maps (document, view id) pairs to baselines. Documents are held through WeakReference, so
    /// the registry does not keep a closed document alive, and entries whose document was collected
    /// are pruned on each lookup. Documents match by reference identity, not by Equals. The class
    /// has no locking of its own; SmartIsolateSession locks around every call.
    /// </summary>
    internal sealed class SmartIsolateOwnershipRegistry
    {
        private sealed class Entry
        {
            public Entry(WeakReference document, long viewId, SmartIsolateBaselineState baseline)
            {
                Document = document;
                ViewId = viewId;
                Baseline = baseline;
            }

            public WeakReference Document { get; private set; }
            public long ViewId { get; private set; }
            /// <summary>
            /// Settable so that Register can give an existing pair a new baseline without adding a
            /// second entry.
            /// </summary>
            public SmartIsolateBaselineState Baseline { get; set; }
        }

        private readonly List<Entry> entries = new List<Entry>();

        public bool Owns(object document, long viewId)
        {
            RemoveExpired();
            return Find(document, viewId) != null;
        }

        /// <summary>
        /// A null document is ignored. An existing entry keeps its weak reference and only gets the
        /// new baseline, so each pair has at most one entry.
        /// </summary>
        public void Register(object document, long viewId, SmartIsolateBaselineState baseline)
        {
            if (document == null)
                return;
            RemoveExpired();
            Entry entry = Find(document, viewId);
            if (entry == null)
                entries.Add(new Entry(new WeakReference(document), viewId, baseline));
            else
                entry.Baseline = baseline;
        }

        /// <summary>
        /// Returns false both when the pair has no entry and when its entry holds a null baseline.
        /// </summary>
        public bool TryGetBaseline(object document, long viewId, out SmartIsolateBaselineState baseline)
        {
            RemoveExpired();
            Entry entry = Find(document, viewId);
            baseline = entry == null ? null : entry.Baseline;
            return baseline != null;
        }

        /// <summary>
        /// Removes the matching entry and, in the same pass, any entry whose document is gone.
        /// Looping backwards keeps the indices valid after RemoveAt.
        /// </summary>
        public void Release(object document, long viewId)
        {
            for (int index = entries.Count - 1; index >= 0; index--)
            {
                object target = entries[index].Document.Target;
                if (target == null || (ReferenceEquals(target, document) && entries[index].ViewId == viewId))
                    entries.RemoveAt(index);
            }
        }

        public void Clear()
        {
            entries.Clear();
        }

        /// <summary>
        /// Linear scan that returns the first entry with the same view id whose live target is this
        /// exact document object.
        /// </summary>
        private Entry Find(object document, long viewId)
        {
            foreach (Entry entry in entries)
            {
                if (entry.ViewId == viewId && ReferenceEquals(entry.Document.Target, document))
                    return entry;
            }
            return null;
        }

        private void RemoveExpired()
        {
            for (int index = entries.Count - 1; index >= 0; index--)
            {
                if (!entries[index].Document.IsAlive)
                    entries.RemoveAt(index);
            }
        }
    }

    internal static class SmartIsolatePlanner
    {
        /// <summary>
        /// Null inputs count as empty, and candidates outside the chosen categories are ignored.
        /// Example: category 5 has candidates 10 and 11 that can be hidden and one that cannot, and
        /// the chosen set is {5}. Element mode gives ElementIds [10, 11] and SkippedElements 1. Any
        /// other mode gives CategoryIds [5] if the category can be hidden temporarily, or
        /// SkippedCategories 1 if not.
        /// </summary>
        public static SmartIsolatePlan Build(
            IEnumerable<SmartIsolateCandidate> candidates,
            IEnumerable<long> selectedCategoryIds,
            SmartIsolateMode mode)
        {
            SmartIsolatePlan plan = new SmartIsolatePlan();
            HashSet<long> selectedCategories = new HashSet<long>(
                selectedCategoryIds ?? new long[0]);
            HashSet<long> elements = new HashSet<long>();
            HashSet<long> categories = new HashSet<long>();
            foreach (SmartIsolateCandidate candidate in candidates ?? new SmartIsolateCandidate[0])
            {
                if (candidate == null || !selectedCategories.Contains(candidate.CategoryId))
                    continue;
                if (mode == SmartIsolateMode.SelectedElements)
                {
                    // A hideable element seen twice is added once and not counted as skipped. Each
                    // candidate that cannot be hidden adds one skip, including duplicates.
                    if (candidate.ElementCanBeHidden && elements.Add(candidate.ElementId))
                        plan.ElementIds.Add(candidate.ElementId);
                    else if (!candidate.ElementCanBeHidden)
                        plan.SkippedElements++;
                }
                else
                {
                    if (candidate.CategoryCanBeHiddenTemporarily)
                    {
                        if (categories.Add(candidate.CategoryId))
                            plan.CategoryIds.Add(candidate.CategoryId);
                    }
                    else if (categories.Add(candidate.CategoryId))
                    {
                        plan.SkippedCategories++;
                    }
                }
            }
            return plan;
        }
    }

    /// <summary>
    /// If the view has no temporary mode, the result is Apply, even when the view is still
    /// registered; a fresh baseline then replaces the saved one. If the mode is active but the view
    /// is not registered, the existing state is captured and layered over. If both hold, the run
    /// replaces its own earlier isolation and keeps that run's saved baseline, so Restore goes back
    /// to the state before the first run.
    /// </summary>
    internal static class SmartIsolateRunPolicy
    {
        public static SmartIsolateRunDecision Evaluate(
            bool temporaryModeActive,
            bool ownedByTool)
        {
            if (!temporaryModeActive)
                return SmartIsolateRunDecision.Apply;
            if (!ownedByTool)
                return SmartIsolateRunDecision.ApplyOverExistingRevitState;
            return SmartIsolateRunDecision.ReplaceOwnedRun;
        }
    }

    internal static class SmartIsolateTransactionPolicy
    {
        /// <summary>
        /// Only a commit allows the registry to be changed. Rolled-back, pending and failed
        /// outcomes leave ownership as it was.
        /// </summary>
        public static bool CanPublishState(SmartIsolateTransactionOutcome outcome)
        {
            return outcome == SmartIsolateTransactionOutcome.Committed;
        }

        /// <summary>
        /// Example: a captured isolation whose saved ids no longer resolve gives survivorCount 0,
        /// so the result is false. With no earlier temporary state it is true even at 0, because
        /// restoring then only turns the mode off.
        /// </summary>
        public static bool CanRestoreBaseline(
            bool hadTemporaryState,
            int survivorCount,
            int captureErrorCount)
        {
            if (captureErrorCount > 0)
                return false;
            return !hadTemporaryState || survivorCount > 0;
        }
    }

    /// <summary>
    /// Single place where ElementId and its long value are converted, through ElementId.Value and
    /// the long constructor.
    /// </summary>
    internal static class SmartIsolateElementIdCodec
    {
        public static long GetValue(ElementId elementId)
        {
            return elementId.Value;
        }

        public static ElementId Create(long value)
        {
            return new ElementId(value);
        }
    }

    /// <summary>
    /// Static state for the ribbon button. restoreState caches the label last written; null forces
    /// the next Refresh to write the label again.
    /// </summary>
    internal static class SmartIsolateRibbonState
    {
        private static PushButton button;
        private static bool? restoreState;
        private static UIControlledApplication application;

        /// <summary>
        /// Calling again with the same host does nothing. Handlers are detached from the previous
        /// host before being attached to the new one, so they never run twice. Passing null only
        /// detaches them.
        /// </summary>
        public static void Start(UIControlledApplication host)
        {
            if (ReferenceEquals(application, host))
                return;
            if (application != null)
            {
                application.ViewActivated -= OnViewActivated;
                application.Idling -= OnIdling;
            }
            application = host;
            if (application == null)
                return;
            application.ViewActivated += OnViewActivated;
            application.Idling += OnIdling;
        }

        /// <summary>
        /// Detaches the handlers and unbinds the button. Bind with nulls returns at once in
        /// Refresh, because the button is null.
        /// </summary>
        public static void Stop()
        {
            if (application != null)
            {
                application.ViewActivated -= OnViewActivated;
                application.Idling -= OnIdling;
                application = null;
            }
            Bind(null, null, null);
        }

        /// <summary>
        /// Resets the cached state so the new button gets its text even when ownership has not
        /// changed.
        /// </summary>
        public static void Bind(PushButton ribbonButton, Document document, View view)
        {
            button = ribbonButton;
            restoreState = null;
            Refresh(document, view);
        }

        /// <summary>
        /// Rewrites ItemText and ToolTip only when ownership differs from the cached state, which
        /// keeps the frequent Idling calls cheap. A null document or view counts as not owned and
        /// shows the isolate label.
        /// </summary>
        public static void Refresh(Document document, View view)
        {
            if (button == null)
                return;
            bool owns = SmartIsolateSession.Owns(document, view);
            if (restoreState == owns)
                return;
            button.ItemText = owns ? "Restore\nIsolate" : "Smart\nIsolate";
            button.ToolTip = owns
                ? "Restore the view state that existed before Smart Isolate was applied."
                : "Temporarily isolate selected elements or chosen categories in the current view.";
            restoreState = owns;
        }

        /// <summary>
        /// Uses the activated view's own document, so switching between open documents checks the
        /// right registry key.
        /// </summary>
        private static void OnViewActivated(object sender, ViewActivatedEventArgs args)
        {
            View view = args.CurrentActiveView;
            Refresh(view == null ? null : view.Document, view);
        }

        /// <summary>
        /// Idling also catches changes with no view switch, such as an Apply or Restore in the same
        /// view. If the sender is not a UIApplication, the refresh runs with nulls and shows the
        /// isolate label.
        /// </summary>
        private static void OnIdling(object sender, IdlingEventArgs args)
        {
            UIApplication uiApplication = sender as UIApplication;
            UIDocument uiDocument = uiApplication == null ? null : uiApplication.ActiveUIDocument;
            Document document = uiDocument == null ? null : uiDocument.Document;
            Refresh(document, document == null ? null : document.ActiveView);
        }
    }

    internal static class SmartIsolateService
    {
        /// <summary>
        /// Checks run in order: no view, view template, then Revit's
        /// CanUseTemporaryVisibilityModes. reason is null only on success.
        /// </summary>
        public static bool TryValidateView(View view, out string reason)
        {
            if (view == null)
            {
                reason = "No active view is available.";
                return false;
            }
            if (view.IsTemplate)
            {
                reason = "View templates do not support Smart Isolate.";
                return false;
            }
            if (!view.CanUseTemporaryVisibilityModes())
            {
                reason = "This Revit view type does not support temporary hide/isolate.";
                return false;
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// A null UIDocument or Document yields an empty context. Both hide checks are made against
        /// the active view. Example: two selected walls, one of them hideable, plus one id without
        /// a category give SelectedCount 3, UncategorizedCount 1, two candidates, and one Walls
        /// category with SelectedElementCount 2 and HideableElementCount 1.
        /// </summary>
        public static SmartIsolateContext Collect(UIDocument uiDocument)
        {
            SmartIsolateContext context = new SmartIsolateContext();
            if (uiDocument == null || uiDocument.Document == null)
                return context;

            Document document = uiDocument.Document;
            View view = document.ActiveView;
            Dictionary<long, SmartIsolateCategory> categories = new Dictionary<long, SmartIsolateCategory>();
            ICollection<ElementId> selectedIds = uiDocument.Selection.GetElementIds();
            context.SelectedCount = selectedIds.Count;
            foreach (ElementId id in selectedIds)
            {
                Element element = document.GetElement(id);
                if (element == null || element.Category == null)
                {
                    context.UncategorizedCount++;
                    continue;
                }
                Category category = element.Category;
                long categoryId = GetElementIdValue(category.Id);
                bool hideable = CanElementBeHidden(element, view);
                bool categoryHideable = CanCategoryBeHiddenTemporarily(view, category.Id);
                context.Candidates.Add(new SmartIsolateCandidate
                {
                    ElementId = GetElementIdValue(element.Id),
                    CategoryId = categoryId,
                    CategoryName = category.Name,
                    ElementCanBeHidden = hideable,
                    CategoryCanBeHiddenTemporarily = categoryHideable
                });

                SmartIsolateCategory item;
                if (!categories.TryGetValue(categoryId, out item))
                {
                    item = new SmartIsolateCategory
                    {
                        Id = categoryId,
                        Name = string.IsNullOrWhiteSpace(category.Name)
                            ? "Uncategorized" : category.Name,
                        CanBeHiddenTemporarily = categoryHideable
                    };
                    categories.Add(categoryId, item);
                }
                item.SelectedElementCount++;
                if (hideable)
                    item.HideableElementCount++;
            }

            // Sorted by display name with current-culture, case-insensitive comparison, for a
            // stable on-screen order.
            foreach (SmartIsolateCategory item in categories.Values.OrderBy(
                item => item.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                context.Categories.Add(item);
            }
            return context;
        }

        /// <summary>
        /// Expected failures come back as a result with Applied false and a Detail message, not as
        /// exceptions. Registration changes only after a committed transaction, so a failed run
        /// leaves any earlier ownership and baseline untouched.
        /// </summary>
        public static SmartIsolateApplyResult Apply(
            Document document,
            View view,
            SmartIsolateContext context,
            SmartIsolateMode mode,
            IEnumerable<long> categoryIds)
        {
            if (document == null || view == null || context == null)
                throw new ArgumentNullException("Smart Isolate requires a document, active view, and selection context.");
            SmartIsolatePlan plan = SmartIsolatePlanner.Build(context.Candidates, categoryIds, mode);
            if (!plan.HasTargets)
            {
                return new SmartIsolateApplyResult
                {
                    Applied = false,
                    SkippedCount = plan.SkippedElements + plan.SkippedCategories,
                    Detail = "None of the chosen targets can be temporarily isolated in this view."
                };
            }

            // Ownership and the temporary mode are both read before the transaction, because the
            // transaction turns that mode off.
            bool ownedByTool = SmartIsolateSession.Owns(document, view);
            bool temporaryModeActive = view.IsTemporaryHideIsolateActive();
            SmartIsolateBaselineState baseline;
            SmartIsolateRunDecision decision = SmartIsolateRunPolicy.Evaluate(
                temporaryModeActive,
                ownedByTool);
            if (decision == SmartIsolateRunDecision.ReplaceOwnedRun)
            {
                // If the view is registered but its baseline is missing, an empty baseline is
                // used; Restore then only turns temporary mode off.
                if (!SmartIsolateSession.TryGetBaseline(document, view, out baseline))
                    baseline = new SmartIsolateBaselineState();
            }
            else
            {
                baseline = CaptureBaseline(document, view, temporaryModeActive);
            }

            // An active isolation with no captured visible elements could not be rebuilt by
            // Restore, so nothing is changed.
            if (baseline.HadTemporaryState && baseline.VisibleElementIds.Count == 0)
            {
                return new SmartIsolateApplyResult
                {
                    Applied = false,
                    Detail = "The existing Revit temporary isolation could not be captured safely, so Smart Isolate made no changes."
                };
            }
            if (baseline.CaptureErrorCount > 0)
            {
                return new SmartIsolateApplyResult
                {
                    Applied = false,
                    Detail = "The existing Revit temporary isolation could not be captured completely, so Smart Isolate made no changes. Capture errors: "
                        + baseline.CaptureErrorCount + "."
                };
            }

            ICollection<ElementId> elementTargets = null;
            // When an earlier isolation exists, targets are cut down to elements that were visible
            // in it, and the result is always element isolation, even in category mode. Example:
            // baseline visible {1, 2, 3} and plan ElementIds {2, 4} give targets {2}.
            bool preservePreviousIsolation = baseline.HadTemporaryState;
            if (preservePreviousIsolation)
            {
                elementTargets = mode == SmartIsolateMode.SelectedElements
                    ? GetVisibleSelectedTargets(baseline, plan.ElementIds)
                    : GetVisibleCategoryTargets(document, view, baseline, plan.CategoryIds);
                if (elementTargets.Count == 0)
                {
                    return new SmartIsolateApplyResult
                    {
                        Applied = false,
                        Detail = "The chosen targets have no visible elements inside the existing Revit isolation."
                    };
                }
            }

            using (Transaction transaction = new Transaction(document, "ZENTANOR - Smart Isolate"))
            {
                TransactionStatus status = transaction.Start();
                if (status != TransactionStatus.Started)
                {
                    return new SmartIsolateApplyResult
                    {
                        Applied = false,
                        Detail = "Revit did not start the Smart Isolate transaction. Status: " + status + "."
                    };
                }
                // The existing mode is turned off inside the same transaction, so a rollback
                // undoes this step together with the new isolation.
                if (temporaryModeActive)
                    view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                // elementTargets is null only when no earlier isolation is kept, and then the
                // planned element ids are used.
                if (mode == SmartIsolateMode.SelectedElements || preservePreviousIsolation)
                    view.IsolateElementsTemporary(elementTargets ?? ToElementIds(plan.ElementIds));
                else
                    view.IsolateCategoriesTemporary(ToElementIds(plan.CategoryIds));
                TransactionStatus commitStatus = transaction.Commit();
                if (!SmartIsolateTransactionPolicy.CanPublishState(
                    ToTransactionOutcome(commitStatus)))
                {
                    return new SmartIsolateApplyResult
                    {
                        Applied = false,
                        Detail = "Revit did not commit Smart Isolate. The saved ownership state was not changed. Status: "
                            + commitStatus + "."
                    };
                }
            }

            // Registration happens only on this path, after the commit check has passed.
            SmartIsolateSession.Register(document, view, baseline);
            return new SmartIsolateApplyResult
            {
                Applied = true,
                ReplacedPreviousRun = ownedByTool,
                TargetCount = preservePreviousIsolation
                    ? elementTargets.Count
                    : mode == SmartIsolateMode.SelectedElements
                        ? plan.ElementIds.Count
                        : plan.CategoryIds.Count,
                SkippedCount = plan.SkippedElements + plan.SkippedCategories,
                Detail = baseline.HadTemporaryState
                    ? "Smart Isolate is active over the previous Revit temporary isolation."
                    : mode == SmartIsolateMode.SelectedElements
                        ? "Selected elements are isolated temporarily in the current view."
                        : "The chosen categories are isolated temporarily in the current view."
            };
        }

        /// <summary>
        /// Fails when the view has no registered baseline. With an earlier temporary state it
        /// isolates again the saved ids that still exist and can be hidden; without one it only
        /// turns temporary mode off. The entry is released only after a commit, so a failed Restore
        /// can be tried again.
        /// </summary>
        public static bool Restore(Document document, View view, out string detail)
        {
            SmartIsolateBaselineState baseline;
            if (!SmartIsolateSession.TryGetBaseline(document, view, out baseline))
            {
                detail = "Smart Isolate has no owned temporary state for this view.";
                return false;
            }
            int missingCount = 0;
            // missingCount stays 0 when there was no earlier temporary state, because no saved ids
            // are checked then.
            ICollection<ElementId> elementIds = baseline.HadTemporaryState
                ? GetExistingHideableIds(document, view, baseline.VisibleElementIds, out missingCount)
                : new List<ElementId>();
            if (!SmartIsolateTransactionPolicy.CanRestoreBaseline(
                baseline.HadTemporaryState,
                elementIds.Count,
                baseline.CaptureErrorCount))
            {
                string reason = baseline.CaptureErrorCount > 0
                    ? "The saved Revit temporary isolation is incomplete. The current view and snapshot were preserved without changes."
                    : "None of the saved Revit temporary-isolation elements still exist or can be restored. The current view and snapshot were preserved without changes.";
                detail = reason;
                return false;
            }

            using (Transaction transaction = new Transaction(document, "ZENTANOR - Restore Smart Isolate"))
            {
                TransactionStatus status = transaction.Start();
                if (status != TransactionStatus.Started)
                {
                    detail = "Revit did not start the Restore transaction. The current view and snapshot were preserved. Status: "
                        + status + ".";
                    return false;
                }
                if (view.IsTemporaryHideIsolateActive())
                    view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                if (baseline.HadTemporaryState)
                    view.IsolateElementsTemporary(elementIds);
                TransactionStatus commitStatus = transaction.Commit();
                if (!SmartIsolateTransactionPolicy.CanPublishState(
                    ToTransactionOutcome(commitStatus)))
                {
                    detail = "Revit did not commit Restore. The saved snapshot remains owned and was not released. Status: "
                        + commitStatus + ".";
                    return false;
                }
            }

            SmartIsolateSession.Release(document, view);
            string successDetail = baseline.HadTemporaryState
                ? "The previous Revit temporary isolation was restored for the current view."
                : "Smart Isolate was removed and the current view returned to its previous normal state.";
            detail = successDetail;
            // Reports the ids that were deleted or can no longer be hidden, which were left out of
            // the restored isolation.
            if (missingCount > 0)
                detail += " Elements deleted since the snapshot could not be restored: " + missingCount + ".";
            return true;
        }

        /// <summary>
        /// With no active temporary mode, returns an empty baseline with HadTemporaryState false.
        /// Otherwise it asks, for every non-type element in the view that can be hidden, whether
        /// that element is visible under temporary hide/isolate. An exception counts as a capture
        /// error instead of stopping the loop, so Apply can refuse a partial snapshot.
        /// </summary>
        private static SmartIsolateBaselineState CaptureBaseline(
            Document document,
            View view,
            bool temporaryModeActive)
        {
            SmartIsolateBaselineState baseline = new SmartIsolateBaselineState
            {
                HadTemporaryState = temporaryModeActive
            };
            if (!temporaryModeActive)
                return baseline;

            ICollection<ElementId> elementIds = new FilteredElementCollector(document, view.Id)
                .WhereElementIsNotElementType()
                .ToElementIds();
            foreach (ElementId id in elementIds)
            {
                Element element = document.GetElement(id);
                if (element == null || !CanElementBeHidden(element, view))
                    continue;
                try
                {
                    if (view.IsElementVisibleInTemporaryViewMode(
                        TemporaryViewMode.TemporaryHideIsolate, id))
                    {
                        baseline.VisibleElementIds.Add(GetElementIdValue(id));
                    }
                }
                catch
                {
                    baseline.CaptureErrorCount++;
                }
            }
            return baseline;
        }

        /// <summary>
        /// Keeps the baseline's visible ids whose element still exists, has a category in the
        /// chosen set, and can still be hidden in the view.
        /// </summary>
        private static ICollection<ElementId> GetVisibleCategoryTargets(
            Document document,
            View view,
            SmartIsolateBaselineState baseline,
            IEnumerable<long> categoryIds)
        {
            HashSet<long> categories = new HashSet<long>(categoryIds ?? new long[0]);
            List<ElementId> result = new List<ElementId>();
            foreach (long value in baseline.VisibleElementIds)
            {
                ElementId id = ToElementId(value);
                Element element = document.GetElement(id);
                if (element != null && element.Category != null
                    && categories.Contains(GetElementIdValue(element.Category.Id))
                    && CanElementBeHidden(element, view))
                {
                    result.Add(id);
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps, in plan order, the selected ids that were visible in the baseline; ids outside it
        /// are dropped.
        /// </summary>
        private static ICollection<ElementId> GetVisibleSelectedTargets(
            SmartIsolateBaselineState baseline,
            IEnumerable<long> selectedElementIds)
        {
            HashSet<long> visibleIds = new HashSet<long>(baseline.VisibleElementIds);
            return ToElementIds(selectedElementIds.Where(visibleIds.Contains));
        }

        /// <summary>
        /// missingCount covers both deleted elements and elements that can no longer be hidden in
        /// the view.
        /// </summary>
        private static ICollection<ElementId> GetExistingHideableIds(
            Document document,
            View view,
            IEnumerable<long> values,
            out int missingCount)
        {
            List<ElementId> result = new List<ElementId>();
            missingCount = 0;
            foreach (long value in values ?? new long[0])
            {
                ElementId id = ToElementId(value);
                Element element = document.GetElement(id);
                if (element == null || !CanElementBeHidden(element, view))
                    missingCount++;
                else
                    result.Add(id);
            }
            return result;
        }

        /// <summary>
        /// Any status other than Committed, RolledBack or Pending maps to Failed, which can never
        /// publish state.
        /// </summary>
        private static SmartIsolateTransactionOutcome ToTransactionOutcome(TransactionStatus status)
        {
            if (status == TransactionStatus.Committed)
                return SmartIsolateTransactionOutcome.Committed;
            if (status == TransactionStatus.RolledBack)
                return SmartIsolateTransactionOutcome.RolledBack;
            if (status == TransactionStatus.Pending)
                return SmartIsolateTransactionOutcome.Pending;
            return SmartIsolateTransactionOutcome.Failed;
        }

        public static long GetElementIdValue(ElementId elementId)
        {
            return SmartIsolateElementIdCodec.GetValue(elementId);
        }

        private static ICollection<ElementId> ToElementIds(IEnumerable<long> values)
        {
            List<ElementId> result = new List<ElementId>();
            foreach (long value in values)
                result.Add(ToElementId(value));
            return result;
        }

        private static ElementId ToElementId(long value)
        {
            return SmartIsolateElementIdCodec.Create(value);
        }

        /// <summary>
        /// An exception from CanBeHidden counts as not hideable, so one bad element cannot abort
        /// collecting, capturing or restoring.
        /// </summary>
        private static bool CanElementBeHidden(Element element, View view)
        {
            try
            {
                return element.CanBeHidden(view);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An exception from the category check counts as not hideable temporarily, so the category
        /// is only skipped in category mode.
        /// </summary>
        private static bool CanCategoryBeHiddenTemporarily(View view, ElementId categoryId)
        {
            try
            {
                return view.CanCategoryBeHiddenTemporary(categoryId);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Process-wide front for the ownership registry, keyed by the document object and the view's
    /// id value. Every access is under one lock, and a null document or view gives false or does
    /// nothing.
    /// </summary>
    internal static class SmartIsolateSession
    {
        private static readonly object SyncRoot = new object();
        private static readonly SmartIsolateOwnershipRegistry Registry =
            new SmartIsolateOwnershipRegistry();

        public static bool Owns(Document document, View view)
        {
            if (document == null || view == null)
                return false;
            lock (SyncRoot)
            {
                return Registry.Owns(
                    document,
                    SmartIsolateService.GetElementIdValue(view.Id));
            }
        }

        public static void Register(Document document, View view, SmartIsolateBaselineState baseline)
        {
            if (document == null || view == null)
                return;
            lock (SyncRoot)
            {
                Registry.Register(
                    document,
                    SmartIsolateService.GetElementIdValue(view.Id),
                    baseline);
            }
        }

        public static bool TryGetBaseline(
            Document document,
            View view,
            out SmartIsolateBaselineState baseline)
        {
            baseline = null;
            if (document == null || view == null)
                return false;
            lock (SyncRoot)
            {
                return Registry.TryGetBaseline(
                    document,
                    SmartIsolateService.GetElementIdValue(view.Id),
                    out baseline);
            }
        }

        public static void Release(Document document, View view)
        {
            if (document == null || view == null)
                return;
            lock (SyncRoot)
            {
                Registry.Release(
                    document,
                    SmartIsolateService.GetElementIdValue(view.Id));
            }
        }

        /// <summary>
        /// Empties the registry for every document and view under the same lock.
        /// </summary>
        internal static void ClearForTests()
        {
            lock (SyncRoot)
            {
                Registry.Clear();
            }
        }
    }
}
