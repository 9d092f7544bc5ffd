/*
 * Converts a recipe to a line-based text form and parses it back. Serialize writes a header line,
 * then one line per part with six pipe-separated fields: the base64 UTF-8 type id, location,
 * corner, radius, a list of semicolon-terminated x,y points, and an optional "corner,radius" entry
 * override. Numbers are written in round-trip "R" format with the invariant culture, so
 * Deserialize can parse them back to the same doubles. Deserialize checks the header, then parses
 * and validates each field and throws ArgumentException on the first malformed value.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Rocks.ArrayFamilyByPath;

internal static class SmartInsulationRecipeCodec
{
    public static string Serialize(SmartInsulationRecipe recipe)
    {
        var builder = new StringBuilder("SI-RECIPE-1\n");
        foreach (var part in recipe.Parts)
        {
            // The type id is base64-encoded, so any '|', ',' or newline in it cannot split the
            // fields.
            builder.Append(System.Convert.ToBase64String(Encoding.UTF8.GetBytes(part.TypeId))).Append('|')
                .Append((int)part.Options.Location).Append('|')
                .Append((int)part.Options.Corner).Append('|')
                .Append(part.Options.RadiusMillimeters.ToString("R", CultureInfo.InvariantCulture)).Append('|');
            // Each point is followed by ';', so two points become "1,2;3,4;". The empty piece
            // after the last ';' is filtered out when the line is parsed.
            foreach (var point in part.Path) builder.Append(point.X.ToString("R", CultureInfo.InvariantCulture)).Append(',').Append(point.Y.ToString("R", CultureInfo.InvariantCulture)).Append(';');
            // This separator is written even when there are no entry options, so every line has
            // exactly six fields and the last one may be empty.
            builder.Append('|');
            if (part.EntryOptions != null) builder.Append((int)part.EntryOptions.Corner).Append(',').Append(part.EntryOptions.RadiusMillimeters.ToString("R", CultureInfo.InvariantCulture));
            builder.Append('\n');
        }
        return builder.ToString();
    }

    public static SmartInsulationRecipe Deserialize(string text)
    {
        // The header is compared ordinally and must include its newline. A null or foreign text is
        // rejected before any parsing.
        if (text == null || !text.StartsWith("SI-RECIPE-1\n", System.StringComparison.Ordinal)) throw new System.ArgumentException("Unknown insulation recipe format.");
        var recipe = new SmartInsulationRecipe();
        // Skip(1) drops the header. Empty lines are ignored, which absorbs the trailing newline
        // that Serialize writes after the last part.
        foreach (var line in text.Split('\n').Skip(1).Where(l => l.Length > 0))
        {
            var fields = line.Split('|');
            if (fields.Length != 6) throw new System.ArgumentException("Invalid insulation recipe part.");
            var part = new InsulationRecipePart
            {
                TypeId = Encoding.UTF8.GetString(System.Convert.FromBase64String(fields[0])),
                Options = new InsulationDrawOptions
                {
                    Location = (InsulationLocation)int.Parse(fields[1], CultureInfo.InvariantCulture),
                    Corner = (InsulationCorner)int.Parse(fields[2], CultureInfo.InvariantCulture),
                    RadiusMillimeters = double.Parse(fields[3], CultureInfo.InvariantCulture)
                },
                Path = new List<InsulationPoint2>()
            };
            // Enum.IsDefined rejects integers that parse but map to no named value. The radius
            // must be finite and strictly positive.
            if (!System.Enum.IsDefined(typeof(InsulationLocation), part.Options.Location)
                || !System.Enum.IsDefined(typeof(InsulationCorner), part.Options.Corner)
                || double.IsNaN(part.Options.RadiusMillimeters)
                || double.IsInfinity(part.Options.RadiusMillimeters)
                || part.Options.RadiusMillimeters <= 0) throw new System.ArgumentException("Invalid recipe drawing options.");
            foreach (var raw in fields[4].Split(';').Where(p => p.Length > 0))
            {
                var xy = raw.Split(',');
                if (xy.Length != 2) throw new System.ArgumentException("Invalid recipe point.");
                var x = double.Parse(xy[0], CultureInfo.InvariantCulture);
                var y = double.Parse(xy[1], CultureInfo.InvariantCulture);
                if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y)) throw new System.ArgumentException("Invalid recipe coordinate.");
                part.Path.Add(new InsulationPoint2(x, y));
            }
            // A part needs at least two points and a non-blank type id, so the profile can form at
            // least one segment from it.
            if (part.Path.Count < 2 || string.IsNullOrWhiteSpace(part.TypeId)) throw new System.ArgumentException("Empty recipe part.");
            // An empty sixth field means the part has no entry override, and EntryOptions stays
            // unset.
            if (fields[5].Length > 0)
            {
                var corner = fields[5].Split(',');
                if (corner.Length != 2) throw new System.ArgumentException("Invalid entry corner.");
                part.EntryOptions = new InsulationDrawOptions
                {
                    Corner = (InsulationCorner)int.Parse(corner[0], CultureInfo.InvariantCulture),
                    RadiusMillimeters = double.Parse(corner[1], CultureInfo.InvariantCulture)
                };
                if (!System.Enum.IsDefined(typeof(InsulationCorner), part.EntryOptions.Corner)
                    || double.IsNaN(part.EntryOptions.RadiusMillimeters)
                    || double.IsInfinity(part.EntryOptions.RadiusMillimeters)
                    || part.EntryOptions.RadiusMillimeters <= 0) throw new System.ArgumentException("Invalid entry corner options.");
            }
            recipe.Parts.Add(part);
        }
        // A header with no part lines is rejected.
        if (recipe.Parts.Count == 0) throw new System.ArgumentException("Empty insulation recipe.");
        return recipe;
    }
}
