/*
 * Records where each converted part came from and checks it afterwards, caches lookups for one
 * conversion pass, places replacement instances, and tracks and draws progress. ReFamilyPartData
 * first adds text and volume parameters to a part's family document through Prepare. Type and
 * Instance then either write the source's type and instance context into those parameters (apply
 * true) or read them back and compare, throwing on any mismatch. ReFamilyPassCache builds its
 * lookups from the run data and the document on first use, and Record keeps them current.
 * ReFamilyProgress holds counters and status text for a stage, and ReFamilyProgressBar paints a
 * clamped 0 to 100 value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Zalnetra.InPlaceFamilies {
 internal static class ReFamilyPartData {
  /// <summary>
  /// Parameter names shared by the family and its instances. Instance writes and checks Original,
  /// Slot and InstanceArchive, and Type checks TypeArchive. Volume is the name of a shared
  /// parameter, and Instance finds that parameter by VolumeId, not by this name.
  /// </summary>
  internal const string Original="ZENTANOR_Original_Element_UniqueId",Slot="ZENTANOR_Source_Part_Path",
   InstanceArchive="ZENTANOR_Source_Assembly_Data",TypeArchive="ZENTANOR_Source_Assembly_Type_Data",Volume="ZENTANOR_Part_Volume";
  static readonly Guid VolumeId=new Guid("4b8d90b4-7e1b-4bf7-9c30-d020a48e927b");
  /// <summary>
  /// Negative ids turn '-' into 'N', so id -5 gives "ZENTANOR_Assembly_N5_...". The characters ':', '{'
  /// and '}' become '_' so the name stays usable as a parameter name.
  /// </summary>
  static string Field(Parameter p){return "ZENTANOR_Assembly_"+ReFamilyApi.Number(p.Id).ToString(CultureInfo.InvariantCulture).Replace('-','N')+"_"+p.Definition.Name.Replace(':','_').Replace('{','_').Replace('}','_');}
  /// <summary>
  /// Type compares this text verbatim against what it stored, so the format has to be reproducible.
  /// It uses invariant culture and "R" round-trip doubles plus the data type. ElementId values gain
  /// the element's UniqueId and Name only when the element resolves, and an unset value gives
  /// "&lt;unset&gt;".
  /// </summary>
  static string Raw(Parameter p){if(!p.HasValue)return "<unset>";
   switch(p.StorageType){case StorageType.String:return p.AsString()??"";
    case StorageType.Integer:return p.AsInteger().ToString(CultureInfo.InvariantCulture);
    case StorageType.Double:return p.AsDouble().ToString("R",CultureInfo.InvariantCulture)+" | "+ReFamilyApi.DataType(p.Definition);
    case StorageType.ElementId:Element r=p.Element.Document.GetElement(p.AsElementId());
     return ReFamilyApi.Number(p.AsElementId()).ToString(CultureInfo.InvariantCulture)+(r==null?"":" | "+r.UniqueId+" | "+r.Name);
    default:return "<unsupported>";}}
  /// <summary>
  /// Throws when the inventory reports issues other than "Display value:" ones on parameters.
  /// Parameters are sorted by Id so the same element always serializes to the same JSON, which Type
  /// and Instance compare as plain strings. MaxJsonLength lifts the serializer's default size
  /// limit.
  /// </summary>
  internal static string Snapshot(Element e){ElementDataRecord d=ParameterInventory.ReadElement(e,"Original assembly context");
   if(d.Issues.Count!=0||d.Parameters.Any(p=>p.Issues.Any(x=>!x.StartsWith("Display value:",StringComparison.Ordinal)))) throw new InvalidOperationException("Assembly information snapshot is incomplete.");
   d.Parameters.Sort((a,b)=>a.Id.CompareTo(b.Id));return new JavaScriptSerializer{MaxJsonLength=16000000}.Serialize(d);}
  /// <summary>
  /// Works on the family document before any instance exists. The three identity fields become
  /// instance text parameters (last argument true). The type archive and one field per non-material
  /// source type parameter go through NestedImportData.AddText with their current values.
  /// </summary>
  internal static void Prepare(Document family,FamilyInstance source,NestedSourcePart part){FamilyManager fm=family.FamilyManager;
   foreach(string n in new[]{Original,Slot,InstanceArchive}) fm.AddParameter(n,ReFamilyApi.IdentityGroup,ReFamilyApi.TextSpec,true);
   NestedImportData.AddText(family,TypeArchive,Snapshot(source.Symbol));
   foreach(Parameter p in source.Symbol.Parameters)if(!TypeDataTransfer.IsMaterial(p))NestedImportData.AddText(family,Field(p),Raw(p));
   PrepareVolume(family,part.Body.Volume);NestedImportData.Prepare(family,part.ImportType);}
  /// <summary>
  /// A shared parameter can only come from a definition file, so the application is pointed at a
  /// new empty temporary file while the definition is created with the fixed VolumeId GUID. The
  /// finally block always puts the user's file setting back.
  /// </summary>
  static void PrepareVolume(Document family,double value){string old=family.Application.SharedParametersFilename,temp=Path.Combine(ReFamilyWorkspace.DirectoryFor("temporary"),"ZENTANOR_PartVolume_"+Guid.NewGuid().ToString("N")+".txt");
   // FileMode.CreateNew fails if the file already exists, and the Guid in the name keeps each
   // temporary file distinct.
   using(FileStream output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write)){}
   try{family.Application.SharedParametersFilename=temp;
    DefinitionFile f=family.Application.OpenSharedParameterFile();if(f==null)throw new InvalidOperationException("Part volume definition unavailable.");
    using(ExternalDefinitionCreationOptions o=new ExternalDefinitionCreationOptions(Volume,ReFamilyApi.VolumeSpec)){o.GUID=VolumeId;o.UserModifiable=false;
     o.Description="Verified solid volume of this independent part at conversion. Recheck after geometry edits.";
     // The volume parameter is added as an instance parameter and given the measured solid volume
     // straight away.
     ExternalDefinition d=(ExternalDefinition)f.Groups.Create("ZALNETRA ReFamily").Definitions.Create(o);FamilyParameter p=family.FamilyManager.AddParameter(d,ReFamilyApi.GeometryGroup,true);family.FamilyManager.Set(p,value);}
   }finally{Restore(family,old,temp);}}
  /// <summary>
  /// Failing to restore the user's setting is treated as fatal. Failing to delete the temporary
  /// file is ignored.
  /// </summary>
  static void Restore(Document doc,string old,string temp){doc.Application.SharedParametersFilename=old;
   if(doc.Application.SharedParametersFilename!=old)throw new InvalidOperationException("CRITICAL: shared parameter setting was not restored.");
   try{File.Delete(temp);}catch(IOException){}catch(UnauthorizedAccessException){}}
  /// <summary>
  /// If the value does not read back at once, the document is regenerated and the element fetched
  /// again before the final check, which throws on mismatch.
  /// </summary>
  internal static void SetText(Element element,string name,string value){WriteText(element,name,value,null);
   if(Text(element,name)!=value){element.Document.Regenerate();element=element.Document.GetElement(element.Id);}
   RequireText(element,name,value);}
  /// <summary>
  /// Requires exactly one writable string parameter with this name. Set is skipped when the value
  /// already matches, so "Set=True" is also logged then.
  /// </summary>
  static void WriteText(Element element,string name,string value,AuditReport report){IList<Parameter>p=element.GetParameters(name);
   if(p.Count!=1||p[0].StorageType!=StorageType.String||p[0].IsReadOnly)throw new InvalidOperationException("Part metadata unavailable: "+name);
   bool set=p[0].AsString()==value||p[0].Set(value);if(report!=null)report.Messages.Add("Part text write | element="+ReFamilyApi.Number(element.Id)+" | field="+name+" | parameter="+ReFamilyApi.Number(p[0].Id)+" | Set="+set+" | immediate match="+(Text(element,name)==value));}
  static void RequireText(Element element,string name,string value){if(Text(element,name)!=value)throw new InvalidOperationException("Part metadata verification failed: "+name);}
  internal static string Text(Element element,string name){IList<Parameter>p=element.GetParameters(name);return p.Count==1&&p[0].StorageType==StorageType.String?p[0].AsString():null;}
  /// <summary>
  /// With apply false nothing is written and only the comparisons run, so the same call serves as a
  /// later check. Material parameters are skipped both when writing and when checking.
  /// </summary>
  internal static void Type(FamilyInstance source,FamilySymbol target,NestedSourcePart part,bool apply,AuditReport report){string snap=Snapshot(source.Symbol);
   if(apply)SetText(target,TypeArchive,snap);if(Text(target,TypeArchive)!=snap)throw new InvalidOperationException("Original assembly type information differs.");
   foreach(Parameter p in source.Symbol.Parameters)if(!TypeDataTransfer.IsMaterial(p)){if(apply)SetText(target,Field(p),Raw(p));
    if(Text(target,Field(p))!=Raw(p))throw new InvalidOperationException("Assembly type context differs: "+p.Definition.Name);}
   // The nested import identity fields are written only when applying and an import type exists.
   // NestedImportData.Transfer receives the apply flag as well.
   if(apply&&part.ImportType!=null){SetText(target,"ZENTANOR_Nested_Import_Type",part.ImportType.Name);Parameter f=part.ImportType.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM);
    SetText(target,"ZENTANOR_Nested_Import_Family",f==null?"":f.AsString()??"");SetText(target,"ZENTANOR_Nested_Import_UniqueId",part.ImportType.UniqueId);}
   NestedImportData.Transfer(part.ImportType,target,apply,report);}
  /// <summary>
  /// The apply branch writes through WriteText without read-back and returns early. The checks
  /// below run only on a separate call with apply false.
  /// </summary>
  internal static void Instance(FamilyInstance source,FamilyInstance target,NestedSourcePart part,bool apply,AuditReport report=null){string snap=Snapshot(source);
   if(apply){WriteText(target,Original,source.UniqueId,report);WriteText(target,Slot,part.Path,report);WriteText(target,InstanceArchive,snap,report);
    foreach(BuiltInParameter id in new[]{BuiltInParameter.ELEM_PARTITION_PARAM,BuiltInParameter.PHASE_CREATED,BuiltInParameter.PHASE_DEMOLISHED}){
     // A workset or phase value is copied only when the source has one and the target differs. A
     // missing or read-only target parameter throws.
     Parameter a=source.get_Parameter(id),b=target.get_Parameter(id);if(a==null||!a.HasValue)continue;
     if(b==null||!TypeDataTransfer.SameValue(a,b)){if(b==null||b.IsReadOnly)throw new InvalidOperationException("Part workset/phase mapping is unavailable.");
      TypeDataTransfer.AssignValue(a,b,source.Document,target.Document);}}
    target.get_Parameter(VolumeId).Set(part.Body.Volume);return;}
   RequireText(target,Original,source.UniqueId);RequireText(target,Slot,part.Path);RequireText(target,InstanceArchive,snap);
   // Besides matching workset and phases, the part must not belong to any design option.
   if(target.WorksetId!=source.WorksetId||target.CreatedPhaseId!=source.CreatedPhaseId||target.DemolishedPhaseId!=source.DemolishedPhaseId||target.DesignOption!=null)
    throw new InvalidOperationException("Part workset/phase/design option differs.");
   // The volume must be the shared parameter with VolumeId and the volume spec, with a value that
   // matches the source solid through MatchPolicy.Near.
   Parameter v=target.get_Parameter(VolumeId);if(v==null||!v.IsShared||v.GUID!=VolumeId||v.Definition.GetDataType()!=ReFamilyApi.VolumeSpec||!v.HasValue||!MatchPolicy.Near(v.AsDouble(),part.Body.Volume,0,1e-9))
    throw new InvalidOperationException("Part volume field differs from verified source solid.");}
 }

 /// <summary>
 /// Lists are built on first request and then reused until Clear, and Record patches the ones
 /// already built after each conversion.
 /// </summary>
 internal sealed class ReFamilyPassCache {
  readonly ReFamilyPrototypeCache<Shape> shapes=new ReFamilyPrototypeCache<Shape>(32,50000);
  Dictionary<string,List<string>> owned;List<BatchItem> assemblies;
  Dictionary<string,string> independent;bool invalidated;
  /// <summary>
  /// Nulled lists are rebuilt on their next request. The shape cache is only flagged here and is
  /// emptied when Reference or ReleaseInvalidated next runs.
  /// </summary>
  internal void Clear(){owned=null;assemblies=null;independent=null;invalidated=true;}
  internal void ReleaseInvalidated(){if(!invalidated)return;shapes.Clear();invalidated=false;}
  internal ReFamilyPrototypeCache<Shape>.Lease Reference(string key,Func<Shape> read,AuditReport report){ReleaseInvalidated();
   // Source is cleared before a shape is cached. The cost given to the cache is the total of
   // faces, edges and anchor points across all parts.
   ReFamilyPrototypeCache<Shape>.Lease value=shapes.Acquire(key,()=>{Shape shape=read();shape.Source=null;return shape;},shape=>shape.Parts.Sum(p=>p.Solid.Faces.Size+p.Solid.Edges.Size+p.AnchorPoints.Count));
   report.Messages.Add("Prototype reuse | reads: "+shapes.Reads+" | hits: "+shapes.Hits);return value;}
  /// <summary>
  /// Takes non-Independent items that have a positive group and a target, and keeps per group the
  /// first item whose target resolves to a FamilyInstance. Groups with no such item are dropped.
  /// </summary>
  internal List<BatchItem> Assemblies(Document doc,ReFamilyRun run){if(assemblies==null)assemblies=run.Data.Items.Where(i=>i.Mode!="Independent"&&i.Group>0&&!string.IsNullOrEmpty(i.Target)).GroupBy(i=>i.Group).Select(g=>g.FirstOrDefault(i=>doc.GetElement(i.Target) is FamilyInstance)).Where(i=>i!=null).ToList();return assemblies;}
  /// <summary>
  /// Keyed by family UniqueId, so each family keeps only the first owned part seen. Parts that are
  /// no longer owned are filtered out on return.
  /// </summary>
  internal List<FamilyInstance> Independent(Document doc,ReFamilyRun run){if(independent==null){independent=new Dictionary<string,string>();
   foreach(string uid in run.Data.Items.Where(i=>i.Mode=="Independent").SelectMany(i=>i.PartTargets).Distinct())AddPart(doc,uid);}
   return independent.Values.Select(uid=>doc.GetElement(uid) as FamilyInstance).Where(ReFamilyIndependent.Owned).ToList();}
  void AddPart(Document doc,string uid){FamilyInstance p=doc.GetElement(uid) as FamilyInstance;
   if(ReFamilyIndependent.Owned(p)&&!independent.ContainsKey(p.Symbol.Family.UniqueId))independent.Add(p.Symbol.Family.UniqueId,uid);}
  /// <summary>
  /// Maps provenance to owned instance UniqueIds, dropping instances without provenance. An unknown
  /// source gives an empty list, and ids that no longer resolve are skipped.
  /// </summary>
  internal List<FamilyInstance> Find(Document doc,string source){if(owned==null)owned=new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(i=>ReFamilyEngine.IsOwned(i)||ReFamilyIndependent.Owned(i)).GroupBy(ReFamilyEngine.Provenance).Where(g=>!string.IsNullOrEmpty(g.Key)).ToDictionary(g=>g.Key,g=>g.Select(i=>i.UniqueId).ToList());
   List<string> ids;if(!owned.TryGetValue(source,out ids))return new List<FamilyInstance>();
   return ids.Select(uid=>doc.GetElement(uid) as FamilyInstance).Where(i=>i!=null).ToList();}
  /// <summary>
  /// Only caches already built are updated. Unbuilt ones read the current document on their first
  /// request. An assembly is added only when its group is not listed yet.
  /// </summary>
  internal void Record(Document doc,BatchItem item){if(owned!=null)owned[item.Source]=item.Mode=="Independent"?new List<string>(item.PartTargets):new List<string>{item.Target};
   if(item.Mode=="Independent"){if(independent!=null)foreach(string uid in item.PartTargets)AddPart(doc,uid);}
   else if(assemblies!=null&&!assemblies.Any(i=>i.Group==item.Group))assemblies.Add(item);}
 }

 internal static class ReFamilyPlacement {
  /// <summary>
  /// Uses the source's LevelId, falling back to its FAMILY_LEVEL_PARAM, and places without a level
  /// only if neither resolves.
  /// </summary>
  internal static FamilyInstance Place(Document doc,FamilyInstance source,FamilySymbol symbol,XYZ point){Level level=doc.GetElement(source.LevelId) as Level;
   if(level==null){Parameter host=source.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);if(host!=null&&host.HasValue)level=doc.GetElement(host.AsElementId()) as Level;}
   FamilyInstance result=level==null?doc.Create.NewFamilyInstance(point,symbol,StructuralType.NonStructural):
    doc.Create.NewFamilyInstance(point,symbol,level,StructuralType.NonStructural);
   doc.Regenerate();LocationPoint location=result.Location as LocationPoint;if(location==null)throw new InvalidOperationException("Replacement has no verifiable placement point.");
   // Revit may shift the new instance, for example placing it at (10,0,0) when (10,0,1) was asked,
   // so it is moved by the difference (0,0,1) and then checked to within 1e-7.
   XYZ delta=point-location.Point;if(delta.GetLength()>1e-9)ElementTransformUtils.MoveElement(doc,result.Id,delta);
   doc.Regenerate();if(((LocationPoint)result.Location).Point.DistanceTo(point)>1e-7)throw new InvalidOperationException("Replacement placement could not be retained.");
   return result;}
 }

 internal sealed class ReFamilyProgress {private readonly System.Diagnostics.Stopwatch clock=new System.Diagnostics.Stopwatch();
  /// <summary>
  /// Total is -1 until a stage begins, and CountText then shows counting or nothing.
  /// </summary>
  internal string Stage="Ready",State="Ready",Detail="";internal int Total=-1,Done,Failed,Part,Parts;internal long Element;
  internal bool Running{get{return clock.IsRunning;}}
  /// <summary>
  /// Held at 99 until Finish. Done 3 of Total 4 gives 75, and Done 4 of 4 still gives 99 while
  /// running.
  /// </summary>
  internal int Percent{get{return Total>0?Math.Min(State=="Finished"?100:99,(int)(100L*Done/Total)):0;}}
  internal string Elapsed{get{return string.Format("{0:00}:{1:00}:{2:00}",(int)clock.Elapsed.TotalHours,clock.Elapsed.Minutes,clock.Elapsed.Seconds);}}
  /// <summary>
  /// Restarts the clock and zeroes all counters for a new stage.
  /// </summary>
  internal void Begin(string stage,int total){Stage=stage;State="Running";Total=total;Done=Failed=Part=Parts=0;Element=0;Detail="Waiting for Revit";clock.Restart();}
  internal void BeginElement(long id){Element=id;Part=Parts=0;Detail="Reading element";}
  internal void Update(string detail,int part=0,int parts=0){Detail=detail;if(parts>0){Part=part;Parts=parts;}}
  /// <summary>
  /// Throws if called before Begin or more times than Total. Clears the element and part state for
  /// the next item.
  /// </summary>
  internal void Advance(bool success){if(Total<0||Done>=Total)throw new InvalidOperationException("Progress count exceeded the queued work.");Done++;if(!success)Failed++;Element=0;Part=Parts=0;}
  internal void Finish(){if(Total<0||Done!=Total)throw new InvalidOperationException("Progress cannot finish before all queued work is processed.");State="Finished";Detail=Failed==0?"Completed":"Completed with "+Failed+" failed";clock.Stop();}
  internal void Pause(string detail){State="Paused";Detail=detail;clock.Stop();}
  internal void Reset(){clock.Reset();Stage=State="Ready";Detail="";Total=-1;Done=Failed=Part=Parts=0;Element=0;}
  internal string Caption{get{return Stage+" | "+State+" | "+Elapsed;}}
  internal string CountText{get{if(Total>=0)return Done+" / "+Total+" processed | "+Percent+"%";return Running?"Counting elements...":"";}}
  /// <summary>
  /// With Done 2, Total 5 and Element 1234, the text starts "Element 3 of 5 (1234) | ". Math.Min
  /// keeps the index within Total.
  /// </summary>
  internal string DetailText{get{string item=Element==0?"":"Element "+Math.Min(Done+1,Total)+" of "+Total+" ("+Element+") | ";
   return item+(Parts>0?"Part "+Part+" of "+Parts+" | ":"")+Detail;}}
 }

 /// <summary>
 /// Painted by hand with double buffering, and reports itself as a progress bar to accessibility
 /// tools.
 /// </summary>
 public sealed class ReFamilyProgressBar:Control {
  public int Value{get;private set;}public bool HasFailures{get;private set;}
  public ReFamilyProgressBar(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);AccessibleRole=AccessibleRole.ProgressBar;AccessibleName="Operation progress";}
  public void SetProgress(int value,bool failures){Value=Math.Max(0,Math.Min(100,value));HasFailures=failures;AccessibleDescription=Value+"% processed";Invalidate();}
  protected override void OnPaint(PaintEventArgs e){using(var b=new System.Drawing.SolidBrush(Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground))e.Graphics.FillRectangle(b,ClientRectangle);
   // The fill spans the inside of a one-pixel border, so Width 202 at Value 50 fills 100 pixels.
   // The long cast keeps the product from overflowing.
   int w=(int)((long)Math.Max(0,Width-2)*Value/100);using(var b=new System.Drawing.SolidBrush(HasFailures?Rocks.ArrayFamilyByPath.ZalnetraUi.Danger:Rocks.ArrayFamilyByPath.ZalnetraUi.Accent))
    if(w>0&&Height>2)e.Graphics.FillRectangle(b,1,1,w,Height-2);
   using(var p=new System.Drawing.Pen(Rocks.ArrayFamilyByPath.ZalnetraUi.Border))if(Width>0&&Height>0)e.Graphics.DrawRectangle(p,0,0,Width-1,Height-1);}
 }
}
