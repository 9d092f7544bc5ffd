/*
 * Turns the parameters of a Revit sheet into a name-to-text table, tests that text against a named
 * filter condition, and gathers the distinct values across many such tables for a choice list.
 * ReadValues uses ReadValue to convert each parameter to display text. The tables it returns are
 * the rows that GetDistinctValues reads, and their values are what Matches compares. Every lookup
 * and comparison ignores case under the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Reads and matches the user parameters attached to ViewSheet instances.
    /// </summary>
    internal static class SmartExporterSheetParameterService
    {
        /// <summary>
        /// Builds one row per sheet, keyed by trimmed parameter name. If a parameter throws while
        /// it is being read, it is skipped and the rest are still read.
        /// </summary>
        internal static IDictionary<string, string> ReadValues(ViewSheet sheet)
        {
            // Keys ignore case, so "Sheet number" and "Sheet Number" share one entry.
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            // A null sheet yields an empty table, without even the two fixed sheet keys.
            if (sheet == null)
            {
                return values;
            }

            foreach (Parameter parameter in sheet.Parameters)
            {
                try
                {
                    string name = parameter == null || parameter.Definition == null ? string.Empty : parameter.Definition.Name;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }
                    name = name.Trim();
                    string value = ReadValue(parameter);
                    string existing;
                    // When names collide after trimming and case folding, the first non-empty
                    // value wins. For example, "Zone" = "" followed by "zone " = "B" gives "B",
                    // but "Zone" = "A" followed by "zone" = "B" keeps "A".
                    if (!values.TryGetValue(name, out existing) || string.IsNullOrEmpty(existing))
                    {
                        values[name] = value;
                    }
                }
                catch
                {
                    // A single inaccessible parameter should not prevent evaluating the rest.
                }
            }

            // These two keys are written after the loop, so they replace any parameter of the same
            // name.
            values["Sheet Number"] = sheet.SheetNumber ?? string.Empty;
            values["Sheet Name"] = ((Element)sheet).Name ?? string.Empty;

            return values;
        }

        /// <summary>
        /// Condition names match exactly apart from case, while values are compared under
        /// current-culture case-insensitive rules, and null values count as "". An unknown or null
        /// condition falls through to Contains, where an empty expected value matches every actual
        /// value because IndexOf("") is 0.
        /// </summary>
        internal static bool Matches(string actual, string condition, string expected)
        {
            actual = actual ?? string.Empty;
            expected = expected ?? string.Empty;

            // Whitespace-only text counts as empty here, unlike the Equals branch, where "  " does
            // not equal "".
            if (string.Equals(condition, "Is empty", StringComparison.OrdinalIgnoreCase))
            {
                return string.IsNullOrWhiteSpace(actual);
            }
            if (string.Equals(condition, "Is not empty", StringComparison.OrdinalIgnoreCase))
            {
                return !string.IsNullOrWhiteSpace(actual);
            }
            if (string.Equals(condition, "Equals", StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(actual, expected, StringComparison.CurrentCultureIgnoreCase);
            }
            if (string.Equals(condition, "Does not equal", StringComparison.OrdinalIgnoreCase))
            {
                return !string.Equals(actual, expected, StringComparison.CurrentCultureIgnoreCase);
            }
            if (string.Equals(condition, "Starts with", StringComparison.OrdinalIgnoreCase))
            {
                return actual.StartsWith(expected, StringComparison.CurrentCultureIgnoreCase);
            }
            if (string.Equals(condition, "Ends with", StringComparison.OrdinalIgnoreCase))
            {
                return actual.EndsWith(expected, StringComparison.CurrentCultureIgnoreCase);
            }
            if (string.Equals(condition, "Does not contain", StringComparison.OrdinalIgnoreCase))
            {
                return actual.IndexOf(expected, StringComparison.CurrentCultureIgnoreCase) < 0;
            }

            // Contains is the default condition.
            return actual.IndexOf(expected, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Gives the sorted, case-insensitively distinct values of one parameter across all rows. A
        /// null parameterName pools every value of every row instead.
        /// </summary>
        internal static List<string> GetDistinctValues(IEnumerable<IDictionary<string, string>> sheets, string parameterName)
        {
            HashSet<string> values = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            foreach (IDictionary<string, string> row in sheets)
            {
                // In this mode a null row is skipped, while in the named mode below it adds "".
                if (parameterName == null)
                {
                    if (row != null)
                    {
                        foreach (string value in row.Values)
                        {
                            values.Add(value ?? string.Empty);
                        }
                    }
                    continue;
                }

                string text;
                // A row without the parameter adds "", so sheets lacking it still show up as an
                // empty choice.
                values.Add(row != null && row.TryGetValue(parameterName, out text) ? (text ?? string.Empty) : string.Empty);
            }

            List<string> result = new List<string>(values);
            result.Sort(StringComparer.CurrentCultureIgnoreCase);
            return result;
        }

        /// <summary>
        /// Converts one parameter to text, preferring Revit's formatted display string over the raw
        /// stored number.
        /// </summary>
        private static string ReadValue(Parameter parameter)
        {
            // String parameters return their raw text, even when it is empty, and never reach the
            // formatted path.
            if (parameter.StorageType == StorageType.String)
            {
                return parameter.AsString() ?? string.Empty;
            }

            // AsValueString includes unit formatting. The raw fallbacks below are used only when
            // it is blank.
            string display = parameter.AsValueString();
            if (!string.IsNullOrWhiteSpace(display))
            {
                return display;
            }
            if (parameter.StorageType == StorageType.Integer)
            {
                return parameter.AsInteger().ToString(CultureInfo.CurrentCulture);
            }
            if (parameter.StorageType == StorageType.Double)
            {
                return parameter.AsDouble().ToString("G", CultureInfo.CurrentCulture);
            }
            if (parameter.StorageType == StorageType.ElementId)
            {
                ElementId id = parameter.AsElementId();
                // An element id comes out as its numeric text, not as the name of the element it
                // refers to.
                return id == null ? string.Empty : id.ToString();
            }
            return string.Empty;
        }
    }
}
