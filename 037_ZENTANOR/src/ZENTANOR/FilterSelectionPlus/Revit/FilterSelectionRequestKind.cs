/*
 * Lists the three kinds of request the filter selection Revit code tells apart: applying,
 * refreshing, and parsing a number.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System.Windows.Forms;
using ZENTANOR.FilterSelectionPlus.Core;
using ZENTANOR.FilterSelectionPlus.Revit;

namespace ZENTANOR.FilterSelectionPlus.Revit
{
    internal enum FilterSelectionRequestKind { Apply, Refresh, ParseNumber }
}
