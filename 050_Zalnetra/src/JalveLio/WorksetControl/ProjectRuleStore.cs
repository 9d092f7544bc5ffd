/*
 * Keeps a project's rule book as one JSON string in an extensible-storage field on a single
 * DataStorage element. Read and Save both locate that element through FindStores, which refuses to
 * continue when more than one exists. Read never registers the schema. Save registers it inside
 * its own transaction, then reads the data back to confirm the stored text round-trips.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
namespace Zalnetra.JalveLio.WorksetControl {
    internal static class ProjectRuleStore {
        private const string FieldName = "RuleJson";
        /// <summary>
        /// Lookup and SchemaBuilder both key on this fixed id, so data written earlier is found
        /// again.
        /// </summary>
        private static readonly Guid SchemaId = new Guid("c5ea59e0-ec1a-4b65-91f0-48b483039294");

        private static Schema GetSchema(bool create) {
            // With create false, a missing schema returns null, so reading never adds a schema to
            // the session.
            var existing = Schema.Lookup(SchemaId); if (existing != null || !create) return existing;
            var builder = new SchemaBuilder(SchemaId); builder.SetSchemaName("ZENTANORWorksetControlRulesV1");
            builder.SetVendorId("PRCE"); builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public); builder.AddSimpleField(FieldName, typeof(string));
            return builder.Finish();
        }

        internal static RuleBook Read(Document document, string projectIdentity) {
            // With no schema or no store, the result is an empty book for the requested project
            // rather than an error.
            var schema = GetSchema(false); if (schema == null) return RuleBook.Empty(projectIdentity);
            var stores = FindStores(document, schema); if (stores.Length == 0) return RuleBook.Empty(projectIdentity);
            var entity = stores[0].GetEntity(schema);
            var book = RuleStorage.Deserialize(entity.Get<string>(schema.GetField(FieldName)));
            // A store written for another project identity is an error, not an empty book.
            if (!string.Equals(book.ProjectIdentity, projectIdentity, StringComparison.Ordinal))
                throw new InvalidOperationException("Rule book belongs to a different project identity.");
            return book;
        }

        internal static void Save(Document document, RuleBook book) {
            // Serializing before the transaction opens means a serialization failure leaves the
            // document untouched.
            string json = RuleStorage.Serialize(book);
            // Requires a writable document with no open transaction.
            if (document.IsReadOnly || document.IsModifiable)
                throw new InvalidOperationException("Writable idle document required to save rules.");
            using (var transaction = new Transaction(document, "Workset Control: save project rules")) {
                if (transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Could not start rule-save transaction.");
                try {
                    var schema = GetSchema(true);
                    var stores = FindStores(document, schema);
                    // An existing store is overwritten in place; a new DataStorage is created only
                    // when none exists.
                    var store = stores.Length == 0 ? DataStorage.Create(document) : stores[0];
                    var entity = new Entity(schema); entity.Set(schema.GetField(FieldName), json);
                    store.SetEntity(entity);
                    if (transaction.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Rule-save transaction did not commit.");
                } catch {
                    // Rollback runs only while the transaction is still started, and the original
                    // exception is then rethrown.
                    if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
                    throw;
                }
            }
            // The readback goes through Read, so the project identity check also runs on the
            // committed data.
            var verified = RuleStorage.Serialize(Read(document, book.ProjectIdentity));
            if (!string.Equals(verified, json, StringComparison.Ordinal))
                throw new InvalidOperationException("Committed project rule data did not verify on readback.");
        }

        private static DataStorage[] FindStores(Document document, Schema schema) {
            var stores = new FilteredElementCollector(document).OfClass(typeof(DataStorage)).Cast<DataStorage>()
                .Where(item => item.GetEntity(schema).IsValid()).Take(2).ToArray();
            if (stores.Length > 1) throw new InvalidOperationException("Multiple Workset Control rule stores exist; review project data before editing.");
            return stores;
        }
    }
}
