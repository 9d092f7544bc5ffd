/*
 * Gives borderless tool windows a shared look: one of two fixed colour palettes, chosen by theme
 * detection on every read, custom header chrome with drag and edge resizing, styled buttons and
 * text, and ready-made message, report, confirm and release-history dialogs. A form goes through
 * ConfigureToolForm first, which grows it by the header height and adds the header. Next the
 * caller adds content controls at coordinates measured from the top of the content area, then
 * calls ApplyFonts, whose one-time FinalizeToolForm pass moves that content down below the header.
 * Static maps and sets keyed by control or form record what is already wired, so handlers are
 * attached once, and entries are dropped on Disposed or FormClosed. Two NativeWindow subclasses
 * hook window messages: one repaints disabled text boxes and the other turns the edges of a
 * borderless form into resize zones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        /// <summary>
        /// Point sizes. GetControlTextColor compares a control's font against NoteFontSize and
        /// ToolTitleFontSize with 0.2 points of slack, so these values also decide the text colour.
        /// </summary>
        public const float ToolTitleFontSize = 12.0f;
        public const float DefaultFontSize = 11.0f;
        public const float NoteFontSize = 10.0f;
        public const float ButtonFontSize = 10.0f;
        /// <summary>
        /// Height added above the content of every configured form for the chrome header.
        /// FinalizeToolForm moves content down by the same amount, while the header panel is one
        /// pixel shorter (47) because it starts at y = 1 inside the one-pixel frame.
        /// </summary>
        public const int HeaderHeight = 48;
        /// <summary>
        /// Extra client height that AddVersionFooter appends for the version rail below existing
        /// content.
        /// </summary>
        private const int VersionFooterHeight = 58;
        private const int ButtonCut = 8;
        /// <summary>
        /// Role recorded by the Style helpers for each styled control and read by GetBodyFontSize;
        /// a Disposed handler removes the entry, so disposed controls do not stay in the map.
        /// </summary>
        private static readonly Dictionary<Control, TextRole> textRoles =
            new Dictionary<Control, TextRole>();

        /// <summary>
        /// Forms that already received the header and the height increase, so a repeated
        /// ConfigureToolForm call only reapplies the title, font and colours.
        /// </summary>
        private static readonly HashSet<Form> configuredForms =
            new HashSet<Form>();

        /// <summary>
        /// Forms whose content has already been moved below the header; it blocks a second move and
        /// tells AddVersionFooter which coordinate system to use for its footer.
        /// </summary>
        private static readonly HashSet<Form> finalizedForms =
            new HashSet<Form>();

        /// <summary>
        /// Buttons whose hover, enable, size and paint handlers are already attached; restyling a
        /// button in this set only updates its properties.
        /// </summary>
        private static readonly HashSet<Button> styledButtons =
            new HashSet<Button>();

        /// <summary>
        /// Choice controls whose disabled-caption paint handler is already attached, removed again
        /// on Disposed.
        /// </summary>
        private static readonly HashSet<ButtonBase> styledChoices =
            new HashSet<ButtonBase>();
        /// <summary>
        /// Target text colour for each control switched to monochrome text. Being in this map also
        /// changes how DrawButton and the choice painter pick the text colour of disabled controls.
        /// </summary>
        private static readonly Dictionary<Control, Color>
            monochromeTextControls = new Dictionary<Control, Color>();
        /// <summary>
        /// Re-entrancy guard. Setting ForeColor inside SetMonochromeTextColor raises
        /// ForeColorChanged, which calls back into it; membership here makes that nested call
        /// return at once.
        /// </summary>
        private static readonly HashSet<Control>
            updatingTextControls = new HashSet<Control>();
        /// <summary>
        /// One edge-resize hook per form, reused when the handle is recreated, and detached and
        /// removed when the form closes.
        /// </summary>
        private static readonly Dictionary<Form, BorderlessResizeWindow>
            resizeWindows = new Dictionary<Form, BorderlessResizeWindow>();
        /// <summary>
        /// The seventeen colours are positional and must follow the ThemePalette constructor order:
        /// four backgrounds, two borders, three text colours, accent and its hover, positive,
        /// danger, primary button text, secondary hover, disabled text and close hover.
        /// </summary>
        private static readonly ThemePalette DarkPalette =
            new ThemePalette(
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
        /// Same argument order as DarkPalette; CurrentPalette picks between the two on every
        /// access.
        /// </summary>
        private static readonly ThemePalette LightPalette =
            new ThemePalette(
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
        /// Each colour property re-runs theme detection on every read, so two reads can differ if
        /// the environment variable, host theme or registry value changes in between. Controls keep
        /// whatever colour they were given when they were styled.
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
        /// Pure black or white rather than a palette colour: black in the light theme, white in the
        /// dark one.
        /// </summary>
        public static Color ReadableText
        {
            get { return IsLightTheme ? Color.Black : Color.White; }
        }

        /// <summary>
        /// Applies the theme's plain black or white to the control and its whole subtree.
        /// </summary>
        public static void UseMonochromeText(Control control)
        {
            UseMonochromeText(control, ReadableText);
        }

        /// <summary>
        /// Stores the target colour, and wires handlers only on the first visit to a control; later
        /// calls just update the stored colour and apply it again. ForeColorChanged snaps any other
        /// colour back to the target. EnabledChanged repaints so PaintMonochromeText can redraw
        /// disabled labels and group captions. Null or disposed controls are ignored.
        /// </summary>
        private static void UseMonochromeText(Control control, Color text)
        {
            if (control == null || control.IsDisposed)
                return;

            bool tracked = monochromeTextControls.ContainsKey(control);
            monochromeTextControls[control] = text;

            if (!tracked)
            {
                control.ForeColorChanged += delegate
                {
                    SetMonochromeTextColor(control);
                };
                control.ControlAdded += delegate(
                    object sender, ControlEventArgs args)
                {
                    // Controls added later get the treatment too, using the parent's ForeColor at
                    // that moment, which is normally the parent's own target.
                    UseMonochromeText(args.Control, control.ForeColor);
                };
                control.EnabledChanged += delegate
                {
                    control.Invalidate();
                };
                control.Paint += PaintMonochromeText;
                control.Disposed += delegate
                {
                    monochromeTextControls.Remove(control);
                };
                // A window hook repaints a disabled text box's text in its tracked colour. The
                // instance is not stored anywhere; it stays reachable through the handlers it
                // attaches to the box.
                if (control is TextBox)
                    new DisabledTextWindow((TextBox)control);

                DataGridView grid = control as DataGridView;
                if (grid != null)
                {
                    // Cell styles are formatted per paint, so the grid's current ForeColor is
                    // pushed into each cell, selected cells included.
                    grid.CellFormatting += delegate(
                        object sender, DataGridViewCellFormattingEventArgs args)
                    {
                        args.CellStyle.ForeColor = grid.ForeColor;
                        args.CellStyle.SelectionForeColor = grid.ForeColor;
                    };
                }
            }

            // Applied after wiring so the colour takes effect now. Children get the same target
            // through recursion, not their own ambient colour.
            SetMonochromeTextColor(control);
            foreach (Control child in control.Controls)
                UseMonochromeText(child, text);
        }

        /// <summary>
        /// Forces the stored target onto one control. Comparing ToArgb values skips the assignment
        /// when only the Color's name differs. LinkLabel state colours and the grid's default and
        /// header styles are separate properties from ForeColor, so they are set too.
        /// </summary>
        private static void SetMonochromeTextColor(Control control)
        {
            // Add returns false when this control is already being updated, which ends the
            // ForeColorChanged echo caused by the assignment below.
            if (!updatingTextControls.Add(control))
                return;
            try
            {
                Color target;
                // Controls not in the map are left alone, for example after their entry was
                // removed on Disposed.
                if (!monochromeTextControls.TryGetValue(control, out target))
                    return;

                Color current = control.ForeColor;
                if (current.ToArgb() != target.ToArgb())
                    control.ForeColor = target;

                LinkLabel link = control as LinkLabel;
                if (link != null)
                {
                    link.ActiveLinkColor = link.VisitedLinkColor =
                        link.DisabledLinkColor = link.LinkColor = target;
                }

                DataGridView grid = control as DataGridView;
                if (grid != null)
                {
                    grid.ColumnHeadersDefaultCellStyle.ForeColor = target;
                    grid.ColumnHeadersDefaultCellStyle.SelectionForeColor =
                        target;
                    grid.RowHeadersDefaultCellStyle.ForeColor = target;
                    grid.DefaultCellStyle.ForeColor =
                        grid.DefaultCellStyle.SelectionForeColor = target;
                }
            }
            finally
            {
                updatingTextControls.Remove(control);
            }
        }

        /// <summary>
        /// Paint hook added by UseMonochromeText. Group boxes get their caption strip redrawn in
        /// ForeColor, disabled plain labels are repainted in full, and all other controls keep
        /// default rendering.
        /// </summary>
        private static void PaintMonochromeText(object sender,
            PaintEventArgs args)
        {
            Control control = (Control)sender;
            var group = control as GroupBox;
            if (group != null)
            {
                GraphicsState state = args.Graphics.Save();
                try
                {
                    // Clips to the top strip, font height plus 2 pixels, so only the caption line
                    // and the top edge of the frame are redrawn. The rest of the box keeps its
                    // default painting.
                    args.Graphics.SetClip(
                        new Rectangle(0, 0, group.Width,
                            group.Font.Height + 2),
                        CombineMode.Intersect);
                    using (Brush background =
                        new SolidBrush(group.BackColor))
                    {
                        args.Graphics.FillRectangle(background,
                            group.ClientRectangle);
                    }
                    GroupBoxRenderer.DrawGroupBox(args.Graphics,
                        group.ClientRectangle, group.Text, group.Font,
                        group.ForeColor,
                        group.RightToLeft == RightToLeft.Yes
                            ? TextFormatFlags.Right
                              | TextFormatFlags.RightToLeft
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
            // Enabled labels already draw in ForeColor, and link labels take their colours from
            // the link colour properties set earlier, so only disabled plain labels are redrawn.
            if (label == null || label.Enabled || label is LinkLabel)
                return;

            // Re-render disabled literal labels manually. Windows Forms'
            // default disabled color is system gray in both themes.
            Rectangle bounds = label.ClientRectangle;
            using (Brush background = new SolidBrush(label.BackColor))
                args.Graphics.FillRectangle(background, bounds);
            // Text area is the client rectangle minus Padding, clamped so padding larger than the
            // label gives a zero size rather than a negative one.
            bounds = new Rectangle(bounds.Left + label.Padding.Left,
                bounds.Top + label.Padding.Top,
                Math.Max(0, bounds.Width - label.Padding.Horizontal),
                Math.Max(0, bounds.Height - label.Padding.Vertical));

            // Flags rebuild TextAlign. Middle rows add VerticalCenter, Bottom rows add Bottom,
            // Center columns add HorizontalCenter and Right columns add Right, while Top and Left
            // need no flag. MiddleRight, for example, gives WordBreak plus VerticalCenter plus
            // Right.
            TextFormatFlags flags = TextFormatFlags.WordBreak;
            if (label.AutoEllipsis)
                flags |= TextFormatFlags.EndEllipsis;
            if (!label.UseMnemonic)
                flags |= TextFormatFlags.NoPrefix;
            if (label.TextAlign == ContentAlignment.MiddleLeft
                || label.TextAlign == ContentAlignment.MiddleCenter
                || label.TextAlign == ContentAlignment.MiddleRight)
            {
                flags |= TextFormatFlags.VerticalCenter;
            }
            if (label.TextAlign == ContentAlignment.BottomLeft
                || label.TextAlign == ContentAlignment.BottomCenter
                || label.TextAlign == ContentAlignment.BottomRight)
            {
                flags |= TextFormatFlags.Bottom;
            }
            if (label.TextAlign == ContentAlignment.TopCenter
                || label.TextAlign == ContentAlignment.MiddleCenter
                || label.TextAlign == ContentAlignment.BottomCenter)
            {
                flags |= TextFormatFlags.HorizontalCenter;
            }
            if (label.TextAlign == ContentAlignment.TopRight
                || label.TextAlign == ContentAlignment.MiddleRight
                || label.TextAlign == ContentAlignment.BottomRight)
            {
                flags |= TextFormatFlags.Right;
            }
            if (label.RightToLeft == RightToLeft.Yes)
                flags |= TextFormatFlags.RightToLeft;

            TextRenderer.DrawText(args.Graphics, label.Text, label.Font,
                bounds, label.ForeColor, flags);
        }

        /// <summary>
        /// No caching: every read repeats the environment, host and registry checks in
        /// DetectLightTheme.
        /// </summary>
        public static bool IsLightTheme
        {
            get { return DetectLightTheme(); }
        }

        private static ThemePalette CurrentPalette
        {
            get { return DetectLightTheme() ? LightPalette : DarkPalette; }
        }

        /// <summary>
        /// Passing no tool name gives the default window title and header text.
        /// </summary>
        public static void ConfigureToolForm(Form form)
        {
            ConfigureToolForm(form, null);
        }

        public static void ConfigureToolForm(Form form, string toolName)
        {
            ConfigureToolForm(form, toolName, false);
        }

        /// <summary>
        /// The styling lines run on every call. The one-time part, guarded by configuredForms,
        /// grows the client height by HeaderHeight, adds the chrome, enables edge resizing with the
        /// form's current MinimumSize, draws the frame and registers cleanup. Because the height
        /// grows here, callers set ClientSize to the content size first: ShowMessage's 520 x 220
        /// becomes 520 x 268. A null form does nothing.
        /// </summary>
        public static void ConfigureToolForm(Form form, string toolName,
            bool allowMinimize)
        {
            if (form == null)
                return;
            form.Text = GetToolWindowTitle(toolName);
            form.Font = CreateTextFont(DefaultFontSize);
            form.ShowIcon = false;
            form.BackColor = WindowBackground;
            form.ForeColor = TextPrimary;
            // No system frame, so moving, resizing, closing and minimising come from the header
            // and BorderlessResizeWindow.
            form.FormBorderStyle = FormBorderStyle.None;
            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.Padding = new Padding(1);

            // The icon is optional; a missing or unreadable file leaves the form's icon as it was.
            Icon icon = LoadIconFromAssemblyFolder("ZalnetraInstaller.ico");
            if (icon != null)
                form.Icon = icon;

            if (!configuredForms.Contains(form))
            {
                configuredForms.Add(form);
                form.ClientSize = new Size(
                    form.ClientSize.Width,
                    form.ClientSize.Height + HeaderHeight);
                AddWindowChrome(form, toolName, allowMinimize);
                // MinimumSize is applied only when both sides are positive, so a form with no
                // minimum keeps none at this point.
                EnableResponsiveForm(form, form.MinimumSize);
                // One-pixel frame in BorderStrong along the client edge. Width and height minus
                // one keep the right and bottom lines inside the client area, where the one pixel
                // of padding keeps docked content clear of them.
                form.Paint += delegate(object sender, PaintEventArgs args)
                {
                    using (Pen pen = new Pen(BorderStrong))
                    {
                        args.Graphics.DrawRectangle(pen, 0, 0,
                            form.ClientSize.Width - 1,
                            form.ClientSize.Height - 1);
                    }
                };
                // Closing clears every per-form record after releasing the resize hook, so the
                // same Form instance would be treated as new if configured again.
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
        /// Allows maximising and unlimited size, and keeps exactly one BorderlessResizeWindow per
        /// form. The handle events reattach the hook when Windows Forms recreates the handle. The
        /// direct Attach covers a handle that already exists and does nothing when there is none
        /// yet. A null form does nothing.
        /// </summary>
        public static void EnableResponsiveForm(Form form, Size minimumSize)
        {
            if (form == null)
                return;

            if (minimumSize.Width > 0 && minimumSize.Height > 0)
                form.MinimumSize = minimumSize;
            form.MaximumSize = Size.Empty;
            form.MaximizeBox = true;

            BorderlessResizeWindow resizeWindow;
            if (!resizeWindows.TryGetValue(form, out resizeWindow))
            {
                resizeWindow = new BorderlessResizeWindow(form);
                resizeWindows.Add(form, resizeWindow);
                // Wired only when the hook is first created, so repeated calls do not stack
                // handlers.
                form.HandleCreated += delegate
                {
                    resizeWindow.Attach();
                };
                form.HandleDestroyed += delegate
                {
                    resizeWindow.Detach();
                };
            }
            resizeWindow.Attach();
        }

        /// <summary>
        /// Modal message dialog built like the other dialogs: set the content size,
        /// ConfigureToolForm, add controls at content coordinates, ApplyFonts, then show. After the
        /// move below the header the title sits at y = 72 and the OK button at 162 + 48 = 210,
        /// ending 28 pixels above the 268-pixel client bottom.
        /// </summary>
        public static void ShowMessage(IWin32Window owner, string toolName,
            string titleText, string messageText, MessageBoxIcon icon)
        {
            using (Form form = new Form())
            {
                form.ClientSize = new Size(520, 220);
                // Centres on the owner when there is one, otherwise on the screen.
                form.StartPosition = owner == null
                    ? FormStartPosition.CenterScreen
                    : FormStartPosition.CenterParent;
                form.MinimizeBox = false;
                ConfigureToolForm(form, toolName);

                Label title = new Label();
                title.Left = OuterMargin;
                title.Top = 24;
                title.Width = 520 - OuterMargin * 2;
                title.Height = OuterMargin;
                title.Name = "messageTitle";
                title.Text = titleText;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left
                    | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                Panel status = new Panel();
                status.Left = OuterMargin;
                status.Top = 61;
                status.Width = 520 - OuterMargin * 2;
                status.Height = 2;
                status.Name = "messageStatusLine";
                status.Anchor = AnchorStyles.Top | AnchorStyles.Left
                    | AnchorStyles.Right;
                // Only the status line reflects the icon. Information gives Positive, Error gives
                // Danger, and any other value, Warning included, gives Accent.
                status.BackColor = (icon == MessageBoxIcon.Information)
                    ? Positive
                    : ((icon == MessageBoxIcon.Error) ? Danger : Accent);
                form.Controls.Add(status);

                Label label = new Label();
                label.Left = OuterMargin;
                label.Top = 76;
                label.Width = 520 - OuterMargin * 2;
                label.Height = 72;
                label.Name = "messageText";
                // Null or blank text is replaced, so the label never shows empty.
                label.Text = string.IsNullOrWhiteSpace(messageText)
                    ? "No additional details are available."
                    : messageText;
                label.AutoEllipsis = true;
                label.Anchor = AnchorStyles.Top | AnchorStyles.Bottom
                    | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(label);

                Button close = new Button();
                close.Name = "closeButton";
                close.Left = 520 - OuterMargin - 96;
                close.Top = 162;
                close.Width = 96;
                close.Height = 30;
                close.Text = "OK";
                close.DialogResult = DialogResult.OK;
                close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                form.Controls.Add(close);
                form.AcceptButton = close;
                ApplyFonts(form);
                // The minimum height of 268 equals 220 + HeaderHeight, so the dialog cannot become
                // shorter than it opens.
                EnableResponsiveForm(form, new Size(500, 268));
                if (owner == null)
                    form.ShowDialog();
                else
                    form.ShowDialog(owner);
            }
        }

        public static void ShowReport(IWin32Window owner, string toolName,
            string titleText, string reportText)
        {
            ShowReport(owner, toolName, titleText, reportText, null, null,
                null, null);
        }

        /// <summary>
        /// Read-only report with up to two optional action buttons. A button appears only when both
        /// its delegate and a non-blank caption are given. Exceptions from an action are caught and
        /// shown in a nested message owned by the report, and the report stays open; the Warning
        /// icon gives that message an Accent status line.
        /// </summary>
        public static void ShowReport(IWin32Window owner, string toolName,
            string titleText, string reportText, string firstActionText,
            Action firstAction, string secondActionText,
            Action secondAction)
        {
            using (Form form = new Form())
            {
                form.ClientSize = new Size(580, 480);
                form.StartPosition = owner == null
                    ? FormStartPosition.CenterScreen
                    : FormStartPosition.CenterParent;
                form.MinimizeBox = false;
                ConfigureToolForm(form, toolName);

                Label title = new Label();
                title.Left = OuterMargin;
                title.Top = 24;
                title.Width = 580 - OuterMargin * 2;
                title.Height = OuterMargin;
                title.Name = "reportTitle";
                title.Text = titleText;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left
                    | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                RichTextBox report = new RichTextBox();
                report.Left = OuterMargin;
                report.Top = 64;
                report.Width = 580 - OuterMargin * 2;
                report.Height = 340;
                report.Name = "reportText";
                report.ReadOnly = true;
                report.DetectUrls = false;
                report.ScrollBars = RichTextBoxScrollBars.Vertical;
                // A null report shows as empty text.
                report.Text = reportText ?? string.Empty;
                report.Anchor = AnchorStyles.Top | AnchorStyles.Bottom
                    | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(report);

                // With either action omitted its slot stays empty; the other buttons keep their
                // fixed positions.
                if (firstAction != null
                    && !string.IsNullOrWhiteSpace(firstActionText))
                {
                    Button first = new Button();
                    first.Name = "firstActionButton";
                    // Lefts 152 and 304, with Close at 580 - 28 - 96 = 456, place three buttons in
                    // one row 8 pixels apart: 152 + 144 + 8 = 304 and 304 + 144 + 8 = 456.
                    first.Left = 152;
                    first.Top = 420;
                    first.Width = 144;
                    first.Height = 30;
                    first.Text = firstActionText;
                    first.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                    first.Click += delegate
                    {
                        // The action runs on the UI thread inside the click handler, so a long
                        // action blocks the dialog until it returns.
                        try { firstAction(); }
                        catch (Exception exception)
                        {
                            ShowMessage(form, toolName,
                                "Action Failed", exception.Message,
                                MessageBoxIcon.Warning);
                        }
                    };
                    form.Controls.Add(first);
                }

                if (secondAction != null
                    && !string.IsNullOrWhiteSpace(secondActionText))
                {
                    Button second = new Button();
                    second.Name = "secondActionButton";
                    second.Left = 304;
                    second.Top = 420;
                    second.Width = 144;
                    second.Height = 30;
                    second.Text = secondActionText;
                    second.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                    second.Click += delegate
                    {
                        try { secondAction(); }
                        catch (Exception exception)
                        {
                            ShowMessage(form, toolName,
                                "Action Failed", exception.Message,
                                MessageBoxIcon.Warning);
                        }
                    };
                    form.Controls.Add(second);
                }

                Button close = new Button();
                close.Name = "closeButton";
                close.Left = 580 - OuterMargin - 96;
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
                    form.ShowDialog();
                else
                    form.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Returns true only when the dialog ends with OK, through the confirm button or Enter.
        /// Cancel, Escape and the header close button all end with a non-OK result, so they give
        /// false. A blank confirmText falls back to the default caption.
        /// </summary>
        public static bool Confirm(IWin32Window owner, string toolName,
            string titleText, string messageText, string confirmText)
        {
            using (Form form = new Form())
            {
                form.ClientSize = new Size(540, 280);
                form.StartPosition = owner == null
                    ? FormStartPosition.CenterScreen
                    : FormStartPosition.CenterParent;
                form.MinimizeBox = false;
                ConfigureToolForm(form, toolName);

                Label title = new Label();
                title.Left = OuterMargin;
                title.Top = 24;
                title.Width = 540 - OuterMargin * 2;
                title.Height = OuterMargin;
                title.Name = "confirmTitle";
                title.Text = titleText;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left
                    | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                Label message = new Label();
                message.Left = OuterMargin;
                message.Top = 67;
                message.Width = 540 - OuterMargin * 2;
                message.Height = 118;
                message.Name = "confirmMessage";
                message.Text = messageText ?? string.Empty;
                message.Anchor = AnchorStyles.Top | AnchorStyles.Bottom
                    | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(message);

                Button cancel = new Button();
                cancel.Name = "cancelButton";
                // Cancel at 540 - 28 - 204 = 308 and the confirm button at 540 - 28 - 96 = 416
                // leave a 12-pixel gap between the two 96-wide buttons.
                cancel.Left = 540 - OuterMargin - 204;
                cancel.Top = 212;
                cancel.Width = 96;
                cancel.Height = 30;
                cancel.Text = "Cancel";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                form.Controls.Add(cancel);

                Button apply = new Button();
                apply.Name = "runButton";
                apply.Left = 540 - OuterMargin - 96;
                apply.Top = 212;
                apply.Width = 96;
                apply.Height = 30;
                apply.Text = string.IsNullOrWhiteSpace(confirmText)
                    ? "Continue" : confirmText;
                apply.DialogResult = DialogResult.OK;
                apply.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                form.Controls.Add(apply);

                form.AcceptButton = apply;
                form.CancelButton = cancel;
                ApplyFonts(form);
                EnableResponsiveForm(form, new Size(520, 328));
                DialogResult result = owner == null
                    ? form.ShowDialog() : form.ShowDialog(owner);
                return result == DialogResult.OK;
            }
        }

        /// <summary>
        /// Zoom-mode picture box with a transparent background and the header logo. The image is
        /// null when none of the logo files loads, and HighQualityPictureBox then uses default
        /// painting.
        /// </summary>
        public static PictureBox CreateHeaderLogo(int left, int top,
            int width, int height)
        {
            return new HighQualityPictureBox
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

        /// <summary>
        /// Each call returns a new Font in points, requested by family name; the caller owns and
        /// disposes it.
        /// </summary>
        public static Font CreateTextFont(float size)
        {
            return new Font("Calibri", size, FontStyle.Regular,
                GraphicsUnit.Point);
        }

        public static Font CreateTextFont(float size, FontStyle style)
        {
            return new Font("Calibri", size, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Prefers the family loaded from the bundled TrueType file and uses Bold when that family
        /// has no Regular style. Without the file the font is requested by family name instead.
        /// </summary>
        public static Font CreateButtonFont(float size)
        {
            FontFamily family = GetButtonFontFamily();
            if (family != null)
            {
                FontStyle style = family.IsStyleAvailable(FontStyle.Regular)
                    ? FontStyle.Regular : FontStyle.Bold;
                return new Font(family, size, style, GraphicsUnit.Point);
            }
            return new Font("Sansation", size, FontStyle.Regular,
                GraphicsUnit.Point);
        }

        /// <summary>
        /// Same source as the button font, but keeps the requested style when the family has it and
        /// falls back to Regular otherwise.
        /// </summary>
        public static Font CreateBrandFont(float size, FontStyle style)
        {
            FontFamily family = GetButtonFontFamily();
            if (family != null)
            {
                FontStyle candidateStyle =
                    family.IsStyleAvailable(style) ? style : FontStyle.Regular;
                return new Font(family, size, candidateStyle,
                    GraphicsUnit.Point);
            }
            return new Font("Sansation", size, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// For a form, this first runs the one-time move below the header, so every content control
        /// must already be added; controls added later are not moved. ApplyThemeRecursive then runs
        /// on the whole tree. A null parent does nothing.
        /// </summary>
        public static void ApplyFonts(Control parent)
        {
            if (parent == null)
                return;
            Form form = parent as Form;
            if (form != null)
                FinalizeToolForm(form);
            ApplyThemeRecursive(parent);
        }

        /// <summary>
        /// Records the Title role before setting font and colour; a null label is ignored.
        /// </summary>
        public static void StyleToolTitle(Label label)
        {
            if (label != null)
            {
                SetTextRole(label, TextRole.Title);
                label.Font = CreateBrandFont(ToolTitleFontSize,
                    FontStyle.Regular);
                label.ForeColor = TextPrimary;
            }
        }

        public static void StyleSectionTitle(Label label)
        {
            if (label != null)
            {
                SetTextRole(label, TextRole.Section);
                label.Font = CreateBrandFont(NoteFontSize, FontStyle.Regular);
                label.ForeColor = Accent;
            }
        }

        /// <summary>
        /// Note is the only role that makes GetBodyFontSize return the smaller size.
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
        /// The Disposed handler is attached only on the first role assignment, so changing a
        /// control's role later does not stack handlers.
        /// </summary>
        private static void SetTextRole(Control control, TextRole role)
        {
            if (!textRoles.ContainsKey(control))
            {
                control.Disposed += delegate
                {
                    textRoles.Remove(control);
                };
            }
            textRoles[control] = role;
        }

        /// <summary>
        /// Appends a rail below existing content with the version text and a What's New button.
        /// Works before or after ApplyFonts, because the footer's top accounts for a move still to
        /// come. A null form or release info does nothing. If the form has no minimum size yet, one
        /// is set from its current size, capped at 480 x 320.
        /// </summary>
        public static void AddVersionFooter(Form form,
            ToolReleaseInfo releaseInfo)
        {
            if (form == null || releaseInfo == null)
                return;

            // Existing tool pages already have vertical controls.  Grow the
            // window by a bottom rail rather than overlapping their work area.
            int originalHeight = form.ClientSize.Height;
            // For example, a form configured at 600 x 448 (400 content plus header) becomes 600 x
            // 506. Before ApplyFonts the footer goes to y = 400 and is later moved to 448; after
            // ApplyFonts it goes to 448 directly, so it spans 448 to 506 either way.
            form.ClientSize = new Size(
                form.ClientSize.Width,
                originalHeight + VersionFooterHeight);

            Panel footer = new Panel();
            footer.Left = 0;
            // Before ApplyFonts, FinalizeToolForm still moves the footer down by HeaderHeight.
            footer.Top = finalizedForms.Contains(form) ? originalHeight : originalHeight - HeaderHeight;
            footer.Width = form.ClientSize.Width;
            footer.Height = VersionFooterHeight;
            footer.Name = "versionFooter";
            footer.Anchor = AnchorStyles.Bottom | AnchorStyles.Left
                | AnchorStyles.Right;
            footer.BackColor = PanelBackground;
            footer.Paint += delegate(object sender, PaintEventArgs args)
            {
                using (Pen pen = new Pen(Border))
                {
                    args.Graphics.DrawLine(pen, OuterMargin, 0,
                        footer.Width - OuterMargin, 0);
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

            Button history = new Button();
            // Placed 28 pixels from the right edge and anchored right, so it follows the form's
            // width.
            history.Left = form.ClientSize.Width - OuterMargin - 112;
            history.Top = 0;
            history.Width = 112;
            history.Height = 30;
            history.Name = "whatsNewButton";
            history.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            history.Font = CreateButtonFont(ButtonFontSize);
            history.UseCompatibleTextRendering = false;
            history.Text = "What's New";
            history.Click += delegate
            {
                ShowWhatsNew(form, releaseInfo);
            };
            footer.Controls.Add(history);
            // Styled after it is placed in the footer. "What's New" is neither a primary nor a
            // danger caption, so it gets the raised secondary look.
            StyleButton(history);
            form.Controls.Add(footer);

            // Form.Width and Height are used because MinimumSize applies to the outer size.
            if (form.MinimumSize.IsEmpty)
            {
                form.MinimumSize = new Size(
                    Math.Min(form.Width, 480),
                    Math.Min(form.Height, 320));
            }
        }

        /// <summary>
        /// Modal release history owned by the form that holds the footer. Titles, version line and
        /// history box are placed at content coordinates and moved below the header by ApplyFonts.
        /// </summary>
        private static void ShowWhatsNew(IWin32Window owner,
            ToolReleaseInfo releaseInfo)
        {
            using (Form form = new Form())
            {
                form.ClientSize = new Size(560, 420);
                form.MinimizeBox = false;
                form.StartPosition = FormStartPosition.CenterParent;
                ConfigureToolForm(form,
                    releaseInfo.ToolName + " - What's New");

                Label title = new Label();
                title.Left = OuterMargin;
                title.Top = OuterMargin;
                title.Width = form.ClientSize.Width - OuterMargin * 2;
                title.Height = 30;
                title.Name = "releaseTitle";
                title.Text = releaseInfo.ToolName;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left
                    | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                Label current = new Label();
                current.Left = OuterMargin;
                current.Top = 62;
                current.Width = 300;
                current.Height = 22;
                current.Name = "releaseVersion";
                current.Text = "Current version v" + releaseInfo.Version;
                current.Anchor = AnchorStyles.Top | AnchorStyles.Left
                    | AnchorStyles.Right;
                StyleSectionTitle(current);
                form.Controls.Add(current);

                RichTextBox history = new RichTextBox();
                history.Left = OuterMargin;
                history.Top = 96;
                history.Width = form.ClientSize.Width - OuterMargin * 2;
                history.Height = 258;
                history.Name = "releaseHistory";
                history.ReadOnly = true;
                history.DetectUrls = false;
                history.BorderStyle = BorderStyle.FixedSingle;
                history.ScrollBars = RichTextBoxScrollBars.Vertical;
                history.Font = CreateTextFont(DefaultFontSize);
                history.Text = BuildReleaseText(releaseInfo);
                history.Anchor = AnchorStyles.Top | AnchorStyles.Bottom
                    | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(history);

                Button close = new Button();
                close.Left = form.ClientSize.Width - OuterMargin - 96;
                close.Top = 362;
                close.Width = 96;
                close.Height = 30;
                close.Name = "closeButton";
                close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                close.Font = CreateButtonFont(ButtonFontSize);
                close.UseCompatibleTextRendering = false;
                close.Text = "Close";
                close.DialogResult = DialogResult.OK;
                form.Controls.Add(close);

                ApplyFonts(form);
                EnableResponsiveForm(form, new Size(500, 400));
                // Set after ApplyFonts. The one button is both accept and cancel button, so Enter
                // and Escape both close the dialog.
                form.AcceptButton = close;
                form.CancelButton = close;
                form.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Each release gives a line "Version v" plus its version, two spaces, a bar, two spaces
        /// and the date as dd MMM yyyy, followed by one "- " line per change. Every release after
        /// the first is preceded by a blank line, and the final newline is trimmed. Month
        /// abbreviations follow the current culture. No releases give an empty string.
        /// </summary>
        private static string BuildReleaseText(ToolReleaseInfo releaseInfo)
        {
            StringBuilder text = new StringBuilder();
            foreach (ToolRelease release in releaseInfo.Releases)
            {
                if (text.Length > 0)
                    text.AppendLine();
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

        /// <summary>
        /// Returns an independent Bitmap copy so the file stream can be closed at once; an image
        /// from Image.FromStream needs its stream open for as long as it lives. A missing folder or
        /// file, or any failure, gives null instead of an exception.
        /// </summary>
        public static Image LoadImageFromAssemblyFolder(string fileName)
        {
            try
            {
                string folder = GetAssemblyFolder();
                if (folder == null)
                    return null;
                string path = Path.Combine(folder, fileName);
                if (!File.Exists(path))
                    return null;
                // ReadWrite sharing lets the file open even while another process holds it open
                // for writing.
                using (FileStream stream = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite))
                using (Image image = Image.FromStream(stream))
                    return new Bitmap(image);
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
        /// Tries three files in order and returns the first that loads, or null when none does.
        /// </summary>
        public static Image LoadMainLogo()
        {
            Image image = LoadImageFromAssemblyFolder(
                "ZalnetraLogoEngineeringTransparent.png");
            if (image != null)
                return image;
            image = LoadImageFromAssemblyFolder(
                "ZalnetraLogoEngineeringWhite.png");
            if (image != null)
                return image;
            return LoadImageFromAssemblyFolder("ZalnetraLogoTransparent.png");
        }

        /// <summary>
        /// Side logos first, then the main logo chain, so the result can still be null.
        /// </summary>
        public static Image LoadHeaderLogo()
        {
            Image image = LoadImageFromAssemblyFolder(
                "ZalnetraLogoEngineeringSideTransparent.png");
            if (image != null)
                return image;
            image = LoadImageFromAssemblyFolder(
                "ZalnetraLogoEngineeringSide.png");
            if (image != null)
                return image;
            return LoadMainLogo();
        }

        /// <summary>
        /// Blank names give the default title; otherwise the name is trimmed, so "  Export " gives
        /// "ZENTANOR | Export".
        /// </summary>
        private static string GetToolWindowTitle(string toolName)
        {
            if (string.IsNullOrWhiteSpace(toolName))
                return "ZENTANOR | NORVANE Revit Center";

            return "ZENTANOR | " + toolName.Trim();
        }

        /// <summary>
        /// Builds the header panel at (1, 1) inside the frame: brand mark, a one-pixel divider, the
        /// tool title with a smaller line beneath it, an optional minimise button and a close
        /// button. Horizontal positions chain from the measured width of the mark: the divider sits
        /// 6 pixels after it and the title 14 pixels after the divider. All names carry the chrome
        /// prefix, so FinalizeToolForm leaves them in place.
        /// </summary>
        private static void AddWindowChrome(Form form, string toolName,
            bool allowMinimize)
        {
            Panel header = new Panel();
            header.Name = "__zentanorHeader";
            header.Left = 1;
            header.Top = 1;
            header.Width = form.ClientSize.Width - 2;
            header.Height = HeaderHeight - 1;
            header.Anchor = AnchorStyles.Top | AnchorStyles.Left
                | AnchorStyles.Right;
            header.BackColor = PanelBackground;
            // Presses on the panel and on each label start a window drag. The buttons have no such
            // handler, so clicks on them behave normally.
            header.MouseDown += delegate(object sender, MouseEventArgs args)
            {
                BeginWindowDrag(form, args);
            };

            Label markLabel = new Label();
            markLabel.Name = "__zentanorMark";
            markLabel.Left = 16;
            markLabel.Top = 8;
            markLabel.Height = 24;
            markLabel.Text = "ZENTANOR";
            markLabel.Font = CreateBrandFont(13f, FontStyle.Regular);
            markLabel.Width = TextRenderer.MeasureText(markLabel.Text, markLabel.Font).Width;
            markLabel.ForeColor = Accent;
            markLabel.TextAlign = ContentAlignment.MiddleLeft;
            markLabel.MouseDown += delegate(object sender, MouseEventArgs args)
            {
                BeginWindowDrag(form, args);
            };
            header.Controls.Add(markLabel);

            Panel divider = new Panel();
            divider.Name = "__zentanorDivider";
            divider.Left = markLabel.Right + 6;
            divider.Top = 11;
            divider.Width = 1;
            divider.Height = 25;
            divider.BackColor = BorderStrong;
            header.Controls.Add(divider);

            Label titleLabel = new Label();
            titleLabel.Name = "__zentanorTitle";
            titleLabel.Left = divider.Left + 14;
            titleLabel.Top = 5;
            // Client width minus 190, but at least 160; a 580-wide client gives 390.
            titleLabel.Width = Math.Max(160, form.ClientSize.Width - 190);
            titleLabel.Height = 22;
            titleLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left
                | AnchorStyles.Right;
            titleLabel.Text = string.IsNullOrWhiteSpace(toolName)
                ? "NORVANE REVIT CENTER"
                : toolName.Trim().ToUpperInvariant();
            titleLabel.Font = CreateBrandFont(ToolTitleFontSize, FontStyle.Regular);
            titleLabel.ForeColor = TextPrimary;
            titleLabel.TextAlign = ContentAlignment.BottomLeft;
            titleLabel.MouseDown += delegate(object sender, MouseEventArgs args)
            {
                BeginWindowDrag(form, args);
            };
            header.Controls.Add(titleLabel);

            Label poweredLabel = new Label();
            poweredLabel.Name = "__zentanorPoweredBy";
            poweredLabel.Left = titleLabel.Left;
            poweredLabel.Top = 27;
            poweredLabel.Width = Math.Max(160, form.ClientSize.Width - 190);
            poweredLabel.Height = 17;
            poweredLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left
                | AnchorStyles.Right;
            poweredLabel.Text = "POWERED BY NORVANE";
            poweredLabel.Font = CreateTextFont(NoteFontSize, FontStyle.Regular);
            poweredLabel.ForeColor = TextMuted;
            poweredLabel.MouseDown += delegate(object sender, MouseEventArgs args)
            {
                BeginWindowDrag(form, args);
            };
            header.Controls.Add(poweredLabel);

            Button close = new Button();
            close.Name = "__zentanorClose";
            // The button's right edge is at ClientSize.Width - 13 in header coordinates. The
            // header is 2 pixels narrower than the client, so 11 pixels remain between the button
            // and the header's right end.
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
            close.TabStop = false;
            close.Click += delegate
            {
                form.Close();
            };
            header.Controls.Add(close);

            // With a minimise button, both text labels give up 40 pixels so they do not run under
            // it. The button copies the close button's size, row and anchor, 40 pixels further
            // left.
            if (allowMinimize)
            {
                titleLabel.Width -= 40;
                poweredLabel.Width -= 40;
                Button minimise = new Button();
                minimise.Name = "__zentanorMinimize";
                minimise.Left = close.Left - 40;
                minimise.Top = close.Top;
                minimise.Width = close.Width;
                minimise.Height = close.Height;
                minimise.Anchor = close.Anchor;
                minimise.FlatStyle = FlatStyle.Flat;
                minimise.BackColor = RaisedBackground;
                minimise.ForeColor = TextSecondary;
                minimise.AccessibleName = "Minimize";
                minimise.TabStop = false;
                minimise.FlatAppearance.BorderSize = 1;
                minimise.FlatAppearance.BorderColor = Border;
                // The minimise glyph is a line drawn in Paint, from x 11 to 21 at y 18 of the
                // 32-pixel button, rather than text.
                minimise.Paint += delegate(object sender,
                    PaintEventArgs args)
                {
                    using (Pen pen = new Pen(TextSecondary))
                        args.Graphics.DrawLine(pen, 11, 18, 21, 18);
                };
                minimise.Click += delegate
                {
                    form.WindowState = FormWindowState.Minimized;
                };
                // Nothing else holds the tooltip, so it is disposed together with the form.
                ToolTip hint = new ToolTip();
                hint.SetToolTip(minimise, "Minimize");
                form.Disposed += delegate
                {
                    hint.Dispose();
                };
                header.Controls.Add(minimise);
            }

            // An Accent stripe along the top covers a third of the header, capped at 210 pixels,
            // so a 518-wide header gets 172 pixels. A Border line closes the bottom row.
            header.Paint += delegate(object sender, PaintEventArgs args)
            {
                using (Pen pen = new Pen(Accent))
                using (Pen borderPen = new Pen(Border))
                {
                    args.Graphics.DrawLine(pen, 0, 0,
                        Math.Min(210, header.Width / 3), 0);
                    args.Graphics.DrawLine(borderPen, 0,
                        header.Height - 1, header.Width,
                        header.Height - 1);
                }
            };

            form.Controls.Add(header);
            // Keeps the header above any content control that overlaps the top band.
            header.BringToFront();
        }

        /// <summary>
        /// Runs once per form. Only direct children of the form move, by HeaderHeight; nested
        /// controls move with their parents. A title placed at Top 24 ends at 72, just below the
        /// 48-pixel header.
        /// </summary>
        private static void FinalizeToolForm(Form form)
        {
            if (form == null || finalizedForms.Contains(form))
                return;

            finalizedForms.Add(form);
            foreach (Control child in form.Controls)
            {
                if (!IsChromeControl(child))
                    child.Top += HeaderHeight;
            }
            Control header = form.Controls["__zentanorHeader"];
            if (header != null)
                header.BringToFront();
        }

        /// <summary>
        /// Chrome controls are known only by the "__zentanor" name prefix, so content controls must
        /// not use it or they will not be moved.
        /// </summary>
        private static bool IsChromeControl(Control control)
        {
            return control != null && control.Name != null
                && control.Name.StartsWith("__zentanor",
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Left button only. Stores the cursor and window positions at the press and captures the
        /// mouse on the form so the move and release reach its handlers. The window then moves by
        /// the cursor's offset: from (100, 100), with the cursor going from (300, 200) to (350,
        /// 180), it ends at (150, 80). Release removes both handlers and the capture, so each press
        /// wires a fresh pair.
        /// </summary>
        private static void BeginWindowDrag(Form form,
            MouseEventArgs args)
        {
            if (form == null || args.Button != MouseButtons.Left)
                return;

            Point mouseOrigin = Cursor.Position;
            Point windowOrigin = form.Location;
            form.Capture = true;
            // Declared as null first so each handler can refer to the other and unsubscribe both
            // on release.
            MouseEventHandler move = null;
            MouseEventHandler up = null;
            move = delegate
            {
                Point current = Cursor.Position;
                form.Location = new Point(
                    windowOrigin.X + current.X - mouseOrigin.X,
                    windowOrigin.Y + current.Y - mouseOrigin.Y);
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

        /// <summary>
        /// Colours follow the caption. Primary captions get the Accent fill and the palette's
        /// button text; danger captions keep the raised fill with Danger text and border; all
        /// others use the raised fill and the strong border. Primary wins when a caption matches
        /// both lists. The handlers, attached on first styling only, keep these first colours, so a
        /// later restyle changes the current colours but not hover or paint.
        /// </summary>
        private static void StyleButton(Button button)
        {
            if (button == null)
                return;

            button.Font = CreateButtonFont(ButtonFontSize);
            button.UseCompatibleTextRendering = false;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.ForeColor = TextPrimary;
            button.Cursor = Cursors.Hand;
            button.Padding = new Padding(5, 0, 5, 0);

            bool primary = IsPrimaryButton(button);
            bool danger = IsDangerButton(button);
            Color idleBack = primary ? Accent : RaisedBackground;
            Color idleText = primary ? CurrentPalette.PrimaryButtonText :
                (danger ? Danger : TextPrimary);
            Color idleBorder = primary ? Accent : (danger ? Danger : BorderStrong);
            button.BackColor = idleBack;
            button.ForeColor = idleText;
            // The region is cleared now and on every resize, so the button always paints as a full
            // rectangle.
            ClearButtonRegion(button);

            if (!styledButtons.Contains(button))
            {
                styledButtons.Add(button);
                button.SizeChanged += delegate
                {
                    ClearButtonRegion(button);
                };
                button.MouseEnter += delegate
                {
                    if (button.Enabled)
                    {
                        button.BackColor = primary
                            ? AccentHover
                            : CurrentPalette.SecondaryHover;
                        button.Invalidate();
                    }
                };
                // Leaving the button or changing its enabled state restores the idle fill, or the
                // panel colour while disabled.
                button.MouseLeave += delegate
                {
                    button.BackColor = button.Enabled
                        ? idleBack : PanelBackground;
                    button.Invalidate();
                };
                button.EnabledChanged += delegate
                {
                    button.BackColor = button.Enabled
                        ? idleBack : PanelBackground;
                    button.Invalidate();
                };
                // Painting is fully custom; DrawButton covers the whole surface.
                button.Paint += delegate(object sender, PaintEventArgs args)
                {
                    DrawButton(button, args.Graphics, idleBorder, idleText);
                };
                button.Disposed += delegate
                {
                    styledButtons.Remove(button);
                };
            }
        }

        /// <summary>
        /// Check boxes and radio buttons shown as buttons get the button font, all others the body
        /// font. Disabled choices in normal appearance get their caption repainted beside the glyph
        /// in a theme colour. The paint handler is attached only once per control; null is ignored.
        /// </summary>
        private static void StyleChoice(ButtonBase choice)
        {
            if (choice == null)
                return;
            RadioButton radio = choice as RadioButton;
            CheckBox check = choice as CheckBox;
            bool buttonAppearance =
                (radio != null && radio.Appearance == Appearance.Button)
                || (check != null && check.Appearance == Appearance.Button);
            choice.Font = buttonAppearance
                ? CreateButtonFont(ButtonFontSize)
                : CreateTextFont(DefaultFontSize);
            choice.ForeColor = TextPrimary;
            choice.FlatStyle = FlatStyle.Flat;
            choice.FlatAppearance.BorderColor = BorderStrong;
            choice.UseCompatibleTextRendering = false;

            if (!styledChoices.Contains(choice))
            {
                styledChoices.Add(choice);
                choice.Paint += delegate(object sender, PaintEventArgs args)
                {
                    if (choice.Enabled || buttonAppearance)
                        return;
                    // The caption starts after the measured check-box glyph plus 3 pixels for
                    // monochrome controls, otherwise at a fixed 20 pixels. The glyph itself is not
                    // repainted.
                    int textLeft = monochromeTextControls.ContainsKey(choice)
                        ? CheckBoxRenderer.GetGlyphSize(args.Graphics,
                            System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal).Width + 3
                        : 20;
                    Rectangle rectangle = new Rectangle(
                        textLeft, 0,
                        Math.Max(1, choice.Width - textLeft), choice.Height);
                    using (SolidBrush background = new SolidBrush(
                        choice.Parent == null
                            ? WindowBackground : choice.Parent.BackColor))
                    {
                        args.Graphics.FillRectangle(background, rectangle);
                    }
                    // Monochrome choices keep their ForeColor; all others use TextMuted.
                    TextRenderer.DrawText(args.Graphics, choice.Text,
                        choice.Font, rectangle,
                        monochromeTextControls.ContainsKey(choice)
                            ? choice.ForeColor : TextMuted,
                        TextFormatFlags.VerticalCenter
                        | TextFormatFlags.SingleLine
                        | TextFormatFlags.EndEllipsis);
                };
                choice.Disposed += delegate
                {
                    styledChoices.Remove(choice);
                };
            }
        }

        /// <summary>
        /// Fills and outlines the whole button, then draws the caption centred on one line and
        /// trims it with an ellipsis. The body rectangle is one pixel smaller than the button so
        /// the outline's right and bottom edges stay inside. A disabled button uses the panel fill,
        /// the Border stroke and the palette's disabled text; monochrome-tracked buttons always
        /// draw their text in ForeColor.
        /// </summary>
        private static void DrawButton(Button button, Graphics graphics,
            Color idleBorder, Color idleText)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            Color back = button.Enabled ? button.BackColor : PanelBackground;
            Color text = button.Enabled ? idleText : CurrentPalette.DisabledText;
            if (monochromeTextControls.ContainsKey(button))
                text = button.ForeColor;
            Color stroke = button.Enabled ? idleBorder : Border;
            using (SolidBrush fill = new SolidBrush(back))
            using (Pen border = new Pen(stroke))
            {
                Rectangle body = new Rectangle(0, 0,
                    Math.Max(0, button.Width - 1),
                    Math.Max(0, button.Height - 1));
                graphics.FillRectangle(fill, body);
                graphics.DrawRectangle(border, body);
            }

            // Caption area is inset 7 pixels on each side and 2 at top and bottom, never smaller
            // than 1 pixel. With HotkeyPrefix.Show an "&" underlines the character after it.
            Rectangle textBounds = new Rectangle(7, 2,
                Math.Max(1, button.Width - 14),
                Math.Max(1, button.Height - 4));
            using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap))
            using (SolidBrush textBrush = new SolidBrush(text))
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                format.Trimming = StringTrimming.EllipsisCharacter;
                format.HotkeyPrefix = HotkeyPrefix.Show;
                graphics.DrawString(button.Text, button.Font, textBrush, textBounds, format);
            }
        }

        /// <summary>
        /// The replaced Region is disposed because the button no longer references it.
        /// </summary>
        private static void ClearButtonRegion(Button button)
        {
            Region old = button.Region;
            button.Region = null;
            if (old != null)
                old.Dispose();
        }

        /// <summary>
        /// Exact caption match after trimming and lower-casing, so " OK " is primary and "OK!" or
        /// "Save as" are not. A null caption counts as empty.
        /// </summary>
        private static bool IsPrimaryButton(Button button)
        {
            string text = (button.Text ?? string.Empty).Trim().ToLowerInvariant();
            return text == "run" || text == "export" || text == "install / update"
                || text == "install" || text == "update"
                || text == "download & install" || text == "check now"
                || text == "ok" || text == "apply" || text == "save"
                || text == "save changes";
        }

        /// <summary>
        /// Substring match for delete, uninstall and remove, so "Remove item" and "Deleted" both
        /// qualify. "stop" must be the whole caption or its first word, so "Stopwatch" does not.
        /// </summary>
        private static bool IsDangerButton(Button button)
        {
            string text = (button.Text ?? string.Empty).Trim().ToLowerInvariant();
            return text.Contains("delete") || text.Contains("uninstall")
                || text.Contains("remove") || text == "stop"
                || text.StartsWith("stop ", StringComparison.Ordinal);
        }

        /// <summary>
        /// The Note role gives NoteFontSize; any other role, or none, gives DefaultFontSize.
        /// </summary>
        private static float GetBodyFontSize(Control control)
        {
            TextRole role;
            if (control != null && textRoles.TryGetValue(control, out role)
                && role == TextRole.Note)
            {
                return NoteFontSize;
            }
            return DefaultFontSize;
        }

        /// <summary>
        /// Decides from the font alone, checked in order. At most NoteFontSize plus 0.2 points
        /// gives TextMuted. Otherwise a Label under ToolTitleFontSize minus 0.2 points in the
        /// bundled family gives Accent, and everything else gives TextPrimary. So an 11-point
        /// bundled-family label gives Accent, while any 10-point control gives TextMuted before the
        /// family is checked.
        /// </summary>
        private static Color GetControlTextColor(Control control)
        {
            if (control != null && control.Font != null
                && control.Font.Size <= NoteFontSize + 0.2f)
            {
                return TextMuted;
            }
            if (control is Label
                && control.Font != null
                && control.Font.Size < ToolTitleFontSize - 0.2f)
            {
                FontFamily family = GetButtonFontFamily();
                if (family != null && string.Equals(control.Font.FontFamily.Name,
                    family.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return Accent;
                }
            }
            return TextPrimary;
        }

        /// <summary>
        /// Same lookup as for images; a missing folder or file, or any failure, gives null.
        /// </summary>
        private static Icon LoadIconFromAssemblyFolder(string fileName)
        {
            try
            {
                string folder = GetAssemblyFolder();
                if (folder == null)
                    return null;

                string path = Path.Combine(folder, fileName);
                if (!File.Exists(path))
                    return null;

                using (FileStream stream = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite))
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
        /// Folder of the assembly holding this code; the icon, the images and the font file are all
        /// resolved against it.
        /// </summary>
        private static string GetAssemblyFolder()
        {
            return Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Order of precedence: the ZENTANOR_UI_THEME variable, then the host theme, then the
        /// Windows app setting; a missing setting or any registry error means light.
        /// </summary>
        private static bool DetectLightTheme()
        {
            string requestedTheme =
                Environment.GetEnvironmentVariable("ZENTANOR_UI_THEME");
            // The variable overrides only for "light" or "dark" in any letter case; any other
            // value falls through.
            if (string.Equals(requestedTheme, "light",
                StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(requestedTheme, "dark",
                StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A null answer from the host falls through to the per-user registry setting.
            bool? revitTheme = TryDetectRevitLightTheme();
            if (revitTheme.HasValue)
                return revitTheme.Value;

            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Themes" +
                    "\\Personalize", false))
                {
                    // A missing key or value counts as light. The value 0 means dark and any other
                    // number means light; a value that fails to convert lands in the catch, which
                    // also gives light.
                    object value = key == null ? null
                        : key.GetValue("AppsUseLightTheme");
                    return value == null || Convert.ToInt32(value) != 0;
                }
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Returns true when the loaded host API assembly has major version 1 to 23. Otherwise it
        /// reads the public static CurrentTheme of the host UI theme manager through reflection and
        /// compares its text with "Light". Null means no answer, because the assembly, type,
        /// property or value is absent or an exception occurred; the caller then falls back.
        /// </summary>
        private static bool? TryDetectRevitLightTheme()
        {
            try
            {
                Assembly revitApi = FindLoadedAssembly("RevitAPI");
                Version revitVersion = revitApi == null ? null
                    : revitApi.GetName().Version;
                if (revitVersion != null
                    && revitVersion.Major > 0 && revitVersion.Major < 24)
                {
                    return true;
                }

                Assembly revitUi = FindLoadedAssembly("RevitAPIUI");
                Type managerType = revitUi == null ? null
                    : revitUi.GetType(
                        "Autodesk.Revit.UI.UIThemeManager", false);
                PropertyInfo property = managerType == null ? null
                    : managerType.GetProperty("CurrentTheme",
                        BindingFlags.Public | BindingFlags.Static);
                object currentTheme = property == null ? null
                    : property.GetValue(null, null);
                return currentTheme == null ? null
                    : (bool?)string.Equals(currentTheme.ToString(), "Light",
                        StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Searches only assemblies already loaded in the current AppDomain, by simple name and
        /// ignoring case, and returns the first match. It never loads an assembly.
        /// </summary>
        private static Assembly FindLoadedAssembly(string simpleName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int index = 0; index < assemblies.Length; index++)
            {
                AssemblyName name = assemblies[index].GetName();
                if (name != null && string.Equals(name.Name, simpleName,
                    StringComparison.OrdinalIgnoreCase))
                    return assemblies[index];
            }
            return null;
        }

        /// <summary>
        /// The collection is kept in a static field next to the family it produced, so it stays
        /// referenced for the life of the process.
        /// </summary>
        private static System.Drawing.Text.PrivateFontCollection buttonFonts;
        private static FontFamily buttonFontFamily;

        /// <summary>
        /// Loads the bundled font file once and caches its first family. A missing folder or file
        /// returns null without caching, so later calls try again. An exception also leaves the
        /// family null and allows a retry, which builds a new collection.
        /// </summary>
        private static FontFamily GetButtonFontFamily()
        {
            if (buttonFontFamily != null)
                return buttonFontFamily;

            try
            {
                string folder = GetAssemblyFolder();
                if (folder == null)
                    return null;
                string fileName = "Sansation_Regular.ttf";
                string path = System.IO.Path.Combine(folder, fileName);
                if (!System.IO.File.Exists(path))
                    return null;

                buttonFonts = new System.Drawing.Text.PrivateFontCollection();
                buttonFonts.AddFontFile(path);
                if (buttonFonts.Families.Length > 0)
                    buttonFontFamily = buttonFonts.Families[0];
            }
            catch
            {
                buttonFontFamily = null;
            }

            return buttonFontFamily;
        }

        /// <summary>
        /// Subclasses a TextBox handle so a disabled, non-password box has its text repainted in
        /// ForeColor after default painting. It follows the box's handle: it attaches on creation,
        /// releases on destruction or disposal, and attaches at once if a handle already exists.
        /// </summary>
        private sealed class DisabledTextWindow : NativeWindow
        {
            private const int WmPaint = 0x000F;
            private const int WmPrintClient = 0x0317;
            private const long PrfClient = 4;
            private readonly TextBox field;
            internal DisabledTextWindow(TextBox field)
            {
                this.field = field;
                field.HandleCreated += delegate { AssignHandle(field.Handle); };
                field.HandleDestroyed += delegate { ReleaseHandle(); };
                field.Disposed += delegate { ReleaseHandle(); };
                if (field.IsHandleCreated)
                    AssignHandle(field.Handle);
            }

            /// <summary>
            /// Default processing runs first, then this draws over the result for WM_PAINT, or for
            /// WM_PRINTCLIENT when the PRF_CLIENT flag asks for the client area.
            /// </summary>
            protected override void WndProc(ref Message message)
            {
                base.WndProc(ref message);
                if (message.Msg != WmPaint
                    && message.Msg != WmPrintClient)
                    return;
                if (message.Msg == WmPrintClient
                    && (message.LParam.ToInt64()
                        & PrfClient) == 0)
                    return;
                if (field.Enabled || field.IsDisposed
                    || field.UseSystemPasswordChar
                    || field.PasswordChar != '\0')
                    return;

                // WM_PRINTCLIENT passes a device context in WParam, which is used when present.
                // WM_PAINT, or a print request without a context, draws through a new Graphics on
                // the control.
                using (Graphics graphics = message.Msg
                    == WmPaint
                    || message.WParam == IntPtr.Zero
                    ? field.CreateGraphics()
                    : Graphics.FromHdc(message.WParam))
                {
                    Rectangle bounds = field.ClientRectangle;
                    // Insets past the border: none for BorderStyle.None, the system 3D border
                    // width for Fixed3D, and one pixel for FixedSingle. Nothing is drawn when less
                    // than 3 pixels of width or no height remain.
                    int border = field.BorderStyle == BorderStyle.None
                        ? 0 : field.BorderStyle == BorderStyle.Fixed3D
                            ? SystemInformation.Border3DSize.Width : 1;
                    bounds.Inflate(-border, -border);
                    if (bounds.Width <= 2 || bounds.Height <= 0)
                        return;
                    graphics.SetClip(bounds, CombineMode.Intersect);
                    using (Brush background = new SolidBrush(field.BackColor))
                        graphics.FillRectangle(background, bounds);
                    // One more pixel comes off each side for the text. Multiline boxes wrap, and
                    // single-line boxes draw one line centred vertically.
                    bounds.Inflate(-1, 0);
                    TextFormatFlags flags = TextFormatFlags.NoPadding
                        | TextFormatFlags.PreserveGraphicsClipping
                        | (field.Multiline
                            ? TextFormatFlags.WordBreak
                            : TextFormatFlags.SingleLine
                              | TextFormatFlags.VerticalCenter);
                    if (field.TextAlign == HorizontalAlignment.Center)
                        flags |= TextFormatFlags.HorizontalCenter;
                    if (field.TextAlign == HorizontalAlignment.Right)
                        flags |= TextFormatFlags.Right;
                    if (field.RightToLeft == RightToLeft.Yes)
                        flags |= TextFormatFlags.RightToLeft;
                    TextRenderer.DrawText(graphics, field.Text, field.Font,
                        bounds, field.ForeColor, flags);
                }
            }
        }

        /// <summary>
        /// Hooks the form's window to report resize edges, which a borderless form lacks. It
        /// changes only hit tests that default processing classed as client area while the window
        /// is in Normal state, so maximised or minimised windows and non-client results are left as
        /// they are.
        /// </summary>
        private sealed class BorderlessResizeWindow : NativeWindow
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
            /// Does nothing without a live handle or when already attached to the current one.
            /// Otherwise it releases any old handle before assigning the new one, because a
            /// NativeWindow holds one handle at a time.
            /// </summary>
            public void Attach()
            {
                if (form == null || form.IsDisposed || !form.IsHandleCreated
                    || Handle == form.Handle)
                {
                    return;
                }
                Detach();
                AssignHandle(form.Handle);
            }

            public void Detach()
            {
                if (Handle != IntPtr.Zero)
                    ReleaseHandle();
            }

            protected override void WndProc(ref Message message)
            {
                base.WndProc(ref message);
                if (message.Msg != WmNcHitTest || form == null
                    || form.WindowState != FormWindowState.Normal
                    || (int)message.Result != HtClient)
                {
                    return;
                }

                // Screen coordinates arrive as signed 16-bit halves of LParam; the short casts
                // keep negative values for monitors left of or above the primary one.
                long value = message.LParam.ToInt64();
                Point screen = new Point(
                    unchecked((short)(value & 0xffff)),
                    unchecked((short)((value >> 16) & 0xffff)));
                Point client = form.PointToClient(screen);
                // The edge band is half the font height, clamped to 8..16 pixels. An 18-pixel font
                // gives 9, so on a 520-wide client x from 511 to 519 counts as the right edge.
                int border = Math.Max(8, Math.Min(16,
                    form.Font.Height / 2));
                bool left = client.X >= 0 && client.X < border;
                bool right = client.X < form.ClientSize.Width
                    && !(client.X < form.ClientSize.Width - border);
                bool top = client.Y >= 0 && client.Y < border;
                bool bottom = client.Y < form.ClientSize.Height
                    && !(client.Y < form.ClientSize.Height - border);

                // Corners take precedence over single edges. Points outside every band keep the
                // client result.
                if (left && top)
                    message.Result = (IntPtr)HtTopLeft;
                else if (right && top)
                    message.Result = (IntPtr)HtTopRight;
                else if (left && bottom)
                    message.Result = (IntPtr)HtBottomLeft;
                else if (right && bottom)
                    message.Result = (IntPtr)HtBottomRight;
                else if (left)
                    message.Result = (IntPtr)HtLeft;
                else if (right)
                    message.Result = (IntPtr)HtRight;
                else if (top)
                    message.Result = (IntPtr)HtTop;
                else if (bottom)
                    message.Result = (IntPtr)HtBottom;
            }
        }

        /// <summary>
        /// Immutable set of seventeen colours; the two static instances differ only in their
        /// values.
        /// </summary>
        private sealed class ThemePalette
        {
            public ThemePalette(Color windowBackground, Color panelBackground,
                Color raisedBackground, Color inputBackground,
                Color border, Color borderStrong,
                Color textPrimary, Color textSecondary, Color textMuted,
                Color accent, Color accentHover, Color positive, Color danger,
                Color primaryButtonText, Color secondaryHover,
                Color disabledText, Color closeHover)
            {
                this.WindowBackground = windowBackground;
                this.PanelBackground = panelBackground;
                this.RaisedBackground = raisedBackground;
                this.InputBackground = inputBackground;
                this.Border = border;
                this.BorderStrong = borderStrong;
                this.TextPrimary = textPrimary;
                this.TextSecondary = textSecondary;
                this.TextMuted = textMuted;
                this.Accent = accent;
                this.AccentHover = accentHover;
                this.Positive = positive;
                this.Danger = danger;
                this.PrimaryButtonText = primaryButtonText;
                this.SecondaryHover = secondaryHover;
                this.DisabledText = disabledText;
                this.CloseHover = closeHover;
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
        /// Draws its image with high-quality interpolation into a centred rectangle that keeps the
        /// aspect ratio, matching Zoom placement. Without an image it uses default painting.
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

                // The background is painted first so transparent parts of the image show the
                // control's background.
                OnPaintBackground(e);
                e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
                Rectangle zoomBounds = GetZoomRectangle(Image.Size, ClientRectangle);
                e.Graphics.DrawImage(Image, zoomBounds);
            }

            /// <summary>
            /// Fits the image to whichever side limits it and centres it on the other axis. A 400 x
            /// 100 image (ratio 4) in 200 x 100 bounds (ratio 2) gives width 200, height 50 and top
            /// 25, so (0, 25, 200, 50). Non-positive sizes return the bounds unchanged. Truncating
            /// to int can leave the fit one pixel short.
            /// </summary>
            private static Rectangle GetZoomRectangle(Size imageSize,
                Rectangle bounds)
            {
                if (imageSize.Width <= 0 || imageSize.Height <= 0
                    || bounds.Width <= 0 || bounds.Height <= 0)
                {
                    return bounds;
                }

                double imageRatio = (double)imageSize.Width
                    / imageSize.Height;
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

        /// <summary>
        /// Role tag stored by the Style helpers; only Note changes a result, in GetBodyFontSize.
        /// </summary>
        private enum TextRole
        {
            Title,
            Section,
            Note
        }
    }
}
