/*
 * Manages a device-bound account session that gates tool use and update approval. It holds a
 * pinned RSA key id and key, a session store, and one HTTPS transport that is shared by the access
 * protocol and the update-release protocol. Most networked methods follow the same steps: they
 * wait on a one-slot semaphore, read the stored state, await the server, then re-read the state
 * and call RequireCurrent, so that a re-link or sign-out during the await aborts the result.
 * Writes go through sessions.Transact, whose callback re-checks the binding before it returns the
 * state to keep. Tool decisions combine a per-call offline coordinator with online lease checks,
 * and a volatile flag that records recent blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Zalnetra.QuasaLin.ModuleHost;

namespace Zalnetra.QuasaLin.AccessControl
{
    public sealed class NativeAccessClient : IDisposable
    {
        private readonly WindowsNativeSessionStore sessions;
        private readonly NativeAccessHttpsTransport transport;
        /// <summary>
        /// One-slot semaphore that serializes the awaited account operations, so that two renewals,
        /// sign-ins or lease checks never interleave their reads and commits of the session.
        /// </summary>
        private readonly SemaphoreSlim operations = new SemaphoreSlim(1, 1);
        private readonly NativeAccessProtocol protocol;
        private readonly NativeUpdateReleaseProtocol updateProtocol;
        private readonly object profileGate = new object();
        /// <summary>
        /// Session state that the cached profile was fetched under. GetCachedProfile hands out
        /// cachedProfile only while the current state still matches this binding. Both fields are
        /// read and written only under profileGate.
        /// </summary>
        private NativeAccessState profileBinding;
        private NativeAccountProfile cachedProfile;
        private readonly string keyId;
        private readonly RSAParameters publicKey;
        private readonly Func<NativeAccessState, IToolAccessCacheStore> cache;
        /// <summary>
        /// Set after a denial, an invalid response, a failed cache verification or a sign-out, and
        /// cleared after a successful allowed check or a confirmed permanent office activation.
        /// AllowsLocally consults it before the coordinator's offline allowance, though not before
        /// the permanent office check. It is volatile because the synchronous callers may run on a
        /// different thread from the async checks.
        /// </summary>
        private volatile bool localBlocked;

        public NativeAccessClient(string trustedKeyId, RSAParameters trustedKey, Func<NativeAccessState, IToolAccessCacheStore> cacheFactory)
            : this(trustedKeyId, trustedKey, cacheFactory, new WindowsNativeSessionStore(), new NativeAccessHttpsTransport(TimeSpan.FromSeconds(10))) { }

        internal NativeAccessClient(string trustedKeyId, RSAParameters trustedKey, Func<NativeAccessState, IToolAccessCacheStore> cacheFactory,
            WindowsNativeSessionStore sessionStore, NativeAccessHttpsTransport https)
        {
            // Each trust input must be present, because every coordinator built later verifies
            // leases against this key id and key.
            if (string.IsNullOrEmpty(trustedKeyId) || trustedKey.Modulus == null || trustedKey.Exponent == null
                || cacheFactory == null || sessionStore == null || https == null)
                throw new ArgumentException("Pinned access trust and protected cache required.");
            keyId = trustedKeyId;
            // The modulus and exponent arrays are cloned, so a caller that later mutates its own
            // arrays cannot change the pinned verification key.
            publicKey = new RSAParameters { Modulus = (byte[])trustedKey.Modulus.Clone(), Exponent = (byte[])trustedKey.Exponent.Clone() };
            cache = cacheFactory;
            sessions = sessionStore;
            transport = https;
            // Both protocol objects send through the same transport instance, and Dispose releases
            // it once for both.
            protocol = new NativeAccessProtocol(transport);
            updateProtocol = new NativeUpdateReleaseProtocol(transport);
        }

        public NativeAccessState ReadState() { return sessions.Read(); }

        internal async Task<NativeAccessState> GetTrialUpdateSessionAsync(CancellationToken cancel)
        {
            await operations.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                NativeAccessState state = sessions.Read();
                if (state == null || !state.SignedIn) return null;
                // The server decides whether experimental updates are enabled. The await leaves
                // the semaphore held, but the session store can still change underneath, so the
                // state is re-read and compared afterwards.
                bool enabled = await protocol.ExperimentalUpdatesAsync(state, cancel).ConfigureAwait(false);
                RequireCurrent(sessions.Read(), state);
                // The state itself is returned as a binding token, and callers later pass it back
                // to RequireTrialUpdateSession or ValidateTrialUpdateSessionAsync.
                return enabled ? state : null;
            }
            finally { operations.Release(); }
        }

        internal async Task ValidateTrialUpdateSessionAsync(NativeAccessState expected, CancellationToken cancel)
        {
            // A cheap local check runs first, so a binding that is already stale fails without a
            // network call. The full server re-check follows.
            RequireTrialUpdateSession(expected);
            NativeAccessState current = await GetTrialUpdateSessionAsync(cancel).ConfigureAwait(false);
            if (current == null) throw new InvalidOperationException("Experimental updates are no longer enabled for this account.");
            // Even when the server still allows updates, the new session must carry the same
            // revision, device, key thumbprint and token as the one the caller approved.
            RequireCurrent(current, expected);
        }

        // Synchronous UI-thread guard between network operations. It supplements, never replaces,
        // the server authorization performed by GetTrialUpdateSessionAsync.
        internal void RequireTrialUpdateSession(NativeAccessState expected)
        { if (expected == null) throw new ArgumentNullException("expected"); RequireCurrent(sessions.Read(), expected); }

        // An update bound to a standalone session does not acquire a Revit tool lease and cannot
        // bypass the separate ZENTANOR Online profile/lease authorities.
        internal async Task<NativeUpdateReleaseSession> GetReleaseUpdateSessionAsync(int year, string kind, CancellationToken cancel)
        {
            // Held across the optional renewal and the release read, so the renewed state stored
            // here is the one the release query is sent with.
            await operations.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                NativeAccessState state = sessions.Read();
                if (state == null || !state.SignedIn) return null;
                // A session is renewed when it is not a permanent office identity and expires in
                // under seven days. For example, an expiry 6 days away triggers renewal and 8 days
                // away does not. An already expired session gives a negative span, so it is
                // renewed too.
                if (!ToolLeaseVerifier.IsPermanentOfficeIdentity(keyId, state.AccountId) && state.ExpiresUtc - DateTime.UtcNow < TimeSpan.FromDays(7))
                {
                    // The time is taken before the request, so network latency shortens the new
                    // lifetime rather than extending it.
                    DateTime renewalNow = DateTime.UtcNow;
                    using (WindowsAccessDeviceKey deviceKey = OpenKey(state))
                    {
                        NativeAccessResponse renewal = await protocol.ProveAsync(NativeAccessOperation.RenewSession, state,
                            deviceKey.SignChallenge, cancel).ConfigureAwait(false);
                        Dictionary<string, ZentanorJsonValue> data = NativeAccessProtocol.Data(renewal, 200);
                        NativeAccessProtocol.Exact(data, "expiresIn");
                        // Both numeric arguments to Number are 2,592,000, which is thirty days in
                        // seconds. A renewal that starts at noon therefore yields an expiry at
                        // noon thirty days later.
                        DateTime expiry = renewalNow.AddSeconds(
                            (double)NativeAccessProtocol.Number(data, "expiresIn", 30 * 24 * 60 * 60, 30 * 24 * 60 * 60));
                        // The renewed state is committed only if the stored state still matches
                        // the one that was proved, and only if cancellation has not been requested
                        // by then. The returned value replaces state for the release read below.
                        state = sessions.Transact(prior =>
                        {
                            RequireCurrent(prior, state);
                            cancel.ThrowIfCancellationRequested();
                            return new NativeAccessState(prior.DeviceId, prior.InstallationId, prior.KeyThumbprint,
                                prior.Issuer, prior.Subject, prior.AccountId, prior.Email, prior.Token, expiry, 0);
                        });
                    }
                }
                NativeUpdateReleaseSession updateSession = await updateProtocol.ReadAsync(state, year, kind, cancel)
                    .ConfigureAwait(false);
                // The stored state is checked against the state this call used for the release
                // read. A change during the await throws instead of returning an offer bound to an
                // outdated account.
                RequireCurrent(sessions.Read(), state);
                return updateSession;
            }
            finally { operations.Release(); }
        }

        internal async Task ValidateReleaseUpdateSessionAsync(NativeUpdateReleaseSession expected, bool requireAutomatic,
            CancellationToken cancel)
        {
            if (expected == null || expected.Offer == null) throw new ArgumentException("No update release selected.");
            // The session must still be current before the server is asked again. Otherwise a
            // stale selection would trigger a network call and a possible renewal for a different
            // binding.
            RequireCurrent(sessions.Read(), expected.Binding);
            NativeUpdateReleaseSession current = await GetReleaseUpdateSessionAsync(expected.Offer.Year,
                expected.Offer.Kind, cancel).ConfigureAwait(false);
            // The fresh offer must have the same content as the selected one. When automatic
            // installation is required, the server must still mark the offer automatic.
            if (current == null || current.Offer == null || !expected.Offer.SameContent(current.Offer)
                || (requireAutomatic && !current.Offer.Automatic))
                throw new InvalidOperationException("The update release is no longer authorized for this account.");
            RequireCurrent(current.Binding, expected.Binding);
            // The verification time is stored atomically in Stopwatch ticks, so
            // RequireReleaseUpdateSession on another thread can read it with Interlocked.Read
            // without tearing the 64-bit value.
            Interlocked.Exchange(ref expected.VerifiedTimestamp, Stopwatch.GetTimestamp());
        }

        // Synchronous main-thread guard. Keep account cryptography in the prepared background task.
        internal void RequireReleaseUpdateSession(NativeUpdateReleaseSession expected, bool requireAutomatic)
        {
            if (expected == null || expected.Offer == null || (requireAutomatic && !expected.Offer.Automatic))
                throw new InvalidOperationException("Automatic updates are not enabled for this account.");
            RequireCurrent(sessions.Read(), expected.Binding);
            long verified = Interlocked.Read(ref expected.VerifiedTimestamp);
            // Authorization expires 120 seconds after the last successful
            // ValidateReleaseUpdateSessionAsync. With a Stopwatch.Frequency of 10,000,000, a tick
            // difference of 1,300,000,000 is 130 seconds and throws. A timestamp of zero or less
            // means the session was never validated.
            if (verified <= 0 || (Stopwatch.GetTimestamp() - verified) / (double)Stopwatch.Frequency > 120)
                throw new InvalidOperationException("Update authorization must be refreshed before activation.");
        }

        // Bind a saved, one-time release bootstrap/download approval to the still-current account;
        // it never replaces the interactive runtime authorization required immediately before swap.
        internal void RequireReleaseUpdateBinding(NativeUpdateReleaseSession expected)
        {
            if (expected == null) throw new ArgumentNullException("expected");
            RequireCurrent(sessions.Read(), expected.Binding);
        }

        internal async Task ReportUpdateAsync(NativeUpdateReleaseSession expected, string status, string code, CancellationToken cancel)
        {
            // With no selected offer, nothing is reported and no error is raised.
            if (expected == null || expected.Offer == null) return;
            await operations.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                // The binding is checked before the report is sent, so a stale session is not used
                // to report. It is checked again afterwards, so a session change during the
                // request surfaces as an exception.
                RequireCurrent(sessions.Read(), expected.Binding);
                await updateProtocol.ReportAsync(expected.Binding, expected.Offer, status, code, cancel).ConfigureAwait(false);
                RequireCurrent(sessions.Read(), expected.Binding);
            }
            finally { operations.Release(); }
        }

        public async Task<NativeAccountProfile> GetProfileAsync(CancellationToken cancel)
        {
            // The public overload fixes the total deadline at five seconds. The internal overload
            // accepts 1 ms to 10 s.
            return await GetProfileAsync(TimeSpan.FromSeconds(5), cancel).ConfigureAwait(false);
        }

        // Immutable profile last confirmed for exactly the current account/session binding. It does
        // not imply email verification, transport success, or a current tool-access decision.
        internal NativeAccountProfile GetCachedProfile(NativeAccessState current)
        {
            lock (profileGate)
            {
                // The method returns null unless a profile was cached, the caller has a signed-in
                // state, and that state matches the binding the profile was fetched under.
                if (cachedProfile == null || profileBinding == null || current == null || !current.SignedIn) return null;
                // RequireCurrent signals a mismatch by throwing, and that throw becomes null here
                // instead of reaching the caller.
                try { RequireCurrent(current, profileBinding); return cachedProfile; }
                catch (InvalidOperationException) { return null; }
            }
        }

        internal async Task<NativeAccountProfile> GetProfileAsync(TimeSpan maximumWait, CancellationToken cancel)
        {
            if (maximumWait < TimeSpan.FromMilliseconds(1) || maximumWait > TimeSpan.FromSeconds(10))
                throw new ArgumentOutOfRangeException("maximumWait");
            // The linked source fires on either the caller's cancellation or the deadline. This
            // lets the catch below tell a timeout apart from a caller's cancellation.
            using (CancellationTokenSource timer = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                timer.CancelAfter(maximumWait);
                bool lockTaken = false;
                try
                {
                    // If the deadline expires while waiting for the semaphore, lockTaken stays
                    // false, so the finally block does not release a slot this call never took.
                    await operations.WaitAsync(timer.Token).ConfigureAwait(false);
                    lockTaken = true;
                    NativeAccessState state = RequireSession();
                    NativeAccountProfile fresh = await protocol.ProfileAsync(state, timer.Token).ConfigureAwait(false);
                    timer.Token.ThrowIfCancellationRequested();
                    // This transaction changes nothing, because the callback returns prior
                    // unchanged. It only checks that the binding is still current under the
                    // store's transaction, before the profile is cached against it.
                    sessions.Transact(prior =>
                    {
                        RequireCurrent(prior, state);
                        return prior;
                    });
                    lock (profileGate) { profileBinding = state; cachedProfile = fresh; }
                    return fresh;
                }
                catch (NativeAccessRequestException error)
                {
                    // Only 401 and 403 clear the cached profile, because the server has rejected
                    // this session. Other statuses leave the last confirmed profile in place and
                    // still propagate the error.
                    if (error.Status == 401 || error.Status == 403)
                        lock (profileGate) { profileBinding = null; cachedProfile = null; }
                    throw;
                }
                catch (OperationCanceledException)
                {
                    // If the caller cancelled, their cancellation is rethrown. Otherwise only the
                    // linked deadline can have fired, so the cancellation is reported as a
                    // TimeoutException.
                    cancel.ThrowIfCancellationRequested();
                    throw new TimeoutException("Account profile check exceeded its total deadline.");
                }
                finally { if (lockTaken) operations.Release(); }
            }
        }

        private NativeAccessState PrepareCredentialBinding()
        {
            // An existing state is reused as the binding, passed through WithRevision with its own
            // revision. Only when nothing is stored is a new installation created.
            return sessions.Transact(prior =>
            {
                if (prior != null) return prior.WithRevision(prior.Revision);
                // Without a stored state, a fresh installation GUID names a new 2048-bit device
                // key. The key name takes the GUID's 32 hex digits without hyphens. The new state
                // gets a separate random device id, the key's thumbprint, blank identity and token
                // fields, an expiry of tick zero in UTC, and a final argument of 0.
                string installation = Guid.NewGuid().ToString("D");
                using (WindowsAccessDeviceKey key = WindowsAccessDeviceKey.CreateNew("ZENTANOR.AccessControl.Device.v1." + installation.Replace("-", ""), 2048))
                    return new NativeAccessState("device_" + Guid.NewGuid().ToString("N"), installation,
                        key.KeyThumbprint, "", "", "", "", "", new DateTime(0L, DateTimeKind.Utc), 0);
            });
        }

        public async Task<NativeEmailAttempt> RequestEmailCodeAsync(string email, string purpose, CancellationToken cancel)
        {
            await operations.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                NativeAccessState binding = PrepareCredentialBinding();
                // The device key is opened and checked against the binding's thumbprint, so the
                // public JWK sent with the code request belongs to the key recorded in the stored
                // state.
                using (WindowsAccessDeviceKey key = OpenKey(binding))
                    return await protocol.RequestEmailCodeAsync(binding, key.ExportPublicJwk(), email, purpose, cancel).ConfigureAwait(false);
            }
            finally { operations.Release(); }
        }

        public async Task<bool> SignInWithPasswordAsync(string identifier, string password, CancellationToken cancel)
        {
            await operations.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                NativeAccessState binding = PrepareCredentialBinding();
                using (WindowsAccessDeviceKey key = OpenKey(binding))
                {
                    NativeAccessState linked = await protocol.PasswordSignInAsync(binding, key.ExportPublicJwk(), identifier, password, cancel).ConfigureAwait(false);
                    // The key stays open until the commit finishes. CommitCredential stores the
                    // linked session only if the binding prepared above is still the stored one.
                    return CommitCredential(binding, linked, cancel);
                }
            }
            finally { operations.Release(); }
        }

        public async Task<bool> VerifyEmailCodeAsync(NativeEmailAttempt attempt, string code, string username, string password, CancellationToken cancel)
        {
            await operations.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                // This check runs inside the try after the semaphore is taken, so a null attempt
                // still releases the slot in finally.
                if (attempt == null) throw new ArgumentNullException("attempt");
                // The email attempt is tied to the binding from the request step. If the store
                // changed since then, verification stops before the code is sent to the server.
                RequireCurrent(sessions.Read(), attempt.Binding);
                using (WindowsAccessDeviceKey key = OpenKey(attempt.Binding))
                {
                    NativeAccessState linked = await protocol.VerifyEmailCodeAsync(attempt, key.ExportPublicJwk(), code, username, password, cancel).ConfigureAwait(false);
                    return CommitCredential(attempt.Binding, linked, cancel);
                }
            }
            finally { operations.Release(); }
        }

        private bool CommitCredential(NativeAccessState expected, NativeAccessState linked, CancellationToken cancel)
        {
            // A cancellation that arrives after the server linked the device is honored before
            // anything is stored.
            cancel.ThrowIfCancellationRequested();
            // Null from the protocol means no credential was linked, and the caller gets false.
            if (linked == null) return false;
            sessions.Transact(prior =>
            {
                // The prior state must still be the binding the credential was obtained for.
                // Otherwise the transaction throws, and the linked session is not stored.
                RequireCurrent(prior, expected);
                cancel.ThrowIfCancellationRequested();
                return linked;
            });
            return true;
        }

        public bool AllowsLocally(string toolId)
        {
            // The tool id must match the pattern (a lowercase letter first, then lowercase
            // alphanumeric segments joined by dots or hyphens) and be at most 80 characters long.
            // For example, "abc.def-1" passes and "Abc" fails.
            if (!NativeAccessState.Match(toolId, "[a-z][a-z0-9]*(?:[.-][a-z0-9]+)*") || toolId.Length > 80) return false;
            try
            {
                bool allowed = false;
                // The transaction callback returns the state unchanged. It is used here so that
                // the decision is read under the store's transaction.
                sessions.Transact(state =>
                {
                    if (state != null && state.SignedIn)
                        using (WindowsAccessDeviceKey key = OpenKey(state))
                        {
                            ToolAccessCoordinator coordinator = Coordinator(state);
                            // A permanent office grant for the tool allows it regardless of
                            // localBlocked. Otherwise the coordinator's offline decision applies,
                            // but only while no recent block is recorded.
                            allowed = coordinator.TryPermanentOfficeAccess(toolId)
                                || (!localBlocked && coordinator.Allows(toolId, "Use", DateTime.UtcNow));
                        }
                    return state;
                });
                return allowed;
            }
            catch { return false; }
        }

        public int? RemainingOfflineDays()
        {
            // A permanent activation has no offline limit, so null is returned. Null is also
            // returned when no one is signed in or an error occurs.
            if (HasPermanentOfficeActivation()) return null;
            try
            {
                int? days = null;
                sessions.Transact(state => { if (state != null && state.SignedIn) days = Coordinator(state).RemainingOfflineDays(DateTime.UtcNow); return state; });
                return days;
            }
            catch { return null; }
        }

        internal bool HasPermanentOfficeActivation()
        {
            try
            {
                bool active = false;
                sessions.Transact(state =>
                {
                    // The coordinator is asked only for identities that ToolLeaseVerifier classes
                    // as permanent office, and only after OpenKey has confirmed the device key.
                    if (state != null && state.SignedIn && ToolLeaseVerifier.IsPermanentOfficeIdentity(keyId, state.AccountId))
                        using (WindowsAccessDeviceKey key = OpenKey(state)) active = Coordinator(state).TryPermanentOfficeAccess(null);
                    return state;
                });
                // A confirmed permanent activation clears any earlier block.
                if (active) localBlocked = false;
                return active;
            }
            catch { return false; }
        }

        public async Task<NativeLinkAttempt> BeginSignInAsync(CancellationToken cancel)
        {
            await operations.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                // The binding is prepared the same way as in PrepareCredentialBinding: an existing
                // state is reused, or a new installation and a 2048-bit device key are created.
                NativeAccessState binding = sessions.Transact(prior =>
                {
                    if (prior != null) return prior.WithRevision(prior.Revision);
                    var installation = Guid.NewGuid().ToString("D");
                    using (WindowsAccessDeviceKey key = WindowsAccessDeviceKey.CreateNew("ZENTANOR.AccessControl.Device.v1." + installation.Replace("-", ""), 2048))
                        return new NativeAccessState("device_" + Guid.NewGuid().ToString("N"), installation, key.KeyThumbprint, "", "", "", "", "", new DateTime(0L, DateTimeKind.Utc), 0);
                });
                using (WindowsAccessDeviceKey key = OpenKey(binding))
                    return await protocol.StartAsync(binding, key.ExportPublicJwk(), cancel).ConfigureAwait(false);
            }
            finally { operations.Release(); }
        }

        public async Task<bool> PollSignInAsync(NativeLinkAttempt attempt, CancellationToken cancel)
        {
            // This method does not wait on the operations semaphore. Only the RequireCurrent check
            // inside the transaction ties the linked session to the binding that BeginSignInAsync
            // started from.
            NativeAccessState linked = await protocol.PollAsync(attempt, cancel).ConfigureAwait(false);
            if (linked == null) return false;
            // A cancellation that arrives after the poll succeeded is honored before anything is
            // stored.
            cancel.ThrowIfCancellationRequested();
            sessions.Transact(prior =>
            {
                // If the store changed since BeginSignInAsync, the transaction throws, and the
                // linked session is not stored.
                RequireCurrent(prior, attempt.Binding);
                cancel.ThrowIfCancellationRequested();
                return linked;
            });
            return true;
        }

        public async Task<string> RefreshDeviceAsync(CancellationToken cancel)
        {
            await operations.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                NativeAccessState state = RequireSession();
                // HasPermanentOfficeActivation also clears localBlocked when the activation is
                // confirmed.
                if (HasPermanentOfficeActivation()) return "active";
                // An expired session that is not a permanent office identity is not renewed here.
                // The caller gets a status string asking for a new sign-in.
                if (DateTime.UtcNow >= state.ExpiresUtc
                    && !ToolLeaseVerifier.IsPermanentOfficeIdentity(keyId, state.AccountId))
                    return "reauthentication-required";
                using (WindowsAccessDeviceKey key = OpenKey(state))
                {
                    var status = await protocol.StatusAsync(state, cancel).ConfigureAwait(false);
                    // A device the server does not know is enrolled with a challenge signed by the
                    // device key. NativeAccessProtocol.Data is passed 202 for that response. The
                    // status is then queried again, and the second result is what gets returned.
                    if (status == "not-registered")
                    {
                        var registration = await protocol.ProveAsync(NativeAccessOperation.EnrollDevice, state, key.SignChallenge, cancel).ConfigureAwait(false);
                        NativeAccessProtocol.Data(registration, 202);
                        status = await protocol.StatusAsync(state, cancel).ConfigureAwait(false);
                    }
                    // The binding is confirmed unchanged before the server status is reported to
                    // the caller.
                    sessions.Transact(prior => { RequireCurrent(prior, state); return prior; });
                    return status;
                }
            }
            finally { operations.Release(); }
        }

        public Task<NativeToolDecision> CheckToolAsync(string toolId, CancellationToken cancel)
        {
            // A malformed or overlong id is answered at once, without taking the semaphore.
            if (!NativeAccessState.Match(toolId, "[a-z][a-z0-9]*(?:[.-][a-z0-9]+)*") || toolId.Length > 80)
                return Task.FromResult(new NativeToolDecision(false, "Unknown tool.", false));
            return CheckAccessAsync(toolId, cancel);
        }

        internal Task<NativeToolDecision> RefreshPermissionsAsync(CancellationToken cancel)
        {
            // A null tool id makes CheckAccessAsync refresh permissions as a whole, through
            // CompleteOnlineRefresh instead of CompleteOnlineCheck.
            return CheckAccessAsync(null, cancel);
        }

        private async Task<NativeToolDecision> CheckAccessAsync(string toolId, CancellationToken cancel)
        {
            await operations.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                NativeAccessState state = sessions.Read();
                if (state == null || !state.SignedIn) return new NativeToolDecision(false, "Sign in to ZENTANOR Online first.", false);
                // A single coordinator is built from the state read here and reused for the
                // offline check, the start of the online check and its completion. That way the
                // sequence returned by BeginOnlineCheck is completed on the same instance.
                var coordinator = Coordinator(state);
                bool permanent = false;
                // The permanent office check runs under the transaction, after RequireCurrent and
                // OpenKey have confirmed the binding and the key.
                sessions.Transact(prior =>
                {
                    RequireCurrent(prior, state);
                    using (WindowsAccessDeviceKey key = OpenKey(prior))
                        permanent = coordinator.TryPermanentOfficeAccess(null);
                    return prior;
                });
                if (permanent)
                {
                    // With a permanent activation, a refresh (a null tool) always succeeds. A
                    // specific tool is allowed only if the saved activation covers it. No network
                    // request is made on this path.
                    bool officeAllowed = toolId == null || coordinator.TryPermanentOfficeAccess(toolId);
                    localBlocked = false;
                    return new NativeToolDecision(officeAllowed,
                        officeAllowed ? "Office activation is saved. Access is ready offline." : "The saved office activation does not include this tool.", false);
                }
                long sequence = 0;
                sessions.Transact(prior =>
                {
                    RequireCurrent(prior, state);
                    // BeginOnlineCheck returns a sequence number for this check, which is passed
                    // back when the check completes. A value of 0 means the protected cache could
                    // not be verified.
                    sequence = coordinator.BeginOnlineCheck(DateTime.UtcNow);
                    return prior;
                });
                if (sequence == 0)
                {
                    // A cache that fails verification blocks local allowances until a later
                    // successful check.
                    localBlocked = true;
                    return new NativeToolDecision(false, "The protected access cache could not be verified.", false);
                }
                // The outcome starts as InvalidResponse, so any path that leaves it unassigned
                // counts as an unverified response rather than a success.
                ToolOnlineOutcome outcome = ToolOnlineOutcome.InvalidResponse;
                string lease = null, failure = null;
                try
                {
                    using (WindowsAccessDeviceKey key = OpenKey(state))
                    {
                        // Renew the session only while it is near expiry.
                        if (!ToolLeaseVerifier.IsPermanentOfficeIdentity(keyId, state.AccountId)
                            && state.ExpiresUtc - DateTime.UtcNow < TimeSpan.FromDays(7))
                        {
                            DateTime renewalNow = DateTime.UtcNow;
                            NativeAccessResponse renewal = await protocol.ProveAsync(NativeAccessOperation.RenewSession,
                                state, key.SignChallenge, cancel).ConfigureAwait(false);
                            Dictionary<string, ZentanorJsonValue> data = NativeAccessProtocol.Data(renewal, 200);
                            NativeAccessProtocol.Exact(data, "expiresIn");
                            DateTime expiry = renewalNow.AddSeconds(
                                (double)NativeAccessProtocol.Number(data, "expiresIn", 30 * 24 * 60 * 60, 30 * 24 * 60 * 60));
                            // The lambda needs a captured copy of the pre-renewal state, because
                            // state itself is being reassigned by this same statement.
                            var renewedState = state;
                            state = sessions.Transact(prior =>
                            {
                                RequireCurrent(prior, renewedState);
                                cancel.ThrowIfCancellationRequested();
                                return new NativeAccessState(prior.DeviceId, prior.InstallationId, prior.KeyThumbprint,
                                    prior.Issuer, prior.Subject, prior.AccountId, prior.Email, prior.Token, expiry, 0);
                            });
                        }
                        // The lease request is signed with the device key. It uses the renewed
                        // state when a renewal happened.
                        NativeAccessResponse response = await protocol.ProveAsync(NativeAccessOperation.Lease, state, key.SignChallenge, cancel).ConfigureAwait(false);
                        ToolAccessHttpResponse summary = ToolAccessHttpResponse.Parse(response.Status, response.MediaType, response.Body);
                        // An HTTP 401 always means AuthenticationRequired, whatever the parsed
                        // body says. For other statuses the parsed outcome is used.
                        outcome = response.Status == 401 ? ToolOnlineOutcome.AuthenticationRequired : summary.Outcome;
                        if (outcome == ToolOnlineOutcome.Unreachable)
                            failure = "The account service returned HTTP " + response.Status + ".";
                        lease = summary.LeaseJws;
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (NativeAccessRequestException error)
                {
                    // Request errors are mapped by status: 401 means sign in again, 403 means
                    // denied, and 502, 503 or 504 count as unreachable. Every other status counts
                    // as an invalid response.
                    outcome = error.Status == 401 ? ToolOnlineOutcome.AuthenticationRequired
                        : error.Status == 403 ? ToolOnlineOutcome.Denied
                        : (error.Status == 502 || error.Status == 503 || error.Status == 504) ? ToolOnlineOutcome.Unreachable
                        : ToolOnlineOutcome.InvalidResponse;
                    failure = AccountProfileFailure(error);
                }
                catch (Exception error)
                {
                    // Other exceptions count as unreachable only when IsConnectivityFailure
                    // accepts them, and TLS failures never do. Every other exception is treated as
                    // an invalid response.
                    outcome = IsConnectivityFailure(error) ? ToolOnlineOutcome.Unreachable : ToolOnlineOutcome.InvalidResponse;
                    failure = AccountProfileFailure(error);
                }
                bool allowed = false;
                // Every outcome, including failures, is reported back to the coordinator with the
                // sequence number. The coordinator's result decides allowed, so an unreachable
                // service can still be allowed if the coordinator grants it.
                sessions.Transact(prior =>
                {
                    RequireCurrent(prior, state);
                    cancel.ThrowIfCancellationRequested();
                    allowed = toolId == null ? coordinator.CompleteOnlineRefresh(sequence, outcome, lease, DateTime.UtcNow)
                        : coordinator.CompleteOnlineCheck(sequence, outcome, lease, toolId, "Use", DateTime.UtcNow);
                    return prior;
                });
                // A block is recorded on denial, on an invalid response, or on a refresh that
                // succeeded online but returned no allowance. Unreachable and
                // AuthenticationRequired outcomes leave the flag as it was.
                if (outcome == ToolOnlineOutcome.Success && allowed) localBlocked = false;
                else if (outcome == ToolOnlineOutcome.Denied || outcome == ToolOnlineOutcome.InvalidResponse || (outcome == ToolOnlineOutcome.Success && !allowed && toolId == null)) localBlocked = true;
                string message = allowed ? "Access verified."
                    : outcome == ToolOnlineOutcome.AuthenticationRequired ? "Sign in again. No valid offline permission is available for this tool."
                    : outcome == ToolOnlineOutcome.Unreachable ? (failure ?? "Could not connect to the account service.") + " No valid offline permission is available for this tool."
                    : outcome == ToolOnlineOutcome.InvalidResponse ? (failure ?? "The account service response could not be verified.")
                    : "This account or device is not authorized for this tool.";
                // The third flag is true only when access was both allowed and confirmed online
                // during this call. An allowance from an unreachable check leaves it false.
                return new NativeToolDecision(allowed, message, allowed && outcome == ToolOnlineOutcome.Success);
            }
            catch (OperationCanceledException) { throw; }
            catch { localBlocked = true; return new NativeToolDecision(false, "Account verification failed. Open ZENTANOR Account to reconnect.", false); }
            finally { operations.Release(); }
        }

        public async Task SignOutAsync(CancellationToken cancel)
        {
            // Local use is blocked before anything else, so AllowsLocally stops granting access
            // even if the rest of sign-out fails.
            localBlocked = true;
            NativeAccessState signed = null;
            sessions.Transact(prior =>
            {
                // With no stored state there is nothing to clear, and no logout request is sent.
                if (prior == null) return null;
                signed = prior;
                if (prior.SignedIn)
                {
                    ToolAccessCoordinator coordinator = Coordinator(prior);
                    // The offline permission must be removed first. If removal fails, the method
                    // throws before WithoutSession is returned, and the caller sees an
                    // IOException.
                    if (!coordinator.SignOut(DateTime.UtcNow))
                        throw new IOException("The offline permission could not be removed. Sign out was not completed.");
                }
                return prior.WithoutSession();
            });
            // The server logout runs only after the local session is cleared, and any error from
            // it is swallowed, so sign-out completes locally even when offline.
            if (signed != null && signed.SignedIn)
                try { await protocol.LogoutAsync(signed, cancel).ConfigureAwait(false); } catch { }
        }

        private NativeAccessState RequireSession()
        {
            NativeAccessState state = sessions.Read();
            if (state == null || !state.SignedIn) throw new InvalidOperationException("Sign in to ZENTANOR Online first.");
            return state;
        }

        private ToolAccessCoordinator Coordinator(NativeAccessState state)
        {
            // A new coordinator is built on every call from the cache for this state, the pinned
            // trust key and the state's account, device, installation and key identity.
            return new ToolAccessCoordinator(cache(state), keyId, publicKey,
                state.AccountId, state.DeviceId, state.InstallationId, state.KeyThumbprint, 2);
        }

        private static WindowsAccessDeviceKey OpenKey(NativeAccessState state)
        {
            WindowsAccessDeviceKey key = WindowsAccessDeviceKey.OpenExisting(state.KeyName);
            // A key found under the name but with another thumbprint is disposed before the
            // exception, so its handle is not left open.
            if (key.KeyThumbprint != state.KeyThumbprint) { key.Dispose(); throw new CryptographicException("Device key mismatch."); }
            return key;
        }

        private static void RequireCurrent(NativeAccessState current, NativeAccessState expected)
        {
            // Two states match when they have the same revision, device id, key thumbprint and
            // token. A null current state, meaning nothing is stored, always fails.
            if (current == null || current.Revision != expected.Revision || current.DeviceId != expected.DeviceId
                || current.KeyThumbprint != expected.KeyThumbprint || current.Token != expected.Token)
                throw new InvalidOperationException("The account changed while this request was running.");
        }

        // Presentation-only classification.
        internal static string AccountProfileFailure(Exception error)
        {
            NativeAccessRequestException failure = error as NativeAccessRequestException;
            if (failure != null)
            {
                if (failure.Status == 401) return "The account session was rejected. Sign in again.";
                if (failure.Status == 403) return "The service rejected this account or device.";
                if (failure.Status == 429) return "The account service request limit was reached. Wait before refreshing.";
                return "The account service returned HTTP " + failure.Status + ". Please retry.";
            }

            // For anything other than a request error, the connection messages are tried first,
            // with a generic profile message as the fallback.
            string connection = AccountConnectionFailure(error);
            return connection ?? "Could not verify the account profile. Please retry.";
        }

        internal static string AccountConnectionFailure(Exception error)
        {
            // A top-level timeout is reported before the cause chain is walked.
            if (error is TimeoutException)
                return "The account service took too long to respond. Please retry.";
            // The whole InnerException chain is searched, so a TLS or name-resolution cause
            // wrapped inside an HttpRequestException still gets its specific message.
            for (Exception cursor = error; cursor != null; cursor = cursor.InnerException)
            {
                if (IsSecureConnectionFailure(cursor))
                    return "The secure connection to the account service could not be verified.";
                WebException web = cursor as WebException;
                SocketException socket = cursor as SocketException;
                if ((socket != null && (socket.SocketErrorCode == SocketError.HostNotFound
                    || socket.SocketErrorCode == SocketError.TryAgain))
                    || (web != null && (web.Status == WebExceptionStatus.NameResolutionFailure
                    || web.Status == WebExceptionStatus.ProxyNameResolutionFailure)))
                    return "The account service address could not be resolved. Check the network connection.";
            }
            // These checks look only at the outermost exception type. Null means no
            // connection-specific message applies.
            if (error is InvalidDataException) return "The account service response could not be verified.";
            if (error is HttpRequestException || error is WebException)
                return "Could not connect to the account service. Please retry.";
            return null;
        }

        private static bool IsSecureConnectionFailure(Exception error)
        {
            if (error is AuthenticationException) return true;
            WebException web = error as WebException;
            if (web != null && (web.Status == WebExceptionStatus.TrustFailure
                || web.Status == WebExceptionStatus.SecureChannelFailure)) return true;
            var win32 = error as System.ComponentModel.Win32Exception;
            // Two specific native error codes are also treated as secure-channel failures.
            return win32 != null && (win32.NativeErrorCode == unchecked((int)0x80090325)
                || win32.NativeErrorCode == unchecked((int)0x800B0109));
        }

        internal static bool IsConnectivityFailure(Exception error)
        {
            // A secure-channel failure anywhere in the chain rules out connectivity. This means an
            // invalid TLS handshake cannot count as an offline condition.
            for (Exception cursor = error; cursor != null; cursor = cursor.InnerException)
                if (IsSecureConnectionFailure(cursor)) return false;
            if (error is TimeoutException) return true;
            WebException web = error as WebException;
            // For WebException, only name resolution, connect failure and timeout statuses count
            // as unreachable.
            if (web != null)
                return web.Status == WebExceptionStatus.NameResolutionFailure
                    || web.Status == WebExceptionStatus.ProxyNameResolutionFailure
                    || web.Status == WebExceptionStatus.ConnectFailure
                    || web.Status == WebExceptionStatus.Timeout;

            // HttpClient identifies DNS/transport failure causes only by the underlying OS
            // SocketException. Walk the complete cause chain and exclude TLS/protocol causes so an
            // invalid secure response or an .NET implementation-string change cannot bypass the
            // offline-grace decision.
            if (!(error is HttpRequestException)) return false;
            // The first SocketException in the chain decides. If its code is not in the list,
            // false is returned and any deeper causes are not examined.
            for (Exception cursor = error.InnerException; cursor != null; cursor = cursor.InnerException)
            {
                SocketException socket = cursor as SocketException;
                if (socket != null)
                    return socket.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound
                        || socket.SocketErrorCode == System.Net.Sockets.SocketError.NetworkUnreachable
                        || socket.SocketErrorCode == System.Net.Sockets.SocketError.HostUnreachable
                        || socket.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused
                        || socket.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut
                        || socket.SocketErrorCode == System.Net.Sockets.SocketError.NetworkDown
                        || socket.SocketErrorCode == System.Net.Sockets.SocketError.NetworkReset
                        || socket.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionAborted
                        || socket.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionReset
                        || socket.SocketErrorCode == System.Net.Sockets.SocketError.TryAgain;
            }
            // An HttpRequestException with no SocketException in its chain is not treated as a
            // connectivity failure.
            return false;
        }

        /// <summary>
        /// Only the shared transport is disposed here, since both protocol objects send through it.
        /// </summary>
        public void Dispose() { transport.Dispose(); }
    }
}
