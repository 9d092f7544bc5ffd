/*
 * Applies a light or dark look to WinForms tool windows and swaps the native frame for a drawn
 * header that can drag the window, plus a hit-test hook that keeps the borderless window
 * resizable. The palette is chosen again on every color read, from an environment variable, then
 * the host application's theme, then the Windows app setting. ConfigureToolForm must run first: it
 * grows the client area by the header height, adds the header and registers the form. ApplyFonts
 * then moves every non-header control down by that height, once per form, and walks the control
 * tree to set fonts, colors and owner-drawn buttons. The message, report, confirm and
 * release-history dialogs all follow this order, and static dictionaries and sets keyed by control
 * or form remember roles, registrations and attached handlers between calls.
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
    internal static partial class ZalnetraUi
    {
        public const int OuterMargin = 28;
        public const float ToolTitleFontSize = 12.0F;
        public const float DefaultFontSize = 11.0F;
        public const float NoteFontSize = 10.0F;
        public const float ButtonFontSize = 10.0F;
        /// <summary>
        /// Height added to each configured form's client area for the header. FinalizeToolForm
        /// moves content down by the same amount, so both change together.
        /// </summary>
        public const int HeaderHeight = 48;
        /// <summary>
        /// Extra client height that AddVersionFooter adds for the footer strip.
        /// </summary>
        private const int VersionFooterHeight = 58;
        private const int ButtonCut = 8;
        /// <summary>
        /// Roles recorded by StyleToolTitle, StyleSectionTitle and StyleNote, or inferred for bold
        /// labels. ApplyThemeRecursive reads them to pick fonts, so a role survives later
        /// re-theming passes. Entries are removed when the control is disposed.
        /// </summary>
        private static readonly Dictionary<Control, TextRole> textRoles = new Dictionary<Control, TextRole>();
        /// <summary>
        /// Forms that already have a header. A second ConfigureToolForm call on the same form then
        /// does not add another header or grow the window again. Entries are cleared on FormClosed.
        /// </summary>
        private static readonly HashSet<Form> configuredForms = new HashSet<Form>();
        /// <summary>
        /// Forms whose content has already been moved below the header. FinalizeToolForm uses this
        /// to move content only once, and AddVersionFooter reads it to choose the footer's top.
        /// </summary>
        private static readonly HashSet<Form> finalizedForms = new HashSet<Form>();
        /// <summary>
        /// Buttons that already carry the hover, enabled and paint handlers. Restyling repeats the
        /// property assignments but does not stack handlers.
        /// </summary>
        private static readonly HashSet<Button> styledButtons = new HashSet<Button>();
        /// <summary>
        /// Check boxes and radio buttons that already carry the disabled-text paint handler.
        /// </summary>
        private static readonly HashSet<ButtonBase> styledChoices = new HashSet<ButtonBase>();
        /// <summary>
        /// Controls that have opted into a fixed text color, with that color. Paint code elsewhere
        /// checks membership here to choose between the stored color and the palette's muted or
        /// disabled color.
        /// </summary>
        private static readonly Dictionary<Control, Color> monochromeTextControls = new Dictionary<Control, Color>();
        /// <summary>
        /// Re-entrancy guard. Setting ForeColor raises ForeColorChanged, which calls
        /// SetMonochromeTextColor again for the same control.
        /// </summary>
        private static readonly HashSet<Control> updatingTextControls = new HashSet<Control>();
        /// <summary>
        /// One native hit-test hook per form, so repeated EnableResponsiveForm calls reuse the
        /// existing hook.
        /// </summary>
        private static readonly Dictionary<Form, BorderlessResizeWindow> resizeWindows = new Dictionary<Form, BorderlessResizeWindow>();
        /// <summary>
        /// Keeps the private font collection referenced for as long as the cached family taken from
        /// it is in use.
        /// </summary>
        private static PrivateFontCollection buttonFonts;
        private static FontFamily buttonFontFamily;
        /// <summary>
        /// Arguments are positional and follow the ThemePalette constructor order: the window,
        /// panel, raised and input backgrounds, the two borders, the three text shades, accent and
        /// its hover, positive, danger, primary button text, secondary hover, disabled text and
        /// close hover.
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
        /// Each of these reads CurrentPalette, which detects the theme again on every get. A theme
        /// change therefore shows up at the next styling call, but colors already assigned to
        /// controls stay as they are.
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
        /// Pure black or white, independent of the palette, used as the default color for
        /// UseMonochromeText.
        /// </summary>
        public static Color ReadableText { get { return IsLightTheme ? Color.Black : Color.White; } }

        /// <summary>
        /// Fixes the text color of a control and all its descendants to black on light theme and
        /// white on dark theme.
        /// </summary>
        public static void UseMonochromeText(Control control)
        {
            UseMonochromeText(control, ReadableText);
        }
        /// <summary>
        /// The first registration attaches handlers that keep the color enforced. Later calls only
        /// replace the stored color and reapply it down the tree, and null or disposed controls are
        /// ignored.
        /// </summary>
        private static void UseMonochromeText(Control control, Color text)
        {
            if (control == null || control.IsDisposed) return;
            bool isNew = !monochromeTextControls.ContainsKey(control);
            monochromeTextControls[control] = text;
            if (isNew)
            {
                // Forces the stored color back whenever anything else changes ForeColor, for
                // example ApplyThemeRecursive assigning TextPrimary.
                control.ForeColorChanged += delegate { SetMonochromeTextColor(control); };
                control.ControlAdded += delegate(object sender, ControlEventArgs args)
                {
                    // Controls added later inherit the parent's ForeColor at that moment, not the
                    // text argument captured here, which keeps new children in step with a color
                    // changed after registration.
                    UseMonochromeText(args.Control, control.ForeColor);
                };
                // A repaint on enable changes lets PaintMonochromeText or the disabled-text window
                // redraw with the fixed color.
                control.EnabledChanged += delegate { control.Invalidate(); };
                control.Paint += PaintMonochromeText;
                control.Disposed += delegate { monochromeTextControls.Remove(control); };
                // Hooks the text box's native window so disabled text is redrawn in the field's
                // ForeColor. The instance stays reachable through the handlers it attaches to the
                // field.
                if (control is TextBox) new DisabledTextWindow((TextBox)control);
                DataGridView grid = control as DataGridView;
                if (grid != null)
                {
                    // Per-cell formatting would otherwise allow styles with other colors. Forcing
                    // both the normal and selection colors to the grid's ForeColor keeps every
                    // cell monochrome, including selected ones.
                    grid.CellFormatting += delegate(object sender, DataGridViewCellFormattingEventArgs args)
                    {
                        args.CellStyle.ForeColor = grid.ForeColor;
                        args.CellStyle.SelectionForeColor = grid.ForeColor;
                    };
                }
            }
            // Runs on every call, not only the first, so a new color passed for an already
            // registered control takes effect.
            SetMonochromeTextColor(control);
            // Recursion passes the explicit color, while controls added later follow the
            // ControlAdded rule above.
            foreach (Control child in control.Controls) UseMonochromeText(child, text);
        }
        /// <summary>
        /// Writes the registered color into ForeColor and into the link and grid color properties.
        /// Those properties are separate from ForeColor, so setting ForeColor alone would not
        /// change them.
        /// </summary>
        private static void SetMonochromeTextColor(Control control)
        {
            // HashSet.Add returns false when the control is already being updated, which ends the
            // recursive call raised by ForeColorChanged.
            if (!updatingTextControls.Add(control)) return;
            try
            {
                Color textColor;
                // Unregistered controls are left alone. The return still runs the finally block,
                // so the guard entry is always removed.
                if (!monochromeTextControls.TryGetValue(control, out textColor)) return;
                Color existing = control.ForeColor;
                // Comparing ARGB values avoids a redundant set, and with it another
                // ForeColorChanged event, when the color is equal but held as a differently named
                // Color.
                if (existing.ToArgb() != textColor.ToArgb()) control.ForeColor = textColor;
                LinkLabel link = control as LinkLabel;
                if (link != null)
                {
                    link.LinkColor = link.ActiveLinkColor = link.VisitedLinkColor = link.DisabledLinkColor = textColor;
                }
                DataGridView grid = control as DataGridView;
                if (grid != null)
                {
                    grid.ColumnHeadersDefaultCellStyle.ForeColor = textColor;
                    grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = textColor;
                    grid.DefaultCellStyle.ForeColor = grid.DefaultCellStyle.SelectionForeColor = textColor;
                    grid.RowHeadersDefaultCellStyle.ForeColor = textColor;
                }
            }
            finally
            {
                updatingTextControls.Remove(control);
            }
        }

        /// <summary>
        /// Paint handler for registered controls. It draws a group box caption or a disabled
        /// label's text in the control's ForeColor instead of the framework's disabled look. It
        /// fills the area first so the text painted earlier is covered.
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
                    // Clips to a strip one font height plus 2 pixels tall, so only the caption row
                    // is cleared and redrawn and the frame below keeps its system drawing.
                    args.Graphics.SetClip(new Rectangle(0, 0, group.Width, group.Font.Height + 2), CombineMode.Intersect);
                    using (SolidBrush background = new SolidBrush(group.BackColor))
                        args.Graphics.FillRectangle(background, group.ClientRectangle);
                    // The renderer draws the caption in group.ForeColor, with the right-to-left
                    // flags when the group uses that layout and the disabled state when the group
                    // is disabled.
                    GroupBoxRenderer.DrawGroupBox(args.Graphics, group.ClientRectangle, group.Text, group.Font, group.ForeColor,
                        group.RightToLeft == RightToLeft.Yes ? TextFormatFlags.RightToLeft | TextFormatFlags.Right : TextFormatFlags.Default,
                        group.Enabled ? System.Windows.Forms.VisualStyles.GroupBoxState.Normal : System.Windows.Forms.VisualStyles.GroupBoxState.Disabled);
                }
                finally
                {
                    args.Graphics.Restore(state);
                }
                return;
            }

            Label label = control as Label;
            // Enabled labels and link labels already draw in their own colors, so only disabled
            // plain labels are repainted here.
            if (label == null || label.Enabled || label is LinkLabel) return;
            Rectangle bounds = label.ClientRectangle;
            using (SolidBrush background = new SolidBrush(label.BackColor))
                args.Graphics.FillRectangle(background, bounds);
            // Padding is removed from the client area, and width and height are clamped at zero so
            // a label smaller than its padding gives an empty rectangle instead of a negative one.
            bounds = new Rectangle(bounds.Left + label.Padding.Left, bounds.Top + label.Padding.Top,
                Math.Max(0, bounds.Width - label.Padding.Horizontal), Math.Max(0, bounds.Height - label.Padding.Vertical));
            TextFormatFlags flags = TextFormatFlags.WordBreak;
            if (label.AutoEllipsis) flags |= TextFormatFlags.EndEllipsis;
            if (!label.UseMnemonic) flags |= TextFormatFlags.NoPrefix;
            // Maps the nine content alignments to text flags. Top and Left need no flag because
            // they are the defaults. For example, BottomRight adds Bottom and Right, and
            // MiddleCenter adds VerticalCenter and HorizontalCenter.
            ContentAlignment align = label.TextAlign;
            if (align == ContentAlignment.MiddleLeft || align == ContentAlignment.MiddleCenter || align == ContentAlignment.MiddleRight)
                flags |= TextFormatFlags.VerticalCenter;
            if (align == ContentAlignment.BottomLeft || align == ContentAlignment.BottomCenter || align == ContentAlignment.BottomRight)
                flags |= TextFormatFlags.Bottom;
            if (align == ContentAlignment.TopCenter || align == ContentAlignment.MiddleCenter || align == ContentAlignment.BottomCenter)
                flags |= TextFormatFlags.HorizontalCenter;
            if (align == ContentAlignment.TopRight || align == ContentAlignment.MiddleRight || align == ContentAlignment.BottomRight)
                flags |= TextFormatFlags.Right;
            if (label.RightToLeft == RightToLeft.Yes) flags |= TextFormatFlags.RightToLeft;
            TextRenderer.DrawText(args.Graphics, label.Text, label.Font, bounds, label.ForeColor, flags);
        }

        /// <summary>
        /// Subclasses a TextBox's native window to redraw its text in ForeColor while the box is
        /// disabled. It follows the field's handle as the handle is created and destroyed.
        /// </summary>
        private sealed class DisabledTextWindow : NativeWindow
        {
            private readonly TextBox field;

            internal DisabledTextWindow(TextBox field)
            {
                this.field = field;
                // Handles can be recreated when some properties change, so each new handle is
                // reassigned and each destroyed one released.
                field.HandleCreated += delegate { AssignHandle(field.Handle); };
                field.HandleDestroyed += delegate { ReleaseHandle(); };
                field.Disposed += delegate { ReleaseHandle(); };
                // The field may already have a handle when it is registered. Without this call it
                // would only be hooked after a later recreation.
                if (field.IsHandleCreated) AssignHandle(field.Handle);
            }

            /// <summary>
            /// Default processing runs first, and this method then paints over its result for the
            /// two message codes tested below.
            /// </summary>
            protected override void WndProc(ref Message message)
            {
                base.WndProc(ref message);
                // Every other message keeps only the default handling.
                if (message.Msg != 0x000F && message.Msg != 0x0317) return;
                // For the second message code, bit 4 of LParam must be set, otherwise nothing is
                // redrawn.
                if (message.Msg == 0x0317 && (message.LParam.ToInt64() & 4) == 0) return;
                // Enabled boxes already draw correctly. Password fields are skipped because
                // drawing field.Text directly would show the unmasked characters.
                if (field.Enabled || field.IsDisposed || field.UseSystemPasswordChar ||
                    field.PasswordChar != 0) return;

                // Draws on the window itself for the first message code, or when no device context
                // arrives in WParam. Otherwise it draws on the device context passed in WParam.
                using (Graphics graphics = message.Msg == 0x000F || message.WParam == IntPtr.Zero
                    ? field.CreateGraphics()
                    : Graphics.FromHdc(message.WParam))
                {
                    Rectangle bounds = field.ClientRectangle;
                    // The inset matches the border style: none gives 0 pixels, FixedSingle gives
                    // 1, and Fixed3D uses the system 3D border width.
                    int border = field.BorderStyle == BorderStyle.None ? 0 :
                        field.BorderStyle == BorderStyle.FixedSingle ? 1 :
                        SystemInformation.Border3DSize.Width;
                    bounds.Inflate(-border, -border);
                    // Returning inside the using block still disposes the Graphics.
                    if (bounds.Width <= 2 || bounds.Height <= 0) return;
                    graphics.SetClip(bounds, CombineMode.Intersect);
                    using (SolidBrush background = new SolidBrush(field.BackColor))
                        graphics.FillRectangle(background, bounds);
                    // A 1-pixel horizontal inset keeps the text off the edge. The fill above still
                    // covers the full inner area.
                    bounds.Inflate(-1, 0);
                    // PreserveGraphicsClipping keeps the clip set above so text stays inside the
                    // border. Multiline boxes wrap their text, and single-line boxes are centered
                    // vertically.
                    TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping |
                        (field.Multiline ? TextFormatFlags.WordBreak : TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                    if (field.TextAlign == HorizontalAlignment.Center) flags |= TextFormatFlags.HorizontalCenter;
                    if (field.TextAlign == HorizontalAlignment.Right) flags |= TextFormatFlags.Right;
                    if (field.RightToLeft == RightToLeft.Yes) flags |= TextFormatFlags.RightToLeft;
                    TextRenderer.DrawText(graphics, field.Text, field.Font, bounds,
                        field.ForeColor, flags);
                }
            }
        }

        /// <summary>
        /// Immutable color set. Every property is assigned once in the constructor, and the two
        /// static instances are the only palettes.
        /// </summary>
        private sealed class ThemePalette
        {
            public ThemePalette(Color windowBackground, Color panelBackground, Color raisedBackground,
                Color inputBackground, Color border, Color borderStrong, Color textPrimary,
                Color textSecondary, Color textMuted, Color accent, Color accentHover, Color positive,
                Color danger, Color primaryButtonText, Color secondaryHover, Color disabledText,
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
        /// Evaluated on every read, which means checking the environment, the loaded assemblies and
        /// the registry each time.
        /// </summary>
        public static bool IsLightTheme
        {
            get { return DetectLightTheme(); }
        }

        /// <summary>
        /// Light or dark palette chosen again on each access through DetectLightTheme.
        /// </summary>
        private static ThemePalette CurrentPalette
        {
            get { return DetectLightTheme() ? LightPalette : DarkPalette; }
        }

        /// <summary>
        /// Styling role stored in textRoles. It decides which font ApplyThemeRecursive gives a
        /// control.
        /// </summary>
        private enum TextRole
        {
            Title,
            Section,
            Note
        }

        /// <summary>
        /// Passing no tool name gives the default window title and header text.
        /// </summary>
        public static void ConfigureToolForm(Form form)
        {
            ConfigureToolForm(form, null);
        }

        /// <summary>
        /// Property assignments in the first part repeat on every call, while the header, resize
        /// hook, border painting and cleanup are added only on the first call for a form. Callers
        /// set ClientSize to the content size before calling, because the header height is added to
        /// whatever size is current then.
        /// </summary>
        public static void ConfigureToolForm(Form form, string toolName)
        {
            if (form == null) return;

            form.Text = GetToolWindowTitle(toolName);
            form.Font = CreateTextFont(DefaultFontSize);
            form.ShowIcon = false;
            form.BackColor = WindowBackground;
            form.ForeColor = TextPrimary;
            // With no native frame, the added header, BeginWindowDrag and BorderlessResizeWindow
            // provide the title bar, moving and resizing.
            form.FormBorderStyle = FormBorderStyle.None;
            form.AutoScaleMode = AutoScaleMode.Dpi;
            // Keeps docked content 1 pixel in from the edge, so the border rectangle drawn in
            // Paint stays visible.
            form.Padding = new Padding(1);
            Icon formIcon = LoadIconFromAssemblyFolder("ZalnetraInstaller.ico");
            if (formIcon != null)
            {
                form.Icon = formIcon;
            }
            if (!configuredForms.Contains(form))
            {
                configuredForms.Add(form);
                // Example: a dialog set to 520 by 220 becomes 520 by 268. Its controls keep their
                // content coordinates until FinalizeToolForm moves them down by the same 48
                // pixels.
                form.ClientSize = new Size(form.ClientSize.Width, form.ClientSize.Height + HeaderHeight);
                AddWindowChrome(form, toolName);
                // Passes the form's existing MinimumSize, which EnableResponsiveForm applies only
                // when both dimensions are positive.
                EnableResponsiveForm(form, form.MinimumSize);
                form.Paint += delegate(object sender, PaintEventArgs args)
                {
                    using (Pen pen = new Pen(BorderStrong))
                    {
                        // Width and height minus 1 keep the right and bottom edges of the
                        // rectangle inside the client area.
                        args.Graphics.DrawRectangle(pen, 0, 0, form.ClientSize.Width - 1, form.ClientSize.Height - 1);
                    }
                };
                // Releases the native hook and forgets the form in all three registries, so the
                // static collections do not keep closed forms referenced.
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
        /// Makes a form resizable and maximizable. A minimum size is applied only when both
        /// dimensions are positive, and any maximum is removed.
        /// </summary>
        public static void EnableResponsiveForm(Form form, Size minimumSize)
        {
            if (form == null) return;

            if (minimumSize.Width > 0 && minimumSize.Height > 0)
            {
                form.MinimumSize = minimumSize;
            }
            form.MaximumSize = Size.Empty;
            form.MaximizeBox = true;

            BorderlessResizeWindow resizeWindow;
            // The hook is created once per form. The handle handlers keep it attached across
            // handle recreation.
            if (!resizeWindows.TryGetValue(form, out resizeWindow))
            {
                resizeWindow = new BorderlessResizeWindow(form);
                resizeWindows.Add(form, resizeWindow);
                form.HandleCreated += delegate { resizeWindow.Attach(); };
                form.HandleDestroyed += delegate { resizeWindow.Detach(); };
            }
            // Attach does nothing when the handle does not exist yet. In that case HandleCreated
            // attaches the hook later.
            resizeWindow.Attach();
        }

        private sealed partial class BorderlessResizeWindow : NativeWindow
        {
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
            /// Does nothing when the form is gone, has no handle, or is already hooked to its
            /// current handle. Otherwise it releases any earlier handle before assigning the new
            /// one.
            /// </summary>
            public void Attach()
            {
                if (form == null || form.IsDisposed || !form.IsHandleCreated || Handle == form.Handle) return;
                Detach();
                AssignHandle(form.Handle);
            }

            /// <summary>
            /// Turns client-area hit-test results near the edges into resize results, so the
            /// borderless window can be resized by dragging its edges.
            /// </summary>
            protected override void WndProc(ref Message message)
            {
                base.WndProc(ref message);
                // Base processing runs first so Result holds the default answer. Only plain client
                // hits in the Normal window state are changed, so a maximized or minimized window
                // keeps the default behavior.
                if (message.Msg != WmNcHitTest || form == null ||
                    form.WindowState != FormWindowState.Normal || message.Result != new IntPtr(HtClient)) return;

                // LParam packs the screen x in its low 16 bits and y in the next 16. Casting to
                // short keeps negative coordinates on monitors left of or above the primary one.
                long packedPoint = message.LParam.ToInt64();
                Point screenPoint = new Point(unchecked((short)(packedPoint & LongOne16)),
                    unchecked((short)((packedPoint >> 16) & LongOne16)));
                Point point = form.PointToClient(screenPoint);
                // Grip width is half the font height, clamped to 8 through 16 pixels. For example,
                // a height of 18 gives 9, 12 gives 8 and 40 gives 16.
                int border = Math.Max(8, Math.Min(16, form.Font.Height / 2));
                bool left = point.X >= 0 && point.X < border;
                bool right = point.X < form.ClientSize.Width && point.X >= form.ClientSize.Width - border;
                bool top = point.Y >= 0 && point.Y < border;
                bool bottom = point.Y < form.ClientSize.Height && point.Y >= form.ClientSize.Height - border;
                // Corners are tested before edges. For example, with a grip of 9 a point at (3, 3)
                // gives the top-left result rather than only left.
                if (left && top) message.Result = new IntPtr(HtTopLeft);
                else if (right && top) message.Result = new IntPtr(HtTopRight);
                else if (left && bottom) message.Result = new IntPtr(HtBottomLeft);
                else if (right && bottom) message.Result = new IntPtr(HtBottomRight);
                else if (left) message.Result = new IntPtr(HtLeft);
                else if (right) message.Result = new IntPtr(HtRight);
                else if (top) message.Result = new IntPtr(HtTop);
                else if (bottom) message.Result = new IntPtr(HtBottom);
            }

            /// <summary>
            /// Mask for the low 16 bits of the packed point.
            /// </summary>
            private const long LongOne16 = 65535L;
        }

        /// <summary>
        /// Shows a modal message dialog. Layout uses content coordinates, and ApplyFonts later
        /// moves everything below the header. For example, the title at top 24 ends up at 72, and
        /// its width of 464 is the 520-pixel width minus two outer margins.
        /// </summary>
        public static void ShowMessage(IWin32Window owner, string toolName, string titleText, string messageText, MessageBoxIcon icon)
        {
            using (Form form = new Form())
            {
                form.ClientSize = new Size(520, 220);
                // Without an owner the dialog centers on the screen, otherwise on its parent.
                form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                form.MinimizeBox = false;
                // ClientSize is set before this call because ConfigureToolForm adds the header
                // height to the current size.
                ConfigureToolForm(form, toolName);

                Label title = new Label();
                title.Left = OuterMargin;
                title.Top = 24;
                title.Width = 464;
                title.Height = 28;
                title.Name = "messageTitle";
                title.Text = titleText;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                Panel line = new Panel();
                line.Left = OuterMargin;
                line.Top = 61;
                line.Width = 464;
                line.Height = 2;
                line.Name = "messageStatusLine";
                line.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                // The status line's color follows the icon: Warning uses Accent, Information uses
                // Positive, Error uses Danger, and any other icon uses Accent.
                line.BackColor = icon == MessageBoxIcon.Warning ? Accent :
                    icon == MessageBoxIcon.Information ? Positive :
                    icon == MessageBoxIcon.Error ? Danger : Accent;
                form.Controls.Add(line);

                Label message = new Label();
                message.Left = OuterMargin;
                message.Top = 76;
                message.Width = 464;
                message.Height = 72;
                message.Name = "messageText";
                // A null or blank message is replaced with a fixed placeholder so the dialog never
                // shows an empty body.
                message.Text = string.IsNullOrWhiteSpace(messageText) ? "No additional details are available." : messageText;
                message.AutoEllipsis = true;
                message.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(message);

                Button close = new Button();
                close.Name = "closeButton";
                close.Left = 396;
                close.Top = 162;
                close.Width = 96;
                close.Height = 30;
                close.Text = "OK";
                close.DialogResult = DialogResult.OK;
                close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                form.Controls.Add(close);
                // Enter activates OK, and its DialogResult closes the dialog.
                form.AcceptButton = close;

                // Runs after every control has been added, because the move below the header
                // happens only once and affects only controls present at that time.
                ApplyFonts(form);
                // The minimum of 500 by 268 includes the 48 pixels added for the header.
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
        /// Shows read-only report text with up to two optional action buttons and a Close button.
        /// The dialog stays open while actions run.
        /// </summary>
        public static void ShowReport(IWin32Window owner, string toolName, string titleText, string reportText, string firstActionText, Action firstAction, string secondActionText, Action secondAction)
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
                title.Width = 524;
                title.Height = 28;
                title.Name = "reportTitle";
                title.Text = titleText;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                RichTextBox box = new RichTextBox();
                box.Left = OuterMargin;
                box.Top = 64;
                box.Width = 524;
                box.Height = 340;
                box.Name = "reportText";
                box.ReadOnly = true;
                box.DetectUrls = false;
                box.ScrollBars = RichTextBoxScrollBars.Vertical;
                // A null report shows as an empty box.
                box.Text = reportText ?? string.Empty;
                box.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(box);

                // The action button is created only when the action is non-null and its text is
                // not blank.
                if (firstAction != null && !string.IsNullOrWhiteSpace(firstActionText))
                {
                    Button firstButton = new Button();
                    firstButton.Name = "firstActionButton";
                    firstButton.Left = 152;
                    firstButton.Top = 420;
                    firstButton.Width = 144;
                    firstButton.Height = 30;
                    firstButton.Text = firstActionText;
                    firstButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                    firstButton.Click += delegate(object sender, EventArgs args)
                    {
                        // Action buttons have no DialogResult, so the report stays open. An
                        // exception from the action is reported in a nested warning message owned
                        // by this dialog.
                        try { firstAction(); }
                        catch (Exception exception)
                        {
                            ShowMessage(form, toolName, "Action Failed", exception.Message, MessageBoxIcon.Warning);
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
                    secondButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                    secondButton.Click += delegate(object sender, EventArgs args)
                    {
                        try { secondAction(); }
                        catch (Exception exception)
                        {
                            ShowMessage(form, toolName, "Action Failed", exception.Message, MessageBoxIcon.Warning);
                        }
                    };
                    form.Controls.Add(secondButton);
                }

                Button close = new Button();
                close.Name = "closeButton";
                close.Left = 456;
                close.Top = 420;
                close.Width = 96;
                close.Height = 30;
                close.Text = "Close";
                close.DialogResult = DialogResult.OK;
                close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                form.Controls.Add(close);
                // Only Close carries a DialogResult, so only Close or the header's close button
                // end the dialog.
                form.AcceptButton = close;

                ApplyFonts(form);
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
        /// Shows a modal Cancel and confirm choice and returns true only when the result is OK.
        /// Cancel, Esc and the header's close button all return false.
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
                title.Width = 484;
                title.Height = 28;
                title.Name = "confirmTitle";
                title.Text = titleText;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                Label message = new Label();
                message.Left = OuterMargin;
                message.Top = 67;
                message.Width = 484;
                message.Height = 118;
                message.Name = "confirmMessage";
                // A null message shows as an empty label.
                message.Text = messageText ?? string.Empty;
                message.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(message);

                Button cancel = new Button();
                cancel.Name = "cancelButton";
                cancel.Left = 308;
                cancel.Top = 212;
                cancel.Width = 96;
                cancel.Height = 30;
                cancel.Text = "Cancel";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                form.Controls.Add(cancel);

                Button ok = new Button();
                ok.Name = "runButton";
                ok.Left = 416;
                ok.Top = 212;
                ok.Width = 96;
                ok.Height = 30;
                // Blank confirm text becomes "Continue". StyleButton colors buttons by their text,
                // so "Continue" is drawn as a secondary button, while texts such as "OK" or
                // "Apply" are drawn as primary and texts containing "delete" are drawn as danger.
                ok.Text = string.IsNullOrWhiteSpace(confirmText) ? "Continue" : confirmText;
                ok.DialogResult = DialogResult.OK;
                ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                form.Controls.Add(ok);

                form.AcceptButton = ok;
                // Esc maps to Cancel.
                form.CancelButton = cancel;

                ApplyFonts(form);
                EnableResponsiveForm(form, new Size(520, 328));
                DialogResult result = owner == null ? form.ShowDialog() : form.ShowDialog(owner);
                return result == DialogResult.OK;
            }
        }

        /// <summary>
        /// Returns a zooming picture box with the header logo. Its Image is null when none of the
        /// logo files can be loaded, and the box then falls back to default painting.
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
        /// Returns a new Font on every call. The font is owned by the control it is assigned to.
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
        /// Uses the bundled font family when it can be loaded, with Regular style if the family
        /// supports it and Bold otherwise. Without the family it requests the font by name, which
        /// leaves the choice of font to the system.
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
        /// Like CreateButtonFont, but it keeps the requested style when the family supports it and
        /// falls back to Regular otherwise.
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
        /// For a form, this first moves its content below the header once and then themes the whole
        /// tree. It can be called again to re-theme, and the move will not repeat.
        /// </summary>
        public static void ApplyFonts(Control parent)
        {
            if (parent == null) return;
            Form form = parent as Form;
            if (form != null)
            {
                FinalizeToolForm(form);
            }
            ApplyThemeRecursive(parent);
        }

        /// <summary>
        /// Recursive theming. Controls whose names start with "__zentanor" are skipped together with
        /// their subtrees, so the header keeps its own look.
        /// </summary>
        private static void ApplyThemeRecursive(Control parent)
        {
            // Buttons keep the text color StyleButton chose. Every other control starts from
            // TextPrimary, and later steps may override it.
            if (!(parent is Button))
            {
                parent.ForeColor = TextPrimary;
            }
            foreach (Control child in parent.Controls)
            {
                // Header controls and everything inside them keep the colors AddWindowChrome gave
                // them.
                if (IsChromeControl(child))
                {
                    continue;
                }
                Button button = child as Button;
                if (button != null)
                {
                    StyleButton(button);
                    // Children of a button are not visited.
                    continue;
                }
                if (child is CheckBox || child is RadioButton)
                {
                    StyleChoice((ButtonBase)child);
                    continue;
                }
                if (child is NumericUpDown)
                {
                    // After this branch, and the other branches without a continue, control falls
                    // through to the recursive call at the end, which also sets the child's
                    // ForeColor to TextPrimary.
                    NumericUpDown numeric = (NumericUpDown)child;
                    numeric.Font = CreateTextFont(DefaultFontSize);
                    numeric.BackColor = InputBackground;
                    numeric.ForeColor = TextPrimary;
                    numeric.BorderStyle = BorderStyle.FixedSingle;
                }
                else if (child is TextBoxBase)
                {
                    // Text fields that have the Note role get the smaller note size, and all other
                    // text fields get the default size.
                    child.Font = CreateTextFont(GetBodyFontSize(child));
                    child.BackColor = InputBackground;
                    child.ForeColor = TextPrimary;
                    TextBoxBase field = (TextBoxBase)child;
                    field.BorderStyle = BorderStyle.FixedSingle;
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
                    child.Font = CreateTextFont(DefaultFontSize);
                }
                else if (child is DataGridView)
                {
                    DataGridView grid = (DataGridView)child;
                    grid.Font = CreateTextFont(DefaultFontSize);
                    grid.DefaultCellStyle.Font = grid.Font;
                    grid.RowsDefaultCellStyle.Font = grid.Font;
                    grid.AlternatingRowsDefaultCellStyle.Font = grid.Font;
                    grid.RowTemplate.DefaultCellStyle.Font = grid.Font;
                    // Column headers use the button font at 10 points, while body cells use the
                    // text font.
                    grid.ColumnHeadersDefaultCellStyle.Font = CreateButtonFont(10);
                    grid.RowHeadersDefaultCellStyle.Font = grid.Font;
                    foreach (DataGridViewColumn column in grid.Columns)
                    {
                        column.DefaultCellStyle.Font = grid.Font;
                    }
                    // The row height is only ever raised, to the font height plus 6 pixels. For
                    // example, a 17-pixel font gives a minimum of 23.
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
                    // Group box captions use the button font at 10 points, and plain panels use
                    // the default text font.
                    child.Font = group == null ? CreateTextFont(DefaultFontSize) : CreateButtonFont(10);
                    if (group != null) group.UseCompatibleTextRendering = false;
                    child.BackColor = PanelBackground;
                    child.ForeColor = TextPrimary;
                }
                else if (!(child is PictureBox))
                {
                    // Labels and any other control types not matched above are handled here.
                    // Picture boxes are excluded.
                    bool hasRole = textRoles.TryGetValue(child, out TextRole role);
                    bool boldLabel = child is Label && child.Font != null && child.Font.Bold;
                    // A bold label with no role becomes a Section permanently. The font it is
                    // given next is not bold, so without the stored role a later pass would treat
                    // it as body text.
                    if (!hasRole && boldLabel) { SetTextRole(child, TextRole.Section); role = TextRole.Section; hasRole = true; }
                    // Title gives the brand font at 12 points. Section, or a bold label, gives the
                    // brand font at 10 points. Anything else gets the text font at 11 points, or
                    // 10 for notes.
                    child.Font = hasRole && role == TextRole.Title ? CreateBrandFont(ToolTitleFontSize, FontStyle.Regular) :
                        hasRole && role == TextRole.Section || boldLabel ? CreateBrandFont(10, FontStyle.Regular) :
                        CreateTextFont(GetBodyFontSize(child));
                    Label label = child as Label;
                    if (label != null) label.UseCompatibleTextRendering = false;
                    // The recursion sets this child's ForeColor to TextPrimary on entry, so the
                    // role-based color must be assigned after it returns.
                    ApplyThemeRecursive(child);
                    // GetControlTextColor decides the color from the font just set. For example, a
                    // section at 10 points becomes TextMuted, and a title at 12 points becomes
                    // TextPrimary.
                    child.ForeColor = GetControlTextColor(child);
                    continue;
                }
                ApplyThemeRecursive(child);
            }
        }

        /// <summary>
        /// Records the Title role so later ApplyThemeRecursive passes keep the 12-point brand font.
        /// Those passes also recolor the label to TextPrimary.
        /// </summary>
        public static void StyleToolTitle(Label label)
        {
            if (label == null) return;
            SetTextRole(label, TextRole.Title);
            label.Font = CreateBrandFont(ToolTitleFontSize, FontStyle.Regular);
            label.ForeColor = TextPrimary;
        }

        /// <summary>
        /// Records the Section role and sets Accent. A later ApplyThemeRecursive pass keeps the
        /// 10-point brand font, but recolors it through GetControlTextColor, which gives TextMuted
        /// for that size.
        /// </summary>
        public static void StyleSectionTitle(Label label)
        {
            if (label == null) return;
            SetTextRole(label, TextRole.Section);
            label.Font = CreateBrandFont(10, FontStyle.Regular);
            label.ForeColor = Accent;
        }

        /// <summary>
        /// Records the Note role, so themed passes keep the 10-point size and GetControlTextColor
        /// keeps the muted color.
        /// </summary>
        public static void StyleNote(Control control)
        {
            if (control == null) return;
            SetTextRole(control, TextRole.Note);
            control.Font = CreateTextFont(NoteFontSize);
            control.ForeColor = TextMuted;
        }

        /// <summary>
        /// The Disposed handler is attached only when the control gets its first role. Later role
        /// changes just overwrite the entry.
        /// </summary>
        private static void SetTextRole(Control control, TextRole role)
        {
            if (!textRoles.ContainsKey(control)) control.Disposed += delegate { textRoles.Remove(control); };
            textRoles[control] = role;
        }

        /// <summary>
        /// Adds a strip at the old bottom of the client area with the version label and a What's
        /// New button, and grows the form by the strip's height. A null form or null release info
        /// does nothing.
        /// </summary>
        public static void AddVersionFooter(Form form, ToolReleaseInfo releaseInfo)
        {
            if (form == null || releaseInfo == null) return;

            int originalHeight = form.ClientSize.Height;
            form.ClientSize = new Size(form.ClientSize.Width, originalHeight + VersionFooterHeight);

            Panel footer = new Panel();
            footer.Left = 0;
            // Before ApplyFonts, FinalizeToolForm still moves the footer down by HeaderHeight.
            footer.Top = finalizedForms.Contains(form) ? originalHeight : originalHeight - HeaderHeight;
            footer.Width = form.ClientSize.Width;
            footer.Height = VersionFooterHeight;
            footer.Name = "versionFooter";
            footer.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
            footer.BackColor = PanelBackground;
            footer.Paint += delegate(object sender, PaintEventArgs args)
            {
                using (Pen pen = new Pen(Border))
                {
                    args.Graphics.DrawLine(pen, OuterMargin, 0, footer.Width - OuterMargin, 0);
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
            // Right-aligned inside the outer margin and anchored right, so it follows the footer's
            // width when the form resizes.
            whatsNew.Left = form.ClientSize.Width - OuterMargin - 112;
            whatsNew.Top = 0;
            whatsNew.Width = 112;
            whatsNew.Height = 30;
            whatsNew.Name = "whatsNewButton";
            whatsNew.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            whatsNew.Font = CreateButtonFont(10);
            whatsNew.UseCompatibleTextRendering = false;
            whatsNew.Text = "What's New";
            whatsNew.Click += delegate
            {
                ShowWhatsNew(form, releaseInfo);
            };
            footer.Controls.Add(whatsNew);
            // Styled at once so it looks right even if ApplyFonts never runs for this form. A
            // later themed pass restyles it without adding more handlers.
            StyleButton(whatsNew);

            form.Controls.Add(footer);
            // A minimum size is set only when none exists: 480 by 320, or the current size if that
            // is smaller. For example, a 400 by 300 form gets a minimum of 400 by 300.
            if (form.MinimumSize.IsEmpty)
            {
                form.MinimumSize = new Size(
                    Math.Min(form.Width, 480),
                    Math.Min(form.Height, 320));
            }
        }

        /// <summary>
        /// Shows a modal dialog centered on its owner, with the tool name, the current version and
        /// the formatted release history.
        /// </summary>
        private static void ShowWhatsNew(IWin32Window owner, ToolReleaseInfo releaseInfo)
        {
            using (Form form = new Form())
            {
                form.ClientSize = new Size(560, 420);
                form.MinimizeBox = false;
                form.StartPosition = FormStartPosition.CenterParent;
                ConfigureToolForm(form, releaseInfo.ToolName + " - What's New");

                Label title = new Label();
                title.Left = OuterMargin;
                title.Top = OuterMargin;
                // The width is the client width minus the two 28-pixel outer margins, so 560 gives
                // 504.
                title.Width = form.ClientSize.Width - 56;
                title.Height = 30;
                title.Name = "releaseTitle";
                title.Text = releaseInfo.ToolName;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                Label version = new Label();
                version.Left = OuterMargin;
                version.Top = 62;
                version.Width = 300;
                version.Height = 22;
                version.Name = "releaseVersion";
                version.Text = "Current version v" + releaseInfo.Version;
                version.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleSectionTitle(version);
                form.Controls.Add(version);

                RichTextBox history = new RichTextBox();
                history.Left = OuterMargin;
                history.Top = 96;
                history.Width = form.ClientSize.Width - 56;
                history.Height = 258;
                history.Name = "releaseHistory";
                history.ReadOnly = true;
                history.DetectUrls = false;
                history.BorderStyle = BorderStyle.FixedSingle;
                history.ScrollBars = RichTextBoxScrollBars.Vertical;
                history.Font = CreateTextFont(DefaultFontSize);
                history.Text = BuildReleaseText(releaseInfo);
                history.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(history);

                Button close = new Button();
                close.Left = form.ClientSize.Width - OuterMargin - 96;
                close.Top = 362;
                close.Width = 96;
                close.Height = 30;
                close.Name = "closeButton";
                close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                close.Font = CreateButtonFont(10);
                close.UseCompatibleTextRendering = false;
                close.Text = "Close";
                close.DialogResult = DialogResult.OK;
                form.Controls.Add(close);

                ApplyFonts(form);
                EnableResponsiveForm(form, new Size(500, 400));
                form.AcceptButton = close;
                // Close is both the accept and cancel button, so Enter and Esc both dismiss the
                // dialog.
                form.CancelButton = close;
                form.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Writes a header line for each release, "Version v" plus the version, a separator and the
        /// date, followed by one line per change starting with "- ". Releases are separated by a
        /// blank line. TrimEnd drops the final line break, and an empty release list gives an empty
        /// string.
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
                // The date is written as two-digit day, abbreviated month and four-digit year, in
                // the current culture.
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
        /// Returns null when the folder or file is missing or when loading throws, so callers only
        /// need to check for null.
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

                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Image source = Image.FromStream(stream))
                {
                    // Copying into a new Bitmap separates the image from the stream, which is
                    // closed when the using blocks end. Image.FromStream needs its stream kept
                    // open for the image's lifetime, and this copy avoids that.
                    return new Bitmap(source);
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
        /// Tries three logo files in a fixed order and returns the first that loads, or null when
        /// none do.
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
        /// Tries two side-layout logo files first and then the main logo sequence, so up to five
        /// files are tried before returning null.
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
        /// A blank tool name gives the default title. Otherwise the trimmed name follows the fixed
        /// prefix.
        /// </summary>
        private static string GetToolWindowTitle(string toolName)
        {
            if (string.IsNullOrWhiteSpace(toolName))
            {
                return "ZENTANOR | ZALNETRA Revit Center";
            }
            return "ZENTANOR | " + toolName.Trim();
        }

        /// <summary>
        /// The header uses the "__zentanor" name prefix, which IsChromeControl relies on to keep it out
        /// of theming and the content shift. It sits 1 pixel in from the border, so its height is
        /// HeaderHeight - 1.
        /// </summary>
        private static void AddWindowChrome(Form form, string toolName)
        {
            // The header width is the client width minus 2, so the form's 1-pixel border stays
            // visible on both sides.
            Panel header = new Panel();
            header.Name = "__zentanorHeader";
            header.Left = 1;
            header.Top = 1;
            header.Width = form.ClientSize.Width - 2;
            header.Height = HeaderHeight - 1;
            header.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            header.BackColor = PanelBackground;
            // The header panel and all three labels start a window drag. The divider and close
            // button do not.
            header.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };

            Label mark = new Label();
            mark.Name = "__zentanorMark";
            mark.Left = 16;
            mark.Top = 8;
            mark.Height = 24;
            mark.Text = "ZENTANOR";
            mark.Font = CreateBrandFont(13, FontStyle.Regular);
            // The width is measured from the text, so the divider and title are placed after the
            // mark's actual rendered width.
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
            // The title takes the client width minus 190, with a floor of 160. For example, a
            // 520-pixel form gives 330.
            title.Width = Math.Max(160, form.ClientSize.Width - 190);
            title.Height = 22;
            title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            title.Text = string.IsNullOrWhiteSpace(toolName) ? "ZALNETRA REVIT CENTER" : toolName.Trim().ToUpperInvariant();
            title.Font = CreateBrandFont(ToolTitleFontSize, FontStyle.Regular);
            title.ForeColor = TextPrimary;
            title.TextAlign = ContentAlignment.BottomLeft;
            title.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };
            header.Controls.Add(title);

            Label poweredBy = new Label();
            poweredBy.Name = "__zentanorPoweredBy";
            poweredBy.Left = divider.Left + 14;
            poweredBy.Top = 27;
            poweredBy.Width = Math.Max(160, form.ClientSize.Width - 190);
            poweredBy.Height = 17;
            poweredBy.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            poweredBy.Text = "POWERED BY ZALNETRA";
            poweredBy.Font = CreateTextFont(NoteFontSize);
            poweredBy.ForeColor = TextMuted;
            poweredBy.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };
            header.Controls.Add(poweredBy);

            Button close = new Button();
            close.Name = "__zentanorClose";
            // Placed 45 pixels from the right edge, so a 520-pixel form puts the button at 475
            // with 13 pixels to spare.
            close.Left = form.ClientSize.Width - 45;
            close.Top = 7;
            close.Width = 32;
            close.Height = 32;
            close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            close.Text = "X";
            close.Font = CreateButtonFont(9);
            close.FlatStyle = FlatStyle.Flat;
            close.FlatAppearance.BorderSize = 1;
            close.FlatAppearance.BorderColor = Border;
            close.FlatAppearance.MouseOverBackColor = CurrentPalette.CloseHover;
            close.BackColor = RaisedBackground;
            close.ForeColor = TextSecondary;
            close.TabStop = false;
            // Closing through the form raises FormClosed, which clears the registries. On a modal
            // dialog this close leaves the result as Cancel.
            close.Click += delegate { form.Close(); };
            header.Controls.Add(close);

            header.Paint += delegate(object sender, PaintEventArgs args)
            {
                using (Pen accent = new Pen(Accent))
                using (Pen borderPen = new Pen(Border))
                {
                    // The accent line covers a third of the header, up to 210 pixels. For example,
                    // a 518-pixel header gets a 172-pixel line.
                    args.Graphics.DrawLine(accent, 0, 0, Math.Min(210, header.Width / 3), 0);
                    args.Graphics.DrawLine(borderPen, 0, header.Height - 1, header.Width, header.Height - 1);
                }
            };

            form.Controls.Add(header);
            // Brought to the front so it draws over any content that overlaps the top strip.
            header.BringToFront();
        }

        /// <summary>
        /// Moves every direct child that is not a header control down by HeaderHeight, once per
        /// form. Nested controls move with their parents. Controls added after this runs are not
        /// moved and must be placed below the header by the caller.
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
                if (!IsChromeControl(control))
                {
                    control.Top += HeaderHeight;
                }
            }

            Control header = form.Controls["__zentanorHeader"];
            if (header != null)
            {
                // The shifted content is now in place, and the header is raised over it again.
                header.BringToFront();
            }
        }

        /// <summary>
        /// The name prefix marks header controls. Controls with a null name are never treated as
        /// chrome.
        /// </summary>
        private static bool IsChromeControl(Control control)
        {
            return control != null && control.Name != null && control.Name.StartsWith("__zentanor", StringComparison.Ordinal);
        }

        /// <summary>
        /// Moves the form by the cursor's travel since the press. For example, with the press at
        /// (100, 100), the window at (50, 40) and the cursor now at (130, 95), the window moves to
        /// (80, 35).
        /// </summary>
        private static void BeginWindowDrag(Form form, MouseEventArgs args)
        {
            if (form == null || args.Button != MouseButtons.Left) return;
            Point origin = Cursor.Position;
            Point windowOrigin = form.Location;
            // Capturing the mouse on the form sends later move and up events to the form even
            // after the cursor leaves the header control that was clicked.
            form.Capture = true;
            MouseEventHandler move = null;
            MouseEventHandler up = null;
            move = delegate
            {
                Point cursor = Cursor.Position;
                form.Location = new Point(windowOrigin.X + cursor.X - origin.X, windowOrigin.Y + cursor.Y - origin.Y);
            };
            // The handlers remove themselves on release, so each press adds exactly one fresh move
            // and up pair.
            up = delegate(object sender,
                MouseEventArgs mouseArgs)
            {
                form.MouseMove -= move;
                form.MouseUp -= up;
                form.Capture = false;
            };
            form.MouseMove += move;
            form.MouseUp += up;
        }

        /// <summary>
        /// Owner-draws a flat button with colors based on its text. The hover, enabled and paint
        /// handlers are attached only on the first call, and they keep the idle colors and the
        /// primary flag from that call, so a later text change updates the current colors but not
        /// the hover or paint colors.
        /// </summary>
        private static void StyleButton(Button button)
        {
            if (button == null) return;

            button.Font = CreateButtonFont(10);
            button.UseCompatibleTextRendering = false;
            button.FlatStyle = FlatStyle.Flat;
            // The default border is removed because DrawButton draws its own.
            button.FlatAppearance.BorderSize = 0;
            button.ForeColor = TextPrimary;
            button.Cursor = Cursors.Hand;
            button.Padding = new Padding(5, 0, 5, 0);
            bool primary = IsPrimaryButton(button);
            bool danger = IsDangerButton(button);
            Color idleBack = primary ? Accent : RaisedBackground;
            // A primary button gets PrimaryButtonText on Accent. A danger button keeps the raised
            // background with Danger text and border. Any other button gets TextPrimary with the
            // strong border. Primary is tested first, so it wins when both would match.
            Color idleText = primary ? CurrentPalette.PrimaryButtonText : (danger ? Danger : TextPrimary);
            Color idleBorder = primary ? Accent : (danger ? Danger : BorderStrong);
            button.BackColor = idleBack;
            button.ForeColor = idleText;
            // Removes any clipping region so the whole rectangle is drawn. The same reset runs on
            // every size change.
            ClearButtonRegion(button);

            if (!styledButtons.Contains(button))
            {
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
                button.MouseLeave += delegate
                {
                    // Disabled buttons fall back to the panel background on leave and on enable
                    // changes. Enabled buttons return to their idle background.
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
                    DrawButton(button, args.Graphics, idleBorder, idleText);
                };
                button.Disposed += delegate { styledButtons.Remove(button); };
            }
        }

        /// <summary>
        /// Pill-style choices, which use the button appearance, get the button font, and ordinary
        /// boxes get the text font. A paint handler redraws the text of disabled choices.
        /// </summary>
        private static void StyleChoice(ButtonBase choice)
        {
            if (choice == null) return;
            RadioButton radio = choice as RadioButton;
            CheckBox check = choice as CheckBox;
            bool isPill = (radio != null && radio.Appearance == Appearance.Button) || (check != null && check.Appearance == Appearance.Button);
            choice.Font = isPill ? CreateButtonFont(10) : CreateTextFont(DefaultFontSize);
            choice.ForeColor = TextPrimary;
            choice.FlatStyle = FlatStyle.Flat;
            choice.FlatAppearance.BorderColor = BorderStrong;
            choice.UseCompatibleTextRendering = false;

            if (!styledChoices.Contains(choice))
            {
                styledChoices.Add(choice);
                choice.Paint += delegate(object sender, PaintEventArgs args)
                {
                    // Enabled choices keep the framework's drawing.
                    if (choice.Enabled) return;
                    // Text starts after the glyph: the measured check box glyph width plus 3 for
                    // monochrome controls, or a fixed 20 pixels otherwise.
                    int textLeft = monochromeTextControls.ContainsKey(choice) ? CheckBoxRenderer.GetGlyphSize(args.Graphics, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal).Width + 3 : 20;
                    Rectangle textBounds = new Rectangle(textLeft, 0, Math.Max(1, choice.Width - textLeft), choice.Height);
                    // The text area is cleared with the parent's background, or the window
                    // background if there is no parent, before the text is drawn again.
                    using (SolidBrush clear = new SolidBrush(choice.Parent == null ? WindowBackground : choice.Parent.BackColor))
                        args.Graphics.FillRectangle(clear, textBounds);
                    // Monochrome choices keep their own ForeColor when disabled, and all others
                    // are drawn in TextMuted.
                    TextRenderer.DrawText(args.Graphics, choice.Text, choice.Font, textBounds,
                        monochromeTextControls.ContainsKey(choice) ? choice.ForeColor : TextMuted,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                };
                choice.Disposed += delegate { styledChoices.Remove(choice); };
            }
        }

        /// <summary>
        /// Paints the whole button face over the default drawing. The background comes from
        /// BackColor, so the hover and leave handlers change the fill just by setting it.
        /// </summary>
        private static void DrawButton(Button button, Graphics graphics, Color idleBorder, Color idleText)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            Color back = button.Enabled ? button.BackColor : PanelBackground;
            Color text = button.Enabled ? idleText : CurrentPalette.DisabledText;
            // A monochrome registration overrides both the idle color and the disabled text color.
            if (monochromeTextControls.ContainsKey(button)) text = button.ForeColor;
            Color borderColor = button.Enabled ? idleBorder : Border;

            // One pixel is taken off the width and height so the right and bottom border lines
            // fall inside the control.
            Rectangle outer = new Rectangle(0, 0, Math.Max(0, button.Width - 1), Math.Max(0, button.Height - 1));
            using (SolidBrush fill = new SolidBrush(back))
            using (Pen border = new Pen(borderColor))
            {
                graphics.FillRectangle(fill, outer);
                graphics.DrawRectangle(border, outer);
            }

            // The text area is inset 7 pixels on each side and 2 pixels top and bottom. For
            // example, a 96 by 30 button gives 82 by 26.
            Rectangle textBounds = new Rectangle(7, 2, Math.Max(1, button.Width - 14), Math.Max(1, button.Height - 4));
            using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap))
            using (SolidBrush textBrush = new SolidBrush(text))
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                format.Trimming = StringTrimming.EllipsisCharacter;
                // A single ampersand in the text is drawn as an underlined mnemonic instead of
                // being shown literally.
                format.HotkeyPrefix = HotkeyPrefix.Show;
                graphics.DrawString(button.Text, button.Font, textBrush, textBounds, format);
            }
        }

        /// <summary>
        /// Clears any clipping region on the button and disposes the one it replaced.
        /// </summary>
        private static void ClearButtonRegion(Button button)
        {
            Region old = button.Region;
            button.Region = null;
            if (old != null)
            {
                old.Dispose();
            }
        }

        /// <summary>
        /// Exact matches only, after trimming and lowercasing. "OK" and " Save " count as primary,
        /// while "Continue" and "Save as" do not.
        /// </summary>
        private static bool IsPrimaryButton(Button button)
        {
            string text = (button.Text ?? string.Empty).Trim().ToLowerInvariant();
            return text == "run" || text == "export" || text == "install / update" ||
                text == "install" || text == "update" || text == "download & install" ||
                text == "check now" || text == "ok" || text == "apply" || text == "save" ||
                text == "save changes";
        }

        /// <summary>
        /// Substring matches for delete, uninstall and remove. "stop" counts only as the whole text
        /// or as the first word, so "Stop service" matches and "Stopwatch" does not.
        /// </summary>
        private static bool IsDangerButton(Button button)
        {
            string text = (button.Text ?? string.Empty).Trim().ToLowerInvariant();
            return text.Contains("delete") || text.Contains("uninstall") || text.Contains("remove") ||
                text == "stop" || text.StartsWith("stop ", StringComparison.Ordinal);
        }
        /// <summary>
        /// Returns the note size for controls with the Note role and the default size for
        /// everything else, including null.
        /// </summary>
        private static float GetBodyFontSize(Control control)
        {
            TextRole role;
            return control != null && textRoles.TryGetValue(control, out role) && role == TextRole.Note
                ? NoteFontSize : DefaultFontSize;
        }

        /// <summary>
        /// Fonts of 10.2 points or less give TextMuted. Labels under 11.8 points in the bundled
        /// family give Accent. Everything else gives TextPrimary. For example, the 10-point section
        /// font is muted, and the 12-point title is primary.
        /// </summary>
        private static Color GetControlTextColor(Control control)
        {
            if (control != null && control.Font != null && control.Font.Size <= 10.2F)
            {
                return TextMuted;
            }
            Label label = control as Label;
            if (label != null && control.Font != null && control.Font.Size < 11.8F)
            {
                FontFamily family = GetButtonFontFamily();
                if (family != null && string.Equals(control.Font.FontFamily.Name, family.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return Accent;
                }
            }
            return TextPrimary;
        }

        /// <summary>
        /// Returns null when the folder or file is missing or the icon cannot be read.
        /// </summary>
        private static Icon LoadIconFromAssemblyFolder(string fileName)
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

        /// <summary>
        /// Folder of the assembly containing this code, where the images, the icon and the font
        /// file are looked up.
        /// </summary>
        private static string GetAssemblyFolder()
        {
            string path = Assembly.GetExecutingAssembly().Location;
            return Path.GetDirectoryName(path);
        }
        /// <summary>
        /// Priority order: the ZENTANOR_UI_THEME environment variable, then the host theme, then the
        /// Windows app theme, and light if all of these fail.
        /// </summary>
        private static bool DetectLightTheme()
        {
            string forced = Environment.GetEnvironmentVariable("ZENTANOR_UI_THEME");
            // The override is case-insensitive. Values other than light or dark are ignored and
            // detection continues.
            if (string.Equals(forced, "light", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(forced, "dark", StringComparison.OrdinalIgnoreCase)) return false;

            bool? revitTheme = TryDetectRevitLightTheme();
            // A null result means the host theme could not be read, and detection continues with
            // the registry.
            if (revitTheme.HasValue) return revitTheme.Value;

            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", false))
                {
                    object value = key == null ? null : key.GetValue("AppsUseLightTheme");
                    // Only a stored 0 means dark. A missing key or value counts as light, and so
                    // does a read error.
                    return value == null || Convert.ToInt32(value) != 0;
                }
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Reads the host application's theme through reflection, with no compile-time reference.
        /// It returns null when the assemblies, type or property are absent or when anything
        /// throws.
        /// </summary>
        private static bool? TryDetectRevitLightTheme()
        {
            try
            {
                Assembly api = FindLoadedAssembly("RevitAPI");
                Version apiVersion = api == null ? null : api.GetName().Version;
                // A loaded API assembly with a major version from 1 to 23 gives light, without
                // consulting the theme manager.
                if (apiVersion != null && apiVersion.Major > 0 && apiVersion.Major < 24) return true;

                Assembly ui = FindLoadedAssembly("RevitAPIUI");
                // The false argument makes a missing type give null instead of throwing.
                Type managerType = ui == null ? null : ui.GetType("Autodesk.Revit.UI.UIThemeManager", false);
                PropertyInfo current = managerType == null ? null : managerType.GetProperty("CurrentTheme",
                    BindingFlags.Public | BindingFlags.Static);
                object theme = current == null ? null : current.GetValue(null, null);
                // The property's value is compared by its string form, so any theme whose name is
                // not "Light" counts as dark.
                return theme == null ? (bool?)null : string.Equals(theme.ToString(), "Light", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Scans every assembly in the current domain and returns the first whose simple name
        /// matches case-insensitively, or null.
        /// </summary>
        private static Assembly FindLoadedAssembly(string simpleName)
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
        /// The family is cached only after a successful load. A missing file or a load failure
        /// returns null without caching, so later calls check again and build a new collection each
        /// time.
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
        /// Draws its image with high-quality interpolation, scaled to fit and centered, instead of
        /// using the picture box's default drawing.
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
                // The background is painted by hand because base.OnPaint is skipped when an image
                // is present.
                OnPaintBackground(e);
                e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
                Rectangle target = GetZoomRectangle(Image.Size, ClientRectangle);
                e.Graphics.DrawImage(Image, target);
            }

            /// <summary>
            /// Fits the image inside the bounds while keeping its aspect ratio, then centers it.
            /// For example, a 400 by 100 image in 200 by 100 bounds has a ratio of 4 against 2, so
            /// it becomes 200 by 50 at top 25.
            /// </summary>
            private static Rectangle GetZoomRectangle(Size imageSize, Rectangle bounds)
            {
                // An empty image or empty bounds returns the bounds unchanged, which also avoids
                // dividing by zero.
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
                    // The cast truncates, so the fitted size can be up to 1 pixel short of the
                    // exact ratio.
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
