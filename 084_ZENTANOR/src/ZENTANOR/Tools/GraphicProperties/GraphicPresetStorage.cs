/*
 * Keeps a library of named graphic presets as one serialized string in an extensible-storage
 * entity on the project's ProjectInformation element. Load reads and filters the stored presets.
 * SaveOrReplace reads the whole library, merges one preset into it, and rewrites the entire entity
 * inside a transaction driven by GraphicTransactionCoordinator. A library that exists but cannot
 * be read makes both calls throw instead of being treated as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DB = Autodesk.Revit.DB;
using DBES = Autodesk.Revit.DB.ExtensibleStorage;

namespace ZENTANOR.Tools.GraphicProperties
{
    internal static class GraphicPresetStorage
    {
        /// <summary>
        /// The schema is found through this fixed GUID, so changing it would leave libraries stored
        /// under the old GUID out of reach of ReadLibrary.
        /// </summary>
        private static readonly Guid SchemaId = new Guid("8D7E5C91-89C8-4D71-86A7-8C0E06362C15");
        private const string SchemaName = "ZENTANORGraphicPropertiesLibraryV1";
        private const string PayloadFieldName = "PresetLibraryJson";

        /// <summary>
        /// Drops presets with a blank name or no snapshot and sorts the rest by name, ignoring case
        /// under the current culture; returns an empty list when nothing is stored.
        /// </summary>
        public static IList<GraphicPreset> Load(DB.Document document)
        {
            GraphicPresetLibrary library = ReadLibrary(document);
            return library.Presets
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Name) && item.Snapshot != null)
                .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        public static void SaveOrReplace(DB.Document document, GraphicPreset preset)
        {
            if (document == null)
                throw new ArgumentNullException("document");
            if (preset == null || string.IsNullOrWhiteSpace(preset.Name) || preset.Snapshot == null)
                throw new ArgumentException("A named graphic preset with a snapshot is required.", "preset");

            // The library is read before anything is written, so a read failure throws here and
            // the stored payload is never overwritten with a partial library.
            GraphicPresetLibrary library = ReadLibrary(document);
            GraphicPresetLibraryCodec.Merge(library, preset);
            DBES.Schema schema = GetOrCreateSchema();
            DBES.Field field = schema.GetField(PayloadFieldName);
            // A new entity holding the full serialized library replaces whatever entity of this
            // schema ProjectInformation had.
            DBES.Entity entity = new DBES.Entity(schema);
            entity.Set(field, GraphicPresetLibraryCodec.Serialize(library));

            // The using block disposes the Revit transaction whatever the coordinator does with
            // start, commit or rollback.
            using (RevitGraphicSaveTransaction transaction = new RevitGraphicSaveTransaction(document))
            {
                GraphicTransactionCoordinator.Save(
                    transaction,
                    () => document.ProjectInformation.SetEntity(entity));
            }
        }

        /// <summary>
        /// A missing ProjectInformation, an unregistered schema or no valid entity on the element
        /// each mean an empty library. Any exception while reading or deserializing an existing
        /// entity is rethrown as InvalidOperationException.
        /// </summary>
        private static GraphicPresetLibrary ReadLibrary(DB.Document document)
        {
            if (document == null || document.ProjectInformation == null)
                return GraphicPresetLibraryCodec.CreateEmpty();
            DBES.Schema schema = DBES.Schema.Lookup(SchemaId);
            if (schema == null)
                return GraphicPresetLibraryCodec.CreateEmpty();

            try
            {
                DBES.Entity entity = document.ProjectInformation.GetEntity(schema);
                if (!entity.IsValid())
                    return GraphicPresetLibraryCodec.CreateEmpty();
                string payload = entity.Get<string>(schema.GetField(PayloadFieldName));
                return GraphicPresetLibraryCodec.DeserializeExisting(payload);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(
                    "The Graphic Properties project library could not be read and was left unchanged.",
                    exception);
            }
        }

        /// <summary>
        /// Reuses the schema already registered for SchemaId; otherwise builds one with a single
        /// string field and public read and write access.
        /// </summary>
        private static DBES.Schema GetOrCreateSchema()
        {
            DBES.Schema existing = DBES.Schema.Lookup(SchemaId);
            if (existing != null)
                return existing;

            DBES.SchemaBuilder builder = new DBES.SchemaBuilder(SchemaId);
            builder.SetSchemaName(SchemaName);
            builder.SetDocumentation("Named ZENTANOR Graphic Properties presets stored in the current Revit project.");
            builder.SetReadAccessLevel(DBES.AccessLevel.Public);
            builder.SetWriteAccessLevel(DBES.AccessLevel.Public);
            builder.AddSimpleField(PayloadFieldName, typeof(string));
            return builder.Finish();
        }

        private sealed class RevitGraphicSaveTransaction : IGraphicSaveTransaction
        {
            private readonly DB.Transaction transaction;

            public RevitGraphicSaveTransaction(DB.Document document)
            {
                transaction = new DB.Transaction(document, "ZENTANOR - Save Graphic Properties");
            }

            public GraphicTransactionState Start()
            {
                return Map(transaction.Start());
            }

            public GraphicTransactionState Commit()
            {
                return Map(transaction.Commit());
            }

            public GraphicTransactionState RollBack()
            {
                return Map(transaction.RollBack());
            }

            public void Dispose()
            {
                transaction.Dispose();
            }

            /// <summary>
            /// Maps Revit transaction statuses onto the coordinator's state enum; any status not
            /// listed becomes Error.
            /// </summary>
            private static GraphicTransactionState Map(DB.TransactionStatus status)
            {
                switch (status)
                {
                    case DB.TransactionStatus.Started: return GraphicTransactionState.Started;
                    case DB.TransactionStatus.Committed: return GraphicTransactionState.Committed;
                    case DB.TransactionStatus.RolledBack: return GraphicTransactionState.RolledBack;
                    case DB.TransactionStatus.Pending: return GraphicTransactionState.Pending;
                    case DB.TransactionStatus.Uninitialized: return GraphicTransactionState.Uninitialized;
                    default: return GraphicTransactionState.Error;
                }
            }
        }
    }
}
