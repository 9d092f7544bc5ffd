/*
 * Runs the background check-and-apply cycle for automatic updates. A periodic Tick reads the
 * account binding and starts at most one worker (Run) on the thread pool. Run first sends queued
 * reports, then polls each update kind and either applies it on the worker or parks it in pending.
 * DrainOnApi applies a parked item on the API thread and queues its report for the next Run. All
 * shared fields are guarded by gate. epoch lets work started under an old binding, or before
 * Dispose, drop its results. SendReport skips a status that was already sent for the same offer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AC = Zalnetra.QuasaLin.AccessControl;
namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    // Lifecycle transport stays separate from bounded package work.
    // External events are idling-only; worker callbacks do not use Revit.
    internal sealed class ZentanorSilentUpdateCoordinator : IDisposable
    {
        /// <summary>
        /// Source of the binding, offers, prepared candidates and report delivery; every network or
        /// install step goes through it.
        /// </summary>
        private readonly IZentanorSilentUpdatePort port;
        private readonly object gate = new object();
        private readonly Queue<ReportItem> reports = new Queue<ReportItem>();
        /// <summary>
        /// Keys are digest:kind for offers finished under the current binding, so later polls skip
        /// them.
        /// </summary>
        private readonly HashSet<string> completed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps digest:kind to the last status:code sent successfully; SendReport uses it to skip
        /// repeats.
        /// </summary>
        private readonly Dictionary<string, string> reported = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Cancelled only by Dispose; each operation token is linked to it, and DrainOnApi applies
        /// under it directly.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private CancellationTokenSource operation;
        private IZentanorPendingSilentUpdate pending;
        /// <summary>
        /// Stamp for the 90-second expiry of an unclaimed pending item in Tick.
        /// </summary>
        private DateTime pendingSince;
        private DateTime nextPoll = DateTime.MinValue;
        private DateTime nextWake = DateTime.MinValue;
        private string binding;
        private bool running;
        private bool applying;
        private bool stopped;
        /// <summary>
        /// Incremented on binding change and on Dispose. Workers capture it and discard their
        /// results once it differs.
        /// </summary>
        private int epoch;
        /// <summary>
        /// Consecutive failed polls, capped at 7; drives the delay in Backoff.
        /// </summary>
        private int failures;

        internal ZentanorSilentUpdateCoordinator(IZentanorSilentUpdatePort value)
        {
            if (value == null) throw new ArgumentNullException("value");
            port = value;
        }
        internal bool IsWorking { get { lock (gate) return running; } }
        internal bool HasPending { get { lock (gate) return pending != null; } }

        /// <summary>
        /// Pulls the next poll forward to now at most once every 20 seconds. Backoff and a deferred
        /// DrainOnApi set nextWake equal to nextPoll, so a wake cannot shorten those waits.
        /// </summary>
        internal void Wake(DateTime now)
        {
            lock (gate)
            {
                // Revit can toggle focus frequently; do not turn that into network traffic.
                if (!stopped && now >= nextWake)
                {
                    nextPoll = now;
                    nextWake = now.AddSeconds(20);
                }
            }
        }

        internal void Tick(DateTime now)
        {
            string currentBinding;
            // If the binding cannot be read, this tick does nothing and changes no state.
            try { currentBinding = port.Binding(); } catch { return; }
            IZentanorPendingSilentUpdate stale = null;
            lock (gate)
            {
                if (stopped)
                {
                    return;
                }
                // The first tick always counts as a change, because binding starts null. A null or
                // empty binding (signed out) later blocks all work at the guard below.
                if (binding != currentBinding)
                {
                    // Account/device changes invalidate uploaded reports and no-op receipts.
                    binding = currentBinding;
                    epoch++;
                    failures = 0;
                    completed.Clear();
                    reported.Clear();
                    reports.Clear();
                    // Also signals the running worker; it checks epoch in any case before storing
                    // results.
                    if (operation != null) operation.Cancel();
                    stale = pending;
                    pending = null;
                    nextPoll = now;
                }
                // If the API thread has not taken a pending item within 90 seconds, the item is
                // dropped. Polling resumes five minutes later, and the same offer can then be
                // prepared again.
                if (pending != null && now - pendingSince > TimeSpan.FromSeconds(90))
                {
                    stale = pending;
                    pending = null;
                    nextPoll = now.AddMinutes(5);
                }
                // Keeps one worker at a time, and none while an API-thread apply runs or an item
                // waits. Before nextPoll, queued reports alone still start a run that only sends
                // reports.
                if (running || applying || pending != null || String.IsNullOrEmpty(binding) ||
                    (now < nextPoll && reports.Count == 0))
                {
                    if (stale != null) stale.Dispose();
                    return;
                }
                running = true;
                // Cancelled by Dispose, by a binding change, or after 12 minutes.
                operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                operation.CancelAfter(TimeSpan.FromMinutes(12));
                int expectedEpoch = epoch;
                CancellationTokenSource owned = operation;
                // The next poll is pushed six hours out before the worker starts, so later ticks
                // do not poll again. Backoff or DrainOnApi may bring it earlier.
                bool poll = now >= nextPoll;
                if (poll) nextPoll = now.AddHours(6);
                Task.Run(() => Run(expectedEpoch, owned, now, poll));
            }
            if (stale != null) stale.Dispose();
        }

        /// <summary>
        /// Sends every queued report first. When poll is set, it then handles "tools" and then
        /// "application". For each kind it reads the offer, reports it, and prepares it. The result
        /// is then applied here or handed to pending.
        /// </summary>
        private void Run(int expectedEpoch, CancellationTokenSource owned, DateTime now, bool poll)
        {
            AC.NativeUpdateReleaseSession obsoleteSession = null;
            try
            {
                while (true)
                {
                    ReportItem report;
                    lock (gate)
                    {
                        // Stops sending if the binding changed mid-flush. A report from an older
                        // epoch is therefore never sent under the new binding.
                        if (epoch != expectedEpoch || reports.Count == 0) break;
                        report = reports.Dequeue();
                    }
                    SendReport(report.Session, report.Status, report.Code, owned.Token);
                }
                if (!poll)
                {
                    return;
                }
                bool retry = false;
                // Each kind has its own try block, so a failure in "tools" still lets
                // "application" run. The failure only marks retry.
                foreach (string kind in new[] { "tools", "application" })
                {
                    obsoleteSession = null;
                    try
                    {
                        owned.Token.ThrowIfCancellationRequested();
                        obsoleteSession = port.Read(kind, owned.Token);
                        if (obsoleteSession == null || obsoleteSession.Offer == null)
                        {
                            continue;
                        }
                        // Uses the same key format as completed. DrainOnApi adds its keys with the
                        // ":tools" suffix.
                        string key = obsoleteSession.Offer.Digest + ":" + kind;
                        lock (gate)
                        {
                            if (epoch != expectedEpoch || stopped) return;
                            if (completed.Contains(key)) continue;
                        }
                        // A manual offer is only announced and never marked completed. It is read
                        // again on each poll, but SendReport suppresses the repeated identical
                        // claim.
                        if (!obsoleteSession.Offer.Automatic)
                        {
                            SendReport(obsoleteSession, "available", "manual-update", owned.Token);
                            continue;
                        }
                        SendReport(obsoleteSession, "downloading", "automatic", owned.Token);
                        // A null candidate means the installed state already matches the offer.
                        // The offer is reported as current and marked done.
                        IZentanorPendingSilentUpdate candidate = port.Prepare(obsoleteSession, owned.Token);
                        if (candidate == null)
                        {
                            SendReport(obsoleteSession, "applied", "current", owned.Token);
                            lock (gate) { if (epoch == expectedEpoch) completed.Add(key); }
                            continue;
                        }
                        try
                        {
                            candidate.Refresh(owned.Token);
                            // The candidate is parked for the API thread and the run ends here. A
                            // later kind in the loop waits for the next poll, and failures is not
                            // reset.
                            if (candidate.NeedsApi)
                            {
                                lock (gate)
                                {
                                    // Checked under the lock, so a cancelled operation never
                                    // stores a candidate.
                                    owned.Token.ThrowIfCancellationRequested();
                                    if (epoch != expectedEpoch || stopped) return;
                                    pending = candidate;
                                    pendingSince = DateTime.UtcNow;
                                }
                                // pending now owns the candidate; clearing the local stops the
                                // finally block from disposing it.
                                candidate = null;
                                return;
                            }
                            // A candidate that does not need the API is applied on this worker
                            // thread. "staged" is reported with code normal-startup-required.
                            string applyStatus = candidate.Apply(owned.Token);
                            SendReport(obsoleteSession,
                                applyStatus, applyStatus == "staged" ? "normal-startup-required" : "automatic", owned.Token);
                            lock (gate)
                            {
                                // Only "staged" or "applied" complete the offer; any other status
                                // is tried again on a later poll.
                                if (epoch == expectedEpoch &&
                                    (applyStatus == "staged" || applyStatus == "applied")) completed.Add(key);
                            }
                        }
                        finally
                        {
                            if (candidate != null) candidate.Dispose();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation skips the per-kind handling and reaches the outer catch,
                        // which ends the run without backoff.
                        throw;
                    }
                    catch
                    {
                        // Any other failure defers this kind and leads to one Backoff after the
                        // loop, whatever the number of failed kinds.
                        retry = true;
                        if (obsoleteSession != null && obsoleteSession.Offer != null)
                        {
                            SendReport(obsoleteSession, "deferred", "verification-network-or-busy", owned.Token);
                        }
                    }
                }
                // A poll where no kind failed resets the failure streak, but only within the same
                // epoch.
                if (retry) Backoff(expectedEpoch, now); else lock (gate) if (epoch == expectedEpoch) failures = 0;
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                // For failures outside the per-kind handling, the last session read is reported as
                // deferred before backing off.
                if (obsoleteSession != null)
                {
                    try
                    {
                        SendReport(obsoleteSession, "deferred", "verification-network-or-busy", owned.Token);
                    }
                    catch
                    {
                        // Cancellation or server failure must not replace the session/network result.
                    }
                }
                Backoff(expectedEpoch, now);
            }
            finally
            {
                // Runs on every exit path, including returns and cancellation. operation is
                // cleared only if it still refers to this run's source.
                lock (gate)
                {
                    running = false;
                    if (operation == owned) operation = null;
                }
                owned.Dispose();
            }
        }
        /// <summary>
        /// The delay doubles from five minutes: failures 1..7 give 5, 10, 20, 40, 80, 160 and 320
        /// minutes. The cap of 7 keeps it under the 360 limit. A stale epoch or a stopped
        /// coordinator leaves the schedule unchanged.
        /// </summary>
        private void Backoff(int expectedEpoch, DateTime now)
        {
            lock (gate)
            {
                if (epoch != expectedEpoch || stopped) return;
                failures = Math.Min(7, failures + 1);
                nextPoll = now.AddMinutes(Math.Min(360, 5 * (1 << (failures - 1))));
                nextWake = nextPoll;
            }
        }

        /// <summary>
        /// Runs on the API thread. It claims pending and sets applying, which stops Tick from
        /// starting a worker. It then applies with the lifetime token only, so the 12-minute limit
        /// does not apply. The report is queued instead of sent, so no network call happens on this
        /// thread.
        /// </summary>
        internal void DrainOnApi(DateTime now)
        {
            IZentanorPendingSilentUpdate candidate;
            int expectedEpoch;
            lock (gate)
            {
                if (stopped || applying || pending == null)
                {
                    return;
                }
                candidate = pending;
                pending = null;
                applying = true;
                expectedEpoch = epoch;
            }
            string status = "deferred";
            // If Apply throws, status stays "deferred".
            try { status = candidate.Apply(lifetime.Token); }
            catch { }
            finally
            {
                candidate.Dispose();
                lock (gate)
                {
                    applying = false;
                    if (!stopped && expectedEpoch == epoch)
                    {
                        // Only the ":tools" key is recorded, because pending is filled only by
                        // candidates that need the API.
                        if (status == "applied") completed.Add(candidate.Session.Offer.Digest + ":tools");
                        reports.Enqueue(new ReportItem {
                            Session = candidate.Session,
                            Status = status,
                            Code = status == "applied" ? "automatic" : "busy-or-activation-deferred"
                        });
                        // After "applied", the next tick polls again at once to confirm. Otherwise
                        // polling waits five minutes, and Wake cannot shorten that wait.
                        nextPoll = status == "applied" ? now : now.AddMinutes(5);
                        if (status != "applied") nextWake = nextPoll;
                    }
                }
            }
        }

        /// <summary>
        /// The dedup key uses the offer's own Kind. The lock is released during the network call. A
        /// failed send is swallowed and not recorded, so the same claim is attempted again next
        /// time.
        /// </summary>
        private void SendReport(AC.NativeUpdateReleaseSession session, string status, string code, CancellationToken cancel)
        {
            string key = session.Offer.Digest + ":" + session.Offer.Kind;
            string claim = status + ":" + code;
            lock (gate)
            {
                string previous;
                if (reported.TryGetValue(key, out previous) && previous == claim) return;
            }
            try
            {
                port.Report(session, status, code, cancel);
                lock (gate) reported[key] = claim;
            }
            catch { }
        }
        /// <summary>
        /// Safe to call twice. Raising epoch makes a running worker or API apply drop its results.
        /// The parked item is disposed outside the lock.
        /// </summary>
        public void Dispose()
        {
            IZentanorPendingSilentUpdate disposable;
            lock (gate)
            {
                if (stopped) return;
                stopped = true;
                epoch++;
                lifetime.Cancel();
                if (operation != null) operation.Cancel();
                disposable = pending;
                pending = null;
                reports.Clear();
            }
            if (disposable != null) disposable.Dispose();
        }
        /// <summary>
        /// A report queued by DrainOnApi and sent by the next Run.
        /// </summary>
        private sealed class ReportItem
        {
            internal AC.NativeUpdateReleaseSession Session;
            internal string Status;
            internal string Code;
        }
    }
}
