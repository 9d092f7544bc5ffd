/*
 * Drives the installer window's install or uninstall run and draws the custom controls that report
 * on it. RunInstallAsync locks the form's buttons and runs UninstallZentanor or
 * TryEnrollCollaborationApps on a worker task. It then reports the outcome in a modal
 * InstallerNoticeForm and refreshes readiness. InstallationReadinessIndicator shows a pulsing lamp
 * whose colour follows the last InstallationReadiness given to SetReadiness, and its CanInstall
 * decides whether the install button comes back after a failure. ZalnetraProgressIndicator paints
 * a status line, a percentage and a thin bar from the clamped value passed to SetProgress. The
 * form fields operationInProgress, installationCompleted and installationFailure carry shared
 * state through these steps.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Zalnetra.RevitToolbar.Installer {
    internal static partial class Program {
        private sealed partial class InstallerForm : Form {
            /// <summary>
            /// This is an async void handler that runs on the UI thread. The work itself goes to
            /// Task.Run so the window stays responsive, and every control change happens before or
            /// after the awaits, back on the UI thread.
            /// </summary>
            private async void RunInstallAsync() {
                Form notice = null;
                // Re-entry guard: a second click while a run is active does nothing. The flag is
                // set before the first await, so it is already true by the time the UI can process
                // another click.
                if (operationInProgress)
                    return;
                // The checkbox is read on the UI thread before Task.Run so the worker never
                // touches it. Uninstall never trusts the certificate.
                bool trustCertificate = !uninstallMode && trustPublisherCheckBox.Checked;
                operationInProgress = true;
                // Cleared so a failure text from an earlier attempt does not survive a retry.
                installationFailure = null;
                installButton.Enabled = false;
                closeButton.Enabled = false;
                installButton.Text = uninstallMode ? "Removing..." : "Installing...";
                UseWaitCursor = true;

                // Only installs show progress. The checkbox is frozen so the choice captured above
                // matches what the user sees.
                if (!uninstallMode) {
                    trustPublisherCheckBox.Enabled = false;
                    progressIndicator.Visible = true;
                    UpdateProgress(0, "Preparing installation");
                }

                try {
                    if (uninstallMode)
                        await Task.Run(UninstallZentanor);
                    else {
                        // Options handed to the worker; the machine name becomes the friendly
                        // name.
                        TogetherEnrollmentOptions togetherOptions = new TogetherEnrollmentOptions {
                            EnableTogether = false,
                            FriendlyName = Environment.MachineName,
                            EnableRevitLaunch = true,
                            ConfigureWindowsEnvironment = true
                        };
                        TogetherEnrollmentOutcome togetherOutcome = await Task.Run(
                            () => TryEnrollCollaborationApps(trustCertificate, togetherOptions));
                        // Only a requested step that failed stops here. Returning inside the try
                        // still runs the finally block, which clears operationInProgress and
                        // re-enables the close button. It skips the RefreshReadiness call at the
                        // end and leaves installationCompleted unset.
                        if (togetherOutcome.Requested && !togetherOutcome.Succeeded) {
                            using (notice = new InstallerNoticeForm(
                                "Together Setup",
                                "ZENTANOR was installed, but Together still needs attention on this device.\r\n\r\n" + togetherOutcome.Message,
                                true))
                                notice.ShowDialog(this);
                            // Restores the button so the user can start another attempt; the
                            // finally block handles the rest.
                            installButton.Enabled = true;
                            installButton.Text = "Install / Update";
                            UseWaitCursor = false;
                            return;
                        }
                        // The install went through but old-file cleanup did not finish. The lamp
                        // turns to caution, with the cleanup summary as its tooltip.
                        if (legacyCleanup != null && !legacyCleanup.Complete) {
                            readinessIndicator.SetReadiness(new InstallationReadiness {
                                NeedsAttention = true,
                                Message = "Installed; old-file cleanup is deferred",
                                Detail = legacyCleanup.Summary
                            });
                        }
                    }

                    // Three outcomes: a removal, an install with deferred cleanup (which uses the
                    // cleanup's own notice text), or a clean install.
                    string message = uninstallMode
                        ? "ZENTANOR was removed successfully."
                        : legacyCleanup != null && !legacyCleanup.Complete
                            ? legacyCleanup.NoticeText
                            : "Installation completed successfully.\r\nThe updated ZENTANOR will load the next time you open Revit.";
                    installButton.Text = uninstallMode ? "Removed" : "Installed";
                    // Marks success so the finally block keeps the trust checkbox disabled.
                    installationCompleted = true;
                    closeButton.ForeColor = InstallerTheme.Danger;
                    if (!uninstallMode)
                        UpdateProgress(100, "Installation complete");
                    UseWaitCursor = false;
                    // The notice is error-styled when cleanup was deferred, so the pending work
                    // stands out.
                    using (notice = new InstallerNoticeForm(
                        "Complete", message,
                        !uninstallMode && legacyCleanup != null && !legacyCleanup.Complete))
                        notice.ShowDialog(this);
                } catch (Exception ex) {
                    // The full exception with its stack goes to the log; only the message is shown
                    // to the user.
                    AppendLog(ex.ToString());
                    installationFailure = ex.Message;
                    if (!uninstallMode)
                        readinessIndicator.SetReadiness(new InstallationReadiness {
                            NeedsAttention = true,
                            Message = "Installation failed - retry or close",
                            Detail = ex.Message
                        });
                    // Keeps the bar at its last value and changes only the status text, so the
                    // user sees where the run stopped.
                    if (!uninstallMode)
                        UpdateProgress(progressIndicator.Value, "Installation stopped");
                    using (notice = new InstallerNoticeForm("Installation Failed", ex.Message, true))
                        notice.ShowDialog(this);
                    // After a failed install the button comes back only if the indicator's current
                    // readiness allows installing. An uninstall can always be retried.
                    installButton.Enabled = uninstallMode || readinessIndicator.CanInstall;
                    installButton.Text = uninstallMode ? "Uninstall" : "Install / Update";
                    UseWaitCursor = false;
                } finally {
                    // Runs on every exit, including the early return after a Together failure.
                    operationInProgress = false;
                    trustPublisherCheckBox.Enabled = !installationCompleted;
                    closeButton.Enabled = true;
                    UseWaitCursor = false;
                }
                // Re-evaluates readiness after a finished or failed run; the early return never
                // reaches this call.
                await RefreshReadiness();
            }
        }

        /// <summary>
        /// Owner-drawn status line with a breathing lamp on the left and the readiness message to
        /// its right. Hovering shows the Detail text as a tooltip.
        /// </summary>
        private sealed class InstallationReadinessIndicator : Control {
            private readonly Stopwatch pulse = Stopwatch.StartNew();
            private readonly ToolTip details = new ToolTip();
            /// <summary>
            /// Fires about thirty times a second to repaint the lamp. The animation phase comes
            /// from the stopwatch rather than from counting ticks, so a late tick does not slow the
            /// pulse.
            /// </summary>
            private readonly Timer pulseTimer;
            private InstallationReadiness readiness;

            public bool CanInstall {
                // False until SetReadiness has been called at least once.
                get { return readiness != null && readiness.CanInstall; }
            }

            public InstallationReadinessIndicator() {
                // Double-buffered user painting avoids flicker from the constant repaints, and
                // ResizeRedraw keeps the lamp scaled to the new height.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Font = InstallerTheme.CreateLoadingFont(10f);
                Text = "Checking installation readiness...";
                AccessibleRole = AccessibleRole.StaticText;
                TabStop = false;
                pulseTimer = new Timer { Interval = 33 };
                // Skips repaints while the control is hidden, though the timer keeps running.
                pulseTimer.Tick += delegate {
                    if (Visible)
                        Invalidate();
                };
                pulseTimer.Start();
            }

            /// <summary>
            /// value must not be null, since its Message and Detail are read directly. The call
            /// replaces the whole state, and the lamp colour changes on the next paint.
            /// </summary>
            public void SetReadiness(InstallationReadiness value) {
                readiness = value;
                Text = value.Message;
                AccessibleName = Text;
                details.SetToolTip(this, value.Detail);
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e) {
                base.OnPaint(e);
                // The layout is designed for a 32-pixel-tall control and scales with the height.
                // At Height 32 the lamp centre sits at x 12 and the text starts at x 28; at Height
                // 48 these become 18 and 42.
                float scale = Height / 32f;
                DrawLamp(e.Graphics, pulse.Elapsed.TotalSeconds);
                int textX = (int)(28f * scale);
                e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using (SolidBrush brush = new SolidBrush(InstallerTheme.ProgressTextStrong))
                using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap)) {
                    format.LineAlignment = StringAlignment.Center;
                    format.Trimming = StringTrimming.EllipsisCharacter;
                    // The text fills the area right of the lamp and ends in an ellipsis instead of
                    // wrapping. Math.Max keeps the rectangle at least one pixel wide on very
                    // narrow controls.
                    e.Graphics.DrawString(Text, Font, brush,
                        new RectangleF(textX, 0f, Math.Max(1, Width - textX), Height), format);
                }
            }

            private void DrawLamp(Graphics graphics, double seconds) {
                float scale = Height / 32f;
                float cx = 12f * scale;
                float cy = Height / 2f;
                // There are three states. Urgent (red) applies whenever Revit must be closed and
                // outranks the others. Caution (amber) applies when there is no readiness yet,
                // installing is not allowed, or attention is needed. Ready (white) covers
                // everything else.
                bool urgent = readiness != null && readiness.RequiresRevitClose;
                bool caution = !urgent && (readiness == null || !readiness.CanInstall || readiness.NeedsAttention);

                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // beat swings between 0 and 1 with a 2.4-second period. At 0 s it is 1 (halo
                // radius 12·scale, alpha 245); at 1.2 s it is 0 (radius 9.5·scale, alpha 110).
                double beat = 0.5 + 0.5 * Math.Cos(seconds * Math.PI / 1.2);
                float haloRadius = (float)(9.5 + 2.5 * beat) * scale;
                // Uses the same priority as the flags above: red, then white for ready, otherwise
                // orange. Its alpha is set per frame from beat.
                Color emission = urgent ? Color.FromArgb(255, 42, 50)
                    : readiness != null && readiness.CanInstall && !readiness.NeedsAttention ? Color.White
                    : Color.FromArgb(255, 156, 32);
                // On light themes a fixed darker halo is painted first, so the pale glow stays
                // visible against the background.
                if (InstallerTheme.IsLightTheme)
                    DrawLampHalo(graphics, new RectangleF(0f, cy - 12f * scale, 24f * scale, 24f * scale),
                        Color.FromArgb(150, InstallerTheme.ProgressTextStrong));
                DrawLampHalo(graphics, new RectangleF(cx - haloRadius, cy - haloRadius, 2f * haloRadius, 2f * haloRadius),
                    Color.FromArgb((int)(110 + 135 * beat), emission));

                // The bulb grows by one scaled pixel at the peak of the beat, from 10 to 11 at
                // scale 1.
                float bulbSize = (float)(10.0 + beat) * scale;
                RectangleF bulb = new RectangleF(cx - bulbSize / 2f, cy - bulbSize / 2f, bulbSize, bulbSize);
                using (LinearGradientBrush bulbGradient = new LinearGradientBrush(bulb,
                    urgent ? Color.FromArgb(255, 140, 135) : caution ? Color.FromArgb(255, 196, 112) : Color.White,
                    urgent ? Color.FromArgb(255, 36, 48) : caution ? Color.FromArgb(255, 144, 24) : Color.FromArgb(246, 246, 246),
                    LinearGradientMode.Vertical))
                    graphics.FillEllipse(bulbGradient, bulb);
                // A small highlight ellipse above and left of the centre gives the bulb a glossy
                // spot.
                using (SolidBrush highlight = new SolidBrush(urgent ? Color.FromArgb(235, 255, 225, 219)
                    : caution ? Color.FromArgb(235, 255, 229, 186) : Color.White))
                    graphics.FillEllipse(highlight, cx - 2.5f * scale, cy - 3f * scale, 4f * scale, 3f * scale);
            }

            /// <summary>
            /// Radial fade from emission at the centre to the same colour at zero alpha at the
            /// edge.
            /// </summary>
            private static void DrawLampHalo(Graphics graphics, RectangleF bounds, Color emission) {
                using (GraphicsPath halo = new GraphicsPath()) {
                    halo.AddEllipse(bounds);
                    using (PathGradientBrush gradient = new PathGradientBrush(halo)) {
                        gradient.CenterColor = emission;
                        gradient.SurroundColors = new[] { Color.FromArgb(0, emission) };
                        // FocusScales of 0.2 holds the full centre colour over an inner region one
                        // fifth the ellipse's size before the fade begins.
                        gradient.FocusScales = new PointF(0.2f, 0.2f);
                        graphics.FillPath(gradient, halo);
                    }
                }
            }

            protected override void Dispose(bool disposing) {
                if (disposing) {
                    // Stops the repaint timer and releases the tooltip; the Stopwatch holds
                    // nothing to release.
                    pulseTimer.Dispose();
                    details.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Owner-drawn progress display: status text on the left, a large percentage on the right,
        /// and a thin track with a glowing head along the bottom.
        /// </summary>
        private sealed class ZalnetraProgressIndicator : Control {
            private int value;
            private readonly Font statusFont;
            private readonly Font percentageFont;
            private string statusText = "Preparing installation";

            /// <summary>
            /// Read by the install flow so a stopped run keeps its current percentage.
            /// </summary>
            public int Value {
                get { return value; }
            }

            public ZalnetraProgressIndicator() {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                statusFont = InstallerTheme.CreateLoadingFont(10f);
                percentageFont = InstallerTheme.CreateLoadingFont(16f);
                BackColor = InstallerTheme.WindowBackground;
                TabStop = false;
            }

            public void SetProgress(int progressValue, string status) {
                // Out-of-range input is clamped, and blank status falls back to a default.
                // SetProgress(150, "  Copying  ") stores 100 and "Copying"; SetProgress(-5, null)
                // stores 0 and "Installing ZENTANOR".
                value = Math.Max(0, Math.Min(100, progressValue));
                statusText = string.IsNullOrWhiteSpace(status) ? "Installing ZENTANOR" : status.Trim();
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e) {
                base.OnPaint(e);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

                // The right-hand 124 pixels are reserved for the percentage. The status text gets
                // the rest and ends in an ellipsis if it does not fit.
                Rectangle statusBounds = new Rectangle(0, 0, Math.Max(1, Width - 124), 28);
                Rectangle percentBounds = new Rectangle(Math.Max(0, Width - 124), 0, 124, 30);
                e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using (SolidBrush muted = new SolidBrush(InstallerTheme.ProgressText))
                using (SolidBrush strong = new SolidBrush(InstallerTheme.ProgressTextStrong))
                using (StringFormat left = new StringFormat(StringFormatFlags.NoWrap))
                using (StringFormat right = new StringFormat(StringFormatFlags.NoWrap)) {
                    left.LineAlignment = StringAlignment.Center;
                    left.Trimming = StringTrimming.EllipsisCharacter;
                    right.Alignment = StringAlignment.Far;
                    right.LineAlignment = StringAlignment.Center;
                    e.Graphics.DrawString(statusText, statusFont, muted, statusBounds, left);
                    e.Graphics.DrawString(value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%", percentageFont, strong, percentBounds, right);
                }

                // The bar runs 8 pixels above the bottom edge.
                int lineY = Height - 8;
                int width = Math.Max(1, Width - 1);
                // With Width 301 (so width 300) and value 37, progressWidth is 111. Any value
                // above zero draws at least one pixel, so value 1 on a 50-pixel track still shows
                // even though 50·1/100 rounds to 0.
                int progressWidth = value <= 0 ? 0 : Math.Max(1, width * value / 100);
                using (Pen track = new Pen(InstallerTheme.ProgressTrack, 2f))
                using (Pen fill = new Pen(InstallerTheme.ProgressFill, 3f)) {
                    track.StartCap = track.EndCap = LineCap.Round;
                    fill.StartCap = fill.EndCap = LineCap.Round;
                    e.Graphics.DrawLine(track, 0, lineY, width, lineY);
                    if (progressWidth > 0)
                        e.Graphics.DrawLine(fill, 0, lineY, Math.Min(width, progressWidth), lineY);
                }

                // The glowing head is drawn only while a run is under way, not at 0 or 100.
                if (value > 0 && value < 100) {
                    int head = Math.Min(width, progressWidth);
                    using (Pen haloGlow = new Pen(Color.FromArgb(36, InstallerTheme.ProgressBeam), 12f))
                    using (Pen halo = new Pen(Color.FromArgb(88, InstallerTheme.ProgressBeam), 6f))
                    using (Pen beam = new Pen(InstallerTheme.ProgressBeam, 3f)) {
                        // Three strokes end at the fill's tip, drawn wide and faint first and
                        // narrow and bright last, so the brightest core sits on top. Math.Max
                        // stops them from starting left of the track.
                        e.Graphics.DrawLine(haloGlow, Math.Max(0, head - 8), lineY, head, lineY);
                        e.Graphics.DrawLine(halo, Math.Max(0, head - 10), lineY, head, lineY);
                        e.Graphics.DrawLine(beam, Math.Max(0, head - 12), lineY, head, lineY);
                    }
                }
            }

            protected override void Dispose(bool disposing) {
                if (disposing) {
                    // The two fonts are created in the constructor and owned by this control.
                    statusFont.Dispose();
                    percentageFont.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Modal message dialog for completion, failure and Together warnings; OK or Enter closes
        /// it.
        /// </summary>
        private sealed class InstallerNoticeForm : Form {
            public InstallerNoticeForm(string titleText, string messageText, bool isError) {
                Text = "ZENTANOR | ZALNETRA Revit Center | " + titleText;
                // Setting both size limits to the resulting window size makes the dialog
                // non-resizable.
                ClientSize = new Size(430, 250);
                MinimumSize = Size;
                MaximumSize = Size;
                StartPosition = FormStartPosition.CenterParent;
                ShowIcon = false;
                MaximizeBox = false;
                MinimizeBox = false;
                Font = new Font("Calibri", 10f, FontStyle.Regular, GraphicsUnit.Point);
                BackColor = InstallerTheme.WindowBackground;

                Label title = new Label();
                title.Left = 28;
                title.Top = 26;
                title.Width = 374;
                title.Height = 28;
                title.Font = new Font("Calibri", 14f, FontStyle.Bold, GraphicsUnit.Point);
                title.Text = titleText;
                Controls.Add(title);

                // The "Cleanup Pending" title gets a read-only, scrollable text box so long text
                // can be scrolled and selected. Every other title uses a fixed-size label.
                Control body = titleText == "Cleanup Pending"
                    ? new TextBox { Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, TabStop = false }
                    : (Control)new Label();
                body.Left = 28;
                body.Top = 64;
                body.Width = 374;
                body.Height = 112;
                body.Font = new Font("Calibri", 10f, FontStyle.Regular, GraphicsUnit.Point);
                // Blank messages get a fallback sentence so the body is never empty.
                body.Text = string.IsNullOrWhiteSpace(messageText) ? "No additional details are available." : messageText;
                Controls.Add(body);

                Panel accent = new Panel();
                accent.Left = 28;
                accent.Top = 188;
                accent.Width = 250;
                accent.Height = 2;
                // Red accent line for errors and warnings, green for success.
                accent.BackColor = isError ? Color.FromArgb(191, 70, 67) : Color.FromArgb(40, 181, 104);
                Controls.Add(accent);

                Button button = new Button();
                button.Left = 306;
                button.Top = 194;
                button.Width = 96;
                button.Height = 30;
                button.Font = CreateNoticeButtonFont();
                button.UseCompatibleTextRendering = true;
                button.Text = "OK";
                // With DialogResult set, clicking OK ends the ShowDialog call; AcceptButton lets
                // Enter do the same.
                button.DialogResult = DialogResult.OK;
                Controls.Add(button);
                AcceptButton = button;
                // The theme is applied last so it reaches every control added above; the tag
                // follows isError.
                InstallerTheme.Apply(this, isError ? "ERROR" : "COMPLETE");
            }

            private static Font CreateNoticeButtonFont() {
                // Uses the family from LoadButtonFontFamily when it returns one, choosing Regular
                // if the family has it and Bold otherwise. If it returns null, a font is requested
                // by name instead.
                FontFamily family = LoadButtonFontFamily();
                if (family != null) {
                    FontStyle style = family.IsStyleAvailable(FontStyle.Regular)
                        ? FontStyle.Regular
                        : FontStyle.Bold;
                    return new Font(family, 10f, style);
                }
                return new Font("Sansation", 10f, FontStyle.Regular);
            }
        }

    }
}
