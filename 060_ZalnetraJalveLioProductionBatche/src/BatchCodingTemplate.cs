/*
 * Describes how a production code is assembled from element values, and renders it. A
 * CodingTemplate holds an ordered list of CodeParts. Its Render asks a caller-supplied lookup for
 * each part's CodeInput, formats each value, and splits the results into the data code, a type
 * prefix, the text fed to the short hash and the edge letters, then fingerprints the parts and
 * edges. CodeSpec turns that into a type code, and CodeRecord compares a stored code with a fresh
 * spec. FromDynamo builds a template by matching fixed field labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Zalnetra.JalveLio.ProductionBatches
{
    // Rendering and validation do not depend on the Dynamo parameter names; Dynamo is only one source of a template.
    internal enum CodeValue { Mapped, MaterialModel, Number, Edge }
    internal enum CodeUnit { None, Millimeters, Centimeters, Meters, Inches }

    internal sealed class CodeInput
    {
        internal String Text { get; set; }
        internal String MaterialModel { get; set; }
        internal Double? Number { get; set; }
        internal Boolean IsLength { get; set; }
        /// <summary>
        /// A numeric input is on when it is non-zero. Otherwise only the text "1", "true" or "yes"
        /// (ignoring case) is on, so null or any other text is off.
        /// </summary>
        internal Boolean On
        {
            get
            {
                return Number.HasValue ? Number.Value != 0
                    : Text == "1" || String.Equals(Text, "true", StringComparison.OrdinalIgnoreCase)
                    || String.Equals(Text, "yes", StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    internal sealed class CodePart
    {
        internal BatchField Source;
        internal BatchField ZeroWhenOff;
        internal CodeValue Value;
        internal CodeUnit Unit;
        /// <summary>
        /// Defaults: parts join with "-", and numbers print as "0000.0", so 609.6 becomes "0609.6".
        /// Every part feeds the short hash unless InShortHash is cleared.
        /// </summary>
        internal String Separator = "-";
        internal String Literal = "";
        internal String NumberFormat = "0000.0";
        internal String Map = "";
        internal Boolean InTypePrefix;
        internal Boolean InShortHash = true;

        internal String Render(Func<BatchField, CodeInput> get)
        {
            CodeInput input = get(Source);
            // An Edge part renders its Literal only when its input exists and is on; otherwise it
            // renders empty and never throws.
            if (Value == CodeValue.Edge)
                return input != null && input.On ? Literal : "";

            CodeInput offInput = ZeroWhenOff == null ? null : get(ZeroWhenOff);
            // A Number part tied to a ZeroWhenOff field renders 0 when that field is missing or
            // off, even if its own value is missing. This is how a groove height reads 0 when
            // there is no groove.
            bool zeroOff = Value == CodeValue.Number && ZeroWhenOff != null && (offInput == null || !offInput.On);
            if (input == null && !zeroOff)
                throw new InvalidOperationException("Missing value for " + Source.Label + ".");
            switch (Value)
            {
                case CodeValue.Mapped:
                    // Map holds one "key=code" per line. The first line whose trimmed key equals
                    // the untrimmed input text exactly, with case, wins, and lines without '=' are
                    // skipped. Example: Map "A = 01\nB=02" with text "A" gives Literal + "01".
                    foreach (String assignment in Map.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        Int32 equal = assignment.IndexOf('=');
                        if (equal >= 0 && assignment.Substring(0, equal).Trim() == input.Text)
                            return Literal + assignment.Substring(equal + 1).Trim();
                    }
                    throw new InvalidOperationException("No mapped code for " + Source.Label + " = " + input.Text + ".");
                case CodeValue.MaterialModel:
                    if (String.IsNullOrWhiteSpace(input.MaterialModel))
                        throw new InvalidOperationException("Missing material Model value for " + Source.Label + ".");
                    return Literal + input.MaterialModel;
                case CodeValue.Number:
                    // With NumberFormat "0", the groove count prints as a whole number after "G",
                    // so 2 gives "G2".
                    return Literal + (zeroOff ? 0 : Number(input)).ToString(NumberFormat, CultureInfo.InvariantCulture);
                default:
                    return Literal + input.Text;
            }
        }

        private Double Number(CodeInput input)
        {
            if (!input.Number.HasValue)
                throw new InvalidOperationException("A numeric value is required for " + Source.Label + ".");
            // Unit conversion needs the input to be flagged as a length. The factors treat the
            // number as feet, Revit's internal length unit, so 2.0 becomes 609.6 mm, 60.96 cm,
            // 0.6096 m or 24 inches.
            if (Unit != CodeUnit.None && !input.IsLength)
                throw new InvalidOperationException(Source.Label + " does not contain a length for the selected unit.");
            switch (Unit)
            {
                case CodeUnit.Millimeters: return input.Number.Value * 304.8;
                case CodeUnit.Centimeters: return input.Number.Value * 30.48;
                case CodeUnit.Meters: return input.Number.Value * 0.3048;
                case CodeUnit.Inches: return input.Number.Value * 12;
                default: return input.Number.Value;
            }
        }
    }

    internal sealed class CodingTemplate
    {
        internal Int32 Digits = 5;
        internal BatchField DataCode, TypeCode, Fingerprint;
        internal CodePart[] Parts = new CodePart[0];

        internal IEnumerable<BatchField> Outputs()
        {
            return new[] { DataCode, TypeCode, Fingerprint }.Where(delegate(BatchField field) { return field != null; });
        }
        internal static CodingTemplate FromDynamo(BatchField[] fields)
        {
            // pick looks for "NAME [Instance]" or "NAME [Type]", alone or followed by " · " and
            // more text, ignoring case. No match, or more than one match, returns null.
            Func<String, bool, BatchField> pick = delegate(String name, bool type)
            {
                String label = name + (type ? " [Type]" : " [Instance]");
                BatchField[] matches = fields.Where(delegate(BatchField field)
                {
                    return field.Label.Equals(label, StringComparison.OrdinalIgnoreCase)
                        || field.Label.StartsWith(label + " · ", StringComparison.OrdinalIgnoreCase);
                }).ToArray();
                return matches.Length == 1 ? matches[0] : null;
            };

            // The groove field is picked once so that the count part and the height part's
            // ZeroWhenOff share it. If it is not found, the height part renders without the zero
            // rule.
            BatchField groove = pick("GROOVE01", false);
            // Parts whose field was not found are dropped, so the order below is the order of
            // whatever remains in every code.
            CodingTemplate result = new CodingTemplate
            {
                DataCode = pick("PANEL DATA CODE", false),
                TypeCode = pick("PANEL TYPE", false),
                Parts = new[]
                {
                    // Keep the Model suffix on the type board only; Data uses the Fabrication Part Code.
                    new CodePart { Source = pick("PANEL MATERIAL", false), Value = CodeValue.MaterialModel, Separator = "", InTypePrefix = true, InShortHash = false },
                    new CodePart { Source = pick("Type Mark", true), Separator = "", InTypePrefix = true, InShortHash = false },
                    new CodePart { Source = pick("PANEL CLASS", false) },
                    new CodePart { Source = pick("PANEL HEIGHT", false), Value = CodeValue.Number, Unit = CodeUnit.Millimeters },
                    new CodePart { Source = pick("PANEL WIDTH", false), Value = CodeValue.Number, Unit = CodeUnit.Millimeters },
                    new CodePart { Source = pick("PANEL THICKNESS", false), Value = CodeValue.Number, Unit = CodeUnit.Millimeters },
                    new CodePart { Source = groove, Value = CodeValue.Number, Literal = "G", NumberFormat = "0" },
                    new CodePart { Source = pick("GROOVE01_H", false), Value = CodeValue.Number, Unit = CodeUnit.Millimeters, ZeroWhenOff = groove },
                    new CodePart { Source = pick("R_CORNER", false), Value = CodeValue.Edge, Literal = "R" },
                    new CodePart { Source = pick("L_CORNER", false), Value = CodeValue.Edge, Literal = "L" },
                    new CodePart { Source = pick("TOP_CORNER", false), Value = CodeValue.Edge, Literal = "T" },
                    new CodePart { Source = pick("BOT_CORNER", false), Value = CodeValue.Edge, Literal = "B" }
                }.Where(delegate(CodePart part) { return part.Source != null; }).ToArray()
            };
            return result;
        }

        // Edge parts are collected separately: they are appended to the type code and included in the fingerprint,
        // but not in the data code.
        internal CodeSpec Render(Func<BatchField, CodeInput> get)
        {
            StringBuilder data = new StringBuilder(), prefix = new StringBuilder(), shortHash = new StringBuilder();
            List<String> parts = new List<String>(), edges = new List<String>();
            // Each non-edge part goes into the data code, and into the prefix and hash input
            // according to its flags. Append adds a separator only between values. Example:
            // material "M1" and type mark "X" (separator "") followed by class "C" (separator "-")
            // give prefix "M1X" and data "M1X-C".
            foreach (CodePart part in Parts)
            {
                // A part that cannot render throws, so no partial spec is ever returned.
                String rendered = part.Render(get);
                if (part.Value == CodeValue.Edge)
                {
                    if (rendered.Length > 0)
                        edges.Add(rendered);
                    continue;
                }
                Append(data, part.Separator, rendered);
                if (part.InTypePrefix) Append(prefix, part.Separator, rendered);
                if (part.InShortHash) Append(shortHash, part.Separator, rendered);
                parts.Add(rendered);
            }
            // Edge letters join with no separator, so "R" and "T" give "RT".
            return new CodeSpec(data.ToString(), String.Concat(edges), prefix.ToString(), shortHash.ToString(),
                BatchCodeHash.Fingerprint(parts, edges));
        }

        private static void Append(StringBuilder text, String separator, String value)
        {
            if (text.Length > 0) text.Append(separator);
            text.Append(value);
        }
    }

    internal sealed class CodeSpec
    {
        internal readonly String Data, Edges, Prefix, HashInput, Fingerprint;
        internal CodeSpec(String data, String edges, String prefix, String hashInput, String fingerprint)
        { Data = data; Edges = edges; Prefix = prefix; HashInput = hashInput; Fingerprint = fingerprint; }
        internal String Type(Int32 digits, String variation)
        {
            // Without a variation, the number depends only on the hash input. A variation mixes in
            // the fingerprint and the variation text to derive a different number for the same
            // input. The result reads prefix-digits-edges, dropping each hyphen whose neighbour is
            // empty, for example "M1X-nnnnn-RT".
            String source = String.IsNullOrEmpty(variation) ? HashInput : HashInput + "|alternate|" + Fingerprint + "|" + variation;
            return (Prefix.Length == 0 ? "" : Prefix + "-") + BatchCodeHash.Short(source, digits) + (Edges.Length == 0 ? "" : "-" + Edges);
        }
    }

    internal sealed class CodeRecord
    {
        /// <summary>
        /// Captures a final run of letters that follows a hyphen and a run of digits, where the
        /// digits start the string or follow a hyphen. So "M1X-04217-RT" yields edges "RT", while
        /// "AB12-RT" yields none.
        /// </summary>
        private static readonly Regex Suffix = new Regex(@"(?:^|-)[0-9]+-(\p{L}+)$");
        internal readonly String Data, Type, Edges, Fingerprint;
        /// <summary>
        /// An explicit edges argument overrides the regex. A null fingerprint becomes empty, which
        /// Matches treats as a legacy record.
        /// </summary>
        internal CodeRecord(String data, String type, String fingerprint, String edges = null)
        { Data = data; Type = type; Fingerprint = fingerprint ?? ""; Match match = Suffix.Match(type); Edges = edges ?? (match.Success ? match.Groups[1].Value : ""); }
        // Legacy values have no fingerprint yet; a recorded fingerprint must still match the current template.
        internal bool Matches(CodeSpec spec) { return Data == spec.Data && Edges == spec.Edges && (Fingerprint.Length == 0 || Fingerprint == spec.Fingerprint); }
    }

    internal sealed class CodeProposal
    {
        internal readonly CodeSpec Spec;
        internal readonly List<String> PieceIds = new List<String>();
        internal Boolean Ready, Conflict;
        internal String Type = "", Status = "", Variation = "";
        internal CodeRecord[] References = new CodeRecord[0];
        internal CodeProposal(CodeSpec spec) { Spec = spec; }
    }
}
