using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using Autodesk.Revit.UI;
using ContentAlignment = System.Drawing.ContentAlignment;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Static only: every method works on the forms and controls passed in plus the shared
    /// registries below, so all tools in the process share one set of records.
    /// </summary>
    internal static class ZalnetraUi
    {
        /// <summary>
        /// Left and right inset used by the dialog builders; widths written as 580 - 56 subtract it
        /// once for each side.
        /// </summary>
        public const int OuterMargin = 28;
        /// <summary>
        /// Point size for titles, since CreateTextFont and CreateBrandFont build fonts in
        /// GraphicsUnit.Point; at 12 it sits above the 11.8 limit in GetControlTextColor, so titles
        /// end up TextPrimary.
        /// </summary>
        public const float ToolTitleFontSize = 12f;
        public const float DefaultFontSize = 11f;
        /// <summary>
        /// GetControlTextColor colors any control whose font is at most 0.2 points larger than this
        /// as TextMuted.
        /// </summary>
        public const float NoteFontSize = 10f;
        /// <summary>
        /// Shared by buttons, group box captions, grid column headers and section headings, all
        /// built with the bundled brand family when it loads.
        /// </summary>
        public const float ButtonFontSize = 10f;
        /// <summary>
        /// ConfigureToolForm adds this to the client height, AddWindowChrome makes the header panel
        /// one pixel shorter, and FinalizeToolForm moves the tool's controls down by exactly this
        /// amount.
        /// </summary>
        public const int HeaderHeight = 48;
        /// <summary>
        /// Client height that AddVersionFooter appends for the footer strip.
        /// </summary>
        private const int VersionFooterHeight = 58;
        private const int ButtonCut = 8;
        /// <summary>
        /// Roles recorded by StyleToolTitle, StyleSectionTitle and StyleNote, or inferred for bold
        /// labels, so a later ApplyFonts pass rebuilds each control's font from its role instead of
        /// from whatever font it currently has.
        /// </summary>
        private enum TextRole
        {
            Title,
            Section,
            Note
        }

        /// <summary>
        /// Role per control; SetTextRole attaches a Disposed handler that removes the entry.
        /// </summary>
        private static readonly Dictionary<Control, TextRole> textRoles = new Dictionary<Control, TextRole>();
        /// <summary>
        /// Forms that already got header chrome; prevents a second header or a second height
        /// increase, and is cleared on FormClosed.
        /// </summary>
        private static readonly HashSet<Form> configuredForms = new HashSet<Form>();
        /// <summary>
        /// Forms whose controls were already moved under the header; AddVersionFooter reads it to
        /// know whether its footer will still be moved.
        /// </summary>
        private static readonly HashSet<Form> finalizedForms = new HashSet<Form>();
        /// <summary>
        /// Buttons whose hover, enable and paint handlers are attached, so styling the same button
        /// again only refreshes its colors.
        /// </summary>
        private static readonly HashSet<Button> styledButtons = new HashSet<Button>();
        /// <summary>
        /// Check boxes and radio buttons whose disabled-text paint handler is attached.
        /// </summary>
        private static readonly HashSet<ButtonBase> styledChoices = new HashSet<ButtonBase>();
        /// <summary>
        /// Controls pinned to one text color, with that color; a ForeColorChanged handler forces
        /// any later ForeColor assignment back to it.
        /// </summary>
        private static readonly Dictionary<Control, Color> monochromeTextControls = new Dictionary<Control, Color>();
        /// <summary>
        /// Controls currently inside SetMonochromeTextColor; breaks the loop in which setting
        /// ForeColor raises ForeColorChanged and calls back in.
        /// </summary>
        private static readonly HashSet<Control> updatingTextControls = new HashSet<Control>();
        /// <summary>
        /// One resize hook per form, kept across handle recreation and detached when the form
        /// closes.
        /// </summary>
        private static readonly Dictionary<Form, BorderlessResizeWindow> resizeWindows = new Dictionary<Form, BorderlessResizeWindow>();

        /// <summary>
        /// Arguments are positional and match the ThemePalette constructor, one color per parameter
        /// from windowBackground through closeHover.
        /// </summary>
        private static readonly ThemePalette DarkPalette = new ThemePalette(
            Color.FromArgb(0x07, 0x08, 0x0A),
            Color.FromArgb(0x0C, 0x0E, 0x11),
            Color.FromArgb(0x11, 0x14, 0x18),
            Color.FromArgb(0x15, 0x18, 0x1D),
            Color.FromArgb(0x2F, 0x33, 0x3A),
            Color.FromArgb(0x4B, 0x50, 0x58),
            Color.FromArgb(0xF5, 0xF5, 0xF5),
            Color.FromArgb(0xBB, 0xBE, 0xC3),
            Color.FromArgb(0x84, 0x89, 0x91),
            Color.FromArgb(0xB8, 0xBE, 0xC3),
            Color.FromArgb(0xD3, 0xD8, 0xDC),
            Color.FromArgb(0x6F, 0xD2, 0x8E),
            Color.FromArgb(0xFF, 0x74, 0x74),
            Color.FromArgb(0x08, 0x08, 0x08),
            Color.FromArgb(0x1D, 0x21, 0x27),
            Color.FromArgb(0x65, 0x6A, 0x72),
            Color.FromArgb(0x44, 0x1B, 0x1E)
        );

        /// <summary>
        /// Same seventeen positional slots as DarkPalette; DetectLightTheme decides which of the
        /// two palettes the color properties read.
        /// </summary>
        private static readonly ThemePalette LightPalette = new ThemePalette(
            Color.FromArgb(0xF8, 0xF8, 0xF8),
            Color.FromArgb(0xF3, 0xF3, 0xF3),
            Color.FromArgb(0xEE, 0xEE, 0xEE),
            Color.FromArgb(0xFF, 0xFF, 0xFF),
            Color.FromArgb(0xD0, 0xD0, 0xD0),
            Color.FromArgb(0xB4, 0xB4, 0xB4),
            Color.FromArgb(0x0A, 0x0A, 0x0A),
            Color.FromArgb(0x44, 0x44, 0x44),
            Color.FromArgb(0x7A, 0x7A, 0x7A),
            Color.FromArgb(0x69, 0x6D, 0x74),
            Color.FromArgb(0x4E, 0x52, 0x59),
            Color.FromArgb(0x27, 0x80, 0x48),
            Color.FromArgb(0xB5, 0x34, 0x34),
            Color.FromArgb(0xFF, 0xFF, 0xFF),
            Color.FromArgb(0xE2, 0xE2, 0xE2),
            Color.FromArgb(0x91, 0x91, 0x91),
            Color.FromArgb(0xF2, 0xDA, 0xDA)
        );

        /// <summary>
        /// Each of these goes through CurrentPalette, so every read reruns theme detection
        /// (environment variable, reflection over loaded Revit assemblies, registry) and can return
        /// the other palette if the theme changed since the last read.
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
        /// Plain black or white rather than a palette color; this is the default color
        /// UseMonochromeText pins.
        /// </summary>
        public static Color ReadableText { get { return IsLightTheme ? Color.Black : Color.White; } }
        /// <summary>
        /// Pins this control, its existing children and any children added later to ReadableText.
        /// </summary>
        public static void UseMonochromeText(Control control)
        {
            UseMonochromeText(control, ReadableText);
        }

        /// <summary>
        /// Registers the control with the given color, attaches its event handlers only when it had
        /// no entry yet, applies the color, then recurses into existing children with the same
        /// color. A second call on a registered control just updates the stored color and reapplies
        /// it. Null or disposed controls are ignored, which also stops the recursion below them.
        /// </summary>
        private static void UseMonochromeText(Control control, Color text)
        {
            if (control == null || control.IsDisposed)
            {
                return;
            }

            // Holds whether the control already had an entry; the handler block below runs only
            // when it did not.
            bool firstTime = monochromeTextControls.ContainsKey(control);
            // Stored before the handlers and the color pass run, so SetMonochromeTextColor finds
            // the new color.
            monochromeTextControls[control] = text;
            if (!firstTime)
            {
                DataGridViewCellFormattingEventHandler cellFormatting = null;
                // Any later ForeColor change, for example ApplyThemeRecursive assigning
                // TextPrimary, triggers a reapply of the stored color.
                control.ForeColorChanged += delegate { SetMonochromeTextColor(control); };
                // Children added later take the parent's current ForeColor, which is normally the
                // pinned color.
                control.ControlAdded += delegate(object sender, ControlEventArgs args)
                {
                    UseMonochromeText(args.Control, control.ForeColor);
                };
                // Disabled labels and group boxes are redrawn by PaintMonochromeText, so a change
                // of Enabled needs a fresh paint.
                control.EnabledChanged += delegate { control.Invalidate(); };
                control.Paint += PaintMonochromeText;
                // Keeps the registry from holding disposed controls.
                control.Disposed += delegate { monochromeTextControls.Remove(control); };
                if (control is TextBox)
                {
                    // The window object is referenced by the delegates it attaches to the text
                    // box, so no field needs to hold it.
                    new DisabledTextWindow((TextBox)control);
                }

                DataGridView grid = control as DataGridView;
                if (grid != null)
                {
                    // Each cell is formatted with the grid's ForeColor whether selected or not, so
                    // row and cell styles can't override the pinned color.
                    cellFormatting = delegate(object sender, DataGridViewCellFormattingEventArgs args)
                    {
                        args.CellStyle.ForeColor = grid.ForeColor;
                        args.CellStyle.SelectionForeColor = grid.ForeColor;
                    };
                    grid.CellFormatting += cellFormatting;
                }
            }

            // Runs for new and existing registrations alike.
            SetMonochromeTextColor(control);
            // Existing children get the explicit color here, since ControlAdded only fires for
            // controls added later.
            foreach (Control child in control.Controls)
            {
                UseMonochromeText(child, text);
            }
        }

        /// <summary>
        /// Pushes the stored color onto ForeColor and, for LinkLabel and DataGridView, onto the
        /// separate colors those controls draw with; controls without an entry are left untouched.
        /// </summary>
        private static void SetMonochromeTextColor(Control control)
        {
            // HashSet.Add returns false when this control is already being updated further up the
            // stack, which happens because assigning ForeColor raises ForeColorChanged and
            // re-enters here.
            if (!updatingTextControls.Add(control))
            {
                return;
            }

            try
            {
                Color text;
                if (!monochromeTextControls.TryGetValue(control, out text))
                {
                    return;
                }

                // Compared by ARGB, so a named color and the same unnamed value don't count as
                // different and raise another change event.
                if (control.ForeColor.ToArgb() != text.ToArgb())
                {
                    control.ForeColor = text;
                }

                LinkLabel link = control as LinkLabel;
                if (link != null)
                {
                    // Link labels use their own colors for every link state, so all four are set.
                    link.LinkColor = link.ActiveLinkColor = link.VisitedLinkColor = link.DisabledLinkColor = text;
                }
                DataGridView grid = control as DataGridView;
                if (grid != null)
                {
                    // Grid headers and default cells take their colors from these styles, not from
                    // the grid's ForeColor.
                    grid.ColumnHeadersDefaultCellStyle.ForeColor = text;
                    grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = text;
                    grid.RowHeadersDefaultCellStyle.ForeColor = text;
                    grid.DefaultCellStyle.ForeColor = grid.DefaultCellStyle.SelectionForeColor = text;
                }
            }
            finally
            {
                // Removed in finally so an exception can't leave the control permanently skipped
                // by the guard.
                updatingTextControls.Remove(control);
            }
        }

        /// <summary>
        /// Paint handler for pinned controls. It redraws a group box caption, or all text of a
        /// disabled non-link label, in ForeColor over the default painting, so disabled text keeps
        /// the pinned color instead of the system gray.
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
                    // Clip limited to a caption strip one font height plus two pixels tall; the
                    // frame below keeps its default painting.
                    args.Graphics.SetClip(new Rectangle(0, 0, group.Width, group.Font.Height + 2), CombineMode.Intersect);
                    using (Brush background = new SolidBrush(group.BackColor))
                    {
                        args.Graphics.FillRectangle(background, group.ClientRectangle);
                    }
                    // Redrawing the whole group box inside that clip only repaints the caption
                    // text and the top frame segment, in ForeColor.
                    GroupBoxRenderer.DrawGroupBox(
                        args.Graphics,
                        group.ClientRectangle,
                        group.Text,
                        group.Font,
                        group.ForeColor,
                        group.RightToLeft == RightToLeft.Yes ? TextFormatFlags.RightToLeft | TextFormatFlags.Right : TextFormatFlags.Default,
                        group.Enabled ? GroupBoxState.Normal : GroupBoxState.Disabled);
                }
                finally
                {
                    args.Graphics.Restore(state);
                }
                return;
            }

            Label label = control as Label;
            // Enabled labels already draw in ForeColor, and link labels get their colors from
            // SetMonochromeTextColor.
            if (label == null || label.Enabled || label is LinkLabel)
            {
                return;
            }

            Rectangle bounds = label.ClientRectangle;
            using (Brush background = new SolidBrush(label.BackColor))
            {
                args.Graphics.FillRectangle(background, bounds);
            }
            // Text area is the client rectangle minus Padding, clamped at zero so large padding
            // gives an empty box instead of a negative size.
            bounds = new Rectangle(
                bounds.Left + label.Padding.Left,
                bounds.Top + label.Padding.Top,
                Math.Max(0, bounds.Width - label.Padding.Horizontal),
                Math.Max(0, bounds.Height - label.Padding.Vertical));

            // Flags mirror the label's own settings; top and left alignment need no flag because
            // they are TextRenderer's defaults. Example: MiddleRight gives WordBreak |
            // VerticalCenter | Right.
            TextFormatFlags flags = TextFormatFlags.WordBreak;
            if (label.AutoEllipsis)
            {
                flags |= TextFormatFlags.EndEllipsis;
            }
            if (!label.UseMnemonic)
            {
                flags |= TextFormatFlags.NoPrefix;
            }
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
        /// Evaluated on every read; see DetectLightTheme.
        /// </summary>
        public static bool IsLightTheme
        {
            get { return DetectLightTheme(); }
        }

        /// <summary>
        /// Chosen on every access, not cached.
        /// </summary>
        private static ThemePalette CurrentPalette
        {
            get { return DetectLightTheme() ? LightPalette : DarkPalette; }
        }

        /// <summary>
        /// Same as the named overload with no tool name, which produces the default caption and
        /// header title.
        /// </summary>
        public static void ConfigureToolForm(Form form)
        {
            ConfigureToolForm(form, null);
        }

        /// <summary>
        /// Turns a built form into a borderless tool window. Title, font, colors, border style, DPI
        /// scaling and icon are set on every call; header, extra height, resize hook, border
        /// painting and close cleanup are added only the first time for a given form. Call it
        /// before ApplyFonts, because ApplyFonts moves every non-chrome top-level control down by
        /// HeaderHeight, including controls added between the two calls.
        /// </summary>
        public static void ConfigureToolForm(Form form, string toolName)
        {
            if (form == null)
            {
                return;
            }

            form.Text = GetToolWindowTitle(toolName);
            // A new Font per call; child controls that inherit the form font pick up the 11-point
            // body size.
            form.Font = CreateTextFont(DefaultFontSize);
            form.ShowIcon = false;
            form.BackColor = WindowBackground;
            form.ForeColor = TextPrimary;
            // No native caption or frame: the header supplies dragging and closing,
            // BorderlessResizeWindow supplies edge resizing.
            form.FormBorderStyle = FormBorderStyle.None;
            form.AutoScaleMode = AutoScaleMode.Dpi;
            // One pixel of padding leaves room for the border line drawn by the Paint handler
            // below.
            form.Padding = new Padding(1);

            // Loaded on every call; a missing or unreadable file gives null and the form keeps its
            // current icon.
            Icon zentanorIcon = LoadIconFromAssemblyFolder("ZalnetraInstaller.ico");
            if (zentanorIcon != null)
            {
                form.Icon = zentanorIcon;
            }
            if (!configuredForms.Contains(form))
            {
                configuredForms.Add(form);
                // Grows the client so the header doesn't cover the tool's layout. Example: a 600 x
                // 400 client becomes 600 x 448, and FinalizeToolForm later moves the content into
                // the lower 400 pixels.
                form.ClientSize = new Size(form.ClientSize.Width, form.ClientSize.Height + HeaderHeight);
                AddWindowChrome(form, toolName);
                // Passes the tool's own MinimumSize; EnableResponsiveForm ignores it when either
                // side is zero.
                EnableResponsiveForm(form, form.MinimumSize);
                form.Paint += delegate(object sender, PaintEventArgs args)
                {
                    using (Pen border = new Pen(BorderStrong))
                    {
                        // Drawn at width - 1 and height - 1 so the right and bottom lines fall
                        // inside the client area.
                        args.Graphics.DrawRectangle(border, 0, 0, form.ClientSize.Width - 1, form.ClientSize.Height - 1);
                    }
                };
                // Removes every per-form record so the static registries don't hold a closed form;
                // the resize hook releases the handle first.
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

        // The top header is added above the originally authored client area. Normal layout management,
        // AutoScaleMode.Dpi, anchors, DataGridView, wrapped labels and panels therefore remain responsive while
        // all tools receive the same shared chrome. Only the native maximum is removed so the minimum stays scaled.
        public static void EnableResponsiveForm(Form form, Size minimumSize)
        {
            if (form == null)
            {
                return;
            }

            // Applied only when both sides are positive, so Size.Empty or a zero side leaves the
            // current minimum in place.
            if (minimumSize.Width > 0 && minimumSize.Height > 0)
            {
                form.MinimumSize = minimumSize;
            }
            // Size.Empty means no maximum size.
            form.MaximumSize = Size.Empty;
            form.MaximizeBox = true;

            BorderlessResizeWindow resizeWindow;
            // Created once per form; the HandleCreated and HandleDestroyed hooks rebind it
            // whenever the form gets a new handle.
            if (!resizeWindows.TryGetValue(form, out resizeWindow))
            {
                resizeWindow = new BorderlessResizeWindow(form);
                resizeWindows.Add(form, resizeWindow);
                form.HandleCreated += delegate { resizeWindow.Attach(); };
                form.HandleDestroyed += delegate { resizeWindow.Detach(); };
            }
            // Attach returns at once while the form has no handle, and the HandleCreated hook
            // binds it later.
            resizeWindow.Attach();
        }

        /// <summary>
        /// Builds a modal themed message box and blocks until it closes. Coordinates are written
        /// for the unshifted client: ConfigureToolForm grows 520 x 220 to 520 x 268 and ApplyFonts
        /// moves each control down 48. The form is disposed when the using block ends.
        /// </summary>
        public static void ShowMessage(IWin32Window owner, string toolName, string titleText, string messageText, MessageBoxIcon icon)
        {
            using (Form form = new Form())
            {
                form.ClientSize = new Size(520, 220);
                // Centered over the owner when one is given, otherwise on screen.
                form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                form.MinimizeBox = false;
                ConfigureToolForm(form, toolName);

                Label title = new Label();
                title.Left = OuterMargin;
                title.Top = 24;
                title.Width = 464;
                title.Height = OuterMargin;
                title.Name = "messageTitle";
                title.Text = titleText;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                Panel status = new Panel();
                status.Left = OuterMargin;
                status.Top = 24 + OuterMargin + 9;
                status.Width = 464;
                status.Height = 2;
                status.Name = "messageStatusLine";
                status.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                // Information shares Asterisk's value and Error and Stop share Hand's, so they map
                // the same way; Warning, Question and None fall to Accent.
                status.BackColor = icon == MessageBoxIcon.Asterisk ? Positive : icon == MessageBoxIcon.Hand ? Danger : Accent;
                form.Controls.Add(status);

                Label body = new Label();
                body.Left = OuterMargin;
                body.Top = 24 + OuterMargin + 24;
                body.Width = 464;
                body.Height = 72;
                body.Name = "messageText";
                // Blank or whitespace messages get a fallback sentence; long text is cut with an
                // ellipsis rather than scrolled.
                body.Text = string.IsNullOrWhiteSpace(messageText) ? "No additional details are available." : messageText;
                body.AutoEllipsis = true;
                body.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(body);

                Button close = new Button();
                close.Name = "closeButton";
                // 396 = 520 - 28 margin - 96 width; Top 162 becomes 210 after the shift, leaving a
                // 28-pixel margin under the button in the 268-high client.
                close.Left = 520 - 28 - 96;
                close.Top = 220 - 30 - 28;
                close.Width = 96;
                close.Height = 30;
                close.Text = "OK";
                close.DialogResult = DialogResult.OK;
                close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                form.Controls.Add(close);
                // Enter presses OK, and its DialogResult closes the dialog.
                form.AcceptButton = close;

                // Moves the controls under the header and themes them, so it runs after every
                // control is added.
                ApplyFonts(form);
                // This minimum is a whole-window size, not a client size.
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

        // Reports can grow larger than the Revit window during long diagnostics, so this uses a large scalable
        // window with a native rich-text viewer instead of a static backend TaskDialog.
        public static void ShowReport(IWin32Window owner, string toolName, string titleText, string reportText)
        {
            // Null actions and captions make the full overload skip both action buttons.
            ShowReport(owner, toolName, titleText, reportText, null, null, null, null);
        }

        /// <summary>
        /// Report window with up to two optional action buttons. An action runs synchronously while
        /// the dialog stays open; any exception it throws is shown in a nested message owned by
        /// this form instead of propagating. A button appears only when its action is non-null and
        /// its caption has visible text.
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
                title.Width = 580 - 56;
                title.Height = OuterMargin;
                title.Name = "reportTitle";
                title.Text = titleText;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                // Read-only rich text box with vertical scrolling that grows with the window
                // through all four anchors; DetectUrls is off so report text isn't turned into
                // links.
                RichTextBox report = new RichTextBox();
                report.Left = OuterMargin;
                report.Top = 64;
                report.Width = 580 - 56;
                report.Height = 340;
                report.Name = "reportText";
                report.ReadOnly = true;
                report.DetectUrls = false;
                report.ScrollBars = RichTextBoxScrollBars.Vertical;
                // Null report text shows as an empty viewer.
                report.Text = reportText ?? string.Empty;
                report.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(report);

                if (firstAction != null && !string.IsNullOrWhiteSpace(firstActionText))
                {
                    Button button = new Button();
                    button.Name = "firstActionButton";
                    // Buttons are laid right to left from Close at 456: second at 304 (456 - 144 -
                    // 8), first at 152 (456 - 288 - 16), each 144 wide with 8-pixel gaps; Top 420
                    // becomes 468 after the header shift.
                    button.Left = 456 - 288 - 16;
                    button.Top = 420;
                    button.Width = 144;
                    button.Height = 30;
                    button.Text = firstActionText;
                    button.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                    button.Click += delegate
                    {
                        try
                        {
                            // Runs on the UI thread; the report stays open afterwards.
                            firstAction();
                        }
                        catch (Exception exception)
                        {
                            // The error dialog is owned by this report, so it centers over it.
                            ShowMessage(form, toolName, "Action Failed", exception.Message, MessageBoxIcon.Warning);
                        }
                    };
                    form.Controls.Add(button);
                }
                if (secondAction != null && !string.IsNullOrWhiteSpace(secondActionText))
                {
                    Button button = new Button();
                    button.Name = "secondActionButton";
                    button.Left = 456 - 144 - 8;
                    button.Top = 420;
                    button.Width = 144;
                    button.Height = 30;
                    button.Text = secondActionText;
                    button.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                    button.Click += delegate
                    {
                        try
                        {
                            secondAction();
                        }
                        catch (Exception exception)
                        {
                            ShowMessage(form, toolName, "Action Failed", exception.Message, MessageBoxIcon.Warning);
                        }
                    };
                    form.Controls.Add(button);
                }

                Button close = new Button();
                close.Name = "closeButton";
                close.Left = 580 - 28 - 96;
                close.Top = 420;
                close.Width = 96;
                close.Height = 30;
                close.Text = "Close";
                close.DialogResult = DialogResult.OK;
                close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                form.Controls.Add(close);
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
        /// Shows a compact native ZENTANOR decision surface and returns true only when the primary action is chosen.
        /// </summary>
        public static bool Confirm(IWin32Window owner, string toolName, string titleText, string messageText, string confirmText)
        {
            // Returns true only for DialogResult.OK, from the confirm button or Enter. Escape, the
            // Cancel button and the header X, which calls Close on the modal form, all return
            // false.
            using (Form form = new Form())
            {
                form.ClientSize = new Size(540, 280);
                form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                form.MinimizeBox = false;
                ConfigureToolForm(form, toolName);

                Label title = new Label();
                title.Left = OuterMargin;
                title.Top = 24;
                title.Width = 540 - 56;
                title.Height = OuterMargin;
                title.Name = "confirmTitle";
                title.Text = titleText;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                Label message = new Label();
                message.Left = OuterMargin;
                message.Top = 24 + OuterMargin + 15;
                message.Width = 540 - 56;
                message.Height = 118;
                message.Name = "confirmMessage";
                message.Text = messageText ?? string.Empty;
                message.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(message);

                Button cancel = new Button();
                cancel.Name = "cancelButton";
                // Cancel sits 12 pixels left of the confirm button: 308 + 96 = 404, and the
                // confirm button starts at 540 - 28 - 96 = 416.
                cancel.Left = 308;
                cancel.Top = 212;
                cancel.Width = 96;
                cancel.Height = 30;
                cancel.Text = "Cancel";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                form.Controls.Add(cancel);

                Button run = new Button();
                run.Name = "runButton";
                run.Left = 540 - 28 - 96;
                run.Top = 212;
                run.Width = 96;
                run.Height = 30;
                // Defaults to Continue; StyleButton gives the accent fill only to certain
                // captions, so a confirm text of Run or OK is primary while Continue stays a
                // secondary button.
                run.Text = string.IsNullOrWhiteSpace(confirmText) ? "Continue" : confirmText;
                run.DialogResult = DialogResult.OK;
                run.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                form.Controls.Add(run);

                form.AcceptButton = run;
                form.CancelButton = cancel;
                ApplyFonts(form);
                EnableResponsiveForm(form, new Size(520, 328));

                // Same owner rule as the start position set above.
                DialogResult result = owner == null ? form.ShowDialog() : form.ShowDialog(owner);
                return result == DialogResult.OK;
            }
        }

        /// <summary>
        /// Returns an unparented picture box placed and sized by the caller, who owns it and its
        /// image. Image is null when no logo file loads, and the box then paints only its
        /// background.
        /// </summary>
        public static PictureBox CreateHeaderLogo(int left, int top, int width, int height)
        {
            PictureBox picture = new HighQualityPictureBox();
            picture.Left = left;
            picture.Top = top;
            picture.Width = width;
            picture.Height = height;
            picture.BackColor = Color.Transparent;
            picture.SizeMode = PictureBoxSizeMode.Zoom;
            picture.Image = LoadHeaderLogo();
            return picture;
        }

        /// <summary>
        /// Each call allocates a new Font in a fixed system family; nothing here disposes it.
        /// </summary>
        public static Font CreateTextFont(float size)
        {
            return new Font("Calibri", size, FontStyle.Regular, GraphicsUnit.Point);
        }

        /// <summary>
        /// Same as the one-argument overload with an explicit style.
        /// </summary>
        public static Font CreateTextFont(float size, FontStyle style)
        {
            return new Font("Calibri", size, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Prefers the family loaded from the bundled font file, in Regular when the file offers it
        /// and Bold otherwise; without that file it asks for the family by name, which then depends
        /// on an installed font.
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
        /// Same family lookup as CreateButtonFont, but keeps the requested style when the family
        /// has it and falls back to Regular.
        /// </summary>
        public static Font CreateBrandFont(float size, FontStyle style)
        {
            FontFamily family = GetButtonFontFamily();
            if (family != null)
            {
                FontStyle supportedStyle = family.IsStyleAvailable(style) ? style : FontStyle.Regular;
                return new Font(family, size, supportedStyle, GraphicsUnit.Point);
            }

            return new Font("Sansation", size, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Second step after ConfigureToolForm: for a form it first performs the one-time header
        /// shift, then themes every control under parent. Later calls theme again but never shift a
        /// second time.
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
        /// Walks the control tree depth first, skipping chrome controls and everything inside them.
        /// Each branch sets fonts and colors by control type; all but the generic last branch fall
        /// through to the recursion at the end, whose first step resets the child's ForeColor to
        /// TextPrimary unless it is a Button.
        /// </summary>
        private static void ApplyThemeRecursive(Control parent)
        {
            // Buttons keep the role colors StyleButton gave them.
            if (!(parent is Button))
            {
                parent.ForeColor = TextPrimary;
            }

            foreach (Control child in parent.Controls)
            {
                // Skips the header panel and with it every chrome label and the close button it
                // holds.
                if (IsChromeControl(child))
                {
                    continue;
                }

                Button button = child as Button;
                if (button != null)
                {
                    StyleButton(button);
                }
                else if (child is CheckBox || child is RadioButton)
                {
                    // Only CheckBox and RadioButton reach this branch, so the cast holds.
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
                    // Text boxes tagged as notes keep 10 points; others get 11.
                    child.Font = CreateTextFont(GetBodyFontSize(child), FontStyle.Regular);
                    child.BackColor = InputBackground;
                    child.ForeColor = TextPrimary;
                    TextBoxBase textBox = (TextBoxBase)child;
                    textBox.BorderStyle = BorderStyle.FixedSingle;
                }
                else if (child is ListBox || child is CheckedListBox)
                {
                    child.Font = CreateTextFont(DefaultFontSize);
                    CheckedListBox checkedList = child as CheckedListBox;
                    if (checkedList != null)
                    {
                        checkedList.UseCompatibleTextRendering = false;
                    }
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
                    // Column headers use the brand button font while cells use the body font.
                    grid.ColumnHeadersDefaultCellStyle.Font = CreateButtonFont(ButtonFontSize);
                    grid.RowHeadersDefaultCellStyle.Font = grid.Font;
                    foreach (DataGridViewColumn column in grid.Columns)
                    {
                        column.DefaultCellStyle.Font = grid.Font;
                    }
                    // Row height is at least font height + 6: an 18-pixel font gives 24 unless the
                    // template already asks for more.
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
                    // Group box captions use the brand button font; plain panels get the body font
                    // for children that inherit it.
                    child.Font = group == null ? CreateTextFont(DefaultFontSize) : CreateButtonFont(ButtonFontSize);
                    if (group != null)
                    {
                        group.UseCompatibleTextRendering = false;
                    }
                    child.BackColor = PanelBackground;
                    child.ForeColor = TextPrimary;
                }
                else if (!(child is PictureBox))
                {
                    // Labels and any other control type not matched above land here; picture boxes
                    // only recurse.
                    TextRole role;
                    bool hasRole = textRoles.TryGetValue(child, out role);
                    // Reads the font before this pass replaces it, so only a label authored bold
                    // is caught; once tagged Section it keeps that role on later passes even
                    // though its new font is regular.
                    bool legacyBoldLabel = child is Label
                        && child.Font != null
                        && child.Font.Bold;
                    if (!hasRole && legacyBoldLabel)
                    {
                        // Bold labels without an explicit role are treated as section headings.
                        SetTextRole(child, TextRole.Section);
                        role = TextRole.Section;
                        hasRole = true;
                    }
                    if (hasRole && role == TextRole.Title)
                    {
                        child.Font = CreateBrandFont(ToolTitleFontSize, FontStyle.Regular);
                    }
                    else
                    {
                        // Resulting fonts: Title gets 12-point brand, Section gets 10-point brand,
                        // everything else the body font at 10 points for Note and 11 otherwise.
                        child.Font = hasRole && role == TextRole.Section
                            ? CreateBrandFont(ButtonFontSize, FontStyle.Regular)
                            : legacyBoldLabel
                                ? CreateBrandFont(ButtonFontSize, FontStyle.Regular)
                                : CreateTextFont(GetBodyFontSize(child), FontStyle.Regular);
                    }
                    Label label = child as Label;
                    if (label != null)
                    {
                        label.UseCompatibleTextRendering = false;
                    }
                    // The recursion first resets this child's ForeColor to TextPrimary, so the
                    // role-based color has to be assigned after it.
                    ApplyThemeRecursive(child);
                    child.ForeColor = GetControlTextColor(child);
                    // Skips the recursion at the end of the loop, which already ran.
                    continue;
                }

                ApplyThemeRecursive(child);
            }
        }

        /// <summary>
        /// Sets the role plus the immediate font and color, so the label looks right before
        /// ApplyFonts; the role makes ApplyFonts rebuild the same font later.
        /// </summary>
        public static void StyleToolTitle(Label label)
        {
            if (label != null)
            {
                SetTextRole(label, TextRole.Title);
                label.Font = CreateBrandFont(ToolTitleFontSize, FontStyle.Regular);
                label.ForeColor = TextPrimary;
            }
        }

        /// <summary>
        /// ApplyFonts later recomputes ForeColor through GetControlTextColor from the font size, so
        /// the Accent set here lasts only until that pass.
        /// </summary>
        public static void StyleSectionTitle(Label label)
        {
            if (label != null)
            {
                SetTextRole(label, TextRole.Section);
                label.Font = CreateBrandFont(ButtonFontSize, FontStyle.Regular);
                label.ForeColor = Accent;
            }
        }

        /// <summary>
        /// The Note role also makes ApplyFonts pick the 10-point size for this control, including
        /// text boxes.
        /// </summary>
        public static void StyleNote(Control control)
        {
            if (control != null)
            {
                SetTextRole(control, TextRole.Note);
                control.Font = CreateTextFont(NoteFontSize, FontStyle.Regular);
                control.ForeColor = TextMuted;
            }
        }

        /// <summary>
        /// Disposed handler attached only on the first role assignment, so changing a role doesn't
        /// add more handlers.
        /// </summary>
        private static void SetTextRole(Control control, TextRole role)
        {
            if (!textRoles.ContainsKey(control))
            {
                control.Disposed += delegate { textRoles.Remove(control); };
            }

            textRoles[control] = role;
        }

        /// <summary>
        /// Appends a footer strip under the current content with the version and a What's New
        /// button. The form grows by VersionFooterHeight and the footer is anchored to the bottom
        /// so it follows later height changes. A null form or release info does nothing.
        /// </summary>
        public static void AddVersionFooter(Form form, ToolReleaseInfo releaseInfo)
        {
            if (form == null || releaseInfo == null)
            {
                return;
            }

            int footerTop = form.ClientSize.Height;
            // Example: on a finalized form with a 448-high client, the client becomes 506 and the
            // footer goes at 448; on an unfinalized form it goes at 400 and the later shift brings
            // it to 448.
            form.ClientSize = new Size(form.ClientSize.Width, footerTop + VersionFooterHeight);

            Panel footer = new Panel();
            footer.Left = 0;
            // Before ApplyFonts, FinalizeToolForm still moves the footer down by HeaderHeight.
            footer.Top = finalizedForms.Contains(form) ? footerTop : footerTop - HeaderHeight;
            // Full width of the client, kept there by the left and right anchors.
            footer.Width = form.ClientSize.Width;
            footer.Height = VersionFooterHeight;
            footer.Name = "versionFooter";
            footer.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            footer.BackColor = PanelBackground;
            // Divider along the top edge, inset by OuterMargin on both sides.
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
            // Text comes straight from releaseInfo.Version with a v prefix.
            version.Text = "Version v" + releaseInfo.Version;
            StyleNote(version);
            footer.Controls.Add(version);

            Button button = new Button();
            // Right-aligned at the current width: for a 600-wide client, Left = 600 - 28 - 112 =
            // 460.
            button.Left = form.ClientSize.Width - OuterMargin - 112;
            button.Top = 0;
            button.Width = 112;
            button.Height = 30;
            button.Name = "whatsNewButton";
            button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            button.Font = CreateButtonFont(ButtonFontSize);
            button.UseCompatibleTextRendering = false;
            button.Text = "What's New";
            // Opens the release notes modally over this form.
            button.Click += delegate { ShowWhatsNew(form, releaseInfo); };
            footer.Controls.Add(button);
            // Styled directly because ApplyFonts may already have run for this form and would not
            // reach the button otherwise.
            StyleButton(button);

            form.Controls.Add(footer);
            // Only when the tool set no minimum: the smaller of the current outer size and 480 x
            // 320 on each axis, so a 700 x 500 window gets 480 x 320 and a 400 x 300 one keeps 400
            // x 300.
            if (form.MinimumSize.IsEmpty)
            {
                form.MinimumSize = new Size(Math.Min(form.Width, 480), Math.Min(form.Height, 320));
            }
        }

        /// <summary>
        /// Modal release-notes window centered on the owner; the caption shows the tool name with a
        /// suffix and the body lists every release built by BuildReleaseText.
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
                // ConfigureToolForm only grows the height, so this is 560 - 56 = 504.
                title.Width = form.ClientSize.Width - 56;
                title.Height = 30;
                title.Name = "releaseTitle";
                title.Text = releaseInfo.ToolName;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                Label installed = new Label();
                installed.Left = OuterMargin;
                installed.Top = 62;
                installed.Width = 300;
                installed.Height = 22;
                installed.Name = "releaseVersion";
                installed.Text = "Current version v" + releaseInfo.Version;
                installed.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleSectionTitle(installed);
                form.Controls.Add(installed);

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

                Button button = new Button();
                button.Left = form.ClientSize.Width - OuterMargin - 96;
                // Uses the literal 420, not the grown client height: Top 362 becomes 410 after the
                // shift, leaving 28 pixels under the button in the 468-high client.
                button.Top = 420 - OuterMargin - 30;
                button.Width = 96;
                button.Height = 30;
                button.Name = "closeButton";
                button.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                button.Font = CreateButtonFont(ButtonFontSize);
                button.UseCompatibleTextRendering = false;
                button.Text = "Close";
                button.DialogResult = DialogResult.OK;
                form.Controls.Add(button);

                ApplyFonts(form);
                EnableResponsiveForm(form, new Size(500, 400));
                form.AcceptButton = button;
                // Enter and Escape both close through the same button.
                form.CancelButton = button;
                form.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Lists releases in the order the collection yields them, separated by a blank line: a
        /// header line with version and date, then one dash line per change. The month abbreviation
        /// follows the current culture. TrimEnd drops the trailing newline, and no releases gives
        /// an empty string.
        /// </summary>
        private static string BuildReleaseText(ToolReleaseInfo releaseInfo)
        {
            StringBuilder text = new StringBuilder();
            foreach (ToolRelease release in releaseInfo.Releases)
            {
                // Blank line only between releases, never before the first.
                if (text.Length > 0)
                {
                    text.AppendLine();
                }

                text.Append("Version v");
                text.Append(release.Version);
                text.Append("  |  ");
                text.AppendLine(release.Date.ToString("dd MMM yyyy"));
                foreach (string change in release.Changes)
                {
                    text.Append("- ");
                    text.AppendLine(change);
                }
            }

            return text.ToString().TrimEnd();
        }
        // Loads shared support images from the installation folder; returns null when the file is absent.
        public static Image LoadImageFromAssemblyFolder(string fileName)
        {
            // Any failure, including an unreadable or non-image file, returns null.
            try
            {
                string folder = GetAssemblyFolder();
                if (folder == null)
                {
                    return null;
                }

                string imagePath = Path.Combine(folder, fileName);
                if (!File.Exists(imagePath))
                {
                    return null;
                }

                // FileShare.ReadWrite lets the read succeed while another process has the file
                // open for writing.
                using (FileStream stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Image image = Image.FromStream(stream))
                {
                    // Copying into a new Bitmap lets the stream and the decoded image both be
                    // disposed, so the returned image doesn't keep the file open; the caller owns
                    // the Bitmap.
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
        /// Tries three files in a fixed order and returns the first that loads; null when none do.
        /// </summary>
        public static Image LoadMainLogo()
        {
            Image engineeringTransparent = LoadImageFromAssemblyFolder("ZalnetraLogoEngineeringTransparent.png");
            if (engineeringTransparent != null)
            {
                return engineeringTransparent;
            }

            Image engineeringMark = LoadImageFromAssemblyFolder("ZalnetraLogoEngineeringWhite.png");
            if (engineeringMark != null)
            {
                return engineeringMark;
            }

            return LoadImageFromAssemblyFolder("ZalnetraLogoTransparent.png");
        }

        /// <summary>
        /// Two side-layout files first, then the whole LoadMainLogo chain.
        /// </summary>
        public static Image LoadHeaderLogo()
        {
            Image sideTransparent = LoadImageFromAssemblyFolder("ZalnetraLogoEngineeringSideTransparent.png");
            if (sideTransparent != null)
            {
                return sideTransparent;
            }

            Image sideMark = LoadImageFromAssemblyFolder("ZalnetraLogoEngineeringSide.png");
            if (sideMark != null)
            {
                return sideMark;
            }

            return LoadMainLogo();
        }
        /// <summary>
        /// Blank or whitespace names give a fixed default caption; otherwise the trimmed name gets
        /// a fixed prefix.
        /// </summary>
        private static string GetToolWindowTitle(string toolName)
        {
            if (string.IsNullOrWhiteSpace(toolName))
            {
                return "ZENTANOR | ZALNETRA Revit Center";
            }

            return "ZENTANOR | " + toolName.Trim();
        }

        // Every existing tool keeps its original controls and handlers.  This chrome is added after
        // initialization and simply translates the content beneath a independently painted header,
        // preserving all of each tool's existing button positions and behavior.
        private static void AddWindowChrome(Form form, string toolName)
        {
            // Starts at (1,1) inside the one-pixel form padding and is HeaderHeight - 1 = 47 high,
            // so its bottom line sits just above row 48 where the shifted content begins; width is
            // the client width minus the two border pixels.
            Panel header = new Panel();
            header.Name = "__zentanorHeader";
            header.Left = 1;
            header.Top = 1;
            header.Width = form.ClientSize.Width - 2;
            header.Height = HeaderHeight - 1;
            header.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            header.BackColor = PanelBackground;
            // Header and its labels all start a window drag, since the form has no native caption
            // to grab.
            header.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };

            Label mark = new Label();
            mark.Name = "__zentanorMark";
            mark.Left = 16;
            mark.Top = 8;
            mark.Height = 24;
            mark.Text = "ZENTANOR";
            mark.Font = CreateBrandFont(13f, FontStyle.Regular);
            // Width fitted to the measured text so the divider can follow the mark exactly.
            mark.Width = TextRenderer.MeasureText(mark.Text, mark.Font).Width;
            mark.ForeColor = Accent;
            mark.TextAlign = ContentAlignment.MiddleLeft;
            mark.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };
            header.Controls.Add(mark);

            Panel divider = new Panel();
            divider.Name = "__zentanorDivider";
            // Divider 6 pixels right of the mark; title and subtitle start 14 pixels after it.
            divider.Left = mark.Right + 6;
            divider.Top = 11;
            divider.Width = 1;
            divider.Height = 25;
            divider.BackColor = BorderStrong;
            header.Controls.Add(divider);

            Label title = new Label();
            title.Name = "__zentanorTitle";
            title.Left = divider.Left + 14;
            title.Top = 1 + 4;
            // At least 160 wide; a 600-wide client gives 410.
            title.Width = Math.Max(160, form.ClientSize.Width - 190);
            title.Height = 22;
            title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Blank names fall back to a default; names are shown trimmed and upper-cased.
            title.Text = string.IsNullOrWhiteSpace(toolName)
                ? "ZALNETRA REVIT CENTER"
                : toolName.Trim().ToUpperInvariant();
            title.Font = CreateBrandFont(ToolTitleFontSize, FontStyle.Regular);
            title.ForeColor = TextPrimary;
            title.TextAlign = ContentAlignment.BottomLeft;
            title.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };
            header.Controls.Add(title);

            Label poweredBy = new Label();
            poweredBy.Name = "__zentanorPoweredBy";
            poweredBy.Left = divider.Left + 14;
            poweredBy.Top = 27;
            poweredBy.Width = title.Width;
            poweredBy.Height = 17;
            poweredBy.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            poweredBy.Text = "POWERED BY ZALNETRA";
            poweredBy.Font = CreateTextFont(NoteFontSize);
            poweredBy.ForeColor = TextMuted;
            poweredBy.MouseDown += delegate(object sender, MouseEventArgs args) { BeginWindowDrag(form, args); };
            header.Controls.Add(poweredBy);

            Button close = new Button();
            close.Name = "__zentanorClose";
            // 32-pixel button ending 13 pixels from the right edge (width - 45 + 32), anchored
            // right so it follows resizing.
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
            // Kept out of the tab order so Tab cycles only through the tool's own controls.
            close.TabStop = false;
            // On a modal dialog Close yields DialogResult.Cancel, which is why Confirm returns
            // false for it.
            close.Click += delegate { form.Close(); };
            header.Controls.Add(close);

            header.Paint += delegate(object sender, PaintEventArgs args)
            {
                using (Pen accent = new Pen(Accent))
                using (Pen border = new Pen(Border))
                {
                    // Accent stripe along the top is a third of the header width, capped at 210:
                    // 600 wide gives 200, 900 wide gives 210.
                    args.Graphics.DrawLine(accent, 0, 0, Math.Min(210, header.Width / 3), 0);
                    args.Graphics.DrawLine(border, 0, header.Height - 1, header.Width, header.Height - 1);
                }
            };

            form.Controls.Add(header);
            // Moves the header to the top of the z-order so the tool's controls never draw over
            // it.
            header.BringToFront();
        }

        /// <summary>
        /// Runs once per form, recorded in finalizedForms; later calls return immediately.
        /// </summary>
        private static void FinalizeToolForm(Form form)
        {
            if (form == null || finalizedForms.Contains(form))
            {
                return;
            }

            finalizedForms.Add(form);
            // Tool-chrome controls are separate from the tool's own authored layout. Shift the tool's own
            // controls below the header once.
            foreach (Control child in form.Controls)
            {
                if (!IsChromeControl(child))
                {
                    // Only top-level controls move; their children move with them. Example: a
                    // label authored at Top 24 ends at 72.
                    child.Top += HeaderHeight;
                }
            }

            // Looked up by name; a form without the header skips this step.
            Control headerControl = form.Controls["__zentanorHeader"];
            if (headerControl != null)
            {
                // Reasserted after the shift so the header stays first in the z-order.
                headerControl.BringToFront();
            }
        }
        private static bool IsChromeControl(Control control)
        {
            // Chrome controls are recognised only by the "__zentanor" name prefix, so a tool control
            // named that way would also be skipped by theming and the header shift.
            return control != null && control.Name != null && control.Name.StartsWith("__zentanor", StringComparison.Ordinal);
        }
        /// <summary>
        /// Starts a manual move on a left press: stores cursor and window positions, captures the
        /// mouse on the form so its MouseMove and MouseUp events receive the drag, and moves the
        /// window by the cursor delta. Example: form at (100,100), press at (300,200), cursor now
        /// at (350,260) moves the form to (150,160). Other buttons are ignored.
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
            // Declared before assignment so each delegate can unsubscribe both handlers on
            // release.
            MouseEventHandler move = null;
            MouseEventHandler up = null;
            move = delegate(object sender, MouseEventArgs moveArgs)
            {
                Point cursor = Cursor.Position;
                form.Location = new Point(windowOrigin.X + cursor.X - origin.X, windowOrigin.Y + cursor.Y - origin.Y);
            };
            // Mouse up removes both handlers and releases capture, so each drag leaves nothing
            // attached.
            up = delegate(object sender, MouseEventArgs mouseArgs)
            {
                form.MouseMove -= move;
                form.MouseUp -= up;
                form.Capture = false;
            };
            form.MouseMove += move;
            form.MouseUp += up;
        }

        // Button chrome is drawn directly rather than inheriting the host's rectangular visual theme.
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
            button.Padding = new Padding(5, 0, 5, 0);

            // Role comes from the caption at styling time, so changing Text later doesn't restyle.
            // Primary captions include OK, Run, Apply and Save; danger captions contain delete,
            // uninstall or remove, or are stop phrases.
            bool primary = IsPrimaryButton(button);
            bool danger = IsDangerButton(button);
            // Primary wins over danger: a primary caption always gets the accent fill, and danger
            // only changes the text and border color of a secondary button.
            Color idleBack = primary ? Accent : RaisedBackground;
            Color idleText = primary ? CurrentPalette.PrimaryButtonText : danger ? Danger : TextPrimary;
            Color idleBorder = primary ? Accent : danger ? Danger : BorderStrong;
            button.BackColor = idleBack;
            button.ForeColor = idleText;
            // Removes any shaped region so the button stays rectangular, and the SizeChanged hook
            // repeats this on every resize.
            ClearButtonRegion(button);

            // Handlers are added once and capture primary and the idle colors from this first
            // call, so a later restyle under another theme changes the current colors while hover,
            // leave and paint keep the first values.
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
                    // Disabled buttons rest on the panel background rather than their idle fill.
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
                    // Owner drawing on top of the flat button's own painting.
                    DrawButton(button, args.Graphics, idleBorder, idleText);
                };
                button.Disposed += delegate { styledButtons.Remove(button); };
            }
        }

        // Disabled checks and radio buttons repaint their text in the muted color.
        private static void StyleChoice(ButtonBase choice)
        {
            if (choice == null)
            {
                return;
            }

            RadioButton radio = choice as RadioButton;
            CheckBox check = choice as CheckBox;
            // Choices shown as toggle buttons get the brand button font; ordinary ones get the
            // body font.
            bool buttonAppearance = (radio != null && radio.Appearance == Appearance.Button) || (check != null && check.Appearance == Appearance.Button);
            choice.Font = buttonAppearance ? CreateButtonFont(ButtonFontSize) : CreateTextFont(DefaultFontSize);
            choice.ForeColor = TextPrimary;
            choice.FlatStyle = FlatStyle.Flat;
            choice.FlatAppearance.BorderColor = BorderStrong;
            choice.UseCompatibleTextRendering = false;

            // Paint and Disposed handlers attached once per control.
            if (!styledChoices.Contains(choice))
            {
                styledChoices.Add(choice);
                choice.Paint += delegate(object sender, PaintEventArgs args)
                {
                    if (choice.Enabled)
                    {
                        return;
                    }

                    // Pinned choices measure the real check box glyph plus 3 pixels; others assume
                    // a 20-pixel glyph area. Radio buttons use the check box glyph size too.
                    int glyphWidth = monochromeTextControls.ContainsKey(choice)
                        ? CheckBoxRenderer.GetGlyphSize(args.Graphics, CheckBoxState.UncheckedNormal).Width + 3
                        : 20;
                    // Text area starts after the glyph and spans the rest of the control, at least
                    // one pixel wide.
                    Rectangle textBounds = new Rectangle(glyphWidth, 0, Math.Max(1, choice.Width - glyphWidth), choice.Height);
                    // Background from the parent, or WindowBackground when unparented, to erase
                    // the default disabled text before redrawing.
                    using (SolidBrush background = new SolidBrush(choice.Parent == null ? WindowBackground : choice.Parent.BackColor))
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
        }

        /// <summary>
        /// Repaints the whole button: a filled rectangle with a one-pixel border, then the caption
        /// centered on one line with an ellipsis when it doesn't fit.
        /// </summary>
        private static void DrawButton(Button button, Graphics graphics, Color idleBorder, Color idleText)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            // Disabled buttons ignore BackColor and the role colors and use the panel background,
            // DisabledText and the plain Border color.
            Color background = button.Enabled ? button.BackColor : PanelBackground;
            Color text = button.Enabled ? idleText : CurrentPalette.DisabledText;
            // A pinned text color wins even over the disabled color.
            if (monochromeTextControls.ContainsKey(button))
            {
                text = button.ForeColor;
            }
            Color border = button.Enabled ? idleBorder : Border;
            using (SolidBrush brush = new SolidBrush(background))
            using (Pen pen = new Pen(border))
            {
                // Width - 1 and Height - 1 keep the outline inside the button.
                Rectangle rectangle = new Rectangle(0, 0, Math.Max(0, button.Width - 1), Math.Max(0, button.Height - 1));
                graphics.FillRectangle(brush, rectangle);
                graphics.DrawRectangle(pen, rectangle);
            }

            // Inset 7 pixels on each side and 2 at top and bottom: a 96 x 30 button draws its text
            // in (7, 2, 82, 26).
            Rectangle textBounds = new Rectangle(7, 2, Math.Max(1, button.Width - 14), Math.Max(1, button.Height - 4));
            using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap))
            using (SolidBrush textBrush = new SolidBrush(text))
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                format.Trimming = StringTrimming.EllipsisCharacter;
                // An ampersand in the caption underlines the next character instead of being
                // drawn.
                format.HotkeyPrefix = HotkeyPrefix.Show;
                graphics.DrawString(button.Text, button.Font, textBrush, textBounds, format);
            }
        }

        /// <summary>
        /// Detaches the region before disposing it; a null region means a plain rectangle.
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
        /// Exact match after trimming and lower-casing, so " Save " counts but "Save As" does not.
        /// </summary>
        private static bool IsPrimaryButton(Button button)
        {
            string label = (button.Text ?? string.Empty).Trim().ToLowerInvariant();
            return label == "run" || label == "export" || label == "install / update" || label == "install" || label == "update" || label == "download & install" || label == "check now" || label == "ok" || label == "apply" || label == "save" || label == "save changes";
        }

        /// <summary>
        /// Substring match for delete, uninstall and remove, so "Remove item" is a danger button;
        /// stop counts only as the whole caption or its first word, so "Stop" and "Stop export"
        /// match but "Stopwatch" doesn't.
        /// </summary>
        private static bool IsDangerButton(Button button)
        {
            string label = (button.Text ?? string.Empty).Trim().ToLowerInvariant();
            return label.Contains("delete") || label.Contains("uninstall") || label.Contains("remove") || label == "stop" || label.StartsWith("stop ", StringComparison.Ordinal);
        }

        /// <summary>
        /// Note role gives NoteFontSize; anything else, including null, gives DefaultFontSize.
        /// </summary>
        private static float GetBodyFontSize(Control control)
        {
            TextRole role;
            return control != null && textRoles.TryGetValue(control, out role) && role == TextRole.Note
                ? NoteFontSize
                : DefaultFontSize;
        }

        /// <summary>
        /// Color follows the font set earlier in the pass: up to 10.2 points gives TextMuted, a
        /// label under 11.8 points in the bundled brand family gives Accent, and everything else
        /// TextPrimary. So a 10-point label is muted, an 11-point brand label is Accent, and an
        /// 11-point body label or 12-point title is TextPrimary.
        /// </summary>
        private static Color GetControlTextColor(Control control)
        {
            if (control != null && control.Font != null && control.Font.Size <= NoteFontSize + 0.2f)
            {
                return TextMuted;
            }

            Label label = control as Label;
            if (label != null && label.Font != null && label.Font.Size < 11.8f)
            {
                // Compared by family name, ignoring case; if the bundled font didn't load, no
                // label gets Accent here.
                FontFamily brandFamily = GetButtonFontFamily();
                if (brandFamily != null && string.Equals(label.Font.FontFamily.Name, brandFamily.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // Semantic section headings rather than every secondary 10 px label.
                    return Accent;
                }
            }

            return TextPrimary;
        }

        /// <summary>
        /// Same folder lookup and failure handling as LoadImageFromAssemblyFolder; every failure
        /// gives null.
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

                string iconPath = Path.Combine(folder, fileName);
                if (!File.Exists(iconPath))
                {
                    return null;
                }

                using (FileStream stream = new FileStream(iconPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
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
        /// Folder of this assembly's file; image, icon and font lookups all resolve relative to it.
        /// </summary>
        private static string GetAssemblyFolder()
        {
            string assemblyPath = Assembly.GetExecutingAssembly().Location;
            return Path.GetDirectoryName(assemblyPath);
        }

        /// <summary>
        /// Decides the palette in priority order: the theme environment variable when it says light
        /// or dark in any case, then the Revit UI theme, then the Windows AppsUseLightTheme value.
        /// Any other variable value, including none, falls through to the next source.
        /// </summary>
        private static bool DetectLightTheme()
        {
            string theme = System.Environment.GetEnvironmentVariable("ZENTANOR_UI_THEME");
            if (string.Equals(theme, "light", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(theme, "dark", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            bool? revitLightTheme = TryDetectRevitLightTheme();
            if (revitLightTheme.HasValue)
            {
                return revitLightTheme.Value;
            }

            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", false))
                {
                    object value = key == null ? null : key.GetValue("AppsUseLightTheme");
                    // A missing key or value counts as light, as does any nonzero value; only 0
                    // means dark.
                    return value == null || Convert.ToInt32(value) != 0;
                }
            }
            catch
            {
                // Registry failures also default to light.
                return true;
            }
        }

        /// <summary>
        /// Returns true or false when the loaded Revit assemblies answer, null when they can't. An
        /// API assembly with major version 1 through 23 gives light outright; otherwise the static
        /// CurrentTheme property of UIThemeManager is read by reflection, so a host without that
        /// type or property gives null rather than an error.
        /// </summary>
        private static bool? TryDetectRevitLightTheme()
        {
            try
            {
                Assembly revitApi = FindLoadedAssembly("RevitAPI");
                Version revitApiVersion = revitApi == null ? null : revitApi.GetName().Version;
                if (revitApiVersion != null && revitApiVersion.Major > 0 && revitApiVersion.Major < 24)
                {
                    return true;
                }

                Assembly revitApiUi = FindLoadedAssembly("RevitAPIUI");
                Type uiThemeManager = revitApiUi == null ? null : revitApiUi.GetType("Autodesk.Revit.UI.UIThemeManager", false);
                PropertyInfo property = uiThemeManager == null ? null : uiThemeManager.GetProperty("CurrentTheme", BindingFlags.Public | BindingFlags.Static);
                object theme = property == null ? null : property.GetValue(null, null);
                // Compared as text, so any theme other than Light counts as dark.
                return theme == null ? null : new bool?(string.Equals(theme.ToString(), "Light", StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                // Any exception means unknown, letting DetectLightTheme fall back to the registry.
                return null;
            }
        }

        /// <summary>
        /// Linear scan of assemblies already loaded in this AppDomain, returning the first
        /// case-insensitive simple-name match; nothing new is loaded.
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

        // The private font collection is kept alive for the process lifetime.
        private static FontFamily GetButtonFontFamily()
        {
            // Cached after the first successful load; a missing file or a failure isn't cached, so
            // the lookup repeats on the next call.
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

                string fontPath = Path.Combine(folder, "Sansation_Regular.ttf");
                if (!File.Exists(fontPath))
                {
                    return null;
                }

                // Stored in a static field so the family taken from it stays usable for later
                // fonts.
                buttonFonts = new PrivateFontCollection();
                buttonFonts.AddFontFile(fontPath);
                // Only the first family in the file is used.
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
        /// Collection backing buttonFontFamily; nothing here disposes it.
        /// </summary>
        private static PrivateFontCollection buttonFonts;
        /// <summary>
        /// Cached brand family, null until the font file loads.
        /// </summary>
        private static FontFamily buttonFontFamily;

        /// <summary>
        /// Subclasses a TextBox handle so that, while the box is disabled, its text is painted
        /// again in ForeColor over BackColor after the default painting. Enabled and password boxes
        /// keep the default painting. The handle is rebound on HandleCreated and released when the
        /// handle is destroyed or the box disposed.
        /// </summary>
        private sealed class DisabledTextWindow : NativeWindow
        {
            private readonly TextBox field;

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
                // Acts only after the default handler has run, and only for message 0x000F and
                // WM_PRINTCLIENT.
                if (message.Msg != 0x000F && message.Msg != 0x0317 /* WM_PRINTCLIENT */)
                {
                    return;
                }

                if (message.Msg == 0x0317 && (message.LParam.ToInt64() & 0x00000004L) == 0L)
                {
                    // WM_PRINTCLIENT without a client-area request is left alone.
                    return;
                }

                // Password boxes are skipped so masked text is never replaced by the real text.
                if (field.Enabled || field.IsDisposed || field.UseSystemPasswordChar || field.PasswordChar != 0)
                {
                    return;
                }

                // For WM_PRINTCLIENT the device context arrives in WParam; the other message, or a
                // zero WParam, draws through CreateGraphics.
                using (Graphics graphics = message.Msg == 0x000F || message.WParam == IntPtr.Zero ? field.CreateGraphics() : Graphics.FromHdc(message.WParam))
                {
                    Rectangle bounds = field.ClientRectangle;
                    // Inset by the border thickness: none 0, FixedSingle 1, Fixed3D the system 3-D
                    // border width.
                    int border = field.BorderStyle == BorderStyle.None ? 0 : field.BorderStyle == BorderStyle.FixedSingle ? 1 : SystemInformation.Border3DSize.Width;
                    bounds.Inflate(-border, -border);
                    // Nothing to draw in so small an area.
                    if (bounds.Width <= 2 || bounds.Height <= 0)
                    {
                        return;
                    }

                    // The clip keeps the fill and text inside the inner area so the border stays
                    // intact.
                    graphics.SetClip(bounds, CombineMode.Intersect);
                    using (Brush background = new SolidBrush(field.BackColor))
                    {
                        graphics.FillRectangle(background, bounds);
                    }

                    // One more pixel off each side before drawing text.
                    bounds.Inflate(-1, 0);
                    TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;
                    // Multiline boxes wrap; single-line boxes draw one vertically centered line.
                    flags |= field.Multiline ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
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
            }
        }

        /// <summary>
        /// Hooks a borderless form's handle and answers hit tests near the client edges with edge
        /// and corner codes, so Windows lets the user resize a window that has no frame.
        /// </summary>
        private sealed class BorderlessResizeWindow : NativeWindow
        {
            private const int WmNcHitTest = 0x0084, HtClient = 1;
            private const int HtLeft = 10, HtRight = 11, HtTop = 12, HtTopLeft = 13, HtTopRight = 14, HtBottom = 15, HtBottomLeft = 16, HtBottomRight = 17;
            private readonly Form form;
            public BorderlessResizeWindow(Form form) { this.form = form; }
            /// <summary>
            /// Binds to the form's current handle; returns early when there is no handle or it is
            /// already bound, and releases any old handle first.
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
            protected override void WndProc(ref Message message)
            {
                base.WndProc(ref message);
                // Only plain client hits of a normal-state window are changed; maximized or
                // minimized windows and hits on other areas keep the default answer.
                if (message.Msg != WmNcHitTest || form == null || form.WindowState != FormWindowState.Normal || (int)message.Result != HtClient)
                {
                    return;
                }
                long raw = message.LParam.ToInt64();
                // Screen coordinates are the low and high 16-bit words of LParam, cast to short so
                // positions left of or above the primary monitor stay negative.
                Point screen = new Point((short)(raw & 0xffff), (short)((raw >> 16) & 0xffff));
                Point client = form.PointToClient(screen);
                // Grab band is half the font height clamped to 8..16 pixels: a 15-pixel font gives
                // 8, 20 gives 10, 40 gives 16.
                int corner = Math.Max(8, Math.Min(16, form.Font.Height / 2));
                bool left = client.X >= 0 && client.X < corner;
                // Right band covers the last corner pixels: for a 600-wide client and a band of
                // 10, X from 590 to 599.
                bool right = client.X < form.ClientSize.Width && !(client.X < form.ClientSize.Width - corner);
                bool top = client.Y >= 0 && client.Y < corner;
                bool bottom = client.Y < form.ClientSize.Height && !(client.Y < form.ClientSize.Height - corner);
                // Corners are tested before edges, so a point in two bands resizes diagonally.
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
        /// Seventeen named colors set only by the constructor and never changed afterwards.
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
        /// Draws the image aspect-fit and centered with high-quality interpolation instead of the
        /// base drawing; without an image it paints as a normal PictureBox.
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

                // Background first, so transparent image areas and the bands beside the image show
                // BackColor or the parent.
                base.OnPaintBackground(e);
                e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                e.Graphics.SmoothingMode = SmoothingMode.HighQuality;

                Rectangle zoomedBounds = GetZoomRectangle(Image.Size, ClientRectangle);
                e.Graphics.DrawImage(Image, zoomedBounds);
            }

            /// <summary>
            /// Largest rectangle with the image's aspect ratio that fits bounds, centered. Example:
            /// a 400 x 100 image in 200 x 100 bounds fits the width, giving 200 x 50 at top offset
            /// 25. An empty image or empty bounds returns bounds unchanged.
            /// </summary>
            private static Rectangle GetZoomRectangle(Size imageSize, Rectangle bounds)
            {
                if (imageSize.Width <= 0 || imageSize.Height <= 0 || bounds.Width <= 0 || bounds.Height <= 0)
                {
                    return bounds;
                }

                double imageAspect = (double)imageSize.Width / (double)imageSize.Height;
                double boundsAspect = (double)bounds.Width / (double)bounds.Height;
                int drawWidth;
                int drawHeight;

                if (imageAspect > boundsAspect)
                {
                    drawWidth = bounds.Width;
                    // Truncated to int, so the drawn size can be a pixel short of exact.
                    drawHeight = (int)(bounds.Width / imageAspect);
                }
                else
                {
                    drawHeight = bounds.Height;
                    drawWidth = (int)(bounds.Height * imageAspect);
                }

                int drawLeft = bounds.Left + (bounds.Width - drawWidth) / 2;
                int drawTop = bounds.Top + (bounds.Height - drawHeight) / 2;
                return new Rectangle(drawLeft, drawTop, drawWidth, drawHeight);
            }
        }
    }
}
