/*
 * Drives the sheet grid's filtering, sorting and check-box behaviour in the export form, and fills
 * the sheet parameter data that those features rely on. InitializeSheetFilterControls restores
 * saved settings and wires the filter controls. Parameter values are read in time-limited batches
 * that pass through BeginSheetParameterCollection, ContinueSheetParameterCollection and
 * ContinueSheetParameterCollectionInRevit, and generation counters make any outdated pass stop.
 * When a pass finishes, it fills the parameter catalog, rebuilds the parameter columns and redraws
 * the grid. Shared flags and pendingSheetFilterValue keep programmatic control changes from acting
 * like user edits, and they keep a restored filter value until a list that can hold it exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ViewSheet = Autodesk.Revit.DB.ViewSheet;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed partial class SmartExporterForm : Form
    {
        /// <summary>
        /// Restores the saved filter and sort settings, builds the four filter controls and wires
        /// their events. The parameter combo starts disabled and keeps the saved parameter name in
        /// its Tag, because the parameter names are not known until PopulateSheetFilterCatalog
        /// runs.
        /// </summary>
        private void InitializeSheetFilterControls(
            SmartExporterSessionState state,
            Control temporaryParent)
        {
            // A null state is replaced by a default instance, so every read below gets that
            // instance's defaults instead of a null check.
            state = state ?? new SmartExporterSessionState();

            visibleSheetParameterColumns.Clear();
            // Blank names are skipped and duplicates are dropped case-insensitively, so "Level"
            // followed by "level" keeps only the first.
            foreach (var column in (state.VisibleSheetParameterColumns ?? new List<string>()))
            {
                if (!string.IsNullOrWhiteSpace(column)
                    && !visibleSheetParameterColumns.Contains(
                        column,
                        StringComparer.CurrentCultureIgnoreCase))
                {
                    visibleSheetParameterColumns.Add(column.Trim());
                }
            }
            // With no saved sort column, the sort is by SheetNumber and always ascending, even
            // when the saved SheetSortAscending is false.
            sheetSortColumn = string.IsNullOrWhiteSpace(state.SheetSortColumn)
                ? "SheetNumber"
                : state.SheetSortColumn;
            sheetSortAscending = string.IsNullOrWhiteSpace(state.SheetSortColumn)
                || state.SheetSortAscending;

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
            foreach (var operatorLabel in new[]
            {
                "Contains",
                "Equals",
                "Does not equal",
                "Starts with",
                "Ends with",
                "Does not contain",
                "Is empty",
                "Is not empty"
            })
            {
                sheetFilterOperatorComboBox.Items.Add(operatorLabel);
            }
            // If the saved operator text is not one of the eight labels, this assignment leaves
            // SelectedIndex at -1, and the check below falls back to the first item, "Contains".
            sheetFilterOperatorComboBox.SelectedItem =
                string.IsNullOrWhiteSpace(state.SheetFilterOperator)
                    ? "Contains"
                    : state.SheetFilterOperator;
            if (sheetFilterOperatorComboBox.SelectedIndex < 0)
            {
                sheetFilterOperatorComboBox.SelectedIndex = 0;
            }

            // The saved value is held here because the Equals list has no items to select until
            // parameter values have been collected.
            pendingSheetFilterValue = state.SheetFilterValue ?? string.Empty;
            sheetFilterValueComboBox = new ComboBox
            {
                Name = "brivotoExporterSheetFilterValue",
                DropDownStyle = ComboBoxStyle.DropDown,
                FormattingEnabled = true,
                Text = pendingSheetFilterValue
            };
            // Empty-string list items are displayed as "(Empty)" while the item itself stays
            // empty, so selecting it still filters for an empty value.
            sheetFilterValueComboBox.Format += (sender, args) =>
            {
                if (string.Equals(
                    args.ListItem as string,
                    string.Empty,
                    StringComparison.Ordinal))
                {
                    args.Value = "(Empty)";
                }
            };
            clearSheetFiltersButton = new Button
            {
                Name = "brivotoExporterClearSheetFilters",
                Text = "Clear filters"
            };

            temporaryParent.Controls.Add(sheetFilterParameterComboBox);
            temporaryParent.Controls.Add(sheetFilterOperatorComboBox);
            temporaryParent.Controls.Add(sheetFilterValueComboBox);
            temporaryParent.Controls.Add(clearSheetFiltersButton);

            // While PopulateSheetFilterCatalog clears and refills the items, this handler is
            // muted. That method calls UpdateSheetFilterValueEnabled once itself after the refill.
            sheetFilterParameterComboBox.SelectedIndexChanged += (_, __) =>
            {
                if (populatingSheetFilterCatalog)
                {
                    return;
                }
                UpdateSheetFilterValueEnabled();
                ScheduleSheetSearch();
            };
            sheetFilterOperatorComboBox.SelectedIndexChanged += (_, __) =>
            {
                UpdateSheetFilterValueEnabled();
                ScheduleSheetSearch();
            };
            // A real user edit discards the restored pending value so later reads come from the
            // control. Changes made inside UpdateSheetFilterValueEnabled set
            // updatingSheetFilterValue and keep it.
            sheetFilterValueComboBox.TextChanged += (_, __) =>
            {
                if (!updatingSheetFilterValue)
                {
                    pendingSheetFilterValue = null;
                }
                ScheduleSheetSearch();
            };
            sheetFilterValueComboBox.SelectedIndexChanged += (_, __) =>
            {
                if (!updatingSheetFilterValue)
                {
                    pendingSheetFilterValue = null;
                }
                ScheduleSheetSearch();
            };
            // Resets the search text, the parameter to index 0 (the "Any sheet parameter" entry
            // once the catalog is filled), the operator to Contains and the value to empty. The
            // final ScheduleSheetSearch still runs when none of these controls actually changed.
            clearSheetFiltersButton.Click += (_, __) =>
            {
                searchTextBox.Text = string.Empty;
                if (sheetFilterParameterComboBox.Items.Count > 0)
                {
                    sheetFilterParameterComboBox.SelectedIndex = 0;
                }
                sheetFilterOperatorComboBox.SelectedItem = "Contains";
                pendingSheetFilterValue = null;
                sheetFilterValueComboBox.SelectedIndex = -1;
                sheetFilterValueComboBox.Text = string.Empty;
                ScheduleSheetSearch();
            };

            // PopulateSheetFilterCatalog reads this Tag when nothing is selected, matches it
            // against the loaded names and then clears it.
            sheetFilterParameterComboBox.Tag = state.SheetFilterParameter ?? string.Empty;
            UpdateSheetFilterValueEnabled();
        }

        /// <summary>
        /// Rebuilds the value combo for the current operator. Equals and Does not equal switch it
        /// to a fixed list of the selected parameter's values across all sheets. Other operators
        /// switch it to free text that restores the current value. "Is empty" and "Is not empty"
        /// disable the box because they need no value.
        /// </summary>
        private void UpdateSheetFilterValueEnabled()
        {
            if (sheetFilterValueComboBox == null || sheetFilterOperatorComboBox == null)
            {
                return;
            }

            var condition = sheetFilterOperatorComboBox.Text;
            var usesListValue = condition == "Equals" || condition == "Does not equal";
            // The value is read before Items.Clear and the style change, because both can reset
            // the combo's text and selection.
            var currentValue = pendingSheetFilterValue ?? GetSheetFilterValue();

            // Raising this flag stops the TextChanged and SelectedIndexChanged events fired by the
            // rebuild from nulling pendingSheetFilterValue.
            updatingSheetFilterValue = true;
            sheetFilterValueComboBox.BeginUpdate();
            try
            {
                sheetFilterValueComboBox.Items.Clear();
                sheetFilterValueComboBox.DropDownStyle =
                    usesListValue
                        ? ComboBoxStyle.DropDownList
                        : ComboBoxStyle.DropDown;
                // In list mode before parameters are ready, the list stays empty and disabled, and
                // the pending value survives for the rebuild that runs after collection.
                if (usesListValue && sheetParametersReady)
                {
                    // Index 0 is the synthetic "Any sheet parameter" entry. It and an empty
                    // selection both pass a null name to GetDistinctValues.
                    var parameterName =
                        sheetFilterParameterComboBox.SelectedIndex <= 0
                            ? null
                            : sheetFilterParameterComboBox.SelectedItem as string;
                    foreach (var value in SmartExporterSheetParameterService.GetDistinctValues(
                        sheets.Select(item => item.ParameterValues),
                        parameterName))
                    {
                        var index = sheetFilterValueComboBox.Items.Add(value);
                        // Each case-insensitive match moves the selection, so if both "a1" and
                        // "A1" are returned, the later one ends up selected.
                        if (string.Equals(value, currentValue, StringComparison.CurrentCultureIgnoreCase))
                        {
                            sheetFilterValueComboBox.SelectedIndex = index;
                        }
                    }
                }
                else if (!usesListValue)
                {
                    sheetFilterValueComboBox.Text = currentValue;
                }

                sheetFilterValueComboBox.Enabled =
                    usesListValue
                        ? sheetParametersReady
                        : condition != "Is empty" && condition != "Is not empty";
                // Once values are loaded, the restored value has either been selected or had no
                // matching item, so it is dropped and later reads come from the control.
                if (sheetParametersReady)
                {
                    pendingSheetFilterValue = null;
                }
            }
            finally
            {
                sheetFilterValueComboBox.EndUpdate();
                updatingSheetFilterValue = false;
            }
        }

        /// <summary>
        /// Returns the pending restored value first, then the selected list item, then the typed
        /// text. It returns empty when the combo does not exist yet.
        /// </summary>
        private string GetSheetFilterValue()
        {
            if (pendingSheetFilterValue != null)
            {
                return pendingSheetFilterValue;
            }
            if (sheetFilterValueComboBox == null)
            {
                return string.Empty;
            }
            return sheetFilterValueComboBox.SelectedItem as string
                ?? sheetFilterValueComboBox.Text;
        }

        /// <summary>
        /// Starts a fresh parameter-reading pass over all sheets. It does nothing when
        /// browserSelection is set (unless legacyBrowserSheetCollection is on), when sheets are not
        /// collected or belong to an older collection, when a pass is already running, or while the
        /// form is disposing.
        /// </summary>
        private void BeginSheetParameterCollection(int generation)
        {
            if (browserSelection != null && !legacyBrowserSheetCollection)
            {
                return;
            }

            if (!sheetsCollected || generation != sheetCollectionGeneration
                || sheetParameterCollectionInProgress
                || this.IsDisposed || this.Disposing)
            {
                return;
            }

            // Incrementing the generation makes any callback still queued from an earlier pass
            // fail IsCurrentParameterCollection and stop.
            sheetParameterGeneration++;
            int collectionGeneration = sheetParameterGeneration;
            nextSheetParameterIndex = 0;
            sheetParameterCollectionInProgress = true;
            sheetParametersReady = false;
            if (sheetFilterParameterComboBox != null)
            {
                sheetFilterParameterComboBox.Enabled = false;
            }
            // Only list mode needs the loaded values, so a text-mode value box stays usable during
            // collection.
            if (sheetFilterValueComboBox != null
                && sheetFilterValueComboBox.DropDownStyle
                    == ComboBoxStyle.DropDownList)
            {
                sheetFilterValueComboBox.Enabled = false;
            }
            ContinueSheetParameterCollection(
                generation,
                collectionGeneration);
        }

        /// <summary>
        /// Checks that the pass is still current, then offers the batch to RunInRevitContext. The
        /// batch runs directly here only when that call returns true; on false this method returns
        /// without running it.
        /// </summary>
        private void ContinueSheetParameterCollection(
            int collectionGeneration,
            int parameterGeneration)
        {
            if (!IsCurrentParameterCollection(collectionGeneration, parameterGeneration))
            {
                return;
            }

            Action collectAllSheets = () =>
                ContinueSheetParameterCollectionInRevit(
                    collectionGeneration,
                    parameterGeneration);
            if (!RunInRevitContext(collectAllSheets))
            {
                return;
            }

            collectAllSheets();
        }

        /// <summary>
        /// Reads parameter values for sheets starting at nextSheetParameterIndex, for about 40 ms
        /// per call, then queues the rest. With 500 sheets and 120 read in the first slice, the
        /// next call resumes at index 120. Cached values are reused, and on a cache miss the sheet
        /// element is read and its values are stored in the cache.
        /// </summary>
        private void ContinueSheetParameterCollectionInRevit(
            int collectionGeneration,
            int parameterGeneration)
        {
            if (!IsCurrentParameterCollection(collectionGeneration, parameterGeneration))
            {
                return;
            }

            var stopwatch = Stopwatch.StartNew();
            while (nextSheetParameterIndex < sheets.Count)
            {
                // The index advances before the sheet is processed, so after a break the next
                // batch starts at the following sheet and no sheet is read twice in one pass.
                var item = sheets[nextSheetParameterIndex++];
                IDictionary<string, string> values;
                ViewSheet sheet = null;
                if (!documentCache.TryGetSheetParameterValues(item.SheetId, out values))
                {
                    sheet = document.GetElement(item.SheetId) as ViewSheet;
                    values = SmartExporterSheetParameterService.ReadValues(sheet);
                    documentCache.StoreSheetParameterValues(item.SheetId, values);
                }
                item.ParameterValues = values;
                // Display info is filled only when the paper size is missing. The element fetched
                // on a cache miss is reused, and ApplySheetDisplayInfo runs only if the ID still
                // resolves to a ViewSheet.
                if (item.PaperSize == null)
                {
                    sheet = sheet ?? document.GetElement(item.SheetId) as ViewSheet;
                    if (sheet != null)
                    {
                        ApplySheetDisplayInfo(item);
                    }
                }

                // The time check comes after each sheet, so every call makes progress on at least
                // one sheet.
                if (stopwatch.ElapsedMilliseconds >= 40L)
                {
                    break;
                }
            }

            if (nextSheetParameterIndex < sheets.Count)
            {
                // BeginInvoke queues the next batch on the form's message loop, which lets the UI
                // process input between slices. The queued call re-checks that the pass is still
                // current.
                this.BeginInvoke((MethodInvoker)(() =>
                    ContinueSheetParameterCollection(
                        collectionGeneration,
                        parameterGeneration)));
                return;
            }

            // The flags are set first so that PopulateSheetFilterCatalog, through
            // UpdateSheetFilterValueEnabled, sees the values as ready and fills the Equals list.
            // The columns are rebuilt before the grid so the new parameter columns get values.
            sheetParameterCollectionInProgress = false;
            sheetParametersReady = true;
            PopulateSheetFilterCatalog();
            RebuildDynamicParameterColumns();
            RebuildSheetGrid(false);
        }

        /// <summary>
        /// True only for the pass that is running now: same sheet collection, same parameter
        /// generation, and the form neither disposed nor closing.
        /// </summary>
        private bool IsCurrentParameterCollection(
            int collectionGeneration,
            int parameterGeneration)
        {
            return sheetParameterCollectionInProgress
                && sheetsCollected
                && collectionGeneration == sheetCollectionGeneration
                && parameterGeneration == sheetParameterGeneration
                && !this.IsDisposed
                && !this.Disposing
                && !lifecycleClosing;
        }

        /// <summary>
        /// Refills the parameter combo with "Any sheet parameter" at index 0 followed by the cached
        /// names. It keeps the previous choice by using the selected item, or else the saved name
        /// in Tag.
        /// </summary>
        private void PopulateSheetFilterCatalog()
        {
            if (sheetFilterParameterComboBox == null)
            {
                return;
            }

            var selectedParameter = sheetFilterParameterComboBox.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(selectedParameter))
            {
                selectedParameter = sheetFilterParameterComboBox.Tag as string;
            }

            // Suppresses the combo's SelectedIndexChanged handler during the refill.
            // UpdateSheetFilterValueEnabled then runs once after the flag is cleared.
            populatingSheetFilterCatalog = true;
            sheetFilterParameterComboBox.BeginUpdate();
            try
            {
                sheetFilterParameterComboBox.Items.Clear();
                sheetFilterParameterComboBox.Items.Add("Any sheet parameter");
                foreach (var parameterName in documentCache.GetSheetParameterNames())
                {
                    sheetFilterParameterComboBox.Items.Add(parameterName);
                }

                var selectedIndex = 0;
                if (!string.IsNullOrWhiteSpace(selectedParameter))
                {
                    // The search starts at 1 because index 0 is the synthetic entry. A saved name
                    // that is not found leaves index 0.
                    for (var index = 1;
                        index < sheetFilterParameterComboBox.Items.Count;
                        index++)
                    {
                        if (string.Equals(
                            sheetFilterParameterComboBox.Items[index] as string,
                            selectedParameter,
                            StringComparison.CurrentCultureIgnoreCase))
                        {
                            selectedIndex = index;
                            break;
                        }
                    }
                }
                sheetFilterParameterComboBox.SelectedIndex = selectedIndex;
                // Clearing Tag means later refills rely only on the current selection.
                sheetFilterParameterComboBox.Tag = null;
                sheetFilterParameterComboBox.Enabled = true;
            }
            finally
            {
                sheetFilterParameterComboBox.EndUpdate();
                populatingSheetFilterCatalog = false;
            }
            UpdateSheetFilterValueEnabled();
        }

        /// <summary>
        /// Applies the free-text search, which must match the sheet number or name
        /// case-insensitively ("A1" matches number "A101"). It then applies the parameter
        /// condition. At index 0, a sheet passes if any of its parameter values matches, and a
        /// sheet with no value dictionary fails.
        /// </summary>
        private bool MatchesSheetFilters(SheetExportItem item)
        {
            var search = (searchTextBox.Text ?? string.Empty).Trim();
            if (search.Length > 0
                && (item.SheetNumber ?? string.Empty).IndexOf(
                    search,
                    StringComparison.CurrentCultureIgnoreCase) < 0
                && (item.SheetName ?? string.Empty).IndexOf(
                    search,
                    StringComparison.CurrentCultureIgnoreCase) < 0)
            {
                return false;
            }

            // Until parameter values are loaded, only the text search applies, so a restored
            // parameter filter does not hide sheets while collection runs.
            if (!sheetParametersReady
                || sheetFilterParameterComboBox == null
                || sheetFilterParameterComboBox.SelectedIndex < 0)
            {
                return true;
            }

            var selectedParameter = sheetFilterParameterComboBox.SelectedItem as string;
            var condition = sheetFilterOperatorComboBox == null
                ? "Contains"
                : sheetFilterOperatorComboBox.Text;
            // A list operator with no value chosen filters nothing, so every sheet passes.
            if ((condition == "Equals" || condition == "Does not equal")
                && sheetFilterValueComboBox.SelectedIndex < 0)
            {
                return true;
            }
            var expected = GetSheetFilterValue();
            if (sheetFilterParameterComboBox.SelectedIndex == 0)
            {
                return item.ParameterValues != null && item.ParameterValues.Values.Any(
                    value => SmartExporterSheetParameterService.Matches(
                        value,
                        condition,
                        expected));
            }

            var actual = GetSheetParameterValue(item, selectedParameter);
            return SmartExporterSheetParameterService.Matches(
                actual,
                condition,
                expected);
        }

        /// <summary>
        /// Filters into a new list and sorts that copy, so the order of the sheets field itself is
        /// never changed.
        /// </summary>
        private IEnumerable<SheetExportItem> GetFilteredAndSortedSheets()
        {
            var filtered = sheets.Where(MatchesSheetFilters).ToList();
            filtered.Sort(CompareSheetItems);
            return filtered;
        }

        /// <summary>
        /// The Export column compares IsChecked, which puts unchecked rows before checked ones when
        /// ascending. Every other column compares its value case-insensitively in the current
        /// culture. Ties fall back to sheet number, and the final negation flips that tie-break
        /// too: descending by Revision with two "B" sheets puts A102 before A101.
        /// </summary>
        private int CompareSheetItems(
            SheetExportItem left,
            SheetExportItem right)
        {
            var leftValue = GetSheetSortValue(left);
            var rightValue = GetSheetSortValue(right);
            var result = string.Equals(
                sheetSortColumn,
                "Export",
                StringComparison.Ordinal)
                    ? left.IsChecked.CompareTo(right.IsChecked)
                    : StringComparer.CurrentCultureIgnoreCase.Compare(
                        leftValue,
                        rightValue);
            if (result == 0)
            {
                result = StringComparer.CurrentCultureIgnoreCase.Compare(
                    left.SheetNumber,
                    right.SheetNumber);
            }
            return sheetSortAscending ? result : -result;
        }

        /// <summary>
        /// Maps the sort column name to the text to compare. "Parameter:" columns use that
        /// parameter's value, and any other name, including "SheetNumber" and "Export", falls
        /// through to the sheet number.
        /// </summary>
        private string GetSheetSortValue(SheetExportItem item)
        {
            if (item == null)
            {
                return string.Empty;
            }
            if (string.Equals(sheetSortColumn, "SheetName", StringComparison.Ordinal))
            {
                return item.SheetName ?? string.Empty;
            }
            if (string.Equals(sheetSortColumn, "Revision", StringComparison.Ordinal))
            {
                return item.Revision ?? string.Empty;
            }
            if (string.Equals(sheetSortColumn, "Size", StringComparison.Ordinal))
            {
                return item.PaperSize ?? string.Empty;
            }
            if (string.Equals(sheetSortColumn, "CustomFilename", StringComparison.Ordinal))
            {
                return item.PreviewName ?? string.Empty;
            }
            if (string.Equals(sheetSortColumn, "Status", StringComparison.Ordinal))
            {
                return item.PreviewStatus ?? string.Empty;
            }
            if (sheetSortColumn != null
                && sheetSortColumn.StartsWith("Parameter:", StringComparison.Ordinal))
            {
                return GetSheetParameterValue(
                    item,
                    sheetSortColumn.Substring("Parameter:".Length));
            }
            return item.SheetNumber ?? string.Empty;
        }

        /// <summary>
        /// Returns empty for a missing item, a missing dictionary, a blank name, an absent key or a
        /// null value, so callers never receive null.
        /// </summary>
        private static string GetSheetParameterValue(
            SheetExportItem item,
            string parameterName)
        {
            if (item == null || item.ParameterValues == null
                || string.IsNullOrWhiteSpace(parameterName))
            {
                return string.Empty;
            }
            string value;
            return item.ParameterValues.TryGetValue(parameterName, out value)
                ? value ?? string.Empty
                : string.Empty;
        }

        /// <summary>
        /// Builds one cell value per grid column in the grid's current order, matching by column
        /// name. This lets the array line up after parameter columns are added or removed.
        /// Unrecognised names leave a null cell.
        /// </summary>
        private object[] BuildSheetGridValues(SheetExportItem item)
        {
            var values = new object[sheetGrid.Columns.Count];
            for (var index = 0; index < sheetGrid.Columns.Count; index++)
            {
                var columnName = sheetGrid.Columns[index].Name;
                if (columnName == "Export")
                {
                    values[index] = item.IsChecked;
                }
                else if (columnName == "SheetNumber")
                {
                    values[index] = item.SheetNumber;
                }
                else if (columnName == "SheetName")
                {
                    values[index] = item.SheetName;
                }
                else if (columnName == "CustomFilename")
                {
                    values[index] = item.PreviewName ?? string.Empty;
                }
                else if (columnName == "DwgPreview")
                {
                    values[index] = string.Empty;
                }
                else if (columnName == "Status")
                {
                    // Without a browser selection, a sheet that cannot be printed shows "Not
                    // printable" instead of its preview status. With a browser selection, the raw
                    // PreviewStatus is shown and may be null.
                    values[index] = browserSelection == null
                        ? (!item.CanBePrinted
                            ? "Not printable"
                            : item.PreviewStatus ?? string.Empty)
                        : item.PreviewStatus;
                }
                else if (columnName == "Revision")
                {
                    values[index] = item.Revision;
                }
                else if (columnName == "Size")
                {
                    values[index] = item.PaperSize;
                }
                else if (columnName != null
                    && columnName.StartsWith("Parameter:", StringComparison.Ordinal))
                {
                    values[index] = GetSheetParameterValue(
                        item,
                        columnName.Substring("Parameter:".Length));
                }
            }
            return values;
        }

        /// <summary>
        /// Wires the header-click sorting, the right-click column menu and the check-box handling,
        /// and creates the column menu, which is disposed together with the form.
        /// </summary>
        private void ConfigureSheetGridInteractions(DataGridView grid)
        {
            grid.ColumnHeaderMouseClick += (_, args) =>
            {
                if (args.Button != MouseButtons.Left || args.ColumnIndex < 0)
                {
                    return;
                }
                var column = grid.Columns[args.ColumnIndex].Name;
                // Clicking the column that is already the sort column toggles the direction, and
                // any other column starts ascending. For example, SheetName ascending becomes
                // descending on a second click, and clicking Revision then sorts Revision
                // ascending.
                var clickedActiveColumn = string.Equals(
                    sheetSortColumn,
                    column,
                    StringComparison.Ordinal);
                sheetSortColumn = column;
                sheetSortAscending = !clickedActiveColumn
                    || !sheetSortAscending;
                RebuildSheetGrid(false);
                // Restarting settingsTimer pushes its next tick a full interval past the latest
                // header click.
                settingsGeneration++;
                settingsTimer.Stop();
                settingsTimer.Start();
            };
            grid.CellMouseDown += (_, args) =>
            {
                // Row index -1 is the header row, so a right-click there opens the parameter
                // column menu at the cursor.
                if (args.RowIndex == -1
                    && args.Button == MouseButtons.Right)
                {
                    ShowSheetColumnMenu(
                        grid,
                        grid.PointToClient(Control.MousePosition));
                    return;
                }

                if (args.RowIndex < 0
                    || args.Button != MouseButtons.Left
                    || args.ColumnIndex != grid.Columns["Export"].Index)
                {
                    return;
                }

                // The toggle target is captured on mouse down, before the grid's own click
                // handling changes the selection. A click on one box inside a multi-row selection
                // then applies to every selected row, and all of them move to the clicked row's
                // opposite value.
                if (grid.Rows[args.RowIndex].Cells["Export"]
                    .GetContentBounds(args.RowIndex)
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
                            ? grid.SelectedRows
                                .Cast<DataGridViewRow>()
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
            Disposed += (_, __) =>
            {
                if (sheetColumnMenu != null)
                {
                    sheetColumnMenu.Dispose();
                }
            };
        }

        /// <summary>
        /// First updates the selection: Shift-click selects the range from the anchor (keeping the
        /// existing selection when Ctrl is also held), and a click without Shift moves the anchor.
        /// Only then, if the check box itself was hit, it works out the target rows and the new
        /// value.
        /// </summary>
        private void HandleSheetGridCellMouseClick(
            object sender,
            DataGridViewCellMouseEventArgs args)
        {
            var grid = sender as DataGridView;
            if (grid == null || args.RowIndex < 0
                || args.Button != MouseButtons.Left)
            {
                return;
            }

            var shift = (Control.ModifierKeys & Keys.Shift)
                == Keys.Shift;
            var ctrl = (Control.ModifierKeys & Keys.Control)
                == Keys.Control;
            var clickedCheckbox = args.ColumnIndex
                == grid.Columns["Export"].Index
                && grid.Rows[args.RowIndex].Cells["Export"]
                    .GetContentBounds(args.RowIndex)
                    .Contains(args.X, args.Y);

            // The anchor is range-checked because it can outlive a rebuild that left fewer rows.
            // Shift-click with an invalid anchor neither selects a range nor moves the anchor.
            if (shift && sheetSelectionAnchorRowIndex >= 0
                && sheetSelectionAnchorRowIndex < grid.Rows.Count)
            {
                if (!ctrl)
                {
                    grid.ClearSelection();
                }
                foreach (var index in SmartExporterSheetRangeSelection
                    .GetInclusiveIndices(
                        grid.Rows.Count,
                        sheetSelectionAnchorRowIndex,
                        args.RowIndex))
                {
                    grid.Rows[index].Selected = true;
                }
            }
            else if (!shift)
            {
                sheetSelectionAnchorRowIndex = args.RowIndex;
            }

            if (!clickedCheckbox)
            {
                return;
            }

            // Shift-clicks use the whole current selection. Otherwise the targets captured on
            // mouse down are used when they belong to this row, and if not, just the clicked row.
            var targetRows = shift
                ? grid.SelectedRows
                    .Cast<DataGridViewRow>()
                    .Select(row => row.Index)
                    .OrderBy(index => index)
                    .ToList()
                : pendingCheckboxRow == args.RowIndex
                    && pendingCheckboxTargets != null
                    ? new List<int>(pendingCheckboxTargets)
                : new List<int> { args.RowIndex };
            var destination = pendingCheckboxRow == args.RowIndex
                && pendingCheckboxDestination.HasValue
                    ? pendingCheckboxDestination.Value
                    : !Convert.ToBoolean(
                        grid.Rows[args.RowIndex].Cells["Export"].Value
                        ?? false);
            // The captured state is cleared on every check-box click so a later click cannot reuse
            // it.
            pendingCheckboxRow = -1;
            pendingCheckboxTargets = null;
            pendingCheckboxDestination = null;
            // If the clicked row is not among the targets, only that row is toggled.
            if (!targetRows.Contains(args.RowIndex))
            {
                targetRows.Clear();
                targetRows.Add(args.RowIndex);
            }
            ApplySheetCheckState(
                grid,
                targetRows,
                destination);
        }

        /// <summary>
        /// Space sets every selected row (or the current row when none is selected) to the opposite
        /// of the current row's value. A mixed selection therefore ends up uniform: if the current
        /// row is unchecked and two others are checked, all three become checked.
        /// </summary>
        private void HandleSheetGridKeyDown(
            object sender,
            KeyEventArgs args)
        {
            var grid = sender as DataGridView;
            if (grid == null || args.KeyCode != Keys.Space)
            {
                return;
            }
            var targetRows = grid.SelectedRows.Cast<DataGridViewRow>()
                .Select(row => row.Index)
                .OrderBy(index => index)
                .ToList();
            if (targetRows.Count == 0 && grid.CurrentRow != null)
            {
                targetRows.Add(grid.CurrentRow.Index);
            }
            if (targetRows.Count == 0)
            {
                return;
            }
            var anchor = grid.CurrentRow == null
                ? targetRows[0]
                : grid.CurrentRow.Index;
            var destination = !Convert.ToBoolean(
                grid.Rows[anchor].Cells["Export"].Value ?? false);
            ApplySheetCheckState(
                grid,
                targetRows,
                destination);
            // Marking the key handled and suppressed stops the grid's own Space handling from
            // toggling the cell a second time.
            args.Handled = true;
            args.SuppressKeyPress = true;
        }

        /// <summary>
        /// Writes the check state to both the SheetExportItem and the Export cell for each distinct
        /// valid index. Rows without an item in their Tag are skipped.
        /// </summary>
        private void ApplySheetCheckState(
            DataGridView grid,
            IEnumerable<int> indices,
            bool destination)
        {
            // updatingGrid stays raised while cells are written and is reset in finally even if a
            // write throws.
            updatingGrid = true;
            try
            {
                foreach (var index in indices.Distinct())
                {
                    if (index < 0 || index >= grid.Rows.Count)
                    {
                        continue;
                    }

                    var row = grid.Rows[index];
                    var item = row.Tag as SheetExportItem;
                    if (item != null)
                    {
                        item.IsChecked = destination;
                        row.Cells["Export"].Value = destination;
                    }
                }
            }
            finally
            {
                updatingGrid = false;
            }

            // The sheet set is marked dirty and a preview is scheduled once per batch, even when
            // no row actually changed.
            MarkSheetSetDirty();
            SchedulePreview();
        }

        /// <summary>
        /// Rebuilds the menu on every show from the cached parameter names. With no names, it shows
        /// a single disabled entry whose text depends on whether collection is still running.
        /// </summary>
        private void ShowSheetColumnMenu(DataGridView grid, Point location)
        {
            if (sheetColumnMenu == null)
            {
                return;
            }

            sheetColumnMenu.Items.Clear();
            var parameterNames = documentCache.GetSheetParameterNames();
            if (parameterNames.Count == 0)
            {
                sheetColumnMenu.Items.Add(
                    new ToolStripMenuItem(
                        sheetParameterCollectionInProgress
                            ? "Loading sheet parameters..."
                            : "No sheet parameters available")
                    {
                        Enabled = false
                    });
            }
            else
            {
                foreach (var parameterName in parameterNames)
                {
                    var item = new ToolStripMenuItem(parameterName)
                    {
                        CheckOnClick = true,
                        Checked = visibleSheetParameterColumns.Contains(
                            parameterName,
                            StringComparer.CurrentCultureIgnoreCase),
                        BackColor = ZalnetraUi.RaisedBackground,
                        ForeColor = ZalnetraUi.TextPrimary
                    };
                    // Each handler captures its own item and parameterName. It adds or removes
                    // that name case-insensitively, rebuilds the columns and rows, and restarts
                    // settingsTimer.
                    item.CheckedChanged += delegate
                    {
                        if (item.Checked)
                        {
                            if (!visibleSheetParameterColumns.Contains(
                                parameterName,
                                StringComparer.CurrentCultureIgnoreCase))
                            {
                                visibleSheetParameterColumns.Add(parameterName);
                            }
                        }
                        else
                        {
                            visibleSheetParameterColumns.RemoveAll(value =>
                                string.Equals(
                                    value,
                                    parameterName,
                                    StringComparison.CurrentCultureIgnoreCase));
                        }
                        RebuildDynamicParameterColumns();
                        RebuildSheetGrid(false);
                        settingsGeneration++;
                        settingsTimer.Stop();
                        settingsTimer.Start();
                    };
                    sheetColumnMenu.Items.Add(item);
                }
            }

            sheetColumnMenu.Show(grid, location);
        }

        /// <summary>
        /// Removes every "Parameter:" column and re-adds one per visible name, in list order,
        /// leaving the fixed columns untouched. The removals are collected into a list first
        /// because the column collection cannot be changed while it is being enumerated.
        /// </summary>
        private void RebuildDynamicParameterColumns()
        {
            if (sheetGrid == null)
            {
                return;
            }

            var staleColumns = sheetGrid.Columns.Cast<DataGridViewColumn>()
                .Where(column => column.Name != null
                    && column.Name.StartsWith(
                        "Parameter:",
                        StringComparison.Ordinal))
                .ToList();
            foreach (var column in staleColumns)
            {
                sheetGrid.Columns.Remove(column);
            }

            foreach (var parameterName in visibleSheetParameterColumns)
            {
                var column = CreateTextColumn(parameterName, 150);
                column.Name = "Parameter:" + parameterName;
                column.MinimumWidth = 96;
                sheetGrid.Columns.Add(column);
            }
            // The glyph is reapplied because a freshly added parameter column has no sort glyph
            // even when it is the sort column.
            ApplySheetSortGlyph();
        }

        /// <summary>
        /// Clears every header glyph, then marks only the sort column. If the sort column is a
        /// parameter column that is hidden, no glyph shows, though GetSheetSortValue still sorts by
        /// that parameter.
        /// </summary>
        private void ApplySheetSortGlyph()
        {
            if (sheetGrid == null)
            {
                return;
            }
            foreach (DataGridViewColumn column in sheetGrid.Columns)
            {
                column.HeaderCell.SortGlyphDirection = SortOrder.None;
            }
            if (sheetGrid.Columns.Contains(sheetSortColumn))
            {
                sheetGrid.Columns[sheetSortColumn].HeaderCell.SortGlyphDirection =
                    sheetSortAscending
                        ? SortOrder.Ascending
                        : SortOrder.Descending;
            }
        }
    }
}
