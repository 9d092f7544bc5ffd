/*
 * Provides three installer pieces: a sixteen-colour theme palette, a WinForms control that plays
 * an animated image, and a lazy enumeration of installed package folders whose version is not
 * newer than the current product version. The control takes ownership of an image in
 * SetAnimatedImage and precomputes cumulative frame end times and a cropped content rectangle. A
 * WinForms timer then calls AdvanceFrame, which picks the active frame, invalidates the control
 * and re-arms the timer. When a PlaybackClock and a positive PlaybackDurationMilliseconds are set,
 * the frame comes from elapsed clock time instead of stepping, and a positive transition switches
 * to a drawer timeline with opening, holding and closing phases. OnPaint draws the cropped content
 * zoomed into the client area, optionally colour-inverted, shifted by the slide fraction, or with
 * its top band enlarged.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Zalnetra.QuasaLin.UnifiedInstaller;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.RevitToolbar.Installer
{
    internal static partial class Program
    {
        private static partial class InstallerTheme
        {
            /// <summary>
            /// Holds sixteen named colours. The setters are private and are assigned only in the
            /// constructor, so an instance never changes after it is built.
            /// </summary>
            private sealed class ThemePalette
            {
                /// <summary>
                /// All arguments are Colors taken by position and stored in the same order as the
                /// properties below. Swapping two of them still compiles, so check the order when
                /// editing a palette.
                /// </summary>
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
                public Color Danger { get; private set; }
                public Color PrimaryButtonText { get; private set; }
                public Color SecondaryHover { get; private set; }
                public Color DisabledText { get; private set; }
                public Color CloseHover { get; private set; }
            }
        }

        /// <summary>
        /// Double-buffered, user-painted control that owns the image handed to it and disposes it
        /// on replacement or disposal.
        /// </summary>
        private sealed class AnimatedPictureBox : Control
        {
            /// <summary>
            /// Owned by this control: SetAnimatedImage and Dispose both dispose it, so a caller
            /// must not dispose or reuse an image after passing it in.
            /// </summary>
            private Image animatedImage;
            private readonly System.Windows.Forms.Timer frameTimer;
            /// <summary>
            /// Raw bytes read as one 32-bit centisecond delay per frame, four bytes each. It stays
            /// null when the image lacks the property, and every frame then falls back to 10
            /// centiseconds.
            /// </summary>
            private byte[] frameDelays;
            private int currentFrame;
            /// <summary>
            /// Highest frame index that is ever played. A hold frame passed to SetAnimatedImage can
            /// cut playback short of the image's last frame.
            /// </summary>
            private int lastPlaybackFrame;
            /// <summary>
            /// Frame left on screen when non-looping playback ends, and during the pause phase of
            /// the drawer timeline.
            /// </summary>
            private int restingFrame;
            /// <summary>
            /// While true, StartFrameTimer refuses to start the timer. It is also true for null or
            /// non-animating images, so they never tick.
            /// </summary>
            private bool playbackComplete;
            /// <summary>
            /// Crop rectangle in image pixels. Empty means the whole image is drawn.
            /// </summary>
            private Rectangle visibleContentBounds;
            private bool artworkHidden;
            /// <summary>
            /// Fraction of the client height by which the artwork is moved upward. A value of 1.0
            /// places it fully above the visible area, and 0 draws it in place.
            /// </summary>
            private double slideFraction;
            /// <summary>
            /// Cumulative end time of each played frame in native milliseconds. Clock-driven modes
            /// map a time position to a frame by scanning these values.
            /// </summary>
            private int[] frameEndMilliseconds;
            private int nativeDurationMilliseconds;

            public bool InvertForLightTheme { get; set; }
            public bool LoopPlayback { get; set; }
            /// <summary>
            /// External stopwatch. Controls given the same clock and the same timing settings
            /// compute the same frame for the same elapsed time.
            /// </summary>
            public Stopwatch PlaybackClock { get; set; }
            /// <summary>
            /// Length, in clock milliseconds, over which one native pass of the frames is stretched
            /// or compressed. In drawer mode it also includes both transitions.
            /// </summary>
            public int PlaybackDurationMilliseconds { get; set; }
            public int PlaybackPauseMilliseconds { get; set; }
            /// <summary>
            /// A positive value switches clock mode to the drawer timeline in
            /// ApplyDrawerPlaybackPosition. The pause only counts in that timeline.
            /// </summary>
            public int PlaybackTransitionMilliseconds { get; set; }
            public bool DrawerPlayback { get; set; }
            public bool SlideWithDrawer { get; set; }
            public bool EnlargePoweredByCaption { get; set; }

            public AnimatedPictureBox()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                frameTimer = new System.Windows.Forms.Timer();
                frameTimer.Tick += (sender, eventArgs) => AdvanceFrame();
            }

            public void SetAnimatedImage(Image image)
            {
                SetAnimatedImage(image, Rectangle.Empty);
            }

            public void SetAnimatedImage(Image image, Rectangle approvedContentBounds)
            {
                SetAnimatedImage(image, approvedContentBounds, -1);
            }

            /// <summary>
            /// A negative holdFrame plays every frame and rests on frame 0. Otherwise playback
            /// stops at holdFrame, clamped to the last frame, and rests there.
            /// </summary>
            public void SetAnimatedImage(Image image, Rectangle approvedContentBounds, int holdFrame)
            {
                // The timer is stopped before the old image is disposed so that a pending tick
                // cannot select a frame on a disposed image.
                frameTimer.Stop();
                if (animatedImage != null)
                {
                    animatedImage.Dispose();
                }

                animatedImage = image;
                currentFrame = 0;
                artworkHidden = false;
                // With SlideWithDrawer the artwork starts fully shifted out of view until the
                // timeline slides it in.
                slideFraction = SlideWithDrawer ? 1.0 : 0.0;
                playbackComplete = true;
                frameDelays = null;
                if (animatedImage == null)
                {
                    Invalidate();
                    return;
                }

                // Use an estimate supplied by the wrapper to avoid a pixel pass
                // on the UI thread during construction. Without an estimate, fall
                // back transparently to the legacy scan.
                visibleContentBounds = approvedContentBounds.IsEmpty
                    ? FindVisibleContentBounds(animatedImage)
                    : Rectangle.Intersect(new Rectangle(0, 0, animatedImage.Width, animatedImage.Height), approvedContentBounds);

                if (animatedImage != null && ImageAnimator.CanAnimate(animatedImage))
                {
                    var frameCount = animatedImage.GetFrameCount(FrameDimension.Time);
                    // Example: a 60-frame image with holdFrame 45 gives lastPlaybackFrame 45 and
                    // restingFrame 45, so frames 46 to 59 are never shown.
                    lastPlaybackFrame = holdFrame < 0 ? frameCount - 1 : Math.Min(holdFrame, frameCount - 1);
                    restingFrame = holdFrame < 0 ? 0 : lastPlaybackFrame;
                    // A missing property throws ArgumentException. It is swallowed, which leaves
                    // frameDelays null.
                    try { frameDelays = animatedImage.GetPropertyItem(0x5100).Value; }
                    catch (ArgumentException) { }
                    frameEndMilliseconds = new int[lastPlaybackFrame + 1];
                    nativeDurationMilliseconds = 0;
                    for (var index = 0; index <= lastPlaybackFrame; index++)
                    {
                        var centiseconds = frameDelays != null && frameDelays.Length >= ((index + 1) * 4)
                            ? BitConverter.ToInt32(frameDelays, index * 4)
                            : 10;
                        // Each frame lasts at least 20 ms. Example: delays of 0, 5 and 10
                        // centiseconds give 20, 50 and 100 ms, stored as cumulative ends 20, 70
                        // and 170, with a native duration of 170.
                        nativeDurationMilliseconds += Math.Max(20, centiseconds * 10);
                        frameEndMilliseconds[index] = nativeDurationMilliseconds;
                    }
                    // Playback always starts from frame 0, whatever frame the content scan left
                    // selected.
                    animatedImage.SelectActiveFrame(FrameDimension.Time, 0);
                    playbackComplete = frameCount <= 1;
                    StartFrameTimer();
                }
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                if (animatedImage == null || artworkHidden)
                {
                    return;
                }

                e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
                // Source crop in image pixels. An Empty crop, whether from a transparent image or
                // a disjoint approved rectangle, falls back to the full image.
                var source = visibleContentBounds.IsEmpty ? new Rectangle(0, 0, animatedImage.Width, animatedImage.Height) : visibleContentBounds;
                var destination = GetZoomRectangle(source.Size, ClientRectangle);
                if (SlideWithDrawer)
                {
                    // A positive slideFraction moves the artwork up. At 0.5 in a 200 px tall
                    // control it is drawn 100 px higher.
                    destination.Offset(0, -(int)Math.Round(ClientSize.Height * slideFraction));
                }

                if (InvertForLightTheme)
                {
                    // Each colour channel becomes 1 minus its value while alpha is kept. White
                    // turns black and a 0.25 grey turns 0.75, and transparency is unchanged.
                    var matrix = new ColorMatrix(new[]
                    {
                        new float[] { -1, 0, 0, 0, 0 },
                        new float[] { 0, -1, 0, 0, 0 },
                        new float[] { 0, 0, -1, 0, 0 },
                        new float[] { 0, 0, 0, 1, 0 },
                        new float[] { 1, 1, 1, 0, 1 }
                    });
                    using (var attributes = new ImageAttributes())
                    {
                        attributes.SetColorMatrix(matrix);
                        DrawArtwork(e.Graphics, destination, source, attributes);
                    }
                }
                else
                {
                    DrawArtwork(e.Graphics, destination, source, null);
                }
            }

            private void DrawArtwork(Graphics graphics, Rectangle destination, Rectangle source, ImageAttributes attributes)
            {
                if (!EnlargePoweredByCaption)
                {
                    graphics.DrawImage(animatedImage, destination, source.X, source.Y, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
                    return;
                }

                // The top 80 source rows are left out of the first pass and then
                // drawn again 1.5x larger, centred horizontally on the artwork.
                var approximateSourceRows = (float)(destination.Height * 80) / source.Height;
                // Saving the state lets the excluded clip be dropped in finally, so the enlarged
                // band below is not clipped away.
                var clipping = graphics.Save();
                try
                {
                    graphics.ExcludeClip(new Rectangle(
                        destination.X,
                        destination.Y,
                        destination.Width,
                        (int)Math.Ceiling(approximateSourceRows)));
                    graphics.DrawImage(animatedImage, destination, source.X, source.Y, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
                }
                finally { graphics.Restore(clipping); }

                // The band keeps its top edge and grows 1.5 times in both directions. Example: a
                // 200 px wide destination at x 10 gets a 300 px band starting at x -40, and the 40
                // px height above becomes 60 px.
                var enlargedWidth = destination.Width * 1.5f;
                var enlargedBounds = new RectangleF(
                    destination.X + (destination.Width - enlargedWidth) / 2f,
                    destination.Y,
                    enlargedWidth,
                    approximateSourceRows * 1.5f);
                // The three points give the upper-left, upper-right and lower-left corners of the
                // target area. The source rectangle is the first 80 rows of the crop.
                graphics.DrawImage(
                    animatedImage,
                    new[] {
                        new PointF(enlargedBounds.Left, enlargedBounds.Top),
                        new PointF(enlargedBounds.Right, enlargedBounds.Top),
                        new PointF(enlargedBounds.Left, enlargedBounds.Bottom) },
                    new RectangleF(
                        source.X,
                        source.Y,
                        source.Width,
                        80),
                    GraphicsUnit.Pixel,
                    attributes);
            }

            private void StartFrameTimer()
            {
                // The timer only runs while there is something to play and the control has a live
                // handle and is visible. OnHandleCreated and OnVisibleChanged call this again to
                // resume.
                if (playbackComplete || !IsHandleCreated || !Visible || IsDisposed) { return; }
                // Clock mode polls every 20 ms and derives the frame from elapsed time, so
                // irregular ticks do not make frames drift.
                if (PlaybackClock != null && PlaybackDurationMilliseconds > 0)
                {
                    frameTimer.Interval = 20;
                    frameTimer.Start();
                    return;
                }
                var duration = frameDelays != null && frameDelays.Length >= ((currentFrame + 1) * 4) ? BitConverter.ToInt32(frameDelays, currentFrame * 4) : 10;
                // Multiplying as a long keeps very large delays from overflowing before the clamp.
                // Zero or negative delays become the 20 ms minimum.
                frameTimer.Interval = (int)Math.Max(20, Math.Min(int.MaxValue, duration * 10L));
                frameTimer.Start();
            }

            private void AdvanceFrame()
            {
                if (playbackComplete || animatedImage == null) { return; }
                // The timer is stopped at once so that it runs as a one-shot. Each branch below
                // re-arms it through StartFrameTimer after the frame change.
                frameTimer.Stop();
                if (PlaybackClock != null && PlaybackDurationMilliseconds > 0 && frameEndMilliseconds != null)
                {
                    var elapsed = PlaybackClock.ElapsedMilliseconds;
                    if (PlaybackTransitionMilliseconds > 0)
                    {
                        ApplyDrawerPlaybackPosition(elapsed);
                        animatedImage.SelectActiveFrame(FrameDimension.Time, currentFrame);
                        Invalidate();
                        StartFrameTimer();
                        return;
                    }
                    // Without looping, the elapsed time reaching the duration ends playback on the
                    // resting frame for good.
                    if (!LoopPlayback && elapsed >= PlaybackDurationMilliseconds) { currentFrame = restingFrame; playbackComplete = true; }
                    else
                    {
                        // Scales clock time into native time. Example: duration 3400, native 170
                        // and elapsed 1700 give position 85, and the scan over ends 20, 70 and 170
                        // stops at frame 2.
                        var position = (elapsed % PlaybackDurationMilliseconds) * nativeDurationMilliseconds / PlaybackDurationMilliseconds;
                        currentFrame = 0;
                        while (currentFrame < lastPlaybackFrame && position >= frameEndMilliseconds[currentFrame]) { currentFrame++; }
                    }
                    animatedImage.SelectActiveFrame(FrameDimension.Time, currentFrame);
                    Invalidate();
                    StartFrameTimer();
                    return;
                }
                if (currentFrame >= lastPlaybackFrame)
                {
                    // Step mode advances one frame per tick. At the last played frame it wraps to
                    // 0 when looping, and otherwise settles on the resting frame and stops.
                    currentFrame = LoopPlayback ? 0 : restingFrame;
                    playbackComplete = !LoopPlayback;
                }
                else { currentFrame++; }
                animatedImage.SelectActiveFrame(FrameDimension.Time, currentFrame);
                Invalidate();
                StartFrameTimer();
            }

            /// <summary>
            /// A cycle lasts the duration plus the pause. It opens for one transition, plays or
            /// holds for the remaining native portion, closes for one transition, then pauses on
            /// the resting frame.
            /// </summary>
            private void ApplyDrawerPlaybackPosition(long elapsed)
            {
                var transition = PlaybackTransitionMilliseconds;
                var nativePortion = PlaybackDurationMilliseconds - (2 * transition);
                var cycleMilliseconds = (long)PlaybackDurationMilliseconds + Math.Max(0, PlaybackPauseMilliseconds);
                // Example: duration 3000, pause 1000 and transition 500 give a 4000 ms cycle and a
                // 2000 ms native portion. An elapsed time of 9250 maps to position 1250.
                var cyclePosition = Math.Max(0, elapsed) % cycleMilliseconds;
                // During the pause, slide mode hides the artwork completely rather than drawing
                // the resting frame.
                artworkHidden = SlideWithDrawer && cyclePosition >= PlaybackDurationMilliseconds;
                slideFraction = 0;
                if (cyclePosition >= PlaybackDurationMilliseconds) { currentFrame = restingFrame; return; }

                if (cyclePosition < transition)
                {
                    // With DrawerPlayback the opening maps onto frames 0 to 44. At 250 of a 500 ms
                    // transition this gives frame 22, and the slide fraction falls from 1 to 0.5.
                    currentFrame = DrawerPlayback ? (int)(cyclePosition * 45 / transition) : 0;
                    if (SlideWithDrawer) { slideFraction = 1.0 - cyclePosition / (double)transition; }
                }
                else if (cyclePosition >= transition + nativePortion)
                {
                    var closePosition = cyclePosition - transition - nativePortion;
                    // Closing maps onto frames from 46 upward, clamped to the last played frame.
                    // Example: 250 ms into closing gives 46 + 22 = 68, and the slide fraction
                    // rises to 0.5.
                    currentFrame = DrawerPlayback ? Math.Min(lastPlaybackFrame, 46 + (int)(closePosition * 45 / transition)) : lastPlaybackFrame;
                    if (SlideWithDrawer) { slideFraction = closePosition / (double)transition; }
                }
                else
                {
                    // DrawerPlayback holds frame 45 for the whole middle phase instead of playing
                    // native timing.
                    if (DrawerPlayback) { currentFrame = 45; return; }
                    // Without DrawerPlayback the middle phase plays every native frame, stretched
                    // over the native portion, using the same end-time scan as plain clock mode.
                    var position = (cyclePosition - transition) * nativeDurationMilliseconds / nativePortion;
                    currentFrame = 0;
                    while (currentFrame < lastPlaybackFrame && position >= frameEndMilliseconds[currentFrame]) { currentFrame++; }
                }
            }

            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                StartFrameTimer();
            }

            protected override void OnVisibleChanged(EventArgs e)
            {
                base.OnVisibleChanged(e);
                if (Visible) { StartFrameTimer(); } else { frameTimer.Stop(); }
            }

            protected override void OnHandleDestroyed(EventArgs e)
            {
                frameTimer.Stop();
                base.OnHandleDestroyed(e);
            }

            /// <summary>
            /// Unions the opaque area of every frame so that cropping never cuts off content that
            /// appears only in some frames.
            /// </summary>
            private static Rectangle FindVisibleContentBounds(Image image)
            {
                if (image == null || image.Width <= 0 || image.Height <= 0) { return Rectangle.Empty; }
                var left = image.Width;
                var top = image.Height;
                var right = -1;
                var bottom = -1;
                FrameDimension frameDimension = null;
                var frameCount = 1;
                if (image.FrameDimensionsList != null && image.FrameDimensionsList.Length > 0)
                {
                    frameDimension = new FrameDimension(image.FrameDimensionsList[0]);
                    frameCount = Math.Max(1, image.GetFrameCount(frameDimension));
                }

                for (var frame = 0; frame < frameCount; frame++)
                {
                    if (frameDimension != null) { image.SelectActiveFrame(frameDimension, frame); }
                    var frameBounds = FindCurrentFrameBounds(image);
                    if (frameBounds.IsEmpty) { continue; }
                    left = Math.Min(left, frameBounds.Left);
                    top = Math.Min(top, frameBounds.Top);
                    right = Math.Max(right, frameBounds.Right - 1);
                    bottom = Math.Max(bottom, frameBounds.Bottom - 1);
                }
                // Scanning changes the active frame, so frame 0 is selected again afterwards.
                if (frameDimension != null) { image.SelectActiveFrame(frameDimension, 0); }
                if (right < left || bottom < top) { return Rectangle.Empty; }

                // Adds 4 px of margin, clamped to the image. Example: content spanning x 10 to 89
                // in a 100 px image becomes 6 to 93, a width of 88.
                left = Math.Max(0, left - 4);
                top = Math.Max(0, top - 4);
                right = Math.Min(image.Width - 1, right + 4);
                bottom = Math.Min(image.Height - 1, bottom + 4);
                return new Rectangle(left, top, right - left + 1, bottom - top + 1);
            }

            /// <summary>
            /// Draws the active frame onto a new ARGB bitmap and returns the tight bounds of pixels
            /// whose alpha is above 8. It returns Empty when no pixel passes.
            /// </summary>
            private static Rectangle FindCurrentFrameBounds(Image image)
            {
                // Use a fresh ARGB surface for every native GIF frame.
                using (var composite = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb))
                using (var graphics = Graphics.FromImage(composite))
                {
                    graphics.Clear(Color.Transparent);
                    graphics.DrawImageUnscaled(image, 0, 0);
                    var area = new Rectangle(0, 0, composite.Width, composite.Height);
                    var lockedBits = composite.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        var rowWidth = Math.Abs(lockedBits.Stride);
                        var pixels = new byte[rowWidth * composite.Height];
                        Marshal.Copy(lockedBits.Scan0, pixels, 0, pixels.Length);
                        var left = composite.Width;
                        var top = composite.Height;
                        var right = -1;
                        var bottom = -1;
                        for (var y = 0; y < composite.Height; y++)
                        {
                            // Row offsets use the absolute stride, and row order is reversed when
                            // the stride is negative.
                            var row = lockedBits.Stride >= 0
                                ? y * rowWidth
                                : (composite.Height - 1 - y) * rowWidth;
                            for (var x = 0; x < composite.Width; x++)
                            {
                                // In 32bppArgb memory each pixel is blue, green, red, alpha, so
                                // offset 3 holds the alpha byte. Near-invisible pixels with alpha
                                // up to 8 do not count as content.
                                if (pixels[row + (x * 4) + 3] <= 8) { continue; }
                                left = Math.Min(left, x);
                                top = Math.Min(top, y);
                                right = Math.Max(right, x);
                                bottom = Math.Max(bottom, y);
                            }
                        }
                        return right < left || bottom < top ? Rectangle.Empty : new Rectangle(left, top, right - left + 1, bottom - top + 1);
                    }
                    finally { composite.UnlockBits(lockedBits); }
                }
            }

            /// <summary>
            /// Largest rectangle with the image's aspect ratio that fits in the bounds, centred.
            /// Example: a 200x100 image in 100x100 bounds gives width 100, height 50 and a top
            /// offset of 25.
            /// </summary>
            private static Rectangle GetZoomRectangle(Size imageSize, Rectangle bounds)
            {
                // Degenerate sizes return the bounds unchanged, which avoids dividing by zero.
                if (imageSize.Width <= 0 || imageSize.Height <= 0 || bounds.Width <= 0 || bounds.Height <= 0) { return bounds; }
                var imageAspect = imageSize.Width / (double)imageSize.Height;
                var boundsAspect = bounds.Width / (double)bounds.Height;
                int width, height;
                if (imageAspect > boundsAspect) { width = bounds.Width; height = (int)Math.Round(bounds.Width / imageAspect); }
                else { height = bounds.Height; width = (int)Math.Round(bounds.Height * imageAspect); }
                return new Rectangle(
                    bounds.Left + (bounds.Width - width) / 2,
                    bounds.Top + (bounds.Height - height) / 2,
                    width,
                    height);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Disposing the timer and the owned image only when disposing is true keeps
                    // the finaliser path from touching managed objects.
                    frameTimer.Dispose();
                    if (animatedImage != null) { animatedImage.Dispose(); animatedImage = null; }
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// As an iterator, it runs nothing until it is enumerated, and each check happens as the
        /// caller reaches it.
        /// </summary>
        private static IEnumerable<string> GetInstalledPackageRoots(string installRoot)
        {
            for (int version = FirstRevitVersion; version <= LastRevitVersion; version++)
            {
                string versionedPath = GetVersionDllPath(installRoot, version);
                if (File.Exists(versionedPath))
                {
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(versionedPath);
                    Version installedVersion;
                    // A DLL whose file version cannot be parsed is also yielded. The comparison
                    // uses the product version with ".0" appended.
                    if (!Version.TryParse(info.FileVersion, out installedVersion) || installedVersion <= Version.Parse(ZalnetraProductInfo.ProductVersion + ".0"))
                    {
                        yield return Path.GetDirectoryName(versionedPath);
                    }
                }
            }

            string packagesDirectory = Path.Combine(installRoot, "packages");
            // This call is made before the existence check, at the point where enumeration first
            // reaches the packages folder.
            LegacyTogetherCleanup.EnsureNotRedirected(packagesDirectory);
            if (!Directory.Exists(packagesDirectory)) { yield break; }
            Version currentVersion = Version.Parse(ZalnetraProductInfo.ProductVersion + ".0");
            foreach (string child in Directory.GetDirectories(packagesDirectory))
            {
                // Folder names must be a three- or four-part version, a hyphen and exactly 12 hex
                // digits, for example "2.1.0-0a1b2c3d4e5f". Any other name is skipped.
                Match packageMatch = Regex.Match(Path.GetFileName(child), @"^(\d+\.\d+\.\d+(?:\.\d+)?)-[0-9a-f]{12}$", RegexOptions.IgnoreCase);
                Version packageVersion;
                if (!packageMatch.Success || !Version.TryParse(packageMatch.Groups[1].Value, out packageVersion)) { continue; }
                packageVersion = new Version(packageVersion.Major, packageVersion.Minor, Math.Max(0, packageVersion.Build), Math.Max(0, packageVersion.Revision));
                if (packageVersion > currentVersion) { continue; }
                yield return child;
            }
        }
    }
}

namespace Zalnetra.RevitToolbar.Installer
{
    /// <summary>
    /// Declares seven operations: reading an auto-start entry and removing it against an expected
    /// command, reading a shortcut at a path, listing and stopping LegacyAgentProcess values with a
    /// device id, mapping files to runtime users, and cleaning the firewall.
    /// </summary>
    internal interface ILegacyCleanupEnvironment
    {
        string ReadAutoStart();
        void RemoveAutoStart(string expectedCommand);
        string ReadShortcut(string path);
        IList<LegacyAgentProcess> Agents();
        void StopAgent(LegacyAgentProcess agent, string deviceId);
        IList<string> RuntimeUsers(IList<string> files);
        void CleanFirewall();
    }
}

namespace Zalnetra.QuasaLin.UnifiedInstaller
{
    internal static class ZentanorModularBundlePin
    {
        /// <summary>
        /// Upper-case hexadecimal SHA-256 digest of 64 characters, held as a compile-time constant.
        /// </summary>
        internal const string ManifestSha256 = "4748E595D20A4C1DE010FBB27CB175E8618B24E1B71ABA03125FFEF14E7EB2EA";
    }
}
