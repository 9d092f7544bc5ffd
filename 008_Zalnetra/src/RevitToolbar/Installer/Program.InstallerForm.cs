/*
 * Declares the data contracts for Together agent health, enrollment requests and results, and
 * controller trust, plus the installer window that runs an install or an uninstall. In install
 * mode the window checks installation readiness on a worker thread when first shown and then every
 * three seconds, and enables the install button only while that check allows it. A click stops the
 * polling and runs the work on a worker task, whose log lines and progress reach the UI thread
 * through BeginInvoke. An unverified Together outcome is turned into an exception, and a failed
 * install restarts polling so the readiness strip reflects the failure.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Zalnetra.RevitToolbar.Installer
{
    internal static partial class Program
    {
        /// <summary>
        /// Data contract for an agent health report. Order fixes the member sequence the data
        /// contract serializer uses, and gaps in the numbers are allowed; members of incoming data
        /// not declared here are ignored, and declared members missing from the data keep their
        /// defaults.
        /// </summary>
        [DataContract]
        private sealed class TogetherAgentHealthResult
        {
            [DataMember(Order = 1)]
            public int SchemaVersion { get; set; }

            [DataMember(Order = 2)]
            public bool Healthy { get; set; }

            [DataMember(Order = 3)]
            public string ExecutablePath { get; set; }

            [DataMember(Order = 4)]
            public string Sha256 { get; set; }

            [DataMember(Order = 7)]
            public string ErrorCode { get; set; }

            [DataMember(Order = 9)]
            public DateTime CheckedUtc { get; set; }

            [DataMember(Order = 10)]
            public int ObservationSeconds { get; set; }

            [DataMember(Order = 11)]
            public int ProcessId { get; set; }
        }

        /// <summary>
        /// Plain holder, not a data contract, that pairs each captured value with a Had flag so an
        /// absent item can be told apart from an empty or null one.
        /// </summary>
        private sealed class TogetherAgentInstallSnapshot
        {
            public bool HadRunValue { get; set; }
            public string RunValue { get; set; }
            public bool HadShortcut { get; set; }
            public byte[] ShortcutBytes { get; set; }
            public bool HadEnrollment { get; set; }
            public byte[] EnrollmentBytes { get; set; }
        }

        /// <summary>
        /// Separate type so OnInstallClick can catch the administrator-approval case in its own
        /// clause, ahead of the general Exception handler.
        /// </summary>
        private sealed class TogetherFinalizationPendingException : Exception
        {
            public TogetherFinalizationPendingException(string message)
                : base(message)
            {
            }
        }

        /// <summary>
        /// Enrollment request contract; the numbered Order values set the member sequence when the
        /// request is serialized.
        /// </summary>
        [DataContract]
        private sealed class TogetherEnrollmentRequest
        {
            [DataMember(Order = 1)]
            public int SchemaVersion { get; set; }

            [DataMember(Order = 2)]
            public string EnrollmentId { get; set; }

            [DataMember(Order = 3)]
            public bool EnableTogether { get; set; }

            [DataMember(Order = 4)]
            public string FriendlyName { get; set; }

            /// <summary>
            /// With EmitDefaultValue false, a null key is left out of the serialized request
            /// entirely instead of being written as null.
            /// </summary>
            [DataMember(Order = 5, EmitDefaultValue = false)]
            public TogetherTrustedControllerKey TrustedControllerPublicKey { get; set; }

            [DataMember(Order = 6)]
            public bool CreateLocalControllerTrust { get; set; }

            [DataMember(Order = 7)]
            public bool EnableRevitLaunch { get; set; }

            [DataMember(Order = 8)]
            public int StartTimeoutSeconds { get; set; }
        }

        [DataContract]
        private sealed class TogetherTrustedControllerKey
        {
            [DataMember(Order = 1)]
            public string KeyId { get; set; }

            [DataMember(Order = 2)]
            public string Modulus { get; set; }

            [DataMember(Order = 3)]
            public string Exponent { get; set; }
        }

        /// <summary>
        /// Trust document carrying the same key fields as TogetherTrustedControllerKey, plus a
        /// schema version and a purpose string.
        /// </summary>
        [DataContract]
        private sealed class TogetherControllerTrustDocument
        {
            [DataMember(Order = 1)]
            public int SchemaVersion { get; set; }

            [DataMember(Order = 2)]
            public string Purpose { get; set; }

            [DataMember(Order = 3)]
            public string KeyId { get; set; }

            [DataMember(Order = 4)]
            public string Modulus { get; set; }

            [DataMember(Order = 5)]
            public string Exponent { get; set; }
        }

        /// <summary>
        /// Enrollment result contract; only these members are read, and any others in the incoming
        /// data are dropped.
        /// </summary>
        [DataContract]
        private sealed class TogetherEnrollmentResult
        {
            [DataMember(Order = 2)]
            public int Status { get; set; }

            [DataMember(Order = 4)]
            public string DeviceId { get; set; }

            [DataMember(Order = 5)]
            public string FriendlyName { get; set; }

            [DataMember(Order = 8)]
            public string ErrorCode { get; set; }

            [DataMember(Order = 9)]
            public string Message { get; set; }

            [DataMember(Order = 10)]
            public bool AgentHeartbeatVerified { get; set; }
        }

        private sealed partial class InstallerForm : Form
        {
            private readonly bool uninstallMode;

            private readonly TextBox logBox;

            private readonly Button installButton;

            private readonly Button closeButton;

            private readonly CheckBox trustPublisherCheckBox;

            private readonly CheckBox configureTogetherCheckBox;

            private readonly ZalnetraProgressIndicator progressIndicator;

            /// <summary>
            /// Guards queuedProgress and queuedProgressStatus, which UpdateProgress touches from
            /// the worker thread during an install.
            /// </summary>
            private readonly object progressSync = new object();

            /// <summary>
            /// Starts at -1, outside the clamped range, so the first report of 0 is never mistaken
            /// for a duplicate.
            /// </summary>
            private int queuedProgress = -1;

            private string queuedProgressStatus = string.Empty;

            /// <summary>
            /// Set for the whole install or uninstall; it blocks readiness refreshes and cancels
            /// attempts to close the window.
            /// </summary>
            private bool operationInProgress;

            private readonly InstallationReadinessIndicator readinessIndicator;

            private readonly Timer readinessTimer;

            /// <summary>
            /// Keeps timer ticks from starting a second readiness check while one is still awaiting
            /// its worker task.
            /// </summary>
            private bool checkingReadiness;

            /// <summary>
            /// Once set, RefreshReadiness returns at once, so a finished install is not overwritten
            /// by later checks.
            /// </summary>
            private bool installationCompleted;

            /// <summary>
            /// Guidance text from the last failed install; RefreshReadiness shows it as the
            /// readiness detail while installing is still allowed.
            /// </summary>
            private string installationFailure;

            public InstallerForm(bool uninstallMode)
            {
                this.uninstallMode = uninstallMode;
                Text = uninstallMode ? "Uninstall ZENTANOR | ZALNETRA Revit Center" : WindowTitle;
                ClientSize = new Size(620, 540);
                // Size already includes the borders derived from ClientSize, so the window cannot
                // be shrunk below its opening size.
                MinimumSize = Size;
                StartPosition = FormStartPosition.CenterScreen;
                ShowIcon = false;
                Font = new Font("Calibri", 10F, FontStyle.Regular, GraphicsUnit.Point);
                BackColor = InstallerTheme.WindowBackground;

                AnimatedPictureBox brandingPicture = new AnimatedPictureBox();
                brandingPicture.Left = 154;
                brandingPicture.Top = 28;
                brandingPicture.Width = 312;
                brandingPicture.Height = 56;
                brandingPicture.BackColor = BackColor;
                brandingPicture.InvertForLightTheme = InstallerTheme.IsLightTheme;
                brandingPicture.LoopPlayback = true;
                // One stopwatch drives both animated pictures, so their loops, pauses and
                // transitions stay in step.
                Stopwatch brandingClock = new Stopwatch();
                brandingPicture.PlaybackClock = brandingClock;
                brandingPicture.PlaybackDurationMilliseconds = 9240;
                brandingPicture.PlaybackPauseMilliseconds = 5000;
                brandingPicture.PlaybackTransitionMilliseconds = 900;
                brandingPicture.DrawerPlayback = true;
                brandingPicture.SetAnimatedImage(
                    LoadAnimation(),
                    new Rectangle(285, 244, 591, 111));
                Controls.Add(brandingPicture);

                AnimatedPictureBox poweredByPicture = new AnimatedPictureBox();
                poweredByPicture.Left = 226;
                poweredByPicture.Top = 92;
                poweredByPicture.Width = 168;
                poweredByPicture.Height = 48;
                poweredByPicture.BackColor = BackColor;
                poweredByPicture.InvertForLightTheme = InstallerTheme.IsLightTheme;
                poweredByPicture.LoopPlayback = true;
                poweredByPicture.PlaybackClock = brandingClock;
                poweredByPicture.PlaybackDurationMilliseconds = 9240;
                poweredByPicture.PlaybackPauseMilliseconds = 5000;
                poweredByPicture.PlaybackTransitionMilliseconds = 900;
                poweredByPicture.SlideWithDrawer = true;
                poweredByPicture.EnlargePoweredByCaption = true;
                poweredByPicture.SetAnimatedImage(
                    LoadPoweredByAnimation(),
                    new Rectangle(203, 32, 1766, 520));
                Controls.Add(poweredByPicture);

                // The shared clock starts only once the window is shown, so both animations begin
                // together from their first frame.
                Shown += delegate { brandingClock.Start(); };

                readinessIndicator = new InstallationReadinessIndicator();
                readinessIndicator.SetBounds(28, 158, 564, 32);
                readinessIndicator.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                // The readiness strip, the publisher checkbox and the pre-checked boxes are all
                // tied to install mode; uninstall mode hides or clears them.
                readinessIndicator.Visible = !uninstallMode;
                Controls.Add(readinessIndicator);

                Label summaryLabel = new Label();
                summaryLabel.Left = 28;
                summaryLabel.Top = 198;
                summaryLabel.Width = 564;
                summaryLabel.Height = 36;
                summaryLabel.Text = "Installs or updates ZENTANOR. The Revit ribbon includes direct engineering tools, product access, and the verified Update Center.";
                Controls.Add(summaryLabel);

                trustPublisherCheckBox = new CheckBox();
                trustPublisherCheckBox.Left = 28;
                trustPublisherCheckBox.Top = summaryLabel.Bottom;
                trustPublisherCheckBox.Width = 564;
                trustPublisherCheckBox.Height = 22;
                trustPublisherCheckBox.Text = "Trust ZALNETRA engineering for this Windows account";
                trustPublisherCheckBox.Checked = !uninstallMode;
                trustPublisherCheckBox.Visible = !uninstallMode;
                Controls.Add(trustPublisherCheckBox);

                configureTogetherCheckBox = new CheckBox();
                configureTogetherCheckBox.Left = 28;
                configureTogetherCheckBox.Top = 278;
                configureTogetherCheckBox.Width = 564;
                configureTogetherCheckBox.Height = 22;
                configureTogetherCheckBox.Text = "Enable Together and configure its Windows network access";
                configureTogetherCheckBox.Checked = !uninstallMode;
                // Starts hidden, yet it is checked in install mode, so its value still flows into
                // the Together options on each install.
                configureTogetherCheckBox.Visible = false;
                Controls.Add(configureTogetherCheckBox);

                progressIndicator = new ZalnetraProgressIndicator();
                progressIndicator.Left = 28;
                progressIndicator.Top = 258;
                progressIndicator.Width = 564;
                progressIndicator.Height = 44;
                progressIndicator.Visible = false;
                Controls.Add(progressIndicator);

                ListBox summaryBox = new ListBox();
                summaryBox.Left = 28;
                summaryBox.Top = 312;
                summaryBox.Width = 564;
                summaryBox.Height = 84;
                summaryBox.IntegralHeight = false;
                summaryBox.BorderStyle = BorderStyle.FixedSingle;
                summaryBox.SelectionMode = SelectionMode.None;
                summaryBox.HorizontalScrollbar = false;
                // Each non-empty line of the version summary becomes one list row; blank lines are
                // dropped by RemoveEmptyEntries.
                string[] summaryLines = GetVersionSummary().Split(
                    new[] { Environment.NewLine },
                    StringSplitOptions.RemoveEmptyEntries);
                summaryBox.Items.AddRange(summaryLines);
                Controls.Add(summaryBox);

                logBox = new TextBox();
                logBox.Left = 28;
                logBox.Top = 404;
                logBox.Width = 564;
                logBox.Height = 64;
                logBox.Multiline = true;
                logBox.ScrollBars = ScrollBars.Vertical;
                logBox.ReadOnly = true;
                Controls.Add(logBox);

                Label versionLabel = new Label();
                versionLabel.Left = 28;
                versionLabel.Top = 489;
                versionLabel.Width = 116;
                versionLabel.Height = 20;
                versionLabel.Text = "Version v0.20.155";
                Controls.Add(versionLabel);

                Button notesButton = new Button();
                notesButton.Left = 148;
                notesButton.Top = 482;
                notesButton.Width = 112;
                notesButton.Height = 30;
                notesButton.Font = CreateButtonFont();
                notesButton.UseCompatibleTextRendering = true;
                notesButton.Text = "What's New";
                notesButton.Click += delegate
                {
                    // The using block disposes the notes dialog once ShowDialog returns.
                    using (WhatsNewForm notes = new WhatsNewForm())
                    {
                        notes.ShowDialog(this);
                    }
                };
                Controls.Add(notesButton);

                installButton = new Button();
                installButton.Left = 348;
                installButton.Top = 482;
                installButton.Width = 136;
                installButton.Height = 30;
                installButton.Font = CreateButtonFont();
                installButton.UseCompatibleTextRendering = true;
                installButton.Text = uninstallMode ? "Uninstall" : "Install / Update";
                installButton.Click += OnInstallClick;
                Controls.Add(installButton);

                closeButton = new Button();
                closeButton.Left = 496;
                closeButton.Top = 482;
                closeButton.Width = 96;
                closeButton.Height = 30;
                closeButton.Font = CreateButtonFont();
                closeButton.UseCompatibleTextRendering = true;
                closeButton.Text = "Close";
                // Close raises FormClosing, which OnFormClosing cancels while an operation is
                // running.
                closeButton.Click += delegate { Close(); };
                Controls.Add(closeButton);

                FormClosing += OnFormClosing;

                InstallerTheme.Apply(this, uninstallMode ? "UNINSTALL" : "SETUP");
                // A Windows Forms timer, so Tick and the awaited continuation run on the UI thread
                // and may touch controls.
                readinessTimer = new Timer { Interval = 3000 };
                readinessTimer.Tick += async delegate { await RefreshReadiness().ConfigureAwait(true); };
                // Readiness polling starts only after the first check completes, and never in
                // uninstall mode.
                Shown += async delegate
                {
                    if (uninstallMode)
                    {
                        return;
                    }

                    await RefreshReadiness().ConfigureAwait(true);
                    readinessTimer.Start();
                };
                // The install button stays disabled until a readiness check reports that
                // installing is possible.
                if (!uninstallMode)
                {
                    installButton.Enabled = false;
                }
            }

            /// <summary>
            /// Runs CheckInstallationReadiness on a worker thread and resumes on the UI thread.
            /// After the await it re-checks disposal and operationInProgress, because an install
            /// may have started meanwhile. When installing is allowed, an incomplete legacy cleanup
            /// and then any earlier install failure are layered onto the message; the failure is
            /// applied last, so it wins when both hold. The install button always ends up following
            /// CanInstall.
            /// </summary>
            private async Task RefreshReadiness()
            {
                if (uninstallMode || checkingReadiness || operationInProgress || installationCompleted || IsDisposed)
                {
                    return;
                }

                checkingReadiness = true;
                try
                {
                    InstallationReadiness readiness = await Task
                        .Run(() => CheckInstallationReadiness())
                        .ConfigureAwait(true);
                    if (IsDisposed || operationInProgress)
                    {
                        return;
                    }

                    if (readiness.CanInstall &&
                        legacyCleanup != null &&
                        !legacyCleanup.Complete)
                    {
                        readiness.NeedsAttention = true;
                        readiness.Message = "Old component cleanup needs attention";
                        readiness.Detail = legacyCleanup.Summary;
                    }

                    if (readiness.CanInstall &&
                        !string.IsNullOrEmpty(installationFailure))
                    {
                        readiness.NeedsAttention = true;
                        readiness.Message = "Installation failed - retry or close";
                        readiness.Detail = installationFailure;
                    }

                    readinessIndicator.SetReadiness(readiness);
                    installButton.Enabled = readiness.CanInstall;
                }
                finally
                {
                    // Cleared in finally so a thrown check does not leave every later tick
                    // returning early.
                    checkingReadiness = false;
                }
            }

            /// <summary>
            /// The timer is not part of a components container, so the form has to dispose it
            /// explicitly.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing && readinessTimer != null)
                {
                    readinessTimer.Dispose();
                }

                base.Dispose(disposing);
            }

            /// <summary>
            /// Uses the loaded button font family at 10 pt, choosing Regular when it exists and
            /// Bold otherwise. When none loads, it falls back to the family by name, and GDI+
            /// substitutes a default font if that family is not installed.
            /// </summary>
            private Font CreateButtonFont()
            {
                FontFamily family = LoadButtonFontFamily();
                if (family != null)
                {
                    FontStyle style = family.IsStyleAvailable(FontStyle.Regular)
                        ? FontStyle.Regular
                        : FontStyle.Bold;
                    return new Font(family, 10F, style, GraphicsUnit.Point);
                }

                return new Font("Sansation", 10F, FontStyle.Regular, GraphicsUnit.Point);
            }

            /// <summary>
            /// Locks the inputs, stops polling and runs the install or uninstall on a worker task.
            /// In install mode the checkbox values are read on the UI thread before Task.Run,
            /// because controls must not be read from the worker. An unverified Together result is
            /// thrown, so every failure goes through one of the catch clauses. The finally block
            /// unlocks the inputs, and after a failed install it restarts polling, which may
            /// replace the readiness state the catch clause set.
            /// </summary>
            private async void OnInstallClick(object sender, EventArgs e)
            {
                installButton.Enabled = false;
                closeButton.Enabled = false;
                trustPublisherCheckBox.Enabled = false;
                configureTogetherCheckBox.Enabled = false;
                operationInProgress = true;
                readinessTimer.Stop();
                Cursor = Cursors.WaitCursor;
                try
                {
                    if (uninstallMode)
                    {
                        progressIndicator.Visible = false;
                        await Task.Run(delegate
                        {
                            Uninstall(AppendLog);
                        }).ConfigureAwait(true);
                    }
                    else
                    {
                        progressIndicator.SetProgress(0, "Installing ZENTANOR");
                        progressIndicator.Visible = true;
                        // Also records 0 with the default status as the last queued value, so an
                        // identical first report from the worker is dropped.
                        UpdateProgress(0, "Installing ZENTANOR");
                        bool trustPublisherCertificate = trustPublisherCheckBox.Checked;
                        TogetherEnrollmentOptions togetherOptions = new TogetherEnrollmentOptions(
                            configureTogetherCheckBox.Checked,
                            trustPublisherCertificate);
                        TogetherEnrollmentOutcome togetherOutcome = await Task.Run(
                            delegate
                            {
                                return InstallWithProgress(
                                    AppendLog,
                                    trustPublisherCertificate,
                                    togetherOptions,
                                    UpdateProgress);
                            }
                        ).ConfigureAwait(true);
                        if (!togetherOutcome.Verified)
                        {
                            // Finalization counts as pending only when Together and launch were
                            // both requested and the error code matches NotAdministratorError,
                            // ignoring case.
                            bool finalizationPending =
                                togetherOptions.EnableTogether &&
                                togetherOptions.EnableRevitLaunch &&
                                string.Equals(
                                    togetherOutcome.ErrorCode,
                                    NotAdministratorError,
                                    StringComparison.OrdinalIgnoreCase);
                            // With a blank Detail the message is a fixed sentence. Otherwise it is
                            // issueStart, the detail, and either issueFinish, PendingFixCommand
                            // and issueEnd when pending, or just issueEnd, all joined by new
                            // lines.
                            InvalidOperationException togetherFailure =
                                new InvalidOperationException(
                                    string.IsNullOrWhiteSpace(togetherOutcome.Detail)
                                        ? "ZENTANOR installed, but Together setup did not verify."
                                        : issueStart + Environment.NewLine +
                                          togetherOutcome.Detail +
                                          Environment.NewLine +
                                          (finalizationPending
                                              ? issueFinish + Environment.NewLine + PendingFixCommand + Environment.NewLine + issueEnd
                                              : issueEnd));
                            if (finalizationPending)
                            {
                                throw new TogetherFinalizationPendingException(
                                    togetherFailure.Message);
                            }

                            throw togetherFailure;
                        }
                    }
                    installationCompleted = true;
                    readinessTimer.Stop();
                    // The button was disabled at the start and nothing on the success path
                    // re-enables it, so it stays disabled and reads "Completed".
                    installButton.Text = "Completed";
                    AppendLog(issueStart);
                    AppendLog(RelaunchRevitMessage);
                    AppendLog(issueFinish);
                    AppendLog(uninstallMode ? "ZENTANOR uninstall complete." : "ZENTANOR installation complete.");
                }
                catch (TogetherFinalizationPendingException exception)
                {
                    // Administrator-approval case. It re-enables the button for a retry, keeps the
                    // current progress value and stores multi-line guidance with the fix command.
                    // Unlike the general clause, it shows no message box.
                    installationCompleted = false;
                    installButton.Enabled = true;
                    progressIndicator.SetProgress(progressIndicator.Value, "ZENTANOR installed - Together needs one fix");
                    installationFailure =
                        "ZENTANOR installed, but Together finalization needs administrator approval.\r\n" +
                        "Click Install / Update again and grant administrator rights, or run this once from an elevated PowerShell:\r\n" +
                        PendingFixCommand;
                    AppendLog(issueStart);
                    AppendLog(exception.Message);
                    AppendLog(issueFinish);
                    readinessIndicator.SetReadiness(new InstallationReadiness(
                        false,
                        "Old component cleanup needs attention",
                        exception.Message.Split(new[] { Environment.NewLine }, StringSplitOptions.None)[0],
                        InstalledVersionText(installed),
                        false));
                    Log("Together finalization pending: " + exception.Message);
                }
                catch (Exception exception)
                {
                    installationCompleted = false;
                    installButton.Enabled = true;
                    progressIndicator.SetProgress(progressIndicator.Value, "Installation failed - retry or close");
                    if (!uninstallMode)
                    {
                        // Only the first line of the message is kept, so the readiness detail
                        // stays to one line; the full exception text goes to Log.
                        installationFailure = exception.Message.Split(
                            new[] { Environment.NewLine },
                            StringSplitOptions.None)[0];
                        readinessIndicator.SetReadiness(new InstallationReadiness(
                            false,
                            "Installation failed - retry or close",
                            installationFailure,
                            InstalledVersionText(installed),
                            false));
                    }
                    AppendLog(issueStart);
                    AppendLog(exception.Message);
                    AppendLog(issueFinish);
                    Log(exception.ToString());
                    MessageBox.Show(this, exception.Message, "ZENTANOR issue", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    operationInProgress = false;
                    // In uninstall mode the checkboxes stay disabled after the operation ends.
                    trustPublisherCheckBox.Enabled = !uninstallMode;
                    configureTogetherCheckBox.Enabled = !uninstallMode;
                    closeButton.Enabled = true;
                    Cursor = Cursors.Default;
                    if (!uninstallMode)
                    {
                        // Cleared after every install-mode attempt, whether it succeeded or
                        // failed.
                        projectPortalAccessCanChange = false;
                        if (!installationCompleted)
                        {
                            // operationInProgress is already false at this point, so the immediate
                            // refresh passes its guard and replaces the readiness state that the
                            // catch clause set.
                            readinessTimer.Start();
                            await RefreshReadiness().ConfigureAwait(true);
                        }
                    }
                }
            }

            /// <summary>
            /// The close button is disabled during an operation, so this covers the title-bar close
            /// button and the keyboard shortcut. The window stays open until the worker task
            /// returns and the finally block has run.
            /// </summary>
            private void OnFormClosing(object sender, FormClosingEventArgs e)
            {
                if (operationInProgress)
                {
                    e.Cancel = true;
                }
            }

            /// <summary>
            /// Safe to call from the worker thread. Off the UI thread it re-posts itself through
            /// BeginInvoke without waiting, and it returns early on a disposed form, where
            /// BeginInvoke would throw. Moving the caret to the end before scrolling keeps the
            /// newest line in view.
            /// </summary>
            private void AppendLog(string message)
            {
                if (IsDisposed || Disposing)
                {
                    return;
                }

                if (InvokeRequired)
                {
                    BeginInvoke(new Action<string>(AppendLog), message);
                    return;
                }

                logBox.AppendText(message + Environment.NewLine);
                logBox.SelectionStart = logBox.TextLength;
                logBox.ScrollToCaret();
            }

            private void UpdateProgress(int value, string status)
            {
                // Clamps to 0..100 (e.g. 120 becomes 100 and -5 becomes 0). A blank status falls
                // back to "Installing ZENTANOR".
                int normalized = Math.Max(0, Math.Min(100, value));
                string normalizedStatus = string.IsNullOrWhiteSpace(status)
                    ? "Installing ZENTANOR"
                    : status.Trim();
                // Skips a report equal to the last queued one; for example, a second (40,
                // "Copying") returns here. The status comparison is ordinal and made after
                // trimming.
                lock (progressSync)
                {
                    if (queuedProgress == normalized &&
                        string.Equals(
                            queuedProgressStatus,
                            normalizedStatus,
                            StringComparison.Ordinal))
                    {
                        return;
                    }

                    queuedProgress = normalized;
                    queuedProgressStatus = normalizedStatus;
                }

                // The dedupe values are still recorded even when the form is gone; only the UI
                // update is skipped.
                if (IsDisposed || Disposing)
                {
                    return;
                }

                if (InvokeRequired)
                {
                    BeginInvoke(new Action<int, string>(ApplyProgress), normalized, normalizedStatus);
                    return;
                }

                ApplyProgress(normalized, normalizedStatus);
            }

            /// <summary>
            /// Checks disposal again, because a call posted through BeginInvoke runs later and the
            /// form may have closed in between.
            /// </summary>
            private void ApplyProgress(int value, string status)
            {
                if (IsDisposed || Disposing)
                {
                    return;
                }

                progressIndicator.SetProgress(value, status);
            }
        }
    }
}
