// Stand-in for Revit's extensible storage (Autodesk.Revit.DB.ExtensibleStorage): schemas are
// registered for the session by GUID (those whose entities a document holds come with it when it is
// opened); an entity holds a schema's field values and is kept on its element in the model file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public }

    public class Field
    {
        internal Field(string name, Type type) { FieldName = name; ValueType = type; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> registered = new Dictionary<Guid, Schema>();
        private readonly List<Field> fields;
        internal Schema(Guid guid, IEnumerable<Field> fields) { GUID = guid; this.fields = fields.ToList(); }

        public Guid GUID { get; }
        public static Schema Lookup(Guid guid) { Schema schema; return registered.TryGetValue(guid, out schema) ? schema : null; }
        public Field GetField(string name) => fields.FirstOrDefault(f => f.FieldName == name);

        internal static Schema Register(Schema schema)
        {
            if (registered.ContainsKey(schema.GUID)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schema with this GUID already exists.");
            return registered[schema.GUID] = schema;
        }
        /// <summary>A schema that an opened document's entities use: its fields are the values they name (text).</summary>
        internal static void ComeWith(Guid guid, IEnumerable<string> names)
        {
            if (!registered.ContainsKey(guid)) Register(new Schema(guid, names.Select(n => new Field(n, typeof(string)))));
        }
    }

    public class SchemaBuilder
    {
        private readonly Guid guid;
        private readonly List<Field> fields = new List<Field>();
        public SchemaBuilder(Guid guid) { this.guid = guid; }
        public SchemaBuilder SetSchemaName(string schemaName) => this;
        public SchemaBuilder SetDocumentation(string documentation) => this;
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;
        public void AddSimpleField(string fieldName, Type fieldType) { fields.Add(new Field(fieldName, fieldType)); }
        public Schema Finish() => Schema.Register(new Schema(guid, fields));
    }

    public class Entity
    {
        internal readonly Dictionary<string, string> values = new Dictionary<string, string>();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        internal Entity(Schema schema, Dictionary<string, string> values) : this(schema) { this.values = new Dictionary<string, string>(values); }

        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public void Set<T>(Field field, T value)
        {
            if (Schema == null || field == null || Schema.GetField(field.FieldName) == null || field.ValueType != typeof(T)) throw new Autodesk.Revit.Exceptions.ArgumentException("The field is not of this entity's schema or type.");
            values[field.FieldName] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        public T Get<T>(Field field)
        {
            if (Schema == null || field == null || Schema.GetField(field.FieldName) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The field is not of this entity's schema.");
            string value;
            return values.TryGetValue(field.FieldName, out value) ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) : default(T);
        }
    }
}
