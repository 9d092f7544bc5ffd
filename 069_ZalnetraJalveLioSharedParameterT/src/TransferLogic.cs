/*
 * A Revit external command that copies shared parameter definitions from one loadable family into
 * another. Run gathers candidate families (open family documents, editable families of the active
 * project and remembered or browsed .rfa files), then loops on a modal TransferForm and acts on
 * the button the user pressed until the form reports "close". Acquire returns a family document
 * and, when it had to open one itself, records it in the static retained set;
 * AcquiredFamily.Dispose closes such a document without saving and removes it again. IsQuiescent
 * and StopInApiContext read that set together with the running flag. Copy recreates each checked
 * definition through a temporary shared parameter file, keeping the source GUID, and adds it in
 * its own transaction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.JalveLio.SharedParameterTransfer
{
    /// <summary>
    /// Equality is by reference only, and the hash comes from RuntimeHelpers, so any Equals or
    /// GetHashCode override on T is bypassed and only the exact same object instance matches.
    /// </summary>
    internal sealed class ReferenceIdentityComparer<T> : IEqualityComparer<T> where T : class
    {
        internal static readonly ReferenceIdentityComparer<T> Instance= new ReferenceIdentityComparer<T>();
        public bool Equals(T left,T right){return ReferenceEquals(left,right);}
        public int GetHashCode(T value){return RuntimeHelpers.GetHashCode(value);}
    }

    /// <summary>
    /// Guid is Guid.Empty for non-shared parameters (see Identity). DataType and Group are enum
    /// names held as strings, which Conflict compares directly.
    /// </summary>
    internal sealed class ParameterIdentity
    {
        public Guid Guid; public string Name; public string DataType; public string Group; public bool Instance;
        public override string ToString(){return Name+"  |  "+(Instance?"Instance":"Type");}
    }

    internal static class TransferPlan
    {
        /// <summary>
        /// Returns null when the source may be added, otherwise a reason. A GUID match is checked
        /// first and ignores target rows with an empty GUID, so non-shared target parameters can
        /// only clash by name. Example: a target row with the same GUID and the same name, type,
        /// group and instance flag gives "Already present", and a differing group makes it a
        /// conflict. With no GUID match, a target row named "width" blocks a source named "Width",
        /// because the name test ignores case.
        /// </summary>
        internal static string Conflict(ParameterIdentity source,IEnumerable<ParameterIdentity> target)
        {
            ParameterIdentity same=target.FirstOrDefault(p=>p.Guid!=Guid.Empty&&p.Guid==source.Guid);
            if(same!=null) return same.Name==source.Name&&same.DataType==source.DataType&&same.Instance==source.Instance&&same.Group==source.Group?"Already present":"Conflict: this GUID has a different definition";
            return target.Any(p=>String.Equals(p.Name,source.Name,StringComparison.OrdinalIgnoreCase))?"Conflict: this name belongs to another parameter":(String)null;
        }
    }

    /// <summary>
    /// The Key prefix tells the kind: "open:" entries carry OpenDocument, "project:" entries carry
    /// Project and Family, and "file:" entries carry only Path. Path holds PathName for open
    /// documents, so it can be empty for an unsaved one.
    /// </summary>
    internal sealed class FamilyChoice
    {
        internal String Key,Label,Path; internal Document OpenDocument,Project; internal Family Family;
        public override string ToString(){return Label;}
    }

    /// <summary>
    /// Holds the source definition's settings that Copy needs to recreate it. Type and Group are
    /// the enum values passed to the API, while Identity keeps their string forms for conflict
    /// checks.
    /// </summary>
    internal sealed class ParameterSnapshot
    {
        internal ParameterIdentity Identity; internal Boolean Visible,UserModifiable,HideWhenNoValue,Reporting;
        internal String Description; internal ParameterType Type; internal BuiltInParameterGroup Group;
        public override string ToString(){return Identity.ToString();}
    }

    /// <summary>
    /// Owned is true only when Acquire opened the document itself. Documents that were already open
    /// are never closed here.
    /// </summary>
    internal sealed class AcquiredFamily:IDisposable
    {
        internal Document Document; internal Boolean Owned;
        public void Dispose(){
            if(!Owned||Document==null) return;
            // Close(false) discards unsaved changes. If closing fails, the exception skips
            // Release, so the document stays in the retained set for StopInApiContext to retry. A
            // document that is no longer valid is simply released.
            if(Document.IsValidObject&&!Document.Close(false)) throw new InvalidOperationException("The temporary family could not be closed.");
            TransferCommand.Release(Document);
        }
    }

    /// <summary>
    /// Manual transaction mode lets Copy open one transaction per parameter.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TransferCommand:IExternalCommand
    {
        /// <summary>
        /// Static, so it outlives a single command run: it holds the documents this command opened
        /// and has not yet closed.
        /// </summary>
        private static readonly HashSet<Document> retained=new HashSet<Document>(ReferenceIdentityComparer<Document>.Instance);
        private static Boolean running;

        /// <summary>
        /// Accepts only elements whose family is editable and not in-place, the same test used when
        /// listing project families. References to sub-elements are refused.
        /// </summary>
        private sealed class FamilyFilter:ISelectionFilter
        {
            public Boolean AllowElement(Element element){Family f=FamilyOf(element);return f!=null&&f.IsEditable&&!f.IsInPlace;}
            public Boolean AllowReference(Reference reference,XYZ point){return false;}
        }

        internal static void Release(Document doc){retained.Remove(doc);}

        public static Boolean IsQuiescent(){return !running&&retained.Count==0;}

        /// <summary>
        /// Does nothing while a command is running. It iterates over a copy because entries are
        /// removed inside the loop, and it swallows exceptions so that one document that fails to
        /// close does not stop the others. It returns true only when the set is empty.
        /// </summary>
        public static Boolean StopInApiContext()
        {
            if(running) return false;
            foreach(Document doc in retained.ToArray()){
                try{if(!doc.IsValidObject||doc.Close(false)) retained.Remove(doc);}catch{}
            }
            return retained.Count==0;
        }

        /// <summary>
        /// running stays true for the whole call and is cleared in finally even on failure. A
        /// cancelled operation maps to Cancelled, and any other exception becomes Failed, with its
        /// text in message and a dialog.
        /// </summary>
        public Result Execute(ExternalCommandData data,ref String message,ElementSet elements)
        {
            running=true;
            try{Run(data.Application);return Result.Succeeded;}
            catch(Autodesk.Revit.Exceptions.OperationCanceledException){return Result.Cancelled;}
            catch(Exception ex){message=ex.Message;
                Rocks.ArrayFamilyByPath.ZalnetraUi.ShowMessage(new RevitOwner(data.Application.MainWindowHandle),"Shared Parameter Transfer","Transfer stopped",ex.Message,MessageBoxIcon.Error);
                return Result.Failed;}
            finally{running=false;}
        }

        private static void Run(Autodesk.Revit.UI.UIApplication ui)
        {
            Autodesk.Revit.ApplicationServices.Application app=ui.Application;
            List<FamilyChoice> choices=new List<FamilyChoice>();
            // Linked documents are skipped. An unsaved family has an empty PathName, so its title
            // is used to build the key.
            foreach(Document doc in app.Documents)
                if(doc.IsFamilyDocument&&!doc.IsLinked) choices.Add(new FamilyChoice{Key="open:"+
                    (String.IsNullOrEmpty(doc.PathName)?doc.Title:doc.PathName),Label="Open | "+doc.Title,Path=doc.PathName,
                    OpenDocument=doc});
            Document project=ui.ActiveUIDocument==null?null:ui.ActiveUIDocument.Document;
            // Project families are listed only when the active document is a project and not
            // itself a family.
            if(project!=null&&!project.IsFamilyDocument)
                choices.AddRange(new FilteredElementCollector(project).OfClass(typeof(Family)).Cast<Family>()
                    .Where(f=>f.IsEditable&&!f.IsInPlace).OrderBy(f=>f.Name).Select(f=>new FamilyChoice{
                        Key="project:"+f.UniqueId,Label="Project | "+((f.FamilyCategory==null?"":f.FamilyCategory.Name+" : "))+f.Name,
                        Project=project,Family=f}));

            TransferSettings settings=TransferSettings.Load();
            // Substring(5) strips the "file:" prefix, so a remembered file choice is re-added and
            // can resolve again if the file still exists.
            foreach(String key in new[]{settings.Source,settings.Target})
                if(key.StartsWith("file:",StringComparison.Ordinal)&&File.Exists(key.Substring(5))) AddFile(choices,key.Substring(5));
            // Saved keys come first. A current project selection overrides them: the first
            // distinct family becomes the source and the second the target, so a single selected
            // family replaces only the source.
            String sourceKey=settings.Source,targetKey=settings.Target;
            if(project!=null&&ui.ActiveUIDocument!=null){
                ICollection<ElementId> ids=ui.ActiveUIDocument.Selection.GetElementIds();
                String[] selected=ids.Select(id=>FamilyOf(project.GetElement(id))).Where(f=>f!=null&&f.IsEditable&&!f.IsInPlace)
                    .Select(f=>"project:"+f.UniqueId).Distinct().ToArray();
                if(selected.Length>0)sourceKey=selected[0];if(selected.Length>1)targetKey=selected[1];
            }
            // First assumes the active family document was added by the loop above.
            if(String.IsNullOrEmpty(sourceKey)&&ui.ActiveUIDocument!=null&&ui.ActiveUIDocument.Document.IsFamilyDocument)
                sourceKey=choices.First(c=>ReferenceEquals(c.OpenDocument,ui.ActiveUIDocument.Document)).Key;

            // loaded names the source key that the current snapshot belongs to. When it differs
            // from sourceKey the snapshot is re-read, and setting it to null forces a re-read.
            List<ParameterSnapshot> source=new List<ParameterSnapshot>();
            String loaded=null,status="Choose a source and target family. Only definitions are copied.";
            Boolean clearSettings=false;
            while(true){
                FamilyChoice current=choices.FirstOrDefault(c=>c.Key==sourceKey);
                if(current!=null&&loaded!=sourceKey){
                    // The using disposes the family right after reading, so a document opened only
                    // for the snapshot is not kept open between dialog rounds.
                    try{using(AcquiredFamily family=Acquire(app,current))source=Snapshot(family.Document);
                        // Tells the form that the saved checked GUIDs belong to a different
                        // source.
                        clearSettings=settings.ParameterSource!=sourceKey;
                        status=source.Count+" shared parameter definitions available.";}
                    catch(Exception ex){source.Clear();status="Cannot read source: "+ex.Message;}
                    // Also set after a failure, so a broken source is not re-read each round until
                    // the user refreshes or changes the source.
                    loaded=sourceKey;
                }
                using(TransferForm form=new TransferForm(choices,sourceKey,targetKey,source,settings,clearSettings,status,project!=null&&!project.IsFamilyDocument)){
                    form.ShowDialog(new RevitOwner(ui.MainWindowHandle));sourceKey=form.SourceKey;targetKey=form.TargetKey;
                    // Checks are saved only when the form's list came from the current, non-empty
                    // snapshot, so a failed or stale load cannot overwrite them. The choices are
                    // saved after every round.
                    if(source.Count>0&&form.ParameterSourceKey==loaded){settings.Checked=form.CheckedGuids;settings.ParameterSource=loaded;}
                    settings.Source=sourceKey;settings.Target=targetKey;settings.Save();clearSettings=false;
                    if(form.Action=="close") break;
                    if(form.Action=="refresh") loaded=null;
                    if(form.Action=="browse-source"||form.Action=="browse-target"){
                        using(OpenFileDialog dlg=new OpenFileDialog{Filter="Revit families (*.rfa)|*.rfa",CheckFileExists=true,Multiselect=false,Title="Choose family"}){
                            if(dlg.ShowDialog(new RevitOwner(ui.MainWindowHandle))==DialogResult.OK){
                                // AddFile returns the existing key if that path is already listed.
                                String key=AddFile(choices,dlg.FileName);
                                if(form.Action=="browse-source")sourceKey=key;else targetKey=key;
                            }
                        }
                    }
                    else if(form.Action=="pick-source"||form.Action=="pick-target"){
                        // A cancelled pick only sets the status, and the loop shows the dialog
                        // again with the previous choices.
                        try{Reference picked=ui.ActiveUIDocument.Selection.PickObject(ObjectType.Element,new FamilyFilter(),"Pick a loadable family instance");
                            Family family=FamilyOf(project.GetElement(picked));
                            if(form.Action=="pick-source")sourceKey="project:"+family.UniqueId;else targetKey="project:"+family.UniqueId;
                        }catch(Autodesk.Revit.Exceptions.OperationCanceledException){status="Picking cancelled. Your choices were kept.";}
                    }
                    else if(form.Action=="copy"){
                        FamilyChoice from=choices.FirstOrDefault(c=>c.Key==sourceKey),to=choices.FirstOrDefault(c=>c.Key==targetKey);
                        try{if(from==null||to==null)throw new InvalidOperationException("Choose both families.");
                            // Keys alone do not prove the families differ: an "open:" entry and a
                            // "file:" entry can name the same file, so full paths are also
                            // compared, ignoring case.
                            if(from.Key==to.Key||!String.IsNullOrEmpty(from.Path)&&!String.IsNullOrEmpty(to.Path)&&
                                String.Equals(Path.GetFullPath(from.Path),Path.GetFullPath(to.Path),StringComparison.OrdinalIgnoreCase))
                                throw new InvalidOperationException("The source and target must be different families.");
                            // settings.Checked was just updated from the form, so only the rows
                            // checked in this round are copied.
                            List<ParameterSnapshot> checkedRows=source.Where(p=>settings.Checked.Contains(p.Identity.Guid.ToString())).ToList();
                            if(checkedRows.Count==0)throw new InvalidOperationException("Check at least one shared parameter.");
                            using(AcquiredFamily family=Acquire(app,to)){
                                String result;int added=Copy(app,family.Document,checkedRows,out result);
                                // Nothing is saved or reloaded when no parameter was added.
                                // Otherwise a project family is reloaded into its project, a file
                                // this command opened is saved over its own path, and an already
                                // open document is left for the user to save. Dispose then closes
                                // an owned document.
                                if(added>0){
                                    if(to.Project!=null){
                                        // LoadFamily returning null is treated as a failed reload.
                                        if(family.Document.LoadFamily(to.Project,new PreserveValuesLoadOptions(to.Family.Name))==null)
                                            throw new InvalidOperationException("The family could not be reloaded. No project reload was confirmed.");
                                        result+="\r\nTarget reloaded into project; existing type values retained.";
                                    }else if(family.Owned){family.Document.SaveAs(to.Path,new SaveAsOptions{OverwriteExistingFile=true});result+="\r\nTarget family file saved.";}
                                    else result+="\r\nTarget is open. Save it normally when ready.";
                                }
                                status=result;
                            }
                        }catch(Exception ex){status="Transfer stopped: "+ex.Message;}
                    }
                }
            }
        }

        /// <summary>
        /// An instance resolves through its type, a type through its family, and a Family is
        /// returned as is. Any other element, or null, gives null because of the as casts.
        /// </summary>
        private static Family FamilyOf(Element element)
        {
            FamilyInstance instance=element as FamilyInstance; if(instance!=null)return instance.Symbol.Family;
            FamilySymbol symbol=element as FamilySymbol; if(symbol!=null)return symbol.Family;
            return element as Family;
        }

        /// <summary>
        /// The path is normalised, then matched case-insensitively against every listed Path,
        /// including open documents, so a file that is already open reuses its "open:" key.
        /// </summary>
        private static String AddFile(List<FamilyChoice> choices,String path)
        {
            path=Path.GetFullPath(path);
            FamilyChoice found=choices.FirstOrDefault(c=>String.Equals(c.Path,path,StringComparison.OrdinalIgnoreCase));
            if(found!=null)return found.Key;
            FamilyChoice item=new FamilyChoice{Key="file:"+path,Path=path,Label="File | "+path};
            choices.Add(item);return item.Key;
        }

        /// <summary>
        /// An already open document is preferred, either the choice's own or any open document with
        /// the same path, and is returned as not owned. Otherwise the project family is opened for
        /// editing or the file is opened. A non-family document is closed and rejected, and an
        /// owned one is recorded in retained before it is returned.
        /// </summary>
        private static AcquiredFamily Acquire(Autodesk.Revit.ApplicationServices.Application app,FamilyChoice choice)
        {
            if(choice.OpenDocument!=null)return new AcquiredFamily{Document=choice.OpenDocument};
            if(!String.IsNullOrEmpty(choice.Path))foreach(Document open in app.Documents)
                if(String.Equals(open.PathName,choice.Path,StringComparison.OrdinalIgnoreCase))
                    return new AcquiredFamily{Document=open};
            Document doc=choice.Project!=null?choice.Project.EditFamily(choice.Family):app.OpenDocumentFile(choice.Path);
            if(!doc.IsFamilyDocument){doc.Close(false);throw new InvalidOperationException("Choose a loadable family file.");}
            retained.Add(doc);
            return new AcquiredFamily{Document=doc,Owned=true};
        }

        /// <summary>
        /// Only shared parameters are kept. Visible and HideWhenNoValue are read by reflection, so
        /// a definition type without them is tolerated: Visible then defaults to true and
        /// HideWhenNoValue to false. The description comes from the shared parameter element's
        /// GetDescription when that method exists, else it stays empty. Rows are sorted by name,
        /// ignoring case.
        /// </summary>
        private static List<ParameterSnapshot> Snapshot(Document doc)
        {
            List<ParameterSnapshot> rows=new List<ParameterSnapshot>();
            foreach(FamilyParameter fp in doc.FamilyManager.Parameters){
                if(!fp.IsShared)continue;
                PropertyInfo visible=fp.Definition.GetType().GetProperty("Visible");
                ParameterSnapshot row=new ParameterSnapshot{Identity=Identity(fp),Visible=visible==null||(Boolean)visible.GetValue(fp.Definition,null),
                    UserModifiable=fp.UserModifiable,Reporting=fp.IsReporting,Description=""};
                row.Type=fp.Definition.ParameterType;row.Group=fp.Definition.ParameterGroup;
                SharedParameterElement shared=doc.GetElement(fp.Id) as SharedParameterElement;
                if(shared!=null){MethodInfo mi=shared.GetType().GetMethod("GetDescription",Type.EmptyTypes);
                    if(mi!=null)row.Description=mi.Invoke(shared,null) as String??"";}
                PropertyInfo hide=fp.Definition.GetType().GetProperty("HideWhenNoValue");
                if(hide!=null)row.HideWhenNoValue=(Boolean)hide.GetValue(fp.Definition,null);
                rows.Add(row);
            }
            return rows.OrderBy(p=>p.Identity.Name,StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Non-shared parameters get Guid.Empty so that Conflict matches them by name only.
        /// </summary>
        private static ParameterIdentity Identity(FamilyParameter fp)
        {
            return new ParameterIdentity{Guid=fp.IsShared?fp.GUID:Guid.Empty,Name=fp.Definition.Name,Instance=fp.IsInstance,
                DataType=fp.Definition.ParameterType.ToString(),Group=fp.Definition.ParameterGroup.ToString()};
        }

        /// <summary>
        /// Warnings are deleted so they cannot block the commit. Any more severe failure rolls the
        /// transaction back, so Commit does not return Committed and Copy reports the parameter as
        /// not added.
        /// </summary>
        private sealed class RollbackErrors:IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor access)
            {
                Boolean error=false;
                foreach(FailureMessageAccessor fail in access.GetFailureMessages()){
                    if(fail.GetSeverity()==FailureSeverity.Warning)access.DeleteWarning(fail);else error=true;
                }
                return error?FailureProcessingResult.ProceedWithRollBack:FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// overwrite=false keeps the parameter values already in the project. For shared nested
        /// families, the one named like the target takes the project's version and others take the
        /// family's version.
        /// </summary>
        private sealed class PreserveValuesLoadOptions:IFamilyLoadOptions
        {
            private readonly String rootName;
            internal PreserveValuesLoadOptions(String name){rootName=name;}
            public Boolean OnFamilyFound(Boolean used,out Boolean overwrite){overwrite=false;return true;}
            public Boolean OnSharedFamilyFound(Family family,Boolean used,out FamilySource source,out Boolean overwrite)
            {overwrite=false;source=family.Name==rootName?FamilySource.Project:FamilySource.Family;return true;}
        }

        /// <summary>
        /// A read-only document, or one with a transaction already open (IsModifiable), is
        /// rejected. targetRows includes non-shared parameters so that name clashes are caught.
        /// </summary>
        private static Int32 Copy(Autodesk.Revit.ApplicationServices.Application app,Document target,List<ParameterSnapshot> parameters,out String report)
        {
            if(target.IsReadOnly||target.IsModifiable)throw new InvalidOperationException("Finish the active edit/transaction before copying.");
            List<ParameterIdentity> targetRows=target.FamilyManager.Parameters.Cast<FamilyParameter>().Select(Identity).ToList();
            List<String> rows=new List<String>();Int32 added=0;
            // The application's shared parameter file is swapped for a temporary one and restored
            // in finally. The temporary file is deleted even if restoring throws, and a null
            // original becomes an empty string.
            String old=app.SharedParametersFilename;
            String path=Path.Combine(Path.GetTempPath(),"ZENTANOR-Shared-"+Guid.NewGuid().ToString("N")+".txt");
            // The header line creates the file before Revit is asked to open it.
            File.WriteAllText(path,"# ZENTANOR temporary shared definitions\r\n");
            try{
                app.SharedParametersFilename=path;
                DefinitionFile file=app.OpenSharedParameterFile();
                if(file==null)throw new InvalidOperationException("Temporary definition file could not be opened.");
                DefinitionGroup group=file.Groups.Create("ZENTANOR Transfer");
                foreach(ParameterSnapshot param in parameters){
                    String conflict=TransferPlan.Conflict(param.Identity,targetRows);
                    if(conflict!=null){rows.Add(param.Identity.Name+" — "+conflict);continue;}
                    try{
                        ExternalDefinition definition;
                        // The definition keeps the source GUID, so the target parameter has the
                        // same shared identity as in the source.
                        using(ExternalDefinitionCreationOptions options=new ExternalDefinitionCreationOptions(param.Identity.Name,param.Type)){
                            options.GUID=param.Identity.Guid;options.Visible=param.Visible;options.UserModifiable=param.UserModifiable;options.Description=param.Description;
                            PropertyInfo hide=options.GetType().GetProperty("HideWhenNoValue");if(hide!=null)hide.SetValue(options,param.HideWhenNoValue,null);
                            definition=group.Definitions.Create(options) as ExternalDefinition;
                        }
                        // One transaction per parameter, so a rollback affects only that parameter
                        // and the loop goes on with the next.
                        using(Transaction t=new Transaction(target,"ZENTANOR | Copy shared parameter definition")){
                            t.Start();t.SetFailureHandlingOptions(t.GetFailureHandlingOptions()
                                .SetFailuresPreprocessor(new RollbackErrors()).SetClearAfterRollback(true));
                            FamilyParameter created=target.FamilyManager.AddParameter(definition,param.Group,param.Identity.Instance);
                            if(param.Reporting)target.FamilyManager.MakeReporting(created);
                            if(t.Commit()!=TransactionStatus.Committed)throw new InvalidOperationException("Revit rolled back the parameter.");
                        }
                        // The new row joins targetRows, so a later duplicate in the same list is
                        // reported as already present.
                        targetRows.Add(param.Identity);added++;rows.Add(param.Identity.Name+" — Added");
                    }
                    catch(Exception ex){rows.Add(param.Identity.Name+" — Not added: "+ex.Message);}
                }
            }finally{try{app.SharedParametersFilename=old??"";}finally{File.Delete(path);}}
            // "Unchanged" counts conflicts and failures together. Example: 5 checked rows with 2
            // conflicts and 1 failure give "2 added; 3 unchanged."
            report=added+" added; "+(parameters.Count-added)+" unchanged.\r\n"+String.Join("\r\n",rows);
            return added;
        }

        /// <summary>
        /// Wraps Revit's main window handle so that dialogs open modal to Revit.
        /// </summary>
        private sealed class RevitOwner:IWin32Window
        {
            private readonly IntPtr handle;
            internal RevitOwner(IntPtr value){handle=value;}
            public IntPtr Handle{get{return handle;}}
        }
    }
}
