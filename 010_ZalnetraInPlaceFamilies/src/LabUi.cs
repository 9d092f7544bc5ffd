/*
 * Holds the review tool window and three helpers. LabWindow stacks a read-only report over a row
 * of five equal-width buttons and keeps that block below the shell's header. The caller wires
 * every button except Close and toggles them through Busy. MatchPolicy supplies the tolerance
 * test, picks the first comparable candidate pair and tests square compatibility matrices for a
 * perfect matching. NestedImportData records an imported CAD type's provenance as family type text
 * fields, then checks it and the built-in values on the rebuilt symbol.
 */
using System;
using Autodesk.Revit.DB;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
namespace Zalnetra.InPlaceFamilies
{
    /// <summary>
    /// Native-looking, plain-English tool window for the connector-free in-place
    /// reconstruction workflow.
    /// </summary>
    public sealed class LabWindow : Forms.Form
    {
        /// <summary>
        /// Public so the host can write text and attach click handlers; only ExitButton is handled
        /// here.
        /// </summary>
        public readonly Forms.TextBox Report = new Forms.TextBox();
        public readonly Forms.Button Audit = new Forms.Button { Text = "Inspect" };
        public readonly Forms.Button Trial = new Forms.Button { Text = "Verify Pair" };
        public readonly Forms.Button Review = new Forms.Button { Text = "Create Review" };
        public readonly Forms.Button Folder = new Forms.Button { Text = "Reports Folder" };
        public readonly Forms.Button ExitButton = new Forms.Button { Text = "Close" };

        public LabWindow()
        {
            ClientSize = new Drawing.Size(760, 580);
            MinimumSize = new Drawing.Size(720, 440);
            StartPosition = Forms.FormStartPosition.CenterParent;
            Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this, "InPlace Families | Review 0.1.11");
            // These bounds are only a starting point; once the header control exists, the form's
            // Layout handler replaces them.
            var layout = new Forms.TableLayoutPanel
            {
                // The unified shell has a header strip at its top. Reserve that
                // shell-provided margin; bottom scrollbars remain inside.
                Location = new Drawing.Point(1, 0), Size = new Drawing.Size(ClientSize.Width - 2, ClientSize.Height - 48 - 2),
                Anchor = Forms.AnchorStyles.Top | Forms.AnchorStyles.Bottom | Forms.AnchorStyles.Left | Forms.AnchorStyles.Right,
                Padding = new Forms.Padding(28), ColumnCount = 1, RowCount = 2,
                BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.PanelBackground
            };
            // Row 0 gives all remaining height to the report, and row 1 is a fixed 48-pixel button
            // strip.
            layout.ColumnStyles.Add(new Forms.ColumnStyle(Forms.SizeType.Percent, 100)); layout.RowStyles.Add(new Forms.RowStyle(Forms.SizeType.Percent, 100)); layout.RowStyles.Add(new Forms.RowStyle(Forms.SizeType.Absolute, 48));
            Report.Multiline = true; Report.ReadOnly = true; Report.ScrollBars = Forms.ScrollBars.Both; Report.WordWrap = false; Report.Dock = Forms.DockStyle.Fill; Report.Margin = Forms.Padding.Empty;
            Report.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground; Report.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;
            // Equal-width, bounded action summary: five controls fill the same full
            // visible width as the report and aligning padding.
            var actions = new Forms.TableLayoutPanel { Dock = Forms.DockStyle.Fill, ColumnCount = 9, RowCount = 1, Margin = Forms.Padding.Empty };
            // The five action columns are sized deterministically by the layout
            // handler below, so no column can widen past the client area.
            actions.RowStyles.Add(new Forms.RowStyle(Forms.SizeType.Percent, 100));
            var buttons = new[] { Audit, Trial, Review, Folder, ExitButton };
            // Each button sits at column i * 2 and an 8-pixel gap column follows every button but
            // the last, giving nine columns; the 20-percent widths are replaced by the layout
            // handler.
            for (int i = 0; i < buttons.Length; i++)
            {
                actions.ColumnStyles.Add(new Forms.ColumnStyle(Forms.SizeType.Percent, 20));
                if (i < buttons.Length - 1) actions.ColumnStyles.Add(new Forms.ColumnStyle(Forms.SizeType.Absolute, 8));
                buttons[i].Dock = Forms.DockStyle.Fill; buttons[i].Margin = new Forms.Padding(0, 12, 0, 0);
                actions.Controls.Add(buttons[i], i * 2, 0);
            }
            // The gaps are subtracted and the rest is split evenly, with the remainder going one
            // pixel each to the leftmost buttons. For a 700-pixel strip, total = 700 - 4 * 8 =
            // 668, giving widths 134, 134, 134, 133 and 133. Styles are written only when they
            // change.
            actions.Layout += (_, __) => { int gap = (int)actions.ColumnStyles[1].Width; int total = Math.Max(0, actions.ClientSize.Width - gap * (buttons.Length - 1)); for (int i = 0; i < buttons.Length; i++) { var style = actions.ColumnStyles[i * 2]; int width = total / buttons.Length + (i < total % buttons.Length ? 1 : 0); if (style.SizeType != Forms.SizeType.Absolute) style.SizeType = Forms.SizeType.Absolute; if (style.Width != width) style.Width = width; } };
            ExitButton.Click += (_, __) => Close(); CancelButton = ExitButton;
            layout.Controls.Add(Report, 0, 0); layout.Controls.Add(actions, 0, 1); Controls.Add(layout); layout.BringToFront();
            Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
            Rocks.ArrayFamilyByPath.ZalnetraUi.UseMonochromeText(this);
            ActiveControl = Audit;
            // Finds the header by control name and takes margin = header.Left (at least 1). The
            // layout then fills the area below the header, inset by margin on the left, right and
            // bottom, and is reassigned only when the bounds differ.
            Layout += (_, __) => { var header = Controls["__zentanorHeader"]; if (header == null) return; int margin = Math.Max(1, header.Left); var desired = new Drawing.Rectangle(margin, header.Bottom, Math.Max(1, ClientSize.Width - margin * 2), Math.Max(1, ClientSize.Height - header.Bottom - margin)); if (layout.Bounds != desired) layout.Bounds = desired; };
        }
        /// <summary>
        /// ExitButton stays enabled, so the window can still be closed while busy.
        /// </summary>
        public void Busy(bool value) { Audit.Enabled = Trial.Enabled = Review.Enabled = Folder.Enabled = !value; UseWaitCursor = value; }

    }

    public static class MatchPolicy
    {
        public const double LengthTolerance = 3.2808398950131235e-06;
        public const double RelativeTolerance = 1e-9;
        public static readonly bool RequireMaterials = false;
        public sealed class Candidate { public long Id; public long CategoryId; public int Solids; public double Volume; public bool Supported; }
        /// <summary>
        /// Returns the first compatible pair's ids, or an empty array. Candidates are ordered by
        /// solid count, volume and id, so the result is deterministic. A pair needs distinct ids,
        /// the same category and solid count, and volumes within max(LengthTolerance cubed, 1e-7 ×
        /// larger). Example: 10 and 10.0000005 differ by 5e-7, which is under about 1.0e-6, so they
        /// pair.
        /// </summary>
        public static long[] ChooseCandidatePair(System.Collections.Generic.IEnumerable<Candidate> candidates)
        {
            var ordered = System.Linq.Enumerable.ToList(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(candidates, x => x.Supported && x.Solids > 0 && x.Volume > 0), x => x.Solids), x => x.Volume), x => x.Id));
            for (int a = 0; a < ordered.Count; a++) for (int b = a + 1; b < ordered.Count; b++)
                {
                    var s = ordered[a]; var t = ordered[b];
                    if (s.Id != t.Id && s.CategoryId == t.CategoryId && s.Solids == t.Solids && Near(s.Volume, t.Volume, Math.Pow(LengthTolerance, 3), 0.0000001)) return new[] { s.Id, t.Id };
                }
            return new long[0];
        }
        /// <summary>
        /// NaN or infinite inputs never match. With absolute 0 and relative 1e-9, the values 2 and
        /// 2.0000000015 match, because 1.5e-9 is no more than 2.0000000015e-9.
        /// </summary>
        public static bool Near(double a, double b, double absolute, double relative)
        { return !double.IsNaN(a) && !double.IsNaN(b) && !double.IsInfinity(a) && !double.IsInfinity(b) && Math.Abs(a - b) <= Math.Max(absolute, Math.Max(Math.Abs(a), Math.Abs(b)) * relative); }
        /// <summary>Small bipartite matching used for consumed Part bodies.  A matrix is compatible only when a perfect correspondence exists.</summary>
        public static bool OneToOne(bool[,] compatible)
        {
            // An empty or non-square matrix is never compatible.
            int n = compatible.GetLength(0); if (n == 0 || n != compatible.GetLength(1)) return false;
            // owners[j] is the row currently holding column j, or -1 while it is free.
            var owners = new int[n]; for (int i = 0; i < n; i++) owners[i] = -1;
            // Each row gets a fresh visited set; if a row cannot be placed, even by moving earlier
            // rows, no perfect matching exists.
            for (int i = 0; i < n; i++) if (!Assign(i, compatible, owners, new bool[n])) return false;
            return true;
        }
        /// <summary>
        /// Row i takes a free compatible column, or one whose owner can move elsewhere; visited
        /// stops a column being retried in the same search.
        /// </summary>
        static bool Assign(int i, bool[,] edges, int[] owners, bool[] visited)
        { for (int j = 0; j < owners.Length; j++) { if (visited[j] || !edges[i, j]) continue; visited[j] = true; if (owners[j] < 0 || Assign(owners[j], edges, owners, visited)) { owners[j] = i; return true; } } return false; }
    }

    internal static class NestedImportData
    {
        const string OriginalType = "ZENTANOR_Nested_Import_Type", OriginalFamily = "ZENTANOR_Nested_Import_Family", OriginalId = "ZENTANOR_Nested_Import_UniqueId";
        /// <summary>
        /// Does nothing without an imported type. Otherwise it writes the three provenance fields,
        /// using an empty string for a missing family name, then throws if a custom (non-negative
        /// id), non-material field holds a meaningful value.
        /// </summary>
        public static void Prepare(Document family, CADLinkType source)
        {
            if (source == null) return;
            AddText(family, OriginalType, source.Name);
            var familyParameter = source.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM); AddText(family, OriginalFamily, familyParameter == null ? "" : familyParameter.AsString());
            AddText(family, OriginalId, source.UniqueId);
            foreach (Parameter p in source.Parameters) if (TypeDataTransfer.HasMeaningfulValue(p) && !TypeDataTransfer.IsMaterial(p) && ReFamilyApi.Number(p.Id) >= 0) throw new InvalidOperationException("Custom imported-type data requires a supported mapping: " + p.Definition.Name);
        }
        public static void AddText(Document family, string name, string value)
        {
            // Added as a type parameter and set at once; a null value is stored as an empty
            // string, as CheckText expects.
            FamilyParameter parameter = family.FamilyManager.AddParameter(name, ReFamilyApi.IdentityGroup, ReFamilyApi.TextSpec, false);
            family.FamilyManager.Set(parameter, value ?? "");
        }
        /// <summary>
        /// Category and all three provenance fields must match first. Material fields, empty fields
        /// and the family and type name fields are skipped, and any remaining custom field throws.
        /// With apply false, no value is written.
        /// </summary>
        public static void Transfer(CADLinkType source, FamilySymbol target, bool apply, AuditReport report)
        {
            if (source == null) return;
            if (source.Category.Id != target.Category.Id) throw new InvalidOperationException("Imported-body category was not retained.");
            CheckText(target, OriginalType, source.Name); var familySource = source.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM); CheckText(target, OriginalFamily, familySource == null ? "" : familySource.AsString()); CheckText(target, OriginalId, source.UniqueId);
            int checkedCount = 0;
            foreach (Parameter sp in source.Parameters)
            {
                if (TypeDataTransfer.IsMaterial(sp) || !TypeDataTransfer.HasMeaningfulValue(sp) || ReFamilyApi.Number(sp.Id) == (long)BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM || ReFamilyApi.Number(sp.Id) == (long)BuiltInParameter.SYMBOL_NAME_PARAM) continue;
                if (ReFamilyApi.Number(sp.Id) >= 0) throw new InvalidOperationException("Unsupported imported-type custom field.");
                Parameter tp = target.get_Parameter((BuiltInParameter)ReFamilyApi.Number(sp.Id)); if (tp == null) throw new InvalidOperationException("Imported-body field missing: " + sp.Definition.Name);
                TypeDataTransfer.CheckDefinition(sp, tp); if (apply && !sp.IsReadOnly && !TypeDataTransfer.SameValue(sp, tp))
                { if (tp.IsReadOnly) throw new InvalidOperationException("Imported-body field cannot be assigned: " + sp.Definition.Name); TypeDataTransfer.AssignValue(sp, tp, source.Document, target.Document); }
                // Compared again after assignment, so a value the target did not take still fails.
                if (!TypeDataTransfer.SameValue(sp, tp)) throw new InvalidOperationException("Imported-body information differs: " + sp.Definition.Name);
                checkedCount++;
            }
            report.Messages.Add("Imported-body type information PASS | source " + ReFamilyApi.Number(source.Id) + " -> " + ReFamilyApi.Number(target.Id) + " | values " + checkedCount + "; original import identity preserved separately. No assembly data copied to geometric parts.");
        }
        /// <summary>
        /// Exactly one field with the name must hold expected, with null treated as an empty
        /// string.
        /// </summary>
        static void CheckText(FamilySymbol symbol, string name, string expected)
        { var matches = symbol.GetParameters(name); if (matches.Count != 1 || matches[0].AsString() != (expected ?? "")) throw new InvalidOperationException("Imported-body provenance mismatch: " + name); }
    }

}
