/*
 * Provides a shared base window for model check tools, with DPI auto-scaling, a version footer, an
 * optional header minimize button and a responsive layout. Derived forms call
 * ConfigureResponsiveShell with their content host and footer. After that call, layout events,
 * resizes and the first show all re-run ArrangeShell, which places the footer and the content
 * below the header. On first show, the minimum size and client size are clamped to the screen's
 * working area and the window is moved inside it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath.ModelCheck.UI
{
    /// <summary>
    /// Common ZENTANOR-branded native window behaviour for model diagnostics.
    /// </summary>
    internal abstract class ModelCheckToolForm : Form
    {
        private const int WorkingAreaMarginLogicalPixels = 16;

        private Control contentHost;
        private Control versionFooter;
        private Size requestedMinimumSize;
        private int footerHeight;
        /// <summary>
        /// Guards against re-entry, because setting child Bounds inside ArrangeShell raises Layout
        /// events that call back into it.
        /// </summary>
        private bool arrangingShell;

        protected ModelCheckToolForm()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        protected Control AddZentanorVersionFooter(ToolReleaseInfo releaseInfo)
        {
            // Snapshot the existing controls so the footer added by AddVersionFooter can be found
            // as the first new control.
            var existingControls = new HashSet<Control>(Controls.Cast<Control>());
            ZalnetraUi.AddVersionFooter(this, releaseInfo);
            var footer = Controls.Cast<Control>().FirstOrDefault(control => !existingControls.Contains(control));
            if (footer == null) throw new InvalidOperationException("ZENTANOR version footer was not created.");
            footer.Name = "__modelCheckVersionFooter";
            return footer;
        }

        protected void EnableLocalMinimizeButton(ToolTip toolTip)
        {
            var header = Controls["__zentanorHeader"] as Panel;
            // Does nothing without the shared header or when a minimize button already exists, so
            // a second call adds no duplicate.
            if (header == null || header.Controls["__zentanorMinimize"] != null) return;

            var minimizeButton = new Button();
            minimizeButton.Name = "__zentanorMinimize";
            // Placed 83 pixels left of the header's right edge and clamped at 0 for narrow
            // headers; the right anchor keeps it there as the header resizes.
            minimizeButton.Left = Math.Max(0, header.Width - 83);
            minimizeButton.Top = 7;
            minimizeButton.Width = 32;
            minimizeButton.Height = 32;
            minimizeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            minimizeButton.Text = "−";
            minimizeButton.Font = ZalnetraUi.CreateButtonFont(9F);
            minimizeButton.FlatStyle = FlatStyle.Flat;
            minimizeButton.FlatAppearance.BorderSize = 1;
            minimizeButton.FlatAppearance.BorderColor = ZalnetraUi.Border;
            minimizeButton.BackColor = ZalnetraUi.RaisedBackground;
            minimizeButton.ForeColor = ZalnetraUi.TextSecondary;
            minimizeButton.TabStop = false;
            minimizeButton.Click += delegate { WindowState = FormWindowState.Minimized; };
            header.Controls.Add(minimizeButton);
            if (toolTip != null)
                toolTip.SetToolTip(minimizeButton, "Minimize this window and keep the check available.");
            minimizeButton.BringToFront();
        }

        protected void ConfigureResponsiveShell(Control host,
                                                Control footer,
                                                Size defaultClientSize,
                                                Size minimumClientSize)
        {
            if (host == null) throw new ArgumentNullException("host");
            if (footer == null) throw new ArgumentNullException("footer");

            contentHost = host;
            versionFooter = footer;
            footerHeight = footer.Height;
            requestedMinimumSize = minimumClientSize;

            // Docking is cleared because ArrangeShell positions both controls by explicit Bounds.
            contentHost.Dock = DockStyle.None;
            versionFooter.Dock = DockStyle.None;
            versionFooter.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            ClientSize = defaultClientSize;
            // The minimum is given as a client size and converted to a full window size, including
            // borders and title bar.
            ZalnetraUi.EnableResponsiveForm(this, SizeFromClientSize(minimumClientSize));
            Layout += OnResponsiveLayout;
            ArrangeShell();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Runs once the window has a handle and a screen, so the DPI and the working area are
            // real values.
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
            if (arrangingShell || contentHost == null || versionFooter == null) return;

            arrangingShell = true;
            try
            {
                var header = Controls["__zentanorHeader"];
                // Content starts at the header's bottom, or at 48 when no header control exists.
                int headerBottom = header == null ? 48 : header.Bottom;
                var bounds = ModelCheckWindowLayout.CalculateShell(
                    ClientSize,
                    headerBottom,
                    footerHeight,
                    1);

                versionFooter.Bounds = bounds.Footer;
                contentHost.Bounds = bounds.Content;
                versionFooter.BringToFront();
                if (header != null) header.BringToFront();
            }
            finally
            {
                arrangingShell = false;
            }
        }

        private void FitToWorkingArea()
        {
            var screen = Screen.FromControl(this);
            var workingArea = screen.WorkingArea;
            // At 144 DPI the 16-pixel margin becomes 24.
            int margin = ScaleLogical(WorkingAreaMarginLogicalPixels);

            // The stored minimum is scaled by the DPI factor, then clamped to the working area
            // with the margin, and it replaces the minimum set in ConfigureResponsiveShell.
            var minimum = ModelCheckWindowLayout.Scale(requestedMinimumSize, GetDpiScale());
            var safeMinimum = ModelCheckWindowLayout.ClampToWorkingArea(
                minimum,
                workingArea.Size,
                margin);
            ZalnetraUi.EnableResponsiveForm(this, SizeFromClientSize(safeMinimum));

            var fittedClient = ModelCheckWindowLayout.ClampToWorkingArea(
                ClientSize,
                workingArea.Size,
                margin);
            // ClientSize is assigned only when clamping changed it, which avoids a needless resize
            // and layout pass.
            if (fittedClient != ClientSize) ClientSize = fittedClient;

            // Keeps the window margin pixels inside the working area. For example, with an area
            // from 0 to 1920, a margin of 16 and a width of 800, a Left of 1500 becomes 1104. A
            // window wider than the area sits at the left margin.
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
            // Without a handle no Graphics can be created, so the scale stays 1; for example, a
            // DpiX of 120 gives 1.25.
            if (IsHandleCreated)
            {
                using (var graphics = CreateGraphics())
                    scale = graphics.DpiX / 96F;
            }
            return scale;
        }
    }
}
