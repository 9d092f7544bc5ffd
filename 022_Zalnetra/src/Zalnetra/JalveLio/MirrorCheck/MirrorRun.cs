/*
 * Defines the three mirror states used to filter result rows and the version string shown in the
 * form's title.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Linq; using System.Windows.Forms; using Autodesk.Revit.DB; using Autodesk.Revit.Exceptions; using Autodesk.Revit.UI; using UiApp=Autodesk.Revit.UI.UIApplication; using UiSelection=Autodesk.Revit.UI.Selection.Selection; using UiObjectType=Autodesk.Revit.UI.Selection.ObjectType;
namespace Zalnetra.JalveLio.MirrorCheck {
    internal enum MirrorState { Mirrored, NotMirrored, Unavailable }
    internal static class MirrorInfo { public const string Version = "0.1.2"; }
}
