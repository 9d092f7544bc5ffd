/*
 * Converts an insulation recipe to a line-based text form and back. Serialize writes a fixed
 * header line, then one row per part: the type id as Base64 of its UTF-8 bytes, location, corner,
 * radius, the path points, and optional entry-corner options, separated by '|'. Deserialize checks
 * the header and parses each row back into a part. It rejects the whole text on the first
 * malformed row, undefined enum value, non-finite or non-positive radius, non-finite coordinate,
 * part with fewer than two points or a blank type id, or a recipe with no parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>Versioned, text-safe serialization for insulation recipes.</summary>
    internal static class SmartInsulationRecipeCodec
    {
        /// <summary>Serializes one immutable recipe snapshot.</summary>
        public static string Serialize(SmartInsulationRecipe recipe)
        {
            // The header must match exactly, because Deserialize tests it with an ordinal
            // StartsWith.
            var builder = new StringBuilder("SI-RECIPE-1\n");
            foreach (InsulationRecipePart part in recipe.Parts)
            {
                // Base64 output contains only letters, digits, '+', '/' and '=', so a type id
                // holding '|', ';', ',' or a newline cannot break the row structure. The "R"
                // format with the invariant culture makes the doubles parse back to the same
                // values.
                builder.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(part.TypeId))).Append('|')
                    .Append((int)part.Options.Location).Append('|').Append((int)part.Options.Corner).Append('|')
                    .Append(part.Options.RadiusMillimeters.ToString("R", CultureInfo.InvariantCulture)).Append('|');
                foreach (InsulationPoint2 point in part.Path)
                {
                    builder.Append(point.X.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                        .Append(point.Y.ToString("R", CultureInfo.InvariantCulture)).Append(';');
                }
                // The path field is always closed, so every row has exactly six fields. The
                // trailing ';' after the last point produces an empty piece that the parser skips.
                builder.Append('|');
                // With no entry options the sixth field stays empty, and Deserialize reads that as
                // no entry override.
                if (part.EntryOptions != null)
                {
                    builder.Append((int)part.EntryOptions.Corner).Append(',')
                        .Append(part.EntryOptions.RadiusMillimeters.ToString("R", CultureInfo.InvariantCulture));
                }
                builder.Append('\n');
            }
            return builder.ToString();
        }

        /// <summary>Deserializes a recipe and rejects a missing or unknown format before redraw.</summary>
        public static SmartInsulationRecipe Deserialize(string text)
        {
            if (text == null || !text.StartsWith("SI-RECIPE-1\n", StringComparison.Ordinal))
            {
                throw new ArgumentException("Unknown insulation recipe format.");
            }
            var recipe = new SmartInsulationRecipe();
            // Skip(1) drops the header. Empty pieces, such as the one after the final newline, are
            // ignored rather than rejected.
            foreach (string row in text.Split('\n').Skip(1).Where(l => l.Length > 0))
            {
                string[] fields = row.Split('|');
                // For example, "id|0|1|50|0,0;5,0;|" splits into six fields, the last one empty. A
                // row with an extra or missing '|' fails here.
                if (fields.Length != 6)
                {
                    throw new ArgumentException("Invalid insulation recipe part.");
                }
                // Malformed Base64 or numbers raise FormatException from the library calls, not
                // ArgumentException, so callers can see either exception type.
                var part = new InsulationRecipePart
                {
                    TypeId = Encoding.UTF8.GetString(Convert.FromBase64String(fields[0])),
                    Options = new InsulationDrawOptions
                    {
                        Location = (InsulationLocation)int.Parse(fields[1], CultureInfo.InvariantCulture),
                        Corner = (InsulationCorner)int.Parse(fields[2], CultureInfo.InvariantCulture),
                        RadiusMillimeters = double.Parse(fields[3], CultureInfo.InvariantCulture)
                    },
                    Path = new List<InsulationPoint2>()
                };
                // Casting an int to an enum accepts any value, so IsDefined is what rejects
                // numbers outside the declared members.
                if (!Enum.IsDefined(typeof(InsulationLocation), part.Options.Location) ||
                    !Enum.IsDefined(typeof(InsulationCorner), part.Options.Corner) ||
                    double.IsNaN(part.Options.RadiusMillimeters) || double.IsInfinity(part.Options.RadiusMillimeters)
                    || part.Options.RadiusMillimeters <= 0)
                {
                    throw new ArgumentException("Invalid recipe drawing options.");
                }
                foreach (string pair in fields[4].Split(';').Where(p => p.Length > 0))
                {
                    string[] xy = pair.Split(',');
                    if (xy.Length != 2)
                    {
                        throw new ArgumentException("Invalid recipe point.");
                    }
                    double x = double.Parse(xy[0], CultureInfo.InvariantCulture);
                    double y = double.Parse(xy[1], CultureInfo.InvariantCulture);
                    if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y))
                    {
                        throw new ArgumentException("Invalid recipe coordinate.");
                    }
                    part.Path.Add(new InsulationPoint2(x, y));
                }
                // This runs after the points are parsed, so a row whose point list is empty or has
                // one point is rejected as an empty part.
                if (part.Path.Count < 2 || string.IsNullOrWhiteSpace(part.TypeId))
                {
                    throw new ArgumentException("Empty recipe part.");
                }
                // Entry options carry only corner and radius. Location keeps its default value.
                if (fields[5].Length > 0)
                {
                    string[] entry = fields[5].Split(',');
                    if (entry.Length != 2)
                    {
                        throw new ArgumentException("Invalid entry corner.");
                    }
                    part.EntryOptions = new InsulationDrawOptions
                    {
                        Corner = (InsulationCorner)int.Parse(entry[0], CultureInfo.InvariantCulture),
                        RadiusMillimeters = double.Parse(entry[1], CultureInfo.InvariantCulture)
                    };
                    if (!Enum.IsDefined(typeof(InsulationCorner), part.EntryOptions.Corner) ||
                        double.IsNaN(part.EntryOptions.RadiusMillimeters) || double.IsInfinity(part.EntryOptions.RadiusMillimeters) ||
                        part.EntryOptions.RadiusMillimeters <= 0)
                    {
                        throw new ArgumentException("Invalid entry corner options.");
                    }
                }
                recipe.Parts.Add(part);
            }
            // A text holding only the header line is rejected here.
            if (recipe.Parts.Count == 0)
            {
                throw new ArgumentException("Empty insulation recipe.");
            }
            return recipe;
        }
    }
}
