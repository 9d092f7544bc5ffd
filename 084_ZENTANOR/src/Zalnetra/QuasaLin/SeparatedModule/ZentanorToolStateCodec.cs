/*
 * Turns the graphic-properties session state into bytes and restores it. Export writes a version
 * byte of 1 followed by Strength as a little-endian int32, so High gives the five bytes 01 02 00
 * 00 00. Import checks the version, the value's range and that no bytes remain before it assigns
 * Strength, so a rejected payload leaves the session untouched.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    internal static class ZentanorToolStateCodec
    {
        /// <summary>
        /// Per-list and per-string caps: 4096 entries and 65536 UTF-8 bytes. They are checked on
        /// both write and read, so an oversized length prefix is rejected before anything is
        /// allocated.
        /// </summary>
        private const int MaximumItems = 4096;
        private const int MaximumStringBytes = 64 * 1024;

        public static byte[] Export()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write((byte)1);
                writer.Write((int)ZENTANOR.Tools.GraphicProperties
                    .GraphicPropertiesSession.Strength);
                // Flush moves anything the writer buffered into the stream before ToArray copies
                // its bytes.
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static void Import(byte[] payload)
        {
            if (payload == null)
                throw new InvalidDataException("Module state payload is missing.");
            // An empty payload is taken as no state and leaves Strength unchanged, while null is
            // an error.
            if (payload.Length == 0)
                return;

            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                // A payload of one to four bytes makes ReadByte or ReadInt32 throw
                // EndOfStreamException before anything is assigned.
                if (reader.ReadByte() != 1)
                    throw new InvalidDataException(
                        "Module state schema is unsupported.");
                ZENTANOR.Tools.GraphicProperties.GraphicLoadStrength strength =
                    (ZENTANOR.Tools.GraphicProperties.GraphicLoadStrength)
                    ReadRange(reader, 0, 2, "graphic strength");

                // Any byte after the strength value is rejected, so only an exact five-byte
                // payload is accepted.
                if (stream.Position != stream.Length)
                    throw new InvalidDataException(
                        "Module state contains trailing data.");

                ZENTANOR.Tools.GraphicProperties.GraphicPropertiesSession.Strength =
                    strength;
            }
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            // A null string is written as empty, so it reads back as an empty string, not null.
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            if (bytes.Length > MaximumStringBytes)
                throw new InvalidDataException("Module state string is too long.");
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0 || length > MaximumStringBytes)
                throw new InvalidDataException(
                    "Module state string length is invalid.");
            byte[] bytes = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
            // short read is turned into EndOfStreamException here.
            if (bytes.Length != length)
                throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }

        private static void WriteStrings(BinaryWriter writer, IList<string> values)
        {
            // A null list is written with count 0 and reads back as an empty list.
            int length = values == null ? 0 : values.Count;
            if (length > MaximumItems)
                throw new InvalidDataException("Module state list is too long.");
            writer.Write(length);
            for (int index = 0; index < length; index++)
                WriteString(writer, values[index]);
        }

        private static List<string> ReadStrings(BinaryReader reader)
        {
            int length = ReadRange(reader, 0, MaximumItems, "string count");
            List<string> values = new List<string>(length);
            for (int index = 0; index < length; index++)
                values.Add(ReadString(reader));
            return values;
        }

        private static int ReadRange(BinaryReader reader, int minimum,
            int maximum, string field)
        {
            int value = reader.ReadInt32();
            if (value < minimum || value > maximum)
                throw new InvalidDataException("Invalid " + field + ".");
            return value;
        }

        private static double ReadFinite(BinaryReader reader, double minimum,
            double maximum, string field)
        {
            double value = reader.ReadDouble();
            // NaN fails every comparison, so it has to be rejected explicitly. Infinities are
            // rejected even when the bounds would admit them.
            if (double.IsNaN(value) || double.IsInfinity(value) ||
                value < minimum || value > maximum)
                throw new InvalidDataException("Invalid " + field + ".");
            return value;
        }
    }
}
