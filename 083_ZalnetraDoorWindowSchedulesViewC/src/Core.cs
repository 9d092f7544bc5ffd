/*
 * Stores project settings in a Revit document's extensible storage as two JSON strings: a legacy
 * record with the naming fields stripped, and a naming record that keeps them. Load reads both
 * records and overlays the naming values onto the legacy settings. Save rebuilds both records and
 * writes them in one transaction that is rolled back if anything throws. ValidateMappings resolves
 * the default view choices and each type's effective choices against a view catalog and turns the
 * failures into readable text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    internal static class RevitElementId
    {
        /// <summary>
        /// Maps a null id to -1, so callers get a number without checking for null first.
        /// </summary>
        internal static long ValueCompat(this ElementId id) { return id == null ? -1L : id.Value; }
        internal static ElementId Create(long value) { return new ElementId(value); }
    }
    internal static class RevitSettingsStore
    {
        private const string FieldName = "SettingsJson";
        private static readonly Guid SchemaId = new Guid("5c5528f3-e6c4-4e1b-bce6-3e8225057fb7");
        private static readonly Guid NamingSchemaId = new Guid("26da60a7-08e1-42bc-8a7b-07af41b06b6c");
        internal static PortableProjectSettings Load(Document document)
        {
            string json = ReadJson(document, SchemaId);
            string named = ReadJson(document, NamingSchemaId);
            // The legacy record is the base. A naming record without it is treated as corrupt data
            // rather than being silently ignored.
            if (json == null)
            {
                if (named != null) throw new InvalidDataException(
                    "Naming settings exist without their legacy project settings; neither record was changed.");
                return new PortableProjectSettings();
            }
            return PortableSettingsCodec.ReconcileNaming(
                PortableSettingsCodec.Deserialize(json),
                named == null ? null : PortableSettingsCodec.Deserialize(named));
        }
        /// <summary>
        /// Returns the string from the first DataStorage element that has a valid entity of this
        /// schema. Returns null when the schema is not registered in the session or when no element
        /// carries it.
        /// </summary>
        private static string ReadJson(Document document, Guid id)
        {
            Schema schema = Schema.Lookup(id);
            if (schema == null) return null;
            Field field = schema.GetField(FieldName);
            foreach (DataStorage item in new FilteredElementCollector(document)
                .OfClass(typeof(DataStorage)).Cast<DataStorage>())
            {
                Entity entity = item.GetEntity(schema);
                if (entity.IsValid()) return entity.Get<string>(field);
            }
            return null;
        }
        internal static void Save(Document document, PortableProjectSettings settings)
        {
            // Both strings are built before the transaction starts, and Serialize validates the
            // settings. Invalid settings therefore throw before the document is touched.
            string json = PortableSettingsCodec.SerializeLegacy(settings);
            string priorNamed = ReadJson(document, NamingSchemaId);
            // Merging with the stored archive keeps naming rows for types that are no longer in
            // the settings, so they can be restored later.
            string named = PortableSettingsCodec.Serialize(PortableSettingsCodec.NamingArchive(
                settings, priorNamed == null ? null : PortableSettingsCodec.Deserialize(priorNamed)));
            using (Transaction transaction = new Transaction(document, "ZENTANOR Save Door Window View Settings"))
            {
                if (transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Revit did not start the settings transaction.");
                RevitTransactionPolicy.Configure(transaction);
                try
                {
                    Schema schema = EnsureSchema(SchemaId, "ZENTANOR_DoorWindow_ViewCreator_Settings_v1");
                    DataStorage storage = new FilteredElementCollector(document).OfClass(typeof(DataStorage))
                        .Cast<DataStorage>().FirstOrDefault(item => item.GetEntity(schema).IsValid())
                        ?? DataStorage.Create(document);
                    Entity entity = new Entity(schema);
                    entity.Set(schema.GetField(FieldName), json);
                    storage.SetEntity(entity);
                    Schema namingSchema = EnsureSchema(NamingSchemaId,
                        "ZENTANOR_DoorWindow_ViewCreator_Naming_v1");
                    DataStorage namingStorage = new FilteredElementCollector(document).OfClass(typeof(DataStorage))
                        .Cast<DataStorage>().FirstOrDefault(item => item.GetEntity(namingSchema).IsValid())
                        ?? storage;
                    Entity namingEntity = new Entity(namingSchema);
                    namingEntity.Set(namingSchema.GetField(FieldName), named);
                    namingStorage.SetEntity(namingEntity);
                    TransactionStatus status = transaction.Commit();
                    if (!TransactionOutcomeCore.IsCommitted(status.ToString()))
                        throw new InvalidOperationException("Settings transaction did not commit: " + status);
                }
                catch
                {
                    // Rolls back only while the transaction is still open, then rethrows the
                    // original exception.
                    if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
                    throw;
                }
            }
        }
        /// <summary>
        /// Reads a settings file exported earlier; Deserialize enforces the size limit, the version
        /// migration and validation. No naming reconciliation is done here.
        /// </summary>
        internal static PortableProjectSettings ImportStaged(string path)
        {
            return PortableSettingsCodec.Deserialize(File.ReadAllText(path));
        }
        /// <summary>
        /// Each type adds the catalog's identity problem before its three choice problems. Empty
        /// entries are dropped and duplicate lines are collapsed, so an empty result means nothing
        /// failed.
        /// </summary>
        internal static string ValidateMappings(PortableProjectSettings settings, RevitViewCatalog catalog)
        {
            List<string> problems = new List<string>(ValidateChoices(catalog, "Defaults",
                settings.DefaultPlan, settings.DefaultElevation, settings.DefaultSection));
            problems.AddRange(settings.Types.SelectMany(item =>
            {
                PortableTypeChoices effective = PortableSettingsCodec.Effective(settings, item.Identity);
                return new[] { catalog.ResolveOpeningIdentity(item.Identity) }.Concat(ValidateChoices(
                    catalog, item.Identity.Label, effective.Plan, effective.Elevation, effective.Section));
            }).ToArray());
            return string.Join(Environment.NewLine, problems.Where(item =>
                !string.IsNullOrEmpty(item)).Distinct().ToArray());
        }
        private static string[] ValidateChoices(RevitViewCatalog catalog, string label, PortableViewChoice plan,
            PortableViewChoice elevation, PortableViewChoice section)
        {
            return new[] { Problem(label, "Plan", catalog.Resolve(RequestedViewKind.Plan, plan)),
                Problem(label, "Elevation", catalog.Resolve(RequestedViewKind.Elevation, elevation)),
                Problem(label, "Section", catalog.Resolve(RequestedViewKind.Section, section)) };
        }
        /// <summary>
        /// A disabled choice reports nothing, even when the catalog found a problem with it.
        /// </summary>
        private static string Problem(string label, string kind, ChoiceResolution resolution)
        {
            return resolution.Enabled && !string.IsNullOrEmpty(resolution.Problem)
                ? label + " / " + kind + ": " + resolution.Problem : null;
        }
        /// <summary>
        /// A schema already registered under the GUID is reused as is, and the name argument
        /// applies only when a new schema is built.
        /// </summary>
        private static Schema EnsureSchema(Guid id, string name)
        {
            Schema existing = Schema.Lookup(id);
            if (existing != null) return existing;
            SchemaBuilder builder = new SchemaBuilder(id);
            builder.SetSchemaName(name);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId("PREC");
            builder.AddSimpleField(FieldName, typeof(string));
            return builder.Finish();
        }
    }
}
