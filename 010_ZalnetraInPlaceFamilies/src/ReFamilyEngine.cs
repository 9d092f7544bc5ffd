/*
 * Converts in-place family instances in a Revit project into loadable replacement families built
 * from nested shared parts, and keeps each original until a separate, verified deletion. Inspect
 * builds a run of batch items from the selected originals and links any replacement it finds by
 * the original UniqueId recorded on that replacement. CreateOne then either reuses an earlier
 * assembly that FindGroup matches, or builds a new parent family document from the source parts,
 * loads and places it, copies type, instance and child data, and verifies the result. CheckOne
 * repeats that verification on demand, and DeleteOne rechecks an item before removing its
 * original. Items in "Independent" mode are handed to ReFamilyIndependent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies {
    internal static class ReFamilyEngine {
        /// <summary>
        /// Every family created here is named with this prefix followed by 12 GUID characters, and
        /// IsOwned requires the prefix.
        /// </summary>
        internal const string Prefix="ZENTANOR_ReFamily_";
        /// <summary>
        /// Returns the original's UniqueId recorded on a replacement, or null when the parameter is
        /// absent, appears more than once, or does not store a string.
        /// </summary>
        internal static string Provenance(FamilyInstance item){
            var values=((Element)item).GetParameters("ZENTANOR_Original_Element_UniqueId");
            return values.Count!=1||values[0].StorageType!=StorageType.String?null:values[0].AsString();
        }
        /// <summary>
        /// A replacement counts as owned only if it is top-level, not in-place, and its family name
        /// has the prefix. Its type must also carry exactly one definition-key parameter equal to
        /// that family name. Nested children have a SuperComponent, so they never qualify.
        /// </summary>
        internal static bool IsOwned(FamilyInstance item){
            if(item==null||item.Symbol.Family.IsInPlace||item.SuperComponent!=null||!((Element)item.Symbol.Family).Name.StartsWith(Prefix,StringComparison.Ordinal))return false;
            var key=((Element)item.Symbol).GetParameters("ZENTANOR_Nested_Definition_Key");
            return key.Count==1&&key[0].AsString()==((Element)item.Symbol.Family).Name;
        }
        /// <summary>
        /// Resolves the original by UniqueId and rejects states the conversion does not handle.
        /// DeleteOne calls it again at each step because the element may change between
        /// transactions.
        /// </summary>
        internal static FamilyInstance Source(Document doc,string uid){
            var e=doc.GetElement(uid) as FamilyInstance;
            if(e==null||!e.Symbol.Family.IsInPlace)throw new InvalidOperationException("Original is missing or is no longer in-place.");
            if(((Element)e).Pinned||e.Host!=null||e.SuperComponent!=null||((Element)e).GroupId!=ElementId.InvalidElementId||((Element)e).DesignOption!=null||e.GetSubComponentIds().Count!=0)throw new InvalidOperationException("Pinned, hosted, grouped, design-option or native nested source is not supported; original kept.");
            return e;
        }
        /// <summary>
        /// Requires an open, writable project with no transaction in progress (IsModifiable false),
        /// so callers can start their own transactions afterwards.
        /// </summary>
        internal static void Writable(Document doc){if(!doc.IsValidObject||doc.IsReadOnly||doc.IsModifiable||doc.IsFamilyDocument)throw new InvalidOperationException("An idle writable project is required.");}
        /// <summary>
        /// For an original, any audit issue fails. For a nested child part, the two listed issues
        /// are expected because children are loadable and nested, so they are tolerated. Example: a
        /// child whose only issue is "Not an in-place family." passes when original is false. A
        /// shape with no parts fails in both cases.
        /// </summary>
        internal static void CheckShape(Shape shape,bool original){
            var issue=shape.Audit.Issues.Any(x=>original || (x!="Not an in-place family." && x!="Hosted or nested source: trial unsupported."));
            if(shape.Parts.Count==0||issue)throw new InvalidOperationException("Unsupported or incomplete geometry: "+string.Join("; ",shape.Audit.Issues));
        }
        /// <summary>
        /// Validates scope and mode, then works on the run returned by ReFamilyStore.Clone. Each
        /// selected original is reconciled with any existing replacement, and the item is marked
        /// Pending or Failed.
        /// </summary>
        internal static ReFamilyRun Inspect(Document doc,ReFamilyRun previous,System.Collections.Generic.IEnumerable<ElementId> ids,string scope,string view,string mode,long outputCategory=0L){
            Writable(doc);
            if(!ReFamilyQueue.SupportsScope(scope))throw new InvalidOperationException("Unsupported scope.");
            if(!ReFamilyQueue.SupportsMode(mode))throw new InvalidOperationException("Unsupported output mode.");
            var run=ReFamilyStore.Clone(previous);
            // Keeps only in-place instances, one per UniqueId, ordered by numeric element id so
            // repeated inspections process originals in the same order.
            var sources=ids.Select(id=>doc.GetElement(id) as FamilyInstance).Where(x=>x!=null&&x.Symbol.Family.IsInPlace).GroupBy(x=>((Element)x).UniqueId).Select(g=>g.First()).OrderBy(x=>ReFamilyApi.Number(((Element)x).Id)).ToList();
            if(sources.Count>5000)throw new InvalidOperationException("Scope exceeds 5,000 originals. Select a smaller set.");
            // Maps each recorded original UniqueId to every owned replacement that names it. A
            // list is kept so that duplicates can be reported later rather than silently
            // collapsed.
            var existing=new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(IsOwned).Select(x=>new{Key=Provenance(x),X=x}).Where(x=>!string.IsNullOrEmpty(x.Key)).GroupBy(x=>x.Key).ToDictionary(g=>g.Key,g=>g.Select(x=>x.X).ToList());
            ReFamilyTaskState.BeginInspection(run,sources.Select(s=>((Element)s).UniqueId).ToList(),scope,view,mode,outputCategory);
            run.Data.Stage="Inspected";
            foreach(var source in sources){
                // SingleOrDefault throws if two items in the run share the same source.
                var item=run.Data.Items.SingleOrDefault(i=>i.Source==((Element)source).UniqueId);
                if(item==null){item=new BatchItem{Source=((Element)source).UniqueId,SourceId=ReFamilyApi.Number(((Element)source).Id),SourceType=((Element)source.Symbol).UniqueId};run.Data.Items.Add(item);}
                // An item that already has a target under another mode or category is left as it
                // is, including its Status. This prevents a second replacement from being built
                // under the new settings.
                if(!string.IsNullOrEmpty(item.Target)){if(item.Mode!=mode||item.OutputCategory!=outputCategory){item.Detail="Existing output mode/category retained. Check or delete it in its original mode; no duplicate created.";continue;}}
                item.Mode=mode;
                item.OutputCategory=outputCategory;
                List<FamilyInstance> hits;
                if(existing.TryGetValue(((Element)source).UniqueId,out hits)){
                    // Two or more replacements for one original make the item Failed until someone
                    // resolves them by hand.
                    if(hits.Count!=1){item.Status="Failed";item.Detail="Multiple replacements; resolve before retrying.";continue;}
                    if(!string.IsNullOrEmpty(item.Target)&&item.Target!=((Element)hits[0]).UniqueId){item.Status="Failed";item.Detail="Recorded replacement identity changed.";continue;}
                    item.Target=((Element)hits[0]).UniqueId;
                    item.TargetType=((Element)hits[0].Symbol).UniqueId;
                    // Reused marks a replacement that was found in the model rather than created
                    // in this pass.
                    item.Reused=true;
                }
                // Every item that gets here is reset to Pending, including items previously marked
                // Failed or Created.
                item.Status="Pending";item.Detail="";
            }
            return run;
        }
        /// <summary>
        /// Creates, or completes, one replacement inside a TransactionGroup. The group is
        /// assimilated only after geometry, data and source-unchanged checks pass. Otherwise the
        /// finally block rolls it back, closes the parent family document and disposes the source
        /// parts.
        /// </summary>
        internal static void CreateOne(Document doc,ReFamilyRun run,BatchItem item,string template,AuditReport report,ReFamilyPassCache cache){
            report.UpdateProgress("Finding existing replacements",0,0);
            var found=cache.Find(doc,item.Source);
            // Lists the replacements the item already records: PartTargets in Independent mode,
            // otherwise the single Target or nothing.
            var recorded=item.Mode=="Independent"?item.PartTargets:string.IsNullOrEmpty(item.Target)?new System.Collections.Generic.List<string>():new System.Collections.Generic.List<string>{item.Target};
            // Only Independent mode is checked here. Assembly mode checks the found replacements
            // after the geometry read.
            if(found.Any(t=>!recorded.Contains(((Element)t).UniqueId))&&item.Mode=="Independent")throw new InvalidOperationException("An unrecorded replacement exists for this original; no duplicate created.");
            if(item.Mode=="Independent"){ReFamilyIndependent.Create(doc,run,item,template,report,cache);return;}
            Writable(doc);
            var watch=Stopwatch.StartNew();
            var source=Source(doc,item.Source);
            // Taken before any change, and compared with a fresh snapshot near the end to prove
            // the source information was not altered.
            var snapshot=NestedSample.Snapshot(source);
            report.UpdateProgress("Reading source geometry",0,0);
            var parts=NestedSourceGeometry.Read(source,64);
            Document parent=null;bool newDefinition=false;
            using(TransactionGroup group=new TransactionGroup(doc,"ReFamily - "+item.SourceId)){
                try{
                    using(var original=Inspector.Read(doc,source,report)){
                        CheckShape(original,true);
                        var direct=parts.Select(p=>p.Body).ToList();
                        // Two independent readers must report the same source solids, so a wrong
                        // read cannot produce a wrong replacement.
                        if(!GeometryMatch.Equivalent(original.Parts,direct,Transform.Identity))throw new InvalidOperationException("Independent source geometry readers disagree.");
                        var hits=found;
                        // Assembly mode refuses to proceed when non-owned replacements exist, more
                        // than one exists, or the recorded target identity no longer matches.
                        if(hits.Any(t=>!IsOwned(t)))throw new InvalidOperationException("Independent replacements already exist; assembly mode cannot duplicate them.");
                        if(hits.Count>1)throw new InvalidOperationException("Multiple replacements now exist; no duplicate created.");
                        if(hits.Count==1){if(!string.IsNullOrEmpty(item.Target)&&item.Target!=((Element)hits[0]).UniqueId)throw new InvalidOperationException("Replacement identity changed after inspection.");item.Target=((Element)hits[0]).UniqueId;item.TargetType=((Element)hits[0].Symbol).UniqueId;}
                        var target=string.IsNullOrEmpty(item.Target)?null:doc.GetElement(item.Target) as FamilyInstance;
                        if(!string.IsNullOrEmpty(item.Target))if(target==null||!IsOwned(target)||Provenance(target)!=((Element)source).UniqueId)throw new InvalidOperationException("Recorded replacement is missing or changed; no duplicate created.");
                        var types=new TypeDataTransfer();var instances=new InstanceDataTransfer();
                        types.BindExisting(new[]{source.Symbol});instances.BindExisting(new[]{source});
                        // The group starts only after all read-only checks, so an early failure
                        // leaves nothing to roll back.
                        if(group.Start()!=TransactionStatus.Started)throw new InvalidOperationException("Cannot start element batch.");
                        if(target==null){
                            report.UpdateProgress("Matching existing families",0,0);
                            string profile=Profile(source,parts,report);
                            Transform placement;
                            // Looks for an earlier assembly with the same profile and geometry.
                            // When found, the new instance reuses that family type and placement
                            // gives the matching transform.
                            var anchorItem=FindGroup(doc,run,item,original,profile,report,cache,out placement);
                            FamilySymbol symbol;
                            if(anchorItem!=null){
                                var anchor=(FamilyInstance)doc.GetElement(anchorItem.Target);
                                item.Group=anchorItem.Group;
                                symbol=anchor.Symbol;
                                // A reused type must already carry the source type's data, because
                                // no type data is written in this branch.
                                types.Verify(source.Symbol,symbol,report);
                            }else{
                            newDefinition=true;
                            // New transfer objects replace the bound ones so their Prepare calls
                            // can add the needed parameters to the new parent family.
                            types=new TypeDataTransfer();instances=new InstanceDataTransfer();
                            // Twelve hex characters of a new GUID make the family name unique, for
                            // example "ZENTANOR_ReFamily_" followed by 12 characters.
                            string uid=Guid.NewGuid().ToString("N").Substring(0,12),name=Prefix+uid;
                            parent=doc.Application.NewFamilyDocument(template);
                            report.UpdateProgress("Preparing parent family",0,0);
                            if(parent==null)throw new InvalidOperationException("Generic Model template unavailable.");
                            NestedSample.Tx(parent,report,"Prepare ReFamily parent",()=>{
                                NestedSample.SetCategory(parent,ReFamilyOutputCategory.Expected(item,((Element)source).Category.Id));
                                if(parent.FamilyManager.CurrentType==null)parent.FamilyManager.NewType("Source");
                                // Writes the definition key that IsOwned later compares with the
                                // family name.
                                NestedImportData.AddText(parent,"ZENTANOR_Nested_Definition_Key",name);
                                types.Prepare(parent,new[]{source.Symbol},report);instances.Prepare(parent,new[]{source});NestedVolume.Prepare(parent,original.Parts.Sum(p=>p.Volume),report);
                            });
                            // Parts are placed relative to the source origin inside the parent,
                            // and the parent is later placed at that same origin, so world
                            // positions are kept.
                            var center=((Instance)source).GetTransform().Origin;
                            var builtParts=new System.Collections.Generic.List<NestedSourcePart>();var symbols=new System.Collections.Generic.List<FamilySymbol>();int built=0;
                            foreach(var part in parts){
                                report.UpdateProgress("Building shared part",++built,parts.Count);
                                int existing=-1;
                                // A non-imported part reuses an earlier child definition when its
                                // body, shifted by the difference of centroids, matches that
                                // child's body. Example: two equal boxes whose centroids are 3
                                // feet apart share one child family placed twice. Imported parts
                                // are never shared.
                                for(int check=0;check<builtParts.Count;check++)if(part.ImportType==null&&builtParts[check].ImportType==null)using(Transform moved=Transform.CreateTranslation(part.Body.Centroid-builtParts[check].Body.Centroid))if(GeometryMatch.Equivalent(new[]{builtParts[check].Body},new[]{part.Body},moved)){existing=check;break;}
                                // New child definitions are numbered from 1 in creation order.
                                if(existing<0){existing=symbols.Count;symbols.Add(NestedSample.CreateChild(parent,source,part,template,uid,existing+1,report));builtParts.Add(part);}
                                var childSymbol=symbols[existing];
                                // Each part is placed at its centroid minus the source origin.
                                // Imported parts are then linked to their import type by 1-based
                                // position in parts.
                                NestedSample.Tx(parent,report,"Place shared part",()=>{if(!childSymbol.IsActive)childSymbol.Activate();parent.Regenerate();var id=parent.FamilyCreate.NewFamilyInstance(part.Body.Centroid-center,childSymbol,Autodesk.Revit.DB.Structure.StructuralType.NonStructural);parent.Regenerate();if(part.ImportType!=null)ReFamilyChildTypes.Associate(parent,id,parts.IndexOf(part)+1);report.Messages.Add("Definition slot "+part.Path+" -> "+ReFamilyApi.Number(id.Id));});
                            }
                            report.UpdateProgress("Loading assembly into Revit",0,0);
                            var loaded=NestedSample.LoadNewFamily(parent,doc,name,ReFamilyOutputCategory.Expected(item,((Element)source).Category.Id),false,report);
                            // Single throws unless the loaded family holds exactly one type.
                            symbol=(FamilySymbol)doc.GetElement(loaded.GetFamilySymbolIds().Single());
                            NestedSample.Tx(doc,report,"Transfer parent type",()=>{((Element)symbol).Name=((Element)source.Symbol).Name;types.Apply(source.Symbol,symbol,report);});
                            placement=Transform.CreateTranslation(center);
                            // A new definition starts a new group one above the highest group in
                            // the run. Example: groups 1, 2 and 4 give 5, and an empty run gives
                            // 1.
                            item.Group=run.Data.Items.Select(i=>i.Group).DefaultIfEmpty(0).Max()+1;
                            run.Data.FamiliesCreated++;run.Data.TypesCreated++;
                            }
                            report.UpdateProgress("Placing assembly",0,0);
                            // Places at the placement origin, then applies the rotation part of
                            // the transform, either the found match or a pure translation.
                            NestedSample.Tx(doc,report,"Place ReFamily assembly",()=>{if(!symbol.IsActive)symbol.Activate();doc.Regenerate();target=ReFamilyPlacement.Place(doc,source,symbol,placement.Origin);Trial.Rotate(doc,((Element)target).Id,placement.Origin,placement);});
                            // Only the UniqueId is kept across transactions, and the element is
                            // fetched again after each one.
                            string targetUid=((Element)target).UniqueId;
                            report.UpdateProgress("Copying assembly information",0,0);
                            // Child import data is copied only for a new definition. A reused
                            // definition already carries it from its first creation.
                            NestedSample.Tx(doc,report,"Transfer ReFamily assembly information",()=>{target=(FamilyInstance)doc.GetElement(targetUid);instances.Apply(source,target,symbol);doc.Regenerate();if(anchorItem==null)TransferChildren(doc,source,target,parts,true,report);});
                            target=(FamilyInstance)doc.GetElement(targetUid);
                            item.Target=((Element)target).UniqueId;item.TargetType=((Element)target.Symbol).UniqueId;
                            // Storing the profile lets later items in the same run match this
                            // assembly in FindGroup.
                            run.Profiles[item.Source]=profile;
                        }
                        report.UpdateProgress("Verifying geometry and information",0,0);
                        Verify(doc,source,target,original,parts,types,instances,report,item);
                        // When a replacement was reused without a group, the item joins the group
                        // of another item whose target uses the same family. If there is none, it
                        // gets a new number one above the highest.
                        if(item.Group==0)item.Group=run.Data.Items.Where(i=>i!=item&&i.Group>0&&!string.IsNullOrEmpty(i.Target)&&doc.GetElement(i.Target) is FamilyInstance&&((FamilyInstance)doc.GetElement(i.Target)).Symbol.Family.Id==target.Symbol.Family.Id).Select(i=>(int?)i.Group).FirstOrDefault()??run.Data.Items.Select(i=>i.Group).DefaultIfEmpty(0).Max()+1;
                        if(!run.Profiles.ContainsKey(item.Source))run.Profiles[item.Source]=Profile(source,parts,report);
                        // Both the information snapshot and a fresh geometry read must equal the
                        // values taken at the start, so the original is proven untouched.
                        if(snapshot!=NestedSample.Snapshot(source))throw new InvalidOperationException("Source information changed during conversion.");
                        using(var after=Inspector.Read(doc,source,report)){CheckShape(after,true);if(!GeometryMatch.Equivalent(original.Parts,after.Parts,Transform.Identity))throw new InvalidOperationException("Source geometry changed.");}
                        item.Status="Created";item.Detail="Geometry, volume and information verified. Original kept.";
                        item.SolidCount=original.Parts.Count;item.SolidVolume=original.Parts.Sum(p=>p.Volume);item.CategoryId=ReFamilyApi.Number(((Element)source).Category.Id);
                        run.Seconds[item.Source]=watch.Elapsed.TotalSeconds;run.Data.Stage="Creating";
                        // The run is saved inside the same group, so the saved checkpoint is
                        // discarded together with the element if assimilation fails.
                        report.UpdateProgress("Saving completed element",0,0);NestedSample.Tx(doc,report,"Commit ReFamily checkpoint",()=>{if(newDefinition)NestedVolume.VerifyScheduleField(doc,target,report);ReFamilyStore.Save(doc,run);});
                    }
                    if(group.Assimilate()!=TransactionStatus.Committed)throw new InvalidOperationException("Element batch did not commit.");
                    report.Outcome="REFAMILY ELEMENT COMMITTED; ORIGINAL KEPT";
                }finally{
                    try{
                        // Rolls back only a group still left Started, which happens on any path
                        // that threw before Assimilate.
                        if(group.GetStatus()==TransactionStatus.Started&&group.RollBack()!=TransactionStatus.RolledBack)throw new InvalidOperationException("CRITICAL: ReFamily rollback could not be confirmed.");
                    }finally{
                        // The parent document is closed without saving, and the parts are disposed
                        // even if closing throws.
                        try{if(parent!=null)parent.Close(false);}
                        finally{foreach(var p in parts)p.Dispose();}
                    }
                }
            }
        }
        /// <summary>
        /// Joins the source profile from BatchEngine with a JSON list of the distinct imported
        /// types' parameters, ordered by UniqueId. Equal import sets therefore give equal strings
        /// whatever order the parts came in.
        /// </summary>
        static string Profile(FamilyInstance source,System.Collections.Generic.List<NestedSourcePart> parts,AuditReport report){
            return BatchEngine.Profile(source,report)+"\n"+new JavaScriptSerializer().Serialize(parts.Where(p=>p.ImportType!=null).Select(p=>p.ImportType).GroupBy(t=>((Element)t).UniqueId).Select(g=>g.First()).OrderBy(t=>((Element)t).UniqueId).Select(t=>ParameterInventory.ReadElement(t,"Imported type")).ToList());
        }
        /// <summary>
        /// Scans the assembly items held by cache and returns the first item whose profile,
        /// category, solid count, volume and geometry match the current shape. placement receives
        /// the match transform multiplied by that target's transform. A search that runs past 25
        /// seconds throws instead of returning null.
        /// </summary>
        static BatchItem FindGroup(Document doc,ReFamilyRun run,BatchItem current,Shape shape,string profile,AuditReport report,ReFamilyPassCache cache,out Transform placement){
            placement=null;
            var watch=Stopwatch.StartNew();
            foreach(var item in cache.Assemblies(doc,run)){
                if(watch.Elapsed.TotalSeconds>25)throw new InvalidOperationException("Grouping budget reached; retry this original separately.");
                if(item.Source==current.Source||item.Mode=="Independent"||item.OutputCategory!=current.OutputCategory||!run.Profiles.TryGetValue(item.Source,out string other)||other!=profile)continue;
                // Counts and volumes recorded on an item are compared only when SolidCount has
                // been filled in, that is when it is above zero.
                if(item.SolidCount>0&&(item.CategoryId!=shape.Audit.CategoryId||item.SolidCount!=shape.Parts.Count||!MatchPolicy.Near(item.SolidVolume,shape.Audit.Volume,0,1e-9)))continue;
                var target=(FamilyInstance)doc.GetElement(item.Target);if(target==null||target.Symbol.Family.GetFamilySymbolIds().Count!=1||target.Category.Id!=ReFamilyOutputCategory.Expected(current,ReFamilyApi.Id(shape.Audit.CategoryId)))continue;
                // A candidate that has lost its ownership or provenance aborts the search instead
                // of being skipped.
                if(!IsOwned(target)||Provenance(target)!=item.Source)throw new InvalidOperationException("Existing family ownership changed.");
                using(var reference=cache.Reference("Assembly:"+target.UniqueId,()=>ReferenceShape(doc,target,report),report)){
                    var result=reference.Value;
                    CheckShape(result,true);if(result.Parts.Count!=shape.Parts.Count||!MatchPolicy.Near(result.Audit.Volume,shape.Audit.Volume,0,1e-9))continue;
                    Transform moved;
                    // Search failures whose message mentions budget, self-control or an
                    // unavailable frame stop the whole search. Any other match failure only skips
                    // this candidate.
                    try{moved=GeometryMatch.Find(result,shape,report);}catch(InvalidOperationException ex){if(ex.Message.Contains("budget")||ex.Message.Contains("self-control")||ex.Message.Contains("frame unavailable"))throw;continue;}
                    placement=moved.Multiply(target.GetTransform());
                    return item;
                }
            }
            return null;
        }
        /// <summary>
        /// Rebuilds an assembly's geometry from its direct shared children. Each child's parts are
        /// moved into the result and the child's list is cleared before disposal, so the collected
        /// parts stay alive. On any failure the partial shape is disposed and the exception
        /// rethrown.
        /// </summary>
        static Shape ReferenceShape(Document doc,FamilyInstance target,AuditReport report){
            var shape=new Shape{Source=target,Audit=new ElementAudit{Id=ReFamilyApi.Number(((Element)target).Id),UniqueId=((Element)target).UniqueId,CategoryId=ReFamilyApi.Number(((Element)target).Category.Id),Category=((Element)target).Category.Name,Family=((Element)target.Symbol.Family).Name}};
            try{
            var children=NestedSample.Children(doc,target);
            if(children.Count==0||children.Count>64)throw new InvalidOperationException("Reference family structure is unsupported.");
            foreach(var child in children){if(!NestedSample.Shared(child.Symbol.Family)||child.SuperComponent==null||child.SuperComponent.Id!=((Element)target).Id||child.GetSubComponentIds().Count!=0)throw new InvalidOperationException("Reference shared-part hierarchy changed.");
                using(var part=Inspector.Read(doc,child,report)){CheckShape(part,false);shape.Parts.AddRange(part.Parts);part.Parts.Clear();}}
            shape.Audit.Volume=shape.Parts.Sum(p=>p.Volume);shape.Audit.Solids=shape.Parts.Count;return shape;}catch{shape.Dispose();throw;}
        }
        /// <summary>
        /// Pairs each direct child of the target with exactly one source part of the same category
        /// and identical world geometry. Each part is consumed once, so duplicates or missing parts
        /// throw. volume sums the children's actual solids.
        /// </summary>
        static System.Collections.Generic.Dictionary<FamilyInstance,NestedSourcePart> ChildMap(Document doc,FamilyInstance source,FamilyInstance target,System.Collections.Generic.List<NestedSourcePart> parts,AuditReport report,out double volume){
            volume=0;var children=NestedSample.Children(doc,target);
            if(children.Count!=parts.Count)throw new InvalidOperationException("Shared child count changed.");
            var remaining=new System.Collections.Generic.List<NestedSourcePart>(parts);var map=new System.Collections.Generic.Dictionary<FamilyInstance,NestedSourcePart>();int n=0;
            foreach(var child in children){report.UpdateProgress("Checking nested part geometry",++n,children.Count);if(child.SuperComponent==null||child.SuperComponent.Id!=((Element)target).Id||!NestedSample.Shared(child.Symbol.Family)||child.GetSubComponentIds().Count!=0)throw new InvalidOperationException("Expected direct shared leaf child.");
                using(var actual=Inspector.Read(doc,child,report)){
                    CheckShape(actual,false);volume+=actual.Parts.Sum(p=>p.Volume);
                    // An imported part must land in its import type's category. Any other part
                    // must keep the source's category.
                    var expected=remaining.Where(p=>child.Category.Id==(p.ImportType==null?((Element)source).Category.Id:((Element)p.ImportType).Category.Id)&&GeometryMatch.Equivalent(new[]{p.Body},actual.Parts,Transform.Identity)).ToList();
                    if(expected.Count!=1)throw new InvalidOperationException("Child shape/position mapping is missing or ambiguous.");
                    map.Add(child,expected[0]);remaining.Remove(expected[0]);
                    report.Messages.Add("Source path "+expected[0].Path+" -> shared child "+((Element)child).UniqueId+" | full world geometry PASS");
                }
            }
            return map;
        }
        /// <summary>
        /// With apply set to true, the transfer copies each imported part's type data onto its
        /// mapped child type.
        /// </summary>
        static void TransferChildren(Document doc,FamilyInstance source,FamilyInstance target,System.Collections.Generic.List<NestedSourcePart> parts,bool apply,AuditReport report){
            double volume;foreach(var pair in ChildMap(doc,source,target,parts,report,out volume))NestedImportData.Transfer(pair.Value.ImportType,pair.Key.Symbol,apply,report);
        }
        /// <summary>
        /// Requires the target to be owned, to record this source, and to have the expected
        /// category, the same workset and no design option. It then checks the child mapping, the
        /// child import data (apply false), the type data, the volume proof and the instance data.
        /// </summary>
        static void Verify(Document doc,FamilyInstance source,FamilyInstance target,Shape original,System.Collections.Generic.List<NestedSourcePart> parts,TypeDataTransfer types,InstanceDataTransfer instances,AuditReport report,BatchItem item){
            if(!IsOwned(target)||Provenance(target)!=((Element)source).UniqueId||ReFamilyOutputCategory.Expected(item,((Element)source).Category.Id)!=((Element)target).Category.Id||((Element)source).WorksetId!=((Element)target).WorksetId||((Element)target).DesignOption!=null)throw new InvalidOperationException("Parent identity/category/workset mismatch.");
            double reconstructed;var map=ChildMap(doc,source,target,parts,report,out reconstructed);
            foreach(var pair in map)NestedImportData.Transfer(pair.Value.ImportType,pair.Key.Symbol,false,report);
            types.Verify(source.Symbol,target.Symbol,report);
            var proof=NestedVolume.ValidateReFamily(source,target,original.Parts.Sum(p=>p.Volume),reconstructed,report);
            if(!instances.VerifyNested(source,target,target.Symbol,report,proof))throw new InvalidOperationException("Instance information proof failed.");
        }
        /// <summary>
        /// Rereads the source with both readers and repeats the full verification against the
        /// recorded target. Nothing is written.
        /// </summary>
        internal static void CheckOne(Document doc,BatchItem item,AuditReport report){
            report.UpdateProgress("Checking geometry, placement and information",0,0);
            if(item.Mode=="Independent"){ReFamilyIndependent.Check(doc,item,report);return;}
            var source=Source(doc,item.Source);var target=string.IsNullOrEmpty(item.Target)?null:doc.GetElement(item.Target) as FamilyInstance;
            if(target==null)throw new InvalidOperationException("Replacement is missing.");
            var parts=NestedSourceGeometry.Read(source,64);
            try{using(var shape=Inspector.Read(doc,source,report)){
                CheckShape(shape,true);if(!GeometryMatch.Equivalent(shape.Parts,parts.Select(p=>p.Body).ToList(),Transform.Identity))throw new InvalidOperationException("Source readers disagree.");
                var types=new TypeDataTransfer();types.BindExisting(new[]{source.Symbol});
                var data=new InstanceDataTransfer();data.BindExisting(new[]{source});
                Verify(doc,source,target,shape,parts,types,data,report,item);
            }}finally{foreach(var p in parts)p.Dispose();}
        }
        /// <summary>
        /// Deletes an original only after CheckOne passes again. The deletion goes ahead only if
        /// the dependency probe allows it and the ids actually deleted equal the probed set
        /// exactly.
        /// </summary>
        internal static void DeleteOne(Document doc,ReFamilyRun run,BatchItem item,AuditReport report){
            if(!ReFamilyQueue.CanRequestDeletion(item.Status)||string.IsNullOrEmpty(item.Target))throw new DeletionBlockedException("Only successfully created replacements are eligible for original deletion.");
            report.UpdateProgress("Rechecking original before deletion",0,0);
            Writable(doc);
            CheckOne(doc,item,report);
            report.UpdateProgress("Checking deletion dependencies and deleting original",0,0);
            NestedSample.Tx(doc,report,"Delete verified ReFamily original",()=>{
                var source=Source(doc,item.Source);
                var impact=DeletionImpact.Probe(doc,source,report);
                bool exclusive=true;
                // When the impact includes the original's family or type, exclusive becomes false
                // if any other instance of any of its types exists.
                if(impact.Elements.Any(e=>e.Relationship=="Original in-place family definition"||e.Relationship=="Original in-place family type")){
                    source=Source(doc,item.Source);
                    foreach(var symbol in source.Symbol.Family.GetFamilySymbolIds()){
                        if(new FilteredElementCollector(doc).WherePasses(new FamilyInstanceFilter(doc,symbol)).Cast<FamilyInstance>().Any(instance=>ReFamilyApi.Number(((Element)instance).Id)!=ReFamilyApi.Number(((Element)source).Id))){exclusive=false;break;}
                    }
                }
                List<DeletionImpactElement> blockers;
                if(!DeletionImpactPolicy.Allows(impact,item.Source,exclusive,out blockers))
                    throw new DeletionBlockedException(
                        (blockers.Count==0?"Deletion dependency proof is incomplete.":"Deletion would affect "+string.Join(", ",blockers.Take(3).Select(e=>e.Id+" ("+e.Relationship+")"))+".")
                        +" Original kept; see Reports Folder for the full dependency list.");
                // The original is resolved again just before deletion, so the checks apply to its
                // current state.
                source=Source(doc,item.Source);
                var deleted=doc.Delete(((Element)source).Id);
                if(!DeletionImpactPolicy.SameSet(impact,deleted.Select(ReFamilyApi.Number)))
                    throw new DeletionBlockedException("Deletion impact changed; rolled back.");
                // Every recorded replacement must still exist after the deletion, or the step
                // throws.
                if((item.Mode=="Independent"?(IEnumerable<string>)item.PartTargets:new[]{item.Target}).Any(uid=>doc.GetElement(uid) as FamilyInstance==null))
                    throw new DeletionBlockedException("A replacement was affected by deletion; rolled back.");
                item.Status="Deleted";item.Detail="Verified original deleted; replacement retained.";ReFamilyStore.Save(doc,run);
            });
        }
    }
}
