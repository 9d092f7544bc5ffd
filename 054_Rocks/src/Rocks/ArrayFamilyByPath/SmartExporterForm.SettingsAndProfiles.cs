/*
 * Keeps the exporter's settings in step with the storage places behind them: the Revit project, a
 * local recovery draft keyed by document, and an optional active profile file. Edits are
 * snapshotted by BuildSessionState; the recovery draft is written at once on the UI thread, while
 * authoritative project saves are posted through RunInRevitContext and dropped if
 * settingsGeneration has moved on since the snapshot. ApplySettingsSaveResult records which
 * generation reached the project and picks the saved-settings kind, and UpdateSavedSettingsStatus
 * compares a serialized baseline with the current state to show where settings live and whether
 * they changed. Closing is deferred until a pending project save has run. The file also holds
 * layout, header and wordmark drawing helpers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Non-modal Smart Exporter replacement. The dialog only edits settings;
    /// execution is marshalled to Revit's external-event context.
    /// </summary>
    internal sealed partial class SmartExporterForm : Form
    {
        /// <summary>
        /// Runs in Revit context with a snapshot taken earlier. A null state or a stale generation
        /// is ignored, so a save queued before a profile import or profile save bumped
        /// settingsGeneration cannot overwrite the newer settings.
        /// </summary>
        private void PersistSessionSettings(SmartExporterSessionState state, int generation)
        {
            if (state == null || generation != settingsGeneration)
            {
                return;
            }
            // SaveAuthoritative reports separately on the project, the recovery file and the
            // active profile, and the result is applied under the caller's generation.
            var result = SmartExporterSessionSettings.SaveAuthoritative(document, state);
            ApplySettingsSaveResult(result, generation);
        }

        /// <summary>
        /// Re-enters itself through RunInRevitContext. When called from the UI it posts itself to
        /// the Revit dispatcher and returns, and the posted call finds insideRevitContext set and
        /// runs the body. Here the current settingsGeneration is used, unlike the deferred path
        /// that carries a captured one.
        /// </summary>
        private void SaveProjectSettings()
        {
            if (!RunInRevitContext(SaveProjectSettings))
            {
                return;
            }
            var state = BuildSessionState();
            var result = SmartExporterSessionSettings.SaveAuthoritative(document, state);
            ApplySettingsSaveResult(result, settingsGeneration);
            if (result.ProjectSaved)
            {
                statusLabel.Text = "Settings saved inside this Revit project. " +
                    "Save or Sync the RVT to retain them.";
                // The message turns green only when the recovery draft was also written; otherwise
                // it stays muted and gets the extra sentence below.
                statusLabel.ForeColor = result.RecoverySaved ? ZalnetraUi.Positive : ZalnetraUi.TextMuted;
                if (!result.RecoverySaved)
                {
                    statusLabel.Text += " The supplemental local recovery file could not be updated.";
                }
                // A profile conflict takes priority over a plain profile failure, so at most one
                // profile sentence is appended.
                if (result.ProfileConflict)
                {
                    statusLabel.Text += " The active shared profile changed externally and was not overwritten.";
                }
                else if (result.ProfileUpdateAttempted
                    && (!result.ProfileSaved || result.ProfileError != null))
                {
                    statusLabel.Text += " The active supplemental profile could not be updated.";
                }
            }
            else
            {
                // Project save failed: a modal report replaces the status text, using the
                // transaction's exception message when there is one.
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Project Settings Not Saved",
                    result.ProjectError == null
                        ? "The project settings transaction did not complete."
                        : result.ProjectError.Message);
            }
        }

        /// <summary>
        /// Runs on the UI thread without RunInRevitContext. The file is written first, then its
        /// full path becomes the active profile and is registered for the current document. A
        /// failed registration is raised as an IOException so it reaches the same error report as a
        /// failed write.
        /// </summary>
        private void SaveProfileAs()
        {
            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = "Save BRIVOTO Exporter Profile";
                dialog.Filter =
                    "BRIVOTO Exporter profile (*.zentanor-export.json)|*.zentanor-export.json|JSON file (*.json)|*.json";
                dialog.FileName = "BRIVOTO Exporter Profile.zentanor-export.json";
                dialog.OverwritePrompt = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    var state = BuildSessionState();
                    SmartExporterProfileStore.Save(dialog.FileName, state);
                    activeProfilePath = Path.GetFullPath(dialog.FileName);
                    if (!SmartExporterActiveProfileStore.EnsureTracked(
                        GetCurrentDocumentKey(), activeProfilePath))
                    {
                        throw new IOException(
                            "The active supplemental profile could not be tracked.");
                    }
                    // Bumping the generation turns any queued PersistSessionSettings call stale
                    // before the new state is saved.
                    settingsGeneration++;
                    SaveSessionSettings();
                    SetSavedSettingsState(IsNetworkPath(activeProfilePath)
                        ? SavedSettingsKind.NetworkProfile
                        : SavedSettingsKind.LocalProfile,
                        Path.GetFileName(activeProfilePath),
                        activeProfilePath);
                    statusLabel.Text = "Profile saved: " + Path.GetFileName(dialog.FileName);
                    statusLabel.ForeColor = ZalnetraUi.Positive;
                }
                catch (Exception exception)
                {
                    ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Profile Not Saved",
                        exception.Message);
                }
            }
        }

        /// <summary>
        /// Routed through Revit context like SaveProjectSettings, so the file dialog opens only
        /// inside the posted call.
        /// </summary>
        private void ImportProfile()
        {
            if (!RunInRevitContext(ImportProfile))
            {
                return;
            }
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Import BRIVOTO Exporter Profile";
                dialog.Filter =
                    "BRIVOTO Exporter profile (*.zentanor-export.json)|*.zentanor-export.json|JSON file (*.json)|*.json";
                dialog.Multiselect = false;
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    // The loaded profile is stamped with its own full path so the applied state
                    // names the file it came from.
                    var profile = SmartExporterProfileStore.Load(dialog.FileName);
                    var importedProfilePath = Path.GetFullPath(dialog.FileName);
                    profile.ActiveProfilePath = importedProfilePath;
                    // The active path changes only after tracking succeeds. A load or tracking
                    // failure leaves activeProfilePath and the form as they were and only shows a
                    // report.
                    if (!SmartExporterActiveProfileStore.EnsureTracked(
                        GetCurrentDocumentKey(), importedProfilePath))
                    {
                        throw new IOException(
                            "The imported profile could not be activated for supplemental recovery.");
                    }
                    activeProfilePath = importedProfilePath;
                    ApplyProfileState(profile);
                    // The new generation makes saves queued with the old state stale.
                    // SaveSessionSettings then writes recovery and project storage from the
                    // imported values.
                    settingsGeneration++;
                    SaveSessionSettings();
                    SetSavedSettingsState(IsNetworkPath(activeProfilePath)
                        ? SavedSettingsKind.NetworkProfile
                        : SavedSettingsKind.LocalProfile,
                        Path.GetFileName(activeProfilePath),
                        activeProfilePath);
                    statusLabel.Text = "Profile imported: " + Path.GetFileName(dialog.FileName);
                    statusLabel.ForeColor = ZalnetraUi.Positive;
                }
                catch (Exception exception)
                {
                    ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Profile Not Imported",
                        exception.Message);
                }
            }
        }

        /// <summary>
        /// Writes a loaded state into the controls and the restore fields. Sheet selection, sheet
        /// sets and preview are refreshed only once sheets have been collected; otherwise the
        /// pending values wait for the later collection to use them.
        /// </summary>
        private void ApplyProfileState(SmartExporterSessionState state)
        {
            // The flag stays set while controls are assigned, and the finally clears it even if a
            // setter throws.
            applyingState = true;
            try
            {
                // The raw saved format and preset choices are kept and the touched flags are
                // cleared, so later preset handling sees them as not yet changed by the user.
                restoredExportPdf = state.ExportPdf;
                restoredExportDwg = state.ExportDwg;
                restoredPdfPresetName = state.PdfPresetName ?? string.Empty;
                restoredDwgPresetName = state.DwgPresetName ?? string.Empty;
                exportFormatTouched = false;
                pdfPresetTouched = false;
                dwgPresetTouched = false;
                outputFolderTextBox.Text = state.OutputFolder ?? string.Empty;
                SetNamingTemplate(state.NamingTemplate);
                SelectFormat(state);
                // Policies map to combo indexes 0 skip, 1 numbered copy, 2 replace; see
                // PolicyToIndex.
                overwritePolicyComboBox.SelectedIndex = PolicyToIndex(state.OverwritePolicy);
                SelectSavedOrFirst(pdfPresetComboBox, state.PdfPresetName);
                SelectSavedOrFirst(dwgPresetComboBox, state.DwgPresetName);
                keepDwgPcpFilesCheckBox.Checked = state.KeepDwgPcpFiles;
                // The PDF setup is cloned, so edits in the form do not change the object held by
                // the state.
                currentPdfSetup = state.PdfSetup == null ? null : state.PdfSetup.Clone();
                workflowFieldsBuilt = false;
                formatSubfoldersCheckBox.Checked = state.UseFormatSubfolders;
                // Index 1 means one combined PDF; every other mode selects index 0.
                pdfOutputModeComboBox.SelectedIndex =
                    state.PdfOutputMode == SmartExporterPdfOutputMode.CombinedFile ? 1 : 0;
                combinedPdfFileNameTextBox.Text = state.CombinedPdfFileName ?? string.Empty;
                // The list is copied, and null is kept as null so that "no saved selection"
                // differs from an empty selection, which unchecks every sheet.
                pendingSelectedSheetUniqueIds = state.SelectedSheetUniqueIds == null
                    ? null
                    : new List<string>(state.SelectedSheetUniqueIds);
                pendingSheetSetName = state.SheetSetName ?? string.Empty;
            }
            finally
            {
                applyingState = false;
            }
            if (sheetsCollected)
            {
                RestoreCheckedSheets(pendingSelectedSheetUniqueIds);
                RebuildSheetGrid(true);
                // The last argument is true only when no sheet selection was saved.
                RefreshSheetSets(pendingSheetSetName, pendingSelectedSheetUniqueIds == null);
            }
            UpdatePdfSetupButtonText();
            UpdatePresetEnabledStates();
            // Workflow PDF fields are reloaded only when the workflow is past its first page.
            if (workflow != null && workflow.Pages.SelectedIndex > 0)
            {
                LoadWorkflowPdfFields();
            }
            if (sheetsCollected)
            {
                RefreshPreview();
            }
        }

        /// <summary>
        /// Returns finalPath relative to rootFolder for display. Example: root "C:\Out" and final
        /// "C:\Out\PDF\A101.pdf" give "PDF\A101.pdf"; a path outside the root comes back as a full
        /// path.
        /// </summary>
        private static string GetPreviewPath(string rootFolder, string finalPath)
        {
            if (string.IsNullOrWhiteSpace(finalPath))
            {
                return string.Empty;
            }
            try
            {
                // Trimming trailing separators and adding exactly one stops "C:\Out2\x" from
                // matching root "C:\Out". An empty root makes GetFullPath throw, and the catch
                // then returns finalPath unchanged.
                var root = Path.GetFullPath(rootFolder ?? string.Empty)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                var path = Path.GetFullPath(finalPath);
                return path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                    ? path.Substring(root.Length)
                    : path;
            }
            catch
            {
                return finalPath;
            }
        }

        /// <summary>
        /// Returns the file name part, or the input itself when Path rejects it; blank input gives
        /// an empty string.
        /// </summary>
        private static string GetPreviewFileName(string finalPath)
        {
            if (string.IsNullOrWhiteSpace(finalPath))
            {
                return string.Empty;
            }
            try
            {
                return Path.GetFileName(finalPath);
            }
            catch
            {
                return finalPath;
            }
        }

        /// <summary>
        /// A blank template falls back to project number, sheet number and sheet name. The text box
        /// shows the readable form, while namingTemplate keeps the raw template.
        /// </summary>
        private void SetNamingTemplate(string template)
        {
            namingTemplate = string.IsNullOrWhiteSpace(template)
                ? "{ProjectNumber}_{SheetNumber}_{SheetName}"
                : template;
            namingTemplateTextBox.Text = GetNamingTemplateDisplayText(namingTemplate);
        }

        /// <summary>
        /// Builds display text as prefix, then each component's display name followed by its
        /// separator, then suffix; null parts count as empty.
        /// </summary>
        private static string GetNamingTemplateDisplayText(string template)
        {
            var definition = NamingSystemDefinition.Parse(template);
            var builder = new StringBuilder();
            builder.Append(definition.Prefix ?? string.Empty);
            foreach (var component in definition.Components)
            {
                builder.Append(component.DisplayName ?? string.Empty);
                builder.Append(component.SeparatorAfter ?? string.Empty);
            }
            builder.Append(definition.Suffix ?? string.Empty);
            return builder.ToString();
        }

        /// <summary>
        /// Starting execution stops both timers. Every command button is disabled while running,
        /// and on finishing each is re-enabled only if its own condition holds: request readiness,
        /// no PDF preview in progress with sheets present and PDF export supported, or no pending
        /// handoff with a receiver registered.
        /// </summary>
        internal void SetExecutionInProgress(bool value)
        {
            executionInProgress = value;
            if (value)
            {
                previewTimer.Stop();
                settingsTimer.Stop();
            }
            if (workflow != null)
            {
                workflow.Pages.Enabled = !value;
                workflow.NextButton.Enabled = !value && requestReady;
                // Back is available only past the first workflow page.
                workflow.BackButton.Enabled = !value && workflow.Pages.SelectedIndex > 0;
            }
            exportButton.Enabled = !value && requestReady;
            pdfPreviewButton.Enabled = !value && !pdfPreviewInProgress
                && sheets.Count > 0
                && RevitExportCompatibility.SupportsPdfExport(document);
            togetherButton.Enabled = !value && !handoffPending
                && SmartExporterHandoffModule.Receiver != null;
            UseWaitCursor = value;
            if (!value)
            {
                // A finished run queues a sheet list refresh, since the run may have changed the
                // sheets.
                QueueSheetListRefresh();
            }
        }

        /// <summary>
        /// Called when the document is closing. lifecycleClosing makes OnFormClosing skip the
        /// deferred project save, so only the local recovery draft is written here.
        /// </summary>
        internal void CloseForDocumentLifecycle(string reason)
        {
            lifecycleClosing = true;
            previewTimer.Stop();
            settingsTimer.Stop();
            if (!string.IsNullOrWhiteSpace(reason) && statusLabel != null)
            {
                statusLabel.Text = reason;
                statusLabel.ForeColor = ZalnetraUi.TextMuted;
            }
            SmartExporterSessionSettings.SaveRecovery(GetCurrentDocumentKey(), BuildSessionState());
        }

        /// <summary>
        /// The recovery draft is written on every close attempt. The close goes through at once
        /// when the document is closing, when a deferred save already finished, when there is no
        /// dispatcher, or when the current generation already reached the project.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs args)
        {
            previewTimer.Stop();
            settingsTimer.Stop();
            var state = BuildSessionState();
            var key = GetCurrentDocumentKey();
            SmartExporterSessionSettings.SaveRecovery(key, state);
            if (lifecycleClosing || closeAfterPersistence || revitDispatcher == null
                || lastProjectSavedGeneration == settingsGeneration)
            {
                return;
            }
            // Otherwise the close is cancelled and the form is disabled while one authoritative
            // save runs in Revit context. closePersistencePending keeps repeated close attempts
            // from posting another save.
            args.Cancel = true;
            if (closePersistencePending)
            {
                return;
            }
            closePersistencePending = true;
            Enabled = false;
            var generation = settingsGeneration;
            // Both the success and the failure callback end in CompleteDeferredClose through
            // BeginInvoke, so the second Close runs on the UI thread and the form closes even when
            // the save could not run.
            revitDispatcher.Post(() =>
            {
                var result = SmartExporterSessionSettings.SaveAuthoritative(document, state);
                ApplySettingsSaveResult(result, generation);
                BeginInvoke(new MethodInvoker(CompleteDeferredClose));
            }, exception =>
            {
                if (!IsDisposed && !Disposing)
                {
                    BeginInvoke(new MethodInvoker(CompleteDeferredClose));
                }
            });
        }

        /// <summary>
        /// Sets closeAfterPersistence before closing again, so OnFormClosing lets this close
        /// through without another save.
        /// </summary>
        private void CompleteDeferredClose()
        {
            if (IsDisposed || Disposing)
            {
                return;
            }
            closePersistencePending = false;
            closeAfterPersistence = true;
            Enabled = true;
            Close();
        }

        /// <summary>
        /// Every call clears the warning first. After a project save it records the generation,
        /// which lets OnFormClosing skip a save, and shows the project or active profile as the
        /// location. The warning is set after that location call because SetSavedSettingsState
        /// clears it, then the status is redrawn.
        /// </summary>
        private void ApplySettingsSaveResult(SmartExporterSettingsSaveResult result, int generation)
        {
            savedSettingsWarning = string.Empty;
            if (result != null && result.ProjectSaved)
            {
                lastProjectSavedGeneration = generation;
                SetAuthoritativeSettingsLocation();
                if (result.ProfileConflict)
                {
                    savedSettingsWarning =
                        "Shared profile changed externally; it was not overwritten. " +
                        "Project state is saved.";
                    UpdateSavedSettingsStatus();
                }
                else if (result.ProfileUpdateAttempted
                    && (!result.ProfileSaved || result.ProfileError != null))
                {
                    savedSettingsWarning =
                        "Project state is saved, but the active supplemental profile could not be updated.";
                    UpdateSavedSettingsStatus();
                }
                return;
            }
            // Without a project save, the shown location falls back to the active profile, then
            // the recovery draft, then none.
            if (!string.IsNullOrWhiteSpace(activeProfilePath))
            {
                SetActiveProfileSettingsState();
                // Messages are checked in order: profile saved cleanly, profile saved with its
                // error set, conflict, then nothing saved. A null result goes to the last case.
                savedSettingsWarning = result != null && result.ProfileSaved
                    && result.ProfileError == null
                    ? "Project state was not updated; the active supplemental profile was saved."
                    : result != null && result.ProfileSaved
                        ? "Project state was not updated; the profile was saved but its conflict fingerprint was not updated."
                    : result != null && result.ProfileConflict
                        ? "Project state was not updated and the shared profile changed externally."
                        : "Project state and the active supplemental profile were not updated.";
                UpdateSavedSettingsStatus();
            }
            else if (result != null && result.RecoverySaved)
            {
                SetRecoverySettingsState(GetCurrentDocumentKey());
            }
            else
            {
                SetSavedSettingsState(SavedSettingsKind.None, string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// Shows the local draft file for the given document key as the saved location.
        /// </summary>
        private void SetRecoverySettingsState(string currentKey)
        {
            var path = SmartExporterLocalDraftStore.GetDraftPath(currentKey);
            SetSavedSettingsState(SavedSettingsKind.Draft, Path.GetFileName(path), path);
        }

        /// <summary>
        /// Picks the startup location in this order: active profile, settings stored in the
        /// project, local draft, none. An active profile whose file is missing is still shown, with
        /// a warning.
        /// </summary>
        private void InitializeSavedSettingsStatus()
        {
            savedSettingsWarning = string.Empty;
            if (!string.IsNullOrWhiteSpace(activeProfilePath))
            {
                SetActiveProfileSettingsState();
                if (!File.Exists(activeProfilePath))
                {
                    savedSettingsWarning = "The active supplemental profile is unavailable.";
                    UpdateSavedSettingsStatus();
                }
                return;
            }
            SmartExporterSessionState projectState;
            if (SmartExporterProjectSettingsStore.TryLoad(document, out projectState))
            {
                SetSavedSettingsState(SavedSettingsKind.Project,
                    string.IsNullOrWhiteSpace(document.Title) ? "Revit project" : document.Title,
                    document.PathName ?? string.Empty);
                return;
            }
            var currentKey = GetCurrentDocumentKey();
            SmartExporterSessionState draftState;
            if (SmartExporterLocalDraftStore.TryLoad(currentKey, out draftState))
            {
                SetRecoverySettingsState(currentKey);
                return;
            }
            SetSavedSettingsState(SavedSettingsKind.None, string.Empty, string.Empty);
        }

        /// <summary>
        /// After a project save the active profile, when there is one, is shown instead of the
        /// project; an untitled document is shown as "Revit project".
        /// </summary>
        private void SetAuthoritativeSettingsLocation()
        {
            if (!string.IsNullOrWhiteSpace(activeProfilePath))
            {
                SetActiveProfileSettingsState();
                return;
            }
            SetSavedSettingsState(SavedSettingsKind.Project,
                string.IsNullOrWhiteSpace(document.Title) ? "Revit project" : document.Title,
                document.PathName ?? string.Empty);
        }

        private void SetActiveProfileSettingsState()
        {
            SetSavedSettingsState(IsNetworkPath(activeProfilePath)
                ? SavedSettingsKind.NetworkProfile
                : SavedSettingsKind.LocalProfile,
                Path.GetFileName(activeProfilePath), activeProfilePath);
        }

        /// <summary>
        /// If the document key cannot be read from the document, the documentKey field is returned
        /// instead.
        /// </summary>
        private string GetCurrentDocumentKey()
        {
            try
            {
                return SmartExporterSessionSettings.GetDocumentKey(document);
            }
            catch
            {
                return documentKey;
            }
        }

        /// <summary>
        /// Returns true when the caller should go on at once: while initializing, when already
        /// inside a posted call, or when no dispatcher exists. Otherwise it posts the action,
        /// returns false, and the caller must stop, because the action will run later with
        /// insideRevitContext set. That flag is what lets re-entrant callers like
        /// SaveProjectSettings run their bodies.
        /// </summary>
        private bool RunInRevitContext(Action action)
        {
            if (initializing || insideRevitContext || revitDispatcher == null)
            {
                return true;
            }
            revitDispatcher.Post(() =>
            {
                // A form disposed before the dispatcher ran the action is skipped.
                if (IsDisposed || Disposing)
                {
                    return;
                }
                insideRevitContext = true;
                try
                {
                    action();
                }
                finally
                {
                    insideRevitContext = false;
                }
            }, exception =>
            {
                // On dispatch failure every pending flag is cleared so buttons are not left
                // waiting. A running sheet collection ends with the error; otherwise a report is
                // shown.
                if (IsDisposed || Disposing)
                {
                    return;
                }
                executionInProgress = false;
                previewRequestPending = false;
                sheetDetailsPending = false;
                embeddedSubmitPending = false;
                handoffPending = false;
                togetherButton.Enabled = SmartExporterHandoffModule.Receiver != null;
                if (sheetCollectionInProgress)
                {
                    EndSheetCollectionWithError(exception);
                }
                else
                {
                    ZalnetraUi.ShowReport(this, "BRIVOTO Exporter",
                        "Revit Context Unavailable", exception.Message);
                }
            });
            return false;
        }

        /// <summary>
        /// Anchors stretch the content panel and sheet grid on all sides and keep the action panel
        /// at the bottom. ResizeRedraw repaints on every resize, and 900 by 680 is handed to the
        /// responsive helper.
        /// </summary>
        private void ConfigureResponsiveLayout(
            Panel contentPanel,
            TableLayoutPanel actionPanel)
        {
            contentPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom
                | AnchorStyles.Left | AnchorStyles.Right;
            sheetGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom
                | AnchorStyles.Left | AnchorStyles.Right;
            actionPanel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            SetStyle(ControlStyles.ResizeRedraw, true);
            ZalnetraUi.EnableResponsiveForm(this, new Size(900, 680));
        }

        /// <summary>
        /// Example result: "Basic 120 ms | Grid deferred | Naming 8 ms | Preview 35 ms", where a
        /// negative measurement prints as "deferred".
        /// </summary>
        private string BuildPerformanceSummary()
        {
            return "Basic " + FormatMeasurement(basicCollectionMilliseconds) +
                " | Grid " + FormatMeasurement(gridPopulationMilliseconds) +
                " | Naming " + FormatMeasurement(namingCatalogMilliseconds) +
                " | Preview " + FormatMeasurement(previewMilliseconds);
        }

        private static string FormatMeasurement(long milliseconds)
        {
            return milliseconds < 0L ? "deferred" : milliseconds + " ms";
        }

        /// <summary>
        /// Chooses the light or dark asset from the theme and returns null when it is missing or
        /// cannot be read. The bytes are read into memory and copied into a new Bitmap, so the
        /// returned image depends on neither the file nor the disposed stream.
        /// </summary>
        private static Image LoadTogetherWordmark()
        {
            try
            {
                var assemblyFolder = Path.GetDirectoryName(
                    typeof(SmartExporterForm).Assembly.Location);
                var assetName = ZalnetraUi.IsLightTheme
                    ? "Together_Wordmark_Light.png"
                    : "Together_Wordmark_Dark.png";
                var path = Path.Combine(assemblyFolder, "Assets", "Together", assetName);
                if (!File.Exists(path))
                {
                    return null;
                }
                var bytes = File.ReadAllBytes(path);
                using (var stream = new MemoryStream(bytes))
                using (var source = Image.FromStream(stream))
                {
                    return new Bitmap(source);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The built-in image properties are cleared so the button shows only the wordmark painted
        /// by DrawTogetherWordmark, and Invalidate forces the first paint.
        /// </summary>
        private void ConfigureTogetherWordmarkPresentation()
        {
            togetherButton.Image = null;
            togetherButton.BackgroundImage = null;
            togetherButton.Paint += DrawTogetherWordmark;
            togetherButton.Invalidate();
        }

        private void DrawTogetherWordmark(object sender, PaintEventArgs args)
        {
            if (togetherButtonImage == null || togetherButton.Width <= 0
                || togetherButton.Height <= 0)
            {
                return;
            }
            // Padding grows with button height. Example: height 48 gives 8 px horizontal (48/6)
            // and 6 px vertical (48/8); below 36 px the minimums of 6 and 4 apply.
            var horizontalPadding = Math.Max(6, togetherButton.Height / 6);
            var verticalPadding = Math.Max(4, togetherButton.Height / 8);
            var available = Rectangle.Inflate(togetherButton.ClientRectangle,
                -horizontalPadding, -verticalPadding);
            var bounds = CalculateContainedImageBounds(togetherButtonImage.Size, available);
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }
            args.Graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            args.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            args.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            args.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            args.Graphics.DrawImage(togetherButtonImage, bounds);
        }

        /// <summary>
        /// Fits source inside available, keeping aspect ratio, never enlarging, and centering.
        /// Example: 400x100 into 120x40 gives scales 0.3 and 0.4, so 0.3 and a 120x30 box at top
        /// offset 5. Each side is at least 1 px; any non-positive input gives Rectangle.Empty.
        /// </summary>
        internal static Rectangle CalculateContainedImageBounds(Size source, Rectangle available)
        {
            if (source.Width <= 0 || source.Height <= 0
                || available.Width <= 0 || available.Height <= 0)
            {
                return Rectangle.Empty;
            }
            var scale = Math.Min(
                (double)available.Width / source.Width,
                (double)available.Height / source.Height);
            scale = Math.Min(1.0, scale);
            var width = Math.Max(1, (int)Math.Round(source.Width * scale));
            var height = Math.Max(1, (int)Math.Round(source.Height * scale));
            return new Rectangle(
                available.Left + (available.Width - width) / 2,
                available.Top + (available.Height - height) / 2,
                width,
                height);
        }

        private void ConfigureVersionIdentityFooter()
        {
            // Only direct children are searched, since searchAllChildren is false; a missing
            // footer, label or button leaves the footer as it is.
            var footer = Controls.Find("versionFooter", false)
                .OfType<Panel>()
                .FirstOrDefault();
            if (footer == null)
            {
                return;
            }
            var label = footer.Controls.Find("versionLabel", false)
                .OfType<Label>()
                .FirstOrDefault();
            var releaseNotes = footer.Controls.Find("whatsNewButton", false)
                .OfType<Button>()
                .FirstOrDefault();
            if (label == null || releaseNotes == null)
            {
                return;
            }
            label.Top = 4;
            label.Height = 44;
            // The label stretches to 16 px short of the release notes button, never below zero
            // width, and ellipsizes text that does not fit.
            label.Width = Math.Max(0, releaseNotes.Left - label.Left - 16);
            label.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            label.AutoEllipsis = true;
            label.TextAlign = ContentAlignment.MiddleLeft;
            // Two lines: a fixed suite line, then the tool name and version from
            // SmartExporterReleaseInfo.Current.
            label.Text = "ZENTANOR - NORTHWIND Revit Center : 0.20.75"
                + Environment.NewLine + SmartExporterReleaseInfo.Current.ToolName
                + " : " + SmartExporterReleaseInfo.Current.Version;
            label.Font = ZalnetraUi.CreateTextFont(10f, FontStyle.Regular);
            label.ForeColor = ZalnetraUi.TextMuted;
        }

        /// <summary>
        /// Adds a minimize button just left of the header's close button, 4 px apart and the same
        /// size, anchored top-right so it stays next to it on resize. Nothing is added if the
        /// header or close button is missing.
        /// </summary>
        private void AddModelessMinimizeChrome()
        {
            Panel header = Controls.Find("__zentanorHeader", false)
                .OfType<Panel>()
                .FirstOrDefault();
            Button close = header == null ? null : header.Controls.Find("__zentanorClose", false)
                .OfType<Button>()
                .FirstOrDefault();
            if (header == null || close == null)
            {
                return;
            }

            Button minimize = new Button();
            minimize.Name = "__zentanorMinimize";
            minimize.Left = close.Left - close.Width - 4;
            minimize.Top = close.Top;
            minimize.Width = close.Width;
            minimize.Height = close.Height;
            minimize.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            minimize.Text = "−";
            minimize.Font = ZalnetraUi.CreateButtonFont(9f);
            minimize.FlatStyle = FlatStyle.Flat;
            minimize.FlatAppearance.BorderSize = 1;
            minimize.FlatAppearance.BorderColor = ZalnetraUi.Border;
            minimize.FlatAppearance.MouseOverBackColor = ZalnetraUi.RaisedBackground;
            minimize.BackColor = ZalnetraUi.RaisedBackground;
            minimize.ForeColor = ZalnetraUi.TextSecondary;
            minimize.TabStop = false;
            // A top-level form minimizes itself; when hosted inside another control it raises
            // EmbeddedMinimizeRequested instead, and does nothing if no handler is attached.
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
            minimize.BringToFront();
        }

        /// <summary>
        /// Records the location and snapshots the serialized state as the baseline that
        /// UpdateSavedSettingsStatus compares against. Kind None keeps no baseline. The warning is
        /// cleared, so callers set any warning after this call.
        /// </summary>
        private void SetSavedSettingsState(SavedSettingsKind kind, string name, string path)
        {
            savedSettingsWarning = string.Empty;
            savedSettingsKind = kind;
            savedSettingsName = name ?? string.Empty;
            savedSettingsPath = path ?? string.Empty;
            savedSettingsBaseline = kind == SavedSettingsKind.None
                ? string.Empty
                : SmartExporterProjectSettingsStore.SerializeState(BuildSessionState());
            UpdateSavedSettingsStatus();
        }

        private void UpdateSavedSettingsStatus()
        {
            if (savedSettingsLink == null)
            {
                return;
            }

            // Modified is computed only after initialization and only when a baseline exists, by
            // ordinal comparison of serialized states.
            var modified = false;
            if (!initializing && savedSettingsKind != SavedSettingsKind.None
                && !string.IsNullOrWhiteSpace(savedSettingsBaseline))
            {
                modified = !string.Equals(savedSettingsBaseline,
                    SmartExporterProjectSettingsStore.SerializeState(BuildSessionState()),
                    StringComparison.Ordinal);
            }

            var displayName = string.IsNullOrWhiteSpace(savedSettingsName)
                ? "Not saved" : savedSettingsName;
            var displayPath = string.IsNullOrWhiteSpace(savedSettingsPath)
                ? "No saved file path" : savedSettingsPath;
            string label;
            if (savedSettingsKind == SavedSettingsKind.Draft)
            {
                label = "Draft saved: " + displayName;
            }
            else if (savedSettingsKind == SavedSettingsKind.NetworkProfile)
            {
                label = "Active network profile: " + displayName;
            }
            else if (savedSettingsKind == SavedSettingsKind.LocalProfile)
            {
                label = "Active local profile: " + displayName;
            }
            else if (savedSettingsKind == SavedSettingsKind.Project)
            {
                label = (IsNetworkPath(savedSettingsPath)
                    ? "Saved to network project: "
                    : "Saved to project: ") + displayName;
            }
            else
            {
                label = "Not saved as a profile";
            }

            // Prefixes stack: a draft changed after saving with a warning reads "Attention:
            // Modified after save: Draft saved: name".
            if (modified)
            {
                label = "Modified after save: " + label;
            }
            if (!string.IsNullOrWhiteSpace(savedSettingsWarning))
            {
                label = "Attention: " + label;
            }

            savedSettingsLink.Text = label + Environment.NewLine + "Location: " + displayPath;
            // The link is clickable only when a path exists. Network profiles and projects on UNC
            // paths are shown in the positive color.
            savedSettingsLink.Enabled = !string.IsNullOrWhiteSpace(savedSettingsPath);
            savedSettingsLink.LinkColor = savedSettingsKind == SavedSettingsKind.NetworkProfile
                || (savedSettingsKind == SavedSettingsKind.Project
                    && IsNetworkPath(savedSettingsPath))
                ? ZalnetraUi.Positive
                : ZalnetraUi.TextMuted;
            savedSettingsToolTip.SetToolTip(savedSettingsLink,
                string.IsNullOrWhiteSpace(savedSettingsPath)
                    ? "Save a profile or save settings to the project to expose its location."
                    : string.IsNullOrWhiteSpace(savedSettingsWarning)
                        ? savedSettingsPath
                        : savedSettingsPath + Environment.NewLine + savedSettingsWarning);
        }

        /// <summary>
        /// An existing file is opened in Explorer with that file selected, and an existing folder
        /// is opened directly; otherwise, or if starting Explorer fails, a report is shown.
        /// </summary>
        private void OpenSavedSettingsLocation()
        {
            if (string.IsNullOrWhiteSpace(savedSettingsPath))
            {
                return;
            }
            try
            {
                var fullPath = Path.GetFullPath(savedSettingsPath);
                if (File.Exists(fullPath))
                {
                    Process.Start("explorer.exe", "/select,\"" + fullPath + "\"");
                    return;
                }
                if (Directory.Exists(fullPath))
                {
                    Process.Start("explorer.exe", "\"" + fullPath + "\"");
                    return;
                }
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Saved Location Unavailable",
                    "The saved settings location is no longer available:" + Environment.NewLine
                    + fullPath);
            }
            catch (Exception exception)
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Saved Location Not Opened",
                    exception.Message);
            }
        }

        /// <summary>
        /// Only UNC paths starting with two backslashes count as network; mapped drive letters
        /// count as local.
        /// </summary>
        private static bool IsNetworkPath(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && path.Trim().StartsWith(
                "\\\\", StringComparison.Ordinal);
        }

        /// <summary>
        /// Index 0 covers SkipExisting and any other value. IndexToPolicy reverses this, mapping
        /// every index except 1 and 2 to SkipExisting.
        /// </summary>
        private static int PolicyToIndex(SmartExporterOverwritePolicy policy)
        {
            return policy == SmartExporterOverwritePolicy.CreateNumberedCopy
                ? 1
                : policy == SmartExporterOverwritePolicy.ReplaceExisting ? 2 : 0;
        }

        private static SmartExporterOverwritePolicy IndexToPolicy(int index)
        {
            return index == 1
                ? SmartExporterOverwritePolicy.CreateNumberedCopy
                : index == 2
                    ? SmartExporterOverwritePolicy.ReplaceExisting
                    : SmartExporterOverwritePolicy.SkipExisting;
        }

        private static Label CreateLabel(string text, int left, int top, int width)
        {
            return new Label { Text = text, Left = left, Top = top, Width = width, Height = 24 };
        }

        private static Button CreateSheetSetButton(string text)
        {
            return new Button { Text = text, Dock = DockStyle.Fill, Margin = new Padding(4, 2, 4, 2) };
        }

        /// <summary>
        /// Null means no saved selection and leaves the checks alone. An empty list unchecks every
        /// sheet. Blank IDs are ignored and matching is ordinal and case-sensitive.
        /// </summary>
        private void RestoreCheckedSheets(IList<string> selectedUniqueIds)
        {
            if (selectedUniqueIds == null)
            {
                return;
            }
            HashSet<string> selected = new HashSet<string>(
                selectedUniqueIds.Where(value => !string.IsNullOrWhiteSpace(value)),
                StringComparer.Ordinal);
            foreach (SheetExportItem item in this.sheets)
            {
                item.IsChecked = selected.Contains(item.UniqueId);
            }
        }

        /// <summary>
        /// Does nothing until the controls exist. The recovery draft is written right away. The
        /// state and generation are captured so that a posted PersistSessionSettings saves this
        /// snapshot, or skips it if the generation has moved on.
        /// </summary>
        private void SaveSessionSettings()
        {
            if (this.outputFolderTextBox == null || this.exportFormatComboBox == null)
            {
                return;
            }
            SmartExporterSessionState state = BuildSessionState();
            int generation = this.settingsGeneration;
            string documentKey = GetCurrentDocumentKey();
            bool recovery = SmartExporterSessionSettings.SaveRecovery(documentKey, state);
            if (!RunInRevitContext(delegate { PersistSessionSettings(state, generation); }))
            {
                // While the project save is queued, a written draft is shown as the location,
                // unless the project is already the shown location.
                if (recovery && this.savedSettingsKind != SavedSettingsKind.Project)
                {
                    SetRecoverySettingsState(documentKey);
                }
                return;
            }
            // Reached only when RunInRevitContext allows running at once, so the project save
            // happens right now.
            PersistSessionSettings(state, generation);
        }
    }
}
