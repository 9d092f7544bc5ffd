/*
 * Exports a ScheduleTable of string rows, plus a title for images, either as a one-sheet .xlsx
 * workbook or as one or more PNG pages. Each output is written to a temporary file through
 * ScheduleFileIo and moved to a non-colliding final name only once it is complete. The workbook is
 * packaged by StoredZipWriter, which holds entries uncompressed and patches each entry's CRC and
 * sizes when that entry is closed. PNG pages are drawn with System.Drawing, split by measured row
 * height, and every page is re-read and CRC-checked before any page is moved into place.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.IO;
using System.Text;
namespace Zalnetra.ZentanorProjectBrowser
{
    internal static class ScheduleTableFiles
    {
        /// <summary>
        /// Each character that Path.GetInvalidFileNameChars reports becomes '_'. Surrounding
        /// whitespace and trailing dots are then dropped, a null or emptied result becomes
        /// "schedule", and the stem is cut to 100 characters; for example "Level 1/2." becomes
        /// "Level 1_2".
        /// </summary>
        internal static string SafeName(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            string n = new string((name ?? "schedule").Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
            if (n.Length == 0) n = "schedule";
            return n.Length > 100 ? n.Substring(0, 100) : n;
        }
        /// <summary>
        /// Adds "-2", "-3" and so on before the extension until the path does not exist; with
        /// Doors.xlsx and Doors-2.xlsx present it returns Doors-3.xlsx.
        /// </summary>
        private static string NewPath(string folder, string name, string extension) { string p = Path.Combine(folder, name + extension); int i = 2; while (File.Exists(p)) p = Path.Combine(folder, name + "-" + i++ + extension); return p; }
        /// <summary>
        /// Runs every limit check before any file is created, then streams the package into a
        /// temporary file beside the target. The move to the final name happens only after the ZIP
        /// writer has been disposed, so the final name is used only for a package whose central
        /// directory has been written.
        /// </summary>
        internal static string WriteWorkbook(string folder, string name, ScheduleTable table, ScheduleFileIo files = null)
        {
            files = files ?? new ScheduleFileIo();
            // Rows may be ragged, so the column count is the longest row; an empty table gives 0
            // columns and a sheet with empty sheetData.
            int cols = table.Rows.Count == 0 ? 0 : table.Rows.Max(r => r.Length);
            // These are Excel's worksheet maximums of 1,048,576 rows and 16,384 columns.
            if (table.Rows.Count > 1048576 || cols > 16384) throw new InvalidOperationException("Schedule exceeds Excel worksheet dimensions.");
            if (table.Rows.SelectMany(r => r).Any(t => t != null && t.Length > 32767)) throw new InvalidOperationException("A cell exceeds Excel's 32767-character limit; no truncated workbook was created.");
            // owned stays false until OpenNew has created the temporary file, so the finally block
            // deletes only a file this call created; it is cleared after the move so the published
            // workbook is kept.
            string p = NewPath(folder, name, ".xlsx"), temp = p + "." + files.Token() + ".tmp"; bool owned = false;
            try
            {
                using (Stream output = files.OpenNew(temp))
                {
                    owned = true;
                    using (StoredZipWriter package = new StoredZipWriter(output))
            {
                // The four fixed parts declare the content types, point the package at
                // xl/workbook.xml, name the single sheet "Schedule" and link it to
                // worksheets/sheet1.xml; the id rId1 in workbook.xml has to match the one in
                // workbook.xml.rels.
                Text(package, "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
                Text(package, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Text(package, "xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Schedule\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Text(package, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                // The XmlWriter is disposed before the entry stream, so its buffered output
                // reaches the entry before the entry's CRC and size are fixed. CheckCharacters
                // makes characters XML cannot carry throw, which aborts the export and removes the
                // temporary file.
                using (Stream stream = package.OpenEntry("xl/worksheets/sheet1.xml"))
                using (System.Xml.XmlWriter xml = System.Xml.XmlWriter.Create(stream, new System.Xml.XmlWriterSettings { Encoding = new UTF8Encoding(false), CheckCharacters = true }))
                {
                    xml.WriteStartElement("worksheet", ns); xml.WriteStartElement("sheetData", ns);
                    for (int ri = 0; ri < table.Rows.Count; ri++)
                    {
                        // Row and cell references are 1-based; cell index 2 in the first row gets
                        // "C1".
                        xml.WriteStartElement("row", ns); xml.WriteAttributeString("r", (ri + 1).ToString());
                        for (int ci = 0; ci < table.Rows[ri].Length; ci++)
                        {
                            xml.WriteStartElement("c", ns); xml.WriteAttributeString("r", Column(ci) + (ri + 1)); xml.WriteAttributeString("t", "inlineStr");
                            // Each cell is an inline string, so no sharedStrings part is needed;
                            // xml:space="preserve" keeps leading and trailing spaces, and null
                            // cells become empty strings.
                            xml.WriteStartElement("is", ns); xml.WriteStartElement("t", ns); xml.WriteAttributeString("xml", "space", null, "preserve"); xml.WriteString(table.Rows[ri][ci] ?? ""); xml.WriteEndElement(); xml.WriteEndElement(); xml.WriteEndElement();
                        }
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement(); xml.WriteEndElement();
                }
                }
                    }
                // Reached only after both using blocks have closed, so the central directory is
                // complete before the move.
                files.Move(temp, p); owned = false; return p;
            }
            finally { if (owned && File.Exists(temp)) files.Delete(temp); }
        }
        /// <summary>
        /// Rewinds and walks every chunk. The first eight bytes must match the PNG signature and
        /// the first chunk must be a 13-byte IHDR. Each stored CRC must equal the CRC-32 of the
        /// chunk's type and data, and the stream must end exactly at a zero-length IEND that
        /// follows at least one IDAT. Any mismatch throws IOException, so a partly written image is
        /// not published. The stream must be readable and seekable.
        /// </summary>
        private static void ValidatePng(Stream stream)
        {
            stream.Position = 0;
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            foreach (byte expected in signature) if (stream.ReadByte() != expected) throw new IOException("PNG output was incomplete.");
            // first marks that a chunk has been read, dataSeen that an IDAT was met, and ended
            // stops the loop at IEND.
            bool first = false, dataSeen = false, ended = false;
            while (!ended)
            {
                uint length = ReadUInt(stream); byte[] type = new byte[4];
                for (int i = 0; i < 4; i++) { int value = stream.ReadByte(); if (value < 0) throw new IOException("PNG output truncated."); type[i] = (byte)value; }
                string name = Encoding.ASCII.GetString(type);
                if (!first && (name != "IHDR" || length != 13)) throw new IOException("PNG header missing.");
                uint crc = 0xffffffffu;
                foreach (byte b in type) crc = Crc(crc, b);
                // The declared length is checked against the bytes left, reserving 4 for the CRC,
                // so a corrupt length fails at once instead of driving a long read loop.
                if (length > stream.Length - stream.Position - 4) throw new IOException("PNG chunk incomplete.");
                for (uint i = 0; i < length; i++) { int value = stream.ReadByte(); if (value < 0) throw new IOException("PNG chunk truncated."); crc = Crc(crc, (byte)value); }
                // The CRC stays inverted while accumulating and is XORed with 0xffffffff at the
                // end, as CRC-32 requires.
                if ((crc ^ 0xffffffffu) != ReadUInt(stream)) throw new IOException("PNG write integrity failed.");
                first = true; if (name == "IDAT") dataSeen = true;
                if (name == "IEND") { if (length != 0 || !dataSeen || stream.Position != stream.Length) throw new IOException("PNG final chunk invalid."); ended = true; }
            }
        }
        /// <summary>
        /// Reads a big-endian 32-bit value, the byte order PNG uses for lengths and CRCs; end of
        /// stream throws.
        /// </summary>
        private static uint ReadUInt(Stream stream) { uint value = 0; for (int i = 0; i < 4; i++) { int b = stream.ReadByte(); if (b < 0) throw new IOException("PNG output truncated."); value = (value << 8) | (byte)b; } return value; }
        /// <summary>
        /// One bit-at-a-time step of the reflected CRC-32; StoredZipWriter computes the same
        /// checksum from a lookup table.
        /// </summary>
        private static uint Crc(uint crc, byte value) { crc ^= value; for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? 0xedb88320 ^ (crc >> 1) : crc >> 1; return crc; }
        /// <summary>
        /// Converts a 0-based index to column letters in bijective base 26: 0 gives "A" and 25
        /// gives "Z". 26 becomes 27, whose remainder step yields "A" and leaves 1, so the result is
        /// "AA".
        /// </summary>
        private static string Column(int index) { string r = ""; index++; while (index > 0) { r = (char)('A' + (index - 1) % 26) + r; index = (index - 1) / 26; } return r; }
        /// <summary>
        /// Writes UTF-8 without a byte-order mark; disposing the StreamWriter also disposes the
        /// entry stream, which closes the entry before the next OpenEntry.
        /// </summary>
        private static void Text(StoredZipWriter zip, string path, string text) { using (var w = new StreamWriter(zip.OpenEntry(path), new UTF8Encoding(false))) w.Write(text); }
        /// <summary>
        /// Returns the page paths joined with "; ". All pages are rendered and validated as
        /// temporary files first, then moved into place one by one.
        /// </summary>
        internal static string WriteImages(string folder, string name, ScheduleTable table, ScheduleFileIo files = null)
        {
            files = files ?? new ScheduleFileIo();
            if (table.Rows.Count == 0) throw new InvalidOperationException("No schedule rows.");
            int cols = table.Rows.Max(r => r.Length);
            if (cols == 0 || cols > 32) throw new InvalidOperationException("PNG table export supports 1–32 columns; use Excel for wider schedules.");
            // Each column is 240 px wide with 24 px margins on both sides: 3 columns make a 768 px
            // image, 32 make 7,728 px.
            int width = cols * 240 + 48; var parts = new System.Collections.Generic.List<System.Tuple<int, int, int>>(); var heights = new System.Collections.Generic.List<int>();
            // The 1×1 probe bitmap only provides a Graphics for measuring; the same font is used
            // for drawing every page.
            using (Font font = new Font("Calibri", 11, FontStyle.Regular, GraphicsUnit.Point)) using (Bitmap probe = new Bitmap(1, 1)) using (Graphics measure = Graphics.FromImage(probe))
            {
                foreach (string[] row in table.Rows)
                {
                    int rowHeight = 32;
                    // Text is measured wrapped at 224 px, the 240 px cell minus 8 px padding per
                    // side, and 16 px is added back for that padding; a row is at least 32 px and
                    // as tall as its tallest cell.
                    foreach (string value in row) { int keep = rowHeight; rowHeight = Math.Max(keep, (int)Math.Ceiling(measure.MeasureString(value ?? "", font, 224).Height) + 16); }
                    // 11904 is the 12000 px page limit minus the 96 px of title area and bottom
                    // margin, so every row that passes fits on a page by itself.
                    if (rowHeight > 11904) throw new InvalidOperationException("A row exceeds PNG page height; use Excel. No truncated image was created.");
                    heights.Add(rowHeight);
                }
                int start = 0, y = 96;
                // A new page starts when the next row would push the height past 12000 and the
                // current page already holds a row. With 100 px rows, rows 0–118 give y = 11996;
                // row 119 would reach 12096, so the first page is rows 0 to 118 at 11996 px high.
                for (int r = 0; r < heights.Count; r++) { if (y + heights[r] > 12000 && r > start) { parts.Add(System.Tuple.Create(start, r, y)); start = r; y = 96; } y += heights[r]; }
                // Each tuple is (first row, end row exclusive, image height); the final page is
                // added here, so a table that needs no split yields one tuple.
                parts.Add(System.Tuple.Create(start, heights.Count, y));
                // owned keeps every page's state so that on failure the catch removes pages
                // already moved and the finally removes temporaries still held, whether rendering
                // or moving failed.
                var paths = new System.Collections.Generic.List<string>(); var owned = new System.Collections.Generic.List<OwnedImage>();
                try
                {
                    for (int part = 0; part < parts.Count; part++)
                    {
                        // A single page keeps the bare name; several pages get "-part1", "-part2"
                        // and so on, each also passed through NewPath.
                        string final = NewPath(folder, name + (parts.Count <= 1 ? "" : "-part" + (part + 1)), ".png"), temp = final + "." + files.Token() + ".tmp";
                        var state = new OwnedImage { Temporary = temp, Final = final }; owned.Add(state);
                        using (Bitmap img = new Bitmap(width, parts[part].Item3)) using (Graphics g = Graphics.FromImage(img))
                        {
                            g.Clear(Color.White); g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                            g.DrawString(table.Title ?? "Schedule", font, Brushes.Black, new RectangleF(24, 24, width - 48, 40));
                            // Rows start at 72, below the 40 px title box at 24; since the page
                            // height adds 96 px to the rows, 24 px of white remain under the last
                            // row.
                            int top = 72;
                            for (int r = parts[part].Item1; r < parts[part].Item2; r++)
                            {
                                for (int c = 0; c < cols; c++)
                                {
                                    Rectangle rect = new Rectangle(24 + c * 240, top, 240, heights[r]);
                                    g.DrawRectangle(Pens.Gray, rect);
                                    // Rows shorter than the widest row still get bordered empty
                                    // cells for the missing columns.
                                    if (c < table.Rows[r].Length) g.DrawString(table.Rows[r][c] ?? "", font, Brushes.Black, new RectangleF(rect.X + 8, rect.Y + 8, rect.Width - 16, rect.Height - 16));
                                }
                                top += heights[r];
                            }
                            // TemporaryOwned is set once OpenNew succeeds; ValidatePng reads back
                            // through this same stream, so OpenNew's stream must be readable and
                            // seekable.
                            using (Stream output = files.OpenNew(temp)) { state.TemporaryOwned = true; img.Save(output, System.Drawing.Imaging.ImageFormat.Png); output.Flush(); ValidatePng(output); }
                        }
                    }
                    // Moves start only after every page has been rendered and validated, so a
                    // rendering failure publishes nothing.
                    foreach (var state in owned) { files.Move(state.Temporary, state.Final); state.TemporaryOwned = false; state.Published = true; paths.Add(state.Final); }
                }
                catch { foreach (var state in owned) if (state.Published && File.Exists(state.Final)) files.Delete(state.Final); throw; }
                finally { foreach (var state in owned) if (state.TemporaryOwned && File.Exists(state.Temporary)) files.Delete(state.Temporary); }
                return string.Join("; ", paths);
            }
        }
        /// <summary>
        /// TemporaryOwned is true while the page's temp file belongs to this call; Published is
        /// true once it has been moved to Final.
        /// </summary>
        private sealed class OwnedImage { internal string Temporary, Final; internal bool TemporaryOwned, Published; }
    }
    /// <summary>
    /// Stores entries without compression. Each entry gets a local header with zero CRC and sizes,
    /// its data goes through an EntryStream, and closing that stream seeks back to fill them in.
    /// Dispose then appends the central directory and end record. Only one entry may be open at a
    /// time, and a failed write marks the writer faulted so later entry operations throw.
    /// </summary>
    internal sealed class StoredZipWriter : IDisposable
    {
        /// <summary>
        /// These limits keep counts, offsets and sizes inside the 16- and 32-bit fields of the
        /// classic ZIP format, since no ZIP64 records are written.
        /// </summary>
        internal const int MaximumEntries = 64; internal const int MaximumNameBytes = 1024; internal const long MaximumArchiveBytes = 4294967294L;
        /// <summary>
        /// Utf8 is general-purpose flag bit 11, marking names as UTF-8; every header gets the same
        /// fixed date and a zero time.
        /// </summary>
        private const ushort Utf8 = 0x0800, Version = 20, Date1980 = 33; private static readonly uint[] CrcTable = MakeCrcTable();
        /// <summary>
        /// Throwing on invalid input rejects names that cannot be encoded as UTF-8 instead of
        /// substituting characters.
        /// </summary>
        private static readonly UTF8Encoding Utf8Names = new UTF8Encoding(false, true);
        private readonly Stream output; private readonly BinaryWriter writer; private EntryStream active;
        private bool disposed, faulted;
        private readonly System.Collections.Generic.List<Entry> entries = new System.Collections.Generic.List<Entry>();
        private readonly System.Collections.Generic.HashSet<string> names = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Offsets come from the stream position, so the stream must be new, empty, writable and
        /// seekable. The BinaryWriter writes little-endian, as ZIP requires, and leaves the stream
        /// open for the caller.
        /// </summary>
        internal StoredZipWriter(Stream stream)
        {
            if (stream == null || !stream.CanWrite || !stream.CanSeek) throw new ArgumentException("ZIP output must be writable and seekable.");
            if (stream.Position != 0 || stream.Length != 0) throw new ArgumentException("ZIP output must be a new empty stream.");
            output = stream; writer = new BinaryWriter(stream, Encoding.UTF8, true);
        }
        internal Stream OpenEntry(string name)
        {
            Ready(); if (active != null) throw new InvalidOperationException("Close the current ZIP entry first."); if (entries.Count >= MaximumEntries) throw new InvalidOperationException("ZIP entry limit exceeded.");
            // Every segment must be non-empty and not "." or "..", so "a//b" and "xl/../x" are
            // rejected.
            if (string.IsNullOrEmpty(name) || name[0] == '/' || name.IndexOf('\\') >= 0 || name.IndexOf(':') >= 0 || name.IndexOf('\0') >= 0) throw new ArgumentException("ZIP entry name must be a relative forward-slash file path.");
            foreach (string segment in name.Split('/')) if (segment.Length == 0 || segment == "." || segment == "..") throw new ArgumentException("ZIP entry path contains an invalid segment.");
            byte[] encoded = Utf8Names.GetBytes(name); if (encoded.Length > MaximumNameBytes) throw new ArgumentException("ZIP entry name exceeds the bounded UTF-8 length.");
            // The name is reserved before the header is written; if that write fails the writer is
            // faulted, so no retry with the name can follow.
            if (!names.Add(name)) throw new ArgumentException("Duplicate ZIP entry name.");
            try
            {
                // A local header is 30 fixed bytes plus the name; its offset is kept for Finish
                // and the central directory.
                Fit(30 + encoded.Length); var entry = new Entry { Name = encoded, Offset = checked((uint)output.Position) };
                // Method 0 means stored; the CRC and both sizes are written as 0 for Finish to
                // patch.
                writer.Write(0x04034b50u); writer.Write(Version); writer.Write(Utf8); writer.Write((ushort)0); writer.Write((ushort)0); writer.Write(Date1980); writer.Write(0u); writer.Write(0u); writer.Write(0u); writer.Write((ushort)encoded.Length); writer.Write((ushort)0); writer.Write(encoded);
                active = new EntryStream(this, entry); return active;
            }
            catch { faulted = true; throw; }
        }
        private void Ready() { if (disposed) throw new ObjectDisposedException(nameof(StoredZipWriter)); if (faulted) throw new IOException("ZIP output previously failed."); }
        /// <summary>
        /// Passes only while position plus bytes stays at or below MaximumArchiveBytes, so later
        /// offsets and sizes fit in a uint.
        /// </summary>
        private void Fit(long bytes) { if (bytes < 0 || output.Position < 0 || output.Position > MaximumArchiveBytes - bytes) throw new InvalidOperationException("ZIP32 output size limit exceeded; no ZIP64 or truncated workbook is written."); }
        /// <summary>
        /// The CRC field sits 14 bytes into the local header (4 signature, then 2 each for version,
        /// flags, method, time and date). The compressed and uncompressed sizes follow and are
        /// equal for stored data, and the position is restored afterwards so the next header
        /// follows this entry's data.
        /// </summary>
        private void Finish(Entry entry, uint size, uint crc)
        {
            Ready();
            try { long end = output.Position; output.Position = entry.Offset + 14; writer.Write(crc); writer.Write(size); writer.Write(size); output.Position = end; entry.Size = size; entry.Crc = crc; entries.Add(entry); active = null; }
            catch { faulted = true; throw; }
        }
        /// <summary>
        /// A faulted writer returns without writing the directory; disposed is set either way, and
        /// the stream is not closed.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            try
            {
                if (faulted) return;
                if (active != null) throw new InvalidOperationException("ZIP entry is still open.");
                // Each central record is 46 bytes plus its name and the end record is 22; entries
                // named "a" and "bc" need 47 + 48 + 22 = 117 bytes.
                long central = 0; foreach (Entry e in entries) central += 46 + e.Name.Length; Fit(central + 22); uint start = checked((uint)output.Position);
                foreach (Entry e in entries)
                {
                    // Repeats the local header's version, flag, method, date, CRC and sizes, with
                    // no extra field, comment or attributes, then the local header's offset.
                    writer.Write(0x02014b50u); writer.Write(Version); writer.Write(Version); writer.Write(Utf8); writer.Write((ushort)0); writer.Write((ushort)0); writer.Write(Date1980); writer.Write(e.Crc); writer.Write(e.Size); writer.Write(e.Size); writer.Write((ushort)e.Name.Length); writer.Write((ushort)0); writer.Write((ushort)0); writer.Write((ushort)0); writer.Write((ushort)0); writer.Write(0u); writer.Write(e.Offset); writer.Write(e.Name);
                }
                // The end record names a single disk, entries.Count records (at most 64), the
                // directory's size and start offset, and no comment.
                writer.Write(0x06054b50u); writer.Write((ushort)0); writer.Write((ushort)0); writer.Write((ushort)entries.Count); writer.Write((ushort)entries.Count); writer.Write(checked((uint)central)); writer.Write(start); writer.Write((ushort)0); writer.Flush(); output.Flush();
            }
            catch { faulted = true; throw; }
            finally { disposed = true; }
        }
        /// <summary>
        /// Precomputes the same reflected CRC-32 for all 256 byte values so EntryStream needs one
        /// lookup per byte.
        /// </summary>
        private static uint[] MakeCrcTable() { uint[] t = new uint[256]; for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xedb88320u ^ (c >> 1) : c >> 1; t[n] = c; } return t; }
        private sealed class Entry { internal byte[] Name; internal uint Offset, Size, Crc; }
        /// <summary>
        /// Write-only, forward-only view of one entry that writes straight into the archive stream
        /// while keeping a running CRC and byte count.
        /// </summary>
        private sealed class EntryStream : Stream
        {
            private readonly StoredZipWriter owner; private readonly Entry entry; private uint size; private bool closed; private uint crc = 0xffffffffu;
            internal EntryStream(StoredZipWriter zip, Entry record) { owner = zip; entry = record; }
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            /// <summary>
            /// Becomes false once this entry is closed or the writer is disposed or faulted.
            /// </summary>
            public override bool CanWrite { get { return !closed && !owner.disposed && !owner.faulted; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Flush() { if (closed) throw new ObjectDisposedException("ZIP entry"); owner.Ready(); try { owner.output.Flush(); } catch { owner.faulted = true; throw; } }
            public override void Write(byte[] buffer, int offset, int count)
            {
                if (closed) throw new ObjectDisposedException("ZIP entry"); owner.Ready();
                if (buffer == null) throw new ArgumentNullException("buffer"); if (offset < 0 || count < 0 || offset > buffer.Length - count) throw new ArgumentOutOfRangeException();
                try
                {
                    // Checks both the archive's remaining room and the entry's own 32-bit size
                    // before any byte is written.
                    owner.Fit(count); if (size > MaximumArchiveBytes - count) throw new InvalidOperationException("ZIP entry size limit exceeded.");
                    owner.output.Write(buffer, offset, count);
                    // Covers exactly the bytes just written; the CRC stays inverted until Dispose
                    // hands it to Finish.
                    for (int i = offset; i < offset + count; i++) crc = CrcTable[(crc ^ buffer[i]) & 255] ^ (crc >> 8);
                    size = checked(size + (uint)count);
                }
                catch { owner.faulted = true; throw; }
            }
            /// <summary>
            /// Runs once. Closing with disposing true on a writer that is not faulted passes the
            /// finished CRC and size to Finish, which records the entry for the central directory;
            /// otherwise the entry is left unrecorded.
            /// </summary>
            protected override void Dispose(bool disposing) { if (closed) return; closed = true; if (disposing && !owner.faulted) owner.Finish(entry, size, crc ^ 0xffffffffu); base.Dispose(disposing); }
        }
    }
}
