/*
 * Holds the dialogs and window helpers for the openings view tool. The decision form explains how
 * many existing tool-tagged views already match and returns "duplicate", "replace", "skip" or
 * null. The import form pairs each staged portable type with a combo of selected project types and
 * builds a new settings object only after every check passes. Ask shows the decision form through
 * ModalBackdrop, which disables and dims the owner window while the dialog runs. On each Layout
 * event the decision form places its grid inside ModelessWindowChrome.ContentBounds.
 * FailurePolicyCore turns a list of failure levels into a yes or no rollback decision.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    internal sealed class ExistingViewDecisionForm : Form
    {
        /// <summary>
        /// Set by a choice button's click handler to "duplicate", "replace" or "skip". It stays
        /// null when the form is closed by Cancel or by any other route.
        /// </summary>
        internal string Choice { get; private set; }

        /// <summary>
        /// The two counts are used only in the message text. The sentence about legacy views is
        /// added only when legacyCount is above zero.
        /// </summary>
        internal ExistingViewDecisionForm(int existingCount, int legacyCount)
        {
            Text = "ZENTANOR | Create Openings Views";
            ClientSize = new Size(800, 544);
            MinimumSize = new Size(720, 512);
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "Create Openings Views");

            var root = new TableLayoutPanel
            {
                Name = "decisionGrid",
                ColumnCount = 1,
                RowCount = 5,
                Margin = Padding.Empty
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Row 0, the message, takes whatever height is left. Rows 1 to 3 are fixed at 96 px
            // for the three choices, and row 4 is 48 px for Cancel.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            for (int i = 0; i < 3; i++) root.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            var text = new Label
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Text = existingCount + " existing tool-tagged views match the requested outputs. Choose how to continue." +
                       (legacyCount > 0
                           ? "\n" + legacyCount + " legacy views have no verified original ID and cannot be replaced safely."
                           : "")
            };
            root.Controls.Add(text, 0, 0);
            AddChoice(root, 1, "Duplicate", "duplicate", "Keep existing views and create another set. Duplicate names receive an automatic numbered suffix.");
            AddChoice(root, 2, "Replace", "replace", "Delete and recreate only views with verified tool-created IDs. If unowned dependents would be deleted, preserve that output and report it.");
            AddChoice(root, 3, "Skip", "skip", "Keep every existing output unchanged. Create only missing views for the selected types.");

            // Because DialogResult is Cancel, clicking this button ends the modal loop without
            // setting Choice, so Ask returns null.
            var cancel = new Button { Text = "Cancel", Dock = DockStyle.Right, Width = 160, Margin = new Padding(0, 8, 0, 0), DialogResult = DialogResult.Cancel };
            root.Controls.Add(cancel, 0, 4);
            CancelButton = cancel;
            Controls.Add(root);
            ZalnetraUi.ApplyFonts(this);
            ToolDialogStyle.CancelRed(cancel);
            ZalnetraUi.EnableResponsiveForm(this, MinimumSize);
            // The root grid is not docked, so its bounds are recomputed on every layout pass.
            // ClientSize.Height is passed as the footer top, which is used only when the form has
            // no "versionFooter" control.
            Layout += delegate
            {
                LayoutBounds b = ModelessWindowChrome.ContentBounds(this, ClientSize.Height);
                root.SetBounds(b.X, b.Y, b.Width, b.Height);
            };
        }

        /// <summary>
        /// Builds one choice row: a 160 px button column beside a description label that fills the
        /// remaining width.
        /// </summary>
        private void AddChoice(TableLayoutPanel root, int row, string caption, string value, string description)
        {
            var line = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0, 8, 0, 0) };
            line.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            line.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var button = new Button { Text = caption, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 8) };
            // Skip is the keyboard default, since Enter triggers it and it takes focus when the
            // form is shown. It is the choice that leaves existing outputs unchanged.
            if (value == "skip")
            {
                AcceptButton = button;
                Shown += delegate { button.Focus(); };
            }
            // Each handler captures its own value, so the button that was clicked decides what
            // Choice is set to before the form closes with OK.
            button.Click += delegate
            {
                Choice = value;
                DialogResult = DialogResult.OK;
                Close();
            };
            line.Controls.Add(button, 0, 0);
            line.Controls.Add(new Label { Text = description, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(8, 0, 0, 8) }, 1, 0);
            root.Controls.Add(line, 0, row);
        }

        /// <summary>
        /// Returns Choice only when the dialog ended with OK, and null otherwise. The form is
        /// disposed only after Choice has been read.
        /// </summary>
        internal static string Ask(IWin32Window owner, int count, int legacy)
        {
            using (var dialog = new ExistingViewDecisionForm(count, legacy))
            {
                return ModalBackdrop.ShowDialog(owner, dialog) == DialogResult.OK ? dialog.Choice : null;
            }
        }
    }

    internal static class ToolDialogStyle
    {
        /// <summary>
        /// Recolours the button text and border and then paints its whole face in the Paint
        /// handler, so the red look does not depend on the standard button rendering.
        /// </summary>
        internal static void CancelRed(Button button)
        {
            button.ForeColor = ZalnetraUi.Danger;
            button.FlatAppearance.BorderColor = ZalnetraUi.Danger;
            button.Paint += delegate(object sender, PaintEventArgs args)
            {
                // Clearing first wipes out the default drawing. A disabled button is filled with
                // the panel background, but its text and border stay red.
                args.Graphics.Clear(button.Enabled ? button.BackColor : ZalnetraUi.PanelBackground);
                using (var pen = new Pen(ZalnetraUi.Danger))
                    args.Graphics.DrawRectangle(pen, 0, 0, Math.Max(0, button.Width - 1), Math.Max(0, button.Height - 1));
                // The text is centred on a single line inside a box inset 7 px on each side and 2
                // px top and bottom.
                TextRenderer.DrawText(args.Graphics, button.Text, button.Font, new Rectangle(7, 2, Math.Max(1, button.Width - 14), Math.Max(1, button.Height - 4)), ZalnetraUi.Danger, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine);
            };
        }
    }

    public static class FailurePolicyCore
    {
        /// <summary>
        /// Returns true at the first Error level. Other levels never force a rollback, so an empty
        /// sequence returns false. A null sequence throws when the foreach starts.
        /// </summary>
        public static bool MustRollback(IEnumerable<FailureLevel> failures)
        {
            foreach (FailureLevel level in failures)
                if (level == FailureLevel.Error) return true;
            return false;
        }
    }

    internal sealed class ImportRemapForm : Form
    {
        /// <summary>
        /// Assigned only when Complete passes every check, and left null after a cancel or a failed
        /// validation.
        /// </summary>
        internal PortableProjectSettings Result { get; private set; }
        private readonly PortableProjectSettings staged;
        /// <summary>
        /// Pairs each staged type with its combo, in the same order as staged.Types.
        /// </summary>
        private readonly List<MappingRow> rows = new List<MappingRow>();
        private readonly Label validation;

        internal ImportRemapForm(PortableProjectSettings staged, IList<SelectedOpeningType> targets)
        {
            this.staged = staged;
            Text = "ZENTANOR | Create Openings Views";
            ClientSize = new Size(850, 520);
            MinimumSize = new Size(720, 440);
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "Create Openings Views");
            var grid = new TableLayoutPanel { Name = "importGrid", Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 4 };
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            var intro = new Label { Text = "Map every imported family type explicitly to a selected project type, or choose Do not import.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            grid.Controls.Add(intro, 0, 0);
            // The row count is kept at no less than 1 so that an empty type list still gives a
            // valid table.
            var table = new TableLayoutPanel { AutoScroll = true, Dock = DockStyle.Fill, ColumnCount = 2, RowCount = Math.Max(1, staged.Types.Count), CellBorderStyle = TableLayoutPanelCellBorderStyle.Single };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            int index = 0;
            foreach (PortableTypeChoices source in staged.Types)
            {
                var label = new Label { Text = source.Identity.Label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Margin = new Padding(8) };
                var combo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(8) };
                // Index 0 is the "(Do not import)" string and the targets start at index 1, which
                // is why the search loop below starts at 1.
                combo.Items.Add("(Do not import)");
                foreach (SelectedOpeningType target in targets) combo.Items.Add(target);
                // A target whose Identity.Key matches the source key is preselected. With no match
                // the index stays -1, leaving the combo blank, and Complete rejects blank rows.
                int selected = -1;
                for (int i = 1; i < combo.Items.Count; i++)
                    if (((SelectedOpeningType)combo.Items[i]).Identity.Key == source.Identity.Key) { selected = i; break; }
                combo.SelectedIndex = selected;
                rows.Add(new MappingRow { Source = source, Target = combo });
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
                table.Controls.Add(label, 0, index);
                table.Controls.Add(combo, 1, index++);
            }
            grid.Controls.Add(table, 0, 1);
            validation = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            grid.Controls.Add(validation, 0, 2);
            var commands = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Margin = Padding.Empty };
            commands.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            commands.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
            commands.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var ok = new Button { Text = "Import Mapped Settings", Dock = DockStyle.Fill, Margin = Padding.Empty };
            var cancel = new Button { Text = "Cancel", Dock = DockStyle.Fill, Margin = Padding.Empty };
            commands.Controls.Add(ok, 0, 0);
            commands.Controls.Add(cancel, 2, 0);
            grid.Controls.Add(commands, 0, 3);
            Controls.Add(grid);
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleNote(intro);
            ZalnetraUi.StyleNote(validation);
            ZalnetraUi.EnableResponsiveForm(this, new Size(720,440));
            // The OK button has no DialogResult, so the form stays open when Complete rejects the
            // input and shows the reason in the validation label.
            ok.Click += delegate { Complete(); };
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            CancelButton = cancel;
        }

        /// <summary>
        /// Checks run in this order: every row has a choice, then no target is used twice, then
        /// codec validation. The first failure writes its message and returns without closing.
        /// </summary>
        private void Complete()
        {
            if (rows.Any(row => row.Target.SelectedIndex < 0))
            {
                validation.Text = "Choose a target or Do not import for every source family type.";
                return;
            }
            var mapped = new List<PortableTypeChoices>();
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (MappingRow row in rows)
            {
                var target = row.Target.SelectedItem as SelectedOpeningType;
                // The "(Do not import)" entry is a string, not a SelectedOpeningType, so the cast
                // gives null and the row is left out of mapped.
                if (target == null) continue;
                // Keys are compared ordinally. If two rows both pick a target whose key is K, the
                // first Add returns true and the second returns false, which cancels the whole
                // import.
                if (!keys.Add(target.Identity.Key))
                {
                    validation.Text = "Two imported types cannot map to the same target type.";
                    return;
                }
                mapped.Add(CloneFor(row.Source, target.Identity));
            }
            // The shared fields come from staged, and the three default view settings are cloned.
            // Types holds only the rows that were mapped.
            Result = new PortableProjectSettings
            {
                ExistingOwnedView = staged.ExistingOwnedView,
                ElevationSide = staged.ElevationSide,
                PlanCropOffsetMm = staged.PlanCropOffsetMm,
                Scopes = staged.Scopes,
                DefaultPlan = staged.DefaultPlan.Clone(),
                DefaultElevation = staged.DefaultElevation.Clone(),
                DefaultSection = staged.DefaultSection.Clone(),
                Types = mapped
            };
            try
            {
                // An exception thrown here is shown as the validation message, and Result is reset
                // to null so a failed attempt leaves no result behind.
                PortableSettingsCodec.Validate(Result);
            }
            catch (Exception ex)
            {
                validation.Text = ex.Message;
                Result = null;
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// The new identity takes only Category, Family and Type from the target. The override
        /// flags are copied, and each view setting is cloned only when it is not null.
        /// </summary>
        private static PortableTypeChoices CloneFor(PortableTypeChoices source, PortableTypeIdentity target)
        {
            return new PortableTypeChoices {
                Identity = new PortableTypeIdentity { Category = target.Category, Family = target.Family, Type = target.Type },
                PlanOverride = source.PlanOverride,
                Plan = source.Plan == null ? null : source.Plan.Clone(),
                ElevationOverride = source.ElevationOverride,
                Elevation = source.Elevation == null ? null : source.Elevation.Clone(),
                SectionOverride = source.SectionOverride,
                Section = source.Section == null ? null : source.Section.Clone()
            };
        }

        /// <summary>
        /// Ties a staged source type to the combo that holds its chosen target.
        /// </summary>
        private sealed class MappingRow
        {
            internal PortableTypeChoices Source;
            internal ComboBox Target;
        }
    }

    internal static class ModalBackdrop
    {
        /// <summary>
        /// When the owner is not a visible, undisposed Form, the dialog is shown normally with no
        /// backdrop.
        /// </summary>
        internal static DialogResult ShowDialog(IWin32Window ownerWindow, Form dialog)
        {
            Form owner = ownerWindow as Form;
            if (owner == null || owner.IsDisposed || !owner.Visible)
                return dialog.ShowDialog(ownerWindow);
            Rectangle bounds = owner.Bounds;
            // The screen area is captured before the backdrop opens, so the image shows whatever
            // covered the owner's bounds at that moment.
            using (Bitmap backdropImage = Capture(bounds))
            using (Bitmap dimmedImage = BlurAndTint(backdropImage, owner.BackColor))
            using (var backdrop = new Form())
            {
                backdrop.Name = "modalBackdrop";
                backdrop.FormBorderStyle = FormBorderStyle.None;
                backdrop.StartPosition = FormStartPosition.Manual;
                backdrop.Bounds = bounds;
                backdrop.ShowInTaskbar = false;
                backdrop.ControlBox = false;
                // The form gets its own copy of the bitmap, separate from the dimmedImage that the
                // using block disposes.
                backdrop.BackgroundImage = (Bitmap)dimmedImage.Clone();
                backdrop.BackgroundImageLayout = ImageLayout.Stretch;
                backdrop.TopMost = owner.TopMost;
                // The owner's enabled state is saved so the finally block can put back exactly
                // what it was, not simply true.
                bool originalEnabled = owner.Enabled;
                try
                {
                    // The owner is disabled so it cannot take input while the dialog is open. The
                    // dialog is owned by the backdrop, which has the owner's bounds, so
                    // CenterParent centres it over the owner.
                    owner.Enabled = false;
                    backdrop.Show(owner);
                    // Update paints the backdrop right away, before the dialog's modal loop
                    // starts.
                    backdrop.Update();
                    dialog.StartPosition = FormStartPosition.CenterParent;
                    return dialog.ShowDialog(backdrop);
                }
                finally
                {
                    // This cleanup runs whether the dialog returns or throws. It closes the
                    // backdrop, then restores and activates the owner if the owner still exists.
                    if (!backdrop.IsDisposed) backdrop.Close();
                    if (!owner.IsDisposed) { owner.Enabled = originalEnabled; owner.Activate(); }
                }
            }
        }

        private static Bitmap Capture(Rectangle bounds)
        {
            // Each side is at least 1 px because a Bitmap cannot be created with a zero size.
            var image = new Bitmap(Math.Max(1, bounds.Width), Math.Max(1, bounds.Height));
            using (Graphics graphics = Graphics.FromImage(image))
                graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy);
            return image;
        }

        /// <summary>
        /// Blurs the image by shrinking it by 12 and stretching it back up. For example, 1200×800
        /// becomes 100×66 and then 1200×800 again, after which a translucent veil is drawn over it.
        /// </summary>
        private static Bitmap BlurAndTint(Bitmap source, Color background)
        {
            const int divisor = 12;
            using (var blurred = new Bitmap(Math.Max(1, source.Width / divisor), Math.Max(1, source.Height / divisor)))
            {
                using (Graphics graphics = Graphics.FromImage(blurred))
                {
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                    graphics.DrawImage(source, new Rectangle(0, 0, blurred.Width, blurred.Height));
                }
                var result = new Bitmap(source.Width, source.Height);
                using (Graphics graphics = Graphics.FromImage(result))
                {
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    graphics.DrawImage(blurred, new Rectangle(0, 0, result.Width, result.Height));
                    // The tint depends on the owner background. (100,100,100) adds up to 300,
                    // which counts as dark and gets black at alpha 92. (240,240,240) adds up to
                    // 720 and gets white at alpha 112.
                    bool dark = background.R + background.G + background.B < 360;
                    using (var veil = new SolidBrush(Color.FromArgb(dark ? 92 : 112, dark ? Color.Black : Color.White)))
                        graphics.FillRectangle(veil, 0, 0, result.Width, result.Height);
                }
                return result;
            }
        }
    }

    internal static class ModelessWindowChrome
    {
        /// <summary>
        /// When a "versionFooter" control exists, its real top replaces footerTop. The content box
        /// is inset x on the left, the right and above the footer, and y from the top.
        /// </summary>
        internal static LayoutBounds ContentBounds(Form form, int footerTop)
        {
            const int contentX = 28, contentY = 76;
            Control footer = form.Controls["versionFooter"];
            if (footer != null)
            {
                // The footer is pinned across the full width at the bottom. Its bounds are written
                // only when they differ, so a call from a Layout handler does not keep resetting
                // bounds that are already correct.
                var expectedFooter = new Rectangle(0, Math.Max(0,form.ClientSize.Height-footer.Height),form.ClientSize.Width,footer.Height);
                if (footer.Bounds != expectedFooter) footer.Bounds = expectedFooter;
                footerTop = footer.Top;
            }
            Control header = form.Controls["__zentanorHeader"];
            // The margins scale with the header height relative to 47 px. With a 94 px header the
            // scale is 2, giving x=56 and y=152. With no header on an 800×544 form the result is
            // (28, 76, 744, 440).
            double scale = header == null ? 1 : header.Height / 47.0;
            int x = (int)Math.Round(contentX * scale);
            int y = (int)Math.Round(contentY * scale);
            return new LayoutBounds(x, y, Math.Max(1, form.ClientSize.Width - x * 2), Math.Max(1, footerTop - x - y));
        }

        /// <summary>
        /// Does nothing unless both the header and its close button exist. Otherwise it adds a
        /// matching button one button width plus 8 px to the left of close.
        /// </summary>
        internal static void AddMinimize(Form form)
        {
            Control header = form.Controls["__zentanorHeader"];
            if (header == null) return;
            Control close = header.Controls["__zentanorClose"];
            if (close == null) return;
            var minimize = new Button { Name = "minimizeWindow", Text = "−", AccessibleName = "Minimize window", Size = close.Size, Left = close.Left - close.Width - 8, Top = close.Top, Anchor = AnchorStyles.Top | AnchorStyles.Right, TabStop = false, FlatStyle = FlatStyle.Flat, BackColor = close.BackColor, ForeColor = close.ForeColor, Font = close.Font };
            minimize.FlatAppearance.BorderSize = 1; minimize.FlatAppearance.BorderColor = ZalnetraUi.Border;
            minimize.Click += delegate { form.WindowState = FormWindowState.Minimized; };
            header.Controls.Add(minimize);
            Control title = header.Controls["__zentanorTitle"];
            // The title is narrowed so it ends 8 px before the new button and cannot run
            // underneath it.
            if (title != null) title.Width = Math.Max(1, minimize.Left - title.Left - 8);
            form.MinimizeBox = true;
        }
    }
}
