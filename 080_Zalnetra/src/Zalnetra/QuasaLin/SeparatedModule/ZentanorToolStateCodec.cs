/*
 * Encodes the module's session state for ExportState and checks it for ImportState. The format
 * starts with a version byte, and in the shown code that byte is the entire payload. Import only
 * validates and changes no state, and it accepts an empty payload as nothing to restore. The
 * helpers define length-prefixed strings and bounded integers and doubles, with a 4096-item limit
 * on lists and a 64 KiB limit on each string.
 */
using System.Collections.Generic;
using ZENTANOR.SplitFloor;
using System.IO;
using System.Text;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    internal static class ZentanorToolStateCodec
    {
        private const int MaximumItems = 4096;
        private const int MaximumStringBytes = 1024 * 64;

        public static byte[] Export()
        {
            using (var memory = new MemoryStream())
            using (var writer = new BinaryWriter(memory, Encoding.UTF8))
            {
                // Export always produces exactly one byte, the value 1, which is what Import
                // expects first.
                writer.Write((byte)1);
                writer.Flush();
                return memory.ToArray();
            }
        }

        public static void Import(byte[] payload)
        {
            if (payload == null)
            {
                throw new InvalidDataException("Module state payload is missing.");
            }

            // An empty array is accepted without reading anything, unlike null, which throws
            // above.
            if (payload.Length == 0)
            {
                return;
            }

            using (var memory = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(memory, Encoding.UTF8))
            {
                if (reader.ReadByte() != 1)
                {
                    throw new InvalidDataException("Module state schema is unsupported.");
                }

                // After the version byte the stream must be exhausted, so the only non-empty
                // payload accepted is the single byte 1. A two-byte payload, for example, fails
                // here with trailing data.
                if (memory.Position != memory.Length)
                {
                    throw new InvalidDataException("Module state contains trailing data.");
                }
            }
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            // The limit is 65,536 bytes of UTF-8, not characters. It is checked before anything is
            // written, so an oversized string leaves no partial record. A null value is written as
            // an empty string.
            if (bytes.Length > MaximumStringBytes) throw new InvalidDataException("Module state string is too long.");
            // BinaryWriter writes the length as a four-byte little-endian Int32, so a three-byte
            // string takes seven bytes in total.
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadString(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            if (count < 0 || count > MaximumStringBytes) throw new InvalidDataException("Module state string length is invalid.");
            byte[] bytes = reader.ReadBytes(count);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
            // short result is turned into EndOfStreamException here.
            if (bytes.Length != count) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }

        private static void WriteStrings(BinaryWriter writer, IList<string> values)
        {
            // A null list is written as count 0 and so reads back as an empty list, not null.
            int count = values == null ? 0 : values.Count;
            if (count > MaximumItems) throw new InvalidDataException("Module state list is too long.");
            writer.Write(count);
            for (int index = 0; index < count; index++) WriteString(writer, values[index]);
        }

        private static List<string> ReadStrings(BinaryReader reader)
        {
            int count = ReadRange(reader, 0, MaximumItems, "string count");
            var values = new List<string>(count);
            for (int index = 0; index < count; index++) values.Add(ReadString(reader));
            return values;
        }

        private static int ReadRange(BinaryReader reader, int minimum, int maximum, string field)
        {
            int value = reader.ReadInt32();
            if (value < minimum || value > maximum) throw new InvalidDataException("Invalid " + field + ".");
            return value;
        }

        private static double ReadFinite(BinaryReader reader, double minimum, double maximum, string field)
        {
            double value = reader.ReadDouble();
            // NaN is rejected explicitly because every comparison with NaN is false, so NaN would
            // otherwise pass the range test.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < minimum || value > maximum) throw new InvalidDataException("Invalid " + field + ".");
            return value;
        }
    }
}
