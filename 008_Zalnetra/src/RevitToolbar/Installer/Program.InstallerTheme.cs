/*
 * Builds a small fixed-size release-notes dialog and the shared theming code that turns installer
 * forms into borderless, branded windows. A form lays out its own controls in plain client
 * coordinates and calls InstallerTheme.Apply as its last step. Apply grows the client area by the
 * header height and pushes every existing child down. It then adds a header strip with dragging
 * and a close button, and walks the control tree recursively to restyle fonts and colors by
 * control type and button text. Every color comes from a palette chosen again on each read, from
 * an environment variable override or the per-user Windows app theme setting.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using IOPath = System.IO.Path;

namespace Zalnetra.RevitToolbar.Installer
{
    static partial class Program
    {
        /// <summary>
        /// Non-resizable dialog showing fixed release notes and a Close button; its coordinates
        /// assume no header, because the theming call at the end of the constructor moves
        /// everything down by HeaderHeight.
        /// </summary>
        sealed class WhatsNewForm : Form
        {
            public WhatsNewForm()
            {
                Text = "ZENTANOR | ZALNETRA Revit Center | What's New";
                ClientSize = new System.Drawing.Size(540, 380);
                // Minimum and maximum are pinned to the current outer size so the dialog cannot be
                // resized; Apply pins them again after it removes the border and adds the header
                // height.
                MinimumSize = Size;
                MaximumSize = Size;
                StartPosition = FormStartPosition.CenterParent;
                ShowIcon = false; MaximizeBox = false; MinimizeBox = false;
                Font = new System.Drawing.Font("Calibri", 10f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
                BackColor = InstallerTheme.WindowBackground;

                // Apply later restyles this 14pt bold label: it counts as bold, keeps size 14
                // because that is 12 or more, switches to the brand font and stays in the primary
                // text color.
                var title = new Label();
                title.Left = 28; title.Top = 28; title.Width = 484; title.Height = 28;
                title.Font = new System.Drawing.Font("Calibri", 14f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
                title.Text = "What's New";
                Controls.Add(title);

                // This 10pt bold label is traced by Apply to bold at size 10, so it gets the brand
                // font and, being bold and under 12 points, the accent color.
                var version = new Label();
                version.Left = 28; version.Top = 62; version.Width = 484; version.Height = 22;
                version.Font = new System.Drawing.Font("Calibri", 10f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
                version.Text = "ZENTANOR v0.20.155";
                Controls.Add(version);

                // The white background and font set here are replaced by Apply, which gives every
                // TextBoxBase the input background, the primary text color and a single border.
                var text = new RichTextBox();
                text.Left = 28; text.Top = 96; text.Width = 484; text.Height = 214;
                text.ReadOnly = true; text.BorderStyle = BorderStyle.FixedSingle;
                text.BackColor = System.Drawing.Color.White;
                text.Font = new System.Drawing.Font("Calibri", 10f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
                text.ScrollBars = RichTextBoxScrollBars.Vertical;
                text.Text =
                    "Setup v0.20.155\r\n" +
                    "\r\n" +
                    "- Base ZENTANOR does not install or start Together or enroll devices.\r\n" +
                    "- Updates retire the old bundled Agent, its automatic start, shortcut and exact legacy network rules.\r\n" +
                    "- Device identity, trust and settings are preserved. Locked files are reported and retried on the next installer run.\r\n" +
                    "- Local export remains independent; Together is being prepared as an optional extension.\r\n" +
                    "- Fixed the temporary transaction required for legacy vector PDF export.\r\n" +
                    "- Includes BRIVOTO PDF Pro 0.1.3 with linked XPS resource resolution and verified installer manifest decoding.\r\n" +
                    "- Together source and existing device data are retained; its standalone installer is not released yet.";
                Controls.Add(text);

                var close = new Button();
                close.Left = 416; close.Top = 322; close.Width = 96; close.Height = 30;
                // This font is replaced when Apply styles buttons; the text "Close" matches
                // neither the primary nor the danger list, so the button gets the raised secondary
                // look.
                close.Font = CreateInstallerButtonFont();
                close.UseCompatibleTextRendering = true;
                close.Text = "Close";
                close.Click += delegate { Close(); };
                Controls.Add(close);
                // Must stay last: Apply only shifts and restyles controls already in Controls, so
                // a control added after this call would sit under the header and keep its default
                // styling.
                InstallerTheme.Apply(this, "WHAT'S NEW");
            }

            /// <summary>
            /// Uses the family returned by LoadButtonFontFamily at 10pt, preferring Regular and
            /// otherwise Bold; when no family is returned it asks for a family by name instead.
            /// </summary>
            private Font CreateInstallerButtonFont()
            {
                var family = LoadButtonFontFamily();
                if (family != null)
                {
                    FontStyle style = family.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Regular : FontStyle.Bold;
                    return new Font(family, 10f, style, GraphicsUnit.Point);
                }
                return new Font("Sansation", 10f, FontStyle.Regular, GraphicsUnit.Point);
            }
        }

        static partial class InstallerTheme
        {
            /// <summary>
            /// Height added above the original content; the header panel starts at y=1 and is 47
            /// tall, so its bottom edge lands exactly on this value.
            /// </summary>
            public const int HeaderHeight = 48;
            private const int ButtonCut = 8;
            /// <summary>
            /// Positional list: each of the sixteen colors must line up with the ThemePalette
            /// constructor's parameter order, so inserting a color shifts the meaning of every
            /// later one.
            /// </summary>
            private static readonly ThemePalette DarkPalette = new ThemePalette(
                System.Drawing.Color.FromArgb(7, 8, 10),
                System.Drawing.Color.FromArgb(12, 14, 17),
                System.Drawing.Color.FromArgb(17, 20, 24),
                System.Drawing.Color.FromArgb(21, 24, 29),
                System.Drawing.Color.FromArgb(47, 51, 58),
                System.Drawing.Color.FromArgb(75, 80, 88),
                System.Drawing.Color.FromArgb(245, 245, 245),
                System.Drawing.Color.FromArgb(187, 190, 195),
                System.Drawing.Color.FromArgb(132, 137, 145),
                System.Drawing.Color.FromArgb(184, 190, 195),
                System.Drawing.Color.FromArgb(211, 216, 220),
                System.Drawing.Color.FromArgb(255, 116, 116),
                System.Drawing.Color.FromArgb(8, 8, 8),
                System.Drawing.Color.FromArgb(29, 33, 39),
                System.Drawing.Color.FromArgb(101, 106, 114),
                System.Drawing.Color.FromArgb(68, 27, 30));
            /// <summary>
            /// Same slot order as DarkPalette; a value changed here only affects runs where
            /// DetectLightTheme returns true.
            /// </summary>
            private static readonly ThemePalette LightPalette = new ThemePalette(
                System.Drawing.Color.FromArgb(248, 248, 248),
                System.Drawing.Color.FromArgb(243, 243, 243),
                System.Drawing.Color.FromArgb(238, 238, 238),
                System.Drawing.Color.FromArgb(255, 255, 255),
                System.Drawing.Color.FromArgb(208, 208, 208),
                System.Drawing.Color.FromArgb(180, 180, 180),
                System.Drawing.Color.FromArgb(10, 10, 10),
                System.Drawing.Color.FromArgb(68, 68, 68),
                System.Drawing.Color.FromArgb(122, 122, 122),
                System.Drawing.Color.FromArgb(105, 109, 116),
                System.Drawing.Color.FromArgb(78, 82, 89),
                System.Drawing.Color.FromArgb(181, 52, 52),
                System.Drawing.Color.FromArgb(255, 255, 255),
                System.Drawing.Color.FromArgb(226, 226, 226),
                System.Drawing.Color.FromArgb(145, 145, 145),
                System.Drawing.Color.FromArgb(242, 218, 218));

            /// <summary>
            /// Each read goes through CurrentPalette and therefore runs theme detection again.
            /// </summary>
            public static Color WindowBackground
            {
                get { return CurrentPalette.WindowBackground; }
            }

            public static Color ProgressTrack
            {
                // Muted text color made translucent: alpha 46 of 255 in the light theme and 34 in
                // the dark one, so the track stays faint on either background.
                get { return Color.FromArgb(IsLightTheme ? 46 : 34, TextMuted); }
            }

            public static Color ProgressFill
            {
                // A fixed pair of grays chosen by theme rather than a palette slot.
                get { return IsLightTheme ? Color.FromArgb(92, 96, 103) : Color.FromArgb(204, 208, 214); }
            }

            public static Color ProgressBeam
            {
                get { return TextPrimary; }
            }

            public static Color ProgressText
            {
                get { return TextSecondary; }
            }

            public static Color ProgressTextStrong
            {
                get { return TextPrimary; }
            }

            private static Color PanelBackground
            {
                get { return CurrentPalette.PanelBackground; }
            }

            private static Color RaisedBackground
            {
                get { return CurrentPalette.RaisedBackground; }
            }

            private static Color InputBackground
            {
                get { return CurrentPalette.InputBackground; }
            }

            private static Color Border
            {
                get { return CurrentPalette.Border; }
            }

            private static Color BorderStrong
            {
                get { return CurrentPalette.BorderStrong; }
            }

            private static Color TextPrimary
            {
                get { return CurrentPalette.TextPrimary; }
            }

            private static Color TextSecondary
            {
                get { return CurrentPalette.TextSecondary; }
            }

            private static Color TextMuted
            {
                get { return CurrentPalette.TextMuted; }
            }

            private static Color Accent
            {
                get { return CurrentPalette.Accent; }
            }

            private static Color AccentHover
            {
                get { return CurrentPalette.AccentHover; }
            }

            public static Color Danger
            {
                get { return CurrentPalette.Danger; }
            }

            /// <summary>
            /// Not cached: every access re-reads the environment variable and possibly the
            /// registry, so each color reflects the setting at the moment it is read.
            /// </summary>
            private static ThemePalette CurrentPalette
            {
                get
                {
                    return DetectLightTheme() ? LightPalette : DarkPalette;
                }
            }

            public static bool IsLightTheme
            {
                get { return DetectLightTheme(); }
            }

            /// <summary>
            /// Turns a plain form into the themed borderless window; call it once, after all
            /// content controls are added, since each call adds another header and shifts content
            /// again. A null form is ignored.
            /// </summary>
            public static void Apply(Form form, string sectionTitle)
            {
                if (form == null)
                {
                    return;
                }
                // Layout is suspended so the border change, resize and child moves apply as one
                // batch; ResumeLayout(false) at the end does not force an immediate layout pass.
                form.SuspendLayout();
                // Removing the system frame also removes the native title bar, which is why
                // AddChrome supplies dragging and a close button.
                form.FormBorderStyle = FormBorderStyle.None;
                // One pixel of padding keeps docked content off the border line drawn by the Paint
                // handler below.
                form.Padding = new Padding(1);
                form.BackColor = WindowBackground;
                form.ForeColor = TextPrimary;
                // Example: a 540 x 380 client area becomes 540 x 428.
                form.ClientSize = new Size(form.ClientSize.Width, form.ClientSize.Height + HeaderHeight);
                // Children are shifted before the header exists, so the header itself is not moved
                // down.
                foreach (Control child in form.Controls)
                {
                    child.Top += HeaderHeight;
                }
                AddChrome(form, sectionTitle);
                // Runs after AddChrome, so the header panel gets the panel background and its
                // labels and close button pass through the same label and button rules as the
                // content.
                ApplyControls(form);
                form.Paint += delegate(object sender, PaintEventArgs args)
                {
                    using (var pen = new System.Drawing.Pen(BorderStrong))
                    {
                        // Drawn at width-1 and height-1 because a one-pixel pen covers the pixel
                        // right of and below each coordinate; without the minus one the right and
                        // bottom edges would fall outside the client area.
                        args.Graphics.DrawRectangle(pen, 0, 0, form.ClientSize.Width - 1, form.ClientSize.Height - 1);
                    }
                };
                // Re-pinned because the outer size changed; the maximum is only fixed when
                // MaximizeBox is off, so forms that allow maximizing can still grow.
                form.MinimumSize = form.Size;
                if (!form.MaximizeBox)
                {
                    form.MaximumSize = form.Size;
                }
                form.ResumeLayout(false);
            }

            /// <summary>
            /// Builds the header strip that stands in for the removed title bar: logo, divider, two
            /// text lines, a close button, and drag handling on the strip and its labels.
            /// </summary>
            private static void AddChrome(Form form, string sectionTitle)
            {
                var header = new Panel();
                // Inset one pixel on the left, top and right so the form's border line stays
                // visible around the header.
                header.Left = 1; header.Top = 1; header.Width = form.ClientSize.Width - 2; header.Height = 47;
                header.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                header.BackColor = PanelBackground;
                // Left-button presses on the strip start moving the whole form.
                header.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };

                var logo = new Label();
                logo.Left = 16; logo.Top = 8; logo.Height = 24;
                logo.Text = "ZENTANOR"; logo.Font = CreateOfficialBrandFont(13f); logo.ForeColor = Accent;
                // Width is measured from the rendered text, so the divider that follows sits just
                // after the logo whatever font was obtained.
                logo.Width = TextRenderer.MeasureText(logo.Text, logo.Font).Width;
                logo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                logo.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };
                header.Controls.Add(logo);
                var rule = new Panel();
                rule.Left = logo.Right + 6; rule.Top = 11; rule.Width = 1; rule.Height = 25;
                rule.BackColor = BorderStrong;
                header.Controls.Add(rule);
                var company = new Label();
                // Example: a 540-wide client gives max(160, 350) = 350; narrow forms keep at least
                // 160.
                company.Left = rule.Left + 14; company.Top = 5; company.Width = Math.Max(160, form.ClientSize.Width - 190); company.Height = 22;
                company.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                company.Text = "ZALNETRA REVIT CENTER";
                company.Font = CreateOfficialBrandFont(10.5f); company.ForeColor = TextPrimary;
                company.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
                company.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };
                header.Controls.Add(company);
                var section = new Label();
                section.Left = rule.Left + 14; section.Top = 27; section.Width = Math.Max(160, form.ClientSize.Width - 190); section.Height = 13;
                section.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                section.Text = sectionTitle;
                section.Font = new System.Drawing.Font("Calibri", 7.5f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
                section.ForeColor = TextMuted;
                section.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };
                header.Controls.Add(section);
                var close = new Button();
                // Placed 45 pixels from the right edge, so on a 540-wide client it spans x 495 to
                // 527; the right anchor keeps it there when the form is resized.
                close.Left = form.ClientSize.Width - 45; close.Top = 7; close.Width = 32; close.Height = 32;
                close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                close.Text = "X"; close.Font = CreateBrandFont(9f);
                close.FlatStyle = FlatStyle.Flat; close.FlatAppearance.BorderSize = 1;
                close.FlatAppearance.BorderColor = Border; close.FlatAppearance.MouseOverBackColor = CurrentPalette.CloseHover;
                close.BackColor = RaisedBackground; close.ForeColor = TextSecondary;
                // Kept out of the tab order so keyboard focus moves through the content controls
                // only.
                close.TabStop = false;
                close.Click += delegate { form.Close(); };
                header.Controls.Add(close);
                header.Paint += delegate(object sender, PaintEventArgs args)
                {
                    using (var red = new System.Drawing.Pen(Accent))
                    using (var border = new System.Drawing.Pen(Border))
                    {
                        // Accent stroke along the top edge, a third of the header width but at
                        // most 210 long; a 538-wide header gives 179. The second line draws the
                        // bottom separator.
                        args.Graphics.DrawLine(red, 0, 0, Math.Min(210, header.Width / 3), 0);
                        args.Graphics.DrawLine(border, 0, header.Height - 1, header.Width, header.Height - 1);
                    }
                };
                form.Controls.Add(header);
                // Added last and brought to the front so it draws above any content near the top.
                header.BringToFront();
            }

            /// <summary>
            /// Recursive restyle by control type: branches are tested in order and the first match
            /// wins, the Panel/GroupBox background step then runs regardless, and the walk descends
            /// into the child's own controls.
            /// </summary>
            private static void ApplyControls(Control parent)
            {
                foreach (Control child in parent.Controls)
                {
                    var button = child as Button;
                    if (button != null)
                    {
                        StyleButton(button);
                    }
                    else if (child is TextBoxBase)
                    {
                        child.Font = new System.Drawing.Font("Calibri", 10f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
                        child.BackColor = InputBackground;
                        child.ForeColor = TextPrimary;
                        ((TextBoxBase)child).BorderStyle = BorderStyle.FixedSingle;
                    }
                    else if (child is ListBox || child is CheckedListBox)
                    {
                        child.Font = new System.Drawing.Font("Calibri", 10f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
                        child.BackColor = InputBackground;
                        child.ForeColor = TextPrimary;
                    }
                    else if (child is ComboBox)
                    {
                        child.Font = new System.Drawing.Font("Calibri", 10f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
                        child.BackColor = InputBackground;
                        child.ForeColor = TextPrimary;
                        ((ComboBox)child).FlatStyle = FlatStyle.Flat;
                    }
                    else if (child is Program.InstallationReadinessIndicator || child is Program.ZalnetraProgressIndicator)
                    {
                        // These determinate controls paint their own themed state.
                        child.ForeColor = TextPrimary;
                    }
                    else if (!(child is PictureBox))
                    {
                        // Only labels can count as bold: a label qualifies when its font is bold
                        // or is at least 12 points.
                        bool bold = child is Label && child.Font != null &&
                                    ((child.Font.Style & FontStyle.Bold) == FontStyle.Bold || child.Font.Size >= 12f);
                        // Sizes fall into three steps: no font gives 10, 9.2 or less gives 9, 12
                        // or more is kept, anything between becomes 10; for example 8.25 becomes 9
                        // and 11 becomes 10.
                        float size = child.Font == null ? 10f :
                                     child.Font.Size <= 9.2f ? 9f :
                                     child.Font.Size >= 12f ? child.Font.Size : 10f;
                        child.Font = bold ? CreateBrandFont(size) : new System.Drawing.Font("Calibri", size, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
                        // Bold labels under 12 points take the accent color; larger ones are
                        // treated as headings and use the primary text color.
                        child.ForeColor = bold && size < 12f ? Accent : TextPrimary;
                    }
                    // Runs even for controls styled above, so a Panel first receives the generic
                    // font and text color and then the panel background.
                    if (child is Panel || child is GroupBox)
                    {
                        child.BackColor = PanelBackground;
                    }
                    ApplyControls(child);
                }
            }

            /// <summary>
            /// Classifies the button by its text once, so later text changes do not change its
            /// scheme. Primary wins over danger; danger only alters text and border on a raised
            /// background. Example: "Uninstall" gets danger text and border, while "Install" gets
            /// the accent fill.
            /// </summary>
            private static void StyleButton(Button button)
            {
                bool primary = IsPrimaryButton(button.Text);
                bool danger = IsDangerButton(button.Text);
                Color idleBack = primary ? Accent : RaisedBackground;
                Color idleText = primary ? CurrentPalette.PrimaryButtonText : danger ? Danger : TextPrimary;
                Color idleBorder = primary ? Accent : (danger ? Danger : BorderStrong);
                button.Font = CreateBrandFont(10f);
                button.UseCompatibleTextRendering = true;
                button.FlatStyle = FlatStyle.Flat;
                // The native border is hidden because DrawButton paints its own frame in
                // idleBorder.
                button.FlatAppearance.BorderSize = 0;
                button.Padding = new Padding(5, 0, 5, 0);
                button.Cursor = Cursors.Hand;
                button.BackColor = idleBack; button.ForeColor = idleText;
                // Any shaped region is removed now and again on every resize, disposing the
                // previous region each time.
                ClearButtonRegion(button);
                button.SizeChanged += delegate { ClearButtonRegion(button); };
                // Hover color only applies to enabled buttons; disabled ones keep the panel fill.
                button.MouseEnter += delegate
                {
                    if (button.Enabled)
                    {
                        button.BackColor = primary ? AccentHover : CurrentPalette.SecondaryHover;
                        button.Invalidate();
                    }
                };
                // Leaving or changing the enabled state restores the idle fill, or the panel fill
                // when disabled, and repaints.
                button.MouseLeave += delegate { button.BackColor = button.Enabled ? idleBack : PanelBackground; button.Invalidate(); };
                button.EnabledChanged += delegate { button.BackColor = button.Enabled ? idleBack : PanelBackground; button.Invalidate(); };
                button.Paint += delegate(object sender, PaintEventArgs args)
                {
                    // Passes the current ForeColor, which StyleButton set to idleText.
                    DrawButton(button, args.Graphics, idleBorder, button.ForeColor);
                };
            }

            /// <summary>
            /// Paints over the whole button: fill, one-pixel frame and centered single-line text. A
            /// disabled button uses the panel fill, the Border color and the palette's disabled
            /// text color, whatever colors are passed in.
            /// </summary>
            private static void DrawButton(Button button, System.Drawing.Graphics graphics, Color idleBorder, Color idleText)
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                Color fill = button.Enabled ? button.BackColor : PanelBackground;
                Color text = button.Enabled ? idleText : CurrentPalette.DisabledText;
                Color border = button.Enabled ? idleBorder : Border;
                using (var brush = new System.Drawing.SolidBrush(fill))
                using (var pen = new System.Drawing.Pen(border))
                {
                    // Math.Max keeps the rectangle valid on a zero-sized button.
                    var rect = new System.Drawing.Rectangle(0, 0, Math.Max(0, button.Width - 1), Math.Max(0, button.Height - 1));
                    graphics.FillRectangle(brush, rect);
                    graphics.DrawRectangle(pen, rect);
                }
                // The text area is inset 7 pixels horizontally and 2 vertically; a 96 x 30 button
                // gets 82 x 26 at (7, 2), and text that is too long ends with an ellipsis.
                var textRect = new System.Drawing.Rectangle(7, 2, Math.Max(1, button.Width - 14), Math.Max(1, button.Height - 4));
                TextRenderer.DrawText(graphics, button.Text, button.Font, textRect, text,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }

            /// <summary>
            /// Detaches the region before disposing it so the button never holds a disposed region.
            /// </summary>
            private static void ClearButtonRegion(Button button)
            {
                System.Drawing.Region old = button.Region;
                button.Region = null;
                if (old != null)
                {
                    old.Dispose();
                }
            }

            private static bool IsPrimaryButton(string value)
            {
                // Whole-text match after trimming and lowercasing: " OK " and "Save" are primary,
                // "Install now" is not.
                string text = (value ?? string.Empty).Trim().ToLowerInvariant();
                return text == "install / update" || text == "install" || text == "update" || text == "ok" || text == "save";
            }

            private static bool IsDangerButton(string value)
            {
                string text = (value ?? string.Empty).Trim().ToLowerInvariant();
                // Substring match: "Remove shortcut" and "Uninstall" both count as danger; null is
                // treated as empty and so is neither.
                return text.Contains("uninstall") || text.Contains("delete") || text.Contains("remove");
            }

            /// <summary>
            /// Same selection as the dialog's button font, but with a caller-chosen size; used for
            /// buttons, bold labels and the header close button.
            /// </summary>
            private static Font CreateBrandFont(float size)
            {
                var family = LoadButtonFontFamily();
                if (family != null)
                {
                    FontStyle style = family.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Regular : FontStyle.Bold;
                    return new Font(family, size, style, GraphicsUnit.Point);
                }
                return new Font("Sansation", size, FontStyle.Regular, GraphicsUnit.Point);
            }

            /// <summary>
            /// Unlike the other font helpers this has no fallback: it throws
            /// InvalidOperationException unless a family is loaded and its name matches the
            /// expected one, ignoring case, so callers must handle the failure.
            /// </summary>
            public static Font CreateLoadingFont(float size)
            {
                var family = LoadButtonFontFamily();
                if (family == null || !string.Equals(family.Name, "Sansation", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("The bundled installer loading font is unavailable.");
                }
                return new Font(family, size, FontStyle.Regular, GraphicsUnit.Point);
            }

            /// <summary>
            /// Prefers the family from LoadBrandingFontFamily with the same Regular-then-Bold
            /// choice; without one it falls back to CreateBrandFont.
            /// </summary>
            public static Font CreateOfficialBrandFont(float size)
            {
                var family = LoadBrandingFontFamily();
                if (family != null)
                {
                    FontStyle style = family.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Regular : FontStyle.Bold;
                    return new Font(family, size, style, GraphicsUnit.Point);
                }
                return CreateBrandFont(size);
            }

            /// <summary>
            /// Moves the form by the cursor's screen offset from the press point; only the left
            /// button starts a drag.
            /// </summary>
            private static void BeginWindowDrag(Form form, MouseEventArgs args)
            {
                if (args.Button != MouseButtons.Left)
                {
                    return;
                }
                Point cursorOrigin = Cursor.Position;
                Point windowOrigin = form.Location;
                // Capturing the mouse sends move and release events to the form even when the
                // cursor leaves the header or the window.
                form.Capture = true;
                MouseEventHandler move = null;
                MouseEventHandler up = null;
                move = delegate
                {
                    Point current = Cursor.Position;
                    // Example: press at (100, 100) with the window at (300, 200); the cursor at
                    // (130, 90) puts the window at (330, 190).
                    form.Location = new Point(windowOrigin.X + current.X - cursorOrigin.X,
                        windowOrigin.Y + current.Y - cursorOrigin.Y);
                };
                up = delegate(object sender, MouseEventArgs mouseArgs)
                {
                    // Both handlers detach on release, so each press adds exactly one pair and
                    // none stays behind.
                    form.MouseMove -= move; form.MouseUp -= up; form.Capture = false;
                };
                form.MouseMove += move;
                form.MouseUp += up;
            }

            /// <summary>
            /// ZENTANOR_UI_THEME takes precedence when it is exactly "light" or "dark", ignoring case.
            /// Any other value falls through to the Windows per-user app setting.
            /// </summary>
            private static bool DetectLightTheme()
            {
                string requestedTheme = Environment.GetEnvironmentVariable("ZENTANOR_UI_THEME");
                if (string.Equals(requestedTheme, "light", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (string.Equals(requestedTheme, "dark", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                try
                {
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", false))
                    {
                        // A missing key or value counts as light; otherwise any nonzero value
                        // means light and 0 means dark.
                        object value = key == null ? null : key.GetValue("AppsUseLightTheme");
                        return value == null || Convert.ToInt32(value) != 0;
                    }
                }
                catch
                {
                    // The official ZALNETRA application interface defaults to light.
                    return true;
                }
            }

        }
    }
}
