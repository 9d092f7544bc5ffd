/*
 * Finds what Revit would remove along with an in-place family instance by deleting it in a
 * subtransaction, rolling back, and logging each affected element classified against the
 * instance's family. DeletionImpactPolicy then judges that record, and SameSet compares a real
 * deletion with it. Probe needs an open transaction.
 */
using System; using System.Collections.Generic; using System.Linq; using Autodesk.Revit.DB;
namespace Zalnetra.InPlaceFamilies {
 public sealed class DeletionImpactRecord { public long SourceId; public string SourceUniqueId; public List<DeletionImpactElement> Elements=new List<DeletionImpactElement>(); }
 public sealed class DeletionImpactElement { public long Id; public string UniqueId; public string Class; public string Category; public string Name; public string Relationship; }
 internal sealed class DeletionBlockedException : InvalidOperationException { public DeletionBlockedException(string message):base(message){} }
 internal static class DeletionImpact {
  public static DeletionImpactRecord Probe(Document doc, FamilyInstance source, AuditReport report) {
   var impact=new DeletionImpactRecord{SourceId=ReFamilyApi.Number(source.Id),SourceUniqueId=source.UniqueId};
   string familyUid=source.Symbol.Family.UniqueId; var ids=new List<long>();
   // Delete returns every deleted id, including dependents. The rollback sits in finally so the
   // document is restored even if Delete throws.
   using (var t=new SubTransaction(doc)) {
    if(t.Start()!=TransactionStatus.Started) throw new InvalidOperationException("Cannot start dependency probe.");
    try{ids=doc.Delete(source.Id).Select(id=>ReFamilyApi.Number(id)).ToList();}
    finally{if(t.RollBack()!=TransactionStatus.RolledBack)throw new InvalidOperationException("CRITICAL: dependency probe rollback not confirmed.");}
   }
   // Regenerates, then confirms by UniqueId that the original came back.
   doc.Regenerate();
   if(doc.GetElement(impact.SourceUniqueId)==null) throw new InvalidOperationException("CRITICAL: original missing after dependency probe rollback.");
   // Ids are sorted so the report order is stable. Each id is recorded first, so a failed lookup
   // keeps a label.
   foreach(var id in ids.OrderBy(x=>x)){
    var r=new DeletionImpactElement{Id=id,Relationship="Unclassified dependency"}; impact.Elements.Add(r);
    try{var e=doc.GetElement(ReFamilyApi.Id(id)); if(e==null){r.Relationship="Unavailable after rollback";continue;}
     r.UniqueId=e.UniqueId;r.Class=e.GetType().FullName;r.Name=e.Name;r.Category=e.Category==null?"<none>":e.Category.Name;
     if(e.UniqueId==impact.SourceUniqueId)r.Relationship="Requested original";
     else if(e.UniqueId==familyUid)r.Relationship="Original in-place family definition";
     else if(e is FamilySymbol && ((FamilySymbol)e).Family.UniqueId==familyUid)r.Relationship="Original in-place family type";
    }catch(Exception ex){r.Relationship="Unclassified: "+ex.Message;}
   }
   report.DeletionImpacts.Add(impact); report.Messages.Add("Deletion probe ROLLED BACK | original "+impact.SourceId+" | actual deletion set: "+ids.Count);
   foreach(var r in impact.Elements)report.Messages.Add("  Dependency "+r.Id+" | "+r.Class+" | "+r.Category+" | "+r.Name+" | "+r.Relationship);
   return impact;
  }
 }
 internal static class DeletionImpactPolicy {
  internal static bool Allows(DeletionImpactRecord impact,string sourceUid,bool exclusiveFamily,out List<DeletionImpactElement> blocked){
   blocked=new List<DeletionImpactElement>();
   // The record must match this source, be non-empty, have no null entries or duplicate ids, and
   // have exactly one entry that is the labelled source.
   if(impact==null||impact.Elements==null||impact.SourceUniqueId!=sourceUid||impact.Elements.Any(e=>e==null)||impact.Elements.Count==0||impact.Elements.Select(e=>e.Id).Distinct().Count()!=impact.Elements.Count||impact.Elements.Count(e=>e.Id==impact.SourceId&&e.UniqueId==sourceUid&&e.Relationship=="Requested original")!=1) return false;
   foreach(var e in impact.Elements){ if(e.Id==impact.SourceId&&e.UniqueId==sourceUid)continue;
    // With the set {source, family, type} and exclusiveFamily false, both extra elements are
    // blocked.
    bool allowed=exclusiveFamily&&!string.IsNullOrEmpty(e.UniqueId)&&(e.Relationship=="Original in-place family definition"||e.Relationship=="Original in-place family type"); if(!allowed)blocked.Add(e);
   }
   return blocked.Count==0; }
  /// <summary>
  /// SetEquals ignores duplicates in actual, so only the recorded side is checked for duplicate
  /// ids.
  /// </summary>
  internal static bool SameSet(DeletionImpactRecord impact, System.Collections.Generic.IEnumerable<long> actual){
   return impact!=null&&impact.Elements!=null&&actual!=null&&!impact.Elements.Any(e=>e==null)&&new System.Collections.Generic.HashSet<long>(impact.Elements.Select(e=>e.Id)).SetEquals(actual)&&impact.Elements.Select(e=>e.Id).Distinct().Count()==impact.Elements.Count; }
 }
}
