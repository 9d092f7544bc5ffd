/*
 * Writes a schedule table as an Excel workbook or as one or more PNG page images, and checks PNG
 * streams. Both writers render into a uniquely named temporary file beside a free final name. They
 * move it into place only when complete and delete temporaries they created if something fails.
 * The image writer also removes pages already moved when a later page fails. ValidatePng walks the
 * whole PNG chunk structure with CRC-32 checks and also checks natively exported images.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Drawing;

namespace Rocks.ArrayFamilyByPath.MixedTables
{
    internal static class ScheduleTableFiles
    {
        /// <summary>
        /// Replaces each invalid file-name character with an underscore and trims spaces and
        /// trailing dots. Falls back to "schedule" when nothing is left and caps the result at 100
        /// characters.
        /// </summary>
        internal static string SafeName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var cleaned = new string((name ?? "schedule").Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');

            // For an empty result the length is 8, the length of the fallback itself, so the
            // fallback is returned whole.
            return (cleaned.Length == 0 ? "schedule" : cleaned).Substring(0, Math.Min(cleaned.Length == 0 ? 8 : cleaned.Length, 100));
        }

        /// <summary>
        /// Appends -2, -3 and so on until no file exists with that name; for example, if Doors.xlsx
        /// exists the result is Doors-2.xlsx.
        /// </summary>
        private static string NewPath(string folder, string name, string extension)
        {
            var path = Path.Combine(folder, name + extension);

            for (var i = 2; File.Exists(path); i++)
            {
                path = Path.Combine(folder, name + "-" + i + extension);
            }

            return path;
        }

        internal static string WriteWorkbook(string folder, string name, ScheduleTable table, ScheduleFileIo files = null)
        {
            files = files ?? new ScheduleFileIo();
            // The column count is the longest row; rows may be ragged, and each row writes only
            // the cells it has.
            var columns = table.Rows.Count == 0 ? 0 : table.Rows.Max(r => r.Length);
            // Checked against Excel's worksheet limits of 1,048,576 rows and 16,384 columns before
            // any file is created.
            if (table.Rows.Count > 1048576 || columns > 16384)
            {
                throw new InvalidOperationException("Schedule exceeds Excel worksheet dimensions.");
            }

            // Rejects the whole workbook rather than truncate any cell longer than Excel allows.
            if (table.Rows.SelectMany(r => r).Any(t => t != null && t.Length > 32767))
            {
                throw new InvalidOperationException("A cell exceeds Excel's 32767-character limit; no truncated workbook was created.");
            }
            var path = NewPath(folder, name, ".xlsx");
            // The temporary name sits beside the final one with a random token, so it does not
            // collide with an existing file.
            var temp = path + "." + files.Token() + ".tmp";
            // Set only after OpenNew has created the file, so the finally never deletes a file
            // this call did not create, as when CreateNew fails because the name is taken.
            var temporaryOwned = false;
            try
            {
                using (var stream = files.OpenNew(temp))
                {
                    temporaryOwned = true;
                    using (var zip = new StoredZipWriter(stream))
                    {
                        // The four fixed package parts declare the content types, point the
                        // package at the workbook and point the workbook at its single sheet,
                        // named Schedule.
                        Text(zip, "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
                        Text(zip, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                        Text(zip, "xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Schedule\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                        Text(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                        // The sheet XML is streamed cell by cell. CheckCharacters makes a
                        // character that is invalid in XML throw instead of producing a broken
                        // file.
                        using (var entry = zip.OpenEntry("xl/worksheets/sheet1.xml"))
                        using (var writer = XmlWriter.Create(entry, new XmlWriterSettings { Encoding = new UTF8Encoding(false), CheckCharacters = true }))
                        {
                            const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                            writer.WriteStartElement("worksheet", ns);
                            writer.WriteStartElement("sheetData", ns);
                            for (var rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
                            {
                                writer.WriteStartElement("row", ns);
                                // Row and cell references are 1-based: row index 0 becomes row 1
                                // and its first cell becomes A1.
                                writer.WriteAttributeString("r", (rowIndex + 1).ToString());
                                for (var column = 0; column < table.Rows[rowIndex].Length; column++)
                                {
                                    writer.WriteStartElement("c", ns);
                                    writer.WriteAttributeString("r", Column(column) + (rowIndex + 1));
                                    // Every cell is an inline string, so numbers are stored as
                                    // text and no shared-strings part is needed.
                                    writer.WriteAttributeString("t", "inlineStr");
                                    writer.WriteStartElement("is", ns); writer.WriteStartElement("t", ns);
                                    // xml:space="preserve" keeps leading and trailing spaces in
                                    // the cell text.
                                    writer.WriteAttributeString("xml", "space", null, "preserve");
                                    writer.WriteString(table.Rows[rowIndex][column] ?? "");
                                    writer.WriteEndElement(); writer.WriteEndElement(); writer.WriteEndElement();
                                }
                                writer.WriteEndElement();
                            }
                            writer.WriteEndElement(); writer.WriteEndElement();
                        }
                    }
                }
                // The move happens after every writer is disposed, so the archive is complete;
                // clearing the flag afterwards keeps the finally from touching the moved file.
                files.Move(temp, path);
                temporaryOwned = false;
            }
            finally
            {
                if (temporaryOwned && File.Exists(temp))
                {
                    files.Delete(temp);
                }
            }
            return path;
        }

        /// <summary>
        /// Needs a seekable stream. Rewinds to the start, checks the fixed eight-byte PNG
        /// signature, then reads chunks until IEND.
        /// </summary>
        internal static void ValidatePng(Stream stream)
        {
            stream.Position = 0;
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            foreach (var expected in signature)
            {
                if (stream.ReadByte() != expected)
                {
                    throw new IOException("PNG output was incomplete.");
                }
            }

            // The first chunk must be IHDR with 13 data bytes, and every chunk needs a matching
            // CRC. IEND must be empty, must follow at least one IDAT and must end the stream
            // exactly.
            var sawHeader = false;
            var sawData = false;
            while (true)
            {
                var length = ReadUInt(stream);
                var type = new byte[4];
                for (var i = 0; i < 4; i++)
                {
                    var next = stream.ReadByte();
                    if (next < 0)
                    {
                        throw new IOException("PNG output truncated.");
                    }
                    type[i] = (byte)next;
                }
                var name = System.Text.Encoding.ASCII.GetString(type);
                if (!sawHeader && (name != "IHDR" || length != 13))
                {
                    throw new IOException("PNG header missing.");
                }
                // CRC-32 as PNG uses it covers the chunk type and data but not the length; it
                // starts from all ones and is inverted at the end.
                var crc = uint.MaxValue;
                foreach (var b in type)
                {
                    crc = Crc(crc, b);
                }
                // The declared length plus the 4-byte CRC must fit in what remains, so a corrupt,
                // huge length fails at once instead of reading to the end.
                if (length > stream.Length - stream.Position - 4)
                {
                    throw new IOException("PNG chunk incomplete.");
                }
                for (uint i = 0; i < length; i++)
                {
                    var b = stream.ReadByte();
                    if (b < 0)
                    {
                        throw new IOException("PNG chunk truncated.");
                    }
                    crc = Crc(crc, (byte)b);
                }
                if ((crc ^ uint.MaxValue) != ReadUInt(stream))
                {
                    throw new IOException("PNG write integrity failed.");
                }
                sawHeader = true;
                if (name == "IDAT")
                {
                    sawData = true;
                }

                if (name == "IEND")
                {
                    if (length != 0 || !sawData || stream.Position != stream.Length)
                    {
                        throw new IOException("PNG final chunk invalid.");
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Big-endian, as PNG stores lengths and CRCs; for example, the bytes 0, 0, 0, 13 give 13.
        /// </summary>
        private static uint ReadUInt(Stream stream)
        {
            uint value = 0;
            for (var i = 0; i < 4; i++)
            {
                var next = stream.ReadByte();
                if (next < 0)
                {
                    throw new IOException("PNG output truncated.");
                }
                value = (value << 8) | (uint)next;
            }
            return value;
        }

        /// <summary>
        /// Processes one byte of reflected CRC-32 with the standard polynomial, bit by bit and
        /// without a lookup table.
        /// </summary>
        private static uint Crc(uint crc, byte value)
        {
            crc ^= value;
            for (var i = 0; i < 8; i++)
            {
                crc = (crc & 1) != 0 ? 0xedb88320 ^ (crc >> 1) : crc >> 1;
            }
            return crc;
        }

        /// <summary>
        /// Converts a zero-based column index to Excel letters in bijective base 26. 0 gives A and
        /// 25 gives Z. 26 gives AA, because index 27 yields A and then 1 yields A. 27 gives AB.
        /// </summary>
        private static string Column(int index)
        {
            var value = ""; index++;
            for (; index > 0; index = (index - 1) / 26)
            {
                value = (char)(65 + (index - 1) % 26) + value;
            }
            return value;
        }

        /// <summary>
        /// Writes one whole zip entry as UTF-8 without a byte-order mark; disposing the writer also
        /// disposes the entry stream.
        /// </summary>
        private static void Text(StoredZipWriter zip, string path, string text)
        {
            using (var stream = new StreamWriter(zip.OpenEntry(path), new UTF8Encoding(false))) { stream.Write(text); }
        }

        /// <summary>
        /// Renders the table as pages in Calibri 11 with 240-pixel columns and returns the final
        /// paths joined by "; ". Every page is written and validated as a temporary file before any
        /// page is moved. A failure while rendering therefore leaves no final page, and a failure
        /// while moving deletes the pages already moved.
        /// </summary>
        internal static string WriteImages(string folder, string name, ScheduleTable table, ScheduleFileIo files = null)
        {
            files = files ?? new ScheduleFileIo();
            if (table.Rows.Count == 0)
            {
                throw new InvalidOperationException("No schedule rows.");
            }

            var columns = table.Rows.Max(r => r.Length);
            // Limited to 1–32 columns, which caps the width at 24 + 32 × 240 + 24 = 7728 pixels.
            if (columns == 0 || columns > 32)
            {
                throw new InvalidOperationException("PNG table export supports 1–32 columns; use Excel for wider schedules.");
            }
            const int h = 32, w = 240;
            // 24-pixel margins on each side; for example, 3 columns give 768 pixels.
            var width = 24 + columns * w + 24;
            var heights = new List<int>();
            var pages = new List<Tuple<int, int, int>>();
            using (var font = new Font("Calibri", 11))
            using (var sizer = new Bitmap(1, 1))
            using (var graphics = Graphics.FromImage(sizer))
            {
                foreach (var row in table.Rows)
                {
                    var height = h;
                    foreach (var text in row)
                    {
                        // Each row is as tall as its tallest cell. Text is measured wrapped to the
                        // 224-pixel inner width, with 8 pixels of padding above and below, and
                        // never less than 32 pixels.
                        height = Math.Max(height, (int)Math.Ceiling(graphics.MeasureString(text ?? "", font, w - 16).Height) + 16);
                    }
                    // Each page has 96 pixels of fixed space (rows start at y = 72, leaving 24
                    // below). A row taller than 12000 − 96 could never fit on a 12000-pixel page.
                    if (height > 12000 - 96)
                    {
                        throw new InvalidOperationException("A row exceeds PNG page height; use Excel. No truncated image was created.");
                    }
                    heights.Add(height);
                }

                // Finite rasters are separate cumulative page images rather than impossible monolithic bitmaps.
                var start = 0;
                var pageHeight = 96;
                for (var row = 0; row < heights.Count; row++)
                {
                    // Starts a new page before a row that would push the page past 12000 pixels,
                    // but only when the page already holds a row. Example: row heights 6000 and
                    // 6000 give page (0, 1, 6096) and then (1, 2, 6096), because 6096 + 6000
                    // exceeds 12000.
                    if (pageHeight + heights[row] > 12000 && row > start)
                    {
                        pages.Add(Tuple.Create(start, row, pageHeight));
                        start = row;
                        pageHeight = 96;
                    }
                    pageHeight += heights[row];
                }
                // The last page is always added, so even a one-row table yields one tuple of first
                // row, exclusive end row and pixel height.
                pages.Add(Tuple.Create(start, heights.Count, pageHeight));
            }

            var paths = new List<string>();
            var owned = new List<OwnedImage>();
            try
            {
                for (var page = 0; page < pages.Count; page++)
                {
                    // Part suffixes appear only when there are several pages, giving
                    // Doors-part1.png and Doors-part2.png; a single page is just Doors.png.
                    var final = NewPath(folder, name + (pages.Count > 1 ? "-part" + (page + 1) : ""), ".png");
                    var temporary = final + "." + files.Token() + ".tmp";
                    var record = new OwnedImage { Temporary = temporary, Final = final };
                    owned.Add(record);
                    // Each bitmap is exactly its page's computed height. The title is drawn in a
                    // 40-pixel band starting at y = 24, and rows start at y = 72.
                    using (var bitmap = new Bitmap(width, pages[page].Item3))
                    using (var graphics = Graphics.FromImage(bitmap))
                    using (var font = new Font("Calibri", 11))
                    {
                        graphics.Clear(Color.White);
                        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        graphics.DrawString(table.Title ?? "Schedule", font, Brushes.Black, new RectangleF(24, 24, width - 48, 40));
                        var y = 72;
                        for (var r = pages[page].Item1; r < pages[page].Item2; r++)
                        {
                            for (var col = 0; col < columns; col++)
                            {
                                var rect = new Rectangle(24 + col * w, y, w, heights[r]); graphics.DrawRectangle(Pens.Gray, rect);
                                // Every column gets a bordered box, but text is drawn only where
                                // the row has that cell, so short rows show empty boxes.
                                if (col < table.Rows[r].Length) { graphics.DrawString(table.Rows[r][col] ?? "", font, Brushes.Black, new RectangleF(rect.X + 8, rect.Y + 8, rect.Width - 16, rect.Height - 16)); }
                            }
                            y += heights[r];
                        }
                        using (var stream = files.OpenNew(temporary))
                        {
                            // Marked as owned only after OpenNew has succeeded, the same rule the
                            // workbook writer follows.
                            record.TemporaryOwned = true;
                            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                            stream.Flush();
                            // Flushed and then validated through the same read-write stream before
                            // the temporary file is closed, so a bad encode fails before any page
                            // is moved.
                            ValidatePng(stream);
                        }
                    }
                }
                // Pages are moved only after every page has rendered and passed validation.
                foreach (var record in owned)
                {
                    files.Move(record.Temporary, record.Final);
                    record.TemporaryOwned = false;
                    record.Published = true;
                    paths.Add(record.Final);
                }
                return string.Join("; ", paths);
            }
            catch
            {
                // Deletes pages already moved to their final names, so a failed run leaves no
                // partial set of pages, then rethrows.
                foreach (var record in owned)
                {
                    if (record.Published && File.Exists(record.Final))
                    {
                        files.Delete(record.Final);
                    }
                }
                throw;
            }
            finally
            {
                // Removes the temporary files still owned, whether the run succeeded or failed.
                foreach (var record in owned)
                {
                    if (record.TemporaryOwned && File.Exists(record.Temporary))
                    {
                        files.Delete(record.Temporary);
                    }
                }
            }
        }

        /// <summary>
        /// Tracks one page's temporary and final paths, and whether each is currently owned by this
        /// call.
        /// </summary>
        private sealed class OwnedImage
        {
            internal string Temporary;
            internal string Final;
            internal bool TemporaryOwned;
            internal bool Published;
        }
    }
}
