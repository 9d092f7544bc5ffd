/*
 * Keeps lighting-dimension settings as one JSON string in a Revit extensible-storage field on the
 * Project Information element, and splits walls into eligible and excluded sets using those
 * settings. Normalize checks settings and fills gaps from Default. Encode wraps them in a
 * versioned envelope, and Decode reverses that on the way back in. Save reads the stored envelope
 * and compares it canonically. It then checks the caller's expected revision, writes inside a
 * transaction with a failure preprocessor, and reads the value back to confirm it. Partition uses
 * the normalized exclusion lists to split a wall sequence into eligible walls and walls excluded
 * with a reason.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalnetra.QuasaLin.JalveLioNative.LightingDim
{
    /// <summary>
    /// Every validation, format, storage and conflict problem in this file surfaces as this type,
    /// so callers can catch one exception type and show its message to the user.
    /// </summary>
    internal sealed class LightingSettingsException : Exception
    {
        internal LightingSettingsException(string message) : base(message) { }
    }

    internal static class LightingSettings
    {
        internal const int FormatVersion = 1;
        internal const int MaxPayloadChars = 1048576;
        internal const int MaxExclusions = 5000;
        private static readonly string[] Keys = { "offset_mm", "tolerance_mm", "dimension_type_uid", "dimension_type_name", "dimension_type_family", "excluded_wall_types", "excluded_walls" };

        /// <summary>
        /// Each call builds a fresh object, so callers can change the result without affecting
        /// later defaults. Normalize writes the caller's properties over this object, so any key
        /// the caller omits keeps these values.
        /// </summary>
        internal static JObject Default()
        {
            return new JObject(new JProperty("offset_mm", 150.0), new JProperty("tolerance_mm", 150.0),
                new JProperty("dimension_type_uid", ""), new JProperty("dimension_type_name", ""), new JProperty("dimension_type_family", ""),
                new JProperty("excluded_wall_types", new JArray()), new JProperty("excluded_walls", new JArray()));
        }

        /// <summary>
        /// The value must be a JSON string token, not a number or null, and must not contain a NUL
        /// character. An empty string passes only when allowEmpty is true.
        /// </summary>
        private static string Text(JToken value, string name, bool allowEmpty)
        {
            if (value == null || value.Type != JTokenType.String) throw new LightingSettingsException(name + " must be text.");
            string text = (string)value;
            if (text.IndexOf('\0') >= 0 || (!allowEmpty && text.Length == 0)) throw new LightingSettingsException(name + " is not valid.");
            return text;
        }

        /// <summary>
        /// Accepts JSON integers, floats, or numeric text parsed with the invariant culture. For
        /// example, the string "1.5e2" gives 150 and "abc" is rejected. NaN and infinities are
        /// rejected whatever their source. Negative values are allowed unless nonnegative is set,
        /// which is why offsets may be negative but tolerances may not.
        /// </summary>
        internal static double FiniteMillimeters(JToken value, string name, bool nonnegative)
        {
            if (value == null || (value.Type != JTokenType.Integer && value.Type != JTokenType.Float && value.Type != JTokenType.String)) throw new LightingSettingsException(name + " must be a number.");
            double result;
            if (value.Type == JTokenType.String) { if (!double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out result)) throw new LightingSettingsException(name + " must be finite."); }
            else { try { result = Convert.ToDouble(((JValue)value).Value, CultureInfo.InvariantCulture); } catch (Exception) { throw new LightingSettingsException(name + " must be finite."); } }
            if (double.IsNaN(result) || double.IsInfinity(result)) throw new LightingSettingsException(name + " must be finite.");
            if (nonnegative && result < 0) throw new LightingSettingsException(name + " cannot be negative.");
            return result;
        }

        /// <summary>
        /// Turns a list of {uid, label} objects into a list sorted ordinally by uid with one entry
        /// per uid, and a missing label becomes empty. For example, [{b,x},{a},{b,y}] becomes
        /// [{a,""},{b,y}], because a later duplicate overwrites the earlier label.
        /// </summary>
        internal static JArray CleanExclusions(JToken entries, string name)
        {
            JArray array = entries as JArray;
            if (array == null) throw new LightingSettingsException(name + " must be a list.");
            // The limit counts raw entries before duplicates are merged, so 5001 entries that
            // collapse to a single uid still fail.
            if (array.Count > MaxExclusions) throw new LightingSettingsException("Too many " + name + " entries.");
            SortedDictionary<string, string> values = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (JToken entry in array)
            {
                JObject item = entry as JObject;
                if (item == null) throw new LightingSettingsException("Invalid entry in " + name + ".");
                string uid = Text(item["uid"], name + " identity", false);
                string label = Text(item["label"] ?? new JValue(""), name + " label", true);
                values[uid] = label;
            }
            JArray result = new JArray();
            foreach (KeyValuePair<string, string> pair in values) result.Add(new JObject(new JProperty("uid", pair.Key), new JProperty("label", pair.Value)));
            return result;
        }

        internal static JObject Normalize(JToken input, bool strict)
        {
            JObject source = input as JObject;
            if (source == null) throw new LightingSettingsException("The project settings object is invalid.");
            // Strict mode rejects stored or saved settings that lack any of the seven keys instead
            // of quietly filling in defaults. Non-strict callers such as Canonical and Partition
            // accept partial input.
            if (strict) foreach (string key in Keys) if (source.Property(key) == null) throw new LightingSettingsException("Project settings are incomplete. Device defaults were not substituted.");
            JObject result = Default();
            // Unknown keys are copied along with known ones, so they survive normalization and
            // take part in canonical comparison.
            foreach (JProperty property in source.Properties()) result[property.Name] = property.Value.DeepClone();
            result["offset_mm"] = FiniteMillimeters(result["offset_mm"], "Line offset", false);
            result["tolerance_mm"] = FiniteMillimeters(result["tolerance_mm"], "Alignment tolerance", true);
            // Only dimension_type_uid in strict mode must be non-empty. The name and family may
            // always be empty.
            foreach (string key in new[] { "dimension_type_uid", "dimension_type_name", "dimension_type_family" }) result[key] = Text(result[key], key, key != "dimension_type_uid" || !strict);
            foreach (string key in new[] { "excluded_wall_types", "excluded_walls" }) result[key] = CleanExclusions(result[key], key);
            return result;
        }

        /// <summary>
        /// Sorts object keys ordinally at every depth but keeps array order, so two objects whose
        /// keys are inserted in different orders serialize to the same text.
        /// </summary>
        private static JToken Sorted(JToken input)
        {
            JObject source = input as JObject;
            if (source != null)
            {
                JObject result = new JObject();
                List<string> names = new List<string>();
                foreach (JProperty property in source.Properties()) names.Add(property.Name);
                names.Sort(StringComparer.Ordinal);
                foreach (string name in names) result[name] = Sorted(source[name]);
                return result;
            }
            JArray array = input as JArray;
            if (array != null) { JArray result = new JArray(); foreach (JToken value in array) result.Add(Sorted(value)); return result; }
            return input.DeepClone();
        }

        private static string Serialize(JToken value)
        {
            // With no indentation and with non-ASCII characters escaped, the output depends only
            // on content, which Same needs for its string comparison and Encode needs for a stable
            // length check.
            JsonSerializerSettings settings = new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii, Formatting = Formatting.None, FloatFormatHandling = FloatFormatHandling.DefaultValue };
            JsonSerializer serializer = JsonSerializer.Create(settings);
            using (StringWriter text = new StringWriter(CultureInfo.InvariantCulture))
            using (JsonTextWriter writer = new JsonTextWriter(text))
            {
                serializer.Serialize(writer, Sorted(value)); writer.Flush(); return text.ToString();
            }
        }

        internal static string Canonical(JToken settings) { return Serialize(Normalize(settings, false)); }
        /// <summary>
        /// Compares after non-strict normalization. A missing key and a key explicitly set to its
        /// default value therefore count as equal, and so do exclusion lists that differ only in
        /// order or duplicates.
        /// </summary>
        internal static bool Same(JToken first, JToken second) { return first != null && second != null && Canonical(first) == Canonical(second); }

        /// <summary>
        /// The settings are strictly normalized first, so an incomplete object cannot be stored.
        /// The revision must be non-empty, while the editor name and timestamp may be null or
        /// empty.
        /// </summary>
        internal static string Encode(JToken settings, string revision, string updatedBy, string updatedUtc)
        {
            JObject envelope = new JObject(new JProperty("format_version", FormatVersion), new JProperty("settings", Normalize(settings, true)),
                new JProperty("revision", Text(new JValue(revision), "Revision", false)), new JProperty("updated_by", Text(new JValue(updatedBy ?? ""), "Editor", true)),
                new JProperty("updated_utc", Text(new JValue(updatedUtc ?? ""), "Timestamp", true)));
            string encoded = Serialize(envelope);
            // The size is checked on the final serialized text, which is the same limit Decode
            // applies when reading it back.
            if (encoded.Length > MaxPayloadChars) throw new LightingSettingsException("Project settings are too large. Reduce the exclusions list.");
            return encoded;
        }

        internal static JObject Decode(string raw)
        {
            // Null, empty or oversized stored text is rejected before parsing, and no defaults are
            // returned in its place.
            if (string.IsNullOrEmpty(raw) || raw.Length > MaxPayloadChars) throw new LightingSettingsException("Project settings could not be read safely; device settings were not substituted.");
            JObject envelope;
            try
            {
                // Date parsing is turned off so that updated_utc stays a string token, because
                // Text would reject a parsed date. The extra Read after Load makes any content
                // after the root object an error.
                using (StringReader text = new StringReader(raw)) using (JsonTextReader reader = new JsonTextReader(text) { DateParseHandling = DateParseHandling.None })
                { envelope = JObject.Load(reader); if (reader.Read()) throw new JsonReaderException("Trailing project settings content."); }
            }
            catch (JsonException) { throw new LightingSettingsException("Project settings are damaged. No defaults were written over them."); }
            JToken version = envelope["format_version"];
            // Only an integer exactly equal to FormatVersion is accepted. A float such as 1.0 or
            // the text "1" fails the token-type check.
            if (version == null || version.Type != JTokenType.Integer || (int)version != FormatVersion) throw new LightingSettingsException("This project uses an unsupported settings format.");
            envelope["settings"] = Normalize(envelope["settings"], true);
            envelope["revision"] = Text(envelope["revision"], "Revision", false);
            envelope["updated_by"] = Text(envelope["updated_by"] ?? new JValue(""), "Editor", true);
            envelope["updated_utc"] = Text(envelope["updated_utc"] ?? new JValue(""), "Timestamp", true);
            return envelope;
        }

        /// <summary>
        /// Current entries go first and additions after them, so when both contain a uid the label
        /// from additions wins. The merged total still has to fit within MaxExclusions.
        /// </summary>
        internal static JArray AddExclusions(JArray current, JArray additions)
        {
            JArray merged = new JArray();
            if (current != null) foreach (JToken value in current) merged.Add(value.DeepClone());
            if (additions != null) foreach (JToken value in additions) merged.Add(value.DeepClone());
            return CleanExclusions(merged, "exclusions");
        }
    }

    /// <summary>
    /// Changed is false when the stored settings already matched, in which case Record is the
    /// envelope that was already stored. Either way Record carries an "exists" flag.
    /// </summary>
    internal sealed class LightingSaveResult
    {
        internal readonly JObject Record;
        internal readonly bool Changed;
        internal LightingSaveResult(JObject record, bool changed) { Record = record; Changed = changed; }
    }

    internal sealed class LightingRollbackFailures : IFailuresPreprocessor
    {
        internal readonly List<string> Messages = new List<string>();
        /// <summary>
        /// Warnings are deleted so they cannot block the commit. Any failure of another severity
        /// makes Revit roll the transaction back. Every description is kept so Save can add them to
        /// its error message.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            bool blocker = false;
            foreach (FailureMessageAccessor failure in accessor.GetFailureMessages())
            {
                Messages.Add(failure.GetDescriptionText());
                if (failure.GetSeverity() == FailureSeverity.Warning) accessor.DeleteWarning(failure); else blocker = true;
            }
            return blocker ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
        }
    }

    internal static class LightingProjectStore
    {
        private const string SchemaName = "ZENTANORLightingProjectSettingsV1", FieldName = "Payload", VendorId = "PRCE";
        private static readonly Guid SchemaId = new Guid("842d0ecb-6455-4c36-9e51-18f19453885c");
        /// <summary>
        /// With create false, a missing schema returns null, so plain reads never register it. If a
        /// schema with this id already exists, it must have exactly one string field under the
        /// expected name, the expected names and public access, or nothing is written.
        /// </summary>
        private static Schema GetSchema(bool create)
        {
            Schema schema = Schema.Lookup(SchemaId);
            if (schema == null && create)
            {
                SchemaBuilder builder = new SchemaBuilder(SchemaId); builder.SetSchemaName(SchemaName); builder.SetVendorId(VendorId);
                builder.SetReadAccessLevel(AccessLevel.Public); builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.SetDocumentation("ZENTANOR Lighting Dimensions project settings. Immutable V1 string envelope."); builder.AddSimpleField(FieldName, typeof(string));
                schema = builder.Finish();
            }
            if (schema == null) return null;
            Field field = schema.GetField(FieldName); int fieldCount = 0; foreach (Field ignored in schema.ListFields()) fieldCount++;
            if (schema.SchemaName != SchemaName || schema.VendorId != VendorId || field == null || field.ValueType != typeof(string) || fieldCount != 1 || schema.ReadAccessLevel != AccessLevel.Public || schema.WriteAccessLevel != AccessLevel.Public) throw new LightingSettingsException("The Lighting settings schema is incompatible. Nothing was overwritten.");
            return schema;
        }
        private static ProjectInfo Anchor(Document document)
        {
            ProjectInfo info = document.ProjectInformation;
            if (info == null) throw new LightingSettingsException("This project has no Project Information element for shared settings.");
            return info;
        }
        /// <summary>
        /// The IsDetached property is looked up by reflection. If the property is missing or
        /// reading it fails, the document counts as attached.
        /// </summary>
        private static bool Detached(Document document)
        {
            PropertyInfo property = typeof(Document).GetProperty("IsDetached");
            if (property == null) return false;
            try { return Convert.ToBoolean(property.GetValue(document, null)); } catch { return false; }
        }
        /// <summary>
        /// Only workshared, attached documents are checked. If Central reports the Project
        /// Information element as updated or deleted, the local copy may be stale, so the read or
        /// save stops.
        /// </summary>
        private static void CheckLatest(Document document)
        {
            if (!document.IsWorkshared || Detached(document)) return;
            ModelUpdatesStatus status;
            try { status = WorksharingUtils.GetModelUpdatesStatus(document, Anchor(document).Id); }
            catch (Exception exception) { throw new LightingSettingsException("Could not verify project settings against Central. Reload Latest, then reopen the tool. " + exception.Message); }
            if (status == ModelUpdatesStatus.UpdatedInCentral || status == ModelUpdatesStatus.DeletedInCentral) throw new LightingSettingsException("Project settings may have changed in Central. Reload Latest and reopen the tool.");
        }
        /// <summary>
        /// When no schema or entity exists, this returns the Absent shape instead of throwing. Any
        /// other failure becomes a LightingSettingsException, and messages that are already of that
        /// type pass through unchanged.
        /// </summary>
        internal static JObject Read(Document document, bool checkLatest)
        {
            if (document == null) throw new ArgumentNullException("document"); if (checkLatest) CheckLatest(document);
            Schema schema = GetSchema(false); if (schema == null) return Absent();
            try
            {
                Entity entity = Anchor(document).GetEntity(schema);
                if (!entity.IsValid()) return Absent();
                string raw = entity.Get<string>(schema.GetField(FieldName));
                JObject envelope = LightingSettings.Decode(raw); envelope["exists"] = true; return envelope;
            }
            catch (LightingSettingsException) { throw; }
            catch (Exception exception) { throw new LightingSettingsException("Could not read project settings; device defaults were not substituted. " + exception.Message); }
        }
        /// <summary>
        /// Revision is null here, so Save's revision check expects a null expectedRevision for a
        /// project that has never been saved.
        /// </summary>
        private static JObject Absent() { return new JObject(new JProperty("exists", false), new JProperty("settings", null), new JProperty("revision", null), new JProperty("updated_by", ""), new JProperty("updated_utc", "")); }
        private static void CheckEditable(Document document)
        {
            // IsModifiable is true while another transaction is open, so saving is refused during
            // an active edit as well as on read-only documents.
            if (document.IsReadOnly || document.IsModifiable) throw new LightingSettingsException("Finish the current edit command and use an editable project to save settings.");
            if (!document.IsWorkshared || Detached(document)) return;
            ProjectInfo info = Anchor(document);
            if (WorksharingUtils.GetCheckoutStatus(document, info.Id) != CheckoutStatus.OwnedByOtherUser) return;
            // Looking up the owner name is best effort. If it fails or comes back empty, the
            // message names "another user".
            string owner = "another user"; try { string value = WorksharingUtils.GetWorksharingTooltipInfo(document, info.Id).Owner; if (!string.IsNullOrEmpty(value)) owner = value; } catch { }
            throw new LightingSettingsException("Project Information is being edited by " + owner + ". Ask them to Sync and Relinquish, then Reload Latest.");
        }
        internal static LightingSaveResult Save(Document document, JToken settings, string expectedRevision)
        {
            JObject normalized = LightingSettings.Normalize(settings, true);
            JObject current = Read(document, true);
            // Unchanged settings return early before the revision check, so saving identical
            // values never conflicts and never writes.
            if ((bool)current["exists"] && LightingSettings.Same(current["settings"], normalized)) return new LightingSaveResult(current, false);
            // This is an optimistic concurrency check: the caller passes the revision it loaded,
            // and any save made since then gives a different stored revision.
            if ((string)current["revision"] != expectedRevision) throw new LightingSettingsException("Project settings changed after this window opened. Reopen the tool.");
            CheckEditable(document);
            // Each save gets a new 32-character hex revision and a UTC timestamp in a fixed,
            // culture-independent format.
            string encoded = LightingSettings.Encode(normalized, Guid.NewGuid().ToString("N"), document.Application.Username, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            LightingRollbackFailures failures = new LightingRollbackFailures();
            using (Transaction transaction = new Transaction(document, "ZENTANOR | Lighting Project Settings"))
            {
                try
                {
                    if (transaction.Start() != TransactionStatus.Started) throw new LightingSettingsException("Revit could not start the project-settings transaction.");
                    // The preprocessor is attached before any change is made, so warnings raised
                    // by this transaction are removed and errors roll it back.
                    FailureHandlingOptions options = transaction.GetFailureHandlingOptions(); options.SetFailuresPreprocessor(failures); options.SetClearAfterRollback(true); transaction.SetFailureHandlingOptions(options);
                    // The revision is checked a second time inside the transaction to narrow the
                    // gap between the first check and the write.
                    JObject latest = Read(document, false); if ((string)latest["revision"] != expectedRevision) throw new LightingSettingsException("Project settings changed. Reopen the tool before saving.");
                    Schema schema = GetSchema(true); Field field = schema.GetField(FieldName); Entity entity = new Entity(schema); entity.Set(field, encoded); Anchor(document).SetEntity(entity);
                    // Reading the field back right after setting it confirms the exact string was
                    // stored before committing.
                    string persisted = Anchor(document).GetEntity(schema).Get<string>(field);
                    if (persisted != encoded) throw new LightingSettingsException("Project settings did not pass write/read verification.");
                    // Because of the preprocessor, a blocking failure shows up here as a status
                    // other than Committed, and the collected failure texts are added to the
                    // message.
                    if (transaction.Commit() != TransactionStatus.Committed) throw new LightingSettingsException("Revit did not commit shared settings. " + string.Join(" | ", failures.Messages));
                }
                catch (Exception exception)
                {
                    // The transaction is rolled back only while it is still open. After a commit
                    // attempt its status is no longer Started.
                    if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
                    if (exception is LightingSettingsException) throw;
                    throw new LightingSettingsException("Could not save settings inside the project; no device-only copy was saved. " + exception.Message);
                }
            }
            // The result is built by decoding the written text, so it has the same shape as a
            // later Read, including the exists flag.
            JObject result = LightingSettings.Decode(encoded); result["exists"] = true; return new LightingSaveResult(result, true);
        }
    }

    internal sealed class LightingExcludedWall
    {
        internal readonly string UniqueId; internal readonly string Reason;
        internal LightingExcludedWall(string uniqueId, string reason) { UniqueId = uniqueId; Reason = reason; }
    }

    internal sealed class LightingWallPartition
    {
        /// <summary>
        /// Each input wall ends up in exactly one of these two lists, in input order.
        /// </summary>
        internal readonly List<Wall> Eligible = new List<Wall>(); internal readonly List<LightingExcludedWall> Excluded = new List<LightingExcludedWall>();
    }

    internal static class LightingWallExclusions
    {
        /// <summary>
        /// Settings are normalized non-strictly, so partial settings still work. Missing exclusion
        /// lists become empty, and then every wall is eligible.
        /// </summary>
        internal static LightingWallPartition Partition(Document document, IEnumerable<Wall> walls, JToken settings)
        {
            if (document == null || walls == null) throw new ArgumentNullException(document == null ? "document" : "walls");
            JObject normalized = LightingSettings.Normalize(settings, false);
            HashSet<string> types = new HashSet<string>(StringComparer.Ordinal), individual = new HashSet<string>(StringComparer.Ordinal);
            foreach (JToken entry in (JArray)normalized["excluded_wall_types"]) types.Add((string)entry["uid"]);
            foreach (JToken entry in (JArray)normalized["excluded_walls"]) individual.Add((string)entry["uid"]);
            LightingWallPartition result = new LightingWallPartition();
            foreach (Wall wall in walls)
            {
                // When both exclusion sets are empty, walls are accepted without reading their
                // identity or type.
                if (types.Count == 0 && individual.Count == 0) { result.Eligible.Add(wall); continue; }
                string uid = ""; string reason = null;
                try
                {
                    uid = wall.UniqueId; if (string.IsNullOrEmpty(uid)) throw new LightingSettingsException("Wall identity is missing.");
                    // A match on the individual wall is checked before the type. For example, a
                    // wall listed by itself whose type is also excluded gets the reason
                    // "individual-wall".
                    if (individual.Contains(uid)) reason = "individual-wall";
                    else if (types.Count > 0)
                    {
                        Element wallType = document.GetElement(wall.GetTypeId());
                        // A wall whose type cannot be found is excluded only when type exclusions
                        // exist, because eligibility could not be confirmed.
                        if (wallType == null) reason = "unresolved-wall-type";
                        else if (types.Contains(wallType.UniqueId)) reason = "wall-type";
                    }
                }
                catch (Exception) { reason = "unresolved-wall-identity"; }
                if (reason == null) result.Eligible.Add(wall);
                else result.Excluded.Add(new LightingExcludedWall(uid, reason));
            }
            return result;
        }
    }

    /// <summary>
    /// A mutable holder with no logic in this file. References is created once per instance and is
    /// filled in place.
    /// </summary>
    internal sealed class LightingCentreReference
    {
        internal string Type; internal double Alignment; internal string Reason; internal readonly List<Reference> References = new List<Reference>();
    }

    /// <summary>
    /// Plain mutable fields with no validation here. Unset numbers default to zero and unset
    /// references to null.
    /// </summary>
    internal sealed class LightingFaceRecord
    {
        internal Reference Reference; internal string StableKey; internal long ElementId; internal XYZ Normal, Origin;
        internal double RightMin, RightMax, UpMin, UpMax; internal int Priority;
    }

    /// <summary>
    /// Pairs a face record with two values computed for it, with no logic here.
    /// </summary>
    internal sealed class LightingFaceCandidate
    {
        internal LightingFaceRecord Face; internal double SignedDistance, Alignment;
    }
}
