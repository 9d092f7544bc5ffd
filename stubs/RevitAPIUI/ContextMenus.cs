// Stand-in for Revit's view context menus (Revit 2025 and later): an add-in registers a creator, and
// the host builds the menu from it when asked (ContextMenu.Build) so it can print the entries.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI
{
    public interface IContextMenuCreator
    {
        void BuildContextMenu(ContextMenu menu);
    }

    public abstract class ContextMenuItem
    {
        protected ContextMenuItem(string name) { Name = name; }
        public string Name { get; }
    }

    public class CommandMenuItem : ContextMenuItem
    {
        public CommandMenuItem(string name, string className, string assemblyName) : base(name) { ClassName = className; AssemblyName = assemblyName; }
        public string ClassName { get; }
        public string AssemblyName { get; }
        public string AvailabilityClassName { get; set; }
    }

    public class SubMenuItem : ContextMenuItem
    {
        public SubMenuItem(string name, ContextMenu subMenu) : base(name) { SubMenu = subMenu; }
        public ContextMenu SubMenu { get; }
    }

    public class SeparatorItem : ContextMenuItem
    {
        public SeparatorItem() : base("-") { }
    }

    public class ContextMenu
    {
        private readonly List<ContextMenuItem> items = new List<ContextMenuItem>();
        public bool AddItem(ContextMenuItem item) { items.Add(item); return true; }
        public bool AddSeparator() => AddItem(new SeparatorItem());
        /// <summary>Stand-in only: the entries added so far.</summary>
        public IList<ContextMenuItem> GetItems() => items.ToList();

        /// <summary>Stand-in only: builds a fresh menu from a registered creator, as Revit does on a right click.</summary>
        public static ContextMenu Build(IContextMenuCreator creator)
        {
            ContextMenu menu = new ContextMenu();
            creator.BuildContextMenu(menu);
            return menu;
        }
    }
}
