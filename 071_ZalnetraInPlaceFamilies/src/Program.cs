/*
 * Turns one source family instance into separate loaded families, one per solid part read from it,
 * placed where each part was while the original stays in the model; it can also re-verify parts
 * made earlier, write size-limited JSON checkpoints, track lifecycle sessions in an AppDomain-wide
 * registry, and list the model categories a family template accepts. Create does all its writes
 * inside one TransactionGroup. For each part it either reuses a matching family already in the
 * candidate set or builds, loads and types a new one, then places and fills an instance.
 * CheckParts re-verifies everything before the group is assimilated. Any exception rolls the group
 * back and restores the item's earlier mapping. A Session is released only after cleanup is
 * complete and its callback count is back to zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace Zalnetra.InPlaceFamilies
{
    static class ReFamilyIndependent
    {
        /// <summary>
        /// Name prefix of every generated part family; Owned tests for it and Create builds new
        /// family names from it.
        /// </summary>
        internal const string Prefix="ZENTANOR_ReFamilyPart_";
        /// <summary>
        /// True only for a non-nested instance of a loaded (not in-place) family whose name starts
        /// with Prefix and whose symbol text "ZENTANOR_Nested_Definition_Key" equals the family
        /// name, which is the key Create writes into each new family; null gives false.
        /// </summary>
        internal static bool Owned(FamilyInstance value)
        {
            return value!=null&&!value.Symbol.Family.IsInPlace&&value.SuperComponent==null&&
                value.Symbol.Family.Name.StartsWith(Prefix,StringComparison.Ordinal)&&
                ReFamilyPartData.Text(value.Symbol,"ZENTANOR_Nested_Definition_Key")==value.Symbol.Family.Name;
        }
        internal static void Create(Document doc,ReFamilyRun run,BatchItem item,string template,AuditReport report,ReFamilyPassCache cache)
        {
            ReFamilyEngine.Writable(doc);
            report.UpdateProgress("Reading source geometry",0,0);
            FamilyInstance source=ReFamilyEngine.Source(doc,item.Source);
            // A non-empty PartTargets means parts already exist, so they are only re-verified and
            // the checkpoint saved again, which avoids creating a duplicate set.
            if(item.PartTargets.Count>0) {Check(doc,item,report);item.Status="Created";NestedSample.Tx(doc,report,"Retain independent checkpoint",()=>ReFamilyStore.Save(doc,run));return;}
            if(!string.IsNullOrEmpty(item.Target))throw new InvalidOperationException("This original already uses assembly mode. Existing replacement retained.");
            // Snapshot is taken before any change so the original's information can be compared
            // once conversion ends; the argument 64 is passed through to the reader as given.
            List<NestedSourcePart> parts=NestedSourceGeometry.Read(source,64);string before=NestedSample.Snapshot(source);Stopwatch timer=Stopwatch.StartNew();
            // Because of the guard above, priorTarget is null or empty here; both values are
            // restored in the finally block if the group never commits.
            var priorTarget=item.Target;var priorTargetType=item.TargetType;
            using(TransactionGroup group=new TransactionGroup(doc,"ReFamily independent - "+item.SourceId))
            {
                try
                {
                    // Two separate readers of the source geometry must agree before anything is
                    // created; original stays open until the final volume and geometry checks.
                    using(Shape original=Inspector.Read(doc,source,report)) {ReFamilyEngine.CheckShape(original,true);
                    if(!GeometryMatch.Equivalent(original.Parts,parts.Select(p=>p.Body).ToList(),Transform.Identity,null)) throw new InvalidOperationException("Independent source readers disagree.");
                    // The group starts only after the reads and the agreement check, so a failure
                    // there leaves nothing to roll back and the finally block sees no started
                    // group.
                    if(group.Start()!=TransactionStatus.Started) throw new InvalidOperationException("Cannot start independent batch.");
                    // candidateFamilies holds family UniqueIds so that each family created in this
                    // run adds one instance to candidates, letting later parts of the same source
                    // reuse it.
                    List<FamilyInstance> candidates=cache.Independent(doc,run);HashSet<string> candidateFamilies=new HashSet<string>(candidates.Select(c=>c.Symbol.Family.UniqueId));int done=0;
                    foreach(NestedSourcePart part in parts)
                    {
                        // Default placement is a plain shift to the part centroid, which matches a
                        // new family whose solid is built around its origin.
                        report.UpdateProgress("Matching existing families",++done,parts.Count);FamilySymbol symbol=null;Transform placement=Transform.CreateTranslation(part.Body.Centroid);
                        // Expected category is the item's output category override if set,
                        // otherwise the import type's category for imported parts, otherwise the
                        // source's category.
                        long expectedCategory=ReFamilyApi.Number(ReFamilyOutputCategory.Expected(item,part.ImportType==null?source.Category.Id:part.ImportType.Category.Id));
                        foreach(FamilyInstance candidate in candidates)
                        {
                            // Cheap filters run first: a single-type family, the same category,
                            // and a stored volume within MatchPolicy.Near's given tolerances,
                            // before any geometry is read.
                            if(candidate.Symbol.Family.GetFamilySymbolIds().Count!=1||ReFamilyApi.Number(candidate.Category.Id)!=expectedCategory) continue;
                            Parameter volume=candidate.LookupParameter("ZENTANOR_Part_Volume");if(volume==null||!volume.HasValue||!MatchPolicy.Near(volume.AsDouble(),part.Body.Volume,0,1e-9)) continue;
                            // The candidate's shape comes from the pass cache under the key
                            // "Part:" plus its UniqueId, with Inspector.Read as the factory.
                            using(ReFamilyPrototypeCache<Shape>.Lease reference=cache.Reference("Part:"+candidate.UniqueId,()=>Inspector.Read(doc,candidate,report),report))
                            using(Transform translation=Transform.CreateTranslation(part.Body.Centroid-reference.Value.Center())) {ReFamilyEngine.CheckShape(reference.Value,false);
                            if(!GeometryMatch.Equivalent(reference.Value.Parts,new[]{part.Body},translation,null)) continue;
                            // Called with false, the type data is checked against the part; an
                            // InvalidOperationException rejects this candidate and moves on to the
                            // next.
                            try {ReFamilyPartData.Type(source,candidate.Symbol,part,false,report);}catch(InvalidOperationException) {continue;}
                            // The new instance gets the candidate's own transform followed by the
                            // centroid shift, so it keeps the candidate's orientation.
                            placement=translation.Multiply(candidate.GetTransform());symbol=candidate.Symbol;break;}
                        }
                        if(symbol==null)
                        {
                            // The new family document is closed without saving in the finally
                            // block, whether or not loading succeeds.
                            report.UpdateProgress("Creating family",0,0);Document family=doc.Application.NewFamilyDocument(template);
                            try
                            {
                                // Name is Prefix plus the first 12 hex characters of a new GUID;
                                // the same text is stored as the definition key that Owned
                                // compares.
                                string name=Prefix+Guid.NewGuid().ToString("N").Substring(0,12);
                                NestedSample.Tx(family,report,"Independent family definition",()=>
                                {
                                    // A type is added when none is current because the loaded
                                    // family must yield exactly one symbol for Single below.
                                    NestedSample.SetCategory(family,ReFamilyApi.Id(expectedCategory));if(family.FamilyManager.CurrentType==null) family.FamilyManager.NewType("Part");
                                    NestedImportData.AddText(family,"ZENTANOR_Nested_Definition_Key",name);ReFamilyPartData.Prepare(family,source,part);
                                    // The solid is moved so its centroid sits at the family
                                    // origin; placing the instance at the centroid restores its
                                    // world position.
                                    using(Transform toLocal=Transform.CreateTranslation(-part.Body.Centroid)) using(Solid local=SolidUtils.CreateTransformed(part.Body.Solid,toLocal)) FreeFormElement.Create(family,local);
                                });report.UpdateProgress("Loading family into Revit",0,0);Family loaded=NestedSample.LoadNewFamily(family,doc,name,ReFamilyApi.Id(expectedCategory),false,report);
                                symbol=(FamilySymbol)doc.GetElement(loaded.GetFamilySymbolIds().Single());
                                // Called with true, the part's type information is written onto
                                // the new symbol.
                                NestedSample.Tx(doc,report,"Independent part information",()=>ReFamilyPartData.Type(source,symbol,part,true,report));
                                run.Data.FamiliesCreated++;run.Data.TypesCreated++;
                            }finally{if(family!=null) family.Close(false);}
                        }
                        FamilyInstance target=null;report.UpdateProgress("Placing part",0,0);
                        using(Transaction place=new Transaction(doc,"Place independent part"))
                        {
                            if(place.Start()!=TransactionStatus.Started) throw new InvalidOperationException("Cannot start independent placement.");
                            // An inactive symbol is activated and the document regenerated before
                            // any instance of it is placed.
                            if(!symbol.IsActive) symbol.Activate();
                            doc.Regenerate();
                            // The instance is placed at the placement origin, then Trial.Rotate
                            // applies the placement transform's orientation about that origin.
                            target=ReFamilyPlacement.Place(doc,source,symbol,placement.Origin);Trial.Rotate(doc,target.Id,placement.Origin,placement);doc.Regenerate();
                            // Elements proven coincident with the new part are handed to the
                            // failures preprocessor along with the target's id.
                            HashSet<long> siblings=ReFamilyCoincidentPlacement.Prove(doc,target,part,item,parts,report);
                            ReFamilyPlacementFailures trial=new ReFamilyPlacementFailures(ReFamilyApi.Number(target.Id),siblings,report);
                            // Failures are preprocessed by trial with forced modal handling; if
                            // Commit does not report Committed, trial.Description is added to the
                            // thrown message.
                            place.SetFailureHandlingOptions(place.GetFailureHandlingOptions().SetFailuresPreprocessor(trial).SetClearAfterRollback(true).SetForcedModalHandling(true));
                            if(place.Commit()!=TransactionStatus.Committed) throw new InvalidOperationException("Independent placement rolled back. "+trial.Description);
                        }
                        // Only the UniqueId is kept, and the element is fetched again from the
                        // document inside and after the next transaction.
                        string targetUid=target.UniqueId;
                        report.UpdateProgress("Copying part information",0,0);
                        NestedSample.Tx(doc,report,"Independent instance information",()=>
                        {
                            target=(FamilyInstance)doc.GetElement(targetUid);ReFamilyPartData.Instance(source,target,part,true,report);
                        });
                        // After commit, the instance information is checked again with false and
                        // no report.
                        target=(FamilyInstance)doc.GetElement(targetUid);ReFamilyPartData.Instance(source,target,part,false,null);
                        report.Messages.Add("Part instance information PASS after commit | "+ReFamilyApi.Number(target.Id));
                        item.PartTargets.Add(target.UniqueId);item.PartTypes.Add(symbol.UniqueId);
                        // The new instance joins candidates only when its family is not in the set
                        // yet, so each family appears once.
                        if(candidateFamilies.Add(symbol.Family.UniqueId)) candidates.Add(target);
                    }
                    // Target and TargetType point at the first part; a later Create call then
                    // finds PartTargets filled and only re-checks.
                    item.Target=item.PartTargets.First();item.TargetType=item.PartTypes.First();
                    report.UpdateProgress("Verifying geometry and information",0,0);
                    CheckParts(doc,source,item,parts,original,report);
                    // Original information must be unchanged, as must its geometry below, or the
                    // whole group is rolled back.
                    if(NestedSample.Snapshot(source)!=before) throw new InvalidOperationException("Original information changed during independent conversion.");
                    using(Shape fresh=Inspector.Read(doc,source,report)) if(!GeometryMatch.Equivalent(original.Parts,fresh.Parts,Transform.Identity,null)) throw new InvalidOperationException("Original geometry changed.");
                    item.Status="Created";item.Detail=parts.Count+" independent parts verified; original kept.";run.Seconds[item.Source]=timer.Elapsed.TotalSeconds;
                    report.UpdateProgress("Saving completed element",0,0);
                    // The checkpoint is saved inside the group, so it commits or rolls back
                    // together with the parts.
                    NestedSample.Tx(doc,report,"Independent checkpoint",()=>ReFamilyStore.Save(doc,run));
                    // After Assimilate the group is no longer Started, so the finally block leaves
                    // the item and model alone.
                    if(group.Assimilate()!=TransactionStatus.Committed) throw new InvalidOperationException("Independent batch did not commit.");
                    report.Outcome="INDEPENDENT PARTS COMMITTED; ORIGINAL KEPT";
                    }
                }
                finally
                {
                    try
                    {
                        // Still Started means something threw before Assimilate; the mapping is
                        // restored first so the item points at no part that the rollback removes.
                        if(group.GetStatus()==TransactionStatus.Started) {item.PartTargets.Clear();item.PartTypes.Clear();item.Target=priorTarget;item.TargetType=priorTargetType;}
                        if(group.GetStatus()==TransactionStatus.Started && group.RollBack()!=TransactionStatus.RolledBack) throw new InvalidOperationException("CRITICAL: independent rollback not confirmed.");
                    }
                    finally {foreach(NestedSourcePart part in parts) part.Dispose();}
                }
            }
        }
        /// <summary>
        /// Re-reads the source and verifies existing parts without writing; parts are disposed even
        /// if a check throws.
        /// </summary>
        internal static void Check(Document doc,BatchItem item,AuditReport report)
        {
            report.UpdateProgress("Reading source geometry for check",0,0);FamilyInstance source=ReFamilyEngine.Source(doc,item.Source);List<NestedSourcePart> parts=NestedSourceGeometry.Read(source,64);
            try
            {
                using(Shape original=Inspector.Read(doc,source,report))
                {
                    ReFamilyEngine.CheckShape(original,true);
                    if(!GeometryMatch.Equivalent(original.Parts,parts.Select(p=>p.Body).ToList(),Transform.Identity,null)) throw new InvalidOperationException("Independent source readers disagree.");
                    CheckParts(doc,source,item,parts,original,report);
                }
            }finally{foreach(NestedSourcePart part in parts) part.Dispose();}
        }
        /// <summary>
        /// Checks the whole mapping: counts, ownership, type, no nested components, one unique path
        /// per part, category, world geometry with no transform, part data, and total volume.
        /// </summary>
        static void CheckParts(Document doc,FamilyInstance source,BatchItem item,List<NestedSourcePart> parts,Shape original,AuditReport report)
        {
            // For example, three parts with PartTargets holding one id twice gives a Distinct
            // count of two and throws.
            if(item.PartTargets.Count!=parts.Count||item.PartTargets.Distinct().Count()!=parts.Count||item.PartTypes.Count!=parts.Count) throw new InvalidOperationException("Independent replacement mapping is incomplete.");
            double total=0;HashSet<string> paths=new HashSet<string>();
            for(int i=0;i<item.PartTargets.Count;i++)
            {
                report.UpdateProgress("Checking part geometry and information",i+1,item.PartTargets.Count);
                FamilyInstance target=doc.GetElement(item.PartTargets[i]) as FamilyInstance;
                // A target that was deleted gives null from the cast, and Owned returns false for
                // it, so it fails here.
                if(!Owned(target)||target.Symbol.UniqueId!=item.PartTypes[i]||target.GetSubComponentIds().Count>0) throw new InvalidOperationException("Independent part identity/type changed.");
                string path=ReFamilyPartData.Text(target,"ZENTANOR_Source_Part_Path");
                // SingleOrDefault throws if two source parts share a path and gives null if none
                // matches.
                NestedSourcePart part=parts.SingleOrDefault(p=>p.Path==path);
                // paths.Add returns false when two targets carry the same source path, which is
                // rejected like a missing part.
                if(part==null||!paths.Add(path)||target.Category.Id!=ReFamilyOutputCategory.Expected(item,part.ImportType==null?source.Category.Id:part.ImportType.Category.Id)) throw new InvalidOperationException("Independent category/path mapping differs.");
                using(Shape copy=Inspector.Read(doc,target,report))
                {
                    ReFamilyEngine.CheckShape(copy,false);
                    if(!GeometryMatch.Equivalent(new[]{part.Body},copy.Parts,Transform.Identity,null)) throw new InvalidOperationException("Independent world geometry mismatch: "+path);
                    total+=copy.Parts.Sum(p=>p.Volume);
                }
                ReFamilyPartData.Type(source,target.Symbol,part,false,report);ReFamilyPartData.Instance(source,target,part,false,null);
            }
            // Sum of the parts' volumes must match the original's total within the tolerances
            // given.
            if(!MatchPolicy.Near(original.Parts.Sum(p=>p.Volume),total,0,1e-9)) throw new InvalidOperationException("Independent total solid volume differs.");
            report.Messages.Add("Independent parts PASS | "+parts.Count+" | geometry/category/placement/volume/part data and original assembly context verified. Assembly numeric measures archived as text, not added to part totals.");
        }
    }
    /// <summary>
    /// Wraps Newtonsoft.Json with fixed settings and a length limit for checkpoint text.
    /// </summary>
    sealed class ReFamilyJson
    {
        /// <summary>
        /// Limit is 2,097,152 characters, counted by string Length, not bytes; each instance has
        /// its own value.
        /// </summary>
        public int MaxJsonLength=2*1024*1024;
        /// <summary>
        /// TypeNameHandling.None writes and honours no type metadata, DateParseHandling.None keeps
        /// date-like strings as strings, and MaxDepth caps nesting at 100.
        /// </summary>
        static readonly JsonSerializerSettings Settings=new JsonSerializerSettings
        {
            TypeNameHandling=TypeNameHandling.None,DateParseHandling=DateParseHandling.None,MaxDepth=100
        };
        public string Serialize(object value)
        {
            string text=JsonConvert.SerializeObject(value,Formatting.None,Settings);
            // The whole object is serialized first and only then measured against the limit.
            if(text.Length>MaxJsonLength) throw new InvalidOperationException("JSON checkpoint exceeds its size limit.");
            return text;
        }
        public T Deserialize<T>(string value)
        {
            // Null input is rejected with the same message as oversized input.
            if(value==null||value.Length>MaxJsonLength) throw new InvalidOperationException("JSON checkpoint exceeds its size limit.");
            return JsonConvert.DeserializeObject<T>(value,Settings);
        }
    }
    /// <summary>
    /// Keeps its session registry as a Hashtable in AppDomain data, so any code in the AppDomain
    /// reading RegistryKey sees the same table; LocalSessions holds sessions begun through this
    /// class.
    /// </summary>
    static class ReFamilyLifecycle
    {
        const string RegistryKey="ZALNETRA.ReFamily.ActiveSessions";
        const string FailureKey="ZALNETRA.ReFamily.LifecycleFailure";
        static readonly HashSet<Session> LocalSessions=new HashSet<Session>();
        /// <summary>
        /// The AppDomain object itself serves as the lock for every registry and session change.
        /// </summary>
        static object Sync {get{return AppDomain.CurrentDomain;}}
        internal static Session Begin()
        {
            lock(Sync)
            {
                object existing=AppDomain.CurrentDomain.GetData(RegistryKey);
                // A non-Hashtable value under the key throws rather than being replaced.
                if(existing!=null&&!(existing is Hashtable)) throw new InvalidOperationException("ReFamily session registry is invalid.");
                Hashtable registry=existing as Hashtable??new Hashtable();
                if(existing==null) AppDomain.CurrentDomain.SetData(RegistryKey,registry);
                // Each session gets a fresh GUID key; Hashtable.Add would throw on a repeated key.
                Session session=new Session(registry);registry.Add(session.Key,session);LocalSessions.Add(session);return session;
            }
        }
        /// <summary>
        /// Quiescent only with no local sessions, no failure flag, and the registry absent or
        /// empty.
        /// </summary>
        internal static bool IsQuiescent()
        {
            lock(Sync)
            {
                object existing=AppDomain.CurrentDomain.GetData(RegistryKey);
                Hashtable registry=existing as Hashtable;
                return LocalSessions.Count==0&&AppDomain.CurrentDomain.GetData(FailureKey)==null&&
                    (existing==null||(registry!=null&&registry.Count==0));
            }
        }
        /// <summary>
        /// Released once cleanup is marked complete and no callback is open, unless the session has
        /// failed. For example: EnterCallback, then CompleteCleanup leaves one callback open, and
        /// disposing it brings the count to zero and releases.
        /// </summary>
        internal sealed class Session
        {
            readonly Hashtable registry;
            int callbacks;
            bool cleanupComplete;
            bool failed;
            bool released;
            internal readonly string Key=Guid.NewGuid().ToString("N");
            internal Session(Hashtable value)
            {
                registry=value;
            }
            /// <summary>
            /// Each returned object decrements the count once when disposed; entering after release
            /// marks failure and throws.
            /// </summary>
            internal IDisposable EnterCallback()
            {
                lock(Sync)
                {
                    if(released) {Fail();throw new InvalidOperationException("ReFamily session has already ended.");}
                    callbacks++;
                    return new Callback(this);
                }
            }
            /// <summary>
            /// Sets the AppDomain-wide failure flag as well, so IsQuiescent reports false while
            /// that flag remains.
            /// </summary>
            internal void Fail()
            {
                lock(Sync) {failed=true;AppDomain.CurrentDomain.SetData(FailureKey,true);}
            }
            internal void CompleteCleanup()
            {
                lock(Sync)
                {
                    cleanupComplete=true;
                    TryRelease();
                }
            }
            /// <summary>
            /// Callers hold the lock. If the AppDomain's registry or this session's entry has been
            /// replaced, the session fails instead of removing anything.
            /// </summary>
            void TryRelease()
            {
                if(released||failed||!cleanupComplete||callbacks!=0) return;
                if(!ReferenceEquals(AppDomain.CurrentDomain.GetData(RegistryKey),registry)||!ReferenceEquals(registry[Key],this))
                {
                    Fail();
                    return;
                }
                registry.Remove(Key);
                LocalSessions.Remove(this);
                released=true;
            }
            void ExitCallback()
            {
                lock(Sync)
                {
                    // An exit with no open callback marks failure rather than letting the count go
                    // negative.
                    if(callbacks<=0) {Fail();return;}
                    callbacks--;
                    TryRelease();
                }
            }
            sealed class Callback:IDisposable
            {
                Session owner;
                internal Callback(Session value) {owner=value;}
                /// <summary>
                /// owner is cleared first, so a second Dispose does nothing and cannot decrement
                /// twice.
                /// </summary>
                public void Dispose()
                {
                    Session value=owner;owner=null;
                    if(value!=null) value.ExitCallback();
                }
            }
        }
    }
    static class ReFamilyOutputCategory
    {
        internal static ElementId Expected(BatchItem item,ElementId original)
        {
            // An OutputCategory of 0 keeps the original category; any other value is converted to
            // an ElementId.
            return item.OutputCategory==0?original:ReFamilyApi.Id(item.OutputCategory);
        }
        /// <summary>
        /// Lists "Original category" with id 0 first, then every model category with a negative id
        /// that the template's family accepts.
        /// </summary>
        internal static List<ReFamilyCategoryOption> Probe(Autodesk.Revit.ApplicationServices.Application app,string template)
        {
            List<ReFamilyCategoryOption> result=new List<ReFamilyCategoryOption>
            {new ReFamilyCategoryOption{Id=0,Name="Original category"}};
            Document family=app.NewFamilyDocument(template);if(family==null) throw new InvalidOperationException("Generic Model template unavailable.");
            try
            {
                foreach(ElementId id in family.Settings.Categories.Cast<Category>()
                    .Where(c=>c.CategoryType==CategoryType.Model&&ReFamilyApi.Number(c.Id)<0).Select(c=>c.Id).ToList())
                {
                    // Each attempt runs in its own transaction that is rolled back, so the family
                    // document is unchanged between probes.
                    using(Transaction trial=new Transaction(family,"Probe output category"))
                    {
                        if(trial.Start()!=TransactionStatus.Started) throw new InvalidOperationException("Category probe could not start.");
                        try
                        {
                            Category requested=Category.GetCategory(family,id);family.OwnerFamily.FamilyCategory=requested;
                            // A category counts only if reading it back gives the same id; the
                            // Revit argument and operation exceptions just skip that category.
                            if(family.OwnerFamily.FamilyCategory.Id==id) result.Add(new ReFamilyCategoryOption{Id=ReFamilyApi.Number(id),Name=requested.Name});
                        }catch(Autodesk.Revit.Exceptions.ArgumentException){}catch(Autodesk.Revit.Exceptions.InvalidOperationException){}
                        finally{if(trial.GetStatus()==TransactionStatus.Started&&trial.RollBack()!=TransactionStatus.RolledBack) throw new InvalidOperationException("Category probe rollback failed.");}
                    }
                }
                // "Original category" stays first and the rest are sorted by name.
                return result.Take(1).Concat(result.Skip(1).OrderBy(x=>x.Name)).ToList();
            }
            finally {family.Close(false);}
        }
    }
}
