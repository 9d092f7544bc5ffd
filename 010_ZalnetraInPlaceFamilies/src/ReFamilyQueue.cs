/*
 * Holds the string rules for which modes, scopes and item statuses are valid at each batch stage.
 * It also provides a Revit selection filter that narrows picks to either in-place or loadable
 * family instances. Apply reuses the current selection, or hides the window and prompts when
 * nothing is selected. It then keeps only the elements that pass the same filter and writes them
 * back as the selection.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.InPlaceFamilies
{
    internal static class ReFamilyQueue
    {
        internal static bool SupportsMode(string mode)
        {
            return mode == "Assembly" || mode == "Independent";
        }

        internal static bool SupportsScope(string scope)
        {
            return scope == "Selected" || scope == "All in Current View" || scope == "Whole Project";
        }

        internal static bool CanRequestDeletion(string status)
        {
            return status == "Created" || status == "Passed";
        }

        internal static bool OpenReviewAfter(string stage)
        {
            return stage == "Check";
        }

        /// <summary>
        /// True only in the Create stage when the same non-empty failure text repeats, e.g.
        /// previous "X" and current "X". An empty current value never pauses.
        /// </summary>
        internal static bool PauseForRepeatedFailure(string stage, string previous, string current)
        {
            return stage == "Create" && !string.IsNullOrEmpty(current) && previous == current;
        }

        /// <summary>
        /// An item is due at most once per stage. Create takes unattempted Pending or Failed items,
        /// Check takes any unattempted item not Deleted, Delete takes unattempted Created or Passed
        /// items, and any other stage takes none.
        /// </summary>
        internal static bool Needs(string stage, string status, bool attempted)
        {
            if (stage == "Create")
            {
                return !attempted && (status == "Pending" || status == "Failed");
            }

            if (stage == "Check")
            {
                return !attempted && status != "Deleted";
            }

            return stage == "Delete" && !attempted && CanRequestDeletion(status);
        }
    }

    internal sealed class ReFamilySelection : ISelectionFilter
    {
        private readonly bool inPlace;

        private ReFamilySelection(bool value)
        {
            inPlace = value;
        }

        /// <summary>
        /// Elements that are not family instances, or instances without a symbol or family, resolve
        /// to a null family and are rejected.
        /// </summary>
        public bool AllowElement(Element element)
        {
            FamilyInstance instance = element as FamilyInstance;
            Family family = instance == null || instance.Symbol == null
                ? null : instance.Symbol.Family;
            return ReFamilySelectionPolicy.Matches(family != null,
                family != null && family.IsInPlace, inPlace);
        }

        /// <summary>
        /// Rejecting every reference limits picking to whole elements.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position)
        {
            return false;
        }

        internal static void Apply(UIDocument uiDocument, ReFamilyWindow window, bool inPlace)
        {
            ReFamilySelection filter = new ReFamilySelection(inPlace);
            var previous = uiDocument.Selection.GetElementIds().ToList();
            // The user is prompted only when nothing was selected. An existing selection is
            // filtered instead, and the window stays visible.
            bool hide = previous.Count == 0;
            try
            {
                var picked = previous;
                if (hide)
                {
                    window.Hide();
                    picked = uiDocument.Selection.PickObjects(ObjectType.Element, filter,
                        inPlace ? "Select model in-place elements" : "Select loadable family instances")
                        .Select(reference => reference.ElementId)
                        .Distinct().ToList();
                }

                // A pre-existing selection may hold any kind of element, so every id is checked
                // against the filter again. Picked ids pass through the same check.
                var created = picked.Where(id =>
                    filter.AllowElement(uiDocument.Document.GetElement(id))).Distinct().ToList();
                uiDocument.Selection.SetElementIds(created);
                window.Status.Text = created.Count + (inPlace
                    ? " model in-place selected." : " loadable family instances selected.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                uiDocument.Selection.SetElementIds(previous);
                window.Status.Text = "Selection cancelled. Previous selection kept.";
            }
            finally
            {
                // The window is shown again only if this call hid it and it still exists.
                if (hide && !window.IsDisposed)
                {
                    window.Show();
                    window.Activate();
                }
            }
        }
    }

    internal static class ReFamilySelectionPolicy
    {
        /// <summary>
        /// Non-instances never match. Instances match when their in-place flag equals the requested
        /// one.
        /// </summary>
        internal static bool Matches(bool isFamilyInstance, bool isInPlace, bool wantInPlace)
        {
            return isFamilyInstance && isInPlace == wantInPlace;
        }
    }
}
