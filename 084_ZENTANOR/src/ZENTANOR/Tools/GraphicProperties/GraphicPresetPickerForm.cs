/*
 * A modal dialog that lists presets, filters them as the user types, and returns the chosen one
 * through SelectedPreset. RebuildList refills the list on every search change and tries to keep
 * the previous selection by name; otherwise it selects the first match. The Load button, Enter and
 * a double-click all go through LoadSelected, which sets SelectedPreset only for a real selection.
 * The strength passed in is only displayed as the enum's text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace ZENTANOR.Tools.GraphicProperties
{
    internal sealed class GraphicPresetPickerForm : Form
    {
        private const int MarginSize = 28;
        private readonly IList<GraphicPreset> presets;
        private readonly Panel masterGrid;
        private readonly Label titleLabel;
        private readonly Label strengthLabel;
        private readonly TextBox searchTextBox;
        private readonly ListBox presetList;
        private readonly Button loadButton;
        private readonly Button cancelButton;

        public GraphicPresetPickerForm(IList<GraphicPreset> presets, GraphicLoadStrength strength)
        {
            // A null list becomes an empty one, which shows an empty list with Load disabled.
            this.presets = presets ?? new List<GraphicPreset>();
            ClientSize = new System.Drawing.Size(600, 470);
            MinimumSize = new System.Drawing.Size(520, 400);
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            ZalnetraUi.ConfigureToolForm(this, "Graphic Properties");

            masterGrid = new Panel { Name = "MasterGrid" }; Controls.Add(masterGrid);
            titleLabel = NewLabel("Load Graphic Properties", "toolTitle"); masterGrid.Controls.Add(titleLabel);
            strengthLabel = NewLabel("Strength: " + strength, "strengthLabel"); masterGrid.Controls.Add(strengthLabel);
            searchTextBox = new TextBox { Name = "presetSearch" };
            searchTextBox.TextChanged += (_, __) => RebuildList();
            masterGrid.Controls.Add(searchTextBox);
            // IntegralHeight is off so the list takes exactly the height ArrangeControls gives it
            // instead of snapping to whole rows.
            presetList = new ListBox { Name = "presetList", IntegralHeight = false, HorizontalScrollbar = true };
            // Load is enabled only while an item is selected.
            presetList.SelectedIndexChanged += (_, __) => loadButton.Enabled = presetList.SelectedItem != null;
            // A double-click on empty space with no selection reaches LoadSelected, which does
            // nothing when nothing is selected.
            presetList.DoubleClick += (_, __) => LoadSelected();
            masterGrid.Controls.Add(presetList);
            loadButton = NewButton("Load", "loadButton"); loadButton.Click += (_, __) => LoadSelected(); masterGrid.Controls.Add(loadButton);
            cancelButton = NewButton("Cancel", "cancelButton"); cancelButton.DialogResult = DialogResult.Cancel; masterGrid.Controls.Add(cancelButton);
            AcceptButton = loadButton; CancelButton = cancelButton;

            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleToolTitle(titleLabel); ZalnetraUi.StyleNote(strengthLabel);
            ZalnetraUi.AddVersionFooter(this, GraphicPropertiesReleaseInfo.Current);
            ZalnetraUi.EnableResponsiveForm(this, MinimumSize);
            Layout += (_, __) => ArrangeControls();
            Shown += (_, __) => { ArrangeControls(); searchTextBox.Focus(); };
            // The search box starts empty, so the first rebuild lists every preset and selects the
            // first.
            RebuildList(); ArrangeControls();
        }

        /// <summary>
        /// Null unless LoadSelected found a selected preset.
        /// </summary>
        public GraphicPreset SelectedPreset { get; private set; }

        private void ArrangeControls()
        {
            Control footer = Controls["versionFooter"];
            Control header = Controls["__zentanorHeader"];
            int top = (header == null ? 0 : header.Bottom) + 18;
            int bottom = (footer == null ? ClientSize.Height : footer.Top) - 14;
            // At the default 600 by 470 client size with no header or footer, the grid is 544 by
            // 438, the buttons sit at 404, and the list is 306 tall.
            int width = Math.Max(320, ClientSize.Width - (MarginSize * 2));
            masterGrid.SetBounds(MarginSize, top, width, Math.Max(250, bottom - top));
            int gridHeight = Math.Max(212, masterGrid.ClientSize.Height - 34);
            // The title gives up 150 px on the right for the strength label, but never shrinks
            // below 180 px.
            titleLabel.SetBounds(0, 0, Math.Max(180, width - 150), 30);
            strengthLabel.SetBounds(width - 150, 6, 150, 24);
            searchTextBox.SetBounds(0, 48, width, 26);
            presetList.SetBounds(0, 86, width, Math.Max(110, gridHeight - 98));
            cancelButton.SetBounds(width - 96, gridHeight, 96, 30);
            loadButton.SetBounds(cancelButton.Left - 108, gridHeight, 96, 30);
        }

        private void RebuildList()
        {
            string filter = (searchTextBox.Text ?? string.Empty).Trim();
            // The selected name is read before Items.Clear, which would otherwise lose the
            // selection.
            string selected = presetList.SelectedItem is GraphicPreset ? ((GraphicPreset)presetList.SelectedItem).Name : null;
            // BeginUpdate stops redraws while items are swapped. The finally block makes sure
            // EndUpdate runs even if filtering throws.
            presetList.BeginUpdate();
            try
            {
                presetList.Items.Clear();
                // Matching is a case-insensitive substring search, so "wa" matches both "Walls"
                // and "Drywall". A preset with a null name appears only when the filter is empty.
                foreach (GraphicPreset item in presets.Where(item =>
                    string.IsNullOrEmpty(filter) || (item.Name ?? string.Empty).IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0))
                {
                    presetList.Items.Add(item);
                }
            }
            finally { presetList.EndUpdate(); }

            if (presetList.Items.Count > 0)
            {
                int selectedIndex = 0;
                // Names are compared case-insensitively, and with duplicate names the first match
                // wins because of the break. If the old selection was filtered out, index 0 stays.
                if (!string.IsNullOrEmpty(selected))
                {
                    for (int index = 0; index < presetList.Items.Count; index++)
                    {
                        GraphicPreset item = presetList.Items[index] as GraphicPreset;
                        if (item != null && string.Equals(item.Name, selected, StringComparison.CurrentCultureIgnoreCase))
                        {
                            selectedIndex = index;
                            break;
                        }
                    }
                }
                presetList.SelectedIndex = selectedIndex;
            }
            // This covers the case of no matches, where no selection is set and Load must stay
            // disabled.
            loadButton.Enabled = presetList.SelectedItem != null;
        }

        private void LoadSelected()
        {
            GraphicPreset preset = presetList.SelectedItem as GraphicPreset;
            // Guards the double-click and Enter paths when the list is empty.
            if (preset == null) return;
            SelectedPreset = preset;
            DialogResult = DialogResult.OK;
            Close();
        }

        private static Label NewLabel(string text, string name)
        {
            // AutoSize is off so SetBounds in ArrangeControls sets the final size.
            return new Label { Text = text, Name = name, AutoSize = false };
        }

        private static Button NewButton(string text, string name)
        {
            return new Button { Text = text, Name = name, UseCompatibleTextRendering = true };
        }
    }
}
