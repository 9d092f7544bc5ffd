/*
 * Base window for the model check tools that places a header, a content host and a version footer,
 * and keeps that arrangement as the window resizes or is first shown. Subclasses get the footer
 * from AddZentanorVersionFooter and then pass it, with their content host, to
 * ConfigureResponsiveShell. After that, every layout pass, size change and show event reruns
 * ArrangeShell. On first show, FitToWorkingArea limits the minimum and current client size to the
 * screen's working area and moves the window back inside it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath.ModelCheck.UI
{
    internal abstract class ModelCheckToolForm : Form
    {
        /// <summary>
        /// Gap kept between the window and the working-area edges, in 96-DPI units; ScaleLogical
        /// converts it to device pixels.
        /// </summary>
        private const int WorkingAreaMarginLogicalPixels = 16;
        private Control contentHost;
        private Control versionFooter;
        /// <summary>
        /// Minimum client size as requested, in logical units; FitToWorkingArea scales and clamps
        /// it whenever the form is shown.
        /// </summary>
        private Size requestedMinimumSize;
        private int footerHeight;
        /// <summary>
        /// Re-entrancy guard: setting child bounds inside ArrangeShell can raise Layout again,
        /// which would otherwise call ArrangeShell recursively.
        /// </summary>
        private bool arrangingShell;

        protected ModelCheckToolForm()
        {
            // Scales against a 96-DPI design baseline, so layouts written in logical pixels grow
            // on high-DPI screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        protected Control AddZentanorVersionFooter(ToolReleaseInfo releaseInfo)
        {
            // The footer is found by taking a snapshot of the form's controls before
            // AddVersionFooter runs, then picking the first control that was not in the snapshot.
            var existingControls = new HashSet<Control>(Controls.Cast<Control>());
            ZalnetraUi.AddVersionFooter(this, releaseInfo);
            var footer = Controls.Cast<Control>().FirstOrDefault(control => !existingControls.Contains(control));
            if (footer == null)
            {
                throw new InvalidOperationException("ZENTANOR version footer was not created.");
            }

            footer.Name = "__modelCheckVersionFooter";
            return footer;
        }

        protected void EnableLocalMinimizeButton(ToolTip toolTip)
        {
            // Returns early when there is no header panel or a minimize button is already present,
            // so repeated calls add at most one button.
            var header = Controls["__zentanorHeader"] as Panel;
            if (header == null || header.Controls["__zentanorMinimize"] != null)
            {
                return;
            }

            // The button is anchored to the right so it keeps its offset as the header widens.
            // Math.Max keeps it at zero on a header narrower than that offset.
            var minimize = new Button
            {
                Name = "__zentanorMinimize",
                Left = Math.Max(0, header.Width - 83),
                Top = 7,
                Width = 32,
                Height = 32,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Text = "−",
                Font = ZalnetraUi.CreateButtonFont(9F),
                FlatStyle = FlatStyle.Flat,
                BackColor = ZalnetraUi.RaisedBackground,
                ForeColor = ZalnetraUi.TextSecondary,
                TabStop = false,
            };
            minimize.FlatAppearance.BorderSize = 1;
            minimize.FlatAppearance.BorderColor = ZalnetraUi.Border;
            // Only minimizes the window; the form is not closed or hidden, so the check stays
            // available.
            minimize.Click += (sender, args) => { WindowState = FormWindowState.Minimized; };
            header.Controls.Add(minimize);
            if (toolTip != null)
            {
                toolTip.SetToolTip(minimize, "Minimize this window and keep the check available.");
            }

            minimize.BringToFront();
        }

        protected void ConfigureResponsiveShell(
            Control host,
            Control footer,
            Size defaultClientSize,
            Size minimumClientSize)
        {
            if (host == null) { throw new ArgumentNullException("host"); }
            if (footer == null) { throw new ArgumentNullException("footer"); }

            this.contentHost = host;
            this.versionFooter = footer;
            // Footer height is captured only once, so later changes to the footer's height are not
            // seen by ArrangeShell.
            this.footerHeight = footer.Height;
            this.requestedMinimumSize = minimumClientSize;

            // Docking is turned off because ArrangeShell sets both Bounds explicitly, and docking
            // would override them.
            contentHost.Dock = DockStyle.None;
            versionFooter.Dock = DockStyle.None;
            versionFooter.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
            ClientSize = defaultClientSize;
            ZalnetraUi.EnableResponsiveForm(this, SizeFromClientSize(minimumClientSize));
            // Subscribing to Layout keeps later layout passes arranging the shell; the direct call
            // places it right away.
            Layout += OnResponsiveLayout;
            ArrangeShell();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Fitting waits until the form is shown, when a handle exists so GetDpiScale reads the
            // real DPI. The shell is then rearranged for the possibly changed client size.
            FitToWorkingArea();
            ArrangeShell();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            ArrangeShell();
            Invalidate();
        }

        private void OnResponsiveLayout(object sender, LayoutEventArgs e)
        {
            ArrangeShell();
        }

        private void ArrangeShell()
        {
            if (arrangingShell || contentHost == null || versionFooter == null)
            {
                return;
            }

            arrangingShell = true;
            try
            {
                Control header = Controls["__zentanorHeader"];
                // Content starts below the header, or 48 pixels down when the form has no header
                // control.
                int contentTop = header == null ? 48 : header.Bottom;
                ModelCheckShellBounds bounds = ModelCheckWindowLayout.CalculateShell(
                    ClientSize,
                    contentTop,
                    footerHeight,
                    1);
                versionFooter.Bounds = bounds.Footer;
                contentHost.Bounds = bounds.Content;
                // The footer is brought above the content and the header above both, so they are
                // drawn on top where bounds overlap.
                versionFooter.BringToFront();
                if (header != null)
                {
                    header.BringToFront();
                }
            }
            finally
            {
                // Clearing the flag in finally keeps later arrangements working even if an
                // exception was thrown.
                arrangingShell = false;
            }
        }

        private void FitToWorkingArea()
        {
            Rectangle workingArea = Screen.FromControl(this).WorkingArea;
            // At 144 DPI the scale is 1.5, so the 16-pixel margin becomes 24.
            int margin = ScaleLogical(WorkingAreaMarginLogicalPixels);
            Size requestedMinimum = ModelCheckWindowLayout.Scale(requestedMinimumSize, GetDpiScale());
            Size effectiveMinimum = ModelCheckWindowLayout.ClampToWorkingArea(
                requestedMinimum,
                workingArea.Size,
                margin);
            // The window minimum is set again so it reflects the current screen and DPI, not the
            // unscaled value from ConfigureResponsiveShell.
            ZalnetraUi.EnableResponsiveForm(this, SizeFromClientSize(effectiveMinimum));

            Size clientSize = ModelCheckWindowLayout.ClampToWorkingArea(
                ClientSize,
                workingArea.Size,
                margin);
            // ClientSize is assigned only when clamping changed it, which avoids an extra resize
            // and layout pass.
            if (clientSize != ClientSize)
            {
                ClientSize = clientSize;
            }

            // Clamps the position so the window sits inside the working area with the margin on
            // each side; the outer Max wins when the window is too large. Example: area 0 to 1920,
            // margin 16, width 1000 and Left 1500 give min(1500, 904) = 904, then max(16, 904) =
            // 904.
            int left = Math.Max(workingArea.Left + margin, Math.Min(Left, workingArea.Right - Width - margin));
            int top = Math.Max(workingArea.Top + margin, Math.Min(Top, workingArea.Bottom - Height - margin));
            Location = new Point(left, top);
        }

        private int ScaleLogical(int logicalPixels)
        {
            return (int)Math.Round(logicalPixels * GetDpiScale());
        }

        private float GetDpiScale()
        {
            float scale = 1F;
            // Before the handle exists, the scale stays 1 instead of being read from a graphics
            // context.
            if (IsHandleCreated)
            {
                using (Graphics graphics = CreateGraphics())
                {
                    // Only horizontal DPI is read; 96 DPI gives a scale of 1.0.
                    scale = graphics.DpiX / 96F;
                }
            }

            return scale;
        }
    }
}
