/*
 * Shows a document's views, sheets, legends and schedules in a WPF tree, alongside user-made
 * groups ("My Groups") that are stored per document. AcceptSnapshot takes each new catalog and
 * indexes its items by unique id. When the document key changes, it also loads that document's
 * saved state and restores the checked and selected ids that still exist. RebuildTree recreates
 * only the root nodes, each with a placeholder child; real children are built in OnNodeExpanded
 * when a node opens, and node keys in _expandedKeys carry expansion across rebuilds. Mouse, glyph,
 * menu and drop handlers change the selection or folders, then call SaveState and usually
 * RebuildTree, while open, action and refresh requests go to ZentanorProjectBrowserRuntime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Zalnetra.ZentanorProjectBrowser
{
    /// <summary>
    /// Each of the four public methods checks _disposed first and returns early once DisposePane
    /// has run.
    /// </summary>
    internal sealed class ZentanorProjectBrowserPane : UserControl
    {
        /// <summary>
        /// Custom data format for drags that start in this tree; OnTreeDragOver and OnTreeDrop only
        /// react to data carrying this format, so drags from elsewhere show no effect.
        /// </summary>
        private const string DragFormat = "ZALNETRA.BRIVOTOBrowser.Item";
        /// <summary>
        /// Loads and saves per-document state keyed by the snapshot's DocumentKey.
        /// </summary>
        private readonly BrowserStateStore _stateStore;
        /// <summary>
        /// Never null: the constructor and AcceptSnapshot substitute an empty snapshot.
        /// </summary>
        private BrowserSnapshot _snapshot;
        /// <summary>
        /// Folders, label pattern, remembered output folder and sheet, and persisted
        /// checked/selected ids; replaced only when the document key changes.
        /// </summary>
        private BrowserState _state;
        /// <summary>
        /// Holds checked and selected ids separately; RequestSelection sends its Effective set, and
        /// SaveState copies both sets into _state.
        /// </summary>
        private readonly BrowserSelection _selection = new BrowserSelection();
        private readonly TextBox _searchBox;
        private readonly ComboBox _kindFilter;
        private readonly Button _refreshButton;
        private readonly TreeView _tree;
        private readonly TextBlock _status;
        /// <summary>
        /// Debounce for the search box: each keystroke restarts it, so the rebuild runs 160 ms
        /// after the last keystroke rather than once per character.
        /// </summary>
        private readonly DispatcherTimer _searchDelay;
        /// <summary>
        /// Keys of expanded nodes such as "kind:View", "groups" or "folder:&lt;id&gt;", compared
        /// ignoring case; needed because every rebuild creates new TreeViewItems that do not carry
        /// the old IsExpanded values.
        /// </summary>
        private readonly HashSet<string> _expandedKeys;
        /// <summary>
        /// Unique id to snapshot item, refilled on every snapshot; used to resolve folder
        /// references, drops and stored ids; items with an empty id are left out.
        /// </summary>
        private readonly Dictionary<string, BrowserItem> _itemsById;
        /// <summary>
        /// Mouse-down position in tree coordinates; null means no drag may start from the next
        /// mouse move.
        /// </summary>
        private Point? _dragOrigin;
        /// <summary>
        /// Unique id of the item row under the press; stays null for folders and roots, so only
        /// item rows can be dragged.
        /// </summary>
        private string _dragItemId;
        private bool _disposed;

        public ZentanorProjectBrowserPane() : this(new BrowserStateStore()) { }

        /// <summary>
        /// Builds a four-row grid: header 30 px, toolbar 34 px, the tree filling the rest, and a 24
        /// px status bar.
        /// </summary>
        internal ZentanorProjectBrowserPane(BrowserStateStore stateStore)
        {
            _stateStore = stateStore;
            // An empty snapshot lets every later method read _snapshot without a null check before
            // the first AcceptSnapshot.
            _snapshot = BrowserSnapshot.Empty("Open a project to browse its views");
            _state = new BrowserState();
            _expandedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _itemsById = new Dictionary<string, BrowserItem>(StringComparer.OrdinalIgnoreCase);
            MinWidth = 180;
            MinHeight = 220;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            FontFamily = SystemFonts.MessageFontFamily;
            FontSize = SystemFonts.MessageFontSize;
            ZentanorProjectBrowserTheme.Apply(this);
            SetResourceReference(BackgroundProperty, "Ppb.Window");
            SetResourceReference(ForegroundProperty, "Ppb.Text");

            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30d) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(34d) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1d, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(24d) });
            Content = root;

            var header = BuildHeader();
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            // Columns: search box fills, 6 px gap, 86 px kind filter, 4 px gap, 52 px Refresh
            // button.
            var toolbar = new Grid { Margin = new Thickness(5, 4, 5, 3) };
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6d) });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86d) });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4d) });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52d) });
            _searchBox = new TextBox { MinWidth = 70, Padding = new Thickness(5, 2, 5, 2), ToolTip = "Search names, numbers and view types" };
            ApplyInputStyle(_searchBox);
            _searchBox.TextChanged += OnSearchChanged;
            Grid.SetColumn(_searchBox, 0);
            toolbar.Children.Add(_searchBox);
            // The filter strings must equal the labels passed to AddCatalogRoot, because filtering
            // compares them as strings; "All" also adds the My Groups root.
            _kindFilter = new ComboBox
            {
                Padding = new Thickness(4, 1, 4, 1),
                ItemsSource = new[] { "All", "Views", "Sheets", "Legends", "Schedules" },
                SelectedIndex = 0,
                ToolTip = "Choose what this browser shows"
            };
            ApplyInputStyle(_kindFilter);
            // A kind change rebuilds at once, without going through the search debounce.
            _kindFilter.SelectionChanged += (sender, args) => RebuildTree();
            Grid.SetColumn(_kindFilter, 2);
            toolbar.Children.Add(_kindFilter);
            _refreshButton = new Button { Content = "Refresh", Padding = new Thickness(4, 1, 4, 1), ToolTip = "Read the view catalog from Revit" };
            ApplyButtonStyle(_refreshButton);
            // Passes true, unlike the automatic requests from OnLoaded, OnVisibilityChanged and
            // OnGotKeyboardFocus, which pass false.
            _refreshButton.Click += (sender, args) => { ShowStatus("Refreshing…", false); ZentanorProjectBrowserRuntime.RequestRefresh(true); };
            Grid.SetColumn(_refreshButton, 4);
            toolbar.Children.Add(_refreshButton);
            Grid.SetRow(toolbar, 1);
            root.Children.Add(toolbar);

            _tree = new TreeView
            {
                BorderThickness = new Thickness(0),
                Padding = new Thickness(2),
                AllowDrop = true,
                Background = Brushes.Transparent
            };
            VirtualizingPanel.SetIsVirtualizing(_tree, true);
            VirtualizingPanel.SetVirtualizationMode(_tree, VirtualizationMode.Recycling);
            ScrollViewer.SetCanContentScroll(_tree, true);
            ScrollViewer.SetHorizontalScrollBarVisibility(_tree, ScrollBarVisibility.Auto);
            ScrollViewer.SetVerticalScrollBarVisibility(_tree, ScrollBarVisibility.Auto);
            // A preview (tunnelling) handler runs before the row's own handlers; it sets Handled
            // on item rows, so the TreeView's built-in selection never acts on them and
            // PaintSelection draws selection instead.
            _tree.PreviewMouseLeftButtonDown += OnTreeMouseDown;
            _tree.PreviewMouseMove += OnTreeMouseMove;
            _tree.MouseDoubleClick += OnTreeDoubleClick;
            _tree.DragOver += OnTreeDragOver;
            _tree.Drop += OnTreeDrop;
            Grid.SetRow(_tree, 2);
            root.Children.Add(_tree);

            var statusBorder = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(5, 2, 5, 2) };
            statusBorder.SetResourceReference(Border.BorderBrushProperty, "Ppb.Border");
            _status = new TextBlock { Text = "Ready", TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            _status.SetResourceReference(ForegroundProperty, "Ppb.MutedText");
            statusBorder.Child = _status;
            Grid.SetRow(statusBorder, 3);
            root.Children.Add(statusBorder);

            // This DispatcherTimer constructor starts the timer right away, so the Stop on the
            // next line keeps it from firing once without any typing.
            _searchDelay = new DispatcherTimer(TimeSpan.FromMilliseconds(160), DispatcherPriority.Background, OnSearchDelay, Dispatcher);
            _searchDelay.Stop();
            Loaded += OnLoaded;
            IsVisibleChanged += OnVisibilityChanged;
            GotKeyboardFocus += OnGotKeyboardFocus;
            // With the empty snapshot this shows four roots reading "(0)" without expanders, plus
            // My Groups.
            RebuildTree();
        }

        /// <summary>
        /// A null snapshot becomes an empty one. When the document key is unchanged (ignoring
        /// case), state, expansion and selection stay as they are and only the id index is
        /// refilled. On a document switch, stored ids are filtered against the new items. Example:
        /// stored checked ids {A, B}, and the new snapshot lacks B, so only A is restored.
        /// </summary>
        public void AcceptSnapshot(BrowserSnapshot snapshot)
        {
            if (_disposed) return;
            var next = snapshot ?? BrowserSnapshot.Empty("No project is open");
            bool documentChanged = !string.Equals(_snapshot.DocumentKey, next.DocumentKey, StringComparison.OrdinalIgnoreCase);
            _snapshot = next;
            _itemsById.Clear();
            for (int i = 0; i < next.Items.Count; i++)
            {
                BrowserItem item = next.Items[i];
                if (!string.IsNullOrEmpty(item.UniqueId)) _itemsById[item.UniqueId] = item;
            }
            if (documentChanged)
            {
                // An empty key gets a fresh in-memory state instead of a stored one.
                _state = string.IsNullOrEmpty(next.DocumentKey) ? new BrowserState() : _stateStore.Load(next.DocumentKey);
                _expandedKeys.Clear();
                _selection.Clear();
                if (_state.CheckedItemIds != null) _selection.Checked.UnionWith(_state.CheckedItemIds.Where(id => _itemsById.ContainsKey(id)));
                if (_state.SelectedItemIds != null) _selection.Selected.UnionWith(_state.SelectedItemIds.Where(id => _itemsById.ContainsKey(id)));
            }
            RebuildTree();
            // Example: 42 items in a document titled "Tower" gives "42 items · Tower"; with no
            // items only the title is shown.
            ShowStatus(next.Items.Count == 0 ? next.DocumentTitle : next.Items.Count + " items · " + next.DocumentTitle, false);
        }

        /// <summary>
        /// Only updates the status text; the tree keeps the old catalog until a new snapshot
        /// arrives through AcceptSnapshot.
        /// </summary>
        public void MarkCatalogDirty()
        {
            if (_disposed) return;
            ShowStatus("Project changed · refresh when needed", false);
        }

        public void ShowStatus(string message, bool error)
        {
            if (_disposed) return;
            _status.Text = string.IsNullOrWhiteSpace(message) ? "Ready" : message;
            // Switches the status colour by resource key, so a later theme change still recolours
            // it.
            _status.SetResourceReference(ForegroundProperty, error ? "Ppb.Danger" : "Ppb.MutedText");
        }

        /// <summary>
        /// Drops the snapshot's SourceDocument reference, stops any pending search rebuild, and
        /// detaches the pane-level event handlers.
        /// </summary>
        public void DisposePane()
        {
            if (_disposed) return;
            _disposed = true;
            _snapshot.SourceDocument = null;
            _searchDelay.Stop();
            _searchDelay.Tick -= OnSearchDelay;
            Loaded -= OnLoaded;
            IsVisibleChanged -= OnVisibilityChanged;
            GotKeyboardFocus -= OnGotKeyboardFocus;
        }


        /// <summary>
        /// True while a debounced search rebuild is still waiting to run.
        /// </summary>
        internal bool HasPendingWork { get { return !_disposed && _searchDelay.IsEnabled; } }

        /// <summary>
        /// Three columns: a 20 px logo, a title that trims with an ellipsis, and a right-aligned
        /// version label. A null logo source leaves an empty 16 px slot.
        /// </summary>
        private Border BuildHeader()
        {
            var header = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(5, 3, 5, 3) };
            header.SetResourceReference(BackgroundProperty, "Ppb.Panel");
            header.SetResourceReference(Border.BorderBrushProperty, "Ppb.Border");
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20d) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var logo = new Image { Width = 16, Height = 16, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center, Source = LoadLogo() };
            Grid.SetColumn(logo, 0);
            grid.Children.Add(logo);
            var title = new TextBlock { Text = "BRIVOTO Browser", VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeights.Normal };
            title.SetResourceReference(ForegroundProperty, "Ppb.Text");
            Grid.SetColumn(title, 1);
            grid.Children.Add(title);
            // One point smaller than the pane font, but never under 10: pane 12 gives 11, pane 9
            // gives 10.
            var version = new TextBlock { Text = "0.2.13", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, FontSize = Math.Max(10d, FontSize - 1d) };
            version.SetResourceReference(ForegroundProperty, "Ppb.MutedText");
            Grid.SetColumn(version, 2);
            grid.Children.Add(version);
            header.Child = grid;
            return header;
        }

        /// <summary>
        /// Records expansion from the current nodes before clearing them, then recreates the roots
        /// in a fixed order: Views, Sheets, Legends, Schedules, and My Groups only under "All".
        /// Children are filled lazily when a node expands.
        /// </summary>
        private void RebuildTree()
        {
            if (_disposed || _tree == null) return;
            CaptureExpanded(_tree.Items);
            _tree.Items.Clear();
            // Falls back to "All" and an empty query if either control is missing.
            string selectedFilter = _kindFilter == null || _kindFilter.SelectedItem == null ? "All" : _kindFilter.SelectedItem.ToString();
            string query = _searchBox == null ? string.Empty : _searchBox.Text.Trim();
            AddCatalogRoot(BrowserItemKind.View, "Views", selectedFilter, query);
            AddCatalogRoot(BrowserItemKind.Sheet, "Sheets", selectedFilter, query);
            AddCatalogRoot(BrowserItemKind.Legend, "Legends", selectedFilter, query);
            AddCatalogRoot(BrowserItemKind.Schedule, "Schedules", selectedFilter, query);
            if (selectedFilter == "All")
            {
                TreeViewItem groups = NewNode("My Groups", new NodeTag(NodeType.GroupsRoot, "groups", null, null, null));
                // The placeholder is added only when top-level folders exist, so an empty group
                // root shows no expander.
                if (_state.Folders.Count > 0) AddPlaceholder(groups);
                groups.ContextMenu = BuildGroupsRootMenu();
                RestoreExpansion(groups);
                _tree.Items.Add(groups);
            }
        }

        /// <summary>
        /// Skipped when the filter names another kind, and also when a non-empty search matches
        /// nothing. Without a search, an empty kind still shows "(0)" but gets no expander.
        /// Example: query "lvl" matching 3 sheets gives "Sheets  (3)".
        /// </summary>
        private void AddCatalogRoot(BrowserItemKind kind, string label, string selectedFilter, string query)
        {
            if (selectedFilter != "All" && selectedFilter != label) return;
            int count = CountMatches(kind, query);
            if (count == 0 && !string.IsNullOrEmpty(query)) return;
            // The enum name forms the key, e.g. "kind:Sheet", so expansion survives a change of
            // label or count.
            string key = "kind:" + kind;
            TreeViewItem node = NewNode(label + "  (" + count + ")", new NodeTag(NodeType.CatalogRoot, key, kind, null, null));
            if (count > 0) AddPlaceholder(node);
            RestoreExpansion(node);
            _tree.Items.Add(node);
        }

        /// <summary>
        /// Every node, including item rows, gets the Expanded handler, so lazy filling works at any
        /// depth.
        /// </summary>
        private TreeViewItem NewNode(string header, NodeTag tag)
        {
            var node = new TreeViewItem
            {
                Header = header,
                Tag = tag,
                Padding = new Thickness(1),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                FontWeight = FontWeights.Normal
            };
            node.SetResourceReference(Control.ForegroundProperty, "Ppb.Text");
            node.Expanded += OnNodeExpanded;
            return node;
        }

        /// <summary>
        /// A disabled, 1 px high child that only makes the expander arrow appear; HasPlaceholder
        /// recognises it by its shared sentinel tag.
        /// </summary>
        private void AddPlaceholder(TreeViewItem node)
        {
            node.Items.Add(new TreeViewItem { Header = string.Empty, Tag = Placeholder.Value, Height = 1, IsEnabled = false });
        }

        /// <summary>
        /// Records the node as expanded, then swaps the placeholder for real children once; later
        /// expansions find no placeholder and keep the children already built. RestoreExpansion and
        /// BeginCreateGroup also call it directly with a blank RoutedEventArgs.
        /// </summary>
        private void OnNodeExpanded(object sender, RoutedEventArgs args)
        {
            var node = sender as TreeViewItem;
            var tag = node == null ? null : node.Tag as NodeTag;
            if (node == null || tag == null) return;
            _expandedKeys.Add(tag.Key);
            if (!HasPlaceholder(node)) return;
            node.Items.Clear();
            if (tag.Type == NodeType.CatalogRoot && tag.Kind.HasValue) PopulateCatalogNode(node, tag.Kind.Value);
            else if (tag.Type == NodeType.GroupsRoot) for (int i = 0; i < _state.Folders.Count; i++) AddFolderNode(node, _state.Folders[i]);
            else if (tag.Type == NodeType.Folder && tag.Folder != null) PopulateFolderNode(node, tag.Folder);
            // TreeViewItem.Expanded bubbles, so without this the handlers on ancestor nodes would
            // also run for this expansion.
            args.Handled = true;
        }

        /// <summary>
        /// Adds matching items in snapshot order without a folder id, which gives keys of the form
        /// "item::&lt;id&gt;".
        /// </summary>
        private void PopulateCatalogNode(TreeViewItem parent, BrowserItemKind kind)
        {
            string query = _searchBox.Text.Trim();
            for (int i = 0; i < _snapshot.Items.Count; i++)
            {
                BrowserItem item = _snapshot.Items[i];
                if (item.Kind == kind && item.Matches(query)) parent.Items.Add(NewItemNode(item, null));
            }
        }

        /// <summary>
        /// Hides a folder when neither its name, its resolved items nor any descendant matches the
        /// search. The count covers every stored reference, including unresolved ones, whatever the
        /// query. Example: a folder "Plans" with 5 references shows "Plans  (5)".
        /// </summary>
        private void AddFolderNode(ItemsControl parent, BrowserFolder folder)
        {
            if (!FolderMatches(folder, _searchBox.Text.Trim())) return;
            string key = "folder:" + folder.Id;
            string label = folder.Name + "  (" + folder.Items.Count + ")";
            TreeViewItem node = NewNode(label, new NodeTag(NodeType.Folder, key, null, folder, null));
            // A placeholder is added only when there is something to show, so empty folders have
            // no expander.
            if (folder.Children.Count > 0 || folder.Items.Count > 0) AddPlaceholder(node);
            node.ContextMenu = BuildFolderMenu(folder);
            node.AllowDrop = true;
            RestoreExpansion(node);
            parent.Items.Add(node);
        }

        /// <summary>
        /// Subfolders are listed before items. Unresolved references appear as "Unavailable item"
        /// rows, but only when no search is active.
        /// </summary>
        private void PopulateFolderNode(TreeViewItem parent, BrowserFolder folder)
        {
            for (int i = 0; i < folder.Children.Count; i++) AddFolderNode(parent, folder.Children[i]);
            string query = _searchBox.Text.Trim();
            for (int i = 0; i < folder.Items.Count; i++)
            {
                BrowserReference reference = folder.Items[i];
                BrowserItem item;
                // The folder id is passed on so that the same item placed in two folders gets two
                // distinct node keys.
                if (_itemsById.TryGetValue(reference.UniqueId, out item)) { if (item.Matches(query)) parent.Items.Add(NewItemNode(item, folder.Id)); continue; }
                if (!string.IsNullOrEmpty(query)) continue;
                TreeViewItem missing = NewNode("Unavailable item", new NodeTag(NodeType.Unavailable, "missing:" + reference.UniqueId, null, null, null));
                missing.SetResourceReference(ForegroundProperty, "Ppb.MutedText");
                parent.Items.Add(missing);
            }
        }

        /// <summary>
        /// Key "item:&lt;folderId&gt;:&lt;uniqueId&gt;"; a null folderId concatenates as empty,
        /// giving "item::&lt;id&gt;" for catalog rows. The string header from NewNode is replaced
        /// below by a panel holding a checkbox glyph and the label.
        /// </summary>
        private TreeViewItem NewItemNode(BrowserItem item, string folderId)
        {
            var node = NewNode(BrowserStateCore.FormatLabel(item, _state.LabelPattern), new NodeTag(NodeType.Item, "item:" + folderId + ":" + item.UniqueId, item.Kind, null, item));
            var header = new StackPanel { Orientation = Orientation.Horizontal, Background = Brushes.Transparent };
            var check = new CheckBox
            {
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 6, 0),
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Focusable = false,
                IsChecked = _selection.Checked.Contains(item.UniqueId),
                IsTabStop = false,
                Tag = item.UniqueId
            };
            check.SetResourceReference(Control.BackgroundProperty, "Ppb.Input");
            check.SetResourceReference(Control.ForegroundProperty, "Ppb.Text");
            check.SetResourceReference(Control.BorderBrushProperty, "Ppb.Border");
            check.Template = CheckTemplate();
            // Swallows every left press on the checkbox, so it never toggles itself. Only presses
            // inside the glyph border change the checked set, through CheckGlyph; Shift is passed
            // for range checking, and SyncSelection then sets IsChecked.
            check.PreviewMouseLeftButtonDown += (sender, e) => { CheckGlyph(check, item.UniqueId, e.GetPosition(check), (Keyboard.Modifiers & ModifierKeys.Shift) != 0); e.Handled = true; };
            header.Children.Add(check);
            header.Children.Add(new TextBlock { Text = BrowserStateCore.FormatLabel(item, _state.LabelPattern), VerticalAlignment = VerticalAlignment.Center });
            node.Header = header;
            // Right-clicking a row that is neither selected nor checked makes it the only
            // selection before the menu opens, so the menu actions apply to it. Right-clicking a
            // row already in either set keeps the current sets.
            node.PreviewMouseRightButtonDown += (sender, args) => { if (!_selection.Selected.Contains(item.UniqueId) && !_selection.Checked.Contains(item.UniqueId)) { _selection.Row(item.UniqueId, VisibleOrder(), false, false); SyncSelection(); SaveState(); } };
            PaintSelection(node, item.UniqueId);
            node.ToolTip = item.TypeName + " · " + item.ElementId;
            node.ContextMenu = BuildItemMenu(item, folderId);
            return node;
        }

        /// <summary>
        /// The only action on the groups root is creating a top-level group (parent id null).
        /// </summary>
        private ContextMenu BuildGroupsRootMenu()
        {
            var menu = NewContextMenu();
            var item = NewMenuItem("New Group");
            item.Click += (sender, args) => BeginCreateGroup(null);
            menu.Items.Add(item);
            return menu;
        }

        /// <summary>
        /// Subgroup, rename and delete all act on the captured folder.
        /// </summary>
        private ContextMenu BuildFolderMenu(BrowserFolder folder)
        {
            var menu = NewContextMenu();
            var sub = NewMenuItem("New Subgroup");
            sub.Click += (sender, args) => BeginCreateGroup(folder.Id);
            menu.Items.Add(sub);
            var rename = NewMenuItem("Rename");
            rename.Click += (sender, args) => BeginRenameFolder(folder);
            menu.Items.Add(rename);
            var delete = NewMenuItem("Delete Group");
            delete.Click += (sender, args) =>
            {
                // Nothing is saved or rebuilt when RemoveFolder reports false.
                if (BrowserStateCore.RemoveFolder(_state, folder.Id)) { SaveState(); RebuildTree(); ShowStatus("Group removed · Revit model unchanged", false); }
            };
            menu.Items.Add(delete);
            return menu;
        }

        /// <summary>
        /// Open acts on this row alone. Place and the exports act on the whole effective selection
        /// through RequestSelection, not on the clicked row. Remove from Group appears only on rows
        /// shown inside a folder.
        /// </summary>
        private ContextMenu BuildItemMenu(BrowserItem item, string folderId)
        {
            var menu = NewContextMenu();
            var open = NewMenuItem("Open");
            open.Click += (sender, args) => ZentanorProjectBrowserRuntime.RequestOpen(item.UniqueId);
            menu.Items.Add(open);
            var place = NewMenuItem("Place checked / selected on sheet...");
            place.Click += (sender, args) => RequestSelection(BrowserAction.Place);
            menu.Items.Add(place);
            var exporter = NewMenuItem("Send checked / selected items to Smart Exporter");
            exporter.Click += (sender, args) => RequestSelection(BrowserAction.Exporter);
            menu.Items.Add(exporter);
            var excel = NewMenuItem("Export checked / selected schedules to Excel (.xlsx)...");
            excel.Click += (sender, args) => RequestSelection(BrowserAction.Excel);
            menu.Items.Add(excel);
            var image = NewMenuItem("Export checked / selected schedule tables to PNG...");
            image.Click += (sender, args) => RequestSelection(BrowserAction.Image);
            menu.Items.Add(image);
            // Opening the menu reports the current counts, e.g. "3 checked | 1 selected. Checked
            // items take precedence."
            menu.Opened += (sender, args) => ShowStatus(_selection.Checked.Count + " checked | " + _selection.Selected.Count + " selected. Checked items take precedence.", false);
            var add = NewMenuItem("Add to Group");
            AddFolderMenuItems(add, _state.Folders, item);
            // Disabled when no folders exist.
            add.IsEnabled = add.Items.Count > 0;
            menu.Items.Add(add);
            if (!string.IsNullOrEmpty(folderId))
            {
                var remove = NewMenuItem("Remove from Group");
                remove.Click += (sender, args) => { if (BrowserStateCore.RemoveItem(_state, folderId, item.UniqueId)) { SaveState(); RebuildTree(); } };
                menu.Items.Add(remove);
            }
            return menu;
        }

        /// <summary>
        /// Mirrors the folder hierarchy as nested menu items; a folder that has children is both
        /// clickable and a submenu. MenuItem.Click bubbles, so Handled is set to stop parent
        /// folders' items from also adding the item.
        /// </summary>
        private void AddFolderMenuItems(ItemsControl parent, IList<BrowserFolder> folders, BrowserItem item)
        {
            for (int i = 0; i < folders.Count; i++)
            {
                var folder = folders[i];
                var menu = NewMenuItem(folder.Name);
                BrowserFolder captured = folder;
                menu.Click += (sender, args) => { args.Handled = true; if (BrowserStateCore.AddItem(_state, captured.Id, item)) { SaveState(); RebuildTree(); } };
                parent.Items.Add(menu);
                if (folder.Children.Count > 0) AddFolderMenuItems(menu, folder.Children, item);
            }
        }

        /// <summary>
        /// The owner is "groups" or "folder:&lt;parentId&gt;"; nothing happens if that node is not
        /// in the tree, e.g. when it is filtered out. The owner is expanded and filled first, so
        /// the editor inserted at the top is not cleared by a later replacement of the placeholder.
        /// </summary>
        private void BeginCreateGroup(string parentId)
        {
            TreeViewItem owner = FindNode(string.IsNullOrEmpty(parentId) ? "groups" : "folder:" + parentId);
            if (owner == null) return;
            owner.IsExpanded = true;
            if (HasPlaceholder(owner)) OnNodeExpanded(owner, new RoutedEventArgs());
            var editor = NewInlineEditor("New Group");
            var editNode = new TreeViewItem { Header = editor };
            owner.Items.Insert(0, editNode);
            editor.KeyDown += (sender, args) =>
            {
                // Enter creates the folder from the raw editor text, saves it, pre-marks the new
                // folder as expanded, and rebuilds; the rebuild discards the editor node. Escape
                // removes the editor without changing anything.
                if (args.Key == Key.Return) { BrowserFolder folder = BrowserStateCore.AddFolder(_state, editor.Text, parentId); SaveState(); _expandedKeys.Add("folder:" + folder.Id); RebuildTree(); args.Handled = true; }
                else if (args.Key == Key.Escape) { owner.Items.Remove(editNode); args.Handled = true; }
            };
            editor.Focus();
            editor.SelectAll();
        }

        /// <summary>
        /// Temporarily replaces the folder's header with a text box. Escape puts back the original
        /// header object; Enter renames, saves and rebuilds. Neither branch runs on focus loss, so
        /// the editor stays until a key is pressed or the tree is rebuilt.
        /// </summary>
        private void BeginRenameFolder(BrowserFolder folder)
        {
            TreeViewItem node = FindNode("folder:" + folder.Id);
            if (node == null) return;
            object originalHeader = node.Header;
            var editor = NewInlineEditor(folder.Name);
            node.Header = editor;
            editor.KeyDown += (sender, args) =>
            {
                if (args.Key == Key.Return) { BrowserStateCore.RenameFolder(_state, folder.Id, editor.Text); SaveState(); RebuildTree(); args.Handled = true; }
                else if (args.Key == Key.Escape) { node.Header = originalHeader; args.Handled = true; }
            };
            editor.Focus();
            editor.SelectAll();
        }

        private TextBox NewInlineEditor(string text)
        {
            var editor = new TextBox { Text = text, MinWidth = 100, Padding = new Thickness(3, 1, 3, 1) };
            ApplyInputStyle(editor);
            return editor;
        }

        /// <summary>
        /// Double-clicks on the checkbox are ignored. Only item rows are opened and marked handled,
        /// so folders and roots keep the default expand-on-double-click.
        /// </summary>
        private void OnTreeDoubleClick(object sender, MouseButtonEventArgs args)
        {
            if (FindAncestor<CheckBox>(args.OriginalSource as DependencyObject) != null) return;
            TreeViewItem node = FindTreeItem(args.OriginalSource as DependencyObject);
            var tag = node == null ? null : node.Tag as NodeTag;
            if (tag != null && tag.Type == NodeType.Item && tag.Item != null) { ZentanorProjectBrowserRuntime.RequestOpen(tag.Item.UniqueId); args.Handled = true; }
        }

        /// <summary>
        /// This runs before the checkbox's own preview handler, because preview events tunnel from
        /// the tree down. A press on a checkbox clears drag state and leaves the handling to
        /// CheckGlyph. Item rows pass the Ctrl and Shift states to Row, with the visible order for
        /// ranges.
        /// </summary>
        private void OnTreeMouseDown(object sender, MouseButtonEventArgs args)
        {
            if (FindAncestor<CheckBox>(args.OriginalSource as DependencyObject) != null) { _dragOrigin = null; _dragItemId = null; return; }
            _dragOrigin = args.GetPosition(_tree);
            TreeViewItem node = FindTreeItem(args.OriginalSource as DependencyObject);
            var tag = node == null ? null : node.Tag as NodeTag;
            if (tag != null && tag.Type == NodeType.Item && tag.Item != null) { _selection.Row(tag.Item.UniqueId, VisibleOrder(), (Keyboard.Modifiers & ModifierKeys.Control) != 0, (Keyboard.Modifiers & ModifierKeys.Shift) != 0); SyncSelection(); SaveState(); args.Handled = true; }
            // Presses on folders and roots record an origin but no id, so OnTreeMouseMove starts
            // no drag from them.
            _dragItemId = tag != null && tag.Type == NodeType.Item && tag.Item != null ? tag.Item.UniqueId : null;
        }

        /// <summary>
        /// A choice reported for a different context key than the current snapshot's is dropped, so
        /// it is not written into this document's state. A null argument leaves the stored value as
        /// it was.
        /// </summary>
        internal void RememberActionChoice(string context, string folder, string sheet)
        {
            if (context != _snapshot.ContextKey) return;
            if (folder != null) _state.ScheduleOutputFolder = folder;
            if (sheet != null) _state.DestinationSheetUniqueId = sheet;
            SaveState();
        }

        /// <summary>
        /// Keeps only effective ids present in the current snapshot, in snapshot order and without
        /// duplicates. Example: effective {B, A, X}, where X is not in the snapshot and the
        /// snapshot order is A, B, gives [A, B]. An empty result blocks every action except
        /// Exporter, which is sent with no ids.
        /// </summary>
        private void RequestSelection(BrowserAction action)
        {
            var chosen = new HashSet<string>(_selection.Effective);
            string[] ids = _snapshot.Items.Where(item => chosen.Contains(item.UniqueId)).Select(item => item.UniqueId).Distinct().ToArray();
            if (ids.Length == 0 && action != BrowserAction.Exporter) { ShowStatus("Select rows or directly check their glyphs first.", true); return; }
            ZentanorProjectBrowserRuntime.RequestAction(new BrowserActionRequest
            {
                ExpectedDocument = _snapshot.SourceDocument,
                Kind = action,
                DocumentKey = _snapshot.DocumentKey,
                ContextKey = _snapshot.ContextKey,
                OutputFolder = _state.ScheduleOutputFolder,
                DestinationSheet = _state.DestinationSheetUniqueId,
                UniqueIds = ids
            });
        }

        /// <summary>
        /// A new template per checkbox: a 16×16 border holding a tick path that is collapsed until
        /// IsChecked is true. The element names are what CheckGlyph looks up.
        /// </summary>
        private static ControlTemplate CheckTemplate()
        {
            var template = new ControlTemplate(typeof(CheckBox));
            var box = new FrameworkElementFactory(typeof(Border));
            box.Name = "__zentanorCheckGlyph";
            box.SetValue(WidthProperty, 16d);
            box.SetValue(HeightProperty, 16d);
            box.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            box.SetResourceReference(Border.BorderBrushProperty, "Ppb.Border");
            box.SetResourceReference(Border.BackgroundProperty, "Ppb.Input");
            var mark = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            mark.Name = "__zentanorCheckMark";
            mark.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse("M 3,8 L 6,11 L 13,4"));
            mark.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 2d);
            mark.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Ppb.Text");
            mark.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            box.AppendChild(mark);
            template.VisualTree = box;
            var glyphChecked = new Trigger { Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, Value = true };
            glyphChecked.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "__zentanorCheckMark"));
            template.Triggers.Add(glyphChecked);
            return template;
        }

        /// <summary>
        /// Hit-tests the press against the glyph border, mapped into checkbox coordinates, so
        /// presses on the checkbox's margin do nothing. Returns false while the template has no
        /// size yet, i.e. before layout.
        /// </summary>
        private bool CheckGlyph(CheckBox check, string id, Point position, bool shift)
        {
            check.ApplyTemplate();
            var glyph = check.Template.FindName("__zentanorCheckGlyph", check) as FrameworkElement;
            if (glyph == null || glyph.ActualWidth <= 0d || glyph.ActualHeight <= 0d) return false;
            Rect bounds = glyph.TransformToAncestor(check).TransformBounds(new Rect(0d, 0d, glyph.ActualWidth, glyph.ActualHeight));
            if (!bounds.Contains(position)) return false;
            _selection.Glyph(id, VisibleOrder(), shift);
            SyncSelection();
            SaveState();
            return true;
        }

        /// <summary>
        /// Item ids in on-screen order, descending only into expanded nodes; Distinct keeps the
        /// first occurrence, so an item shown both in the catalog and in a folder counts once. This
        /// is the order range selection uses.
        /// </summary>
        private IList<string> VisibleOrder()
        {
            return VisibleNodes(_tree.Items).Select(n => ((NodeTag)n.Tag).Item.UniqueId).Distinct().ToList();
        }

        /// <summary>
        /// Collapsed nodes still hold placeholders or old children, so they are not descended into
        /// and hidden rows stay out of the order.
        /// </summary>
        private static IEnumerable<TreeViewItem> VisibleNodes(ItemCollection items)
        {
            foreach (object value in items)
            {
                var node = value as TreeViewItem;
                if (node == null) continue;
                var tag = node.Tag as NodeTag;
                if (tag != null && tag.Type == NodeType.Item && tag.Item != null) yield return node;
                if (!node.IsExpanded) continue;
                foreach (TreeViewItem child in VisibleNodes(node.Items)) yield return child;
            }
        }

        /// <summary>
        /// Walks every node, collapsed ones included, so rows revealed later already show the
        /// current tick and background; nodes without an item are skipped.
        /// </summary>
        private void SyncSelection()
        {
            foreach (TreeViewItem node in AllNodes(_tree.Items))
            {
                NodeTag tag = node.Tag as NodeTag;
                if (tag == null || tag.Item == null) continue;
                var panel = node.Header as StackPanel;
                if (panel != null) foreach (CheckBox check in panel.Children.OfType<CheckBox>()) check.IsChecked = _selection.Checked.Contains(tag.Item.UniqueId);
                PaintSelection(node, tag.Item.UniqueId);
            }
        }

        private static IEnumerable<TreeViewItem> AllNodes(ItemCollection items)
        {
            foreach (object value in items)
            {
                var node = value as TreeViewItem;
                if (node == null) continue;
                yield return node;
                foreach (TreeViewItem child in AllNodes(node.Items)) yield return child;
            }
        }

        /// <summary>
        /// Only selected rows get the raised background; checked-only rows show just the tick.
        /// </summary>
        private void PaintSelection(TreeViewItem node, string id)
        {
            if (_selection.Selected.Contains(id)) node.SetResourceReference(Control.BackgroundProperty, "Ppb.Raised");
            else node.Background = Brushes.Transparent;
        }

        /// <summary>
        /// Follows visual parents for Visual elements and logical parents otherwise, e.g. for a Run
        /// inside a TextBlock, which is not a Visual.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                var typed = current as T;
                if (typed != null) return typed;
                Visual visual = current as Visual;
                current = visual != null ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// A drag starts once the pointer moves 5 px or more on either axis with the button held.
        /// Example: a press at (10,10) and a move to (13,16) gives dy = 6, so the drag starts.
        /// DoDragDrop blocks until the drop ends; the state is then cleared so the next move cannot
        /// start a second drag.
        /// </summary>
        private void OnTreeMouseMove(object sender, MouseEventArgs args)
        {
            if (_dragOrigin == null || args.LeftButton != MouseButtonState.Pressed) return;
            Point position = args.GetPosition(_tree);
            if (Math.Abs(position.X - _dragOrigin.Value.X) < 5d && Math.Abs(position.Y - _dragOrigin.Value.Y) < 5d) return;
            if (string.IsNullOrEmpty(_dragItemId)) return;
            var data = new DataObject(DragFormat, _dragItemId);
            DragDrop.DoDragDrop(_tree, data, DragDropEffects.Copy);
            _dragOrigin = null;
            _dragItemId = null;
        }

        /// <summary>
        /// Copy is shown only over folder nodes and only for this pane's format; everywhere else
        /// shows None.
        /// </summary>
        private void OnTreeDragOver(object sender, DragEventArgs args)
        {
            TreeViewItem node = FindTreeItem(args.OriginalSource as DependencyObject);
            var tag = node == null ? null : node.Tag as NodeTag;
            args.Effects = args.Data.GetDataPresent(DragFormat) && tag != null && tag.Type == NodeType.Folder ? DragDropEffects.Copy : DragDropEffects.None;
            args.Handled = true;
        }

        /// <summary>
        /// Drops on anything but a folder node are ignored. Unknown ids, or AddItem returning
        /// false, save nothing. The target folder is pre-marked expanded so the added item is
        /// visible after the rebuild.
        /// </summary>
        private void OnTreeDrop(object sender, DragEventArgs args)
        {
            TreeViewItem node = FindTreeItem(args.OriginalSource as DependencyObject);
            var tag = node == null ? null : node.Tag as NodeTag;
            if (tag == null || tag.Type != NodeType.Folder || tag.Folder == null) return;
            string id = args.Data.GetData(DragFormat) as string;
            BrowserItem item;
            if (!string.IsNullOrEmpty(id) && _itemsById.TryGetValue(id, out item) && BrowserStateCore.AddItem(_state, tag.Folder.Id, item))
            {
                SaveState();
                _expandedKeys.Add("folder:" + tag.Folder.Id);
                RebuildTree();
            }
            args.Handled = true;
        }

        /// <summary>
        /// A blank query matches every folder. Otherwise a folder matches on a case-insensitive
        /// name substring, or on any resolved item that matches, or recursively on any descendant.
        /// Example: "Plans" &gt; "Level 2", holding an item matching "L2-A": both folders stay
        /// visible.
        /// </summary>
        private bool FolderMatches(BrowserFolder folder, string query)
        {
            if (string.IsNullOrWhiteSpace(query) || folder.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            for (int i = 0; i < folder.Items.Count; i++) { BrowserItem item; if (_itemsById.TryGetValue(folder.Items[i].UniqueId, out item) && item.Matches(query)) return true; }
            for (int i = 0; i < folder.Children.Count; i++) if (FolderMatches(folder.Children[i], query)) return true;
            return false;
        }

        /// <summary>
        /// Uses the same test as PopulateCatalogNode, so the number in the root label equals the
        /// rows shown after expanding.
        /// </summary>
        private int CountMatches(BrowserItemKind kind, string query)
        {
            int count = 0;
            for (int i = 0; i < _snapshot.Items.Count; i++) { BrowserItem item = _snapshot.Items[i]; if (item.Kind == kind && item.Matches(query)) count++; }
            return count;
        }

        /// <summary>
        /// Copies the selection into the state first, so every save also persists the checked and
        /// selected ids. A failure only turns the status red; the in-memory changes remain.
        /// </summary>
        private void SaveState()
        {
            try { _state.CheckedItemIds = _selection.Checked.ToList(); _state.SelectedItemIds = _selection.Selected.ToList(); _stateStore.Save(_snapshot.DocumentKey, _state); }
            catch (Exception ex) { ShowStatus("Group data was not saved · " + ex.Message, true); }
        }

        /// <summary>
        /// Adds or removes each tagged node's key, so a node the user collapsed stays collapsed
        /// after the rebuild; placeholder nodes carry no NodeTag and are skipped.
        /// </summary>
        private void CaptureExpanded(ItemCollection items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                var node = items[i] as TreeViewItem;
                var tag = node == null ? null : node.Tag as NodeTag;
                if (node == null || tag == null) continue;
                if (node.IsExpanded) _expandedKeys.Add(tag.Key); else _expandedKeys.Remove(tag.Key);
                CaptureExpanded(node.Items);
            }
        }

        /// <summary>
        /// Runs before the node joins the tree. Filling it here creates its children, whose own
        /// RestoreExpansion calls reopen deeper saved nodes in the same rebuild. Example: "groups"
        /// and "folder:a" both stored, so expanding groups builds folder a, which expands and fills
        /// itself.
        /// </summary>
        private void RestoreExpansion(TreeViewItem node)
        {
            var tag = node.Tag as NodeTag;
            if (tag != null && _expandedKeys.Contains(tag.Key)) { node.IsExpanded = true; if (HasPlaceholder(node)) OnNodeExpanded(node, new RoutedEventArgs()); }
        }

        /// <summary>
        /// True only for exactly one child whose tag is the sentinel instance; the comparison is by
        /// reference, so no real node can match.
        /// </summary>
        private bool HasPlaceholder(TreeViewItem node)
        {
            return node.Items.Count == 1 && object.ReferenceEquals((node.Items[0] as TreeViewItem) == null ? null : ((TreeViewItem)node.Items[0]).Tag, Placeholder.Value);
        }

        private TreeViewItem FindNode(string key)
        {
            return FindNode(_tree.Items, key);
        }

        /// <summary>
        /// Depth-first, returning the first key match (ignoring case). It only finds nodes that
        /// exist, and unopened nodes hold just a placeholder.
        /// </summary>
        private static TreeViewItem FindNode(ItemCollection items, string key)
        {
            for (int i = 0; i < items.Count; i++)
            {
                var node = items[i] as TreeViewItem;
                var tag = node == null ? null : node.Tag as NodeTag;
                if (tag != null && string.Equals(tag.Key, key, StringComparison.OrdinalIgnoreCase)) return node;
                TreeViewItem found = node == null ? null : FindNode(node.Items, key);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// VisualTreeHelper.GetParent throws InvalidOperationException for elements that are not
        /// Visual or Visual3D, such as a Run; the catch lets the walk continue through the logical
        /// parent.
        /// </summary>
        private static TreeViewItem FindTreeItem(DependencyObject source)
        {
            DependencyObject current = source;
            while (current != null)
            {
                var item = current as TreeViewItem;
                if (item != null) return item;
                DependencyObject visualParent = null;
                try { visualParent = VisualTreeHelper.GetParent(current); }
                catch (InvalidOperationException) { }
                current = visualParent ?? LogicalTreeHelper.GetParent(current);
            }
            return null;
        }

        private static ContextMenu NewContextMenu()
        {
            return new ContextMenu();
        }

        private static MenuItem NewMenuItem(string header)
        {
            return new MenuItem { Header = header };
        }

        /// <summary>
        /// Restarting on each change postpones the rebuild until typing pauses for 160 ms.
        /// </summary>
        private void OnSearchChanged(object sender, TextChangedEventArgs args)
        {
            _searchDelay.Stop();
            _searchDelay.Start();
        }

        /// <summary>
        /// Stopping first makes the timer fire once per pause instead of repeatedly.
        /// </summary>
        private void OnSearchDelay(object sender, EventArgs args)
        {
            _searchDelay.Stop();
            RebuildTree();
        }

        private void OnLoaded(object sender, RoutedEventArgs args)
        {
            ZentanorProjectBrowserTheme.Apply(this);
            ZentanorProjectBrowserRuntime.RequestRefresh(false);
        }

        /// <summary>
        /// Runs only when the pane becomes visible; hiding it requests nothing.
        /// </summary>
        private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            if (IsVisible) { ZentanorProjectBrowserTheme.Apply(this); ZentanorProjectBrowserRuntime.RequestRefresh(false); }
        }

        /// <summary>
        /// Keyboard focus events bubble, so focus moving into any child, such as the search box,
        /// also requests a refresh.
        /// </summary>
        private void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs args)
        {
            ZentanorProjectBrowserRuntime.RequestRefresh(false);
        }

        /// <summary>
        /// Uses dynamic resource keys, so inputs follow theme changes without being rebuilt.
        /// </summary>
        private static void ApplyInputStyle(Control control)
        {
            control.SetResourceReference(Control.BackgroundProperty, "Ppb.Input");
            control.SetResourceReference(Control.ForegroundProperty, "Ppb.Text");
            control.SetResourceReference(Control.BorderBrushProperty, "Ppb.Border");
            control.BorderThickness = new Thickness(1);
            control.FontWeight = FontWeights.Normal;
        }

        private static void ApplyButtonStyle(Button button)
        {
            button.SetResourceReference(Control.BackgroundProperty, "Ppb.Raised");
            button.SetResourceReference(Control.ForegroundProperty, "Ppb.Text");
            button.SetResourceReference(Control.BorderBrushProperty, "Ppb.Border");
            button.BorderThickness = new Thickness(1);
            button.FontWeight = FontWeights.Normal;
        }

        /// <summary>
        /// Looks for the image next to the executing assembly. OnLoad caching reads the whole file
        /// during EndInit, so the file is not kept open, and Freeze lets the bitmap be shared. A
        /// missing file or any error returns null, leaving the header without an image.
        /// </summary>
        private static ImageSource LoadLogo()
        {
            try
            {
                string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "ZalnetraLogoTransparent.png");
                if (!System.IO.File.Exists(path)) return null;
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch { return null; }
        }

        private enum NodeType { CatalogRoot, GroupsRoot, Folder, Item, Unavailable }

        /// <summary>
        /// Identifies a node: Key is its identity across rebuilds; Kind is set for catalog roots
        /// and item rows, Folder for folder nodes, and Item for item rows.
        /// </summary>
        private sealed class NodeTag
        {
            public NodeTag(NodeType type, string key, BrowserItemKind? kind, BrowserFolder folder, BrowserItem item)
            {
                Type = type; Key = key; Kind = kind; Folder = folder; Item = item;
            }
            public NodeType Type { get; private set; }
            public string Key { get; private set; }
            public BrowserItemKind? Kind { get; private set; }
            public BrowserFolder Folder { get; private set; }
            public BrowserItem Item { get; private set; }
        }
        /// <summary>
        /// Sentinel tag instance that marks placeholder children; HasPlaceholder compares against
        /// it by reference.
        /// </summary>
        private sealed class Placeholder { public static readonly Placeholder Value = new Placeholder(); }
    }
}
