/*
 * Writes a ZIP archive of stored (uncompressed) entries into an empty, seekable stream, one entry
 * at a time. OpenEntry checks the name and writes a local header whose CRC and size fields are
 * placeholders, then returns an EntryStream. Each Write on that stream appends the data and
 * updates a running CRC-32. Disposing the entry calls Finish, which seeks back to fill in the CRC
 * and sizes and records the entry. Disposing the writer then appends the central directory and end
 * record. Any failed write sets a shared faulted flag, after which every call throws and Dispose
 * writes nothing more.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Schema;

namespace Rocks.ArrayFamilyByPath.MixedTables
{
    /// <summary>
    /// Streaming bounded ZIP writer with UTF-8 names and unknown length.
    /// </summary>
    internal sealed class StoredZipWriter : IDisposable
    {
        /// <summary>
        /// The limits of 64 entries and 1024 name bytes keep entry counts and name lengths inside
        /// the 16-bit header fields that store them.
        /// </summary>
        internal const int MaximumEntries = 64;
        internal const int MaximumNameBytes = 1024;
        internal const long MaximumArchiveBytes = 4294967294; // below ZIP32's marker
        private const ushort Utf8 = 0x0800, Version = 20, Date1980 = 33;
        /// <summary>
        /// The standard CRC-32 table that ZIP requires, built once from the reflected polynomial;
        /// EntryStream.Write indexes it once per byte.
        /// </summary>
        private static readonly uint[] CrcTable = MakeCrcTable();
        /// <summary>
        /// The second argument makes encoding throw on invalid text such as an unpaired surrogate
        /// instead of substituting, so OpenEntry rejects such names.
        /// </summary>
        private static readonly System.Text.UTF8Encoding Utf8Names = new System.Text.UTF8Encoding(false, true);
        private static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                var value = n;
                for (var bit = 0; bit < 8; bit++)
                {
                    value = (value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
                }

                table[n] = value;
            }
            return table;
        }

        /// <summary>
        /// An Entry keeps what the central directory needs later: name bytes, local header offset,
        /// size (compressed and uncompressed are equal because data is stored) and CRC.
        /// </summary>
        private sealed class Entry { internal byte[] Name; internal uint Offset, Size, Crc; }
        private readonly Stream output;
        private readonly BinaryWriter writer;
        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// The comparison is ordinal, so names that differ only in case count as distinct.
        /// </summary>
        private readonly HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
        private EntryStream active;
        /// <summary>
        /// faulted is set by any failed write; afterwards Ready throws and Dispose skips the
        /// central directory.
        /// </summary>
        private bool disposed, faulted;

        internal StoredZipWriter(Stream stream)
        {
            // Seeking is required because the CRC and sizes are written into the local header
            // after the data.
            if (stream == null || !stream.CanWrite || !stream.CanSeek)
            {
                throw new ArgumentException("ZIP output must be writable and seekable.");
            }
            if (stream.Position != 0 || stream.Length != 0)
            {
                throw new ArgumentException("ZIP output must be a new empty stream.");
            }
            output = stream; writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true);
        }

        internal Stream OpenEntry(string name)
        {
            Ready();
            if (active != null)
            {
                throw new InvalidOperationException("Close the current ZIP entry first.");
            }
            if (entries.Count >= MaximumEntries)
            {
                throw new InvalidOperationException("ZIP entry limit exceeded.");
            }
            if (string.IsNullOrEmpty(name) || name[0] == '/' || name.IndexOf('\\') >= 0 || name.IndexOf(':') >= 0 || name.IndexOf('\0') >= 0)
            {
                throw new ArgumentException("ZIP entry name must be a relative forward-slash file path.");
            }

            // Splitting on '/' catches empty segments, so 'a//b' and a trailing 'a/' fail, as do
            // '.' or '..' in any position.
            foreach (var segment in name.Split('/'))
            {
                if (segment.Length == 0 || segment == "." || segment == "..")
                {
                    throw new ArgumentException("ZIP entry path contains an invalid segment.");
                }
            }
            var nameBytes = Utf8Names.GetBytes(name);
            if (nameBytes.Length > MaximumNameBytes)
            {
                throw new ArgumentException("ZIP entry name exceeds the bounded UTF-8 length.");
            }
            // The name is reserved before the header is written; if that write then fails, the
            // writer is faulted anyway.
            if (!names.Add(name))
            {
                throw new ArgumentException("Duplicate ZIP entry name.");
            }
            try
            {
                // 30 is the fixed size of the local header before the name.
                Fit(30 + nameBytes.Length);
                // Fit has just bounded Position below the limit, so the checked cast cannot
                // overflow.
                var entry = new Entry { Name = nameBytes, Offset = checked((uint)output.Position) };
                // Local header fields: signature, version needed, UTF-8 name flag and method 0
                // (stored), then time and date, then zero CRC and sizes that Finish overwrites,
                // then the name with no extra field.
                writer.Write(0x04034b50U); writer.Write(Version); writer.Write(Utf8); writer.Write((ushort)0);
                writer.Write((ushort)0); writer.Write(Date1980); writer.Write(0U); writer.Write(0U);
                writer.Write(0U); writer.Write((ushort)nameBytes.Length); writer.Write((ushort)0); writer.Write(nameBytes);
                active = new EntryStream(this, entry);
                return active;
            }
            catch { faulted = true; throw; }
        }

        private void Ready()
        {
            if (disposed) { throw new ObjectDisposedException("StoredZipWriter"); }
            if (faulted) { throw new IOException("ZIP output previously failed."); }
        }
        /// <summary>
        /// Throws when writing this many more bytes would pass MaximumArchiveBytes. The test is
        /// written as Position &gt; Max - bytes so the sum cannot overflow: at Position 4294967200,
        /// a 100-byte write fails because 4294967200 &gt; 4294967194.
        /// </summary>
        private void Fit(long bytes) { if (bytes < 0 || output.Position < 0 || output.Position > MaximumArchiveBytes - bytes) { throw new InvalidOperationException("ZIP32 output size limit exceeded; no ZIP64 or truncated workbook is written."); } }
        private void Finish(Entry entry, uint size, uint crc)
        {
            Ready();
            try
            {
                var resume = output.Position;
                // Offset + 14 skips the signature (4 bytes) and the version, flags, method, time
                // and date (2 bytes each) to reach the CRC field. Both size fields get size
                // because the data is stored.
                output.Position = entry.Offset + 14;
                writer.Write(crc); writer.Write(size); writer.Write(size);
                // Restoring the end position makes the next header or the central directory follow
                // the entry's data.
                output.Position = resume;
                entry.Size = size; entry.Crc = crc; entries.Add(entry); active = null;
            }
            catch { faulted = true; throw; }
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            try
            {
                // After a failure nothing more is written and the archive is left incomplete;
                // finally still marks the writer disposed.
                if (faulted)
                {
                    return;
                }

                if (active != null)
                {
                    throw new InvalidOperationException("ZIP entry is still open.");
                }
                // Example: names of 10 and 20 bytes give 56 + 66 = 122 central bytes, plus 22 for
                // the end record, and Fit checks this total before any of it is written.
                long central = 0;
                foreach (var entry in entries)
                {
                    central += 46 + entry.Name.Length;
                }
                Fit(central + 22);
                var directory =checked((uint)output.Position);
                foreach (var entry in entries)
                {
                    // Central header fields: signature, version made by and needed, flags, method,
                    // time, date, CRC, both sizes, name, extra and comment lengths, disk start,
                    // internal and external attributes, and the local header offset.
                    writer.Write(0x02014b50U); writer.Write(Version); writer.Write(Version); writer.Write(Utf8);
                    writer.Write((ushort)0); writer.Write((ushort)0); writer.Write(Date1980);
                    writer.Write(entry.Crc); writer.Write(entry.Size); writer.Write(entry.Size);
                    writer.Write((ushort)entry.Name.Length); writer.Write((ushort)0); writer.Write((ushort)0);
                    writer.Write((ushort)0); writer.Write((ushort)0); writer.Write(0U); writer.Write(entry.Offset);
                    writer.Write(entry.Name);
                }
                // End record: signature, both disk numbers 0, the entry count twice, the directory
                // size and offset, and no comment.
                writer.Write(0x06054b50U); writer.Write((ushort)0); writer.Write((ushort)0);
                writer.Write((ushort)entries.Count); writer.Write((ushort)entries.Count);
                writer.Write(checked((uint)central)); writer.Write(directory); writer.Write((ushort)0);
                // This only flushes; the output stream stays open for the caller because the
                // BinaryWriter was created with leaveOpen.
                writer.Flush(); output.Flush();
            }
            catch { faulted = true; throw; }
            finally { disposed = true; }
        }

        private sealed class EntryStream : Stream
        {
            private readonly StoredZipWriter owner;
            private readonly Entry entry;
            private uint size;
            /// <summary>
            /// The CRC starts at all ones and Dispose xors it with all ones, so an empty entry gets
            /// CRC 0.
            /// </summary>
            private uint crc = uint.MaxValue;
            private bool closed;

            internal EntryStream(StoredZipWriter zip, Entry record) { owner = zip; entry = record; }
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return !closed && !owner.disposed && !owner.faulted; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }

            public override void Flush()
            {
                if (closed) { throw new ObjectDisposedException("ZIP entry"); }
                owner.Ready();
                try { owner.output.Flush(); } catch { owner.faulted = true; throw; }
            }
            public override void Write(byte[] buffer, int offset, int count)
            {
                if (closed) { throw new ObjectDisposedException("ZIP entry"); }
                owner.Ready();
                if (buffer == null) { throw new ArgumentNullException("buffer"); }
                // Comparing offset with Length - count avoids the int overflow that offset + count
                // could cause.
                if (offset < 0 || count < 0 || offset > buffer.Length - count) { throw new ArgumentOutOfRangeException(); }
                try
                {
                    // Fit runs before the write, so a chunk that would pass the limit writes no
                    // bytes; the catch still faults the writer.
                    owner.Fit(count);
                    // This keeps size + count within uint, so the checked addition below cannot
                    // overflow.
                    if (size > MaximumArchiveBytes - count) { throw new InvalidOperationException("ZIP entry size limit exceeded."); }
                    owner.output.Write(buffer, offset, count);
                    for (var index = offset; index < offset + count; index++)
                    {
                        crc = CrcTable[(crc ^ buffer[index]) & 0xff] ^ (crc >> 8);
                    }

                    size = checked(size + (uint)count);
                }
                catch { owner.faulted = true; throw; }
            }
            protected override void Dispose(bool disposing)
            {
                if (closed)
                {
                    return;
                }
                // closed is set first, so a second Dispose returns early and Finish runs at most
                // once. If the writer has already faulted, the header is left unpatched.
                closed = true;
                if (disposing && !owner.faulted)
                {
                    owner.Finish(entry, size, crc ^ uint.MaxValue);
                }

                base.Dispose(disposing);
            }
        }
    }
}
