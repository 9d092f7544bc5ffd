/*
 * Validates, normalizes and serializes a project's lighting-dimension settings as JSON. Normalize
 * copies the input over Default, checks the numeric and text fields, and rewrites each exclusion
 * list sorted by uid with duplicates removed. Canonical and Same compare settings through a
 * sorted-key serialization. Encode wraps strict-normalized settings with a format version,
 * revision and editor fields in a size-limited string, and Decode reads such a string back with
 * the same checks. Every validation failure raises LightingSettingsException with a user-facing
 * message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalnetra.QuasaLin.JalveLioNative.LightingDim
{
    /// <summary>
    /// Carries only a message meant for the user; every check in LightingSettings throws this type.
    /// </summary>
    internal sealed class LightingSettingsException : Exception
    {
        internal LightingSettingsException(string message) : base(message) { }
    }

    internal static class LightingSettings
    {
        /// <summary>
        /// Encode writes this value, and Decode accepts only a JSON integer equal to it.
        /// </summary>
        internal const int FormatVersion = 1;
        /// <summary>
        /// One mebibyte of characters (1024 × 1024 = 1,048,576); applied to Encode's output and
        /// Decode's input.
        /// </summary>
        internal const int MaxPayloadChars = 1024 * 1024;
        /// <summary>
        /// Compared against the raw entry count before duplicates are merged, so 5001 rows all with
        /// the same uid are still rejected.
        /// </summary>
        internal const int MaxExclusions = 5000;
        /// <summary>
        /// Strict Normalize requires every one of these keys to be present; keys not in this list
        /// are kept, not rejected.
        /// </summary>
        private static readonly string[] Keys = new string[]
        {
            "offset_mm", "tolerance_mm", "dimension_type_uid", "dimension_type_name",
            "dimension_type_family", "excluded_wall_types", "excluded_walls"
        };

        /// <summary>
        /// Builds a new object on each call, so callers can change the result without affecting
        /// later defaults.
        /// </summary>
        internal static JObject Default()
        {
            return new JObject(
                new JProperty("offset_mm", 150.0),
                new JProperty("tolerance_mm", 150.0),
                new JProperty("dimension_type_uid", ""),
                new JProperty("dimension_type_name", ""),
                new JProperty("dimension_type_family", ""),
                new JProperty("excluded_wall_types", new JArray()),
                new JProperty("excluded_walls", new JArray()));
        }

        /// <summary>
        /// Accepts only JSON string tokens, so a number or a JSON null fails even where empty text
        /// is allowed. Text containing a NUL character always fails, and empty text fails unless
        /// allowEmpty is set.
        /// </summary>
        private static string Text(JToken value, string name, bool allowEmpty)
        {
            if (value == null || value.Type != JTokenType.String)
                throw new LightingSettingsException(name + " must be text.");
            string text = (string)value;
            if (text.IndexOf('\0') >= 0 || (!allowEmpty && text.Length == 0))
                throw new LightingSettingsException(name + " is not valid.");
            return text;
        }

        /// <summary>
        /// Accepts JSON numbers or numeric strings parsed with the invariant culture, so "1e3"
        /// gives 1000 while "1,5" fails. Any conversion error is reported as "must be finite".
        /// </summary>
        internal static double FiniteMillimeters(JToken value, string name, bool nonnegative)
        {
            if (value == null || (value.Type != JTokenType.Float &&
                value.Type != JTokenType.Integer && value.Type != JTokenType.String))
                throw new LightingSettingsException(name + " must be a number.");
            double number;
            if (value.Type == JTokenType.String)
            {
                if (!double.TryParse((string)value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out number))
                    throw new LightingSettingsException(name + " must be finite.");
            }
            else
            {
                try
                {
                    number = Convert.ToDouble(((JValue)value).Value,
                        CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    throw new LightingSettingsException(name + " must be finite.");
                }
            }
            // Needed because a string such as "NaN" or "Infinity" parses successfully with
            // NumberStyles.Float, and float tokens can carry these values too.
            if (double.IsNaN(number) || double.IsInfinity(number))
                throw new LightingSettingsException(name + " must be finite.");
            // Only the tolerance passes nonnegative, so a negative line offset is accepted.
            if (nonnegative && number < 0.0)
                throw new LightingSettingsException(name + " cannot be negative.");
            return number;
        }

        /// <summary>
        /// Merges rows by uid and returns them in ordinal uid order with only uid and label kept.
        /// For example, [{uid:"b",label:"x"},{uid:"a"},{uid:"b",label:"y"}] becomes
        /// [{uid:"a",label:""},{uid:"b",label:"y"}], because the last row for a uid wins.
        /// </summary>
        internal static JArray CleanExclusions(JToken entries, string name)
        {
            JArray list = entries as JArray;
            if (!(entries is JArray))
                throw new LightingSettingsException(name + " must be a list.");
            if (list.Count > MaxExclusions)
                throw new LightingSettingsException("Too many " + name + " entries.");
            SortedDictionary<string, string> byUid =
                new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (JToken item in list)
            {
                JObject row = item as JObject;
                if (row == null)
                    throw new LightingSettingsException("Invalid entry in " + name + ".");
                string uid = Text(row["uid"], name + " identity", false);
                // A missing label becomes empty text, but an explicit JSON null label is a null
                // token and fails the text check.
                JToken labelValue = row["label"] ?? new JValue("");
                string label = Text(labelValue, name + " label", true);
                byUid[uid] = label;
            }
            JArray normalized = new JArray();
            foreach (KeyValuePair<string, string> row in byUid)
            {
                normalized.Add(new JObject(
                    new JProperty("uid", row.Key),
                    new JProperty("label", row.Value)));
            }
            return normalized;
        }

        /// <summary>
        /// With strict set, every key in Keys must be present. Without it, missing keys take their
        /// default values. Input values are deep-cloned, so the caller's object is never changed.
        /// </summary>
        internal static JObject Normalize(JToken input, bool strict)
        {
            JObject source = input as JObject;
            if (source == null)
                throw new LightingSettingsException("The project settings object is invalid.");
            if (strict)
            {
                foreach (string key in Keys)
                {
                    if (source.Property(key) == null)
                        throw new LightingSettingsException(
                            "Project settings are incomplete. Device defaults were not substituted.");
                }
            }
            JObject result = Default();
            foreach (JProperty property in source.Properties())
                result[property.Name] = property.Value.DeepClone();
            result["offset_mm"] = FiniteMillimeters(result["offset_mm"], "Line offset", false);
            result["tolerance_mm"] = FiniteMillimeters(result["tolerance_mm"],
                "Alignment tolerance", true);
            foreach (string key in new string[] { "dimension_type_uid",
                "dimension_type_name", "dimension_type_family" })
            {
                // The uid may be empty only in non-strict mode. Because Default has an empty uid,
                // Encode rejects the defaults until a dimension type uid is set.
                result[key] = Text(result[key], key, key != "dimension_type_uid" || !strict);
            }
            foreach (string key in new string[] { "excluded_wall_types", "excluded_walls" })
                result[key] = CleanExclusions(result[key], key);
            return result;
        }

        /// <summary>
        /// Returns a copy whose object keys are in ordinal order at every depth. Array order is
        /// kept, so exclusion order depends on CleanExclusions having sorted it.
        /// </summary>
        private static JToken Sorted(JToken input)
        {
            JObject obj = input as JObject;
            if (obj != null)
            {
                JObject sorted = new JObject();
                List<string> names = new List<string>();
                foreach (JProperty property in obj.Properties()) names.Add(property.Name);
                names.Sort(StringComparer.Ordinal);
                foreach (string name in names) sorted[name] = Sorted(obj[name]);
                return sorted;
            }
            JArray array = input as JArray;
            if (array != null)
            {
                JArray copy = new JArray();
                foreach (JToken item in array) copy.Add(Sorted(item));
                return copy;
            }
            return input.DeepClone();
        }

        /// <summary>
        /// Writes compact JSON with non-ASCII characters escaped, so the result is plain ASCII.
        /// Together with Sorted, equal settings always produce identical text.
        /// </summary>
        private static string Serialize(JToken value)
        {
            JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                StringEscapeHandling = StringEscapeHandling.EscapeNonAscii,
                Formatting = Formatting.None,
                FloatFormatHandling = FloatFormatHandling.DefaultValue
            });
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
            using (JsonTextWriter json = new JsonTextWriter(writer))
            {
                serializer.Serialize(json, Sorted(value));
                json.Flush();
                return writer.ToString();
            }
        }

        internal static string Canonical(JToken settings)
        {
            // Uses non-strict mode, so partial settings are compared with their defaults filled
            // in. For example, {} and {"offset_mm":"150"} both canonicalize like Default(),
            // because "150" parses to 150.0.
            return Serialize(Normalize(settings, false));
        }

        internal static bool Same(JToken first, JToken second)
        {
            // Returns false when either side is null; invalid settings throw instead of comparing
            // unequal.
            return first != null && second != null && Canonical(first) == Canonical(second);
        }

        internal static string Encode(JToken settings, string revision, string updatedBy,
            string updatedUtc)
        {
            // A null revision becomes a null token and fails as non-text, while a null editor or
            // timestamp becomes empty text.
            string raw = Serialize(new JObject(
                new JProperty("format_version", FormatVersion),
                new JProperty("settings", Normalize(settings, true)),
                new JProperty("revision", Text(new JValue(revision), "Revision", false)),
                new JProperty("updated_by", Text(new JValue(updatedBy ?? ""), "Editor", true)),
                new JProperty("updated_utc", Text(new JValue(updatedUtc ?? ""), "Timestamp", true))));
            // Checked after serialization because escaping and the exclusion lists determine the
            // final length.
            if (raw.Length > MaxPayloadChars)
                throw new LightingSettingsException(
                    "Project settings are too large. Reduce the exclusions list.");
            return raw;
        }

        internal static JObject Decode(string raw)
        {
            if (string.IsNullOrEmpty(raw) || raw.Length > MaxPayloadChars)
                throw new LightingSettingsException(
                    "Project settings could not be read safely; device settings were not substituted.");
            JObject payload;
            try
            {
                using (StringReader reader = new StringReader(raw))
                using (JsonTextReader json = new JsonTextReader(reader))
                {
                    // Keeps date-like strings such as timestamps as strings, so the text checks
                    // below accept them.
                    json.DateParseHandling = DateParseHandling.None;
                    payload = JObject.Load(json);
                    // Rejects anything after the first object, such as a second JSON value,
                    // instead of ignoring it.
                    if (json.Read()) throw new JsonReaderException("Trailing project settings content.");
                }
            }
            catch (JsonException)
            {
                throw new LightingSettingsException(
                    "Project settings are damaged. No defaults were written over them.");
            }
            JToken version = payload["format_version"];
            if (version == null || version.Type != JTokenType.Integer || (int)version != FormatVersion)
                throw new LightingSettingsException("This project uses an unsupported settings format.");
            // Replaces the settings and metadata in place; any other top-level properties pass
            // through unchanged.
            payload["settings"] = Normalize(payload["settings"], true);
            payload["revision"] = Text(payload["revision"], "Revision", false);
            payload["updated_by"] = Text(payload["updated_by"] ?? new JValue(""),
                "Editor", true);
            payload["updated_utc"] = Text(payload["updated_utc"] ?? new JValue(""),
                "Timestamp", true);
            return payload;
        }

        /// <summary>
        /// Treats null lists as empty. Additions are placed after the current rows, so an
        /// addition's label replaces the existing label for the same uid.
        /// </summary>
        internal static JArray AddExclusions(JArray current, JArray additions)
        {
            JArray merged = new JArray();
            if (current != null)
                foreach (JToken item in current) merged.Add(item.DeepClone());
            if (additions != null)
                foreach (JToken item in additions) merged.Add(item.DeepClone());
            return CleanExclusions(merged, "exclusions");
        }
    }

    /// <summary>
    /// Immutable pair of a stored record and a flag saying whether it differed; set once in the
    /// constructor.
    /// </summary>
    internal sealed class LightingSaveResult
    {
        internal readonly JObject Record;
        internal readonly bool Changed;
        internal LightingSaveResult(JObject record, bool changed)
        {
            Record = record;
            Changed = changed;
        }
    }

    /// <summary>
    /// Revit failure preprocessor that records every failure's description, deletes warnings, and
    /// requests a rollback when any failure is not a warning. Messages accumulates across calls for
    /// the life of the instance.
    /// </summary>
    internal sealed class LightingRollbackFailures : IFailuresPreprocessor
    {
        internal readonly List<string> Messages = new List<string>();

        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            bool blocking = false;
            foreach (FailureMessageAccessor failure in accessor.GetFailureMessages())
            {
                Messages.Add(failure.GetDescriptionText());
                if (failure.GetSeverity() == FailureSeverity.Warning)
                    accessor.DeleteWarning(failure);
                else blocking = true;
            }
            return blocking ? FailureProcessingResult.ProceedWithRollBack :
                FailureProcessingResult.Continue;
        }
    }
}
