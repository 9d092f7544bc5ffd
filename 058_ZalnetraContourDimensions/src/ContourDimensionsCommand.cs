/*
 * Revit helpers: a handle wrapper for WinForms owners, an element-only selection filter, and a
 * failure preprocessor that records messages.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.ContourDimensions
{
    internal sealed class Owner : IWin32Window { public IntPtr Handle { get; private set; } internal Owner(IntPtr handle){Handle=handle;} }
    /// <summary>
    /// Accepts groups and model-category elements except types and link instances, and never
    /// accepts references.
    /// </summary>
    internal sealed class PickFilter : ISelectionFilter { internal static bool Supported(Element e){return e is Group || (e!=null&&!(e is ElementType)&&!(e is RevitLinkInstance)&&e.Category!=null&&e.Category.CategoryType==CategoryType.Model);} public bool AllowElement(Element e){return Supported(e);} public bool AllowReference(Reference r, XYZ p){return false;} }
    /// <summary>
    /// Keeps every description and deletes warnings. Any other severity rolls the transaction back.
    /// </summary>
    internal sealed class Failures:IFailuresPreprocessor { internal readonly List<string> Messages=new List<string>(); public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor){bool fatal=false;foreach(var m in accessor.GetFailureMessages()){Messages.Add(m.GetDescriptionText());if(m.GetSeverity()==FailureSeverity.Warning)accessor.DeleteWarning(m);else fatal=true;}return fatal?FailureProcessingResult.ProceedWithRollBack:FailureProcessingResult.Continue;} }
}
