/*
 * Holds the setup for a batch list and turns numeric text into display text. BatchField pairs a
 * key with a label, and BatchSort adds a direction to a field. BatchSettings bundles a category,
 * membership and group fields, columns, sort order and per-column number formats.
 * BatchNumericFormat rewrites only the digits inside a value's text and keeps the surrounding
 * text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using RMessageBox = Autodesk.Revit.UI.TaskDialog;

namespace Zalnetra.JalveLio.ProductionBatches
{
    internal sealed class BatchField
    {
        /// <summary>
        /// A field that is never stored in a piece's values; BatchPiece.Get builds its value from
        /// the piece's own UniqueId.
        /// </summary>
        internal static readonly BatchField RevitUniqueId =
            new BatchField("R:UniqueId", "Revit Unique ID");

        internal readonly string Key;
        internal readonly string Label;

        internal BatchField(string key, string label)
        {
            Key = key;
            Label = label;
        }

        public override string ToString()
        {
            return Label;
        }
    }

    internal sealed class BatchSort
    {
        internal readonly BatchField Field;
        internal readonly bool Descending;

        internal BatchSort(BatchField field, bool descending)
        {
            Field = field;
            Descending = descending;
        }

        public override string ToString()
        {
            return Field.Label + (Descending ? "  ↓" : "  ↑");
        }
    }

    internal sealed class BatchSettings
    {
        internal string Category = "-2000151";
        internal BatchField Membership;
        internal BatchField Group;
        internal BatchField[] Columns = new BatchField[0];
        internal BatchSort[] Sort = new BatchSort[0];
        internal Dictionary<string, BatchNumericFormat> ColumnFormats =
            new Dictionary<string, BatchNumericFormat>(StringComparer.Ordinal);

        /// <summary>
        /// SameMembership depends on this check before it reads Membership.Key.
        /// </summary>
        internal bool Configured
        {
            get { return Membership != null && Group != null; }
        }

        internal IEnumerable<BatchField> Fields()
        {
            // Yields the group, then the columns, then the sort fields, drops nulls and keeps the
            // first field for each key; for example, group G, columns [A, G] and a sort on B give
            // G, A, B.
            IEnumerable<BatchField> fields = new[] { Group }.Concat(Columns);
            return fields.Concat(Sort.Select(s => s.Field)).Where(f => f != null)
                .GroupBy(f => f.Key).Select(g => g.First());
        }

        internal bool SameMembership(BatchSettings other)
        {
            // Group, columns and sort are not compared, so changing only those still counts as the
            // same membership.
            return Configured && other.Configured && Category == other.Category &&
                Membership.Key == other.Membership.Key;
        }
    }

    // Local display rule only. The stored parameter value remains untouched.
    internal sealed class BatchNumericFormat
    {
        /// <summary>
        /// Captures a signed number that starts and ends with a digit, with digits, dots, commas or
        /// spaces between. After it comes a tail that has no digits, dots or commas, such as a
        /// unit.
        /// </summary>
        private static readonly Regex Measurement = new Regex(
            @"^\s*([+-]?\d(?:[\d.,\p{Zs}]*\d)?)([^\d.,]*)$");

        internal readonly int? DecimalPlaces;
        internal readonly bool HideTrailingZeros;

        internal BatchNumericFormat(int? decimalPlaces, bool hideTrailingZeros)
        {
            DecimalPlaces = decimalPlaces;
            HideTrailingZeros = hideTrailingZeros;
        }

        internal string Display(BatchValue value)
        {
            if (value == null) { return ""; }
            if (!value.Number.HasValue || (!DecimalPlaces.HasValue && !HideTrailingZeros))
            { return value.Text; }

            Match match = Measurement.Match(value.Text);
            if (!match.Success) { return value.Text; }

            System.Text.RegularExpressions.Group number = match.Groups[1];
            CultureInfo culture = CultureInfo.CurrentCulture;
            string separator = culture.NumberFormat.NumberDecimalSeparator;
            int separatorIndex = number.Value.IndexOf(separator, StringComparison.Ordinal);
            // Whole numbers, and text that uses another culture's decimal separator, pass through
            // unchanged.
            if (separatorIndex < 0) { return value.Text; }
            int fractionStart = separatorIndex + separator.Length;
            // The fraction must be plain digits, so a group separator after the decimal point
            // leaves the text untouched.
            if (number.Value.Substring(fractionStart).Any(
                    character => character < '0' || character > '9'))
            { return value.Text; }
            // For "12.3450 mm" in a culture using '.', the number group is "12.3450",
            // fractionStart is 3 and decimals is 4.
            int decimals = number.Length - fractionStart;

            string display = number.Value;
            // Rounding only removes places: with DecimalPlaces 2, 12.3450 becomes 12.35 with
            // midpoints rounded away from zero. A shorter fraction is never padded.
            if (DecimalPlaces.HasValue && DecimalPlaces.Value < decimals)
            {
                // decimal and Math.Round handle at most 28 fractional digits.
                if (decimals > 28) { return value.Text; }
                decimal numericValue;
                if (!decimal.TryParse(display, NumberStyles.Number, culture, out numericValue))
                { return value.Text; }
                string group = culture.NumberFormat.NumberGroupSeparator;
                // N keeps group separators when the input had them; F writes the digits without
                // them.
                bool grouped = group.Length > 0 && display.IndexOf(group, StringComparison.Ordinal) >= 0;
                numericValue = Math.Round(
                    numericValue, DecimalPlaces.Value, MidpointRounding.AwayFromZero);
                display = numericValue.ToString(
                    (grouped ? "N" : "F") + DecimalPlaces.Value.ToString(
                        CultureInfo.InvariantCulture), culture);
            }
            separatorIndex = display.IndexOf(separator, StringComparison.Ordinal);
            if (HideTrailingZeros && separatorIndex >= 0)
            {
                // "3.000" trims to "3.", and the bare separator is then removed, giving "3".
                display = display.TrimEnd('0');
                if (display.Length == separatorIndex + separator.Length)
                { display = display.Substring(0, separatorIndex); }
            }
            // Leading whitespace before the number and the unit tail come from the original text.
            return value.Text.Substring(0, number.Index) + display +
                match.Groups[2].Value;
        }
    }
}
