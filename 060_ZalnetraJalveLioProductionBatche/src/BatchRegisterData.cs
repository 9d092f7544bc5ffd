/*
 * Converts the batch register and the saved preferences to binary with BinaryWriter and reads them
 * back with BinaryReader. Write and Read handle the register, stored as Base64 text with one
 * accepted version. WritePreferences writes at version 3, and ReadPreferences accepts versions 1
 * to 3, where older data lacks the later blocks. Each reader mirrors its writer field by field, so
 * both sides must change together and in the same order. Readers check counts against the
 * remaining bytes, reject trailing data and throw InvalidDataException on inconsistent input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using RMessageBox = Autodesk.Revit.UI.TaskDialog;

namespace Zalnetra.JalveLio.ProductionBatches
{
    internal static class BatchRegisterData
    {
        /// <summary>
        /// Register format version; Read rejects any other value.
        /// </summary>
        private const int Version = 1;
        /// <summary>
        /// Readers accept versions 1 to 3; column formats are read from version 2 on, and coding
        /// templates only at version 3.
        /// </summary>
        private const int PreferencesVersion = 3;

        internal static void WritePreferences(BinaryWriter writer, BatchPreferences preferences)
        {
            writer.Write(PreferencesVersion);
            // A presence flag comes before the optional settings block.
            writer.Write(preferences.Settings != null);
            if (preferences.Settings != null) { WriteSettings(writer, preferences.Settings); }
            writer.Write(preferences.Catalogs.Count);
            // Entries are written in ordinal key order, so equal content yields the same bytes
            // whatever the insertion order.
            foreach (KeyValuePair<string, BatchField[]> pair in preferences.Catalogs
                .OrderBy(pair2 => pair2.Key, StringComparer.Ordinal))
            {
                writer.Write(pair.Key);
                writer.Write(pair.Value.Length);
                foreach (BatchField field in pair.Value) { WriteField(writer, field); }
            }
            // Formats belong to the settings, so this block exists only when settings were
            // written; the reader checks the same flag.
            if (preferences.Settings != null)
            {
                Dictionary<string, BatchNumericFormat> formats =
                    preferences.Settings.ColumnFormats;
                writer.Write(formats.Count);
                foreach (KeyValuePair<string, BatchNumericFormat> pair in formats
                    .OrderBy(pair => pair.Key, StringComparer.Ordinal))
                {
                    writer.Write(pair.Key);
                    // -1 means no decimal-place rule; ReadPreferences turns it back into null and
                    // rejects anything lower.
                    writer.Write(pair.Value.DecimalPlaces.HasValue
                        ? pair.Value.DecimalPlaces.Value : -1);
                    writer.Write(pair.Value.HideTrailingZeros);
                }
            }
            writer.Write(preferences.Coding.Count);
            foreach (KeyValuePair<string, CodingTemplate> pair in preferences.Coding
                .OrderBy(item => item.Key, StringComparer.Ordinal))
            {
                writer.Write(pair.Key);
                CodingTemplate template = pair.Value;
                WriteField(writer, template.DataCode);
                WriteField(writer, template.TypeCode);
                WriteField(writer, template.Fingerprint);
                writer.Write(template.Digits);
                writer.Write(template.Parts.Length);
                // Each part's fields are written in the order the reader's initializer reads them;
                // Value and Unit are stored as int values.
                foreach (CodePart part in template.Parts)
                {
                    WriteField(writer, part.Source);
                    WriteField(writer, part.ZeroWhenOff);
                    writer.Write((int)part.Value);
                    writer.Write((int)part.Unit);
                    writer.Write(part.Separator);
                    writer.Write(part.Literal);
                    writer.Write(part.NumberFormat);
                    writer.Write(part.Map);
                    writer.Write(part.InTypePrefix);
                    writer.Write(part.InShortHash);
                }
            }
        }

        internal static BatchPreferences ReadPreferences(BinaryReader reader)
        {
            int version = reader.ReadInt32();
            // Older data simply ends before the format and coding blocks, which the version checks
            // below skip.
            if (version != 1 && version != 2 && version != 3)
            { throw new InvalidDataException("Unknown parameter cache format."); }
            BatchPreferences preferences = new BatchPreferences();
            if (reader.ReadBoolean()) { preferences.Settings = ReadSettings(reader); }
            int catalogs = ReadCount(reader);
            for (int i = 0; i < catalogs; i++)
            {
                string category = reader.ReadString();
                List<BatchField> fields = new List<BatchField>();
                int count = ReadCount(reader);
                for (int j = 0; j < count; j++)
                {
                    BatchField field = ReadField(reader);
                    // Only catalog fields must be present; elsewhere, such as in template fields,
                    // ReadField may return null for an absent field.
                    if (field == null) { throw new InvalidDataException("The parameter cache has an empty field."); }
                    fields.Add(field);
                }
                preferences.Catalogs.Add(category, fields.ToArray());
            }
            // Formats are read only from version 2 and only when settings were present, mirroring
            // WritePreferences.
            if (version >= 2 && preferences.Settings != null)
            {
                int formats = ReadCount(reader);
                for (int i = 0; i < formats; i++)
                {
                    string key = reader.ReadString();
                    int saved = reader.ReadInt32();
                    if (saved < -1) { throw new InvalidDataException("Invalid number of decimal places."); }
                    // The trailing-zero flag is read after the decimal places, matching the write
                    // order. A repeated key makes Dictionary.Add throw.
                    preferences.Settings.ColumnFormats.Add(key, new BatchNumericFormat(
                        saved < 0 ? (int?)null : saved, reader.ReadBoolean()));
                }
            }
            if (version == 3)
            {
                int codes = ReadCount(reader);
                for (int i = 0; i < codes; i++)
                {
                    string category = reader.ReadString();
                    // Object initializer members are evaluated in written order, which reproduces
                    // the write order DataCode, TypeCode, Fingerprint, Digits.
                    CodingTemplate template = new CodingTemplate
                    {
                        DataCode = ReadField(reader),
                        TypeCode = ReadField(reader),
                        Fingerprint = ReadField(reader),
                        Digits = reader.ReadInt32(),
                    };
                    // ToArray runs the Select at once, so each part is read in full before the
                    // next part and before the following category.
                    template.Parts = Enumerable.Range(0, ReadCount(reader))
                        .Select(item => new CodePart
                        {
                            Source = ReadField(reader),
                            ZeroWhenOff = ReadField(reader),
                            Value = (CodeValue)reader.ReadInt32(),
                            Unit = (CodeUnit)reader.ReadInt32(),
                            Separator = reader.ReadString(),
                            Literal = reader.ReadString(),
                            NumberFormat = reader.ReadString(),
                            Map = reader.ReadString(),
                            InTypePrefix = reader.ReadBoolean(),
                            InShortHash = reader.ReadBoolean(),
                        }).ToArray();
                    preferences.Coding.Add(category, template);
                }
            }
            // Leftover bytes mean the data does not fit this layout, so it is rejected instead of
            // partly used.
            if (reader.BaseStream.Position != reader.BaseStream.Length)
            { throw new InvalidDataException("The parameter cache contains unexpected data."); }
            return preferences;
        }

        internal static string Write(BatchRegister register)
        {
            // Layout: version, current settings and batch count. Each batch then has its sequence,
            // details, issued flag and an optional issue with its own details, settings and
            // pieces.
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(Version);
                WriteSettings(writer, register.Settings);
                writer.Write(register.Batches.Count);
                foreach (ProductionBatch batch in register.Batches)
                {
                    writer.Write(batch.Sequence);
                    WriteDetails(writer, batch.Number, batch.Name, batch.Date);
                    writer.Write(batch.Issued);
                    writer.Write(batch.Issue != null);
                    if (batch.Issue == null) { continue; }
                    BatchIssue issue = batch.Issue;
                    WriteDetails(writer, issue.Number, issue.Name, issue.Date);
                    WriteSettings(writer, issue.Settings);
                    writer.Write(issue.Pieces.Length);
                    foreach (BatchPiece piece in issue.Pieces)
                    {
                        writer.Write(piece.UniqueId);
                        writer.Write(piece.ElementId);
                        writer.Write(piece.Values.Count);
                        // Values are written in ordinal key order, so identical pieces produce
                        // identical text.
                        foreach (KeyValuePair<string, BatchValue> value in piece.Values
                            .OrderBy(v => v.Key, StringComparer.Ordinal))
                        {
                            writer.Write(value.Key);
                            writer.Write(value.Value.Key);
                            writer.Write(value.Value.Text);
                            writer.Write(value.Value.Number.HasValue);
                            if (value.Value.Number.HasValue)
                            { writer.Write(value.Value.Number.Value); }
                        }
                    }
                }
                writer.Flush();
                // Base64 turns the binary register into the string form that Read expects.
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        internal static BatchRegister Read(string saved)
        {
            // Revision keeps the raw stored text; a null input yields an empty register with
            // default settings.
            BatchRegister register = new BatchRegister { Revision = saved };
            if (saved == null) { return register; }
            // Malformed Base64 makes Convert throw FormatException before any version check.
            byte[] bytes = Convert.FromBase64String(saved);
            using (MemoryStream stream = new MemoryStream(bytes, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                if (reader.ReadInt32() != Version)
                { throw new InvalidDataException("This Production Batches register uses a different storage version."); }
                register.Settings = ReadSettings(reader);
                int count = ReadCount(reader);
                for (int i = 0; i < count; i++)
                {
                    // Dates come back with DateTimeKind.Unspecified, because only ticks are
                    // stored.
                    ProductionBatch batch = new ProductionBatch
                    {
                        Sequence = reader.ReadInt32(),
                        Number = reader.ReadString(),
                        Name = reader.ReadString(),
                        Date = new DateTime(reader.ReadInt64()),
                        Issued = reader.ReadBoolean(),
                    };
                    if (reader.ReadBoolean())
                    {
                        batch.Issue = new BatchIssue
                        {
                            Number = reader.ReadString(),
                            Name = reader.ReadString(),
                            Date = new DateTime(reader.ReadInt64()),
                            Settings = ReadSettings(reader),
                            Pieces = ReadPieces(reader),
                        };
                    }
                    // An issued batch without a snapshot is refused. An unissued batch may still
                    // carry one, since SetIssued keeps it when the issue is cleared.
                    if (batch.Issued && batch.Issue == null)
                    { throw new InvalidDataException("An issued batch has no stored issue list."); }
                    register.Batches.Add(batch);
                }
                // As AddOrEdit requires, sequences and ordinal batch numbers must be unique, and
                // no bytes may follow the last batch.
                if (stream.Position != stream.Length ||
                    register.Batches.GroupBy(b => b.Sequence).Any(g => g.Count() > 1) ||
                    register.Batches.GroupBy(b => b.Number, StringComparer.Ordinal)
                        .Any(g => g.Count() > 1))
                { throw new InvalidDataException("The stored batch register contains inconsistent data."); }
            }
            return register;
        }

        private static void WriteDetails(BinaryWriter writer, string number, string name, DateTime date)
        {
            writer.Write(number);
            writer.Write(name);
            // Ticks keep the full DateTime value except its Kind.
            writer.Write(date.Ticks);
        }

        /// <summary>
        /// Pieces are rebuilt with ordinal-keyed value dictionaries; a repeated field key makes Add
        /// throw.
        /// </summary>
        private static BatchPiece[] ReadPieces(BinaryReader reader)
        {
            int count = ReadCount(reader);
            List<BatchPiece> pieces = new List<BatchPiece>();
            for (int i = 0; i < count; i++)
            {
                string uniqueId = reader.ReadString();
                string elementId = reader.ReadString();
                Dictionary<string, BatchValue> values =
                    new Dictionary<string, BatchValue>(StringComparer.Ordinal);
                int valueCount = ReadCount(reader);
                for (int j = 0; j < valueCount; j++)
                {
                    string fieldKey = reader.ReadString();
                    string valueKey = reader.ReadString();
                    string text = reader.ReadString();
                    // A flag says whether a double follows; when it is false, Number comes back as
                    // null.
                    double? number = reader.ReadBoolean() ? reader.ReadDouble() : (double?)null;
                    values.Add(fieldKey, new BatchValue(text, valueKey, number));
                }
                pieces.Add(new BatchPiece(uniqueId, elementId, values));
            }
            return pieces.ToArray();
        }

        /// <summary>
        /// Writes category, membership, group, columns and sort; column formats are not part of
        /// this block and are stored only with preferences.
        /// </summary>
        private static void WriteSettings(BinaryWriter writer, BatchSettings settings)
        {
            writer.Write(settings.Category);
            WriteField(writer, settings.Membership);
            WriteField(writer, settings.Group);
            writer.Write(settings.Columns.Length);
            foreach (BatchField field in settings.Columns) { WriteField(writer, field); }
            writer.Write(settings.Sort.Length);
            foreach (BatchSort sort in settings.Sort)
            {
                WriteField(writer, sort.Field);
                writer.Write(sort.Descending);
            }
        }

        private static BatchSettings ReadSettings(BinaryReader reader)
        {
            BatchSettings settings = new BatchSettings
            {
                Category = reader.ReadString(),
                Membership = ReadField(reader),
                Group = ReadField(reader),
            };
            // Column and sort reads run inside ToArray in order. In each BatchSort, the field is
            // read before the direction because arguments are evaluated left to right.
            settings.Columns = Enumerable.Range(0, ReadCount(reader))
                .Select(i => ReadField(reader)).ToArray();
            settings.Sort = Enumerable.Range(0, ReadCount(reader))
                .Select(i => new BatchSort(ReadField(reader), reader.ReadBoolean())).ToArray();
            return settings;
        }

        internal static void WriteField(BinaryWriter writer, BatchField field)
        {
            // A null field is stored as a single false flag, so optional membership, group and
            // template fields come back as null.
            writer.Write(field != null);
            if (field == null) { return; }
            writer.Write(field.Key);
            writer.Write(field.Label);
        }

        internal static BatchField ReadField(BinaryReader reader)
        {
            return reader.ReadBoolean() ? new BatchField(reader.ReadString(), reader.ReadString()) : null;
        }

        internal static int ReadCount(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            Stream stream = reader.BaseStream;
            // Every list element read here takes at least one byte, so a count above the remaining
            // bytes means truncated or damaged data. Rejecting it stops a bad count from driving a
            // long loop.
            if (count < 0 || count > stream.Length - stream.Position)
            { throw new InvalidDataException("The stored register contains a truncated list."); }
            return count;
        }
    }
}
