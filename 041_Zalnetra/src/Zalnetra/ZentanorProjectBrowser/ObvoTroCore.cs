/*
 * Enumerates the browser's four actions and the four kinds of item it handles.
 */
namespace Zalnetra.ZentanorProjectBrowser
{
    internal enum BrowserAction
    {
        Place,
        Exporter,
        Excel,
        Image
    }

    internal enum BrowserItemKind
    {
        View,
        Sheet,
        Schedule,
        Legend
    }
}
