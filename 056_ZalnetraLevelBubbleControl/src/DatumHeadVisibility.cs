/*
 * Applies verified show or hide changes to level and grid heads in one view, and reports what
 * changed and what could not be changed. Apply and Swap turn their input into batches of
 * HeadTarget entries, and both hand those batches to Execute. Execute runs every batch in its own
 * sub-transaction inside one transaction, then checks each end again after the commit. All
 * accepted changes are then merged into a single undo entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.LevelBubbleControl;

internal static class DatumHeadVisibility
{
    /// <summary>
    /// Targets are de-duplicated by datum UniqueId plus end, and the first entry wins. The show
    /// argument replaces any Show value on the input. Each end becomes its own one-item batch, so a
    /// failure on one end does not block the others.
    /// </summary>
    internal static HeadChangeResult Apply(Document doc, View view, IEnumerable<HeadTarget> input, bool show)
    {
        var targets = input.GroupBy(t => t.Datum.UniqueId + ":" + t.End).Select(g => g.First()).ToList();
        if (targets.Count == 0) throw new InvalidOperationException("No eligible datum ends selected.");
        return Execute(doc, view, targets.Select(t => (IList<HeadTarget>)new[] { new HeadTarget { Datum = t.Datum, End = t.End, Show = show } }).ToList());
    }

    /// <summary>
    /// Both ends are read before anything changes, and each is given the other's old state. For
    /// example, if End0 is shown and End1 is hidden, End0 gets hidden and End1 gets shown. The two
    /// ends of one datum share a batch, so a datum swaps both ends or neither.
    /// </summary>
    internal static HeadChangeResult Swap(Document doc, View view, IEnumerable<DatumPlane> input)
    {
        var datums = input.GroupBy(d => d.UniqueId).Select(g => g.First()).ToList();
        if (datums.Count == 0) throw new InvalidOperationException("No eligible levels or grids selected.");
        var batches = new List<IList<HeadTarget>>();
        foreach (DatumPlane datum in datums)
        {
            bool end0 = datum.IsBubbleVisibleInView(DatumEnds.End0, view);
            bool end1 = datum.IsBubbleVisibleInView(DatumEnds.End1, view);
            batches.Add(new[]
            {
                new HeadTarget { Datum = datum, End = DatumEnds.End0, Show = end1 },
                new HeadTarget { Datum = datum, End = DatumEnds.End1, Show = end0 }
            });
        }
        return Execute(doc, view, batches);
    }

    /// <summary>
    /// Callers must pass at least one batch, and a batch's first entry names it in failure
    /// messages. Applied counts only the ends that passed the check inside the sub-transaction and
    /// whose sub-transaction committed.
    /// </summary>
    private static HeadChangeResult Execute(Document doc, View view, IList<IList<HeadTarget>> batches)
    {
        var result = new HeadChangeResult();
        var changed = new List<HeadTarget>();
        using (TransactionGroup group = new TransactionGroup(doc, "CPT - Datum heads"))
        {
            group.Start();
            using (Transaction tx = new Transaction(doc, "Set datum head visibility"))
            {
                tx.Start();
                foreach (IList<HeadTarget> batch in batches)
                {
                    using (SubTransaction sub = new SubTransaction(doc))
                    {
                        sub.Start();
                        try
                        {
                            foreach (HeadTarget target in batch)
                            {
                                if (target.Show) target.Datum.ShowBubbleInView(target.End, view);
                                else target.Datum.HideBubbleInView(target.End, view);
                            }
                            // Regenerating before the read-back makes IsBubbleVisibleInView report
                            // the state after the change. A mismatch throws, so the
                            // sub-transaction is rolled back.
                            doc.Regenerate();
                            foreach (HeadTarget target in batch)
                            {
                                if (target.Datum.IsBubbleVisibleInView(target.End, view) != target.Show)
                                    throw new InvalidOperationException(target.Label + ": the head did not retain the requested visibility.");
                            }
                            if (sub.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rejected the head change.");
                            changed.AddRange(batch);
                        }
                        catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                        catch (Exception error)
                        {
                            // A commit that failed may have already ended the sub-transaction, so
                            // rollback runs only while it is still started. Regeneration failures
                            // are rethrown just above instead of being recorded here, so they end
                            // the whole run.
                            if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                            result.Failures.Add(batch[0].Label + ": " + error.Message);
                        }
                    }
                }
                if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rolled back the head changes.");
            }
            // Each end is checked again after the outer commit. Throwing here leaves the group
            // without Assimilate, and the message tells the user nothing was kept.
            foreach (HeadTarget target in changed)
            {
                if (target.Datum.IsBubbleVisibleInView(target.End, view) != target.Show)
                    throw new InvalidOperationException(target.Label + ": visibility changed during commit. All head changes were rolled back.");
                result.Details.Add(target.Label + ": " + (target.Show ? "shown" : "hidden") + " (verified)");
            }
            // With nothing changed, the group is rolled back so no empty undo entry is left.
            // Otherwise Assimilate merges the work into one undo entry under the group's name.
            if (changed.Count == 0) group.RollBack();
            else if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rolled back the head changes.");
        }
        result.Applied = changed.Count;
        return result;
    }
}
