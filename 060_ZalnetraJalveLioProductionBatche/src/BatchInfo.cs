/*
 * Packs one issued production batch into a Base64 binary record that can be saved to disk, read
 * back with integrity checks, and merged into a batch register. On import, ImportBatchScan is
 * stepped until it reports completion, collecting the batch's current pieces and any issued
 * identities that still exist elsewhere in the model. BatchInfoReport pairs issued and current
 * pieces by unique id, classifies each pair, and counts how the file relates to the prior recorded
 * issue. BatchInfoDialog shows those rows with a status filter. Apply folds the snapshot into the
 * register and returns the earlier issue, which BatchInfoHistory can store alongside the new
 * snapshot in extensible storage.
 */
namespace Zalnetra.JalveLio.ProductionBatches
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Windows.Forms;
    using Autodesk.Revit.DB.ExtensibleStorage;

    /// <summary>A portable Batch Info file for one issued production batch.</summary>
    internal sealed class BatchInfo
    {
        /// <summary>
        /// Prefix that marks a companion model field derived from a physical field; MaterialModel
        /// adds it and PhysicalKey strips it.
        /// </summary>
        internal const string MaterialModelPrefix = "M:";
        /// <summary>
        /// Project name and identity of the model the file came from; BatchInfoReport treats an
        /// equal, non-empty identity as proof that both models are the same project.
        /// </summary>
        internal readonly string SourceProject;
        internal readonly string SourceIdentity;
        internal readonly BatchIssue Issue;
        /// <summary>
        /// Fields compared piece by piece on import; Decode rejects files whose keys repeat.
        /// </summary>
        internal readonly BatchField[] CompareFields;
        /// <summary>
        /// Field whose value is shown as the issued type in the dialog; the dialog tolerates null
        /// here.
        /// </summary>
        internal readonly BatchField TypeCode;

        internal BatchInfo(string project, string identity, BatchIssue issue, BatchField[] compareFields, BatchField typeCode)
        {
            this.SourceProject = project;
            this.SourceIdentity = identity;
            this.Issue = issue;
            this.CompareFields = compareFields;
            this.TypeCode = typeCode;
        }

        /// <summary>
        /// For a field with key "Finish" and label "Finish", this yields key "M:Finish" and label
        /// "Finish · Model".
        /// </summary>
        internal static BatchField MaterialModel(BatchField field) { return new BatchField(MaterialModelPrefix + field.Key, field.Label + " · Model"); }
        /// <summary>
        /// The prefix is matched ordinally: "M:Finish" gives "Finish", while a key without the
        /// prefix is returned unchanged.
        /// </summary>
        internal static string PhysicalKey(string fieldKey) { return fieldKey.StartsWith(MaterialModelPrefix, StringComparison.Ordinal) ? fieldKey.Substring(MaterialModelPrefix.Length) : fieldKey; }

        /// <summary>
        /// The write order is header, project, identity, register text, field count, fields, type
        /// code, and Decode reads in exactly this order. The issue is wrapped in a one-batch
        /// register so the register serializer carries both the issue and its settings.
        /// </summary>
        internal string Encode()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                // Decode rejects any stream that does not start with this exact string, so
                // changing it makes existing files unreadable.
                writer.Write("ZENTANOR Batch Info/1");
                writer.Write(this.SourceProject);
                writer.Write(this.SourceIdentity);
                BatchRegister register = new BatchRegister();
                register.Settings = this.Issue.Settings;
                register.Batches.Add(new ProductionBatch { Sequence = 1, Number = this.Issue.Number, Name = this.Issue.Name, Date = this.Issue.Date, Issued = true, Issue = this.Issue });
                // The whole register is embedded as one length-prefixed string inside the outer
                // binary stream.
                writer.Write(BatchRegisterData.Write(register));
                writer.Write(this.CompareFields.Length);
                foreach (BatchField field in this.CompareFields) BatchRegisterData.WriteField(writer, field);
                BatchRegisterData.WriteField(writer, this.TypeCode);
                // Flushing first ensures the writer's buffered bytes are in the stream before
                // ToArray copies it.
                writer.Flush();
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// Bad Base64 throws FormatException, and a truncated stream throws EndOfStreamException
        /// from the reader, before the checks below run.
        /// </summary>
        internal static BatchInfo Decode(string data)
        {
            using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(data), false))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                if (reader.ReadString() != "ZENTANOR Batch Info/1") throw new InvalidDataException("This is not a supported Batch Info file.");
                string project = reader.ReadString();
                string identity = reader.ReadString();
                // SingleOrDefault gives null when the register holds no batch, and throws when it
                // holds more than one.
                ProductionBatch batch = BatchRegisterData.Read(reader.ReadString()).Batches.SingleOrDefault();
                // Each field is read in sequence from the same reader, so the stored count must
                // match the records that follow.
                BatchField[] fields = Enumerable.Range(0, BatchRegisterData.ReadCount(reader)).Select(i => BatchRegisterData.ReadField(reader)).ToArray();
                BatchField type = BatchRegisterData.ReadField(reader);
                // The file is accepted only when it holds one issued batch with a non-blank
                // number, no null or repeated field keys, non-blank and unique piece ids, and no
                // trailing bytes. Unique ids matter because Apply and BatchInfoReport key
                // dictionaries on them.
                if (batch == null || batch.Issue == null || !batch.Issued || string.IsNullOrWhiteSpace(batch.Issue.Number) ||
                    fields.Any(field => field == null) || fields.Select(field => field.Key).Distinct().Count() != fields.Length ||
                    batch.Issue.Pieces.Any(piece => string.IsNullOrWhiteSpace(piece.UniqueId)) || batch.Issue.Pieces.Select(piece => piece.UniqueId).Distinct().Count() != batch.Issue.Pieces.Length || stream.Position != stream.Length)
                    throw new InvalidDataException("The Batch Info file is incomplete or contains repeated records.");
                return new BatchInfo(project, identity, batch.Issue, fields, type);
            }
        }

        /// <summary>
        /// Content goes to a randomly named temporary file in the destination's own folder, which
        /// then replaces or becomes the destination. A failed write therefore never leaves a
        /// half-written destination file.
        /// </summary>
        internal void Save(string path)
        {
            string destination = Path.GetFullPath(path);
            // Keeping the temporary file in the same directory lets File.Replace or File.Move swap
            // it in without crossing volumes.
            string temporary = Path.Combine(Path.GetDirectoryName(destination), Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(temporary, this.Encode(), new UTF8Encoding(false));
                // File.Replace needs an existing target, so a new destination is moved into place
                // instead; a null backup path keeps no copy of the old file.
                if (File.Exists(destination)) File.Replace(temporary, destination, null); else File.Move(temporary, destination);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>Records this issued snapshot without revising the model merely because it is read from disk.</summary>
        internal BatchIssue Apply(BatchRegister register)
        {
            // When the register has no batch with this number, AddOrEdit creates one at index 0
            // with the file's number and date, and the lookup is repeated to fetch it.
            ProductionBatch batch = register.Batches.SingleOrDefault(item => item.Number == this.Issue.Number);
            if (batch == null) { register.AddOrEdit(0, this.Issue.Number, this.Issue.Date); batch = register.Batches.Single(item => item.Number == this.Issue.Number); }
            // The earlier issue is returned to the caller and is null when the batch had never
            // been issued.
            BatchIssue previous = batch.Issue;
            if (previous == null) batch.Issue = this.Issue;
            else
            {
                // Pieces that are in the previous issue but not in the file stay in the
                // dictionary, so the merged issue is a union of both.
                Dictionary<string, BatchPiece> pieces = previous.Pieces.ToDictionary(piece => piece.UniqueId, StringComparer.Ordinal);
                foreach (BatchPiece piece in this.Issue.Pieces)
                {
                    Dictionary<string, BatchValue> values;
                    BatchPiece old;
                    if (pieces.TryGetValue(piece.UniqueId, out old)) values = new Dictionary<string, BatchValue>(old.Values, StringComparer.Ordinal); else values = new Dictionary<string, BatchValue>(StringComparer.Ordinal);
                    // Every key the file's settings or compare fields cover is cleared, except the
                    // Revit unique id, so a value the file leaves empty does not survive from the
                    // old record. Keys the file does not cover are kept. Example: old {A:1, B:2,
                    // X:9}, file covers A and B, incoming {A:3}, result {X:9, A:3}.
                    foreach (BatchField field in this.Issue.Settings.Fields().Concat(this.CompareFields).Where(field => field.Key != BatchField.RevitUniqueId.Key)) values.Remove(field.Key);
                    foreach (KeyValuePair<string, BatchValue> value in piece.Values) values[value.Key] = value.Value;
                    pieces[piece.UniqueId] = new BatchPiece(piece.UniqueId, piece.ElementId, values);
                }
                // The file supplies category, membership, grouping and sort. Columns are the union
                // of new then old, deduplicated by key with the first seen kept, so the file's
                // column wins.
                BatchSettings settings = new BatchSettings { Category = this.Issue.Settings.Category, Membership = this.Issue.Settings.Membership, Group = this.Issue.Settings.Group, Columns = this.Issue.Settings.Columns.Concat(previous.Settings.Columns).GroupBy(field => field.Key).Select(group => group.First()).ToArray(), Sort = this.Issue.Settings.Sort };
                // Ordinal ordering by unique id gives the merged pieces a stable order regardless
                // of dictionary enumeration.
                batch.Issue = new BatchIssue { Number = this.Issue.Number, Name = this.Issue.Name, Date = this.Issue.Date, Settings = settings, Pieces = pieces.Values.OrderBy(piece => piece.UniqueId, StringComparer.Ordinal).ToArray() };
            }
            // The batch is marked issued on both the new-issue and merge paths.
            batch.Issued = true;
            return previous;
        }
    }

    /// <summary>
    /// One comparison result; Issued is null for a piece found only now, and Current is null for an
    /// issued piece not found in the batch.
    /// </summary>
    internal sealed class BatchInfoRow
    {
        internal readonly BatchInfoStatus Status;
        internal readonly BatchPiece Issued;
        internal readonly BatchPiece Current;
        internal readonly string Details;
        internal BatchInfoRow(BatchInfoStatus status, BatchPiece issued, BatchPiece current, string details) { this.Status = status; this.Issued = issued; this.Current = current; this.Details = details; }
        /// <summary>
        /// Every row BatchInfoReport builds has at least one side set, and the issued id is
        /// preferred when both exist.
        /// </summary>
        internal string UniqueId { get { return (this.Issued ?? this.Current).UniqueId; } }
    }

    /// <summary>
    /// Classifies every issued and current piece and counts the file against the previously
    /// recorded issue.
    /// </summary>
    internal sealed class BatchInfoReport
    {
        internal readonly BatchInfo Incoming;
        internal readonly BatchInfoRow[] Rows;
        internal readonly int PreviouslyRecorded;
        internal readonly int Additional;
        internal readonly int ExistingOnly;
        internal readonly bool SameProject;

        internal BatchInfoReport(BatchInfo incoming, string currentIdentity, BatchPiece[] current, HashSet<string> outsideBatch, HashSet<string> comparableFields, BatchIssue previous)
        {
            this.Incoming = incoming;
            Dictionary<string, BatchPiece> old = incoming.Issue.Pieces.ToDictionary(piece => piece.UniqueId, StringComparer.Ordinal);
            Dictionary<string, BatchPiece> now = current.ToDictionary(piece => piece.UniqueId, StringComparer.Ordinal);
            // The models count as the same project when identities match, when any issued id
            // appears in the current batch, or when any was found outside it. Otherwise unmatched
            // pieces become Review rather than Missing or New, because ids cannot be trusted
            // across models.
            this.SameProject = (!String.IsNullOrEmpty(currentIdentity) && incoming.SourceIdentity == currentIdentity) || old.Keys.Any(now.ContainsKey) || outsideBatch.Count > 0;
            List<BatchInfoRow> rows = new List<BatchInfoRow>();
            // Issued pieces come first in file order, followed by current pieces that the file
            // does not list.
            foreach (BatchPiece piece in incoming.Issue.Pieces)
            {
                BatchPiece live;
                if (now.TryGetValue(piece.UniqueId, out live)) rows.Add(Compare(piece, live, incoming.CompareFields, comparableFields));
                else if (outsideBatch.Contains(piece.UniqueId)) rows.Add(new BatchInfoRow(BatchInfoStatus.Review, piece, null, "Piece still exists outside the selected batch."));
                else rows.Add(new BatchInfoRow(this.SameProject ? BatchInfoStatus.Missing : BatchInfoStatus.Review, piece, null, this.SameProject ? "Issued element could not be found in the current model." : "Source and current model identities could not be matched."));
            }
            foreach (BatchPiece piece in current.Where(piece => !old.ContainsKey(piece.UniqueId))) rows.Add(new BatchInfoRow(this.SameProject ? BatchInfoStatus.New : BatchInfoStatus.Review, null, piece, this.SameProject ? "Current piece was absent from this issued file." : "Current piece has no confirmed match in the issued file."));
            this.Rows = rows.ToArray();
            // Example: previous ids {a,b} and file ids {b,c} give 2 already recorded, 1 to add
            // (c), and 1 kept only from the previous record (a), which matches what Apply's merge
            // produces.
            HashSet<string> known = new HashSet<string>(previous == null ? new string[0] : previous.Pieces.Select(piece => piece.UniqueId), StringComparer.Ordinal);
            this.PreviouslyRecorded = known.Count;
            this.Additional = old.Keys.Count(key => !known.Contains(key));
            this.ExistingOnly = known.Count(key => !old.ContainsKey(key));
        }

        /// <summary>
        /// Values are compared through BatchRegister.ValueKey, and fields absent from the available
        /// set are reported rather than compared.
        /// </summary>
        private static BatchInfoRow Compare(BatchPiece issued, BatchPiece current, BatchField[] fields, HashSet<string> available)
        {
            List<string> differences = new List<string>();
            List<string> unavailable = new List<string>();
            foreach (BatchField field in fields)
            {
                BatchValue expected = issued.Get(field.Key), actual = current.Get(field.Key);
                // A field the current scan cannot read is never treated as a difference.
                if (!available.Contains(field.Key)) unavailable.Add(field.Label);
                else if (BatchRegister.ValueKey(expected) != BatchRegister.ValueKey(actual)) differences.Add(field.Label + " · " + Display(expected) + " → " + Display(actual));
            }
            // Any real difference makes the row Modified. Each difference becomes one line such as
            // "Label · old → new", followed by lines for unavailable fields.
            if (differences.Count > 0) return new BatchInfoRow(BatchInfoStatus.Modified, issued, current, String.Join(Environment.NewLine, differences.Concat(unavailable.Select(field => "Unavailable: " + field))));
            // Without differences, the row needs review when a field was unavailable or when every
            // compared field is empty on both sides. An empty compare list also lands here.
            if (unavailable.Count > 0 || !fields.Any(field => issued.Get(field.Key) != null || current.Get(field.Key) != null)) return new BatchInfoRow(BatchInfoStatus.Review, issued, current, unavailable.Count == 0 ? "No recorded specification values are available for this piece." : "Unavailable specification fields: " + String.Join(", ", unavailable));
            return new BatchInfoRow(BatchInfoStatus.Matching, issued, current, "Recorded specification values match.");
        }

        /// <summary>
        /// A missing value is shown as "(empty)" so that it differs visibly from an empty text
        /// value.
        /// </summary>
        private static string Display(BatchValue value) { return value == null ? "(empty)" : value.Text; }
    }

    /// <summary>
    /// Modal summary of a BatchInfoReport whose OK result means the user chose to update the issued
    /// batch info.
    /// </summary>
    internal sealed class BatchInfoDialog : CodingWindow
    {
        private readonly BatchInfoReport report;
        private readonly ComboBox filter;
        private readonly DataGridView grid;
        private readonly TextBox details;
        internal BatchInfoDialog(string currentProject, BatchInfoReport report)
            : base("Import Batch Info", new Size(1064, 612), new[] { 28, 28, 8, 36, 8, 32, 0, 8, 88, 8, 36, 8, 36 })
        {
            this.report = report;
            this.Body.Controls.Add(BatchLayout.Label("Batch " + report.Incoming.Issue.Number + " · " + report.Incoming.Issue.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), true), 0, 0);
            this.Body.Controls.Add(BatchLayout.Label("From " + report.Incoming.SourceProject + "   →   " + currentProject, false), 0, 1);
            // A lookup returns an empty sequence for a status with no rows, so each count falls
            // back to zero.
            ILookup<BatchInfoStatus, BatchInfoRow> counts = report.Rows.ToLookup(row => row.Status);
            this.Body.Controls.Add(BatchLayout.Label(String.Format("{0:N0} matching · {1:N0} modified · {2:N0} missing · {3:N0} new · {4:N0} to review", counts[BatchInfoStatus.Matching].Count(), counts[BatchInfoStatus.Modified].Count(), counts[BatchInfoStatus.Missing].Count(), counts[BatchInfoStatus.New].Count(), counts[BatchInfoStatus.Review].Count()), true), 0, 3);
            this.filter = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, Margin = Padding.Empty, AccessibleName = "Filter comparison by status" };
            this.filter.Items.Add("All results");
            // Index 0 means all rows; the remaining items are boxed enum values that ShowRows
            // matches against each row's status with Object.Equals.
            this.filter.Items.AddRange(Enum.GetValues(typeof(BatchInfoStatus)).Cast<object>().ToArray());
            this.filter.SelectedIndex = 0;
            this.Body.Controls.Add(this.filter, 0, 5);
            this.grid = Grid("Status", "Issued element", "Current element", "Issued type", "Details");
            this.grid.Columns[4].FillWeight = 260F;
            this.Body.Controls.Add(this.grid, 0, 6);
            this.details = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, Margin = Padding.Empty, ScrollBars = ScrollBars.Both, WordWrap = false };
            this.Body.Controls.Add(this.details, 0, 8);
            this.Body.Controls.Add(BatchLayout.Label(String.Format("Issued register · {0:N0} already recorded · {1:N0} to add · {2:N0} kept from the previous record", report.PreviouslyRecorded, report.Additional, report.ExistingOnly), false), 0, 10);
            TableLayoutPanel buttons = BatchLayout.ActionRow("Update Issued Batch Info", "Cancel");
            // The first action button closes the dialog with OK.
            Wire(buttons, 0, delegate { this.DialogResult = System.Windows.Forms.DialogResult.OK; });
            // The second control in the action row is the cancel button, and it also serves as the
            // Escape-key button.
            Button cancel = (Button)buttons.Controls[1];
            cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelButton = cancel;
            this.Body.Controls.Add(buttons, 0, 12);
            // Handlers are attached after all controls exist, and ShowRows is then called once to
            // fill the grid.
            this.filter.SelectedIndexChanged += delegate { this.ShowRows(); };
            this.grid.SelectionChanged += delegate { this.ShowDetails(); };
            this.ShowRows();
            this.Complete(new Size(832, 528));
        }

        private void ShowRows()
        {
            // Rows are rebuilt from the report on every filter change rather than hidden in place.
            this.grid.Rows.Clear();
            foreach (BatchInfoRow row in this.report.Rows.Where(row => this.filter.SelectedIndex == 0 || Object.Equals(this.filter.SelectedItem, row.Status)))
            {
                BatchValue type = row.Issued == null || this.report.Incoming.TypeCode == null ? null : row.Issued.Get(this.report.Incoming.TypeCode.Key);
                // Only the first line of a multi-line detail fits the grid cell, while the text
                // box shows the full detail.
                int index = this.grid.Rows.Add(row.Status, row.Issued == null ? "" : row.Issued.ElementId, row.Current == null ? "" : row.Current.ElementId, type == null ? "" : type.Text, row.Details.Split(new[] { Environment.NewLine }, StringSplitOptions.None)[0]);
                // The tag keeps the source row so ShowDetails can recover it from the grid
                // selection.
                this.grid.Rows[index].Tag = row;
                DataGridViewCell status = this.grid.Rows[index].Cells[0];
                status.Style.ForeColor = ColorFor(row.Status); status.Style.SelectionForeColor = status.Style.ForeColor;
            }
            // ShowDetails is called explicitly because an empty filter result selects nothing and
            // may raise no selection event.
            if (this.grid.RowCount > 0) this.grid.CurrentCell = this.grid.Rows[0].Cells[0];
            this.ShowDetails();
        }

        private void ShowDetails()
        {
            // With no current row, the details box is cleared.
            BatchInfoRow row = this.grid.CurrentRow == null ? null : this.grid.CurrentRow.Tag as BatchInfoRow;
            this.details.Text = row == null ? "" : row.UniqueId + Environment.NewLine + row.Details;
        }

        /// <summary>
        /// New and Review fall through to the primary text color.
        /// </summary>
        private static Color ColorFor(BatchInfoStatus status) { switch (status) { case BatchInfoStatus.Matching: return Rocks.ArrayFamilyByPath.ZalnetraUi.Positive; case BatchInfoStatus.Modified: return Rocks.ArrayFamilyByPath.ZalnetraUi.Accent; case BatchInfoStatus.Missing: return Rocks.ArrayFamilyByPath.ZalnetraUi.Danger; default: return Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary; } }
    }

    /// <summary>Reads current membership and checks only the issued identities absent from that batch.</summary>
    internal sealed class ImportBatchScan : IBatchScan
    {
        private readonly BatchScan membership;
        private readonly BatchInfo source;
        private BatchPiece[] current;
        /// <summary>
        /// Null until the membership scan finishes; Status and Step use that to tell which phase is
        /// running.
        /// </summary>
        private string[] unmatched;
        /// <summary>
        /// Position in the unmatched list, kept across calls so the lookup can resume.
        /// </summary>
        private int index;
        internal BatchPiece[] Current { get { return this.current; } }
        /// <summary>
        /// Reports the membership scan's progress until the identity check starts, then shows
        /// checked against total.
        /// </summary>
        public string Status { get { return this.unmatched == null ? this.membership.Status : String.Format("Checking issued identities · {0:N0} / {1:N0}", this.index, this.unmatched.Length); } }
        internal readonly HashSet<string> OutsideBatch = new HashSet<string>(StringComparer.Ordinal);

        internal ImportBatchScan(Autodesk.Revit.DB.Document document, BatchSettings settings, BatchInfo source, IEnumerable<BatchField> codingFields)
        {
            this.source = source;
            // The scan receives a batch list holding only the issued number, so found pieces are
            // grouped under that number. It also receives the compare, settings and coding fields
            // so their values are read.
            this.membership = new BatchScan(document, settings, new[] { new ProductionBatch { Number = source.Issue.Number } }, false, source.CompareFields.Concat(source.Issue.Settings.Fields()).Concat(codingFields));
        }

        public bool Step(Autodesk.Revit.DB.Document document)
        {
            // First phase: let the membership scan advance, and on completion fix the current
            // pieces and the issued ids missing from them. It returns false when ids remain, so
            // the lookup starts on the next call.
            if (this.unmatched == null)
            {
                if (!this.membership.Step(document)) return false;
                List<BatchPiece> pieces;
                // When no piece falls under the number, the shared empty array is used.
                this.current = this.membership.Pieces.TryGetValue(this.source.Issue.Number, out pieces) ? pieces.ToArray() : BatchRegister.EmptyPieces;
                HashSet<string> known = new HashSet<string>(this.current.Select(piece => piece.UniqueId), StringComparer.Ordinal);
                this.unmatched = this.source.Issue.Pieces.Where(piece => !known.Contains(piece.UniqueId)).Select(piece => piece.UniqueId).ToArray();
                if (this.unmatched.Length > 0) return false;
            }
            // Each call checks ids until about 24 ms have passed, so long lists are spread across
            // calls. With no unmatched ids, this falls straight through and completes.
            Stopwatch clock = Stopwatch.StartNew();
            while (this.index < this.unmatched.Length)
            {
                string unique = this.unmatched[this.index++];
                if (document.GetElement(unique) != null) this.OutsideBatch.Add(unique);
                // The time check runs after a lookup, so each call still makes progress on at
                // least one id.
                if (clock.ElapsedMilliseconds >= 24) break;
            }
            return this.index == this.unmatched.Length;
        }
    }

    /// <summary>Document-local history of issued batches whose schedules also exist elsewhere.</summary>
    internal static class BatchInfoHistory
    {
        /// <summary>
        /// Fixed schema id; stored data can be found again only while it stays the same.
        /// </summary>
        private static readonly Guid SchemaId = new Guid("6097bb62-d1db-4d48-a710-8a8c077894d8");
        private const string Field = "IssueSources";

        internal static void Record(DataStorage store, BatchInfo source, BatchIssue previous, string project, string identity)
        {
            // The schema is created on first use with public read and write access and one string
            // field.
            Schema schema = Schema.Lookup(SchemaId);
            if (schema == null)
            {
                SchemaBuilder builder = new SchemaBuilder(SchemaId);
                builder.SetSchemaName("ZENTANORProductionBatchInfoHistory");
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField(Field, typeof(string));
                schema = builder.Finish();
            }
            Autodesk.Revit.DB.ExtensibleStorage.Field fieldDefinition = schema.GetField(Field);
            Entity entity = store.GetEntity(schema);
            // Snapshots are stored newline-separated; Base64 contains no newline, so splitting
            // cannot break an entry.
            List<string> values = entity.IsValid() ? entity.Get<string>(fieldDefinition).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList() : new List<string>();
            // The previous issue is encoded with no compare fields and a null type code, and it is
            // added only once. Re-importing the same file therefore does not grow the history.
            if (previous != null) { string encoded = new BatchInfo(project, identity, previous, new BatchField[0], null).Encode(); if (!values.Contains(encoded)) values.Add(encoded); }
            string current = source.Encode();
            if (!values.Contains(current)) values.Add(current);
            // A fresh entity replaces the stored one; SetEntity changes the document, so it must
            // run inside an open Revit transaction.
            Entity output = new Entity(schema);
            output.Set<string>(fieldDefinition, String.Join("\n", values));
            store.SetEntity(output);
        }
    }
}
