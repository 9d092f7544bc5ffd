/*
 * Keeps sheet-preparation choices as one JSON string in an extensible-storage entity on a
 * DataStorage element, located by a fixed schema GUID. Load returns the settings from the first
 * storage element carrying that entity, or defaults when the schema or entity is absent. Save
 * validates and serializes, creates the schema if it is not yet registered, reuses or creates the
 * storage element, and commits inside its own transaction, rolling back on failure.
 * NormalizeForCatalog rewrites saved choices that the current catalog no longer offers and reports
 * whether anything changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    /// <summary>
    /// Order fixes the JSON member order. DataContractJsonSerializer does not run these field
    /// initializers when reading, so a member missing from the stored JSON stays null or false; a
    /// missing Mode or SelectedKeys then fails Validate.
    /// </summary>
    [DataContract]
    internal sealed class SheetPreparationSettings
    {
        [DataMember(Order = 1)] internal bool CreateNewSheet = true;
        [DataMember(Order = 2)] internal string SheetUniqueId;
        [DataMember(Order = 3)] internal string TitleBlockUniqueId;
        [DataMember(Order = 4)] internal string Mode = "Enhanced";
        [DataMember(Order = 5)] internal string TextTypeUniqueId;
        [DataMember(Order = 6)] internal string DimensionTypeUniqueId;
        [DataMember(Order = 7)] internal bool SelectAll = true;
        [DataMember(Order = 8)] internal List<string> SelectedKeys = new List<string>();
        [DataMember(Order = 9)] internal string ViewportTypeUniqueId;
    }

    internal static class SheetPreparationSettingsStore
    {
        private static readonly Guid SchemaId =
            new Guid("7c272be9-e38a-44c8-84e5-95e57bdb5234");
        private const string FieldName = "SettingsJson";

        /// <summary>
        /// Stored JSON that fails to parse or validate raises InvalidDataException from
        /// Deserialize; Load does not catch it.
        /// </summary>
        internal static SheetPreparationSettings Load(Document document)
        {
            Schema schema = Schema.Lookup(SchemaId);
            if (schema == null)
            {
                return new SheetPreparationSettings();
            }
            foreach (DataStorage storage in new FilteredElementCollector(document)
                .OfClass(typeof(DataStorage)).Cast<DataStorage>())
            {
                Entity entity = storage.GetEntity(schema);
                // IsValid is false for storage elements that carry no entity of this schema, so
                // they are skipped.
                if (entity.IsValid())
                {
                    return Deserialize(entity.Get<string>(schema.GetField(FieldName)));
                }
            }
            return new SheetPreparationSettings();
        }

        internal static bool NormalizeForCatalog(
            SheetPreparationSettings settings,
            SheetPreparationCatalog catalog)
        {
            bool changed = false;
            var availableSheet = ChoiceFallbackCore.AvailableOrDefault(
                settings.SheetUniqueId,
                catalog.Sheets.Select(item => item.UniqueId));
            // Requesting a new sheet, or a saved sheet that the lookup no longer resolves, both
            // end in new-sheet mode with no id. changed is set only if that alters something:
            // CreateNewSheet false with a missing sheet "X" reports a change, while CreateNewSheet
            // true with a null id does not.
            if (settings.CreateNewSheet || availableSheet == null)
            {
                if (!settings.CreateNewSheet || settings.SheetUniqueId != null)
                {
                    changed = true;
                }
                settings.CreateNewSheet = true;
                settings.SheetUniqueId = null;
            }
            else if (settings.SheetUniqueId != availableSheet)
            {
                settings.SheetUniqueId = availableSheet;
                changed = true;
            }

            // The non-short-circuit |= makes every type choice get normalized even after one has
            // already changed.
            changed |= ReplaceUnavailable(
                ref settings.TitleBlockUniqueId,
                catalog.TitleBlocks.Select(item => item.UniqueId));
            changed |= ReplaceUnavailable(
                ref settings.TextTypeUniqueId,
                catalog.TextTypes.Select(item => item.UniqueId));
            changed |= ReplaceUnavailable(
                ref settings.DimensionTypeUniqueId,
                catalog.DimensionTypes.Select(item => item.UniqueId));
            changed |= ReplaceUnavailable(
                ref settings.ViewportTypeUniqueId,
                catalog.ViewportTypes.Select(item => item.UniqueId));
            bool normalizedSelectAll;
            var normalizedKeys = ChoiceFallbackCore.AvailableSelectionOrAll(
                settings.SelectedKeys,
                catalog.Bundles.Select(item => item.Key),
                settings.SelectAll,
                out normalizedSelectAll);
            // Comparison is ordinal and order-sensitive, so the same keys in a different order
            // also count as a change.
            if (settings.SelectAll != normalizedSelectAll ||
                !settings.SelectedKeys.SequenceEqual(
                    normalizedKeys, StringComparer.Ordinal))
            {
                changed = true;
            }
            settings.SelectAll = normalizedSelectAll;
            settings.SelectedKeys = normalizedKeys;
            return changed;
        }

        private static bool ReplaceUnavailable(
            ref string saved,
            IEnumerable<string> available)
        {
            string normalized = ChoiceFallbackCore.AvailableOrDefault(
                saved, available);
            // String == compares by value, so an unchanged id leaves the field untouched and
            // reports no change.
            if (saved == normalized)
            {
                return false;
            }
            saved = normalized;
            return true;
        }

        internal static void Save(Document document, SheetPreparationSettings settings)
        {
            string json = Serialize(settings);
            using (var transaction = new Transaction(document, "ZENTANOR Save Door Window Sheet Settings"))
            {
                // A failed Start throws before anything is written.
                if (transaction.Start() != TransactionStatus.Started)
                {
                    throw new InvalidOperationException("Revit did not start sheet-settings transaction.");
                }
                RevitTransactionPolicy.Configure(transaction);
                try
                {
                    // Schema.Lookup finds a registered schema; the builder runs only when none is
                    // found, so Load before any Save returns defaults.
                    Schema schema = Schema.Lookup(SchemaId);
                    if (schema == null)
                    {
                        var builder = new SchemaBuilder(SchemaId);
                        builder.SetSchemaName("ZENTANOR_DoorWindow_Sheet_Settings_v1");
                        builder.SetVendorId("PREC");
                        builder.SetReadAccessLevel(AccessLevel.Public);
                        builder.SetWriteAccessLevel(AccessLevel.Public);
                        builder.AddSimpleField(FieldName, typeof(string));
                        schema = builder.Finish();
                    }

                    // The first storage element already holding this schema's entity is reused,
                    // keeping one settings record; SetEntity replaces its previous entity for this
                    // schema.
                    DataStorage storage = new FilteredElementCollector(document)
                        .OfClass(typeof(DataStorage)).Cast<DataStorage>()
                        .FirstOrDefault(item => item.GetEntity(schema).IsValid()) ??
                        DataStorage.Create(document);
                    var entity = new Entity(schema);
                    entity.Set(schema.GetField(FieldName), json);
                    storage.SetEntity(entity);
                    if (transaction.Commit() != TransactionStatus.Committed)
                    {
                        throw new InvalidOperationException("Sheet settings did not commit.");
                    }
                }
                catch
                {
                    // Rolls back only while the transaction is still started, then rethrows the
                    // original exception.
                    if (transaction.GetStatus() == TransactionStatus.Started)
                    {
                        transaction.RollBack();
                    }
                    throw;
                }
            }
        }

        private static string Serialize(SheetPreparationSettings value)
        {
            // Validating before writing keeps invalid settings out of the document.
            Validate(value);
            var serializer = new DataContractJsonSerializer(typeof(SheetPreparationSettings));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                return new UTF8Encoding(false).GetString(stream.ToArray());
            }
        }

        private static SheetPreparationSettings Deserialize(string json)
        {
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(SheetPreparationSettings));
                // The decoding encoding throws on invalid bytes; that failure, a null string, bad
                // JSON and Validate errors are all wrapped as InvalidDataException.
                using (var stream = new MemoryStream(new UTF8Encoding(false, true).GetBytes(json)))
                {
                    var value = (SheetPreparationSettings)serializer.ReadObject(stream);
                    Validate(value);
                    return value;
                }
            }
            catch (Exception exception)
            {
                throw new InvalidDataException("Saved sheet-preparation settings are invalid.", exception);
            }
        }

        internal static void Validate(SheetPreparationSettings value)
        {
            // Mode must be exactly "Raw" or "Enhanced" (case-sensitive); SelectedKeys must be
            // non-null with at most 10000 entries, each non-blank and at most 1024 characters, so
            // 10001 keys are rejected.
            if (value == null || (value.Mode != "Raw" && value.Mode != "Enhanced") ||
                value.SelectedKeys == null || value.SelectedKeys.Count > 10000 ||
                value.SelectedKeys.Any(item => string.IsNullOrWhiteSpace(item) || item.Length > 1024))
            {
                throw new InvalidDataException("Sheet-preparation settings are incomplete.");
            }
        }
    }
}
