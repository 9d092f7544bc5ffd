/*
 * Runs part of a WinForms exporter window bound to an open Revit document. It adds a minimize
 * button to a custom header and shows which saved settings are active, detecting edits by
 * comparing a serialized snapshot of the session with a stored baseline. It also opens a DWG setup
 * session while the form is hidden and refreshes the preset list when that session ends. Sheet
 * details and sheet parameters load in time-sliced batches posted with BeginInvoke, and generation
 * counters and shared flags such as executionInProgress and lifecycleClosing drop stale or unsafe
 * work. Revit work runs directly only when RunInRevitContext returns true. The collected sheets
 * are then filtered and sorted for the grid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Button = System.Windows.Forms.Button;
using Control = System.Windows.Forms.Control;
using Form = System.Windows.Forms.Form;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed partial class SmartExporterForm : Form
    {
        /// <summary>
        /// Adds a minimize button beside the header's close button, copying its size and top so
        /// both line up. If the header panel or its close button cannot be found among direct
        /// children, nothing is added.
        /// </summary>
        private void AddModelessMinimizeChrome()
        {
            Panel header = Controls.Find("__zentanorHeader", false).OfType<Panel>().FirstOrDefault();
            Button close = header == null ? null : header.Controls.Find("__zentanorClose", false).OfType<Button>().FirstOrDefault();
            if (header == null || close == null)
            {
                return;
            }

            Button minimize = new Button();
            minimize.Name = "__zentanorMinimize";
            // Places the button one button width plus a 4 pixel gap to the left of close. For
            // example, a close button at Left 500 with Width 30 gives 500 - 30 - 4 = 466.
            minimize.Left = close.Left - close.Width - 4;
            minimize.Top = close.Top;
            minimize.Width = close.Width;
            minimize.Height = close.Height;
            // Right anchoring keeps the button at a fixed distance from the close button when the
            // header is resized.
            minimize.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            minimize.Text = "−";
            minimize.Font = ZalnetraUi.CreateButtonFont(9F);
            minimize.FlatStyle = FlatStyle.Flat;
            minimize.FlatAppearance.BorderSize = 1;
            minimize.FlatAppearance.BorderColor = ZalnetraUi.Border;
            minimize.FlatAppearance.MouseOverBackColor = ZalnetraUi.RaisedBackground;
            minimize.BackColor = ZalnetraUi.RaisedBackground;
            minimize.ForeColor = ZalnetraUi.TextSecondary;
            minimize.TabStop = false;
            // Only a top-level form can minimize itself. When the form is hosted inside another
            // control, the request is passed to EmbeddedMinimizeRequested, and if nothing is
            // subscribed the click does nothing.
            minimize.Click += delegate
            {
                if (TopLevel)
                {
                    WindowState = FormWindowState.Minimized;
                }
                else if (EmbeddedMinimizeRequested != null)
                {
                    EmbeddedMinimizeRequested();
                }
            };
            header.Controls.Add(minimize);
            // Moves the new button to the front of the header's z-order so other header children
            // cannot cover it.
            minimize.BringToFront();
        }

        /// <summary>
        /// Records the active saved-settings kind, name and path, and clears any earlier warning.
        /// For any kind other than None, the current session is serialized as the baseline that
        /// UpdateSavedSettingsStatus later compares against. None stores an empty baseline, so the
        /// status never reports edits. A null name or path is stored as an empty string.
        /// </summary>
        private void SetSavedSettingsState(
            SavedSettingsKind kind,
            string name,
            string path)
        {
            savedSettingsWarning = string.Empty;
            savedSettingsKind = kind;
            savedSettingsName = name ?? string.Empty;
            savedSettingsPath = path ?? string.Empty;
            savedSettingsBaseline = kind == SavedSettingsKind.None
                ? string.Empty
                : SmartExporterProjectSettingsStore.SerializeState(
                    BuildSessionState());
            UpdateSavedSettingsStatus();
        }

        private void UpdateSavedSettingsStatus()
        {
            // Before the link control exists there is nothing to update.
            if (savedSettingsLink == null)
            {
                return;
            }

            bool modified = false;
            // No comparison is made while initializing, when nothing is saved, or when there is no
            // baseline. Otherwise the session is serialized again and compared ordinally, so any
            // textual difference counts as a modification.
            if (!initializing && savedSettingsKind != SavedSettingsKind.None &&
                !string.IsNullOrWhiteSpace(savedSettingsBaseline))
            {
                modified = !string.Equals(savedSettingsBaseline,
                    SmartExporterProjectSettingsStore.SerializeState(
                        BuildSessionState()),
                    StringComparison.Ordinal);
            }

            string name = string.IsNullOrWhiteSpace(savedSettingsName)
                ? "Not saved"
                : savedSettingsName;
            string path = string.IsNullOrWhiteSpace(savedSettingsPath)
                ? "No saved file path"
                : savedSettingsPath;
            // Project saves are worded by location: a UNC path reads as a network project,
            // anything else as a local project.
            string state;
            if (savedSettingsKind == SavedSettingsKind.Draft)
            {
                state = "Draft saved: " + name;
            }
            else if (savedSettingsKind == SavedSettingsKind.NetworkProfile)
            {
                state = "Active network profile: " + name;
            }
            else if (savedSettingsKind == SavedSettingsKind.LocalProfile)
            {
                state = "Active local profile: " + name;
            }
            else if (savedSettingsKind == SavedSettingsKind.Project)
            {
                state = (IsNetworkPath(savedSettingsPath)
                    ? "Saved to network project: "
                    : "Saved to project: ") + name;
            }
            else
            {
                state = "Not saved as a profile";
            }
            // Prefixes stack with the warning outermost. For example, a modified draft named A
            // that carries a warning reads "Attention: Modified after save: Draft saved: A".
            if (modified)
            {
                state = "Modified after save: " + state;
            }
            if (!string.IsNullOrWhiteSpace(savedSettingsWarning))
            {
                state = "Attention: " + state;
            }

            // The link is clickable only when there is a path for OpenSavedSettingsLocation to
            // open.
            savedSettingsLink.Text = state + Environment.NewLine + "Location: " + path;
            savedSettingsLink.Enabled = !string.IsNullOrWhiteSpace(savedSettingsPath);
            // The positive color marks network-backed settings: a network profile, or a project
            // save on a UNC path.
            savedSettingsLink.LinkColor = savedSettingsKind == SavedSettingsKind.NetworkProfile ||
                (savedSettingsKind == SavedSettingsKind.Project &&
                    IsNetworkPath(savedSettingsPath))
                ? ZalnetraUi.Positive
                : ZalnetraUi.TextMuted;
            // With no path, the tooltip shows a hint. Otherwise it shows the path, and the warning
            // on a second line when one is set.
            savedSettingsToolTip.SetToolTip(savedSettingsLink,
                string.IsNullOrWhiteSpace(savedSettingsPath)
                    ? "Save a profile or save settings to the project to expose its location."
                    : string.IsNullOrWhiteSpace(savedSettingsWarning)
                        ? savedSettingsPath
                        : savedSettingsPath + Environment.NewLine + savedSettingsWarning);
        }

        /// <summary>
        /// Opens Explorer at the saved settings. A file is selected in its folder with /select, a
        /// folder is opened directly, and a path that no longer exists produces a report. Any
        /// exception from resolving the path or starting Explorer is reported instead of
        /// propagating.
        /// </summary>
        private void OpenSavedSettingsLocation()
        {
            if (string.IsNullOrWhiteSpace(savedSettingsPath))
            {
                return;
            }

            try
            {
                // GetFullPath resolves a relative path against the current directory and throws on
                // a malformed path; that exception is caught below.
                string fullPath = Path.GetFullPath(savedSettingsPath);
                if (File.Exists(fullPath))
                {
                    System.Diagnostics.Process.Start("explorer.exe",
                        "/select,\"" + fullPath + "\"");
                }
                else if (Directory.Exists(fullPath))
                {
                    System.Diagnostics.Process.Start("explorer.exe",
                        "\"" + fullPath + "\"");
                }
                else
                {
                    ZalnetraUi.ShowReport(this, "BRIVOTO Exporter",
                        "Saved Location Unavailable",
                        "The saved settings location is no longer available:" +
                        Environment.NewLine + fullPath);
                }
            }
            catch (Exception exception)
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter",
                    "Saved Location Not Opened", exception.Message);
            }
        }

        /// <summary>
        /// Only a leading double backslash after trimming counts as network. For example,
        /// "\\host\share\a.json" returns true, while a mapped drive such as "Z:\a.json" returns
        /// false.
        /// </summary>
        private static bool IsNetworkPath(string path)
        {
            return !string.IsNullOrWhiteSpace(path) &&
                path.Trim().StartsWith(@"\\", StringComparison.Ordinal);
        }

        /// <summary>
        /// Converts the overwrite policy to the combo box position, and IndexToPolicy does the
        /// reverse. Skip maps to 0, numbered copy to 1 and replace to 2. Any other policy becomes
        /// 0, and any other index becomes SkipExisting, so out-of-range values fall back to
        /// skipping.
        /// </summary>
        private static int PolicyToIndex(SmartExporterOverwritePolicy policy)
        {
            switch (policy)
            {
                case SmartExporterOverwritePolicy.ReplaceExisting:
                    return 2;
                case SmartExporterOverwritePolicy.CreateNumberedCopy:
                    return 1;
                default:
                    return 0;
            }
        }

        private static SmartExporterOverwritePolicy IndexToPolicy(int index)
        {
            switch (index)
            {
                case 1:
                    return SmartExporterOverwritePolicy.CreateNumberedCopy;
                case 2:
                    return SmartExporterOverwritePolicy.ReplaceExisting;
                default:
                    return SmartExporterOverwritePolicy.SkipExisting;
            }
        }

        /// <summary>
        /// Creates a label at a fixed position with a fixed height of 24 pixels; only the width
        /// varies.
        /// </summary>
        private static Label CreateLabel(string text, int left, int top, int width)
        {
            return new Label
            {
                Text = text,
                Left = left,
                Top = top,
                Width = width,
                Height = 24
            };
        }

        /// <summary>
        /// Creates a button that fills its cell or parent, with small horizontal and vertical
        /// margins.
        /// </summary>
        private static Button CreateSheetSetButton(string text)
        {
            return new Button
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 2, 4, 2)
            };
        }

        /// <summary>
        /// Opens the DWG export setup through a session object. The setup runs only when
        /// RunInRevitContext returns true, and a request is ignored while a session is already open
        /// or an execution is running. The current selection and preset names are captured so
        /// CompleteDwgSetup can spot a setup created during the session. The session callback and a
        /// failure in Open both lead to CompleteDwgSetup.
        /// </summary>
        private void EditDwgSetup()
        {
            if (!RunInRevitContext(EditDwgSetup))
            {
                return;
            }

            if (dwgSetupSession != null || executionInProgress)
            {
                return;
            }

            string selected = dwgPresetComboBox.SelectedItem as string;
            string[] previousNames = dwgPresetComboBox.Items.Cast<string>().ToArray();
            dwgSetupSession = new SmartExporterDwgSetupSession(
                new UIApplication(document.Application),
                document,
                delegate(Exception error)
                {
                    CompleteDwgSetup(selected, previousNames, error);
                });

            try
            {
                // The execution flag is set before Open so other actions are blocked while the
                // setup is showing. CompleteDwgSetup clears it and shows the form again.
                SetExecutionInProgress(true);
                dwgSetupSession.Open();
                if (TopLevel)
                {
                    Hide();
                }
            }
            catch (Exception exception)
            {
                CompleteDwgSetup(selected, previousNames, exception);
            }
        }

        /// <summary>
        /// Ends the DWG setup session. It disposes the session, keeping the first error, so an
        /// error passed in takes precedence over a dispose failure. It then reloads the preset
        /// names with insideRevitContext forced on, restores the flag, shows the form, and reports
        /// either the error or a success status.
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
                catch (Exception exception)
                {
                    if (error == null)
                    {
                        error = exception;
                    }
                }
                finally
                {
                    dwgSetupSession = null;
                }
            }

            // Once the form is disposed or closing, the method returns before touching any
            // control.
            if (IsDisposed || Disposing || lifecycleClosing)
            {
                return;
            }
            // A document that is no longer valid cannot be read for preset names, so the form
            // closes instead.
            if (!document.IsValidObject)
            {
                Close();
                return;
            }

            // The previous flag value is restored in finally, so a call that is already inside a
            // Revit context keeps its state.
            bool previous = insideRevitContext;
            insideRevitContext = true;
            try
            {
                if (error == null)
                {
                    IList<string> current = ExportPresetService.GetDwgPresetNames(document);
                    // The old selection is kept if it still exists exactly. Otherwise the single
                    // newly added name is chosen, or the first name if more or fewer than one was
                    // added. For example, old names {A,B} with B selected and new names {A,C} give
                    // C. New names {A,C,D} give A.
                    if (!current.Contains(selected))
                    {
                        string[] added = current.Except(previousNames,
                            StringComparer.CurrentCultureIgnoreCase).ToArray();
                        selected = added.Length == 1
                            ? added[0]
                            : current.FirstOrDefault();
                    }

                    // BeginUpdate suspends redrawing while the list is rebuilt; finally guarantees
                    // EndUpdate even if filling or selecting throws.
                    dwgPresetComboBox.BeginUpdate();
                    try
                    {
                        dwgPresetComboBox.Items.Clear();
                        foreach (string name in current)
                        {
                            dwgPresetComboBox.Items.Add(name);
                        }
                        SelectSavedOrFirst(dwgPresetComboBox, selected);
                    }
                    finally
                    {
                        dwgPresetComboBox.EndUpdate();
                    }
                    // This flag is set only after a successful refresh, not when the session
                    // failed.
                    dwgPresetTouched = true;
                    UpdatePresetEnabledStates();
                }
            }
            catch (Exception exception)
            {
                error = exception;
            }
            finally
            {
                insideRevitContext = previous;
                // These steps run on every path, so the execution flag is cleared and a top-level
                // form is shown again even when the refresh threw.
                SetExecutionInProgress(false);
                if (TopLevel)
                {
                    Show();
                    Activate();
                }
            }

            // An error from opening, disposing or refreshing is reported after the form has been
            // shown again; in that case no success status is written.
            if (error != null)
            {
                ZalnetraUi.ShowReport(this, "DWG Setup",
                    "Could Not Open DWG Setup", error.Message);
                return;
            }

            // The message tells the user that setups changed inside the project are kept only once
            // the model is saved or synchronized.
            statusLabel.Text = "DWG setups refreshed. Save or Sync the RVT to retain project changes.";
            statusLabel.ForeColor = ZalnetraUi.Positive;
            SchedulePreview();
        }

        /// <summary>
        /// Filter controls call this on every change. It only marks a search as pending and
        /// schedules a preview, so several quick edits just set the flag again.
        /// </summary>
        private void ScheduleSheetSearch()
        {
            sheetSearchPending = true;
            SchedulePreview();
        }

        /// <summary>
        /// Schedules loading of details for the rows on screen. sheetDetailsPending allows only one
        /// queued batch at a time. Nothing is queued before sheets are collected, during collection
        /// or execution, while closing, hidden or minimized, or before the window handle exists,
        /// which BeginInvoke requires. The posted work clears the pending flag in finally, even if
        /// loading throws, and queues another batch while rows remain.
        /// </summary>
        private void QueueVisibleSheetDetails()
        {
            if (sheetDetailsPending || !sheetsCollected || sheetCollectionInProgress ||
                IsDisposed || Disposing || lifecycleClosing || executionInProgress ||
                !Visible || WindowState == FormWindowState.Minimized || !IsHandleCreated)
            {
                return;
            }

            sheetDetailsPending = true;
            BeginInvoke((MethodInvoker)(() =>
            {
                // The form may have started closing between posting and running; in that case the
                // pending flag is released without doing any work.
                if (IsDisposed || Disposing || lifecycleClosing)
                {
                    sheetDetailsPending = false;
                    return;
                }

                Action work = delegate
                {
                    bool more = false;
                    try
                    {
                        more = LoadVisibleSheetDetails();
                    }
                    finally
                    {
                        sheetDetailsPending = false;
                    }

                    if (more)
                    {
                        QueueVisibleSheetDetails();
                    }
                };

                if (RunInRevitContext(work))
                {
                    work();
                }
            }));
        }

        /// <summary>
        /// Fills revision and paper size for the displayed rows within a budget of about 40 ms, and
        /// returns true when displayed rows remain unprocessed. Cells 6 and 7 hold revision and
        /// paper size. Only sheets whose info was not already cached count toward the timing log.
        /// </summary>
        private bool LoadVisibleSheetDetails()
        {
            if (!sheetsCollected || sheetCollectionInProgress || executionInProgress ||
                WindowState == FormWindowState.Minimized || !sheetGrid.Visible)
            {
                return false;
            }

            // The index is negative when no row is displayed, so there is nothing to load.
            int first = sheetGrid.FirstDisplayedScrollingRowIndex;
            if (first < 0)
            {
                return false;
            }

            // DisplayedRowCount(true) includes a partly visible last row, and Math.Min keeps the
            // end within the row count. For example, first 10 with 25 displayed rows gives last
            // 35; if the budget runs out at index 20, the method returns 21 < 35, which is true.
            int last = Math.Min(sheetGrid.Rows.Count,
                first + sheetGrid.DisplayedRowCount(true));
            Stopwatch timer = Stopwatch.StartNew();
            int loaded = 0;
            for (int index = first; index < last; index++)
            {
                DataGridViewRow row = sheetGrid.Rows[index];
                SheetExportItem item = row.Tag as SheetExportItem;
                if (item == null)
                {
                    continue;
                }

                bool cached = documentCache.HasSheetDisplayInfo(item.SheetId);
                // A row is skipped only when its info is cached, its paper size is known and both
                // cells already show the item's values.
                if (cached && item.PaperSize != null &&
                    Equals(row.Cells[6].Value, item.Revision) &&
                    Equals(row.Cells[7].Value, item.PaperSize))
                {
                    continue;
                }

                ApplySheetDisplayInfo(item);
                if (!cached)
                {
                    loaded++;
                }

                // Cells are assigned only when their value differs, so unchanged rows trigger no
                // cell updates.
                if (!Equals(row.Cells[6].Value, item.Revision))
                {
                    row.Cells[6].Value = item.Revision;
                }
                if (!Equals(row.Cells[7].Value, item.PaperSize))
                {
                    row.Cells[7].Value = item.PaperSize;
                }

                // The budget is checked after each processed row, so every call makes progress on
                // at least one row.
                if (timer.ElapsedMilliseconds >= 40)
                {
                    if (loaded > 0)
                    {
                        RecordPerformance("visible-details", loaded,
                            timer.ElapsedMilliseconds, timer.ElapsedMilliseconds);
                    }
                    return index + 1 < last;
                }
            }

            if (loaded > 0)
            {
                RecordPerformance("visible-details", loaded,
                    timer.ElapsedMilliseconds, timer.ElapsedMilliseconds);
            }
            return false;
        }

        /// <summary>
        /// Restarts sheet collection when a refresh is pending and the form is visible and idle.
        /// sheetListRefreshQueued stops the request from being posted twice.
        /// </summary>
        private void QueueSheetListRefresh()
        {
            if (!sheetListRefreshPending || sheetListRefreshQueued ||
                sheetCollectionInProgress || executionInProgress || IsDisposed ||
                Disposing || lifecycleClosing || !IsHandleCreated || !Visible ||
                WindowState == FormWindowState.Minimized)
            {
                return;
            }

            sheetListRefreshQueued = true;
            BeginInvoke((MethodInvoker)(() =>
            {
                // The queued flag is cleared first so a later call can post again. The conditions
                // are checked again because the form's state may have changed after posting.
                sheetListRefreshQueued = false;
                if (sheetListRefreshPending && !executionInProgress && !IsDisposed &&
                    !Disposing && !lifecycleClosing && Visible &&
                    WindowState != FormWindowState.Minimized)
                {
                    BeginSheetCollection();
                }
            }));
        }

        /// <summary>
        /// Copies revision, paper size and orientation from the document cache onto the item. If
        /// the id no longer resolves to a sheet, the item is left unchanged.
        /// </summary>
        private void ApplySheetDisplayInfo(SheetExportItem item)
        {
            ViewSheet sheet = document.GetElement(item.SheetId) as ViewSheet;
            if (sheet == null)
            {
                return;
            }

            SmartExporterSheetDisplayInfo info = documentCache.GetSheetDisplayInfo(sheet);
            item.Revision = info.Revision;
            item.PaperSize = info.PaperSize;
            item.Orientation = info.Orientation;
        }

        /// <summary>
        /// Appends one timing line to a daily log file, named by UTC date, under local application
        /// data. Writing stops once the file passes 1,048,576 bytes; the size is checked before
        /// appending, so the last line can push it slightly past that. Invariant culture and the O
        /// timestamp format keep lines independent of regional settings. Any failure is ignored.
        /// </summary>
        private void RecordPerformance(string phase, int count,
            long wallMilliseconds, long workMilliseconds)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZALNETRA", "SmartExporter", "performance");
                Directory.CreateDirectory(folder);
                string line = string.Format(CultureInfo.InvariantCulture,
                    "{0:O} session={1} phase={2} count={3} wall_ms={4} work_ms={5} tool={6}\r\n",
                    DateTime.UtcNow, performanceSession, phase, count,
                    wallMilliseconds, workMilliseconds,
                    SmartExporterReleaseInfo.Current.Version);
                string path = Path.Combine(folder, "timings-" +
                    DateTime.UtcNow.ToString("yyyyMMdd",
                        CultureInfo.InvariantCulture) + ".log");
                if (File.Exists(path) && new FileInfo(path).Length > 1048576L)
                {
                    return;
                }
                File.AppendAllText(path, line, new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Restores the saved filter and sort settings, using defaults when the state is null, and
        /// creates the filter controls inside the given temporary parent. Blank visible column
        /// names are dropped, names are trimmed, and case-insensitive duplicates of entries already
        /// kept are skipped.
        /// </summary>
        private void InitializeSheetFilterControls(SmartExporterSessionState state,
            Control temporaryParent)
        {
            state = state ?? new SmartExporterSessionState();
            visibleSheetParameterColumns.Clear();
            foreach (string item in state.VisibleSheetParameterColumns ?? new List<string>())
            {
                if (!string.IsNullOrWhiteSpace(item) &&
                    !visibleSheetParameterColumns.Contains(item,
                        StringComparer.CurrentCultureIgnoreCase))
                {
                    visibleSheetParameterColumns.Add(item.Trim());
                }
            }

            // With no saved column, sorting falls back to sheet number in ascending order,
            // whatever direction was saved.
            sheetSortColumn = string.IsNullOrWhiteSpace(state.SheetSortColumn)
                ? "SheetNumber"
                : state.SheetSortColumn;
            sheetSortAscending = string.IsNullOrWhiteSpace(state.SheetSortColumn) ||
                state.SheetSortAscending;
            // The parameter list stays disabled until parameter collection fills it in
            // PopulateSheetFilterCatalog.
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
            foreach (string item in new[] { "Contains", "Equals", "Does not equal",
                "Starts with", "Ends with", "Does not contain", "Is empty", "Is not empty" })
            {
                sheetFilterOperatorComboBox.Items.Add(item);
            }
            sheetFilterOperatorComboBox.SelectedItem = string.IsNullOrWhiteSpace(state.SheetFilterOperator)
                ? "Contains"
                : state.SheetFilterOperator;
            // A saved operator that is not in the list leaves no selection, so the first entry,
            // Contains, is chosen instead.
            if (sheetFilterOperatorComboBox.SelectedIndex < 0)
            {
                sheetFilterOperatorComboBox.SelectedIndex = 0;
            }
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
            // Every filter edit reschedules the search. Changing the operator also updates whether
            // a value can be typed.
            sheetFilterParameterComboBox.SelectedIndexChanged += delegate
            {
                ScheduleSheetSearch();
            };
            sheetFilterOperatorComboBox.SelectedIndexChanged += delegate
            {
                UpdateSheetFilterValueEnabled();
                ScheduleSheetSearch();
            };
            sheetFilterValueTextBox.TextChanged += delegate
            {
                ScheduleSheetSearch();
            };
            // Resets the text search, the parameter choice, the operator and the value. Once the
            // catalog is filled, index 0 of the parameter list is the any-parameter entry. The
            // final call makes sure a search is scheduled even if nothing actually changed.
            clearSheetFiltersButton.Click += delegate
            {
                searchTextBox.Text = string.Empty;
                if (sheetFilterParameterComboBox.Items.Count > 0)
                {
                    sheetFilterParameterComboBox.SelectedIndex = 0;
                }
                sheetFilterOperatorComboBox.SelectedItem = "Contains";
                sheetFilterValueTextBox.Text = string.Empty;
                ScheduleSheetSearch();
            };
            // The saved parameter name is kept in Tag because the list has no items yet.
            // PopulateSheetFilterCatalog reads it once and then clears it.
            sheetFilterParameterComboBox.Tag = state.SheetFilterParameter ?? string.Empty;
            UpdateSheetFilterValueEnabled();
        }

        /// <summary>
        /// The value box is disabled for the two emptiness tests, which need no value. The operator
        /// is compared ordinally against the displayed text.
        /// </summary>
        private void UpdateSheetFilterValueEnabled()
        {
            if (sheetFilterValueTextBox == null || sheetFilterOperatorComboBox == null)
            {
                return;
            }
            string condition = sheetFilterOperatorComboBox.Text;
            sheetFilterValueTextBox.Enabled =
                !string.Equals(condition, "Is empty", StringComparison.Ordinal) &&
                !string.Equals(condition, "Is not empty", StringComparison.Ordinal);
        }

        /// <summary>
        /// Starts reading parameters for every sheet in the given collection generation. It does
        /// nothing if sheets are not collected, the generation is stale, a run is already active,
        /// or the form is disposed. Increasing sheetParameterGeneration makes
        /// IsCurrentParameterCollection discard slices from any earlier run. The filter stays
        /// disabled and not ready until the run finishes.
        /// </summary>
        private void BeginSheetParameterCollection(int generation)
        {
            if (!sheetsCollected || generation != sheetCollectionGeneration ||
                sheetParameterCollectionInProgress || IsDisposed || Disposing)
            {
                return;
            }
            sheetParameterGeneration++;
            int parameterGeneration = sheetParameterGeneration;
            nextSheetParameterIndex = 0;
            sheetParameterCollectionInProgress = true;
            sheetParametersReady = false;
            if (sheetFilterParameterComboBox != null)
            {
                sheetFilterParameterComboBox.Enabled = false;
            }
            ContinueSheetParameterCollection(generation, parameterGeneration);
        }

        /// <summary>
        /// Runs one slice of parameter collection, provided the run is still current. The slice
        /// runs directly only when RunInRevitContext returns true.
        /// </summary>
        private void ContinueSheetParameterCollection(
            int collectionGeneration,
            int parameterGeneration)
        {
            if (!IsCurrentParameterCollection(collectionGeneration, parameterGeneration))
            {
                return;
            }

            Action work = delegate
            {
                ContinueSheetParameterCollectionInRevit(
                    collectionGeneration, parameterGeneration);
            };
            if (!RunInRevitContext(work))
            {
                return;
            }
            work();
        }

        /// <summary>
        /// Reads parameters for sheets from nextSheetParameterIndex until every sheet is done or
        /// about 40 ms have passed. Because the index is a field, the next slice continues where
        /// this one stopped. Values are cached per sheet id, so later runs skip element reads. When
        /// sheets remain, the next slice is posted; otherwise the catalog, parameter columns and
        /// grid are rebuilt.
        /// </summary>
        private void ContinueSheetParameterCollectionInRevit(
            int collectionGeneration,
            int parameterGeneration)
        {
            if (!IsCurrentParameterCollection(collectionGeneration, parameterGeneration))
            {
                return;
            }

            Stopwatch timer = Stopwatch.StartNew();
            while (nextSheetParameterIndex < sheets.Count)
            {
                SheetExportItem item = sheets[nextSheetParameterIndex++];
                ViewSheet sheet = null;
                IDictionary<string, string> values;
                // On a cache miss the sheet element is read and the values are stored in the
                // cache. The fetched element is kept for the paper-size check below.
                if (!documentCache.TryGetSheetParameterValues(item.SheetId, out values))
                {
                    sheet = document.GetElement(item.SheetId) as ViewSheet;
                    values = SmartExporterSheetParameterService.ReadValues(sheet);
                    documentCache.StoreSheetParameterValues(item.SheetId, values);
                }
                item.ParameterValues = values;
                if (item.PaperSize == null)
                {
                    // The element is fetched only to confirm it is still a sheet;
                    // ApplySheetDisplayInfo looks it up again itself.
                    if (sheet == null)
                    {
                        sheet = document.GetElement(item.SheetId) as ViewSheet;
                    }
                    if (sheet != null)
                    {
                        ApplySheetDisplayInfo(item);
                    }
                }
                // The budget is checked after each sheet, so every slice processes at least one.
                if (timer.ElapsedMilliseconds >= 40)
                {
                    break;
                }
            }

            if (nextSheetParameterIndex < sheets.Count)
            {
                MethodInvoker next = delegate
                {
                    ContinueSheetParameterCollection(
                        collectionGeneration, parameterGeneration);
                };
                BeginInvoke(next);
                return;
            }

            // The ready flag is set before the catalog and grid are rebuilt, so filtering during
            // the rebuild applies the parameter filter.
            sheetParameterCollectionInProgress = false;
            sheetParametersReady = true;
            PopulateSheetFilterCatalog();
            RebuildDynamicParameterColumns();
            RebuildSheetGrid(false);
        }

        /// <summary>
        /// A slice is current only while collection is active, sheets are collected, both
        /// generation numbers match and the form is not closing or disposed. For example, reloading
        /// the sheet list changes sheetCollectionGeneration, and any slice still carrying the old
        /// number returns without work.
        /// </summary>
        private bool IsCurrentParameterCollection(
            int collectionGeneration,
            int parameterGeneration)
        {
            return sheetParameterCollectionInProgress && sheetsCollected &&
                collectionGeneration == sheetCollectionGeneration &&
                parameterGeneration == sheetParameterGeneration &&
                !IsDisposed && !Disposing && !lifecycleClosing;
        }

        /// <summary>
        /// Rebuilds the parameter list, with "Any sheet parameter" fixed at index 0 and the cached
        /// names after it. It reselects the current choice, or the saved name parked in Tag,
        /// matching case-insensitively from index 1 onward and falling back to index 0. Tag is
        /// cleared so the saved name is used only once.
        /// </summary>
        private void PopulateSheetFilterCatalog()
        {
            if (sheetFilterParameterComboBox == null)
            {
                return;
            }
            string selected = sheetFilterParameterComboBox.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(selected))
            {
                selected = sheetFilterParameterComboBox.Tag as string;
            }
            sheetFilterParameterComboBox.BeginUpdate();
            try
            {
                sheetFilterParameterComboBox.Items.Clear();
                sheetFilterParameterComboBox.Items.Add("Any sheet parameter");
                foreach (string name in documentCache.GetSheetParameterNames())
                {
                    sheetFilterParameterComboBox.Items.Add(name);
                }
                int index = 0;
                if (!string.IsNullOrWhiteSpace(selected))
                {
                    for (int i = 1; i < sheetFilterParameterComboBox.Items.Count; i++)
                    {
                        if (string.Equals(sheetFilterParameterComboBox.Items[i] as string,
                            selected, StringComparison.CurrentCultureIgnoreCase))
                        {
                            index = i;
                            break;
                        }
                    }
                }
                sheetFilterParameterComboBox.SelectedIndex = index;
                sheetFilterParameterComboBox.Tag = null;
                sheetFilterParameterComboBox.Enabled = true;
            }
            finally
            {
                sheetFilterParameterComboBox.EndUpdate();
            }
        }

        /// <summary>
        /// Text search keeps a sheet whose number or name contains the trimmed text, ignoring case;
        /// empty text keeps every sheet. The parameter filter applies only after parameters are
        /// ready. Index 0 keeps a sheet if any of its values matches, so sheets without values
        /// fail. Any other index tests the named value, with a missing value tested as an empty
        /// string.
        /// </summary>
        private bool MatchesSheetFilters(SheetExportItem item)
        {
            string text = (searchTextBox.Text ?? string.Empty).Trim();
            if (text.Length > 0 &&
                (item.SheetNumber ?? string.Empty).IndexOf(text, StringComparison.CurrentCultureIgnoreCase) < 0 &&
                (item.SheetName ?? string.Empty).IndexOf(text, StringComparison.CurrentCultureIgnoreCase) < 0)
            {
                return false;
            }

            if (!sheetParametersReady || sheetFilterParameterComboBox == null ||
                sheetFilterParameterComboBox.SelectedIndex < 0)
            {
                return true;
            }

            string parameterName = sheetFilterParameterComboBox.SelectedItem as string;
            string condition = sheetFilterOperatorComboBox == null
                ? "Contains"
                : sheetFilterOperatorComboBox.Text;
            string expected = sheetFilterValueTextBox == null
                ? string.Empty
                : sheetFilterValueTextBox.Text;
            if (sheetFilterParameterComboBox.SelectedIndex == 0)
            {
                return item.ParameterValues != null &&
                    item.ParameterValues.Values.Any(value =>
                        SmartExporterSheetParameterService.Matches(value, condition, expected));
            }

            string actual = GetSheetParameterValue(item, parameterName);
            return SmartExporterSheetParameterService.Matches(actual, condition, expected);
        }

        /// <summary>
        /// Filters first and then sorts the resulting copy, so the sheets list itself keeps its
        /// order.
        /// </summary>
        private IEnumerable<SheetExportItem> GetFilteredAndSortedSheets()
        {
            List<SheetExportItem> items = sheets.Where(MatchesSheetFilters).ToList();
            items.Sort(CompareSheetItems);
            return items;
        }

        /// <summary>
        /// The Export column orders by check state, unchecked before checked when ascending. Other
        /// columns compare their sort text case-insensitively. Ties fall back to sheet number, and
        /// descending order negates the whole result, tie-break included. For example, names "Plan"
        /// and "plan" tie, so A101 sorts before A102 ascending and after it descending.
        /// </summary>
        private int CompareSheetItems(SheetExportItem left, SheetExportItem right)
        {
            string dynamic = GetSheetSortValue(left);
            string other = GetSheetSortValue(right);
            int result;
            if (string.Equals(sheetSortColumn, "Export", StringComparison.Ordinal))
            {
                result = left.IsChecked.CompareTo(right.IsChecked);
            }
            else
            {
                result = StringComparer.CurrentCultureIgnoreCase.Compare(dynamic, other);
            }
            if (result == 0)
            {
                result = StringComparer.CurrentCultureIgnoreCase.Compare(
                    left.SheetNumber, right.SheetNumber);
            }
            return sheetSortAscending ? result : -result;
        }

        /// <summary>
        /// Maps the sort column key to the text compared. A "Parameter:" prefix selects the value
        /// of the named parameter, so "Parameter:Drawn By" reads "Drawn By". Any other key,
        /// including a null one, falls back to sheet number.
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
            if (sheetSortColumn != null &&
                sheetSortColumn.StartsWith("Parameter:", StringComparison.Ordinal))
            {
                return GetSheetParameterValue(item,
                    sheetSortColumn.Substring("Parameter:".Length));
            }
            return item.SheetNumber ?? string.Empty;
        }

        /// <summary>
        /// Returns an empty string for a null item, absent values, a blank name, a missing key or a
        /// null value. The lookup uses the dictionary's own key comparer.
        /// </summary>
        private static string GetSheetParameterValue(SheetExportItem item, string parameterName)
        {
            if (item == null || item.ParameterValues == null ||
                string.IsNullOrWhiteSpace(parameterName))
            {
                return string.Empty;
            }
            string value;
            return item.ParameterValues.TryGetValue(parameterName, out value)
                ? value ?? string.Empty
                : string.Empty;
        }
    }
}
