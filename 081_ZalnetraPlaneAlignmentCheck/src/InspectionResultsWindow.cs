/*
 * Builds a resizable window that summarises alignment results and lists one grid row per result,
 * with pass, fail and not-evaluated counts and view-set status counts. The constructor tallies the
 * results, fills a four-row table layout inside a scrolling viewport, adds the footer and wires
 * the layout and closing handlers. Closing is two-phase: the first attempt is cancelled and raises
 * CleanupRequested, and the window only closes once CloseAfterVerifiedCleanup sets the permit
 * flag. ShowCleanupFailure instead turns the note red, relabels the close button as a retry and
 * brings the window back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Zalnetra.PlaneAlignmentCheck;

/// <summary>
/// Resizable companion results window.
/// </summary>
internal sealed partial class InspectionResultsWindow : Form
{
    /// <summary>
    /// Re-entrancy guard for ArrangeResponsiveBody: its SetBounds calls can raise Layout again, and
    /// this flag stops that from recursing.
    /// </summary>
    private bool arranging;
    /// <summary>
    /// Stays false until CloseAfterVerifiedCleanup runs, so every earlier close attempt, including
    /// the title-bar close, is cancelled and turned into a cleanup request.
    /// </summary>
    private bool allowClose;
    /// <summary>
    /// Kept as a field so ShowCleanupFailure can replace its text and colour after construction.
    /// </summary>
    private readonly Label cleanupNote;
    private readonly Button closeInspection;

    internal InspectionResultsWindow(
        IList<AlignmentInspectionResult> results,
        string referenceDescription,
        bool exact,
        decimal toleranceMillimetres,
        int linkedFailuresNotColoured)
    {
        // Initial size only; ArrangeResponsiveBody recomputes the viewport and layout bounds once
        // the header and footer exist.
        ClientSize = new Size(1040, 600);
        StartPosition = FormStartPosition.CenterScreen;
        Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this, "Plane Alignment Check Results | v0.01.2");

        // Scrolling host for the layout; the 48 pixels held back are recalculated later from the
        // actual header and footer positions.
        var bodyViewport = new Panel
        {
            Name = "resultsViewport",
            Left = 0,
            Top = 0,
            Width = ClientSize.Width,
            Height = ClientSize.Height - 48,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            AutoScroll = true,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };

        // When the viewport is smaller than the 760 by 430 minimum, the layout keeps its minimum
        // size and the viewport's AutoScroll shows scrollbars.
        var layout = new TableLayoutPanel
        {
            Name = "resultsLayout",
            Left = 28,
            Top = 18,
            Width = bodyViewport.ClientSize.Width - 56,
            Height = bodyViewport.ClientSize.Height - 36,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            MinimumSize = new Size(760, 430),
            ColumnCount = 4,
            RowCount = 4,
            Padding = Padding.Empty,
            Margin = Padding.Empty
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        // Rows are title, summary, grid and footer buttons; only the grid row is percent-sized, so
        // it takes all the height left after 32 + 34 + 42 pixels.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));

        // A single pass produces two independent tallies: measurement state, and the three-valued
        // view-set flag.
        int aligned = 0, failed = 0, unknown = 0, candidate = 0, absent = 0, renderingUnverified = 0;
        foreach (var result in results)
        {
            switch (result.Measurement.State)
            {
                case AlignmentState.Pass: aligned++; break;
                case AlignmentState.Fail: failed++; break;
                // Any state other than Pass or Fail counts as not evaluated here.
                default: unknown++; break;
            }
            // The flag is a nullable bool: true means in the view set, false means absent, and
            // null means rendering could not be verified.
            if (result.CandidateInInspectionViewSet == true) candidate++;
            else if (result.CandidateInInspectionViewSet == false) absent++;
            else renderingUnverified++;
        }

        var title = new Label
        {
            Text = "Face alignment results",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        };
        Rocks.ArrayFamilyByPath.ZalnetraUi.StyleToolTitle(title);
        layout.Controls.Add(title, 0, 0);
        layout.SetColumnSpan(title, 4);

        // Tolerance uses up to three decimals with invariant culture, so 0.5 shows as "0.5 mm", 2
        // as "2 mm" and 1.2345 as "1.235 mm".
        var tolerance = exact
            ? "Exact numerical contract"
            : "Tolerance band: " + toleranceMillimetres.ToString("0.###", CultureInfo.InvariantCulture) + " mm";
        var outcome = new Label
        {
            Text = $"{results.Count} inspected | {aligned} aligned | {failed} failed | {unknown} not evaluated | " +
                   $"{candidate} host candidate(s) in view set | {absent} absent from view set | " +
                   $"{renderingUnverified} rendering unverified | {tolerance} | {referenceDescription}",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        };
        layout.Controls.Add(outcome, 0, 1);
        layout.SetColumnSpan(outcome, 4);

        var table = CreateTable();
        foreach (var result in results) AddRow(table, result);
        layout.Controls.Add(table, 0, 2);
        layout.SetColumnSpan(table, 4);

        // With any linked failures, the note reports how many were left uncoloured; otherwise it
        // describes the failure colouring.
        cleanupNote = new Label
        {
            Text = linkedFailuresNotColoured > 0
                ? linkedFailuresNotColoured + " linked failure(s) are listed but not coloured; the link instance was not overridden."
                : "Failed host elements are red with exactly 10% surface transparency in the disposable inspection view.",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        };
        Rocks.ArrayFamilyByPath.ZalnetraUi.StyleNote(cleanupNote);
        layout.Controls.Add(cleanupNote, 0, 3);
        // The note spans the left two columns so the Minimize and Close buttons fill columns 2 and
        // 3.
        layout.SetColumnSpan(cleanupNote, 2);

        var minimize = new Button { Text = "Minimize", Dock = DockStyle.Fill };
        minimize.Click += (_, _) => WindowState = FormWindowState.Minimized;
        closeInspection = new Button { Text = "Close inspection", Dock = DockStyle.Fill };
        // Close goes through FormClosing, which cancels it and raises CleanupRequested unless
        // cleanup has already been confirmed.
        closeInspection.Click += (_, _) => Close();
        layout.Controls.Add(minimize, 2, 3);
        layout.Controls.Add(closeInspection, 3, 3);

        bodyViewport.Controls.Add(layout);
        Controls.Add(bodyViewport);
        Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
        // Client height is captured before the footer is added, so the viewport height below is
        // derived from the pre-footer size.
        int footerHeight = ClientSize.Height;
        Rocks.ArrayFamilyByPath.ZalnetraUi.AddVersionFooter(this,
            new Rocks.ArrayFamilyByPath.ToolReleaseInfo(
                "Plane Alignment Check",
                "0.01.2",
                new[]
                {
                    new Rocks.ArrayFamilyByPath.ToolRelease("0.01.2", new DateTime(2026, 9, 24), new[]
                    {
                        "Added exact ownership-bound cleanup that never uses a display name as deletion authority.",
                        "Qualified view-set status without claiming native pixel rendering."
                    }),
                    new Rocks.ArrayFamilyByPath.ToolRelease("0.01.1", new DateTime(2026, 9, 24), new[]
                    {
                        "Prevented contradictory outward surfaces and mixed geometry from producing a false pass.",
                        "Added verified cleanup retry and explicit inspection-view visibility status."
                    }),
                    new Rocks.ArrayFamilyByPath.ToolRelease("0.01.0", new DateTime(2026, 9, 24), new[]
                    {
                        "Added exterior-facing planar-face alignment inspection.",
                        "Added reversible disposable inspection view and exact 10% failure transparency."
                    })
                }));
        bodyViewport.Height = footerHeight - 48;
        MinimumSize = new Size(820, 520);
        // Every layout pass repositions the body, so resizing and DPI changes keep the header,
        // viewport and footer stacked without overlap.
        Layout += (_, _) => ArrangeResponsiveBody(bodyViewport, layout);
        ArrangeResponsiveBody(bodyViewport, layout);
        // Cancel first, then ask for cleanup; a handler can then call CloseAfterVerifiedCleanup on
        // success or ShowCleanupFailure on failure.
        FormClosing += (sender, args) =>
        {
            if (allowClose) return;
            args.Cancel = true;
            CleanupRequested?.Invoke(this, EventArgs.Empty);
        };
    }

    internal event EventHandler? CleanupRequested;

    /// <summary>
    /// Returns early if the form is already disposed; otherwise it sets the permit flag before
    /// Close so the FormClosing handler lets this close through.
    /// </summary>
    internal void CloseAfterVerifiedCleanup()
    {
        if (IsDisposed) return;
        allowClose = true;
        Close();
    }

    /// <summary>
    /// Leaves the window open, marks the note in the danger colour and relabels the button;
    /// clicking it closes again and so requests cleanup again.
    /// </summary>
    internal void ShowCleanupFailure(string message)
    {
        if (IsDisposed) return;
        cleanupNote.Text = "Cleanup is incomplete. " + message +
                           " The inspection view is still managed; retry before starting another run.";
        cleanupNote.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.Danger;
        closeInspection.Text = "Retry cleanup";
        // Restores a minimised window before activating it so the failure message is visible.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    private void ArrangeResponsiveBody(Panel viewport, TableLayoutPanel layout)
    {
        if (arranging || viewport is null || layout is null) return;
        arranging = true;
        try
        {
            // Header and footer are found by control name; if either is missing, the viewport
            // starts at 0 or extends to the bottom of the client area.
            var header = Controls["__zentanorHeader"];
            var footer = Controls["versionFooter"];
            int top = header?.Bottom ?? 0;
            int footerTop = footer is null ? ClientSize.Height : ClientSize.Height - footer.Height;
            footer?.SetBounds(0, footerTop, ClientSize.Width, footer.Height);
            // Viewport spans from the header's bottom to the footer's top, inset one pixel on each
            // side and never smaller than 1 by 1.
            viewport.SetBounds(1, top, Math.Max(1, ClientSize.Width - 2), Math.Max(1, footerTop - top));
            // Margins scale with DPI from a 96-DPI base: at 144 DPI the side margin is round(28 ×
            // 1.5) = 42 and the top margin is 27, with floors of 16 and 10.
            int sideMargin = Math.Max(16, (int)Math.Round(28 * DeviceDpi / 96.0));
            int topMargin = Math.Max(10, (int)Math.Round(18 * DeviceDpi / 96.0));
            // Width and height never fall below the layout's minimum size, which is what makes the
            // viewport scroll on small windows.
            layout.SetBounds(
                sideMargin,
                topMargin,
                Math.Max(layout.MinimumSize.Width, viewport.ClientSize.Width - sideMargin * 2),
                Math.Max(layout.MinimumSize.Height, viewport.ClientSize.Height - topMargin * 2));
        }
        finally
        {
            // Cleared in finally so an exception during arranging cannot leave later layout passes
            // permanently skipped.
            arranging = false;
        }
    }

    /// <summary>
    /// Builds a read-only grid with single full-row selection; its seven columns share width by
    /// fill weight, so Notes (200) is wider than any other column.
    /// </summary>
    private static DataGridView CreateTable()
    {
        var table = new DataGridView
        {
            Name = "resultsTable",
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowHeadersVisible = false,
            BorderStyle = BorderStyle.FixedSingle,
            BackgroundColor = Rocks.ArrayFamilyByPath.ZalnetraUi.PanelBackground
        };
        table.Columns.Add("State", "Result");
        table.Columns.Add("ElementId", "Element Id");
        table.Columns.Add("Category", "Category");
        table.Columns.Add("Minimum", "Minimum mm");
        table.Columns.Add("Maximum", "Maximum mm");
        table.Columns.Add("Tilt", "Tilt degrees");
        table.Columns.Add("Notes", "Notes");
        table.Columns[0].FillWeight = 70;
        table.Columns[1].FillWeight = 80;
        table.Columns[2].FillWeight = 100;
        table.Columns[3].FillWeight = 85;
        table.Columns[4].FillWeight = 85;
        table.Columns[5].FillWeight = 80;
        table.Columns[6].FillWeight = 200;
        return table;
    }

    /// <summary>
    /// Columns are filled positionally, in the same order that CreateTable adds them.
    /// </summary>
    private static void AddRow(DataGridView table, AlignmentInspectionResult result)
    {
        var measurement = result.Measurement;
        string state = measurement.State switch
        {
            AlignmentState.Pass => "Aligned",
            AlignmentState.Fail => "Failed",
            _ => "Not evaluated"
        };
        // Range and tilt are shown for every state except NotEvaluated, which gets "-" in those
        // three cells.
        bool hasRange = measurement.State != AlignmentState.NotEvaluated;
        int row = table.Rows.Add(
            state,
            result.ElementIdText,
            result.Category,
            hasRange ? FormatMillimetres(measurement.Minimum) : "-",
            hasRange ? FormatMillimetres(measurement.Maximum) : "-",
            hasRange ? (measurement.TiltRadians * 180.0 / Math.PI).ToString("0.######", CultureInfo.InvariantCulture) : "-",
            BuildNotes(result));
        // Row text colour follows the state: danger for Fail, positive for Pass, secondary for
        // anything else.
        table.Rows[row].DefaultCellStyle.ForeColor = measurement.State switch
        {
            AlignmentState.Fail => Rocks.ArrayFamilyByPath.ZalnetraUi.Danger,
            AlignmentState.Pass => Rocks.ArrayFamilyByPath.ZalnetraUi.Positive,
            _ => Rocks.ArrayFamilyByPath.ZalnetraUi.TextSecondary
        };
    }

    private static string BuildNotes(AlignmentInspectionResult result)
    {
        // A null or empty reason falls back to a default phrase; a visual note, when present, is
        // appended after "Visual:".
        string notes = string.IsNullOrEmpty(result.Measurement.Reason) ? "Relevant exterior face" : result.Measurement.Reason;
        return string.IsNullOrEmpty(result.VisualNote) ? notes : notes + " Visual: " + result.VisualNote;
    }

    /// <summary>
    /// Measurements arrive in feet and are multiplied by 304.8 millimetres per foot, so 0.01 feet
    /// shows as "3.048" and 1 foot as "304.8".
    /// </summary>
    private static string FormatMillimetres(double feet)
    {
        const double millimetresPerFoot = 304.8;
        return (feet * millimetresPerFoot).ToString("0.###", CultureInfo.InvariantCulture);
    }
}
