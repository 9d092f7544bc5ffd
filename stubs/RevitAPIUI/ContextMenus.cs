// Stand-in for Revit's view context menus (Revit 2025 and later): an add-in registers a creator (the
// host prints which), and a menu keeps the entries added to it.
using System.Collections.Generic;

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
    }

    public class SubMenuItem : ContextMenuItem
    {
        public SubMenuItem(string name, ContextMenu subMenu) : base(name) { SubMenu = subMenu; }
        public ContextMenu SubMenu { get; }
    }

    public class ContextMenu
    {
        private readonly List<ContextMenuItem> items = new List<ContextMenuItem>();
        public bool AddItem(ContextMenuItem item) { items.Add(item); return true; }
    }
}
