/*
 * Sizes the model check windows and splits a client area into a content band between the header
 * and a footer band. CalculateShell produces the two rectangles. ClampToWorkingArea fits a
 * requested size to the screen, and Scale applies a display scale factor. The fixed default and
 * minimum sizes are kept here alongside them.
 */
using System;
using System.Drawing;

namespace Rocks.ArrayFamilyByPath.ModelCheck.UI
{
    /// <summary>
    /// Immutable pair of rectangles returned by CalculateShell.
    /// </summary>
    internal readonly struct ModelCheckShellBounds
    {
        private readonly Rectangle content;

        private readonly Rectangle footer;

        public ModelCheckShellBounds(Rectangle content, Rectangle footer)
        {
            this.content = content;
            this.footer = footer;
        }

        public Rectangle Content => content;

        public Rectangle Footer => footer;
    }

    internal static class ModelCheckWindowLayout
    {
        public static readonly Size ResultsDefaultClientSize = new Size(1020, 700);
        public static readonly Size ResultsMinimumClientSize = new Size(780, 680);
        public static readonly Size OptionsDefaultClientSize = new Size(680, 700);
        public static readonly Size OptionsMinimumClientSize = new Size(600, 560);

        /// <summary>
        /// Example: client 1020x700, headerBottom 60, footerHeight 50, border 8 gives content
        /// (8,60,1004,590) and footer (8,650,1004,42).
        /// </summary>
        public static ModelCheckShellBounds CalculateShell(Size clientSize, int headerBottom, int footerHeight, int structuralBorder)
        {
            var border = Math.Max(0, structuralBorder);
            var clientWidth = Math.Max(0, clientSize.Width);
            var clientHeight = Math.Max(0, clientSize.Height);
            // Content starts at the header bottom, but never above the border or below the client
            // bottom.
            var top = Math.Max(border, Math.Min(clientHeight, headerBottom));
            // The footer is capped to the height left below top, so footerTop never rises above
            // top.
            var footer = Math.Max(0, Math.Min(clientHeight - top, footerHeight));
            var footerTop = clientHeight - footer;
            var content = new Rectangle(
                border,
                top,
                Math.Max(0, clientWidth - border * 2),
                Math.Max(0, footerTop - top));
            var bottom = new Rectangle(
                border,
                footerTop,
                Math.Max(0, clientWidth - border * 2),
                Math.Max(0, footer - border));

            return new ModelCheckShellBounds(content, bottom);
        }

        public static Size ClampToWorkingArea(Size requested, Size workingArea, int margin)
        {
            var margins = Math.Max(0, margin) * 2;
            // Each dimension keeps a 320 floor, even when the working area minus the margins is
            // smaller.
            var usableWidth = Math.Max(320, workingArea.Width - margins);
            var usableHeight = Math.Max(320, workingArea.Height - margins);
            return new Size(
                Math.Max(320, Math.Min(requested.Width, usableWidth)),
                Math.Max(320, Math.Min(requested.Height, usableHeight)));
        }

        public static Size Scale(Size logicalSize, float scale)
        {
            // Any scale below 0.5, including zero or negative, counts as 0.5. For example, 680x700
            // at 1.25 becomes 850x875.
            var effective = Math.Max(0.5f, scale);
            return new Size(
                (int)Math.Round(logicalSize.Width * effective),
                (int)Math.Round(logicalSize.Height * effective));
        }
    }
}
