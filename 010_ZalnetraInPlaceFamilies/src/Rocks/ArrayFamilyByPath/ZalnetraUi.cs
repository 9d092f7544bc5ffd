/*
 * Themes WinForms tool windows and dialogs with one of two fixed palettes, chosen again on every
 * colour read from an environment override, the loaded RevitAPIUI theme, or the Windows app theme
 * setting. A caller first configures a form, which makes it borderless, adds header chrome, grows
 * the client area and hooks edge resizing. It then adds content laid out as if there were no
 * header, and finally calls ApplyFonts. That call shifts the content below the header once and
 * walks the control tree, setting fonts and colours by control type. Static sets and dictionaries
 * keyed by control record which forms and controls already carry handlers, so repeat calls restyle
 * without attaching twice; entries are removed on dispose or close. The ready-made modal dialogs,
 * the version footer and an optional monochrome mode, which also owner-draws disabled text, all
 * build on this same path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Rocks.ArrayFamilyByPath
{
    internal static class ZalnetraUi
    {
        /// <summary>
        /// Marks a control's typographic role so that later theme walks keep its title, section or
        /// note font instead of the default body text font.
        /// </summary>
        private enum TextRole
        {
            Title,
            Section,
            Note
        }

        public const int OuterMargin = 28;
        public const float ToolTitleFontSize = 12F;
        public const float DefaultFontSize = 11F;
        public const float NoteFontSize = 10F;
        public const float ButtonFontSize = 10F;
        /// <summary>
        /// Height of the header chrome strip. ConfigureToolForm adds it to the client height, and
        /// FinalizeToolForm moves every non-chrome top-level control down by it.
        /// </summary>
        public const int HeaderHeight = 48;
        private const int VersionFooterHeight = 58;
        /// <summary>
        /// Not read by any of the members shown here.
        /// </summary>
        private const int ButtonCut = 8;

        /// <summary>
        /// Kept in a static field so the collection stays referenced for as long as the cached
        /// family taken from it is in use.
        /// </summary>
        private static PrivateFontCollection buttonFonts;
        private static FontFamily buttonFontFamily;

        /// <summary>
        /// Roles set through SetTextRole. Each entry is removed when its control is disposed, so
        /// the dictionary does not keep dead controls.
        /// </summary>
        private static readonly Dictionary<Control, TextRole> textRoles = new Dictionary<Control, TextRole>();
        /// <summary>
        /// Forms whose chrome and handlers have been added. This lets ConfigureToolForm be called
        /// again to reapply colours without adding a second header or growing the form twice.
        /// </summary>
        private static readonly HashSet<Form> configuredForms = new HashSet<Form>();

        /// <summary>
        /// Forms whose content has already been shifted below the header. A form is shifted at most
        /// once, however often ApplyFonts runs; FormClosed clears both this set and
        /// configuredForms.
        /// </summary>
        private static readonly HashSet<Form> finalizedForms = new HashSet<Form>();
        /// <summary>
        /// Buttons and check or radio choices that already carry hover, paint and dispose handlers;
        /// restyling only resets their colours and fonts.
        /// </summary>
        private static readonly HashSet<Button> styledButtons = new HashSet<Button>();
        private static readonly HashSet<ButtonBase> styledChoices = new HashSet<ButtonBase>();
        /// <summary>
        /// Controls forced to a single text colour, mapped to that colour. The paint helpers check
        /// membership to decide whether to use the control's ForeColor instead of a theme colour.
        /// </summary>
        private static readonly Dictionary<Control, Color> monochromeTextControls = new Dictionary<Control, Color>();
        /// <summary>
        /// Re-entrancy guard. Setting ForeColor inside SetMonochromeTextColor raises
        /// ForeColorChanged, which calls SetMonochromeTextColor again; the set stops that second
        /// call at once.
        /// </summary>
        private static readonly HashSet<Control> updatingTextControls = new HashSet<Control>();
        /// <summary>
        /// One native subclass per form that turns client-area hit tests near the edges into resize
        /// hits. The entry is removed and its handle released when the form closes.
        /// </summary>
        private static readonly Dictionary<Form, BorderlessResizeWindow> resizeWindows =
            new Dictionary<Form, BorderlessResizeWindow>();
        /// <summary>
        /// The arguments are positional and follow the ThemePalette constructor order: backgrounds,
        /// borders, three text tones, accent and hover, positive, danger, primary button text,
        /// secondary hover, disabled text and close-button hover.
        /// </summary>
        private static readonly ThemePalette DarkPalette = new ThemePalette(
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

        private static readonly ThemePalette LightPalette = new ThemePalette(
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
        /// Like every colour property below, this reads CurrentPalette on each access. A call
        /// therefore re-runs theme detection, and nothing is cached between reads.
        /// </summary>
        public static Color WindowBackground
        {
            get { return CurrentPalette.WindowBackground; }
        }

        public static Color PanelBackground
        {
            get { return CurrentPalette.PanelBackground; }
        }

        public static Color RaisedBackground
        {
            get { return CurrentPalette.RaisedBackground; }
        }

        public static Color InputBackground
        {
            get { return CurrentPalette.InputBackground; }
        }

        public static Color Border
        {
            get { return CurrentPalette.Border; }
        }

        public static Color BorderStrong
        {
            get { return CurrentPalette.BorderStrong; }
        }

        public static Color TextPrimary
        {
            get { return CurrentPalette.TextPrimary; }
        }

        public static Color TextSecondary
        {
            get { return CurrentPalette.TextSecondary; }
        }

        public static Color TextMuted
        {
            get { return CurrentPalette.TextMuted; }
        }

        public static Color Accent
        {
            get { return CurrentPalette.Accent; }
        }

        public static Color AccentHover
        {
            get { return CurrentPalette.AccentHover; }
        }

        public static Color Positive
        {
            get { return CurrentPalette.Positive; }
        }

        public static Color Danger
        {
            get { return CurrentPalette.Danger; }
        }

        /// <summary>
        /// Pure black or white by theme, not a palette colour. It is the colour the public
        /// monochrome entry point forces.
        /// </summary>
        public static Color ReadableText
        {
            get { return IsLightTheme ? Color.Black : Color.White; }
        }

        /// <summary>
        /// Forces every surface in the preserved tool UI to use the active monochrome
        /// system text color, including native controls with cached OS text colors.
        /// User-selected data colors are intentionally not modified.
        /// </summary>
        public static void UseMonochromeText(Control control)
        {
            // Starts the recursive tracking with the theme's black or white. Children found now or
            // added later inherit it.
            UseMonochromeText(control, ReadableText);
        }

        /// <summary>
        /// Registers the control once with handlers that keep its text at the given colour, then
        /// applies the colour and recurses into current children. Null or disposed controls are
        /// ignored, so disposal races end quietly. A second call on an already tracked control only
        /// updates the stored colour and reapplies it; no handlers are added twice.
        /// </summary>
        private static void UseMonochromeText(Control control, Color text)
        {
            if (control == null || control.IsDisposed)
            {
                return;
            }

            bool newlyTracked = !monochromeTextControls.ContainsKey(control);
            monochromeTextControls[control] = text;
            if (newlyTracked)
            {
                // Any later ForeColor assignment, for example by ApplyThemeRecursive, is pushed
                // straight back to the stored colour.
                control.ForeColorChanged += delegate { SetMonochromeTextColor(control); };
                control.ControlAdded += delegate(object sender, ControlEventArgs args)
                {
                    // A child added later is tracked with the parent's ForeColor at that moment,
                    // which is normally the forced colour itself.
                    UseMonochromeText(args.Control, control.ForeColor);
                };
                // Repaints on enable changes so PaintMonochromeText can draw or stop drawing its
                // own disabled text.
                control.EnabledChanged += delegate { control.Invalidate(); };
                control.Paint += PaintMonochromeText;
                control.Disposed += delegate { monochromeTextControls.Remove(control); };
                if (control is TextBox)
                {
                    // The instance is not stored anywhere. It stays reachable through the handle
                    // and event handlers it attaches to the text box.
                    new DisabledTextWindow((TextBox)control);
                }

                DataGridView grid = control as DataGridView;
                if (grid != null)
                {
                    // Per-cell formatting can override the grid defaults, so each cell's normal
                    // and selected text colours are reset to the grid colour as it is formatted.
                    grid.CellFormatting += delegate(object sender, DataGridViewCellFormattingEventArgs args)
                    {
                        args.CellStyle.ForeColor = grid.ForeColor;
                        args.CellStyle.SelectionForeColor = grid.ForeColor;
                    };
                }
            }

            SetMonochromeTextColor(control);
            foreach (Control child in control.Controls)
            {
                UseMonochromeText(child, text);
            }
        }

        /// <summary>
        /// Applies the stored colour to the control's ForeColor, then to the LinkLabel link colours
        /// or the DataGridView header and cell styles, which keep their own colours. Untracked
        /// controls are left unchanged.
        /// </summary>
        private static void SetMonochromeTextColor(Control control)
        {
            if (!updatingTextControls.Add(control))
            {
                return;
            }

            try
            {
                Color color;
                if (!monochromeTextControls.TryGetValue(control, out color))
                {
                    return;
                }

                // Compares ARGB values so that an equal colour is not reassigned, which would
                // raise ForeColorChanged for nothing.
                if (control.ForeColor.ToArgb() != color.ToArgb())
                {
                    control.ForeColor = color;
                }
                LinkLabel link = control as LinkLabel;
                if (link != null)
                {
                    link.LinkColor = link.ActiveLinkColor = link.VisitedLinkColor =
                        link.DisabledLinkColor = color;
                }
                DataGridView grid = control as DataGridView;
                if (grid != null)
                {
                    grid.ColumnHeadersDefaultCellStyle.ForeColor = color;
                    grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = color;
                    grid.RowHeadersDefaultCellStyle.ForeColor = color;
                    grid.DefaultCellStyle.ForeColor = grid.DefaultCellStyle.SelectionForeColor = color;
                }
            }
            finally
            {
                updatingTextControls.Remove(control);
            }
        }

        /// <summary>
        /// Owner-draws the captions of group boxes and the text of disabled labels,
        /// which Windows would otherwise render with shaded system colors.
        /// </summary>
        private static void PaintMonochromeText(object sender, PaintEventArgs args)
        {
            // Runs after the control's own painting and overpaints only two cases: group box
            // captions and disabled non-link labels. Every other control is left as drawn.
            Control control = (Control)sender;
            GroupBox group = control as GroupBox;
            if (group != null)
            {
                GraphicsState state = args.Graphics.Save();
                try
                {
                    // The clip is limited to the caption strip, one font height plus two pixels,
                    // so the frame below keeps its original painting.
                    args.Graphics.SetClip(
                        new Rectangle(0, 0, group.Width, group.Font.Height + 2),
                        CombineMode.Intersect);
                    using (Brush background = new SolidBrush(group.BackColor))
                    {
                        args.Graphics.FillRectangle(background, group.ClientRectangle);
                    }
                    // DrawGroupBox is called with the full client rectangle, but only the caption
                    // band is visible through the clip. The caption is drawn in the group's own
                    // ForeColor, even in the Disabled state.
                    GroupBoxRenderer.DrawGroupBox(
                        args.Graphics,
                        group.ClientRectangle,
                        group.Text,
                        group.Font,
                        group.ForeColor,
                        group.RightToLeft == RightToLeft.Yes
                            ? TextFormatFlags.RightToLeft | TextFormatFlags.Right
                            : TextFormatFlags.Default,
                        group.Enabled
                            ? System.Windows.Forms.VisualStyles.GroupBoxState.Normal
                            : System.Windows.Forms.VisualStyles.GroupBoxState.Disabled);
                }
                finally
                {
                    args.Graphics.Restore(state);
                }
                return;
            }

            Label label = control as Label;
            // Enabled labels already draw in their ForeColor. Link labels have their colours set
            // directly by SetMonochromeTextColor.
            if (label == null || label.Enabled || label is LinkLabel)
            {
                return;
            }

            Rectangle bounds = label.ClientRectangle;
            using (Brush background = new SolidBrush(label.BackColor))
            {
                args.Graphics.FillRectangle(background, bounds);
            }
            // Padding is taken off the client area and clamped at zero. For example, a 100x20
            // label with 4-pixel padding on every side gets a 92x12 text box.
            bounds = new Rectangle(
                bounds.Left + label.Padding.Left,
                bounds.Top + label.Padding.Top,
                Math.Max(0, bounds.Width - label.Padding.Horizontal),
                Math.Max(0, bounds.Height - label.Padding.Vertical));
            TextFormatFlags flags = TextFormatFlags.WordBreak;
            if (label.AutoEllipsis)
            {
                flags |= TextFormatFlags.EndEllipsis;
            }
            if (!label.UseMnemonic)
            {
                flags |= TextFormatFlags.NoPrefix;
            }
            // Maps the nine ContentAlignment values onto TextFormatFlags. Top and Left need no
            // flag because they are TextRenderer's defaults.
            if (label.TextAlign == ContentAlignment.MiddleLeft ||
                label.TextAlign == ContentAlignment.MiddleCenter ||
                label.TextAlign == ContentAlignment.MiddleRight)
            {
                flags |= TextFormatFlags.VerticalCenter;
            }
            if (label.TextAlign == ContentAlignment.BottomLeft ||
                label.TextAlign == ContentAlignment.BottomCenter ||
                label.TextAlign == ContentAlignment.BottomRight)
            {
                flags |= TextFormatFlags.Bottom;
            }
            if (label.TextAlign == ContentAlignment.TopCenter ||
                label.TextAlign == ContentAlignment.MiddleCenter ||
                label.TextAlign == ContentAlignment.BottomCenter)
            {
                flags |= TextFormatFlags.HorizontalCenter;
            }
            if (label.TextAlign == ContentAlignment.TopRight ||
                label.TextAlign == ContentAlignment.MiddleRight ||
                label.TextAlign == ContentAlignment.BottomRight)
            {
                flags |= TextFormatFlags.Right;
            }
            if (label.RightToLeft == RightToLeft.Yes)
            {
                flags |= TextFormatFlags.RightToLeft;
            }
            TextRenderer.DrawText(args.Graphics, label.Text, label.Font, bounds, label.ForeColor, flags);
        }

        /// <summary>
        /// Not cached: the environment variable, the loaded assemblies and the registry are checked
        /// on every read.
        /// </summary>
        public static bool IsLightTheme
        {
            get { return DetectLightTheme(); }
        }

        private static ThemePalette CurrentPalette
        {
            get { return DetectLightTheme() ? LightPalette : DarkPalette; }
        }

        public static void ConfigureToolForm(Form form)
        {
            ConfigureToolForm(form, null);
        }

        public static void ConfigureToolForm(Form form, string toolName)
        {
            ConfigureToolForm(form, toolName, false);
        }

        /// <summary>
        /// Can be called more than once. Title, fonts, colours and icon are reapplied each time,
        /// but only the first call grows the client height by HeaderHeight, adds the chrome and
        /// hooks the border, resize and close handlers. Content should be added after this call and
        /// before ApplyFonts, so that FinalizeToolForm moves it below the header.
        /// </summary>
        public static void ConfigureToolForm(Form form, string toolName, bool allowMinimize)
        {
            if (form == null)
            {
                return;
            }

            form.Text = GetToolWindowTitle(toolName);
            // Sets the form font that child controls inherit unless ApplyFonts gives them their
            // own.
            form.Font = CreateTextFont(DefaultFontSize);
            form.ShowIcon = false;
            form.BackColor = WindowBackground;
            form.ForeColor = TextPrimary;
            // With no system border the form draws its own 1-pixel frame. The Padding of 1 keeps
            // docked children off that frame.
            form.FormBorderStyle = FormBorderStyle.None;
            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.Padding = new Padding(1);

            // A missing or unreadable icon file gives null, and the form keeps whatever icon it
            // had; ShowIcon is already off.
            Icon windowIcon = LoadIconFromAssemblyFolder("ZalnetraInstaller.ico");
            if (windowIcon != null)
            {
                form.Icon = windowIcon;
            }

            if (!configuredForms.Contains(form))
            {
                configuredForms.Add(form);
                // For example, a form designed at 520x220 becomes 520x268, and the extra 48 pixels
                // at the top are taken by the header.
                form.ClientSize = new Size(form.ClientSize.Width, form.ClientSize.Height + HeaderHeight);
                AddWindowChrome(form, toolName, allowMinimize);
                // Passes the form's current MinimumSize; EnableResponsiveForm applies it only when
                // both dimensions are positive.
                EnableResponsiveForm(form, form.MinimumSize);
                form.Paint += delegate(object sender, PaintEventArgs args)
                {
                    using (Pen borderPen = new Pen(BorderStrong))
                    {
                        // Width and height minus one, because DrawRectangle covers one pixel more
                        // than its size on each axis.
                        args.Graphics.DrawRectangle(borderPen, 0, 0, form.ClientSize.Width - 1, form.ClientSize.Height - 1);
                    }
                };
                // Clears every piece of per-form state so a closed form is not kept in the static
                // collections.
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
        /// Makes the borderless form resizable and maximizable with no upper size limit. A minimum
        /// is applied only when both dimensions are positive, so Size.Empty keeps the current one.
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
            form.MaximumSize = Size.Empty;
            form.MaximizeBox = true;

            BorderlessResizeWindow resizeWindow;
            if (!resizeWindows.TryGetValue(form, out resizeWindow))
            {
                resizeWindow = new BorderlessResizeWindow(form);
                resizeWindows.Add(form, resizeWindow);
                // The native window must follow the form's handle: if the form recreates its
                // handle, the subclass is moved to the new one.
                form.HandleCreated += delegate { resizeWindow.Attach(); };
                form.HandleDestroyed += delegate { resizeWindow.Detach(); };
            }
            // Covers a form whose handle already exists. Attach does nothing before a handle is
            // created, and the HandleCreated hook takes over then.
            resizeWindow.Attach();
        }

        /// <summary>
        /// Builds, shows and disposes a modal message box in the themed style. The status line
        /// colour follows the icon: Error gives Danger, Information gives Positive, and anything
        /// else gives Accent.
        /// </summary>
        public static void ShowMessage(IWin32Window owner, string toolName, string titleText, string messageText, MessageBoxIcon icon)
        {
            using (Form form = new Form())
            {
                form.ClientSize = new Size(520, 220);
                form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                form.MinimizeBox = false;
                ConfigureToolForm(form, toolName);

                Label title = new Label();
                title.Left = OuterMargin;
                // Layout coordinates ignore the header; ApplyFonts later moves the title from 24
                // to 72.
                title.Top = 24;
                // 520 minus two margins of 28 gives 464, the same width as the status line and
                // message below.
                title.Width = 520 - (OuterMargin * 2);
                title.Height = 28;
                title.Name = "messageTitle";
                title.Text = titleText;
                title.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                Panel status = new Panel();
                status.Left = OuterMargin;
                status.Top = 61;
                status.Width = 464;
                status.Height = 2;
                status.Name = "messageStatusLine";
                status.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
                status.BackColor = icon == MessageBoxIcon.Error ?
                    Danger : icon == MessageBoxIcon.Information ? Positive : Accent;
                form.Controls.Add(status);

                Label message = new Label();
                message.Left = OuterMargin;
                message.Top = 76;
                message.Width = 464;
                message.Height = 72;
                message.Name = "messageText";
                // Blank or null text is replaced with a fixed sentence so the dialog never shows
                // an empty body.
                message.Text = string.IsNullOrWhiteSpace(messageText) ? "No additional details are available." : messageText;
                message.AutoEllipsis = true;
                message.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom;
                form.Controls.Add(message);

                Button closeButton = new Button();
                closeButton.Name = "closeButton";
                // 396 plus the 96-pixel width ends at 492, which is the 520-pixel client width
                // minus the 28-pixel margin.
                closeButton.Left = 396;
                closeButton.Top = 162;
                closeButton.Width = 96;
                closeButton.Height = 30;
                closeButton.Text = "OK";
                closeButton.DialogResult = DialogResult.OK;
                closeButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                form.Controls.Add(closeButton);

                form.AcceptButton = closeButton;
                // ApplyFonts must run after all controls are added. It shifts them below the
                // header and gives the close button its owner-drawn style.
                ApplyFonts(form);
                // The minimum 500x268 has the same height as the configured form, which is 220
                // plus the 48-pixel header, so the dialog can grow but not shrink vertically.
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

        public static void ShowReport(IWin32Window owner, string toolName, string titleText, string reportText)
        {
            ShowReport(owner, toolName, titleText, reportText, null, null, null, null);
        }

        /// <summary>
        /// Report dialog with up to two optional action buttons. Each button is added only when
        /// both its text and its delegate are given. The actions run while the dialog stays open,
        /// and any exception they throw is shown in a nested message owned by this dialog.
        /// </summary>
        public static void ShowReport(
            IWin32Window owner,
            string toolName,
            string titleText,
            string reportText,
            string firstActionText,
            Action firstAction,
            string secondActionText,
            Action secondAction)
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
                title.Width = 580 - (OuterMargin * 2);
                title.Height = 28;
                title.Name = "reportTitle";
                title.Text = titleText;
                title.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                RichTextBox report = new RichTextBox();
                report.Left = OuterMargin;
                report.Top = 64;
                report.Width = 580 - (OuterMargin * 2);
                report.Height = 340;
                report.Name = "reportText";
                report.ReadOnly = true;
                report.DetectUrls = false;
                report.ScrollBars = RichTextBoxScrollBars.Vertical;
                // A null report shows as an empty, read-only box.
                report.Text = reportText ?? string.Empty;
                report.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom;
                form.Controls.Add(report);

                if (firstAction != null && !string.IsNullOrWhiteSpace(firstActionText))
                {
                    Button firstButton = new Button();
                    firstButton.Name = "firstActionButton";
                    // Buttons sit from right to left with 8-pixel gaps: close at 456 to 552,
                    // second at 304 to 448, first at 152 to 296. The first button keeps its
                    // position even when the second is absent.
                    firstButton.Left = 152;
                    firstButton.Top = 420;
                    firstButton.Width = 144;
                    firstButton.Height = 30;
                    firstButton.Text = firstActionText;
                    firstButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                    firstButton.Click += delegate
                    {
                        try
                        {
                            firstAction();
                        }
                        catch (Exception ex)
                        {
                            ShowMessage(form, toolName, "Action Failed", ex.Message, MessageBoxIcon.Warning);
                        }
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
                    secondButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                    secondButton.Click += delegate
                    {
                        try
                        {
                            secondAction();
                        }
                        catch (Exception ex)
                        {
                            ShowMessage(form, toolName, "Action Failed", ex.Message, MessageBoxIcon.Warning);
                        }
                    };
                    form.Controls.Add(secondButton);
                }

                Button closeButton = new Button();
                closeButton.Name = "closeButton";
                closeButton.Left = 456;
                closeButton.Top = 420;
                closeButton.Width = 96;
                closeButton.Height = 30;
                closeButton.Text = "Close";
                closeButton.DialogResult = DialogResult.OK;
                closeButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                form.Controls.Add(closeButton);

                form.AcceptButton = closeButton;
                ApplyFonts(form);
                // Minimum 520x420, while the configured client is 580x528 including the header, so
                // the report can shrink by about 100 pixels in height.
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
        /// Returns true only when the dialog ends with OK, which happens through the run button or
        /// Enter. Cancel, Escape and the header X all give false, because closing a modal form with
        /// no result set reports Cancel.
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
                title.Width = 540 - (OuterMargin * 2);
                title.Height = 28;
                title.Name = "confirmTitle";
                title.Text = titleText;
                title.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                Label message = new Label();
                message.Left = OuterMargin;
                message.Top = 67;
                message.Width = 540 - (OuterMargin * 2);
                message.Height = 118;
                message.Name = "confirmMessage";
                message.Text = messageText ?? string.Empty;
                message.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom;
                form.Controls.Add(message);

                Button cancelButton = new Button();
                cancelButton.Name = "cancelButton";
                cancelButton.Left = 308;
                cancelButton.Top = 212;
                cancelButton.Width = 96;
                cancelButton.Height = 30;
                cancelButton.Text = "Cancel";
                cancelButton.DialogResult = DialogResult.Cancel;
                cancelButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                form.Controls.Add(cancelButton);

                Button runButton = new Button();
                runButton.Name = "runButton";
                runButton.Left = 416;
                runButton.Top = 212;
                runButton.Width = 96;
                runButton.Height = 30;
                // A blank confirmText falls back to "Continue". That label is not in the primary
                // list in IsPrimaryButton, so it is styled as a secondary button.
                runButton.Text = string.IsNullOrWhiteSpace(confirmText) ? "Continue" : confirmText;
                runButton.DialogResult = DialogResult.OK;
                runButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                form.Controls.Add(runButton);

                form.AcceptButton = runButton;
                form.CancelButton = cancelButton;
                ApplyFonts(form);
                // Here the minimum height of 328 is 280 plus the 48-pixel header.
                EnableResponsiveForm(form, new Size(520, 328));
                DialogResult result = owner == null ? form.ShowDialog() : form.ShowDialog(owner);
                return result == DialogResult.OK;
            }
        }

        /// <summary>
        /// Returns a new, unparented picture box with a freshly loaded logo. The logo may be null
        /// if no logo file is found, in which case the box paints only its background.
        /// </summary>
        public static PictureBox CreateHeaderLogo(int left, int top, int width, int height)
        {
            PictureBox logo = new HighQualityPictureBox();
            logo.Left = left;
            logo.Top = top;
            logo.Width = width;
            logo.Height = height;
            logo.BackColor = Color.Transparent;
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.Image = LoadHeaderLogo();
            return logo;
        }

        /// <summary>
        /// Every call creates a new Font object; nothing is cached or shared.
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
        /// Uses the private family loaded from the assembly folder when there is one; if it lacks a
        /// Regular face, Bold is used. Without the file, it asks for an installed family by name
        /// instead.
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
        /// Same lookup as CreateButtonFont, but keeps the caller's style when the private family
        /// has it and falls back to Regular otherwise.
        /// </summary>
        public static Font CreateBrandFont(float size, FontStyle style)
        {
            FontFamily family = GetButtonFontFamily();
            if (family != null)
            {
                FontStyle availableStyle = family.IsStyleAvailable(style) ? style : FontStyle.Regular;
                return new Font(family, size, availableStyle, GraphicsUnit.Point);
            }

            return new Font("Sansation", size, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Finalizes a form first, so content moves below the header before styling, and then
        /// themes the whole tree. A non-form parent is only themed.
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
        /// Walks the children of parent and themes each by its type. Chrome is skipped, and every
        /// other branch recurses into the child. The parent's own ForeColor is set to primary
        /// unless it is a button, because StyleButton picks the button text colour itself.
        /// </summary>
        private static void ApplyThemeRecursive(Control parent)
        {
            if (!(parent is Button))
            {
                parent.ForeColor = TextPrimary;
            }
            foreach (Control control in parent.Controls)
            {
                // Chrome controls, identified by the "__zentanor" name prefix, are skipped along with
                // all their children, so the header keeps its own fonts and colours.
                if (IsChromeControl(control))
                {
                    continue;
                }

                Button button = control as Button;
                if (button != null)
                {
                    // Buttons get the owner-drawn flat style; see StyleButton.
                    StyleButton(button);
                }
                else if (control is CheckBox || control is RadioButton)
                {
                    StyleChoice((ButtonBase)control);
                }
                else if (control is NumericUpDown)
                {
                    NumericUpDown numeric = (NumericUpDown)control;
                    numeric.Font = CreateTextFont(DefaultFontSize);
                    numeric.BackColor = InputBackground;
                    numeric.ForeColor = TextPrimary;
                    numeric.BorderStyle = BorderStyle.FixedSingle;
                }
                else if (control is TextBoxBase)
                {
                    // Text boxes keep the smaller size when they carry the Note role; any other
                    // text box gets 11 points.
                    control.Font = CreateTextFont(GetBodyFontSize(control), FontStyle.Regular);
                    control.BackColor = InputBackground;
                    control.ForeColor = TextPrimary;
                    TextBoxBase textBox = (TextBoxBase)control;
                    textBox.BorderStyle = BorderStyle.FixedSingle;
                }
                else if (control is ListBox || control is CheckedListBox)
                {
                    control.Font = CreateTextFont(DefaultFontSize);
                    CheckedListBox checkedList = control as CheckedListBox;
                    if (checkedList != null)
                    {
                        checkedList.UseCompatibleTextRendering = false;
                    }
                    control.BackColor = InputBackground;
                    control.ForeColor = TextPrimary;
                }
                else if (control is TreeView || control is ListView)
                {
                    control.Font = CreateTextFont(DefaultFontSize);
                }
                else if (control is DataGridView)
                {
                    DataGridView grid = (DataGridView)control;
                    grid.Font = CreateTextFont(DefaultFontSize);
                    grid.DefaultCellStyle.Font = grid.Font;
                    grid.RowsDefaultCellStyle.Font = grid.Font;
                    grid.AlternatingRowsDefaultCellStyle.Font = grid.Font;
                    grid.RowTemplate.DefaultCellStyle.Font = grid.Font;
                    // Column headers use the brand face at 10 points, and all cell areas share the
                    // grid's 11-point body font.
                    grid.ColumnHeadersDefaultCellStyle.Font = CreateButtonFont(ButtonFontSize);
                    grid.RowHeadersDefaultCellStyle.Font = grid.Font;
                    foreach (DataGridViewColumn column in grid.Columns)
                    {
                        column.DefaultCellStyle.Font = grid.Font;
                    }
                    // Rows are at least the font height plus 6 pixels. For example, an 18-pixel
                    // font height gives a 24-pixel minimum unless the template already asks for
                    // more.
                    grid.RowTemplate.MinimumHeight = Math.Max(grid.RowTemplate.MinimumHeight, grid.Font.Height + 6);
                }
                else if (control is ComboBox)
                {
                    ComboBox combo = (ComboBox)control;
                    combo.Font = CreateTextFont(DefaultFontSize);
                    combo.BackColor = InputBackground;
                    combo.ForeColor = TextPrimary;
                    combo.FlatStyle = FlatStyle.Flat;
                }
                else if (control is Panel || control is GroupBox)
                {
                    // Panels get the body font, while group boxes use the brand face for their
                    // caption. Both take the panel background, so nested content sits on one
                    // surface colour.
                    GroupBox groupBox = control as GroupBox;
                    control.Font = groupBox == null ?
                        CreateTextFont(DefaultFontSize) : CreateButtonFont(ButtonFontSize);
                    if (groupBox != null)
                    {
                        groupBox.UseCompatibleTextRendering = false;
                    }
                    control.BackColor = PanelBackground;
                    control.ForeColor = TextPrimary;
                }
                else if (!(control is PictureBox))
                {
                    TextRole role;
                    bool hasRole = textRoles.TryGetValue(control, out role);
                    // A bold label with no recorded role is treated as a section heading. The role
                    // is stored because the font set below is not bold, so this test would fail on
                    // the next walk.
                    bool isSemanticHeading = control is Label && control.Font != null && control.Font.Bold;
                    if (!hasRole && isSemanticHeading)
                    {
                        SetTextRole(control, TextRole.Section);
                        role = TextRole.Section;
                        hasRole = true;
                    }
                    // Title gives 12-point brand, Section or a bold label gives 10-point brand,
                    // and anything else gets Calibri body text at 10 or 11 points by role.
                    control.Font = hasRole && role == TextRole.Title
                        ? CreateBrandFont(ToolTitleFontSize, FontStyle.Regular)
                        : hasRole && role == TextRole.Section
                            ? CreateBrandFont(10F, FontStyle.Regular)
                            : isSemanticHeading
                                ? CreateBrandFont(10F, FontStyle.Regular)
                                : CreateTextFont(GetBodyFontSize(control), FontStyle.Regular);
                    Label label = control as Label;
                    if (label != null)
                    {
                        label.UseCompatibleTextRendering = false;
                    }
                    // The colour is chosen after the font is set, because GetControlTextColor
                    // decides by the new font's size and family, and after the walk into the
                    // control, which would reset it to the primary text colour.
                    ApplyThemeRecursive(control);
                    control.ForeColor = GetControlTextColor(control);
                    continue;
                }

                ApplyThemeRecursive(control);
            }
        }

        /// <summary>
        /// Records the Title role so later theme walks keep the 12-point brand font.
        /// </summary>
        public static void StyleToolTitle(Label label)
        {
            if (label == null)
            {
                return;
            }
            SetTextRole(label, TextRole.Title);
            label.Font = CreateBrandFont(ToolTitleFontSize, FontStyle.Regular);
            label.ForeColor = TextPrimary;
        }

        /// <summary>
        /// Records the Section role; a later ApplyFonts pass recomputes the colour through
        /// GetControlTextColor.
        /// </summary>
        public static void StyleSectionTitle(Label label)
        {
            if (label == null)
            {
                return;
            }
            SetTextRole(label, TextRole.Section);
            label.Font = CreateBrandFont(10F, FontStyle.Regular);
            label.ForeColor = Accent;
        }

        /// <summary>
        /// Records the Note role, which GetBodyFontSize reads, so text boxes and labels keep
        /// 10-point text on later passes.
        /// </summary>
        public static void StyleNote(Control control)
        {
            if (control == null)
            {
                return;
            }
            SetTextRole(control, TextRole.Note);
            control.Font = CreateTextFont(NoteFontSize, FontStyle.Regular);
            control.ForeColor = TextMuted;
        }

        /// <summary>
        /// Stores or replaces the role. The dispose hook is attached only the first time the
        /// control gets a role, so changing a role adds no extra handlers.
        /// </summary>
        private static void SetTextRole(Control control, TextRole role)
        {
            if (!textRoles.ContainsKey(control))
            {
                control.Disposed += delegate { textRoles.Remove(control); };
            }
            textRoles[control] = role;
        }

        public static void AddVersionFooter(Form form, ToolReleaseInfo releaseInfo)
        {
            if (form == null || releaseInfo == null)
            {
                return;
            }

            // The footer is placed at the current bottom of the client area, and the form grows by
            // 58 pixels to hold it. Before ApplyFonts has run, FinalizeToolForm will still move the
            // footer down by HeaderHeight, so it is placed that much higher.
            int contentBottom = form.ClientSize.Height;
            // For example, a form with a 300-pixel client height becomes 358 pixels high. Before
            // finalizing, the footer is placed at 252 and shifted to 300; after finalizing it is
            // placed at 300 directly.
            form.ClientSize = new Size(form.ClientSize.Width, contentBottom + VersionFooterHeight);

            Panel footer = new Panel();
            footer.Left = 0;
            footer.Top = finalizedForms.Contains(form) ? contentBottom : contentBottom - HeaderHeight;
            footer.Width = form.ClientSize.Width;
            footer.Height = VersionFooterHeight;
            footer.Name = "versionFooter";
            footer.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
            footer.BackColor = PanelBackground;
            footer.Paint += delegate(object sender, PaintEventArgs args)
            {
                using (Pen divider = new Pen(Border))
                {
                    args.Graphics.DrawLine(divider, OuterMargin, 0, footer.Width - OuterMargin, 0);
                }
            };

            Label version = new Label();
            version.Left = OuterMargin;
            version.Top = 6;
            version.Width = 220;
            version.Height = 22;
            version.Name = "versionLabel";
            version.Text = "Version v" + releaseInfo.Version;
            StyleNote(version);
            footer.Controls.Add(version);

            Button whatsNewButton = new Button();
            // Right-aligned with the margin: on a 520-pixel form the button spans 380 to 492.
            whatsNewButton.Left = form.ClientSize.Width - OuterMargin - 112;
            whatsNewButton.Top = 0;
            whatsNewButton.Width = 112;
            whatsNewButton.Height = 30;
            whatsNewButton.Name = "whatsNewButton";
            whatsNewButton.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            whatsNewButton.Font = CreateButtonFont(ButtonFontSize);
            whatsNewButton.UseCompatibleTextRendering = false;
            whatsNewButton.Text = "What's New";
            whatsNewButton.Click += delegate { ShowWhatsNew(form, releaseInfo); };
            footer.Controls.Add(whatsNewButton);
            // Styled here because ApplyFonts may already have run on this form. If it runs later,
            // it restyles the button without adding handlers again.
            StyleButton(whatsNewButton);

            form.Controls.Add(footer);

            // A default minimum is set only when none exists, capped at 480x320. Smaller forms use
            // their current size.
            if (form.MinimumSize.IsEmpty)
            {
                form.MinimumSize = new Size(Math.Min(form.Width, 480), Math.Min(form.Height, 320));
            }
        }

        /// <summary>
        /// Shows the release history modally with the given owner. The dialog disposes itself when
        /// closed.
        /// </summary>
        private static void ShowWhatsNew(IWin32Window owner, ToolReleaseInfo releaseInfo)
        {
            using (Form form = new Form())
            {
                form.ClientSize = new Size(560, 420);
                form.MinimizeBox = false;
                form.StartPosition = FormStartPosition.CenterParent;
                // The What's New title is passed as the tool name, so the window title reads "ZENTANOR
                // | " followed by the tool name and "- What's New".
                ConfigureToolForm(form, releaseInfo.ToolName + " - What's New");

                Label title = new Label();
                title.Left = OuterMargin;
                // Top of 28 becomes 76 after the header shift; the version line and history move
                // down by 48 in the same way.
                title.Top = OuterMargin;
                title.Width = form.ClientSize.Width - (OuterMargin * 2);
                title.Height = 30;
                title.Name = "releaseTitle";
                title.Text = releaseInfo.ToolName;
                title.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                Label current = new Label();
                current.Left = OuterMargin;
                current.Top = 62;
                current.Width = 300;
                current.Height = 22;
                current.Name = "releaseVersion";
                current.Text = "Current version v" + releaseInfo.Version;
                current.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
                StyleSectionTitle(current);
                form.Controls.Add(current);

                RichTextBox history = new RichTextBox();
                history.Left = OuterMargin;
                history.Top = 96;
                history.Width = form.ClientSize.Width - (OuterMargin * 2);
                history.Height = 258;
                history.Name = "releaseHistory";
                history.ReadOnly = true;
                history.DetectUrls = false;
                history.BorderStyle = BorderStyle.FixedSingle;
                history.ScrollBars = RichTextBoxScrollBars.Vertical;
                history.Font = CreateTextFont(DefaultFontSize);
                history.Text = BuildReleaseText(releaseInfo);
                history.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom;
                form.Controls.Add(history);

                Button closeButton = new Button();
                closeButton.Left = form.ClientSize.Width - OuterMargin - 96;
                closeButton.Top = 362;
                closeButton.Width = 96;
                closeButton.Height = 30;
                closeButton.Name = "closeButton";
                closeButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                closeButton.Font = CreateButtonFont(ButtonFontSize);
                closeButton.UseCompatibleTextRendering = false;
                closeButton.Text = "Close";
                closeButton.DialogResult = DialogResult.OK;
                form.Controls.Add(closeButton);

                ApplyFonts(form);
                EnableResponsiveForm(form, new Size(500, 400));
                // Enter and Escape both close the dialog through the same button.
                form.AcceptButton = closeButton;
                form.CancelButton = closeButton;
                form.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Lists each release as a "Version v" heading with its date, then one "- " line per
        /// change, with a blank line between releases. The date follows the "dd MMM yyyy" pattern
        /// with the current culture's month names. TrimEnd removes the last newline, and an empty
        /// release list gives an empty string.
        /// </summary>
        private static string BuildReleaseText(ToolReleaseInfo releaseInfo)
        {
            StringBuilder builder = new StringBuilder();
            foreach (ToolRelease release in releaseInfo.Releases)
            {
                if (builder.Length > 0)
                {
                    builder.AppendLine();
                }

                builder.Append("Version v");
                builder.Append(release.Version);
                builder.Append("  |  ");
                builder.AppendLine(release.Date.ToString("dd MMM yyyy"));
                foreach (string change in release.Changes)
                {
                    builder.Append("- ");
                    builder.AppendLine(change);
                }
            }

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns null rather than throwing for a missing folder or file, an unreadable image, or
        /// any other error.
        /// </summary>
        public static Image LoadImageFromAssemblyFolder(string fileName)
        {
            try
            {
                string folder = GetAssemblyFolder();
                if (folder == null)
                {
                    return null;
                }

                string path = Path.Combine(folder, fileName);
                if (!File.Exists(path))
                {
                    return null;
                }

                // The image is copied into a new Bitmap so the file stream and the decoded image
                // can be disposed here. GDI+ needs the source stream of an image loaded from a
                // stream for as long as that image lives.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Image image = Image.FromStream(stream))
                {
                    // Do not assign DPI metadata. GDI+ must keep the source pixels visible
                    // at their natural size instead of scaling the header by monitor DPI.
                    return new Bitmap(image);
                }
            }
            catch
            {
                return null;
            }
        }

        public static Image LoadLogo()
        {
            return LoadMainLogo();
        }

        /// <summary>
        /// Tries three logo files in a fixed order and returns the first that loads, or null if
        /// none does.
        /// </summary>
        public static Image LoadMainLogo()
        {
            Image image = LoadImageFromAssemblyFolder("ZalnetraLogoEngineeringTransparent.png");
            if (image != null)
            {
                return image;
            }

            image = LoadImageFromAssemblyFolder("ZalnetraLogoEngineeringWhite.png");
            if (image != null)
            {
                return image;
            }

            return LoadImageFromAssemblyFolder("ZalnetraLogoTransparent.png");
        }

        /// <summary>
        /// Prefers the two side logo files, then falls back to the main logo chain.
        /// </summary>
        public static Image LoadHeaderLogo()
        {
            Image image = LoadImageFromAssemblyFolder("ZalnetraLogoEngineeringSideTransparent.png");
            if (image != null)
            {
                return image;
            }

            image = LoadImageFromAssemblyFolder("ZalnetraLogoEngineeringSide.png");
            if (image != null)
            {
                return image;
            }

            return LoadMainLogo();
        }

        /// <summary>
        /// A blank or null tool name gives the default title; otherwise the trimmed name follows
        /// the fixed prefix.
        /// </summary>
        private static string GetToolWindowTitle(string toolName)
        {
            return string.IsNullOrWhiteSpace(toolName)
                ? "ZENTANOR | ZALNETRA Revit Center"
                : "ZENTANOR | " + toolName.Trim();
        }

        /// <summary>
        /// Builds the header strip: the brand mark, a divider, a title and subtitle, a close
        /// button, and an optional minimize button. Every name starts with the "__zentanor" prefix
        /// so theming and finalizing leave them alone. Pressing the left button on the strip or its
        /// labels drags the form.
        /// </summary>
        private static void AddWindowChrome(Form form, string toolName, bool allowMinimize)
        {

            Panel header = new Panel();
            header.Name = "__zentanorHeader";
            // Placed at 1,1 and two pixels narrower than the client, so the form's 1-pixel frame
            // stays visible around the header.
            header.Left = 1;
            header.Top = 1;
            header.Width = form.ClientSize.Width - 2;
            header.Height = HeaderHeight - 1;
            header.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
            header.BackColor = PanelBackground;
            header.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };

            Label mark = new Label();
            mark.Name = "__zentanorMark";
            mark.Left = OuterMargin - 12;
            mark.Top = 8;
            mark.Height = 24;
            mark.Text = "ZENTANOR";
            mark.Font = CreateBrandFont(13F, FontStyle.Regular);
            // The mark's width is measured from its text, so the divider and title positions that
            // follow depend on the brand font actually loaded.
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

            Label titleLabel = new Label();
            titleLabel.Name = "__zentanorTitle";
            titleLabel.Left = divider.Left + 14;
            titleLabel.Top = 5;
            // The title width has a floor of 160 pixels. On a 520-pixel form it is 330, which
            // leaves room for the close button at the right.
            titleLabel.Width = Math.Max(160, form.ClientSize.Width - 190);
            titleLabel.Height = 22;
            titleLabel.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
            titleLabel.Text = string.IsNullOrWhiteSpace(toolName)
                ? "ZALNETRA REVIT CENTER"
                : toolName.Trim().ToUpperInvariant();
            titleLabel.Font = CreateBrandFont(ToolTitleFontSize, FontStyle.Regular);
            titleLabel.ForeColor = TextPrimary;
            titleLabel.TextAlign = ContentAlignment.BottomLeft;
            titleLabel.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };
            header.Controls.Add(titleLabel);

            Label subtitle = new Label();
            subtitle.Name = "__zentanorPoweredBy";
            subtitle.Left = divider.Left + 14;
            subtitle.Top = 27;
            subtitle.Width = Math.Max(160, form.ClientSize.Width - 190);
            subtitle.Height = 17;
            subtitle.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
            subtitle.Text = "POWERED BY ZALNETRA";
            subtitle.Font = CreateTextFont(10F);
            subtitle.ForeColor = TextMuted;
            subtitle.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };
            header.Controls.Add(subtitle);

            Button closeButton = new Button();
            closeButton.Name = "__zentanorClose";
            // 45 pixels from the right edge: a 32-pixel button, then a 13-pixel gap to the client
            // edge.
            closeButton.Left = form.ClientSize.Width - 45;
            closeButton.Top = 7;
            closeButton.Width = 32;
            closeButton.Height = 32;
            closeButton.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            closeButton.Text = "X";
            closeButton.Font = CreateButtonFont(9F);
            closeButton.FlatStyle = FlatStyle.Flat;
            closeButton.FlatAppearance.BorderSize = 1;
            closeButton.FlatAppearance.BorderColor = Border;
            closeButton.FlatAppearance.MouseOverBackColor = CurrentPalette.CloseHover;
            closeButton.BackColor = RaisedBackground;
            closeButton.ForeColor = TextSecondary;
            closeButton.TabStop = false;
            closeButton.Click += delegate { form.Close(); };
            header.Controls.Add(closeButton);

            if (allowMinimize)
            {
                // Both labels are shortened by 40 pixels, the step between the close and minimize
                // buttons, so the title text does not run under the extra button.
                titleLabel.Width -= 40;
                subtitle.Width -= 40;
                Button minimize = new Button();
                minimize.Name = "__zentanorMinimize";
                minimize.Left = closeButton.Left - 40;
                minimize.Top = closeButton.Top;
                minimize.Width = closeButton.Width;
                minimize.Height = closeButton.Height;
                minimize.Anchor = closeButton.Anchor;
                minimize.FlatStyle = FlatStyle.Flat;
                minimize.BackColor = RaisedBackground;
                minimize.ForeColor = TextSecondary;
                minimize.AccessibleName = "Minimize";
                minimize.TabStop = false;
                minimize.FlatAppearance.BorderSize = 1;
                minimize.FlatAppearance.BorderColor = Border;
                minimize.Paint += delegate(object sender, PaintEventArgs args)
                {
                    using (Pen pen = new Pen(TextSecondary))
                    {
                        // The button has no text, so its symbol is a single short horizontal line
                        // drawn near the bottom of its 32x32 face.
                        args.Graphics.DrawLine(pen, 11, 18, 21, 18);
                    }
                };
                minimize.Click += delegate { form.WindowState = FormWindowState.Minimized; };
                ToolTip hint = new ToolTip();
                hint.SetToolTip(minimize, "Minimize");
                // The tooltip is not owned by any control, so it is disposed with the form.
                form.Disposed += delegate { hint.Dispose(); };
                header.Controls.Add(minimize);
            }

            header.Paint += delegate(object sender, PaintEventArgs args)
            {
                using (Pen accent = new Pen(Accent))
                using (Pen divider = new Pen(Border))
                {
                    // The accent line covers the first third of the header, up to 210 pixels. For
                    // example, a 900-pixel header gets a 210-pixel line, and a 480-pixel one gets
                    // 160.
                    args.Graphics.DrawLine(accent, 0, 0, Math.Min(210, header.Width / 3), 0);
                    args.Graphics.DrawLine(divider, 0, header.Height - 1, header.Width, header.Height - 1);
                }
            };

            form.Controls.Add(header);
            // Brought to the front so that shifted content sitting near the top can never cover
            // the header.
            header.BringToFront();
        }

        /// <summary>
        /// Moves every non-chrome top-level control down by HeaderHeight, at most once per form.
        /// Nested controls move with their parents and are not touched. Controls added after this
        /// run are not shifted, which is why AddVersionFooter checks the finalized set.
        /// </summary>
        private static void FinalizeToolForm(Form form)
        {
            if (form == null || finalizedForms.Contains(form))
            {
                return;
            }

            finalizedForms.Add(form);
            foreach (Control control in form.Controls)
            {
                if (IsChromeControl(control))
                {
                    continue;
                }
                control.Top += HeaderHeight;
            }

            Control header = form.Controls["__zentanorHeader"];
            if (header != null)
            {
                header.BringToFront();
            }
        }

        private static bool IsChromeControl(Control control)
        {
            // The "__zentanor" prefix is the only marker for chrome. A content control given that
            // prefix would be neither shifted nor themed.
            return control != null
               && control.Name != null
               && control.Name.StartsWith("__zentanor", StringComparison.Ordinal);
        }

        /// <summary>
        /// The header's MouseDown starts a drag tracked on the form itself. Capturing the mouse
        /// sends the following moves and the release to the form even while the pointer is over
        /// child controls.
        /// </summary>
        private static void BeginWindowDrag(Form form, MouseEventArgs args)
        {
            if (form == null || args.Button != MouseButtons.Left)
            {
                return;
            }

            Point origin = Cursor.Position;
            Point windowOrigin = form.Location;
            form.Capture = true;

            MouseEventHandler move = null;
            MouseEventHandler up = null;
            move = delegate
            {
                Point current = Cursor.Position;
                // The window moves by the cursor's travel since the press. For example, a window
                // at 50,50 pressed at 100,100 with the cursor now at 130,90 goes to 80,40.
                form.Location = new Point(windowOrigin.X + current.X - origin.X, windowOrigin.Y + current.Y - origin.Y);
            };
            // Removes both handlers on release, so each drag leaves no handlers behind.
            up = delegate(object sender, MouseEventArgs mouseArgs)
            {
                form.MouseMove -= move;
                form.MouseUp -= up;
                form.Capture = false;
            };
            form.MouseMove += move;
            form.MouseUp += up;
        }

        /// <summary>
        /// Sets the flat look and the idle colours every time, but attaches the resize, hover,
        /// enable, paint and dispose handlers only once. Those handlers capture the primary and
        /// danger choice and the colours computed on that first call, so a later text or theme
        /// change does not update their hover or border colours.
        /// </summary>
        private static void StyleButton(Button button)
        {
            if (button == null)
            {
                return;
            }

            button.Font = CreateButtonFont(ButtonFontSize);
            button.UseCompatibleTextRendering = false;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.ForeColor = TextPrimary;
            button.Cursor = Cursors.Hand;
            // Five pixels of horizontal padding. The text rectangle in DrawButton is inset by its
            // own fixed margins.
            button.Padding = new Padding(5, 0, 5, 0);

            bool primary = IsPrimaryButton(button);
            bool danger = IsDangerButton(button);
            Color idleBack = primary ? Accent : RaisedBackground;
            // Primary buttons get accent fill with palette text; danger buttons keep the raised
            // fill with danger-coloured text and border; others use primary text and the strong
            // border.
            Color idleText = primary ? CurrentPalette.PrimaryButtonText : danger ? Danger : TextPrimary;
            Color idleBorder = primary ? Accent : danger ? Danger : BorderStrong;
            button.BackColor = idleBack;
            button.ForeColor = idleText;
            // Drops any Region set elsewhere so the button keeps its full rectangle; DrawButton
            // relies on that shape.
            ClearButtonRegion(button);

            if (styledButtons.Contains(button))
            {
                return;
            }

            styledButtons.Add(button);
            button.SizeChanged += delegate { ClearButtonRegion(button); };
            button.MouseEnter += delegate
            {
                if (button.Enabled)
                {
                    button.BackColor = primary ? AccentHover : CurrentPalette.SecondaryHover;
                    button.Invalidate();
                }
            };
            // A disabled button rests on the panel colour, matching what DrawButton fills for
            // disabled buttons.
            button.MouseLeave += delegate { button.BackColor = button.Enabled ? idleBack : PanelBackground; button.Invalidate(); };
            button.EnabledChanged += delegate { button.BackColor = button.Enabled ? idleBack : PanelBackground; button.Invalidate(); };
            button.Paint += delegate(object sender, PaintEventArgs args) { DrawButton(button, args.Graphics, idleBorder, idleText); };
            button.Disposed += delegate { styledButtons.Remove(button); };
        }

        /// <summary>
        /// Gives check boxes and radio buttons a flat style. Button-looking choices use the brand
        /// font; others use body text. A paint hook is added once to redraw the label of a disabled
        /// glyph-style choice.
        /// </summary>
        private static void StyleChoice(ButtonBase choice)
        {
            if (choice == null)
            {
                return;
            }

            RadioButton radio = choice as RadioButton;
            CheckBox checkBox = choice as CheckBox;
            bool buttonAppearance = (radio != null && radio.Appearance == Appearance.Button)
                || (checkBox != null && checkBox.Appearance == Appearance.Button);
            choice.Font = buttonAppearance
                ? CreateButtonFont(ButtonFontSize)
                : CreateTextFont(DefaultFontSize);
            choice.ForeColor = TextPrimary;
            choice.FlatStyle = FlatStyle.Flat;
            choice.FlatAppearance.BorderColor = BorderStrong;
            choice.UseCompatibleTextRendering = false;

            if (styledChoices.Contains(choice))
            {
                return;
            }

            styledChoices.Add(choice);
            choice.Paint += delegate(object sender, PaintEventArgs args)
            {
                // Enabled choices and button-looking choices keep their standard painting.
                if (choice.Enabled || buttonAppearance)
                {
                    return;
                }

                // For monochrome choices the text starts 3 pixels past the measured check glyph;
                // otherwise a fixed 20-pixel offset is used.
                int glyphWidth = monochromeTextControls.ContainsKey(choice)
                    ? CheckBoxRenderer.GetGlyphSize(
                        args.Graphics,
                        System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal).Width + 3
                    : 20;
                Rectangle textBounds = new Rectangle(glyphWidth, 0, Math.Max(1, choice.Width - glyphWidth), choice.Height);
                // The text area is filled with the parent's background, or the window colour for
                // an unparented choice, to hide the shaded system text first.
                using (Brush background = new SolidBrush(choice.Parent == null ? WindowBackground : choice.Parent.BackColor))
                {
                    args.Graphics.FillRectangle(background, textBounds);
                }
                TextRenderer.DrawText(
                    args.Graphics,
                    choice.Text,
                    choice.Font,
                    textBounds,
                    monochromeTextControls.ContainsKey(choice) ? choice.ForeColor : TextMuted,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            };
            choice.Disposed += delegate { styledChoices.Remove(choice); };
        }

        /// <summary>
        /// Button content is owner-drawn to enforce the Sansation label,
        /// a rectangular silhouette, and border.
        /// </summary>
        private static void DrawButton(Button button, Graphics graphics, Color idleBorder, Color idleText)
        {
            // Fills and borders the full rectangle itself, then centres the text on one line with
            // an ellipsis. Disabled buttons use the panel fill, the plain border and the palette's
            // disabled text colour.
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            Color back = button.Enabled ? button.BackColor : PanelBackground;
            Color text = button.Enabled ? idleText : CurrentPalette.DisabledText;
            // Monochrome buttons always draw their ForeColor, even when disabled.
            if (monochromeTextControls.ContainsKey(button))
            {
                text = button.ForeColor;
            }
            Color border = button.Enabled ? idleBorder : Border;

            using (SolidBrush backgroundBrush = new SolidBrush(back))
            using (Pen borderPen = new Pen(border))
            {
                Rectangle outer = new Rectangle(0, 0, Math.Max(0, button.Width - 1), Math.Max(0, button.Height - 1));
                graphics.FillRectangle(backgroundBrush, outer);
                graphics.DrawRectangle(borderPen, outer);
            }

            // Text is inset 7 pixels on each side and 2 pixels top and bottom. A 96x30 button gets
            // an 82x26 text area, clamped to at least 1x1.
            Rectangle textBounds = new Rectangle(7, 2, Math.Max(1, button.Width - 14), Math.Max(1, button.Height - 4));
            using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap))
            using (SolidBrush textBrush = new SolidBrush(text))
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                format.Trimming = StringTrimming.EllipsisCharacter;
                // An ampersand in the text is hidden and the next character is underlined as its
                // access key.
                format.HotkeyPrefix = HotkeyPrefix.Show;
                graphics.DrawString(button.Text, button.Font, textBrush, textBounds, format);
            }
        }

        /// <summary>
        /// Clears any region previously assigned to the button. The
        /// existing button controls, click events, and tag values are untouched.
        /// </summary>
        private static void ClearButtonRegion(Button button)
        {
            // The old region is read before the property is cleared so it can be disposed
            // afterwards.
            Region previousRegion = button.Region;
            button.Region = null;
            if (previousRegion != null)
            {
                previousRegion.Dispose();
            }
        }

        private static bool IsPrimaryButton(Button button)
        {
            // Matching is exact after trimming and lowercasing, so "OK" and " Save " match, while
            // "Save As" or "Continue" do not.
            string text = (button.Text ?? string.Empty).Trim().ToLowerInvariant();
            return text == "run" || text == "export" || text == "install / update" || text == "install"
                || text == "update" || text == "download & install" || text == "check now" || text == "ok"
                || text == "apply" || text == "save" || text == "save changes";
        }

        private static bool IsDangerButton(Button button)
        {
            // Delete, uninstall and remove match anywhere in the text. Stop must be the whole text
            // or be followed by a space, so "Stop Sync" matches and "Stopwatch" does not.
            string text = (button.Text ?? string.Empty).Trim().ToLowerInvariant();
            return text.Contains("delete")
                || text.Contains("uninstall")
                || text.Contains("remove")
                || text == "stop"
                || text.StartsWith("stop ", StringComparison.Ordinal);
        }

        /// <summary>
        /// Null controls and controls with no role or a non-Note role get 11 points; only the Note
        /// role gives 10.
        /// </summary>
        private static float GetBodyFontSize(Control control)
        {
            TextRole role;
            return control != null && textRoles.TryGetValue(control, out role) && role == TextRole.Note
                ? NoteFontSize
                : DefaultFontSize;
        }

        /// <summary>
        /// Picks muted text for small labels, the accent color for brand-font labels,
        /// and the primary text color otherwise.
        /// </summary>
        private static Color GetControlTextColor(Control control)
        {
            // Any font up to 10.2 points is muted, whatever its family. For example, 10-point text
            // is muted, and a 12-point title goes on to the checks below.
            if (control != null && control.Font != null && control.Font.Size <= NoteFontSize + 0.2F)
            {
                return TextMuted;
            }

            // Only labels between 10.2 and 11.8 points whose family name equals the loaded brand
            // family get the accent; all other controls fall through to primary text.
            if (control is Label && control.Font != null && control.Font.Size < 11.8F)
            {
                FontFamily accentFamily = GetButtonFontFamily();
                if (accentFamily != null && string.Equals(control.Font.FontFamily.Name, accentFamily.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return Accent;
                }
            }

            return TextPrimary;
        }

        /// <summary>
        /// Loads an .ico from the folder of the deployed assembly.
        /// </summary>
        private static Icon LoadIconFromAssemblyFolder(string fileName)
        {
            // Like the image loader, this returns null on a missing folder or file or on any load
            // error.
            try
            {
                string folder = GetAssemblyFolder();
                if (folder == null)
                {
                    return null;
                }

                string path = Path.Combine(folder, fileName);
                if (!File.Exists(path))
                {
                    return null;
                }

                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return new Icon(stream);
                }
            }
            catch
            {
                return null;
            }
        }

        private static string GetAssemblyFolder()
        {
            // The folder of the assembly that contains this code, where the icon, logo and font
            // files are looked up.
            string location = Assembly.GetExecutingAssembly().Location;
            return Path.GetDirectoryName(location);
        }

        private static bool DetectLightTheme()
        {
            // Set ZENTANOR_UI_THEME=light or ZENTANOR_UI_THEME=dark to force a mode;
            // leaving it unset keeps Revit/OS auto-detection.
            string forced = Environment.GetEnvironmentVariable("ZENTANOR_UI_THEME");
            if (string.Equals(forced, "light", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(forced, "dark", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A definite answer from the loaded RevitAPIUI theme wins over the Windows setting.
            // Null means it could not be determined.
            bool? revitTheme = TryDetectRevitLightTheme();
            if (revitTheme.HasValue)
            {
                return revitTheme.Value;
            }

            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", false))
                {
                    object value = key == null ? null : key.GetValue("AppsUseLightTheme");
                    // A value of 0 means dark. A missing key or value, or a value that is not 0,
                    // means light.
                    return value == null || Convert.ToInt32(value) != 0;
                }
            }
            catch
            {
                // Any error reading the registry falls back to the light palette.
                return true;
            }
        }

        private static bool? TryDetectRevitLightTheme()
        {
            // Revit API versions below 24 use the light theme; newer versions are
            // queried through reflection on the already loaded UI assembly.
            try
            {
                Assembly revitApi = FindLoadedAssembly("RevitAPI");
                Version revitVersion = revitApi == null ? null : revitApi.GetName().Version;
                // A major version of 0 is treated as unknown and goes on to the UI assembly check
                // instead of forcing light.
                if (revitVersion != null && revitVersion.Major > 0 && revitVersion.Major < 24)
                {
                    return true;
                }

                Assembly revitUi = FindLoadedAssembly("RevitAPIUI");
                // Looked up only among assemblies already loaded, by name with throwOnError off,
                // so a missing type gives null instead of an exception.
                Type themeManager = revitUi == null ? null : revitUi.GetType("Autodesk.Revit.UI.UIThemeManager", false);
                PropertyInfo currentTheme = themeManager == null
                    ? null
                    : themeManager.GetProperty("CurrentTheme", BindingFlags.Public | BindingFlags.Static);
                object theme = currentTheme == null ? null : currentTheme.GetValue(null, null);
                // The theme value's text is compared without case, so "Light" and "light" both
                // mean light and any other value means dark.
                return theme == null ? (bool?)null : string.Equals(theme.ToString(), "Light",
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Scans only assemblies already loaded in the current domain and never loads one. The
        /// first simple-name match, ignoring case, is returned.
        /// </summary>
        private static Assembly FindLoadedAssembly(string simpleName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                AssemblyName name = assemblies[i].GetName();
                if (name != null && string.Equals(name.Name, simpleName, StringComparison.OrdinalIgnoreCase))
                {
                    return assemblies[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Caches the family only after a successful load. A missing file is checked again on every
        /// call, and an exception clears the cache.
        /// </summary>
        private static FontFamily GetButtonFontFamily()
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

                string path = Path.Combine(folder, "Sansation_Regular.ttf");
                if (!File.Exists(path))
                {
                    return null;
                }

                // A new collection is created on each attempt that reaches this point; earlier,
                // failed attempts leave their collection unused.
                buttonFonts = new PrivateFontCollection();
                buttonFonts.AddFontFile(path);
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
        /// Provides interactive resize edges for a borderless dialog.
        /// </summary>
        private sealed class BorderlessResizeWindow : NativeWindow
        {
            /// <summary>
            /// Standard Win32 hit-test message and result codes. Client means the default handler
            /// saw an ordinary point inside the window.
            /// </summary>
            private const int WmNcHitTest = 0x0084;
            private const int HtClient = 1;
            private const int HtLeft = 10;
            private const int HtRight = 11;
            private const int HtTop = 12;
            private const int HtTopLeft = 13;
            private const int HtTopRight = 14;
            private const int HtBottom = 15;
            private const int HtBottomLeft = 16;
            private const int HtBottomRight = 17;

            private readonly Form form;

            public BorderlessResizeWindow(Form form)
            {
                this.form = form;
            }

            /// <summary>
            /// Does nothing without a live handle or when that handle is already assigned.
            /// Otherwise it releases any stale handle before subclassing the current one.
            /// </summary>
            public void Attach()
            {
                if (form == null || form.IsDisposed || !form.IsHandleCreated || Handle == form.Handle)
                {
                    return;
                }

                Detach();
                AssignHandle(form.Handle);
            }

            public void Detach()
            {
                if (Handle != IntPtr.Zero)
                {
                    ReleaseHandle();
                }
            }

            /// <summary>
            /// Lets the default hit test run first and changes only client results for a window in
            /// Normal state, so maximized and minimized windows cannot be resized from their edges.
            /// Hit tests over child controls go to those controls' own windows, so only uncovered
            /// strips of the form react.
            /// </summary>
            protected override void WndProc(ref Message message)
            {
                base.WndProc(ref message);
                if (message.Msg != WmNcHitTest || form == null || form.WindowState != FormWindowState.Normal
                    || (int)message.Result != HtClient)
                {
                    return;
                }

                long coordinates = message.LParam.ToInt64();
                // The packed screen coordinates are signed 16-bit values. Casting to short keeps
                // negative positions on monitors left of or above the primary one.
                Point screen = new Point((short)(coordinates & 0xFFFF), (short)((coordinates >> 16) & 0xFFFF));
                Point client = form.PointToClient(screen);
                // The edge band is half the font height, clamped between 8 and 16 pixels. For
                // example, an 18-pixel font gives 9 and a 40-pixel font gives 16.
                int edge = Math.Max(8, Math.Min(16, form.Font.Height / 2));
                bool left = client.X >= 0 && client.X < edge;
                bool right = client.X < form.ClientSize.Width && client.X >= form.ClientSize.Width - edge;
                bool top = client.Y >= 0 && client.Y < edge;
                bool bottom = client.Y < form.ClientSize.Height && client.Y >= form.ClientSize.Height - edge;

                // Corners are tested before single edges so a point in both bands gets a diagonal
                // resize.
                if (left && top) { message.Result = (IntPtr)HtTopLeft; return; }
                if (right && top) { message.Result = (IntPtr)HtTopRight; return; }
                if (left && bottom) { message.Result = (IntPtr)HtBottomLeft; return; }
                if (right && bottom) { message.Result = (IntPtr)HtBottomRight; return; }
                if (left) { message.Result = (IntPtr)HtLeft; return; }
                if (right) { message.Result = (IntPtr)HtRight; return; }
                if (top) { message.Result = (IntPtr)HtTop; return; }
                if (bottom) { message.Result = (IntPtr)HtBottom; }
            }
        }

        /// <summary>
        /// Repaints the text of a disabled text box in its own text color after
        /// WM_PAINT and WM_PRINTCLIENT, which would otherwise draw shaded system text.
        /// </summary>
        private sealed class DisabledTextWindow : NativeWindow
        {
            private readonly TextBox field;

            /// <summary>
            /// Subclasses the text box's handle now if it exists, and again each time it is
            /// created; the handle is released on destroy or dispose.
            /// </summary>
            internal DisabledTextWindow(TextBox field)
            {
                this.field = field;
                field.HandleCreated += delegate { AssignHandle(field.Handle); };
                field.HandleDestroyed += delegate { ReleaseHandle(); };
                field.Disposed += delegate { ReleaseHandle(); };
                if (field.IsHandleCreated)
                {
                    AssignHandle(field.Handle);
                }
            }

            protected override void WndProc(ref Message message)
            {
                base.WndProc(ref message);
                // Only WM_PAINT and WM_PRINTCLIENT lead to a redraw.
                if (message.Msg != 0x000F && message.Msg != 0x0318)
                {
                    return;
                }
                // Print requests without the 0x4 flag bit in LParam are left alone.
                if (message.Msg == 0x0318 && (message.LParam.ToInt64() & 0x00000004L) == 0)
                {
                    return;
                }
                // Enabled fields and password fields are skipped, so masked text is never drawn in
                // clear.
                if (field.Enabled || field.IsDisposed || field.UseSystemPasswordChar || field.PasswordChar != 0)
                {
                    return;
                }

                // WM_PAINT and print requests with no device context draw through a new Graphics
                // for the control; otherwise the supplied device context is used. In both cases
                // the Graphics is disposed below.
                Graphics graphics = message.Msg == 0x000F || message.WParam == IntPtr.Zero
                    ? field.CreateGraphics()
                    : Graphics.FromHdc(message.WParam);
                try
                {
                    Rectangle bounds = field.ClientRectangle;
                    // The inset is 0 for no border, 1 for a single line, and the system 3D border
                    // width otherwise.
                    int border = field.BorderStyle == BorderStyle.None
                        ? 0
                        : field.BorderStyle == BorderStyle.FixedSingle
                            ? 1
                            : SystemInformation.Border3DSize.Width;
                    bounds.Inflate(-border, -border);
                    // Skips fields too small to show text after the border inset.
                    if (bounds.Width <= 2 || bounds.Height <= 0)
                    {
                        return;
                    }

                    graphics.SetClip(bounds, CombineMode.Intersect);
                    using (Brush background = new SolidBrush(field.BackColor))
                    {
                        graphics.FillRectangle(background, bounds);
                    }

                    // One more pixel on the left and right keeps the text off the border.
                    bounds.Inflate(-1, 0);
                    TextFormatFlags flags = TextFormatFlags.NoPrefix
                        | TextFormatFlags.PreserveGraphicsClipping
                        | TextFormatFlags.NoPadding;
                    // Multiline fields wrap; single-line fields are centred vertically on one
                    // line.
                    flags |= field.Multiline ? TextFormatFlags.WordBreak : TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine;
                    if (field.TextAlign == HorizontalAlignment.Right)
                    {
                        flags |= TextFormatFlags.Right;
                    }
                    if (field.TextAlign == HorizontalAlignment.Center)
                    {
                        flags |= TextFormatFlags.HorizontalCenter;
                    }
                    if (field.RightToLeft == RightToLeft.Yes)
                    {
                        flags |= TextFormatFlags.RightToLeft;
                    }
                    TextRenderer.DrawText(graphics, field.Text, field.Font, bounds, field.ForeColor, flags);
                }
                finally
                {
                    graphics.Dispose();
                }
            }
        }

        /// <summary>
        /// Immutable set of 17 colours. Values are assigned only in the constructor, in the same
        /// order as its parameters.
        /// </summary>
        private sealed class ThemePalette
        {
            public ThemePalette(
                Color windowBackground,
                Color panelBackground,
                Color raisedBackground,
                Color inputBackground,
                Color border,
                Color borderStrong,
                Color textPrimary,
                Color textSecondary,
                Color textMuted,
                Color accent,
                Color accentHover,
                Color positive,
                Color danger,
                Color primaryButtonText,
                Color secondaryHover,
                Color disabledText,
                Color closeHover)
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
        /// Picture box that draws its image zoomed with high-quality GDI+ interpolation.
        /// </summary>
        private sealed class HighQualityPictureBox : PictureBox
        {
            /// <summary>
            /// Without an image, the normal PictureBox painting runs. With one, the background is
            /// painted and the image is drawn into the zoomed rectangle with high-quality settings
            /// instead of the base drawing.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                if (Image == null)
                {
                    base.OnPaint(e);
                    return;
                }

                OnPaintBackground(e);
                e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
                Rectangle drawBounds = GetZoomRectangle(Image.Size, this.ClientRectangle);
                e.Graphics.DrawImage(Image, drawBounds);
            }

            /// <summary>
            /// Fits the image inside the bounds, keeping its aspect ratio and centring it. For
            /// example, a 400x100 image in 200x100 bounds has ratio 4 against 2, so it becomes
            /// 200x50 at a top of 25. Empty sizes return the bounds unchanged.
            /// </summary>
            private static Rectangle GetZoomRectangle(Size imageSize, Rectangle bounds)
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

                int left = bounds.Left + (bounds.Width - width) / 2;
                int top = bounds.Top + (bounds.Height - height) / 2;
                return new Rectangle(left, top, width, height);
            }
        }
    }
}
