/*
 * Lists seven request kinds, from Current to OpenView, as an internal enum.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Forms;

namespace Zalnetra.GroupExclusions;

internal enum RequestKind { Current, Pick, Area, Refresh, Views, Zoom, OpenView }
