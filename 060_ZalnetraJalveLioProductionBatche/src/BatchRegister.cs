/*
 * Models the production batch register and compares an issued batch's saved pieces with the pieces
 * now in the model. ProductionBatch carries a batch's details and, once issued, a BatchIssue
 * snapshot of settings and pieces. BatchRegister edits batches and takes that snapshot on the
 * first issue. Differences then counts added, missing and changed pieces through ValueKey, and
 * Compare orders values for sorting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using RMessageBox = Autodesk.Revit.UI.TaskDialog;

namespace Zalnetra.JalveLio.ProductionBatches
{
    /// <summary>
    /// Key is the identity used for change detection, and Text is what is shown. Number, when
    /// present, enables numeric sorting and formatting.
    /// </summary>
    internal sealed class BatchValue
    {
        internal readonly string Text;
        internal readonly string Key;
        internal readonly double? Number;

        internal BatchValue(string text, string key, double? number = null)
        {
            Text = text;
            Key = key;
            Number = number;
        }
    }

    internal sealed class BatchPiece
    {
        internal readonly string UniqueId;
        internal readonly string ElementId;
        internal readonly Dictionary<string, BatchValue> Values;

        internal BatchPiece(string uniqueId, string elementId,
            Dictionary<string, BatchValue> values)
        {
            UniqueId = uniqueId;
            ElementId = elementId;
            Values = values;
        }

        internal BatchValue Get(string key)
        {
            if (key == BatchField.RevitUniqueId.Key)
            { return new BatchValue(UniqueId, "s:" + UniqueId, null); }
            BatchValue value;
            // A missing key yields null, which ValueKey treats as an empty key and Compare sorts
            // last.
            return Values.TryGetValue(key, out value) ? value : null;
        }
    }

    internal sealed class BatchIssue
    {
        internal string Number;
        internal string Name;
        internal DateTime Date;
        internal BatchSettings Settings;
        internal BatchPiece[] Pieces;
    }

    internal sealed class ProductionBatch
    {
        internal int Sequence;
        internal string Number;
        internal string Name;
        internal DateTime Date;
        internal bool Issued;
        internal BatchIssue Issue;
    }

    internal sealed class BatchRegister
    {
        internal static readonly BatchPiece[] EmptyPieces = new BatchPiece[0];

        internal BatchSettings Settings = new BatchSettings();
        internal readonly List<ProductionBatch> Batches = new List<ProductionBatch>();
        internal string Revision;

        internal void AddOrEdit(int sequence, string number, DateTime date)
        {
            // Numbers are trimmed before the duplicate check and compared ordinally, so " B1 "
            // clashes with an existing "B1" but "b1" does not.
            number = number.Trim();
            if (number.Length == 0)
            {
                throw new InvalidOperationException("Enter the batch number used on the pieces.");
            }
            if (Batches.Any(b => b.Sequence != sequence && b.Number == number))
            {
                throw new InvalidOperationException("This batch number is already in the register.");
            }
            ProductionBatch existing = Batches.SingleOrDefault(b => b.Sequence == sequence);
            // An unknown sequence creates a batch numbered one past the current maximum; with
            // sequences 1 and 3, the new batch gets 4. Its name starts as the number, and later
            // edits do not change it.
            if (existing == null)
            {
                existing = new ProductionBatch
                {
                    Sequence = Batches.Count == 0 ? 1 : Batches.Max(b => b.Sequence) + 1,
                    Name = number,
                };
                Batches.Add(existing);
            }
            existing.Number = number;
            existing.Date = date.Date;
        }

        internal void SetIssued(ProductionBatch batch, bool issued, BatchPiece[] current)
        {
            // The snapshot is taken only on the first issue. Clearing Issued and setting it again
            // keeps the original list.
            if (issued && batch.Issue == null)
            {
                // The pieces array is copied, but the pieces and the settings object are the same
                // instances.
                batch.Issue = new BatchIssue
                {
                    Number = batch.Number,
                    Name = batch.Name,
                    Date = batch.Date,
                    Settings = Settings,
                    Pieces = current.ToArray(),
                };
            }
            batch.Issued = issued;
        }

        internal static string Differences(ProductionBatch batch, BatchSettings settings,
            BatchPiece[] live)
        {
            BatchIssue issue = batch.Issue;
            if (issue == null || live == null) { return ""; }
            // When the membership rule or batch number differs from the issue, no counts are made
            // and only a notice is returned.
            if (!issue.Settings.SameMembership(settings) || issue.Number != batch.Number)
            { return "Issued list retained · current batch mapping differs"; }

            // Live unique IDs must be distinct, because ToDictionary throws on a repeated key.
            Dictionary<string, BatchPiece> now = live.ToDictionary(
                p => p.UniqueId, StringComparer.Ordinal);
            HashSet<string> historical = new HashSet<string>(
                issue.Pieces.Select(p => p.UniqueId), StringComparer.Ordinal);
            // Compared fields come from the issue's settings, not the current ones. The unique ID
            // is left out because it is the match key.
            string[] keys = issue.Settings.Fields().Select(f => f.Key)
                .Where(key => key != BatchField.RevitUniqueId.Key).ToArray();
            int missing = 0, changed = 0;
            foreach (BatchPiece old in issue.Pieces)
            {
                BatchPiece piece;
                if (!now.TryGetValue(old.UniqueId, out piece)) { missing++; continue; }
                // Issued pieces A, B, C against live B, C, D, with C's group value changed, give 1
                // added, 1 missing and 1 changed.
                if (keys.Any(key => ValueKey(old.Get(key)) != ValueKey(piece.Get(key))))
                { changed++; }
            }
            int added = now.Keys.Count(key => !historical.Contains(key));
            if (added + missing + changed == 0) { return "Issued list matches the current model"; }
            return string.Format(CultureInfo.CurrentCulture,
                "Current model · {0} added, {1} missing, {2} changed", added, missing, changed);
        }

        internal static string ValueKey(BatchValue value)
        {
            return value == null ? "" : value.Key;
        }

        internal static int Compare(BatchValue a, BatchValue b, bool descending)
        {
            // Nulls sort after every value in both directions, because they return before the
            // descending flip.
            if (a == null) { return b == null ? 0 : 1; }
            if (b == null) { return -1; }
            // Values compare as numbers only when both have one; otherwise their text is compared
            // case-insensitively in the current culture.
            int result = a.Number.HasValue && b.Number.HasValue
                ? a.Number.Value.CompareTo(b.Number.Value)
                : StringComparer.CurrentCultureIgnoreCase.Compare(a.Text, b.Text);
            // Negating Math.Sign instead of the result avoids overflow when a comparer returns
            // int.MinValue.
            return descending ? -Math.Sign(result) : result;
        }
    }
}
