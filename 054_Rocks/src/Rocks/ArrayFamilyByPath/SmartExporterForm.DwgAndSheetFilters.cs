/*
 * Keeps the sheet list of the exporter form in step with the Revit document. It rebuilds the DWG
 * preset list after a setup session, loads revision and paper size for visible rows, and gathers
 * sheet parameter values for filtering. Long work runs in slices of about 40 ms that re-post
 * themselves with BeginInvoke. Pending flags and generation counters let a stale or closing pass
 * stop itself. Filtering and sorting read the parameter values collected here, and the grid
 * handlers turn clicks, shift-ranges and the space key into check-state changes on both the rows
 * and their SheetExportItem.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed partial class SmartExporterForm : Form
    {
    /// <summary>
    /// Ends a DWG setup session and refreshes the preset combo box. If the old selection is gone,
    /// it picks the one newly added name, compared case-insensitively in the current culture. For
    /// example, previous {A,B} and now {A,B,C} gives C. If zero or several names were added, it
    /// falls back to the first name. Errors are collected and shown once, after the form is visible
    /// again.
    /// </summary>
    private void CompleteDwgSetup(
        string selected,
        IList<string> previousNames,
        Exception error)
    {
        if (dwgSetupSession != null)
        {
            try
            {
                dwgSetupSession.Dispose();
            }
            catch (Exception sessionError)
            {
                // Any earlier error is kept, so a disposal failure is only reported when nothing
                // else went wrong.
                if (error == null) error = sessionError;
            }
            finally
            {
                // Cleared in finally so a Dispose that throws never leaves the old session to be
                // disposed a second time.
                dwgSetupSession = null;
            }
        }
        // The session is already released at this point, so returning here on a closing form leaks
        // nothing; it only skips the UI work.
        if (IsDisposed || Disposing || lifecycleClosing) return;
        // The document can become invalid while setup runs; the form closes instead of reading
        // preset names from it.
        if (!document.IsValidObject)
        {
            Close();
            return;
        }
        // The previous value is restored in finally, so a call nested inside another Revit-context
        // call keeps the outer state.
        bool wasInside = insideRevitContext;
        insideRevitContext = true;
        try
        {
            if (error == null)
            {
                var names = ExportPresetService.GetDwgPresetNames(document);
                if (!names.Contains(selected))
                {
                    var added = names
                        .Except(previousNames, StringComparer.CurrentCultureIgnoreCase)
                        .ToArray();
                    selected = added.Length == 1
                        ? added[0]
                        : names.FirstOrDefault();
                }
                // BeginUpdate and EndUpdate wrap the clear-and-refill so the combo box redraws
                // once; EndUpdate is in finally so a throwing Add cannot leave drawing suspended.
                dwgPresetComboBox.BeginUpdate();
                try
                {
                    dwgPresetComboBox.Items.Clear();
                    foreach (string presetName in names)
                        dwgPresetComboBox.Items.Add(presetName);
                    SelectSavedOrFirst(dwgPresetComboBox, selected);
                }
                finally
                {
                    dwgPresetComboBox.EndUpdate();
                }
                dwgPresetTouched = true;
                UpdatePresetEnabledStates();
            }
        }
        catch (Exception uiError)
        {
            // This can only run when error was null on entry, because the try body does nothing
            // otherwise, so no earlier error is overwritten.
            error = uiError;
        }
        finally
        {
            insideRevitContext = wasInside;
            // Runs on success and failure alike, so the busy state is cleared and a top-level form
            // comes back into view even when the refresh throws.
            SetExecutionInProgress(false);
            if (TopLevel)
            {
                Show();
                Activate();
            }
        }
        // Only the exception message is shown, and the success status and preview are skipped.
        if (error != null)
        {
            ZalnetraUi.ShowReport(
                this,
                "DWG Setup",
                "Could Not Open DWG Setup",
                error.Message);
            return;
        }
        statusLabel.Text = "DWG setups refreshed. Save or Sync the RVT to retain project changes.";
        statusLabel.ForeColor = ZalnetraUi.Positive;
        SchedulePreview();
    }

    /// <summary>
    /// A filter edit only sets sheetSearchPending and requests a preview; the grid itself is not
    /// rebuilt here.
    /// </summary>
    private void ScheduleSheetSearch()
    {
        sheetSearchPending = true;
        SchedulePreview();
    }

    /// <summary>
    /// Posts at most one pass at a time, guarded by sheetDetailsPending. It skips when sheets are
    /// not collected yet, when work is running, or when the form is hidden, minimized or has no
    /// handle, since BeginInvoke needs a created handle.
    /// </summary>
    private void QueueVisibleSheetDetails()
    {
        if (sheetDetailsPending
            || !sheetsCollected
            || sheetCollectionInProgress
            || IsDisposed
            || Disposing
            || lifecycleClosing
            || executionInProgress
            || !Visible
            || WindowState == FormWindowState.Minimized
            || !IsHandleCreated)
            return;
        sheetDetailsPending = true;
        // Posting defers the load until the current UI event finishes. By then the form may be
        // closing, so the state is checked again inside.
        BeginInvoke((MethodInvoker)(() =>
        {
            if (IsDisposed || Disposing || lifecycleClosing)
            {
                sheetDetailsPending = false;
                return;
            }

            Action action = () =>
            {
                bool continueMoreRows = false;
                // The pending flag is cleared in finally so an exception in the load cannot block
                // every later request. A pass that ran out of time re-queues itself.
                try { continueMoreRows = LoadVisibleSheetDetails(); }
                finally { sheetDetailsPending = false; }
                if (continueMoreRows) QueueVisibleSheetDetails();
            };

            // When RunInRevitContext returns true, the action runs immediately on this call;
            // otherwise it is not run here.
            if (RunInRevitContext(action)) action();
        }));
    }

    /// <summary>
    /// Fills revision and paper size only for rows currently on screen, stopping after a 40 ms
    /// budget. It returns true when the budget ran out with rows left. For example, first=10 with
    /// 20 displayed gives last=30; stopping after index 17 returns 18&lt;30, which is true. The
    /// next pass restarts at the first displayed row, and rows already cached and shown are skipped
    /// cheaply.
    /// </summary>
    private bool LoadVisibleSheetDetails()
    {
        if (!sheetsCollected
            || sheetCollectionInProgress
            || executionInProgress
            || WindowState == FormWindowState.Minimized
            || !sheetGrid.Visible)
            return false;

        // The grid reports -1 when no scrolling row is displayed, such as for an empty grid.
        int first = sheetGrid.FirstDisplayedScrollingRowIndex;
        if (first < 0) return false;
        // DisplayedRowCount(true) counts a partly visible last row too; Math.Min keeps the end
        // inside the row collection.
        int last = Math.Min(
            sheetGrid.Rows.Count,
            first + sheetGrid.DisplayedRowCount(true));
        Stopwatch clock = Stopwatch.StartNew();
        int detailsLoaded = 0;

        for (int index = first; index < last; index++)
        {
            DataGridViewRow row = sheetGrid.Rows[index];
            var item = row.Tag as SheetExportItem;
            if (item == null) continue;
            bool wasCached = documentCache.HasSheetDisplayInfo(item.SheetId);
            // A row needs work if its info is not cached, its paper size is still unknown, or
            // cells 6 and 7 differ from the item's Revision and PaperSize.
            bool needsProjection = !wasCached
                || item.PaperSize == null
                || !object.Equals(row.Cells[6].Value, item.Revision)
                || !object.Equals(row.Cells[7].Value, item.PaperSize);
            if (!needsProjection) continue;
            ApplySheetDisplayInfo(item);
            // Only cache misses are counted, so the timing log reflects real document reads rather
            // than cell refreshes.
            if (!wasCached) detailsLoaded++;
            if (!object.Equals(row.Cells[6].Value, item.Revision))
                row.Cells[6].Value = item.Revision;
            if (!object.Equals(row.Cells[7].Value, item.PaperSize))
                row.Cells[7].Value = item.PaperSize;
            // The budget is checked after each row, so a single slow sheet can push a pass past 40
            // ms.
            if (clock.ElapsedMilliseconds >= 40)
            {
                if (detailsLoaded > 0)
                    RecordPerformance(
                        "visible-details",
                        detailsLoaded,
                        clock.ElapsedMilliseconds,
                        clock.ElapsedMilliseconds);
                return index + 1 < last;
            }
        }
        if (detailsLoaded > 0)
            RecordPerformance(
                "visible-details",
                detailsLoaded,
                clock.ElapsedMilliseconds,
                clock.ElapsedMilliseconds);
        return false;
    }

    /// <summary>
    /// Acts only when a refresh was requested and none is already posted. It also waits while
    /// collection or execution runs and while the form is closing, hidden or minimized; a blocked
    /// request stays pending for a later call.
    /// </summary>
    private void QueueSheetListRefresh()
    {
        if (!sheetListRefreshPending
            || sheetListRefreshQueued
            || sheetCollectionInProgress
            || executionInProgress
            || IsDisposed
            || Disposing
            || lifecycleClosing
            || !IsHandleCreated
            || !Visible
            || WindowState == FormWindowState.Minimized)
            return;
        sheetListRefreshQueued = true;
        BeginInvoke((MethodInvoker)(() =>
        {
            // The queued flag is cleared first so a new request can post again. The state is
            // re-checked because it may have changed while the callback waited in the message
            // queue.
            sheetListRefreshQueued = false;
            if (sheetListRefreshPending
                && !executionInProgress
                && !IsDisposed
                && !Disposing
                && !lifecycleClosing
                && Visible
                && WindowState != FormWindowState.Minimized)
                BeginSheetCollection();
        }));
    }

    /// <summary>
    /// If the id no longer resolves to a ViewSheet, the item keeps its old values. Otherwise all
    /// three fields are copied from documentCache.GetSheetDisplayInfo.
    /// </summary>
    private void ApplySheetDisplayInfo(SheetExportItem item)
    {
        var sheet = document.GetElement(item.SheetId) as ViewSheet;
        if (sheet == null) return;
        var info = documentCache.GetSheetDisplayInfo(sheet);
        item.Revision = info.Revision;
        item.PaperSize = info.PaperSize;
        item.Orientation = info.Orientation;
    }

    /// <summary>
    /// Appends one timing line to a per-day log file under the local application data folder. It
    /// stops writing once the file exceeds 1048576 bytes (1 MiB). Every exception is swallowed, so
    /// logging can never break the UI flow.
    /// </summary>
    private void RecordPerformance(
        string phase,
        int count,
        long wallMilliseconds,
        long workMilliseconds)
    {
        try
        {
            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZALNETRA",
                "SmartExporter",
                "performance");
            Directory.CreateDirectory(directory);
            // The invariant culture plus the round-trip "O" format give the same timestamp and
            // number text on any locale.
            string line = string.Format(
                CultureInfo.InvariantCulture,
                "{0:O} session={1} phase={2} count={3} wall_ms={4} work_ms={5} tool={6}\r\n",
                DateTime.UtcNow,
                performanceSession,
                phase,
                count,
                wallMilliseconds,
                workMilliseconds,
                SmartExporterReleaseInfo.Current.Version);
            // The file name uses the UTC day, so lines written around midnight local time land in
            // the file for the UTC date.
            string path = Path.Combine(
                directory,
                "timings-" + DateTime.UtcNow.ToString(
                    "yyyyMMdd",
                    CultureInfo.InvariantCulture) + ".log");
            // The size is checked before the append, so the file can end a little above the limit
            // by the size of the last line.
            if (File.Exists(path) && new FileInfo(path).Length > 1048576) return;
            // UTF8Encoding(false) writes no byte-order mark at the start of a new file.
            File.AppendAllText(path, line, new UTF8Encoding(false));
        }
        catch { }
    }

    /// <summary>
    /// Builds the sheet filter controls from saved session state, using a fresh default state when
    /// none is given. Blank saved column names are dropped, and duplicates are dropped by a
    /// case-insensitive current-culture comparison.
    /// </summary>
    private void InitializeSheetFilterControls(
        SmartExporterSessionState state,
        Control temporaryParent)
    {
        state = state ?? new SmartExporterSessionState();
        visibleSheetParameterColumns.Clear();
        foreach (string parameter in
            state.VisibleSheetParameterColumns ?? new List<string>())
        {
            if (!string.IsNullOrWhiteSpace(parameter)
                && !visibleSheetParameterColumns.Contains(
                    parameter,
                    StringComparer.CurrentCultureIgnoreCase))
                visibleSheetParameterColumns.Add(parameter.Trim());
        }
        // With no saved column, sorting defaults to sheet number ascending; a saved column keeps
        // its saved direction.
        sheetSortColumn = string.IsNullOrWhiteSpace(state.SheetSortColumn)
            ? "SheetNumber"
            : state.SheetSortColumn;
        sheetSortAscending = string.IsNullOrWhiteSpace(state.SheetSortColumn)
            || state.SheetSortAscending;
        // Starts disabled; PopulateSheetFilterCatalog enables it once sheet parameters have been
        // collected.
        sheetFilterParameterComboBox = new ComboBox
        {
            Name = "brivotoExporterSheetFilterParameter",
            DropDownStyle = ComboBoxStyle.DropDownList,
            Enabled = false
        };
        sheetFilterOperatorComboBox = new ComboBox
        {
            Name = "brivotoExporterSheetFilterOperator",
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        foreach (string operation in new[]
        {
            "Contains", "Equals", "Does not equal", "Starts with", "Ends with",
            "Does not contain", "Is empty", "Is not empty"
        })
            sheetFilterOperatorComboBox.Items.Add(operation);
        // A saved operator that is not in the list leaves SelectedIndex at -1, which the next
        // check replaces with index 0, "Contains".
        sheetFilterOperatorComboBox.SelectedItem =
            string.IsNullOrWhiteSpace(state.SheetFilterOperator)
                ? "Contains"
                : state.SheetFilterOperator;
        if (sheetFilterOperatorComboBox.SelectedIndex < 0)
            sheetFilterOperatorComboBox.SelectedIndex = 0;
        sheetFilterValueTextBox = new TextBox
        {
            Name = "brivotoExporterSheetFilterValue",
            Text = state.SheetFilterValue ?? string.Empty
        };
        clearSheetFiltersButton = new Button
        {
            Name = "brivotoExporterClearSheetFilters",
            Text = "Clear filters"
        };
        temporaryParent.Controls.Add(sheetFilterParameterComboBox);
        temporaryParent.Controls.Add(sheetFilterOperatorComboBox);
        temporaryParent.Controls.Add(sheetFilterValueTextBox);
        temporaryParent.Controls.Add(clearSheetFiltersButton);
        sheetFilterParameterComboBox.SelectedIndexChanged += (sender, args) =>
            ScheduleSheetSearch();
        // The value box is enabled or disabled before the search is scheduled, so "Is empty" and
        // "Is not empty" take effect at once.
        sheetFilterOperatorComboBox.SelectedIndexChanged += (sender, args) =>
        {
            UpdateSheetFilterValueEnabled();
            ScheduleSheetSearch();
        };
        sheetFilterValueTextBox.TextChanged += (sender, args) =>
            ScheduleSheetSearch();
        // Index 0 is "Any sheet parameter" once the catalog is built; before that the list is
        // empty and is left alone.
        clearSheetFiltersButton.Click += (sender, args) =>
        {
            searchTextBox.Text = string.Empty;
            if (sheetFilterParameterComboBox.Items.Count > 0)
                sheetFilterParameterComboBox.SelectedIndex = 0;
            sheetFilterOperatorComboBox.SelectedItem = "Contains";
            sheetFilterValueTextBox.Text = string.Empty;
            ScheduleSheetSearch();
        };
        // Tag holds the saved parameter name until PopulateSheetFilterCatalog can match it against
        // real names; that method clears it after one use.
        sheetFilterParameterComboBox.Tag =
            state.SheetFilterParameter ?? string.Empty;
        UpdateSheetFilterValueEnabled();
    }

    /// <summary>
    /// The two emptiness operators take no value, so the text box is disabled for them. This uses
    /// an ordinal comparison of the combo box text.
    /// </summary>
    private void UpdateSheetFilterValueEnabled()
    {
        if (sheetFilterValueTextBox == null || sheetFilterOperatorComboBox == null) return;
        string condition = sheetFilterOperatorComboBox.Text;
        sheetFilterValueTextBox.Enabled =
            !string.Equals(condition, "Is empty", StringComparison.Ordinal)
            && !string.Equals(condition, "Is not empty", StringComparison.Ordinal);
    }

    /// <summary>
    /// Starts parameter collection only for the current sheet collection and only when none is
    /// running. Bumping sheetParameterGeneration makes any callback posted by an earlier run fail
    /// IsCurrentParameterCollection and stop.
    /// </summary>
    private void BeginSheetParameterCollection(int generation)
    {
        if (!sheetsCollected
            || generation != sheetCollectionGeneration
            || sheetParameterCollectionInProgress
            || IsDisposed
            || Disposing)
            return;
        sheetParameterGeneration++;
        int parameterGeneration = sheetParameterGeneration;
        nextSheetParameterIndex = 0;
        sheetParameterCollectionInProgress = true;
        sheetParametersReady = false;
        if (sheetFilterParameterComboBox != null)
            sheetFilterParameterComboBox.Enabled = false;
        ContinueSheetParameterCollection(generation, parameterGeneration);
    }

    private void ContinueSheetParameterCollection(
        int collectionGeneration,
        int parameterGeneration)
    {
        // Checked before entering the Revit context so a stale or closing run does no further
        // work.
        if (!IsCurrentParameterCollection(collectionGeneration, parameterGeneration))
            return;
        Action action = () => ContinueSheetParameterCollectionInRevit(
            collectionGeneration,
            parameterGeneration);
        if (!RunInRevitContext(action)) return;
        action();
    }

    /// <summary>
    /// Reads parameter values sheet by sheet in 40 ms slices, continuing from
    /// nextSheetParameterIndex and using cached values where present. Unfinished work re-posts
    /// itself. The last slice marks parameters ready and rebuilds the filter list, the parameter
    /// columns and the grid in that order, so the grid is built with the new columns.
    /// </summary>
    private void ContinueSheetParameterCollectionInRevit(
        int collectionGeneration,
        int parameterGeneration)
    {
        if (!IsCurrentParameterCollection(collectionGeneration, parameterGeneration))
            return;
        var clock = Stopwatch.StartNew();
        while (nextSheetParameterIndex < sheets.Count)
        {
            // The index is advanced before the sheet is read, so the next slice starts after this
            // sheet.
            var item = sheets[nextSheetParameterIndex++];
            IDictionary<string, string> values;
            ViewSheet sheet = null;
            if (!documentCache.TryGetSheetParameterValues(
                item.SheetId,
                out values))
            {
                sheet = document.GetElement(item.SheetId) as ViewSheet;
                values = SmartExporterSheetParameterService.ReadValues(sheet);
                documentCache.StoreSheetParameterValues(item.SheetId, values);
            }
            item.ParameterValues = values;
            // A missing paper size is filled while the sheet is at hand. The element is fetched
            // only if the cache path skipped it, and ApplySheetDisplayInfo resolves the id again
            // itself.
            if (item.PaperSize == null)
            {
                if (sheet == null)
                    sheet = document.GetElement(item.SheetId) as ViewSheet;
                if (sheet != null) ApplySheetDisplayInfo(item);
            }
            if (clock.ElapsedMilliseconds >= 40) break;
        }
        if (nextSheetParameterIndex < sheets.Count)
        {
            BeginInvoke((MethodInvoker)(() => ContinueSheetParameterCollection(
                collectionGeneration,
                parameterGeneration)));
            return;
        }
        sheetParameterCollectionInProgress = false;
        sheetParametersReady = true;
        PopulateSheetFilterCatalog();
        RebuildDynamicParameterColumns();
        RebuildSheetGrid(false);
    }

    /// <summary>
    /// Every condition must hold. A newer sheet collection, a restarted parameter run, a finished
    /// run or a closing form each stops the chain.
    /// </summary>
    private bool IsCurrentParameterCollection(
        int collectionGeneration,
        int parameterGeneration)
    {
        return sheetParameterCollectionInProgress
            && sheetsCollected
            && collectionGeneration == sheetCollectionGeneration
            && parameterGeneration == sheetParameterGeneration
            && !IsDisposed
            && !Disposing
            && !lifecycleClosing;
    }

    /// <summary>
    /// Rebuilds the parameter list with "Any sheet parameter" always at index 0. It then restores
    /// the current selection, or the saved name kept in Tag, by a case-insensitive match from index
    /// 1. An unmatched or blank name selects index 0.
    /// </summary>
    private void PopulateSheetFilterCatalog()
    {
        if (sheetFilterParameterComboBox == null) return;
        string selected = sheetFilterParameterComboBox.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(selected))
            selected = sheetFilterParameterComboBox.Tag as string;
        sheetFilterParameterComboBox.BeginUpdate();
        try
        {
            sheetFilterParameterComboBox.Items.Clear();
            sheetFilterParameterComboBox.Items.Add("Any sheet parameter");
            foreach (string name in documentCache.GetSheetParameterNames())
                sheetFilterParameterComboBox.Items.Add(name);
            int restored = 0;
            if (!string.IsNullOrWhiteSpace(selected))
            {
                for (int index = 1; index < sheetFilterParameterComboBox.Items.Count; index++)
                {
                    if (string.Equals(
                        sheetFilterParameterComboBox.Items[index] as string,
                        selected,
                        StringComparison.CurrentCultureIgnoreCase))
                    {
                        restored = index;
                        break;
                    }
                }
            }
            sheetFilterParameterComboBox.SelectedIndex = restored;
            // Tag is cleared so the saved name is only used for the first build; later rebuilds
            // keep the live selection.
            sheetFilterParameterComboBox.Tag = null;
            sheetFilterParameterComboBox.Enabled = true;
        }
        finally
        {
            sheetFilterParameterComboBox.EndUpdate();
        }
    }

    /// <summary>
    /// Applies the quick search first: the trimmed text must appear in the sheet number or the
    /// sheet name, ignoring case. The parameter filter applies only once parameters are ready.
    /// Until then every sheet that passes the search is shown.
    /// </summary>
    private bool MatchesSheetFilters(SheetExportItem item)
    {
        string text = (searchTextBox.Text ?? string.Empty).Trim();
        if (text.Length > 0
            && (item.SheetNumber ?? string.Empty).IndexOf(
                    text,
                    StringComparison.CurrentCultureIgnoreCase) < 0
            && (item.SheetName ?? string.Empty).IndexOf(
                    text,
                    StringComparison.CurrentCultureIgnoreCase) < 0)
            return false;
        if (!sheetParametersReady
            || sheetFilterParameterComboBox == null
            || sheetFilterParameterComboBox.SelectedIndex < 0)
            return true;
        string parameter = sheetFilterParameterComboBox.SelectedItem as string;
        string condition = sheetFilterOperatorComboBox == null
            ? "Contains"
            : sheetFilterOperatorComboBox.Text;
        string expected = sheetFilterValueTextBox == null
            ? string.Empty
            : sheetFilterValueTextBox.Text;
        // With "Any sheet parameter", one matching value is enough. For example, "Is empty" keeps
        // a sheet if any of its parameters is empty. A sheet with no collected values is excluded.
        if (sheetFilterParameterComboBox.SelectedIndex == 0)
        {
            if (item.ParameterValues == null) return false;
            return item.ParameterValues.Values.Any(value =>
                SmartExporterSheetParameterService.Matches(
                    value,
                    condition,
                    expected));
        }
        // A named parameter the sheet lacks is compared as an empty string, so "Is empty" matches
        // it.
        string parameterValue = GetSheetParameterValue(item, parameter);
        return SmartExporterSheetParameterService.Matches(parameterValue, condition, expected);
    }

    private IEnumerable<SheetExportItem> GetFilteredAndSortedSheets()
    {
        // List.Sort is not stable, but CompareSheetItems breaks ties by sheet number, so only rows
        // sharing a sheet number can come out in either order.
        var filtered = sheets.Where(MatchesSheetFilters).ToList();
        filtered.Sort(CompareSheetItems);
        return filtered;
    }

    /// <summary>
    /// The Export column compares check states, so ascending puts unchecked before checked. Other
    /// columns compare text case-insensitively. Descending negates the whole result, so the
    /// sheet-number tiebreak reverses as well.
    /// </summary>
    private int CompareSheetItems(SheetExportItem left, SheetExportItem right)
    {
        string leftValue = GetSheetSortValue(left);
        string rightValue = GetSheetSortValue(right);
        int comparison = string.Equals(
            sheetSortColumn,
            "Export",
            StringComparison.Ordinal)
            ? left.IsChecked.CompareTo(right.IsChecked)
            : StringComparer.CurrentCultureIgnoreCase.Compare(leftValue, rightValue);
        if (comparison == 0)
            comparison = StringComparer.CurrentCultureIgnoreCase.Compare(
                left.SheetNumber,
                right.SheetNumber);
        return sheetSortAscending ? comparison : -comparison;
    }

    /// <summary>
    /// Any column name not matched below, including "SheetNumber", sorts by sheet number. A
    /// "Parameter:" prefix sorts by the named parameter value.
    /// </summary>
    private string GetSheetSortValue(SheetExportItem item)
    {
        if (item == null) return string.Empty;
        if (string.Equals(sheetSortColumn, "SheetName", StringComparison.Ordinal))
            return item.SheetName ?? string.Empty;
        if (string.Equals(sheetSortColumn, "Revision", StringComparison.Ordinal))
            return item.Revision ?? string.Empty;
        if (string.Equals(sheetSortColumn, "Size", StringComparison.Ordinal))
            return item.PaperSize ?? string.Empty;
        if (string.Equals(sheetSortColumn, "CustomFilename", StringComparison.Ordinal))
            return item.PreviewName ?? string.Empty;
        if (string.Equals(sheetSortColumn, "Status", StringComparison.Ordinal))
            return item.PreviewStatus ?? string.Empty;
        if (sheetSortColumn != null
            && sheetSortColumn.StartsWith("Parameter:", StringComparison.Ordinal))
            return GetSheetParameterValue(
                item,
                sheetSortColumn.Substring("Parameter:".Length));
        return item.SheetNumber ?? string.Empty;
    }

    /// <summary>
    /// Returns an empty string, never null, for a missing item, missing values, a blank name, an
    /// unknown parameter or a null value.
    /// </summary>
    private static string GetSheetParameterValue(
        SheetExportItem item,
        string parameterName)
    {
        if (item == null
            || item.ParameterValues == null
            || string.IsNullOrWhiteSpace(parameterName))
            return string.Empty;
        string value;
        return item.ParameterValues.TryGetValue(parameterName, out value)
            ? value ?? string.Empty
            : string.Empty;
    }

    /// <summary>
    /// Fills one value per grid column by column name, so column order does not matter. DwgPreview
    /// is always blank, a non-printable sheet shows "Not printable" instead of its preview status,
    /// and an unrecognized column name stays null.
    /// </summary>
    private object[] BuildSheetGridValues(SheetExportItem item)
    {
        var values = new object[sheetGrid.Columns.Count];
        for (int index = 0; index < sheetGrid.Columns.Count; index++)
        {
            string name = sheetGrid.Columns[index].Name;
            if (name == "Export") values[index] = item.IsChecked;
            else if (name == "SheetNumber") values[index] = item.SheetNumber;
            else if (name == "SheetName") values[index] = item.SheetName;
            else if (name == "CustomFilename")
                values[index] = item.PreviewName ?? string.Empty;
            else if (name == "DwgPreview") values[index] = string.Empty;
            else if (name == "Status")
                values[index] = item.CanBePrinted
                    ? item.PreviewStatus ?? string.Empty
                    : "Not printable";
            else if (name == "Revision") values[index] = item.Revision;
            else if (name == "Size") values[index] = item.PaperSize;
            else if (name != null && name.StartsWith("Parameter:", StringComparison.Ordinal))
                values[index] = GetSheetParameterValue(
                    item,
                    name.Substring("Parameter:".Length));
        }
        return values;
    }

    private void ConfigureSheetGridInteractions(DataGridView grid)
    {
        // Clicking the sort column again flips the direction, while a new column starts ascending.
        // The sort change then bumps settingsGeneration and restarts settingsTimer; Stop followed
        // by Start resets its interval.
        grid.ColumnHeaderMouseClick += (sender, args) =>
        {
            if (args.Button != MouseButtons.Left || args.ColumnIndex < 0) return;
            string column = grid.Columns[args.ColumnIndex].Name;
            bool sameColumn = string.Equals(sheetSortColumn, column, StringComparison.Ordinal);
            sheetSortColumn = column;
            sheetSortAscending = !sameColumn || !sheetSortAscending;
            RebuildSheetGrid(false);
            settingsGeneration++;
            settingsTimer.Stop();
            settingsTimer.Start();
        };
        grid.CellMouseDown += (sender, args) =>
        {
            // Row index -1 is the header row; a right click there opens the column menu at the
            // cursor.
            if (args.RowIndex == -1 && args.Button == MouseButtons.Right)
            {
                ShowSheetColumnMenu(
                    grid,
                    grid.PointToClient(Control.MousePosition));
                return;
            }
            // A press inside the checkbox is captured on mouse down, before the click event, with
            // the target state and targets. If the pressed row is part of a multi-row selection,
            // all selected rows become targets. The click handler then uses the selection as it
            // was when pressed.
            if (args.RowIndex >= 0
                && args.Button == MouseButtons.Left
                && args.ColumnIndex == grid.Columns["Export"].Index
                && grid.Rows[args.RowIndex].Cells["Export"].GetContentBounds(
                        args.RowIndex)
                    .Contains(args.X, args.Y))
            {
                pendingCheckboxRow = args.RowIndex;
                pendingCheckboxDestination =
                    !Convert.ToBoolean(
                        grid.Rows[args.RowIndex].Cells["Export"].Value
                        ?? false);
                pendingCheckboxTargets =
                    grid.Rows[args.RowIndex].Selected
                    && grid.SelectedRows.Count > 1
                        ? grid.SelectedRows.Cast<DataGridViewRow>()
                            .Select(row => row.Index)
                            .OrderBy(index => index)
                            .ToList()
                        : new List<int> { args.RowIndex };
            }
        };
        grid.CellMouseClick += HandleSheetGridCellMouseClick;
        grid.KeyDown += HandleSheetGridKeyDown;
        sheetColumnMenu = new ContextMenuStrip();
        sheetColumnMenu.BackColor = ZalnetraUi.RaisedBackground;
        sheetColumnMenu.ForeColor = ZalnetraUi.TextPrimary;
        // The menu is not owned by a control here, so it is disposed together with the form.
        Disposed += (sender, args) =>
        {
            if (sheetColumnMenu != null) sheetColumnMenu.Dispose();
        };
    }

    /// <summary>
    /// A shift-click selects the inclusive range from the anchor row, and Ctrl+Shift adds it to the
    /// current selection. A plain click moves the anchor. Only a click inside the checkbox changes
    /// check states. For example, with rows 3 to 5 selected, clicking the unchecked box on row 4
    /// sets all three checked.
    /// </summary>
    private void HandleSheetGridCellMouseClick(
        object sender,
        DataGridViewCellMouseEventArgs args)
    {
        var grid = sender as DataGridView;
        if (grid == null || args.RowIndex < 0
            || args.Button != MouseButtons.Left) return;
        bool shift = (ModifierKeys & Keys.Shift) == Keys.Shift;
        bool control = (ModifierKeys & Keys.Control) == Keys.Control;
        bool exportCell = args.ColumnIndex == grid.Columns["Export"].Index
            && grid.Rows[args.RowIndex].Cells["Export"].GetContentBounds(
                    args.RowIndex)
                .Contains(args.X, args.Y);
        if (shift && sheetSelectionAnchorRowIndex >= 0
            && sheetSelectionAnchorRowIndex < grid.Rows.Count)
        {
            if (!control) grid.ClearSelection();
            foreach (int selected in SmartExporterSheetRangeSelection
                .GetInclusiveIndices(
                    grid.Rows.Count,
                    sheetSelectionAnchorRowIndex,
                    args.RowIndex))
                grid.Rows[selected].Selected = true;
        }
        else if (!shift)
        {
            sheetSelectionAnchorRowIndex = args.RowIndex;
        }
        if (!exportCell) return;
        // Shift-clicks act on the new range selection. Otherwise the targets captured at mouse
        // down for this row are used, falling back to the clicked row alone.
        var indices = shift
            ? grid.SelectedRows.Cast<DataGridViewRow>()
                .Select(row => row.Index)
                .OrderBy(index => index)
                .ToList()
            : pendingCheckboxRow == args.RowIndex
                && pendingCheckboxTargets != null
                    ? new List<int>(pendingCheckboxTargets)
                    : new List<int> { args.RowIndex };
        bool destination = pendingCheckboxRow == args.RowIndex
            && pendingCheckboxDestination.HasValue
                ? pendingCheckboxDestination.Value
                : !Convert.ToBoolean(
                    grid.Rows[args.RowIndex].Cells["Export"].Value ?? false);
        // The captured mouse-down state is cleared every time, so it can never apply to a later
        // click on another row.
        pendingCheckboxRow = -1;
        pendingCheckboxTargets = null;
        pendingCheckboxDestination = null;
        // If the targets somehow exclude the clicked row, only that row is changed.
        if (!indices.Contains(args.RowIndex))
        {
            indices.Clear();
            indices.Add(args.RowIndex);
        }
        ApplySheetCheckState(grid, indices, destination);
    }

    /// <summary>
    /// Space sets every selected row, or the current row when none is selected, to the opposite of
    /// the current row's Export value. A mixed selection therefore ends up uniform.
    /// </summary>
    private void HandleSheetGridKeyDown(object sender, KeyEventArgs args)
    {
        var grid = sender as DataGridView;
        if (grid == null || args.KeyCode != Keys.Space) return;
        var indices = grid.SelectedRows.Cast<DataGridViewRow>()
            .Select(row => row.Index)
            .OrderBy(index => index)
            .ToList();
        if (indices.Count == 0 && grid.CurrentRow != null)
            indices.Add(grid.CurrentRow.Index);
        if (indices.Count == 0) return;
        int anchor = grid.CurrentRow == null
            ? indices[0]
            : grid.CurrentRow.Index;
        bool destination = !Convert.ToBoolean(
            grid.Rows[anchor].Cells["Export"].Value ?? false);
        ApplySheetCheckState(grid, indices, destination);
        // Marking the key handled and suppressed stops the grid's own processing of the space key
        // after this change.
        args.Handled = true;
        args.SuppressKeyPress = true;
    }

    /// <summary>
    /// Writes the check state to both the SheetExportItem and its Export cell. Duplicate indices,
    /// out-of-range indices and rows without an item are skipped. The sheet set is marked dirty and
    /// one preview is scheduled per batch, not per row.
    /// </summary>
    private void ApplySheetCheckState(
        DataGridView grid,
        IEnumerable<int> indices,
        bool destination)
    {
        // updatingGrid is raised around the cell writes and reset in finally, even when a write
        // throws.
        updatingGrid = true;
        try
        {
            foreach (int index in indices.Distinct())
            {
                if (index < 0 || index >= grid.Rows.Count) continue;
                var row = grid.Rows[index];
                var item = row.Tag as SheetExportItem;
                if (item == null) continue;
                item.IsChecked = destination;
                row.Cells["Export"].Value = destination;
            }
        }
        finally
        {
            updatingGrid = false;
        }
        MarkSheetSetDirty();
        SchedulePreview();
    }
    }
}
