// Stand-in for Revit's extensible storage: schemas (registered for the session, as Revit keeps them
// across open documents, and again from any entity a loaded model holds) and entities, kept on their
// element in the model file as the schema's id, name, vendor and access levels and field values.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }
    public enum ContainerType { Simple, Array, Map }

    public class Field
    {
        internal Field(string name, Type valueType, ContainerType container = ContainerType.Simple) { FieldName = name; ValueType = valueType; ContainerType = container; }
        public string FieldName { get; }
        public Type ValueType { get; }
        public ContainerType ContainerType { get; }
    }

    public class FieldBuilder
    {
        internal FieldBuilder(Field field) { this.field = field; }
        internal readonly Field field;
    }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> registry = new Dictionary<Guid, Schema>();
        internal Schema(Guid guid, string name, IEnumerable<Field> fields) { GUID = guid; SchemaName = name; this.fields = fields.ToList(); }
        internal Schema(Guid guid, string name, IEnumerable<Field> fields, string vendorId, AccessLevel read, AccessLevel write) : this(guid, name, fields) { VendorId = vendorId; ReadAccessLevel = read; WriteAccessLevel = write; }
        public string VendorId { get; }
        public AccessLevel ReadAccessLevel { get; }
        public AccessLevel WriteAccessLevel { get; }
        private readonly List<Field> fields;
        public Guid GUID { get; }
        public string SchemaName { get; }
        public static Schema Lookup(Guid guid) { lock (registry) { Schema s; return registry.TryGetValue(guid, out s) ? s : null; } }
        public Field GetField(string name) => fields.FirstOrDefault(f => f.FieldName == name);
        public IList<Field> ListFields() => fields.ToList();

        /// <summary>The first schema of an id stays, as in Revit.</summary>
        internal static Schema Register(Schema schema)
        {
            lock (registry)
            {
                Schema existing;
                if (registry.TryGetValue(schema.GUID, out existing)) return existing;
                registry[schema.GUID] = schema;
                return schema;
            }
        }
    }

    public class SchemaBuilder
    {
        private readonly Guid guid;
        private readonly List<Field> fields = new List<Field>();
        private string name, vendorId;
        private AccessLevel read, write;
        public SchemaBuilder(Guid guid) { this.guid = guid; }
        public SchemaBuilder SetVendorId(string vendorId) { this.vendorId = vendorId; return this; }
        public SchemaBuilder SetSchemaName(string schemaName) { name = schemaName; return this; }
        /// <summary>
        /// The documentation text is dropped in this stub, unlike Revit, which keeps it on the
        /// schema as Schema.Documentation.
        /// </summary>
        public SchemaBuilder SetDocumentation(string documentation) => this;
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) { read = level; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) { write = level; return this; }
        public FieldBuilder AddSimpleField(string fieldName, Type fieldType) => AddField(fieldName, fieldType, ContainerType.Simple);
        /// <summary>A field holding a list of values of the type (set and read as IList of it).</summary>
        public FieldBuilder AddArrayField(string fieldName, Type fieldType) => AddField(fieldName, fieldType, ContainerType.Array);
        /// <summary>
        /// Any value type is taken here, unlike Revit, which accepts only its supported field types
        /// and throws for others.
        /// </summary>
        private FieldBuilder AddField(string fieldName, Type fieldType, ContainerType container)
        {
            if (fields.Any(f => f.FieldName == fieldName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The schema already has a field " + fieldName + ".");
            Field field = new Field(fieldName, fieldType, container);
            fields.Add(field);
            return new FieldBuilder(field);
        }
        public Schema Finish()
        {
            if (string.IsNullOrEmpty(name)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The schema has no name.");
            if (Schema.Lookup(guid) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A schema with this GUID already exists.");
            return Schema.Register(new Schema(guid, name, fields, vendorId, read, write));
        }
    }

    /// <summary>An element that only holds entities (a tool's project data).</summary>
    public class DataStorage : Element
    {
        public static DataStorage Create(Document document) { document.EnsureModifiable(); return document.AddElement(new DataStorage()); }
    }

    /// <summary>Passes elements that hold an entity of the schema.</summary>
    public class ExtensibleStorageFilter : ElementQuickFilter
    {
        private readonly Guid schemaId;
        public ExtensibleStorageFilter(Guid schemaGuid) { schemaId = schemaGuid; }
        public override bool PassesFilter(Element e) => e.entities != null && e.entities.Any(x => x.schemaId == schemaId);
    }

    public class Entity : IDisposable
    {
        [JsonProperty("Schema")] internal Guid schemaId;
        [JsonProperty("SchemaName")] internal string schemaName;
        [JsonProperty("VendorId")] internal string vendorId;
        [JsonProperty("ReadAccess", DefaultValueHandling = DefaultValueHandling.Ignore)] internal AccessLevel read;
        [JsonProperty("WriteAccess", DefaultValueHandling = DefaultValueHandling.Ignore)] internal AccessLevel write;
        /// <summary>Field names with their value types (type names; an array field's as an array type), so the schema can be known again.</summary>
        [JsonProperty("Fields")] internal Dictionary<string, string> fieldTypes = new Dictionary<string, string>();
        [JsonProperty("Values")] internal Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>An entity of no schema: what GetEntity returns where none is stored.</summary>
        public Entity() { }
        public Entity(Schema schema)
        {
            schemaId = schema.GUID;
            schemaName = schema.SchemaName;
            vendorId = schema.VendorId; read = schema.ReadAccessLevel; write = schema.WriteAccessLevel;
            foreach (Field f in schema.ListFields()) fieldTypes[f.FieldName] = (f.ContainerType == ContainerType.Array ? f.ValueType.MakeArrayType() : f.ValueType).FullName;
        }

        public bool IsValid() => schemaId != Guid.Empty;
        public Schema Schema => IsValid() ? Schema.Lookup(schemaId) : null;

        public void Set<FieldType>(Field field, FieldType value)
        {
            if (!IsValid() || !fieldTypes.ContainsKey(field.FieldName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The field is not in the entity's schema.");
            if (field.ContainerType == ContainerType.Array)
            {
                if (typeof(FieldType) != typeof(IList<>).MakeGenericType(field.ValueType)) throw new Autodesk.Revit.Exceptions.ArgumentException("The value does not have the field's type.");
                values[field.FieldName] = Activator.CreateInstance(typeof(List<>).MakeGenericType(field.ValueType), value);
                return;
            }
            if (typeof(FieldType) != field.ValueType) throw new Autodesk.Revit.Exceptions.ArgumentException("The value does not have the field's type.");
            values[field.FieldName] = value;
        }

        public void Set<FieldType>(string fieldName, FieldType value) => Set(Schema?.GetField(fieldName) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The field is not in the entity's schema."), value);
        public FieldType Get<FieldType>(string fieldName) => Get<FieldType>(Schema?.GetField(fieldName));

        public FieldType Get<FieldType>(Field field)
        {
            if (!IsValid() || field == null || !fieldTypes.ContainsKey(field.FieldName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The field is not in the entity's schema.");
            object value;
            // An array read back from the model file is JSON still; a missing one is empty.
            if (field.ContainerType == ContainerType.Array)
                return (FieldType)(values.TryGetValue(field.FieldName, out value) && value is Newtonsoft.Json.Linq.JArray json ? json.ToObject(typeof(List<>).MakeGenericType(field.ValueType))
                    : Activator.CreateInstance(typeof(List<>).MakeGenericType(field.ValueType), value ?? Array.CreateInstance(field.ValueType, 0)));
            return values.TryGetValue(field.FieldName, out value) && value != null ? (FieldType)Convert.ChangeType(value, typeof(FieldType)) : default(FieldType);
        }

        /// <summary>Makes the entity's schema known to the session when a model that holds it is opened.</summary>
        internal void RegisterSchema()
        {
            if (IsValid()) Schema.Register(new Schema(schemaId, schemaName, fieldTypes.Select(f => Type.GetType(f.Value, true)).Zip(fieldTypes.Keys, (t, n) => t.IsArray ? new Field(n, t.GetElementType(), ContainerType.Array) : new Field(n, t)), vendorId, read, write));
        }

        public void Dispose() { }

        internal Entity Copy()
        {
            Entity copy = new Entity { schemaId = schemaId, schemaName = schemaName, vendorId = vendorId, read = read, write = write };
            copy.fieldTypes = new Dictionary<string, string>(fieldTypes);
            copy.values = new Dictionary<string, object>(values);
            return copy;
        }
    }
}
