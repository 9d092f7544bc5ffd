/*
 * Shows a modal Windows Forms dialog that asks which kind of curve should split a floor and
 * whether the user will draw it or pick an existing one. The constructor stacks its controls in
 * one single-column table: a label, the curve-kind list, the spline control-point spinner, the two
 * mode buttons, a stretchable spacer and the Cancel button. Either mode button stores its mode,
 * sets the result to OK and closes the form. Cancel, or Escape through CancelButton, closes the
 * form with Cancel and leaves SelectedMode unchanged. Callers read SelectedMode, CurveKind and
 * PointCount once the dialog has closed.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace ZENTANOR.SplitFloor
{
    internal sealed class SplitFloorModeForm : Form
    {
        public SplitLineMode SelectedMode { get; private set; }
        /// <summary>
        /// The combo's selected index is cast straight to the enum, so the item order set when the
        /// list is filled must match the order of SplitCurveKind's members.
        /// </summary>
        public SplitCurveKind CurveKind { get { return (SplitCurveKind)curveKind.SelectedIndex; } }
        /// <summary>
        /// Reads the spinner even while it is disabled, so for non-spline curves this returns the
        /// last value set (4 by default), always within 2 to 10000.
        /// </summary>
        public int PointCount { get { return (int)pointCount.Value; } }
        private readonly ComboBox curveKind = new ComboBox();
        private readonly NumericUpDown pointCount = new NumericUpDown();

        public SplitFloorModeForm()
        {
            Name = "SplitFloorModeForm";
            ClientSize = new Size(520, 284);
            MinimumSize = new Size(440, 284);
            StartPosition = FormStartPosition.CenterParent;
            Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this, "Split Floor");
            // The minimum size is set again after the shared form configuration, so the minimum
            // height follows whatever client height that call leaves.
            MinimumSize = new Size(440, ClientSize.Height);

            var content = new TableLayoutPanel
            {
                Name = "content",
                Location = new Point(28, 28),
                Size = new Size(464, 228),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ColumnCount = 1,
                RowCount = 6,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The fixed rows total 52+44+44+40+40 = 220 px inside a 228 px panel, so the percent
            // row starts at 8 px. Because the panel is anchored on all sides, that row takes any
            // extra height and keeps Cancel at the bottom.
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));

            var instruction = new Label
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
            // Two equal halves are split by an 8 px gap column, which stays empty because the
            // buttons go into columns 0 and 2.
            modes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            modes.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
            modes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var drawLine = new Button { Name = "drawLine", Text = "Draw Curve", Dock = DockStyle.Fill, Margin = Padding.Empty };
            var pickLine = new Button { Name = "pickLine", Text = "Pick Curve", Dock = DockStyle.Fill, Margin = Padding.Empty };
            // The buttons get no DialogResult of their own. Finish records the chosen mode before
            // the form closes.
            drawLine.Click += delegate { Finish(SplitLineMode.DrawLine); };
            pickLine.Click += delegate { Finish(SplitLineMode.PickLine); };
            modes.Controls.Add(drawLine, 0, 0);
            modes.Controls.Add(pickLine, 2, 0);

            // Its DialogResult closes the modal form with Cancel without needing any click
            // handler.
            var cancel = new Button
            {
                Name = "cancel",
                Text = "Cancel",
                Dock = DockStyle.Right,
                Width = 140,
                Margin = Padding.Empty,
                DialogResult = DialogResult.Cancel
            };

            content.Controls.Add(instruction, 0, 0);
            curveKind.Name = "curveKind";
            curveKind.DropDownStyle = ComboBoxStyle.DropDownList;
            curveKind.Dock = DockStyle.Fill;
            curveKind.Margin = Padding.Empty;
            curveKind.Items.AddRange(new object[] { "Line", "Arc - three points", "Ellipse", "Spline - control points" });
            // Index 0 is selected before the SelectedIndexChanged handler is attached, so that
            // handler never runs for the default choice. This is why the spinner is disabled
            // explicitly below.
            curveKind.SelectedIndex = 0;

            var spline = new TableLayoutPanel
            {
                Name = "spline",
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            spline.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            spline.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var pointsLabel = new Label
            {
                Text = "Control points",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty
            };
            pointCount.Name = "pointCount";
            pointCount.Minimum = 2;
            pointCount.Maximum = 10000;
            pointCount.Value = 4;
            pointCount.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            pointCount.Margin = Padding.Empty;
            spline.Controls.Add(pointsLabel, 0, 0);
            spline.Controls.Add(pointCount, 1, 0);
            pointCount.Enabled = false;
            // Enables the control-point count only while the spline option is selected.
            curveKind.SelectedIndexChanged += delegate { pointCount.Enabled = CurveKind == SplitCurveKind.Spline; };

            content.Controls.Add(curveKind, 0, 1);
            content.Controls.Add(spline, 0, 2);
            content.Controls.Add(modes, 0, 3);
            content.Controls.Add(cancel, 0, 5);
            Controls.Add(content);
            CancelButton = cancel;
            Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
        }

        /// <summary>
        /// Sets the mode before DialogResult, so callers that see OK also find the matching mode.
        /// </summary>
        private void Finish(SplitLineMode mode)
        {
            SelectedMode = mode;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
