/*
 * Draws the brand app mark in WinForms at a pixel size suited to the theme and DPI. SelectAppAsset
 * turns a theme and a device pixel size into the name of an embedded PNG. BrivotoPdfBrandImage
 * reads that asset through BrivotoPdfBrandPayload, caches it, and draws it centered without
 * upscaling. The preview-button painter and the mark control each compute a DPI-scaled square
 * before calling Draw. AttachPreviewButton and the mark control each own their image cache and
 * dispose it along with the button or control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal static class BrivotoPdfBrandPresentation
    {
        internal const string ApprovalReceipt = "c4420c3e";
        internal const string ApprovedOpenAction = "Open in BRIVOTO PDF Pro";

        /// <summary>
        /// Picks the smallest listed size at or above the requested size (at least 1), or the
        /// largest when none is big enough; for example, 30 gives 32, 0 gives 16 and 2000 gives
        /// 1024.
        /// </summary>
        internal static string SelectAppAsset(bool lightTheme, int devicePixels)
        {
            var size = AppSizes[AppSizes.Length - 1];
            foreach (var candidate in AppSizes)
                if (candidate >= Math.Max(1, devicePixels)) { size = candidate; break; }
            return "PRSPDFPro_App_" + (lightTheme ? "Light" : "Dark") + "_" + size + ".png";
        }

        internal static Rectangle FitWithoutUpscale(Size source, Rectangle available)
        {
            // An empty size on either side yields an empty rectangle, which draws nothing.
            if (source.Width <= 0 || source.Height <= 0 || available.Width <= 0 || available.Height <= 0) return Rectangle.Empty;
            // The scale is capped at 1, so images only shrink; for example, a 64 by 64 source in a
            // 40 by 20 area scales by 0.3125 to 20 by 20, placed 10 pixels in from the left.
            var scale = Math.Min(1.0, Math.Min(available.Width / (double)source.Width, available.Height / (double)source.Height));
            var width = Math.Max(1, (int)Math.Floor(source.Width * scale));
            var height = Math.Max(1, (int)Math.Floor(source.Height * scale));
            return new Rectangle(available.Left + ((available.Width - width) / 2), available.Top + ((available.Height - height) / 2), width, height);
        }

        internal static Icon CreateShellIcon()
        {
            // The clone is returned, while the using blocks dispose the stream and the source
            // icon.
            using (var stream = new MemoryStream(BrivotoPdfBrandPayload.Read("PRSPDFPro_Shell.ico")))
            using (var source = new Icon(stream))
                return (Icon)source.Clone();
        }

        internal static void AttachPreviewButton(Button button)
        {
            // Each button gets its own image cache, which is freed when the button is disposed.
            var image = new BrivotoPdfBrandImage();
            button.Paint += delegate(object sender, PaintEventArgs args)
            { DrawPreviewButton(button, args.Graphics, GetControlDpi(button, args.Graphics), image); };
            button.Disposed += delegate { image.Dispose(); };
        }

        internal static float GetControlDpi(Control control, Graphics graphics)
        {
            try
            {
                // DeviceDpi is looked up by reflection; if it is missing, not positive or throws,
                // the graphics DPI is used, and 96 if that is not positive.
                var property = typeof(Control).GetProperty("DeviceDpi");
                if (property != null)
                {
                    var value = Convert.ToInt32(property.GetValue(control, null));
                    if (value > 0) return value;
                }
            }
            catch { }
            return graphics.DpiX > 0 ? graphics.DpiX : 96f;
        }

        internal static void DrawPreviewButton(Button button, Graphics graphics, float dpi, BrivotoPdfBrandImage image)
        {
            // The graphics state is saved and restored, so the pixel unit set here does not leak
            // into later painting.
            var state = graphics.Save();
            try
            {
                graphics.PageUnit = GraphicsUnit.Pixel;
                int logicalMark = 16, logicalGap = 4, padding = 8;
                // Logical sizes are given at 96 DPI and then scaled; for example, at 144 DPI the
                // mark is 24, the gap 6 and the inset 12, each at least 1.
                var markSize = Math.Max(1, (int)Math.Round(logicalMark * dpi / 96f));
                var gap = Math.Max(1, (int)Math.Round(logicalGap * dpi / 96f));
                var inset = Math.Max(1, (int)Math.Round(padding * dpi / 96f));
                // The content area shrinks by the inset horizontally and by the gap vertically.
                var content = Rectangle.Inflate(button.ClientRectangle, -inset, -gap);
                var textSize = TextRenderer.MeasureText(graphics, button.Text, button.Font, Size.Empty, TextFormatFlags.SingleLine);
                var contentWidth = markSize + gap + textSize.Width;
                // When the mark and the text do not fit, nothing is drawn over the button's
                // default painting.
                if (content.Width < contentWidth || content.Height < markSize) return;

                // The fill covers the default text before the mark and the text are drawn side by
                // side, centered as one group.
                using (var brush = new SolidBrush(button.BackColor))
                    graphics.FillRectangle(brush, content);
                var left = content.Left + ((content.Width - contentWidth) / 2);
                var markBounds = new Rectangle(left, content.Top + ((content.Height - markSize) / 2), markSize, markSize);
                image.Draw(graphics, ZalnetraUi.IsLightTheme, markBounds);
                var textBounds = new Rectangle(markBounds.Right + gap, content.Top, textSize.Width, content.Height);
                // Disabled buttons draw their text in the muted theme colour.
                TextRenderer.DrawText(graphics, button.Text, button.Font, textBounds,
                    button.Enabled ? button.ForeColor : ZalnetraUi.TextMuted,
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
            finally { graphics.Restore(state); }
        }

        private static readonly int[] AppSizes = new[] { 16, 20, 24, 32, 40, 48, 64, 96, 128, 256, 512, 1024 };
    }

    internal sealed class BrivotoPdfBrandImage : IDisposable
    {
        /// <summary>
        /// These fields cache one decoded asset, and assetName records which file the image holds.
        /// </summary>
        private string assetName;
        private Image image;
        private MemoryStream imageStream;

        internal string AssetName { get { return assetName; } }

        internal Rectangle Draw(Graphics graphics, bool lightTheme, Rectangle available)
        {
            if (available.Width <= 0 || available.Height <= 0) return Rectangle.Empty;
            var requested = BrivotoPdfBrandPresentation.SelectAppAsset(lightTheme, Math.Min(available.Width, available.Height));
            // A new asset is read only when the theme or the target size maps to a different file.
            if (requested != assetName)
            {
                // The stream is kept alongside the image, because an image made by
                // Image.FromStream needs its source stream open while it is in use.
                var stream = new MemoryStream(BrivotoPdfBrandPayload.Read(requested));
                try
                {
                    // If decoding fails, the previous image stays in use, the new stream is
                    // disposed and the exception is rethrown.
                    var next = Image.FromStream(stream);
                    if (image != null) image.Dispose();
                    if (imageStream != null) imageStream.Dispose();
                    image = next; imageStream = stream; assetName = requested;
                }
                catch { stream.Dispose(); throw; }
            }
            var rect = BrivotoPdfBrandPresentation.FitWithoutUpscale(image.Size, available);
            var state = graphics.Save();
            try
            {
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.PageUnit = GraphicsUnit.Pixel;
                // At native size, nearest-neighbour sampling with a half-pixel offset keeps pixels
                // crisp; scaled drawing uses bicubic filtering.
                if (rect.Size == image.Size)
                {
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                }
                else
                {
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                }
                graphics.DrawImage(image, rect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel);
            }
            finally { graphics.Restore(state); }
            return rect;
        }

        /// <summary>
        /// Calling this again has no further effect, and clearing assetName makes a later Draw
        /// reload the asset.
        /// </summary>
        public void Dispose()
        {
            if (image != null) { image.Dispose(); image = null; }
            if (imageStream != null) { imageStream.Dispose(); imageStream = null; }
            assetName = null;
        }
    }

    /// <summary>
    /// A control that paints the mark centered at 32 logical pixels scaled by DPI, capped at the
    /// control's smaller side.
    /// </summary>
    internal sealed class BrivotoPdfBrandMark : Control
    {
        private readonly BrivotoPdfBrandImage image = new BrivotoPdfBrandImage();
        internal BrivotoPdfBrandMark()
        {
            Name = "brivotoPdfProApprovedMark"; AccessibleName = "BRIVOTO PDF Pro"; TabStop = false;
            // User painting with double buffering and redraw on resize keeps the mark centered as
            // the control changes size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var mark = Math.Min(Math.Min(Width, Height), Math.Max(1, (int)Math.Round(32 * BrivotoPdfBrandPresentation.GetControlDpi(this, e.Graphics) / 96f)));
            image.Draw(e.Graphics, ZalnetraUi.IsLightTheme, new Rectangle((Width - mark) / 2, (Height - mark) / 2, mark, mark));
        }
        /// <summary>
        /// The control owns its image cache and frees it when it is disposed.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) image.Dispose(); base.Dispose(disposing); }
    }
}
