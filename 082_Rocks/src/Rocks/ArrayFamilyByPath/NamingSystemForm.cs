/*
 * Builds a dialog for composing a sheet filename template from project fields and fixed text,
 * editing a NamingSystemDefinition parsed from the current template. The tree lists catalog
 * options grouped by source. Add, move and remove change definition.Components directly, and
 * RefreshComponentList then rebuilds the list box from it, so the list box only mirrors the
 * definition. Each component holds the separator that follows it: AddComponent gives the new last
 * item an empty one, and MoveSelected and RemoveSelected carry that blank over to whichever item
 * ends up last. Edits to components, separators, prefix or suffix end in RefreshPreview, which
 * serializes the definition and, when a sheet is available, renders it against that sheet. Apply
 * stores the template in NamingTemplate and closes with OK; any other close ends as Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class NamingSystemForm : Form
    {
        /// <summary>
        /// Passed to RevitNamingContext together with previewSheet and documentCache whenever the
        /// preview is rendered.
        /// </summary>
        private readonly Document document;
        private readonly SmartExporterDocumentCache documentCache;
        /// <summary>
        /// Resolved once in the constructor, so every preview for the life of the form uses this
        /// same sheet; null means the preview falls back to the raw template text.
        /// </summary>
        private readonly ViewSheet previewSheet;
        /// <summary>
        /// The working model every command edits; ToTemplate turns it back into the template string
        /// for the preview and for Apply.
        /// </summary>
        private readonly NamingSystemDefinition definition;
        private readonly TreeView availableTree;
        private readonly ListBox componentList;
        private readonly TextBox prefixTextBox;
        private readonly TextBox suffixTextBox;
        private readonly TextBox defaultSeparatorTextBox;
        private readonly TextBox selectedSeparatorTextBox;
        private readonly TextBox customTextBox;
        private readonly TextBox previewTextBox;
        private readonly Label validationLabel;

        public NamingSystemForm(
            Document document,
            IList<ElementId> selectedSheetIds,
            NamingTokenCatalog catalog,
            SmartExporterDocumentCache documentCache,
            string currentTemplate)
        {
            this.document = document;
            this.documentCache = documentCache;
            // First selected element that is a ViewSheet, else the cache's representative sheet,
            // else null.
            previewSheet = ResolvePreviewSheet(document, selectedSheetIds, documentCache);
            // Parsing the incoming template seeds Components, Prefix and Suffix, so an existing
            // naming system opens ready for editing.
            definition = NamingSystemDefinition.Parse(currentTemplate);

            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(980, 690);
            MinimumSize = new Size(820, 600);
            MaximizeBox = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "Set Naming System");
            // Internal content uses Dock = Fill, while dialog buttons use Dock = Bottom.
            // Host them in one Fill frame so the hidden scroll surface does not cover the actions.
            // Do not join that frame until AutoScrollMinSize is configured.

            TableLayoutPanel formRoot = new TableLayoutPanel();
            formRoot.Dock = DockStyle.Fill;
            formRoot.AutoScroll = true;
            formRoot.AutoScrollMinSize = new Size(760, 520);
            formRoot.Padding = new Padding(24, 18, 24, 16);
            formRoot.ColumnCount = 1;
            formRoot.RowCount = 5;
            formRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            formRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            formRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            formRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            formRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            formRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 78f));
            Controls.Add(formRoot);

            Label title = new Label();
            title.Text = "Set Naming System";
            title.Dock = DockStyle.Fill;
            title.TextAlign = ContentAlignment.MiddleLeft;
            formRoot.Controls.Add(title, 0, 0);

            TableLayoutPanel framing = new TableLayoutPanel();
            framing.Dock = DockStyle.Fill;
            framing.ColumnCount = 4;
            framing.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58f));
            framing.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            framing.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58f));
            framing.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            formRoot.Controls.Add(framing, 0, 1);

            framing.Controls.Add(CreateDockLabel("Prefix"), 0, 0);
            prefixTextBox = new TextBox();
            prefixTextBox.Dock = DockStyle.Fill;
            // Prefix and suffix TextChanged handlers are only attached near the end of the
            // constructor, so setting the initial text here does not call RefreshPreview before
            // previewTextBox and validationLabel exist.
            prefixTextBox.Text = definition.Prefix ?? string.Empty;
            framing.Controls.Add(prefixTextBox, 1, 0);

            framing.Controls.Add(CreateDockLabel("Suffix"), 2, 0);
            suffixTextBox = new TextBox();
            suffixTextBox.Dock = DockStyle.Fill;
            suffixTextBox.Text = definition.Suffix ?? string.Empty;
            framing.Controls.Add(suffixTextBox, 3, 0);

            TableLayoutPanel builderRow = new TableLayoutPanel();
            builderRow.Dock = DockStyle.Fill;
            builderRow.ColumnCount = 3;
            builderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46f));
            builderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132f));
            builderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54f));
            formRoot.Controls.Add(builderRow, 0, 2);

            GroupBox availableGroup = new GroupBox();
            availableGroup.Text = catalog != null && catalog.UsesRepresentativeSheetBecauseNoneSelected
                ? "Available project fields · representative sheet"
                : "Available project fields · selected sheets";
            availableGroup.Dock = DockStyle.Fill;
            builderRow.Controls.Add(availableGroup, 0, 0);

            TableLayoutPanel availableLayout = new TableLayoutPanel();
            availableLayout.Dock = DockStyle.Fill;
            availableLayout.RowCount = 2;
            availableLayout.ColumnCount = 2;
            availableLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            availableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            availableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            availableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82f));
            availableGroup.Controls.Add(availableLayout);

            availableTree = new TreeView();
            availableTree.BackColor = ZalnetraUi.InputBackground;
            availableTree.ForeColor = ZalnetraUi.TextPrimary;
            availableTree.LineColor = ZalnetraUi.BorderStrong;
            availableTree.Dock = DockStyle.Fill;
            availableTree.HideSelection = false;
            // Colours are reapplied once the native tree handle exists, and again on Shown and at
            // the end of the constructor, so the tree, its nodes and the list keep the theme
            // colours set here.
            availableTree.HandleCreated += delegate(object sender, EventArgs e) { ApplyNamingSurfaceTheme(); };
            // Double-clicking a field adds it just like the Add button; double-clicking a group
            // heading or the empty placeholder adds nothing because those nodes carry no option in
            // Tag.
            availableTree.DoubleClick += delegate(object sender, EventArgs e) { AddSelectedField(); };
            availableLayout.Controls.Add(availableTree, 0, 0);
            availableLayout.SetColumnSpan(availableTree, 2);

            customTextBox = new TextBox();
            customTextBox.Dock = DockStyle.Fill;
            customTextBox.Text = string.Empty;
            availableLayout.Controls.Add(customTextBox, 0, 1);

            Button addTextButton = CreateButton("Add text");
            addTextButton.Click += delegate(object sender, EventArgs e) { AddFixedText(); };
            availableLayout.Controls.Add(addTextButton, 1, 1);

            TableLayoutPanel commandPanel = new TableLayoutPanel();
            commandPanel.Name = "namingCommands";
            commandPanel.Dock = DockStyle.Fill;
            commandPanel.ColumnCount = 1;
            commandPanel.RowCount = 5;
            commandPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            commandPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            commandPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            commandPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            commandPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            commandPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            commandPanel.Padding = new Padding(8, 36, 8, 0);
            // Keep commands between the available fields and builder in the
            // components row.
            builderRow.Controls.Add(commandPanel, 1, 0);

            Button addParameterButton = CreateCommandButton("Add  >");
            addParameterButton.Name = "namingAddParameter";
            addParameterButton.Click += delegate(object sender, EventArgs e) { AddSelectedField(); };
            commandPanel.Controls.Add(addParameterButton, 0, 0);

            Button moveUpButton = CreateCommandButton("Move up");
            moveUpButton.Name = "namingMoveUp";
            moveUpButton.Click += delegate(object sender, EventArgs e) { MoveSelected(-1); };
            commandPanel.Controls.Add(moveUpButton, 0, 1);

            Button moveDownButton = CreateCommandButton("Move down");
            moveDownButton.Name = "namingMoveDown";
            moveDownButton.Click += delegate(object sender, EventArgs e) { MoveSelected(1); };
            commandPanel.Controls.Add(moveDownButton, 0, 2);

            Button removeParameterButton = CreateCommandButton("<  Remove");
            removeParameterButton.Name = "namingRemoveParameter";
            removeParameterButton.Click += delegate(object sender, EventArgs e) { RemoveSelected(); };
            commandPanel.Controls.Add(removeParameterButton, 0, 3);

            GroupBox builderGroup = new GroupBox();
            builderGroup.Text = "Filename order";
            builderGroup.Dock = DockStyle.Fill;
            builderRow.Controls.Add(builderGroup, 2, 0);

            componentList = new ListBox();
            componentList.Dock = DockStyle.Fill;
            // With IntegralHeight off the list box fills its docked area exactly instead of
            // shrinking to a whole number of rows.
            componentList.IntegralHeight = false;
            // Selecting an item loads that item's trailing separator into the "After selected
            // item" box.
            componentList.SelectedIndexChanged += delegate(object sender, EventArgs e) { LoadSelectedSeparator(); };
            builderGroup.Controls.Add(componentList);

            TableLayoutPanel separatorRow = new TableLayoutPanel();
            separatorRow.Dock = DockStyle.Fill;
            separatorRow.ColumnCount = 4;
            separatorRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132f));
            separatorRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            separatorRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 154f));
            separatorRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            formRoot.Controls.Add(separatorRow, 0, 3);

            separatorRow.Controls.Add(CreateDockLabel("Default separator"), 0, 0);
            defaultSeparatorTextBox = CreateSeparatorTextBox();
            // Only used when a new component is appended: AddComponent copies it onto the previous
            // last item if that item has no separator yet, so changing it later does not alter
            // separators already assigned.
            defaultSeparatorTextBox.Text = "_";
            separatorRow.Controls.Add(defaultSeparatorTextBox, 1, 0);

            separatorRow.Controls.Add(CreateDockLabel("After selected item"), 2, 0);
            selectedSeparatorTextBox = CreateSeparatorTextBox();
            // Typing here writes straight into the selected component's SeparatorAfter through
            // SaveSelectedSeparator.
            selectedSeparatorTextBox.TextChanged += delegate(object sender, EventArgs e) { SaveSelectedSeparator(); };
            separatorRow.Controls.Add(selectedSeparatorTextBox, 3, 0);

            TableLayoutPanel previewPanel = new TableLayoutPanel();
            previewPanel.Dock = DockStyle.Fill;
            previewPanel.RowCount = 2;
            previewPanel.ColumnCount = 1;
            previewPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            previewPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            formRoot.Controls.Add(previewPanel, 0, 4);

            previewTextBox = new TextBox();
            previewTextBox.Dock = DockStyle.Fill;
            previewTextBox.ReadOnly = true;
            previewPanel.Controls.Add(previewTextBox, 0, 0);

            validationLabel = new Label();
            validationLabel.Dock = DockStyle.Fill;
            validationLabel.TextAlign = ContentAlignment.MiddleLeft;
            previewPanel.Controls.Add(validationLabel, 0, 1);

            TableLayoutPanel actionsPanel = new TableLayoutPanel();
            actionsPanel.Name = "namingActions";
            actionsPanel.ColumnCount = 3;
            actionsPanel.RowCount = 1;
            actionsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            actionsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            actionsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            actionsPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            actionsPanel.Padding = new Padding(24, 8, 24, 8);
            Controls.Add(actionsPanel);

            Button applyButton = CreateButton("Apply");
            applyButton.Name = "namingApply";
            applyButton.Dock = DockStyle.Fill;
            applyButton.Click += delegate(object sender, EventArgs e) { ApplyAndClose(); };
            actionsPanel.Controls.Add(applyButton, 2, 0);

            Button cancelButton = CreateButton("Cancel");
            cancelButton.Name = "namingCancel";
            cancelButton.Dock = DockStyle.Fill;
            // Cancel sets DialogResult itself, and the Click handler closes the form explicitly as
            // well.
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Click += delegate(object sender, EventArgs e) { Close(); };
            actionsPanel.Controls.Add(cancelButton, 1, 0);

            // Enter triggers Apply, which can refuse to close when the template is blank; Escape
            // triggers Cancel.
            AcceptButton = applyButton;
            CancelButton = cancelButton;
            // Any close that did not come from a successful Apply, including the title-bar close
            // button, is reported to the caller as Cancel.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (DialogResult != DialogResult.OK)
                {
                    DialogResult = DialogResult.Cancel;
                }
            };

            // The tree must be filled and the list built before the first preview;
            // RefreshComponentList(-1) leaves nothing selected and already refreshes the preview
            // once.
            PopulateTree(catalog);
            RefreshComponentList(-1);
            // Attached only now, after every control used by RefreshPreview has been created.
            prefixTextBox.TextChanged += delegate(object sender, EventArgs e) { RefreshPreview(); };
            suffixTextBox.TextChanged += delegate(object sender, EventArgs e) { RefreshPreview(); };

            // Join the header, scrollable builder, and fixed actions only after
            // every AutoScroll guard has been configured.
            TableLayoutPanel frame = new TableLayoutPanel();
            frame.Name = "namingFrame";
            frame.ColumnCount = 1;
            frame.RowCount = 2;
            frame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));
            frame.Margin = Padding.Empty;
            formRoot.Margin = Padding.Empty;
            actionsPanel.Margin = Padding.Empty;
            // Adding formRoot and actionsPanel to frame takes them out of the form's own Controls
            // collection, since a WinForms control has one parent.
            frame.Controls.Add(formRoot, 0, 0);
            frame.Controls.Add(actionsPanel, 0, 1);
            Controls.Add(frame);
            formRoot.Dock = DockStyle.Fill;
            actionsPanel.Dock = DockStyle.Fill;
            ZalnetraUi.ApplyFonts(this);
            frame.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // Places the frame under the form header: if a control named "__zentanorHeader" exists
            // the frame starts at its bottom edge, otherwise at 48 pixels. With the 980 by 690
            // client size and a header ending at 48, the bounds come out as x 1, y 48, width 978,
            // height 641; Math.Max keeps both sizes at least 1 when the form is very small.
            Action layoutFrame = () =>
            {
                Control header = Controls["__zentanorHeader"];
                int headerBottom = header == null ? 48 : header.Bottom;
                Rectangle frameBounds = new Rectangle(1, headerBottom, Math.Max(1, ClientSize.Width - 2),
                    Math.Max(1, ClientSize.Height - headerBottom - 1));
                // Bounds are assigned only when they differ, so the Layout handler does not re-set
                // identical bounds on every layout pass.
                if (frame.Bounds != frameBounds) frame.Bounds = frameBounds;
            };
            Layout += delegate(object layoutSender, LayoutEventArgs layoutEvent) { layoutFrame(); };
            // Called once directly because the Layout event may not fire before the form is first
            // shown.
            layoutFrame();
            ZalnetraUi.StyleToolTitle(title);
            ZalnetraUi.StyleNote(validationLabel);
            ZalnetraUi.EnableResponsiveForm(this, new Size(820, 600));
            Shown += delegate(object sender, EventArgs e) { ApplyNamingSurfaceTheme(); };
            ApplyNamingSurfaceTheme();
            RefreshPreview();
        }

        public string NamingTemplate { get; private set; }

        /// <summary>
        /// Pushes the theme background and text colours onto the tree, every tree node and the
        /// component list, then invalidates both so they repaint.
        /// </summary>
        private void ApplyNamingSurfaceTheme()
        {
            Color inputBackground = ZalnetraUi.InputBackground;
            Color textPrimary = ZalnetraUi.TextPrimary;

            availableTree.BackColor = inputBackground;
            availableTree.ForeColor = textPrimary;
            availableTree.LineColor = ZalnetraUi.BorderStrong;
            componentList.BackColor = inputBackground;
            componentList.ForeColor = textPrimary;
            foreach (TreeNode node in EnumerateNodes(availableTree.Nodes))
            {
                node.BackColor = inputBackground;
                // The placeholder node is recognised by the same text AddSourceNode gives it, so
                // it stays in the muted colour; renaming that text in one place only would drop
                // the muted styling.
                node.ForeColor = node.Text.StartsWith("No fields available", StringComparison.Ordinal)
                    ? ZalnetraUi.TextMuted
                    : textPrimary;
            }
            availableTree.Invalidate();
            componentList.Invalidate();
        }

        /// <summary>
        /// Walks the tree depth-first, yielding each node before its children, so every level of
        /// the tree is reached.
        /// </summary>
        private static IEnumerable<TreeNode> EnumerateNodes(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                yield return node;
                foreach (TreeNode descendant in EnumerateNodes(node.Nodes))
                    yield return descendant;
            }
        }

        /// <summary>
        /// Clears and rebuilds the tree with one root per token source in a fixed order, then
        /// expands all groups; BeginUpdate and EndUpdate in try/finally keep the tree from
        /// repainting per node even if building throws.
        /// </summary>
        private void PopulateTree(NamingTokenCatalog catalog)
        {
            availableTree.BeginUpdate();
            try
            {
                availableTree.Nodes.Clear();
                AddSourceNode(catalog, NamingTokenSource.CommonFields, "Common fields");
                AddSourceNode(catalog, NamingTokenSource.SheetParameters, "Sheet Parameters");
                AddSourceNode(catalog, NamingTokenSource.ProjectInformationParameters, "Project Information Parameters");
                AddSourceNode(catalog, NamingTokenSource.TitleBlockParameters, "Title Block Parameters");
                AddSourceNode(catalog, NamingTokenSource.FixedText, "Separators and fixed pieces");
                availableTree.ExpandAll();
            }
            finally
            {
                availableTree.EndUpdate();
            }
        }

        /// <summary>
        /// Adds one group node whose children carry their NamingTokenOption in Tag, which
        /// AddSelectedField reads back.
        /// </summary>
        private void AddSourceNode(NamingTokenCatalog catalog, NamingTokenSource source, string title)
        {
            TreeNode root = new TreeNode(title);
            foreach (NamingTokenOption option in catalog.GetOptions(source))
            {
                // A count suffix appears only when the field is missing on some sheets in scope:
                // AvailableCount 3 and ScopeCount 5 give "Sheet Name  (3/5)", while 5 of 5, or a
                // ScopeCount of 0, adds nothing.
                string scopeText = option.ScopeCount > 0 && option.AvailableCount < option.ScopeCount
                    ? "  (" + option.AvailableCount + "/" + option.ScopeCount + ")"
                    : string.Empty;
                TreeNode node = new TreeNode(option.DisplayName + scopeText);
                node.Tag = option;
                root.Nodes.Add(node);
            }
            // An empty source still gets a visible child so the group does not look collapsed; the
            // placeholder has no Tag and therefore cannot be added.
            if (root.Nodes.Count == 0)
            {
                TreeNode empty = new TreeNode("No fields available on the selected sheets");
                empty.ForeColor = ZalnetraUi.TextMuted;
                root.Nodes.Add(empty);
            }
            availableTree.Nodes.Add(root);
        }

        /// <summary>
        /// Adds the selected tree option using its display name for the list and its InsertText for
        /// the template; a heading, the placeholder or no selection leaves the definition
        /// unchanged.
        /// </summary>
        private void AddSelectedField()
        {
            NamingTokenOption option = availableTree.SelectedNode == null
                ? null
                : availableTree.SelectedNode.Tag as NamingTokenOption;
            if (option == null) return;
            AddComponent(option.DisplayName, option.InsertText);
        }

        /// <summary>
        /// Empty text is ignored; otherwise the exact text, spaces included, becomes a component
        /// and the input box is cleared for the next entry.
        /// </summary>
        private void AddFixedText()
        {
            string value = customTextBox.Text ?? string.Empty;
            if (value.Length == 0) return;
            AddComponent("Fixed text · " + value, value);
            customTextBox.Clear();
        }

        /// <summary>
        /// Appends a component and selects it. If the previous last item has no separator yet it
        /// receives the default one, so adding A and then B with default "_" gives A "_" and B "".
        /// An item whose separator the user already set keeps it.
        /// </summary>
        private void AddComponent(string displayName, string templateText)
        {
            if (definition.Components.Count > 0)
            {
                NamingSystemComponent previous = definition.Components[definition.Components.Count - 1];
                if (string.IsNullOrEmpty(previous.SeparatorAfter))
                    previous.SeparatorAfter = defaultSeparatorTextBox.Text ?? string.Empty;
            }
            definition.Components.Add(new NamingSystemComponent
            {
                DisplayName = displayName,
                TemplateText = templateText,
                SeparatorAfter = string.Empty
            });
            // Selecting the new item loads its empty separator into the "After selected item" box.
            RefreshComponentList(definition.Components.Count - 1);
        }

        /// <summary>
        /// Moves the selected component one place; direction is -1 for up and +1 for down.
        /// </summary>
        private void MoveSelected(int direction)
        {
            int index = componentList.SelectedIndex;
            int destination = index + direction;
            // No selection, or a move past either end, does nothing; moving the first item up or
            // the last item down is ignored.
            if (index < 0 || destination < 0 || destination >= definition.Components.Count) return;
            NamingSystemComponent item = definition.Components[index];
            // Remove and then insert at the destination. For neighbours one step apart this swaps
            // the two items, and each keeps its own SeparatorAfter unless the move involves the
            // last position, where the two separators are exchanged so the last item stays blank.
            NamingSystemComponent other = definition.Components[destination];
            // Example: A "_", B "_", C "". Moving B down reaches the last index, so B takes "" and
            // C takes "_", giving A "_", C "_", B "".
            if (Math.Max(index, destination) == definition.Components.Count - 1)
            {
                string separatorAfter = item.SeparatorAfter;
                item.SeparatorAfter = other.SeparatorAfter;
                other.SeparatorAfter = separatorAfter;
            }
            definition.Components.RemoveAt(index);
            definition.Components.Insert(destination, item);
            // The moved item stays selected so repeated clicks keep moving it.
            RefreshComponentList(destination);
        }

        /// <summary>
        /// Removes the selected component; with nothing selected it does nothing.
        /// </summary>
        private void RemoveSelected()
        {
            int index = componentList.SelectedIndex;
            if (index < 0) return;
            definition.Components.RemoveAt(index);
            // When the removed item was last, the new last item loses its separator: removing C
            // from A "_", B "_", C "" leaves A "_", B "". This condition is false when the list
            // becomes empty, so index - 1 is never read at -1.
            if (definition.Components.Count > 0 && index == definition.Components.Count)
                definition.Components[index - 1].SeparatorAfter = string.Empty;
            // Selects the item now at the same position, or the new last one; with an empty list
            // this passes -1 and nothing is selected.
            RefreshComponentList(Math.Min(index, definition.Components.Count - 1));
        }

        /// <summary>
        /// Rebuilds the list from definition.Components in order, then selects selectedIndex when
        /// it is in range and refreshes the preview; an out-of-range value such as -1 leaves no
        /// item selected.
        /// </summary>
        private void RefreshComponentList(int selectedIndex)
        {
            componentList.BeginUpdate();
            try
            {
                componentList.Items.Clear();
                for (int index = 0; index < definition.Components.Count; index++)
                {
                    NamingSystemComponent component = definition.Components[index];
                    componentList.Items.Add(component.DisplayName);
                }
            }
            finally
            {
                componentList.EndUpdate();
            }
            if (selectedIndex >= 0 && selectedIndex < componentList.Items.Count)
                componentList.SelectedIndex = selectedIndex;
            RefreshPreview();
        }

        /// <summary>
        /// Shows the selected component's separator, or disables and clears the box when nothing is
        /// selected so no separator can be typed for no component.
        /// </summary>
        private void LoadSelectedSeparator()
        {
            int selected = componentList.SelectedIndex;
            selectedSeparatorTextBox.Enabled = selected >= 0;
            selectedSeparatorTextBox.Text = selected < 0
                ? string.Empty
                : definition.Components[selected].SeparatorAfter ?? string.Empty;
        }

        /// <summary>
        /// Writes the separator box into the selected component; nothing happens without a valid
        /// selection.
        /// </summary>
        private void SaveSelectedSeparator()
        {
            int selected = componentList.SelectedIndex;
            if (selected < 0 || selected >= definition.Components.Count) return;
            string separator = selectedSeparatorTextBox.Text ?? string.Empty;
            // This check skips writes that change nothing, such as when LoadSelectedSeparator
            // writes this text box and raises TextChanged, which comes back here.
            if (string.Equals(definition.Components[selected].SeparatorAfter, separator, StringComparison.Ordinal)) return;
            definition.Components[selected].SeparatorAfter = separator;
            // Refresh the preview so it shows the new separator, keeping the same item selected.
            RefreshPreview();
        }

        /// <summary>
        /// Copies prefix and suffix into the definition first, so the template always reflects the
        /// current text boxes, then shows either the raw template or a rendered filename with a
        /// status line.
        /// </summary>
        private void RefreshPreview()
        {
            definition.Prefix = prefixTextBox.Text;
            definition.Suffix = suffixTextBox.Text;
            string draft = definition.ToTemplate();
            // Without a sheet nothing can be resolved, so the draft template is shown as is; an
            // empty component list is flagged as an error, otherwise the note is only
            // informational.
            if (previewSheet == null)
            {
                previewTextBox.Text = draft;
                validationLabel.Text = definition.Components.Count == 0
                    ? "Add at least one field or fixed-text component."
                    : "Preview uses the naming template because no sheet is available.";
                validationLabel.ForeColor = definition.Components.Count == 0 ? ZalnetraUi.Danger : ZalnetraUi.TextMuted;
                return;
            }
            // Each token in the draft is resolved against the preview sheet through
            // RevitNamingContext.Resolve; the result carries the filename and any problems found.
            NamingRenderResult preview = new NamingTemplateEngine().Render(
                draft,
                new RevitNamingContext(document, previewSheet, documentCache).Resolve);
            previewTextBox.Text = preview.FileName;
            // A result counts as good only when the engine reports it valid and the filename has
            // visible characters; a valid but blank name falls through to the error path.
            if (preview.IsValid && !string.IsNullOrWhiteSpace(preview.FileName))
            {
                validationLabel.Text = "Live Preview · " + previewSheet.SheetNumber + " · filename is valid.";
                validationLabel.ForeColor = ZalnetraUi.Positive;
                return;
            }
            List<string> problems = new List<string>();
            // Problems are listed missing tokens first, then unknown ones, then template errors,
            // joined with " · ", for example "Missing X · Unknown Y". An invalid result with no
            // listed problems is reported as an empty filename.
            problems.AddRange(preview.MissingTokens.Select(value => "Missing " + value));
            problems.AddRange(preview.UnknownTokens.Select(value => "Unknown " + value));
            problems.AddRange(preview.TemplateErrors);
            validationLabel.Text = problems.Count == 0 ? "Filename cannot be empty." : string.Join(" · ", problems.ToArray());
            validationLabel.ForeColor = ZalnetraUi.Danger;
        }

        /// <summary>
        /// Serializes the current definition, including prefix and suffix, and closes with OK only
        /// when the template has visible content; otherwise it shows a report and the dialog stays
        /// open.
        /// </summary>
        private void ApplyAndClose()
        {
            definition.Prefix = prefixTextBox.Text;
            definition.Suffix = suffixTextBox.Text;
            string template = definition.ToTemplate();
            if (string.IsNullOrWhiteSpace(template))
            {
                ZalnetraUi.ShowReport(
                    this,
                    "Set Naming System",
                    "Naming Required",
                    "Add at least one field or fixed-text component before applying the naming system.");
                return;
            }
            // NamingTemplate is set only here, so a caller that gets Cancel sees it left unset.
            NamingTemplate = template;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Returns the first selected id that resolves to a ViewSheet, skipping ids that are other
        /// elements; with no usable id it asks the cache for its representative sheet, and with no
        /// cache it returns null, which switches RefreshPreview to template-only mode.
        /// </summary>
        private static ViewSheet ResolvePreviewSheet(
            Document document,
            IList<ElementId> selectedIds,
            SmartExporterDocumentCache documentCache)
        {
            if (selectedIds != null)
            {
                foreach (ElementId id in selectedIds)
                {
                    ViewSheet sheet = document.GetElement(id) as ViewSheet;
                    if (sheet != null) return sheet;
                }
            }
            return documentCache == null ? null : documentCache.GetRepresentativeSheet();
        }

        private static TextBox CreateSeparatorTextBox()
        {
            TextBox textBox = new TextBox();
            textBox.Dock = DockStyle.Fill;
            return textBox;
        }

        /// <summary>
        /// Label that fills its layout cell with text centred vertically and aligned to the left.
        /// </summary>
        private static Label CreateDockLabel(string text)
        {
            Label label = new Label();
            label.Text = text;
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleLeft;
            return label;
        }

        /// <summary>
        /// Shared button factory; every button fills its layout cell.
        /// </summary>
        private static Button CreateButton(string text)
        {
            Button button = new Button();
            button.Text = text;
            button.Dock = DockStyle.Fill;
            button.Height = 30;
            return button;
        }

        /// <summary>
        /// Command column button with tighter margins so the four commands stack inside their
        /// 36-pixel rows.
        /// </summary>
        private static Button CreateCommandButton(string text)
        {
            Button button = CreateButton(text);
            button.Width = 94;
            button.Margin = new Padding(2, 3, 2, 3);
            return button;
        }
    }
}
