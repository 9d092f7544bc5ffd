/*
 * Provides the command entry points and the single-pair lab window. Execute and ExecuteBatchLab
 * forward to other entry classes. ExecuteLab runs a read-only audit, a temporary trial or a
 * retained review on the current selection or an automatically chosen pair. Each lab button goes
 * through one delegate that saves the report and shows it in the window; a retained review closes
 * the window so its view can be opened afterwards. FindTemplate, which locates a Generic Model
 * family template, is shared with the batch window.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Windows.Forms; using Rocks.ArrayFamilyByPath; using Autodesk.Revit.DB; using Autodesk.Revit.UI;
namespace Zalnetra.InPlaceFamilies {
 public static class Entry {
  public static void Execute(UIApplication app) { ReFamilyEntry.Execute(app); }
  public static void ExecuteBatchLab(UIApplication app) { BatchEntry.Execute(app); }
  public static void ExecuteLab(UIApplication app) {
   if (app.ActiveUIDocument == null) throw new InvalidOperationException("Open a project first.");
   var doc=app.ActiveUIDocument.Document; if(doc.IsFamilyDocument) throw new InvalidOperationException("This tool requires a project, not a family document.");
   // Zero means no view to open; it is set only when a review pair was retained.
   long reviewToOpen=0;
   using(LabWindow window=new LabWindow()){
    // trial false runs the read-only Inspector; trial true with retain false verifies temporarily;
    // retain true asks for confirmation and keeps the pair.
    Action<bool,bool> run=delegate(bool trial,bool retain){
     window.Busy(true);var report=new AuditReport(doc);
     try{ if(trial){
       // With nothing selected, the pair comes from Trial.ChoosePair.
       IList<ElementId> seed=app.ActiveUIDocument.Selection.GetElementIds().ToList();if(seed.Count==0)seed=Trial.ChoosePair(doc,report);
       // Cancelling returns from inside try, so finally still saves the report and re-enables the
       // window.
       if(retain && !ZalnetraUi.Confirm(window,"InPlace Families","Create Review Pair","Create a retained review for source IDs "+string.Join(", ",seed.Select(x=>ReFamilyApi.Number(x).ToString()).ToArray())+"? One family, two types and two new instances will remain in this project after successful checks. Both originals remain. No file save or source deletion.","Create Review"))return;
       string template=FindTemplate(app.Application.FamilyTemplatePath); if(template==null)using(OpenFileDialog dlg=new OpenFileDialog()){dlg.Title="Generic Model family template";dlg.Filter="Revit family template (*.rft)|*.rft";dlg.InitialDirectory=app.Application.FamilyTemplatePath;if(dlg.ShowDialog(window)!=DialogResult.OK)return;template=dlg.FileName;}
       report.Messages.Add("Family template: "+template);Trial.Verify(doc,seed,template,report,retain);
      } else Inspector.Inspect(doc,app.ActiveUIDocument.Selection.GetElementIds().ToList(),report);
      // A retained review outranks the trial outcome, which outranks the plain audit outcome.
      report.Outcome=report.ReviewRetained?"VERIFIED REVIEW PAIR RETAINED; ORIGINALS KEPT; FILE NOT SAVED":trial?"GEOMETRY, TYPE AND INSTANCE DATA TRIAL VERIFIED; ORIGINALS RETAINED; PERMANENT CONVERSION NOT ENABLED":"AUDIT COMPLETE; NO MODEL CHANGES";
     }catch(Exception ex){report.Outcome=report.ReviewRetained?"REVIEW RETAINED; POST-CREATE ISSUE":"NOT VERIFIED";report.Messages.Add(ex.ToString());}
     finally{ try{report.Save();}catch(Exception ex){report.Messages.Add("REPORT WRITE FAILED: "+ex.Message);} window.Report.Text=report.Text();window.Busy(false); if(report.ReviewRetained){reviewToOpen=report.ReviewViewId;window.Close();}}
    };
    window.Audit.Click += delegate{run(false,false);}; window.Trial.Click += delegate{run(true,false);}; window.Review.Click += delegate{run(true,true);};
    window.Folder.Click += delegate{Directory.CreateDirectory(AuditReport.Folder);Process.Start("explorer.exe","\""+AuditReport.Folder+"\"");};
    window.Report.Text="InPlace Families 0.1.11\r\n\r\nDocument: "+doc.Title+"\r\nSelected elements: "+app.ActiveUIDocument.Selection.GetElementIds().Count+"\r\n\r\nAudit: read-only\r\nPair: "+(app.ActiveUIDocument.Selection.GetElementIds().Count==0?"Automatic candidate":"Current selection")+"\r\nVerify Pair: temporary\r\nCreate Review: retained pair, originals kept\r\nSource deletion: unavailable";
    window.ShowDialog(new WindowOwner(app.MainWindowHandle));
   }
   // The direct cast throws for a missing view or a non-view element, and the catch below then
   // explains how to open the review view by hand.
   if(reviewToOpen>0)try{
     app.ActiveUIDocument.ActiveView=(Autodesk.Revit.DB.View)doc.GetElement(ReFamilyApi.Id(reviewToOpen));
     foreach(var view in app.ActiveUIDocument.GetOpenUIViews()) if(ReFamilyApi.Number(view.ViewId)==reviewToOpen) view.ZoomToFit();
    }catch(Exception e){ZalnetraUi.ShowMessage(new WindowOwner(app.MainWindowHandle),"InPlace Families","Review Pair Retained","The review pair is retained. Open the ZENTANOR_InPlace_Review view in the Project Browser. View opening failed: "+e.Message,MessageBoxIcon.Information);}
  }
  /// <summary>
  /// Checks the configured root first and then a fixed folder under CommonApplicationData, trying
  /// four relative names in order in each, and returns the first existing file or null; blank roots
  /// are skipped.
  /// </summary>
  internal static string FindTemplate(string configuredRoot){
   string mode=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"Autodesk","RVT 2024","Family Templates");
   // Forward slashes in the names are mapped to the platform separator before the paths are
   // combined.
   foreach(string root in new[]{configuredRoot,mode}) if(!string.IsNullOrWhiteSpace(root)) foreach(string name in new[]{"Metric Generic Model.rft","English/Metric Generic Model.rft","Generic Model.rft","English-Imperial/Generic Model.rft"}){ string c=Path.Combine(root,name.Replace('/',Path.DirectorySeparatorChar)); if(File.Exists(c))return c;}
   return null;
  }
  /// <summary>
  /// Wraps Revit's main window handle so dialogs and messages can be parented to it.
  /// </summary>
  private sealed class WindowOwner:IWin32Window{public WindowOwner(IntPtr h){Handle=h;}public IntPtr Handle{get;private set;}}
 }
}
