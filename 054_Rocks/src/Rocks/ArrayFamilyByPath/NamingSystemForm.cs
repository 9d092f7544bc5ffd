/*
 * A WinForms dialog where the user builds a filename naming template from catalog fields and fixed
 * text, orders the pieces, sets a separator after each one, and sees a live preview. The
 * constructor parses the incoming template into a NamingSystemDefinition, which is the single
 * mutable model. Every add, move, remove or separator edit changes definition.Components and then
 * rebuilds the list box, whose item positions match the component indices one for one.
 * RefreshPreview writes the prefix and suffix into the model, serialises it and renders it against
 * a preview sheet. Only Apply stores the result in NamingTemplate and closes with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Document = Autodesk.Revit.DB.Document;
using ElementId = Autodesk.Revit.DB.ElementId;
using ViewSheet = Autodesk.Revit.DB.ViewSheet;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class NamingSystemForm : Form
    {
        private readonly Document document;
        /// <summary>
        /// Used for two things: supplying the representative sheet when no selected sheet
        /// qualifies, and feeding RevitNamingContext when the preview is rendered.
        /// </summary>
        private readonly SmartExporterDocumentCache documentCache;
        /// <summary>
        /// Either the first selected ViewSheet or the cache's representative sheet. It can be null,
        /// and RefreshPreview then shows the raw template instead of a rendered name.
        /// </summary>
        private readonly ViewSheet previewSheet;
        /// <summary>
        /// Working model that every edit mutates in place. Its initial components, prefix and
        /// suffix come from parsing the template passed to the constructor.
        /// </summary>
        private readonly NamingSystemDefinition definition;
        private readonly TreeView availableTree;
        /// <summary>
        /// Holds display names only. Item i always stands for definition.Components[i], because
        /// RefreshComponentList rebuilds the list from the components after each change.
        /// </summary>
        private readonly ListBox componentList;
        private readonly TextBox prefixTextBox;
        private readonly TextBox suffixTextBox;
        /// <summary>
        /// Read only when a new component is appended. Its text then becomes the separator of the
        /// component that was last until that point.
        /// </summary>
        private readonly TextBox defaultSeparatorTextBox;
        /// <summary>
        /// Shows and edits SeparatorAfter of the component selected in componentList.
        /// </summary>
        private readonly TextBox selectedSeparatorTextBox;
        private readonly TextBox customTextBox;
        private readonly TextBox previewTextBox;
        private readonly Label validationLabel;

        /// <summary>
        /// The model and preview sheet are resolved first so the prefix and suffix boxes can be
        /// seeded from them. PopulateTree, RefreshComponentList and RefreshPreview run only after
        /// every control they touch exists. The prefix and suffix TextChanged handlers are attached
        /// after seeding, so the initial text raises no preview refresh.
        /// </summary>
        public NamingSystemForm(
            Document document,
            IList<ElementId> selectedSheetIds,
            NamingTokenCatalog catalog,
            SmartExporterDocumentCache documentCache,
            string currentTemplate)
        {
            this.document = document;
            this.documentCache = documentCache;
            previewSheet = ResolvePreviewSheet(document, selectedSheetIds, documentCache);
            definition = NamingSystemDefinition.Parse(currentTemplate);

            // With DPI scaling and a 96-DPI baseline, every pixel size in this constructor is a
            // 96-DPI value that the form scales on higher-DPI displays.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(980, 690);
            MinimumSize = new Size(820, 600);
            MaximizeBox = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "Set Naming System");

            // Five rows from top to bottom: title 42 px, prefix/suffix 42 px, builder (takes the
            // remaining height), separators 48 px, preview and status 78 px. Scrollbars appear
            // once the area falls below 760×520.
            var frame = new TableLayoutPanel();
            frame.Dock = DockStyle.Fill;
            frame.AutoScroll = true;
            frame.AutoScrollMinSize = new Size(760, 520);
            frame.Padding = new Padding(24, 18, 24, 16);
            frame.ColumnCount = 1;
            frame.RowCount = 5;
            frame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 78F));
            Controls.Add(frame);

            var title = new Label();
            title.Text = "Set Naming System";
            title.Dock = DockStyle.Fill;
            title.TextAlign = ContentAlignment.MiddleLeft;
            frame.Controls.Add(title, 0, 0);

            var affixPanel = new TableLayoutPanel();
            affixPanel.Dock = DockStyle.Fill;
            affixPanel.ColumnCount = 4;
            affixPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58F));
            affixPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            affixPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58F));
            affixPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            frame.Controls.Add(affixPanel, 0, 1);
            affixPanel.Controls.Add(CreateDockLabel("Prefix"), 0, 0);
            // The parsed definition may carry a null prefix or suffix, so the box falls back to
            // empty text.
            prefixTextBox = new TextBox { Dock = DockStyle.Fill, Text = definition.Prefix ?? string.Empty };
            affixPanel.Controls.Add(prefixTextBox, 1, 0);
            affixPanel.Controls.Add(CreateDockLabel("Suffix"), 2, 0);
            suffixTextBox = new TextBox { Dock = DockStyle.Fill, Text = definition.Suffix ?? string.Empty };
            affixPanel.Controls.Add(suffixTextBox, 3, 0);

            // Three columns: field tree 46%, a fixed 132 px strip of command buttons, and the
            // order list 54%.
            var builder = new TableLayoutPanel();
            builder.Dock = DockStyle.Fill;
            builder.ColumnCount = 3;
            builder.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46F));
            builder.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
            builder.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54F));
            frame.Controls.Add(builder, 0, 2);

            var availableGroup = new GroupBox();
            // The caption tells the user whether the catalog's availability counts came from the
            // selected sheets or from a representative sheet chosen because none was selected.
            availableGroup.Text = catalog != null && catalog.UsesRepresentativeSheetBecauseNoneSelected
                ? "Available project fields · representative sheet"
                : "Available project fields · selected sheets";
            availableGroup.Dock = DockStyle.Fill;
            builder.Controls.Add(availableGroup, 0, 0);
            var availableLayout = new TableLayoutPanel();
            availableLayout.Dock = DockStyle.Fill;
            availableLayout.RowCount = 2;
            availableLayout.ColumnCount = 2;
            availableLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            availableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            availableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            availableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82F));
            availableGroup.Controls.Add(availableLayout);

            availableTree = new TreeView();
            availableTree.BackColor = ZalnetraUi.InputBackground;
            availableTree.ForeColor = ZalnetraUi.TextPrimary;
            availableTree.LineColor = ZalnetraUi.BorderStrong;
            availableTree.Dock = DockStyle.Fill;
            availableTree.HideSelection = false;
            // The theme is reapplied when the handle is created, on Shown, and at the end of the
            // constructor, so the colours still apply if ZalnetraUi styling replaced them in
            // between.
            availableTree.HandleCreated += delegate
            {
                ApplyNamingSurfaceTheme();
            };
            // Double-clicking a node does the same as the Add button. Group headings and
            // placeholder nodes carry no option, so nothing is added for them.
            availableTree.DoubleClick += delegate
            {
                AddSelectedField();
            };
            availableLayout.Controls.Add(availableTree, 0, 0);
            availableLayout.SetColumnSpan(availableTree, 2);
            customTextBox = new TextBox();
            customTextBox.Dock = DockStyle.Fill;
            customTextBox.Text = string.Empty;
            availableLayout.Controls.Add(customTextBox, 0, 1);
            Button addFixedTextButton = CreateButton("Add text");
            addFixedTextButton.Click += delegate
            {
                AddFixedText();
            };
            availableLayout.Controls.Add(addFixedTextButton, 1, 1);

            var commandPanel = new TableLayoutPanel();
            commandPanel.Name = "namingCommands";
            commandPanel.Dock = DockStyle.Fill;
            commandPanel.ColumnCount = 1;
            commandPanel.RowCount = 5;
            commandPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            commandPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            commandPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            commandPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            commandPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            // The four buttons get 36 px rows. This last percent row absorbs the leftover height
            // so the buttons stay at the top.
            commandPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            commandPanel.Padding = new Padding(8, 36, 8, 0);
            builder.Controls.Add(commandPanel, 1, 0);
            Button addButton = CreateCommandButton("Add  >");
            addButton.Name = "namingAddParameter";
            addButton.Click += delegate
            {
                AddSelectedField();
            };
            commandPanel.Controls.Add(addButton, 0, 0);
            Button upButton = CreateCommandButton("Move up");
            upButton.Name = "namingMoveUp";
            upButton.Click += delegate
            {
                MoveSelected(-1);
            };
            commandPanel.Controls.Add(upButton, 0, 1);
            Button downButton = CreateCommandButton("Move down");
            downButton.Name = "namingMoveDown";
            downButton.Click += delegate
            {
                MoveSelected(1);
            };
            commandPanel.Controls.Add(downButton, 0, 2);
            Button removeButton = CreateCommandButton("<  Remove");
            removeButton.Name = "namingRemoveParameter";
            removeButton.Click += delegate
            {
                RemoveSelected();
            };
            commandPanel.Controls.Add(removeButton, 0, 3);

            var orderGroup = new GroupBox();
            orderGroup.Text = "Filename order";
            orderGroup.Dock = DockStyle.Fill;
            builder.Controls.Add(orderGroup, 2, 0);
            componentList = new ListBox();
            componentList.Dock = DockStyle.Fill;
            componentList.IntegralHeight = false;
            // Changing the selection copies the chosen component's separator into the separator
            // box, which also enables or disables that box.
            componentList.SelectedIndexChanged += delegate
            {
                LoadSelectedSeparator();
            };
            orderGroup.Controls.Add(componentList);

            TableLayoutPanel separatorPanel = new TableLayoutPanel();
            separatorPanel.Dock = DockStyle.Fill;
            separatorPanel.ColumnCount = 4;
            separatorPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
            separatorPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            separatorPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 154F));
            separatorPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            frame.Controls.Add(separatorPanel, 0, 3);
            separatorPanel.Controls.Add(CreateDockLabel("Default separator"), 0, 0);
            defaultSeparatorTextBox = CreateSeparatorTextBox();
            // The default separator starts as an underscore. The user can change it, and only
            // components appended afterwards pick up the new value.
            defaultSeparatorTextBox.Text = "_";
            separatorPanel.Controls.Add(defaultSeparatorTextBox, 1, 0);
            separatorPanel.Controls.Add(CreateDockLabel("After selected item"), 2, 0);
            selectedSeparatorTextBox = CreateSeparatorTextBox();
            // Each keystroke writes straight into the selected component's SeparatorAfter and
            // refreshes the preview.
            selectedSeparatorTextBox.TextChanged += delegate
            {
                SaveSelectedSeparator();
            };
            separatorPanel.Controls.Add(selectedSeparatorTextBox, 3, 0);

            var previewPanel = new TableLayoutPanel();
            previewPanel.Dock = DockStyle.Fill;
            previewPanel.RowCount = 2;
            previewPanel.ColumnCount = 1;
            previewPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            previewPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            frame.Controls.Add(previewPanel, 0, 4);
            previewTextBox = new TextBox();
            previewTextBox.Dock = DockStyle.Fill;
            previewTextBox.ReadOnly = true;
            previewPanel.Controls.Add(previewTextBox, 0, 0);
            validationLabel = new Label();
            validationLabel.Dock = DockStyle.Fill;
            validationLabel.TextAlign = ContentAlignment.MiddleLeft;
            previewPanel.Controls.Add(validationLabel, 0, 1);

            // The footer and frame are first added to the form and later placed into formFrame.
            // Adding them there moves them out of the form's own Controls, so formFrame becomes
            // their only parent.
            var footer = new TableLayoutPanel();
            footer.Name = "namingActions";
            footer.ColumnCount = 3;
            footer.RowCount = 1;
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            footer.Padding = new Padding(24, 8, 24, 8);
            Controls.Add(footer);

            var apply = CreateButton("Apply");
            apply.Name = "namingApply";
            apply.Dock = DockStyle.Fill;
            apply.Click += delegate
            {
                ApplyAndClose();
            };
            footer.Controls.Add(apply, 2, 0);

            var cancel = CreateButton("Cancel");
            cancel.Name = "namingCancel";
            cancel.Dock = DockStyle.Fill;
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Click += delegate { Close(); };
            footer.Controls.Add(cancel, 1, 0);

            AcceptButton = apply;
            CancelButton = cancel;
            // Only ApplyAndClose sets OK. Any other way of closing, whether the title-bar button,
            // Esc through CancelButton, or the Cancel button, reports Cancel to the caller.
            FormClosing += delegate
            {
                if (DialogResult != DialogResult.OK)
                {
                    DialogResult = DialogResult.Cancel;
                }
            };
            // The tree must be filled before the first list refresh. RefreshComponentList(-1)
            // shows the parsed components with nothing selected and triggers the first
            // RefreshPreview.
            PopulateTree(catalog);
            // While nothing is selected, SaveSelectedSeparator ignores edits in the separator box.
            RefreshComponentList(-1);
            prefixTextBox.TextChanged += delegate { RefreshPreview(); };
            suffixTextBox.TextChanged += delegate { RefreshPreview(); };

            // Outer two-row layout: the main frame fills the height, and the footer takes a fixed
            // 56 px at the bottom.
            TableLayoutPanel formFrame = new TableLayoutPanel();
            formFrame.Name = "namingFrame";
            formFrame.ColumnCount = 1;
            formFrame.RowCount = 2;
            formFrame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            formFrame.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            formFrame.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
            formFrame.Margin = Padding.Empty;
            frame.Margin = Padding.Empty;
            footer.Margin = Padding.Empty;
            formFrame.Controls.Add(frame, 0, 0);
            formFrame.Controls.Add(footer, 0, 1);
            Controls.Add(formFrame);
            frame.Dock = DockStyle.Fill;
            footer.Dock = DockStyle.Fill;
            ZalnetraUi.ApplyFonts(this);

            formFrame.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // Places formFrame below the header, with a 1 px inset on the left, right and bottom.
            // Example: a header bottom of 60 with a 980×690 client area gives the rectangle (1,
            // 60, 978, 629). Math.Max keeps the width and height at least 1 when the client area
            // is tiny. Bounds are assigned only when they differ, so a layout pass that finds the
            // frame already in place does not set it again.
            Action layoutFrame = () =>
            {
                // Leave room for a header control that ZalnetraUi may add under this name. If it
                // is absent, reserve a fixed 48 pixels at the top.
                Control header = Controls["__zentanorHeader"];
                int top = header == null ? 48 : header.Bottom;
                Rectangle target = new Rectangle(1, top, Math.Max(1, ClientSize.Width - 2), Math.Max(1, ClientSize.Height - top - 1));
                if (formFrame.Bounds != target)
                {
                    formFrame.Bounds = target;
                }
            };
            // The frame is re-placed on every Layout event and once right away, so it is
            // positioned before the form is first shown.
            Layout += delegate { layoutFrame(); };
            layoutFrame();

            ZalnetraUi.StyleToolTitle(title);
            ZalnetraUi.StyleNote(validationLabel);
            // The responsive minimum matches the MinimumSize set above (820×600).
            ZalnetraUi.EnableResponsiveForm(this, new Size(820, 600));
            Shown += delegate { ApplyNamingSurfaceTheme(); };
            ApplyNamingSurfaceTheme();
            // RefreshPreview sets validationLabel's colour. Calling it after StyleNote makes the
            // status colour the last one applied to that label.
            RefreshPreview();
        }

        /// <summary>
        /// Stays null unless Apply succeeds. Callers should read it only after the dialog returns
        /// DialogResult.OK.
        /// </summary>
        public string NamingTemplate { get; private set; }

        /// <summary>
        /// Re-colours the tree, the list and every tree node at every depth. Placeholder nodes are
        /// recognised by the same leading text that AddSourceNode gives them and get the muted
        /// colour; all other nodes get the primary text colour. Invalidate forces a repaint so the
        /// new colours show at once.
        /// </summary>
        private void ApplyNamingSurfaceTheme()
        {
            Color surface = ZalnetraUi.InputBackground;
            Color text = ZalnetraUi.TextPrimary;
            availableTree.BackColor = surface;
            availableTree.ForeColor = text;
            availableTree.LineColor = ZalnetraUi.BorderStrong;
            componentList.BackColor = surface;
            componentList.ForeColor = text;

            foreach (TreeNode node in EnumerateNodes(availableTree.Nodes))
            {
                node.BackColor = surface;
                node.ForeColor = node.Text.StartsWith("No fields available", StringComparison.Ordinal) ? ZalnetraUi.TextMuted : text;
            }
            availableTree.Invalidate();
            componentList.Invalidate();
        }

        /// <summary>
        /// Walks the nodes depth-first, yielding each parent before its children by recursing
        /// through nested iterators. This is how the theme reaches nodes below the group headings.
        /// </summary>
        private static IEnumerable<TreeNode> EnumerateNodes(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                yield return node;
                foreach (TreeNode child in EnumerateNodes(node.Nodes))
                {
                    yield return child;
                }
            }
        }

        /// <summary>
        /// BeginUpdate suppresses redrawing while the five source groups are added in a fixed
        /// order. The finally block guarantees EndUpdate even if reading the catalog throws.
        /// ExpandAll leaves every field visible.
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
        /// Builds one group heading with a child node per catalog option, storing the option in
        /// Tag. A count suffix appears only when some in-scope sheets lack the field: ScopeCount 4
        /// and AvailableCount 3 give "Name  (3/4)". Equal counts, or a ScopeCount of 0, add
        /// nothing. An empty group gets an untagged placeholder node so it still shows and can
        /// still be expanded.
        /// </summary>
        private void AddSourceNode(NamingTokenCatalog catalog, NamingTokenSource source, string title)
        {
            TreeNode sourceNode = new TreeNode(title);
            foreach (NamingTokenOption option in catalog.GetOptions(source))
            {
                string count = option.ScopeCount > 0 && option.AvailableCount < option.ScopeCount
                    ? "  (" + option.AvailableCount + "/" + option.ScopeCount + ")"
                    : string.Empty;
                TreeNode node = new TreeNode(option.DisplayName + count);
                node.Tag = option;
                sourceNode.Nodes.Add(node);
            }
            if (sourceNode.Nodes.Count == 0)
            {
                TreeNode empty = new TreeNode("No fields available on the selected sheets");
                empty.ForeColor = ZalnetraUi.TextMuted;
                sourceNode.Nodes.Add(empty);
            }
            availableTree.Nodes.Add(sourceNode);
        }

        /// <summary>
        /// Only a node whose Tag is a NamingTokenOption qualifies. The component is labelled with
        /// the option's DisplayName, without the count suffix shown in the tree, and InsertText
        /// goes into the template.
        /// </summary>
        private void AddSelectedField()
        {
            NamingTokenOption option = availableTree.SelectedNode == null
                ? null
                : availableTree.SelectedNode.Tag as NamingTokenOption;
            if (option == null)
            {
                return;
            }
            AddComponent(option.DisplayName, option.InsertText);
        }

        /// <summary>
        /// Only a zero-length entry is rejected, so whitespace-only text is still added. The list
        /// shows the text after a "Fixed text · " label, while the template gets the raw text. The
        /// box is cleared afterwards for the next entry.
        /// </summary>
        private void AddFixedText()
        {
            string text = customTextBox.Text ?? string.Empty;
            if (text.Length == 0)
            {
                return;
            }
            AddComponent("Fixed text · " + text, text);
            customTextBox.Clear();
        }

        /// <summary>
        /// A new component always starts with an empty separator. Before appending, the current
        /// last component receives the default separator, but only if its own separator is empty.
        /// Example: with default "_", adding B to [A("")] gives [A("_"), B("")], while an A that
        /// already has "-" keeps it. The new item is then selected.
        /// </summary>
        private void AddComponent(string displayName, string templateText)
        {
            if (definition.Components.Count > 0)
            {
                NamingSystemComponent previous = definition.Components[definition.Components.Count - 1];
                if (string.IsNullOrEmpty(previous.SeparatorAfter))
                {
                    previous.SeparatorAfter = defaultSeparatorTextBox.Text ?? string.Empty;
                }
            }
            definition.Components.Add(new NamingSystemComponent
            {
                DisplayName = displayName,
                TemplateText = templateText,
                SeparatorAfter = string.Empty
            });
            RefreshComponentList(definition.Components.Count - 1);
        }

        /// <summary>
        /// Steps the selected item one place up (-1) or down (+1). Moves past either end, or with
        /// nothing selected, are ignored. Example: A(_), B(-), C("") moving B down swaps B's and
        /// C's separators and gives A(_), C(-), B(""). Moving A down gives B(-), A(_), C(""). The
        /// moved item stays selected.
        /// </summary>
        private void MoveSelected(int direction)
        {
            int from = componentList.SelectedIndex;
            int to = from + direction;
            if (from < 0 || to < 0 || to >= definition.Components.Count)
            {
                return;
            }
            NamingSystemComponent item = definition.Components[from];
            // Each item keeps its own separator, except when the move involves the last position:
            // there the two separators are exchanged so the last item stays blank.
            if (Math.Max(from, to) == definition.Components.Count - 1)
            {
                NamingSystemComponent other = definition.Components[to];
                string movedSeparator = item.SeparatorAfter;
                item.SeparatorAfter = other.SeparatorAfter;
                other.SeparatorAfter = movedSeparator;
            }
            definition.Components.RemoveAt(from);
            definition.Components.Insert(to, item);
            RefreshComponentList(to);
        }

        /// <summary>
        /// If the removed item was last, the new last item's separator is cleared. Example:
        /// removing B from A(_), B("") leaves A(""). Selection moves to the item now at that index
        /// or the one before it. Once the list is empty this becomes -1, and nothing is selected.
        /// </summary>
        private void RemoveSelected()
        {
            int index = componentList.SelectedIndex;
            if (index < 0)
            {
                return;
            }
            definition.Components.RemoveAt(index);
            if (definition.Components.Count > 0 && index == definition.Components.Count)
            {
                definition.Components[index - 1].SeparatorAfter = string.Empty;
            }
            RefreshComponentList(Math.Min(index, definition.Components.Count - 1));
        }

        /// <summary>
        /// The list is rebuilt from definition.Components between BeginUpdate and EndUpdate. An
        /// index outside the new range leaves nothing selected. Every structural edit passes
        /// through here, so every such edit ends with a preview refresh.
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
            {
                componentList.SelectedIndex = selectedIndex;
            }
            RefreshPreview();
        }

        /// <summary>
        /// The selected index is used directly as a component index, which relies on the list and
        /// the components staying aligned. Setting Text raises TextChanged and so calls
        /// SaveSelectedSeparator.
        /// </summary>
        private void LoadSelectedSeparator()
        {
            int selected = componentList.SelectedIndex;
            selectedSeparatorTextBox.Enabled = selected >= 0;
            selectedSeparatorTextBox.Text = selected < 0
                ? string.Empty
                : (definition.Components[selected].SeparatorAfter ?? string.Empty);
        }

        /// <summary>
        /// The range check also covers an index that no longer matches any component.
        /// </summary>
        private void SaveSelectedSeparator()
        {
            int selected = componentList.SelectedIndex;
            if (selected < 0 || selected >= definition.Components.Count)
            {
                return;
            }
            string separator = selectedSeparatorTextBox.Text ?? string.Empty;
            // Skip equal text to avoid extra work. Selecting an item reloads this textbox with the
            // stored separator, which raises TextChanged; this check ignores that echo.
            if (string.Equals(definition.Components[selected].SeparatorAfter, separator, StringComparison.Ordinal))
            {
                return;
            }
            definition.Components[selected].SeparatorAfter = separator;
            // Refresh the preview so it reflects the new separator.
            RefreshPreview();
        }

        /// <summary>
        /// The prefix and suffix boxes are copied into the model on every refresh, so the model is
        /// current even though their edits change nothing else. Without a sheet, the template text
        /// itself is shown and the status depends only on whether any component exists. Otherwise a
        /// fresh engine renders the template, resolving tokens through a RevitNamingContext built
        /// for the preview sheet.
        /// </summary>
        private void RefreshPreview()
        {
            definition.Prefix = prefixTextBox.Text;
            definition.Suffix = suffixTextBox.Text;
            string template = definition.ToTemplate();
            if (previewSheet == null)
            {
                previewTextBox.Text = template;
                validationLabel.Text = definition.Components.Count == 0
                    ? "Add at least one field or fixed-text component."
                    : "Preview uses the naming template because no sheet is available.";
                validationLabel.ForeColor = definition.Components.Count == 0
                    ? ZalnetraUi.Danger
                    : ZalnetraUi.TextMuted;
                return;
            }
            NamingRenderResult result = new NamingTemplateEngine().Render(
                template,
                new RevitNamingContext(document, previewSheet, documentCache).Resolve);
            previewTextBox.Text = result.FileName;
            // Success requires both a valid render and a non-blank name. Otherwise the problems
            // are joined with " · ", for example "Missing X · Unknown Y". If the render reported
            // none of them, the name was blank, which gets its own message.
            if (result.IsValid && !string.IsNullOrWhiteSpace(result.FileName))
            {
                validationLabel.Text = "Live Preview · " + previewSheet.SheetNumber + " · filename is valid.";
                validationLabel.ForeColor = ZalnetraUi.Positive;
            }
            else
            {
                List<string> messages = new List<string>();
                messages.AddRange(result.MissingTokens.Select(delegate(string value) { return "Missing " + value; }));
                messages.AddRange(result.UnknownTokens.Select(delegate(string value) { return "Unknown " + value; }));
                messages.AddRange(result.TemplateErrors);
                validationLabel.Text = messages.Count == 0 ? "Filename cannot be empty." : string.Join(" · ", messages.ToArray());
                validationLabel.ForeColor = ZalnetraUi.Danger;
            }
        }

        /// <summary>
        /// Reads the prefix and suffix itself rather than relying on the last preview. Only an
        /// empty or whitespace-only template is refused here. Missing or unknown tokens shown in
        /// the preview do not block Apply.
        /// </summary>
        private void ApplyAndClose()
        {
            definition.Prefix = prefixTextBox.Text;
            definition.Suffix = suffixTextBox.Text;
            string template = definition.ToTemplate();
            if (string.IsNullOrWhiteSpace(template))
            {
                ZalnetraUi.ShowReport(this, "Set Naming System", "Naming Required", "Add at least one field or fixed-text component before applying the naming system.");
                return;
            }
            NamingTemplate = template;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Returns the first selected ID that resolves to a ViewSheet, skipping IDs of other
        /// element types. With no such ID it falls back to the cache's representative sheet, or
        /// null when there is no cache.
        /// </summary>
        private static ViewSheet ResolvePreviewSheet(Document document, IList<ElementId> selectedIds, SmartExporterDocumentCache documentCache)
        {
            if (selectedIds != null)
            {
                foreach (ElementId id in selectedIds)
                {
                    ViewSheet sheet = document.GetElement(id) as ViewSheet;
                    if (sheet != null)
                    {
                        return sheet;
                    }
                }
            }
            return documentCache == null ? null : documentCache.GetRepresentativeSheet();
        }

        private static TextBox CreateSeparatorTextBox()
        {
            return new TextBox { Dock = DockStyle.Fill };
        }

        private static Label CreateDockLabel(string text)
        {
            return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        }

        private static Button CreateButton(string text)
        {
            return new Button { Text = text, Dock = DockStyle.Fill, Height = 30 };
        }

        /// <summary>
        /// A regular button with small margins, used for the vertical Add, Move and Remove strip.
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
