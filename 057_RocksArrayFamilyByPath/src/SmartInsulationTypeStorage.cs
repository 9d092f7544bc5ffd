/*
 * Keeps the insulation type library as one serialized string in an Extensible Storage entity
 * attached to a DataStorage element of the document. Load falls back to the default library when
 * TryLoad finds nothing. TryLoad only looks up an already registered schema, so reading never
 * creates one, while Save builds the schema through GetSchema on its first write. Save reuses the
 * first DataStorage that already carries a valid entity, or creates one, and overwrites that
 * entity, so it must run inside an open transaction.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>Reads and writes the document-level shared insulation library.</summary>
    internal static class SmartInsulationTypeStorage
    {
        /// <summary>
        /// TryLoad and GetSchema both key on this fixed identity, so changing it would leave
        /// libraries already stored in documents unreadable here.
        /// </summary>
        private static readonly Guid SchemaId =
            new Guid("20f479cb-86aa-4050-8fe2-36184bfbe55e");

        public static SmartInsulationTypeLibrary Load(Document document)
        {
            // A null document or an absent or blank payload yields the default library rather than
            // null.
            return TryLoad(document, out SmartInsulationTypeLibrary library)
                ? library
                : SmartInsulationTypeLibrary.CreateDefault();
        }

        public static bool TryLoad(Document document, out SmartInsulationTypeLibrary library)
        {
            library = null;
            if (document == null)
                return false;

            // Lookup without building keeps TryLoad free of side effects; an unregistered schema
            // means nothing can be read.
            var schema = Schema.Lookup(SchemaId);
            if (schema == null)
                return false;

            // The first DataStorage with a valid entity and a non-blank payload wins, and any
            // later ones are ignored.
            foreach (var storage in new FilteredElementCollector(document)
                .OfClass(typeof(DataStorage))
                .Cast<DataStorage>())
            {
                var entity = storage.GetEntity(schema);
                if (!entity.IsValid())
                    continue;

                var payload = entity.Get<string>(schema.GetField("Payload"));
                if (string.IsNullOrWhiteSpace(payload))
                    continue;

                library = SmartInsulationTypeCodec.Deserialize(payload);
                return true;
            }
            return false;
        }

        public static void Save(Document document, SmartInsulationTypeLibrary library)
        {
            if (document == null)
                throw new ArgumentNullException("document");
            // An empty library is rejected, so a save can never leave the document with no types.
            if (library == null || library.Types.Count == 0)
                throw new InvalidOperationException("At least one insulation type is required.");

            Schema schema = GetSchema();
            DataStorage storage = null;
            // Reusing an existing holder makes repeated saves overwrite one element instead of
            // adding another DataStorage each time.
            foreach (var candidate in new FilteredElementCollector(document)
                .OfClass(typeof(DataStorage))
                .Cast<DataStorage>())
            {
                if (candidate.GetEntity(schema).IsValid())
                {
                    storage = candidate;
                    break;
                }
            }
            if (storage == null)
                storage = DataStorage.Create(document);

            // The new entity replaces the previous one wholesale, and the payload holds the full
            // library rather than a change set.
            var entity = new Entity(schema);
            entity.Set(schema.GetField("Payload"), SmartInsulationTypeCodec.Serialize(library));
            storage.SetEntity(entity);
        }

        private static Schema GetSchema()
        {
            Schema schema = Schema.Lookup(SchemaId);
            if (schema != null)
                return schema;

            var builder = new SchemaBuilder(SchemaId);
            builder.SetSchemaName("ZENTANORSmartInsulationTypes");
            builder.SetVendorId("DALVAVAN");
            // Public access levels let any add-in read and write this schema's entities.
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("Payload", typeof(string));
            return builder.Finish();
        }
    }
}
