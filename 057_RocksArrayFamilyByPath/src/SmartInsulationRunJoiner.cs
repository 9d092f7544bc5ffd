/*
 * Joins two stored insulation runs into one new run. It checks that exactly two runs were selected
 * and that both share one drawing view, then reads each run's stored record and turns it into a
 * recipe. The two recipes are merged with the chosen corner handling, and the merged recipe is
 * rendered as a new element. Overrides, comments, hidden state and pin state are carried over from
 * the inputs before the inputs are deleted. Rendering happens first, while the inputs still exist
 * to be read.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Combines two Smart Insulation runs in one drawing view into a new run
    /// with corner arbitration and deletes the two input runs.
    /// </summary>
    internal static class SmartInsulationRunJoiner
    {
        public static ElementId Join(
            Document document,
            ICollection<ElementId> selection,
            SmartInsulationTypeLibrary library,
            InsulationDrawOptions corner)
        {
            // Later steps index runs[0] and runs[1] directly, so any count other than two is
            // rejected up front.
            if (selection.Count != 2)
                throw new InvalidOperationException("Select exactly two existing Smart Insulation runs to join.");
            List<Element> runs = selection.Select(document.GetElement).ToList();
            // A selected id that no longer resolves gives a null element and is rejected here,
            // together with grouped elements.
            if (runs.Any(e => e == null || e.GroupId != ElementId.InvalidElementId))
                throw new InvalidOperationException("Both runs must exist outside Revit groups.");

            // Both runs must resolve to the same view, because the frame, the hidden-state check
            // and the overrides below are all taken from that one view.
            View view = SmartInsulationFamilyContext.DrawingView(runs[0]);
            View other = SmartInsulationFamilyContext.DrawingView(runs[1]);
            if (view == null || other == null || view.Id != other.Id)
                throw new InvalidOperationException("Both runs must belong to the same drawing view.");
            if (view == null)
                throw new InvalidOperationException("The runs have no drawable owner view.");

            // This frame is used only to project a stored world path into plane coordinates, for
            // records whose recipe has no parts.
            SmartInsulationViewFrame frame = new SmartInsulationViewFrame(view, null);
            var records = new List<SmartInsulationRunRecord>();
            var recipes = new List<SmartInsulationRecipe>();
            foreach (Element run in runs)
            {
                SmartInsulationRunRecord record;
                if (!SmartInsulationStorage.TryRead(run, out record))
                    throw new InvalidOperationException("Both selected elements must contain Smart Insulation path metadata.");
                if (record.Legacy && SmartInsulationStorage.FindRunElements(document, record.RunId).Count != 1)
                    throw new InvalidOperationException("A legacy multi-piece run must be redrawn before joining.");
                records.Add(record);
                // A run with no recipe, or an empty one, becomes a one-part recipe built from its
                // stored type id and projected path.
                SmartInsulationRecipe recipe = record.Recipe == null ? new SmartInsulationRecipe() : record.Recipe.Copy();
                if (recipe.Parts.Count == 0)
                    recipe.Parts.Add(new InsulationRecipePart
                    {
                        TypeId = record.TypeId,
                        Path = record.Path.Select(frame.ToPlane).ToList()
                    });
                recipes.Add(recipe);
            }
            // In a model family, the two start points are compared along the view normal. For
            // example, start points 0.5 apart along the normal give 0.5 > 1e-6, which throws.
            if (SmartInsulationFamilyContext.IsModelFamily(document) &&
                Math.Abs((records[0].Path[0] - records[1].Path[0]).DotProduct(view.ViewDirection.Normalize())) > 1e-6)
                throw new InvalidOperationException("Both family runs must lie on the same sketch plane.");

            SmartInsulationRecipe joined = SmartInsulationRecipeJoiner.Join(recipes[0], recipes[1], corner, 1e-6);
            // The hidden states are compared before rendering, so a mismatch throws before any new
            // element exists.
            bool hidden = runs[0].IsHidden(view);
            if (hidden != runs[1].IsHidden(view))
                throw new InvalidOperationException("The runs have different hidden states. Make their visibility consistent before joining.");
            // The new element reuses the first run's RunId and path start, so it takes over the
            // first input's identity.
            Element target = SmartInsulationRenderer.RenderRecipe(document, view, joined, library, records[0].RunId, records[0].Path[0]);
            SmartInsulationFamilyContext.SetOverrides(view, target.Id, SmartInsulationFamilyContext.Overrides(view, runs[0].Id));
            Parameter mark = target.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            // The comments are the distinct non-blank comments of both inputs, joined with " | ".
            // For example, "A" and "A" give "A", while "A" and "B" give "A | B".
            if (mark != null && !mark.IsReadOnly)
                mark.Set(string.Join(" | ", runs.Select(e => e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS))
                    .Where(p => p != null).Select(p => p.AsString()).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct()));
            if (hidden && target.CanBeHidden(view))
                view.HideElements(new List<ElementId> { target.Id });

            // The new run ends up pinned if either input was pinned. Each input is unpinned before
            // it is deleted.
            bool pinned = runs.Any(e => e.Pinned);
            foreach (Element run in runs)
            {
                if (run.Pinned) run.Pinned = false;
                document.Delete(run.Id);
            }
            target.Pinned = pinned;
            return target.Id;
        }
    }
}
