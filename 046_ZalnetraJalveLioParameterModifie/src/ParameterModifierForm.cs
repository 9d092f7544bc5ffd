/*
 * A WinForms dialog for changing one numeric parameter across a set of elements: the user chooses
 * elements, picks a parameter, enters a formula, previews the per-element before and after values,
 * and then applies them. All host work goes through the three delegates given to the constructor.
 * select(mode) returns a ModifierContext holding parameter options and a summary, preview(key,
 * formula) returns grid rows, and apply(key, formula) returns a result text. Apply is enabled only
 * while the grid holds a preview whose stored key, formula and selection revision match the
 * current inputs, and any change to those clears it. A busy flag wraps each delegate call,
 * disables the controls and blocks user closing, while the chosen key, formula and explicit
 * selection mode are written back into the settings object.
 */
namespace Zalnetra.JalveLio.ParameterModifier
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using Rocks.ArrayFamilyByPath;

    public sealed class ParameterModifierForm : Form
    {
        private const string ToolName = "Parameter Modifier";
        private const string ToolVersion = "0.1.1";
        /// <summary>
        /// Pixel sizes for the layout, given at 96 DPI to match the AutoScaleDimensions set in the
        /// constructor. OuterMargin also becomes the spacing LayoutShell keeps around the content
        /// panel.
        /// </summary>
        private const int OuterMargin = 28;
        private const int Gap = 8;
        private const int ButtonWidth = 144;
        private const int ControlHeight = 32;

        /// <summary>
        /// Shared settings object that this form writes into: ParameterKey on each committed
        /// choice, Formula on every edit, and SelectionMode on explicit selections.
        /// </summary>
        private readonly ModifierSettings settings;
        private readonly Func<string, ModifierContext> select;
        private readonly Func<string, string, List<ModifierRow>> preview;
        private readonly Func<string, string, string> apply;
        private readonly TableLayoutPanel content;
        private readonly Label selectionSummary;
        private readonly TextBox parameterSearch;
        private readonly ComboBox parameterCombo;
        private readonly TextBox formula;
        private readonly Label units;
        private readonly DataGridView previewGrid;
        private readonly TextBox status;
        private readonly Button useSelectionButton;
        private readonly Button pickElementsButton;
        private readonly Button selectAreaButton;
        private readonly Button previewButton;
        private readonly Button applyButton;
        private readonly Button closeButton;
        private readonly ToolTip toolTips = new ToolTip();
        /// <summary>
        /// Options from the latest successful selection, copied into a new list each time. A
        /// cancelled or failed selection leaves the previous list in place.
        /// </summary>
        private List<ParameterOption> parameters = new List<ParameterOption>();
        /// <summary>
        /// The chosen parameter is tracked by key rather than by object, so a choice survives a
        /// reselection whenever the new context offers an option with the same key.
        /// </summary>
        private string parameterKey;
        /// <summary>
        /// previewKey, previewFormula and previewRevision record the inputs that produced the rows
        /// in the grid. HasCurrentPreview compares them with the live inputs.
        /// </summary>
        private string previewKey;
        private string previewFormula;
        /// <summary>
        /// Incremented on each successful selection. previewRevision starts at -1 and is reset to
        /// -1, a value this counter never reaches, so "no preview" never compares equal to a real
        /// revision.
        /// </summary>
        private int selectionRevision;
        /// <summary>
        /// Set while FilterParameters rebuilds the combo items, so CommitParameterChoice ignores
        /// any selection events raised during the rebuild.
        /// </summary>
        private bool filtering;
        private bool busy;
        /// <summary>
        /// Makes the automatic selection in OnShown run only once, even if the form is shown again
        /// after SelectElements hides and reshows it.
        /// </summary>
        private bool initialSelectionRequested;
        /// <summary>
        /// Re-entrancy guard for LayoutShell, since calling SetBounds on child controls can raise
        /// OnLayout again.
        /// </summary>
        private bool layingOutShell;
        private int previewRevision = -1;

        public ParameterModifierForm(ModifierSettings settings,
                                     Func<string, ModifierContext> select,
                                     Func<string, string, List<ModifierRow>> preview,
                                     Func<string, string, string> apply)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            if (select == null) throw new ArgumentNullException("select");
            if (preview == null) throw new ArgumentNullException("preview");
            if (apply == null) throw new ArgumentNullException("apply");

            this.settings = settings;
            this.select = select;
            this.preview = preview;
            this.apply = apply;
            // May be null or stale. CurrentParameter then returns null until an option with this
            // key arrives from a selection.
            this.parameterKey = settings.ParameterKey;

            SuspendLayout();
            ClientSize = new Size(888, 560);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ZalnetraUi.ConfigureToolForm(this, ToolName + " | v" + ToolVersion);
            AutoScaleDimensions = new SizeF(96F, 96F);

            // The starting bounds use the 560-pixel client height. They are replaced once the
            // footer exists, and again by LayoutShell.
            content = new TableLayoutPanel
            {
                Name = "modifierContent",
                Left = OuterMargin,
                Top = OuterMargin,
                Width = ClientSize.Width - OuterMargin * 2,
                Height = 560 - OuterMargin * 2,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
                ColumnCount = 1,
                RowCount = 17,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Seventeen row heights: 24 for label rows, Gap for spacers, ControlHeight for input
            // rows, 48 for the status box, and 0 for the one Percent row that holds the grid. The
            // fixed rows add up to 312 pixels, so with a content height of 500 the grid at row 12
            // gets 188.
            foreach (int height in new int[] {
                24, Gap, ControlHeight, Gap,
                24, Gap, ControlHeight, Gap,
                24, Gap, ControlHeight, Gap,
                0, Gap,
                48, Gap, ControlHeight
            })
            {
                // Only a height of 0 becomes a 100% row. That row takes whatever space the
                // absolute rows leave.
                content.RowStyles.Add(new RowStyle(height == 0 ? SizeType.Percent : SizeType.Absolute,
                                                  height == 0 ? 100f : height));
            }

            selectionSummary = MakeLabel("selectionSummary", "No elements selected");
            content.Controls.Add(selectionSummary, 0, 0);
            useSelectionButton = MakeButton("useSelectionButton", "Use selection");
            pickElementsButton = MakeButton("pickElementsButton", "Pick elements");
            selectAreaButton = MakeButton("selectAreaButton", "Select area");
            // Selection buttons are left-aligned, with the filler column on the right.
            content.Controls.Add(MakeButtonRow("selectionActions", false,
                                               useSelectionButton, pickElementsButton, selectAreaButton), 0, 2);

            Label searchLabel = MakeLabel("searchLabel", "Search parameters");
            Label parameterLabel = MakeLabel("parameterLabel", "Parameter");
            // The label row and the input row share one column layout, a 224-pixel search column,
            // a gap and a filling combo column, so each label sits above its control.
            TableLayoutPanel labels = MakeParameterColumns("parameterLabels");
            labels.Controls.Add(searchLabel, 0, 0);
            labels.Controls.Add(parameterLabel, 2, 0);
            content.Controls.Add(labels, 0, 4);

            parameterSearch = new TextBox
            {
                Name = "parameterSearch",
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                AccessibleName = "Search parameters",
            };
            // DropDownList prevents typing, and OwnerDrawFixed hands the painting to
            // DrawParameterItem, which shows each ParameterOption through its ToString.
            parameterCombo = new ComboBox
            {
                Name = "parameterCombo",
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                DropDownStyle = ComboBoxStyle.DropDownList,
                DrawMode = DrawMode.OwnerDrawFixed,
                IntegralHeight = false,
                DropDownHeight = 240,
                MaxDropDownItems = 12,
                AccessibleName = "Parameter",
            };
            TableLayoutPanel inputLabels = MakeParameterColumns("parameterInputs");
            inputLabels.Controls.Add(parameterSearch, 0, 0);
            inputLabels.Controls.Add(parameterCombo, 2, 0);
            content.Controls.Add(inputLabels, 0, 6);

            content.Controls.Add(MakeLabel("formulaLabel", "Formula"), 0, 8);
            formula = new TextBox
            {
                Name = "formula",
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                AccessibleName = "Formula",
                Text = settings.Formula ?? "+100",
            };
            // Filled by UpdateParameterDetails with the unit label and the applicable count of the
            // current parameter.
            units = MakeLabel("unitsLabel", string.Empty);
            units.AccessibleName = "Parameter units and applicability";
            TableLayoutPanel formulaRow = new TableLayoutPanel
            {
                Name = "formulaInputs",
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                ColumnCount = 3,
                RowCount = 1,
            };
            formulaRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            formulaRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Gap));
            // Fixed 176-pixel column for the units label. The formula box takes the rest of the
            // row.
            formulaRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 176));
            formulaRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            formulaRow.Controls.Add(formula, 0, 0);
            formulaRow.Controls.Add(units, 2, 0);
            content.Controls.Add(formulaRow, 0, 10);

            previewGrid = new DataGridView
            {
                Name = "previewGrid",
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = false,
                AllowUserToResizeRows = false,
                AutoGenerateColumns = false,
                RowHeadersVisible = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ScrollBars = ScrollBars.Both,
                BorderStyle = BorderStyle.FixedSingle,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = ControlHeight,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                AccessibleName = "Parameter modification preview",
            };
            // Under Fill mode, the weights 36/20/20/24 split the grid width by percentage, and the
            // minimum widths keep each column readable when the form is narrow.
            AddColumn("element", "Element", 36f, 176);
            AddColumn("before", "Before", 20f, 112);
            AddColumn("after", "After", 20f, 112);
            AddColumn("rowStatus", "Status", 24f, 144);
            previewGrid.RowTemplate.Height = ControlHeight;
            content.Controls.Add(previewGrid, 0, 12);

            status = new TextBox
            {
                Name = "modifierStatus",
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                ReadOnly = true,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                TabStop = false,
                AccessibleName = "Status",
            };
            content.Controls.Add(status, 0, 14);

            previewButton = MakeButton("previewButton", "Preview");
            applyButton = MakeButton("applyButton", "Apply");
            closeButton = MakeButton("closeButton", "Close");
            content.Controls.Add(MakeButtonRow("modifierActions", true,
                                               previewButton, applyButton, closeButton), 0, 16);
            Controls.Add(content);
            // Fonts are applied before ItemHeight is set, so owner-drawn items fit the final font.
            // The FontChanged handler keeps the height at font height plus 2 after later changes.
            ZalnetraUi.ApplyFonts(this);
            parameterCombo.ItemHeight = parameterCombo.Font.Height + 2;
            parameterCombo.FontChanged += delegate {
                parameterCombo.ItemHeight = parameterCombo.Font.Height + 2;
            };
            parameterCombo.DrawItem += DrawParameterItem;
            ZalnetraUi.AddVersionFooter(this, new ToolReleaseInfo(ToolName, ToolVersion, new[] {
                new ToolRelease(ToolVersion, new DateTime(2026, 10, 11), new[] {
                    "Open without preselection; start filtered picking explicitly from the tool."
                }),
                new ToolRelease("0.1.0", new DateTime(2026, 9, 25), new[] {
                    "Initial custom-tool release for writable numeric instance parameters."
                }),
            }));
            // Finds the footer by the name the footer helper gives it, then sizes the content so
            // it ends one OuterMargin above the footer.
            Control footer = Controls["versionFooter"];
            content.Height = footer.Top - OuterMargin - content.Top;
            ZalnetraUi.EnableResponsiveForm(this, new Size(768, 544));
            ApplyGridTheme();
            ResumeLayout(true);

            // The three selection buttons pass explicitChoice true, so their mode is saved into
            // settings. The automatic selection in OnShown does not save its mode.
            useSelectionButton.Click += delegate { SelectElements("current", true); };
            pickElementsButton.Click += delegate { SelectElements("pick", true); };
            selectAreaButton.Click += delegate { SelectElements("area", true); };
            parameterSearch.TextChanged += delegate { FilterParameters(); };
            parameterCombo.SelectionChangeCommitted += delegate { CommitParameterChoice(); };
            // Every formula edit is saved at once, clears any preview and blanks the status, so
            // Apply is disabled again until a new preview is made.
            formula.TextChanged += delegate {
                settings.Formula = formula.Text;
                InvalidatePreview();
                SetStatus(string.Empty, false);
            };
            previewButton.Click += delegate { PreviewChanges(); };
            applyButton.Click += delegate { ApplyChanges(); };
            // Ignored while busy. OnFormClosing also cancels user closes during that time.
            closeButton.Click += delegate { if (!busy) Close(); };
            // Escape closes the form and Enter runs Preview. Enter never applies changes.
            CancelButton = closeButton;
            AcceptButton = previewButton;
            // No parameters are loaded yet, so this leaves Preview, Apply and the parameter
            // controls disabled.
            UpdateActions();
        }

        /// <summary>
        /// Runs the first selection only after the form is visible, in "initial" mode, without
        /// saving that mode into settings.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (initialSelectionRequested) return;
            initialSelectionRequested = true;
            SelectElements("initial", false);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only user-initiated closes are blocked while a delegate call runs. Closes for other
            // reasons go ahead.
            if (busy && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Resize and layout both call LayoutShell, so the header, content and footer stay placed
        /// whichever event comes first.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutShell();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            LayoutShell();
        }

        /// <summary>
        /// Pins the footer to the bottom at full width and fits the content between the header and
        /// the footer, with the content's left offset as the margin on every side. For example,
        /// with a client size of 888×560, left 28, header bottom 60 and footer height 30: top is
        /// 88, footerTop is 530, and the content is 832 wide and 414 high.
        /// </summary>
        private void LayoutShell()
        {
            // content is null when the base Form raises layout during construction, before this
            // constructor has assigned it.
            if (content == null || layingOutShell) return;
            Control header = Controls["__zentanorHeader"];
            Control footer = Controls["versionFooter"];
            // Waits until both named controls exist. The header is found only by its control name.
            if (header == null || footer == null) return;
            layingOutShell = true;
            try
            {
                int left = content.Left;
                int top = header.Bottom + left;
                // Math.Max keeps the bounds non-negative when the window is very small.
                int footerTop = Math.Max(0, ClientSize.Height - footer.Height);
                footer.SetBounds(0, footerTop, ClientSize.Width, footer.Height);
                content.SetBounds(left, top,
                                  Math.Max(0, ClientSize.Width - left * 2),
                                  Math.Max(0, footerTop - left - top));
            }
            finally
            {
                layingOutShell = false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The ToolTip is a component, not a child control, so it is disposed here explicitly.
            if (disposing) toolTips.Dispose();
            base.Dispose(disposing);
        }

        private static Label MakeLabel(string name, string text)
        {
            return new Label
            {
                Name = name,
                Text = text,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
            };
        }

        private static Button MakeButton(string name, string text)
        {
            return new Button
            {
                Name = name,
                Text = text,
                Width = ButtonWidth,
                Height = ControlHeight,
                Margin = Padding.Empty,
                Dock = DockStyle.Fill,
                UseCompatibleTextRendering = false,
            };
        }

        /// <summary>
        /// Builds six columns: three ButtonWidth columns separated by two Gap columns, plus a 100%
        /// filler placed first for right alignment or last for left alignment. offset skips the
        /// filler when it comes first, so the buttons land in columns 1/3/5 or 0/2/4.
        /// </summary>
        private static TableLayoutPanel MakeButtonRow(string name,
                                                      bool alignRight,
                                                      Button first,
                                                      Button second,
                                                      Button third)
        {
            TableLayoutPanel row = new TableLayoutPanel
            {
                Name = name,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                ColumnCount = 6,
                RowCount = 1,
            };
            if (alignRight)
            {
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            }
            for (int index = 0; index < 5; index++)
            {
                // Loop indices 0, 2 and 4 give the button columns, and 1 and 3 give the gaps.
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, index % 2 == 0 ? ButtonWidth : Gap));
            }
            if (!alignRight)
            {
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            }
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            int offset = alignRight ? 1 : 0;
            row.Controls.Add(first, offset, 0);
            row.Controls.Add(second, offset + 2, 0);
            row.Controls.Add(third, offset + 4, 0);
            return row;
        }

        private static TableLayoutPanel MakeParameterColumns(string name)
        {
            TableLayoutPanel row = new TableLayoutPanel
            {
                Name = name,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                ColumnCount = 3,
                RowCount = 1,
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 224f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Gap));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            return row;
        }

        /// <summary>
        /// Adds a read-only, unsortable text column. Its FillWeight sets its share of the width,
        /// and the column never shrinks below minimumWidth.
        /// </summary>
        private void AddColumn(string name, string heading, float weight, int minimumWidth)
        {
            DataGridViewColumnCollection columns = previewGrid.Columns;
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
            column.Name = name;
            column.HeaderText = heading;
            column.FillWeight = weight;
            column.MinimumWidth = minimumWidth;
            column.ReadOnly = true;
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
            columns.Add(column);
        }

        private void ApplyGridTheme()
        {
            previewGrid.BackgroundColor = ZalnetraUi.InputBackground;
            previewGrid.GridColor = ZalnetraUi.Border;
            previewGrid.DefaultCellStyle.BackColor = ZalnetraUi.InputBackground;
            previewGrid.DefaultCellStyle.ForeColor = ZalnetraUi.TextPrimary;
            previewGrid.DefaultCellStyle.SelectionBackColor = ZalnetraUi.RaisedBackground;
            previewGrid.DefaultCellStyle.SelectionForeColor = ZalnetraUi.TextPrimary;
            previewGrid.ColumnHeadersDefaultCellStyle.BackColor = ZalnetraUi.PanelBackground;
            previewGrid.ColumnHeadersDefaultCellStyle.ForeColor = ZalnetraUi.TextPrimary;
            previewGrid.ColumnHeadersDefaultCellStyle.SelectionBackColor = ZalnetraUi.PanelBackground;
            previewGrid.ColumnHeadersDefaultCellStyle.SelectionForeColor = ZalnetraUi.TextPrimary;
        }

        /// <summary>
        /// Linear search for the option whose key matches parameterKey ordinally. It returns null
        /// when the key is null or empty or has no match, and the first match wins if keys repeat.
        /// </summary>
        private ParameterOption CurrentParameter()
        {
            foreach (ParameterOption option in parameters)
            {
                if (option != null && !string.IsNullOrEmpty(option.Key)
                    && string.Equals(option.Key, parameterKey, StringComparison.Ordinal))
                {
                    return option;
                }
            }
            return null;
        }

        private void DrawParameterItem(object sender, DrawItemEventArgs e)
        {
            Rectangle bounds = e.Bounds;
            if (bounds.Width <= 0 || e.Bounds.Height <= 0) return;
            // The highlight applies only to selected items in the open list. The closed edit area
            // keeps the input background.
            Color background = (e.State & DrawItemState.Selected) != 0
                               && (e.State & DrawItemState.ComboBoxEdit) == 0
                               ? ZalnetraUi.RaisedBackground
                               : ZalnetraUi.InputBackground;
            using (SolidBrush brush = new SolidBrush(background))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }
            // Index -1, used for the edit area when nothing is selected, draws empty text.
            string text = e.Index >= 0 && e.Index < parameterCombo.Items.Count
                          ? parameterCombo.Items[e.Index].ToString()
                          : string.Empty;
            TextRenderer.DrawText(e.Graphics,
                                  text,
                                  e.Font,
                                  e.Bounds,
                                  ZalnetraUi.TextPrimary,
                                  TextFormatFlags.Left | TextFormatFlags.VerticalCenter |
                                  TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Rebuilds the combo from parameters, keeping the options whose ToString contains the
        /// trimmed filter, ignoring case under the current culture. The current option is always
        /// kept, so filtering never drops the selection. For example, with "Height" as the current
        /// option and the filter "len", both "Height" and "Length" stay in the list.
        /// </summary>
        private void FilterParameters()
        {
            ParameterOption current = CurrentParameter();
            string filter = parameterSearch.Text.Trim();
            filtering = true;
            parameterCombo.BeginUpdate();
            try
            {
                parameterCombo.Items.Clear();
                foreach (ParameterOption option in parameters)
                {
                    if (option == null || string.IsNullOrEmpty(option.Key)) continue;
                    // An empty filter after trimming keeps every option that has a key.
                    if (!ReferenceEquals(option, current) && filter.Length > 0)
                    {
                        string text = option.ToString() ?? string.Empty;
                        if (text.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) < 0)
                        {
                            continue;
                        }
                    }
                    parameterCombo.Items.Add(option);
                }
                // Reselects the current option. A null here leaves the combo with no selection.
                parameterCombo.SelectedItem = current;
            }
            finally
            {
                parameterCombo.EndUpdate();
                filtering = false;
            }
            UpdateParameterDetails();
            UpdateActions();
        }

        /// <summary>
        /// Handles a choice the user commits from the combo. The preview and status are cleared
        /// only when the key actually changes, while settings and details are updated every time.
        /// </summary>
        private void CommitParameterChoice()
        {
            if (filtering || busy) return;
            ParameterOption option = parameterCombo.SelectedItem as ParameterOption;
            if (option == null) return;
            bool changed = !string.Equals(parameterKey, option.Key, StringComparison.Ordinal);
            parameterKey = option.Key;
            settings.ParameterKey = parameterKey;
            if (changed)
            {
                InvalidatePreview();
                SetStatus(string.Empty, false);
            }
            UpdateParameterDetails();
            UpdateActions();
        }

        private void UpdateParameterDetails()
        {
            ParameterOption option = CurrentParameter();
            if (option == null)
            {
                units.Text = string.Empty;
                toolTips.SetToolTip(parameterCombo, string.Empty);
                toolTips.SetToolTip(units, string.Empty);
                return;
            }
            // For example, 3 of 5 applicable elements with unit "mm" gives "mm | 3/5 applicable",
            // and an empty unit gives "3/5 applicable".
            string applicability = option.ApplicableCount + "/" + option.TotalCount + " applicable";
            units.Text = (string.IsNullOrWhiteSpace(option.UnitLabel)
                         ? string.Empty
                         : option.UnitLabel + " | ") + applicability;
            toolTips.SetToolTip(units, units.Text);
            toolTips.SetToolTip(parameterCombo, option.ToString() + " | " + applicability);
        }

        /// <summary>
        /// Calls select(mode) with busy set and loads the returned options. "pick" and "area" hide
        /// a visible form during the interaction and show it again afterwards, restoring focus to
        /// the control that was active before.
        /// </summary>
        private void SelectElements(string mode, bool explicitChoice)
        {
            if (busy) return;
            // The preview is cleared before the call, so even a cancelled selection requires a new
            // preview.
            InvalidatePreview();
            bool hideForm = Visible && (mode == "pick" || mode == "area");
            Control focusedControl = ActiveControl;
            busy = true;
            UpdateActions();
            try
            {
                if (hideForm) Hide();
                ModifierContext context = select(mode);
                // A null context counts as a cancel. The previous options, summary and revision
                // stay as they were.
                if (context == null)
                {
                    SetStatus("Selection cancelled.", false);
                    return;
                }
                parameters = context.Parameters == null ? new List<ParameterOption>() : new List<ParameterOption>(context.Parameters);
                selectionSummary.Text = context.SelectionSummary ?? "No elements selected";
                toolTips.SetToolTip(selectionSummary, selectionSummary.Text);
                // Bumping the revision makes any preview taken for the previous selection stale.
                selectionRevision++;
                if (explicitChoice) settings.SelectionMode = mode;
                // Refilters the new options with the current search text. This also refreshes the
                // details and the button states.
                FilterParameters();
                SetStatus(parameters.Count == 0 ? "No writable numeric instance parameters available." : string.Empty, false);
            }
            catch (Exception exception)
            {
                // Cancellation is recognised either as the standard exception type or by the full
                // name of a host API cancellation type, and it is reported without the error
                // colour.
                bool canceled = exception is OperationCanceledException
                                || exception.GetType().FullName == "Autodesk.Revit.Exceptions.OperationCanceledException";
                SetStatus(canceled ? "Selection cancelled." : "Selection failed: " + exception.Message, !canceled);
            }
            finally
            {
                busy = false;
                // Skips the UI updates if the form was disposed during the delegate call.
                if (!IsDisposed && !Disposing)
                {
                    UpdateActions();
                    if (hideForm)
                    {
                        Show();
                        Activate();
                        if (focusedControl != null && focusedControl.CanFocus) focusedControl.Focus();
                    }
                }
            }
        }

        /// <summary>
        /// Checks that an applicable parameter is chosen and that the formula is not blank. On
        /// failure it reports the problem and moves focus to the control at fault.
        /// </summary>
        private bool ValidateInputs()
        {
            ParameterOption option = CurrentParameter();
            if (option == null || option.ApplicableCount <= 0)
            {
                SetStatus("Choose an applicable writable numeric instance parameter.", true);
                parameterCombo.Focus();
                return false;
            }
            if (string.IsNullOrWhiteSpace(formula.Text))
            {
                SetStatus("Formula is required.", true);
                formula.Focus();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs preview(key, formula) on a snapshot of the inputs and fills the grid. The snapshot
        /// is recorded only if all rows load and the selection revision, key and formula still
        /// match it after the call. Otherwise nothing is shown or an error is reported.
        /// </summary>
        private void PreviewChanges()
        {
            if (busy) return;
            InvalidatePreview();
            if (!ValidateInputs()) return;
            string selectedParameter = parameterKey;
            string text = formula.Text;
            int revision = selectionRevision;
            busy = true;
            UpdateActions();
            try
            {
                List<ModifierRow> rows = preview(selectedParameter, text);
                // An empty or null result is not an error. The grid stays empty, so Apply stays
                // disabled.
                if (rows == null || rows.Count == 0)
                {
                    SetStatus("No preview rows returned.", false);
                    return;
                }
                if (revision != selectionRevision
                    || selectedParameter != parameterKey
                    || text != formula.Text)
                {
                    SetStatus("Inputs changed. Preview again before applying.", true);
                    return;
                }
                foreach (ModifierRow row in rows)
                {
                    // A null row throws, and the catch clears any rows already added.
                    if (row == null) throw new InvalidOperationException("A preview row is missing.");
                    // Label format, for example name "Wall A" with id "123" gives "Wall A [123]".
                    // Without a name, only the id is shown.
                    string label = string.IsNullOrEmpty(row.ElementName)
                                   ? row.ElementId
                                   : row.ElementName + (string.IsNullOrEmpty(row.ElementId) ? string.Empty : " [" + row.ElementId + "]");
                    previewGrid.Rows.Add(new object[] { label, row.Before, row.After, row.Status });
                }
                previewGrid.ClearSelection();
                // Records the inputs that produced these rows. This is what makes
                // HasCurrentPreview true.
                previewKey = selectedParameter;
                previewFormula = text;
                previewRevision = revision;
                SetStatus("Preview ready.", false);
            }
            catch (Exception exception)
            {
                InvalidatePreview();
                SetStatus("Preview failed: " + exception.Message, true);
            }
            finally
            {
                busy = false;
                UpdateActions();
            }
        }

        /// <summary>
        /// True only when rows exist and the recorded revision, key and formula all equal the
        /// current ones, compared ordinally.
        /// </summary>
        private bool HasCurrentPreview()
        {
            return previewGrid.Rows.Count > 0
                   && previewRevision == selectionRevision
                   && string.Equals(previewKey, parameterKey, StringComparison.Ordinal)
                   && string.Equals(previewFormula, formula.Text, StringComparison.Ordinal);
        }

        /// <summary>
        /// Requires a preview that matches the current inputs, then calls apply with the same key
        /// and formula. The result text goes both to the status box and to a report dialog.
        /// </summary>
        private void ApplyChanges()
        {
            if (busy) return;
            if (!ValidateInputs()) return;
            if (!HasCurrentPreview())
            {
                SetStatus("Preview the current inputs before applying.", true);
                return;
            }
            string selectedParameter = parameterKey;
            string text = formula.Text;
            // Clears the preview before applying, so applying again needs a new preview of the
            // updated values.
            InvalidatePreview();
            busy = true;
            UpdateActions();
            try
            {
                string result = apply(selectedParameter, text);
                // A blank result is replaced with a fixed message, so the report is never empty.
                string details = string.IsNullOrWhiteSpace(result) ? "No result details returned." : result;
                SetStatus(details, false);
                ZalnetraUi.ShowReport(this, ToolName + " | v" + ToolVersion,
                                       ToolName + " v" + ToolVersion, details);
            }
            catch (Exception exception)
            {
                SetStatus("Apply failed: " + exception.Message, true);
            }
            finally
            {
                busy = false;
                UpdateActions();
            }
        }

        /// <summary>
        /// Resets the preview snapshot to values that never match, empties the grid and refreshes
        /// the buttons.
        /// </summary>
        private void InvalidatePreview()
        {
            previewKey = null;
            previewFormula = null;
            previewRevision = -1;
            previewGrid.Rows.Clear();
            UpdateActions();
        }

        private void SetStatus(string text, bool error)
        {
            status.Text = text ?? string.Empty;
            // Error messages use the danger colour, and other messages use the secondary text
            // colour.
            status.ForeColor = error ? ZalnetraUi.Danger : ZalnetraUi.TextSecondary;
        }

        /// <summary>
        /// Sets every control's Enabled state from busy, the option list, the current parameter and
        /// the formula. Preview needs an applicable parameter and a non-blank formula, and Apply
        /// also needs a current preview.
        /// </summary>
        private void UpdateActions()
        {
            ParameterOption option = CurrentParameter();
            bool ready = !busy && option != null && option.ApplicableCount > 0 && !string.IsNullOrWhiteSpace(formula.Text);
            useSelectionButton.Enabled = !busy;
            pickElementsButton.Enabled = !busy;
            selectAreaButton.Enabled = !busy;
            // The search box and the combo stay disabled until a selection has returned at least
            // one option.
            parameterSearch.Enabled = !busy && parameters.Count > 0;
            parameterCombo.Enabled = !busy && parameters.Count > 0;
            formula.Enabled = !busy;
            previewButton.Enabled = ready;
            applyButton.Enabled = ready && HasCurrentPreview();
            closeButton.Enabled = !busy;
        }
    }
}
