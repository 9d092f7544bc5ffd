/*
 * Checks whether a view can take graphic overrides, captures an element's overrides as a named
 * preset, and applies a preset to elements from a given selection or by repeated picking.
 * ApplyBatch expands the selected ids into individual elements, opening groups recursively. It
 * hands them to GraphicTransactionCoordinator with a wrapper that gives each element its own
 * sub-transaction inside one outer transaction. GraphicOverrideCodec.TryApply does the per-element
 * work, and RunInteractiveLoad calls ApplyBatch once per picked element.
 */
using System;
using System.Collections.Generic;
using DB = Autodesk.Revit.DB;
using UI = Autodesk.Revit.UI;
using UISEL = Autodesk.Revit.UI.Selection;

namespace ZENTANOR.Tools.GraphicProperties
{
    internal static class GraphicPropertiesService
    {
        /// <summary>
        /// A view qualifies only if it exists, is not a template, belongs to a non-family document,
        /// and reports that graphic overrides are allowed.
        /// </summary>
        public static bool IsSupportedView(DB.View view)
        {
            return view != null
                && !view.IsTemplate
                && view.Document != null
                && !view.Document.IsFamilyDocument
                && view.AreGraphicsOverridesAllowed();
        }

        /// <summary>
        /// A null name becomes an empty name, SavedUtc is the current UTC time in the round-trip
        /// "o" format, and SourceCategory is null for uncategorized elements.
        /// </summary>
        public static GraphicPreset CapturePreset(DB.Document document, DB.View view, DB.Element source, string name)
        {
            string category = source.Category == null ? null : source.Category.Name;
            return new GraphicPreset
            {
                Name = (name ?? string.Empty).Trim(),
                SourceCategory = category,
                SavedUtc = DateTime.UtcNow.ToString("o"),
                Snapshot = GraphicOverrideCodec.Capture(document, view, source)
            };
        }

        public static int ApplyBatch(
            DB.Document document,
            DB.View view,
            IEnumerable<DB.ElementId> selectedIds,
            GraphicPreset preset,
            GraphicLoadStrength strength)
        {
            // A null selection, or one that resolves to no elements, returns 0 without opening a
            // transaction.
            IList<DB.Element> targets = ExpandTargets(document, selectedIds);
            if (targets.Count == 0)
                return 0;

            int loaded = 0;
            using (RevitGraphicBatchTransaction transaction = new RevitGraphicBatchTransaction(document))
            {
                // The lambda reports each element's success to the coordinator, and its returned
                // count is passed straight back.
                loaded = GraphicTransactionCoordinator.ApplyBatch(
                    targets,
                    transaction,
                    target => GraphicOverrideCodec.TryApply(document, view, target, preset.Snapshot, strength));
            }
            return loaded;
        }

        /// <summary>
        /// Loops until the user cancels the pick with Esc, which surfaces as
        /// OperationCanceledException. Each pick goes through its own ApplyBatch call and so its
        /// own transaction, and the per-pick counts are summed. Picks are always applied in the
        /// document's active view.
        /// </summary>
        public static int RunInteractiveLoad(UI.UIDocument uiDocument, GraphicPreset preset, GraphicLoadStrength strength)
        {
            int loaded = 0;
            while (true)
            {
                DB.Reference reference;
                try
                {
                    reference = uiDocument.Selection.PickObject(
                        UISEL.ObjectType.Element,
                        new GraphicTargetSelectionFilter(),
                        "Pick elements to load graphic properties. Press Esc to finish.");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    break;
                }

                // The selection filter already refuses linked references; this repeats the check
                // on the returned reference.
                if (reference == null || IsLinkedElementReference(reference))
                    continue;

                loaded += ApplyBatch(
                    uiDocument.Document,
                    uiDocument.Document.ActiveView,
                    new[] { reference.ElementId },
                    preset,
                    strength);
            }
            return loaded;
        }

        private static IList<DB.Element> ExpandTargets(DB.Document document, IEnumerable<DB.ElementId> selectedIds)
        {
            List<DB.Element> targets = new List<DB.Element>();
            HashSet<long> visited = new HashSet<long>();
            if (selectedIds == null)
                return targets;
            foreach (DB.ElementId id in selectedIds)
                Expand(document, id, visited, targets);
            return targets;
        }

        /// <summary>
        /// StartItem disposes any previous sub-transaction before opening the next, so at most one
        /// is alive at a time. Committing or rolling back an item that was never started reports
        /// Error. CommitBatch, RollBackBatch and Dispose release the sub-transaction before
        /// touching the outer transaction.
        /// </summary>
        private sealed class RevitGraphicBatchTransaction : IGraphicBatchTransaction
        {
            private readonly DB.Document document;
            private readonly DB.Transaction transaction;
            private DB.SubTransaction subTransaction;

            public RevitGraphicBatchTransaction(DB.Document document)
            {
                this.document = document;
                transaction = new DB.Transaction(document, "ZENTANOR - Load Graphic Properties");
            }

            public GraphicTransactionState StartBatch()
            {
                return Map(transaction.Start());
            }

            public GraphicTransactionState StartItem()
            {
                DisposeSubTransaction();
                subTransaction = new DB.SubTransaction(document);
                return Map(subTransaction.Start());
            }

            public GraphicTransactionState CommitItem()
            {
                return subTransaction == null ? GraphicTransactionState.Error : Map(subTransaction.Commit());
            }

            public GraphicTransactionState RollBackItem()
            {
                return subTransaction == null ? GraphicTransactionState.Error : Map(subTransaction.RollBack());
            }

            public GraphicTransactionState CommitBatch()
            {
                DisposeSubTransaction();
                return Map(transaction.Commit());
            }

            public GraphicTransactionState RollBackBatch()
            {
                DisposeSubTransaction();
                return Map(transaction.RollBack());
            }

            public void Dispose()
            {
                DisposeSubTransaction();
                transaction.Dispose();
            }

            private void DisposeSubTransaction()
            {
                if (subTransaction != null)
                {
                    subTransaction.Dispose();
                    subTransaction = null;
                }
            }

            private static GraphicTransactionState Map(DB.TransactionStatus status)
            {
                switch (status)
                {
                    case DB.TransactionStatus.Started: return GraphicTransactionState.Started;
                    case DB.TransactionStatus.Committed: return GraphicTransactionState.Committed;
                    case DB.TransactionStatus.RolledBack: return GraphicTransactionState.RolledBack;
                    case DB.TransactionStatus.Pending: return GraphicTransactionState.Pending;
                    case DB.TransactionStatus.Uninitialized: return GraphicTransactionState.Uninitialized;
                    default: return GraphicTransactionState.Error;
                }
            }
        }

        /// <summary>
        /// The id is marked visited before lookup, so duplicate ids and groups reached twice are
        /// expanded once. Example: selecting group G with members A and B, plus A again, yields
        /// targets A and B. The group itself is never a target, and nested groups are opened
        /// recursively.
        /// </summary>
        private static void Expand(DB.Document document, DB.ElementId id, ISet<long> visited, IList<DB.Element> targets)
        {
            if (id == null || id == DB.ElementId.InvalidElementId)
                return;
            long value = GetElementIdValue(id);
            if (!visited.Add(value))
                return;
            DB.Element element = document.GetElement(id);
            if (element == null)
                return;
            if (element is DB.Group group)
            {
                foreach (DB.ElementId memberId in group.GetMemberIds())
                    Expand(document, memberId, visited, targets);
                return;
            }
            targets.Add(element);
        }

        private sealed class GraphicTargetSelectionFilter : UISEL.ISelectionFilter
        {
            public bool AllowElement(DB.Element element)
            {
                // Any non-null element passes; linked picks are refused in AllowReference.
                return element != null;
            }

            public bool AllowReference(DB.Reference reference, DB.XYZ position)
            {
                return reference != null && !IsLinkedElementReference(reference);
            }
        }

        private static bool IsLinkedElementReference(DB.Reference reference)
        {
            // A reference counts as linked when it carries a valid LinkedElementId; if reading
            // that throws, the reference is treated as not linked.
            try { return reference.LinkedElementId != null && reference.LinkedElementId != DB.ElementId.InvalidElementId; }
            catch { return false; }
        }

        private static long GetElementIdValue(DB.ElementId id)
        {
            return id.IntegerValue;
        }
    }
}
