/*
 * Copies type-level parameter values from project family types onto types of a new family, then
 * checks them. BindExisting or Prepare first fill two instance collections: the ids of parameters
 * bound to types in the project, and a map from the remaining non-built-in, non-material source
 * parameter ids to their names. Prepare also adds those named parameters and two text provenance
 * parameters to the family document. Apply records the source family and type names, copies each
 * differing value through Resolve, and ends in Verify, which re-reads every value and throws on
 * the first mismatch. Resolve depends on both collections, so preparation must run on the same
 * instance first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies
{
    internal sealed class TypeDataTransfer
    {
        /// <summary>
        /// Names of the two text type parameters that Prepare adds and SetProvenance fills with the
        /// source family and type names.
        /// </summary>
        private const string SourceFamily = "ZENTANOR_Original_Family_Name", SourceType = "ZENTANOR_Original_Type_Name";
        /// <summary>
        /// Ids of definitions bound to types in the project; Resolve finds these on the target by
        /// id.
        /// </summary>
        private readonly HashSet<long> projectFields = new HashSet<long>();
        /// <summary>
        /// Source parameter id to definition name for standalone definitions; Resolve finds these
        /// on the target by name, not by id.
        /// </summary>
        private readonly Dictionary<long,string> familyFields = new Dictionary<long,string>();

        /// <summary>
        /// Fills the same collections as Prepare but adds nothing to a family; sources must be
        /// non-empty, because sources[0] supplies the project document.
        /// </summary>
        public void BindExisting(FamilySymbol[] sources) {
            using(DefinitionBindingMapIterator e=sources[0].Document.ParameterBindings.ForwardIterator()) {
                e.Reset(); while(e.MoveNext()) if(e.Key is InternalDefinition && e.Current is TypeBinding) projectFields.Add(ReFamilyApi.Number(((InternalDefinition)e.Key).Id));
            }
            // Non-negative ids skip built-in parameters, which Resolve maps through
            // BuiltInParameter instead.
            foreach(FamilySymbol source in sources) foreach(Parameter p in source.Parameters) if(ReFamilyApi.Number(p.Id)>=0 && !IsMaterial(p) && !projectFields.Contains(ReFamilyApi.Number(p.Id))) {
                // A name may belong to one id only, since lookup by name would be ambiguous. For
                // example, id 501 "Width" followed by id 733 "Width" throws, while id 501 seen
                // again on a later symbol just rewrites the same entry.
                if(!familyFields.ContainsKey(ReFamilyApi.Number(p.Id)) && familyFields.Values.Contains(p.Definition.Name)) throw new InvalidOperationException("Ambiguous standalone type definition: "+p.Definition.Name);
                familyFields[ReFamilyApi.Number(p.Id)]=p.Definition.Name;
            }
        }

        public void Prepare(Document family, FamilySymbol[] sources, AuditReport report) {
            Document projectDoc=sources[0].Document;
            using(DefinitionBindingMapIterator e=projectDoc.ParameterBindings.ForwardIterator()) {
                e.Reset(); while(e.MoveNext()) if(e.Key is InternalDefinition && e.Current is TypeBinding) projectFields.Add(ReFamilyApi.Number(((InternalDefinition)e.Key).Id));
            }
            // The false flag adds both provenance parameters as type parameters of text type.
            foreach(string p in new[]{SourceFamily,SourceType}) family.FamilyManager.AddParameter(p,ReFamilyApi.IdentityGroup,ReFamilyApi.TextSpec,false);
            foreach(FamilySymbol source in sources) foreach(Parameter p in source.Parameters) {
                // The ContainsKey test skips ids already mapped, so a definition shared by several
                // source types is created once.
                if(ReFamilyApi.Number(p.Id)>=0 && !IsMaterial(p) && !projectFields.Contains(ReFamilyApi.Number(p.Id)) && !familyFields.ContainsKey(ReFamilyApi.Number(p.Id))) {
                    // Only writable, non-shared definitions are recreated from their name, group
                    // and data type.
                    if(p.IsShared || p.IsReadOnly) throw new InvalidOperationException("Standalone shared/read-only type definition needs a supported mapping: "+p.Definition.Name);
                    if(familyFields.Values.Contains(p.Definition.Name)) throw new InvalidOperationException("Ambiguous custom type parameter name: "+p.Definition.Name);
                    family.FamilyManager.AddParameter(p.Definition.Name,p.Definition.GetGroupTypeId(),p.Definition.GetDataType(),false);
                    familyFields.Add(ReFamilyApi.Number(p.Id),p.Definition.Name);
                }
            }
            report.Messages.Add("Type definitions prepared. Existing project-bound type fields are reused by identity; standalone supported definitions are created in the temporary family.");
        }

        public void Apply(FamilySymbol source, FamilySymbol target, AuditReport report) {
            // Provenance is written first; SetProvenance throws unless the value reads back
            // unchanged.
            SetProvenance(target,SourceFamily,source.Family.Name); SetProvenance(target,SourceType,source.Name);
            foreach(Parameter p in source.Parameters) {
                // Material fields and the two built-in identity parameters are neither copied nor
                // verified; the original names live in the provenance parameters instead.
                if(IsMaterial(p) || IsRenamedIdentity(p)) continue;
                Parameter match=Resolve(p,target);
                // A target field may be absent only when the source holds no meaningful value.
                if(match==null) { if(HasMeaningfulValue(p)) throw new InvalidOperationException("Type field missing after load: "+p.Definition.Name); continue; }
                CheckDefinition(p,match);
                // Writes happen only when values differ; read-only sources are not written but are
                // still compared in Verify.
                if(p.HasValue && !p.IsReadOnly && !SameValue(p,match)) {
                    if(match.IsReadOnly) throw new InvalidOperationException("Destination type field is read-only: "+p.Definition.Name);
                    AssignValue(p,match,source.Document,target.Document);
                }
            }
            Verify(source,target,report);
        }

        public void Verify(FamilySymbol source, FamilySymbol target, AuditReport report) {
            if(Only(target,SourceFamily).AsString()!=source.Family.Name || Only(target,SourceType).AsString()!=source.Name) throw new InvalidOperationException("Original family/type names were not retained.");
            int checkedCount=0, empty=0, material=0;
            foreach(Parameter p in source.Parameters) {
                if(IsMaterial(p)) { material++; continue; }
                if(IsRenamedIdentity(p)) continue;
                Parameter match=Resolve(p,target);
                // A field counts as empty when the source is empty and the target is absent or
                // empty. A source that is empty while its target holds a value reaches SameValue
                // and throws as a mismatch.
                if(!HasMeaningfulValue(p) && (match==null || !HasMeaningfulValue(match))) { empty++; continue; }
                if(match==null) throw new InvalidOperationException("Type data verification missing: "+p.Definition.Name);
                CheckDefinition(p,match);
                if(!SameValue(p,match)) throw new InvalidOperationException("Type data verification mismatch: "+p.Definition.Name);
                checkedCount++;
            }
            report.Messages.Add("Type data PASS | source "+ReFamilyApi.Number(source.Id)+" -> new type "+ReFamilyApi.Number(target.Id)+" | name: "+target.Name+" | checked values: "+checkedCount+" | empty fields: "+empty+" | excluded material fields: "+material+" | original family/type names retained as type parameters.");
        }

        private Parameter Resolve(Parameter source, FamilySymbol target) {
            // Built-in parameters have negative ids, which cast directly to BuiltInParameter.
            if(ReFamilyApi.Number(source.Id)<0) return target.get_Parameter((BuiltInParameter)ReFamilyApi.Number(source.Id));
            // SingleOrDefault returns null when no parameter matches and throws when several share
            // the id.
            if(projectFields.Contains(ReFamilyApi.Number(source.Id))) return target.Parameters.Cast<Parameter>().SingleOrDefault(delegate(Parameter p){return p.Id==source.Id;});
            string name; return familyFields.TryGetValue(ReFamilyApi.Number(source.Id),out name)?Only(target,name):null;
        }
        /// <summary>
        /// Requires exactly one parameter with the name; zero or several throw.
        /// </summary>
        private static Parameter Only(FamilySymbol symbol, string name) { IList<Parameter> v=symbol.GetParameters(name); if(v.Count!=1) throw new InvalidOperationException("Missing/ambiguous type parameter: "+name); return v[0]; }
        private static void SetProvenance(FamilySymbol symbol,string name,string value) { Parameter p=Only(symbol,name); if(p.IsReadOnly || !p.Set(value) || p.AsString()!=value) throw new InvalidOperationException("Could not preserve original identity: "+name); }
        internal static void AssignValue(Parameter sourceParameter,Parameter targetParameter,Document sourceDocument,Document targetDocument) {
            bool ok;
            // A null string is written as "". ElementId values are copied only within one
            // document, because an id from another document would point elsewhere.
            switch(sourceParameter.StorageType) { case StorageType.String: ok=targetParameter.Set(sourceParameter.AsString()??""); break; case StorageType.Integer: ok=targetParameter.Set(sourceParameter.AsInteger()); break; case StorageType.Double: ok=targetParameter.Set(sourceParameter.AsDouble()); break; case StorageType.ElementId: if(!ReferenceEquals(sourceDocument,targetDocument) && !sourceDocument.Equals(targetDocument)) throw new InvalidOperationException("Cross-document parameter references are unsupported."); ok=targetParameter.Set(sourceParameter.AsElementId()); break; default: throw new InvalidOperationException("Unsupported parameter value: "+sourceParameter.Definition.Name); }
            // A false result from Set is accepted when the target already holds the same value.
            if(!ok && !SameValue(sourceParameter,targetParameter)) throw new InvalidOperationException("Parameter value assignment failed: "+sourceParameter.Definition.Name);
        }
        /// <summary>
        /// Shared parameters must also carry the same GUID; non-shared ones are matched by storage
        /// and data type only.
        /// </summary>
        internal static void CheckDefinition(Parameter source,Parameter target) { if(source.StorageType!=target.StorageType || source.Definition.GetDataType()!=target.Definition.GetDataType() || source.IsShared!=target.IsShared || (source.IsShared && source.GUID!=target.GUID)) throw new InvalidOperationException("Type definition differs: "+source.Definition.Name); }
        internal static bool IsMaterial(Parameter parameter) { return parameter.Definition.GetDataType()==ReFamilyApi.MaterialSpec; }
        private static bool IsRenamedIdentity(Parameter parameter) { return ReFamilyApi.Number(parameter.Id)==-1002002 || ReFamilyApi.Number(parameter.Id)==-1002001; }
        /// <summary>
        /// An empty string counts as no value, the same as HasValue being false.
        /// </summary>
        internal static bool HasMeaningfulValue(Parameter parameter) { return parameter.HasValue && (parameter.StorageType!=StorageType.String || !string.IsNullOrEmpty(parameter.AsString())); }
        internal static bool SameValue(Parameter a,Parameter b) {
            // If either side lacks a value, the two are equal only when neither is meaningful. For
            // example, a source holding "" and a target with no value compare equal.
            if(!a.HasValue || !b.HasValue) return !HasMeaningfulValue(a) && !HasMeaningfulValue(b);
            // Doubles are compared exactly, so 1.0 and 1.0000001 count as different.
            switch(a.StorageType) { case StorageType.String: return (a.AsString()??"")==(b.AsString()??""); case StorageType.Integer: return a.AsInteger()==b.AsInteger(); case StorageType.Double: return a.AsDouble().Equals(b.AsDouble()); case StorageType.ElementId: return a.AsElementId()==b.AsElementId(); default: return false; }
        }
    }
}
