/*
 * Lets the user check for and apply two kinds of update: tool updates applied inside the running
 * Revit session, and core application updates installed through a downloaded and verified
 * installer. Slow work (tool checks, tool staging and installer downloads) runs on thread-pool
 * threads. These threads only write volatile fields, and a 250 ms WinForms timer on the UI thread
 * polls those fields in a fixed priority order to drive the labels, buttons and progress bar.
 * Applying staged tools and reloading tools go through the requestRevitAction callback, which
 * schedules the work with the host. toolResultGate and toolsClosed make sure that a staged tool
 * offer arriving during or after disposal is cancelled and disposed rather than kept.
 */
using System;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Zalnetra.QuasaLin.AccessControl;
using Zalnetra.QuasaLin.ModuleHost.Native;
using Timer = System.Windows.Forms.Timer;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// UI controls and plain flags belong to the UI thread. The volatile fields are the only
    /// channel by which the worker delegates report back.
    /// </summary>
    internal sealed class ZalnetraUpdateCenterForm : Form
    {
        /// <summary>
        /// Resolved once in the constructor and never changed, so switching modes does not change
        /// the channel. CreateToolUpdater maps "stable" to Production and any other value to
        /// Review.
        /// </summary>
        private readonly string updateChannel;
        private readonly Label installedToolsValue;
        private readonly Label statusValue;
        private readonly RichTextBox releaseNotes;
        private readonly ProgressBar progressBar;
        private readonly Button checkButton;
        private readonly Button reloadToolsButton;
        private readonly Button updateButton;
        private readonly Timer stateTimer;
        /// <summary>
        /// Starts at -1 so the first snapshot read is applied unless its Revision is also -1. After
        /// that, a snapshot is applied only when its revision changes.
        /// </summary>
        private int lastRevision = -1;
        /// <summary>
        /// Set to true on the UI thread before a worker is queued, and set back to false in the
        /// worker's finally block. It doubles as the busy guard for both core downloads and tool
        /// staging.
        /// </summary>
        private volatile bool downloading;
        /// <summary>
        /// Written by download or staging progress callbacks, and copied into the progress bar by
        /// the timer after clamping to 0–100.
        /// </summary>
        private volatile int downloadPercent;
        /// <summary>
        /// Worker exception message; the timer consumes it once and then clears it.
        /// </summary>
        private volatile string downloadError;
        /// <summary>
        /// Path handed over by the core download worker. The timer moves it into verifiedInstaller
        /// and sets this field to null.
        /// </summary>
        private volatile string downloadedInstaller;
        /// <summary>
        /// A non-null value switches the Update button to launching the installer and stops
        /// snapshot polling in the timer. Any BeginCheck call that gets past the applyingTools
        /// guard clears it.
        /// </summary>
        private string verifiedInstaller;
        /// <summary>
        /// Receives an action to run in the host's context and returns false when the request is
        /// not accepted. Callers reset their busy flags on false.
        /// </summary>
        private readonly Func<Action, bool> requestRevitAction;
        /// <summary>
        /// Shared guard for applying staged tools and reloading tools, so only one of them is
        /// pending with the host at a time.
        /// </summary>
        private bool applyingTools;
        /// <summary>
        /// Cancelled in Dispose so a pending installer launch ends with OperationCanceledException
        /// instead of touching a closed form.
        /// </summary>
        private readonly CancellationTokenSource installerLaunchStop = new CancellationTokenSource();
        private bool launchingInstaller;
        private readonly RadioButton toolsMode;
        private readonly RadioButton coreMode;
        /// <summary>
        /// Replaced for each tool check or staging run by BeginToolOperation. Dispose cancels only
        /// the current one.
        /// </summary>
        private CancellationTokenSource toolCancellation;
        /// <summary>
        /// The worker sets either Offer or Error, never both. Publishing them together as one
        /// object lets the timer read a consistent pair.
        /// </summary>
        private sealed class ToolCheckResult { internal ZentanorToolUpdateOffer Offer; internal string Error; }
        private volatile ToolCheckResult toolCheckResult;
        /// <summary>
        /// Stored by the staging worker and by ApplyStagedTools under toolResultGate. The timer
        /// reads it without the lock, and only to decide whether to request an apply.
        /// </summary>
        private volatile ZentanorToolUpdateOffer stagedTools;
        /// <summary>
        /// When true, the timer does nothing except poll publish readiness until it leaves Pending.
        /// </summary>
        private bool waitingForPublishRestore;
        private readonly object toolResultGate = new object();
        /// <summary>
        /// Set under toolResultGate in Dispose. After that, a newly staged offer is cancelled and
        /// disposed instead of being stored.
        /// </summary>
        private bool toolsClosed;
        /// <summary>
        /// The null check keeps this from throwing if it is read before toolsMode is assigned in
        /// the constructor.
        /// </summary>
        private bool ToolMode { get { return toolsMode != null && toolsMode.Checked; } }
        private bool checkingTools;
        private readonly Button detailsButton;
        private readonly Button accountButton;
        private readonly TableLayoutPanel detailsPanel;
        private readonly Label note;
        /// <summary>
        /// Offer from the last successful tool check. BeginToolUpdate stages only this offer, so a
        /// tool update needs a completed check first.
        /// </summary>
        private ZentanorToolUpdateOffer toolOffer;

        /// <summary>
        /// Builds the whole layout and attaches handlers. The first check and the timer wait for
        /// Shown, so no polling or checking happens before the window exists.
        /// </summary>
        public ZalnetraUpdateCenterForm(Func<Action, bool> requestRevitAction)
        {
            if (requestRevitAction == null) throw new ArgumentNullException("requestRevitAction");
            this.requestRevitAction = requestRevitAction;

            updateChannel = ResolveUpdateChannel();
            Text = "ZENTANOR Update Center | 0.20.155";
            ClientSize = new Size(640, 560);
            MinimumSize = new Size(608, 552);
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "Update Center", true);

            var root = new TableLayoutPanel();
            root.Left = 1;
            root.Top = 1;
            root.Width = ClientSize.Width - 2;
            // Keeps a 1 px inset on every side and leaves a 48 px band free below the layout.
            // Anchoring on all four sides then keeps those gaps when the form is resized.
            root.Height = ClientSize.Height - 48 - 2;
            root.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            root.Padding = new Padding(28);
            root.ColumnCount = 1;
            root.RowCount = 7;
            root.AutoScroll = true;
            root.Margin = Padding.Empty;
            TableLayoutPanel scrollable = root;
            scrollable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Row heights in order: title 40, mode 40, status 48, note 40, progress 16, details
            // takes the remaining percent, actions 40. The Controls.Add row indexes 0–6 below rely
            // on this order.
            foreach (float height in new[] { 40F, 40F, 48F, 40F, 16F })
                scrollable.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            scrollable.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            scrollable.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));

            var titleBand = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 0, 0, 8)
            };
            titleBand.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            titleBand.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128F));
            titleBand.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Label headerTitle = CreateBodyLabel("ZENTANOR v0.20.155", 0, 0, 0);
            headerTitle.Dock = DockStyle.Fill;
            headerTitle.TextAlign = ContentAlignment.MiddleLeft;
            titleBand.Controls.Add(headerTitle, 0, 0);
            accountButton = CreateButton("Account", 0, 0, 128);
            accountButton.Dock = DockStyle.Fill;
            accountButton.Margin = new Padding(8, 0, 0, 0);
            // The account dialog is modal to this form and disposed when it closes.
            accountButton.Click += delegate { using (var account = new ZentanorAccountForm(null)) account.ShowDialog(this); };
            titleBand.Controls.Add(accountButton, 1, 0);
            scrollable.Controls.Add(titleBand, 0, 0);

            var modeBand = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 0, 0, 8)
            };
            modeBand.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            modeBand.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            toolsMode = CreateMode("Tools", 0, 0); coreMode = CreateMode("ZENTANOR application", 0, 0);
            toolsMode.Dock = coreMode.Dock = DockStyle.Fill; toolsMode.Margin = new Padding(0, 0, 4, 0); coreMode.Margin = new Padding(4, 0, 0, 0);
            // Any stored target other than "core" selects Tools. The CheckedChanged handlers are
            // attached later, so this initial setting starts no check.
            coreMode.Checked = ZalnetraProductInfo.GetUpdateTarget() == "core"; toolsMode.Checked = !coreMode.Checked;
            PaintMode(toolsMode); PaintMode(coreMode);
            modeBand.Controls.Add(toolsMode, 0, 0); modeBand.Controls.Add(coreMode, 1, 0); scrollable.Controls.Add(modeBand, 0, 1);

            statusValue = CreateBodyLabel("Checking for updates...", 0, 0, 0);
            statusValue.Dock = DockStyle.Fill;
            statusValue.Margin = new Padding(0, 0, 0, 8);
            statusValue.TextAlign = ContentAlignment.MiddleLeft;
            scrollable.Controls.Add(statusValue, 0, 2);

            note = CreateBodyLabel(string.Empty, 0, 0, 0);
            note.Dock = DockStyle.Fill;
            note.Margin = new Padding(0, 0, 0, 8);
            scrollable.Controls.Add(note, 0, 3);

            progressBar = new ProgressBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100, Visible = false, Margin = new Padding(0, 0, 0, 8) };
            scrollable.Controls.Add(progressBar, 0, 4);

            var detailsHost = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0, 0, 0, 8) };
            detailsHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            detailsHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            detailsHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            detailsButton = CreateButton("Details", 0, 0, 128);
            detailsButton.Margin = Padding.Empty;
            // A single button toggles the panel; ShowDetails keeps the caption in step with the
            // panel's visibility.
            detailsButton.Click += delegate { ShowDetails(!detailsPanel.Visible); };
            detailsHost.Controls.Add(detailsButton, 0, 0);
            detailsPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                Visible = false,
                Margin = Padding.Empty
            };
            detailsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            detailsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            detailsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            detailsPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            detailsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            installedToolsValue = CreateBodyLabel("Unavailable", 0, 0, 0);
            installedToolsValue.Dock = DockStyle.Fill;
            Label installedToolsLabel = CreateBodyLabel("Installed tools", 0, 0, 0);
            installedToolsLabel.Dock = DockStyle.Fill;
            detailsPanel.Controls.Add(installedToolsLabel, 0, 0);
            detailsPanel.Controls.Add(installedToolsValue, 1, 0);
            releaseNotes = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                DetectUrls = false,
                BorderStyle = BorderStyle.FixedSingle,
                ScrollBars = RichTextBoxScrollBars.Vertical,
                Margin = Padding.Empty,
                Text = "Connecting to the Veritek update service..."
            };
            detailsPanel.Controls.Add(releaseNotes, 0, 1);
            // Release notes span both columns, while the row above holds a label/value pair and
            // the row below holds two buttons.
            detailsPanel.SetColumnSpan(releaseNotes, 2);
            Button website = CreateButton("Website", 0, 0, 0);
            website.Dock = DockStyle.Fill;
            website.Margin = new Padding(0, 8, 4, 0);
            website.Click += OnWebsiteClick;
            detailsPanel.Controls.Add(website, 0, 2);
            reloadToolsButton = CreateButton("Reload tools", 0, 0, 0);
            reloadToolsButton.Dock = DockStyle.Fill;
            reloadToolsButton.Margin = new Padding(4, 8, 0, 0);
            reloadToolsButton.Click += OnReloadToolsClick;
            detailsPanel.Controls.Add(reloadToolsButton, 1, 2);
            detailsHost.Controls.Add(detailsPanel, 0, 1);
            scrollable.Controls.Add(detailsHost, 0, 5);

            var actions = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 5,
                RowCount = 1,
                Margin = Padding.Empty
            };
            // Columns 0, 2 and 4 each take a third of the width for the buttons, and columns 1 and
            // 3 are fixed 8 px gaps. That is why the buttons below are added at column i * 2.
            for (int i = 0; i < 5; i++)
                actions.ColumnStyles.Add(new ColumnStyle(i % 2 == 0 ? SizeType.Percent : SizeType.Absolute, i % 2 == 0 ? 33.333332F : 8F));

            checkButton = CreateButton("Check", 0, 0, 0);
            checkButton.Click += delegate { BeginCheck(); };
            updateButton = CreateButton("Update", 0, 0, 0);
            updateButton.Enabled = false;
            updateButton.Click += OnUpdateClick;
            Button closeButton = CreateButton("Close", 0, 0, 0);
            closeButton.Click += delegate { Close(); };
            // With CancelButton set to this button, Escape closes the form as well as a click
            // does.
            closeButton.DialogResult = DialogResult.Cancel;
            Button[] actionButtons = new[] { checkButton, updateButton, closeButton };
            for (int i = 0; i < actionButtons.Length; i++)
            {
                actionButtons[i].Dock = DockStyle.Fill;
                actionButtons[i].Margin = Padding.Empty;
                actions.Controls.Add(actionButtons[i], i * 2, 0);
            }
            scrollable.Controls.Add(actions, 0, 6);

            Controls.Add(root);
            root.SendToBack();
            CancelButton = closeButton;
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleNote(note);
            RefreshInstalledToolsVersion();
            UpdateModeNote();
            // Switching modes raises CheckedChanged on both buttons, but only the one becoming
            // checked starts a check, so one switch gives one check. IsHandleCreated keeps a
            // change made before the window exists from starting a check.
            toolsMode.CheckedChanged += delegate { if (IsHandleCreated && toolsMode.Checked) BeginCheck(); UpdateModeNote(); };
            coreMode.CheckedChanged += delegate { if (IsHandleCreated && coreMode.Checked) BeginCheck(); UpdateModeNote(); };
            // Any status text containing "failed" or "could not", in any case, opens the details
            // panel. For example, "Could not check for updates." lowercases to text containing
            // "could not".
            statusValue.TextChanged += delegate
            {
                string legacy = statusValue.Text.ToLowerInvariant();
                if (legacy.Contains("failed") || legacy.Contains("could not"))
                    ShowDetails(true);
            };

            // At 250 ms, worker results show up in the UI within about a quarter second of being
            // written.
            stateTimer = new Timer { Interval = 250 };
            stateTimer.Tick += OnStateTimerTick;
            Shown += delegate
            {
                stateTimer.Start();
                BeginCheck();
            };
        }

        private void ShowDetails(bool visible)
        {
            detailsPanel.Visible = visible;
            detailsButton.Text = visible ? "Hide details" : "Details";
        }

        private void UpdateModeNote()
        {
            note.Text = ToolMode
                ? "Tool updates apply in the current Revit session."
                : "The installer checks whether Revit needs to close. Updated ZENTANOR loads when Revit opens again.";
        }

        /// <summary>
        /// Cleans up in an order that lets late workers see the form as closed. The installer
        /// launch is cancelled, the timer stops, toolsClosed is set, and any staged offer has its
        /// prepared publish cancelled before the tool operation token is cancelled.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Skipped once the form is disposed, so a repeated Dispose call does not cancel a
            // source that was already disposed.
            if (disposing && !IsDisposed)
            {
                installerLaunchStop.Cancel();
                installerLaunchStop.Dispose();
            }
            if (disposing && stateTimer != null)
            {
                stateTimer.Stop();
                stateTimer.Dispose();
            }
            if (disposing)
            {
                lock (toolResultGate)
                {
                    toolsClosed = true;
                    if (stagedTools != null)
                    {
                        // The finally block disposes and clears the offer even if cancelling the
                        // prepared publish throws.
                        try { ZentanorNativeRuntime.CancelPreparedToolsPublish(stagedTools); }
                        finally { stagedTools.Dispose(); stagedTools = null; }
                    }
                }
            }
            if (disposing && toolCancellation != null)
            {
                toolCancellation.Cancel();
                toolCancellation.Dispose();
                toolCancellation = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The guards run in a set order. A pending apply blocks everything. Otherwise
        /// verifiedInstaller is dropped, which resumes snapshot polling, even when a running check
        /// or download then stops the rest. The core path only starts the service check; its result
        /// comes back through snapshots read by the timer.
        /// </summary>
        private void BeginCheck()
        {
            if (applyingTools) return;
            verifiedInstaller = null;
            if (checkingTools || downloading) return;
            // Persists the chosen mode, so the next time the form opens it starts in the same
            // mode.
            ZalnetraProductInfo.SetUpdateTarget(ToolMode ? "tools" : "core");
            updateButton.Text = "Update";
            UpdateModeNote();
            if (ToolMode) { BeginToolCheck(); return; }
            if (downloading) return;
            statusValue.Text = "Checking for updates...";
            releaseNotes.Text = "Connecting to the Veritek update service...";
            updateButton.Enabled = false;
            checkButton.Enabled = false;
            ZalnetraUpdateService.BeginCheck(updateChannel);
        }

        /// <summary>
        /// Handles at most one state per tick, in this priority: publish restore wait, tool check
        /// result, staged tools ready to apply, busy, download progress, verified installer,
        /// download error, then the core snapshot. Each branch returns so that a lower state cannot
        /// overwrite what a higher one showed.
        /// </summary>
        private void OnStateTimerTick(object sender, EventArgs e)
        {
            if (IsDisposed || Disposing) return;
            if (waitingForPublishRestore)
            {
                var readiness = ZentanorNativeRuntime.ManagedPublishReadiness();
                // While readiness is Pending, the tick ends here and the next tick polls again.
                if (readiness == Zalnetra.QuasaLin.Modules.ZentanorCommandReadiness.Pending) return;
                waitingForPublishRestore = false;
                statusValue.Text = readiness == Zalnetra.QuasaLin.Modules.ZentanorCommandReadiness.Ready
                    ? "Tool update failed. Previous Publish is ready."
                    : "Tool update failed. Previous Publish is unavailable.";
                SetToolBusy(false);
                updateButton.Enabled = true;
                return;
            }
            if (toolCheckResult != null)
            {
                // Takes the reference and clears the field in one step, so each result is handled
                // once even though the worker keeps no other signal.
                var result = toolCheckResult; toolCheckResult = null;
                checkingTools = false; SetToolBusy(false);
                if (result.Error != null) { toolOffer = null; statusValue.Text = "Could not check for updates."; releaseNotes.Text = result.Error; updateButton.Enabled = false; return; }
                try
                {
                    bool available;
                    releaseNotes.Text = ZentanorNativeRuntime.DescribeToolUpdate(result.Offer, out available);
                    toolOffer = result.Offer; statusValue.Text = available ? "Tool update available." : "Tools are up to date.";
                    // When nothing is available, a fixed message replaces the text from
                    // DescribeToolUpdate.
                    if (!available) releaseNotes.Text = "No tool updates available.";
                    updateButton.Enabled = available;
                }
                catch (Exception exception) { toolOffer = null; statusValue.Text = "Tool update check failed."; releaseNotes.Text = exception.Message; updateButton.Enabled = false; }
                return;
            }
            // Staging has finished (downloading is false) and nothing is applying yet. If the host
            // rejects the request, applyingTools is reset while stagedTools stays set, so the next
            // tick asks again about 250 ms later.
            if (stagedTools != null && !downloading && !applyingTools)
            {
                applyingTools = true;
                statusValue.Text = "Tools verified. Waiting for Revit...";
                if (!requestRevitAction(ApplyStagedTools)) applyingTools = false;
                return;
            }
            if (checkingTools || applyingTools) return;
            // The worker's percentage is clamped again here, so a stray value cannot throw when
            // assigned to the 0–100 progress bar.
            if (downloading) { progressBar.Value = Math.Max(0, Math.Min(100, downloadPercent)); return; }
            if (downloadedInstaller != null)
            {
                // Moving the path into verifiedInstaller makes this branch run once. From then on
                // the snapshot branch is skipped until a new check clears verifiedInstaller.
                verifiedInstaller = downloadedInstaller; downloadedInstaller = null;
                progressBar.Value = 100;
                statusValue.Text = "Verified. Ready to install when you are ready.";
                updateButton.Text = "Install Core";
                updateButton.Enabled = true;
                SetToolBusy(false);
                return;
            }
            // Read once into a local so the check and the use see the same value of the volatile
            // field.
            string error = downloadError;
            if (error != null)
            {
                downloadError = null;
                progressBar.Visible = false;
                releaseNotes.Text = error;
                ShowDetails(true);
                statusValue.Text = "Update failed. Please check the details.";
                updateButton.Enabled = true;
                checkButton.Enabled = true;
                SetToolBusy(false);
                if (ToolMode) { releaseNotes.Text = error; statusValue.Text = "Tool update failed. Installed tools retained."; }
                return;
            }
            // Core snapshots are ignored in tool mode and while an installer is verified, so the
            // install button state is not overwritten.
            if (ToolMode) return;
            if (verifiedInstaller != null) return;
            ZalnetraUpdateSnapshot snapshot = ZalnetraUpdateService.GetSnapshot();
            // Unchanged revisions are skipped, so a snapshot is applied only once, not on every
            // tick.
            if (snapshot.Revision == lastRevision) return;
            lastRevision = snapshot.Revision;
            ApplySnapshot(snapshot);
        }

        /// <summary>
        /// Maps a service snapshot to the UI. Check stays disabled only while the service is
        /// checking. A snapshot with no manifest leaves the status and notes as they were.
        /// </summary>
        private void ApplySnapshot(ZalnetraUpdateSnapshot snapshot)
        {
            checkButton.Enabled = snapshot.Status != ZalnetraUpdateStatus.Checking;
            if (snapshot.Status == ZalnetraUpdateStatus.Checking)
            {
                statusValue.Text = "Checking for updates...";
                return;
            }
            if (snapshot.Status == ZalnetraUpdateStatus.Error)
            {
                statusValue.Text = "Could not check for updates.";
                releaseNotes.Text = snapshot.ErrorMessage;
                updateButton.Enabled = false;
                return;
            }

            ZalnetraUpdateManifest manifest = snapshot.Manifest;
            if (manifest == null) return;
            if (snapshot.Status == ZalnetraUpdateStatus.Available)
            {
                statusValue.Text = "Core update available.";
                releaseNotes.Text = BuildReleaseNotes(manifest);
                updateButton.Enabled = true;
            }
            else
            {
                statusValue.Text = "Core is up to date.";
                releaseNotes.Text = "No core updates available.";
                updateButton.Enabled = false;
            }
        }

        /// <summary>
        /// Has three paths, picked in order: launch a verified installer, stage a tool update, or
        /// start a core installer download. The busy guards keep a second click from overlapping
        /// any of them.
        /// </summary>
        private async void OnUpdateClick(object sender, EventArgs e)
        {
            if (applyingTools) return;
            if (downloading) return;
            if (launchingInstaller) return;
            if (verifiedInstaller != null)
            {
                launchingInstaller = true;
                // The timer stays stopped during the launch, so polling cannot re-enable buttons
                // or change the status while the await is pending.
                stateTimer.Stop();
                updateButton.Enabled = checkButton.Enabled = false;
                statusValue.Text = "Rechecking the selected application release...";
                try
                {
                    await ZalnetraUpdateService.LaunchInstallerAsync(verifiedInstaller, installerLaunchStop.Token);
                    if (!IsDisposed) Close();
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception exception)
                {
                    if (!IsDisposed) statusValue.Text = exception.Message;
                }
                finally
                {
                    launchingInstaller = false;
                    if (!IsDisposed)
                    {
                        updateButton.Enabled = checkButton.Enabled = true;
                        stateTimer.Start();
                    }
                }
                return;
            }
            if (ToolMode) { BeginToolUpdate(); return; }
            ZalnetraUpdateSnapshot snapshot = ZalnetraUpdateService.GetSnapshot();
            // Re-reads the snapshot at click time and does nothing unless an update is still
            // available with a manifest.
            if (snapshot.Status != ZalnetraUpdateStatus.Available || snapshot.Manifest == null) return;

            downloading = true;
            SetToolBusy(true);
            downloadPercent = 0;
            progressBar.Value = 0;
            progressBar.Visible = true;
            statusValue.Text = "Downloading and verifying the installer...";
            updateButton.Enabled = false;
            checkButton.Enabled = false;

            ZalnetraUpdateManifest manifest = snapshot.Manifest;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    downloadedInstaller = ZalnetraUpdateService.DownloadAndVerifyInstaller(
                        manifest,
                        delegate(long current, long total)
                        {
                            // Uses long arithmetic so large byte counts do not overflow. For
                            // example, current 512 of total 2048 gives 25. A total of 0 or less
                            // reports 0, and the result is capped at 100.
                            downloadPercent = total <= 0 ? 0 : (int)Math.Min(100L, current * 100L / total);
                        });
                }
                catch (Exception exception)
                {
                    downloadError = exception.Message;
                }
                finally
                {
                    // Cleared after downloadedInstaller or downloadError is written. The timer
                    // checks downloading first, so once it sees false, the result is already in
                    // place.
                    downloading = false;
                }
            });
        }

        /// <summary>
        /// Runs when the host executes the requested action. It takes the staged offer under the
        /// lock, so the same offer is not applied twice. If the offer comes back as closed, it is
        /// staged again for a later attempt, unless the form has closed in the meantime.
        /// </summary>
        private void ApplyStagedTools()
        {
            if (IsDisposed || Disposing) return;
            try
            {
                ZentanorToolUpdateOffer offer;
                lock (toolResultGate) { offer = stagedTools; stagedTools = null; }
                string detail; bool closed; bool publish;
                bool updated;
                try
                {
                    // If this throws, the offer is disposed here, and the exception goes to the
                    // outer catch, which shows its message.
                    updated = ZentanorNativeRuntime.ApplyToolUpdate(offer, out detail, out closed, out publish, true);
                }
                catch
                {
                    if (offer != null) offer.Dispose();
                    throw;
                }
                // When closed is reported, the offer is put back into stagedTools, and the timer
                // requests another apply on a later tick. If Dispose has already set toolsClosed,
                // the offer is cancelled and disposed instead.
                if (closed)
                {
                    lock (toolResultGate)
                    {
                        if (toolsClosed)
                        {
                            try { ZentanorNativeRuntime.CancelPreparedToolsPublish(offer); }
                            finally { offer.Dispose(); }
                        }
                        else
                            stagedTools = offer;
                    }
                    statusValue.Text = detail; return;
                }
                if (offer != null) offer.Dispose();
                // Tool availability is rechecked only when the update applied and no restart is
                // pending.
                if (updated && !ZentanorNativeRuntime.RestartRequired) ZalnetraUpdateService.BeginToolAvailabilityCheck(true);
                RefreshInstalledToolsVersion();
                // The status is chosen in order: "Tools updated." when the update applied, else
                // "Revit restart required." when a restart is needed, else "Tool update not
                // applied."
                statusValue.Text = updated ? "Tools updated." : ZentanorNativeRuntime.RestartRequired ? "Revit restart required." : "Tool update not applied.";
                releaseNotes.Text = detail;
                // After a failure, Update stays enabled so the user can retry. After success it is
                // disabled.
                updateButton.Enabled = !updated;
                if (!updated && publish && !ZentanorNativeRuntime.RestartRequired)
                {
                    var readiness = ZentanorNativeRuntime.ManagedPublishReadiness();
                    // A Pending readiness hands control to the timer's first branch, which keeps
                    // polling until the previous Publish is ready or unavailable.
                    waitingForPublishRestore = readiness == Zalnetra.QuasaLin.Modules.ZentanorCommandReadiness.Pending;
                    statusValue.Text = waitingForPublishRestore
                        ? "Tool update failed. Verifying previous Publish."
                        : readiness == Zalnetra.QuasaLin.Modules.ZentanorCommandReadiness.Ready
                            ? "Tool update failed. Previous Publish is ready."
                            : "Tool update failed. Previous Publish is unavailable.";
                    if (waitingForPublishRestore) updateButton.Enabled = false;
                }
            }
            catch (Exception exception)
            {
                statusValue.Text = exception.Message;
                updateButton.Enabled = false;
            }
            finally
            {
                applyingTools = false;
                progressBar.Visible = false;
                // The mode and check controls stay disabled while an offer is re-staged or a
                // publish restore is pending, and are released otherwise.
                SetToolBusy(stagedTools != null || waitingForPublishRestore);
            }
        }

        /// <summary>
        /// Button-style radio buttons. The left and top values are overridden once the caller docks
        /// them.
        /// </summary>
        private RadioButton CreateMode(string text, int left, int top)
        {
            RadioButton button = new RadioButton { Text = text, Left = left, Top = top, Width = 112, Height = 30, Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false };
            return button;
        }

        private void PaintMode(RadioButton button)
        {
            // Custom painting so the checked state and disabled text colour follow the ZalnetraUi
            // palette instead of the flat button defaults.
            button.Paint += delegate(object sender, PaintEventArgs args)
            {
                using (SolidBrush background = new SolidBrush(button.Checked ? ZalnetraUi.RaisedBackground : ZalnetraUi.WindowBackground))
                    args.Graphics.FillRectangle(background, button.ClientRectangle);
                // Drawing to Width - 1 and Height - 1 keeps the right and bottom border lines
                // inside the client area.
                using (Pen border = new Pen(button.Checked ? ZalnetraUi.TextSecondary : ZalnetraUi.Border))
                    args.Graphics.DrawRectangle(border, 0, 0, button.Width - 1, button.Height - 1);
                TextRenderer.DrawText(args.Graphics, button.Text, button.Font, button.ClientRectangle,
                    button.Enabled ? ZalnetraUi.TextPrimary : ZalnetraUi.TextMuted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            };
        }

        /// <summary>
        /// Leaves the Update button alone; each caller sets its state separately.
        /// </summary>
        private void SetToolBusy(bool busy)
        {
            toolsMode.Enabled = !busy; coreMode.Enabled = !busy; reloadToolsButton.Enabled = !busy; checkButton.Enabled = !busy;
        }

        /// <summary>
        /// Disposes the previous source without cancelling it and returns a fresh token. Only the
        /// latest operation can be cancelled by Dispose.
        /// </summary>
        private CancellationToken BeginToolOperation()
        {
            if (toolCancellation != null) toolCancellation.Dispose();
            toolCancellation = new CancellationTokenSource();
            return toolCancellation.Token;
        }

        /// <summary>
        /// The stable channel maps to Production and every other channel to Review, matching the
        /// reverse mapping in ResolveUpdateChannel.
        /// </summary>
        private ZentanorToolUpdateStager CreateToolUpdater(CancellationToken cancellation)
        {
            return ZentanorNativeRuntime.CreateToolUpdater(new Uri("https://updates.veritek.example/"), updateChannel == "stable" ? "Production" : "Review", cancellation);
        }

        /// <summary>
        /// Clears the previous offer and marks the form busy. A worker then runs the check with a
        /// disposable updater and publishes a single ToolCheckResult, which the timer consumes.
        /// </summary>
        private void BeginToolCheck()
        {
            toolOffer = null; updateButton.Enabled = false; checkingTools = true; SetToolBusy(true);
            CancellationToken cancellation = BeginToolOperation();
            statusValue.Text = "Checking for updates..."; releaseNotes.Clear();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { using (ZentanorToolUpdateStager updater = CreateToolUpdater(cancellation)) toolCheckResult = new ToolCheckResult { Offer = ZalnetraUpdateService.CheckToolUpdateAvailability(updater, cancellation) }; }
                catch (Exception exception) { toolCheckResult = new ToolCheckResult { Error = exception.Message }; }
            });
        }
        /// <summary>
        /// Stages the offer from the last successful check. Progress and errors flow through the
        /// same fields as core downloads, so the timer shows them the same way.
        /// </summary>
        private void BeginToolUpdate()
        {
            if (toolOffer == null || checkingTools || downloading) return;
            ZentanorToolUpdateOffer offer = toolOffer;
            CancellationToken cancellation = BeginToolOperation();
            downloading = true; downloadPercent = 0; SetToolBusy(true); updateButton.Enabled = false;
            progressBar.Value = 0; progressBar.Visible = true; statusValue.Text = "Downloading and verifying tools...";
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    using (ZentanorToolUpdateStager updater = CreateToolUpdater(cancellation))
                    {
                        // Integer percentage: file 3 of 12 gives 25. A total below 1 reports 0.
                        var staged = updater.Stage(offer, cancellation, delegate(string name, int current, int total) { downloadPercent = total < 1 ? 0 : Math.Min(100, current * 100 / total); });
                        bool discard;
                        // Under the lock, either Dispose sees the stored offer and cancels it, or
                        // this worker sees toolsClosed and cancels it itself, so no staged offer
                        // outlives the form.
                        lock (toolResultGate) { discard = toolsClosed; if (!discard) stagedTools = staged; }
                        if (discard) { try { ZentanorNativeRuntime.CancelPreparedToolsPublish(staged); } finally { staged.Dispose(); } }
                    }
                }
                catch (Exception exception) { downloadError = exception.Message; }
                finally { downloading = false; }
            });
        }

        private void OnWebsiteClick(object sender, EventArgs e)
        {
            try
            {
                ZalnetraWebsiteCommand.OpenWebsite();
            }
            catch (Exception exception)
            {
                // Failures are shown to the user in a message rather than passed on to the click
                // handler.
                ZalnetraUi.ShowMessage(this, "Update Center", "Website Unavailable", "Could not open the Veritek website. " + exception.Message, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shares applyingTools with staged-tool apply, so a reload and an apply cannot both be
        /// pending with the host. A rejected request restores the flags and tells the user to
        /// retry.
        /// </summary>
        private void OnReloadToolsClick(object sender, EventArgs e)
        {
            if (applyingTools || downloading) return;
            applyingTools = true;
            reloadToolsButton.Enabled = false;
            if (!requestRevitAction(ReloadTools))
            {
                applyingTools = false;
                reloadToolsButton.Enabled = true;
                statusValue.Text = "Revit is busy. Retry Reload Tools when ready.";
            }
        }

        /// <summary>
        /// An exception from Reload is not caught here. The finally block still clears the busy
        /// flag and re-enables the reload button.
        /// </summary>
        private void ReloadTools()
        {
            if (IsDisposed || Disposing) return;
            try
            {
                string report;
                bool reloaded = ZentanorNativeRuntime.Reload(out report);
                if (reloaded && !ZentanorNativeRuntime.RestartRequired)
                    ZalnetraUpdateService.BeginToolAvailabilityCheck(true);
                RefreshInstalledToolsVersion();
                ZalnetraUi.ShowMessage(this, "Update Center", reloaded ? "Tools Reloaded" : ZentanorNativeRuntime.RestartRequired ? "Restart Required" : "Reload Not Applied", report, reloaded ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            finally
            {
                applyingTools = false;
                reloadToolsButton.Enabled = true;
            }
        }

        /// <summary>
        /// The active tool channel takes priority: Review maps to "beta" and Production to
        /// "stable". Any other value falls back to the stored update channel.
        /// </summary>
        private static string ResolveUpdateChannel()
        {
            string active = ZentanorNativeRuntime.ActiveToolChannel;
            if (active == "Review") return "beta";
            if (active == "Production") return "stable";
            return ZalnetraProductInfo.GetUpdateChannel();
        }

        private void RefreshInstalledToolsVersion()
        {
            string version = ZentanorNativeRuntime.InstalledToolsVersion;
            // A null or empty version shows "Unavailable"; for example, "1.2" shows as "v1.2".
            installedToolsValue.Text = string.IsNullOrEmpty(version) ? "Unavailable" : "v" + version;
        }

        /// <summary>
        /// Builds a version heading, a blank line and one "- " line per release note. If the
        /// manifest lists tools, it adds an "Included tools" section with "- name  vX" lines.
        /// TrimEnd removes the trailing newline left by the last AppendLine.
        /// </summary>
        private static string BuildReleaseNotes(ZalnetraUpdateManifest manifest)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("ZENTANOR v");
            builder.AppendLine(manifest.Version);
            builder.AppendLine();

            foreach (string note in manifest.ReleaseNotes)
            {
                builder.Append("- ");
                builder.AppendLine(note);
            }

            if (manifest.Tools.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine("Included tools");
                foreach (ZalnetraUpdateTool tool in manifest.Tools)
                {
                    builder.Append("- ");
                    builder.Append(tool.Name);
                    builder.Append("  v");
                    builder.AppendLine(tool.Version);
                }
            }

            return builder.ToString().TrimEnd();
        }

        private static Label CreateSectionLabel(string text, int left, int top, int width)
        {
            Label label = CreateBodyLabel(text, left, top, width);
            ZalnetraUi.StyleSectionTitle(label);
            return label;
        }

        /// <summary>
        /// Labels created with width 0 get their size from the Dock setting applied by the caller.
        /// </summary>
        private static Label CreateBodyLabel(string text, int left, int top, int width)
        {
            return new Label
            {
                Left = left,
                Top = top,
                Width = width,
                Height = 24,
                Text = text
            };
        }

        /// <summary>
        /// Every button uses the same size-11 font from ZalnetraUi, with compatible text rendering.
        /// </summary>
        private static Button CreateButton(string text, int left, int top, int width)
        {
            return new Button
            {
                Left = left,
                Top = top,
                Width = width,
                Height = 30,
                Text = text,
                Font = ZalnetraUi.CreateButtonFont(11f),
                UseCompatibleTextRendering = true
            };
        }
    }
}
