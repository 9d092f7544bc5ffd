using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Zalnetra.QuasaLin.SeparatedModule {
    /// <summary>Stateless Model Check module-state schema.</summary>
    internal static class ZentanorToolStateCodec {
        /// <summary>Maximum item count accepted from serialized collections.</summary>
        private const int MaximumItems = 4096;
        /// <summary>Maximum UTF-8 bytes accepted for one serialized string.</summary>
        private const int MaximumStringBytes = 65536;

        /// <summary>Exports the stateless module-state schema.</summary>
        /// <returns>The serialized state.</returns>
        public static byte[] Export() {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8)) {
                // The whole saved state is the single schema byte 1, so an export is always
                // exactly one byte long.
                writer.Write((byte)1);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>Imports a valid stateless module-state schema.</summary>
        /// <param name="payload">Serialized state.</param>
        public static void Import(byte[] payload) {
            if (payload == null) {
                throw new InvalidDataException("Module state payload is missing.");
            }
            // An empty payload is accepted as having no saved state; only null is rejected.
            if (payload.Length == 0) {
                return;
            }
            using (var stream = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(stream, Encoding.UTF8)) {
                // ReadByte throws EndOfStreamException on a short stream, but a non-empty payload
                // always holds at least one byte at this point.
                if (reader.ReadByte() != 1) {
                    throw new InvalidDataException("Module state schema is unsupported.");
                }
                // Any byte after the schema byte is rejected, so a payload from a longer, later
                // schema fails here instead of being partly read.
                if (stream.Position != stream.Length) {
                    throw new InvalidDataException("Module state contains trailing data.");
                }
            }
        }

        /// <summary>Writes one nullable UTF-8 string.</summary>
        /// <param name="writer">Binary writer.</param>
        /// <param name="value">String value.</param>
        private static void WriteString(BinaryWriter writer, string value) {
            // A null string is written as an empty one, so it comes back from ReadString as ""
            // rather than null.
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            // The limit applies to encoded bytes, not characters; 65536 bytes holds 65536 ASCII
            // characters but only 21845 three-byte characters.
            if (bytes.Length > MaximumStringBytes) {
                throw new InvalidDataException("Module state string is too long.");
            }
            // The length prefix is a four-byte little-endian int, as BinaryWriter writes it,
            // followed by the raw bytes.
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>Reads one bounded UTF-8 string.</summary>
        /// <param name="reader">Binary reader.</param>
        /// <returns>The string value.</returns>
        private static string ReadString(BinaryReader reader) {
            var length = reader.ReadInt32();
            // The length is checked before any bytes are read, so a damaged prefix cannot cause an
            // oversized allocation.
            if (length < 0 || length > MaximumStringBytes) {
                throw new InvalidDataException("Module state string length is invalid.");
            }
            var bytes = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes at end of stream instead of throwing, so a short read
            // is turned into an exception here.
            if (bytes.Length != length) {
                throw new EndOfStreamException();
            }
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>Writes a bounded string collection.</summary>
        /// <param name="writer">Binary writer.</param>
        /// <param name="values">Strings.</param>
        private static void WriteStrings(BinaryWriter writer, IList<string> values) {
            // A null list is written as count 0 and so reads back as an empty list.
            var count = values == null ? 0 : values.Count;
            if (count > MaximumItems) {
                throw new InvalidDataException("Module state list is too long.");
            }
            writer.Write(count);
            for (var index = 0; index < count; index++) {
                WriteString(writer, values[index]);
            }
        }

        /// <summary>Reads a bounded string collection.</summary>
        /// <param name="reader">Binary reader.</param>
        /// <returns>The strings.</returns>
        private static List<string> ReadStrings(BinaryReader reader) {
            var count = ReadRange(reader, 0, MaximumItems, "string count");
            // The count is already bounded to 4096, so presizing the list cannot allocate without
            // limit.
            var values = new List<string>(count);
            for (var index = 0; index < count; index++) {
                values.Add(ReadString(reader));
            }
            return values;
        }

        /// <summary>Reads and validates one int32 value.</summary>
        /// <param name="reader">Binary reader.</param>
        /// <param name="minimum">Minimum.</param>
        /// <param name="maximum">Maximum.</param>
        /// <param name="field">Field name.</param>
        /// <returns>The validated value.</returns>
        private static int ReadRange(BinaryReader reader, int minimum, int maximum, string field) {
            var value = reader.ReadInt32();
            // Both bounds are inclusive; for 0 to 4096 the values 0 and 4096 both pass.
            if (value < minimum || value > maximum) {
                throw new InvalidDataException("Invalid " + field + ".");
            }
            return value;
        }

        /// <summary>Reads and validates a finite double.</summary>
        /// <param name="reader">Binary reader.</param>
        /// <param name="minimum">Minimum.</param>
        /// <param name="maximum">Maximum.</param>
        /// <param name="field">Field name.</param>
        /// <returns>The validated value.</returns>
        private static double ReadFinite(BinaryReader reader, double minimum, double maximum, string field) {
            var value = reader.ReadDouble();
            // NaN passes every comparison test, so it is checked for explicitly before the range
            // test.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < minimum || value > maximum) {
                throw new InvalidDataException("Invalid " + field + ".");
            }
            return value;
        }
    }
}
