/*
 * Persists export options in a Revit document as one extensible-storage entity on a DataStorage
 * element, so they travel with the project. TryLoad and TrySave report failure as false instead of
 * throwing. An invalid document, a missing schema or storage, a version or quality mismatch, or
 * more than one matching storage element all end in false. TrySave compares the stored values
 * first and opens a transaction only when something changed.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Rocks.ArrayFamilyByPath
{
    internal static class ThreeDPdfProjectSettingsStore
    {
        /// <summary>
        /// Fixed schema identity that both TryLoad and TrySave look up.
        /// </summary>
        private static readonly Guid SchemaId =
            new Guid("D819F1AB-74CC-48D7-A129-62F55CF27E91");
        private const string SchemaName = "ZENTANOR_InteractiveThreeDPdf_ProjectSettings_v1";
        private const string StorageName = "ZENTANOR Interactive 3D PDF Project Settings";
        /// <summary>
        /// Stored with each record; on load, records with any other version are rejected.
        /// </summary>
        private const int CurrentVersion = 1;

        public static bool TryLoad(
            Document document,
            out ThreeDPdfOptions options)
        {
            options = null;
            if (!IsUsable(document))
                return false;

            try
            {
                // A null lookup leaves no schema to read through, so there are no stored settings
                // to load.
                Schema schema = Schema.Lookup(SchemaId);
                if (schema == null)
                    return false;

                DataStorage storage = FindStorage(document, schema);
                if (storage == null)
                    return false;

                Entity entity = storage.GetEntity(schema);
                int storedVersion = entity.Get<int>(schema.GetField("Version"));
                int storedQuality = entity.Get<int>(schema.GetField("Quality"));
                // Out-of-range quality values would cast to enum values outside the listed
                // qualities, so the record is rejected instead.
                if (storedVersion != CurrentVersion
                    || storedQuality < (int)ThreeDPdfQuality.Balanced
                    || storedQuality > (int)ThreeDPdfQuality.Maximum)
                {
                    return false;
                }

                options = new ThreeDPdfOptions
                {
                    OutputPath = entity.Get<string>(schema.GetField("OutputPath"))
                        ?? String.Empty,
                    Quality = (ThreeDPdfQuality)storedQuality,
                    IncludeLinkedModels = entity.Get<bool>(
                        schema.GetField("IncludeLinkedModels")),
                    OpenAfterExport = entity.Get<bool>(
                        schema.GetField("OpenAfterExport"))
                };
                return true;
            }
            catch
            {
                // Any exception, including FindStorage's duplicate-record error, yields no
                // options.
                options = null;
                return false;
            }
        }

        public static bool TrySave(
            Document document,
            ThreeDPdfOptions options)
        {
            if (!IsUsable(document) || options == null)
                return false;

            // A read-only document cannot be changed, and an already modifiable document is inside
            // another transaction, so a new one could not start here.
            if (document.IsReadOnly || document.IsModifiable)
                return false;

            try
            {
                Schema schema = GetOrCreateSchema();
                DataStorage storage = FindStorage(document, schema);
                // When the stored values already match, the method returns true without a
                // transaction and leaves the document unchanged.
                if (storage != null && Same(storage.GetEntity(schema), schema, options))
                    return true;

                using (Transaction transaction = new Transaction(
                    document,
                    "Save ZENTANOR Interactive 3D PDF settings"))
                {
                    if (transaction.Start() != TransactionStatus.Started)
                        return false;

                    try
                    {
                        // Only the first save creates and names the storage element; later saves
                        // reuse it.
                        if (storage == null)
                        {
                            storage = DataStorage.Create(document);
                            storage.Name = StorageName;
                        }

                        // Every field is written into a new entity, which replaces the storage's
                        // whole entity for this schema.
                        Entity entity = new Entity(schema);
                        entity.Set<int>(
                            schema.GetField("Version"),
                            CurrentVersion);
                        entity.Set<string>(
                            schema.GetField("OutputPath"),
                            options.OutputPath ?? String.Empty);
                        entity.Set<int>(
                            schema.GetField("Quality"),
                            (int)options.Quality);
                        entity.Set<bool>(
                            schema.GetField("IncludeLinkedModels"),
                            options.IncludeLinkedModels);
                        entity.Set<bool>(
                            schema.GetField("OpenAfterExport"),
                            options.OpenAfterExport);
                        storage.SetEntity(entity);

                        return transaction.Commit() == TransactionStatus.Committed;
                    }
                    catch
                    {
                        // Rolls back only while the transaction is still open, so a failure after
                        // Commit is not followed by a rollback.
                        if (transaction.GetStatus() == TransactionStatus.Started)
                            transaction.RollBack();
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        private static bool Same(
            Entity entity,
            Schema schema,
            ThreeDPdfOptions options)
        {
            // Path comparison is ordinal, so a path that differs only in letter case counts as a
            // change and gets saved.
            return entity.IsValid()
                && entity.Get<int>(schema.GetField("Version")) == CurrentVersion
                && String.Equals(
                    entity.Get<string>(schema.GetField("OutputPath")) ?? String.Empty,
                    options.OutputPath ?? String.Empty,
                    StringComparison.Ordinal)
                && entity.Get<int>(schema.GetField("Quality")) == (int)options.Quality
                && entity.Get<bool>(schema.GetField("IncludeLinkedModels"))
                    == options.IncludeLinkedModels
                && entity.Get<bool>(schema.GetField("OpenAfterExport"))
                    == options.OpenAfterExport;
        }

        private static bool IsUsable(Document document)
        {
            try
            {
                // Any exception while checking validity is treated as unusable.
                return document != null && document.IsValidObject;
            }
            catch
            {
                return false;
            }
        }

        private static Schema GetOrCreateSchema()
        {
            Schema schema = Schema.Lookup(SchemaId);
            if (schema != null)
                return schema;

            SchemaBuilder builder = new SchemaBuilder(SchemaId);
            builder.SetSchemaName(SchemaName);
            builder.SetDocumentation(
                "Project-specific ZENTANOR Interactive 3D PDF inputs. No model geometry is stored.");
            // Public read and write access lets other add-ins read or change these fields.
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("Version", typeof(int));
            builder.AddSimpleField("OutputPath", typeof(string));
            builder.AddSimpleField("Quality", typeof(int));
            builder.AddSimpleField("IncludeLinkedModels", typeof(bool));
            builder.AddSimpleField("OpenAfterExport", typeof(bool));
            return builder.Finish();
        }

        private static DataStorage FindStorage(
            Document document,
            Schema schema)
        {
            DataStorage match = null;
            foreach (DataStorage storage in new FilteredElementCollector(document)
                .OfClass(typeof(DataStorage)))
            {
                // Storage elements without an entity of this schema are skipped.
                if (!storage.GetEntity(schema).IsValid())
                    continue;

                // A second match throws, so callers neither load nor overwrite an arbitrary
                // record; both turn the exception into false.
                if (match != null)
                {
                    throw new InvalidOperationException(
                        "Multiple project settings records were found.");
                }
                match = storage;
            }
            return match;
        }
    }
}
