/*
 * Downloads one artifact over HTTPS into a caller's stream, accepting it only from a single
 * configured origin and, when a native credential is supplied, only from paths that credential is
 * scoped to. Constructors validate the origin, timeout and optional credential, then build an
 * HttpClient whose own timeout is disabled. Download checks every argument synchronously and then
 * blocks on DownloadAsync, which streams the body while enforcing the status, URL, length and
 * SHA-256 checks. Every awaited step is raced against one shared deadline task by AwaitBounded.
 * Operations abandoned at the deadline are watched so that late results are disposed and late
 * faults reach an optional observer.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Zalnetra.QuasaLin.ToolTransport
{
    public sealed class ZentanorToolHttpsTransport : IDisposable
    {
        /// <summary>
        /// Size of each read from the response body: 16 * 1024 = 16384 bytes.
        /// </summary>
        private const int BufferBytes = 16 * 1024;
        /// <summary>
        /// Upper bound on maximumBytes when no SHA-256 is supplied (1 MiB).
        /// </summary>
        private const long MaximumMetadataBytes = 1024 * 1024;
        private readonly Uri allowedOrigin;
        private readonly string nativeToken;
        private readonly string releaseId;
        private readonly TimeSpan timeout;
        private readonly HttpClient client;
        /// <summary>
        /// Optional callback for exceptions from operations abandoned after the deadline. It may be
        /// null, in which case those exceptions are dropped.
        /// </summary>
        private readonly Action<Exception> abandonedFaultObserver;
        /// <summary>
        /// Set once by Dispose and checked at the start of Download.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Builds its own handler with no redirects, cookies, default credentials or decompression.
        /// The client owns that handler and disposes it.
        /// </summary>
        public ZentanorToolHttpsTransport(Uri allowedOrigin, TimeSpan timeout)
            : this(allowedOrigin, timeout, CreateHandler(), true, null) { }

        public ZentanorToolHttpsTransport(Uri allowedOrigin, TimeSpan timeout, string nativeToken)
            : this(allowedOrigin, timeout)
        {
            // The chained constructor has already checked the origin shape and timeout. This adds
            // that the origin must equal the fixed origin string and the token must be exactly 43
            // letters, digits, underscores or hyphens.
            if (allowedOrigin.AbsoluteUri != "https://downloads.toolhost.example/" ||
                nativeToken == null || !Regex.IsMatch(nativeToken, "\\A[A-Za-z0-9_-]{43}\\z"))
                throw new ArgumentException("A bound ZENTANOR trial credential is required.");
            // A token with no releaseId makes Download accept only the trial tools path prefix.
            this.nativeToken = nativeToken;
        }

        /// <summary>
        /// Credential validation runs inside the chained argument, so a bad origin, token or
        /// release throws before any handler or client exists.
        /// </summary>
        public ZentanorToolHttpsTransport(Uri allowedOrigin, TimeSpan timeout, string nativeToken,
            string releaseId)
            : this(ValidateReleaseCredential(allowedOrigin, nativeToken, releaseId), timeout)
        {
            // With both token and release set, Download checks sources through IsReleaseSource
            // instead of the trial prefix.
            this.nativeToken = nativeToken;
            this.releaseId = releaseId;
        }

        /// <summary>
        /// These internal overloads take a caller-supplied handler and pass ownsHandler false, so
        /// Dispose leaves that handler alive.
        /// </summary>
        internal ZentanorToolHttpsTransport(Uri allowedOrigin, TimeSpan timeout, string nativeToken,
            string releaseId, HttpMessageHandler handler)
            : this(ValidateReleaseCredential(allowedOrigin, nativeToken, releaseId), timeout, handler, false, null)
        {
            this.nativeToken = nativeToken;
            this.releaseId = releaseId;
        }

        internal ZentanorToolHttpsTransport(Uri allowedOrigin, TimeSpan timeout,
            string nativeToken, HttpMessageHandler handler)
            : this(allowedOrigin, timeout, handler, false, null)
        {
            if (allowedOrigin.AbsoluteUri != "https://downloads.toolhost.example/" ||
                nativeToken == null || !Regex.IsMatch(nativeToken, "\\A[A-Za-z0-9_-]{43}\\z"))
                throw new ArgumentException("A bound ZENTANOR trial credential is required.");
            this.nativeToken = nativeToken;
        }

        internal ZentanorToolHttpsTransport(Uri allowedOrigin, TimeSpan timeout,
            HttpMessageHandler handler)
            : this(allowedOrigin, timeout, handler, false, null) { }

        internal ZentanorToolHttpsTransport(Uri allowedOrigin, TimeSpan timeout,
            HttpMessageHandler handler, Action<Exception> abandonedFaultObserver)
            : this(allowedOrigin, timeout, handler, false, abandonedFaultObserver) { }

        /// <summary>
        /// Accepts a timeout from 1 ms to 10 minutes inclusive. HttpClient.Timeout is infinite
        /// because DownloadAsync enforces the deadline with a linked token.
        /// </summary>
        private ZentanorToolHttpsTransport(Uri allowedOrigin, TimeSpan timeout,
            HttpMessageHandler handler, bool ownsHandler,
            Action<Exception> abandonedFaultObserver)
        {
            if (!IsOrigin(allowedOrigin))
                throw new ArgumentException("An exact HTTPS origin is required.", "allowedOrigin");
            if (timeout < TimeSpan.FromMilliseconds(1) || timeout > TimeSpan.FromMinutes(10))
                throw new ArgumentOutOfRangeException("timeout");
            if (handler == null) throw new ArgumentNullException("handler");
            this.allowedOrigin = allowedOrigin;
            this.timeout = timeout;
            this.abandonedFaultObserver = abandonedFaultObserver;
            client = new HttpClient(handler, ownsHandler)
            {
                Timeout = System.Threading.Timeout.InfiniteTimeSpan
            };
        }

        /// <summary>
        /// Validates everything before any network call, then runs DownloadAsync to completion on
        /// the calling thread.
        /// </summary>
        public void Download(Uri source, Stream destination, long maximumBytes,
            long? expectedLength, string expectedSha256,
            System.Threading.CancellationToken cancellation)
        {
            if (disposed) throw new ObjectDisposedException("ZentanorToolHttpsTransport");
            // Only scheme, host and port are compared here. Any path is allowed unless a native
            // credential narrows it below.
            if (!IsSource(source) || !SameOrigin(allowedOrigin, source))
                throw new ArgumentException("Source is outside the approved HTTPS origin.", "source");
            if (nativeToken != null && releaseId == null &&
                !source.AbsolutePath.StartsWith("/v1/native/trial/tools/v1/", StringComparison.Ordinal))
                throw new ArgumentException("Native credentials are limited to trial artifact requests.", "source");
            if (nativeToken != null && releaseId != null && !IsReleaseSource(source))
                throw new ArgumentException("Native credentials are limited to the selected release's artifacts.", "source");
            if (destination == null || !destination.CanWrite)
                throw new ArgumentException("A writable destination is required.", "destination");
            if (maximumBytes <= 0) throw new ArgumentOutOfRangeException("maximumBytes");
            if (expectedLength.HasValue && (expectedLength.Value < 0 || expectedLength.Value > maximumBytes))
                throw new ArgumentOutOfRangeException("expectedLength");
            if (expectedSha256 != null && !IsUpperSha256(expectedSha256))
                throw new ArgumentException("Expected SHA-256 must be 64 uppercase hexadecimal characters.", "expectedSha256");
            // A hash-checked download with no expected length may allow up to 2 MiB, and one
            // without a hash up to 1 MiB. For example, maximumBytes of 5 MiB passes only when both
            // expectedLength and expectedSha256 are given.
            long unsignedMaximum = expectedSha256 == null
                ? MaximumMetadataBytes : 2L * 1024 * 1024;
            if ((!expectedLength.HasValue || expectedSha256 == null) &&
                maximumBytes > unsignedMaximum)
                throw new ArgumentOutOfRangeException("maximumBytes",
                    "Unsigned bounds are limited to small metadata downloads.");
            // Cancellation requested before the call throws here, before a request is built.
            cancellation.ThrowIfCancellationRequested();
            // Every await inside uses ConfigureAwait(false), so blocking here does not wait on the
            // caller's synchronization context.
            DownloadAsync(source, destination, maximumBytes, expectedLength, expectedSha256, cancellation).GetAwaiter().GetResult();
        }

        private async Task DownloadAsync(Uri source, Stream destination, long maximumBytes,
            long? expectedLength, string expectedSha256,
            System.Threading.CancellationToken cancellation)
        {
            // The linked token is cancelled either by the caller's token or by the timeout below.
            using (System.Threading.CancellationTokenSource linked =
                System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, source))
            {
                // One deadline covers the whole download, including headers, every read and every
                // write, not each step separately.
                linked.CancelAfter(timeout);
                // This delay never finishes on its own. It completes only when the linked token is
                // cancelled, which makes it the deadline signal for AwaitBounded.
                System.Threading.Tasks.Task delay =
                    System.Threading.Tasks.Task.Delay(System.Threading.Timeout.Infinite,
                    linked.Token);
                try
                {
                    request.Headers.Accept.ParseAdd("application/octet-stream");
                    if (nativeToken != null)
                        request.Headers.Authorization =
                            new AuthenticationHeaderValue("ZENTANOR-Native", nativeToken);
                    // ResponseHeadersRead lets the body be streamed, so the size limits apply read
                    // by read instead of after buffering the whole body.
                    using (HttpResponseMessage response = await AwaitBounded(client.SendAsync(request,
                        HttpCompletionOption.ResponseHeadersRead, linked.Token), delay,
                        linked.Token, cancellation).ConfigureAwait(false))
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                            throw new InvalidDataException("Artifact request did not return HTTP 200.");
                        // Rejects a response whose final request URI differs from the source or
                        // leaves the approved origin.
                        if (response.RequestMessage != null &&
                            (!IsSource(response.RequestMessage.RequestUri) ||
                            !SameOrigin(allowedOrigin, response.RequestMessage.RequestUri) ||
                            response.RequestMessage.RequestUri != source))
                            throw new InvalidDataException("Artifact response changed the requested URL.");
                        if (response.Content == null)
                            throw new InvalidDataException("Artifact response has no body.");
                        // Content-Length is optional. When present, it must fit maximumBytes and
                        // match expectedLength.
                        long? responseLength = response.Content.Headers.ContentLength;
                        if (responseLength.HasValue &&
                            (responseLength.Value < 0 || responseLength.Value > maximumBytes ||
                            (expectedLength.HasValue && responseLength.Value != expectedLength.Value)))
                            throw new InvalidDataException("Artifact response length is outside the signed bounds.");
                        using (Stream input = await AwaitBounded(response.Content.ReadAsStreamAsync(),
                            delay, linked.Token, cancellation).ConfigureAwait(false))
                        using (SHA256 hash = SHA256.Create())
                        {
                            byte[] buffer = new byte[BufferBytes];
                            long copied = 0;
                            while (true)
                            {
                                // A read ending after the deadline makes AwaitBounded throw, and
                                // its result is ignored.
                                int read = await AwaitBounded(input.ReadAsync(buffer, 0, buffer.Length,
                                    linked.Token), delay, linked.Token, cancellation).ConfigureAwait(false);
                                // Rechecked after each await so that a caller cancellation or
                                // deadline landing between steps stops the loop.
                                linked.Token.ThrowIfCancellationRequested();
                                if (read == 0) break;
                                // The limits are written as subtractions so the sums cannot
                                // overflow. For example, with maximumBytes 100, copied 90 and read
                                // 16, 16 > 10 throws before anything is written.
                                if (read < 0 || read > buffer.Length || read > maximumBytes - copied ||
                                    (expectedLength.HasValue && read > expectedLength.Value - copied))
                                    throw new InvalidDataException("Artifact body exceeded its signed bounds.");
                                // Each chunk is written before it is hashed, so the destination
                                // may already hold earlier chunks when a later check throws.
                                await AwaitBounded(destination.WriteAsync(buffer, 0, read, linked.Token),
                                    delay, linked.Token, cancellation).ConfigureAwait(false);
                                linked.Token.ThrowIfCancellationRequested();
                                hash.TransformBlock(buffer, 0, read, null, 0);
                                copied += read;
                            }
                            // A body shorter than the declared or expected length is rejected
                            // here, before the hash is finalized.
                            if ((responseLength.HasValue && copied != responseLength.Value) ||
                                (expectedLength.HasValue && copied != expectedLength.Value))
                                throw new InvalidDataException("Artifact body is incomplete.");
                            // Finishes the hash over an empty final block. TransformBlock was
                            // called with no output buffer, so only the digest is kept.
                            hash.TransformFinalBlock(new byte[0], 0, 0);
                            // Compared ordinally against uppercase hex, which IsUpperSha256
                            // already required of expectedSha256.
                            if (expectedSha256 != null &&
                                !string.Equals(ToUpperHex(hash.Hash), expectedSha256, StringComparison.Ordinal))
                                throw new InvalidDataException("Artifact SHA-256 does not match signed metadata.");
                        }
                    }
                }
                finally
                {
                    // Cancelling in finally completes the delay task and signals any operation
                    // still running, whether the download succeeded or failed.
                    linked.Cancel();
                }
            }
        }

        /// <summary>
        /// If the deadline task wins the race, the operation is handed to ObserveAbandoned. The
        /// method then throws OperationCanceledException when the caller cancelled, or
        /// TimeoutException otherwise. If the operation wins but the deadline has also passed, its
        /// result (such as a response or stream) is disposed and the same exceptions are thrown.
        /// </summary>
        private async Task<T> AwaitBounded<T>(Task<T> operation, Task stopped,
            System.Threading.CancellationToken deadline,
            System.Threading.CancellationToken caller)
        {
            Task completed = await Task.WhenAny(operation, stopped).ConfigureAwait(false);
            if (!ReferenceEquals(completed, operation))
            {
                ObserveAbandoned(operation);
                caller.ThrowIfCancellationRequested();
                throw new TimeoutException("Artifact download exceeded its deadline.");
            }
            // Awaiting again rethrows the operation's own fault or cancellation.
            T result = await operation.ConfigureAwait(false);
            if (deadline.IsCancellationRequested)
            {
                DisposeLateResult(result);
                caller.ThrowIfCancellationRequested();
                throw new TimeoutException("Artifact download exceeded its deadline.");
            }
            return result;
        }

        /// <summary>
        /// Same race as the generic overload, but there is no result to dispose.
        /// </summary>
        private async Task AwaitBounded(Task operation, Task stopped,
            System.Threading.CancellationToken deadline,
            System.Threading.CancellationToken caller)
        {
            Task completed = await Task.WhenAny(operation, stopped).ConfigureAwait(false);
            if (!ReferenceEquals(completed, operation))
            {
                ObserveAbandoned(operation);
                caller.ThrowIfCancellationRequested();
                throw new TimeoutException("Artifact download exceeded its deadline.");
            }
            await operation.ConfigureAwait(false);
            if (deadline.IsCancellationRequested)
            {
                caller.ThrowIfCancellationRequested();
                throw new TimeoutException("Artifact download exceeded its deadline.");
            }
        }

        /// <summary>
        /// Runs on completion of the abandoned task. It reports faults and disposes successful
        /// results, and ignores cancellation. Reading Exception marks the fault as observed.
        /// </summary>
        private void ObserveAbandoned<T>(Task<T> operation)
        {
            operation.ContinueWith(completed =>
            {
                if (completed.IsFaulted)
                    ReportLateFault(completed.Exception);
                else if (completed.Status == TaskStatus.RanToCompletion)
                    DisposeLateResult(completed.Result);
            }, System.Threading.CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Reports only faults, since a plain Task has no result to release.
        /// </summary>
        private void ObserveAbandoned(Task operation)
        {
            operation.ContinueWith(completed =>
            {
                if (completed.IsFaulted) ReportLateFault(completed.Exception);
            }, System.Threading.CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Results that are not disposable are ignored. Errors from Dispose are reported rather
        /// than thrown.
        /// </summary>
        private void DisposeLateResult<T>(T result)
        {
            IDisposable disposable = result as IDisposable;
            if (disposable == null) return;
            try { disposable.Dispose(); }
            catch (Exception error) { ReportLateFault(error); }
        }

        /// <summary>
        /// Exceptions from the observer are swallowed because this can run inside a task
        /// continuation with no caller to catch them.
        /// </summary>
        private void ReportLateFault(Exception error)
        {
            if (abandonedFaultObserver == null) return;
            try { abandonedFaultObserver(error); }
            catch { }
        }

        private static HttpMessageHandler CreateHandler()
        {
            return new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseDefaultCredentials = false,
                AutomaticDecompression = DecompressionMethods.None
            };
        }

        /// <summary>
        /// Also compares OriginalString, so an input whose raw text differs from the normalized
        /// form is rejected even though AbsoluteUri would match. The release id must be 8 to 80
        /// letters, digits, underscores or hyphens.
        /// </summary>
        private static Uri ValidateReleaseCredential(Uri origin, string token, string release)
        {
            if (!IsOrigin(origin) || origin.AbsoluteUri != "https://downloads.toolhost.example/" ||
                origin.OriginalString != "https://downloads.toolhost.example/" ||
                token == null || !Regex.IsMatch(token, "\\A[A-Za-z0-9_-]{43}\\z"))
                throw new ArgumentException("An exact ZENTANOR origin and bound native credential are required.");
            if (release == null || !Regex.IsMatch(release, "\\A[A-Za-z0-9_-]{8,80}\\z"))
                throw new ArgumentException("A single valid ZENTANOR release identity is required.", "releaseId");
            return origin;
        }

        /// <summary>
        /// Rejects queries, percent escapes, backslashes, '?', '#' and any raw string that differs
        /// from its normalized AbsoluteUri, so dot segments or case variants cannot slip through.
        /// It then strips the release prefix and matches the remaining path against a fixed set of
        /// patterns.
        /// </summary>
        private bool IsReleaseSource(Uri source)
        {
            string raw = source.OriginalString;
            if (source.Query.Length != 0 || raw.IndexOf('%') >= 0 ||
                raw.IndexOf('\\') >= 0 || raw.IndexOf('?') >= 0 ||
                raw.IndexOf('#') >= 0 || raw != source.AbsoluteUri) return false;
            string prefix = "https://downloads.toolhost.example/v1/native/releases/" +
                releaseId + "/";
            if (!raw.StartsWith(prefix, StringComparison.Ordinal)) return false;
            // For example, the prefix followed by "tools/v1/objects/" and 64 uppercase hex
            // characters yields a path of "/tools/v1/objects/" plus that hex, which the object
            // pattern below accepts.
            string path = "/" + raw.Substring(prefix.Length);
            // Caps the path length before any pattern runs.
            if (path.Length > 256) return false;
            if (path == "/application/manifest.xml") return true;
            if (Regex.IsMatch(path, "\\A/application/objects/[A-F0-9]{64}\\.exe\\z")) return true;
            // Catalog envelopes under a fixed range of versioned folder names, with an optional
            // -v4, -v5 or -v6 suffix.
            if (Regex.IsMatch(path, "\\A/tools/v1/Review/Revit(?:2019|202[0-6])/catalog(?:-v[456])?\\.envelope\\z"))
                return true;
            if (Regex.IsMatch(path, "\\A/tools/v1/objects/[A-F0-9]{64}\\z")) return true;
            // The envelope name must start with a lowercase letter, and its segments are joined by
            // single dots or hyphens. The captured name is limited to 80 characters.
            Match match = Regex.Match(path,
                "\\A/tools/v1/envelopes/[A-F0-9]{64}/([a-z][a-z0-9]*(?:[.-][a-z0-9]+)*)\\z");
            return match.Success && match.Groups[1].Value.Length <= 80;
        }

        /// <summary>
        /// An origin must be absolute HTTPS with path exactly "/" and no user info, query or
        /// fragment.
        /// </summary>
        private static bool IsOrigin(Uri value)
        {
            return value != null && value.IsAbsoluteUri && value.Scheme == Uri.UriSchemeHttps &&
                value.UserInfo.Length == 0 && value.Fragment.Length == 0 &&
                value.Query.Length == 0 && value.AbsolutePath == "/";
        }

        /// <summary>
        /// Same as IsOrigin but without the path or query limits.
        /// </summary>
        private static bool IsSource(Uri value)
        {
            return value != null && value.IsAbsoluteUri && value.Scheme == Uri.UriSchemeHttps &&
                value.UserInfo.Length == 0 && value.Fragment.Length == 0;
        }

        /// <summary>
        /// Scheme and host compare case-insensitively. Uri.Port reports 443 for HTTPS when no port
        /// is written, so implicit and explicit default ports compare equal.
        /// </summary>
        private static bool SameOrigin(Uri left, Uri right)
        {
            return string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase) &&
                left.Port == right.Port;
        }

        /// <summary>
        /// Lowercase hex is rejected, so only 64 characters from 0-9 and A-F pass.
        /// </summary>
        private static bool IsUpperSha256(string value)
        {
            if (value.Length != 64) return false;
            foreach (char character in value)
            {
                if (!(('0' <= character && character <= '9') || ('A' <= character && character <= 'F')))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the high nibble first, so the byte 0x3C becomes "3C".
        /// </summary>
        private static string ToUpperHex(byte[] bytes)
        {
            const string Hex = "0123456789ABCDEF";
            char[] output = new char[bytes.Length * 2];
            for (int index = 0; index < bytes.Length; index++)
            {
                output[index * 2] = Hex[bytes[index] >> 4];
                output[index * 2 + 1] = Hex[bytes[index] & 15];
            }
            return new string(output);
        }

        /// <summary>
        /// Repeated calls return early. Only the client is disposed, and it disposes the handler
        /// only when it owns it.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            client.Dispose();
        }
    }
}
