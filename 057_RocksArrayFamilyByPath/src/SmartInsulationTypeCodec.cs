/*
 * Saves and loads an insulation type library as line-based text and merges two libraries.
 * Serialize writes a header, an ACTIVE row and one pipe-separated TYPE row per type, with text
 * fields in Base64 and numbers in invariant culture. Deserialize accepts either header, skips rows
 * it cannot parse, and falls back to CreateDefault when no usable type remains. Merge keeps
 * existing entries and adds only unmatched imported ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Rocks.ArrayFamilyByPath
{
    internal static class SmartInsulationTypeCodec
    {
        private const string Header = "ZENTANOR-SMART-INSULATION-TYPES|2";
        private const string LegacyHeader = "ZENTANOR-SMART-INSULATION-TYPES|1";

        /// <summary>
        /// A null library still yields the header and an ACTIVE row with an empty value; "R"
        /// formatting keeps width and density round-trippable.
        /// </summary>
        public static string Serialize(SmartInsulationTypeLibrary library)
        {
            var builder = new StringBuilder();
            builder.AppendLine(Header);
            builder.AppendLine("ACTIVE|" + Encode(library == null ? string.Empty : library.ActiveTypeId));
            if (library != null)
            {
                foreach (var item in library.Types)
                {
                    builder.Append("TYPE|").Append(Encode(item.Id)).Append('|').Append(Encode(item.Name)).Append('|')
                        .Append((int)item.Mode).Append('|')
                        .Append(item.WidthMillimeters.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                        .Append(item.DensityPerMeter.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                        .Append(item.ColorArgb.ToString(CultureInfo.InvariantCulture))
                        .AppendLine();
                }
            }
            return builder.ToString();
        }

        public static SmartInsulationTypeLibrary Deserialize(string text)
        {
            // Empty or whitespace text gives the default library rather than an error.
            if (string.IsNullOrWhiteSpace(text)) return SmartInsulationTypeLibrary.CreateDefault();
            // Stripping carriage returns makes CRLF and LF text split into the same rows.
            var rows = text.Replace("\r", string.Empty).Split('\n');
            // version2 is set when the first row is the "|1" header; either header is accepted,
            // and any other first row throws.
            var version2 = rows.Length > 0 && string.Equals(rows[0], LegacyHeader, StringComparison.Ordinal);
            if (rows.Length == 0 || (!version2 && !string.Equals(rows[0], Header, StringComparison.Ordinal)))
                throw new InvalidOperationException("The insulation type library format is not supported.");
            var types = new List<SmartInsulationTypeDefinition>();
            var activeId = string.Empty;
            for (var rowIndex = 1; rowIndex < rows.Length; rowIndex++)
            {
                if (string.IsNullOrWhiteSpace(rows[rowIndex])) continue;
                var parts = rows[rowIndex].Split('|');
                // Rows with an unknown tag, a wrong field count, a mode outside 0..1, or a
                // non-positive width or density are silently ignored. Decode throws
                // FormatException on text that is not valid Base64.
                if (parts.Length == 2 && parts[0] == "ACTIVE") activeId = Decode(parts[1]);
                else if ((parts.Length == 6 || parts.Length == 7) && parts[0] == "TYPE" &&
                    int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var modeValue) &&
                    double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var width) &&
                    double.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var density) &&
                    modeValue >= 0 && modeValue <= 1 && width > 0 && density > 0)
                {
                    // Six-field rows, and seven-field rows whose color fails to parse, get this
                    // default color.
                    var color = unchecked((int)0xFF000000);
                    if (parts.Length == 7)
                    {
                        if (!int.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out color))
                            color = unchecked((int)0xFF000000);
                    }
                    types.Add(new SmartInsulationTypeDefinition(Decode(parts[1]), Decode(parts[2]),
                        (SmartInsulationMode)modeValue, width, density, color));
                }
            }
            if (types.Count == 0) return SmartInsulationTypeLibrary.CreateDefault();
            var activeExists = false;
            foreach (var item in types) if (item.Id == activeId) activeExists = true;
            // The active Id falls back to the first type when the ACTIVE row is missing or names
            // no parsed type.
            return new SmartInsulationTypeLibrary(types, activeExists ? activeId : types[0].Id);
        }

        /// <summary>
        /// Current entries win. An imported type matching an existing one by name
        /// (case-insensitive), or failing that by Id, is neither added nor allowed to overwrite it.
        /// If the imported active type is matched, the active Id moves to the existing entry; e.g.
        /// current "Foam" with Id A plus imported active "foam" with Id B leaves one entry and
        /// makes A active.
        /// </summary>
        public static SmartInsulationTypeLibrary Merge(SmartInsulationTypeLibrary current, SmartInsulationTypeLibrary imported)
        {
            var merged = new List<SmartInsulationTypeDefinition>();
            if (current != null) merged.AddRange(current.Types);
            var activeId = current == null ? null : current.ActiveTypeId;
            if (imported != null)
            {
                foreach (var incoming in imported.Types)
                {
                    var existing = merged.FindIndex(item => item.Name.Equals(incoming.Name,
                        StringComparison.OrdinalIgnoreCase));
                    if (existing < 0) existing = merged.FindIndex(item => item.Id == incoming.Id);
                    var target = existing >= 0 ? merged[existing] : incoming;
                    if (existing < 0) merged.Add(target);
                    if (incoming.Id == imported.ActiveTypeId) activeId = target.Id;
                }
            }
            if (merged.Count == 0) return SmartInsulationTypeLibrary.CreateDefault();
            // Falls back to the first entry when neither library supplies an active Id present in
            // the merged list.
            if (!merged.Exists(item => item.Id == activeId)) activeId = merged[0].Id;
            return new SmartInsulationTypeLibrary(merged, activeId);
        }

        /// <summary>
        /// Base64 over UTF-8 keeps '|' and line breaks inside names from breaking the row format;
        /// null is written as an empty string.
        /// </summary>
        private static string Encode(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        private static string Decode(string value)
        {
            // Null decodes to an empty string.
            return Encoding.UTF8.GetString(Convert.FromBase64String(value ?? string.Empty));
        }
    }
}
