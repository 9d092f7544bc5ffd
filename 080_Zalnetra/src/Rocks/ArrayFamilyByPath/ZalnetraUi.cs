/*
 * Supplies the shared dark or light look for the tool dialogs: a borderless form with a drawn
 * header and border, theme colours, fonts, ready-made message, report, confirm and release-history
 * dialogs, and logo and icon loading from the assembly's folder. The order of calls matters.
 * ConfigureToolForm first adds the header space and chrome. Controls are then added at header-less
 * coordinates. ApplyFonts then shifts them below the header once (FinalizeToolForm) and themes
 * them recursively. Static dictionaries and sets keyed by control or form record which controls
 * are already styled or tracked, so event handlers are attached only once. Each entry is removed
 * when its control is disposed or its form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using Microsoft.Win32;
using ContentAlignment = System.Drawing.ContentAlignment;

namespace Rocks.ArrayFamilyByPath
{
    internal static partial class ZalnetraUi
    {
        /// <summary>
        /// Left and top inset, in pixels, for dialog content. ShowWhatsNew subtracts 56, twice this
        /// value, to get a content width that leaves equal margins on both sides.
        /// </summary>
        public const int OuterMargin = 28;
        public const float ToolTitleFontSize = 12f;
        public const float DefaultFontSize = 11f;
        public const float NoteFontSize = 10f;
        public const float ButtonFontSize = 10f;
        /// <summary>
        /// Height of the drawn header strip. ConfigureToolForm grows the client area by this
        /// amount, and FinalizeToolForm moves every non-chrome control down by the same amount.
        /// </summary>
        public const int HeaderHeight = 48;
        /// <summary>
        /// Extra client height that AddVersionFooter adds for the footer panel that holds the
        /// version label and the "What's New" button.
        /// </summary>
        private const int VersionFooterHeight = 58;

        /// <summary>
        /// Keeps the private font collection alive for as long as buttonFontFamily is in use,
        /// because a family taken from a PrivateFontCollection depends on its collection.
        /// </summary>
        private static System.Drawing.Text.PrivateFontCollection buttonFonts;
        private static FontFamily buttonFontFamily;

        /// <summary>
        /// Text role assigned through StyleToolTitle, StyleSectionTitle, StyleNote, or inferred for
        /// bold labels. ApplyThemeRecursive and GetBodyFontSize use it to choose fonts.
        /// </summary>
        private static readonly Dictionary<Control, TextRole> textRoles = new Dictionary<Control, TextRole>();
        /// <summary>
        /// Forms that have had the header and chrome added. This stops a second ConfigureToolForm
        /// call from growing the client area again or adding a second header.
        /// </summary>
        private static readonly HashSet<Form> configuredForms = new HashSet<Form>();
        /// <summary>
        /// Forms whose content has already been shifted below the header. AddVersionFooter also
        /// reads it to decide where to place the footer.
        /// </summary>
        private static readonly HashSet<Form> finalizedForms = new HashSet<Form>();
        /// <summary>
        /// Buttons and choices whose paint and hover handlers are already attached. Restyling one
        /// of them only resets its properties.
        /// </summary>
        private static readonly HashSet<Button> styledButtons = new HashSet<Button>();
        private static readonly HashSet<ButtonBase> styledChoices = new HashSet<ButtonBase>();
        /// <summary>
        /// Controls that must draw text in one forced colour, mapped to that colour.
        /// SetMonochromeTextColor restores it whenever something changes ForeColor.
        /// </summary>
        private static readonly Dictionary<Control, Color> monochromeTextControls = new Dictionary<Control, Color>();
        /// <summary>
        /// Re-entry guard for SetMonochromeTextColor. Setting ForeColor inside it raises
        /// ForeColorChanged, which would call it again.
        /// </summary>
        private static readonly HashSet<Control> updatingTextControls = new HashSet<Control>();
        /// <summary>
        /// One borderless edge-resize hook per form. The entry is detached and removed in the
        /// FormClosed handler added by ConfigureToolForm.
        /// </summary>
        private static readonly Dictionary<Form, BorderlessResizeWindow> resizeWindows = new Dictionary<Form, BorderlessResizeWindow>();

        /// <summary>
        /// Title and Section labels get the brand font at 12pt and 10pt. Note controls get the text
        /// font at NoteFontSize.
        /// </summary>
        private enum TextRole { Title, Section, Note }

        /// <summary>
        /// Immutable set of seventeen theme colours. Two instances exist, DarkPalette and
        /// LightPalette, and CurrentPalette chooses between them.
        /// </summary>
        private sealed class ThemePalette
        {
            /// <summary>
            /// Parameters are assigned in the same order as the properties below. The static
            /// instances pass their colours positionally, so adding or reordering a parameter
            /// shifts every colour after it.
            /// </summary>
            public ThemePalette(Color windowBackground, Color panelBackground, Color raisedBackground,
                Color inputBackground, Color border, Color borderStrong, Color textPrimary,
                Color textSecondary, Color textMuted, Color accent, Color accentHover,
                Color positive, Color danger, Color primaryButtonText, Color secondaryHover,
                Color disabledText, Color closeHover)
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

        /// <summary>
        /// Colours are given positionally in constructor order, from WindowBackground through
        /// CloseHover.
        /// </summary>
        private static readonly ThemePalette DarkPalette = new ThemePalette(
            Color.FromArgb(7, 8, 10), Color.FromArgb(12, 14, 17), Color.FromArgb(17, 20, 24),
            Color.FromArgb(21, 24, 29), Color.FromArgb(47, 51, 58), Color.FromArgb(75, 80, 88),
            Color.FromArgb(245, 245, 245), Color.FromArgb(187, 190, 195), Color.FromArgb(132, 137, 145),
            Color.FromArgb(184, 190, 195), Color.FromArgb(211, 216, 220), Color.FromArgb(111, 210, 142),
            Color.FromArgb(255, 116, 116), Color.FromArgb(8, 8, 8), Color.FromArgb(29, 33, 39),
            Color.FromArgb(101, 106, 114), Color.FromArgb(68, 27, 30));
        private static readonly ThemePalette LightPalette = new ThemePalette(
            Color.FromArgb(248, 248, 248), Color.FromArgb(243, 243, 243), Color.FromArgb(238, 238, 238),
            Color.FromArgb(255, 255, 255), Color.FromArgb(208, 208, 208), Color.FromArgb(180, 180, 180),
            Color.FromArgb(10, 10, 10), Color.FromArgb(68, 68, 68), Color.FromArgb(122, 122, 122),
            Color.FromArgb(105, 109, 116), Color.FromArgb(78, 82, 89), Color.FromArgb(39, 128, 72),
            Color.FromArgb(181, 52, 52), Color.FromArgb(255, 255, 255), Color.FromArgb(226, 226, 226),
            Color.FromArgb(145, 145, 145), Color.FromArgb(242, 218, 218));

        /// <summary>
        /// These accessors call CurrentPalette on every read, so each read re-runs theme detection.
        /// Controls styled earlier keep the colours they were given at that time.
        /// PrimaryButtonText, SecondaryHover, DisabledText and CloseHover are reached only through
        /// CurrentPalette.
        /// </summary>
        public static Color WindowBackground { get { return CurrentPalette.WindowBackground; } }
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
        /// Plain black on the light theme and plain white on the dark theme. UseMonochromeText uses
        /// it as its default forced text colour.
        /// </summary>
        public static Color ReadableText
        {
            get { return IsLightTheme ? Color.Black : Color.White; }
        }

        /// <summary>
        /// Forces every text colour in the control and its current and future children to
        /// ReadableText, regardless of later ForeColor changes.
        /// </summary>
        public static void UseMonochromeText(Control control)
        {
            UseMonochromeText(control, ReadableText);
        }

        /// <summary>
        /// Records or updates the forced colour, and attaches the tracking handlers only the first
        /// time a control is seen. A second call with a new colour updates the dictionary and
        /// reapplies it without duplicating handlers. Null or disposed controls are ignored.
        /// </summary>
        private static void UseMonochromeText(Control control, Color text)
        {
            if (control == null || control.IsDisposed) return;
            bool trackedBefore = monochromeTextControls.ContainsKey(control);
            monochromeTextControls[control] = text;
            if (!trackedBefore)
            {
                DataGridViewCellFormattingEventHandler gridHandler = null;
                // Any later ForeColor assignment, including one made by ApplyThemeRecursive, is
                // reverted to the tracked colour.
                control.ForeColorChanged += delegate { SetMonochromeTextColor(control); };
                // Children added later inherit the parent's current ForeColor as their forced
                // colour, not the colour passed to this call.
                control.ControlAdded += delegate(object sender, ControlEventArgs args)
                {
                    UseMonochromeText(args.Control, control.ForeColor);
                };
                // Repaint on enable or disable so PaintMonochromeText can draw disabled text over
                // the default greyed rendering.
                control.EnabledChanged += delegate { control.Invalidate(); };
                control.Paint += PaintMonochromeText;
                // Drops the dictionary entry so a disposed control is not kept alive.
                control.Disposed += delegate { monochromeTextControls.Remove(control); };
                TextBox textBox = control as TextBox;
                // The NativeWindow attaches itself to the TextBox handle. It stays referenced
                // through the handlers it subscribes on the field, so the result is not stored.
                if (textBox != null) new DisabledTextWindow(textBox);
                DataGridView grid = control as DataGridView;
                if (grid != null)
                {
                    // Grids format each cell at paint time, so normal and selected cell text are
                    // both set to the grid's ForeColor here as well as in the default styles.
                    gridHandler = delegate(object sender, DataGridViewCellFormattingEventArgs args)
                    {
                        args.CellStyle.ForeColor = grid.ForeColor;
                        args.CellStyle.SelectionForeColor = grid.ForeColor;
                    };
                    grid.CellFormatting += gridHandler;
                }
            }
            // Applied on every call, and then pushed to the existing children with the same
            // colour.
            SetMonochromeTextColor(control);
            foreach (Control child in control.Controls)
                UseMonochromeText(child, text);
        }

        /// <summary>
        /// Sets ForeColor, all LinkLabel link colours and the grid header and cell styles to the
        /// tracked colour. It does nothing for an untracked control or one already being updated.
        /// </summary>
        private static void SetMonochromeTextColor(Control control)
        {
            // HashSet.Add returns false while the control is already being updated, which breaks
            // the ForeColorChanged loop.
            if (!updatingTextControls.Add(control)) return;
            try
            {
                Color text;
                if (!monochromeTextControls.TryGetValue(control, out text)) return;
                // Comparing ARGB values avoids an assignment that would raise ForeColorChanged
                // again.
                if (control.ForeColor.ToArgb() != text.ToArgb()) control.ForeColor = text;
                LinkLabel link = control as LinkLabel;
                if (link != null) link.LinkColor = link.ActiveLinkColor = link.VisitedLinkColor = link.DisabledLinkColor = text;
                DataGridView grid = control as DataGridView;
                if (grid != null)
                {
                    grid.ColumnHeadersDefaultCellStyle.ForeColor = text;
                    grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = text;
                    grid.RowHeadersDefaultCellStyle.ForeColor = text;
                    grid.DefaultCellStyle.ForeColor = grid.DefaultCellStyle.SelectionForeColor = text;
                }
            }
            finally
            {
                updatingTextControls.Remove(control);
            }
        }

        /// <summary>
        /// Paint handler attached to tracked controls. It runs after the control's own drawing and
        /// overdraws the parts that would not use ForeColor: the caption strip of any GroupBox, and
        /// the text of a disabled plain Label.
        /// </summary>
        private static void PaintMonochromeText(object sender, PaintEventArgs args)
        {
            Control control = (Control)sender;
            GroupBox group = control as GroupBox;
            if (group != null)
            {
                GraphicsState state = args.Graphics.Save();
                try
                {
                    // Clips to the caption strip, Font.Height + 2 pixels tall, so only the caption
                    // and the frame behind it are redrawn and the group's children are untouched.
                    args.Graphics.SetClip(new Rectangle(0, 0, group.Width, group.Font.Height + 2), CombineMode.Intersect);
                    using (Brush background = new SolidBrush(group.BackColor))
                        args.Graphics.FillRectangle(background, group.ClientRectangle);
                    GroupBoxRenderer.DrawGroupBox(args.Graphics, group.ClientRectangle, group.Text, group.Font,
                        group.ForeColor, group.RightToLeft == RightToLeft.Yes ? TextFormatFlags.RightToLeft | TextFormatFlags.Right : TextFormatFlags.Default,
                        group.Enabled ? GroupBoxState.Normal : GroupBoxState.Disabled);
                }
                finally { args.Graphics.Restore(state); }
                return;
            }

            Label label = control as Label;
            // Enabled labels already draw in ForeColor. LinkLabels get their colours from
            // SetMonochromeTextColor. Only disabled plain labels need repainting.
            if (label == null || label.Enabled || label is LinkLabel) return;

            Rectangle bounds = label.ClientRectangle;
            using (Brush background = new SolidBrush(label.BackColor))
                args.Graphics.FillRectangle(background, bounds);

            // Text is drawn inside the label's Padding, clamped to zero width and height. For
            // example, a 100x20 label with padding 4 on each side gives a 92x12 box at (4,4).
            bounds = new Rectangle(bounds.Left + label.Padding.Left, bounds.Top + label.Padding.Top,
                Math.Max(0, bounds.Width - label.Padding.Horizontal), Math.Max(0, bounds.Height - label.Padding.Vertical));
            // WordBreak matches a Label's wrapping. AutoEllipsis maps to EndEllipsis, and
            // UseMnemonic false maps to NoPrefix, so & is drawn literally.
            TextFormatFlags flags = TextFormatFlags.WordBreak;
            if (label.AutoEllipsis) flags |= TextFormatFlags.EndEllipsis;
            if (!label.UseMnemonic) flags |= TextFormatFlags.NoPrefix;
            // Maps ContentAlignment to flags. For example, MiddleRight gets Right and
            // VerticalCenter, and TopLeft gets no extra flag because top and left are the
            // defaults.
            if (label.TextAlign == ContentAlignment.MiddleCenter || label.TextAlign == ContentAlignment.TopCenter ||
                label.TextAlign == ContentAlignment.BottomCenter) flags |= TextFormatFlags.HorizontalCenter;
            if (label.TextAlign == ContentAlignment.MiddleRight || label.TextAlign == ContentAlignment.TopRight ||
                label.TextAlign == ContentAlignment.BottomRight) flags |= TextFormatFlags.Right;
            if (label.TextAlign == ContentAlignment.MiddleLeft || label.TextAlign == ContentAlignment.MiddleCenter ||
                label.TextAlign == ContentAlignment.MiddleRight) flags |= TextFormatFlags.VerticalCenter;
            if (label.TextAlign == ContentAlignment.BottomLeft || label.TextAlign == ContentAlignment.BottomCenter ||
                label.TextAlign == ContentAlignment.BottomRight) flags |= TextFormatFlags.Bottom;
            // Adds the right-to-left flag so mirrored labels draw their text in reading order.
            if (label.RightToLeft == RightToLeft.Yes) flags |= TextFormatFlags.RightToLeft;
            TextRenderer.DrawText(args.Graphics, label.Text, label.Font, bounds, label.ForeColor, flags);
        }

        /// <summary>
        /// Evaluated on every read. Environment, host and registry checks run again each time.
        /// </summary>
        public static bool IsLightTheme { get { return DetectLightTheme(); } }
        /// <summary>
        /// Chosen again on each access, so a theme change is picked up by any code that styles
        /// controls after the change.
        /// </summary>
        private static ThemePalette CurrentPalette { get { return DetectLightTheme() ? LightPalette : DarkPalette; } }

        public static void ConfigureToolForm(Form form)
        {
            ConfigureToolForm(form, null);
        }

        public static void ConfigureToolForm(Form form, string toolName)
        {
            ConfigureToolForm(form, toolName, false);
        }

        /// <summary>
        /// Sets title, font, colours and a borderless frame on every call. The header, extra
        /// height, resizing, border painting and cleanup are added only the first time a form is
        /// seen. Call it before adding content, then call ApplyFonts.
        /// </summary>
        public static void ConfigureToolForm(Form form, string toolName, bool allowMinimize)
        {
            if (form == null) return;
            form.Text = GetToolWindowTitle(toolName);
            form.Font = CreateTextFont(DefaultFontSize);
            form.ShowIcon = false;
            form.BackColor = WindowBackground;
            form.ForeColor = TextPrimary;
            // With no system frame, the 1-pixel Padding leaves room for the border drawn in the
            // Paint handler below. BorderlessResizeWindow supplies edge resizing instead.
            form.FormBorderStyle = FormBorderStyle.None;
            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.Padding = new Padding(1);

            // A missing or unreadable icon file returns null and the form keeps its existing icon.
            Icon toolIcon = LoadIconFromAssemblyFolder("ZalnetraInstaller.ico");
            if (toolIcon != null) form.Icon = toolIcon;

            if (!configuredForms.Contains(form))
            {
                configuredForms.Add(form);
                // Adds header space. For example, a 520x220 client area becomes 520x268, and
                // FinalizeToolForm later moves the content down by the same 48 pixels.
                form.ClientSize = new Size(form.ClientSize.Width, form.ClientSize.Height + HeaderHeight);
                AddWindowChrome(form, toolName, allowMinimize);
                // An empty MinimumSize fails EnableResponsiveForm's positive-size check and is
                // left unchanged.
                EnableResponsiveForm(form, form.MinimumSize);
                // Draws the 1-pixel outline just inside the client edge, in the area kept free by
                // the 1-pixel Padding.
                form.Paint += delegate(object sender, PaintEventArgs args)
                {
                    using (Pen border = new Pen(BorderStrong))
                        args.Graphics.DrawRectangle(border, 0, 0, form.ClientSize.Width - 1, form.ClientSize.Height - 1);
                };
                // Releases the resize hook and forgets the form in both sets so they do not keep
                // closed forms alive.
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
        /// Gives Zalnetra dialogs Windows maximize/restore behaviour and edge resizing.
        /// </summary>
        public static void EnableResponsiveForm(Form form, Size minimumSize)
        {
            // Either dimension being zero or negative leaves the current minimum alone.
            if (form == null) return;
            if (minimumSize.Width > 0 && minimumSize.Height > 0) form.MinimumSize = minimumSize;
            // An empty MaximumSize means no upper limit, so maximizing can fill the screen.
            form.MaximumSize = Size.Empty;
            form.MaximizeBox = true;

            // Only one hook per form. Later calls just re-attach it.
            BorderlessResizeWindow resizeWindow;
            if (!resizeWindows.TryGetValue(form, out resizeWindow))
            {
                resizeWindow = new BorderlessResizeWindow(form);
                resizeWindows.Add(form, resizeWindow);
                // A recreated handle, for example after changing a style that needs a new window,
                // gets hooked again. The hook is released when the handle is destroyed.
                form.HandleCreated += delegate { resizeWindow.Attach(); };
                form.HandleDestroyed += delegate { resizeWindow.Detach(); };
            }
            // Attach returns early when the handle does not exist yet or is already hooked, so
            // this covers a form whose handle already exists.
            resizeWindow.Attach();
        }

        /// <summary>
        /// Builds and shows a modal message dialog. The coloured line under the title is Positive
        /// for Information, Danger for Error and Accent for any other icon.
        /// </summary>
        public static void ShowMessage(IWin32Window owner, string toolName, string titleText, string messageText, MessageBoxIcon icon)
        {
            using (Form form = new Form())
            {
                form.ClientSize = new Size(520, 220);
                // Centres on the owner when one is given, otherwise on the screen.
                form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                form.MinimizeBox = false;
                ConfigureToolForm(form, toolName);

                Label title = new Label();
                title.Left = OuterMargin; title.Top = 24; title.Width = 464; title.Height = OuterMargin;
                title.Name = "messageTitle"; title.Text = titleText;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleToolTitle(title); form.Controls.Add(title);

                Panel statusLine = new Panel();
                statusLine.Left = OuterMargin; statusLine.Top = 61; statusLine.Width = 464; statusLine.Height = 2;
                statusLine.Name = "messageStatusLine";
                statusLine.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                statusLine.BackColor = icon == MessageBoxIcon.Information ? Positive : icon == MessageBoxIcon.Error ? Danger : Accent;
                form.Controls.Add(statusLine);

                Label message = new Label();
                message.Left = OuterMargin; message.Top = 76; message.Width = 464; message.Height = 72;
                // A null, empty or whitespace message shows a fixed fallback sentence instead of a
                // blank area.
                message.Name = "messageText"; message.Text = string.IsNullOrWhiteSpace(messageText) ? "No additional details are available." : messageText;
                message.AutoEllipsis = true;
                message.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(message);

                Button close = new Button();
                close.Name = "closeButton"; close.Left = 396; close.Top = 162; close.Width = 96; close.Height = 30;
                close.Text = "OK"; close.DialogResult = DialogResult.OK;
                close.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                form.Controls.Add(close); form.AcceptButton = close;
                // Content was placed at header-less coordinates, so this call moves it below the
                // header and applies the theme. "OK" matches IsPrimaryButton, so the button is
                // styled as primary.
                ApplyFonts(form);

                // Minimum of 500x268, which matches the 520x268 client size after the header is
                // added, less 20 pixels of width.
                EnableResponsiveForm(form, new Size(500, 268));
                if (owner == null) form.ShowDialog();
                else form.ShowDialog(owner);
            }
        }

        public static void ShowReport(IWin32Window owner, string toolName, string titleText, string reportText)
        {
            ShowReport(owner, toolName, titleText, reportText, null, null, null, null);
        }

        /// <summary>
        /// Shows read-only report text with up to two optional action buttons. An action button
        /// appears only when both its delegate and a non-blank label are given.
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
                title.Left = OuterMargin; title.Top = 24; title.Width = 524; title.Height = OuterMargin;
                title.Name = "reportTitle"; title.Text = titleText;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleToolTitle(title); form.Controls.Add(title);

                RichTextBox report = new RichTextBox();
                report.Left = OuterMargin; report.Top = 64; report.Width = 524; report.Height = 340;
                report.Name = "reportText"; report.ReadOnly = true; report.DetectUrls = false;
                report.ScrollBars = RichTextBoxScrollBars.Vertical; report.Text = reportText ?? string.Empty;
                report.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(report);

                // The action buttons sit at fixed x positions 152 and 304, left of Close at 456,
                // with their anchors set to follow the bottom-right corner when resizing.
                if (firstAction != null && !string.IsNullOrWhiteSpace(firstActionText))
                {
                    Button first = new Button();
                    first.Name = "firstActionButton";
                    first.Left = 152; first.Top = 420; first.Width = 144; first.Height = 30;
                    first.Text = firstActionText; first.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                    first.Click += delegate
                    {
                        // An exception from the action is shown as a warning owned by this dialog,
                        // and the report stays open.
                        try { firstAction(); }
                        catch (Exception exception) { ShowMessage(form, toolName, "Action Failed", exception.Message, MessageBoxIcon.Warning); }
                    };
                    form.Controls.Add(first);
                }

                if (secondAction != null && !string.IsNullOrWhiteSpace(secondActionText))
                {
                    Button second = new Button();
                    second.Name = "secondActionButton";
                    second.Left = 304; second.Top = 420; second.Width = 144; second.Height = 30;
                    second.Text = secondActionText; second.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                    second.Click += delegate
                    {
                        try { secondAction(); }
                        catch (Exception exception) { ShowMessage(form, toolName, "Action Failed", exception.Message, MessageBoxIcon.Warning); }
                    };
                    form.Controls.Add(second);
                }

                Button close = new Button();
                close.Name = "closeButton"; close.Left = 456; close.Top = 420; close.Width = 96; close.Height = 30;
                close.Text = "Close"; close.DialogResult = DialogResult.OK;
                close.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                form.Controls.Add(close); form.AcceptButton = close;
                // Runs last so every button and the report box get the shift and the theme
                // together.
                ApplyFonts(form);

                EnableResponsiveForm(form, new Size(520, 420));
                if (owner == null) form.ShowDialog();
                else form.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Returns true only when the dialog ends with OK, which is the confirm button or Enter.
        /// Cancel, Escape and the header's X all return false.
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
                title.Left = OuterMargin; title.Top = 24; title.Width = 484; title.Height = OuterMargin;
                title.Name = "confirmTitle"; title.Text = titleText;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleToolTitle(title); form.Controls.Add(title);

                Label message = new Label();
                message.Left = OuterMargin; message.Top = 67; message.Width = 484; message.Height = 118;
                message.Name = "confirmMessage"; message.Text = messageText ?? string.Empty;
                message.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(message);

                Button cancel = new Button();
                cancel.Name = "cancelButton"; cancel.Left = 308; cancel.Top = 212; cancel.Width = 96; cancel.Height = 30;
                cancel.Text = "Cancel"; cancel.DialogResult = DialogResult.Cancel;
                cancel.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                form.Controls.Add(cancel);

                Button run = new Button();
                run.Name = "runButton"; run.Left = 416; run.Top = 212; run.Width = 96; run.Height = 30;
                // A blank confirm label falls back to "Continue", which is not in
                // IsPrimaryButton's list, so that default is styled as a secondary button.
                run.Text = string.IsNullOrWhiteSpace(confirmText) ? "Continue" : confirmText;
                run.DialogResult = DialogResult.OK; run.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                form.Controls.Add(run);
                // Enter confirms and Escape cancels.
                form.AcceptButton = run; form.CancelButton = cancel;
                ApplyFonts(form);

                EnableResponsiveForm(form, new Size(520, 328));
                DialogResult result = owner == null ? form.ShowDialog() : form.ShowDialog(owner);
                return result == DialogResult.OK;
            }
        }

        /// <summary>
        /// Returns a picture box that draws the header logo with HighQualityPictureBox, zoomed and
        /// centred. The image is null when no logo file is found.
        /// </summary>
        public static PictureBox CreateHeaderLogo(int left, int top, int width, int height)
        {
            PictureBox logo = new HighQualityPictureBox();
            logo.Left = left; logo.Top = top; logo.Width = width; logo.Height = height;
            logo.BackColor = Color.Transparent;
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.Image = LoadHeaderLogo();
            return logo;
        }

        /// <summary>
        /// Text fonts are requested by family name. If that family is not installed, GDI+
        /// substitutes a default family.
        /// </summary>
        public static Font CreateTextFont(float size)
        {
            return new Font("Calibri", size, FontStyle.Regular, GraphicsUnit.Point);
        }

        public static Font CreateTextFont(float size, FontStyle style)
        {
            return new Font("Calibri", size, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Uses the family loaded from the bundled font file when it exists. If that family has no
        /// Regular style it uses Bold. Without the file it asks for the family by name.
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
        /// Like CreateButtonFont but keeps the requested style when the loaded family offers it,
        /// otherwise Regular.
        /// </summary>
        public static Font CreateBrandFont(float size, FontStyle style)
        {
            FontFamily family = GetButtonFontFamily();
            if (family != null)
            {
                FontStyle fontStyle = family.IsStyleAvailable(style) ? style : FontStyle.Regular;
                return new Font(family, size, fontStyle, GraphicsUnit.Point);
            }
            return new Font("Sansation", size, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Shifts a form's content below the header (once per form), then themes the control tree.
        /// It can be called again to theme newly added controls; they are not shifted again.
        /// </summary>
        public static void ApplyFonts(Control parent)
        {
            if (parent == null) return;
            Form form = parent as Form;
            if (form != null) FinalizeToolForm(form);
            ApplyThemeRecursive(parent);
        }

        /// <summary>
        /// Themes each non-chrome child by type, recursing into every branch. The parent's
        /// ForeColor is set first. Buttons are left alone because StyleButton manages their
        /// colours.
        /// </summary>
        private static void ApplyThemeRecursive(Control parent)
        {
            if (!(parent is Button)) parent.ForeColor = TextPrimary;
            foreach (Control childControl in parent.Controls)
            {
                // Header controls carry names starting with the chrome prefix and keep their own
                // styling.
                if (IsChromeControl(childControl)) continue;
                Button button = childControl as Button;
                if (button != null) StyleButton(button);
                else if (childControl is CheckBox || childControl is RadioButton)
                    StyleChoice((ButtonBase)childControl);
                else if (childControl is NumericUpDown)
                {
                    NumericUpDown numeric = (NumericUpDown)childControl;
                    numeric.Font = CreateTextFont(DefaultFontSize);
                    numeric.BackColor = InputBackground; numeric.ForeColor = TextPrimary;
                    numeric.BorderStyle = BorderStyle.FixedSingle;
                }
                else if (childControl is TextBoxBase)
                {
                    childControl.Font = CreateTextFont(GetBodyFontSize(childControl));
                    childControl.BackColor = InputBackground; childControl.ForeColor = TextPrimary;
                    ((TextBoxBase)childControl).BorderStyle = BorderStyle.FixedSingle;
                }
                else if (childControl is ListBox || childControl is CheckedListBox)
                {
                    childControl.Font = CreateTextFont(DefaultFontSize);
                    CheckedListBox checkedList = childControl as CheckedListBox;
                    if (checkedList != null) checkedList.UseCompatibleTextRendering = false;
                    childControl.BackColor = InputBackground; childControl.ForeColor = TextPrimary;
                }
                else if (childControl is TreeView || childControl is ListView)
                    childControl.Font = CreateTextFont(DefaultFontSize);
                else if (childControl is DataGridView)
                {
                    DataGridView grid = (DataGridView)childControl;
                    grid.Font = CreateTextFont(DefaultFontSize);
                    grid.DefaultCellStyle.Font = grid.Font;
                    grid.RowsDefaultCellStyle.Font = grid.Font;
                    grid.AlternatingRowsDefaultCellStyle.Font = grid.Font;
                    grid.RowTemplate.DefaultCellStyle.Font = grid.Font;
                    // Column headers use the brand font at 10pt, while all cell styles share the
                    // grid's text font.
                    grid.ColumnHeadersDefaultCellStyle.Font = CreateButtonFont(10);
                    grid.RowHeadersDefaultCellStyle.Font = grid.Font;
                    foreach (DataGridViewColumn column in grid.Columns)
                        column.DefaultCellStyle.Font = grid.Font;
                    // Rows are kept tall enough for the font plus 6 pixels. For example, a font
                    // height of 18 gives at least 24 unless the template already requires more.
                    grid.RowTemplate.MinimumHeight = Math.Max(grid.RowTemplate.MinimumHeight,
                        grid.Font.Height + 6);
                }
                else if (childControl is ComboBox)
                {
                    ComboBox combo = (ComboBox)childControl;
                    combo.Font = CreateTextFont(DefaultFontSize);
                    combo.BackColor = InputBackground; combo.ForeColor = TextPrimary;
                    combo.FlatStyle = FlatStyle.Flat;
                }
                else if (childControl is Panel || childControl is GroupBox)
                {
                    GroupBox group = childControl as GroupBox;
                    // GroupBox captions use the brand font and plain panels the text font. Both
                    // take the panel background.
                    childControl.Font = group == null ? CreateTextFont(DefaultFontSize) : CreateButtonFont(10);
                    if (group != null) group.UseCompatibleTextRendering = false;
                    childControl.BackColor = PanelBackground; childControl.ForeColor = TextPrimary;
                }
                else if (childControl is PictureBox) { }
                else
                {
                    // Fallback for labels and any other control: the font depends on the recorded
                    // text role.
                    TextRole role;
                    bool hasRole = textRoles.TryGetValue(childControl, out role);
                    bool boldLabel = childControl is Label && childControl.Font != null && childControl.Font.Bold;
                    // A bold label with no role is recorded as a Section, so on later runs it
                    // keeps the brand font even though the font is no longer bold.
                    if (!hasRole && boldLabel)
                    {
                        SetTextRole(childControl, TextRole.Section);
                        role = TextRole.Section;
                        hasRole = true;
                    }
                    // Title gets the 12pt brand font and Section gets the 10pt brand font. Any
                    // other control gets the text font at note or default size.
                    childControl.Font = hasRole && role == TextRole.Title ? CreateBrandFont(ToolTitleFontSize, FontStyle.Regular) :
                        hasRole && role == TextRole.Section ? CreateBrandFont(10, FontStyle.Regular) :
                        boldLabel ? CreateBrandFont(10, FontStyle.Regular) : CreateTextFont(GetBodyFontSize(childControl));
                    Label styledLabel = childControl as Label;
                    if (styledLabel != null) styledLabel.UseCompatibleTextRendering = false;
                    // The recursive call sets this control's ForeColor to TextPrimary first, so
                    // the role-based colour has to be assigned after it.
                    ApplyThemeRecursive(childControl);
                    // For example, an 11pt text-font label gets TextPrimary, while a 10pt note
                    // gets TextMuted.
                    childControl.ForeColor = GetControlTextColor(childControl);
                    continue;
                }

                ApplyThemeRecursive(childControl);
            }
        }

        /// <summary>
        /// Recording the Title role makes later ApplyFonts runs keep the 12pt brand font.
        /// </summary>
        public static void StyleToolTitle(Label label)
        {
            if (label == null) return;
            SetTextRole(label, TextRole.Title);
            label.Font = CreateBrandFont(ToolTitleFontSize, FontStyle.Regular);
            label.ForeColor = TextPrimary;
        }

        /// <summary>
        /// Recording the Section role makes later ApplyFonts runs keep the 10pt brand font. The
        /// colour set here can be replaced when ApplyThemeRecursive later passes the label through
        /// GetControlTextColor.
        /// </summary>
        public static void StyleSectionTitle(Label label)
        {
            if (label == null) return;
            SetTextRole(label, TextRole.Section);
            label.Font = CreateBrandFont(10, FontStyle.Regular);
            label.ForeColor = Accent;
        }

        /// <summary>
        /// Note controls get NoteFontSize from GetBodyFontSize, including text boxes themed later.
        /// </summary>
        public static void StyleNote(Control control)
        {
            if (control == null) return;
            SetTextRole(control, TextRole.Note);
            control.Font = CreateTextFont(NoteFontSize, FontStyle.Regular);
            control.ForeColor = TextMuted;
        }

        /// <summary>
        /// The Disposed handler is attached only when the control first receives a role. Later
        /// calls just overwrite the role.
        /// </summary>
        private static void SetTextRole(Control control, TextRole role)
        {
            if (!textRoles.ContainsKey(control))
                control.Disposed += delegate { textRoles.Remove(control); };
            textRoles[control] = role;
        }

        /// <summary>
        /// Subclasses a TextBox window so that, while disabled, its text is drawn again in the
        /// field's ForeColor after the default painting. Handles are followed through creation,
        /// destruction and disposal.
        /// </summary>
        private sealed class DisabledTextWindow : NativeWindow
        {
            private readonly TextBox field;

            internal DisabledTextWindow(TextBox field)
            {
                this.field = field;
                // A TextBox can recreate its handle, so each new handle is assigned and the old
                // one released.
                field.HandleCreated += delegate { AssignHandle(field.Handle); };
                field.HandleDestroyed += delegate { ReleaseHandle(); };
                field.Disposed += delegate { ReleaseHandle(); };
                if (field.IsHandleCreated) AssignHandle(field.Handle);
            }

            /// <summary>
            /// Lets the control paint normally first, then overdraws its text only for paint or
            /// print messages on a disabled, non-password field.
            /// </summary>
            protected override void WndProc(ref Message message)
            {
                base.WndProc(ref message);
                const int WmPaint = 0x000F, WmPrint = 0x0317;
                if (message.Msg != WmPaint && message.Msg != WmPrint) return;
                // A print request is handled only when bit 0x4 of LParam is set. Otherwise the
                // default output is left as is.
                if (message.Msg == WmPrint && (message.LParam.ToInt64() & 0x4) == 0) return;
                // Password fields are skipped so their plain text is never drawn over the masking
                // characters.
                if (field.Enabled || field.IsDisposed || field.UseSystemPasswordChar || field.PasswordChar != 0) return;

                // Painting draws on the window itself. Print draws on the device context passed in
                // WParam, or on the window when WParam is zero.
                Graphics graphics = message.Msg == WmPaint || message.WParam == IntPtr.Zero
                    ? field.CreateGraphics() : Graphics.FromHdc(message.WParam);
                try
                {
                    Rectangle bounds = field.ClientRectangle;
                    // Stays clear of the border: no inset for no border, 1 pixel for FixedSingle,
                    // and the system 3D border width otherwise.
                    int inset = field.BorderStyle == BorderStyle.None ? 0 :
                        field.BorderStyle == BorderStyle.FixedSingle ? 1 : SystemInformation.Border3DSize.Width;
                    bounds.Inflate(-inset, -inset);
                    // Skips fields too small to hold text after the inset.
                    if (bounds.Width <= 2 || bounds.Height <= 0) return;
                    graphics.SetClip(bounds, CombineMode.Intersect);
                    using (Brush background = new SolidBrush(field.BackColor)) graphics.FillRectangle(background, bounds);
                    // A 1-pixel horizontal gap on each side of the text inside the cleared area.
                    bounds.Inflate(-1, 0);
                    // Single-line fields are centred vertically on one line. Multiline fields
                    // wrap. NoPrefix draws & literally, as a TextBox does.
                    TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPrefix
                        | (field.Multiline ? TextFormatFlags.WordBreak : TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                    if (field.TextAlign == HorizontalAlignment.Center) flags |= TextFormatFlags.HorizontalCenter;
                    if (field.TextAlign == HorizontalAlignment.Right) flags |= TextFormatFlags.Right;
                    if (field.RightToLeft == RightToLeft.Yes) flags |= TextFormatFlags.RightToLeft;
                    TextRenderer.DrawText(graphics, field.Text, field.Font, bounds, field.ForeColor, flags);
                }
                finally { graphics.Dispose(); }
            }
        }

        private sealed partial class BorderlessResizeWindow : NativeWindow
        {
            /// <summary>
            /// Adds edge and corner resizing to a borderless form. It intercepts the hit-test
            /// message and turns client hits near the client edges into resize codes.
            /// </summary>
            private const int WmNcHitTest = 0x0084;
            private const int HtClient = 1, HtLeft = 10, HtRight = 11, HtTop = 12, HtTopLeft = 13,
                HtTopRight = 14, HtBottom = 15, HtBottomLeft = 16, HtBottomRight = 17;
            private readonly Form form;

            public BorderlessResizeWindow(Form form) { this.form = form; }

            /// <summary>
            /// Hooks the form's current handle. It does nothing when the handle is missing, the
            /// form is disposed, or the same handle is already hooked. Otherwise any previous
            /// handle is released first.
            /// </summary>
            public void Attach()
            {
                if (form == null || form.IsDisposed || !form.IsHandleCreated || Handle == form.Handle) return;
                Detach();
                AssignHandle(form.Handle);
            }

            protected override void WndProc(ref Message message)
            {
                base.WndProc(ref message);
                // Changes the result only when the window is in Normal state and default handling
                // reported a client hit, so maximized and minimized windows do not resize from
                // their edges.
                if (message.Msg != WmNcHitTest || form == null || form.WindowState != FormWindowState.Normal ||
                    message.Result.ToInt32() != HtClient) return;

                long packed = message.LParam.ToInt64();
                // Screen coordinates are packed as two signed 16-bit values. Casting to short
                // keeps negatives for monitors left of or above the primary; for example, a low
                // word of 0xFFF6 gives x = -10.
                Point screen = new Point((short)(packed & 0xffff), (short)((packed >> 16) & 0xffff));
                Point client = form.PointToClient(screen);
                // Grip width is half the font height, clamped to 8..16 pixels. For example, a font
                // height of 18 gives 9 pixels and a font height of 40 gives 16.
                int border = Math.Max(8, Math.Min(16, form.Font.Height / 2));
                bool left = client.X >= 0 && client.X < border;
                bool right = client.X >= form.ClientSize.Width - border && client.X < form.ClientSize.Width;
                bool top = client.Y >= 0 && client.Y < border;
                bool bottom = client.Y >= form.ClientSize.Height - border && client.Y < form.ClientSize.Height;

                // Corners are tested before edges, so a point within the grip of both the left and
                // top edges resizes diagonally.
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
        /// A picture box that draws its image zoomed and centred with high-quality scaling. With no
        /// image it falls back to normal painting.
        /// </summary>
        private sealed class HighQualityPictureBox : PictureBox
        {
            protected override void OnPaint(PaintEventArgs e)
            {
                if (Image == null)
                {
                    base.OnPaint(e);
                    return;
                }
                // The background is painted first because the image may not cover the whole client
                // area.
                OnPaintBackground(e);
                e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
                // Computes the zoom rectangle itself rather than using the base zoom mode, so the
                // quality settings above apply to the drawing.
                Rectangle target = GetZoomRectangle(Image.Size, ClientRectangle);
                e.Graphics.DrawImage(Image, target);
            }

            /// <summary>
            /// Largest rectangle with the image's aspect ratio that fits the bounds, centred. Empty
            /// image or bounds return the bounds unchanged.
            /// </summary>
            private static Rectangle GetZoomRectangle(Size imageSize, Rectangle bounds)
            {
                if (imageSize.Width <= 0 || imageSize.Height <= 0 || bounds.Width <= 0 || bounds.Height <= 0) return bounds;
                double imageRatio = (double)imageSize.Width / imageSize.Height;
                double boundsRatio = (double)bounds.Width / bounds.Height;
                int width, height;
                // For example, a 400x100 image in 200x100 bounds has ratio 4 against 2, so width
                // is 200 and height is 50, giving the rectangle (0,25,200,50).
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
                // Integer division centres the image. An odd leftover pixel goes to the right or
                // bottom.
                int left = bounds.Left + (bounds.Width - width) / 2;
                int top = bounds.Top + (bounds.Height - height) / 2;
                return new Rectangle(left, top, width, height);
            }
        }

        /// <summary>
        /// Grows the form and adds a footer with the version label and a "What's New" button. It
        /// does nothing when either argument is null.
        /// </summary>
        public static void AddVersionFooter(Form form, ToolReleaseInfo releaseInfo)
        {
            if (form == null || releaseInfo == null) return;

            // For example, a 400-pixel-high client area becomes 458 and the footer starts at 400.
            // Before ApplyFonts it is placed at 352 and later moved to 400.
            int formerClientHeight = form.ClientSize.Height;
            form.ClientSize = new Size(form.ClientSize.Width, formerClientHeight + VersionFooterHeight);

            Panel footer = new Panel();
            // Before ApplyFonts, FinalizeToolForm still moves the footer down by HeaderHeight.
            footer.Left = 0; footer.Top = finalizedForms.Contains(form) ? formerClientHeight : formerClientHeight - HeaderHeight;
            footer.Width = form.ClientSize.Width; footer.Height = VersionFooterHeight; footer.Name = "versionFooter";
            footer.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
            footer.BackColor = PanelBackground;
            footer.Paint += delegate(object sender, PaintEventArgs args)
            {
                using (Pen border = new Pen(Border))
                    args.Graphics.DrawLine(border, OuterMargin, 0, footer.Width - OuterMargin, 0);
            };

            Label versionLabel = new Label();
            versionLabel.Left = OuterMargin; versionLabel.Top = 6; versionLabel.Width = 220; versionLabel.Height = 22;
            versionLabel.Name = "versionLabel"; versionLabel.Text = "Version v" + releaseInfo.Version;
            StyleNote(versionLabel); footer.Controls.Add(versionLabel);

            Button historyButton = new Button();
            // Right-aligned with OuterMargin to spare, and anchored right so it follows resizing.
            historyButton.Left = form.ClientSize.Width - OuterMargin - 112;
            historyButton.Top = 0;
            historyButton.Width = 112;
            historyButton.Height = 30;
            historyButton.Name = "whatsNewButton";
            historyButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            historyButton.Font = CreateButtonFont(10);
            historyButton.UseCompatibleTextRendering = false;
            historyButton.Text = "What's New";
            historyButton.Click += delegate { ShowWhatsNew(form, releaseInfo); };
            footer.Controls.Add(historyButton);
            // StyleButton replaces the font set above with the same 10pt button font and attaches
            // the hover and paint handlers.
            StyleButton(historyButton);

            form.Controls.Add(footer);
            // Sets a minimum only if none exists, capped at 480x320 or the current size, whichever
            // is smaller in each direction.
            if (form.MinimumSize.IsEmpty)
                form.MinimumSize = new Size(Math.Min(form.Width, 480), Math.Min(form.Height, 320));
        }

        /// <summary>
        /// Modal history dialog. The title is the tool name, followed by the current version and
        /// the formatted release list.
        /// </summary>
        private static void ShowWhatsNew(IWin32Window owner, ToolReleaseInfo releaseInfo)
        {
            using (Form form = new Form())
            {
                form.ClientSize = new Size(560, 420);
                form.MinimizeBox = false;
                form.StartPosition = FormStartPosition.CenterParent;
                // The window title gets " - What's New" appended to the tool name.
                ConfigureToolForm(form, releaseInfo.ToolName + " - What's New");

                Label title = new Label();
                title.Left = OuterMargin; title.Top = OuterMargin; title.Width = form.ClientSize.Width - 56; title.Height = 30;
                title.Name = "releaseTitle"; title.Text = releaseInfo.ToolName;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleToolTitle(title); form.Controls.Add(title);

                Label version = new Label();
                version.Left = OuterMargin; version.Top = 62; version.Width = 300; version.Height = 22;
                version.Name = "releaseVersion"; version.Text = "Current version v" + releaseInfo.Version;
                version.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleSectionTitle(version); form.Controls.Add(version);

                RichTextBox history = new RichTextBox();
                history.Left = OuterMargin; history.Top = 96;
                history.Width = form.ClientSize.Width - 56; history.Height = 258;
                history.Name = "releaseHistory"; history.ReadOnly = true; history.DetectUrls = false;
                history.BorderStyle = BorderStyle.FixedSingle;
                history.ScrollBars = RichTextBoxScrollBars.Vertical;
                history.Font = CreateTextFont(DefaultFontSize);
                // Formats the release list with BuildReleaseText.
                history.Text = BuildReleaseText(releaseInfo);
                history.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(history);

                Button close = new Button();
                close.Left = form.ClientSize.Width - OuterMargin - 96; close.Top = 362;
                close.Width = 96; close.Height = 30; close.Name = "closeButton";
                close.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                close.Font = CreateButtonFont(10); close.UseCompatibleTextRendering = false;
                close.Text = "Close"; close.DialogResult = DialogResult.OK; form.Controls.Add(close);

                // Shifts the content below the header and themes it. Close is themed as a
                // secondary button because "Close" is not in the primary list.
                ApplyFonts(form);
                EnableResponsiveForm(form, new Size(500, 400));
                form.AcceptButton = close; form.CancelButton = close;
                form.ShowDialog(owner);
            }
        }

        /// <summary>
        /// One block per release: a "Version vX  |  dd MMM yyyy" line, then one "- " line per
        /// change. Blocks are separated by a blank line.
        /// </summary>
        private static string BuildReleaseText(ToolReleaseInfo releaseInfo)
        {
            StringBuilder text = new StringBuilder();
            foreach (ToolRelease entry in releaseInfo.Releases)
            {
                // Adds the separating blank line before every entry except the first.
                if (text.Length > 0) text.AppendLine();
                text.Append("Version v");
                text.Append(entry.Version);
                text.Append("  |  ");
                // For example, version 1.2 with two changes gives "Version v1.2  |  05 Mar 2024",
                // then "- first" and "- second".
                text.AppendLine(entry.Date.ToString("dd MMM yyyy"));
                foreach (string change in entry.Changes)
                {
                    text.Append("- ");
                    text.AppendLine(change);
                }
            }
            // TrimEnd removes the final line break. No releases gives an empty string.
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns a copy of the image file next to the assembly, or null if the folder or file is
        /// missing or any read fails.
        /// </summary>
        public static Image LoadImageFromAssemblyFolder(string fileName)
        {
            try
            {
                string directory = GetAssemblyFolder();
                if (directory == null) return null;
                string path = Path.Combine(directory, fileName);
                if (!File.Exists(path)) return null;
                // Image.FromStream needs its stream for the image's lifetime, so a Bitmap copy is
                // returned and the file is released.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Image image = Image.FromStream(stream))
                    return new Bitmap(image);
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the same image as LoadMainLogo.
        /// </summary>
        public static Image LoadLogo()
        {
            return LoadMainLogo();
        }

        /// <summary>
        /// Tries three logo files in order and returns the first that loads, or null.
        /// </summary>
        public static Image LoadMainLogo()
        {
            Image image = LoadImageFromAssemblyFolder("ZalnetraLogoEngineeringTransparent.png");
            if (image != null) return image;
            image = LoadImageFromAssemblyFolder("ZalnetraLogoEngineeringWhite.png");
            if (image != null) return image;
            return LoadImageFromAssemblyFolder("ZalnetraLogoTransparent.png");
        }

        /// <summary>
        /// Tries two side-logo files, then falls back to LoadMainLogo's chain.
        /// </summary>
        public static Image LoadHeaderLogo()
        {
            Image image = LoadImageFromAssemblyFolder("ZalnetraLogoEngineeringSideTransparent.png");
            if (image != null) return image;
            image = LoadImageFromAssemblyFolder("ZalnetraLogoEngineeringSide.png");
            if (image != null) return image;
            return LoadMainLogo();
        }

        /// <summary>
        /// A blank name gives the default title. Otherwise the trimmed name follows the fixed
        /// prefix.
        /// </summary>
        private static string GetToolWindowTitle(string toolName)
        {
            if (string.IsNullOrWhiteSpace(toolName)) return "ZENTANOR | ZALNETRA Revit Center";
            return "ZENTANOR | " + toolName.Trim();
        }

        /// <summary>
        /// Builds the header panel: brand mark, divider, upper-case title, tagline, close button
        /// and an optional minimize button. Every chrome control is named with the prefix that
        /// IsChromeControl checks. Pressing on the panel or its labels drags the window.
        /// </summary>
        private static void AddWindowChrome(Form form, string toolName, bool allowMinimize)
        {
            Panel header = new Panel();
            header.Name = "__zentanorHeader";
            // Placed at (1,1) and 2 pixels narrower than the client area so it stays inside the
            // outline drawn by ConfigureToolForm. It is 47 pixels high, so the 48-pixel header
            // space still shows its bottom row.
            header.Left = 1; header.Top = 1; header.Width = form.ClientSize.Width - 2; header.Height = HeaderHeight - 1;
            header.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            header.BackColor = PanelBackground;
            header.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };

            Label mark = new Label();
            mark.Name = "__zentanorMark";
            mark.Left = 16; mark.Top = 8;
            mark.Height = 24;
            mark.Text = "ZENTANOR";
            mark.Font = CreateBrandFont(ToolTitleFontSize + 1, FontStyle.Regular);
            mark.ForeColor = Accent; mark.TextAlign = ContentAlignment.MiddleLeft;
            // The mark is sized to its measured text so the divider can sit 6 pixels after it.
            mark.Width = TextRenderer.MeasureText(mark.Text, mark.Font).Width;
            mark.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };
            header.Controls.Add(mark);

            Panel divider = new Panel();
            divider.Name = "__zentanorDivider";
            // The title and tagline start 14 pixels after the divider.
            divider.Left = mark.Right + 6; divider.Top = 11; divider.Width = 1; divider.Height = 25; divider.BackColor = BorderStrong;
            header.Controls.Add(divider);

            Label title = new Label();
            title.Name = "__zentanorTitle";
            // The width grows with the form but is never below 160. A 520-pixel-wide client gives
            // 330.
            title.Left = divider.Left + 14; title.Top = 5; title.Width = Math.Max(160, form.ClientSize.Width - 190); title.Height = 22;
            title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            title.Text = string.IsNullOrWhiteSpace(toolName) ? "ZALNETRA REVIT CENTER" : toolName.Trim().ToUpperInvariant();
            title.Font = CreateBrandFont(ToolTitleFontSize, FontStyle.Regular);
            title.ForeColor = TextPrimary; title.TextAlign = ContentAlignment.BottomLeft;
            title.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };
            header.Controls.Add(title);

            Label tagline = new Label();
            tagline.Name = "__zentanorPoweredBy";
            tagline.Left = divider.Left + 14; tagline.Top = 27; tagline.Width = Math.Max(160, form.ClientSize.Width - 190); tagline.Height = 17;
            tagline.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            tagline.Text = "POWERED BY ZALNETRA";
            tagline.Font = CreateTextFont(10f);
            tagline.ForeColor = TextMuted;
            tagline.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };
            header.Controls.Add(tagline);

            Button close = new Button();
            close.Name = "__zentanorClose"; close.Left = form.ClientSize.Width - 45; close.Top = 7; close.Width = 32; close.Height = 32;
            close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            close.Text = "X"; close.Font = CreateButtonFont(9);
            close.FlatStyle = FlatStyle.Flat; close.FlatAppearance.BorderSize = 1;
            // The close button darkens to the palette's close-hover colour. Its click closes the
            // form, which a modal dialog reports as Cancel.
            close.FlatAppearance.BorderColor = Border; close.FlatAppearance.MouseOverBackColor = CurrentPalette.CloseHover;
            close.BackColor = RaisedBackground; close.ForeColor = TextSecondary; close.TabStop = false;
            close.Click += delegate { form.Close(); };
            header.Controls.Add(close);

            // Makes room for a minimize button 40 pixels left of close by narrowing the title and
            // tagline by the same amount.
            if (allowMinimize)
            {
                title.Width -= 40; tagline.Width -= 40;
                Button minimize = new Button();
                minimize.Name = "__zentanorMinimize";
                minimize.Left = close.Left - 40; minimize.Top = close.Top;
                minimize.Width = close.Width; minimize.Height = close.Height;
                minimize.Anchor = close.Anchor; minimize.FlatStyle = FlatStyle.Flat;
                minimize.FlatAppearance.BorderSize = 1; minimize.FlatAppearance.BorderColor = Border;
                minimize.BackColor = RaisedBackground; minimize.ForeColor = TextSecondary;
                minimize.AccessibleName = "Minimize"; minimize.TabStop = false;
                minimize.Paint += delegate(object sender, PaintEventArgs args)
                {
                    using (Pen line = new Pen(TextSecondary)) args.Graphics.DrawLine(line, 11, 18, 21, 18);
                };
                minimize.Click += delegate { form.WindowState = FormWindowState.Minimized; };
                ToolTip hint = new ToolTip();
                hint.SetToolTip(minimize, "Minimize");
                // The tooltip component is not parented to the form, so it is disposed when the
                // form is.
                form.Disposed += delegate { hint.Dispose(); };
                header.Controls.Add(minimize);
            }

            header.Paint += delegate(object sender, PaintEventArgs args)
            {
                using (Pen accent = new Pen(Accent), bottomLine = new Pen(Border))
                {
                    // A short accent line along the top edge, at most 210 pixels or a third of the
                    // header width. A full-width line is drawn along the bottom.
                    args.Graphics.DrawLine(accent, 0, 0, Math.Min(210, header.Width / 3), 0);
                    args.Graphics.DrawLine(bottomLine, 0, header.Height - 1, header.Width, header.Height - 1);
                }
            };
            // Brought to the front so content shifted under it never covers the header.
            form.Controls.Add(header); header.BringToFront();
        }

        /// <summary>
        /// Moves every non-chrome child of the form down by HeaderHeight, once per form. Controls
        /// added afterwards keep their given positions.
        /// </summary>
        private static void FinalizeToolForm(Form form)
        {
            if (form == null || finalizedForms.Contains(form)) return;
            finalizedForms.Add(form);
            foreach (Control child in form.Controls)
                if (!IsChromeControl(child)) child.Top += HeaderHeight;
            // Looks the header up by name, then re-raises it above the moved content.
            Control header = form.Controls["__zentanorHeader"];
            if (header != null) header.BringToFront();
        }

        /// <summary>
        /// Chrome is recognised only by the name prefix, compared ordinally. A control given such a
        /// name is treated as header.
        /// </summary>
        private static bool IsChromeControl(Control control)
        {
            return control != null && control.Name != null && control.Name.StartsWith("__zentanor", StringComparison.Ordinal);
        }

        /// <summary>
        /// Starts a left-button drag that moves the form by the cursor's offset since the press,
        /// until the mouse is released.
        /// </summary>
        private static void BeginWindowDrag(Form form, MouseEventArgs args)
        {
            if (form == null || args.Button != MouseButtons.Left) return;
            Point origin = Cursor.Position;
            Point windowOrigin = form.Location;
            // Mouse capture sends the following move and up events to the form, even when the
            // press began on a header child.
            form.Capture = true;
            MouseEventHandler move = null;
            MouseEventHandler up = null;
            move = delegate
            {
                Point current = Cursor.Position;
                // For example, a press at (100,100) on a window at (50,50), then the cursor at
                // (130,90), moves the window to (80,40).
                form.Location = new Point(windowOrigin.X + current.X - origin.X, windowOrigin.Y + current.Y - origin.Y);
            };
            // Unsubscribes both handlers and releases capture, so each drag adds handlers only for
            // its own duration.
            up = delegate
            {
                form.MouseMove -= move;
                form.MouseUp -= up;
                form.Capture = false;
            };
            form.MouseMove += move;
            form.MouseUp += up;
        }

        /// <summary>
        /// Draws buttons flat. Colours depend on whether the label marks the button as primary or
        /// danger. Hover, enable and paint handlers are attached once per button and keep the
        /// colours chosen on that first call.
        /// </summary>
        private static void StyleButton(Button button)
        {
            if (button == null) return;
            button.Font = CreateButtonFont(10);
            button.UseCompatibleTextRendering = false;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.ForeColor = TextPrimary;
            button.Cursor = Cursors.Hand;
            button.Padding = new Padding(5, 0, 5, 0);

            // Primary buttons use the accent fill. Danger buttons keep the raised fill but use the
            // danger colour for text and border.
            bool primary = IsPrimaryButton(button);
            bool danger = IsDangerButton(button);
            Color idleBack = primary ? Accent : RaisedBackground;
            Color idleText = primary ? CurrentPalette.PrimaryButtonText : danger ? Danger : TextPrimary;
            Color idleBorder = primary ? Accent : danger ? Danger : BorderStrong;
            button.BackColor = idleBack; button.ForeColor = idleText;
            // Clears any custom shape so the whole rectangle is hit-testable and painted. It is
            // cleared again on each resize.
            ClearButtonRegion(button);

            // Hover swaps in the hover fill, and leaving or disabling restores the idle fill, or
            // the panel colour when disabled.
            if (!styledButtons.Contains(button))
            {
                styledButtons.Add(button);
                button.SizeChanged += delegate { ClearButtonRegion(button); };
                button.MouseEnter += delegate { if (button.Enabled) { button.BackColor = primary ? AccentHover : CurrentPalette.SecondaryHover; button.Invalidate(); } };
                button.MouseLeave += delegate { button.BackColor = button.Enabled ? idleBack : PanelBackground; button.Invalidate(); };
                button.EnabledChanged += delegate { button.BackColor = button.Enabled ? idleBack : PanelBackground; button.Invalidate(); };
                button.Paint += delegate(object sender, PaintEventArgs args) { DrawButton(button, args.Graphics, idleBorder, idleText); };
                button.Disposed += delegate { styledButtons.Remove(button); };
            }
        }

        /// <summary>
        /// Sets flat style and fonts for check boxes and radio buttons. Button-look choices use the
        /// button font. A disabled normal choice gets its text repainted.
        /// </summary>
        private static void StyleChoice(ButtonBase choice)
        {
            if (choice == null) return;
            RadioButton radio = choice as RadioButton;
            CheckBox checkbox = choice as CheckBox;
            // A choice drawn as a toggle button counts as a button, gets the button font, and is
            // skipped by the disabled repaint.
            bool buttonAppearance = (radio != null && radio.Appearance == Appearance.Button) ||
                (checkbox != null && checkbox.Appearance == Appearance.Button);
            choice.Font = buttonAppearance ? CreateButtonFont(10) : CreateTextFont(DefaultFontSize);
            choice.ForeColor = TextPrimary;
            choice.FlatStyle = FlatStyle.Flat;
            choice.FlatAppearance.BorderColor = BorderStrong;
            choice.UseCompatibleTextRendering = false;
            if (!styledChoices.Contains(choice))
            {
                styledChoices.Add(choice);
                choice.Paint += delegate(object sender, PaintEventArgs args)
                {
                    // Only disabled, glyph-style choices are redrawn. Enabled ones keep their
                    // normal rendering.
                    if (choice.Enabled || buttonAppearance) return;
                    // For tracked controls the text starts 3 pixels after the system check-box
                    // glyph. Otherwise it starts at a fixed 20-pixel offset, past the glyph.
                    int textOffset = monochromeTextControls.ContainsKey(choice)
                        ? CheckBoxRenderer.GetGlyphSize(args.Graphics, CheckBoxState.UncheckedNormal).Width + 3 : 20;
                    Rectangle textBounds = new Rectangle(textOffset, 0, Math.Max(1, choice.Width - textOffset), choice.Height);
                    using (SolidBrush background = new SolidBrush(choice.Parent == null ? WindowBackground : choice.Parent.BackColor))
                        args.Graphics.FillRectangle(background, textBounds);
                    TextRenderer.DrawText(args.Graphics, choice.Text, choice.Font, textBounds,
                        monochromeTextControls.ContainsKey(choice) ? choice.ForeColor : TextMuted,
                        TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                        | TextFormatFlags.EndEllipsis);
                };
                choice.Disposed += delegate { styledChoices.Remove(choice); };
            }
        }

        /// <summary>
        /// Paints the whole button: a 1-pixel-bordered rectangle and centred single-line text
        /// trimmed with an ellipsis. Disabled buttons use the panel fill, the ordinary border
        /// colour and the palette's disabled text colour.
        /// </summary>
        private static void DrawButton(Button button, Graphics graphics, Color idleBorder, Color idleText)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            Color fill = button.Enabled ? button.BackColor : PanelBackground;
            Color text = button.Enabled ? idleText : CurrentPalette.DisabledText;
            // A button under UseMonochromeText draws in its forced ForeColor, enabled or not.
            if (monochromeTextControls.ContainsKey(button)) text = button.ForeColor;
            Color border = button.Enabled ? idleBorder : Border;
            using (SolidBrush brush = new SolidBrush(fill))
            using (Pen pen = new Pen(border))
            {
                Rectangle bounds = new Rectangle(0, 0, Math.Max(0, button.Width - 1), Math.Max(0, button.Height - 1));
                graphics.FillRectangle(brush, bounds);
                graphics.DrawRectangle(pen, bounds);
            }

            // The text box is inset 7 pixels left and right and 2 pixels top and bottom. A 96x30
            // button gives 82x26, never below 1x1.
            Rectangle textBounds = new Rectangle(7, 2, Math.Max(1, button.Width - 14), Math.Max(1, button.Height - 4));
            using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap))
            using (SolidBrush textBrush = new SolidBrush(text))
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                format.Trimming = StringTrimming.EllipsisCharacter;
                // An & in the label underlines the next character instead of being drawn.
                format.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.Show;
                graphics.DrawString(button.Text, button.Font, textBrush, textBounds, format);
            }
        }

        /// <summary>
        /// Detaches the button's Region before disposing it, so the button never holds a disposed
        /// region.
        /// </summary>
        private static void ClearButtonRegion(Button button)
        {
            Region region = button.Region;
            button.Region = null;
            if (region != null) region.Dispose();
        }

        /// <summary>
        /// Exact match on the trimmed, lower-cased label. For example, " OK " matches but "Run now"
        /// does not.
        /// </summary>
        private static bool IsPrimaryButton(Button button)
        {
            string label = (button.Text ?? string.Empty).Trim().ToLowerInvariant();
            return label == "run" || label == "export" || label == "install / update" ||
                label == "install" || label == "update" || label == "download & install" ||
                label == "check now" || label == "ok" || label == "apply" ||
                label == "save" || label == "save changes";
        }

        /// <summary>
        /// Substring match for the delete, uninstall and remove words. Stop must be the whole label
        /// or its first word, so "Stop Sync" matches but "Stopwatch" does not.
        /// </summary>
        private static bool IsDangerButton(Button button)
        {
            string label = (button.Text ?? string.Empty).Trim().ToLowerInvariant();
            return label.Contains("delete") || label.Contains("uninstall") || label.Contains("remove") ||
                label == "stop" || label.StartsWith("stop ", StringComparison.Ordinal);
        }

        /// <summary>
        /// Note-role controls get NoteFontSize. Anything else, including null, gets
        /// DefaultFontSize.
        /// </summary>
        private static float GetBodyFontSize(Control control)
        {
            TextRole role;
            return control != null && textRoles.TryGetValue(control, out role) && role == TextRole.Note
                ? NoteFontSize : DefaultFontSize;
        }

        /// <summary>
        /// Chooses a text colour from the font the control already has.
        /// </summary>
        private static Color GetControlTextColor(Control control)
        {
            // Fonts up to 10.2pt get the muted colour. This includes 10pt notes and the 10pt
            // brand-font section labels.
            if (control != null && control.Font != null && control.Font.Size <= 10.2f) return TextMuted;
            // Labels below 11.8pt in the loaded brand family get the accent colour. The 12pt title
            // falls through to TextPrimary.
            if (control is Label && control.Font != null && control.Font.Size < 11.8f)
            {
                FontFamily family = GetButtonFontFamily();
                if (family != null && family.Name.Equals(control.Font.FontFamily.Name, StringComparison.OrdinalIgnoreCase))
                    return Accent;
            }
            return TextPrimary;
        }

        /// <summary>
        /// Loads the icon next to the assembly, or returns null on a missing folder or file or on
        /// any failure.
        /// </summary>
        private static Icon LoadIconFromAssemblyFolder(string fileName)
        {
            try
            {
                string directory = GetAssemblyFolder();
                if (directory == null) return null;
                string path = Path.Combine(directory, fileName);
                if (!File.Exists(path)) return null;
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    return new Icon(stream);
            }
            catch { return null; }
        }

        /// <summary>
        /// Directory of the assembly containing this code, from its location on disk.
        /// </summary>
        private static string GetAssemblyFolder()
        {
            string path = Assembly.GetExecutingAssembly().Location;
            return Path.GetDirectoryName(path);
        }

        /// <summary>
        /// Decides the theme in order: the environment override, then the host application, then
        /// the Windows app-theme registry setting. A missing key or value, or any error, means
        /// light.
        /// </summary>
        private static bool DetectLightTheme()
        {
            const string key = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
            // Only "light" or "dark" in any case counts. Any other value falls through to
            // detection.
            string appTheme = Environment.GetEnvironmentVariable("ZENTANOR_UI_THEME");
            if (string.Equals(appTheme, "light", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(appTheme, "dark", StringComparison.OrdinalIgnoreCase)) return false;
            // A null result means the host could not tell and the registry is consulted next.
            bool? revitTheme = TryDetectRevitLightTheme();
            if (revitTheme.HasValue) return revitTheme.Value;
            try
            {
                using (RegistryKey styleKey = Registry.CurrentUser.OpenSubKey(key, false))
                {
                    object value = styleKey == null ? null : styleKey.GetValue("AppsUseLightTheme");
                    // Zero means dark, and any other number means light.
                    return value == null || Convert.ToInt32(value) != 0;
                }
            }
            catch { return true; }
        }

        /// <summary>
        /// Reads the host's theme through reflection so this assembly has no compile-time reference
        /// to it. Returns null when it cannot find out.
        /// </summary>
        private static bool? TryDetectRevitLightTheme()
        {
            try
            {
                Assembly apiAssembly = FindLoadedAssembly("RevitAPI");
                Version apiVersion = apiAssembly == null ? null : apiAssembly.GetName().Version;
                // A RevitAPI assembly with major version 1 to 23 is treated as light without
                // further checks.
                if (apiVersion != null && apiVersion.Major > 0 && apiVersion.Major < 24) return true;
                Assembly uiAssembly = FindLoadedAssembly("RevitAPIUI");
                // Looks up the static CurrentTheme property. A missing type or property leaves the
                // result null.
                Type themeManager = uiAssembly == null ? null : uiAssembly.GetType("Autodesk.Revit.UI.UIThemeManager", false);
                PropertyInfo property = themeManager == null ? null : themeManager.GetProperty(
                    "CurrentTheme", BindingFlags.Public | BindingFlags.Static);
                object value = property == null ? null : property.GetValue(null, null);
                // The theme value is compared by name: "Light" in any case means light, and any
                // other name means dark.
                return value == null ? default(bool?) : string.Equals(value.ToString(), "Light", StringComparison.OrdinalIgnoreCase);
            }
            catch { return default(bool?); }
        }

        /// <summary>
        /// Returns the first loaded assembly whose simple name matches, ignoring case, or null.
        /// </summary>
        private static Assembly FindLoadedAssembly(string simpleName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int index = 0; index < assemblies.Length; index++)
            {
                AssemblyName name = assemblies[index].GetName();
                if (name != null && string.Equals(name.Name, simpleName, StringComparison.OrdinalIgnoreCase))
                    return assemblies[index];
            }
            return null;
        }

        /// <summary>
        /// Loads the bundled font file next to the assembly once and caches the first family.
        /// </summary>
        private static FontFamily GetButtonFontFamily()
        {
            // Only a successful load is cached. A missing file returns null and is checked again
            // on the next call.
            if (buttonFontFamily != null) return buttonFontFamily;
            try
            {
                string directory = GetAssemblyFolder();
                if (directory == null) return null;
                string path = Path.Combine(directory, "Sansation_Regular.ttf");
                if (!File.Exists(path)) return null;
                // A new collection replaces any earlier one and is stored in a static field so the
                // returned family stays valid.
                buttonFonts = new System.Drawing.Text.PrivateFontCollection();
                buttonFonts.AddFontFile(path);
                if (buttonFonts.Families.Length > 0) buttonFontFamily = buttonFonts.Families[0];
            }
            catch { buttonFontFamily = null; }
            return buttonFontFamily;
        }
    }
}
