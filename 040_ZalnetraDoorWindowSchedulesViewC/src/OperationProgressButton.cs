/*
 * Button that paints itself entirely, filling from the left to show how far an operation has got
 * and adding a percentage after its text while running. BeginProgress, SetProgress and
 * CompleteProgress are the only writers of the progress fields, and each one repaints at once
 * through RefreshProgress. DangerProgress switches the fill and border to a red scheme, with white
 * text once completed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zalnetra.DoorWindowSchedules.ViewCreator;

/// <summary>
/// Displays a left-to-right fill in the active button.
/// </summary>
internal sealed class OperationProgressButton : Button
{
    private int progress;
    private bool running;
    private bool completed;

    internal bool DangerProgress { get; set; }
    internal int ProgressPercent => progress;
    internal bool IsRunning => running;
    internal bool IsCompleted => completed;

    internal OperationProgressButton()
    {
        // UserPaint with double buffering hands all drawing to OnPaint without flicker, and
        // ResizeRedraw repaints whenever the size changes.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    internal void BeginProgress()
    {
        running = true;
        completed = false;
        progress = 0;
        RefreshProgress();
    }

    internal void SetProgress(int percent)
    {
        running = true;
        completed = false;
        // Clamped to 0–100, so 150 becomes 100 and -5 becomes 0.
        progress = Math.Max(0, Math.Min(100, percent));
        RefreshProgress();
    }

    internal void CompleteProgress(bool succeeded)
    {
        running = false;
        completed = succeeded;
        // Success leaves a full bar; failure clears it.
        progress = succeeded ? 100 : 0;
        RefreshProgress();
    }

    private void RefreshProgress()
    {
        // Update paints synchronously, so progress shows even while the UI thread is busy with the
        // operation. It is skipped until the window handle exists.
        Invalidate();
        if (IsHandleCreated)
            Update();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Rectangle bounds = ClientRectangle;
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;

        Color baseColor = BackColor;
        // A fully transparent back colour is replaced so the fill blends against a visible base.
        if (baseColor.A == 0)
            baseColor = SystemColors.Control;
        using (SolidBrush brush = new SolidBrush(baseColor))
            e.Graphics.FillRectangle(brush, bounds);

        // A finished button fills its full width, and a running one fills in proportion: 200 px at
        // 37% gives round(74.0) = 74 px.
        int fillWidth = completed
            ? bounds.Width
            : running
                ? (int)Math.Round(bounds.Width * progress / 100.0)
                : 0;
        if (fillWidth > 0)
        {
            Color fillColor;
            if (DangerProgress)
            {
                fillColor = completed
                    ? Color.FromArgb(0xD6, 0x37, 0x37)
                    : Blend(baseColor, Color.FromArgb(0xD6, 0x37, 0x37), 0.38);
            }
            else
            {
                fillColor = completed
                    ? Blend(baseColor, SystemColors.ControlDark, 0.24)
                    : Blend(baseColor, SystemColors.ControlDarkDark, 0.34);
            }
            using SolidBrush fillBrush = new SolidBrush(fillColor);
            e.Graphics.FillRectangle(fillBrush,
                new Rectangle(bounds.Left, bounds.Top, fillWidth, bounds.Height));
        }

        Color borderColor = DangerProgress
            ? Color.FromArgb(0xD6, 0x37, 0x37)
            : Enabled || running ? SystemColors.ControlDark : SystemColors.InactiveBorder;
        ControlPaint.DrawBorder(e.Graphics, bounds, borderColor, ButtonBorderStyle.Solid);

        Color textColor = DangerProgress && completed
            ? Color.White
            : Enabled || running ? ForeColor : SystemColors.GrayText;
        string suffix = running ? "  " + progress + "%" : string.Empty;
        TextFormatFlags flags = TextFormatFlags.VerticalCenter
            | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix
            | TextFormatFlags.NoPadding;
        Size titleSize = TextRenderer.MeasureText(e.Graphics,
            Text ?? string.Empty, Font, Size.Empty, flags);
        using Font statusFont = RegularFont(Font);
        Size suffixSize = running
            ? TextRenderer.MeasureText(e.Graphics, suffix, statusFont, Size.Empty, flags)
            : Size.Empty;
        int totalWidth = titleSize.Width + suffixSize.Width;
        // Title and suffix are centred as one unit; when together they are wider than the button,
        // they start at its left edge.
        int titleLeft = bounds.Left + Math.Max(0, (bounds.Width - totalWidth) / 2);
        Rectangle titleBounds = new Rectangle(
            titleLeft, bounds.Top, titleSize.Width, bounds.Height);
        TextRenderer.DrawText(e.Graphics, Text ?? string.Empty, Font, titleBounds,
            textColor, flags);

        if (running)
        {
            Rectangle suffixBounds = new Rectangle(
                titleBounds.Right, bounds.Top, suffixSize.Width, bounds.Height);
            TextRenderer.DrawText(e.Graphics, suffix, statusFont, suffixBounds,
                textColor, flags);
        }

        // Inset 4 px from the border and drawn in the text colour.
        if (Focused && ShowFocusCues)
        {
            Rectangle focus = Rectangle.Inflate(bounds, -4, -4);
            ControlPaint.DrawFocusRectangle(e.Graphics, focus,
                textColor, Color.Transparent);
        }
    }

    /// <summary>
    /// Removes only the bold flag and keeps other styles; the caller disposes the new font.
    /// </summary>
    private static Font RegularFont(Font source)
    {
        FontStyle style = source.Style & ~FontStyle.Bold;
        return new Font(source, style);
    }

    private static Color Blend(Color first, Color second, double amount)
    {
        amount = Math.Max(0, Math.Min(1, amount));
        // Linear mix that keeps the first colour's alpha: amount 0.38 moves each channel 38% of
        // the way toward the second colour.
        return Color.FromArgb(
            first.A,
            (int)Math.Round(first.R + (second.R - first.R) * amount),
            (int)Math.Round(first.G + (second.G - first.G) * amount),
            (int)Math.Round(first.B + (second.B - first.B) * amount));
    }
}
