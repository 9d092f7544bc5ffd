/*
 * Names the two ribbon panels and where a ribbon tool comes from.
 */
namespace Zalnetra.QuasaLin.LiveRibbon
{
    internal enum ZentanorRibbonPanelKind { Tools, Experimental }

    internal enum ZentanorRibbonToolSource { BuiltIn, Package }
}
