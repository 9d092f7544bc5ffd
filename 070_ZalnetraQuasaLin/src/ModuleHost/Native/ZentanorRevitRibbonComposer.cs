/*
 * Builds a fixed set of Revit ribbon controls once, all hidden and disabled, and then maps catalog
 * entries onto them without ever adding or removing controls. Prepare turns a catalog into
 * control-id and slot-to-command maps. BeginUpdate snapshots and hides every control and returns
 * this object as the transaction. SetPresentation, SetLongDescription and SetChoice then restyle
 * individual controls, and Commit makes the pending slot assignments live. Dispose rolls
 * everything back unless Commit ran. TryGetCommand and TryGetControl read the committed
 * assignments to route slot callbacks to command ids and back. RefreshImages swaps only icons
 * through a separate ImageRefresh transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    /// <summary>
    /// Composes the approved bundle ribbon and retains exact command/control
    /// references for callback dispatch.
    /// </summary>
    internal sealed class ZentanorRevitRibbonComposer :
        IZentanorRibbonTransactionalComposerV1,
        IZentanorRibbonSurfaceTransactionV1,
        IDisposable,
        IZentanorRibbonComposerV1,
        IZentanorRibbonLongDescriptionComposerV1
    {
        /// <summary>
        /// Number of push-button slots per panel; CreateSlots requires each proxy type map to have
        /// exactly this many entries.
        /// </summary>
        private const int SlotCount = 24;
        /// <summary>
        /// Slot buttons in creation order, so list index equals the zero-based slot index used in
        /// assignment keys.
        /// </summary>
        private readonly List<PushButton> tools = new List<PushButton>();
        private readonly List<PushButton> experimental = new List<PushButton>();
        /// <summary>
        /// Slot lists for custom panels, keyed by panel id; only panels passed to the constructor
        /// appear here.
        /// </summary>
        private readonly Dictionary<string, List<PushButton>> custom =
            new Dictionary<string, List<PushButton>>(StringComparer.Ordinal);
        /// <summary>
        /// Control ids of catalog items on custom panels that have no slots this session;
        /// presentation calls for these ids are silently ignored.
        /// </summary>
        private readonly HashSet<string> suppressed = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Control id to ribbon item, rebuilt by Prepare; SetPresentation and SetLongDescription
        /// only accept ids found here.
        /// </summary>
        private readonly Dictionary<string, RibbonItem> controls =
            new Dictionary<string, RibbonItem>(StringComparer.Ordinal);
        /// <summary>
        /// Live dispatch map from a "panel\nindex" key to a command id, read by TryGetCommand and
        /// TryGetControl and replaced only by Commit or a rollback.
        /// </summary>
        private readonly Dictionary<string, string> assignments =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Assignments built by Prepare that stay inactive until Commit copies them into
        /// assignments.
        /// </summary>
        private Dictionary<string, string> pendingAssignments;
        /// <summary>
        /// Item state captured by BeginUpdate and consumed by Dispose; it is null outside an
        /// update.
        /// </summary>
        private Dictionary<RibbonItem, Snapshot> snapshots;

        /// <summary>
        /// Copy of assignments taken at BeginUpdate so that Dispose can restore them if Commit
        /// never ran.
        /// </summary>
        private Dictionary<string, string> assignmentSnapshot;
        private readonly RibbonItem publishSplit;
        private readonly RibbonItem publishPrimary;
        private readonly RibbonItem publishSettings;
        private readonly ComboBox choice;
        private readonly RibbonItem graphicSplit;
        private readonly RibbonItem graphicLoad;
        private readonly RibbonItem graphicSave;
        /// <summary>
        /// Strength combo selection at BeginUpdate, reapplied through SetChoice on rollback.
        /// </summary>
        private string choiceSnapshot;
        /// <summary>
        /// Set by Commit; tells Dispose whether to keep the new state or restore the snapshots.
        /// </summary>
        private bool committed;

        internal PulldownButton ProjectScriptsMenu { get; private set; }
        /// <summary>
        /// Fixed entry inside the Scripts menu; TryGetControl always returns it for the
        /// "project-scripts" command.
        /// </summary>
        private readonly PushButton projectScriptsManager;


        /// <summary>
        /// Creates every ribbon slot exactly once, hidden and disabled, so the
        /// fixed ribbon shape exists before the host exposes modules.
        /// </summary>
        public ZentanorRevitRibbonComposer(
            RibbonPanel toolsPanel,
            RibbonPanel experimentalPanel,
            string assemblyPath,
            IDictionary<string, RibbonPanel> customPanels = null,
            RibbonPanel publishPanel = null)
        {
            // The as cast yields null if the panel returns something other than a pulldown, and
            // the check below turns that into an error.
            ProjectScriptsMenu = toolsPanel.AddItem(new PulldownButtonData(
                "ZENTANOR_ProjectScripts",
                "Scripts")) as PulldownButton;
            if (ProjectScriptsMenu == null)
                throw new InvalidOperationException(
                    "The Scripts menu could not be created.");

            projectScriptsManager = ProjectScriptsMenu.AddPushButton(new PushButtonData(
                "ZENTANOR_ProjectScripts_Manage",
                "Manage scripts",
                assemblyPath,
                typeof(ZentanorProjectScriptsManagerCommand).FullName));
            if (projectScriptsManager == null)
                throw new InvalidOperationException(
                    "The Scripts manager command could not be created.");

            // The separator sits directly below the manage entry inside the Scripts menu.
            ProjectScriptsMenu.AddSeparator();
            ProjectScriptsMenu.Enabled = false;
            ProjectScriptsMenu.Visible = false;


            // Every slot is bound to its own proxy command type, so a click on a slot can be
            // traced back to its panel and index.
            CreateSlots(
                toolsPanel,
                "tools",
                assemblyPath,
                tools,
                ZentanorNativeSlotCommandMap.Tools);
            CreateSlots(
                experimentalPanel,
                "experimental",
                assemblyPath,
                experimental,
                ZentanorNativeSlotCommandMap.Experimental);
            // Each custom panel gets the same slot count, with proxy types taken from its own map.
            if (customPanels != null)
            {
                foreach (KeyValuePair<string, RibbonPanel> pair in customPanels)
                {
                    List<PushButton> buttons = new List<PushButton>();
                    CreateSlots(pair.Value, pair.Key, assemblyPath, buttons,
                        ZentanorCustomSlotMap.Get(pair.Key));
                    custom.Add(pair.Key, buttons);
                }
            }

            if (publishPanel != null)
            {
                // Reserving the publish split fails if a control with the same name already exists
                // on that panel.
                foreach (RibbonItem item in publishPanel.GetItems())
                    if (item.Name == "ZENTANOR_PDC_IntegrationPublish")
                        throw new InvalidOperationException(
                            "Managed Publish ribbon control is already reserved.");
                SplitButton split = publishPanel.AddItem(
                    new SplitButtonData(
                        "ZENTANOR_PDC_IntegrationPublish",
                        "PDC")) as SplitButton;
                if (split == null)
                    throw new InvalidOperationException(
                        "Managed Publish split could not be reserved.");
                publishSplit = split;
                publishPrimary = split.AddPushButton(
                    new PushButtonData(
                        "ZENTANOR_PDC_PublishWindow",
                        "Publish",
                        assemblyPath,
                        typeof(ZentanorManagedPublishProxyCommand).FullName));
                publishSettings = split.AddPushButton(
                    new PushButtonData(
                        "ZENTANOR_PDC_PublishSettings",
                        "Publish Settings",
                        assemblyPath,
                        typeof(ZentanorManagedPublishSettingsProxyCommand).FullName));
                // Keeps the split button's face on its first button rather than following the
                // last-clicked one.
                split.IsSynchronizedWithCurrentItem = false;
                // The publish controls stay hidden and disabled until a catalog includes a
                // fixed-publish-split item and a presentation call shows them.
                foreach (RibbonItem item in new RibbonItem[] { publishSplit, publishPrimary, publishSettings })
                {
                    item.Enabled = false;
                    item.Visible = false;
                }
            }

            SplitButton split2 = experimentalPanel.AddItem(
                new SplitButtonData(
                    "ZENTANOR_GraphicProperties_Split",
                    "Graphic Properties")) as SplitButton;
            if (split2 == null)
                throw new InvalidOperationException(
                    "Graphic Properties split could not be created.");
            PushButton load = split2.AddPushButton(new PushButtonData(
                "ZENTANOR_GraphicProperties_Load",
                "Load Graphic\nProperties",
                assemblyPath,
                typeof(ZentanorGraphicLoadProxyCommand).FullName));
            PushButton save = split2.AddPushButton(new PushButtonData(
                "ZENTANOR_GraphicProperties_Save",
                "Save Graphic\nProperties",
                assemblyPath,
                typeof(ZentanorGraphicSaveProxyCommand).FullName));
            graphicSplit = split2;
            graphicLoad = load;
            graphicSave = save;
            // These entries are replaced when Prepare clears and rebuilds the controls map.
            controls.Add("ZENTANOR_GraphicProperties_Split", split2);
            controls.Add("ZENTANOR_GraphicProperties_Load", load);
            controls.Add("ZENTANOR_GraphicProperties_Save", save);
            choice = experimentalPanel.AddItem(
                new ComboBoxData("ZENTANOR_GraphicProperties_Strength")) as ComboBox;
            if (choice == null)
                throw new InvalidOperationException(
                    "Graphic Properties choice could not be created.");
            choice.ToolTip = "Graphic load strength";
            choice.AddItem(new ComboBoxMemberData(
                "GraphicStrengthLow", "Low"));
            choice.AddItem(new ComboBoxMemberData(
                "GraphicStrengthMedium", "Medium"));
            choice.AddItem(new ComboBoxMemberData(
                "GraphicStrengthHigh", "High"));
            // Index 1 is the second member added, "GraphicStrengthMedium", so strength starts at
            // Medium.
            choice.Current = choice.GetItems()[1];
            controls.Add("ZENTANOR_GraphicProperties_Strength", choice);
            // Runs on every change of Current, including the one made by SetChoice during
            // rollback, so the runtime's strength follows the combo box.
            choice.CurrentChanged += delegate
            {
                ZentanorNativeRuntime.SetGraphicStrength(GetChoice("ZENTANOR_GraphicProperties_Strength"));
            };
            foreach (RibbonItem item in new RibbonItem[] {
                graphicSplit, graphicLoad, graphicSave, choice })
            {
                item.Enabled = false;
                item.Visible = false;
            }
        }

        /// <summary>
        /// Maps a catalog onto the reserved controls without touching the visible ribbon. Items are
        /// handled in panel, order and module order, and each routable item takes the next free
        /// slot of its panel. Duplicate control ids, more than SlotCount items on one panel, an
        /// unknown panel, or a publish item with no reserved publish split all throw. The result
        /// waits in pendingAssignments until Commit.
        /// </summary>
        public void Prepare(ZentanorRibbonCatalogV1 catalog)
        {
            Dictionary<string, string> newAssignments =
                new Dictionary<string, string>(StringComparer.Ordinal);
            // Ids from an earlier catalog are dropped here, so a control that is not in this
            // catalog can no longer be presented.
            controls.Clear();
            suppressed.Clear();
            // The graphic controls and the Scripts menu are always addressable, whatever the
            // catalog holds.
            controls.Add("ZENTANOR_GraphicProperties_Split", graphicSplit);
            controls.Add("ZENTANOR_GraphicProperties_Load", graphicLoad);
            controls.Add("ZENTANOR_GraphicProperties_Save", graphicSave);
            controls.Add("ZENTANOR_GraphicProperties_Strength", choice);
            Dictionary<string, int> indices =
                new Dictionary<string, int>(StringComparer.Ordinal);
            controls.Add("ZENTANOR_ProjectScripts", ProjectScriptsMenu);
            // The sort keeps slot indices stable for the same catalog, whatever order its items
            // arrive in.
            foreach (ZentanorRibbonItemV1 item in Sorted(catalog.Items))
            {
                // Graphic properties use the fixed split and combo box rather than a slot.
                if (item.ModuleId == "graphic-properties")
                    continue;
                // The publish controls become addressable only when the catalog asks for them;
                // TryGetControl also checks for them in controls.
                if (item.ControlKind == "fixed-publish-split")
                {
                    if (publishSplit == null)
                        throw new InvalidDataException(
                            "Managed Publish is not reserved for this session.");
                    controls.Add("ZENTANOR_PDC_IntegrationPublish", publishSplit);
                    controls.Add("ZENTANOR_PDC_PublishWindow", publishPrimary);
                    controls.Add("ZENTANOR_PDC_PublishSettings", publishSettings);
                    continue;
                }
                // The Scripts route is accepted only with exactly this module, panel and single
                // command, and it takes no slot.
                if (item.ControlId == "ZENTANOR_ProjectScripts")
                {
                    if (item.ModuleId != "project-scripts"
                        || item.PanelId != "tools"
                        || item.Commands.Length != 1
                        || item.Commands[0].CommandId
                            != "project-scripts")
                        throw new InvalidDataException(
                            "Invalid Scripts menu route.");
                    continue;
                }
                // A custom panel that was not created this session is skipped instead of failing,
                // and its id goes into suppressed.
                if (ZentanorRibbonSurface.IsCustomPanel(item.PanelId)
                    && !custom.ContainsKey(item.PanelId))
                {
                    suppressed.Add(item.ControlId);
                    continue;
                }
                // used is the number of slots this panel has taken so far, 0 on first sight.
                // Example: the third tools item finds 2, takes tools[2], and the key "tools\n2"
                // maps to its first command.
                int used;
                indices.TryGetValue(item.PanelId, out used);
                indices[item.PanelId] = used + 1;
                List<PushButton> buttons = Buttons(item.PanelId);
                if (used >= buttons.Count)
                    throw new InvalidDataException("Ribbon panel capacity exceeded.");
                PushButton button = buttons[used];
                controls.Add(item.ControlId, button);
                // Only the item's first command is routed; the key uses the zero-based index,
                // while the button name uses the one-based number (index 2 is "_03").
                newAssignments.Add(item.PanelId + "\n" + used.ToString(
                    CultureInfo.InvariantCulture), item.Commands[0].CommandId);
            }
            pendingAssignments = newAssignments;
        }

        /// <summary>
        /// Starts an update. Everything the update may touch is snapshotted and hidden, so controls
        /// that receive no SetPresentation call stay hidden after Commit. This includes the Scripts
        /// menu and graphic controls, which reach it through controls. Prepare should run first so
        /// that controls and pendingAssignments match the catalog being applied.
        /// </summary>
        public IZentanorRibbonSurfaceTransactionV1 BeginUpdate()
        {
            snapshots = new Dictionary<RibbonItem, Snapshot>();
            assignmentSnapshot = new Dictionary<string, string>(
                assignments, StringComparer.Ordinal);
            choiceSnapshot = GetChoice("ZENTANOR_GraphicProperties_Strength");
            committed = false;
            foreach (PushButton button in tools)
                SnapshotAndHide(button);
            foreach (PushButton button in experimental)
                SnapshotAndHide(button);
            foreach (List<PushButton> buttons in custom.Values)
                foreach (PushButton button in buttons)
                    SnapshotAndHide(button);
            if (publishSplit != null)
                foreach (RibbonItem item in new RibbonItem[] { publishSplit, publishPrimary, publishSettings })
                    SnapshotAndHide(item);
            // Items already captured above are skipped, because SnapshotAndHide uses Add and would
            // throw on a second capture of the same item.
            foreach (RibbonItem item in controls.Values)
                if (!snapshots.ContainsKey(item))
                    SnapshotAndHide(item);
            return this;
        }

        /// <summary>
        /// Applies text, tooltip, both icons and state to a reserved control. Icon paths must be
        /// absolute URIs, and a control without writable image properties throws. Suppressed ids
        /// are ignored, and unreserved ids throw.
        /// </summary>
        public void SetPresentation(
            string id,
            string text,
            string toolTip,
            string largeIcon,
            string smallIcon,
            bool enabled,
            bool visible)
        {
            if (suppressed.Contains(id))
                return;
            RibbonItem item;
            if (!controls.TryGetValue(id, out item))
                throw new InvalidDataException("Ribbon control is not reserved: " + id);
            item.ItemText = text;
            item.ToolTip = toolTip;
            SetImage(item, "LargeImage", Image(largeIcon));
            SetImage(item, "Image", Image(smallIcon));
            item.Enabled = enabled;
            item.Visible = visible;
            // The strength combo box is shown and enabled along with the graphic split, because it
            // receives no presentation call of its own.
            if (id == "ZENTANOR_GraphicProperties_Split")
            {
                choice.Enabled = enabled;
                choice.Visible = visible;
            }
        }
        /// <summary>
        /// Returns the member name, such as "GraphicStrengthMedium", not its display text; any
        /// other id or an empty selection gives null.
        /// </summary>
        public string GetChoice(string id)
        {
            if (id != "ZENTANOR_GraphicProperties_Strength"
                || choice.Current == null)
                return null;
            return choice.Current.Name;
        }
        /// <summary>
        /// Selects by exact member name; an unknown id or value throws and leaves the selection
        /// unchanged.
        /// </summary>
        public void SetChoice(string id, string value)
        {
            if (id != "ZENTANOR_GraphicProperties_Strength")
                throw new InvalidDataException("Unknown ribbon choice.");
            foreach (ComboBoxMember member in choice.GetItems())
            {
                if (member.Name != value)
                    continue;
                choice.Current = member;
                return;
            }
            throw new InvalidDataException("Unknown ribbon choice value.");
        }
        /// <summary>
        /// A null value is stored as an empty string, and a control with no writable
        /// LongDescription throws.
        /// </summary>
        public void SetLongDescription(string id, string value)
        {
            if (suppressed.Contains(id))
                return;
            RibbonItem item;
            if (!controls.TryGetValue(id, out item))
                throw new InvalidDataException("Ribbon control is not reserved: " + id);
            SetTextProperty(item, "LongDescription", value ?? string.Empty, true);
        }

        /// <summary>
        /// Replaces the live assignments wholesale; with no prior Prepare they simply become empty.
        /// Visual changes were already applied during the update, so only routing changes here.
        /// </summary>
        public void Commit()
        {
            assignments.Clear();
            if (pendingAssignments != null)
                foreach (KeyValuePair<string, string> pair in pendingAssignments)
                    assignments.Add(pair.Key, pair.Value);
            committed = true;
        }
        /// <summary>
        /// Ends the update started by BeginUpdate. Without Commit, it restores each snapshotted
        /// item, the previous assignments and the previous strength selection. Either way the
        /// snapshots are released.
        /// </summary>
        public void Dispose()
        {
            if (!committed)
            {
                foreach (KeyValuePair<RibbonItem, Snapshot> pair in snapshots)
                    pair.Value.Restore(pair.Key);
                assignments.Clear();
                foreach (KeyValuePair<string, string> pair in assignmentSnapshot)
                    assignments.Add(pair.Key, pair.Value);
                SetChoice("ZENTANOR_GraphicProperties_Strength", choiceSnapshot);
            }
            snapshots = null;
        }
        /// <summary>
        /// Example: panel "tools" and index 0 look up the key "tools\n0".
        /// </summary>
        public bool TryGetCommand(string panel, int index, out string commandId)
        {
            return assignments.TryGetValue(panel + "\n" + index.ToString(
                CultureInfo.InvariantCulture), out commandId);
        }

        /// <summary>
        /// Reverse lookup from command id to the control that represents it. Slot commands are
        /// found by a linear scan of the live assignments, and the key is parsed back into panel
        /// and index.
        /// </summary>
        public bool TryGetControl(string commandId, out object control)
        {
            if (commandId == "project-scripts")
            {
                control = projectScriptsManager;
                return true;
            }
            foreach (KeyValuePair<string, string> pair in assignments)
            {
                if (pair.Value != commandId)
                    continue;
                string[] pieces = pair.Key.Split('\n');
                int index;
                // NumberStyles.None accepts digits only, which matches the invariant-culture index
                // text written by Prepare.
                if (pieces.Length == 2 && int.TryParse(pieces[1],
                    NumberStyles.None, CultureInfo.InvariantCulture, out index))
                {
                    control = Buttons(pieces[0])[index];
                    return true;
                }
            }
            // The publish button is returned either way, but the result is true only if the
            // current catalog mapped the publish controls.
            if (commandId == "pdc-model-sync")
            {
                control = publishPrimary;
                return controls.ContainsKey("ZENTANOR_PDC_PublishWindow");
            }
            if (commandId == "pdc-publish-settings")
            {
                control = publishSettings;
                return controls.ContainsKey("ZENTANOR_PDC_PublishSettings");
            }
            // The graphic load and save buttons always exist, so these lookups succeed even before
            // any catalog.
            if (commandId == "graphic-properties-load")
            {
                control = graphicLoad;
                return true;
            }
            if (commandId == "graphic-properties-save")
            {
                control = graphicSave;
                return true;
            }
            control = null;
            return false;
        }

        /// <summary>
        /// Hides and disables every fixed control and drops all command
        /// assignments.
        /// </summary>
        public void ClearSurface()
        {
            ProjectScriptsMenu.Enabled = false;
            ProjectScriptsMenu.Visible = false;

            foreach (PushButton button in tools)
            {
                button.Enabled = false;
                button.Visible = false;
            }
            foreach (PushButton button in experimental)
            {
                button.Enabled = false;
                button.Visible = false;
            }
            foreach (List<PushButton> buttons in custom.Values)
                foreach (PushButton button in buttons)
                {
                    button.Enabled = false;
                    button.Visible = false;
                }
            foreach (RibbonItem item in new RibbonItem[] { graphicSplit, graphicLoad, graphicSave, choice })
            {
                item.Enabled = false;
                item.Visible = false;
            }
            if (publishSplit != null)
                foreach (RibbonItem item in new RibbonItem[] { publishSplit, publishPrimary, publishSettings })
                {
                    item.Enabled = false;
                    item.Visible = false;
                }
            // Only the live assignments are cleared; controls, suppressed and pendingAssignments
            // stay as Prepare left them.
            assignments.Clear();
        }

        public void RefreshImages(ZentanorRibbonCatalogV1 catalog, IZentanorRibbonResourceTrustV1 resources, bool light)
        {
            // The catalog is run through the adapter, which changes only icons and leaves text,
            // state, routing and the combo selection as they are.
            new ZentanorRibbonSurface().ValidateAndApply(catalog, new ImageRefresh(this), resources, light);
        }
        private void SnapshotAndHide(RibbonItem item)
        {
            // Add throws if the item was already captured in this update.
            snapshots.Add(item, Snapshot.Of(item));
            item.Enabled = false;
            item.Visible = false;
        }

        /// <summary>
        /// Maps a panel id to its slot list; an unregistered id throws instead of returning null.
        /// </summary>
        private List<PushButton> Buttons(string panel)
        {
            if (panel == "tools")
                return tools;
            if (panel == "experimental")
                return experimental;
            List<PushButton> buttons;
            if (custom.TryGetValue(panel, out buttons))
                return buttons;
            throw new InvalidDataException("Ribbon panel is not registered: " + panel);
        }

        /// <summary>
        /// Returns null for unknown ids so that ImageRefresh can check suppression before it
        /// reports a missing control.
        /// </summary>
        private RibbonItem FindControl(string id)
        {
            RibbonItem item;
            return controls.TryGetValue(id, out item) ? item : null;
        }

        private static void CreateSlots(
            RibbonPanel panel,
            string panelId,
            string assemblyPath,
            List<PushButton> destination,
            Type[] types)
        {
            // Slot index i is bound to types[i], so the map must cover every slot.
            if (types.Length != SlotCount)
                throw new InvalidDataException("Ribbon proxy map is incomplete.");
            for (int index = 0; index < SlotCount; index++)
            {
                // Button names run "_01" to "_24" through the "00" format, for example
                // ZENTANOR_Module_tools_01 for index 0.
                PushButton button = panel.AddItem(new PushButtonData(
                    "ZENTANOR_Module_" + panelId + "_" + (index + 1).ToString("00"),
                    "Reserved",
                    assemblyPath,
                    types[index].FullName)) as PushButton;
                if (button == null)
                    throw new InvalidOperationException(
                        "Ribbon slot could not be created.");
                button.Visible = false;
                button.Enabled = false;
                destination.Add(button);
            }
        }

        /// <summary>
        /// Sorts a clone so the catalog's own array keeps its order. Items sort by ordinal panel
        /// id, then Order, then ordinal module id. Example: ("tools", 2) comes before ("tools", 5),
        /// and any "experimental" item comes before any "tools" item.
        /// </summary>
        private static ZentanorRibbonItemV1[] Sorted(ZentanorRibbonItemV1[] value)
        {
            ZentanorRibbonItemV1[] result = (ZentanorRibbonItemV1[])value.Clone();
            Array.Sort(result, delegate(ZentanorRibbonItemV1 left,
                ZentanorRibbonItemV1 right)
            {
                int panel = string.CompareOrdinal(left.PanelId, right.PanelId);
                int order = left.Order.CompareTo(right.Order);
                return panel != 0 ? panel
                    : order != 0 ? order
                    : string.CompareOrdinal(left.ModuleId, right.ModuleId);
            });
            return result;
        }

        private static ImageSource Image(string path)
        {
            BitmapImage value = new BitmapImage();
            value.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open and a load
            // error surfaces here.
            value.CacheOption = BitmapCacheOption.OnLoad;
            value.UriSource = new Uri(path, UriKind.Absolute);
            value.EndInit();
            // A frozen bitmap is immutable and can be used from any thread.
            if (value.CanFreeze)
                value.Freeze();
            return value;
        }
        /// <summary>
        /// Image properties exist on derived ribbon types rather than on RibbonItem, hence the
        /// reflection; a missing property yields null.
        /// </summary>
        private static ImageSource GetImage(RibbonItem item, string name)
        {
            PropertyInfo property = item.GetType().GetProperty(
                name, BindingFlags.Public | BindingFlags.Instance);
            return property == null ? null : property.GetValue(
                item, null) as ImageSource;
        }
        /// <summary>
        /// Strict form used when applying new icons: a missing or read-only property throws.
        /// </summary>
        private static void SetImage(RibbonItem item, string name, ImageSource value)
        {
            PropertyInfo property = item.GetType().GetProperty(
                name, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite)
                throw new InvalidOperationException(
                    "Ribbon control does not support " + name + ".");
            property.SetValue(item, value, null);
        }
        /// <summary>
        /// Lenient form used on rollback: controls without the property are skipped so that
        /// restoring the remaining items can continue.
        /// </summary>
        private static void RestoreImage(
            RibbonItem item, string name, ImageSource value)
        {
            PropertyInfo property = item.GetType().GetProperty(
                name, BindingFlags.Public | BindingFlags.Instance);
            if (property != null && property.CanWrite)
                property.SetValue(item, value, null);
        }
        private static string GetTextProperty(RibbonItem item, string name)
        {
            PropertyInfo property = item.GetType().GetProperty(
                name, BindingFlags.Public | BindingFlags.Instance);
            return property == null ? null : property.GetValue(item, null) as string;
        }

        /// <summary>
        /// With required false, a missing or read-only property is skipped; Snapshot.Restore uses
        /// that, while SetLongDescription passes true.
        /// </summary>
        private static void SetTextProperty(
            RibbonItem item, string name, string value, bool required)
        {
            PropertyInfo property = item.GetType().GetProperty(
                name, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite)
            {
                if (required)
                    throw new InvalidOperationException(
                        "Ribbon control does not support " + name + ".");
                return;
            }
            property.SetValue(item, value, null);
        }

        /// <summary>
        /// Transaction adapter that changes icons only. SetPresentation loads both images up front
        /// into prepared without touching the ribbon, so a bad path fails before anything changes.
        /// Commit records the current images in previous and then applies the new ones. If applying
        /// throws partway, committed stays false and Dispose restores every recorded item.
        /// </summary>
        private sealed class ImageRefresh :
            IZentanorRibbonTransactionalComposerV1,
            IZentanorRibbonSurfaceTransactionV1,
            IZentanorRibbonComposerV1,
            IDisposable
        {
            private readonly ZentanorRevitRibbonComposer owner;
            private readonly Dictionary<RibbonItem, Snapshot> prepared =
                new Dictionary<RibbonItem, Snapshot>();
            private readonly Dictionary<RibbonItem, Snapshot> previous =
                new Dictionary<RibbonItem, Snapshot>();
            private bool committed;
            public ImageRefresh(ZentanorRevitRibbonComposer value) { owner = value; }
            /// <summary>
            /// The adapter is its own transaction; there is nothing to snapshot before Commit.
            /// </summary>
            public IZentanorRibbonSurfaceTransactionV1 BeginUpdate() { return this; }
            public string GetChoice(string id) { return owner.GetChoice(id); }
            /// <summary>
            /// Choice changes are ignored, so an image refresh never changes the strength
            /// selection.
            /// </summary>
            public void SetChoice(string id, string value) { }
            public void SetPresentation(string id, string text, string tip,
                string large, string small, bool enabled, bool visible)
            {
                RibbonItem item = owner.FindControl(id);
                // Suppression is checked before the null check, so suppressed ids that have no
                // control are ignored rather than rejected.
                if (owner.suppressed.Contains(id))
                    return;
                if (item == null)
                    throw new InvalidDataException(
                        "Ribbon image control is not reserved: " + id);
                // Add throws if two ids resolve to the same item in one refresh.
                prepared.Add(item, new Snapshot { Large = Image(large), Image = Image(small) });
            }
            public void Commit()
            {
                // The old images of all items are recorded before any is replaced, so a rollback
                // covers even items that were never reached.
                foreach (KeyValuePair<RibbonItem, Snapshot> pair in prepared)
                    previous.Add(pair.Key, new Snapshot
                    {
                        Large = GetImage(pair.Key, "LargeImage"),
                        Image = GetImage(pair.Key, "Image")
                    });
                foreach (KeyValuePair<RibbonItem, Snapshot> pair in prepared)
                {
                    SetImage(pair.Key, "LargeImage", pair.Value.Large);
                    SetImage(pair.Key, "Image", pair.Value.Image);
                }
                committed = true;
            }
            public void Dispose()
            {
                // If nothing was applied, previous is empty and there is nothing to undo.
                if (committed)
                    return;
                foreach (KeyValuePair<RibbonItem, Snapshot> pair in previous)
                {
                    RestoreImage(pair.Key, "LargeImage", pair.Value.Large);
                    RestoreImage(pair.Key, "Image", pair.Value.Image);
                }
            }
        }

        /// <summary>
        /// Captured visible state of one ribbon item; ImageRefresh reuses it to carry just the two
        /// images.
        /// </summary>
        private sealed class Snapshot
        {
            public string Text;
            public string Tip;
            public string Description;
            public bool Enabled;
            public bool Visible;
            public ImageSource Image;
            public ImageSource Large;
            /// <summary>
            /// Image and description properties are read through reflection and come back null
            /// where the control lacks them.
            /// </summary>
            public static Snapshot Of(RibbonItem item)
            {
                return new Snapshot
                {
                    Text = item.ItemText,
                    Tip = item.ToolTip,
                    Description = GetTextProperty(item, "LongDescription"),
                    Enabled = item.Enabled,
                    Visible = item.Visible,
                    Image = GetImage(item, "Image"),
                    Large = GetImage(item, "LargeImage")
                };
            }
            /// <summary>
            /// Restores through the lenient setters so that items without LongDescription or image
            /// properties are still restored.
            /// </summary>
            public void Restore(RibbonItem item)
            {
                item.ItemText = Text;
                item.ToolTip = Tip;
                SetTextProperty(item, "LongDescription", Description, false);
                item.Enabled = Enabled;
                item.Visible = Visible;
                RestoreImage(item, "Image", Image);
                RestoreImage(item, "LargeImage", Large);
            }
        }
    }
}
