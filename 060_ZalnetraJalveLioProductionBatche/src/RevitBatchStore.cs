/*
 * Stores the batch register as a single serialized string in an extensible-storage entity on one
 * DataStorage element. Reads fall back to ProjectInformation when no such element exists. Save
 * runs its own transaction, refuses to write unless the stored string still equals the register's
 * Revision, creates the schema the first time, and rolls back when Revit reports a failure above
 * warning severity. After a successful commit the written string becomes the new Revision.
 * PreferencesFile derives a per-project preferences path from the model's location.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace Zalnetra.JalveLio.ProductionBatches
{
    internal static class RevitBatchStore
    {
        /// <summary>
        /// Lookup, filtering and schema creation all use this id, so changing it would stop
        /// existing registers from being found.
        /// </summary>
        private static readonly Guid SchemaId = new Guid("5571ae55-11aa-475a-9d97-2418536c5ab2");
        private const string RegisterField = "RegisterData";
        internal static BatchRegister Read(Document document)
        {
            Schema schema = Schema.Lookup(SchemaId);
            // ReadData returns null when the schema is not loaded, so a project without a register
            // reads from null data.
            Element store = FindRegister(document, schema) ?? (Element)document.ProjectInformation;
            return BatchRegisterData.Read(ReadData(schema, store));
        }
        internal static string PreferencesFile(Document document)
        {
            string path = document.PathName ?? "";
            // The cloud path is preferred, then the workshared central path, and otherwise the
            // local PathName.
            ModelPath project = document.IsModelInCloud ? document.GetCloudModelPath() : document.IsWorkshared ? document.GetWorksharingCentralModelPath() : null;
            if (project != null)
                path = ModelPathUtils.ConvertModelPathToUserVisiblePath(project);
            // Forward slashes become backslashes before the path is combined with the project
            // information's UniqueId.
            return BatchPreferences.ProjectFile(document.ProjectInformation.UniqueId, path.Replace('/', '\\'));
        }
        internal static void Save(Document document, BatchRegister book, Action<DataStorage> complete = null)
        {
            // Serialization runs before the transaction starts, so a failure there leaves nothing
            // to roll back.
            string data = BatchRegisterData.Write(book);
            using (Transaction action = new Transaction(document, ProductionBatchesCommand.Title)) {
                if (action.Start() != TransactionStatus.Started) throw new InvalidOperationException("Revit could not start the register edit.");
                try {
                    RegisterFailures failures = new RegisterFailures();
                    action.SetFailureHandlingOptions(action.GetFailureHandlingOptions()
                        .SetFailuresPreprocessor(failures).SetClearAfterRollback(true));
                    Schema schema = Schema.Lookup(SchemaId);
                    DataStorage store = FindRegister(document, schema);
                    // Optimistic check: the stored text must equal the Revision last read; for a
                    // new project both are null and string.Equals treats them as equal.
                    if (!string.Equals(ReadData(schema, store ?? (Element)document.ProjectInformation), book.Revision, StringComparison.Ordinal))
                        throw new InvalidOperationException("The project register changed. Refresh it before editing.");
                    // The schema is built only when Revit does not already have it loaded; it has
                    // a single public string field.
                    if (schema == null) {
                        SchemaBuilder builder = new SchemaBuilder(SchemaId);
                        builder.SetSchemaName("ZENTANORProductionBatchesV1");
                        builder.SetReadAccessLevel(AccessLevel.Public);
                        builder.SetWriteAccessLevel(AccessLevel.Public);
                        builder.AddSimpleField(RegisterField, typeof(string));
                        schema = builder.Finish();
                    }
                    Entity entity = new Entity(schema);
                    entity.Set(schema.GetField(RegisterField), data);
                    // A new DataStorage is created only when none holds the schema; otherwise the
                    // existing one is overwritten in place.
                    if (store == null) store = DataStorage.Create(document);
                    store.SetEntity(entity);
                    // The callback runs inside the open transaction with the storage element,
                    // before commit.
                    if (complete != null) complete(store);
                    if (action.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException(failures.Message ?? "Revit did not commit the register edit.");
                    // Revision changes only after a committed write, so a failed save keeps the
                    // old revision for a retry.
                    book.Revision = data;
                } catch {
                    // Rollback happens only while the transaction is still started; after a failed
                    // commit it is no longer started.
                    if (action.GetStatus() == TransactionStatus.Started) action.RollBack();
                    throw;
                }
            }
        }
        internal static DataStorage FindRegister(Document document)
        {
            return FindRegister(document, Schema.Lookup(SchemaId));
        }

        private static DataStorage FindRegister(Document document, Schema schema)
        {
            if (schema == null) return null;
            using (FilteredElementCollector sites = new FilteredElementCollector(document)) {
                DataStorage[] candidates = sites.OfClass(typeof(DataStorage))
                    .WherePasses(new ExtensibleStorageFilter(SchemaId))
                    .Cast<DataStorage>().Take(2).ToArray();
                if (candidates.Length > 1) throw new InvalidOperationException(
                    "This model contains two shared batch registers. Reload the latest changes and review the register.");
                return candidates.SingleOrDefault();
            }
        }

        /// <summary>
        /// Keeps the first message above warning severity and asks for rollback; Commit then does
        /// not report Committed, and Save throws with this message.
        /// </summary>
        private sealed class RegisterFailures : IFailuresPreprocessor
        {
            internal string Message;
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                FailureMessageAccessor failure = accessor.GetFailureMessages()
                    .FirstOrDefault(f => f.GetSeverity() > FailureSeverity.Warning);
                if (failure == null) return FailureProcessingResult.Continue;
                Message = failure.GetDescriptionText();
                return FailureProcessingResult.ProceedWithRollBack;
            }
        }

        private static string ReadData(Schema schema, Element store)
        {
            // Returns null when the schema is missing or the element has no valid entity for it.
            if (schema == null) return null;
            Entity entity = store.GetEntity(schema);
            return !entity.IsValid() ? null : entity.Get<string>(schema.GetField(RegisterField));
        }
    }
}
