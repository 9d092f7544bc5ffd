/*
 * These are the form's event handlers. Most of them pass UI events on to helper methods. Input and
 * setting changes go to SchedulePreview, and the preview timer tick does the deferred work: a
 * pending sheet-search rebuild, a recovery save, a status update, and a preview refresh once
 * sheets are collected. FormClosed handlers dispose the timers and a button image. The nested
 * classes are combo-box items whose ToString supplies the display text. The file also holds a
 * double-buffered grid and a checkbox that toggles only from its glyph or the Space key, and
 * supports Shift ranges across sibling checkboxes with one anchor per parent.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed partial class SmartExporterForm : Form
    {
        private void DwgPresetChanged(object sender, EventArgs e)
        {
            // Only user changes mark the preset as touched. Changes made while the form
            // initializes or applies saved state leave the flag alone, but they still schedule a
            // preview.
            if (!initializing && !applyingState)
                dwgPresetTouched = true;
            SchedulePreview();
        }

        private void EditDwgSetupClicked(object sender, EventArgs e)
        {
            EditDwgSetup();
        }

        private void ReleaseDwgSetupSession(object sender, EventArgs e)
        {
            // The field is set to null after Dispose, so a second call to this handler does not
            // dispose the same session twice.
            if (dwgSetupSession != null)
            {
                dwgSetupSession.Dispose();
                dwgSetupSession = null;
            }
        }

        private void PreviewInputChanged(object sender, EventArgs e)
        {
            SchedulePreview();
        }

        private void PreviewSettingChanged(object sender, EventArgs e)
        {
            SchedulePreview();
        }

        private void ExportFormatChanged(object sender, EventArgs e)
        {
            UpdatePdfOutputEnabledState();
            SchedulePreview();
        }

        private void PreviewOptionChanged(object sender, EventArgs e)
        {
            SchedulePreview();
        }

        private void SheetSetComboChanged(object sender, EventArgs e)
        {
            SheetSetSelectionChanged();
        }

        private void UpdateSheetSetClicked(object sender, EventArgs e)
        {
            UpdateSelectedSheetSet();
        }

        private void SaveSheetSetClicked(object sender, EventArgs e)
        {
            SaveCurrentSheetsAsSet();
        }

        private void RenameSheetSetClicked(object sender, EventArgs e)
        {
            RenameSelectedSheetSet();
        }

        private void DeleteSheetSetClicked(object sender, EventArgs e)
        {
            DeleteSelectedSheetSet();
        }

        private void RefreshSheetsClicked(object sender, EventArgs e)
        {
            // The cache is cleared before collection starts, so the new pass cannot reuse what the
            // previous pass stored.
            documentCache.Invalidate();
            BeginSheetCollection();
        }

        private void SheetSearchChanged(object sender, EventArgs e)
        {
            ScheduleSheetSearch();
        }

        private void SelectVisibleClicked(object sender, EventArgs e)
        {
            SetVisibleSelection(true);
        }

        private void ClearSelectionClicked(object sender, EventArgs e)
        {
            // This unchecks every sheet in the list, not only the sheets the search currently
            // shows.
            foreach (SheetExportItem sheet in sheets)
                sheet.IsChecked = false;
            RebuildSheetGrid(true);
            MarkSheetSetDirty();
        }

        private void PreviewPdfClicked(object sender, EventArgs e)
        {
            PreviewPdf();
        }

        private void AcceptClicked(object sender, EventArgs e)
        {
            AcceptRequest();
        }

        private void HandoffClicked(object sender, EventArgs e)
        {
            RequestHandoff();
        }

        private void CloseClicked(object sender, EventArgs e)
        {
            Close();
        }

        private void PreviewTimerTick(object sender, EventArgs e)
        {
            // The timer is stopped first, so each scheduling produces one tick. A pending sheet
            // search is handled in the same tick instead of on its own.
            previewTimer.Stop();
            if (sheetSearchPending)
            {
                sheetSearchPending = false;
                RebuildSheetGrid(false);
            }
            // Recovery state is saved on every tick, even before sheets are collected. The preview
            // is refreshed only after collection has finished.
            SmartExporterSessionSettings.SaveRecovery(GetCurrentDocumentKey(), BuildSessionState());
            UpdateSavedSettingsStatus();
            if (sheetsCollected)
                RefreshPreview();
        }

        private void SettingsTimerTick(object sender, EventArgs e)
        {
            // The timer is stopped before saving, so the settings are saved once per start of the
            // timer.
            settingsTimer.Stop();
            SaveSessionSettings();
        }

        private void DisposeSettingsTimer(object sender, FormClosedEventArgs e)
        {
            settingsTimer.Dispose();
        }

        private void DisposePreviewTimer(object sender, FormClosedEventArgs e)
        {
            previewTimer.Dispose();
        }

        private void DisposeTogetherButtonImage(object sender, FormClosedEventArgs e)
        {
            // The image may never have been created, so it is checked for null before disposing.
            if (togetherButtonImage != null)
                togetherButtonImage.Dispose();
        }

        /// <summary>
        /// A combo item that holds either a sheet set's info or the unsaved manual-selection entry
        /// made by Manual(). The manual entry has no Id and shows only its name.
        /// </summary>
        private sealed class SheetSetChoice
        {
            public SheetSetChoice(SmartExporterSheetSetInfo info)
            {
                Id = info.Id;
                Name = info.Name;
                SheetCount = info.SheetCount;
                OtherViewCount = info.OtherViewCount;
                IsAutomatic = info.IsAutomatic;
            }

            private SheetSetChoice() { IsManual = true; Name = "Custom selection (not saved)"; }
            public static SheetSetChoice Manual() { return new SheetSetChoice(); }
            public Autodesk.Revit.DB.ElementId Id { get; private set; }
            public string Name { get; private set; }
            public int SheetCount { get; private set; }
            public int OtherViewCount { get; private set; }
            public bool IsAutomatic { get; private set; }
            public bool IsManual { get; private set; }
            public override string ToString()
            {
                if (IsManual) return Name;
                string automatic = IsAutomatic ? " · automatic" : string.Empty;
                string otherViews = OtherViewCount > 0
                    ? " · +" + OtherViewCount + " other view(s)"
                    : string.Empty;
                // For example, Name "Level 1" with SheetCount 12, OtherViewCount 2 and IsAutomatic
                // true gives "Level 1  (12 sheet(s) · +2 other view(s) · automatic)". The
                // other-view part is left out when the count is 0.
                return Name + "  (" + SheetCount + " sheet(s)" + otherViews + automatic + ")";
            }
        }

        /// <summary>
        /// A combo item that pairs display text with flags for whether PDF and/or DWG output is
        /// produced.
        /// </summary>
        private sealed class ExportFormatChoice
        {
            public ExportFormatChoice(string text, bool exportPdf, bool exportDwg)
            {
                Text = text;
                ExportPdf = exportPdf;
                ExportDwg = exportDwg;
            }

            public string Text { get; private set; }
            public bool ExportPdf { get; private set; }
            public bool ExportDwg { get; private set; }
            public override string ToString() { return Text; }
        }

        private enum SavedSettingsKind
        {
            None,
            Draft,
            LocalProfile,
            NetworkProfile,
            Project
        }

    }

    /// <summary>
    /// Double buffering and the ResizeRedraw style reduce flicker while the grid repaints and
    /// resizes.
    /// </summary>
    internal sealed class BrivotoExporterSheetGrid : DataGridView
    {
        internal BrivotoExporterSheetGrid()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
        }
    }

    internal sealed class SmartExporterGlyphCheckBox : CheckBox
    {
        /// <summary>
        /// One range anchor is kept per parent control. Because the table is a
        /// ConditionalWeakTable, an entry does not keep its parent alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, RangeAnchor> anchors =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Control, RangeAnchor>();
        private bool glyphPressed;

        /// <summary>
        /// AutoCheck is off, so the base class never toggles on its own. Toggling happens only
        /// through ApplyCheckedState, from a glyph click or the Space key.
        /// </summary>
        internal SmartExporterGlyphCheckBox() { AutoCheck = false; }

        internal Rectangle GlyphBounds
        {
            get
            {
                using (Graphics graphics = CreateGraphics())
                {
                    Size size = CheckBoxRenderer.GetGlyphSize(
                        graphics, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
                    // The glyph sits at the left edge and is centred vertically. For example, a
                    // client height of 20 and a glyph height of 13 give y = 3 (integer division).
                    return new Rectangle(0, (ClientSize.Height - size.Height) / 2, size.Width, size.Height);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            glyphPressed = e.Button == MouseButtons.Left && GlyphBounds.Contains(e.Location);
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // The left button must be pressed and released on the glyph. Pressing on the glyph and
            // releasing elsewhere does nothing, and clicks on the label text never toggle.
            bool shouldApply = glyphPressed && e.Button == MouseButtons.Left && GlyphBounds.Contains(e.Location);
            glyphPressed = false;
            if (shouldApply)
                ApplyCheckedState(!Checked, (Control.ModifierKeys & Keys.Shift) == Keys.Shift);
            base.OnMouseUp(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space)
            {
                ApplyCheckedState(!Checked, e.Shift);
                e.Handled = true;
                // The key press is marked handled and suppressed, so the base CheckBox does not
                // toggle a second time.
                e.SuppressKeyPress = true;
            }
            base.OnKeyDown(e);
        }

        internal void ApplyCheckedState(bool value, bool shift)
        {
            // Without a parent there are no siblings to form a range, so only this box is set.
            if (Parent == null)
            {
                Checked = value;
                return;
            }
            RangeAnchor anchor = anchors.GetOrCreateValue(Parent);
            // Siblings are ordered top to bottom, then left to right, so that list indexes follow
            // reading order.
            SmartExporterGlyphCheckBox[] siblings = Parent.Controls.OfType<SmartExporterGlyphCheckBox>()
                .OrderBy(check => check.Top).ThenBy(check => check.Left).ToArray();
            int anchorIndex = Array.IndexOf(siblings, anchor.First);
            int current = Array.IndexOf(siblings, this);
            // A plain toggle, or an anchor that is no longer among the siblings, makes this box
            // the new anchor. The range then shrinks to this box alone.
            if (!shift || anchorIndex < 0)
            {
                anchorIndex = current;
                anchor.First = this;
            }
            int low = Math.Min(anchorIndex, current);
            int high = Math.Max(anchorIndex, current);
            // For example, with the anchor at index 2 and a Shift toggle at index 5, indexes 2 to
            // 5 get the new value and disabled boxes are skipped. The anchor stays at 2 for the
            // next Shift toggle.
            for (int i = low; i <= high; i++)
                if (siblings[i].Enabled) siblings[i].Checked = value;
        }

        private sealed class RangeAnchor
        {
            /// <summary>
            /// This holds the box from the last toggle made without Shift, or with Shift when the
            /// old anchor was missing. Shift ranges start from it.
            /// </summary>
            internal SmartExporterGlyphCheckBox First;
        }
    }
}
