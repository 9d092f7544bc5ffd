/*
 * Turns an in-place family instance into a loadable family made of nested shared part families.
 * The new family is placed where the original is, and the original is kept until a later delete is
 * requested separately. Inspect builds a run record from a selection and matches earlier
 * replacements by the provenance text parameter. CreateOne then either reuses the type of an
 * equivalent assembly that FindGroup finds or builds a new parent family document, all inside one
 * transaction group that is assimilated only after Verify passes and the source is re-read
 * unchanged. CheckOne repeats Verify on demand, DeleteOne reruns it before deleting the original,
 * and Independent-mode items are handed to ReFamilyIndependent at each stage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
namespace Zalnetra.InPlaceFamilies{
 internal static class ReFamilyEngine{
  /// <summary>
  /// Family-name prefix for generated parents. IsOwned also requires the type's definition-key text
  /// to equal the full family name, which CreateOne writes when it builds the parent.
  /// </summary>
  internal const string Prefix="ZENTANOR_ReFamily_";
  /// <summary>
  /// Reads the original element's UniqueId recorded on a replacement. It returns null unless
  /// exactly one parameter with that name exists and it stores a string, so an ambiguous or
  /// mistyped marking counts as no provenance.
  /// </summary>
  internal static string Provenance(FamilyInstance item){var p=item.GetParameters("ZENTANOR_Original_Element_UniqueId");return p.Count==1&&p[0].StorageType==StorageType.String?p[0].AsString():null;}
  /// <summary>
  /// Recognizes a replacement produced here: a loadable, top-level instance whose family name
  /// starts with Prefix and whose type carries exactly one definition-key parameter equal to that
  /// family name. A renamed family, or another family that merely uses the prefix, fails the key
  /// comparison.
  /// </summary>
  internal static bool IsOwned(FamilyInstance item){return item!=null&&!item.Symbol.Family.IsInPlace&&item.SuperComponent==null&&item.Symbol.Family.Name.StartsWith(Prefix,StringComparison.Ordinal)&&item.Symbol.GetParameters("ZENTANOR_Nested_Definition_Key").Count==1&&item.Symbol.GetParameters("ZENTANOR_Nested_Definition_Key")[0].AsString()==item.Symbol.Family.Name;}
  /// <summary>
  /// Resolves the original by UniqueId and rejects every state the conversion does not handle.
  /// Callers use it again just before deleting, so a changed original is validated again.
  /// </summary>
  internal static FamilyInstance Source(Document doc,string uid){var s=doc.GetElement(uid) as FamilyInstance;if(s==null||!s.Symbol.Family.IsInPlace)throw new InvalidOperationException("Original is missing or is no longer in-place.");if(s.Pinned||s.Host!=null||s.SuperComponent!=null||s.GroupId!=ElementId.InvalidElementId||s.DesignOption!=null||s.GetSubComponentIds().Count!=0)throw new InvalidOperationException("Pinned, hosted, grouped, design-option or native nested source is not supported; original kept.");return s;}
  /// <summary>
  /// IsModifiable is true while a transaction is open, so this demands that no transaction be open
  /// as well as a writable project document. The callers open their own transactions and groups.
  /// </summary>
  internal static void Writable(Document doc){if(!doc.IsValidObject||doc.IsReadOnly||doc.IsModifiable||doc.IsFamilyDocument)throw new InvalidOperationException("An idle writable project is required.");}
  /// <summary>
  /// With original=true any audit issue fails. With false, the two issues a nested shared child is
  /// expected to report (not in-place, nested) are tolerated, which is how child and reference
  /// shapes are read. Zero parts always fails.
  /// </summary>
  internal static void CheckShape(Shape shape,bool original){ if(shape.Parts.Count==0||shape.Audit.Issues.Any(x=>original||(x!="Not an in-place family."&&x!="Hosted or nested source: trial unsupported."))) throw new InvalidOperationException("Unsupported or incomplete geometry: "+string.Join("; ",shape.Audit.Issues)); }
  /// <summary>
  /// Returns a new run record built from a clone of previous and changes nothing in the document.
  /// An outputCategory of 0 is stored on each item as is.
  /// </summary>
  internal static ReFamilyRun Inspect(Document doc,ReFamilyRun previous,IEnumerable<ElementId> ids,string scope,string view,string mode,long outputCategory=0){
   Writable(doc); if(!ReFamilyQueue.SupportsScope(scope))throw new InvalidOperationException("Unsupported scope.");
   if(!ReFamilyQueue.SupportsMode(mode))throw new InvalidOperationException("Unsupported output mode.");
   var data=ReFamilyStore.Clone(previous);
   // Keeps only in-place family instances, drops repeated elements by UniqueId and sorts by
   // numeric id, so item order stays stable between runs.
   var selected=ids.Select(id=>doc.GetElement(id) as FamilyInstance).Where(x=>x!=null&&x.Symbol.Family.IsInPlace).GroupBy(x=>x.UniqueId).Select(g=>g.First()).OrderBy(x=>ReFamilyApi.Number(x.Id)).ToList();
   if (selected.Count > 5000) { throw new InvalidOperationException("Scope exceeds 5,000 originals. Select a smaller set."); }
   // Indexes every owned replacement in the project by the original it records. Replacements
   // without provenance are dropped here, and several replacements for one original are kept as a
   // list so the conflict can be reported.
   var existing=new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(IsOwned).GroupBy(Provenance).Where(g=>!string.IsNullOrEmpty(g.Key)).ToDictionary(g=>g.Key,g=>g.ToList());
   ReFamilyTaskState.BeginInspection(data,selected.Select(s=>s.UniqueId).ToList(),scope,view,mode,outputCategory);
   // Mode/category are intentionally format metadata.  Preserve any pending/success status for a recorded original;
   // a different choice is refused below and never duplicates geometry or deletes the original.
   data.Data.Stage="Inspected";
   foreach(var source in selected){
    // Items are keyed by source UniqueId, and SingleOrDefault throws if the run record already
    // holds two items for one source.
    BatchItem item=data.Data.Items.SingleOrDefault(i=>i.Source==source.UniqueId);
    if(item==null){item=new BatchItem{Source=source.UniqueId,SourceId=ReFamilyApi.Number(source.Id),SourceType=source.Symbol.UniqueId};data.Data.Items.Add(item);} 
    // An item with a recorded target keeps its earlier mode and category, and this skip leaves its
    // status untouched.
    if(!string.IsNullOrEmpty(item.Target)&&(item.Mode!=mode||item.OutputCategory!=outputCategory)){item.Detail="Existing output mode/category retained. Check or delete it in its original mode; no duplicate created.";continue;}
    item.Mode=mode;item.OutputCategory=outputCategory;
    List<FamilyInstance> matches;
    if(existing.TryGetValue(source.UniqueId,out matches)){
     // Two replacements that claim one original are never reconciled automatically; the item fails
     // until one of them is removed.
     if(matches.Count!=1){item.Status="Failed";item.Detail="Multiple replacements; resolve before retrying.";continue;}
     if(!string.IsNullOrEmpty(item.Target)&&item.Target!=matches[0].UniqueId){item.Status="Failed";item.Detail="Recorded replacement identity changed.";continue;}
     // An adopted replacement is marked Reused, so creation verifies it instead of building
     // another.
     item.Target=matches[0].UniqueId;item.TargetType=matches[0].Symbol.UniqueId;item.Reused=true;
    }
    // Every item that reaches this point, new or already recorded, is reset to Pending with its
    // detail cleared.
    item.Status="Pending";item.Detail="";
   }
   return data;
  }
  /// <summary>
  /// Converts one inspected item. Reads and checks happen before the transaction group starts. Any
  /// exception after Start leaves the group to the finally block, which rolls it back, closes an
  /// unsaved parent family and disposes the source parts.
  /// </summary>
  internal static void CreateOne(Document doc,ReFamilyRun run,BatchItem item,string template,AuditReport report,ReFamilyPassCache cache){
   report.UpdateProgress("Finding existing replacements",0,0);
   var existing=cache.Find(doc,item.Source);
   // Targets this run already knows: the per-part list in Independent mode, otherwise the single
   // Target if there is one.
   var recorded=item.Mode=="Independent"?item.PartTargets:(string.IsNullOrEmpty(item.Target)?new List<string>():new List<string>{item.Target});
   // Only Independent mode checks here; assembly mode deals with existing replacements after the
   // source geometry is read.
   if(existing.Any(t=>!recorded.Contains(t.UniqueId))&&item.Mode=="Independent")throw new InvalidOperationException("An unrecorded replacement exists for this original; no duplicate created.");
   if(item.Mode=="Independent"){ReFamilyIndependent.Create(doc,run,item,template,report,cache);return;}
   Writable(doc);
   var sw=Stopwatch.StartNew();
   var source=Source(doc,item.Source);
   var sourceIdentity=NestedSample.Snapshot(source);report.UpdateProgress("Reading source geometry",0,0);
   // The second reader, capped at 64 parts, yields per-part bodies with paths and import types.
   // Its bodies must agree with Inspector's before anything is built.
   var parts=NestedSourceGeometry.Read(source,64);
   Document parent=null;bool newDefinition=false;
   using(var group=new TransactionGroup(doc,"ReFamily - "+item.SourceId.ToString())){
    try{
     using(var original=Inspector.Read(doc,source,report)){
      CheckShape(original,true);
      if(!GeometryMatch.Equivalent(original.Parts,parts.Select(p=>p.Body).ToList(),Transform.Identity))throw new InvalidOperationException("Independent source geometry readers disagree.");
      var exactTargets=existing;
      // Anything found for this source that IsOwned rejects is treated as Independent-mode output,
      // which assembly mode refuses to duplicate.
      if(exactTargets.Any(t=>!IsOwned(t)))throw new InvalidOperationException("Independent replacements already exist; assembly mode cannot duplicate them.");
      if(exactTargets.Count>1)throw new InvalidOperationException("Multiple replacements now exist; no duplicate created.");
      // A single existing replacement is adopted, but only if it is the one already recorded, when
      // a record exists.
      if(exactTargets.Count==1){if(!string.IsNullOrEmpty(item.Target)&&item.Target!=exactTargets[0].UniqueId)throw new InvalidOperationException("Replacement identity changed after inspection.");item.Target=exactTargets[0].UniqueId;item.TargetType=exactTargets[0].Symbol.UniqueId;}
      var target=string.IsNullOrEmpty(item.Target)?null:doc.GetElement(item.Target) as FamilyInstance;
      // Provenance must still name this source, so a recorded target that was edited or re-marked
      // stops the run.
      if(!string.IsNullOrEmpty(item.Target)&&(target==null||!IsOwned(target)||Provenance(target)!=source.UniqueId))throw new InvalidOperationException("Recorded replacement is missing or changed; no duplicate created.");
      var types=new TypeDataTransfer();var instances=new InstanceDataTransfer();
      // Binds the source's type and instance parameters, so the later Prepare, Apply and Verify
      // calls compare against the same set.
      types.BindExisting(new[]{source.Symbol});instances.BindExisting(new[]{source});
      if(group.Start()!=TransactionStatus.Started)throw new InvalidOperationException("Cannot start element batch.");
      if(target==null){
       report.UpdateProgress("Matching existing families",0,0);
       var profile=Profile(source,parts,report);
       Transform placement;
       // Reuse path: when another assembly with the same profile and equivalent geometry exists,
       // its type is placed with the transform FindGroup returned instead of creating a family.
       var matched=FindGroup(doc,run,item,original,profile,report,cache,out placement);FamilySymbol symbol;
       if(matched!=null){var other=(FamilyInstance)doc.GetElement(matched.Target);item.Group=matched.Group;symbol=other.Symbol;types.Verify(source.Symbol,symbol,report);}
       else{
        newDefinition=true;
        // Twelve hex characters of a fresh GUID make the family name unique, and the same name is
        // written as the definition key that IsOwned checks.
        var key=Guid.NewGuid().ToString("N").Substring(0,12);
        var name=Prefix+key;
        parent=doc.Application.NewFamilyDocument(template);report.UpdateProgress("Preparing parent family",0,0);
        if(parent==null)throw new InvalidOperationException("Generic Model template unavailable.");
        // The parent receives the expected output category, at least one type, the definition key,
        // the source's type and instance parameters, and a volume parameter sized from the source
        // solids.
        NestedSample.Tx(parent,report,"Prepare ReFamily parent",()=>{NestedSample.SetCategory(parent,ReFamilyOutputCategory.Expected(item,source.Category.Id));if(parent.FamilyManager.CurrentType==null)parent.FamilyManager.NewType("Source");NestedImportData.AddText(parent,"ZENTANOR_Nested_Definition_Key",name);types.Prepare(parent,new[]{source.Symbol},report);instances.Prepare(parent,new[]{source});NestedVolume.Prepare(parent,original.Parts.Sum(p=>p.Volume),report);});
        var center=source.GetTransform().Origin;var defs=new List<NestedSourcePart>();var symbols=new List<FamilySymbol>();int slot=0;
        foreach(var part in parts){
         report.UpdateProgress("Building shared part",++slot,parts.Count);
         int shared=-1;
         // Only parts without an import type are shared. A candidate is moved by the centroid
         // difference and then compared. For example, a part centred at (10,0,0) tested against a
         // definition centred at (2,0,0) is shifted by (8,0,0), and if the two are equivalent it
         // reuses that definition's child symbol.
         for(int i=0;i<defs.Count;i++)if(part.ImportType==null&&defs[i].ImportType==null)using(var tr=Transform.CreateTranslation(part.Body.Centroid-defs[i].Body.Centroid))if(GeometryMatch.Equivalent(new[]{defs[i].Body},new[]{part.Body},tr)){shared=i;break;}
         // New child definitions are numbered from 1 in the order they are created.
         if(shared<0){shared=symbols.Count;symbols.Add(NestedSample.CreateChild(parent,source,part,template,key,shared+1,report));defs.Add(part);}
         var childSymbol=symbols[shared];
         NestedSample.Tx(parent,report,"Place shared part",()=>{
          if(!childSymbol.IsActive)childSymbol.Activate();parent.Regenerate();
          // Positions are stored relative to the source origin. With an origin of (100,50,0) and a
          // part centred at (103,50,0), the child sits at (3,0,0); the assembly is later placed at
          // the source origin, which puts the part back at (103,50,0).
          var child=parent.FamilyCreate.NewFamilyInstance(part.Body.Centroid-center,childSymbol,StructuralType.NonStructural);parent.Regenerate();
          // Imported parts are associated by their 1-based position in parts.
          if(part.ImportType!=null)ReFamilyChildTypes.Associate(parent,child,parts.IndexOf(part)+1);
          report.Messages.Add("Definition slot "+part.Path+" -> "+ReFamilyApi.Number(child.Id));
         });
        }
        report.UpdateProgress("Loading assembly into Revit",0,0);
        var family=NestedSample.LoadNewFamily(parent,doc,name,ReFamilyOutputCategory.Expected(item,source.Category.Id),false,report);
        // A new parent holds exactly one type; Single throws otherwise.
        symbol=(FamilySymbol)doc.GetElement(family.GetFamilySymbolIds().Single());
        NestedSample.Tx(doc,report,"Transfer parent type",()=>{symbol.Name=source.Symbol.Name;types.Apply(source.Symbol,symbol,report);});
        // New assemblies get a pure translation to the source origin, while the reuse path
        // supplies the transform that FindGroup found.
        placement=Transform.CreateTranslation(source.GetTransform().Origin);
        // A new definition starts a new group numbered one above the highest in the run, so the
        // first one gets group 1.
        item.Group=(run.Data.Items.Select(i=>i.Group).DefaultIfEmpty(0).Max())+1;run.Data.FamiliesCreated++;run.Data.TypesCreated++;
       }
       report.UpdateProgress("Placing assembly",0,0);
       NestedSample.Tx(doc,report,"Place ReFamily assembly",()=>{
        if(!symbol.IsActive)symbol.Activate();doc.Regenerate();
        target=ReFamilyPlacement.Place(doc,source,symbol,placement.Origin);
        Trial.Rotate(doc,target.Id,placement.Origin,placement);
       });
       // The instance is looked up again by UniqueId in each later step instead of reusing the
       // object from the earlier transaction.
       var targetUid=target.UniqueId;
       report.UpdateProgress("Copying assembly information",0,0);
       NestedSample.Tx(doc,report,"Transfer ReFamily assembly information",()=>{
        target=(FamilyInstance)doc.GetElement(targetUid);instances.Apply(source,target,symbol);doc.Regenerate();
        // Only a newly built parent needs import data written to its children; a reused type
        // already carries it.
        if(matched==null)TransferChildren(doc,source,target,parts,true,report);
       });
       target=(FamilyInstance)doc.GetElement(targetUid);
       item.Target=target.UniqueId;item.TargetType=target.Symbol.UniqueId;run.Profiles[item.Source]=profile;
      }
      report.UpdateProgress("Verifying geometry and information",0,0);
      // Newly placed and adopted targets pass the same verification before the item counts as
      // created.
      Verify(doc,source,target,original,parts,types,instances,report,item);
      // Group is still 0 only when an existing target was adopted. The item then joins the group
      // of another item whose target uses the same family, or it starts a new group.
      if(item.Group==0){var same=run.Data.Items.FirstOrDefault(i=>i!=item&&i.Group>0&&!string.IsNullOrEmpty(i.Target)&&doc.GetElement(i.Target) is FamilyInstance&&((FamilyInstance)doc.GetElement(i.Target)).Symbol.Family.Id==target.Symbol.Family.Id);item.Group=same==null?(run.Data.Items.Select(i=>i.Group).DefaultIfEmpty(0).Max())+1:same.Group;}
      if(!run.Profiles.ContainsKey(item.Source))run.Profiles[item.Source]=Profile(source,parts,report);
      // Both the parameter snapshot and the geometry are compared with what was read at the start,
      // so edits made to the original during conversion abort the whole group.
      if(sourceIdentity!=NestedSample.Snapshot(source))throw new InvalidOperationException("Source information changed during conversion.");
      using(var priorSource=Inspector.Read(doc,source,report)){CheckShape(priorSource,true);if(!GeometryMatch.Equivalent(original.Parts,priorSource.Parts,Transform.Identity))throw new InvalidOperationException("Source geometry changed.");}
      item.Status="Created";item.Detail="Geometry, volume and information verified. Original kept.";item.SolidCount=original.Parts.Count;item.SolidVolume=original.Parts.Sum(p=>p.Volume);item.CategoryId=ReFamilyApi.Number(source.Category.Id);run.Seconds[item.Source]=sw.Elapsed.TotalSeconds;run.Data.Stage="Creating";
      report.UpdateProgress("Saving completed element",0,0);
      // The run record is saved inside the same group, so the project and its stored progress
      // commit or roll back together.
      NestedSample.Tx(doc,report,"Commit ReFamily checkpoint",()=>{if(newDefinition)NestedVolume.VerifyScheduleField(doc,target,report);ReFamilyStore.Save(doc,run);});
      // Assimilate merges the group's transactions into a single undo step.
      if(group.Assimilate()!=TransactionStatus.Committed)throw new InvalidOperationException("Element batch did not commit.");report.Outcome="REFAMILY ELEMENT COMMITTED; ORIGINAL KEPT";return;
     }
    }finally{try{if(group.GetStatus()==TransactionStatus.Started&&group.RollBack()!=TransactionStatus.RolledBack)throw new InvalidOperationException("CRITICAL: ReFamily rollback could not be confirmed.");}finally{try{if(parent!=null)parent.Close(false);}finally{foreach(var d in parts)d.Dispose();}}}
   }
  }
  /// <summary>
  /// Grouping key: the source's batch profile plus the parameter inventory of its distinct import
  /// types in UniqueId order. Two sources with the same import types in a different part order
  /// therefore give the same text.
  /// </summary>
  private static string Profile(FamilyInstance source,List<NestedSourcePart> parts,AuditReport report){
   return BatchEngine.Profile(source,report)+"\n"+new ReFamilyJson().Serialize(parts.Where(p=>p.ImportType!=null).Select(p=>p.ImportType).GroupBy(t=>t.UniqueId).Select(g=>g.First()).OrderBy(t=>t.UniqueId).Select(t=>ParameterInventory.ReadElement(t,"Imported type")).ToList());
  }
  /// <summary>
  /// Returns the first other assembly item in the same output category whose profile text equals
  /// this one and whose geometry GeometryMatch can align with shape. The placement returned with it
  /// is the found transform multiplied by the target's own transform. Returns null, with placement
  /// null, when no candidate qualifies.
  /// </summary>
  private static BatchItem FindGroup(Document doc,ReFamilyRun run,BatchItem current,Shape shape,string profile,AuditReport report,ReFamilyPassCache cache,out Transform placement){
   placement=null;var sw=Stopwatch.StartNew();
   foreach(var other in cache.Assemblies(doc,run)){
    // The 25-second budget is measured across all candidates; exceeding it aborts the conversion
    // instead of quietly creating a new definition.
    if(sw.Elapsed.TotalSeconds>25)throw new InvalidOperationException("Grouping budget reached; retry this original separately.");
    if(other.Source==current.Source||other.Mode=="Independent"||other.OutputCategory!=current.OutputCategory||!run.Profiles.TryGetValue(other.Source,out var p)||p!=profile)continue;
    // Stored solid count, volume and category filter candidates cheaply before any geometry is
    // read. Items whose SolidCount is 0 skip this filter.
    if(other.SolidCount>0&&(other.CategoryId!=(long)shape.Audit.CategoryId||other.SolidCount!=shape.Parts.Count||!MatchPolicy.Near(other.SolidVolume,shape.Audit.Volume,0,1e-9)))continue;
    var target=(FamilyInstance)doc.GetElement(other.Target);if(target==null||target.Symbol.Family.GetFamilySymbolIds().Count!=1||target.Category.Id!=ReFamilyOutputCategory.Expected(current,ReFamilyApi.Id(shape.Audit.CategoryId)))continue;
    // A candidate whose provenance no longer matches its item is treated as an error, not as a
    // non-match.
    if(!IsOwned(target)||Provenance(target)!=other.Source)throw new InvalidOperationException("Existing family ownership changed.");
    // The reference shape is cached per target UniqueId and leased for this comparison.
    using(var leased=cache.Reference("Assembly:"+target.UniqueId,()=>ReferenceShape(doc,target,report),report)){
    var reference=leased.Value;
    CheckShape(reference,true);
    if(reference.Parts.Count!=shape.Parts.Count||!MatchPolicy.Near(reference.Audit.Volume,shape.Audit.Volume,0,1e-9))continue;
    // A failed match moves on to the next candidate, except failures whose message mentions the
    // budget, self-control or an unavailable frame; those abort.
    try{var tr=GeometryMatch.Find(reference,shape,report);placement=tr.Multiply(target.GetTransform());return other;}catch(InvalidOperationException ex){if(ex.Message.Contains("budget")||ex.Message.Contains("self-control")||ex.Message.Contains("frame unavailable"))throw;}
    }
   }
   return null;
  }
  /// <summary>
  /// Rebuilds an assembly's world geometry from its direct shared children, of which there must be
  /// 1 to 64. Each child's parts are moved into the result and the child's list is cleared before
  /// the child is disposed. On any failure the partial result is disposed and the exception
  /// rethrown.
  /// </summary>
  private static Shape ReferenceShape(Document doc,FamilyInstance target,AuditReport report){
   var result=new Shape{Source=target,Audit=new ElementAudit{Id=ReFamilyApi.Number(target.Id),UniqueId=target.UniqueId,CategoryId=ReFamilyApi.Number(target.Category.Id),Category=target.Category.Name,Family=target.Symbol.Family.Name}};
   try{
    var children=NestedSample.Children(doc,target);if(children.Count==0||children.Count>64)throw new InvalidOperationException("Reference family structure is unsupported.");
    foreach(var child in children){
     if(!NestedSample.Shared(child.Symbol.Family)||child.SuperComponent==null||child.SuperComponent.Id!=target.Id||child.GetSubComponentIds().Count!=0)throw new InvalidOperationException("Reference shared-part hierarchy changed.");
     using(var shape=Inspector.Read(doc,child,report)){CheckShape(shape,false);result.Parts.AddRange(shape.Parts);shape.Parts.Clear();}
    }
    result.Audit.Volume=result.Parts.Sum(p=>p.Volume);result.Audit.Solids=result.Parts.Count;return result;
   }catch{result.Dispose();throw;}
  }
  /// <summary>
  /// Pairs each direct child of target with exactly one source part of the same category whose body
  /// matches the child's geometry in world coordinates. Matched parts are removed, so none is used
  /// twice, and two identical bars at different positions still map one-to-one. volume returns the
  /// summed child volume.
  /// </summary>
  private static Dictionary<FamilyInstance,NestedSourcePart> ChildMap(Document doc,FamilyInstance source,FamilyInstance target,List<NestedSourcePart> parts,AuditReport report,out double volume){
   volume=0;var children=NestedSample.Children(doc,target);if(children.Count!=parts.Count)throw new InvalidOperationException("Shared child count changed.");
   var available=new List<NestedSourcePart>(parts);var map=new Dictionary<FamilyInstance,NestedSourcePart>();int slot=0;
   foreach(var child in children){
    report.UpdateProgress("Checking nested part geometry",++slot,children.Count);
    if(child.SuperComponent==null||child.SuperComponent.Id!=target.Id||!NestedSample.Shared(child.Symbol.Family)||child.GetSubComponentIds().Count!=0)throw new InvalidOperationException("Expected direct shared leaf child.");
    using(var actual=Inspector.Read(doc,child,report)){CheckShape(actual,false);volume+=actual.Parts.Sum(p=>p.Volume);var match=available.Where(p=>child.Category.Id==(p.ImportType==null?source.Category.Id:p.ImportType.Category.Id)&&GeometryMatch.Equivalent(new[]{p.Body},actual.Parts,Transform.Identity)).ToList();if(match.Count!=1)throw new InvalidOperationException("Child shape/position mapping is missing or ambiguous.");map.Add(child,match[0]);available.Remove(match[0]);report.Messages.Add("Source path "+match[0].Path+" -> shared child "+child.UniqueId+" | full world geometry PASS");}
   }
   return map;
  }
  /// <summary>
  /// With apply true this writes import data to the child types; Verify uses the same map with
  /// apply false, which only compares.
  /// </summary>
  private static void TransferChildren(Document doc,FamilyInstance source,FamilyInstance target,List<NestedSourcePart> parts,bool apply,AuditReport report){double ignored;var map=ChildMap(doc,source,target,parts,report,out ignored);foreach(var pair in map)NestedImportData.Transfer(pair.Value.ImportType,pair.Key.Symbol,apply,report);}
  private static void Verify(Document doc,FamilyInstance source,FamilyInstance target,Shape original,List<NestedSourcePart> parts,TypeDataTransfer types,InstanceDataTransfer instances,AuditReport report,BatchItem item){
   // Identity, output category and workset must match, and the target must not be in a design
   // option, before any geometry is compared.
   if(!IsOwned(target)||Provenance(target)!=source.UniqueId||ReFamilyOutputCategory.Expected(item,source.Category.Id)!=target.Category.Id||source.WorksetId!=target.WorksetId||target.DesignOption!=null)throw new InvalidOperationException("Parent identity/category/workset mismatch.");
   double volume;foreach(var pair in ChildMap(doc,source,target,parts,report,out volume))NestedImportData.Transfer(pair.Value.ImportType,pair.Key.Symbol,false,report);
   types.Verify(source.Symbol,target.Symbol,report);
   // The source volume and the summed child volume from ChildMap feed the volume proof, which the
   // instance check then requires.
   var proof=NestedVolume.ValidateReFamily(source,target,original.Parts.Sum(p=>p.Volume),volume,report);
   if(!instances.VerifyNested(source,target,target.Symbol,report,proof))throw new InvalidOperationException("Instance information proof failed.");
  }
  /// <summary>
  /// Read-only recheck of an existing replacement against its original, which throws on any
  /// difference. The parts are disposed even when verification throws.
  /// </summary>
  internal static void CheckOne(Document doc,BatchItem item,AuditReport report){
   report.UpdateProgress("Checking geometry, placement and information",0,0);
   if(item.Mode=="Independent"){ReFamilyIndependent.Check(doc,item,report);return;}
   var source=Source(doc,item.Source);
   var target=string.IsNullOrEmpty(item.Target)?null:doc.GetElement(item.Target) as FamilyInstance;if(target==null)throw new InvalidOperationException("Replacement is missing.");
   var parts=NestedSourceGeometry.Read(source,64);
   try{using(var shape=Inspector.Read(doc,source,report)){CheckShape(shape,true);if(!GeometryMatch.Equivalent(shape.Parts,parts.Select(p=>p.Body).ToList(),Transform.Identity))throw new InvalidOperationException("Source readers disagree.");
   var types=new TypeDataTransfer();types.BindExisting(new[]{source.Symbol});var instances=new InstanceDataTransfer();instances.BindExisting(new[]{source});
   Verify(doc,source,target,shape,parts,types,instances,report,item);}}
   finally{foreach(var p in parts)p.Dispose();}
  }
  internal static void DeleteOne(Document doc,ReFamilyRun run,BatchItem item,AuditReport report){
   // Only items whose status permits deletion and that record a target get as far as the
   // transaction.
   if(!ReFamilyQueue.CanRequestDeletion(item.Status)||string.IsNullOrEmpty(item.Target))throw new DeletionBlockedException("Only successfully created replacements are eligible for original deletion.");
   report.UpdateProgress("Rechecking original before deletion",0,0);
   Writable(doc);
   // The full geometry and information check is repeated immediately before deletion.
   CheckOne(doc,item,report);
   report.UpdateProgress("Checking deletion dependencies and deleting original",0,0);
   NestedSample.Tx(doc,report,"Delete verified ReFamily original",()=>{var source=Source(doc,item.Source);var impact=DeletionImpact.Probe(doc,source,report);var noMoreInstances=true;
    // When the delete would also remove the in-place family or its type, it is allowed only if no
    // other instance of any of that family's types exists.
    if(impact.Elements.Any(e=>e.Relationship=="Original in-place family definition"||e.Relationship=="Original in-place family type")){
     source=Source(doc,item.Source);
     foreach(var symbolId in source.Symbol.Family.GetFamilySymbolIds())if(new FilteredElementCollector(doc).WherePasses(new FamilyInstanceFilter(doc,symbolId)).Cast<FamilyInstance>().Any(instance=>ReFamilyApi.Number(instance.Id)!=ReFamilyApi.Number(source.Id))){noMoreInstances=false;break;}
    }
    List<DeletionImpactElement> blockers;if(!DeletionImpactPolicy.Allows(impact,item.Source,noMoreInstances,out blockers))throw new DeletionBlockedException((blockers.Count==0?"Deletion dependency proof is incomplete.":"Deletion would affect "+string.Join(", ",blockers.Take(3).Select(e=>e.Id+" ("+e.Relationship+")"))+".")+" Original kept; see Reports Folder for the full dependency list.");
    // The original is validated again through Source right before Delete.
    source=Source(doc,item.Source);var deleted=doc.Delete(source.Id);
    // The ids actually deleted must equal the probed set; any extra or missing id throws inside
    // the transaction.
    if(!DeletionImpactPolicy.SameSet(impact,deleted.Select(id=>(long)ReFamilyApi.Number(id))))throw new DeletionBlockedException("Deletion impact changed; rolled back.");
    // Every recorded replacement must still resolve to a family instance after the delete.
    if(((item.Mode=="Independent"?item.PartTargets:new List<string>{item.Target})).Any(uid=>!(doc.GetElement(uid) is FamilyInstance)))throw new DeletionBlockedException("A replacement was affected by deletion; rolled back.");
    // The status and the run record are saved inside the same transaction as the delete.
    item.Status="Deleted";item.Detail="Verified original deleted; replacement retained.";ReFamilyStore.Save(doc,run);});
  }
 }
}
