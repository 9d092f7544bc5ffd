/*
 * Checks for application and tool updates in the background, then downloads, verifies and launches
 * application installers. Application checks run on the thread pool and publish a
 * ZalnetraUpdateSnapshot under Sync, and a generation counter keeps only the newest check's
 * result. Tool availability is tracked separately by ZalnetraToolUpdateBadge, keyed on the
 * signed-in account context, and GetSnapshot merges both into one revision and status. An
 * installer comes either from an account release session, which is registered in AccountInstallers
 * and must be re-verified at launch, or from a manifest URI, which is streamed to a .part file,
 * size- and SHA-256-checked, then moved into place. ZalnetraUpdateNoticeGate filters and
 * rate-limits pushed update notices.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Zalnetra.QuasaLin.AccessControl;
using Zalnetra.QuasaLin.ModuleHost.Native;

namespace Rocks.ArrayFamilyByPath
{
    internal static class ZalnetraUpdateService
    {
        /// <summary>
        /// Remembers, for an installer path detached from an account release, the session to
        /// revalidate and the version, hash and size to verify the executable against before
        /// launch.
        /// </summary>
        private sealed class AccountInstaller
        {
            /// <summary>
            /// Release session that is revalidated before the detached installer may start.
            /// </summary>
            internal NativeUpdateReleaseSession Session;
            /// <summary>
            /// Copy of only the version, SHA-256 and file size reported by the account update, used
            /// by VerifyExecutable at launch.
            /// </summary>
            internal ZalnetraUpdateManifest Manifest;
        }

        /// <summary>
        /// Guards snapshot, checkGeneration, AccountInstallers and the tool-check scheduling
        /// fields; the badge has its own lock.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Keyed by installer path without regard to case, so two spellings differing only in case
        /// find the same entry.
        /// </summary>
        private static readonly Dictionary<string, AccountInstaller> AccountInstallers = new Dictionary<string, AccountInstaller>(StringComparer.OrdinalIgnoreCase);
        private static readonly ZalnetraToolUpdateBadge ToolBadge = new ZalnetraToolUpdateBadge();
        private const int ManifestTimeoutMilliseconds = 10000;
        private const int DownloadTimeoutMilliseconds = 30000;
        private const int MaximumManifestBytes = 1024 * 1024;
        /// <summary>
        /// Incremented by each BeginCheck; a worker whose captured value no longer matches has been
        /// superseded and drops its result.
        /// </summary>
        private static int checkGeneration;
        /// <summary>
        /// 1 while a tool check is queued or running, set and cleared with Interlocked so at most
        /// one runs at a time.
        /// </summary>
        private static int toolCheckRunning;
        /// <summary>
        /// Set when an immediate check is asked for during a running one, so the finishing worker
        /// starts another.
        /// </summary>
        private static bool toolCheckAgain;
        /// <summary>
        /// Earliest UTC time a non-immediate tool check may start; each started check pushes it 20
        /// seconds ahead.
        /// </summary>
        private static DateTime nextToolNoticeCheck;
        /// <summary>
        /// Tool availability reported by local code, ORed with the badge's value in GetSnapshot.
        /// </summary>
        private static bool localToolsAvailable;
        private static ZalnetraUpdateSnapshot snapshot = new ZalnetraUpdateSnapshot
        {
            Revision = 0,
            Status = ZalnetraUpdateStatus.Idle
        };

        /// <summary>
        /// Returns null when no one is signed in; otherwise joins the tool channel with account,
        /// device, installation and key thumbprint, so a change to any of them counts as a new
        /// context for the badge.
        /// </summary>
        static string ToolUpdateContext()
        {
            string endpoint = ZentanorNativeRuntime.ActiveToolChannel;
            NativeAccessState state = ZentanorAccountGate.Client.ReadState();
            return state == null || !state.SignedIn
                ? null
                : endpoint + ":" + state.AccountId + ":" + state.DeviceId + ":" + state.InstallationId + ":" + state.KeyThumbprint;
        }

        /// <summary>
        /// Observe returns true only when the context differs from the last one seen, which clears
        /// the badge and starts an immediate check for the new account.
        /// </summary>
        internal static void RefreshToolUpdateAccount()
        {
            if (ToolBadge.Observe(ToolUpdateContext()))
            {
                BeginToolAvailabilityCheck(true);
            }
        }

        /// <summary>
        /// The revision is bumped only on a real change, so repeated calls with the same value do
        /// not signal consumers.
        /// </summary>
        internal static void SetLocalToolUpdateAvailable(bool available)
        {
            lock (Sync)
            {
                if (localToolsAvailable != available) { localToolsAvailable = available; snapshot.Revision++; }
            }
        }

        /// <summary>
        /// Non-immediate calls are throttled to one every 20 seconds; immediate calls bypass the
        /// throttle but still wait their turn if a check is already running.
        /// </summary>
        internal static void BeginToolAvailabilityCheck(bool immediate)
        {
            lock (Sync)
            {
                if (!immediate && DateTime.UtcNow < nextToolNoticeCheck) return;
                // Claims the running flag; a second caller finds 1 and returns, after recording an
                // immediate request so it is not lost.
                if (Interlocked.CompareExchange(ref toolCheckRunning, 1, 0) != 0)
                {
                    if (immediate) toolCheckAgain = true;
                    return;
                }
                nextToolNoticeCheck = DateTime.UtcNow.AddSeconds(20);
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool retry;
                try
                {
                    // With no signed-in context there is nothing to check; the badge is cleared
                    // and the finally block still releases the running flag.
                    if (string.IsNullOrEmpty(ToolUpdateContext()))
                    {
                        ToolBadge.Observe(null);
                        return;
                    }
                    // The offer itself is not used here: CheckToolUpdateAvailability records the
                    // result in the badge, and the using blocks dispose the offer, updater and
                    // two-minute timeout.
                    using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2.0)))
                    using (ZentanorToolUpdateStager updater = ZentanorNativeRuntime.CreateToolUpdater(new Uri("https://updates.toolvendor.example/"), ZentanorNativeRuntime.ActiveToolChannel, timeout.Token))
                    using (ZentanorToolUpdateOffer offer = CheckToolUpdateAvailability(updater, timeout.Token))
                    {
                    }
                }
                catch
                {
                }
                finally
                {
                    lock (Sync)
                    {
                        Interlocked.Exchange(ref toolCheckRunning, 0);
                        retry = toolCheckAgain;
                        toolCheckAgain = false;
                    }
                    // Catches an account change that happened during the check; if there was one,
                    // this itself starts an immediate check, and retry may then find the flag
                    // taken and just set toolCheckAgain.
                    try { RefreshToolUpdateAccount(); } catch { }
                    if (retry) BeginToolAvailabilityCheck(true);
                }
            });
        }

        /// <summary>
        /// Records the check in the badge using a generation, so the result is kept only if the
        /// context is unchanged and no newer check began. Example: Begin with context A returns 6;
        /// if the user switches to B before Complete, Observe(B) raises the generation to 7 and the
        /// result for 6 is dropped. The caller owns the returned offer.
        /// </summary>
        internal static ZentanorToolUpdateOffer CheckToolUpdateAvailability(ZentanorToolUpdateStager updater, CancellationToken cancel)
        {
            string context = ToolUpdateContext();
            long generation = ToolBadge.Begin(context);
            ZentanorToolUpdateOffer offer = updater.Check(cancel);
            try
            {
                bool toolsAvailable;
                ZentanorNativeRuntime.DescribeToolUpdate(offer, out toolsAvailable);
                ToolBadge.Complete(generation, context, ToolUpdateContext(), toolsAvailable);
                return offer;
            }
            catch
            {
                // The offer is disposed only on failure; on success it passes to the caller.
                offer.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Revision is the sum of the service and badge revisions, so a caller comparing revisions
        /// sees a change when either part changes.
        /// </summary>
        public static ZalnetraUpdateSnapshot GetSnapshot()
        {
            lock (Sync)
            {
                return new ZalnetraUpdateSnapshot
                {
                    Revision = snapshot.Revision + ToolBadge.Revision,
                    Status = snapshot.Status,
                    Manifest = snapshot.Manifest,
                    ErrorMessage = snapshot.ErrorMessage,
                    ToolsAvailable = ToolBadge.Available || localToolsAvailable
                };
            }
        }

        /// <summary>
        /// Starts a throttled tool check, then either wakes the silent updater on the beta channel,
        /// skipping the manifest check, or runs a background manifest check for the configured
        /// channel.
        /// </summary>
        public static void BeginAutomaticCheck()
        {
            BeginToolAvailabilityCheck(false);
            if (ZalnetraProductInfo.GetUpdateChannel() == "beta")
            {
                ZentanorSilentUpdateRuntime.Wake();
                return;
            }
            BeginCheck(ZalnetraProductInfo.GetUpdateChannel(), FetchManifest, true);
        }

        public static void BeginCheck(string channel)
        {
            BeginCheck(channel, FetchManifest);
        }

        internal static void BeginCheck(string channel, Func<string, ZalnetraUpdateManifest> fetchManifest)
        {
            BeginCheck(channel, fetchManifest, false);
        }

        /// <summary>
        /// A foreground check shows Checking at once and clears any previous manifest or error; a
        /// background check leaves the visible snapshot alone until a result arrives.
        /// </summary>
        internal static void BeginCheck(string channel, Func<string, ZalnetraUpdateManifest> fetchManifest, bool background)
        {
            if (fetchManifest == null) throw new ArgumentNullException("fetchManifest");
            string normalizedChannel = ZalnetraProductInfo.NormalizeChannel(channel);
            int generation;
            lock (Sync)
            {
                // Example: checks 3 and 4 start; if 3 finishes last, its generation no longer
                // matches and its result is discarded.
                generation = ++checkGeneration;
                if (!background)
                {
                    snapshot = new ZalnetraUpdateSnapshot
                    {
                        Revision = snapshot.Revision + 1,
                        Status = ZalnetraUpdateStatus.Checking
                    };
                }
            }

            ThreadPool.QueueUserWorkItem(delegate
            {
                ZalnetraUpdateSnapshot next;
                try
                {
                    ZalnetraUpdateManifest manifest = fetchManifest(normalizedChannel);
                    // Rejects a manifest for a different channel, so a result for one channel
                    // cannot show as the answer for another.
                    if (!string.Equals(manifest.Channel, normalizedChannel, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("The update channel does not match the requested channel.");
                    }
                    // A positive comparison means the published version is newer than the one
                    // given here (Available), negative means the installed build is newer
                    // (AheadOfPublished), and zero means Current.
                    int comparison = manifest.CompareToInstalled("0.20.155");
                    next = new ZalnetraUpdateSnapshot
                    {
                        Status = comparison > 0
                            ? ZalnetraUpdateStatus.Available
                            : comparison < 0
                                ? ZalnetraUpdateStatus.AheadOfPublished
                                : ZalnetraUpdateStatus.Current,
                        Manifest = manifest
                    };
                }
                catch (Exception exception)
                {
                    next = new ZalnetraUpdateSnapshot
                    {
                        Status = ZalnetraUpdateStatus.Error,
                        ErrorMessage = GetFriendlyError(exception)
                    };
                }

                lock (Sync)
                {
                    if (generation != checkGeneration)
                    {
                        return;
                    }
                    // A failed background check does not replace a good manifest for the same
                    // channel, so a transient network error leaves an earlier Available or Current
                    // result in place.
                    if (background && next.Status == ZalnetraUpdateStatus.Error &&
                        snapshot.Manifest != null && snapshot.Manifest.Channel == normalizedChannel)
                    {
                        return;
                    }
                    next.Revision = snapshot.Revision + 1;
                    snapshot = next;
                }
            });
        }

        /// <summary>
        /// Returns the path of a verified installer. Account releases are downloaded through the
        /// account client and registered for re-verification at launch; other releases come from
        /// DownloadUri and are checked against the manifest's size and SHA-256. Throws on any
        /// mismatch or transport failure.
        /// </summary>
        public static string DownloadAndVerifyInstaller(
            ZalnetraUpdateManifest manifest,
            Action<long, long> progress)
        {
            if (manifest == null) throw new ArgumentNullException("manifest");

            if (manifest.AccountRelease != null)
            {
                NativeAccessClient client = ZentanorAccountGate.Client;
                // The session is validated before and after the download, so a release revoked
                // while downloading is not handed out.
                client.ValidateReleaseUpdateSessionAsync(manifest.AccountRelease, false, CancellationToken.None).GetAwaiter().GetResult();
                using (ZentanorAccountApplicationUpdate update = new ZentanorAccountApplicationUpdate(client, manifest.AccountRelease, CancellationToken.None))
                {
                    // Guards against the account service now offering a release different from the
                    // one the user selected.
                    if (update.Manifest.Version != manifest.Version || update.Manifest.Sha256 != manifest.Sha256)
                    {
                        throw new InvalidDataException("The selected application release changed.");
                    }
                    update.Download(ZentanorNativeRuntime.AutomaticUpdateWorkRoot, CancellationToken.None);
                    client.ValidateReleaseUpdateSessionAsync(manifest.AccountRelease, false, CancellationToken.None).GetAwaiter().GetResult();
                    if (progress != null)
                    {
                        // The account download reports no incremental progress, so completion is
                        // reported once as full size.
                        progress(manifest.FileSize, manifest.FileSize);
                    }
                    string path = update.DetachForManualLaunch();
                    lock (Sync)
                    {
                        // Dictionary.Add throws ArgumentException if this path is already
                        // registered.
                        AccountInstallers.Add(path, new AccountInstaller
                        {
                            Session = manifest.AccountRelease,
                            Manifest = new ZalnetraUpdateManifest
                            {
                                Version = update.Manifest.Version,
                                Sha256 = update.Manifest.Sha256,
                                FileSize = update.Manifest.FileSize
                            }
                        });
                    }
                    return path;
                }
            }

            if (!ZalnetraProductInfo.IsTrustedUpdateUri(manifest.DownloadUri))
            {
                throw new InvalidOperationException("The installer download address is not trusted.");
            }

            // Only the last segment of the URI path names the local file, and it must match the
            // version pattern below.
            string fileName = Path.GetFileName(manifest.DownloadUri.LocalPath);
            if (!IsExpectedInstallerFileName(fileName, manifest.Version))
            {
                throw new InvalidOperationException("The update does not point to a valid installer.");
            }

            string directory = Path.Combine(Path.GetTempPath(), "ZALNETRA", "Updates", manifest.Version);
            Directory.CreateDirectory(directory);
            string targetPath = Path.Combine(directory, fileName);
            string temporaryPath = targetPath + ".part";
            // Removes a .part file left by an earlier failed attempt, since FileMode.CreateNew
            // below throws if the file exists.
            TryDelete(temporaryPath);

            HttpWebRequest request = CreateRequest(manifest.DownloadUri, DownloadTimeoutMilliseconds);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new InvalidOperationException("The update server returned " + (int)response.StatusCode + ".");
                }
                long expectedSize = manifest.FileSize;
                // ContentLength is -1 when the server gives no length, so the header is only
                // checked when present; the loop below enforces the size either way.
                if (response.ContentLength > 0 && response.ContentLength != expectedSize)
                {
                    throw new InvalidOperationException("The downloaded installer size does not match the signed release.");
                }
                using (Stream source = response.GetResponseStream())
                using (FileStream destination = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[81920];
                    long transferred = 0;
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        transferred += read;
                        // Stops as soon as the stream passes the signed size instead of writing an
                        // oversized file.
                        if (transferred > expectedSize)
                        {
                            throw new InvalidOperationException("The downloaded installer is larger than the signed release.");
                        }
                        destination.Write(buffer, 0, read);
                        if (progress != null) progress(transferred, expectedSize);
                    }
                    if (transferred != expectedSize)
                    {
                        throw new InvalidOperationException("The downloaded installer is incomplete.");
                    }
                }
            }

            string actualSha256 = ComputeSha256(temporaryPath);
            // ComputeSha256 emits uppercase hex, so the comparison ignores case to accept a
            // lowercase manifest hash.
            if (!string.Equals(actualSha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(temporaryPath);
                throw new InvalidOperationException("The downloaded installer failed its security check.");
            }

            // File.Move throws if the target exists, so an older copy is removed first; if that
            // delete fails quietly, the move throws.
            TryDelete(targetPath);
            File.Move(temporaryPath, targetPath);
            return targetPath;
        }

        /// <summary>
        /// The version must parse with at least three parts (Version.TryParse of "1.2" leaves Build
        /// at -1). Example: "0.20.155" accepts only "ZENTANOR 0.20.155.exe"; "0.20.64" also accepts
        /// "ZALNETRA-Revit-Toolbar-Setup-0.20.64.exe" because it is below 0.20.65.
        /// </summary>
        internal static bool IsExpectedInstallerFileName(string fileName, string version)
        {
            Version parsed;
            if (!Version.TryParse(version, out parsed) || parsed.Build < 0) return false;
            if (string.Equals(fileName, "ZENTANOR " + version + ".exe", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return parsed < new Version(0, 20, 65) &&
                string.Equals(fileName,
                    "ZALNETRA-Revit-Toolbar-Setup-" + version + ".exe",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Starts only plain downloaded installers; registered account installers throw here, and
        /// AccountInstallerForPath also throws for unregistered files under the automatic update
        /// work root.
        /// </summary>
        public static void LaunchInstaller(string installerPath)
        {
            AccountInstaller account = AccountInstallerForPath(installerPath);
            if (account != null)
            {
                throw new InvalidOperationException("This account release must be reverified before launch.");
            }
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = installerPath,
                UseShellExecute = true
            };
            Process.Start(startInfo);
        }

        /// <summary>
        /// Returns the registered account entry, or null for an ordinary path, and throws for an
        /// unregistered file inside the work root so such a file cannot be launched without
        /// verification.
        /// </summary>
        private static AccountInstaller AccountInstallerForPath(string path)
        {
            AccountInstaller account;
            lock (Sync) { AccountInstallers.TryGetValue(path, out account); }
            string downloadRoot = ZentanorNativeRuntime.AutomaticUpdateWorkRoot;
            if (account == null && downloadRoot != null)
            {
                // The trailing separator stops a sibling folder from matching: with root C:\Work\,
                // a path under C:\Work2\ does not start with it.
                string root = Path.GetFullPath(downloadRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Check this account release again before installing it.");
                }
            }
            return account;
        }

        internal static Task LaunchInstallerAsync(string path, CancellationToken cancel)
        {
            // Runs on the thread pool so the async session validation and file verification do not
            // block the caller.
            return Task.Run(async delegate
            {
                AccountInstaller account = AccountInstallerForPath(path);
                if (account != null)
                {
                    NativeAccessClient client = ZentanorAccountGate.Client;
                    await client.ValidateReleaseUpdateSessionAsync(account.Session, false, cancel).ConfigureAwait(false);
                    // The file stays open with FileShare.Read from verification through
                    // Process.Start, so it cannot be opened for writing in between.
                    using (FileStream executable = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        ZentanorAccountApplicationUpdate.VerifyExecutable(path, executable, account.Manifest);
                        // A final synchronous session check right before starting the process,
                        // after the file has been verified.
                        client.RequireReleaseUpdateSession(account.Session, false);
                        cancel.ThrowIfCancellationRequested();
                        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                    }
                    return;
                }
                cancel.ThrowIfCancellationRequested();
                // Non-account paths go through LaunchInstaller, which repeats the lookup and its
                // work-root check.
                LaunchInstaller(path);
            });
        }

        /// <summary>
        /// On beta, an account release offer is tried first and any failure there is swallowed;
        /// without a session or offer, the published manifest for the channel is fetched and
        /// verified instead.
        /// </summary>
        private static ZalnetraUpdateManifest FetchManifest(string channel)
        {
            if (channel == "beta")
            {
                NativeUpdateReleaseSession session = null;
                try
                {
                    session = ZentanorAccountGate.Client.GetReleaseUpdateSessionAsync(
                        ZentanorNativeRuntime.ActiveRevitYear,
                        "application",
                        CancellationToken.None).GetAwaiter().GetResult();
                }
                catch
                {
                }
                if (session != null && session.Offer != null)
                {
                    using (ZentanorAccountApplicationUpdate update = new ZentanorAccountApplicationUpdate(
                        ZentanorAccountGate.Client,
                        session,
                        CancellationToken.None))
                    {
                        // Attaching the session is what makes DownloadAndVerifyInstaller take the
                        // account path for this manifest.
                        update.Manifest.AccountRelease = session;
                        return update.Manifest;
                    }
                }
            }
            // Adds TLS 1.2 to the process-wide protocol set without removing protocols already
            // enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            Uri manifestUri = ZalnetraProductInfo.GetManifestUri(channel);
            if (!ZalnetraProductInfo.IsTrustedUpdateUri(manifestUri))
            {
                throw new InvalidOperationException("The update information address is not trusted.");
            }

            HttpWebRequest request = CreateRequest(manifestUri, ManifestTimeoutMilliseconds);
            request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new InvalidOperationException("The update server returned " + (int)response.StatusCode + ".");
                }
                // The header check rejects a declared oversize body early; the loop below enforces
                // the 1 MiB cap when the length is missing or wrong.
                if (response.ContentLength > MaximumManifestBytes)
                {
                    throw new InvalidOperationException("The update information is too large.");
                }
                using (Stream responseStream = response.GetResponseStream())
                using (MemoryStream buffer = new MemoryStream())
                {
                    byte[] chunk = new byte[16384];
                    int read;
                    while ((read = responseStream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        if (buffer.Length + read > MaximumManifestBytes)
                        {
                            throw new InvalidOperationException("The update information is too large.");
                        }
                        buffer.Write(chunk, 0, read);
                    }
                    // The strict decoder throws on invalid UTF-8 bytes, and that exception becomes
                    // an Error snapshot in BeginCheck.
                    string text = new UTF8Encoding(false, true).GetString(buffer.ToArray());
                    return ZalnetraUpdateManifestParser.ParseAndVerify(text);
                }
            }
        }

        private static HttpWebRequest CreateRequest(Uri uri, int timeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            request.Timeout = timeout;
            // The same limit applies to connecting and to each read, so a stalled transfer also
            // fails.
            request.ReadWriteTimeout = timeout;
            request.UserAgent = "ZALNETRA Revit Tools/0.20.155";
            // Without auto-redirect a 3xx response comes back as the response itself and fails the
            // OK status check, rather than being followed to another address.
            request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return request;
        }

        /// <summary>
        /// Returns 64 uppercase hex characters, two per hash byte.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] hash = sha256.ComputeHash(stream);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash)
                {
                    builder.Append(value.ToString("X2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// A WebException, which GetResponse also throws for 4xx and 5xx replies, gets one fixed
        /// connection message; other exceptions show their own message.
        /// </summary>
        private static string GetFriendlyError(Exception exception)
        {
            WebException webException = exception as WebException;
            if (webException != null)
            {
                return "Could not reach the ZALNETRA update service. Check the internet connection and try again.";
            }
            return exception.Message;
        }

        /// <summary>
        /// Errors are ignored, so callers must not rely on the file being gone afterwards.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Tracks tool update availability for one account context. Any context change clears
    /// availability and bumps the generation, so results started under an older context or older
    /// generation are discarded in Complete.
    /// </summary>
    internal sealed class ZalnetraToolUpdateBadge
    {
        private readonly object gate = new object();
        private string context;
        private long generation;
        private int revision;
        private bool available;
        internal int Revision { get { lock (gate) return revision; } }
        internal bool Available { get { lock (gate) return available; } }
        internal bool Observe(string current)
        {
            lock (gate)
            {
                if (context == current) return false;
                context = current;
                generation++;
                available = false;
                revision++;
                return true;
            }
        }
        internal long Begin(string current)
        {
            // Monitor locks are reentrant, so calling Observe while holding gate is allowed; the
            // returned value identifies this check.
            lock (gate) { Observe(current); return ++generation; }
        }
        internal void Complete(long expected, string started, string current, bool value)
        {
            bool changed;
            lock (gate)
            {
                Observe(current);
                // A result is kept only if no newer Begin or context change happened, the context
                // is the one the check started with, and someone is signed in.
                if (expected != generation || started != current || string.IsNullOrEmpty(current)) return;
                changed = available != value; available = value;
                if (changed) revision++;
            }
        }
    }

    /// <summary>
    /// Keeps at most one notification client, created only on the beta channel, whose callback runs
    /// BeginAutomaticCheck.
    /// </summary>
    internal static class ZalnetraUpdateNotifications
    {
        private static readonly object Sync = new object();
        private static ZalnetraUpdateNotificationClient client;
        public static void Start()
        {
            lock (Sync)
            {
                if (client != null || ZalnetraProductInfo.GetUpdateChannel() != "beta") return;
                client = new ZalnetraUpdateNotificationClient(ZalnetraProductInfo.GetNotificationUri(), ZalnetraUpdateService.BeginAutomaticCheck);
                client.Start();
            }
        }
        /// <summary>
        /// Clearing the field after disposal lets a later Start create a new client.
        /// </summary>
        public static void Stop()
        {
            lock (Sync)
            {
                if (client != null) client.Dispose();
                client = null;
            }
        }
    }

    /// <summary>
    /// Decides when pushed update notices should trigger a check: distinct notices and reconnects
    /// set pending, and TakeCheck releases at most one check per 20 seconds.
    /// </summary>
    internal sealed class ZalnetraUpdateNoticeGate
    {
        /// <summary>
        /// Accepts only one exact notice form: "zentanor-update/1 beta " followed by 64 uppercase hex
        /// characters, which is 18 + 64 = 82 characters. The length test in Receive rejects
        /// anything else before the regex runs.
        /// </summary>
        private static readonly Regex Hint = new Regex(@"\Aprc-update/1 beta [A-F0-9]{64}\z", RegexOptions.CultureInvariant);
        private readonly object sync = new object();
        private string lastNotice;
        private bool pending;
        private DateTime nextCheck;
        /// <summary>
        /// Notices may have been missed while disconnected, so a check is requested after every
        /// reconnect.
        /// </summary>
        public void Reconnected() { lock (sync) pending = true; }
        public bool Receive(string text)
        {
            // Keep-alive and ready messages are recognised but do not request a check.
            if (text == "pong" || text == "zentanor-update/1 ready") return true;
            if (text == null || text.Length != 82 || !Hint.IsMatch(text)) return false;
            lock (sync)
            {
                // A repeat of the last notice is ignored; only a different notice sets pending.
                if (lastNotice != text) { lastNotice = text; pending = true; }
            }
            return true;
        }
        public bool TakeCheck(DateTime now)
        {
            lock (sync)
            {
                // A throttled request stays pending. Example: taken at 0s, so the next is allowed
                // at 20s; a new notice at 5s makes TakeCheck return false at 10s and true at 20s.
                if (!pending || now < nextCheck) return false;
                pending = false;
                nextCheck = now.AddSeconds(20);
                return true;
            }
        }
    }
}
