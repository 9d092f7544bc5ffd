/*
 * A Windows Forms dialog for building a filename template from an ordered list of components, each
 * followed by its own separator and wrapped in a prefix and suffix. A component is either a
 * project field picked from a tree or a piece of fixed text. The incoming template is parsed into
 * a `NamingSystemDefinition` that every edit changes directly. After each edit
 * `RefreshComponentList` rebuilds the list box from the definition, and `RefreshPreview` turns the
 * definition back into a template and renders it against a mixed-preview view or a sheet. Apply
 * stores the template in `NamingTemplate` and closes with `DialogResult.OK`; every other way of
 * closing ends as Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Form = System.Windows.Forms.Form;
using View = Autodesk.Revit.DB.View;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class NamingSystemForm : Form
    {
        private readonly Document document;
        private readonly SmartExporterDocumentCache documentCache;
        /// <summary>
        /// Sheet used to render the live preview. When a mixed-preview view is given, this is that
        /// view cast to `ViewSheet`, so it is null for a non-sheet view. It can also be null when
        /// no sheet could be found.
        /// </summary>
        private readonly ViewSheet previewSheet;
        /// <summary>
        /// When not null, this view takes priority over `previewSheet` in `RefreshPreview`, and
        /// rendering goes through `MixedNaming` instead of the template engine.
        /// </summary>
        private readonly View mixedPreviewView;
        /// <summary>
        /// Shared edit model. Entry i of `Components` always matches item i of `componentList`, so
        /// list-box indexes are used directly as component indexes.
        /// </summary>
        private readonly NamingSystemDefinition definition;
        private readonly TreeView availableTree;
        private readonly ListBox componentList;
        private readonly TextBox prefixTextBox;
        private readonly TextBox suffixTextBox;
        private readonly TextBox defaultSeparatorTextBox;
        /// <summary>
        /// Shows and edits `SeparatorAfter` of the component selected in `componentList`.
        /// </summary>
        private readonly TextBox selectedSeparatorTextBox;
        private readonly TextBox customTextBox;
        private readonly TextBox previewTextBox;
        private readonly Label validationLabel;

        public NamingSystemForm(
            Document document,
            IList<ElementId> selectedSheetIds,
            NamingTokenCatalog catalog,
            SmartExporterDocumentCache documentCache,
            string currentTemplate,
            View mixedPreviewView = null)
        {
            this.document = document;
            this.documentCache = documentCache;
            this.mixedPreviewView = mixedPreviewView;
            // Without a mixed view, the preview sheet is the first selected id that is a sheet,
            // falling back to the cache's representative sheet.
            this.previewSheet = mixedPreviewView == null
                ? ResolvePreviewSheet(document, selectedSheetIds, documentCache)
                : mixedPreviewView as ViewSheet;
            // The prefix, suffix and components parsed here seed the text boxes and list below.
            this.definition = NamingSystemDefinition.Parse(currentTemplate);

            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(980, 690);
            MinimumSize = new Size(820, 600);
            MaximizeBox = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "Set Naming System");

            var root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.AutoScroll = true;
            // Scrollbars appear once the client area is smaller than 760×520. The rows stack:
            // title, prefix/suffix, builder, separators, preview footer.
            root.AutoScrollMinSize = new Size(760, 520);
            root.Padding = new Padding(24, 18, 24, 16);
            root.ColumnCount = 1;
            root.RowCount = 5;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78f));
            Controls.Add(root);

            var title = new Label();
            title.Text = "Set Naming System";
            title.Dock = DockStyle.Fill;
            title.TextAlign = ContentAlignment.MiddleLeft;
            root.Controls.Add(title, 0, 0);

            var decorationLayout = new TableLayoutPanel();
            decorationLayout.Dock = DockStyle.Fill;
            decorationLayout.ColumnCount = 4;
            decorationLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58f));
            decorationLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            decorationLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58f));
            decorationLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            root.Controls.Add(decorationLayout, 0, 1);

            decorationLayout.Controls.Add(CreateDockLabel("Prefix"), 0, 0);
            prefixTextBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Text = definition.Prefix ?? string.Empty
            };
            decorationLayout.Controls.Add(prefixTextBox, 1, 0);

            decorationLayout.Controls.Add(CreateDockLabel("Suffix"), 2, 0);
            suffixTextBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Text = definition.Suffix ?? string.Empty
            };
            decorationLayout.Controls.Add(suffixTextBox, 3, 0);

            var builder = new TableLayoutPanel();
            builder.Dock = DockStyle.Fill;
            builder.ColumnCount = 3;
            builder.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46f));
            builder.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132f));
            builder.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54f));
            root.Controls.Add(builder, 0, 2);

            var available = new GroupBox();
            // The group title tells whether the fields come from the user's sheet selection or
            // from a representative sheet chosen because none was selected.
            available.Text = catalog != null && catalog.UsesRepresentativeSheetBecauseNoneSelected
                ? "Available project fields · representative sheet"
                : "Available project fields · selected sheets";
            available.Dock = DockStyle.Fill;
            builder.Controls.Add(available, 0, 0);

            var availableLayout = new TableLayoutPanel();
            availableLayout.Dock = DockStyle.Fill;
            availableLayout.RowCount = 2;
            availableLayout.ColumnCount = 2;
            availableLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            availableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            availableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            availableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82f));
            available.Controls.Add(availableLayout);

            availableTree = new TreeView();
            availableTree.BackColor = ZalnetraUi.InputBackground;
            availableTree.ForeColor = ZalnetraUi.TextPrimary;
            availableTree.LineColor = ZalnetraUi.BorderStrong;
            availableTree.Dock = DockStyle.Fill;
            availableTree.HideSelection = false;
            // The surface theme is applied from three places: when the tree handle is created,
            // when the form is shown, and once at the end of the constructor.
            availableTree.HandleCreated += delegate { ApplyNamingSurfaceTheme(); };
            // Double-clicking does the same as "Add >". Group headers and placeholder nodes carry
            // no `NamingTokenOption` tag, so `AddSelectedField` ignores them.
            availableTree.DoubleClick += delegate { AddSelectedField(); };
            availableLayout.Controls.Add(availableTree, 0, 0);
            availableLayout.SetColumnSpan(availableTree, 2);

            customTextBox = new TextBox();
            customTextBox.Dock = DockStyle.Fill;
            customTextBox.Text = string.Empty;
            availableLayout.Controls.Add(customTextBox, 0, 1);

            var addText = CreateButton("Add text");
            addText.Click += delegate { AddFixedText(); };
            availableLayout.Controls.Add(addText, 1, 1);

            var commands = new TableLayoutPanel();
            commands.Name = "namingCommands";
            commands.Dock = DockStyle.Fill;
            commands.ColumnCount = 1;
            commands.RowCount = 5;
            commands.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            commands.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            commands.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            commands.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            commands.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            commands.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            commands.Padding = new Padding(8, 36, 8, 0);
            builder.Controls.Add(commands, 1, 0);

            var add = CreateCommandButton("Add  >");
            add.Name = "namingAddParameter";
            add.Click += delegate { AddSelectedField(); };
            commands.Controls.Add(add, 0, 0);

            var up = CreateCommandButton("Move up");
            up.Name = "namingMoveUp";
            up.Click += delegate { MoveSelected(-1); };
            commands.Controls.Add(up, 0, 1);

            var down = CreateCommandButton("Move down");
            down.Name = "namingMoveDown";
            down.Click += delegate { MoveSelected(1); };
            commands.Controls.Add(down, 0, 2);

            var remove = CreateCommandButton("<  Remove");
            remove.Name = "namingRemoveParameter";
            remove.Click += delegate { RemoveSelected(); };
            commands.Controls.Add(remove, 0, 3);

            var order = new GroupBox();
            order.Text = "Filename order";
            order.Dock = DockStyle.Fill;
            builder.Controls.Add(order, 2, 0);

            componentList = new ListBox();
            componentList.Dock = DockStyle.Fill;
            componentList.IntegralHeight = false;
            // Loading the separator assigns the separator text box, which raises its
            // `TextChanged`. `SaveSelectedSeparator` then finds an equal value and returns without
            // changing anything.
            componentList.SelectedIndexChanged += delegate { LoadSelectedSeparator(); };
            order.Controls.Add(componentList);

            var separatorLayout = new TableLayoutPanel();
            separatorLayout.Dock = DockStyle.Fill;
            separatorLayout.ColumnCount = 4;
            separatorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132f));
            separatorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            separatorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 154f));
            separatorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            root.Controls.Add(separatorLayout, 0, 3);

            separatorLayout.Controls.Add(CreateDockLabel("Default separator"), 0, 0);
            defaultSeparatorTextBox = CreateSeparatorTextBox();
            // `AddComponent` uses this value to fill a blank separator on the previous last
            // component when another component is appended.
            defaultSeparatorTextBox.Text = "_";
            separatorLayout.Controls.Add(defaultSeparatorTextBox, 1, 0);

            separatorLayout.Controls.Add(CreateDockLabel("After selected item"), 2, 0);
            selectedSeparatorTextBox = CreateSeparatorTextBox();
            // Each keystroke stores the separator on the selected component and refreshes the
            // preview. The equality check in `SaveSelectedSeparator` skips the echo of a reload.
            selectedSeparatorTextBox.TextChanged += delegate { SaveSelectedSeparator(); };
            separatorLayout.Controls.Add(selectedSeparatorTextBox, 3, 0);

            var footer = new TableLayoutPanel();
            footer.Dock = DockStyle.Fill;
            footer.RowCount = 2;
            footer.ColumnCount = 1;
            footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            root.Controls.Add(footer, 0, 4);

            previewTextBox = new TextBox();
            previewTextBox.Dock = DockStyle.Fill;
            previewTextBox.ReadOnly = true;
            footer.Controls.Add(previewTextBox, 0, 0);

            validationLabel = new Label();
            validationLabel.Dock = DockStyle.Fill;
            validationLabel.TextAlign = ContentAlignment.MiddleLeft;
            footer.Controls.Add(validationLabel, 0, 1);

            var actions = new TableLayoutPanel();
            actions.Name = "namingActions";
            actions.ColumnCount = 3;
            actions.RowCount = 1;
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            actions.Padding = new Padding(24, 8, 24, 8);
            // `actions` and `root` are first added to the form and later moved into `frame`.
            // Adding a control to another container removes it from its old parent.
            Controls.Add(actions);

            var apply = CreateButton("Apply");
            apply.Name = "namingApply";
            apply.Dock = DockStyle.Fill;
            apply.Click += delegate { ApplyAndClose(); };
            actions.Controls.Add(apply, 2, 0);

            var cancel = CreateButton("Cancel");
            cancel.Name = "namingCancel";
            cancel.Dock = DockStyle.Fill;
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Click += delegate { Close(); };
            actions.Controls.Add(cancel, 1, 0);

            AcceptButton = apply;
            CancelButton = cancel;
            // A close by Esc, the title-bar button or Cancel ends as Cancel. Only `ApplyAndClose`
            // sets OK before closing.
            FormClosing += delegate { if (DialogResult != DialogResult.OK) DialogResult = DialogResult.Cancel; };

            PopulateTree(catalog);
            // -1 leaves nothing selected. This call also produces the first preview through
            // `RefreshPreview`.
            RefreshComponentList(-1);
            prefixTextBox.TextChanged += delegate { RefreshPreview(); };
            suffixTextBox.TextChanged += delegate { RefreshPreview(); };

            var frame = new TableLayoutPanel();
            frame.Name = "namingFrame";
            frame.ColumnCount = 1;
            frame.RowCount = 2;
            frame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));
            frame.Margin = Padding.Empty;
            root.Margin = Padding.Empty;
            actions.Margin = Padding.Empty;
            frame.Controls.Add(root, 0, 0);
            frame.Controls.Add(actions, 0, 1);
            Controls.Add(frame);
            root.Dock = DockStyle.Fill;
            actions.Dock = DockStyle.Fill;
            ZalnetraUi.ApplyFonts(this);
            frame.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Action layoutFrame = delegate
            {
                // The frame sits directly below the `__zentanorHeader` control when the form has one,
                // and 48 pixels from the top otherwise. A 1-pixel inset is kept on the left, right
                // and bottom.
                var header = Controls["__zentanorHeader"];
                int top = header == null ? 48 : header.Bottom;
                // For the 980×690 starting size with no header, this gives a rectangle at (1, 48)
                // that is 978 wide and 641 high.
                var desired = new Rectangle(
                    1,
                    top,
                    Math.Max(1, ClientSize.Width - 2),
                    Math.Max(1, ClientSize.Height - top - 1));
                // The rectangle is assigned only when it differs, because resizing a child lays
                // out the form again and would re-run this handler with the same rectangle.
                if (frame.Bounds != desired) frame.Bounds = desired;
            };
            // Runs on every layout pass of the form, so the frame follows resizes and the
            // appearance of a header; it also runs once right away.
            Layout += delegate { layoutFrame(); };
            layoutFrame();
            ZalnetraUi.StyleToolTitle(title);
            ZalnetraUi.StyleNote(validationLabel);
            ZalnetraUi.EnableResponsiveForm(this, new Size(820, 600));
            Shown += delegate { ApplyNamingSurfaceTheme(); };
            ApplyNamingSurfaceTheme();
            RefreshPreview();
        }

        /// <summary>
        /// Null unless Apply succeeded. `ApplyAndClose` is the only place that sets it.
        /// </summary>
        public string NamingTemplate { get; private set; }

        /// <summary>
        /// Recolors the tree, the list and every tree node at any depth. Placeholder nodes are
        /// recognized by their text prefix and get the muted color. `Invalidate` forces a repaint
        /// with the new colors.
        /// </summary>
        private void ApplyNamingSurfaceTheme()
        {
            var surface = ZalnetraUi.InputBackground;
            var text = ZalnetraUi.TextPrimary;
            availableTree.BackColor = surface;
            availableTree.ForeColor = text;
            availableTree.LineColor = ZalnetraUi.BorderStrong;
            componentList.BackColor = surface;
            componentList.ForeColor = text;
            foreach (TreeNode node in EnumerateNodes(availableTree.Nodes))
            {
                node.BackColor = surface;
                node.ForeColor = node.Text.StartsWith("No fields available", StringComparison.Ordinal)
                    ? ZalnetraUi.TextMuted : text;
            }
            availableTree.Invalidate();
            componentList.Invalidate();
        }

        /// <summary>
        /// Walks the nodes depth-first, yielding each parent before its children, through nested
        /// iterators.
        /// </summary>
        private static IEnumerable<TreeNode> EnumerateNodes(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                yield return node;
                foreach (TreeNode child in EnumerateNodes(node.Nodes)) yield return child;
            }
        }

        /// <summary>
        /// Builds five groups in a fixed order and expands them all. `BeginUpdate` suppresses
        /// redraw while nodes are added, and `finally` guarantees `EndUpdate` even if reading the
        /// catalog throws.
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
        /// Each option becomes a child node with the option kept in `Tag`. A count is shown only
        /// when the field is missing on part of the scope: AvailableCount 3 and ScopeCount 5 give "
        /// (3/5)". With ScopeCount 0, or 5 of 5 available, nothing is appended. An empty group gets
        /// an untagged placeholder node so it still shows a child.
        /// </summary>
        private void AddSourceNode(NamingTokenCatalog catalog, NamingTokenSource source, string title)
        {
            var sourceNode = new TreeNode(title);
            foreach (var option in catalog.GetOptions(source))
            {
                var countText = option.ScopeCount > 0
                    && option.AvailableCount < option.ScopeCount
                        ? "  (" + option.AvailableCount + "/" + option.ScopeCount + ")"
                        : string.Empty;
                var child = new TreeNode(option.DisplayName + countText);
                child.Tag = option;
                sourceNode.Nodes.Add(child);
            }
            if (sourceNode.Nodes.Count == 0)
            {
                var empty = new TreeNode("No fields available on the selected sheets");
                empty.ForeColor = ZalnetraUi.TextMuted;
                sourceNode.Nodes.Add(empty);
            }
            availableTree.Nodes.Add(sourceNode);
        }

        /// <summary>
        /// Only a node tagged with an option adds anything. The component is listed under the
        /// option's `DisplayName`, without the count suffix, and contributes `InsertText` to the
        /// template.
        /// </summary>
        private void AddSelectedField()
        {
            var option = availableTree.SelectedNode == null
                ? null
                : availableTree.SelectedNode.Tag as NamingTokenOption;
            if (option == null) return;
            AddComponent(option.DisplayName, option.InsertText);
        }

        /// <summary>
        /// Empty input is ignored, but whitespace is accepted. The text goes into the template
        /// verbatim; the list shows it with a "Fixed text · " label. The box is cleared only after
        /// a successful add.
        /// </summary>
        private void AddFixedText()
        {
            var text = customTextBox.Text ?? string.Empty;
            if (text.Length == 0) return;
            AddComponent("Fixed text · " + text, text);
            customTextBox.Clear();
        }

        /// <summary>
        /// Keeps the rule that the last component has a blank separator. Before appending, a blank
        /// separator on the current last component is filled with the default. Example: with [A ""]
        /// and default "_", adding B gives [A "_", B ""]. The new component is then selected, which
        /// loads its blank separator into the box.
        /// </summary>
        private void AddComponent(string displayName, string templateText)
        {
            if (definition.Components.Count > 0)
            {
                var last = definition.Components[definition.Components.Count - 1];
                if (string.IsNullOrEmpty(last.SeparatorAfter))
                    last.SeparatorAfter = defaultSeparatorTextBox.Text ?? string.Empty;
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
        /// `direction` is -1 for up and +1 for down. A move with no selection, or one that would
        /// leave the list, does nothing. The component keeps its own separator when moved, unless
        /// the move involves the last position: then the two separators are exchanged so the last
        /// item stays blank.
        /// </summary>
        private void MoveSelected(int direction)
        {
            var index = componentList.SelectedIndex;
            var target = index + direction;
            if (index < 0 || target < 0 || target >= definition.Components.Count) return;
            var component = definition.Components[index];
            // Example: with [A "_", B "-", C ""], moving C up (index 2, target 1) gives C "-" and
            // B "", then reorders to [A "_", C "-", B ""]. B is now last and still blank.
            if (Math.Max(index, target) == definition.Components.Count - 1)
            {
                var other = definition.Components[target];
                var separator = component.SeparatorAfter;
                component.SeparatorAfter = other.SeparatorAfter;
                other.SeparatorAfter = separator;
            }
            // Direction is ±1, so removing and then reinserting at `target` swaps two neighbours.
            definition.Components.RemoveAt(index);
            definition.Components.Insert(target, component);
            RefreshComponentList(target);
        }

        /// <summary>
        /// The selection stays at the same index after a removal, or moves to the new last item, or
        /// to -1 when the list becomes empty. Removing the last item clears the new last separator:
        /// [A "_", B ""] minus B gives [A ""]. Removing a middle item leaves its predecessor's
        /// separator unchanged.
        /// </summary>
        private void RemoveSelected()
        {
            var index = componentList.SelectedIndex;
            if (index < 0) return;
            definition.Components.RemoveAt(index);
            if (definition.Components.Count > 0 && index == definition.Components.Count)
                definition.Components[index - 1].SeparatorAfter = string.Empty;
            RefreshComponentList(Math.Min(index, definition.Components.Count - 1));
        }

        /// <summary>
        /// Rebuilds every item from the definition and restores the requested selection only if it
        /// is in range. Setting `SelectedIndex` raises `SelectedIndexChanged`, which loads that
        /// component's separator. The preview is refreshed at the end in every case.
        /// </summary>
        private void RefreshComponentList(int selectedIndex)
        {
            componentList.BeginUpdate();
            try
            {
                componentList.Items.Clear();
                for (int i = 0; i < definition.Components.Count; i++)
                {
                    var component = definition.Components[i];
                    componentList.Items.Add(component.DisplayName);
                }
            }
            finally { componentList.EndUpdate(); }
            if (selectedIndex >= 0 && selectedIndex < componentList.Items.Count)
                componentList.SelectedIndex = selectedIndex;
            RefreshPreview();
        }

        /// <summary>
        /// With no selection, the separator box is disabled and emptied.
        /// </summary>
        private void LoadSelectedSeparator()
        {
            int index = componentList.SelectedIndex;
            selectedSeparatorTextBox.Enabled = index >= 0;
            selectedSeparatorTextBox.Text = index < 0
                ? string.Empty
                : definition.Components[index].SeparatorAfter ?? string.Empty;
        }

        /// <summary>
        /// Only the preview is refreshed, not the list, because the list shows display names and
        /// not separators. The range check covers a selection that no longer matches the
        /// definition.
        /// </summary>
        private void SaveSelectedSeparator()
        {
            int index = componentList.SelectedIndex;
            if (index < 0 || index >= definition.Components.Count) return;
            var separator = selectedSeparatorTextBox.Text ?? string.Empty;
            if (string.Equals(definition.Components[index].SeparatorAfter, separator, StringComparison.Ordinal))
                return;
            definition.Components[index].SeparatorAfter = separator;
            RefreshPreview();
        }

        /// <summary>
        /// Prefix and suffix are copied into the definition first because `ToTemplate` reads them
        /// from there. The preview has three modes: the mixed view, no sheet, or a sheet.
        /// </summary>
        private void RefreshPreview()
        {
            definition.Prefix = prefixTextBox.Text;
            definition.Suffix = suffixTextBox.Text;
            var template = definition.ToTemplate();
            if (mixedPreviewView != null)
            {
                try
                {
                    // Any call that does not throw is reported as valid. An exception shows its
                    // message in red and puts the raw template in the preview box.
                    previewTextBox.Text = MixedNaming.Resolve(document, mixedPreviewView, template);
                    validationLabel.Text = "Live Preview · " + mixedPreviewView.Name + " · filename is valid.";
                    validationLabel.ForeColor = ZalnetraUi.Positive;
                }
                catch (Exception ex)
                {
                    previewTextBox.Text = template;
                    validationLabel.Text = ex.Message;
                    validationLabel.ForeColor = ZalnetraUi.Danger;
                }
                return;
            }
            // With no sheet, the raw template is shown. It is flagged as an error only when there
            // are no components; otherwise the note is muted.
            if (previewSheet == null)
            {
                previewTextBox.Text = template;
                validationLabel.Text = definition.Components.Count == 0
                    ? "Add at least one field or fixed-text component."
                    : "Preview uses the naming template because no sheet is available.";
                validationLabel.ForeColor = definition.Components.Count == 0
                    ? ZalnetraUi.Danger : ZalnetraUi.TextMuted;
                return;
            }
            var resolver = new RevitNamingContext(document, previewSheet, documentCache);
            // The template engine renders the template and resolves each token through the sheet's
            // naming context.
            var result = new NamingTemplateEngine().Render(template, resolver.Resolve);
            previewTextBox.Text = result.FileName;
            // A render counts as valid only if the engine reports it valid and the filename is not
            // blank.
            if (result.IsValid && !string.IsNullOrWhiteSpace(result.FileName))
            {
                validationLabel.Text = "Live Preview · " + previewSheet.SheetNumber + " · filename is valid.";
                validationLabel.ForeColor = ZalnetraUi.Positive;
                return;
            }
            // Missing tokens, unknown tokens and template errors are joined with " · ". If the
            // render is invalid but none are listed, the blank filename is reported instead.
            var issues = new List<string>();
            issues.AddRange(result.MissingTokens.Select(value => "Missing " + value));
            issues.AddRange(result.UnknownTokens.Select(value => "Unknown " + value));
            issues.AddRange(result.TemplateErrors);
            validationLabel.Text = issues.Count == 0
                ? "Filename cannot be empty."
                : string.Join(" · ", issues.ToArray());
            validationLabel.ForeColor = ZalnetraUi.Danger;
        }

        /// <summary>
        /// Only a blank or whitespace-only template is refused. Errors shown in the preview do not
        /// block Apply.
        /// </summary>
        private void ApplyAndClose()
        {
            definition.Prefix = prefixTextBox.Text;
            definition.Suffix = suffixTextBox.Text;
            var template = definition.ToTemplate();
            if (string.IsNullOrWhiteSpace(template))
            {
                ZalnetraUi.ShowReport(
                    this,
                    "Set Naming System",
                    "Naming Required",
                    "Add at least one field or fixed-text component before applying the naming system.");
                return;
            }
            NamingTemplate = template;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Selected ids are tried in order, and ids whose element is not a `ViewSheet` are skipped.
        /// Without a sheet among them, the cache's representative sheet is used; the result is null
        /// when there is no cache.
        /// </summary>
        private static ViewSheet ResolvePreviewSheet(
            Document document,
            IList<ElementId> selectedIds,
            SmartExporterDocumentCache documentCache)
        {
            if (selectedIds != null)
            {
                foreach (var id in selectedIds)
                {
                    var sheet = document.GetElement(id) as ViewSheet;
                    if (sheet != null) return sheet;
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
        /// Builds on `CreateButton` and adds a fixed width and a small margin for the narrow
        /// command column.
        /// </summary>
        private static Button CreateCommandButton(string text)
        {
            var button = CreateButton(text);
            button.Width = 94;
            button.Margin = new Padding(2, 3, 2, 3);
            return button;
        }
    }
}
