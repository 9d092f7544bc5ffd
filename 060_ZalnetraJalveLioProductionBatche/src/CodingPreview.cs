/*
 * Builds and records the type codes given to production pieces. CodeScan walks piece ids in
 * time-sliced steps, reads each piece's picked parameters through RevitBatchCoding, and folds
 * pieces with the same specification into one CodeProposal. CodingPreview then checks those
 * proposals against the code history and against each other, setting each row's type, readiness,
 * conflict flag and status. RevitBatchCoding keeps the history as one base64 string in an
 * extensible-storage entity. Remember takes the revision string read before the preview, so a
 * history that changed in between is refused rather than overwritten. WritePiece stamps the chosen
 * codes on each piece.
 */
namespace Zalnetra.JalveLio.ProductionBatches
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.ExtensibleStorage;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;

    // The auditable code plan.
    internal sealed class CodingPreview{
        /// <summary>
        /// Digit count passed to Spec.Type when a fresh code has to be derived.
        /// </summary>
        private readonly int digits;
        private readonly CodeRecord[] history;
        internal readonly CodeProposal[] Rows;
        internal CodingPreview(int digits,IEnumerable<CodeRecord> history,IEnumerable<CodeProposal> proposals){
            // Both sequences are copied to arrays, so later changes to the caller's collections do
            // not reach the preview; Evaluate runs at once so rows arrive already classified.
            this.digits=digits;this.history=history.ToArray();Rows=proposals.ToArray();Evaluate();}
        /// <summary>
        /// Recomputes every row that has a specification, resetting it first, so a second call
        /// starts clean; rows without one keep their status.
        /// </summary>
        internal void Evaluate(){
            // Ordinal lookups: codes that differ only by letter case count as different.
            ILookup<string,CodeRecord> byType=history.ToLookup(record=>record.Type,StringComparer.Ordinal);
            ILookup<string,CodeRecord> byData=history.ToLookup(record=>record.Data,StringComparer.Ordinal);
            HashSet<CodeProposal> newRows=new HashSet<CodeProposal>();
            foreach(CodeProposal row in Rows.Where(item=>item.Spec!=null)){
                row.Ready=row.Conflict=false;row.Type="";row.References=new CodeRecord[0];
                // History records with the same data code whose specification matches this row;
                // how many distinct types they carry decides which of three cases applies.
                CodeRecord[] data=byData[row.Spec.Data].Where(record=>record.Matches(row.Spec)).ToArray();
                string[] dataTypes=data.Select(record=>record.Type).Distinct(StringComparer.Ordinal).ToArray();
                // One data code recorded under two or more types is ambiguous, so the row stays
                // not ready, keeps an empty type and lists all those records.
                if(dataTypes.Length>1){row.Status="Several recorded codes match: "+string.Join(", ",dataTypes);row.References=data;continue;}
                if(dataTypes.Length==1){
                    row.Type=dataTypes[0];
                    // Reuse needs every record ever stored under that type to match; e.g. type A
                    // with three records, one failing Matches, gives not ready with that one
                    // record as the reference.
                    row.Ready=byType[row.Type].All(record=>record.Matches(row.Spec));
                    row.Status=row.Ready?"Reuse recorded type":"Recorded code has conflicting specifications";
                    if(!row.Ready)row.References=byType[row.Type].Where(record=>!record.Matches(row.Spec)).ToArray();continue;
                }
                // No recorded match: derive a code from the specification, its Variation and the
                // digit count, and accept it only if no history record already uses it.
                row.Type=row.Spec.Type(digits,row.Variation);row.Ready=!byType.Contains(row.Type);
                row.Conflict=!row.Ready;row.Status=row.Ready?"New type":"Short hash belongs to a different specification";
                // Only rows from this branch enter newRows, so the duplicate pass below can tell a
                // derived code from a reused one.
                if(row.Conflict)row.References=byType[row.Type].ToArray();newRows.Add(row);}
            // Second pass over every row that received a type: BatchCodeHash.Conflicts returns the
            // type codes it reports as clashing among these type and fingerprint pairs.
            string[] duplicateTypes=BatchCodeHash.Conflicts(Rows.Where(row=>row.Type.Length>0).Select(row=>new KeyValuePair<string,string>(row.Type,row.Spec.Fingerprint)));
            HashSet<string> duplicateCodes=new HashSet<string>(duplicateTypes,StringComparer.Ordinal);
            ILookup<string,CodeProposal> peerLookup=Rows.Where(item=>duplicateCodes.Contains(item.Type)).ToLookup(item=>item.Type);
            foreach(CodeProposal row in Rows.Where(item=>duplicateCodes.Contains(item.Type))){
                // A clash overrides any earlier Ready; Conflict is set only for derived codes, so
                // a reused recorded code that collides is blocked but not flagged as a conflict.
                row.Ready=false;row.Conflict=newRows.Contains(row);
                row.Status="Two specifications propose the same type code";
                IEnumerable<CodeProposal> peers=peerLookup[row.Type];
                // Each peer row is turned into a reference record built from its own specification
                // and appended to any history references found earlier.
                row.References=row.References.Concat(peers.Where(other=>other!=row).Select(other=>new CodeRecord(
                    other.Spec.Data,other.Type,other.Spec.Fingerprint,other.Spec.Edges))).ToArray();}}}

    // The append-only code history kept in extensible storage.
    internal static class RevitBatchCoding{
        /// <summary>
        /// Remember creates the schema under this id and Revision looks it up by the same id, so
        /// changing it would leave stored history unread.
        /// </summary>
        private static readonly Guid SchemaId=new Guid("2ef0ad67-7036-4c9f-b3cd-f72a6872ab21");
        private const string DataField="CodeRecords";
        /// <summary>
        /// The raw stored string serves both as the payload for Read and as a revision token; null
        /// when there is no store, the schema is not loaded, or the store has no valid entity.
        /// </summary>
        internal static string Revision(DataStorage store){Schema schema=Schema.Lookup(SchemaId);
            if(store==null||schema==null)return null;
            Entity entity=store.GetEntity(schema);return entity.IsValid()?entity.Get<string>(schema.GetField(DataField)):null;}
        /// <summary>
        /// Decodes the layout Remember writes: an Int32 format of 1, an Int32 count, then per
        /// record the data, type, fingerprint and edges strings. A null revision means empty
        /// history; bad base64 throws FormatException.
        /// </summary>
        internal static CodeRecord[] Read(string saved){
            if(saved==null)return new CodeRecord[0];
            using(MemoryStream stream=new MemoryStream(Convert.FromBase64String(saved),false))
            using(BinaryReader reader=new BinaryReader(stream)){
                if(reader.ReadInt32()!=1)throw new InvalidDataException("Unknown coding record format.");
                CodeRecord[] records=Enumerable.Range(0,reader.ReadInt32()).Select(i=>new CodeRecord(
                    reader.ReadString(),reader.ReadString(),reader.ReadString(),reader.ReadString())).ToArray();
                // Bytes left after the counted records mean the string was not produced by this
                // format, so it is rejected instead of read in part.
                if(stream.Position!=stream.Length)throw new InvalidDataException("Unexpected data in the coding record.");
                return records;}}
        /// <summary>
        /// The caller passes the revision it previewed against; if the stored string now differs,
        /// the whole write is refused. The merge rebuilds from that same revision, so every stored
        /// record is carried over.
        /// </summary>
        internal static void Remember(DataStorage store,string revision,IEnumerable<CodeRecord> records){
            if(Revision(store)!=revision)throw new InvalidOperationException("The shared type codes changed. Preview the batch again.");
            string entry;
            using(MemoryStream stream=new MemoryStream())
            using(BinaryWriter writer=new BinaryWriter(stream)){
                // Old records come first and copies equal on all four fields collapse to the first
                // one; e.g. 10 stored plus 3 new where 2 repeat gives 11.
                CodeRecord[] all=Read(revision).Concat(records).GroupBy(record=>Tuple.Create(record.Type,record.Data,record.Fingerprint,record.Edges)).Select(group=>group.First()).ToArray();
                writer.Write(1);writer.Write(all.Length);
                foreach(CodeRecord record in all){
                    writer.Write(record.Data);writer.Write(record.Type);writer.Write(record.Fingerprint);writer.Write(record.Edges);
                }
                writer.Flush();entry=Convert.ToBase64String(stream.ToArray());
            }
            Schema schema=Schema.Lookup(SchemaId);
            // The first write in a document registers the schema with one string field and public
            // read and write access.
            if(schema==null){
                SchemaBuilder builder=new SchemaBuilder(SchemaId);
                builder.SetSchemaName("ZENTANORProductionBatchCodes");
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField(DataField,typeof(string));
                schema=builder.Finish();
            }
            Entity value=new Entity(schema);
            value.Set(schema.GetField(DataField),entry);
            // SetEntity changes the document, so Revit requires this call inside an open
            // transaction.
            store.SetEntity(value);}
        /// <summary>
        /// Writes the data code, the type code and, when the template has one, the fingerprint; a
        /// target failing Writable throws and the later fields are not written.
        /// </summary>
        internal static void WritePiece(Element element,CodingTemplate template,CodeProposal proposal){
            WriteValue(element,template.DataCode,proposal.Spec.Data);
            WriteValue(element,template.TypeCode,proposal.Type);
            if(template.Fingerprint!=null)WriteValue(element,template.Fingerprint,proposal.Spec.Fingerprint);}
        private static void WriteValue(Element element,BatchField field,string value){
            Parameter parameter=Writable(element,field);
            // Equal values are skipped so unchanged pieces are not rewritten; Set returning false
            // becomes an exception naming the field.
            if(parameter.AsString()!=value&&!parameter.Set(value))
                throw new InvalidOperationException("Revit could not set "+field.Label+".");}
        /// <summary>
        /// Only an instance parameter with text storage that is not read-only qualifies; CodeScan
        /// calls this before reading, so unwritable pieces are reported up front.
        /// </summary>
        internal static Parameter Writable(Element element,BatchField field){
            Parameter item=Find(element,field,false);
            if(item==null||item.StorageType!=StorageType.String||item.IsReadOnly)
                throw new InvalidOperationException(field.Label+" is not an editable instance text parameter on this piece.");
            return item;}
        /// <summary>
        /// Matches on the key BatchScan.ParameterKey builds for the instance or type side; the
        /// first match wins, and a null element or field gives null.
        /// </summary>
        internal static Parameter Find(Element element,BatchField field,bool isType){
            return element==null||field==null?null:element.Parameters.Cast<Parameter>().FirstOrDefault(
                value=>BatchScan.ParameterKey(value,isType)==field.Key);}
        /// <summary>
        /// Null when the parameter is missing, has no value, or BatchScan cannot read it. Doubles
        /// also record whether they are lengths; element ids add the referenced material's
        /// HASH_ID_KEY text.
        /// </summary>
        internal static CodeInput ReadInput(Document document,Parameter parameter){
            if(parameter==null||!parameter.HasValue)return null;
            BatchValue read=BatchScan.ReadValue(parameter);
            if(read==null)return null;
            CodeInput input=new CodeInput{Text=read.Text,Number=read.Number};
            if(parameter.StorageType==StorageType.Double)
                input.IsLength=parameter.Definition.GetDataType()==SpecTypeId.Length;
            else if(parameter.StorageType==StorageType.ElementId)
                input.MaterialModel=MaterialModel(document,parameter);
            return input;}
        /// <summary>
        /// Null unless the parameter holds the id of a Material that has a HASH_ID_KEY parameter.
        /// </summary>
        internal static string MaterialModel(Document document,Parameter parameter){
            if(parameter.StorageType!=StorageType.ElementId)return null;
            Material material=document.GetElement(parameter.AsElementId()) as Material;
            Parameter key=material==null?null:material.get_Parameter(BuiltInParameter.HASH_ID_KEY);
            return key==null?null:key.AsString();}
        /// <summary>
        /// Rebuilds history from pieces in issued batches, taking each code from the current
        /// template field and falling back to the legacy one; legacy must not be null. Pieces
        /// lacking either code are skipped, and edges stay null.
        /// </summary>
        internal static IEnumerable<CodeRecord> Issued(BatchRegister register,CodingTemplate template,CodingTemplate legacy){
            foreach(ProductionBatch item in register.Batches.Where(item=>item.Issue!=null))
                foreach(BatchPiece piece in item.Issue.Pieces){
                    string data=Text(piece,template.DataCode)??Text(piece,legacy.DataCode);
                    string type=Text(piece,template.TypeCode)??Text(piece,legacy.TypeCode);
                    if(string.IsNullOrWhiteSpace(data)||string.IsNullOrWhiteSpace(type))continue;
                    yield return new CodeRecord(data,type,Text(piece,template.Fingerprint),null);}}
        /// <summary>
        /// A null field and an absent value both give null, which lets the legacy fallback apply.
        /// </summary>
        private static string Text(BatchPiece piece,BatchField field){
            BatchValue value=field==null?null:piece.Get(field.Key);return value==null?null:value.Text;}}

    // Samples the picked parameters from placed pieces for each distinct specification.
    internal sealed class CodeScan:IBatchScan{
        private readonly CodingTemplate template;
        private readonly string[] pieceIds;
        /// <summary>
        /// Ids of pieces already in an issued batch; these become problem rows instead of
        /// proposals.
        /// </summary>
        private readonly HashSet<string> issued;
        /// <summary>
        /// Proposals keyed by fingerprint, data and hash input, so pieces with identical
        /// specifications share one row.
        /// </summary>
        private readonly Dictionary<string,CodeProposal> groups=
            new Dictionary<string,CodeProposal>(StringComparer.Ordinal);
        private readonly List<CodeProposal> rows=new List<CodeProposal>();
        /// <summary>
        /// Type-parameter inputs cached per element type and shared by every piece of that type for
        /// the whole scan.
        /// </summary>
        private readonly Dictionary<ElementId,Dictionary<string,CodeInput>> typeValues=
            new Dictionary<ElementId,Dictionary<string,CodeInput>>();
        /// <summary>
        /// Next piece to process; it persists between Step calls.
        /// </summary>
        private int index;
        internal CodeScan(CodingTemplate template,string[] pieceIds,HashSet<string> issued){
            this.template=template;this.pieceIds=pieceIds;this.issued=issued;}
        internal IEnumerable<CodeProposal> Rows{get{return rows;}}
        public string Status{get{return string.Format("Preparing codes · {0:N0} / {1:N0} pieces",index,pieceIds.Length);}}
        /// <summary>
        /// Processes pieces until about 24 ms have passed, then returns false so the caller can
        /// call again; true once every id is done. At least one piece is handled per call, since
        /// the time check follows the work.
        /// </summary>
        public bool Step(Document document){
            Stopwatch timer=Stopwatch.StartNew();
            while(index<pieceIds.Length){
                string id=pieceIds[index++];
                // Only these two exception types become problem rows; any other escapes Step, with
                // the index already past the failing piece.
                try{Render(document,id);}catch(InvalidOperationException exception){Problem(id,exception.Message);}
                catch(FormatException exception){Problem(id,exception.Message);}
                if(timer.ElapsedMilliseconds>=24)break;
            }
            return index==pieceIds.Length;
        }
        private void Problem(string id,string message){
            // Problem rows have no specification, so CodingPreview leaves their message untouched.
            CodeProposal row=new CodeProposal(null);row.PieceIds.Add(id);row.Status=message;rows.Add(row);
        }
        private void Render(Document document,string id){
            if(issued.Contains(id))
                {Problem(id,"This piece is present in a previous issued batch.");return;}
            // Ids go to Document.GetElement(string), so they are unique ids.
            Element element=document.GetElement(id);
            if(element==null)
                {Problem(id,"This piece is no longer in the model.");return;}
            // Every output field is checked before any value is read, so a piece that could not
            // receive its codes never joins a group.
            foreach(BatchField field in template.Outputs())RevitBatchCoding.Writable(element,field);
            Dictionary<string,CodeInput> instance=new Dictionary<string,CodeInput>(StringComparer.Ordinal);
            ElementId typeId=element.GetTypeId();
            Dictionary<string,CodeInput> values;
            if(!typeValues.TryGetValue(typeId,out values)){
                values=new Dictionary<string,CodeInput>(StringComparer.Ordinal);
                typeValues.Add(typeId,values);}
            CodeSpec spec=template.Render(field=>{
                // Keys starting with T: name type parameters, cached per type; all others are
                // cached per piece.
                bool isType=field.Key.StartsWith("T:",StringComparison.Ordinal);
                Dictionary<string,CodeInput> cache=isType?values:instance;
                CodeInput value;
                if(!cache.TryGetValue(field.Key,out value)){
                    // A type field on an element with no type reads from a null owner, so Find and
                    // ReadInput give null instead of failing.
                    Element owner=isType&&typeId!=ElementId.InvalidElementId?document.GetElement(typeId):isType?null:element;
                    value=RevitBatchCoding.ReadInput(document,RevitBatchCoding.Find(owner,field,isType));
                    // Null results are cached too, so a missing parameter is looked up only once
                    // per cache.
                    cache.Add(field.Key,value);}
                return value;});
            // Example: two pieces whose fingerprint, data and hash input all match land in one
            // proposal holding both ids.
            string group=spec.Fingerprint+"|"+spec.Data+"|"+spec.HashInput;
            CodeProposal proposal;
            if(!groups.TryGetValue(group,out proposal)){
                proposal=new CodeProposal(spec);
                groups.Add(group,proposal);rows.Add(proposal);}
            proposal.PieceIds.Add(id);
        }
    }
}
