/*
 * Keeps shared lighting settings as one JSON envelope string in an extensible-storage entity on
 * the Project Information element. Read optionally confirms the element is current in Central. It
 * then returns either the decoded envelope with "exists" set to true, or a fixed "absent" shape.
 * Save normalises the settings and returns early if nothing changed. It then checks the caller's
 * expected revision, confirms the document can be edited, and writes a new envelope with a fresh
 * revision inside a transaction that re-checks the revision and verifies the write. Failures
 * surface as LightingSettingsException.
 */
using System;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json.Linq;

namespace Zalnetra.QuasaLin.JalveLioNative.LightingDim
{
    internal static class LightingProjectStore
    {
        private static readonly Guid SchemaId = new Guid("842d0ecb-6455-4c36-9e51-18f19453885c");
        private const string SchemaName = "ZENTANORLightingProjectSettingsV1";
        private const string FieldName = "Payload";
        private const string VendorId = "PRCE";
        /// <summary>
        /// Creates the schema only when create is true. Any schema found under this GUID must match
        /// the name, the vendor, a single string field and public access. If it does not, the
        /// method throws instead of writing over it.
        /// </summary>
        private static Schema GetSchema(bool create)
        {
            Schema s = Schema.Lookup(SchemaId);
            if (s == null && create)
            {
                SchemaBuilder b = new SchemaBuilder(SchemaId);
                b.SetSchemaName(SchemaName); b.SetVendorId(VendorId); b.SetReadAccessLevel(AccessLevel.Public); b.SetWriteAccessLevel(AccessLevel.Public); b.SetDocumentation("ZENTANOR Lighting Dimensions project settings. Immutable V1 string envelope."); b.AddSimpleField(FieldName, typeof(string));
                s = b.Finish();
            }
            if (s == null) return null;
            Field f = s.GetField(FieldName); int count = 0; foreach (Field ignored in s.ListFields()) count++;
            if (s.SchemaName != SchemaName || s.VendorId != VendorId || f == null || f.ValueType != typeof(string) || count != 1 || s.ReadAccessLevel != AccessLevel.Public || s.WriteAccessLevel != AccessLevel.Public)
                throw new LightingSettingsException("The Lighting settings schema is incompatible. Nothing was overwritten.");
            return s;
        }
        private static ProjectInfo Anchor(Document document)
        {
            ProjectInfo p = document.ProjectInformation;
            if (p == null)
                throw new LightingSettingsException("This project has no Project Information element for shared settings.");
            return p;
        }
        /// <summary>
        /// Reads IsDetached by reflection and treats an absent or unreadable property as not
        /// detached.
        /// </summary>
        private static bool Detached(Document document)
        {
            PropertyInfo p = typeof(Document).GetProperty("IsDetached");
            if (p == null) return false;
            try { return Convert.ToBoolean(p.GetValue(document, null)); } catch { return false; }
        }
        /// <summary>
        /// Runs only for workshared, attached documents. It throws when Central reports Project
        /// Information as updated or deleted there.
        /// </summary>
        private static void CheckLatest(Document document)
        {
            if (!document.IsWorkshared || Detached(document)) return;
            ModelUpdatesStatus s;
            try { s = WorksharingUtils.GetModelUpdatesStatus(document, Anchor(document).Id); }
            catch (Exception e) { throw new LightingSettingsException("Could not verify project settings against Central. Reload Latest, then reopen the tool. " + e.Message); }
            if (s == ModelUpdatesStatus.UpdatedInCentral || s == ModelUpdatesStatus.DeletedInCentral)
                throw new LightingSettingsException("Project settings may have changed in Central. Reload Latest and reopen the tool.");
        }
        /// <summary>
        /// Setting checkLatest to false skips the Central check, which Save relies on inside its
        /// open transaction. Errors already of the settings type pass through unchanged, and all
        /// others are wrapped.
        /// </summary>
        internal static JObject Read(Document document, bool checkLatest)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (checkLatest) CheckLatest(document);
            Schema s = GetSchema(false); if (s == null) return Absent();
            try { Entity e = Anchor(document).GetEntity(s); if (!e.IsValid()) return Absent(); JObject o = LightingSettings.Decode(e.Get<string>(s.GetField(FieldName))); o["exists"] = true; return o; }
            catch (LightingSettingsException) { throw; }
            catch (Exception e) { throw new LightingSettingsException("Could not read project settings; device defaults were not substituted. " + e.Message); }
        }
        /// <summary>
        /// Uses the same keys as a decoded envelope, with a null revision. Save compares that null
        /// revision against expectedRevision, so a first save must pass null.
        /// </summary>
        private static JObject Absent() { return new JObject(new JProperty("exists", false), new JProperty("settings", null), new JProperty("revision", null), new JProperty("updated_by", ""), new JProperty("updated_utc", "")); }
        /// <summary>
        /// IsModifiable means a transaction is already open, so saving is refused until that
        /// command ends. In a workshared model it also refuses when another user owns Project
        /// Information, naming that user when the tooltip provides one.
        /// </summary>
        private static void CheckEditable(Document document)
        {
            if (document.IsReadOnly || document.IsModifiable) throw new LightingSettingsException("Finish the current edit command and use an editable project to save settings.");
            if (!document.IsWorkshared || Detached(document)) return;
            ProjectInfo p = Anchor(document);
            if (WorksharingUtils.GetCheckoutStatus(document, p.Id) != CheckoutStatus.OwnedByOtherUser) return;
            string owner = "another user";
            try { string linked = WorksharingUtils.GetWorksharingTooltipInfo(document, p.Id).Owner; if (!string.IsNullOrEmpty(linked)) owner = linked; } catch { }
            throw new LightingSettingsException("Project Information is being edited by " + owner + ". Ask them to Sync and Relinquish, then Reload Latest.");
        }
        internal static LightingSaveResult Save(Document document, JToken settings, string expectedRevision)
        {
            JObject normalized = LightingSettings.Normalize(settings, true);
            JObject before = Read(document, true);
            // Identical settings return without a write. The false flag signals that nothing was
            // saved, and in this case the revision is not checked.
            if ((bool)before["exists"] && LightingSettings.Same(before["settings"], normalized)) return new LightingSaveResult(before, false);
            // Optimistic concurrency: the stored revision must still equal the one the caller
            // loaded.
            if ((string)before["revision"] != expectedRevision) throw new LightingSettingsException("Project settings changed after this window opened. Reopen the tool.");
            CheckEditable(document);
            // The new revision is a 32-hex-digit GUID, and the timestamp is UTC in invariant
            // culture.
            string envelope = LightingSettings.Encode(normalized, Guid.NewGuid().ToString("N"), document.Application.Username, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture));
            LightingRollbackFailures failures = new LightingRollbackFailures();
            using (Transaction trans = new Transaction(document, "ZENTANOR | Lighting Project Settings"))
            {
                try
                {
                    if (trans.Start() != TransactionStatus.Started) throw new LightingSettingsException("Revit could not start the project-settings transaction.");
                    // The failures preprocessor collects messages, which are reported if the
                    // commit fails.
                    FailureHandlingOptions options = trans.GetFailureHandlingOptions(); options.SetFailuresPreprocessor(failures); options.SetClearAfterRollback(true); trans.SetFailureHandlingOptions(options);
                    // Re-reads inside the transaction to catch a change made between the first
                    // read and Start.
                    if ((string)Read(document, false)["revision"] != expectedRevision) throw new LightingSettingsException("Project settings changed. Reopen the tool before saving.");
                    Schema schema = GetSchema(true); Field field = schema.GetField(FieldName);
                    Entity entity = new Entity(schema); entity.Set<string>(field, envelope); Anchor(document).SetEntity(entity);
                    // Reads the value back before commit so a mismatched write rolls back instead
                    // of persisting.
                    if (Anchor(document).GetEntity(schema).Get<string>(field) != envelope) throw new LightingSettingsException("Project settings did not pass write/read verification.");
                    if (trans.Commit() != TransactionStatus.Committed) throw new LightingSettingsException("Revit did not commit shared settings. " + string.Join(" | ", failures.Messages));
                }
                catch (Exception e)
                {
                    // Rolls back only while still started, since a failed commit has already ended
                    // the transaction.
                    if (trans.GetStatus() == TransactionStatus.Started) trans.RollBack();
                    if (e is LightingSettingsException) throw;
                    throw new LightingSettingsException("Could not save settings inside the project; no device-only copy was saved. " + e.Message);
                }
            }
            // Returns the decoded envelope that was written, not a fresh read from the document.
            JObject saved = LightingSettings.Decode(envelope); saved["exists"] = true; return new LightingSaveResult(saved, true);
        }
    }
}
