/*
 * Saves a form's size and position to one XML file in the user's application-data folder and
 * restores it on later runs, rescaled by the DPI ratio and kept inside the working area of the
 * monitor it was saved on. Attach restores once, then captures on each resize end and on closing.
 * Every attached form shares this one file, so the last capture wins. When no file exists the form
 * is centred on the screen whose working area reaches furthest right, and any restore failure puts
 * it at that screen's top-left corner.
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
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "NORTHWIND",
                    "CreateOpeningsViews",
                    "window-placement.xml");
            }
        }

        /// <summary>
        /// Scales the saved size and its offset from the old working area's origin by ratio. The
        /// size is clamped to at least minimum and at most the new area, then the position slides
        /// so the whole rectangle fits. Example: 800x600 at (100,50), old area at (0,0), new area
        /// at (1920,0) sized 1920x1040, ratio 1.5 gives 1200x900 at (2070,75).
        /// </summary>
        internal static Rectangle Fit(Rectangle saved, Rectangle oldWork, Rectangle work, Size minimum, double ratio)
        {
            // Ratios that are not finite or lie outside 0.25 to 4 fall back to 1.
            if (double.IsNaN(ratio) || double.IsInfinity(ratio) || ratio < .25 || ratio > 4) ratio = 1;
            var width = Math.Min(work.Width, Math.Max(minimum.Width, (int)Math.Round(saved.Width * ratio)));
            var height = Math.Min(work.Height, Math.Max(minimum.Height, (int)Math.Round(saved.Height * ratio)));
            var x = work.Left + (int)Math.Round((saved.Left - oldWork.Left) * ratio);
            var y = work.Top + (int)Math.Round((saved.Top - oldWork.Top) * ratio);
            return new Rectangle(Math.Max(work.Left, Math.Min(x, work.Right - width)),
                                 Math.Max(work.Top, Math.Min(y, work.Bottom - height)),
                                 width, height);
        }

        /// <summary>
        /// StartPosition Manual only takes effect if set before the form is shown, so Restore runs
        /// before the handlers are added.
        /// </summary>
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
                // The screen whose working area has the largest right edge.
                var target = screens.OrderBy(screen => screen.WorkingArea.Right).Last();
                var fallback = target.WorkingArea;
                // Centred; if the form is larger than the area, Max pins it to the area's left or
                // top edge.
                var bounds = new Rectangle(
                    fallback.Left + Math.Max(0, (fallback.Width - form.Width) / 2),
                    fallback.Top + Math.Max(0, (fallback.Height - form.Height) / 2),
                    form.Width, form.Height);
                if (File.Exists(StatePath))
                {
                    var state = XElement.Load(StatePath);
                    var device = (string)state.Attribute("monitor");
                    // An unknown or absent monitor name keeps the rightmost screen.
                    target = screens.FirstOrDefault(screen => screen.DeviceName == device) ?? target;
                    var oldWork = ReadRect(state.Element("work"));
                    var saved = ReadRect(state.Element("bounds"));
                    // A missing dpi attribute or a missing work or bounds element throws, and the
                    // catch below handles it.
                    var oldDpi = (double)state.Attribute("dpi");
                    // Ratio is current DPI over saved DPI, e.g. 144 / 96 = 1.5; a saved value of 0
                    // or less uses 1.
                    using (var graphics = form.CreateGraphics()) bounds = Fit(saved, oldWork, target.WorkingArea,
                        form.MinimumSize, oldDpi > 0 ? graphics.DpiX / oldDpi : 1);
                    // Until layout 4 is stored, the settings window grows to at least its current
                    // height, capped by the work area, and is moved up if needed to stay inside.
                    if (form.Name == "openingsSettingsWindow" && ((int?)state.Attribute("settingsLayout") ?? 0) < 4)
                    {
                        bounds.Height = Math.Min(target.WorkingArea.Height,
                                                 Math.Max(bounds.Height, form.Height));
                        bounds.Y = Math.Max(target.WorkingArea.Top,
                                            Math.Min(bounds.Y, target.WorkingArea.Bottom - bounds.Height));
                    }
                }
                else bounds = Fit(bounds, fallback, fallback, form.MinimumSize, 1);
                form.StartPosition = FormStartPosition.Manual;
                form.Bounds = bounds;
            }
            catch (Exception)
            {
                // For example, unreadable XML puts the form at the top-left of the rightmost
                // screen.
                var screen = Screen.AllScreens.OrderBy(value => value.WorkingArea.Right).Last().WorkingArea;
                form.StartPosition = FormStartPosition.Manual;
                form.Bounds = Fit(new Rectangle(screen.Location, form.Size), screen, screen,
                    form.MinimumSize, 1);
            }
        }

        internal static void Capture(Form form)
        {
            // Nothing is written for a disposed or hidden form or one without a window handle.
            if (form.IsDisposed || !form.IsHandleCreated || !form.Visible) return;
            try
            {
                // While maximized or minimized, RestoreBounds keeps the normal-state size.
                var bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
                if (bounds.Width < 1 || bounds.Height < 1) return;
                var screen = Screen.FromRectangle(bounds);
                double dpi;
                using (var graphics = form.CreateGraphics()) dpi = graphics.DpiX;
                // Other forms carry over the stored layout, so their saves never reset the
                // settings window's value.
                var layout = form.Name == "openingsSettingsWindow" ? 4 : ReadLayout();
                Save(StatePath, bounds, screen.WorkingArea, dpi, screen.DeviceName, layout);
            }
            // The main UI still closes on disk/access failure; only this optional sidecar is ignored.
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static int ReadLayout()
        {
            try
            {
                if (!File.Exists(StatePath))
                    return 0;
                // An absent attribute or any read error gives 0.
                return (int?)XElement.Load(StatePath).Attribute("settingsLayout") ?? 0;
            }
            catch { return 0; }
        }

        internal static void Save(string path, Rectangle bounds, Rectangle work, double dpi, string monitor,
                                  int layout = 0)
        {
            var document = new XElement("window",
                new XAttribute("monitor", monitor), new XAttribute("dpi", dpi),
                new XAttribute("settingsLayout", layout), Rect("bounds", bounds), Rect("work", work));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A unique temporary name next to the target, so the target is only replaced after a
            // complete write.
            var pending = path + "." + Guid.NewGuid().ToString("N") + ".pending";
            try
            {
                document.Save(pending);
                // File.Replace needs an existing destination; otherwise the file is moved into
                // place.
                if (File.Exists(path))
                    File.Replace(pending, path, null);
                else
                    File.Move(pending, path);
            }
            finally
            {
                // After success the pending file is gone, so this only removes leftovers from a
                // failed write or replace.
                if (File.Exists(pending)) File.Delete(pending);
            }
        }

        private static XElement Rect(string name, Rectangle bounds)
        {
            return new XElement(name,
                new XAttribute("x", bounds.X), new XAttribute("y", bounds.Y),
                new XAttribute("w", bounds.Width), new XAttribute("h", bounds.Height));
        }

        /// <summary>
        /// A missing attribute makes the int cast throw.
        /// </summary>
        private static Rectangle ReadRect(XElement value)
        {
            return new Rectangle((int)value.Attribute("x"), (int)value.Attribute("y"),
                (int)value.Attribute("w"), (int)value.Attribute("h"));
        }
    }
}
