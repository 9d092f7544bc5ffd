/*
 * Themes WinForms tool windows with a dark or light palette, where every colour lookup picks the
 * theme again from an environment variable, then the host application's theme, then the Windows
 * app setting. It also replaces native window borders with a painted header, drag handling and
 * edge hit-testing, and builds modal message, report, confirmation and release-history dialogs.
 * Callers configure a form first, which grows its client height by HeaderHeight and adds the
 * header. They add content controls at header-free coordinates and then call ApplyFonts, which
 * moves that content below the header once and restyles the whole tree. Static dictionaries and
 * sets, with no locking, remember which forms, buttons, choices, roles and text colours are
 * already handled, so event handlers are attached once. Entries are dropped when a control is
 * disposed or a form is closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using ContentAlignment = System.Drawing.ContentAlignment;

namespace Rocks.ArrayFamilyByPath
{
    internal static class ZalnetraUi
    {
        /// <summary>
        /// Dialogs size their full-width rows as ClientSize.Width - 56, which is this margin on
        /// both sides; for a 520-pixel dialog that gives a 464-pixel row from x = 28 to x = 492.
        /// </summary>
        public const int OuterMargin = 28;
        public const float ToolTitleFontSize = 12f;
        public const float DefaultFontSize = 11f;
        public const float NoteFontSize = 10f;
        public const float ButtonFontSize = 10f;
        /// <summary>
        /// ConfigureToolForm adds this to the client height and FinalizeToolForm adds it to each
        /// content control's Top; the header panel itself is one pixel shorter and starts at y = 1,
        /// inside the one-pixel painted frame.
        /// </summary>
        public const int HeaderHeight = 48;
        /// <summary>
        /// AddVersionFooter grows the client height by this amount and gives the footer panel the
        /// same height.
        /// </summary>
        const int VersionFooterHeight = 58;
        const int ButtonCut = 8;

        // Monochrome palette: a black field, organised white type, hairline borders.
        public static Color WindowBackground { get { return CurrentPalette.WindowBackground; } }
        /// <summary>
        /// Like WindowBackground, each of these properties reads CurrentPalette afresh, so a theme
        /// switch affects colours assigned afterwards but never repaints colours already stored on
        /// controls.
        /// </summary>
        public static Color PanelBackground { get { return CurrentPalette.PanelBackground; } }
        public static Color RaisedBackground { get { return CurrentPalette.RaisedBackground; } }
        public static Color InputBackground { get { return CurrentPalette.InputBackground; } }
        public static Color Border { get { return CurrentPalette.Border; } }
        public static Color BorderStrong { get { return CurrentPalette.BorderStrong; } }
        public static Color TextPrimary { get { return CurrentPalette.TextPrimary; } }
        public static Color TextSecondary { get { return CurrentPalette.TextSecondary; } }
        public static Color TextMuted { get { return CurrentPalette.TextMuted; } }
        public static Color Accent { get { return CurrentPalette.Accent; } }
        public static Color AccentHover { get { return CurrentPalette.AccentHover; } }
        public static Color Positive { get { return CurrentPalette.Positive; } }
        public static Color Danger { get { return CurrentPalette.Danger; } }
        /// <summary>
        /// Roles set by StyleToolTitle, StyleSectionTitle, StyleNote and by the bold-label rule in
        /// ApplyThemeRecursive; they decide fonts on every later theme pass. SetTextRole removes an
        /// entry when its control is disposed.
        /// </summary>
        static readonly Dictionary<Control, TextRole> textRoles = new Dictionary<Control, TextRole>();
        /// <summary>
        /// Forms whose one-time ConfigureToolForm setup has run: height growth, header chrome and
        /// the frame and close handlers. The FormClosed handler removes the form again.
        /// </summary>
        static readonly HashSet<Form> configuredForms = new HashSet<Form>();
        /// <summary>
        /// Forms whose content has already been shifted down by HeaderHeight; AddVersionFooter also
        /// reads this to decide where to place the footer.
        /// </summary>
        static readonly HashSet<Form> finalizedForms = new HashSet<Form>();
        /// <summary>
        /// Buttons whose hover, enable, paint and dispose handlers are attached, so repeated
        /// StyleButton calls restyle a button without stacking handlers.
        /// </summary>
        static readonly HashSet<Button> styledButtons = new HashSet<Button>();
        /// <summary>
        /// Check boxes and radio buttons with the disabled-text paint handler attached, kept for
        /// the same once-only reason as styledButtons.
        /// </summary>
        static readonly HashSet<ButtonBase> styledChoices = new HashSet<ButtonBase>();
        /// <summary>
        /// Controls pinned to a fixed text colour, mapped to that colour. Membership also changes
        /// how DrawButton and the StyleChoice paint handler pick text colour.
        /// </summary>
        static readonly Dictionary<Control, Color> monochromeTextControls =
            new Dictionary<Control, Color>();
        /// <summary>
        /// Re-entrancy guard: setting ForeColor inside SetMonochromeTextColor raises
        /// ForeColorChanged, whose handler calls SetMonochromeTextColor again for the same control.
        /// </summary>
        static readonly HashSet<Control> updatingTextControls = new HashSet<Control>();
        /// <summary>
        /// One native hit-test hook per form, created by EnableResponsiveForm and detached and
        /// removed when the form closes.
        /// </summary>
        static readonly Dictionary<Form, BorderlessResizeWindow> resizeWindows =
            new Dictionary<Form, BorderlessResizeWindow>();
        /// <summary>
        /// Arguments follow the ThemePalette constructor order: window, panel, raised and input
        /// backgrounds, border, strong border, primary, secondary and muted text, accent, accent
        /// hover, positive, danger, primary button text, secondary hover, disabled text and
        /// close-button hover.
        /// </summary>
        static readonly ThemePalette DarkPalette = new ThemePalette(
            Color.FromArgb(7, 8, 10),
            Color.FromArgb(12, 14, 17),
            Color.FromArgb(17, 20, 24),
            Color.FromArgb(21, 24, 29),
            Color.FromArgb(47, 51, 58),
            Color.FromArgb(75, 80, 88),
            Color.FromArgb(245, 245, 245),
            Color.FromArgb(187, 190, 195),
            Color.FromArgb(132, 137, 145),
            Color.FromArgb(184, 190, 195),
            Color.FromArgb(211, 216, 220),
            Color.FromArgb(111, 210, 142),
            Color.FromArgb(255, 116, 116),
            Color.FromArgb(8, 8, 8),
            Color.FromArgb(29, 33, 39),
            Color.FromArgb(101, 106, 114),
            Color.FromArgb(68, 27, 30));
        /// <summary>
        /// Same seventeen positions as DarkPalette, chosen whenever DetectLightTheme returns true.
        /// </summary>
        static readonly ThemePalette LightPalette = new ThemePalette(
            Color.FromArgb(248, 248, 248),
            Color.FromArgb(243, 243, 243),
            Color.FromArgb(238, 238, 238),
            Color.FromArgb(255, 255, 255),
            Color.FromArgb(208, 208, 208),
            Color.FromArgb(180, 180, 180),
            Color.FromArgb(10, 10, 10),
            Color.FromArgb(68, 68, 68),
            Color.FromArgb(122, 122, 122),
            Color.FromArgb(105, 109, 116),
            Color.FromArgb(78, 82, 89),
            Color.FromArgb(39, 128, 72),
            Color.FromArgb(181, 52, 52),
            Color.FromArgb(255, 255, 255),
            Color.FromArgb(226, 226, 226),
            Color.FromArgb(145, 145, 145),
            Color.FromArgb(242, 218, 218));

        /// <summary>
        /// Pure black or pure white rather than a palette text colour, so pinned monochrome text
        /// has the strongest contrast against either background.
        /// </summary>
        public static Color ReadableText { get { return IsLightTheme ? Color.Black : Color.White; } }

        /// <summary>
        /// Pins the control, its current children and any children added later to ReadableText as
        /// computed at this moment.
        /// </summary>
        public static void UseMonochromeText(Control control)
        {
            UseMonochromeText(control, ReadableText);
        }

        /// <summary>
        /// The first call for a control hooks its events once. A later call with another colour
        /// only replaces the stored colour, reapplies it and recurses, so the handlers always read
        /// the latest dictionary value. Null or disposed controls are ignored.
        /// </summary>
        static void UseMonochromeText(Control control, Color text)
        {
            if (control == null || control.IsDisposed) return;
            bool alreadyTracked = monochromeTextControls.ContainsKey(control);
            monochromeTextControls[control] = text;
            if (!alreadyTracked)
            {
                // Any later ForeColor assignment, such as ApplyThemeRecursive setting TextPrimary,
                // is immediately reversed to the pinned colour.
                control.ForeColorChanged += delegate { SetMonochromeTextColor(control); };
                control.ControlAdded += delegate(object sender, ControlEventArgs args)
                {
                    // A child added later inherits the parent's current ForeColor, which
                    // SetMonochromeTextColor has already made equal to the pinned colour.
                    UseMonochromeText(args.Control, control.ForeColor);
                };
                // PaintMonochromeText draws disabled labels differently from enabled ones, so a
                // state change needs a full repaint.
                control.EnabledChanged += delegate { control.Invalidate(); };
                control.Paint += PaintMonochromeText;
                control.Disposed += delegate { monochromeTextControls.Remove(control); };
                // Disabled text boxes are repainted natively by DisabledTextWindow using
                // ForeColor, since a Paint handler cannot reach their text.
                if (control is TextBox) new DisabledTextWindow((TextBox)control);
                DataGridView grid = control as DataGridView;
                if (grid != null)
                {
                    // Cell styles built during formatting would otherwise keep their own colours;
                    // this forces both normal and selected cell text to the grid's pinned
                    // ForeColor.
                    grid.CellFormatting += delegate(object sender, DataGridViewCellFormattingEventArgs args)
                    {
                        args.CellStyle.ForeColor = grid.ForeColor;
                        args.CellStyle.SelectionForeColor = grid.ForeColor;
                    };
                }
            }
            // Applied before recursion, and each child is pinned to the same explicit colour
            // rather than to whatever its parent shows.
            SetMonochromeTextColor(control);
            foreach (Control child in control.Controls) UseMonochromeText(child, text);
        }

        static void SetMonochromeTextColor(Control control)
        {
            // HashSet.Add returns false when the control is already being updated further up the
            // call stack, which ends the ForeColorChanged loop after one pass.
            if (!updatingTextControls.Add(control)) return;
            try
            {
                Color text;
                // A control that is no longer tracked, for example after disposal removed it, is
                // left untouched.
                if (!monochromeTextControls.TryGetValue(control, out text)) return;
                Color original = control.ForeColor;
                // ARGB values are compared because Color equality also compares named-colour
                // state; Color.White and FromArgb(255,255,255) are unequal, and assigning would
                // raise another change event for no visible change.
                if (original.ToArgb() != text.ToArgb()) control.ForeColor = text;
                LinkLabel link = control as LinkLabel;
                // All four link states get the same colour, so visited, active and disabled links
                // do not fall back to the default blue or grey shades.
                if (link != null) link.LinkColor = link.VisitedLinkColor = link.ActiveLinkColor = link.DisabledLinkColor = text;
                DataGridView grid = control as DataGridView;
                if (grid != null)
                {
                    // Header and default cell styles are set directly; the CellFormatting handler
                    // covers per-cell styles that override these.
                    grid.ColumnHeadersDefaultCellStyle.ForeColor = text;
                    grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = text;
                    grid.RowHeadersDefaultCellStyle.ForeColor = text;
                    grid.DefaultCellStyle.ForeColor = grid.DefaultCellStyle.SelectionForeColor = text;
                }
            }
            finally { updatingTextControls.Remove(control); }
        }

        /// <summary>
        /// Runs after the control's own painting and overdraws two cases: the title strip of a
        /// group box, and the text of a disabled non-link label, which WinForms would otherwise
        /// draw in the system grey instead of ForeColor.
        /// </summary>
        static void PaintMonochromeText(object sender, PaintEventArgs args)
        {
            Control control = (Control)sender;
            GroupBox group = control as GroupBox;
            if (group != null)
            {
                Graphics graphics = args.Graphics;
                // The graphics state is saved because the clip below would otherwise leak to later
                // Paint handlers on the same event.
                GraphicsState state = graphics.Save();
                try
                {
                    // Only a strip as tall as the title font plus 2 pixels is repainted; for a
                    // font height of 17 this is the top 19 pixels. DrawGroupBox redraws the frame
                    // and title there, and the body below is untouched.
                    graphics.SetClip(new Rectangle(0, 0, group.Width, group.Font.Height + 2), CombineMode.Intersect);
                    using (Brush background = new SolidBrush(group.BackColor)) graphics.FillRectangle(background, group.ClientRectangle);
                    // The native GroupBox title is still themed by Explorer, which renders black
                    // on the black ZALNETRA background even though WinForms reports white text.
                    GroupBoxRenderer.DrawGroupBox(
                        graphics,
                        group.ClientRectangle,
                        group.Text,
                        group.Font,
                        group.ForeColor,
                        group.RightToLeft == RightToLeft.Yes ? TextFormatFlags.RightToLeft | TextFormatFlags.Right : 0,
                        group.Enabled ? GroupBoxState.Normal : GroupBoxState.Disabled);
                }
                finally { graphics.Restore(state); }
                return;
            }
            Label label = control as Label;
            // Enabled labels and all link labels keep native painting; only disabled plain labels
            // are redrawn.
            if (label == null || label.Enabled || label is LinkLabel) return;

            // The whole client area is cleared first, then the text box is shrunk by Padding;
            // Math.Max keeps the size at zero instead of negative when the padding exceeds the
            // label.
            Rectangle layoutArea = label.ClientRectangle;
            using (Brush background = new SolidBrush(label.BackColor))
                args.Graphics.FillRectangle(background, layoutArea);
            layoutArea = new Rectangle(
                layoutArea.Left + label.Padding.Left,
                layoutArea.Top + label.Padding.Top,
                Math.Max(0, layoutArea.Width - label.Padding.Horizontal),
                Math.Max(0, layoutArea.Height - label.Padding.Vertical));
            // ContentAlignment is mapped onto TextFormatFlags, with top and left as the defaults.
            // For example MiddleRight adds VerticalCenter and Right, while TopLeft adds neither
            // and stays at the top-left corner.
            TextFormatFlags flags = TextFormatFlags.WordBreak;
            if (label.AutoEllipsis) flags |= TextFormatFlags.EndEllipsis;
            // Without UseMnemonic an ampersand must print literally, so prefix processing is
            // turned off.
            if (!label.UseMnemonic) flags |= TextFormatFlags.NoPrefix;
            if (label.TextAlign == ContentAlignment.MiddleLeft
                || label.TextAlign == ContentAlignment.MiddleCenter
                || label.TextAlign == ContentAlignment.MiddleRight)
                flags |= TextFormatFlags.VerticalCenter;
            if (label.TextAlign == ContentAlignment.BottomLeft
                || label.TextAlign == ContentAlignment.BottomCenter
                || label.TextAlign == ContentAlignment.BottomRight)
                flags |= TextFormatFlags.Bottom;
            if (label.TextAlign == ContentAlignment.TopCenter
                || label.TextAlign == ContentAlignment.MiddleCenter
                || label.TextAlign == ContentAlignment.BottomCenter)
                flags |= TextFormatFlags.HorizontalCenter;
            if (label.TextAlign == ContentAlignment.TopRight
                || label.TextAlign == ContentAlignment.MiddleRight
                || label.TextAlign == ContentAlignment.BottomRight)
                flags |= TextFormatFlags.Right;
            // RightToLeft only changes reading order here; horizontal alignment still comes from
            // the TextAlign mapping above.
            if (label.RightToLeft == RightToLeft.Yes) flags |= TextFormatFlags.RightToLeft;
            TextRenderer.DrawText(args.Graphics, label.Text,
                label.Font, layoutArea, label.ForeColor, flags);
        }

        /// <summary>
        /// Recomputed on every read; the result is not cached.
        /// </summary>
        public static bool IsLightTheme { get { return DetectLightTheme(); } }
        /// <summary>
        /// Every palette property goes through here, so each colour lookup repeats the environment,
        /// host and registry checks in DetectLightTheme.
        /// </summary>
        static ThemePalette CurrentPalette { get { return DetectLightTheme() ? LightPalette : DarkPalette; } }

        // ---------- Window chrome ----------

        public static void ConfigureToolForm(Form form)
        {
            ConfigureToolForm(form, null);
        }

        public static void ConfigureToolForm(Form form, string toolName)
        {
            ConfigureToolForm(form, toolName, false);
        }

        /// <summary>
        /// The first part reapplies title, font, colours, border style and icon on every call. The
        /// block guarded by configuredForms runs once per form until it closes. A null form does
        /// nothing.
        /// </summary>
        public static void ConfigureToolForm(Form form, string toolName, bool allowMinimize)
        {
            if (form == null)
            {
                return;
            }

            form.Text = GetToolWindowTitle(toolName);
            form.Font = CreateTextFont(DefaultFontSize);
            form.ShowIcon = false;
            form.BackColor = WindowBackground;
            form.ForeColor = TextPrimary;
            // With no native border, the painted header supplies dragging and closing, and
            // BorderlessResizeWindow supplies edge resizing; the one-pixel Padding matches the
            // frame painted below.
            form.FormBorderStyle = FormBorderStyle.None;
            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.Padding = new Padding(1);

            // The icon is read from the assembly's folder; when it is missing or unreadable the
            // form keeps whatever icon it had.
            Icon icon = LoadIconFromAssemblyFolder("ZalnetraInstaller.ico");
            if (icon != null)
            {
                form.Icon = icon;
            }

            if (!configuredForms.Contains(form))
            {
                configuredForms.Add(form);
                // The client area grows by the header height so that content, later pushed down by
                // FinalizeToolForm, keeps its space; a 520 x 220 dialog becomes 520 x 268.
                form.ClientSize = new Size(form.ClientSize.Width, form.ClientSize.Height + HeaderHeight);
                AddWindowChrome(form, toolName, allowMinimize);
                // The form's existing MinimumSize is passed through; when it is empty,
                // EnableResponsiveForm leaves it unchanged.
                EnableResponsiveForm(form, form.MinimumSize);
                form.Paint += delegate(object sender, PaintEventArgs args)
                {
                    // Thin line frames the borderless window.
                    using (Pen border = new Pen(BorderStrong))
                    {
                        // Subtracting 1 is needed because DrawRectangle strokes width + 1 pixels,
                        // so the right and bottom edges land on the last visible column and row.
                        args.Graphics.DrawRectangle(border, 0, 0, form.ClientSize.Width - 1, form.ClientSize.Height - 1);
                    }
                };
                // Releases the native hook and forgets the form so all three static collections
                // stop holding it; a later ConfigureToolForm on the same form would rebuild its
                // chrome.
                form.FormClosed += delegate
                {
                    BorderlessResizeWindow resizeWindow;
                    if (resizeWindows.TryGetValue(form, out resizeWindow))
                    {
                        resizeWindow.Detach();
                        resizeWindows.Remove(form);
                    }
                    configuredForms.Remove(form);
                    finalizedForms.Remove(form);
                };
            }
        }

        /// <summary>
        /// Allows maximising and unlimited growth, applies a minimum only when both sides are
        /// positive, and ensures the form has exactly one hit-test hook.
        /// </summary>
        public static void EnableResponsiveForm(Form form, Size minimumSize)
        {
            if (form == null)
            {
                return;
            }

            if (minimumSize.Width > 0 && minimumSize.Height > 0)
            {
                form.MinimumSize = minimumSize;
            }

            // Size.Empty means no maximum size in WinForms.
            form.MaximumSize = Size.Empty;
            form.MaximizeBox = true;

            BorderlessResizeWindow resizeWindow;
            if (!resizeWindows.TryGetValue(form, out resizeWindow))
            {
                resizeWindow = new BorderlessResizeWindow(form);
                resizeWindows.Add(form, resizeWindow);
                // Handles are recreated when some form properties change, so the hook is
                // reattached to each new handle and released from the old one.
                form.HandleCreated += delegate { resizeWindow.Attach(); };
                form.HandleDestroyed += delegate { resizeWindow.Detach(); };
            }
            // Attach does nothing until the form has a handle, so calling this before the form is
            // shown is covered by the HandleCreated handler.
            resizeWindow.Attach();
        }

        /// <summary>
        /// Builds and shows a modal message box in the themed frame and disposes it on return.
        /// Controls are placed in header-free coordinates because ApplyFonts later shifts them
        /// down.
        /// </summary>
        public static void ShowMessage(IWin32Window owner, string toolName, string titleText, string messageText, MessageBoxIcon icon)
        {
            using (Form form = new Form())
            {
                form.ClientSize = new Size(520, 220);
                // With an owner the dialog centres on it; with none it centres on the screen.
                form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                form.MinimizeBox = false;
                ConfigureToolForm(form, toolName);

                Label title = new Label();
                title.Left = OuterMargin;
                title.Top = 24;
                title.Width = form.ClientSize.Width - 56;
                title.Height = 28;
                title.Name = "messageTitle";
                title.Text = titleText;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                // Records the Title role so the ApplyFonts pass below keeps the 12-point display
                // face instead of the body font.
                StyleToolTitle(title);
                form.Controls.Add(title);

                // Semantic rule beneath the title: the only place states carry colour.
                Panel rule = new Panel();
                rule.Left = OuterMargin;
                rule.Top = 61;
                rule.Width = form.ClientSize.Width - 56;
                rule.Height = 2;
                rule.Name = "messageStatusLine";
                rule.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                // Only Error and Information get their own colours; Warning, Question, None and
                // any other icon value use Accent.
                rule.BackColor = icon == MessageBoxIcon.Error ? Danger :
                    (icon == MessageBoxIcon.Information ? Positive : Accent);
                form.Controls.Add(rule);

                Label message = new Label();
                message.Left = OuterMargin;
                message.Top = 76;
                message.Width = form.ClientSize.Width - 56;
                message.Height = 72;
                message.Name = "messageText";
                // A null or whitespace message is replaced with a fixed sentence, so the body is
                // never blank.
                message.Text = string.IsNullOrWhiteSpace(messageText) ? "No additional details are available." : messageText;
                message.AutoEllipsis = true;
                message.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(message);

                Button close = new Button();
                close.Name = "closeButton";
                // 520 - 124 = 396, so the 96-pixel button ends at x = 492, leaving the same
                // 28-pixel margin as the text.
                close.Left = form.ClientSize.Width - 124;
                close.Top = 162;
                close.Width = 96;
                close.Height = 30;
                close.Text = "OK";
                close.DialogResult = DialogResult.OK;
                close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                form.Controls.Add(close);
                form.AcceptButton = close;
                // ApplyFonts must follow the last Controls.Add: it shifts and themes only the
                // controls present now, so anything added later stays in header-free coordinates
                // and unstyled.
                ApplyFonts(form);
                // With no border, window size equals client size, so this lets the width shrink
                // from 520 to 500 while holding the height at the grown 268 (220 + 48).
                EnableResponsiveForm(form, new Size(500, 268));

                if (owner == null)
                {
                    form.ShowDialog();
                }
                else
                {
                    form.ShowDialog(owner);
                }
            }
        }

        /// <summary>
        /// Same report dialog without either optional action button.
        /// </summary>
        public static void ShowReport(IWin32Window owner, string toolName, string titleText, string reportText)
        {
            ShowReport(owner, toolName, titleText, reportText, null, null, null, null);
        }

        /// <summary>
        /// Shows read-only text with up to two extra buttons. Each button appears only when both
        /// its delegate and a non-blank label are given; the call returns when the dialog closes.
        /// </summary>
        public static void ShowReport(IWin32Window owner, string toolName, string titleText, string reportText,
            string firstActionText, Action firstAction, string secondActionText, Action secondAction)
        {
            using (Form form = new Form())
            {
                form.ClientSize = new Size(580, 480);
                form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                form.MinimizeBox = false;
                ConfigureToolForm(form, toolName);

                Label title = new Label();
                title.Left = OuterMargin;
                title.Top = 24;
                title.Width = form.ClientSize.Width - 56;
                title.Height = 28;
                title.Name = "reportTitle";
                title.Text = titleText;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                RichTextBox report = new RichTextBox();
                report.Left = OuterMargin;
                report.Top = 64;
                report.Width = form.ClientSize.Width - 56;
                report.Height = 340;
                report.Name = "reportText";
                report.ReadOnly = true;
                report.DetectUrls = false;
                report.ScrollBars = RichTextBoxScrollBars.Vertical;
                // A null report is shown as empty text instead of being passed to the control.
                report.Text = reportText ?? string.Empty;
                report.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(report);

                if (firstAction != null && !string.IsNullOrWhiteSpace(firstActionText))
                {
                    Button firstButton = new Button();
                    firstButton.Name = "firstActionButton";
                    // At 580 pixels wide the buttons occupy 152 to 296, 304 to 448 and 456 to 552.
                    // All three are anchored bottom-right, so they keep this spacing when the
                    // window is resized.
                    firstButton.Left = 152;
                    firstButton.Top = 420;
                    firstButton.Width = 144;
                    firstButton.Height = 30;
                    firstButton.Text = firstActionText;
                    firstButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                    firstButton.Click += delegate
                    {
                        // These buttons set no DialogResult, so the report stays open. An
                        // exception from the action is shown as a warning message owned by the
                        // report rather than reaching the caller.
                        try { firstAction(); }
                        catch (Exception ex) { ShowMessage(form, toolName, "Action Failed", ex.Message, MessageBoxIcon.Warning); }
                    };
                    form.Controls.Add(firstButton);
                }

                if (secondAction != null && !string.IsNullOrWhiteSpace(secondActionText))
                {
                    Button secondButton = new Button();
                    secondButton.Name = "secondActionButton";
                    secondButton.Left = 304;
                    secondButton.Top = 420;
                    secondButton.Width = 144;
                    secondButton.Height = 30;
                    secondButton.Text = secondActionText;
                    secondButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                    secondButton.Click += delegate
                    {
                        try { secondAction(); }
                        catch (Exception ex) { ShowMessage(form, toolName, "Action Failed", ex.Message, MessageBoxIcon.Warning); }
                    };
                    form.Controls.Add(secondButton);
                }

                Button close = new Button();
                close.Name = "closeButton";
                close.Left = form.ClientSize.Width - 124;
                close.Top = 420;
                close.Width = 96;
                close.Height = 30;
                close.Text = "Close";
                close.DialogResult = DialogResult.OK;
                close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                form.Controls.Add(close);
                form.AcceptButton = close;
                ApplyFonts(form);
                // The dialog starts at 580 x 528 (480 + 48), so this minimum lets it shrink by 60
                // in width and 108 in height.
                EnableResponsiveForm(form, new Size(520, 420));

                if (owner == null)
                {
                    form.ShowDialog();
                }
                else
                {
                    form.ShowDialog(owner);
                }
            }
        }

        /// <summary>
        /// Returns true only when the dialog ends with OK, from the confirm button or Enter.
        /// Escape, Cancel or the header close button end it with another result and yield false.
        /// </summary>
        public static bool Confirm(IWin32Window owner, string toolName, string titleText, string messageText, string confirmText)
        {
            using (Form form = new Form())
            {
                form.ClientSize = new Size(540, 280);
                form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                form.MinimizeBox = false;
                ConfigureToolForm(form, toolName);

                Label title = new Label();
                title.Left = OuterMargin;
                title.Top = 24;
                title.Width = form.ClientSize.Width - 56;
                title.Height = 28;
                title.Name = "confirmTitle";
                title.Text = titleText;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                Label message = new Label();
                message.Left = OuterMargin;
                message.Top = 67;
                message.Width = form.ClientSize.Width - 56;
                message.Height = 118;
                message.Name = "confirmMessage";
                message.Text = messageText ?? string.Empty;
                message.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(message);

                Button cancel = new Button();
                cancel.Name = "cancelButton";
                // 540 - 232 = 308, so Cancel spans 308 to 404 and the confirm button, at 540 - 124
                // = 416, spans 416 to 512; both keep a 12-pixel gap and the 28-pixel right margin.
                cancel.Left = form.ClientSize.Width - 232;
                cancel.Top = 212;
                cancel.Width = 96;
                cancel.Height = 30;
                cancel.Text = "Cancel";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                form.Controls.Add(cancel);

                Button run = new Button();
                run.Name = "runButton";
                run.Left = form.ClientSize.Width - 124;
                run.Top = 212;
                run.Width = 96;
                run.Height = 30;
                // A blank label falls back to "Continue". The text also decides StyleButton's
                // colouring, so labels such as "Run" or "OK" get the primary fill.
                run.Text = string.IsNullOrWhiteSpace(confirmText) ? "Continue" : confirmText;
                run.DialogResult = DialogResult.OK;
                run.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                form.Controls.Add(run);
                form.AcceptButton = run;
                // Escape triggers Cancel, whose DialogResult.Cancel makes the method return false.
                form.CancelButton = cancel;
                ApplyFonts(form);
                EnableResponsiveForm(form, new Size(520, 328));

                return (owner == null ? form.ShowDialog() : form.ShowDialog(owner)) == DialogResult.OK;
            }
        }

        /// <summary>
        /// The image may be null when no logo file loads; HighQualityPictureBox then falls back to
        /// ordinary PictureBox painting.
        /// </summary>
        public static PictureBox CreateHeaderLogo(int left, int top, int width, int height)
        {
            return new HighQualityPictureBox()
            {
                Left = left,
                Top = top,
                Width = width,
                Height = height,
                BackColor = Color.Transparent,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = LoadHeaderLogo()
            };
        }

        // Sansation is bundled in the ZENTANOR folder (loaded privately by name).
        public static Font CreateTextFont(float size) { return new Font("Calibri", size, FontStyle.Regular, GraphicsUnit.Point); }
        /// <summary>
        /// Sizes are in points, so the result does not depend on the Graphics unit or on the
        /// control's current font.
        /// </summary>
        public static Font CreateTextFont(float size, FontStyle style) { return new Font("Calibri", size, style, GraphicsUnit.Point); }
        /// <summary>
        /// Uses the privately loaded family when its file is found, choosing Regular and falling
        /// back to Bold only when the family lacks a regular style. Otherwise GDI+ is asked for the
        /// family by name and substitutes a default face if it is not installed.
        /// </summary>
        public static Font CreateButtonFont(float size)
        {
            FontFamily family = GetButtonFontFamily();
            if (family != null)
            {
                FontStyle style = family.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Regular : FontStyle.Bold;
                return new Font(family, size, style, GraphicsUnit.Point);
            }
            return new Font("Sansation", size, FontStyle.Regular, GraphicsUnit.Point);
        }
        /// <summary>
        /// Keeps the requested style only when the private family offers it, otherwise Regular;
        /// with no private family the style goes to the by-name fallback unchanged.
        /// </summary>
        public static Font CreateBrandFont(float size, FontStyle style)
        {
            FontFamily family = GetButtonFontFamily();
            if (family != null)
            {
                FontStyle resolved = family.IsStyleAvailable(style) ? style : FontStyle.Regular;
                return new Font(family, size, resolved, GraphicsUnit.Point);
            }
            return new Font("Sansation", size, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Safe to call repeatedly: FinalizeToolForm shifts content only on the first call for a
        /// form, while the theme pass reruns each time and the style helpers attach their handlers
        /// once.
        /// </summary>
        public static void ApplyFonts(Control parent)
        {
            if (parent == null)
            {
                return;
            }

            Form form = parent as Form;
            if (form != null)
            {
                FinalizeToolForm(form);
            }

            ApplyThemeRecursive(parent);
        }

        /// <summary>
        /// Applies theme colours and fonts by control type. Controls whose names start with "__zentanor"
        /// are skipped, but their children are still recursed into.
        /// </summary>
        static void ApplyThemeRecursive(Control parent)
        {
            // Buttons keep the colours StyleButton gives them; every other container, the form
            // included, gets TextPrimary before its children are styled.
            if (!(parent is Button))
            {
                parent.ForeColor = TextPrimary;
            }

            foreach (Control child in parent.Controls)
            {
                if (IsChromeControl(child))
                {
                    continue;
                }

                // The first matching type wins, so order matters: check boxes and radio buttons
                // derive from ButtonBase but not Button, and RichTextBox and TextBox are both
                // handled by the TextBoxBase branch.
                Button button = child as Button;
                if (button != null)
                {
                    StyleButton(button);
                }
                else if (child is CheckBox || child is RadioButton)
                {
                    StyleChoice((ButtonBase)child);
                }
                else if (child is NumericUpDown)
                {
                    NumericUpDown numeric = (NumericUpDown)child;
                    numeric.Font = CreateTextFont(DefaultFontSize);
                    numeric.BackColor = InputBackground;
                    numeric.ForeColor = TextPrimary;
                    numeric.BorderStyle = BorderStyle.FixedSingle;
                }
                else if (child is TextBoxBase)
                {
                    // Text inputs get the body face at note size when StyleNote gave them the Note
                    // role, otherwise at the default size.
                    child.Font = CreateTextFont(GetBodyFontSize(child), FontStyle.Regular);
                    child.BackColor = InputBackground;
                    child.ForeColor = TextPrimary;
                    ((TextBoxBase)child).BorderStyle = BorderStyle.FixedSingle;
                }
                else if (child is ListBox || child is CheckedListBox)
                {
                    child.Font = CreateTextFont(DefaultFontSize);
                    CheckedListBox checkedList = child as CheckedListBox;
                    if (checkedList != null) checkedList.UseCompatibleTextRendering = false;
                    child.BackColor = InputBackground;
                    child.ForeColor = TextPrimary;
                }
                else if (child is TreeView || child is ListView)
                {
                    // Tree and list views receive only the font; their colours are left as they
                    // are.
                    child.Font = CreateTextFont(DefaultFontSize);
                }
                else if (child is DataGridView)
                {
                    DataGridView grid = (DataGridView)child;
                    grid.Font = CreateTextFont(DefaultFontSize);
                    // Every style slot that can carry its own font is set, because a font on a
                    // more specific style such as a column's overrides the grid's font.
                    grid.DefaultCellStyle.Font = grid.Font;
                    grid.RowsDefaultCellStyle.Font = grid.Font;
                    grid.AlternatingRowsDefaultCellStyle.Font = grid.Font;
                    grid.RowTemplate.DefaultCellStyle.Font = grid.Font;
                    grid.ColumnHeadersDefaultCellStyle.Font = CreateButtonFont(ButtonFontSize);
                    grid.RowHeadersDefaultCellStyle.Font = grid.Font;
                    foreach (DataGridViewColumn column in grid.Columns)
                    {
                        column.DefaultCellStyle.Font = grid.Font;
                    }
                    // Keep custom row rectangles large enough, otherwise descenders
                    // are clipped even when the cell font is correct.
                    grid.RowTemplate.MinimumHeight = Math.Max(grid.RowTemplate.MinimumHeight, grid.Font.Height + 6);
                }
                else if (child is ComboBox)
                {
                    ComboBox combo = (ComboBox)child;
                    combo.Font = CreateTextFont(DefaultFontSize);
                    combo.BackColor = InputBackground;
                    combo.ForeColor = TextPrimary;
                    combo.FlatStyle = FlatStyle.Flat;
                }
                else if (child is Panel || child is GroupBox)
                {
                    GroupBox group = child as GroupBox;
                    // A group box uses the button face at 10 points for its title, while a plain
                    // panel uses the 11-point body face; both receive the panel background.
                    child.Font = group == null ? CreateTextFont(DefaultFontSize) : CreateButtonFont(ButtonFontSize);
                    if (group != null) group.UseCompatibleTextRendering = false;
                    child.BackColor = PanelBackground;
                    child.ForeColor = TextPrimary;
                }
                else if (!(child is PictureBox))
                {
                    TextRole role;
                    bool roleAssigned = textRoles.TryGetValue(child, out role);
                    // A bold label with no role is promoted to Section and remembered, because the
                    // Regular font assigned below removes the bold that identified it on later
                    // passes.
                    bool boldSection = child is Label && child.Font != null && child.Font.Bold;
                    if (!roleAssigned && boldSection)
                    {
                        SetTextRole(child, TextRole.Section);
                        role = TextRole.Section;
                        roleAssigned = true;
                    }
                    // Title gives the display face at 12 points; Section or a bold label gives the
                    // display face at 10 points; everything else gets the body face, at 10 points
                    // for Note and 11 otherwise.
                    child.Font = roleAssigned && role == TextRole.Title
                        ? CreateBrandFont(ToolTitleFontSize, FontStyle.Regular)
                        : roleAssigned && role == TextRole.Section || boldSection
                            ? CreateBrandFont(ButtonFontSize, FontStyle.Regular)
                            : CreateTextFont(GetBodyFontSize(child), FontStyle.Regular);
                    Label chromeLabel = child as Label;
                    if (chromeLabel != null) chromeLabel.UseCompatibleTextRendering = false;
                    // Recursion first sets this control's ForeColor to TextPrimary, so the size-
                    // and face-based colour must be assigned afterwards to be the one that sticks.
                    ApplyThemeRecursive(child);
                    // A 10-point note or section label comes back TextMuted, because the 10.2
                    // threshold is checked before the accent rule; a 12-point title comes back
                    // TextPrimary.
                    child.ForeColor = GetControlTextColor(child);
                    continue;
                }

                // Containers and picture boxes end here, so their children are themed after the
                // container's own settings.
                ApplyThemeRecursive(child);
            }
        }

        // ---------- Textual hierarchy (same face, different size and presence) ----------

        public static void StyleToolTitle(Label label)
        {
            if (label != null)
            {
                // Recording the role keeps the title font through later ApplyFonts passes, which
                // would otherwise reset a regular-weight label to the body font.
                SetTextRole(label, TextRole.Title);
                label.Font = CreateBrandFont(ToolTitleFontSize, FontStyle.Regular);
                label.ForeColor = TextPrimary;
            }
        }

        // Column heads and group headers: the same display face and case, reduced and quiet.
        public static void StyleSectionTitle(Label label)
        {
            if (label != null)
            {
                // The Accent colour set here lasts only until the next ApplyFonts pass, which
                // recolours the label through GetControlTextColor and gets TextMuted for this
                // 10-point size.
                SetTextRole(label, TextRole.Section);
                label.Font = CreateBrandFont(ButtonFontSize, FontStyle.Regular);
                label.ForeColor = Accent;
            }
        }

        public static void StyleNote(Control control)
        {
            if (control != null)
            {
                // The Note role also makes GetBodyFontSize return the note size, so text inputs
                // given this style keep 10 points after rethemeing.
                SetTextRole(control, TextRole.Note);
                control.Font = CreateTextFont(NoteFontSize, FontStyle.Regular);
                control.ForeColor = TextMuted;
            }
        }

        /// <summary>
        /// The dispose handler is hooked only on the first assignment, and later calls only
        /// overwrite the role, so each control carries one removal handler.
        /// </summary>
        static void SetTextRole(Control control, TextRole role)
        {
            if (!textRoles.ContainsKey(control))
            {
                control.Disposed += delegate { textRoles.Remove(control); };
            }
            textRoles[control] = role;
        }

        // ---------- Version footer ----------

        public static void AddVersionFooter(Form form, ToolReleaseInfo releaseInfo)
        {
            // A null form or null release info leaves the form unchanged.
            if (form == null || releaseInfo == null)
            {
                return;
            }

            // The footer goes below the current bottom of the client area, which grows by the
            // footer height to make room.
            int contentBottom = form.ClientSize.Height;
            form.ClientSize = new Size(form.ClientSize.Width, contentBottom + VersionFooterHeight);

            // For example, a configured but not yet finalized form of client height 268 grows to
            // 326; the footer starts at 220, and FinalizeToolForm moves it to 268, directly below
            // the old content.
            Panel footer = new Panel();
            footer.Left = 0;
            // Before ApplyFonts, FinalizeToolForm still moves the footer down by HeaderHeight.
            footer.Top = finalizedForms.Contains(form) ? contentBottom : contentBottom - HeaderHeight;
            footer.Width = form.ClientSize.Width;
            footer.Height = VersionFooterHeight;
            footer.Name = "versionFooter";
            footer.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            footer.BackColor = PanelBackground;
            // The top hairline is inset by the outer margin at both ends instead of spanning the
            // full footer width.
            footer.Paint += delegate(object sender, PaintEventArgs args)
            {
                using (Pen border = new Pen(Border))
                {
                    args.Graphics.DrawLine(border, OuterMargin, 0, footer.Width - OuterMargin, 0);
                }
            };

            Label versionLabel = new Label();
            versionLabel.Left = OuterMargin;
            versionLabel.Top = 6;
            versionLabel.Width = 220;
            versionLabel.Height = 22;
            versionLabel.Name = "versionLabel";
            versionLabel.Text = "Version v" + releaseInfo.Version;
            StyleNote(versionLabel);
            footer.Controls.Add(versionLabel);

            Button whatsNew = new Button();
            // Right-aligned inside the footer: the 112-pixel button ends exactly one outer margin
            // from the right edge.
            whatsNew.Left = form.ClientSize.Width - OuterMargin - 112;
            whatsNew.Top = 0;
            whatsNew.Width = 112;
            whatsNew.Height = 30;
            whatsNew.Name = "whatsNewButton";
            whatsNew.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            whatsNew.Font = CreateButtonFont(ButtonFontSize);
            whatsNew.UseCompatibleTextRendering = false;
            whatsNew.Text = "What's New";
            whatsNew.Click += delegate { ShowWhatsNew(form, releaseInfo); };
            footer.Controls.Add(whatsNew);
            // Styled at once so the footer looks right even if ApplyFonts has already run; a later
            // ApplyFonts pass restyles it without adding handlers.
            StyleButton(whatsNew);
            form.Controls.Add(footer);

            // A minimum size is set only if none exists, and never larger than the current window,
            // capped at 480 x 320.
            if (form.MinimumSize.IsEmpty)
            {
                form.MinimumSize = new Size(Math.Min(form.Width, 480), Math.Min(form.Height, 320));
            }
        }

        /// <summary>
        /// Opens a modal release-history dialog owned by the tool form, showing the current version
        /// and the text built by BuildReleaseText.
        /// </summary>
        static void ShowWhatsNew(IWin32Window owner, ToolReleaseInfo releaseInfo)
        {
            using (Form dialog = new Form())
            {
                dialog.ClientSize = new Size(560, 420);
                dialog.MinimizeBox = false;
                dialog.StartPosition = FormStartPosition.CenterParent;
                ConfigureToolForm(dialog, releaseInfo.ToolName + " - What's New");

                Label title = new Label();
                title.Left = OuterMargin;
                title.Top = OuterMargin;
                title.Width = dialog.ClientSize.Width - 56;
                title.Height = 30;
                title.Name = "releaseTitle";
                title.Text = releaseInfo.ToolName;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleToolTitle(title);
                dialog.Controls.Add(title);

                Label versionLabel = new Label();
                versionLabel.Left = OuterMargin;
                versionLabel.Top = 62;
                versionLabel.Width = 300;
                versionLabel.Height = 22;
                versionLabel.Name = "releaseVersion";
                versionLabel.Text = "Current version v" + releaseInfo.Version;
                versionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                // The section style is chosen here, but the ApplyFonts call below recolours this
                // 10-point label to TextMuted.
                StyleSectionTitle(versionLabel);
                dialog.Controls.Add(versionLabel);

                RichTextBox history = new RichTextBox();
                history.Left = OuterMargin;
                history.Top = 96;
                history.Width = dialog.ClientSize.Width - 56;
                history.Height = 258;
                history.Name = "releaseHistory";
                history.ReadOnly = true;
                history.DetectUrls = false;
                history.BorderStyle = BorderStyle.FixedSingle;
                history.ScrollBars = RichTextBoxScrollBars.Vertical;
                history.Font = CreateTextFont(DefaultFontSize);
                history.Text = BuildReleaseText(releaseInfo);
                history.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                dialog.Controls.Add(history);

                Button close = new Button();
                close.Left = dialog.ClientSize.Width - OuterMargin - 96;
                close.Top = 362;
                close.Width = 96;
                close.Height = 30;
                close.Name = "closeButton";
                close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                close.Font = CreateButtonFont(ButtonFontSize);
                close.UseCompatibleTextRendering = false;
                close.Text = "Close";
                close.DialogResult = DialogResult.OK;
                dialog.Controls.Add(close);
                // ApplyFonts restyles the Close button and the other controls, replacing the fonts
                // assigned above with the theme's choices.
                ApplyFonts(dialog);
                EnableResponsiveForm(dialog, new Size(500, 400));
                dialog.AcceptButton = close;
                // Close serves as both accept and cancel button, so Enter and Escape each close
                // the dialog.
                dialog.CancelButton = close;
                dialog.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Produces one block per release in list order: a "Version v&lt;version&gt;  |
        /// &lt;date&gt;" line, then one "- " line per change, with a blank line between blocks.
        /// TrimEnd drops the trailing newline; no releases gives an empty string.
        /// </summary>
        static string BuildReleaseText(ToolReleaseInfo releaseInfo)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            foreach (ToolRelease release in releaseInfo.Releases)
            {
                if (builder.Length > 0)
                {
                    builder.AppendLine();
                }

                builder.Append("Version v");
                builder.Append(release.Version);
                builder.Append("  |  ");
                // The date is written as a two-digit day, abbreviated month name and four-digit
                // year, using the current culture's month names.
                builder.AppendLine(release.Date.ToString("dd MMM yyyy"));
                foreach (string change in release.Changes)
                {
                    builder.Append("- ");
                    builder.AppendLine(change);
                }
            }

            return builder.ToString().TrimEnd();
        }

        // ---------- Assets ----------

        public static Image LoadImageFromAssemblyFolder(string fileName)
        {
            // Any failure to read or decode the file returns null instead of throwing, so callers
            // only have to check for null.
            try
            {
                string folder = GetAssemblyFolder();
                if (folder == null)
                {
                    return null;
                }

                string fullPath = Path.Combine(folder, fileName);
                if (!File.Exists(fullPath))
                {
                    return null;
                }

                // ReadWrite sharing lets the file open while another process holds it for writing.
                // Copying into a new Bitmap matters because GDI+ images made by FromStream need
                // their stream for their whole lifetime, and this stream closes on return.
                using (FileStream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Image image = Image.FromStream(stream))
                {
                    return new Bitmap(image);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same result as LoadMainLogo.
        /// </summary>
        public static Image LoadLogo()
        {
            return LoadMainLogo();
        }

        /// <summary>
        /// Tries three file names in order and returns the first that loads, or null when none
        /// does.
        /// </summary>
        public static Image LoadMainLogo()
        {
            Image transparentWhite = LoadImageFromAssemblyFolder("ZalnetraLogoEngineeringTransparent.png");
            if (transparentWhite != null) return transparentWhite;
            Image fallbackWhite = LoadImageFromAssemblyFolder("ZalnetraLogoEngineeringWhite.png");
            if (fallbackWhite != null) return fallbackWhite;
            return LoadImageFromAssemblyFolder("ZalnetraLogoTransparent.png");
        }
        /// <summary>
        /// The two side-layout files are tried first; if neither loads, the whole LoadMainLogo
        /// chain is tried next.
        /// </summary>
        public static Image LoadHeaderLogo()
        {
            Image sideTransparent = LoadImageFromAssemblyFolder("ZalnetraLogoEngineeringSideTransparent.png");
            if (sideTransparent != null) return sideTransparent;
            Image sideWhite = LoadImageFromAssemblyFolder("ZalnetraLogoEngineeringSide.png");
            if (sideWhite != null) return sideWhite;
            return LoadMainLogo();
        }

        // ---------- Internals ----------

        static string GetToolWindowTitle(string toolName)
        {
            // A trimmed tool name is appended to fixed brand text; a null or whitespace name gives
            // a fixed default title.
            return string.IsNullOrWhiteSpace(toolName) ? "ZENTANOR | ZALNETRA Revit Center" : "ZENTANOR | " + toolName.Trim();
        }

        /// <summary>
        /// Builds the header panel. Every part is named with the "__zentanor" prefix, which is how
        /// ApplyFonts and FinalizeToolForm tell chrome from content.
        /// </summary>
        static void AddWindowChrome(Form form, string toolName, bool allowMinimize)
        {
            // Placed inside the one-pixel frame: starting at (1, 1), with width minus 2 and
            // HeaderHeight minus 1, it ends exactly on the first content row.
            Panel header = new Panel();
            header.Name = "__zentanorHeader";
            header.Left = 1;
            header.Top = 1;
            header.Width = form.ClientSize.Width - 2;
            header.Height = HeaderHeight - 1;
            header.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            header.BackColor = PanelBackground;
            // The header and each of its labels start a window drag, since the form has no native
            // title bar.
            header.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };

            Label mark = new Label();
            mark.Name = "__zentanorMark";
            mark.Left = 16;
            mark.Top = 8;
            mark.Height = 24;
            mark.Text = "ZENTANOR";
            mark.Font = CreateBrandFont(13f, FontStyle.Regular);
            // The width is measured from the rendered text so the divider can sit 6 pixels after
            // the mark whatever font resolves.
            mark.Width = TextRenderer.MeasureText(mark.Text, mark.Font).Width;
            mark.ForeColor = Accent;
            mark.TextAlign = ContentAlignment.MiddleLeft;
            mark.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };
            header.Controls.Add(mark);

            Panel divider = new Panel();
            divider.Name = "__zentanorDivider";
            divider.Left = mark.Right + 6;
            divider.Top = 11;
            divider.Width = 1;
            divider.Height = 25;
            divider.BackColor = BorderStrong;
            header.Controls.Add(divider);

            Label title = new Label();
            title.Name = "__zentanorTitle";
            title.Left = divider.Left + 14;
            title.Top = 5;
            // Text width leaves room for the mark and buttons but never drops below 160; a
            // 520-wide form gives 330, while a 300-wide form gets 160.
            title.Width = Math.Max(160, form.ClientSize.Width - 190);
            title.Height = 22;
            title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // The header shows the tool name in upper case, or a fixed default when the name is
            // blank.
            title.Text = string.IsNullOrWhiteSpace(toolName) ? "ZALNETRA REVIT CENTER" : toolName.Trim().ToUpperInvariant();
            title.Font = CreateBrandFont(ToolTitleFontSize, FontStyle.Regular);
            title.ForeColor = TextPrimary;
            title.TextAlign = ContentAlignment.BottomLeft;
            title.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };
            header.Controls.Add(title);

            Label subtitle = new Label();
            subtitle.Name = "__zentanorPoweredBy";
            subtitle.Left = divider.Left + 14;
            subtitle.Top = 27;
            subtitle.Width = Math.Max(160, form.ClientSize.Width - 190);
            subtitle.Height = 17;
            subtitle.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            subtitle.Text = "POWERED BY ZALNETRA";
            subtitle.Font = CreateTextFont(NoteFontSize);
            subtitle.ForeColor = TextMuted;
            subtitle.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };
            header.Controls.Add(subtitle);

            Button close = new Button();
            close.Name = "__zentanorClose";
            // 1014 places the 32-pixel button from width - 45 to width - 13, anchored top-right so
            // it follows resizing.
            close.Left = form.ClientSize.Width - 45;
            close.Top = 7;
            close.Width = 32;
            close.Height = 32;
            close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            close.Text = "X";
            close.Font = CreateButtonFont(9f);
            close.FlatStyle = FlatStyle.Flat;
            close.FlatAppearance.BorderSize = 1;
            close.FlatAppearance.BorderColor = Border;
            close.FlatAppearance.MouseOverBackColor = CurrentPalette.CloseHover;
            close.BackColor = RaisedBackground;
            close.ForeColor = TextSecondary;
            // Header buttons take no tab stop, so keyboard focus moves only among the content
            // controls.
            close.TabStop = false;
            close.Click += delegate { form.Close(); };
            header.Controls.Add(close);


            if (allowMinimize)
            {
                // Keep header text clear of the minimize button placed beside the close button.
                title.Width -= 40;
                subtitle.Width -= 40;
                Button minimize = new Button();
                minimize.Name = "__zentanorMinimize";
                // Forty pixels to the left of Close with the same 32-pixel size, leaving an
                // 8-pixel gap between them.
                minimize.Left = close.Left - 40;
                minimize.Top = close.Top;
                minimize.Width = close.Width;
                minimize.Height = close.Height;
                minimize.Anchor = close.Anchor;
                minimize.FlatStyle = FlatStyle.Flat;
                minimize.BackColor = RaisedBackground;
                minimize.ForeColor = TextSecondary;
                minimize.AccessibleName = "Minimize";
                minimize.TabStop = false;
                minimize.FlatAppearance.BorderSize = 1;
                minimize.FlatAppearance.BorderColor = Border;
                // The button has no text; a 10-pixel horizontal line drawn at y = 18 serves as the
                // minimize glyph.
                minimize.Paint += delegate(object sender, PaintEventArgs args)
                {
                    using (Pen glyph = new Pen(TextSecondary))
                        args.Graphics.DrawLine(glyph, 11, 18, 21, 18);
                };
                minimize.Click += delegate { form.WindowState = FormWindowState.Minimized; };
                // The tooltip is a component that is not in the form's Controls, so it is disposed
                // explicitly with the form.
                ToolTip tooltip = new ToolTip();
                tooltip.SetToolTip(minimize, "Minimize");
                form.Disposed += delegate { tooltip.Dispose(); };
                header.Controls.Add(minimize);
            }

            header.Paint += delegate(object sender, PaintEventArgs args)
            {
                // The single source of colour: a muted marker at the window's leading
                // edge, then a hairline under the header. Nothing else is coloured.
                using (Pen accent = new Pen(Accent))
                using (Pen border = new Pen(Border))
                {
                    // The accent line is a third of the header width, capped at 210 pixels; a
                    // 518-pixel header gets 172.
                    args.Graphics.DrawLine(accent, 0, 0, Math.Min(210, header.Width / 3), 0);
                    args.Graphics.DrawLine(border, 0, header.Height - 1, header.Width, header.Height - 1);
                }
            };

            form.Controls.Add(header);
            // Brought to the front so content controls, which are shifted to start right under it,
            // never overlap the header in z-order.
            header.BringToFront();
        }

        static void FinalizeToolForm(Form form)
        {
            if (form == null || finalizedForms.Contains(form))
            {
                return;
            }

            // Each direct, non-chrome child moves down by HeaderHeight exactly once; nested
            // controls move with their parents, and being recorded in finalizedForms stops a
            // second ApplyFonts from shifting again.
            finalizedForms.Add(form);
            foreach (Control child in form.Controls)
            {
                if (!IsChromeControl(child))
                {
                    child.Top += HeaderHeight;
                }
            }

            // The lookup by name returns null for a form that was never configured, in which case
            // nothing is reordered.
            Control header = form.Controls["__zentanorHeader"];
            if (header != null)
            {
                header.BringToFront();
            }
        }

        static bool IsChromeControl(Control control)
        {
            // An ordinal prefix test on Name is the only thing that separates header parts from
            // content in the theme pass and the shift.
            return control != null && control.Name != null && control.Name.StartsWith("__zentanor", StringComparison.Ordinal);
        }

        static void BeginWindowDrag(Form form, MouseEventArgs args)
        {
            // Only left-button presses start a drag; a null form or any other button is ignored.
            if (form == null || args.Button != MouseButtons.Left)
            {
                return;
            }

            // For example, a press at screen (500, 300) on a window at (400, 200) followed by a
            // move to (530, 310) puts the window at (430, 210). Capture routes mouse messages to
            // the form even though the press began on a header child.
            Point origin = Cursor.Position;
            Point windowOrigin = form.Location;
            form.Capture = true;
            // Both handlers are declared before they are assigned so the release handler can
            // unsubscribe itself and the move handler, leaving nothing attached after each drag.
            MouseEventHandler move = null;
            MouseEventHandler up = null;
            move = delegate(object sender, MouseEventArgs mouseArgs)
            {
                Point current = Cursor.Position;
                form.Location = new Point(windowOrigin.X + current.X - origin.X, windowOrigin.Y + current.Y - origin.Y);
            };
            up = delegate(object sender, MouseEventArgs mouseArgs)
            {
                form.MouseMove -= move;
                form.MouseUp -= up;
                form.Capture = false;
            };
            form.MouseMove += move;
            form.MouseUp += up;
        }

        static void StyleButton(Button button)
        {
            if (button == null)
            {
                return;
            }

            // 1141 and the next lines run on every call, so a restyle picks up the current palette
            // and button text immediately.
            button.Font = CreateButtonFont(ButtonFontSize);
            button.UseCompatibleTextRendering = false; // GDI rendering for full diacritics.
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.ForeColor = TextPrimary;
            button.Cursor = Cursors.Hand;
            button.Padding = new Padding(5, 0, 5, 0);

            // Role and colours come from the button's current text. The hover, leave, enable and
            // paint handlers attached below keep the values from the first call, because they are
            // hooked only once.
            bool primary = IsPrimaryButton(button);

            bool danger = IsDangerButton(button);
            // Near-white fill with black text, and one quiet red for destructive actions.
            Color idleBack = primary ? Accent : RaisedBackground;
            // Primary takes precedence over danger. A primary button gets the palette's
            // primary-button text on the Accent fill; a danger button keeps the raised fill with
            // red text and border.
            Color idleText = primary ? CurrentPalette.PrimaryButtonText : danger ? Danger : TextPrimary;
            Color idleBorder = primary ? Accent : danger ? Danger : BorderStrong;
            button.BackColor = idleBack;
            button.ForeColor = idleText;
            // Any custom region is removed now and again on every resize, so the whole rectangle
            // stays clickable and paintable.
            ClearButtonRegion(button);

            if (!styledButtons.Contains(button))
            {
                styledButtons.Add(button);
                button.SizeChanged += delegate { ClearButtonRegion(button); };
                button.MouseEnter += delegate
                {
                    // Disabled buttons do not react to hover; enabled ones switch to the hover
                    // fill that matches their role.
                    if (button.Enabled) { button.BackColor = primary ? AccentHover : CurrentPalette.SecondaryHover; button.Invalidate(); }
                };
                button.MouseLeave += delegate
                {
                    // Leaving restores the idle fill, or the panel colour when the button is
                    // disabled, the same rule the EnabledChanged handler applies.
                    button.BackColor = button.Enabled ? idleBack : PanelBackground;
                    button.Invalidate();
                };
                button.EnabledChanged += delegate
                {
                    button.BackColor = button.Enabled ? idleBack : PanelBackground;
                    button.Invalidate();
                };
                button.Paint += delegate(object sender, PaintEventArgs args)
                {
                    // This paint runs after the native flat rendering and covers the whole button
                    // with the custom frame, fill and text.
                    DrawButton(button, args.Graphics, idleBorder, idleText);
                };
                button.Disposed += delegate { styledButtons.Remove(button); };
            }
        }

        static void StyleChoice(ButtonBase choice)
        {
            if (choice == null)
            {
                return;
            }

            RadioButton radio = choice as RadioButton;
            CheckBox checkBox = choice as CheckBox;
            // Choices drawn as toggle buttons use the button face; ordinary check boxes and radio
            // buttons use the body face.
            bool buttonAppearance = (radio != null && radio.Appearance == Appearance.Button)
                || (checkBox != null && checkBox.Appearance == Appearance.Button);
            choice.Font = buttonAppearance ? CreateButtonFont(ButtonFontSize) : CreateTextFont(DefaultFontSize);
            choice.ForeColor = TextPrimary;
            choice.FlatStyle = FlatStyle.Flat;
            choice.FlatAppearance.BorderColor = BorderStrong;
            choice.UseCompatibleTextRendering = false;
            if (!styledChoices.Contains(choice))
            {
                styledChoices.Add(choice);
                choice.Paint += delegate(object sender, PaintEventArgs args)
                {
                    // Only disabled choices with normal appearance are redrawn. The label area
                    // right of the glyph is cleared and repainted, using ForeColor for pinned
                    // controls and TextMuted for all others.
                    if (choice.Enabled || buttonAppearance) return;
                    // Pinned controls measure the real glyph plus 3 pixels, so a 13-pixel glyph
                    // gives 16; other controls assume a fixed 20-pixel glyph column.
                    int glyphWidth = monochromeTextControls.ContainsKey(choice)
                        ? CheckBoxRenderer.GetGlyphSize(args.Graphics, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal).Width + 3
                        : 20;
                    // Math.Max keeps the label rectangle at least 1 pixel wide when the control is
                    // narrower than the glyph column.
                    Rectangle labelArea = new Rectangle(glyphWidth, 0, Math.Max(1, choice.Width - glyphWidth), choice.Height);
                    using (SolidBrush background = new SolidBrush(choice.Parent == null ? WindowBackground : choice.Parent.BackColor))
                    {
                        args.Graphics.FillRectangle(background, labelArea);
                    }
                    TextRenderer.DrawText(args.Graphics, choice.Text, choice.Font, labelArea,
                        monochromeTextControls.ContainsKey(choice) ? choice.ForeColor : TextMuted,
                        TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                };
                choice.Disposed += delegate { styledChoices.Remove(choice); };
            }
        }

        static void DrawButton(Button button, Graphics graphics, Color idleBorder, Color idleText)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Disabled buttons always draw on the panel colour with the palette's disabled text,
            // whatever BackColor holds.
            Color fill = button.Enabled ? button.BackColor : PanelBackground;
            Color text = button.Enabled ? idleText : CurrentPalette.DisabledText;
            if (monochromeTextControls.ContainsKey(button))
                // Deliberate monochrome callers own their role colour; preserve it after
                // focus/hover/disabled transitions instead of reverting to the default.
                text = button.ForeColor;
            Color borderPen = button.Enabled ? idleBorder : Border;

            // Flat rectangle: a 1px hairline frame and solid fill read as one mark.
            Rectangle body = new Rectangle(0, 0, Math.Max(0, button.Width - 1), Math.Max(0, button.Height - 1));
            using (SolidBrush fillBrush = new SolidBrush(fill))
            using (Pen pen = new Pen(borderPen))
            {
                graphics.FillRectangle(fillBrush, body);
                graphics.DrawRectangle(pen, body);
            }

            // Exact-rectangle centring cuts combining marks at the top and left; keep
            // the measured glyph box inside the button instead.
            Rectangle textBounds = new Rectangle(7, 2, Math.Max(1, button.Width - 14), Math.Max(1, button.Height - 4));
            using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap))
            using (SolidBrush textBrush = new SolidBrush(text))
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                format.Trimming = StringTrimming.EllipsisCharacter;
                // An ampersand in the text is consumed and underlines the next character, matching
                // native mnemonic buttons.
                format.HotkeyPrefix = HotkeyPrefix.Show;
                graphics.DrawString(button.Text, button.Font, textBrush, textBounds, format);
            }
        }

        static void ClearButtonRegion(Button button)
        {
            // The old region is detached before it is disposed, so the button never holds a
            // disposed region.
            Region previous = button.Region;
            button.Region = null;
            if (previous != null)
            {
                previous.Dispose();
            }
        }

        static bool IsPrimaryButton(Button button)
        {
            // Only whole-label matches count after trimming and lowering case: " OK " is primary,
            // "Run Now" is not.
            string text = (button.Text ?? string.Empty).Trim().ToLowerInvariant();
            return text == "run" || text == "export" || text == "install / update"
                || text == "install" || text == "update" || text == "download & install"
                || text == "check now" || text == "ok" || text == "apply"
                || text == "save" || text == "save changes";
        }

        static bool IsDangerButton(Button button)
        {
            // Substring tests make labels such as "Remove Selected" or "Uninstall Tool" dangerous.
            // "stop" must be the whole label or be followed by a space, so "Stop Sync" matches and
            // "Stopwatch" does not.
            string text = (button.Text ?? string.Empty).Trim().ToLowerInvariant();
            return text.Contains("delete") || text.Contains("uninstall")
                || text.Contains("remove") || text == "stop"
                || text.StartsWith("stop ", StringComparison.Ordinal);
        }

        static float GetBodyFontSize(Control control)
        {
            // Only a Note role selects the 10-point size; no role, a Title or a Section gives 11
            // points.
            TextRole role;
            return control == null || !textRoles.TryGetValue(control, out role) || role != TextRole.Note
                ? DefaultFontSize
                : NoteFontSize;
        }


        /// <summary>
        /// Roles outlive font changes, so later theme passes can restore the intended size and
        /// face.
        /// </summary>
        enum TextRole
        {
            Title,
            Section,
            Note
        }

        static Color GetControlTextColor(Control control)
        {
            // The 0.2-point tolerance absorbs rounding in Font.Size. Anything at or below 10.2
            // points reads as a note and is muted, whatever its face.
            if (control != null && control.Font != null && control.Font.Size <= NoteFontSize + 0.2f)
            {
                return TextMuted;
            }

            // Labels set in the brand face below title size read as accents.
            if (control is Label && control.Font != null && control.Font.Size < ToolTitleFontSize - 0.2f)
            {
                FontFamily brand = GetButtonFontFamily();
                if (brand != null && string.Equals(control.Font.FontFamily.Name, brand.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return Accent;
                }
            }

            return TextPrimary;
        }

        /// <summary>
        /// Mirrors LoadImageFromAssemblyFolder: no folder, no file or any read failure gives null.
        /// </summary>
        static Icon LoadIconFromAssemblyFolder(string fileName)
        {
            try
            {
                string folder = GetAssemblyFolder();
                if (folder == null)
                {
                    return null;
                }

                string fullPath = Path.Combine(folder, fileName);
                if (!File.Exists(fullPath))
                {
                    return null;
                }

                using (FileStream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return new Icon(stream);
                }
            }
            catch
            {
                return null;
            }
        }

        static string GetAssemblyFolder()
        {
            // Relative asset paths are resolved against the folder of the assembly containing this
            // code, not the process working directory.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// An environment variable equal to light or dark, in any case, overrides everything; any
        /// other value is ignored. Next comes the host's theme, then the Windows per-user app
        /// setting, where a missing key or value or any registry error means light and only 0 means
        /// dark.
        /// </summary>
        static bool DetectLightTheme()
        {
            string configuredTheme = Environment.GetEnvironmentVariable("ZENTANOR_UI_THEME");
            if (string.Equals(configuredTheme, "light", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(configuredTheme, "dark", StringComparison.OrdinalIgnoreCase)) return false;

            // The host's theme wins; the Windows app setting is the fallback.
            Nullable<bool> revitTheme = TryDetectRevitLightTheme();
            if (revitTheme.HasValue) return revitTheme.Value;

            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", false))
                {
                    object value = key == null ? null : key.GetValue("AppsUseLightTheme");
                    return value == null || Convert.ToInt32(value) != 0;
                }
            }
            catch { return true; }
        }

        /// <summary>
        /// Returns null when the host cannot be identified, so the caller falls back. A loaded API
        /// assembly with major version 1 to 23 is treated as light without further checks.
        /// Otherwise the static CurrentTheme property of the theme manager type is read through
        /// reflection, and its text is compared with "Light". Any exception also gives null.
        /// </summary>
        static Nullable<bool> TryDetectRevitLightTheme()
        {
            try
            {
                Assembly ui = FindLoadedAssembly("RevitAPI");
                Version version = ui == null ? null : ui.GetName().Version;
                if (version != null && version.Major > 0 && version.Major < 24) return true;
                Assembly revitUi = FindLoadedAssembly("RevitAPIUI");
                Type managerType = revitUi == null ? null : revitUi.GetType("Autodesk.Revit.UI.UIThemeManager", false);
                PropertyInfo property = managerType == null ? null
                    : managerType.GetProperty("CurrentTheme", BindingFlags.Static | BindingFlags.Public);
                object theme = property == null ? null : property.GetValue(null, null);
                return theme == null ? default(Nullable<bool>)
                    : string.Equals(theme.ToString(), "Light", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return default(Nullable<bool>);
            }
        }

        /// <summary>
        /// Searches only assemblies already loaded in the current AppDomain and returns the first
        /// simple-name match, ignoring case; it never loads anything.
        /// </summary>
        static Assembly FindLoadedAssembly(string simpleName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                AssemblyName name = assemblies[i].GetName();
                if (name != null && string.Equals(name.Name, simpleName, StringComparison.OrdinalIgnoreCase))
                    return assemblies[i];
            }
            return null;
        }

        /// <summary>
        /// Kept in a static field so the collection stays alive while its family is in use; fonts
        /// built from a private family depend on the collection that owns it.
        /// </summary>
        static PrivateFontCollection buttonFonts;
        static FontFamily buttonFontFamily;

        /// <summary>
        /// A found family is cached for the process. A missing folder or file, an empty collection
        /// or an exception is not cached, so the load is tried again on each call.
        /// </summary>
        static FontFamily GetButtonFontFamily()
        {
            if (buttonFontFamily != null)
            {
                return buttonFontFamily;
            }

            try
            {
                string folder = GetAssemblyFolder();
                if (folder == null)
                {
                    return null;
                }

                // Address the font file absolutely from the assembly folder.
                string regularPath = Path.Combine(folder, "Sansation_Regular.ttf");
                if (!File.Exists(regularPath))
                {
                    return null;
                }

                buttonFonts = new PrivateFontCollection();
                buttonFonts.AddFontFile(regularPath);
                if (buttonFonts.Families.Length > 0)
                {
                    buttonFontFamily = buttonFonts.Families[0];
                }
            }
            catch
            {
                buttonFontFamily = null;
            }

            return buttonFontFamily;
        }

        /// <summary>
        /// Subclasses a text box's native window so that, while disabled, its text is repainted in
        /// ForeColor. The hook follows handle creation and is released on handle destruction or
        /// disposal.
        /// </summary>
        sealed class DisabledTextWindow : NativeWindow
        {
            readonly TextBox field;
            internal DisabledTextWindow(TextBox field)
            {
                this.field = field;
                field.HandleCreated += delegate { AssignHandle(field.Handle); };
                field.HandleDestroyed += delegate { ReleaseHandle(); };
                field.Disposed += delegate { ReleaseHandle(); };
                if (field.IsHandleCreated) AssignHandle(field.Handle);
            }

            protected override void WndProc(ref Message message)
            {
                // Native painting runs first and this code overdraws it. Only the two checked
                // message codes are handled, the second only when bit value 4 of LParam is set.
                // Enabled, disposed and password fields keep native output, so masked text is
                // never drawn in plain form.
                base.WndProc(ref message);
                if (message.Msg != 0x000F && message.Msg != 0x0317) return;
                if (message.Msg == 0x0317 && (message.LParam.ToInt64() & 4) == 0) return;
                if (field.Enabled || field.IsDisposed || field.UseSystemPasswordChar || field.PasswordChar != 0) return;
                // A window Graphics is used for the first message code or a zero WParam; otherwise
                // the device context passed in WParam is drawn on.
                using (Graphics graphics = message.Msg == 0x000F || message.WParam == IntPtr.Zero
                    ? field.CreateGraphics()
                    : Graphics.FromHdc(message.WParam))
                {
                    Rectangle text = field.ClientRectangle;
                    // The inset matches the border: none is 0, FixedSingle is 1, and Fixed3D uses
                    // the system 3D border width. A client area too small after the inset is
                    // skipped.
                    int border = field.BorderStyle == BorderStyle.None ? 0
                        : field.BorderStyle == BorderStyle.FixedSingle ? 1 : SystemInformation.Border3DSize.Width;
                    text.Inflate(-border, -border);
                    if (text.Width <= 2 || text.Height <= 0) return;
                    graphics.SetClip(text, CombineMode.Intersect);
                    using (Brush background = new SolidBrush(field.BackColor)) graphics.FillRectangle(background, text);
                    // After clearing inside the border, the text box is narrowed 1 pixel per side
                    // so glyphs do not touch the frame.
                    text.Inflate(-1, 0);
                    TextFormatFlags format = TextFormatFlags.NoPrefix
                        | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;
                    // Multiline fields wrap words from the top; single-line fields stay on one
                    // line and are centred vertically like native text.
                    format |= field.Multiline ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
                    if (field.TextAlign == HorizontalAlignment.Right) format |= TextFormatFlags.Right;
                    if (field.TextAlign == HorizontalAlignment.Center) format |= TextFormatFlags.HorizontalCenter;
                    if (field.RightToLeft == RightToLeft.Yes) format |= TextFormatFlags.RightToLeft;
                    TextRenderer.DrawText(graphics, field.Text, field.Font, text, field.ForeColor, format);
                }
            }
        }

        /// <summary>
        /// Turns client-area hits near the edges of a borderless form into resize-edge and corner
        /// hit codes, so Windows performs ordinary border resizing.
        /// </summary>
        sealed class BorderlessResizeWindow : NativeWindow
        {
            const int WmNcHitTest = 0x0084;
            const int HtClient = 1, HtLeft = 10, HtRight = 11, HtTop = 12, HtTopLeft = 13,
                HtTopRight = 14, HtBottom = 15, HtBottomLeft = 16, HtBottomRight = 17;
            readonly Form form;

            public BorderlessResizeWindow(Form form)
            {
                this.form = form;
            }

            public void Attach()
            {
                // Attaching to a handle it already owns does nothing; after handle recreation the
                // old handle is released before the new one is assigned.
                if (form == null || form.IsDisposed || !form.IsHandleCreated || Handle == form.Handle) return;
                Detach();
                AssignHandle(form.Handle);
            }

            public void Detach()
            {
                if (Handle != IntPtr.Zero) ReleaseHandle();
            }

            protected override void WndProc(ref Message message)
            {
                base.WndProc(ref message);
                // The default result is computed first and changed only when it is the client-area
                // code in the Normal window state, so maximised or minimised windows cannot be
                // resized from their edges.
                if (message.Msg != WmNcHitTest || form == null || form.WindowState != FormWindowState.Normal
                    || message.Result.ToInt32() != HtClient) return;

                long raw = message.LParam.ToInt64();
                // LParam packs screen X and Y as signed 16-bit values; the short casts keep
                // negative coordinates on monitors left of or above the primary one, so a high
                // word of 0xFFF6 becomes y = -10.
                Point screen = new Point((short)(raw & 0xFFFF), (short)((raw >> 16) & 0xFFFF));
                Point local = form.PointToClient(screen);
                // The grip band is half the form's font height, clamped to 8 to 16 pixels: a
                // height of 18 gives 9, a height of 40 gives 16, and a height of 10 gives 8.
                int band = Math.Max(8, Math.Min(16, form.Font.Height / 2));
                bool left = local.X >= 0 && local.X < band;
                bool right = local.X < form.ClientSize.Width && local.X >= form.ClientSize.Width - band;
                bool top = local.Y >= 0 && local.Y < band;
                bool bottom = local.Y < form.ClientSize.Height && local.Y >= form.ClientSize.Height - band;

                // Corners are tested before single edges, so the area where two bands meet resizes
                // diagonally.
                if (left && top) message.Result = (IntPtr)HtTopLeft;
                else if (right && top) message.Result = (IntPtr)HtTopRight;
                else if (left && bottom) message.Result = (IntPtr)HtBottomLeft;
                else if (right && bottom) message.Result = (IntPtr)HtBottomRight;
                else if (left) message.Result = (IntPtr)HtLeft;
                else if (right) message.Result = (IntPtr)HtRight;
                else if (top) message.Result = (IntPtr)HtTop;
                else if (bottom) message.Result = (IntPtr)HtBottom;
            }
        }

        /// <summary>
        /// Holds one theme's colours; setters are private and used only by the constructor, so a
        /// palette never changes after creation.
        /// </summary>
        sealed class ThemePalette
        {
            public ThemePalette(Color windowBackground, Color panelBackground, Color raisedBackground,
                Color inputBackground, Color border, Color borderStrong, Color textPrimary,
                Color textSecondary, Color textMuted, Color accent, Color accentHover, Color positive,
                Color danger, Color primaryButtonText, Color secondaryHover, Color disabledText, Color closeHover)
            {
                WindowBackground = windowBackground;
                PanelBackground = panelBackground;
                RaisedBackground = raisedBackground;
                InputBackground = inputBackground;
                Border = border;
                BorderStrong = borderStrong;
                TextPrimary = textPrimary;
                TextSecondary = textSecondary;
                TextMuted = textMuted;
                Accent = accent;
                AccentHover = accentHover;
                Positive = positive;
                Danger = danger;
                PrimaryButtonText = primaryButtonText;
                SecondaryHover = secondaryHover;
                DisabledText = disabledText;
                CloseHover = closeHover;
            }
            public Color WindowBackground { get; private set; }
            public Color PanelBackground { get; private set; }
            public Color RaisedBackground { get; private set; }
            public Color InputBackground { get; private set; }
            public Color Border { get; private set; }
            public Color BorderStrong { get; private set; }
            public Color TextPrimary { get; private set; }
            public Color TextSecondary { get; private set; }
            public Color TextMuted { get; private set; }
            public Color Accent { get; private set; }
            public Color AccentHover { get; private set; }
            public Color Positive { get; private set; }
            public Color Danger { get; private set; }
            public Color PrimaryButtonText { get; private set; }
            public Color SecondaryHover { get; private set; }
            public Color DisabledText { get; private set; }
            public Color CloseHover { get; private set; }
        }

        sealed class HighQualityPictureBox : PictureBox
        {
            /// <summary>
            /// Without an image the base PictureBox paints; otherwise only the background comes
            /// from the base class, and the image is drawn at the zoom rectangle with high-quality
            /// scaling, ignoring SizeMode.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                if (Image == null)
                {
                    base.OnPaint(e);
                    return;
                }

                base.OnPaintBackground(e);
                e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
                Rectangle imageRectangle = GetZoomRectangle(Image.Size, ClientRectangle);
                e.Graphics.DrawImage(Image, imageRectangle);
            }

            /// <summary>
            /// Fits the image inside the bounds at its own aspect ratio and centres it. For a 200 x
            /// 100 image in 100 x 100 bounds the ratio 2 exceeds 1, giving width 100, height 50 and
            /// y = 25. Any zero or negative size returns the bounds unchanged.
            /// </summary>
            static Rectangle GetZoomRectangle(Size imageSize, Rectangle bounds)
            {
                if (imageSize.Width <= 0 || imageSize.Height <= 0 || bounds.Width <= 0 || bounds.Height <= 0)
                {
                    return bounds;
                }

                double imageRatio = (double)imageSize.Width / imageSize.Height;
                double boundsRatio = (double)bounds.Width / bounds.Height;
                int width;
                int height;
                if (imageRatio > boundsRatio)
                {
                    width = bounds.Width;
                    height = (int)(bounds.Width / imageRatio);
                }
                else
                {
                    height = bounds.Height;
                    width = (int)(bounds.Height * imageRatio);
                }

                int x = bounds.Left + (bounds.Width - width) / 2;
                int y = bounds.Top + (bounds.Height - height) / 2;
                return new Rectangle(x, y, width, height);
            }
        }
    }
}
