/*
 * Gives tool windows a shared borderless look: a custom header with drag, close and optional
 * minimize buttons, a drawn border, edge resizing, and fonts and colours from a light or dark
 * palette. A caller configures a form, adds controls at their own coordinates, then calls
 * ApplyFonts, which moves the content below the header once and themes each control by its type.
 * Static collections keyed by form or control remember what is already wired, so repeat calls
 * restyle without doubling handlers; FormClosed and Disposed handlers remove the entries. The
 * message, report, confirmation and release-note dialogs use these same steps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Rocks.ArrayFamilyByPath
{
    internal static class ZalnetraUi
    {
        /// <summary>
        /// Left and right inset in pixels used by every dialog built here; content width is client
        /// width minus twice this, so a 520-wide dialog gets 464-wide labels.
        /// </summary>
        public const int OuterMargin = 28;
        public const float ToolTitleFontSize = 12.0F;
        public const float DefaultFontSize = 11.0F;
        public const float NoteFontSize = 10.0F;
        public const float ButtonFontSize = 10.0F;
        /// <summary>
        /// Height of the custom header strip. ConfigureToolForm grows the client area by it once
        /// and FinalizeToolForm moves top-level content down by it once, so the two shifts always
        /// match.
        /// </summary>
        public const int HeaderHeight = 48;
        /// <summary>
        /// Extra client height AddVersionFooter adds to hold the footer panel.
        /// </summary>
        private const int VersionFooterHeight = 58;
        private const int ButtonCut = 8;
        /// <summary>
        /// Roles given by StyleToolTitle, StyleSectionTitle and StyleNote, or inferred for bold
        /// labels. ApplyThemeRecursive reads them so a later theming pass keeps the role's font
        /// instead of the default body font; entries are removed when the control is disposed.
        /// </summary>
        private static readonly Dictionary<Control, TextRole> textRoles =
            new Dictionary<Control, TextRole>();

        /// <summary>
        /// Forms that already have a header and close-time cleanup; guards against a second header
        /// and against growing the height twice.
        /// </summary>
        private static readonly HashSet<Form> configuredForms = new HashSet<Form>();
        /// <summary>
        /// Forms whose content has already been moved below the header; keeps that shift to once
        /// per form and tells AddVersionFooter which Top to use.
        /// </summary>
        private static readonly HashSet<Form> finalizedForms = new HashSet<Form>();
        /// <summary>
        /// Buttons and check or radio choices whose event handlers are already attached, so
        /// restyling only resets their properties.
        /// </summary>
        private static readonly HashSet<Button> styledButtons = new HashSet<Button>();
        private static readonly HashSet<ButtonBase> styledChoices = new HashSet<ButtonBase>();
        /// <summary>
        /// Controls locked to one text colour, mapped to that colour. SetMonochromeTextColor forces
        /// ForeColor back to it, and the paint handlers use it for disabled text.
        /// </summary>
        private static readonly Dictionary<Control, Color> monochromeTextControls =
            new Dictionary<Control, Color>();
        /// <summary>
        /// Controls whose colour is being set right now; breaks the loop in which setting ForeColor
        /// raises ForeColorChanged, which calls SetMonochromeTextColor again.
        /// </summary>
        private static readonly HashSet<Control> updatingTextControls = new HashSet<Control>();
        /// <summary>
        /// One edge-resize hook per configured form, detached and dropped when the form closes.
        /// </summary>
        private static readonly Dictionary<Form, BorderlessResizeWindow> resizeWindows =
            new Dictionary<Form, BorderlessResizeWindow>();

        /// <summary>
        /// The private font collection is kept in a field next to the family taken from it; the
        /// family is cached only once loading succeeds.
        /// </summary>
        private static PrivateFontCollection buttonFonts;
        private static FontFamily buttonFontFamily;

        /// <summary>
        /// Each colour property below reads CurrentPalette, which runs theme detection again on
        /// every access, so a colour read while styling may differ from one read later in a paint
        /// handler if the theme has changed in between.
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
        /// Plain black or white rather than a palette colour, giving the strongest contrast for the
        /// current theme; it is the default colour for monochrome text.
        /// </summary>
        public static Color ReadableText
        {
            get { return IsLightTheme ? Color.Black : Color.White; }
        }

        /// <summary>
        /// Locks the control and all its current and future children to ReadableText, including
        /// while they are disabled.
        /// </summary>
        public static void UseMonochromeText(Control control)
        {
            UseMonochromeText(control, ReadableText);
        }

        /// <summary>
        /// Records the colour and, on the first call for a control only, wires handlers: a
        /// ForeColor change is forced back to the stored colour, children added later take the
        /// parent's current ForeColor, enabling or disabling repaints, and disposal drops the
        /// entry. A repeat call only replaces the stored colour and reapplies it, so handlers are
        /// never doubled.
        /// </summary>
        private static void UseMonochromeText(Control control, Color text)
        {
            if (control == null || control.IsDisposed)
                return;

            var alreadyMonochrome = monochromeTextControls.ContainsKey(control);
            monochromeTextControls[control] = text;
            if (!alreadyMonochrome)
            {
                control.ForeColorChanged += delegate { SetMonochromeTextColor(control); };
                control.ControlAdded += delegate(object sender, ControlEventArgs args)
                {
                    // New children take the parent's ForeColor at the moment they are added, which
                    // matches the stored colour because SetMonochromeTextColor keeps the two in
                    // step.
                    UseMonochromeText(args.Control, control.ForeColor);
                };
                control.EnabledChanged += delegate { control.Invalidate(); };
                control.Paint += PaintMonochromeText;
                control.Disposed += delegate { monochromeTextControls.Remove(control); };
                // Text boxes get a native hook that redraws their disabled text in ForeColor; the
                // hook follows the box's handle events, so no reference to it is stored here.
                if (control is TextBox)
                    new DisabledTextWindow((TextBox)control);
                var grid = control as DataGridView;
                if (grid != null)
                {
                    // Every cell, selected or not, is given the grid's ForeColor during
                    // formatting, so per-cell styles cannot bring back another colour.
                    grid.CellFormatting += delegate(object sender, DataGridViewCellFormattingEventArgs args)
                    {
                        args.CellStyle.ForeColor = grid.ForeColor;
                        args.CellStyle.SelectionForeColor = grid.ForeColor;
                    };
                }
            }

            // Applied after wiring and before recursing, so existing children receive the colour
            // passed in rather than whatever ForeColor the parent had.
            SetMonochromeTextColor(control);
            foreach (Control child in control.Controls)
                UseMonochromeText(child, text);
        }

        /// <summary>
        /// Pushes the stored colour into ForeColor and, for link labels and grids, into every link
        /// state and into the header and cell styles. Controls with no stored colour are left
        /// alone.
        /// </summary>
        private static void SetMonochromeTextColor(Control control)
        {
            // HashSet.Add returns false when the control is already being updated, which is the
            // nested call raised by the ForeColor assignment below.
            if (!updatingTextControls.Add(control))
                return;
            try
            {
                Color text;
                if (!monochromeTextControls.TryGetValue(control, out text))
                    return;
                var foreground = control.ForeColor;
                // ARGB values are compared instead of Color instances, because a named colour and
                // an equal ARGB colour are not equal as Color values and would cause a needless
                // ForeColor set.
                if (foreground.ToArgb() != text.ToArgb())
                    control.ForeColor = text;
                var link = control as LinkLabel;
                if (link != null)
                {
                    link.LinkColor = link.ActiveLinkColor =
                        link.VisitedLinkColor = link.DisabledLinkColor = text;
                }
                var grid = control as DataGridView;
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
                // Removed in finally so an exception from a setter cannot leave the control
                // blocked from later updates.
                updatingTextControls.Remove(control);
            }
        }

        /// <summary>
        /// Paint handler for monochrome controls. Group boxes have their caption band redrawn in
        /// ForeColor; disabled labels other than link labels have their text redrawn in ForeColor
        /// over their background, covering the default greyed text. Other controls are untouched.
        /// </summary>
        private static void PaintMonochromeText(object sender, PaintEventArgs args)
        {
            var control = (Control)sender;
            var group = control as GroupBox;
            if (group != null)
            {
                // Graphics state is saved so the caption clip does not carry over to later drawing
                // on the same Graphics.
                var state = args.Graphics.Save();
                try
                {
                    // Clips to the caption band, one font height plus 2 pixels tall, so only the
                    // title area is redrawn and the frame lines below keep their normal drawing.
                    args.Graphics.SetClip(
                        new Rectangle(0, 0, group.Width, group.Font.Height + 2),
                        CombineMode.Intersect);
                    using (Brush background = new SolidBrush(group.BackColor))
                        args.Graphics.FillRectangle(background, group.ClientRectangle);
                    // Right-to-left groups draw their caption right-aligned; the state follows
                    // Enabled, but the colour is always ForeColor.
                    GroupBoxRenderer.DrawGroupBox(
                        args.Graphics,
                        group.ClientRectangle,
                        group.Text,
                        group.Font,
                        group.ForeColor,
                        group.RightToLeft == RightToLeft.Yes ?
                            TextFormatFlags.RightToLeft | TextFormatFlags.Right : 0,
                        group.Enabled ?
                            System.Windows.Forms.VisualStyles.GroupBoxState.Normal :
                            System.Windows.Forms.VisualStyles.GroupBoxState.Disabled);
                }
                finally
                {
                    args.Graphics.Restore(state);
                }
                return;
            }

            var label = control as Label;
            // Enabled labels draw themselves, and link labels keep the link colours set in
            // SetMonochromeTextColor.
            if (label == null || label.Enabled || label is LinkLabel)
                return;
            var bounds = label.ClientRectangle;
            using (Brush background = new SolidBrush(label.BackColor))
                args.Graphics.FillRectangle(background, bounds);
            // Text area is the client rectangle minus Padding, with width and height floored at 0
            // so large padding cannot give a negative size.
            bounds = new Rectangle(
                bounds.Left + label.Padding.Left,
                bounds.Top + label.Padding.Top,
                Math.Max(0, bounds.Width - label.Padding.Horizontal),
                Math.Max(0, bounds.Height - label.Padding.Vertical));
            // WordBreak matches a wrapping label. The checks below map the nine ContentAlignment
            // values to flags: MiddleRight adds VerticalCenter and Right, while TopLeft adds none
            // because top and left are the defaults.
            var flags = TextFormatFlags.WordBreak;
            if (label.AutoEllipsis)
                flags |= TextFormatFlags.EndEllipsis;
            if (!label.UseMnemonic)
                flags |= TextFormatFlags.NoPrefix;
            if (label.TextAlign == ContentAlignment.MiddleCenter
                || label.TextAlign == ContentAlignment.MiddleLeft
                || label.TextAlign == ContentAlignment.MiddleRight)
                flags |= TextFormatFlags.VerticalCenter;
            if (label.TextAlign == ContentAlignment.BottomCenter
                || label.TextAlign == ContentAlignment.BottomLeft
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
            if (label.RightToLeft == RightToLeft.Yes)
                flags |= TextFormatFlags.RightToLeft;
            TextRenderer.DrawText(args.Graphics, label.Text, label.Font, bounds,
                                  label.ForeColor, flags);
        }

        /// <summary>
        /// Evaluated afresh on every read; the result is not cached.
        /// </summary>
        public static bool IsLightTheme
        {
            get { return DetectLightTheme(); }
        }

        private static ThemePalette CurrentPalette
        {
            get
            {
                return IsLightTheme ? LightPalette : DarkPalette;
            }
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
        /// Turns a form into a borderless tool window. Appearance properties are set on every call,
        /// but the header, extra height, resize hook, border painting and close cleanup are added
        /// only on the first call for that form. Call it before adding content and call ApplyFonts
        /// afterwards, since ApplyFonts moves the content below the header.
        /// </summary>
        public static void ConfigureToolForm(Form form, string toolName, bool allowMinimize)
        {
            if (form == null)
                return;

            form.Text = GetToolWindowTitle(toolName);
            form.Font = CreateTextFont(DefaultFontSize);
            form.ShowIcon = false;
            form.BackColor = WindowBackground;
            form.ForeColor = TextPrimary;
            // With no system border, moving, closing and resizing come from the header and
            // BorderlessResizeWindow instead.
            form.FormBorderStyle = FormBorderStyle.None;
            form.AutoScaleMode = AutoScaleMode.Dpi;
            // The 1-pixel padding leaves room for the border drawn in the Paint handler below and
            // matches the header's offset of 1.
            form.Padding = new Padding(1);
            var icon = LoadIconFromAssemblyFolder("ZalnetraInstaller.ico");
            if (icon != null)
                form.Icon = icon;

            if (!configuredForms.Contains(form))
            {
                configuredForms.Add(form);
                // Example: a 520 by 220 client area becomes 520 by 268, and the header takes the
                // top 48 pixels.
                form.ClientSize = new Size(
                    form.ClientSize.Width,
                    form.ClientSize.Height + HeaderHeight);
                AddWindowChrome(form, toolName, allowMinimize);
                // An empty MinimumSize sets nothing, because EnableResponsiveForm applies only
                // sizes with both sides above zero, but the resize hook is still installed.
                EnableResponsiveForm(form, form.MinimumSize);
                form.Paint += delegate(object sender, PaintEventArgs args)
                {
                    // Width and height minus 1 keep the rectangle's right and bottom lines inside
                    // the client area.
                    using (var pen = new Pen(BorderStrong))
                        args.Graphics.DrawRectangle(
                            pen,
                            0,
                            0,
                            form.ClientSize.Width - 1,
                            form.ClientSize.Height - 1);
                };
                // Closing releases the resize hook and forgets the form in all three per-form
                // collections, so the static collections do not keep closed forms.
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
        /// Clears any maximum size, enables maximize, applies a minimum size only when both sides
        /// are positive, and keeps exactly one resize hook per form. The hook is attached again
        /// whenever a handle is created and released when it is destroyed, so recreating the handle
        /// keeps edge resizing working.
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
                form.HandleCreated += delegate { resizeWindow.Attach(); };
                form.HandleDestroyed += delegate { resizeWindow.Detach(); };
            }
            // Attaches at once when the handle already exists; Attach does nothing if the handle
            // is missing or already hooked.
            resizeWindow.Attach();
        }

        /// <summary>
        /// Modal message dialog; the form is disposed when ShowDialog returns and the using block
        /// ends.
        /// </summary>
        public static void ShowMessage(IWin32Window owner, string toolName, string titleText,
                                       string messageText, MessageBoxIcon icon)
        {
            using (var form = new Form())
            {
                form.ClientSize = new Size(520, 220);
                // With no owner the dialog centres on the screen, otherwise on its owner.
                form.StartPosition = owner == null ?
                    FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                form.MinimizeBox = false;
                ConfigureToolForm(form, toolName);

                var title = new Label();
                title.Left = OuterMargin;
                // Top values are given as if there were no header; ApplyFonts later adds 48, so
                // this title ends up at 72.
                title.Top = 24;
                title.Width = form.ClientSize.Width - (OuterMargin * 2);
                title.Height = OuterMargin;
                title.Name = "messageTitle";
                title.Text = titleText;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                var statusLine = new Panel();
                statusLine.Left = OuterMargin;
                statusLine.Top = 61;
                statusLine.Width = form.ClientSize.Width - (OuterMargin * 2);
                statusLine.Height = 2;
                statusLine.Name = "messageStatusLine";
                statusLine.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                // Information gives a Positive line, Error a Danger line, and every other icon,
                // Warning included, the Accent colour.
                statusLine.BackColor = icon == MessageBoxIcon.Information ?
                    Positive : icon == MessageBoxIcon.Error ? Danger : Accent;
                form.Controls.Add(statusLine);

                var message = new Label();
                message.Left = OuterMargin;
                message.Top = 76;
                message.Width = form.ClientSize.Width - (OuterMargin * 2);
                message.Height = 72;
                message.Name = "messageText";
                // Null, empty or whitespace messages are replaced by a fixed notice, so the dialog
                // never shows an empty body.
                message.Text = string.IsNullOrWhiteSpace(messageText) ?
                    "No additional details are available." : messageText;
                message.AutoEllipsis = true;
                message.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(message);

                var close = new Button();
                close.Name = "closeButton";
                // Right-aligned: 520 − 28 − 96 = 396, so the button ends at the right margin.
                close.Left = form.ClientSize.Width - OuterMargin - 96;
                close.Top = 162;
                close.Width = 96;
                close.Height = 30;
                close.Text = "OK";
                close.DialogResult = DialogResult.OK;
                close.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                form.Controls.Add(close);
                form.AcceptButton = close;
                // Moves every control below the header and themes them; the OK caption makes
                // StyleButton treat this button as primary.
                ApplyFonts(form);
                // 500 by 268 matches the configured height of 220 plus the 48-pixel header, so the
                // dialog can be narrowed slightly but not made shorter.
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
            ShowReport(owner, toolName, titleText, reportText, null, null, null, null);
        }

        /// <summary>
        /// Shows read-only text with up to two optional action buttons. An action gets a button
        /// only when both its delegate and a non-blank caption are given; exceptions it throws are
        /// caught and shown as a warning owned by the report, so the report stays open.
        /// </summary>
        public static void ShowReport(IWin32Window owner, string toolName, string titleText,
                                      string reportText, string firstActionText,
                                      Action firstAction,
                                      string secondActionText, Action secondAction)
        {
            using (var form = new Form())
            {
                form.ClientSize = new Size(580, 480);
                form.StartPosition = owner == null ?
                    FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                form.MinimizeBox = false;
                ConfigureToolForm(form, toolName);

                var title = new Label();
                title.Left = OuterMargin;
                title.Top = 24;
                title.Width = form.ClientSize.Width - (OuterMargin * 2);
                title.Height = OuterMargin;
                title.Name = "reportTitle";
                title.Text = titleText;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                var text = new RichTextBox();
                text.Left = OuterMargin;
                text.Top = 64;
                text.Width = form.ClientSize.Width - (OuterMargin * 2);
                text.Height = 340;
                text.Name = "reportText";
                text.ReadOnly = true;
                text.DetectUrls = false;
                text.ScrollBars = RichTextBoxScrollBars.Vertical;
                // Null report text gives an empty box.
                text.Text = reportText ?? string.Empty;
                text.Anchor =
                    AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(text);

                if (firstAction != null && !string.IsNullOrWhiteSpace(firstActionText))
                {
                    var button = new Button();
                    button.Name = "firstActionButton";
                    // Fixed positions for a 580-wide form: first 152–296, second 304–448, Close
                    // 456–552, each 8 pixels apart; all are anchored right and bottom, so they
                    // keep this spacing when the form is resized.
                    button.Left = 152;
                    button.Top = 420;
                    button.Width = 144;
                    button.Height = 30;
                    button.Text = firstActionText;
                    button.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                    button.Click += delegate
                    {
                        try
                        {
                            firstAction();
                        }
                        catch (Exception exception)
                        {
                            ShowMessage(form, toolName, "Action Failed",
                                        exception.Message, MessageBoxIcon.Warning);
                        }
                    };
                    form.Controls.Add(button);
                }

                if (secondAction != null && !string.IsNullOrWhiteSpace(secondActionText))
                {
                    var button = new Button();
                    button.Name = "secondActionButton";
                    button.Left = 304;
                    button.Top = 420;
                    button.Width = 144;
                    button.Height = 30;
                    button.Text = secondActionText;
                    button.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                    button.Click += delegate
                    {
                        try
                        {
                            secondAction();
                        }
                        catch (Exception exception)
                        {
                            ShowMessage(form, toolName, "Action Failed",
                                        exception.Message, MessageBoxIcon.Warning);
                        }
                    };
                    form.Controls.Add(button);
                }

                var close = new Button();
                close.Name = "closeButton";
                close.Left = form.ClientSize.Width - OuterMargin - 96;
                close.Top = 420;
                close.Width = 96;
                close.Height = 30;
                close.Text = "Close";
                close.DialogResult = DialogResult.OK;
                close.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                form.Controls.Add(close);
                form.AcceptButton = close;
                ApplyFonts(form);
                // The minimum height of 420 is below the configured 528, so this dialog may be
                // made shorter than it opens.
                EnableResponsiveForm(form, new Size(520, 420));

                if (owner == null)
                    form.ShowDialog();
                else
                    form.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Returns true only when the dialog closes with OK, from the accept button or Enter;
        /// Cancel, Escape or the header close button give false.
        /// </summary>
        public static bool Confirm(IWin32Window owner, string toolName, string titleText,
                                   string messageText, string confirmText)
        {
            using (var form = new Form())
            {
                form.ClientSize = new Size(540, 280);
                form.StartPosition = owner == null ?
                    FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                form.MinimizeBox = false;
                ConfigureToolForm(form, toolName);

                var title = new Label();
                title.Left = OuterMargin;
                title.Top = 24;
                title.Width = form.ClientSize.Width - (OuterMargin * 2);
                title.Height = OuterMargin;
                title.Name = "confirmTitle";
                title.Text = titleText;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                var message = new Label();
                message.Left = OuterMargin;
                message.Top = 67;
                message.Width = form.ClientSize.Width - (OuterMargin * 2);
                message.Height = 118;
                message.Name = "confirmMessage";
                message.Text = messageText ?? string.Empty;
                message.Anchor =
                    AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(message);

                var cancel = new Button();
                cancel.Name = "cancelButton";
                // Cancel starts at 540 − 232 = 308 and ends at 404, leaving 12 pixels before the
                // accept button at 540 − 28 − 96 = 416.
                cancel.Left = form.ClientSize.Width - 232;
                cancel.Top = 212;
                cancel.Width = 96;
                cancel.Height = 30;
                cancel.Text = "Cancel";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                form.Controls.Add(cancel);

                var accept = new Button();
                accept.Name = "runButton";
                accept.Left = form.ClientSize.Width - OuterMargin - 96;
                accept.Top = 212;
                accept.Width = 96;
                accept.Height = 30;
                // A blank caption falls back to Continue; captions that IsPrimaryButton or
                // IsDangerButton recognise change the button's colours.
                accept.Text = string.IsNullOrWhiteSpace(confirmText) ? "Continue" : confirmText;
                accept.DialogResult = DialogResult.OK;
                accept.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                form.Controls.Add(accept);

                form.AcceptButton = accept;
                form.CancelButton = cancel;
                ApplyFonts(form);
                EnableResponsiveForm(form, new Size(520, 328));
                return (owner == null ? form.ShowDialog() : form.ShowDialog(owner)) == DialogResult.OK;
            }
        }

        /// <summary>
        /// Header-sized logo in a picture box that paints with zoom scaling; Image is null when no
        /// logo file loads, and the box then paints only its background.
        /// </summary>
        public static PictureBox CreateHeaderLogo(int left, int top, int width, int height)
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
        /// Body text font at the given point size; the family is requested by its system name, so
        /// GDI+ substitutes a default family when it is not installed.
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
        /// Uses the brand family loaded from the assembly folder when available, preferring Regular
        /// and falling back to Bold if the file has no regular style; otherwise requests a family
        /// by system name.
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
            return new Font("Sansation", size, FontStyle.Regular, GraphicsUnit.Point);
        }

        /// <summary>
        /// Same family as button text, with the caller's style when the family supports it and
        /// Regular otherwise.
        /// </summary>
        public static Font CreateBrandFont(float size, FontStyle style)
        {
            var family = GetButtonFontFamily();
            if (family != null)
            {
                var resolvedStyle = family.IsStyleAvailable(style)
                    ? style : FontStyle.Regular;
                return new Font(family, size, resolvedStyle, GraphicsUnit.Point);
            }
            return new Font("Sansation", size, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Entry point once a form's controls are in place: for a form it first moves the content
        /// below the header, once only, then themes the whole control tree.
        /// </summary>
        public static void ApplyFonts(Control parent)
        {
            if (parent == null)
                return;
            var form = parent as Form;
            if (form != null)
                FinalizeToolForm(form);
            ApplyThemeRecursive(parent);
        }

        /// <summary>
        /// Themes each control by its type. Controls whose names start with "__zentanor" are skipped,
        /// along with their children, so the header keeps its own colours.
        /// </summary>
        private static void ApplyThemeRecursive(Control parent)
        {
            // The container's own ForeColor is set first; buttons are excluded because StyleButton
            // picks their text colour.
            if (!(parent is Button))
                parent.ForeColor = TextPrimary;
            foreach (Control control in parent.Controls)
            {
                // Header parts keep the colours AddWindowChrome gave them, and their children are
                // not visited.
                if (IsChromeControl(control))
                    continue;

                var button = control as Button;
                if (button != null)
                {
                    StyleButton(button);
                }
                else if (control is CheckBox || control is RadioButton)
                {
                    StyleChoice((ButtonBase)control);
                }
                else if (control is NumericUpDown)
                {
                    var numeric = (NumericUpDown)control;
                    numeric.Font = CreateTextFont(DefaultFontSize);
                    numeric.BackColor = InputBackground;
                    numeric.ForeColor = TextPrimary;
                    numeric.BorderStyle = BorderStyle.FixedSingle;
                }
                else if (control is TextBoxBase)
                {
                    // Text boxes marked as notes keep the smaller note size; all others get the
                    // default size.
                    control.Font = CreateTextFont(GetBodyFontSize(control));
                    control.BackColor = InputBackground;
                    control.ForeColor = TextPrimary;
                    ((TextBoxBase)control).BorderStyle = BorderStyle.FixedSingle;
                }
                else if (control is ListBox || control is CheckedListBox)
                {
                    control.Font = CreateTextFont(DefaultFontSize);
                    var checkedList = control as CheckedListBox;
                    if (checkedList != null)
                        checkedList.UseCompatibleTextRendering = false;
                    control.BackColor = InputBackground;
                    control.ForeColor = TextPrimary;
                }
                else if (control is TreeView || control is ListView)
                {
                    control.Font = CreateTextFont(DefaultFontSize);
                }
                else if (control is DataGridView)
                {
                    // Every style that can carry a font gets the body font so rows, alternating
                    // rows and each column agree; column headers use the brand font.
                    var grid = (DataGridView)control;
                    grid.Font = CreateTextFont(DefaultFontSize);
                    grid.DefaultCellStyle.Font = grid.Font;
                    grid.RowsDefaultCellStyle.Font = grid.Font;
                    grid.AlternatingRowsDefaultCellStyle.Font = grid.Font;
                    grid.RowTemplate.DefaultCellStyle.Font = grid.Font;
                    grid.ColumnHeadersDefaultCellStyle.Font = CreateButtonFont(ButtonFontSize);
                    grid.RowHeadersDefaultCellStyle.Font = grid.Font;
                    foreach (DataGridViewColumn column in grid.Columns)
                        column.DefaultCellStyle.Font = grid.Font;
                    // Row height grows to fit the font with 6 pixels spare but never lowers an
                    // existing minimum.
                    grid.RowTemplate.MinimumHeight = 
                        Math.Max(grid.RowTemplate.MinimumHeight, grid.Font.Height + 6);
                }
                else if (control is ComboBox)
                {
                    var combo = (ComboBox)control;
                    combo.Font = CreateTextFont(DefaultFontSize);
                    combo.BackColor = InputBackground;
                    combo.ForeColor = TextPrimary;
                    combo.FlatStyle = FlatStyle.Flat;
                }
                else if (control is Panel || control is GroupBox)
                {
                    // Group boxes use the brand font for their caption and plain panels the body
                    // font; both get the panel background, and their children are themed by the
                    // recursive call at the end of the loop.
                    var group = control as GroupBox;
                    control.Font = group == null
                        ? CreateTextFont(DefaultFontSize)
                        : CreateButtonFont(ButtonFontSize);
                    if (group != null)
                        group.UseCompatibleTextRendering = false;
                    control.BackColor = PanelBackground;
                    control.ForeColor = TextPrimary;
                }
                else if (!(control is PictureBox))
                {
                    // Labels and all remaining control types land here. A bold label with no
                    // recorded role is treated as a section heading, and the role is recorded
                    // because the font set below is regular, so the bold cue would be lost on a
                    // later pass.
                    TextRole role;
                    bool hasExplicitRole = textRoles.TryGetValue(control, out role);
                    bool isLegacySection = control is Label && control.Font != null
                        && control.Font.Bold;
                    if (!hasExplicitRole && isLegacySection)
                    {
                        SetTextRole(control, TextRole.Section);
                        role = TextRole.Section;
                        hasExplicitRole = true;
                    }
                    // Title role gives the brand font at 12 points, Section role or a bold label
                    // the brand font at 10 points, and anything else the body font at note or
                    // default size.
                    control.Font = hasExplicitRole && role == TextRole.Title
                        ? CreateBrandFont(ToolTitleFontSize, FontStyle.Regular)
                        : (hasExplicitRole && role == TextRole.Section) || isLegacySection
                        ? CreateBrandFont(ButtonFontSize, FontStyle.Regular)
                        : CreateTextFont(GetBodyFontSize(control));
                    var label = control as Label;
                    if (label != null)
                        label.UseCompatibleTextRendering = false;
                    ApplyThemeRecursive(control);
                    // Colour is chosen after the font is set because GetControlTextColor reads the
                    // new font's size and family.
                    control.ForeColor = GetControlTextColor(control);
                    continue;
                }
                ApplyThemeRecursive(control);
            }
        }

        private enum TextRole
        {
            Title,
            Section,
            Note
        }

        /// <summary>
        /// Marks the label as a title so later theming passes keep the 12-point brand font.
        /// </summary>
        public static void StyleToolTitle(Label label)
        {
            if (label == null)
                return;
            SetTextRole(label, TextRole.Title);
            label.Font = CreateBrandFont(ToolTitleFontSize, FontStyle.Regular);
            label.ForeColor = TextPrimary;
        }

        /// <summary>
        /// Section headings use the brand font at 10 points in the accent colour; the recorded role
        /// keeps that font on later passes.
        /// </summary>
        public static void StyleSectionTitle(Label label)
        {
            if (label == null)
                return;
            SetTextRole(label, TextRole.Section);
            label.Font = CreateBrandFont(ButtonFontSize, FontStyle.Regular);
            label.ForeColor = Accent;
        }

        /// <summary>
        /// Notes use the body font at 10 points, muted; text boxes with this role keep that size
        /// when themed.
        /// </summary>
        public static void StyleNote(Control control)
        {
            if (control == null)
                return;
            SetTextRole(control, TextRole.Note);
            control.Font = CreateTextFont(NoteFontSize, FontStyle.Regular);
            control.ForeColor = TextMuted;
        }

        /// <summary>
        /// Hooks Disposed only the first time a control gets a role, so changing the role later
        /// adds no second handler.
        /// </summary>
        private static void SetTextRole(Control control, TextRole role)
        {
            if (!textRoles.ContainsKey(control))
                control.Disposed += delegate { textRoles.Remove(control); };
            textRoles[control] = role;
        }

        /// <summary>
        /// Adds a bottom strip with the version and a What's New button, growing the client area to
        /// hold it; the Top calculation below lets it be called before or after ApplyFonts.
        /// </summary>
        public static void AddVersionFooter(Form form, ToolReleaseInfo releaseInfo)
        {
            if (form == null || releaseInfo == null)
                return;

            var originalHeight = form.ClientSize.Height;
            form.ClientSize = new Size(
                form.ClientSize.Width,
                originalHeight + VersionFooterHeight);

            // Example: a client height of 448 after ConfigureToolForm becomes 506; before
            // finalizing, the footer starts at 400 and is later moved to 448, ending at 506; after
            // finalizing it goes to 448 directly.
            var footer = new Panel();
            footer.Left = 0;
            // The footer is added before FinalizeToolForm has run, so its Top will also be shifted
            // by HeaderHeight. The header height already counted in originalHeight is taken off
            // here so the shift lands the footer at the bottom of the client area.
            footer.Top = finalizedForms.Contains(form)
                ? originalHeight : originalHeight - HeaderHeight;
            footer.Width = form.ClientSize.Width;
            footer.Height = VersionFooterHeight;
            footer.Name = "versionFooter";
            footer.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
            footer.BackColor = PanelBackground;
            // Draws a separator along the footer's top edge, inset by the outer margin on both
            // sides.
            footer.Paint += delegate(object sender, PaintEventArgs args)
            {
                using (var pen = new Pen(Border))
                    args.Graphics.DrawLine(
                        pen,
                        OuterMargin,
                        0,
                        footer.Width - OuterMargin,
                        0);
            };

            var versionLabel = new Label();
            versionLabel.Left = OuterMargin;
            versionLabel.Top = 6;
            versionLabel.Width = 220;
            versionLabel.Height = 22;
            versionLabel.Name = "versionLabel";
            versionLabel.Text = "Version v" + releaseInfo.Version;
            StyleNote(versionLabel);
            footer.Controls.Add(versionLabel);

            var whatsNew = new Button();
            whatsNew.Left = form.ClientSize.Width - OuterMargin - 112;
            whatsNew.Top = 0;
            whatsNew.Width = 112;
            whatsNew.Height = 30;
            whatsNew.Name = "whatsNewButton";
            whatsNew.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            whatsNew.Font = CreateButtonFont(ButtonFontSize);
            whatsNew.UseCompatibleTextRendering = false;
            whatsNew.Text = "What's New";
            // The handler keeps the form and release info, so the release window opens owned by
            // this form.
            whatsNew.Click += delegate { ShowWhatsNew(form, releaseInfo); };
            footer.Controls.Add(whatsNew);
            // Styled directly because the footer may be added after ApplyFonts has already themed
            // the form.
            StyleButton(whatsNew);

            form.Controls.Add(footer);
            // Sets a minimum only when none exists, using 480 by 320 or the current size,
            // whichever is smaller on each side.
            if (form.MinimumSize.IsEmpty)
                form.MinimumSize = new Size(
                    Math.Min(form.Width, 480),
                    Math.Min(form.Height, 320));
        }

        /// <summary>
        /// Modal release history; the header shows the tool name followed by the What's New suffix.
        /// </summary>
        private static void ShowWhatsNew(IWin32Window owner, ToolReleaseInfo releaseInfo)
        {
            using (var form = new Form())
            {
                form.ClientSize = new Size(560, 420);
                form.MinimizeBox = false;
                form.StartPosition = FormStartPosition.CenterParent;
                ConfigureToolForm(form, releaseInfo.ToolName + " - What's New");

                var title = new Label();
                title.Left = OuterMargin;
                title.Top = OuterMargin;
                title.Width = form.ClientSize.Width - 56;
                title.Height = 30;
                title.Name = "releaseTitle";
                title.Text = releaseInfo.ToolName;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleToolTitle(title);
                form.Controls.Add(title);

                var version = new Label();
                version.Left = OuterMargin;
                version.Top = 62;
                version.Width = 300;
                version.Height = 22;
                version.Name = "releaseVersion";
                version.Text = "Current version v" + releaseInfo.Version;
                version.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                StyleSectionTitle(version);
                form.Controls.Add(version);

                var history = new RichTextBox();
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
                history.Anchor =
                    AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                form.Controls.Add(history);

                var close = new Button();
                close.Left = form.ClientSize.Width - OuterMargin - 96;
                close.Top = 362;
                close.Width = 96;
                close.Height = 30;
                close.Name = "closeButton";
                close.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                close.Font = CreateButtonFont(ButtonFontSize);
                close.UseCompatibleTextRendering = false;
                close.Text = "Close";
                close.DialogResult = DialogResult.OK;
                form.Controls.Add(close);
                // Themes the dialog, which sets the Close button's font and rendering again
                // through StyleButton.
                ApplyFonts(form);
                EnableResponsiveForm(form, new Size(500, 400));
                form.AcceptButton = close;
                // Close is both the accept and the cancel button, so Enter and Escape both dismiss
                // the dialog.
                form.CancelButton = close;
                form.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Builds one block per release in the order given: a header line with the version and a
        /// date as day, abbreviated month and year, then one dash line per change, with a blank
        /// line between blocks. TrimEnd drops the trailing line break; an empty release list gives
        /// an empty string.
        /// </summary>
        private static string BuildReleaseText(ToolReleaseInfo releaseInfo)
        {
            var text = new System.Text.StringBuilder();
            foreach (var release in releaseInfo.Releases)
            {
                if (text.Length > 0)
                    text.AppendLine();
                text.Append("Version v");
                text.Append(release.Version);
                text.Append("  |  ");
                text.AppendLine(release.Date.ToString("dd MMM yyyy"));
                foreach (var change in release.Changes)
                {
                    text.Append("- ");
                    text.AppendLine(change);
                }
            }
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Loads an image from beside the assembly, returning null when the folder or file is
        /// missing or any error occurs. The image is copied into a new Bitmap because GDI+ needs
        /// the source stream alive for an image made from it, and that stream is closed here.
        /// ReadWrite sharing lets the file open while another process holds it open for writing.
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

                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Image source = Image.FromStream(stream))
                    return new Bitmap(source);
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
        /// Tries three files in order and returns the first that loads, or null if none do.
        /// </summary>
        public static Image LoadMainLogo()
        {
            Image logo = LoadImageFromAssemblyFolder("ZalnetraLogoEngineeringTransparent.png");
            if (logo != null)
                return logo;

            logo = LoadImageFromAssemblyFolder("ZalnetraLogoEngineeringWhite.png");
            if (logo != null)
                return logo;

            return LoadImageFromAssemblyFolder("ZalnetraLogoTransparent.png");
        }

        /// <summary>
        /// Prefers the two side-layout logos and falls back to the main logo chain, so the result
        /// can still be null.
        /// </summary>
        public static Image LoadHeaderLogo()
        {
            Image logo = LoadImageFromAssemblyFolder("ZalnetraLogoEngineeringSideTransparent.png");
            if (logo != null)
                return logo;

            logo = LoadImageFromAssemblyFolder("ZalnetraLogoEngineeringSide.png");
            if (logo != null)
                return logo;

            return LoadMainLogo();
        }

        /// <summary>
        /// Blank names give the default title; other names are trimmed and prefixed.
        /// </summary>
        private static string GetToolWindowTitle(string toolName)
        {
            if (string.IsNullOrWhiteSpace(toolName))
                return "ZENTANOR | ZALNETRA Revit Center";
            return "ZENTANOR | " + toolName.Trim();
        }

        /// <summary>
        /// Builds the header panel. Every part is named with the "__zentanor" prefix so that theming and
        /// content shifting pass over it. Mouse presses on the panel, mark, title and tagline start
        /// a window drag.
        /// </summary>
        private static void AddWindowChrome(Form form, string toolName, bool allowMinimize)
        {
            // Starts at 1,1 and is 2 pixels narrower and 1 shorter than the header band, so it
            // sits inside the 1-pixel form border drawn by ConfigureToolForm.
            var header = new Panel
            {
                Name = "__zentanorHeader",
                Left = 1,
                Top = 1,
                Width = form.ClientSize.Width - 2,
                Height = HeaderHeight - 1,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = PanelBackground
            };
            header.MouseDown += delegate(object sender, MouseEventArgs args)
            {
                BeginWindowDrag(form, args);
            };

            var mark = new Label
            {
                Name = "__zentanorMark",
                Left = 16,
                Top = 8,
                Height = 24,
                Text = "ZENTANOR",
                Font = CreateBrandFont(13.0F, FontStyle.Regular),
                ForeColor = Accent,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Width is measured from the rendered text so the divider can sit 6 pixels after the
            // mark whatever size the font yields.
            mark.Width = TextRenderer.MeasureText(mark.Text, mark.Font).Width;
            mark.MouseDown += delegate(object sender, MouseEventArgs args)
            {
                BeginWindowDrag(form, args);
            };
            header.Controls.Add(mark);

            var divider = new Panel
            {
                Name = "__zentanorDivider",
                Left = mark.Right + 6,
                Top = 11,
                Width = 1,
                Height = 25,
                BackColor = BorderStrong
            };
            header.Controls.Add(divider);

            // Width is the client width minus 190 with a floor of 160: a 520-wide form gives 330,
            // a 300-wide form 160.
            var title = new Label
            {
                Name = "__zentanorTitle",
                Left = divider.Left + 14,
                Top = 5,
                Width = Math.Max(160, form.ClientSize.Width - 190),
                Height = 22,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Text = string.IsNullOrWhiteSpace(toolName)
                    ? "ZALNETRA REVIT CENTER"
                    : toolName.Trim().ToUpperInvariant(),
                Font = CreateBrandFont(ToolTitleFontSize, FontStyle.Regular),
                ForeColor = TextPrimary,
                TextAlign = ContentAlignment.BottomLeft
            };
            title.MouseDown += delegate(object sender, MouseEventArgs args)
            {
                BeginWindowDrag(form, args);
            };
            header.Controls.Add(title);

            var poweredBy = new Label
            {
                Name = "__zentanorPoweredBy",
                Left = divider.Left + 14,
                Top = 27,
                Width = Math.Max(160, form.ClientSize.Width - 190),
                Height = 17,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Text = "POWERED BY ZALNETRA",
                Font = CreateTextFont(NoteFontSize),
                ForeColor = TextMuted
            };
            poweredBy.MouseDown += delegate(object sender, MouseEventArgs args)
            {
                BeginWindowDrag(form, args);
            };
            header.Controls.Add(poweredBy);

            // 45 from the right edge puts the 32-pixel button 13 pixels inside it; in a 520-wide
            // client area it spans 475 to 507.
            var close = new Button
            {
                Name = "__zentanorClose",
                Left = form.ClientSize.Width - 45,
                Top = 7,
                Width = 32,
                Height = 32,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Text = "X",
                Font = CreateButtonFont(9.0F),
                FlatStyle = FlatStyle.Flat,
                BackColor = RaisedBackground,
                ForeColor = TextSecondary,
                TabStop = false
            };
            close.FlatAppearance.BorderSize = 1;
            close.FlatAppearance.BorderColor = Border;
            close.FlatAppearance.MouseOverBackColor = CurrentPalette.CloseHover;
            // Uses Form.Close, so a modal dialog closed here returns Cancel and the FormClosed
            // cleanup still runs.
            close.Click += delegate { form.Close(); };
            header.Controls.Add(close);

            if (allowMinimize)
            {
                // The title and tagline give up 40 pixels so they stop before the minimize button
                // placed 40 pixels left of Close.
                title.Width -= 40;
                poweredBy.Width -= 40;
                var minimize = new Button
                {
                    Name = "__zentanorMinimize",
                    Left = close.Left - 40,
                    Top = close.Top,
                    Width = close.Width,
                    Height = close.Height,
                    Anchor = close.Anchor,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = RaisedBackground,
                    ForeColor = TextSecondary,
                    AccessibleName = "Minimize",
                    TabStop = false
                };
                minimize.FlatAppearance.BorderSize = 1;
                minimize.FlatAppearance.BorderColor = Border;
                // The button has no text, so its glyph is a short horizontal line drawn in the
                // paint handler.
                minimize.Paint += delegate(object sender, PaintEventArgs args)
                {
                    using (var pen = new Pen(TextSecondary))
                        args.Graphics.DrawLine(pen, 11, 18, 21, 18);
                };
                minimize.Click += delegate { form.WindowState = FormWindowState.Minimized; };
                var toolTip = new ToolTip();
                toolTip.SetToolTip(minimize, "Minimize");
                // The tooltip is not a child control, so it is disposed together with the form.
                form.Disposed += delegate { toolTip.Dispose(); };
                header.Controls.Add(minimize);
            }

            header.Paint += delegate(object sender, PaintEventArgs args)
            {
                using (var accentPen = new Pen(Accent))
                using (var borderPen = new Pen(Border))
                {
                    // Accent stroke along the top edge, a third of the header width but at most
                    // 210 pixels; a border-coloured line closes the header at its bottom.
                    args.Graphics.DrawLine(accentPen, 0, 0, Math.Min(210, header.Width / 3), 0);
                    args.Graphics.DrawLine(borderPen, 0, header.Height - 1, header.Width, header.Height - 1);
                }
            };
            form.Controls.Add(header);
            // Brought to the front so content that later slides under it cannot cover it;
            // FinalizeToolForm does this again after moving content.
            header.BringToFront();
        }

        /// <summary>
        /// Moves each top-level non-header control down by the header height, once per form; nested
        /// controls move with their parents. Controls added after this runs are not moved, which
        /// AddVersionFooter allows for.
        /// </summary>
        private static void FinalizeToolForm(Form form)
        {
            if (form == null || finalizedForms.Contains(form))
                return;

            finalizedForms.Add(form);
            foreach (Control control in form.Controls)
            {
                if (!IsChromeControl(control))
                    control.Top += HeaderHeight;
            }
            // Looked up by name and raised again so the moved content stays underneath the header.
            var header = form.Controls["__zentanorHeader"];
            if (header != null)
                header.BringToFront();
        }

        /// <summary>
        /// Header parts are recognised by name prefix only, so any control whose name starts with
        /// that prefix is skipped by theming and is not moved.
        /// </summary>
        private static bool IsChromeControl(Control control)
        {
            return control != null && control.Name != null &&
                   control.Name.StartsWith("__zentanor", StringComparison.Ordinal);
        }

        /// <summary>
        /// Window drag for the borderless form, started from a mouse press on the header or its
        /// labels; only the left button starts it.
        /// </summary>
        private static void BeginWindowDrag(Form form, MouseEventArgs args)
        {
            if (form == null || args.Button != MouseButtons.Left)
                return;

            var origin = Cursor.Position;
            var windowOrigin = form.Location;
            // Capture on the form sends the following mouse moves and the release to the form
            // itself, even though the press was on a child, so the handlers below receive them.
            form.Capture = true;
            MouseEventHandler move = null;
            MouseEventHandler up = null;
            // Moves the window by the cursor's travel since the press, in screen coordinates.
            // Example: pressed at 500,300 with the window at 100,100, a cursor at 520,310 puts the
            // window at 120,110.
            move = delegate(object sender, MouseEventArgs mouseArgs)
            {
                var current = Cursor.Position;
                form.Location = new Point(
                    windowOrigin.X + current.X - origin.X,
                    windowOrigin.Y + current.Y - origin.Y);
            };
            // Unhooks both handlers and releases capture, so each drag leaves nothing attached.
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
        /// Flat owner-drawn styling with colours by role: primary buttons use the accent, danger
        /// buttons danger-coloured text and border, all others the raised background. Idle colours
        /// and the primary flag are computed on each call, but the handlers are attached on the
        /// first call only and keep the values captured then.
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
            Color idleText = primary
                ? CurrentPalette.PrimaryButtonText
                : (danger ? Danger : TextPrimary);
            Color idleBorder = primary ? Accent : (danger ? Danger : BorderStrong);
            button.BackColor = idleBack;
            button.ForeColor = idleText;
            // Any shaped Region is removed so the whole rectangle paints; it is cleared again on
            // every resize.
            ClearButtonRegion(button);

            if (!styledButtons.Contains(button))
            {
                styledButtons.Add(button);
                button.SizeChanged += delegate { ClearButtonRegion(button); };
                button.MouseEnter += delegate
                {
                    if (button.Enabled)
                    {
                        // Hover changes only enabled buttons; leaving or a change of Enabled
                        // restores the idle colour, or the panel colour when disabled.
                        button.BackColor = primary
                            ? AccentHover : CurrentPalette.SecondaryHover;
                        button.Invalidate();
                    }
                };
                button.MouseLeave += delegate
                {
                    button.BackColor = button.Enabled ? idleBack : PanelBackground;
                    button.Invalidate();
                };
                button.EnabledChanged += delegate
                {
                    button.BackColor = button.Enabled ? idleBack : PanelBackground;
                    button.Invalidate();
                };
                // DrawButton fills the whole button, so what the flat style drew beneath is
                // covered on every paint.
                button.Paint += delegate(object sender, PaintEventArgs args)
                {
                    DrawButton(button, args.Graphics, idleBorder, idleText);
                };
                button.Disposed += delegate { styledButtons.Remove(button); };
            }
        }

        /// <summary>
        /// Styles check boxes and radio buttons: button-appearance choices take the brand font,
        /// others the body font. A paint handler, added once, redraws the caption of disabled
        /// normal-appearance choices so it is not the system grey.
        /// </summary>
        private static void StyleChoice(ButtonBase choice)
        {
            if (choice == null)
                return;
            var radio = choice as RadioButton;
            var check = choice as CheckBox;
            bool buttonAppearance = (radio != null
                                     && radio.Appearance == Appearance.Button)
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
                    // Text starts after the glyph: the renderer's glyph width plus 3 for
                    // monochrome choices, otherwise a fixed 20 pixels.
                    var left = monochromeTextControls.ContainsKey(choice)
                        ? CheckBoxRenderer.GetGlyphSize(
                            args.Graphics,
                            System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal).Width + 3
                        : 20;
                    var bounds = new Rectangle(
                        left,
                        0,
                        Math.Max(1, choice.Width - left),
                        choice.Height);
                    // The parent's background is painted over the old caption first; a choice with
                    // no parent uses the window background.
                    using (var background = new SolidBrush(
                        choice.Parent == null ? WindowBackground : choice.Parent.BackColor))
                        args.Graphics.FillRectangle(background, bounds);
                    // Monochrome choices keep their locked ForeColor; others show disabled text in
                    // the muted colour.
                    TextRenderer.DrawText(args.Graphics, choice.Text, choice.Font, bounds,
                                          monochromeTextControls.ContainsKey(choice)
                                              ? choice.ForeColor : TextMuted,
                                          TextFormatFlags.EndEllipsis |
                                          TextFormatFlags.VerticalCenter |
                                          TextFormatFlags.SingleLine);
                };
                choice.Disposed += delegate { styledChoices.Remove(choice); };
            }
        }

        /// <summary>
        /// Paints a button from scratch: a filled rectangle with a 1-pixel border, then centred
        /// single-line text. Disabled buttons use the panel background, the disabled text colour
        /// and the plain border; monochrome buttons always use their ForeColor for text.
        /// </summary>
        private static void DrawButton(Button button, Graphics graphics,
                                       Color idleBorder, Color idleText)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            var background = button.Enabled ? button.BackColor : PanelBackground;
            var text = button.Enabled ? idleText : CurrentPalette.DisabledText;
            if (monochromeTextControls.ContainsKey(button))
                text = button.ForeColor;
            var border = button.Enabled ? idleBorder : Border;
            using (var fillBrush = new SolidBrush(background))
            using (var borderPen = new Pen(border))
            {
                // Width and height minus 1 keep DrawRectangle's right and bottom edges visible;
                // Max keeps zero-size buttons from giving negative sizes.
                var rect = new Rectangle(0, 0, Math.Max(0, button.Width - 1),
                                    Math.Max(0, button.Height - 1));
                graphics.FillRectangle(fillBrush, rect);
                graphics.DrawRectangle(borderPen, rect);
            }

            // Text area is inset 7 pixels at each side and 2 at top and bottom, so a 96 by 30
            // button gives 82 by 26; longer captions end in an ellipsis.
            var textRect = new Rectangle(7, 2, Math.Max(1, button.Width - 14),
                                         Math.Max(1, button.Height - 4));
            using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap))
            using (SolidBrush textBrush = new SolidBrush(text))
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                format.Trimming = StringTrimming.EllipsisCharacter;
                // Show hides an ampersand and underlines the character after it, as a button
                // mnemonic does.
                format.HotkeyPrefix = HotkeyPrefix.Show;
                graphics.DrawString(button.Text, button.Font, textBrush, textRect, format);
            }
        }

        /// <summary>
        /// Region is set to null before the old one is disposed, so the button never holds a
        /// disposed region.
        /// </summary>
        private static void ClearButtonRegion(Button button)
        {
            var region = button.Region;
            button.Region = null;
            if (region != null)
                region.Dispose();
        }

        /// <summary>
        /// Exact caption match after trimming and lower-casing, so OK and Save are primary but Save
        /// As is not.
        /// </summary>
        private static bool IsPrimaryButton(Button button)
        {
            var text = (button.Text ?? string.Empty).Trim().ToLowerInvariant();
            return text == "run" || text == "export" || text == "install / update" ||
                   text == "install" || text == "update" ||
                   text == "download & install" || text == "check now" ||
                   text == "ok" || text == "apply" || text == "save" ||
                   text == "save changes";
        }

        /// <summary>
        /// Substring match for delete, uninstall and remove, but stop only as the whole caption or
        /// its first word, so Stop Service counts while Stopwatch does not.
        /// </summary>
        private static bool IsDangerButton(Button button)
        {
            var text = (button.Text ?? string.Empty).Trim().ToLowerInvariant();
            return text.Contains("delete") || text.Contains("uninstall") ||
                   text.Contains("remove") || text == "stop" ||
                   text.StartsWith("stop ", StringComparison.Ordinal);
        }

        /// <summary>
        /// Note role gives 10 points; everything else, including null, gives 11.
        /// </summary>
        private static float GetBodyFontSize(Control control)
        {
            TextRole role;
            return control != null && textRoles.TryGetValue(control, out role)
                   && role == TextRole.Note
                ? NoteFontSize : DefaultFontSize;
        }

        /// <summary>
        /// Picks the text colour from the applied font: 10.2 points or less gives muted, so a
        /// 10-point note is muted; a label below 11.8 points in the brand family gives the accent;
        /// all others primary, so an 11-point body label or a 12-point title is primary.
        /// </summary>
        private static Color GetControlTextColor(Control control)
        {
            if (control != null && control.Font != null && control.Font.Size <= 10.2F)
                return TextMuted;

            if (control is Label && control.Font != null && control.Font.Size < 11.8F)
            {
                FontFamily brand = GetButtonFontFamily();
                if (brand != null && string.Equals(
                    control.Font.FontFamily.Name, brand.Name,
                    StringComparison.OrdinalIgnoreCase))
                    return Accent;
            }

            return TextPrimary;
        }

        /// <summary>
        /// Same lookup and error handling as the image loader; returns null when the icon cannot be
        /// read, and ConfigureToolForm then keeps the form's existing icon.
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

                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    return new Icon(stream);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Folder of the assembly holding this code, where the logos, icon and brand font file are
        /// looked for.
        /// </summary>
        private static string GetAssemblyFolder()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// The theme is chosen in this order: the ZENTANOR_UI_THEME override, then the host's theme,
        /// then the Windows app setting. Light is the default when the setting is missing or
        /// unreadable.
        /// </summary>
        private static bool DetectLightTheme()
        {
            // The override is compared ignoring case; any other value, or none, falls through to
            // the next source.
            string forced = Environment.GetEnvironmentVariable("ZENTANOR_UI_THEME");
            if (string.Equals(forced, "light", StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(forced, "dark", StringComparison.OrdinalIgnoreCase))
                return false;

            // Null means the host theme could not be determined.
            bool? revitTheme = TryDetectRevitLightTheme();
            if (revitTheme != null)
                return revitTheme.Value;

            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    object value = key == null ? null : key.GetValue("AppsUseLightTheme");
                    // A missing key or value gives light; otherwise only a value of 0 gives dark.
                    return value == null || Convert.ToInt32(value) != 0;
                }
            }
            catch
            {
                // Registry or conversion errors fall back to light.
                return true;
            }
        }

        /// <summary>
        /// Returns true for a loaded host API assembly with major version 1 to 23; otherwise reads
        /// the public static CurrentTheme of the host UI theme manager by reflection and returns
        /// whether its text is Light. Returns null when the assembly, type or property is absent,
        /// the value is null, or anything throws, so the caller moves on to the Windows setting.
        /// </summary>
        private static bool? TryDetectRevitLightTheme()
        {
            try
            {
                var apiAssembly = FindLoadedAssembly("RevitAPI");
                var apiVersion = apiAssembly == null
                    ? null : apiAssembly.GetName().Version;
                if (apiVersion != null && apiVersion.Major > 0
                    && apiVersion.Major < 24)
                    return true;

                var uiAssembly = FindLoadedAssembly("RevitAPIUI");
                var managerType = uiAssembly == null
                    ? null : uiAssembly.GetType(
                        "Autodesk.Revit.UI.UIThemeManager", false);
                var property = managerType == null
                    ? null : managerType.GetProperty(
                        "CurrentTheme",
                        System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.Static);
                var value = property == null ? null : property.GetValue(null, null);
                return value == null
                    ? (bool?)null
                    : string.Equals(value.ToString(), "Light",
                                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// First loaded assembly whose simple name matches ignoring case, or null.
        /// </summary>
        private static Assembly FindLoadedAssembly(string simpleName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var name = assembly.GetName();
                if (name != null && string.Equals(
                        name.Name, simpleName, StringComparison.OrdinalIgnoreCase))
                    return assembly;
            }
            return null;
        }

        /// <summary>
        /// Loads the brand font file from the assembly folder into a private collection and, once
        /// that succeeds, returns the cached family on every later call. Failures are not cached,
        /// so a missing file is looked for again on each call and null is returned.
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

                string path = Path.Combine(folder, "Sansation_Regular.ttf");
                if (!File.Exists(path))
                    return null;

                buttonFonts = new PrivateFontCollection();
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
        /// Native hook on a text box that, after normal handling of the two message codes it
        /// checks, redraws disabled text in ForeColor instead of the system grey. Password fields
        /// are skipped so their hidden text is never drawn.
        /// </summary>
        private sealed class DisabledTextWindow : NativeWindow
        {
            private readonly TextBox field;

            internal DisabledTextWindow(TextBox field)
            {
                this.field = field;
                // Handle tracking follows the box: assigned on creation, released on destruction
                // or disposal, and assigned at once if the handle already exists.
                field.HandleCreated += delegate { AssignHandle(field.Handle); };
                field.HandleDestroyed += delegate { ReleaseHandle(); };
                field.Disposed += delegate { ReleaseHandle(); };
                if (field.IsHandleCreated)
                    AssignHandle(field.Handle);
            }

            protected override void WndProc(ref Message message)
            {
                base.WndProc(ref message);
                // Only two message codes are handled, and the second also needs a flag bit set in
                // LParam.
                if (message.Msg != 0x000F && message.Msg != 0x0317)
                    return;
                if (message.Msg == 0x0317 && (message.LParam.ToInt64() & 0x0004) == 0)
                    return;
                if (field.Enabled || field.IsDisposed || field.UseSystemPasswordChar
                    || field.PasswordChar != 0)
                    return;

                // For the first code, or a zero WParam, drawing goes through a new Graphics on the
                // control; otherwise WParam is used as the device context to draw into.
                using (var graphics = message.Msg == 0x000F || message.WParam == IntPtr.Zero
                    ? field.CreateGraphics() : Graphics.FromHdc(message.WParam))
                {
                    var bounds = field.ClientRectangle;
                    // Inset by the border: none 0, single 1, otherwise the system 3D border width.
                    int border = field.BorderStyle == BorderStyle.None ? 0
                        : (field.BorderStyle == BorderStyle.FixedSingle ? 1
                           : SystemInformation.Border3DSize.Width);
                    bounds.Inflate(-border, -border);
                    // Too small to hold text, so nothing is drawn.
                    if (bounds.Width <= 2 || bounds.Height <= 0)
                        return;

                    graphics.SetClip(bounds, CombineMode.Intersect);
                    using (Brush background = new SolidBrush(field.BackColor))
                        graphics.FillRectangle(background, bounds);
                    // One more pixel at each side keeps the text off the border.
                    bounds.Inflate(-1, 0);
                    // Single-line boxes centre one line vertically; multiline boxes wrap from the
                    // top. NoPrefix keeps ampersands literal.
                    var flags = TextFormatFlags.Left | TextFormatFlags.NoPrefix
                                | TextFormatFlags.PreserveGraphicsClipping
                                | TextFormatFlags.NoPadding
                                | (field.Multiline ? TextFormatFlags.WordBreak
                                   : TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                    if (field.TextAlign == HorizontalAlignment.Center)
                        flags |= TextFormatFlags.HorizontalCenter;
                    if (field.TextAlign == HorizontalAlignment.Right)
                        flags |= TextFormatFlags.Right;
                    if (field.RightToLeft == System.Windows.Forms.RightToLeft.Yes)
                        flags |= TextFormatFlags.RightToLeft;

                    TextRenderer.DrawText(graphics, field.Text, field.Font,
                                          bounds, field.ForeColor, flags);
                }
            }
        }

        /// <summary>
        /// Native hook that turns hit tests near the edges of a borderless form into resize
        /// results, so the edges can be dragged. It changes only answers that were plain client
        /// hits, and only while the window is in the normal state.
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
            /// Skips when the form is gone, has no handle, or is already hooked; otherwise releases
            /// any previous handle first, because a NativeWindow holds one handle at a time.
            /// </summary>
            public void Attach()
            {
                if (form == null || form.IsDisposed || !form.IsHandleCreated ||
                    Handle == form.Handle)
                    return;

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
                // Results other than a plain client hit, and any hit while maximised or minimised,
                // are left unchanged.
                if (message.Msg != WmNcHitTest || form == null ||
                    form.WindowState != FormWindowState.Normal ||
                    (int)message.Result != HtClient)
                    return;

                var point = message.LParam.ToInt64();
                // LParam packs the screen point with x in the low 16 bits and y in the next 16;
                // the short casts keep negative coordinates on monitors left of or above the
                // primary one.
                var screenPoint = new Point((short)(point & 0xFFFF), (short)((point >> 16) & 0xFFFF));
                var point2 = form.PointToClient(screenPoint);
                // Grip is half the font height clamped to 8 through 16 pixels: an 18-pixel font
                // gives 9, a 40-pixel font gives 16.
                int grip = Math.Max(8, Math.Min(16, form.Font.Height / 2));
                bool left = point2.X >= 0 && point2.X < grip;
                bool right = point2.X < form.ClientSize.Width &&
                             point2.X >= form.ClientSize.Width - grip;
                bool top = point2.Y >= 0 && point2.Y < grip;
                bool bottom = point2.Y < form.ClientSize.Height &&
                              point2.Y >= form.ClientSize.Height - grip;

                // Corners are tested before edges so a point near two edges resizes diagonally.
                // Example: with a 520 by 268 client area and a 9-pixel grip, point 515,3 is both
                // right and top, giving top-right.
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
        /// Immutable set of theme colours; the constructor takes them in the same order as the
        /// properties below.
        /// </summary>
        private sealed class ThemePalette
        {
            public ThemePalette(
                Color windowBackground, Color panelBackground,
                Color raisedBackground, Color inputBackground,
                Color border, Color borderStrong,
                Color textPrimary, Color textSecondary, Color textMuted,
                Color accent, Color accentHover, Color positive, Color danger,
                Color primaryButtonText, Color secondaryHover,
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
        /// Both palettes pass their colours by position in the constructor's parameter order, so
        /// adding a colour means updating each palette at the same position.
        /// </summary>
        private static readonly ThemePalette DarkPalette = new ThemePalette(
            Color.FromArgb(7, 8, 10), Color.FromArgb(12, 14, 17),
            Color.FromArgb(17, 20, 24), Color.FromArgb(21, 24, 29),
            Color.FromArgb(47, 51, 58), Color.FromArgb(75, 80, 88),
            Color.FromArgb(245, 245, 245), Color.FromArgb(187, 190, 195),
            Color.FromArgb(132, 137, 145), Color.FromArgb(184, 190, 195),
            Color.FromArgb(211, 216, 220), Color.FromArgb(111, 210, 142),
            Color.FromArgb(255, 116, 116), Color.FromArgb(8, 8, 8),
            Color.FromArgb(29, 33, 39), Color.FromArgb(101, 106, 114),
            Color.FromArgb(68, 27, 30));

        private static readonly ThemePalette LightPalette = new ThemePalette(
            Color.FromArgb(248, 248, 248), Color.FromArgb(243, 243, 243),
            Color.FromArgb(238, 238, 238), Color.FromArgb(255, 255, 255),
            Color.FromArgb(208, 208, 208), Color.FromArgb(180, 180, 180),
            Color.FromArgb(10, 10, 10), Color.FromArgb(68, 68, 68),
            Color.FromArgb(122, 122, 122), Color.FromArgb(105, 109, 116),
            Color.FromArgb(78, 82, 89), Color.FromArgb(39, 128, 72),
            Color.FromArgb(181, 52, 52), Color.FromArgb(255, 255, 255),
            Color.FromArgb(226, 226, 226), Color.FromArgb(145, 145, 145),
            Color.FromArgb(242, 218, 218));

        /// <summary>
        /// Picture box that draws its image with high-quality scaling into a centred rectangle that
        /// keeps the aspect ratio; with no image it paints as a normal picture box.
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

                // The background is painted first because the base image drawing is skipped, so
                // the area around the fitted image is still filled.
                OnPaintBackground(e);
                e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
                var destination = GetZoomRectangle(Image.Size, ClientRectangle);
                e.Graphics.DrawImage(Image, destination);
            }

            /// <summary>
            /// Fits the image to whichever side is the tighter limit. Example: a 200 by 100 image
            /// in 100 by 100 bounds has ratio 2, above 1, so it becomes 100 by 50 at top 25.
            /// Non-positive sizes return the bounds unchanged, and sizes are truncated to whole
            /// pixels.
            /// </summary>
            private static Rectangle GetZoomRectangle(Size imageSize, Rectangle bounds)
            {
                if (imageSize.Width <= 0 || imageSize.Height <= 0 || 
                    bounds.Width <= 0 || bounds.Height <= 0)
                    return bounds;

                double imageRatio = (double)imageSize.Width / imageSize.Height;
                double boundsRatio = (double)bounds.Width / bounds.Height;
                int width, height;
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
