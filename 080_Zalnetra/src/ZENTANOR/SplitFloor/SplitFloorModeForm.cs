/*
 * Shows a modal chooser for how a split curve is made: a curve kind from a drop-down, a
 * control-point count that can only be edited for splines, and a Draw Curve or Pick Curve button.
 * Either mode button records its mode in SelectedMode, sets the result to OK and closes the
 * dialog, while Cancel closes it with DialogResult.Cancel. Callers read SelectedMode, CurveKind
 * and PointCount after the dialog returns. The single-column layout table is resized on each
 * Layout event so that it stays above a version footer added by a shared UI helper.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZENTANOR.SplitFloor;

internal sealed class SplitFloorModeForm : Form
{
    public SplitFloorModeForm()
    {
        Name = "SplitFloorModeForm";
        ClientSize = new Size(
            520,
            284);
        MinimumSize = new Size(
            440,
            284);
        StartPosition = FormStartPosition.CenterParent;
        Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(
            this,
            "Split Floor");
        // Applied again after the shared tool-form setup, so the minimum height follows the client
        // height the form has at this point.
        MinimumSize = new Size(
            440,
            ClientSize.Height);

        var grid = new TableLayoutPanel
        {
            Name = "content",
            Location = new Point(28, 28),
            Size = new Size(464, 228),
            Anchor = AnchorStyles.Top
                | AnchorStyles.Bottom
                | AnchorStyles.Left
                | AnchorStyles.Right,
            ColumnCount = 1,
            RowCount = 6,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        grid.ColumnStyles.Add(new ColumnStyle(
            SizeType.Percent,
            100f));
        // Fixed row heights hold, in order, the label, the combo box, the spline row, the mode
        // buttons and Cancel. Row 4 is a percent row with no control, so it takes the spare height
        // and keeps Cancel at the bottom.
        grid.RowStyles.Add(new RowStyle(
            SizeType.Absolute,
            52f));
        grid.RowStyles.Add(new RowStyle(
            SizeType.Absolute,
            44f));
        grid.RowStyles.Add(new RowStyle(
            SizeType.Absolute,
            44f));
        grid.RowStyles.Add(new RowStyle(
            SizeType.Absolute,
            40f));
        grid.RowStyles.Add(new RowStyle(
            SizeType.Percent,
            100f));
        grid.RowStyles.Add(new RowStyle(
            SizeType.Absolute,
            40f));

        var label = new Label
        {
            Name = "instruction",
            Text = "Split curve",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = Padding.Empty
        };
        var modes = new TableLayoutPanel
        {
            Name = "modes",
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        modes.ColumnStyles.Add(new ColumnStyle(
            SizeType.Percent,
            50f));
        // The middle column stays empty and serves as an 8-pixel gap between the two half-width
        // mode buttons.
        modes.ColumnStyles.Add(new ColumnStyle(
            SizeType.Absolute,
            8f));
        modes.ColumnStyles.Add(new ColumnStyle(
            SizeType.Percent,
            50f));

        var drawLine = new Button
        {
            Name = "drawLine",
            Text = "Draw Curve",
            Dock = DockStyle.Fill,
            Margin = Padding.Empty
        };
        var pick = new Button
        {
            Name = "pickLine",
            Text = "Pick Curve",
            Dock = DockStyle.Fill,
            Margin = Padding.Empty
        };
        // Both mode buttons go through Finish, so the mode is stored before the dialog closes.
        drawLine.Click += (_, _) => Finish(
            SplitLineMode.DrawLine);
        pick.Click += (_, _) => Finish(
            SplitLineMode.PickLine);
        modes.Controls.Add(
            drawLine,
            0,
            0);
        modes.Controls.Add(
            pick,
            2,
            0);

        // Cancel has no click handler: its DialogResult closes the modal form, and setting it as
        // CancelButton also maps the Esc key to it.
        var cancel = new Button
        {
            Name = "cancel",
            Text = "Cancel",
            Dock = DockStyle.Right,
            Width = 140,
            Margin = Padding.Empty,
            DialogResult = DialogResult.Cancel
        };

        grid.Controls.Add(
            label,
            0,
            0);
        curveKind.Name = "curveKind";
        curveKind.DropDownStyle = ComboBoxStyle.DropDownList;
        curveKind.Dock = DockStyle.Fill;
        curveKind.Margin = Padding.Empty;
        // CurveKind casts SelectedIndex straight to SplitCurveKind, so the order of these entries
        // must match the enum values.
        curveKind.Items.AddRange(new object[]
        {
            "Line",
            "Arc - three points",
            "Ellipse",
            "Spline - control points"
        });
        // Selecting index 0 means CurveKind never casts -1. It is set before the change handler is
        // attached, so the handler does not run for it.
        curveKind.SelectedIndex = 0;
        var splineGrid = new TableLayoutPanel
        {
            Name = "spline",
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        splineGrid.ColumnStyles.Add(new ColumnStyle(
            SizeType.Percent,
            50f));
        splineGrid.ColumnStyles.Add(new ColumnStyle(
            SizeType.Percent,
            50f));
        var pointsLabel = new Label
        {
            Text = "Control points",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = Padding.Empty
        };
        pointCount.Name = "pointCount";
        // The allowed range is 2 to 10000, with 4 as the default. PointCount casts the decimal
        // Value to int.
        pointCount.Minimum = 2;
        pointCount.Maximum = 10000;
        pointCount.Value = 4;
        pointCount.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        pointCount.Margin = Padding.Empty;
        splineGrid.Controls.Add(
            pointsLabel,
            0,
            0);
        splineGrid.Controls.Add(
            pointCount,
            1,
            0);
        // Disabled explicitly because the first selection fired no handler. Without this, the box
        // would stay enabled for a non-spline kind until the selection changes.
        pointCount.Enabled = false;
        curveKind.SelectedIndexChanged += (_, _) =>
            pointCount.Enabled = CurveKind
            == SplitCurveKind.Spline;
        grid.Controls.Add(
            curveKind,
            0,
            1);
        grid.Controls.Add(
            splineGrid,
            0,
            2);
        grid.Controls.Add(
            modes,
            0,
            3);
        grid.Controls.Add(
            cancel,
            0,
            5);
        Controls.Add(grid);
        CancelButton = cancel;
        Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);

        Rocks.ArrayFamilyByPath.ZalnetraUi.AddVersionFooter(
            this,
            SplitFloorReleaseInfo.Release);
        // Looks up the footer control by the name it was given by AddVersionFooter.
        var footer = Controls["versionFooter"]!;
        Layout += (_, _) =>
        {
            footer.Bounds = new Rectangle(
                0,
                ClientSize.Height - footer.Height,
                ClientSize.Width,
                footer.Height);
            // Keeps the same margin on the left, the right and above the footer. For example, a
            // width of 520 minus 2 × 28 gives the initial 464. Math.Max stops the size going
            // negative on a very small client area.
            grid.Size = new Size(
                Math.Max(
                    0,
                    ClientSize.Width - 2 * grid.Left),
                Math.Max(
                    0,
                    footer.Top
                        - grid.Top
                        - grid.Left));
        };
        // Sizes the grid once now, before any Layout event has run. The next line then fixes the
        // current outer height as the minimum.
        grid.Height = footer.Top - grid.Top - grid.Left;
        MinimumSize = new Size(
            440,
            Height);
    }

    /// <summary>
    /// Holds the default enum value until Finish runs, so it only has meaning when the result is
    /// OK.
    /// </summary>
    public SplitLineMode SelectedMode { get; private set; }
    public SplitCurveKind CurveKind =>
        (SplitCurveKind)curveKind.SelectedIndex;
    public int PointCount => (int)pointCount.Value;

    void Finish(SplitLineMode mode)
    {
        SelectedMode = mode;
        DialogResult = DialogResult.OK;
        Close();
    }

    readonly ComboBox curveKind = new();
    readonly NumericUpDown pointCount = new();
}
