/*
 * Turns a finished lighting-dimension run into three outputs: a flat issue list, a tally of
 * dimension states, and an indented UTF-8 JSON report written under the user's local application
 * data folder. A results window then shows all three. Issues and Counts only read the run result,
 * and both Save and the form use them, so the saved final_counts and the on-screen summary come
 * from the same numbers. Save swallows any exception and returns null, and the form disables its
 * Open report button when it receives that null path. Select dimensions acts only while the run's
 * view is still the active view.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rocks.ArrayFamilyByPath;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using View = Autodesk.Revit.DB.View;

namespace Zalnetra.QuasaLin.JalveLioNative.LightingDim
{
    internal static class LightingReport
    {
        /// <summary>
        /// Collects one row per problem: fixtures first, then horizontal chains, vertical chains
        /// and merge warnings. A fixture with an Error can still add rows for its axes, so one
        /// element may appear up to three times. A null axis is skipped.
        /// </summary>
        internal static List<LightingIssue> Issues(LightingRunResult result)
        {
            var issues = new List<LightingIssue>();
            foreach (LightingFixtureResult fixture in result.Fixtures)
            {
                if (fixture.Error != null)
                    issues.Add(new LightingIssue { Element = fixture.ElementId.ToString(CultureInfo.InvariantCulture), Axis = "Element", Reason = fixture.Error });
                foreach (LightingAxisResult axis in new[] { fixture.Horizontal, fixture.Vertical })
                {
                    // Reason wins over LastError when both are set, so an axis that only caught an
                    // exception still reports that exception's text.
                    if (axis != null && (axis.Reason != null || axis.LastError != null))
                        issues.Add(new LightingIssue { Element = fixture.ElementId.ToString(CultureInfo.InvariantCulture), Axis = axis.Axis, Reason = axis.Reason ?? axis.LastError });
                }
            }
            foreach (LightingChainResult chain in result.HorizontalChains) AddChainIssue(issues, chain);
            foreach (LightingChainResult chain in result.VerticalChains) AddChainIssue(issues, chain);
            if (result.Merge != null)
            {
                foreach (string warning in result.Merge.Warnings)
                    issues.Add(new LightingIssue { Element = "-", Axis = "Continuous chain", Reason = warning });
            }
            return issues;
        }

        /// <summary>
        /// A chain spans several elements, so the row names only the first id, or a dash for an
        /// empty chain. A chain with neither Reason nor LastError adds nothing.
        /// </summary>
        private static void AddChainIssue(List<LightingIssue> issues, LightingChainResult chain)
        {
            if (chain.Reason == null && chain.LastError == null) return;
            issues.Add(new LightingIssue
            {
                Element = chain.ElementIds.Count == 0 ? "-" : chain.ElementIds[0].ToString(CultureInfo.InvariantCulture),
                Axis = chain.Axis + " chain",
                Reason = chain.Reason ?? chain.LastError
            });
        }

        /// <summary>
        /// All four keys start at zero so the form can index them without a missing-key check.
        /// not-created is counted here from axis and chain states, while the other three keys come
        /// only from FinalCounts. Example: two fixtures with one not-created axis each, plus one
        /// not-created vertical chain, give not-created = 3.
        /// </summary>
        internal static Dictionary<string, int> Counts(LightingRunResult result)
        {
            var counts = new Dictionary<string, int>
            {
                { "created", 0 },
                { "existing", 0 },
                { "existing-relocated", 0 },
                { "not-created", 0 }
            };
            foreach (LightingFixtureResult fixture in result.Fixtures)
            {
                foreach (LightingAxisResult axis in new[] { fixture.Horizontal, fixture.Vertical })
                {
                    if (axis != null && axis.State == "not-created") counts["not-created"]++;
                }
            }
            foreach (LightingChainResult chain in result.HorizontalChains)
                if (chain.State == "not-created") counts["not-created"]++;
            foreach (LightingChainResult chain in result.VerticalChains)
                if (chain.State == "not-created") counts["not-created"]++;
            // Only a committed run with FinalCounts replaces the three model counts. not-created
            // is not in the copied keys, so the tally built above survives.
            if (result.Committed && result.FinalCounts != null)
                foreach (string key in new[] { "created", "existing", "existing-relocated" })
                    counts[key] = result.FinalCounts[key];
            return counts;
        }

        /// <summary>
        /// A missing axis returns null, which Json.NET writes as a JSON null for horizontal or
        /// vertical rather than dropping the property.
        /// </summary>
        private static JObject AxisJson(LightingAxisResult axis)
        {
            if (axis == null) return null;
            return new JObject
            {
                new JProperty("axis", axis.Axis),
                new JProperty("state", axis.State),
                new JProperty("centre_reference_type", axis.CentreReferenceType),
                new JProperty("centre_reference_alignment", axis.CentreAlignment),
                new JProperty("target_element_id", axis.TargetElementId),
                new JProperty("distance_mm", axis.DistanceMm),
                new JProperty("candidate_count", axis.CandidateCount),
                new JProperty("reason", axis.Reason),
                new JProperty("last_error", axis.LastError)
            };
        }

        /// <summary>
        /// Flattens one chain, copying its ids, reference types and segment distances into separate
        /// arrays in list order.
        /// </summary>
        private static JObject ChainJson(LightingChainResult chain)
        {
            return new JObject
            {
                new JProperty("axis", chain.Axis),
                new JProperty("group_index", chain.GroupIndex),
                new JProperty("run_index", chain.RunIndex),
                new JProperty("element_ids", new JArray(chain.ElementIds)),
                new JProperty("reference_types", new JArray(chain.ReferenceTypes)),
                new JProperty("segment_distances_mm", new JArray(chain.SegmentDistancesMm)),
                new JProperty("state", chain.State),
                new JProperty("reason", chain.Reason),
                new JProperty("last_error", chain.LastError)
            };
        }

        /// <summary>
        /// Builds the report and returns its full path. It returns null if any step throws,
        /// including folder creation, a null excluded sequence or the write itself, and callers
        /// treat null as no report.
        /// </summary>
        internal static string Save(LightingRunResult result, View view, int lightCount, int wallCount, IEnumerable<LightingExcludedWall> excluded)
        {
            try
            {
                // The folder is created on every save; CreateDirectory does nothing when the
                // folder already exists.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Northwind Studio", "ZENTANOR Lighting", "Reports");
                Directory.CreateDirectory(dir);
                // The timestamp has second zalnetra, so six hex characters from a new GUID keep
                // two saves within one second from sharing a name.
                string path = Path.Combine(dir, "lighting-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".json");
                var records = new JArray();
                foreach (LightingFixtureResult fixture in result.Fixtures)
                    records.Add(new JObject
                    {
                        new JProperty("element_a_id", fixture.ElementId),
                        new JProperty("error", fixture.Error),
                        new JProperty("horizontal", AxisJson(fixture.Horizontal)),
                        new JProperty("vertical", AxisJson(fixture.Vertical))
                    });
                var chains = new JArray();
                // Horizontal chains are written before vertical ones, the same order that Issues
                // uses.
                foreach (LightingChainResult chain in result.HorizontalChains) chains.Add(ChainJson(chain));
                foreach (LightingChainResult chain in result.VerticalChains) chains.Add(ChainJson(chain));
                // Without a merge step all three fields fall back to zero or an empty array, so
                // the JSON shape is the same for every run.
                var merge = new JObject
                {
                    new JProperty("merged_groups", result.Merge == null ? 0 : result.Merge.Chains.Count),
                    new JProperty("removed_count", result.Merge == null ? 0 : result.Merge.RemovedCount),
                    new JProperty("warnings", result.Merge == null ? new JArray() : new JArray(result.Merge.Warnings))
                };
                var exclusions = new JArray();
                foreach (LightingExcludedWall wall in excluded)
                    exclusions.Add(new JObject { new JProperty("uid", wall.UniqueId), new JProperty("reason", wall.Reason) });
                var dimensionIds = new JArray();
                // Dimension ids go through LightingGeometry.IdNumber, as view_id does, so both are
                // written in the same numeric form.
                foreach (Dimension dimension in result.Dimensions) dimensionIds.Add(LightingGeometry.IdNumber(dimension.Id));
                // final_counts reuses Counts, so an uncommitted run records zeros for every key
                // except not-created.
                var json = new JObject
                {
                    new JProperty("version", "1.0.3"),
                    new JProperty("lighting_count", lightCount),
                    new JProperty("wall_count", wallCount),
                    new JProperty("view_name", view.Name),
                    new JProperty("view_id", LightingGeometry.IdNumber(view.Id)),
                    new JProperty("dimension_ids", dimensionIds),
                    new JProperty("committed", result.Committed),
                    new JProperty("fatal_error", result.FatalError),
                    new JProperty("offset_mm", result.OffsetMm),
                    new JProperty("tolerance_mm", result.ToleranceMm),
                    new JProperty("report", records),
                    new JProperty("chains", chains),
                    new JProperty("chain_merge", merge),
                    new JProperty("final_counts", JObject.FromObject(Counts(result))),
                    new JProperty("wall_exclusions", exclusions),
                    new JProperty("diagnostics", new JArray(result.Diagnostics))
                };
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(path, json.ToString(Formatting.Indented), new System.Text.UTF8Encoding(false));
                return path;
            }
            catch (Exception) { return null; }
        }
    }

    /// <summary>
    /// Results window laid out as five stacked rows: title, summary, issue table, diagnostics text
    /// and buttons.
    /// </summary>
    internal sealed class LightingResultForm : Form
    {
        /// <summary>
        /// Kept so the Select dimensions handler can read the active view and set the selection
        /// after construction.
        /// </summary>
        private readonly Autodesk.Revit.UI.UIDocument ui;
        private readonly LightingRunResult result;
        /// <summary>
        /// The view the run dimensioned; a click on Select dimensions does nothing while another
        /// view is active.
        /// </summary>
        private readonly View view;
        private readonly DataGridView table = new DataGridView();

        internal LightingResultForm(Autodesk.Revit.UI.UIDocument ui, LightingRunResult result, View view, int lights, int walls, string reportPath)
        {
            this.ui = ui; this.result = result; this.view = view;
            ClientSize = new Size(820, 610); MinimumSize = new Size(640, 480); StartPosition = FormStartPosition.CenterScreen;
            ZalnetraUi.ConfigureToolForm(this, "Lighting Dimensions | 1.0.3");
            // The size comes from ClientSize set above, leaving 28-pixel side margins: 820 - 56 =
            // 764 wide and 610 - 84 = 526 high. The anchors let the panel grow with the window.
            var layout = new TableLayoutPanel { Left = 28, Top = 64, Width = ClientSize.Width - 56, Height = ClientSize.Height - 84, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, ColumnCount = 1, RowCount = 5, BackColor = ZalnetraUi.WindowBackground };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Only the table row is percent-sized, so extra height on resize all goes to the issue
            // grid. Title, summary, diagnostics and buttons keep 34, 54, 84 and 48 pixels.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 84)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            var title = new Label { Text = "Lighting Dimensions | 1.0.3", AutoSize = true, ForeColor = ZalnetraUi.TextPrimary }; ZalnetraUi.StyleToolTitle(title); layout.Controls.Add(title, 0, 0);
            // Computed once and reused for all four numbers in the summary.
            var counts = LightingReport.Counts(result);
            // A committed run shows the counts. Otherwise the line uses the danger colour and
            // shows FatalError, or a generic message when FatalError is null.
            var summary = new Label { Dock = DockStyle.Fill, ForeColor = result.Committed ? ZalnetraUi.TextPrimary : ZalnetraUi.Danger, Text = result.Committed ? lights + " fixtures | " + walls + " walls | " + counts["created"] + " new | " + counts["existing-relocated"] + " relocated | " + counts["existing"] + " reused | " + counts["not-created"] + " unsuccessful" : "NOT COMMITTED | " + (result.FatalError ?? "Transaction failed."), AutoEllipsis = true };
            layout.Controls.Add(summary, 0, 1);
            table.Dock = DockStyle.Fill; table.ReadOnly = true; table.AllowUserToAddRows = false; table.AllowUserToDeleteRows = false; table.RowHeadersVisible = false; table.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            table.BackgroundColor = ZalnetraUi.InputBackground; table.ForeColor = ZalnetraUi.TextPrimary; table.DefaultCellStyle.BackColor = ZalnetraUi.InputBackground; table.DefaultCellStyle.ForeColor = ZalnetraUi.TextPrimary; table.DefaultCellStyle.SelectionBackColor = ZalnetraUi.Accent; table.DefaultCellStyle.SelectionForeColor = ZalnetraUi.WindowBackground; table.ColumnHeadersDefaultCellStyle.BackColor = ZalnetraUi.RaisedBackground; table.ColumnHeadersDefaultCellStyle.ForeColor = ZalnetraUi.TextPrimary; table.EnableHeadersVisualStyles = false;
            // Fill weights of 18, 18 and 64 give the Reason column most of the width.
            table.Columns.Add("element", "Element"); table.Columns.Add("axis", "Axis"); table.Columns.Add("reason", "Reason"); table.Columns[0].FillWeight = 18; table.Columns[1].FillWeight = 18; table.Columns[2].FillWeight = 64;
            foreach (LightingIssue issue in LightingReport.Issues(result)) table.Rows.Add(issue.Element, issue.Axis, issue.Reason);
            layout.Controls.Add(table, 0, 2);
            var diag = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = ZalnetraUi.InputBackground, ForeColor = ZalnetraUi.TextPrimary, Text = string.Join(Environment.NewLine, result.Diagnostics) };
            layout.Controls.Add(diag, 0, 3);
            // RightToLeft flow puts the first added button, Close, at the right edge, with Open
            // report and Select dimensions to its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            Button close = ActionButton("Close"); close.Click += (a, b) => Close();
            // Disabled when Save returned null. UseShellExecute opens the JSON with the program
            // the system associates with it, and a launch failure is shown as a message instead of
            // being thrown.
            Button report = ActionButton("Open report"); report.Enabled = reportPath != null; report.Click += (a, b) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(reportPath) { UseShellExecute = true }); } catch (Exception ex) { ZalnetraUi.ShowMessage(this, "Lighting Dimensions | 1.0.3", "Open report", ex.Message, MessageBoxIcon.Error); } };
            // Enabled only for a committed run that produced dimensions. If the user has switched
            // views, the click does nothing and the form stays open; otherwise it selects every
            // created dimension and closes.
            Button select = ActionButton("Select dimensions"); select.Enabled = result.Committed && result.Dimensions.Count > 0; select.Click += (a, b) => { if (!ui.Document.ActiveView.Id.Equals(view.Id)) return; var ids = new List<ElementId>(); foreach (Dimension dim in result.Dimensions) ids.Add(dim.Id); ui.Selection.SetElementIds(ids); Close(); };
            buttons.Controls.Add(close); buttons.Controls.Add(report); buttons.Controls.Add(select); layout.Controls.Add(buttons, 0, 4);
            Controls.Add(layout);
            ZalnetraUi.ApplyFonts(this);
        }

        /// <summary>
        /// Shared 142-by-34 style for the three action buttons.
        /// </summary>
        private static Button ActionButton(string name)
        {
            return new Button { Text = name, Width = 142, Height = 34, BackColor = ZalnetraUi.RaisedBackground, ForeColor = ZalnetraUi.TextPrimary };
        }
    }
}
