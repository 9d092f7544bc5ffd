// Stand-in for Revit's ribbon: tabs, panels and buttons kept in memory so the host can print them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.UI
{
    /// <summary>Stand-in only: the ribbon an application built.</summary>
    public class Ribbon
    {
        private readonly List<string> tabs = new List<string>();
        private readonly List<RibbonPanel> panels = new List<RibbonPanel>();
        public IList<string> Tabs => tabs;
        /// <summary>Stand-in only: the dockable panes and context menu creators add-ins registered.</summary>
        public IList<RegisteredDockablePane> DockablePanes { get; } = new List<RegisteredDockablePane>();
        internal IList<KeyValuePair<string, IContextMenuCreator>> ContextMenus { get; } = new List<KeyValuePair<string, IContextMenuCreator>>();

        internal void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (id == null || provider == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(id == null ? "id" : "provider");
            if (DockablePanes.Any(p => p.Id.Equals(id))) throw new Autodesk.Revit.Exceptions.ArgumentException("A dockable pane with this id is already registered.");
            DockablePaneProviderData data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            DockablePanes.Add(new RegisteredDockablePane(id, title, provider, data));
        }
        internal RegisteredDockablePane FindDockablePane(DockablePaneId id) => DockablePanes.FirstOrDefault(p => p.Id.Equals(id));
        internal void RegisterContextMenu(string name, IContextMenuCreator creator)
        {
            if (creator == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("creator");
            ContextMenus.Add(new KeyValuePair<string, IContextMenuCreator>(name, creator));
        }

        internal void CreateTab(string name)
        {
            if (tabs.Contains(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("A tab named \"" + name + "\" already exists.");
            tabs.Add(name);
        }
        internal RibbonPanel CreatePanel(string tab, string name)
        {
            tab = tab ?? "Add-Ins";
            if (tab != "Add-Ins" && !tabs.Contains(tab)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab \"" + tab + "\" does not exist.");
            if (panels.Any(p => p.TabName == tab && p.Name == name)) throw new Autodesk.Revit.Exceptions.ArgumentException("A panel named \"" + name + "\" already exists.");
            RibbonPanel panel = new RibbonPanel(tab, name);
            panels.Add(panel);
            return panel;
        }
        internal List<RibbonPanel> Panels(string tab) => panels.Where(p => tab == null || p.TabName == tab).ToList();

        public string Describe()
        {
            StringBuilder text = new StringBuilder();
            foreach (string tab in panels.Select(p => p.TabName).Distinct())
            {
                text.AppendLine("Tab " + tab);
                foreach (RibbonPanel panel in panels.Where(p => p.TabName == tab))
                {
                    text.AppendLine("  Panel " + panel.Name);
                    foreach (RibbonItem item in panel.GetItems()) Describe(text, item, "    ");
                }
            }
            foreach (RegisteredDockablePane pane in DockablePanes)
                text.AppendLine("Dockable pane " + pane.Id.Guid + " \"" + pane.Title + "\" (" + pane.Data.InitialState.DockPosition + ")");
            foreach (KeyValuePair<string, IContextMenuCreator> menu in ContextMenus)
                text.AppendLine("Context menu \"" + menu.Key + "\" from " + menu.Value.GetType().FullName);
            return text.ToString();
        }
        private static void Describe(StringBuilder text, RibbonItem item, string indent)
        {
            text.AppendLine(indent + item.ItemType + " " + item.Name + " \"" + item.ItemText + "\"" + (item is PushButton b ? " -> " + b.ClassName : "") + (item.Visible ? "" : " (hidden)"));
            if (item is PulldownButton pulldown) foreach (RibbonItem child in pulldown.GetItems()) Describe(text, child, indent + "  ");
            if (item is ComboBox combo) foreach (ComboBoxMember member in combo.GetItems()) text.AppendLine(indent + "  Member " + member.Name + " \"" + member.ItemText + "\"" + (member == combo.Current ? " (current)" : ""));
        }
    }

    public enum RibbonItemType { PushButton, PulldownButton, SplitButton, ComboBox, ComboBoxMember }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();
        internal RibbonPanel(string tab, string name) { TabName = tab; Name = name; Title = name; }
        internal string TabName { get; }
        public string Name { get; set; }
        /// <summary>
        /// In Revit the Title is the caption the ribbon shows for the panel; here setting it only
        /// changes this property, and Describe still prints the panel's Name.
        /// </summary>
        public string Title { get; set; }
        public IList<RibbonItem> GetItems() => items.ToList();
        public RibbonItem AddItem(RibbonItemData data)
        {
            if (items.Any(i => i.Name == data.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("An item named \"" + data.Name + "\" already exists in the panel.");
            RibbonItem item = data.Create();
            items.Add(item);
            return item;
        }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        internal abstract RibbonItem Create();
    }

    public class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name, text) { }
        internal override RibbonItem Create() => throw new NotSupportedException();
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text) { AssemblyName = assemblyName; ClassName = className; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
        internal override RibbonItem Create() => new PushButton(this);
    }

    public class PulldownButtonData : ButtonData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
        internal override RibbonItem Create() => new PulldownButton(this);
    }

    public abstract class RibbonItem
    {
        protected RibbonItem(RibbonItemData data, RibbonItemType type) { Name = data.Name; ItemText = data.Text; ToolTip = data.ToolTip; ItemType = type; }
        // Kept as object so the stand-in loads where WPF is absent (Mono); only a caller that sets an image needs WPF.
        private object image, largeImage;
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public RibbonItemType ItemType { get; }
        public System.Windows.Media.ImageSource Image { get => (System.Windows.Media.ImageSource)image; set => image = value; }
        public System.Windows.Media.ImageSource LargeImage { get => (System.Windows.Media.ImageSource)largeImage; set => largeImage = value; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data, RibbonItemType.PushButton) { AssemblyName = data.AssemblyName; ClassName = data.ClassName; AvailabilityClassName = data.AvailabilityClassName; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public class PulldownButton : RibbonItem
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();
        internal PulldownButton(PulldownButtonData data) : base(data, RibbonItemType.PulldownButton) { }
        internal PulldownButton(PulldownButtonData data, RibbonItemType type) : base(data, type) { }
        public PushButton AddPushButton(PushButtonData data) { PushButton b = new PushButton(data); items.Add(b); return b; }
        /// <summary>
        /// Revit adds a separator line between the pulldown's buttons, but this stub's body is
        /// empty, so nothing joins the item list and neither GetItems nor Describe shows where a
        /// separator was asked for.
        /// </summary>
        public void AddSeparator() { }
        public IList<RibbonItem> GetItems() => items.ToList();
    }
}
