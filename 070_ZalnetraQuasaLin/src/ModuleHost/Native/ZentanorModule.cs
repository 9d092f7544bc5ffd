/*
 * Builds a custom Revit ribbon tab with eight named panels and a right-docked pane whose content
 * is one shared WPF Border, then declares the command classes tied to numbered slots in those
 * panels. Register runs with the UIControlledApplication at add-in startup. It returns a map from
 * keys such as "cpt-sheets" to the panels and publishes the Border through BrowserContainer, which
 * stays null until that call completes. If the tab already holds a panel with items, Register
 * builds nothing and returns an empty map. Each command class only supplies a panel key and a
 * zero-based slot index to its base class, so every slot has its own small subclass.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    /// <summary>
    /// Builds the jalvelio ribbon tab and the dockable browser pane at application startup.
    /// </summary>
    internal static class ZentanorCustomToolFoundation
    {
        internal const string BrowserService = "revit.custom.browser-container";
        /// <summary>
        /// Fixed identity of the dockable pane, wrapped in a DockablePaneId when Register calls
        /// RegisterDockablePane. A different value would make Revit treat the pane as a different
        /// one.
        /// </summary>
        private static readonly Guid BrowserGuid = new Guid("B8561044-94DB-4CCB-87C0-7E97AB4E5BE8");
        /// <summary>
        /// Set only at the end of Register, after the pane is registered. It holds the same Border
        /// that the pane shows, so content placed in its Child appears in the pane. It remains null
        /// if Register returns early or throws before that point.
        /// </summary>
        internal static Border BrowserContainer { get; private set; }

        /// <summary>
        /// Creates or reuses the tab and its panels and registers the browser pane. Revit accepts
        /// dockable pane registration only during startup, so this call belongs on the add-in's
        /// startup path. Returns the panels keyed by "cpt-" plus the lowercased panel name.
        /// </summary>
        internal static Dictionary<string, RibbonPanel> Register(UIControlledApplication application)
        {
            // Ordinal comparison makes keys case-sensitive. All keys built below are lowercase, so
            // a lookup such as "cpt-Sheets" would miss.
            var panels = new Dictionary<string, RibbonPanel>(StringComparer.Ordinal);
            // CreateRibbonTab throws this exception when the tab cannot be created, for instance
            // when a tab of that name already exists. Catching it lets the method go on and work
            // with whatever tab is there.
            try { application.CreateRibbonTab("ZENTANOR JALVELIO"); } catch (Autodesk.Revit.Exceptions.ArgumentException) { }
            // Fetched once and reused both for the early-exit check and for matching panel names
            // below. Panels created later in this call are not in this list.
            var existing = application.GetRibbonPanels("ZENTANOR JALVELIO");
            // Any existing panel with at least one item is taken as a populated tab. The method
            // then returns the still-empty dictionary, skips pane registration and leaves
            // BrowserContainer as it was. Panels that exist but hold no items pass this check and
            // are reused below.
            foreach (var panel in existing) if (panel.GetItems().Count != 0) return panels;
            // Panels not already present are created in this order. Each name maps to a key, so
            // "Navigation" becomes "cpt-navigation", the PanelId used by the navigation slot
            // commands further down. The names must stay distinct because Dictionary.Add throws on
            // a duplicate key.
            var names = new[] { "Annotations", "Coordination", "Dimensions", "Families", "Inspect", "Navigation", "Parameters", "Sheets" };
            for (var index = 0; index < names.Length; index++)
            {
                var name = names[index];
                // Null here means no existing panel carries this name, and a new one is created
                // when the key is added.
                RibbonPanel panel = null;
                // Linear search by exact, case-sensitive name where the first match wins. An empty
                // panel already called "Sheets" is therefore reused instead of a second one being
                // created.
                foreach (var candidate in existing) if (candidate.Name == name) { panel = candidate; break; }
                // Lowercasing uses the invariant culture so the key does not vary with the user's
                // locale; "Parameters" becomes "cpt-parameters" on any machine.
                panels.Add("cpt-" + name.ToLowerInvariant(), panel ?? application.CreateRibbonPanel("ZENTANOR JALVELIO", name));
            }
            // The Border is created before registration so the same instance can go both to the
            // provider, which hands it to Revit, and to BrowserContainer for other code.
            var container = new Border();
            // Registration happens only on the path that also built the panels. A later call that
            // returns at the early exit therefore does not register a pane with this Guid again.
            application.RegisterDockablePane(new DockablePaneId(BrowserGuid), "BRIVOTO Browser", new BrowserProvider(container));
            // Assigned only after RegisterDockablePane returns. If registration throws, the
            // property keeps its previous value and the panels built above are not returned.
            BrowserContainer = container;
            return panels;
        }

        /// <summary>
        /// Adapter that Revit calls to obtain the pane's WPF content. It holds only the Border
        /// passed in at construction.
        /// </summary>
        private sealed class BrowserProvider : IDockablePaneProvider
        {
            private readonly Border container;
            internal BrowserProvider(Border value) { container = value; }
            /// <summary>
            /// Revit calls this when it sets up the pane, and it supplies the shared Border as the
            /// pane's root element. Because the Border instance itself is handed over, later
            /// changes to its content show in the pane without another setup call.
            /// </summary>
            public void SetupDockablePane(DockablePaneProviderData data)
            {
                data.FrameworkElement = container;
                // InitialState sets only where the pane first appears, here docked on the right.
                data.InitialState = new DockablePaneState { DockPosition = DockPosition.Right };
            }
        }
    }

    /// <summary>
    /// In manual transaction mode Revit opens no transaction around the command, so any model
    /// change made while it runs needs a transaction the command code starts itself.
    /// </summary>
    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot01Command : ZentanorNativeSlotCommand
    {
        /// <summary>
        /// Panel key handed to the base class. The four tools commands share it and differ only in
        /// SlotIndex.
        /// </summary>
        protected override string PanelId { get { return "tools"; } }
        /// <summary>
        /// Slot indices are zero-based: the class numbered 01 returns 0, and Slot04 below returns
        /// 3.
        /// </summary>
        protected override int SlotIndex { get { return 0; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot02Command : ZentanorNativeSlotCommand
    {
        /// <summary>
        /// Same tools key as Slot01; the two classes differ only in index, 0 versus 1.
        /// </summary>
        protected override string PanelId { get { return "tools"; } }
        protected override int SlotIndex { get { return 1; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot03Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "tools"; } }
        protected override int SlotIndex { get { return 2; } }
    }

    /// <summary>
    /// Last of the four tools commands, so the tools slot classes cover indices 0 through 3.
    /// </summary>
    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot04Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "tools"; } }
        protected override int SlotIndex { get { return 3; } }
    }

    /// <summary>
    /// Navigation slot classes run from Slot08, index 7, through Slot24, index 23, one class per
    /// index.
    /// </summary>
    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot08 : ZentanorNativeSlotCommand
    {
        /// <summary>
        /// Matches exactly, including case, the key Register derives from "Navigation". This
        /// matters because that dictionary compares keys ordinally.
        /// </summary>
        protected override string PanelId { get { return "cpt-navigation"; } }
        /// <summary>
        /// The index is the class suffix minus one: Slot08 yields 7.
        /// </summary>
        protected override int SlotIndex { get { return 7; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot09 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        protected override int SlotIndex { get { return 8; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot10 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        protected override int SlotIndex { get { return 9; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot11 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        protected override int SlotIndex { get { return 10; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot12 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        protected override int SlotIndex { get { return 11; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot13 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        protected override int SlotIndex { get { return 12; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot14 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        protected override int SlotIndex { get { return 13; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot15 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        protected override int SlotIndex { get { return 14; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot16 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        protected override int SlotIndex { get { return 15; } }
    }

    /// <summary>
    /// Same pattern as its neighbours; only SlotIndex differs, and no two navigation classes share
    /// an index.
    /// </summary>
    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot17 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        protected override int SlotIndex { get { return 16; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot18 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        protected override int SlotIndex { get { return 17; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot19 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        protected override int SlotIndex { get { return 18; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot20 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        protected override int SlotIndex { get { return 19; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot21 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        protected override int SlotIndex { get { return 20; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot22 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        protected override int SlotIndex { get { return 21; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot23 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        protected override int SlotIndex { get { return 22; } }
    }

    /// <summary>
    /// Last navigation slot, index 23, the highest index used by any panel's commands.
    /// </summary>
    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot24 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        protected override int SlotIndex { get { return 23; } }
    }

    /// <summary>
    /// Parameters commands fill indices 0 through 23, one class per index and 24 in all, each keyed
    /// to "cpt-parameters".
    /// </summary>
    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot01 : ZentanorNativeSlotCommand
    {
        /// <summary>
        /// The key Register builds from "Parameters" with invariant lowercasing and the "cpt-"
        /// prefix.
        /// </summary>
        protected override string PanelId { get { return "cpt-parameters"; } }
        /// <summary>
        /// First parameters slot; Slot01 maps to index 0 under the same suffix-minus-one rule as
        /// the navigation classes.
        /// </summary>
        protected override int SlotIndex { get { return 0; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot02 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 1; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot03 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 2; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot04 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 3; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot05 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 4; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot06 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 5; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot07 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 6; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot08 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 7; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot09 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 8; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot10 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 9; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot11 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 10; } }
    }

    /// <summary>
    /// Mid-range example: Slot12 returns 11, so suffix and index differ by exactly one throughout.
    /// </summary>
    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot12 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 11; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot13 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 12; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot14 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 13; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot15 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 14; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot16 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 15; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot17 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 16; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot18 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 17; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot19 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 18; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot20 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 19; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot21 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 20; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot22 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 21; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot23 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 22; } }
    }

    /// <summary>
    /// Final parameters class, index 23.
    /// </summary>
    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomParametersSlot24 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-parameters"; } }
        protected override int SlotIndex { get { return 23; } }
    }

    /// <summary>
    /// Sheets commands mirror the parameters set: 24 classes with indices 0 through 23, each
    /// pointing at "cpt-sheets".
    /// </summary>
    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot01 : ZentanorNativeSlotCommand
    {
        /// <summary>
        /// Derived in Register from "Sheets" as "cpt-" plus "sheets".
        /// </summary>
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 0; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot02 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 1; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot03 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 2; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot04 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 3; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot05 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 4; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot06 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 5; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot07 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 6; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot08 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 7; } }
    }

    /// <summary>
    /// Slot09 returns 8. The classes are listed in ascending index order, though the order of
    /// declarations has no effect on the values.
    /// </summary>
    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot09 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 8; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot10 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 9; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot11 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 10; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot12 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 11; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot13 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 12; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot14 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 13; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot15 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 14; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot16 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 15; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot17 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 16; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot18 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 17; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot19 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 18; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot20 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 19; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot21 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 20; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot22 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 21; } }
    }

    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot23 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 22; } }
    }

    /// <summary>
    /// Sheets Slot24 returns index 23, the same top index as the navigation and parameters sets, so
    /// all three panels' commands end at 23.
    /// </summary>
    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ZentanorCustomSheetsSlot24 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-sheets"; } }
        protected override int SlotIndex { get { return 23; } }
    }
}
