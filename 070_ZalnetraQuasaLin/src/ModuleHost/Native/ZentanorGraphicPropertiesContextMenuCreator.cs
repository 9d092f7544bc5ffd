/*
 * Adds a Revit context submenu holding load and save commands for graphic properties, offered only
 * when a policy check on command availability allows it.
 */
using System;
using Autodesk.Revit.UI;

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    internal sealed class ZentanorGraphicPropertiesContextMenuCreator : IContextMenuCreator
    {
        private readonly string assemblyPath;

        public ZentanorGraphicPropertiesContextMenuCreator(string path)
        {
            assemblyPath = path;
        }

        public void BuildContextMenu(ContextMenu menu)
        {
            // When the policy declines, the menu is left untouched, so no empty submenu appears.
            if (!ZentanorGraphicContextMenuPolicy.ShouldOffer((Func<string, bool>)ZentanorNativeRuntime.IsCommandAvailable))
            {
                return;
            }

            ContextMenu licensedItems = new ContextMenu();
            // Each item names its command class by full type name, loaded from the stored assembly
            // path.
            licensedItems.AddItem(new CommandMenuItem("Load Graphic Properties", typeof(ZentanorGraphicLoadProxyCommand).FullName, assemblyPath));
            licensedItems.AddItem(new CommandMenuItem("Save Graphic Properties", typeof(ZentanorGraphicSaveProxyCommand).FullName, assemblyPath));
            menu.AddItem(new SubMenuItem("ZENTANOR Graphic Properties", licensedItems));
        }
    }
}
