/*
 * Keeps the export settings JSON inside the open Revit document, using Extensible Storage. A
 * single schema with one string field is attached to a DataStorage element. TryLoad reads the
 * settings only when exactly one DataStorage carries a valid entity of that schema. Save
 * serializes the state, reuses or registers the schema, finds or creates the single storage
 * element, skips the work when the stored text is already identical, and otherwise writes inside
 * its own transaction. Serialization is delegated to SmartExporterSettingsCodec.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Stores BRIVOTO Exporter's complete workflow state in the active Revit project.
    /// The machine-local recovery draft remains a crash-safety mechanism only.
    /// </summary>
    internal static class SmartExporterProjectSettingsStore
    {
        private const string SchemaName = "ZENTANOR_SmartExporter_ProjectSettings_v1";
        private const string JsonFieldName = "SettingsJson";
        /// <summary>
        /// Schema.Lookup finds the schema by this identifier, so data already stored in documents
        /// stays readable only while this value and the field name stay the same.
        /// </summary>
        private static readonly Guid SchemaId = new Guid("8BEBF36A-E69D-49DC-AE7C-26451C3FA609");

        internal const int CurrentSettingsVersion = 2;

        /// <summary>
        /// A null document, an unregistered schema, zero or several records, or blank JSON all
        /// return false. Only serializer and XML exceptions are caught; anything else propagates to
        /// the caller.
        /// </summary>
        public static bool TryLoad(Document document, out SmartExporterSessionState state)
        {
            state = null;
            if (document == null) return false;
            Schema schema = Schema.Lookup(SchemaId);
            // Lookup returns null when no schema with this identifier has been registered in the
            // session. In that case no document can hold these settings yet.
            if (schema == null) return false;
            Field field = schema.GetField(JsonFieldName);
            string json = null;
            int validEntityCount = 0;

            foreach (DataStorage storage in new FilteredElementCollector(document)
                .OfClass(typeof(DataStorage))
                .Cast<DataStorage>())
            {
                Entity entity = storage.GetEntity(schema);
                // GetEntity returns an invalid entity for elements that do not carry this schema,
                // so those elements are skipped without being counted.
                if (!entity.IsValid()) continue;
                validEntityCount++;
                json = entity.Get<string>(field);
            }

            // With two tagged storage elements, validEntityCount is 2 and the result is false
            // rather than a guess between the two. The json of the last record seen is used only
            // when the count is 1.
            if (validEntityCount != 1 || string.IsNullOrWhiteSpace(json)) return false;
            try
            {
                state = DeserializeState(json);
                return state != null;
            }
            catch (SerializationException)
            {
                state = null;
                return false;
            }
            catch (InvalidDataContractException)
            {
                state = null;
                return false;
            }
            catch (XmlException)
            {
                state = null;
                return false;
            }
        }

        /// <summary>
        /// Writes settings in its own Revit transaction. The caller must invoke this
        /// outside another open transaction.
        /// </summary>
        public static bool Save(Document document, SmartExporterSessionState state)
        {
            // Returns false when the stored JSON already equals the new JSON, and true after a
            // committed write. Problems are reported by throwing, not by returning false.
            if (document == null) throw new ArgumentNullException("document");
            if (state == null) throw new ArgumentNullException("state");
            if (document.IsReadOnly)
                throw new InvalidOperationException("The current Revit project is read-only, so project settings cannot be stored in it.");
            // IsModifiable is true while a transaction is already open. Rejecting that case up
            // front avoids trying to start a second transaction inside it.
            if (document.IsModifiable)
                throw new InvalidOperationException("BRIVOTO Exporter project settings require their own completed Revit transaction.");

            string json = SerializeState(state);
            Schema schema = GetOrCreateSchema();
            // FindStorage throws if the document holds more than one record. That happens before
            // any transaction starts, so nothing needs rolling back.
            DataStorage storage = FindStorage(document, schema);
            if (storage != null)
            {
                Entity current = storage.GetEntity(schema);
                // Identical JSON returns early, so no transaction is started and the document is
                // not changed.
                if (string.Equals(current.Get<string>(schema.GetField(JsonFieldName)), json, StringComparison.Ordinal))
                    return false;
            }

            Transaction transaction = null;
            try
            {
                // Revit shows the transaction name in its undo history.
                transaction = new Transaction(document, "Save ZENTANOR BRIVOTO Exporter settings");
                if (transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Revit could not start the project-settings transaction.");
                if (storage == null)
                {
                    // The storage element is created only on the first save. Later saves overwrite
                    // the entity on the element that FindStorage found.
                    storage = DataStorage.Create(document);
                    storage.Name = "ZENTANOR BRIVOTO Exporter Project Settings";
                }
                // A new Entity is built and set as a whole, so it replaces the element's earlier
                // entity for this schema.
                Entity entity = new Entity(schema);
                entity.Set<string>(schema.GetField(JsonFieldName), json);
                storage.SetEntity(entity);
                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Revit did not commit the project settings.");
                return true;
            }
            catch
            {
                // Rollback happens only when the failure came after Start and before a successful
                // Commit. The original exception is then rethrown, and finally disposes the
                // transaction on every path.
                if (transaction != null && transaction.GetStatus() == TransactionStatus.Started)
                    transaction.RollBack();
                throw;
            }
            finally
            {
                if (transaction != null) transaction.Dispose();
            }
        }

        /// <summary>
        /// These three methods only forward to the codec. The project form keeps the unfinished
        /// sheet input and the profile reference; the profile form drops both.
        /// </summary>
        internal static string SerializeState(SmartExporterSessionState state)
        {
            return SmartExporterSettingsCodec.SerializeProjectState(state);
        }

        internal static string SerializeProfileState(SmartExporterSessionState state)
        {
            return SmartExporterSettingsCodec.SerializeProfileState(state);
        }

        internal static SmartExporterSessionState DeserializeState(string json)
        {
            return SmartExporterSettingsCodec.DeserializeState(json);
        }

        /// <summary>
        /// A schema that is already registered in the session is reused; otherwise it is built with
        /// public read and write access and a single string field.
        /// </summary>
        private static Schema GetOrCreateSchema()
        {
            Schema existing = Schema.Lookup(SchemaId);
            if (existing != null) return existing;
            SchemaBuilder builder = new SchemaBuilder(SchemaId);
            builder.SetSchemaName(SchemaName);
            builder.SetDocumentation("Project-specific ZENTANOR BRIVOTO Exporter UI and export settings. No model geometry is stored.");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(JsonFieldName, typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Unlike TryLoad, which returns false when it finds duplicate records, this throws, so a
        /// save never picks one record out of several.
        /// </summary>
        private static DataStorage FindStorage(Document document, Schema schema)
        {
            DataStorage selected = null;
            foreach (DataStorage storage in new FilteredElementCollector(document)
                .OfClass(typeof(DataStorage))
                .Cast<DataStorage>())
            {
                if (!storage.GetEntity(schema).IsValid()) continue;
                if (selected != null)
                    throw new InvalidOperationException("The Revit project contains more than one BRIVOTO Exporter settings record.");
                selected = storage;
            }
            return selected;
        }
    }
}
