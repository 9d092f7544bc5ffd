using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Zalnetra.JalveLio.Animation {
    /// <summary>
    /// Blends the visibility variants of one frame into its PNG: each pixel is the weighted mean of
    /// the variants' pixels, so an element shown in variants of total weight 0.25 appears at a quarter
    /// of its strength over what the other variants show behind it.
    /// </summary>
    internal static class WeightedPngComposer {
        internal static void Compose(IList<string> images, IList<double> weights, string framePath, int width, int height,
                CancellationToken cancellation) {
            if (images.Count == 0 || images.Count != weights.Count) {
                throw new ArgumentException("Each variant image needs one weight.");
            }
            double total = 0;
            foreach (double weight in weights) {
                if (!SceneValidation.Finite(weight) || weight < 0) {
                    throw new ArgumentException("Variant weights must be finite and not negative.");
                }
                total += weight;
            }
            if (total <= 0) {
                throw new ArgumentException("The variant weights add up to nothing.");
            }
            double[] sum = new double[checked(width * height * 3)];
            for (int index = 0; index < images.Count; index++) {
                cancellation.ThrowIfCancellationRequested();
                double weight = weights[index] / total;
                using (Bitmap frame = Fit(images[index], width, height)) {
                    BitmapData data = frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try {
                        byte[] row = new byte[width * 4];
                        for (int y = 0; y < height; y++) {
                            Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                            for (int x = 0; x < width; x++) {
                                int target = (y * width + x) * 3;
                                // Bytes are blue, green, red, alpha in memory.
                                sum[target] += row[x * 4] * weight;
                                sum[target + 1] += row[x * 4 + 1] * weight;
                                sum[target + 2] += row[x * 4 + 2] * weight;
                            }
                        }
                    } finally {
                        frame.UnlockBits(data);
                    }
                }
            }
            cancellation.ThrowIfCancellationRequested();
            using (Bitmap result = new Bitmap(width, height, PixelFormat.Format32bppArgb)) {
                BitmapData data = result.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try {
                    byte[] row = new byte[width * 4];
                    for (int y = 0; y < height; y++) {
                        for (int x = 0; x < width; x++) {
                            int source = (y * width + x) * 3;
                            row[x * 4] = Channel(sum[source]);
                            row[x * 4 + 1] = Channel(sum[source + 1]);
                            row[x * 4 + 2] = Channel(sum[source + 2]);
                            row[x * 4 + 3] = 255;
                        }
                        Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), row.Length);
                    }
                } finally {
                    result.UnlockBits(data);
                }
                result.Save(framePath, ImageFormat.Png);
            }
        }

        /// <summary>
        /// A variant drawn on white at the frame size: scaled to the frame width and centred
        /// vertically, so an export a pixel taller or shorter than the frame still lines up.
        /// </summary>
        private static Bitmap Fit(string path, int width, int height) {
            Bitmap frame = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            try {
                using (FileStream stream = File.OpenRead(path))
                using (Image image = Image.FromStream(stream))
                using (Graphics graphics = Graphics.FromImage(frame)) {
                    graphics.Clear(Color.White);
                    // An image of the frame width is copied pixel for pixel.
                    graphics.InterpolationMode = image.Width == width ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
                    graphics.PixelOffsetMode = PixelOffsetMode.Half;
                    int drawn = (int)Math.Round((double)image.Height * width / image.Width);
                    graphics.DrawImage(image, new Rectangle(0, (height - drawn) / 2, width, drawn),
                        0, 0, image.Width, image.Height, GraphicsUnit.Pixel);
                }
                return frame;
            } catch {
                frame.Dispose();
                throw;
            }
        }

        private static byte Channel(double value) {
            return (byte)Math.Max(0, Math.Min(255, Math.Round(value)));
        }
    }
}
