/*
 * Encodes this module's tool state as a byte payload. Export writes a single schema byte equal to
 * 1. Import treats an empty payload as no state, and otherwise needs exactly that one byte with
 * nothing after it. The private helpers set bounded read and write rules. Strings are an int32
 * byte length followed by UTF-8 bytes, up to 65536 bytes. Lists are an int32 count up to 4096.
 * Integers and doubles are read with range checks, and any value out of bounds raises
 * InvalidDataException.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    /// <summary>
    /// Exports only bounded plain tool data.
    /// </summary>
    internal static class ZentanorToolStateCodec
    {
        private const int MaximumItems = 4096;
        private const int MaximumStringBytes = 65536;

        public static byte[] Export()
        { using (MemoryStream stream = new MemoryStream()) using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8)) { writer.Write((byte)1); writer.Flush(); return stream.ToArray(); } }
        public static void Import(byte[] payload)
        {
            if (payload == null) throw new InvalidDataException("Module state payload is missing.");
            // An empty payload is accepted as no state, while a null payload throws.
            if (payload.Length == 0) return;
            // The payload is non-empty here, so ReadByte always has a byte to read. For example,
            // {1} is accepted, {2} fails the schema check, and {1,0} fails as trailing data.
            using (MemoryStream stream = new MemoryStream(payload, false)) using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8)) { if (reader.ReadByte() != 1) throw new InvalidDataException("Module state schema is unsupported."); if (stream.Position != stream.Length) throw new InvalidDataException("Module state contains trailing data."); }
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            // The limit applies to encoded bytes, not characters. For example, 30000 characters of
            // three UTF-8 bytes each come to 90000 bytes and are rejected. A null value is written
            // as an empty string.
            if (bytes.Length > MaximumStringBytes)
                throw new InvalidDataException("Module state string is too long.");
            // The prefix is a fixed four-byte int, not the variable-length prefix that
            // BinaryWriter.Write(string) would emit, and ReadString expects the same.
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            // Negative or oversized lengths are rejected before any buffer is allocated.
            if (length < 0 || length > MaximumStringBytes)
                throw new InvalidDataException("Module state string length is invalid.");
            byte[] bytes = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
            // short read is turned into an exception here.
            if (bytes.Length != length)
                throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }

        private static void WriteStrings(BinaryWriter writer, IList<string> values)
        {
            // A null list is written as count 0, and ReadStrings reads it back as an empty list,
            // not null.
            int count = values == null ? 0 : values.Count;
            if (count > MaximumItems)
                throw new InvalidDataException("Module state list is too long.");
            writer.Write(count);
            for (int index = 0; index < count; index++)
                WriteString(writer, values[index]);
        }

        private static List<string> ReadStrings(BinaryReader reader)
        {
            // Reading the count through ReadRange limits the list's initial capacity to 4096
            // before any strings are read.
            int count = ReadRange(reader, 0, MaximumItems, "string count");
            List<string> values = new List<string>(count);
            for (int index = 0; index < count; index++)
                values.Add(ReadString(reader));
            return values;
        }

        private static int ReadRange(
            BinaryReader reader,
            int minimum,
            int maximum,
            string field)
        {
            // ReadInt32 throws EndOfStreamException if fewer than four bytes remain.
            int value = reader.ReadInt32();
            if (value < minimum || value > maximum)
                throw new InvalidDataException("Invalid " + field + ".");
            return value;
        }

        private static double ReadFinite(
            BinaryReader reader,
            double minimum,
            double maximum,
            string field)
        {
            double value = reader.ReadDouble();
            // NaN is tested explicitly because it fails every comparison. Infinities are rejected
            // even if maximum is double.PositiveInfinity.
            if (double.IsNaN(value) || double.IsInfinity(value) ||
                value < minimum || value > maximum)
                throw new InvalidDataException("Invalid " + field + ".");
            return value;
        }
    }
}
