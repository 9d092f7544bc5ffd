/*
 * Adds, removes or clears geometry joins in Revit between a primary and a secondary set of
 * elements, chosen by scope, category, structural filter and family name. Execute shows the
 * options dialog, saves the selections, then branches on the chosen operation. Cure mode only
 * scans document warnings and unjoins the pairs they flag. Unjoin mode breaks every existing join
 * between the two sets. Join mode reads solids and bounding boxes, tests each distinct
 * primary/secondary pair once, joins or unjoins it so the primary cuts the secondary, then clears
 * joined-but-not-intersecting warnings. One AutoJoinStats object gathers the counters from every
 * stage for the closing summary.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using InvalidOperationException = System.InvalidOperationException;

namespace Rocks.ArrayFamilyByPath
{
  /// <summary>
  /// Manual mode: the command opens and commits its own transactions and transaction group.
  /// </summary>
  [Transaction(TransactionMode.Manual)]
  public class AutoJoinCommand : IExternalCommand
  {
    /// <summary>
    /// Bounding-box slack; RunAutoJoin passes this same value as a literal to
    /// BoundingBoxesIntersect.
    /// </summary>
    private const double BoundingBoxTolerance = 0.00328084;
    /// <summary>
    /// Volume threshold equal to the literal that SolidsIntersect and IsUsableSolid compare
    /// against; a result at or below it counts as empty.
    /// </summary>
    private const double SolidVolumeTolerance = 1e-07;
    /// <summary>
    /// Returns Cancelled when the dialog is dismissed, when either set is empty, when no solids are
    /// usable, or when Revit raises OperationCanceledException. Any other exception gives Failed,
    /// with its message passed back to Revit.
    /// </summary>
    public Autodesk.Revit.UI.Result Execute(
      Autodesk.Revit.UI.ExternalCommandData commandData,
      ref string message,
      ElementSet elements)
    {
      UIDocument activeUiDocument = commandData.Application.ActiveUIDocument;
      // With no open document there is nothing to read or change, so the command fails at once
      // with a message.
      if (activeUiDocument == null)
      {
        message = "Open a Revit document before running Auto Join.";
        return Autodesk.Revit.UI.Result.Failed;
      }
      Document document = activeUiDocument.Document;
      try
      {
        AutoJoinOptions options;
        AutoJoinSelectionSettings selectionSettings = AutoJoinSelectionSettings.ForCurrentAccount();
        // Options left from earlier in the session win over saved settings;
        // selectionSettings.Load(null) is reached only when Clone returns null.
        AutoJoinOptions runtimeOptions = ZalnetraSessionSettings.Clone(ZalnetraSessionSettings.LastAutoJoinOptions) ?? selectionSettings.Load(null);
        // Captured by the callback below, so the "not saved" warning appears at most once per
        // dialog run, however many times the selections change.
        bool saveWarningShown = false;
        // The dialog calls this whenever its selections change. Session options are updated before
        // the save is tried, so a failed save still keeps the selections for the rest of the
        // session.
        Action<AutoJoinOptions> selectionsChanged = selections =>
        {
          AutoJoinOptions autoJoinOptions = ZalnetraSessionSettings.Clone(ZalnetraSessionSettings.LastAutoJoinOptions) ?? new AutoJoinOptions();
          AutoJoinSelectionSettings.CopySelections(selections, autoJoinOptions);
          ZalnetraSessionSettings.LastAutoJoinOptions = autoJoinOptions;
          // Returns quietly when the save worked or when the user has already been warned once.
          if (selectionSettings.TrySave(autoJoinOptions) || saveWarningShown)
            return;
          saveWarningShown = true;
          ZalnetraUi.ShowMessage((IWin32Window) null, "Auto Join", "Selections Not Saved", "Selections are remembered for this session only. Local settings could not be saved.", MessageBoxIcon.Exclamation);
        };
        using (AutoJoinOptionsForm autoJoinOptionsForm = new AutoJoinOptionsForm(document, runtimeOptions, selectionsChanged))
        {
          if (autoJoinOptionsForm.ShowDialog() != DialogResult.OK)
            return Autodesk.Revit.UI.Result.Cancelled;
          options = autoJoinOptionsForm.Options;
          // The confirmed options become the session's last options, so the next run opens with
          // them.
          ZalnetraSessionSettings.LastAutoJoinOptions = ZalnetraSessionSettings.Clone(options);
        }
        // Cure mode works from the document's current warnings, so it skips element collection and
        // passes zero counts to the summary.
        if (options.Operation == AutoJoinOperation.CureJoinedButNotIntersectingWarnings)
        {
          AutoJoinCommand.AutoJoinStats stats = AutoJoinCommand.CureJoinedButNotIntersectingWarnings(document);
          AutoJoinCommand.ShowSummary(stats, 0, 0, 0, 0, options);
          return Autodesk.Revit.UI.Result.Succeeded;
        }
        AutoJoinCommand.AutoJoinElementSets elements1 = AutoJoinCommand.CollectElements(document, activeUiDocument, options);
        List<Autodesk.Revit.DB.Element> list1 = elements1.PrimaryElements;
        List<Autodesk.Revit.DB.Element> list2 = elements1.SecondaryElements;
        // Every operation pairs a primary element with a secondary one, so an empty side means
        // there is no work to do.
        if (list1.Count == 0 || list2.Count == 0)
        {
          ZalnetraUi.ShowMessage((IWin32Window) null, "Auto Join", "Not Enough Elements", "Not enough elements were found in the selected scope/category lists.", MessageBoxIcon.Exclamation);
          return Autodesk.Revit.UI.Result.Cancelled;
        }
        // Unjoin works from the join relations Revit already stores, so it needs no geometry and
        // returns before solid extraction.
        if (options.Operation == AutoJoinOperation.Unjoin)
        {
          AutoJoinCommand.AutoJoinStats stats = AutoJoinCommand.RunAutoUnjoin(document, list1, list2);
          AutoJoinCommand.ShowSummary(stats, list1.Count, list2.Count, 0, 0, options);
          return Autodesk.Revit.UI.Result.Succeeded;
        }
        // Fine detail with no references and no hidden objects. These solids feed the boolean
        // intersection test in SolidsIntersect.
        Options geomOptions = new Options();
        geomOptions.ComputeReferences = false;
        geomOptions.IncludeNonVisibleObjects = false;
        geomOptions.DetailLevel = ViewDetailLevel.Fine;
        List<AutoJoinCommand.ElementGeometryData> primaryData = new List<AutoJoinCommand.ElementGeometryData>();
        // Elements with no bounding box or no usable solid are dropped here. The gap between
        // list1.Count and primaryData.Count is the number that were dropped.
        foreach (Element element in list1)
        {
          AutoJoinCommand.ElementGeometryData elementGeometryData = AutoJoinCommand.ElementGeometryData.Create(element, geomOptions);
          if (elementGeometryData != null && elementGeometryData.Solids.Count > 0)
            primaryData.Add(elementGeometryData);
        }
        List<AutoJoinCommand.ElementGeometryData> secondaryData = new List<AutoJoinCommand.ElementGeometryData>();
        foreach (Element element in list2)
        {
          AutoJoinCommand.ElementGeometryData elementGeometryData = AutoJoinCommand.ElementGeometryData.Create(element, geomOptions);
          if (elementGeometryData != null && elementGeometryData.Solids.Count > 0)
            secondaryData.Add(elementGeometryData);
        }
        if (primaryData.Count == 0 || secondaryData.Count == 0)
        {
          ZalnetraUi.ShowMessage((IWin32Window) null, "Auto Join", "Geometry Unavailable", "No usable solid geometry was found for the selected elements.", MessageBoxIcon.Exclamation);
          return Autodesk.Revit.UI.Result.Cancelled;
        }
        AutoJoinCommand.AutoJoinStats stats1 = AutoJoinCommand.RunAutoJoin(document, primaryData, secondaryData, options);
        // A document-wide warning scan runs after the join run, in its own transaction outside the
        // join group, and its counters are merged into the same stats.
        stats1.Merge(AutoJoinCommand.CureJoinedButNotIntersectingWarnings(document));
        AutoJoinCommand.ShowSummary(stats1, list1.Count, list2.Count, primaryData.Count, secondaryData.Count, options);
        return Autodesk.Revit.UI.Result.Succeeded;
      }
      catch (Autodesk.Revit.Exceptions.OperationCanceledException)
      {
        return Autodesk.Revit.UI.Result.Cancelled;
      }
      catch (Exception ex)
      {
        message = ex.Message;
        ZalnetraUi.ShowReport((IWin32Window) null, "Auto Join", "Error Details", ex.ToString());
        return Autodesk.Revit.UI.Result.Failed;
      }
    }

    /// <summary>
    /// Visits every distinct primary/secondary pair once. When ExcludeDesignOptions is false, one
    /// transaction covers all pairs. When it is true, there is no outer transaction and each pair
    /// gets its own transaction in ProcessIsolatedJoinPair, so a rejected pair rolls back alone.
    /// Warning pairs captured during commits are unjoined at the end, still inside the group, and
    /// Assimilate merges everything into one undo step.
    /// </summary>
    private static AutoJoinCommand.AutoJoinStats RunAutoJoin(
      Document doc,
      List<AutoJoinCommand.ElementGeometryData> primaryData,
      List<AutoJoinCommand.ElementGeometryData> secondaryData,
      AutoJoinOptions options)
    {
      AutoJoinCommand.AutoJoinStats stats = new AutoJoinCommand.AutoJoinStats();
      // Keys ignore order, so an element listed on both sides is tried once per partner. For
      // example, ids 12 and 7 give "7:12" in either order.
      HashSet<string> checkedPairs = new HashSet<string>();
      List<AutoJoinCommand.ElementIdPair> warningPairs = new List<AutoJoinCommand.ElementIdPair>();
      using (TransactionGroup transactionGroup = new TransactionGroup(doc, "ZALNETRA - Auto Join"))
      {
        // No outer transaction in design-option mode, because each pair then opens its own.
        using (Transaction transaction = options.ExcludeDesignOptions ? (Transaction) null : new Transaction(doc, "ZALNETRA - Auto Join"))
        {
          // The group is started before any inner transaction, so every change made below falls
          // inside it.
          transactionGroup.Start();
          // Capture-only preprocessor: it records joined-but-not-intersecting warnings and deletes
          // warnings, but never forces a rollback.
          AutoJoinCommand.AutoJoinFailuresPreprocessor preprocessor = new AutoJoinCommand.AutoJoinFailuresPreprocessor(true);
          if (transaction != null)
          {
            transaction.Start();
            FailureHandlingOptions failureHandlingOptions = transaction.GetFailureHandlingOptions();
            failureHandlingOptions.SetFailuresPreprocessor((IFailuresPreprocessor) preprocessor);
            transaction.SetFailureHandlingOptions(failureHandlingOptions);
          }
          for (int index1 = 0; index1 < primaryData.Count; ++index1)
          {
            for (int index2 = 0; index2 < secondaryData.Count; ++index2)
            {
              AutoJoinCommand.ElementGeometryData primary = primaryData[index1];
              AutoJoinCommand.ElementGeometryData secondary = secondaryData[index2];
              // Skips an element paired with itself, which happens when it appears in both lists.
              if (AutoJoinCommand.GetElementIdValue(primary.Element.Id) != AutoJoinCommand.GetElementIdValue(secondary.Element.Id))
              {
                string pairKey = AutoJoinCommand.GetPairKey(primary.Element.Id, secondary.Element.Id);
                if (checkedPairs.Add(pairKey))
                {
                  ++stats.CandidatePairs;
                  // Design-option rules are checked before any geometry work, and only in isolated
                  // mode.
                  if (options.ExcludeDesignOptions && !AutoJoinCommand.CanJoinDesignOptions(primary.Element, secondary.Element))
                  {
                    ++stats.SkippedDesignOptionPairs;
                  }
                  else
                  {
                    bool joined = AutoJoinCommand.AreElementsJoined(doc, primary.Element, secondary.Element);
                    // A pair goes on if its boxes overlap within the slack, or if it is already
                    // joined and cleanup is on. In the cleanup case ProcessJoinPair unjoins it.
                    // Otherwise it is counted as skipped.
                    bool flag = AutoJoinCommand.BoundingBoxesIntersect(primary.BoundingBox, secondary.BoundingBox, 0.00328084);
                    if (flag || joined && options.CleanNonIntersectingJoinedPairs)
                    {
                      if (options.ExcludeDesignOptions)
                        AutoJoinCommand.ProcessIsolatedJoinPair(doc, primary, secondary, joined, flag, stats, warningPairs);
                      else
                        AutoJoinCommand.ProcessJoinPair(doc, primary, secondary, joined, flag, stats);
                    }
                    else
                      ++stats.SkippedByBoundingBox;
                  }
                }
              }
            }
          }
          // Preprocessor counts are read only after Commit, because PreprocessFailures runs during
          // commit.
          if (transaction != null)
          {
            // A failed commit throws before Assimilate, and the message says no results were kept.
            if (transaction.Commit() != TransactionStatus.Committed)
              throw new InvalidOperationException("Revit did not commit Auto Join. No join results were retained.");
            stats.WarningCureMessagesFound += preprocessor.JoinedButNotIntersectingWarningCount;
            warningPairs.AddRange((IEnumerable<AutoJoinCommand.ElementIdPair>) preprocessor.JoinedButNotIntersectingPairs);
          }
          // Unjoins the captured warning pairs in a further transaction inside the group, after
          // all joins are done.
          stats.Merge(AutoJoinCommand.CureJoinedButNotIntersectingPairs(doc, (IList<AutoJoinCommand.ElementIdPair>) warningPairs));
          // Assimilate folds all inner transactions into a single undo entry.
          if (transactionGroup.Assimilate() != TransactionStatus.Committed)
            throw new InvalidOperationException("Revit did not commit the Auto Join transaction group.");
        }
      }
      return stats;
    }

    /// <summary>
    /// True when both elements sit in the same design option, or when each is in the main model or
    /// in a primary option. For example, a main-model wall and an element in a non-primary option
    /// give false.
    /// </summary>
    private static bool CanJoinDesignOptions(Autodesk.Revit.DB.Element first, Autodesk.Revit.DB.Element second)
    {
      DesignOption designOption1 = first.DesignOption;
      DesignOption designOption2 = second.DesignOption;
      if (designOption1 != null && designOption2 != null && AutoJoinCommand.GetElementIdValue(((Autodesk.Revit.DB.Element) designOption1).Id) == AutoJoinCommand.GetElementIdValue(((Autodesk.Revit.DB.Element) designOption2).Id))
        return true;
      return (designOption1 == null || designOption1.IsPrimary) && (designOption2 == null || designOption2.IsPrimary);
    }

    /// <summary>
    /// Runs one pair in its own transaction with a preprocessor that rolls back on errors. Counters
    /// go into a local stats object that is merged only after a successful commit, so a rolled-back
    /// pair leaves no join counts behind. A rollback is counted as a design-option skip or a plain
    /// rollback. Document corruption throws, which ends the whole run.
    /// </summary>
    private static void ProcessIsolatedJoinPair(
      Document doc,
      AutoJoinCommand.ElementGeometryData first,
      AutoJoinCommand.ElementGeometryData second,
      bool joined,
      bool boxesIntersect,
      AutoJoinCommand.AutoJoinStats stats,
      List<AutoJoinCommand.ElementIdPair> warningPairs)
    {
      AutoJoinCommand.AutoJoinStats stats1 = new AutoJoinCommand.AutoJoinStats();
      // Captures warnings and also rejects the pair on errors, corruption or design-option
      // failures.
      AutoJoinCommand.AutoJoinFailuresPreprocessor preprocessor = new AutoJoinCommand.AutoJoinFailuresPreprocessor(true, true);
      using (Transaction transaction = new Transaction(doc, "ZALNETRA - Auto Join Pair"))
      {
        transaction.Start();
        FailureHandlingOptions failureHandlingOptions = transaction.GetFailureHandlingOptions();
        failureHandlingOptions.SetFailuresPreprocessor((IFailuresPreprocessor) preprocessor);
        // Clears the failures after a rollback and forces modal handling, so a rejected pair is
        // handled within this transaction's own commit.
        failureHandlingOptions.SetClearAfterRollback(true);
        failureHandlingOptions.SetForcedModalHandling(true);
        transaction.SetFailureHandlingOptions(failureHandlingOptions);
        AutoJoinCommand.ProcessJoinPair(doc, first, second, joined, boxesIntersect, stats1);
        TransactionStatus transactionStatus = transaction.Commit();
        if (transactionStatus == TransactionStatus.Committed)
        {
          stats.Merge(stats1);
          stats.WarningCureMessagesFound += preprocessor.JoinedButNotIntersectingWarningCount;
          warningPairs.AddRange((IEnumerable<AutoJoinCommand.ElementIdPair>) preprocessor.JoinedButNotIntersectingPairs);
        }
        else
        {
          // Any status other than Committed or RolledBack is treated as an unfinished validation
          // and stops the run.
          if (transactionStatus != TransactionStatus.RolledBack)
            throw new InvalidOperationException("Revit did not finish validating an Auto Join pair.");
          if (preprocessor.HasDocumentCorruption)
            throw new InvalidOperationException("Revit reported document corruption. Auto Join was rolled back.");
          if (preprocessor.HasDesignOptionFailure)
            ++stats.SkippedDesignOptionPairs;
          else
            ++stats.RolledBackPairs;
          // Keeps at most 20 rejection lines; Merge applies the same cap.
          if (stats.RejectedPairDetails.Count < 20)
            stats.RejectedPairDetails.Add(AutoJoinCommand.GetPairKey(first.Element.Id, second.Element.Id) + ": " + (preprocessor.RejectionReason ?? "Revit rolled back this pair."));
        }
      }
    }

    /// <summary>
    /// Decides what to do with one pair. Boxes apart can only arrive here for an already-joined
    /// pair with cleanup on, and that pair is unjoined. With boxes overlapping, an existing join
    /// only has its cut order enforced. Otherwise the pair is joined and then the order is
    /// enforced. Each outcome increments one counter.
    /// </summary>
    private static void ProcessJoinPair(
      Document doc,
      AutoJoinCommand.ElementGeometryData first,
      AutoJoinCommand.ElementGeometryData second,
      bool joined,
      bool boxesIntersect,
      AutoJoinCommand.AutoJoinStats stats)
    {
      if (!boxesIntersect)
      {
        if (AutoJoinCommand.TryUnjoin(doc, first.Element, second.Element))
          ++stats.UnjoinedNonIntersectingPairs;
        // Counted as a bounding-box skip whether or not the unjoin worked.
        ++stats.SkippedByBoundingBox;
      }
      else
      {
        // Overlapping boxes but no shared volume means the elements only touch. For such pairs a
        // cut order that cannot be forced keeps the join instead of removing it.
        bool keepJoinedIfOrderCannotBeForced = !AutoJoinCommand.SolidsIntersect(first.Solids, second.Solids);
        if (keepJoinedIfOrderCannotBeForced)
          ++stats.TouchingCandidatePairs;
        if (joined)
        {
          // A false result means the join is gone or was removed for wrong order, so no success is
          // counted.
          if (!AutoJoinCommand.EnsureFirstCutsSecond(doc, first.Element, second.Element, stats, keepJoinedIfOrderCannotBeForced))
            return;
          ++stats.AlreadyJoinedPairs;
        }
        else if (AutoJoinCommand.TryJoin(doc, first.Element, second.Element))
        {
          if (!AutoJoinCommand.EnsureFirstCutsSecond(doc, first.Element, second.Element, stats, keepJoinedIfOrderCannotBeForced))
            return;
          if (keepJoinedIfOrderCannotBeForced)
            ++stats.JoinedTouchingPairs;
          else
            ++stats.JoinedPairs;
        }
        else
          ++stats.FailedJoinPairs;
      }
    }

    /// <summary>
    /// Makes the first element the cutting one, and returns true only if the join still exists
    /// afterwards. It checks the order, tries one switch and checks again. If the order is still
    /// wrong, touching pairs keep the join, while overlapping pairs are unjoined. For example, a
    /// secondary cutting the primary after a failed switch gives UnjoinedWrongJoinOrderPairs + 1
    /// and false.
    /// </summary>
    private static bool EnsureFirstCutsSecond(
      Document doc,
      Autodesk.Revit.DB.Element first,
      Autodesk.Revit.DB.Element second,
      AutoJoinCommand.AutoJoinStats stats,
      bool keepJoinedIfOrderCannotBeForced)
    {
      // A join that no longer exists, possibly because Revit dropped it on joining, cannot be
      // reordered.
      if (!AutoJoinCommand.AreElementsJoined(doc, first, second))
        return false;
      if (AutoJoinCommand.IsFirstCuttingSecond(doc, first, second))
        return true;
      if (AutoJoinCommand.TrySwitchJoinOrder(doc, first, second))
      {
        ++stats.SwitchedJoinOrderPairs;
        // The order is checked again because a switch that does not throw does not prove the
        // primary now cuts.
        if (AutoJoinCommand.IsFirstCuttingSecond(doc, first, second))
          return true;
      }
      if (keepJoinedIfOrderCannotBeForced)
      {
        ++stats.KeptJoinedWithoutCutOrderPairs;
        return true;
      }
      // Unjoining an overlapping pair with the wrong cut order; if even that throws, the pair is
      // counted as a failed order fix.
      if (AutoJoinCommand.TryUnjoin(doc, first, second))
        ++stats.UnjoinedWrongJoinOrderPairs;
      else
        ++stats.FailedJoinOrderPairs;
      return false;
    }

    /// <summary>
    /// Indexes secondary elements by id value, keeping the first element for each id. For every
    /// primary element it asks Revit for its joined elements and unjoins those in the secondary
    /// index. All unjoins run in one transaction whose preprocessor deletes warnings.
    /// </summary>
    private static AutoJoinCommand.AutoJoinStats RunAutoUnjoin(
      Document doc,
      List<Autodesk.Revit.DB.Element> primaryElements,
      List<Autodesk.Revit.DB.Element> secondaryElements)
    {
      AutoJoinCommand.AutoJoinStats stats = new AutoJoinCommand.AutoJoinStats();
      Dictionary<long, Autodesk.Revit.DB.Element> dictionary = new Dictionary<long, Autodesk.Revit.DB.Element>();
      HashSet<string> stringSet = new HashSet<string>();
      foreach (Autodesk.Revit.DB.Element secondaryElement in secondaryElements)
      {
        long elementIdValue = AutoJoinCommand.GetElementIdValue(secondaryElement.Id);
        if (!dictionary.ContainsKey(elementIdValue))
          dictionary.Add(elementIdValue, secondaryElement);
      }
      using (Transaction transaction = new Transaction(doc, "ZALNETRA - Auto Unjoin"))
      {
        transaction.Start();
        FailureHandlingOptions failureHandlingOptions = transaction.GetFailureHandlingOptions();
        failureHandlingOptions.SetFailuresPreprocessor((IFailuresPreprocessor) new AutoJoinCommand.AutoJoinFailuresPreprocessor());
        transaction.SetFailureHandlingOptions(failureHandlingOptions);
        foreach (Autodesk.Revit.DB.Element primaryElement in primaryElements)
        {
          // If Revit throws while listing joins, this returns an empty list, so that element
          // contributes no pairs.
          ICollection<ElementId> joinedElementIds = AutoJoinCommand.GetJoinedElementIds(doc, primaryElement);
          foreach (ElementId elementId in joinedElementIds)
          {
            long elementIdValue = AutoJoinCommand.GetElementIdValue(elementId);
            Autodesk.Revit.DB.Element second;
            if (dictionary.TryGetValue(elementIdValue, out second))
            {
              string pairKey = AutoJoinCommand.GetPairKey(primaryElement.Id, second.Id);
              // Self-pairs and pairs already seen from the other side are skipped, so each join is
              // attempted once.
              if (AutoJoinCommand.GetElementIdValue(primaryElement.Id) != AutoJoinCommand.GetElementIdValue(second.Id) && stringSet.Add(pairKey))
              {
                ++stats.CandidatePairs;
                if (AutoJoinCommand.TryUnjoin(doc, primaryElement, second))
                  ++stats.UnjoinedPairs;
                else
                  ++stats.FailedUnjoinPairs;
              }
            }
          }
        }
        transaction.Commit();
      }
      return stats;
    }

    /// <summary>
    /// Scans the document's current warnings and unjoins every still-joined pair among the elements
    /// they name. When no pairs are found it returns without opening a transaction, and its stats
    /// then hold only the message count.
    /// </summary>
    private static AutoJoinCommand.AutoJoinStats CureJoinedButNotIntersectingWarnings(
      Document doc)
    {
      AutoJoinCommand.AutoJoinStats stats = new AutoJoinCommand.AutoJoinStats();
      List<AutoJoinCommand.ElementPair> joinedButNotIntersectingWarningPairs = AutoJoinCommand.FindJoinedButNotIntersectingWarningPairs(doc, stats);
      if (joinedButNotIntersectingWarningPairs.Count == 0)
        return stats;
      HashSet<string> stringSet = new HashSet<string>();
      using (Transaction transaction = new Transaction(doc, "ZALNETRA - Cure Joined Warnings"))
      {
        transaction.Start();
        FailureHandlingOptions failureHandlingOptions = transaction.GetFailureHandlingOptions();
        failureHandlingOptions.SetFailuresPreprocessor((IFailuresPreprocessor) new AutoJoinCommand.AutoJoinFailuresPreprocessor());
        transaction.SetFailureHandlingOptions(failureHandlingOptions);
        foreach (AutoJoinCommand.ElementPair elementPair in joinedButNotIntersectingWarningPairs)
        {
          string pairKey = AutoJoinCommand.GetPairKey(elementPair.First.Id, elementPair.Second.Id);
          // Joins are checked again at unjoin time, since the list was built before this
          // transaction started.
          if (stringSet.Add(pairKey) && AutoJoinCommand.AreElementsJoined(doc, elementPair.First, elementPair.Second))
          {
            if (AutoJoinCommand.TryUnjoin(doc, elementPair.First, elementPair.Second))
              ++stats.WarningCurePairsUnjoined;
            else
              ++stats.WarningCurePairsFailed;
          }
        }
        transaction.Commit();
      }
      return stats;
    }

    /// <summary>
    /// Takes id pairs captured by preprocessors during commits and resolves them against the
    /// document. Deleted elements and repeated pairs are skipped, and only pairs still joined are
    /// unjoined. WarningCurePairsFound counts every distinct resolvable pair, whether joined or
    /// not.
    /// </summary>
    private static AutoJoinCommand.AutoJoinStats CureJoinedButNotIntersectingPairs(
      Document doc,
      IList<AutoJoinCommand.ElementIdPair> warningPairs)
    {
      AutoJoinCommand.AutoJoinStats stats = new AutoJoinCommand.AutoJoinStats();
      if (warningPairs == null || warningPairs.Count == 0)
        return stats;
      HashSet<string> stringSet = new HashSet<string>();
      using (Transaction transaction = new Transaction(doc, "ZALNETRA - Cure Auto Join Warnings"))
      {
        transaction.Start();
        FailureHandlingOptions failureHandlingOptions = transaction.GetFailureHandlingOptions();
        failureHandlingOptions.SetFailuresPreprocessor((IFailuresPreprocessor) new AutoJoinCommand.AutoJoinFailuresPreprocessor());
        transaction.SetFailureHandlingOptions(failureHandlingOptions);
        foreach (AutoJoinCommand.ElementIdPair warningPair in (IEnumerable<AutoJoinCommand.ElementIdPair>) warningPairs)
        {
          Autodesk.Revit.DB.Element element1 = doc.GetElement(warningPair.FirstId);
          Autodesk.Revit.DB.Element element2 = doc.GetElement(warningPair.SecondId);
          // A pair whose element was deleted since capture resolves to null and is dropped.
          if (element1 != null && element2 != null && stringSet.Add(AutoJoinCommand.GetPairKey(element1.Id, element2.Id)))
          {
            ++stats.WarningCurePairsFound;
            if (AutoJoinCommand.AreElementsJoined(doc, element1, element2))
            {
              if (AutoJoinCommand.TryUnjoin(doc, element1, element2))
                ++stats.WarningCurePairsUnjoined;
              else
                ++stats.WarningCurePairsFailed;
            }
          }
        }
        transaction.Commit();
      }
      return stats;
    }

    /// <summary>
    /// For each matching warning, merges failing and additional ids without repeats, then tests
    /// every pair i&lt;j and keeps those Revit reports as joined. For example, ids a, b and c test
    /// a-b, a-c and b-c. Pairs shared by several warnings are kept once.
    /// </summary>
    private static List<AutoJoinCommand.ElementPair> FindJoinedButNotIntersectingWarningPairs(
      Document doc,
      AutoJoinCommand.AutoJoinStats stats)
    {
      List<AutoJoinCommand.ElementPair> joinedButNotIntersectingWarningPairs = new List<AutoJoinCommand.ElementPair>();
      HashSet<string> stringSet = new HashSet<string>();
      foreach (FailureMessage warning in doc.GetWarnings())
      {
        if (AutoJoinCommand.IsJoinedButNotIntersectingWarning(warning))
        {
          ++stats.WarningCureMessagesFound;
          List<ElementId> elementIds = new List<ElementId>();
          AutoJoinCommand.AddUniqueElementIds(elementIds, warning.GetFailingElements());
          AutoJoinCommand.AddUniqueElementIds(elementIds, warning.GetAdditionalElements());
          for (int index1 = 0; index1 < elementIds.Count; ++index1)
          {
            Autodesk.Revit.DB.Element element1 = doc.GetElement(elementIds[index1]);
            if (element1 != null)
            {
              for (int index2 = index1 + 1; index2 < elementIds.Count; ++index2)
              {
                Autodesk.Revit.DB.Element element2 = doc.GetElement(elementIds[index2]);
                if (element2 != null && AutoJoinCommand.AreElementsJoined(doc, element1, element2))
                {
                  string pairKey = AutoJoinCommand.GetPairKey(element1.Id, element2.Id);
                  if (stringSet.Add(pairKey))
                    joinedButNotIntersectingWarningPairs.Add(new AutoJoinCommand.ElementPair(element1, element2));
                }
              }
            }
          }
        }
      }
      // Assigned rather than added, so this counter is the number of distinct joined pairs found.
      stats.WarningCurePairsFound = joinedButNotIntersectingWarningPairs.Count;
      return joinedButNotIntersectingWarningPairs;
    }

    /// <summary>
    /// Fills two id-keyed dictionaries so each element appears at most once per side; the same
    /// element may still land on both sides. The current-selection scope filters only the selected
    /// elements; any other scope collects by category.
    /// </summary>
    private static AutoJoinCommand.AutoJoinElementSets CollectElements(
      Document doc,
      UIDocument uidoc,
      AutoJoinOptions options)
    {
      Dictionary<long, Autodesk.Revit.DB.Element> dictionary1 = new Dictionary<long, Autodesk.Revit.DB.Element>();
      Dictionary<long, Autodesk.Revit.DB.Element> dictionary2 = new Dictionary<long, Autodesk.Revit.DB.Element>();
      // Family filters are case-insensitive and trimmed; an empty set means no family filter.
      HashSet<string> allowedGenericFamilies1 = AutoJoinCommand.BuildNameSet((IList<string>) options.PrimaryGenericModelFamilyNames);
      HashSet<string> allowedGenericFamilies2 = AutoJoinCommand.BuildNameSet((IList<string>) options.SecondaryGenericModelFamilyNames);
      
        if (options.Scope == AutoJoinScope.CurrentSelection)
        {
            foreach (Autodesk.Revit.DB.ElementId elementId in uidoc.Selection.GetElementIds())
            {
                Autodesk.Revit.DB.Element element = doc.GetElement(elementId);
                // Each selected element is tested against both sides independently.
                AutoJoinCommand.AddIfAllowed(dictionary1, element, options.PrimaryCategories, allowedGenericFamilies1);
                AutoJoinCommand.AddIfAllowed(dictionary2, element, options.SecondaryCategories, allowedGenericFamilies2);
            }
        }
        else
        {
            CollectElementsForCategories(doc, options, options.PrimaryCategories, allowedGenericFamilies1, dictionary1);
            AutoJoinCommand.CollectElementsForCategories(doc, options, options.SecondaryCategories, allowedGenericFamilies2, dictionary2);
        }
        return new AutoJoinCommand.AutoJoinElementSets(((IEnumerable<Autodesk.Revit.DB.Element>)dictionary1.Values).ToList<Autodesk.Revit.DB.Element>(), ((IEnumerable<Autodesk.Revit.DB.Element>)dictionary2.Values).ToList<Autodesk.Revit.DB.Element>());
      
    }

    /// <summary>
    /// Runs one collector per distinct built-in category. AddIfAllowed then applies the full
    /// selection, including the structural filter, to each element collected.
    /// </summary>
    private static void CollectElementsForCategories(Document doc, AutoJoinOptions options, IList<AutoJoinCategorySelection> categories, HashSet<string> allowedGenericFamilies, Dictionary<long, Autodesk.Revit.DB.Element> elements)
    {
      foreach (BuiltInCategory uniqueBuiltInCategory in AutoJoinCommand.GetUniqueBuiltInCategories(categories))
      {
        // Active view scope collects only the elements visible in the active view; any other scope
        // collects from the whole document.
        FilteredElementCollector elementCollector = options.Scope == AutoJoinScope.ActiveView ? new FilteredElementCollector(doc, doc.ActiveView.Id) : new FilteredElementCollector(doc);
        foreach (Autodesk.Revit.DB.Element element in elementCollector.OfCategory(uniqueBuiltInCategory).WhereElementIsNotElementType().ToElements())
          AutoJoinCommand.AddIfAllowed(elements, element, categories, allowedGenericFamilies);
      }
    }

    /// <summary>
    /// Returns distinct categories in order of first appearance, skipping null entries.
    /// </summary>
    private static List<BuiltInCategory> GetUniqueBuiltInCategories(
      IList<AutoJoinCategorySelection> categories)
    {
      List<BuiltInCategory> builtInCategoryList = new List<BuiltInCategory>();
      foreach (AutoJoinCategorySelection category in (IEnumerable<AutoJoinCategorySelection>) categories)
      {
        if (category != null && !builtInCategoryList.Contains(category.BuiltInCategory))
          builtInCategoryList.Add(category.BuiltInCategory);
      }
      return builtInCategoryList;
    }

    /// <summary>
    /// Drops blank names and trims the rest, and compares them ignoring case. For example, " Rock "
    /// and "rock" become one entry.
    /// </summary>
    private static HashSet<string> BuildNameSet(IList<string> names)
    {
      HashSet<string> stringSet = new HashSet<string>((IEqualityComparer<string>) StringComparer.OrdinalIgnoreCase);
      foreach (string name in (IEnumerable<string>) names)
      {
        if (!string.IsNullOrWhiteSpace(name))
          stringSet.Add(name.Trim());
      }
      return stringSet;
    }

    /// <summary>
    /// Rejects null or uncategorised elements, then applies the category and structural test. The
    /// family-name test runs only when the category id is -2000151 and names are listed. Last, the
    /// element is added if its id is new.
    /// </summary>
    private static void AddIfAllowed(
      Dictionary<long, Autodesk.Revit.DB.Element> elements,
      Autodesk.Revit.DB.Element element,
      IList<AutoJoinCategorySelection> allowedCategories,
      HashSet<string> allowedGenericFamilies)
    {
      if (element == null || element.Category == null)
        return;
      long elementIdValue1 = AutoJoinCommand.GetElementIdValue(element.Category.Id);
      if (!AutoJoinCommand.MatchesCategorySelection(element, elementIdValue1, allowedCategories))
        return;
      if (elementIdValue1 == -2000151L && allowedGenericFamilies.Count > 0)
      {
        string modelFamilyName = AutoJoinCommand.GetGenericModelFamilyName(element);
        // Non-family-instance elements give an empty name, so they are excluded while a family
        // filter is active. The family name is compared untrimmed against the trimmed set.
        if (string.IsNullOrWhiteSpace(modelFamilyName) || !allowedGenericFamilies.Contains(modelFamilyName))
          return;
      }
      long elementIdValue2 = AutoJoinCommand.GetElementIdValue(element.Id);
      if (elements.ContainsKey(elementIdValue2))
        return;
      elements.Add(elementIdValue2, element);
    }

    /// <summary>
    /// The element matches if any entry for its category accepts it, so several entries for one
    /// category are combined with OR. For categories other than walls and floors, the structural
    /// flag is false, so Structural entries never match them and Architectural entries always do.
    /// </summary>
    private static bool MatchesCategorySelection(
      Autodesk.Revit.DB.Element element,
      long categoryId,
      IList<AutoJoinCategorySelection> allowedCategories)
    {
      foreach (AutoJoinCategorySelection allowedCategory in (IEnumerable<AutoJoinCategorySelection>) allowedCategories)
      {
        // The enum is cast to int and widened to long so it can be compared with the category id
        // value.
        if (allowedCategory != null && categoryId == (long) (int) allowedCategory.BuiltInCategory)
        {
          if (allowedCategory.StructuralFilter == AutoJoinStructuralFilter.Any)
            return true;
          bool flag = AutoJoinCommand.IsStructuralWallOrFloor(element, allowedCategory.BuiltInCategory);
          if (allowedCategory.StructuralFilter == AutoJoinStructuralFilter.Structural && flag)
            return true;
          if (allowedCategory.StructuralFilter == AutoJoinStructuralFilter.Architectural && !flag)
            return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Reads the structural flag only for walls and floors. An integer value other than zero means
    /// structural; a missing or non-integer parameter gives false.
    /// </summary>
    private static bool IsStructuralWallOrFloor(
      Autodesk.Revit.DB.Element element,
      BuiltInCategory builtInCategory)
    {
      BuiltInParameter builtInParameter;
      if (builtInCategory == BuiltInCategory.OST_Walls)
        builtInParameter = BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT;
      else if (builtInCategory == BuiltInCategory.OST_Floors)
        builtInParameter = BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL;
      else
        return false;
      Parameter parameter = element.get_Parameter(builtInParameter);
      return parameter != null && parameter.StorageType == StorageType.Integer && parameter.AsInteger() != 0;
    }

    /// <summary>
    /// The family name of the instance's type, or an empty string for anything else.
    /// </summary>
    private static string GetGenericModelFamilyName(Autodesk.Revit.DB.Element element)
    {
      return element is FamilyInstance familyInstance && familyInstance.Symbol != null && familyInstance.Symbol.Family != null ? ((Autodesk.Revit.DB.Element) familyInstance.Symbol.Family).Name : string.Empty;
    }

    /// <summary>
    /// Puts the smaller id value first so the key ignores order. For example, (12, 7) and (7, 12)
    /// both give "7:12".
    /// </summary>
    private static string GetPairKey(ElementId firstId, ElementId secondId)
    {
      long elementIdValue1 = AutoJoinCommand.GetElementIdValue(firstId);
      long elementIdValue2 = AutoJoinCommand.GetElementIdValue(secondId);
      return elementIdValue1 > elementIdValue2 ? elementIdValue2.ToString() + ":" + elementIdValue1.ToString() : elementIdValue1.ToString() + ":" + elementIdValue2.ToString();
    }

    private static long GetElementIdValue(ElementId elementId)
    {
      return elementId.IntegerValue;
    }

    /// <summary>
    /// On each axis the two ranges must overlap once the slack is added, and a null box never
    /// intersects. Example on X with t = 0.00328084: first [0, 1], second [1.002, 2]; 0 &lt;=
    /// 2.00328 and 1.00328 &gt;= 1.002, so the test passes despite the gap.
    /// </summary>
    private static bool BoundingBoxesIntersect(
      BoundingBoxXYZ first,
      BoundingBoxXYZ second,
      double tolerance)
    {
      if (first == null || second == null)
        return false;
      return first.Min.X <= second.Max.X + tolerance && first.Max.X + tolerance >= second.Min.X && (first.Min.Y <= second.Max.Y + tolerance && first.Max.Y + tolerance >= second.Min.Y) && (first.Min.Z <= second.Max.Z + tolerance && first.Max.Z + tolerance >= second.Min.Z);
    }

    /// <summary>
    /// Tries solids pairwise and returns true on the first boolean intersection with volume above
    /// 1e-7. For n and m solids this may take n*m boolean operations.
    /// </summary>
    private static bool SolidsIntersect(
      List<Solid> firstSolids,
      List<Solid> secondSolids)
    {
      using (List<Solid>.Enumerator enumerator1 = firstSolids.GetEnumerator())
      {
        while (enumerator1.MoveNext())
        {
          Solid firstSolid = enumerator1.Current;
          using (List<Solid>.Enumerator enumerator2 = secondSolids.GetEnumerator())
          {
            while (enumerator2.MoveNext())
            {
              Solid secondSolid = enumerator2.Current;
              try
              {
                Solid solid = BooleanOperationsUtils.ExecuteBooleanOperation(firstSolid, secondSolid, BooleanOperationsType.Intersect);
                if (!(solid == null) && solid.Volume > 1E-07)
                  return true;
              }
              catch
              {
              }
            }
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Like the join helpers below, this turns any Revit exception into a neutral result, here
    /// false, so a single pair never stops the run.
    /// </summary>
    private static bool AreElementsJoined(Document doc, Autodesk.Revit.DB.Element first, Autodesk.Revit.DB.Element second)
    {
      try
      {
        return JoinGeometryUtils.AreElementsJoined(doc, first, second);
      }
      catch
      {
        return false;
      }
    }

    private static ICollection<ElementId> GetJoinedElementIds(Document doc, Autodesk.Revit.DB.Element element)
    {
      try
      {
        return (ICollection<ElementId>) JoinGeometryUtils.GetJoinedElements(doc, element);
      }
      catch
      {
        return (ICollection<ElementId>) new List<ElementId>();
      }
    }

    /// <summary>
    /// Returns false when the call throws, which sends EnsureFirstCutsSecond on to its switch step.
    /// </summary>
    private static bool IsFirstCuttingSecond(Document doc, Autodesk.Revit.DB.Element first, Autodesk.Revit.DB.Element second)
    {
      try
      {
        return JoinGeometryUtils.IsCuttingElementInJoin(doc, first, second);
      }
      catch
      {
        return false;
      }
    }

    private static bool TryJoin(Document doc, Autodesk.Revit.DB.Element first, Autodesk.Revit.DB.Element second)
    {
      try
      {
        JoinGeometryUtils.JoinGeometry(doc, first, second);
        return true;
      }
      catch
      {
        return false;
      }
    }

    private static bool TryUnjoin(Document doc, Autodesk.Revit.DB.Element first, Autodesk.Revit.DB.Element second)
    {
      try
      {
        JoinGeometryUtils.UnjoinGeometry(doc, first, second);
        return true;
      }
      catch
      {
        return false;
      }
    }

    private static bool TrySwitchJoinOrder(Document doc, Autodesk.Revit.DB.Element first, Autodesk.Revit.DB.Element second)
    {
      try
      {
        JoinGeometryUtils.SwitchJoinOrder(doc, first, second);
        return true;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Overload for document warnings from Document.GetWarnings.
    /// </summary>
    private static bool IsJoinedButNotIntersectingWarning(FailureMessage warning)
    {
      return AutoJoinCommand.IsJoinedButNotIntersectingWarning(warning.GetFailureDefinitionId(), warning.GetDescriptionText());
    }

    /// <summary>
    /// Overload for messages seen inside a failures preprocessor during commit.
    /// </summary>
    private static bool IsJoinedButNotIntersectingWarning(FailureMessageAccessor warning)
    {
      return AutoJoinCommand.IsJoinedButNotIntersectingWarning(warning.GetFailureDefinitionId(), warning.GetDescriptionText());
    }

    /// <summary>
    /// Matches the two built-in disjoint-join failure ids. As a fallback it also matches any
    /// description containing both "joined" and "intersect", in any letter case.
    /// </summary>
    private static bool IsJoinedButNotIntersectingWarning(
      FailureDefinitionId failureId,
      string description)
    {
      if (failureId == BuiltInFailures.JoinElementsFailures.JoiningDisjoint || failureId == BuiltInFailures.JoinElementsFailures.JoiningDisjointWarn)
        return true;
      return !string.IsNullOrEmpty(description) && description.IndexOf("joined", StringComparison.OrdinalIgnoreCase) >= 0 && (description.IndexOf("intersect", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Appends source ids whose integer value is not already in target, keeping their order. The
    /// check is a linear scan for each id.
    /// </summary>
    private static void AddUniqueElementIds(
      List<ElementId> target,
      ICollection<ElementId> source)
    {
      foreach (ElementId elementId1 in (IEnumerable<ElementId>) source)
      {
        bool flag = false;
        long elementIdValue = AutoJoinCommand.GetElementIdValue(elementId1);
        foreach (ElementId elementId2 in target)
        {
          if (AutoJoinCommand.GetElementIdValue(elementId2) == elementIdValue)
          {
            flag = true;
            break;
          }
        }
        if (!flag)
          target.Add(elementId1);
      }
    }

    /// <summary>
    /// Uses the warning icon when the operation's issue count is above zero, and the information
    /// icon otherwise.
    /// </summary>
    private static void ShowSummary(
      AutoJoinCommand.AutoJoinStats stats,
      int primaryCollectedCount,
      int secondaryCollectedCount,
      int primarySolidCount,
      int secondarySolidCount,
      AutoJoinOptions options)
    {
      MessageBoxIcon iconStyle = AutoJoinCommand.GetSummaryIssueCount(stats, options.Operation) <= 0 ? MessageBoxIcon.Asterisk : MessageBoxIcon.Exclamation;
      ZalnetraUi.ShowMessage((IWin32Window) null, "Auto Join", "Auto Join Results", AutoJoinCommand.BuildSummary(stats, options.Operation), iconStyle);
    }

    /// <summary>
    /// Join reports added joins as JoinedPairs plus JoinedTouchingPairs. For example, 5 plus 2
    /// gives "Joins added: 7". Removed joins add the non-intersecting, wrong-order and warning-cure
    /// unjoins. The default branch covers cure mode.
    /// </summary>
    private static string BuildSummary(
      AutoJoinCommand.AutoJoinStats stats,
      AutoJoinOperation operation)
    {
      List<string> values = new List<string>();
      switch (operation)
      {
        case AutoJoinOperation.Join:
          values.Add("Joins added: " + (stats.JoinedPairs + stats.JoinedTouchingPairs).ToString());
          values.Add("Joins removed: " + (stats.UnjoinedNonIntersectingPairs + stats.UnjoinedWrongJoinOrderPairs + stats.WarningCurePairsUnjoined).ToString());
          if (stats.SkippedDesignOptionPairs > 0)
          {
            values.Add("Skipped (design options): " + stats.SkippedDesignOptionPairs.ToString());
            break;
          }
          break;
        case AutoJoinOperation.Unjoin:
          values.Add("Joins removed: " + stats.UnjoinedPairs.ToString());
          break;
        default:
          values.Add("Invalid joins removed: " + stats.WarningCurePairsUnjoined.ToString());
          break;
      }
      values.Add("Issues: " + AutoJoinCommand.GetSummaryIssueCount(stats, operation).ToString());
      return string.Join(Environment.NewLine, values.ToArray());
    }

    /// <summary>
    /// In join mode, wrong-order unjoins and joins kept without cut order count as issues. So a
    /// pair unjoined for wrong order appears under both removed and issues.
    /// </summary>
    private static int GetSummaryIssueCount(AutoJoinCommand.AutoJoinStats stats, AutoJoinOperation operation)
    {
      if (operation == AutoJoinOperation.Unjoin)
        return stats.FailedUnjoinPairs;
      return operation == AutoJoinOperation.CureJoinedButNotIntersectingWarnings ? stats.WarningCurePairsFailed : stats.FailedJoinPairs + stats.FailedJoinOrderPairs + stats.RolledBackPairs + stats.WarningCurePairsFailed + stats.UnjoinedWrongJoinOrderPairs + stats.KeptJoinedWithoutCutOrderPairs;
    }

    /// <summary>
    /// Holds the two collected lists handed from CollectElements to Execute.
    /// </summary>
    private class AutoJoinElementSets
    {
      public AutoJoinElementSets(List<Autodesk.Revit.DB.Element> primaryElements, List<Autodesk.Revit.DB.Element> secondaryElements)
      {
        this.PrimaryElements = primaryElements;
        this.SecondaryElements = secondaryElements;
      }

      public List<Autodesk.Revit.DB.Element> PrimaryElements { get; private set; }

      public List<Autodesk.Revit.DB.Element> SecondaryElements { get; private set; }
    }

    /// <summary>
    /// Holds elements already resolved, as found by the document warning scan.
    /// </summary>
    private class ElementPair
    {
      public ElementPair(
        Autodesk.Revit.DB.Element first,
        Autodesk.Revit.DB.Element second)
      {
        this.First = first;
        this.Second = second;
      }

      public Autodesk.Revit.DB.Element First { get; private set; }

      public Autodesk.Revit.DB.Element Second { get; private set; }
    }

    /// <summary>
    /// Holds ids captured during a commit; they are resolved later with GetElement, since the
    /// elements may be gone by then.
    /// </summary>
    private class ElementIdPair
    {
      public ElementIdPair(ElementId firstId, ElementId secondId)
      {
        this.FirstId = firstId;
        this.SecondId = secondId;
      }

      public ElementId FirstId { get; private set; }

      public ElementId SecondId { get; private set; }
    }

    /// <summary>
    /// An element with its model bounding box and usable solids. Create returns null when the
    /// element has no bounding box, and may return an empty solid list, which callers filter out.
    /// </summary>
    private class ElementGeometryData
    {
      public Autodesk.Revit.DB.Element Element { get; private set; }

      public BoundingBoxXYZ BoundingBox { get; private set; }

      public List<Solid> Solids { get; private set; }

      public static AutoJoinCommand.ElementGeometryData Create(
        Autodesk.Revit.DB.Element element,
        Options options)
      {
        // A null view asks for the model bounding box rather than a view-specific one.
        BoundingBoxXYZ boundingBox = element.get_BoundingBox((Autodesk.Revit.DB.View) null);
        if (boundingBox == null)
          return (AutoJoinCommand.ElementGeometryData) null;
        List<Solid> solids = new List<Solid>();
        GeometryElement geometryElement = element.get_Geometry(options);
        AutoJoinCommand.ElementGeometryData.AddSolids(geometryElement, solids);
        return new AutoJoinCommand.ElementGeometryData()
        {
          Element = element,
          BoundingBox = boundingBox,
          Solids = solids
        };
      }

      /// <summary>
      /// Recurses into geometry instances. GetInstanceGeometry returns their solids already placed,
      /// so instance and host solids share one coordinate space for the boolean test.
      /// </summary>
      private static void AddSolids(GeometryElement geometryElement, List<Solid> solids)
      {
        if (geometryElement == null)
          return;
        foreach (GeometryObject geometryObject in geometryElement)
        {
          if (geometryObject is Solid solid && AutoJoinCommand.ElementGeometryData.IsUsableSolid(solid))
            solids.Add(solid);
          else if (geometryObject is GeometryInstance geometryInstance)
            AutoJoinCommand.ElementGeometryData.AddSolids(geometryInstance.GetInstanceGeometry(), solids);
        }
      }

      /// <summary>
      /// A solid is usable only if it has faces and a volume above 1e-7; an exception while reading
      /// Volume also makes it unusable.
      /// </summary>
      private static bool IsUsableSolid(Solid solid)
      {
        if (solid == null || solid.Faces.Size == 0)
          return false;
        try
        {
          return solid.Volume > 1E-07;
        }
        catch
        {
          return false;
        }
      }
    }

    /// <summary>
    /// One counter per outcome across every stage; Merge adds another object's counters into this
    /// one.
    /// </summary>
    private class AutoJoinStats
    {
      public AutoJoinStats()
      {
        this.RejectedPairDetails = new List<string>();
      }

      public int CandidatePairs { get; set; }

      public int SkippedDesignOptionPairs { get; set; }

      public int RolledBackPairs { get; set; }

      public List<string> RejectedPairDetails { get; private set; }

      public int JoinedPairs { get; set; }

      public int TouchingCandidatePairs { get; set; }

      public int JoinedTouchingPairs { get; set; }

      public int AlreadyJoinedPairs { get; set; }

      public int SwitchedJoinOrderPairs { get; set; }

      public int KeptJoinedWithoutCutOrderPairs { get; set; }

      public int UnjoinedWrongJoinOrderPairs { get; set; }

      public int UnjoinedNonIntersectingPairs { get; set; }

      public int UnjoinedPairs { get; set; }

      public int SkippedByBoundingBox { get; set; }

      public int SkippedBySolidIntersection { get; set; }

      public int FailedJoinPairs { get; set; }

      public int FailedJoinOrderPairs { get; set; }

      public int FailedUnjoinPairs { get; set; }

      public int WarningCureMessagesFound { get; set; }

      public int WarningCurePairsFound { get; set; }

      public int WarningCurePairsUnjoined { get; set; }

      public int WarningCurePairsFailed { get; set; }

      public void Merge(AutoJoinCommand.AutoJoinStats stats)
      {
        if (stats == null)
          return;
        this.CandidatePairs += stats.CandidatePairs;
        this.SkippedDesignOptionPairs += stats.SkippedDesignOptionPairs;
        this.RolledBackPairs += stats.RolledBackPairs;
        // Takes only enough lines to reach 20. For example, 18 held and 5 offered means 2 are
        // taken.
        this.RejectedPairDetails.AddRange(stats.RejectedPairDetails.Take<string>(Math.Max(0, 20 - this.RejectedPairDetails.Count)));
        this.JoinedPairs += stats.JoinedPairs;
        this.TouchingCandidatePairs += stats.TouchingCandidatePairs;
        this.JoinedTouchingPairs += stats.JoinedTouchingPairs;
        this.AlreadyJoinedPairs += stats.AlreadyJoinedPairs;
        this.SwitchedJoinOrderPairs += stats.SwitchedJoinOrderPairs;
        this.KeptJoinedWithoutCutOrderPairs += stats.KeptJoinedWithoutCutOrderPairs;
        this.UnjoinedWrongJoinOrderPairs += stats.UnjoinedWrongJoinOrderPairs;
        this.UnjoinedNonIntersectingPairs += stats.UnjoinedNonIntersectingPairs;
        this.UnjoinedPairs += stats.UnjoinedPairs;
        this.SkippedByBoundingBox += stats.SkippedByBoundingBox;
        this.SkippedBySolidIntersection += stats.SkippedBySolidIntersection;
        this.FailedJoinPairs += stats.FailedJoinPairs;
        this.FailedJoinOrderPairs += stats.FailedJoinOrderPairs;
        this.FailedUnjoinPairs += stats.FailedUnjoinPairs;
        this.WarningCureMessagesFound += stats.WarningCureMessagesFound;
        this.WarningCurePairsFound += stats.WarningCurePairsFound;
        this.WarningCurePairsUnjoined += stats.WarningCurePairsUnjoined;
        this.WarningCurePairsFailed += stats.WarningCurePairsFailed;
      }
    }

    /// <summary>
    /// Runs during commit of the transaction it is attached to. The default form only deletes
    /// warnings. Capture mode also records joined-but-not-intersecting warnings and their element
    /// pairs. Reject mode first rolls the whole transaction back on any error, corruption or
    /// design-option failure.
    /// </summary>
    private class AutoJoinFailuresPreprocessor : IFailuresPreprocessor
    {
      /// <summary>
      /// When set, disjoint-join warnings are counted and their id pairs kept for a later unjoin.
      /// </summary>
      private readonly bool captureJoinedButNotIntersectingWarnings;
      /// <summary>
      /// When set, errors and design-option failures roll the transaction back instead of
      /// continuing.
      /// </summary>
      private readonly bool rejectInvalidPair;
      private readonly List<AutoJoinCommand.ElementIdPair> joinedButNotIntersectingPairs;

      public AutoJoinFailuresPreprocessor()
        : this(false)
      {
      }

      public AutoJoinFailuresPreprocessor(bool captureJoinedButNotIntersectingWarnings)
        : this(captureJoinedButNotIntersectingWarnings, false)
      {
      }

      public AutoJoinFailuresPreprocessor(bool captureJoinedButNotIntersectingWarnings, bool rejectInvalidPair)
      {
        this.captureJoinedButNotIntersectingWarnings = captureJoinedButNotIntersectingWarnings;
        this.rejectInvalidPair = rejectInvalidPair;
        this.joinedButNotIntersectingPairs = new List<AutoJoinCommand.ElementIdPair>();
      }

      public int JoinedButNotIntersectingWarningCount { get; private set; }

      public bool HasDesignOptionFailure { get; private set; }

      public bool HasDocumentCorruption { get; private set; }

      public string RejectionReason { get; private set; }

      /// <summary>
      /// The captured pairs, read by callers after Commit returns.
      /// </summary>
      public IList<AutoJoinCommand.ElementIdPair> JoinedButNotIntersectingPairs
      {
        get
        {
          return (IList<AutoJoinCommand.ElementIdPair>) this.joinedButNotIntersectingPairs;
        }
      }

      public FailureProcessingResult PreprocessFailures(
        FailuresAccessor failuresAccessor)
      {
        IList<FailureMessageAccessor> failureMessages = failuresAccessor.GetFailureMessages();
        // Reject mode checks every message before anything else. If it rolls back, the capture
        // loop never runs, so a rejected pair adds no warning pairs.
        if (this.rejectInvalidPair)
        {
          bool flag1 = false;
          foreach (FailureMessageAccessor failureMessageAccessor in (IEnumerable<FailureMessageAccessor>) failureMessages)
          {
            bool flag2 = AutoJoinCommand.AutoJoinFailuresPreprocessor.IsDesignOptionFailure(failureMessageAccessor.GetFailureDefinitionId());
            if (flag2 || failureMessageAccessor.GetSeverity() == FailureSeverity.Error || failureMessageAccessor.GetSeverity() == FailureSeverity.DocumentCorruption)
            {
              flag1 = true;
              this.HasDesignOptionFailure |= flag2;
              this.HasDocumentCorruption |= failureMessageAccessor.GetSeverity() == FailureSeverity.DocumentCorruption;
              // The first rejecting message supplies the reason, but any design-option failure
              // overwrites it, so a design-option reason wins.
              if (this.RejectionReason == null || flag2)
                this.RejectionReason = failureMessageAccessor.GetDescriptionText();
            }
          }
          if (flag1)
            return FailureProcessingResult.ProceedWithRollBack;
        }
        foreach (FailureMessageAccessor failure in (IEnumerable<FailureMessageAccessor>) failureMessages)
        {
          if (this.captureJoinedButNotIntersectingWarnings && AutoJoinCommand.IsJoinedButNotIntersectingWarning(failure))
          {
            ++this.JoinedButNotIntersectingWarningCount;
            this.CaptureJoinedButNotIntersectingPairs(failure);
          }
          // Every warning is deleted, including captured ones, so the commit is not held up by
          // warning dialogs. The captured id pairs are what carry them forward to the cure step.
          // Errors are left for Revit to handle.
          if (failure.GetSeverity() == FailureSeverity.Warning)
            failuresAccessor.DeleteWarning(failure);
        }
        return FailureProcessingResult.Continue;
      }

      /// <summary>
      /// The list includes the warning-severity variants, so in reject mode even a design-option
      /// warning rolls the pair back.
      /// </summary>
      private static bool IsDesignOptionFailure(FailureDefinitionId id)
      {
        return id.Equals((object) BuiltInFailures.JoinElementsFailures.CannotJoinDesignOptions) || id.Equals((object) BuiltInFailures.DesignOptionFailures.BadReferenceToSecondary) || (id.Equals((object) BuiltInFailures.DesignOptionFailures.BadReferenceToSecondaryWarn) || id.Equals((object) BuiltInFailures.DesignOptionFailures.BadReferenceBetweenOptions)) || (id.Equals((object) BuiltInFailures.DesignOptionFailures.BadReferenceBetweenOptionsWarn) || id.Equals((object) BuiltInFailures.AutoJoinFailures.DesignOptionCannotReference) || id.Equals((object) BuiltInFailures.AutoJoinFailures.DesignOptionAndWorksetViolation));
      }

      /// <summary>
      /// Records every id pair i&lt;j from the warning's failing and additional ids, without
      /// checking joins; CureJoinedButNotIntersectingPairs checks that later. For example, three
      /// ids give three pairs.
      /// </summary>
      private void CaptureJoinedButNotIntersectingPairs(
        FailureMessageAccessor failure)
      {
        List<ElementId> target = new List<ElementId>();
        AutoJoinCommand.AddUniqueElementIds(target, failure.GetFailingElementIds());
        AutoJoinCommand.AddUniqueElementIds(target, failure.GetAdditionalElementIds());
        for (int index1 = 0; index1 < target.Count; ++index1)
        {
          for (int index2 = index1 + 1; index2 < target.Count; ++index2)
            this.joinedButNotIntersectingPairs.Add(new AutoJoinCommand.ElementIdPair(target[index1], target[index2]));
        }
      }
    }
  }
}
