/*
 * Shows a Windows Forms dialog for choosing a Revit view and a line style, then draws detail lines
 * tracing that view's crop through CropTraceDraw.Draw. The target view comes from one of two
 * places: the context's picked view, or a node in a searchable tree of project views grouped by
 * view type. UpdateMode is the shared refresh that every control event leads to. It works out the
 * target view and enables Draw only when that view has an active crop box and a style is chosen.
 * Pick viewport closes the form with DialogResult.Retry instead of picking anything itself, and
 * the chosen style is saved on close.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Rocks.ArrayFamilyByPath;
using Form = System.Windows.Forms.Form;
using View = Autodesk.Revit.DB.View;

namespace Zalnetra.CropTrace {
    internal sealed class CropTraceWindow : Form {
        /// <summary>
        /// Supplies the document, UI document, picked view, view list and line styles that every
        /// method below reads.
        /// </summary>
        private readonly CropTraceContext context;
        private readonly RadioButton pickedMode = new RadioButton { Text = "Selected / active view", Dock = DockStyle.Fill };
        private readonly RadioButton browseMode = new RadioButton { Text = "Browse project views", Dock = DockStyle.Fill };
        private readonly Label pickedName = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Button pickViewport = new Button { Text = "Pick viewport", Dock = DockStyle.Fill };
        private readonly TextBox search = new TextBox { Dock = DockStyle.Fill };
        private readonly TreeView views = new TreeView { Dock = DockStyle.Fill, HideSelection = false, ShowLines = false };
        private readonly ComboBox styles = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Label status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Button draw = new Button { Text = "Draw detail lines", Dock = DockStyle.Fill };
        private readonly Button close = new Button { Text = "Close", Dock = DockStyle.Fill };

        internal CropTraceWindow(CropTraceContext source) {
            context = source;
            ClientSize = new Size(780, 620);
            MinimumSize = new Size(680, 540);
            StartPosition = FormStartPosition.CenterScreen;
            ZalnetraUi.ConfigureToolForm(this, "ZENTANOR | Crop Trace");

            // The root is placed by Bounds rather than docked, inset 24 px at each side and 12 at
            // the top, and its height leaves 84 px at the bottom. At 780×620 that gives 732×536.
            // The anchors let it grow with the form.
            var root = new TableLayoutPanel {
                ColumnCount = 1,
                RowCount = 6,
                Bounds = new Rectangle(24, 12, ClientSize.Width - 48, ClientSize.Height - 48 - 36),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Margin = Padding.Empty
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // These rows must stay in step with RowCount = 6: title 42, mode 76, search 42, then
            // the tree fills the rest, then line style 78 and footer 48.
            foreach (var height in new[] { 42, 76, 42 }) {
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            }
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            root.Controls.Add(new Label {
                Text = "Crop Trace",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, 0);

            var mode = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                Margin = Padding.Empty
            };
            mode.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            mode.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            mode.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            mode.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            mode.Controls.Add(pickedMode, 0, 0);
            mode.Controls.Add(browseMode, 1, 0);
            pickedName.ForeColor = ZalnetraUi.TextSecondary;
            pickedName.AutoEllipsis = true;
            mode.Controls.Add(pickedName, 0, 1);
            mode.Controls.Add(pickViewport, 1, 1);
            // Picking a viewport is only offered when the active view is a ViewSheet. With no UI
            // document the button stays disabled.
            pickViewport.Enabled = context.UIDocument != null && context.UIDocument.ActiveView is ViewSheet;
            root.Controls.Add(mode, 0, 1);

            var searchRow = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty
            };
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108));
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            searchRow.Controls.Add(new Label {
                Text = "Search views",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, 0);
            searchRow.Controls.Add(search, 1, 0);
            root.Controls.Add(searchRow, 0, 2);

            views.Margin = new Padding(0, 0, 0, 8);
            views.BorderStyle = BorderStyle.FixedSingle;
            views.BackColor = ZalnetraUi.InputBackground;
            views.ForeColor = ZalnetraUi.TextPrimary;
            root.Controls.Add(views, 0, 3);

            var styleRow = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty
            };
            styleRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            styleRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            styleRow.Controls.Add(new Label {
                Text = "Line style",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, 0);
            styleRow.Controls.Add(styles, 0, 1);
            root.Controls.Add(styleRow, 0, 4);

            var footer = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty
            };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            status.ForeColor = ZalnetraUi.TextSecondary;
            footer.Controls.Add(status, 0, 0);
            draw.Margin = new Padding(8, 0, 8, 0);
            footer.Controls.Add(draw, 1, 0);
            footer.Controls.Add(close, 2, 0);
            root.Controls.Add(footer, 0, 5);

            Controls.Add(root);
            // BringToFront keeps the layout above any controls that ConfigureToolForm may have
            // added to the form.
            root.BringToFront();
            ZalnetraUi.ApplyFonts(this);
            // The colours are assigned again after ApplyFonts, so these values are the ones left
            // standing whatever that call changes.
            views.BackColor = ZalnetraUi.InputBackground;
            views.ForeColor = ZalnetraUi.TextPrimary;
            pickedName.ForeColor = ZalnetraUi.TextSecondary;
            status.ForeColor = ZalnetraUi.TextSecondary;
            // At this point the style list is still empty, so the UpdateMode inside this call
            // disables Draw. The final UpdateMode at the end of the constructor recomputes
            // everything.
            UpdatePickedView();

            foreach (LineStyleChoice style in context.LineStyles) {
                styles.Items.Add(style);
            }
            string savedStyle = CropTracePreferences.LoadLineStyle();
            // The index found in context.LineStyles is reused as the combo index, which works only
            // because the items were added in the same order. For example, if the saved name is
            // not found, the first style whose name contains "Thin Lines" is chosen, otherwise
            // index 0.
            int thinLines = context.LineStyles.FindIndex(s =>
                string.Equals(s.ToString(), savedStyle, StringComparison.OrdinalIgnoreCase));
            if (thinLines < 0) {
                thinLines = context.LineStyles.FindIndex(s =>
                    s.ToString().IndexOf("Thin Lines", StringComparison.OrdinalIgnoreCase) >= 0);
            }
            if (styles.Items.Count > 0) {
                styles.SelectedIndex = thinLines >= 0 ? thinLines : 0;
            }
            PopulateViews();

            // CheckedChanged is wired before the default mode is checked below, so that initial
            // check already runs UpdateMode.
            pickedMode.CheckedChanged += (s, a) => UpdateMode();
            browseMode.CheckedChanged += (s, a) => UpdateMode();
            search.TextChanged += (s, a) => PopulateViews();
            views.AfterSelect += (s, a) => UpdateMode();
            pickViewport.Click += PickViewportClick;
            draw.Click += DrawClick;
            close.Click += (s, a) => Close();
            // The style is saved on every close, including after a successful draw or a Retry for
            // picking a viewport.
            FormClosed += (s, a) => {
                var selected = styles.SelectedItem as LineStyleChoice;
                if (selected != null) {
                    CropTracePreferences.SaveLineStyle(selected.ToString());
                }
            };
            // Pressing Escape clicks Close.
            CancelButton = close;
            // pickedMode.Enabled was set by UpdatePickedView from whether a picked view exists.
            // Without one, the dialog opens in browse mode.
            if (pickedMode.Enabled) {
                pickedMode.Checked = true;
            } else {
                browseMode.Checked = true;
            }
            UpdateMode();
        }

        /// <summary>
        /// Shows the picked view's name and type, and allows the picked mode only when a picked
        /// view exists.
        /// </summary>
        private void UpdatePickedView() {
            pickedName.Text = context.PickedView == null
                ? "No view or viewport selected"
                : context.PickedView.Name + "  |  " + context.PickedView.ViewType;
            pickedMode.Enabled = context.PickedView != null;
            UpdateMode();
        }

        private void PickViewportClick(object sender, EventArgs args) {
            // Retry marks this close as a request to pick a viewport, so it can be told apart from
            // Close or Escape.
            DialogResult = DialogResult.Retry;
            Close();
        }

        private void PopulateViews() {
            // The current selection is captured before the nodes are cleared, so that it can be
            // restored below by element Id.
            View current = views.SelectedNode == null ? null : views.SelectedNode.Tag as View;
            string filter = search.Text.Trim();
            views.BeginUpdate();
            try {
                views.Nodes.Clear();
                // A view is kept when the trimmed filter is empty or appears, ignoring case, in
                // its name or in its view type name. For example, "plan" matches every view of
                // type FloorPlan. Groups are sorted by type name, and the header shows the count
                // after filtering.
                foreach (IGrouping<ViewType, View> group in context.Views
                    .Where(v => filter.Length == 0
                        || v.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                        || v.ViewType.ToString().IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    .GroupBy(v => v.ViewType)
                    .OrderBy(g => g.Key.ToString(), StringComparer.OrdinalIgnoreCase)) {
                    var node = new TreeNode(group.Key + "  (" + group.Count() + ")");
                    views.Nodes.Add(node);
                    foreach (View view in group) {
                        var child = new TreeNode(view.Name) { Tag = view };
                        node.Nodes.Add(child);
                        // If the previously selected view was filtered out, nothing is selected,
                        // and UpdateMode then disables Draw.
                        if (current != null && view.Id.Equals(current.Id)) {
                            views.SelectedNode = child;
                        }
                    }
                    node.Expand();
                }
                // Only child nodes are counted, so group headers do not add to the view total.
                status.Text = views.Nodes.Cast<TreeNode>().Sum(n => n.Nodes.Count) + " views";
            } finally {
                // EndUpdate sits in finally so that the tree is never left with redraw suspended
                // if building the nodes throws.
                views.EndUpdate();
            }
            UpdateMode();
        }

        /// <summary>
        /// Search and the tree are enabled only in browse mode. In picked mode the target is
        /// context.PickedView, whatever is selected in the tree.
        /// </summary>
        private void UpdateMode() {
            bool browse = browseMode.Checked;
            search.Enabled = browse;
            views.Enabled = browse;
            View selected = browse ? views.SelectedNode == null ? null : views.SelectedNode.Tag as View
                                   : context.PickedView;
            bool hasCrop = false;
            if (selected != null) {
                try {
                    // Reading the crop of some views throws InvalidOperationException. That case
                    // is treated the same as having no crop, which disables Draw.
                    hasCrop = selected.CropBoxActive && selected.CropBox != null;
                } catch (Autodesk.Revit.Exceptions.InvalidOperationException) {
                }
            }
            draw.Enabled = hasCrop && styles.SelectedItem != null;
            // "No active crop" appears only when a view is selected but has no usable crop.
            // Otherwise the status shows the number of views in the tree.
            status.Text = selected == null || hasCrop
                ? views.Nodes.Cast<TreeNode>().Sum(n => n.Nodes.Count) + " views"
                : "No active crop";
        }

        private void DrawClick(object sender, EventArgs args) {
            // The target is resolved the same way UpdateMode resolves it, so Draw acts on the view
            // that enabled the button.
            View target = browseMode.Checked ? views.SelectedNode == null ? null : views.SelectedNode.Tag as View
                                             : context.PickedView;
            var selected = styles.SelectedItem as LineStyleChoice;
            if (target == null || selected == null) {
                return;
            }
            try {
                // Count is the number of detail lines returned by CropTraceDraw.Draw. On success
                // the dialog reports it and closes. Any exception is shown as its message, and the
                // dialog stays open for another try.
                int count = CropTraceDraw.Draw(context.Document, target, selected.Style);
                ZalnetraUi.ShowReport(this, "Crop Trace", "Detail lines created",
                    count + " detail lines drawn in " + target.Name + ".");
                Close();
            } catch (Exception ex) {
                ZalnetraUi.ShowReport(this, "Crop Trace", "Nothing was drawn", ex.Message);
            }
        }
    }
}
