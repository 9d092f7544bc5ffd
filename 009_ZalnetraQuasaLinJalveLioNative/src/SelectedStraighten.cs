/*
 * Straightens the tags the user has selected in an elevation view. All changes happen inside one
 * transaction, and each tag gets its own subtransaction. A tag that is skipped or fails adds a
 * note with its reason and leaves the others untouched. Tags with leaders get a vertical leader
 * with the head kept above the target, and tags without leaders are made horizontal. The
 * transaction is committed only when at least one tag changed.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Zalnetra.QuasaLin.JalveLioNative
{
    namespace ElevationTags
    {
        internal sealed class ElevationStraightenResult
        {
            /// <summary>
            /// Counts only tags whose subtransaction committed. Notes hold the reason for every
            /// element that was skipped or failed.
            /// </summary>
            internal int Updated;
            internal readonly List<ElevationNote> Notes = new List<ElevationNote>();
        }

        internal static class ElevationStraighten
        {
            internal static ElevationStraightenResult Selected(Document document, UIDocument ui, View view, Func<bool> cancelled)
            {
                ElevationStraightenResult result = new ElevationStraightenResult();
                ICollection<ElementId> selected = ui.Selection.GetElementIds();
                List<ElementId> ids = new List<ElementId>(selected);
                if (ids.Count == 0)
                {
                    // With an empty selection no transaction is opened. The caller gets only this
                    // note, with Id 0 because no element is involved.
                    result.Notes.Add(new ElevationNote
                    {
                        Id = 0,
                        Reason = "Select tags in Revit, then click Straighten selected."
                    });
                    return result;
                }
                ElevationProjection projection = new ElevationProjection(view);
                using (Transaction transaction = new Transaction(document, "ZENTANOR Straighten Selected Elevation Tags"))
                {
                    if (transaction.Start() != TransactionStatus.Started)
                        throw new InvalidOperationException("Could not start tag correction.");
                    try
                    {
                        foreach (ElementId id in ids)
                        {
                            // Cancelling throws out to the outer catch, which rolls back the whole
                            // transaction. Tags already straightened in this run are discarded
                            // too.
                            if (cancelled != null && cancelled())
                                throw new OperationCanceledException();
                            IndependentTag tag = document.GetElement(id) as IndependentTag;
                            // Tags owned by another view are skipped so that projection onto this
                            // view's plane stays meaningful.
                            if (tag == null || !tag.OwnerViewId.Equals(view.Id))
                            {
                                result.Notes.Add(new ElevationNote { Id = ElevationRevit.Id(id), Reason = "Not a supported tag in this view; unchanged." });
                                continue;
                            }
                            List<long> taggedIds = ElevationTagApi.TaggedIds(tag);
                            // The kind is looked up only when the tag hosts exactly one element.
                            // Otherwise null is passed, and the tag is expected to be rejected
                            // below.
                            string taggedKind = ElevationTagApi.Kind(taggedIds.Count == 1 ? document.GetElement(ElevationRevit.ElementId(taggedIds[0])) : null);
                            if (taggedKind == null || ElevationTagApi.References(tag).Count != 1)
                            {
                                result.Notes.Add(new ElevationNote { Id = ElevationRevit.Id(id), Reason = "Unsupported or multi-reference tag; unchanged." });
                                continue;
                            }
                            using (SubTransaction subtransaction = new SubTransaction(document))
                            {
                                // A failure on one tag rolls back only this subtransaction, so
                                // earlier tags in the loop keep their changes.
                                subtransaction.Start();
                                try
                                {
                                    // The exception message becomes that tag's note in the catch
                                    // below.
                                    if (tag.Pinned)
                                        throw new InvalidOperationException("Tag is pinned; unpin it manually to adjust it.");
                                    if (tag.HasLeader)
                                    {
                                        // The head is projected before the leader end is freed, so
                                        // the later Y comparison uses the head's original height.
                                        Point3 head = projection.Project(tag.TagHeadPosition);
                                        tag.LeaderEndCondition = LeaderEndCondition.Free;
                                        // Regenerating after the change to a free end lets the
                                        // leader end position be read from the updated tag.
                                        document.Regenerate();
                                        Reference reference = ElevationTagApi.References(tag)[0];
                                        XYZ currentTarget = ElevationTagApi.LeaderEnd(tag, reference);
                                        Point3 projectedTarget = projection.Project(currentTarget);
                                        double finalTagY = head.Y;
                                        if (finalTagY <= projectedTarget.Y)
                                            finalTagY = projectedTarget.Y + 6.0 * view.Scale * 0.0032808398950131233;
                                        ElevationTagApi.SetVerticalLeader(document, tag, projection, currentTarget, finalTagY, null);
                                    }
                                    else
                                        ElevationTagApi.EnsureHorizontal(tag, document);
                                    if (subtransaction.Commit() != TransactionStatus.Committed)
                                        throw new InvalidOperationException("Tag changes could not be committed.");
                                    result.Updated++;
                                }
                                catch (Exception ex)
                                {
                                    if (subtransaction.GetStatus() == TransactionStatus.Started)
                                        subtransaction.RollBack();
                                    result.Notes.Add(new ElevationNote { Id = ElevationRevit.Id(id), Reason = ex.Message });
                                }
                            }
                        }
                        // When nothing changed, rolling back keeps an empty transaction out of the
                        // document.
                        if (result.Updated > 0)
                        {
                            if (transaction.Commit() != TransactionStatus.Committed)
                                throw new InvalidOperationException("Revit did not commit the selected-tag changes.");
                        }
                        else
                            transaction.RollBack();
                    }
                    catch
                    {
                        // The status check avoids rolling back a transaction that has already
                        // committed or ended before the exception is rethrown.
                        if (transaction.GetStatus() == TransactionStatus.Started)
                            transaction.RollBack();
                        throw;
                    }
                }
                return result;
            }
        }

        internal sealed class ElevationMeasuredTag
        {
            internal double Width, Height, OffsetX, OffsetY;
            internal string Text;
        }

        internal sealed class ElevationLeaderAlignment
        {
            internal Point3 Head, End, LabelCenter;
            /// <summary>
            /// Nullable, so an alignment can be recorded with no elbow point.
            /// </summary>
            internal Point3? Elbow;
            internal int Attempts;
        }
    }
}
