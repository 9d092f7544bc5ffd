/*
 * Saves a WinForms window's position and size to one XML file under the local application data
 * folder, and puts the window back there the next time it opens. Attach restores the bounds at
 * once, then hooks ResizeEnd and FormClosing so that Capture records the normal-state bounds, the
 * monitor's working area, its DPI and a settings-layout marker. Restore reads that file and picks
 * the saved monitor by device name. Fit then rescales the saved rectangle and clamps it into the
 * current working area. Every form uses the same file, so the most recent capture wins.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    internal static class WindowPlacementStore
    {
        private static string StatePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZALNETRA", "CreateOpeningsViews", "window-placement.xml");
            }
        }

        /// <summary>
        /// Scales the saved size, and its offset from the old working area, by ratio, then clamps
        /// both into work. For example, saved 800x600 at offset (100,50) with ratio 1.5 gives
        /// 1200x900 at (150,75). In a 1920x1080 area, the left edge is min(150, 720) = 150.
        /// </summary>
        internal static Rectangle Fit(
            Rectangle saved, Rectangle oldWork, Rectangle work, Size minimum, double ratio)
        {
            // A non-finite ratio, or one outside 0.25 to 4, is treated as no scaling.
            if (double.IsNaN(ratio) || double.IsInfinity(ratio) || ratio < 0.25d || ratio > 4d)
                ratio = 1d;

            // The working area outranks MinimumSize, because Math.Min is applied last.
            var width = Math.Min(work.Width, Math.Max(minimum.Width, (int)Math.Round(saved.Width * ratio)));
            var height = Math.Min(work.Height, Math.Max(minimum.Height, (int)Math.Round(saved.Height * ratio)));
            var left = work.Left + (int)Math.Round((saved.Left - oldWork.Left) * ratio);
            var top = work.Top + (int)Math.Round((saved.Top - oldWork.Top) * ratio);
            // Width is at most work.Width, so Right minus width never falls left of Left, and the
            // window stays fully inside the area.
            return new Rectangle(
                Math.Max(work.Left, Math.Min(left, work.Right - width)),
                Math.Max(work.Top, Math.Min(top, work.Bottom - height)), width, height);
        }

        internal static void Attach(Form form)
        {
            Restore(form);
            form.ResizeEnd += delegate { Capture(form); };
            form.FormClosing += delegate { Capture(form); };
        }

        internal static void Restore(Form form)
        {
            try
            {
                var screens = Screen.AllScreens;
                // The default screen is the one whose working area reaches furthest right.
                var target = screens.OrderBy(s => s.WorkingArea.Right).Last();
                var work = target.WorkingArea;
                // Centred default; when the form is larger than the area, Math.Max(0) pins it to
                // the top-left instead.
                var size = new Rectangle(
                    work.Left + Math.Max(0, (work.Width - form.Width) / 2),
                    work.Top + Math.Max(0, (work.Height - form.Height) / 2),
                    form.Width,
                    form.Height);

                if (File.Exists(StatePath))
                {
                    var value = XElement.Load(StatePath);
                    var device = (string)value.Attribute("monitor");
                    // An unknown device name keeps the rightmost screen.
                    target = screens.FirstOrDefault(s => s.DeviceName == device) ?? target;
                    var oldWork = ReadRect(value.Element("work"));
                    var bounds = ReadRect(value.Element("bounds"));
                    // A missing attribute or element throws here or in ReadRect, and the catch
                    // below falls back to the default placement.
                    var dpi = (double)value.Attribute("dpi");
                    double currentDpi;
                    using (var graphics = form.CreateGraphics()) { currentDpi = graphics.DpiX; }
                    // Ratio is current DPI over saved DPI, so a window saved at 96 and restored at
                    // 144 grows by 1.5.
                    size = Fit(
                        bounds, oldWork, target.WorkingArea, form.MinimumSize,
                        dpi > 0 ? currentDpi / dpi : 1d);
                    // Upgrade the old settings arrangement once. Later
                    // deliberate resizing remains under the user's control.
                    if (form.Name == "openingsSettingsWindow" && ((int?)value.Attribute("settingsLayout") ?? 0) < 4)
                    {
                        // For the settings window with a marker below 4, the height grows to at
                        // least the form's current height, capped by the area, then Y is clamped
                        // again. Capture writes 4 for this form, so this happens only once.
                        size.Height = Math.Min(target.WorkingArea.Height, Math.Max(size.Height, form.Height));
                        size.Y = Math.Max(target.WorkingArea.Top,
                            Math.Min(size.Y, target.WorkingArea.Bottom - size.Height));
                    }
                }
                else
                    size = Fit(size, work, work, form.MinimumSize, 1d);

                form.StartPosition = FormStartPosition.Manual;
                form.Bounds = size;
            }
            catch (Exception)
            {
                // Fallback: top-left corner of the rightmost screen, at the form's current size.
                var work = Screen.AllScreens.OrderBy(s => s.WorkingArea.Right).Last().WorkingArea;
                form.StartPosition = FormStartPosition.Manual;
                form.Bounds = Fit(
                    new Rectangle(work.Location, form.Size), work, work, form.MinimumSize, 1d);
            }
        }

        internal static void Capture(Form form)
        {
            // Nothing is saved for a disposed, handle-less or hidden form.
            if (form.IsDisposed || !form.IsHandleCreated || !form.Visible)
                return;
            try
            {
                // RestoreBounds keeps the normal size when the window is maximized or minimized.
                var bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
                if (bounds.Width < 1 || bounds.Height < 1)
                    return;
                var screen = Screen.FromRectangle(bounds);
                double dpi;
                using (var graphics = form.CreateGraphics()) { dpi = graphics.DpiX; }
                // Other forms carry forward the marker already on disk, so their captures don't
                // reset it.
                var settingsLayout = form.Name == "openingsSettingsWindow" ? 4 : ReadLayout();
                // Only I/O and permission failures are swallowed below; other exceptions propagate
                // to the event.
                Save(StatePath, bounds, screen.WorkingArea, dpi, screen.DeviceName, settingsLayout);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static int ReadLayout()
        {
            try
            {
                // A missing file, a missing attribute or an unreadable file all yield 0.
                return File.Exists(StatePath)
                    ? (int?)XElement.Load(StatePath).Attribute("settingsLayout") ?? 0 : 0;
            }
            catch { return 0; }
        }

        internal static void Save(
            string path, Rectangle bounds, Rectangle work, double dpi,
            string monitor, int layout = 0)
        {
            var document = new XElement("window",
                new XAttribute("monitor", monitor), new XAttribute("dpi", dpi),
                new XAttribute("settingsLayout", layout),
                Rect("bounds", bounds), Rect("work", work));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A unique pending name keeps concurrent saves from writing to the same temporary
            // file.
            var pending = path + "." + Guid.NewGuid().ToString("N") + ".pending";
            try
            {
                document.Save(pending);
                // File.Replace swaps in the new content when a file exists; Move is used when none
                // does.
                if (File.Exists(path)) File.Replace(pending, path, null);
                else File.Move(pending, path);
            }
            finally
            {
                // Removes the pending file if writing or swapping failed partway.
                if (File.Exists(pending)) File.Delete(pending);
            }
        }

        private static XElement Rect(string name, Rectangle bounds)
        {
            return new XElement(name,
                new XAttribute("x", bounds.X), new XAttribute("y", bounds.Y),
                new XAttribute("w", bounds.Width), new XAttribute("h", bounds.Height));
        }

        private static Rectangle ReadRect(XElement value)
        {
            return new Rectangle((int)value.Attribute("x"), (int)value.Attribute("y"),
                (int)value.Attribute("w"), (int)value.Attribute("h"));
        }
    }
}
