/*
 * Sends bounded JSON POST requests for access operations to one fixed HTTPS origin and returns the
 * status, media type, body bytes and Date header as a NativeAccessResponse. PostAsync checks the
 * operation, the credential and the JSON body, then hands a private copy of the body to SendAsync.
 * SendAsync builds the request and runs each await (send, stream open, every read) through
 * AwaitBounded, which races it against one shared deadline task. CreateHandler and
 * ValidateServerCertificate set up a handler with no redirects, cookies or decompression, whose
 * certificate check can fall back to the two embedded root certificates.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Zalnetra.QuasaLin.ModuleHost;

namespace Zalnetra.QuasaLin.AccessControl
{
    /// <summary>
    /// Instances are usable until Dispose; after that PostAsync throws ObjectDisposedException.
    /// </summary>
    public sealed class NativeAccessHttpsTransport : IDisposable
    {
        /// <summary>
        /// Caps the request body length that PostAsync accepts.
        /// </summary>
        public const int MaximumRequestBytes = 8192;
        /// <summary>
        /// Caps the response body; it is checked against both Content-Length and the bytes actually
        /// read.
        /// </summary>
        public const int MaximumResponseBytes = 32768;
        /// <summary>
        /// Every request URI is built from this value plus a path from PathFor, and the certificate
        /// callback compares the request's scheme and authority against it.
        /// </summary>
        private const string Origin = "https://access-service.example";
        /// <summary>
        /// Base64 certificate bytes, used both as a chain-building extra store entry and,
        /// unchanged, as the text compared with the top chain element.
        /// </summary>
        private const string GtsRootR1 = "MIIFVzCCAz+gAwIBAgINAgPlk28xsBNJiGuiFzANBgkqhkiG9w0BAQwFADBHMQswCQYDVQQGEwJVUzEiMCAGA1UEChMZR29vZ2xlIFRydXN0IFNlcnZpY2VzIExMQzEUMBIGA1UEAxMLR1RTIFJvb3QgUjEwHhcNMTYwNjIyMDAwMDAwWhcNMzYwNjIyMDAwMDAwWjBHMQswCQYDVQQGEwJVUzEiMCAGA1UEChMZR29vZ2xlIFRydXN0IFNlcnZpY2VzIExMQzEUMBIGA1UEAxMLR1RTIFJvb3QgUjEwggIiMA0GCSqGSIb3DQEBAQUAA4ICDwAwggIKAoICAQC2EQKLHuOhd5s73L+UPreVp0A8of2C+X0yBoJx9vaMf/vo27xqLpeXo4xL+Sv2sfnOhB2x+cWX3u+58qPpvBKJXqeqUqv4IyfLpLGcY9vXmX7wCl7raKb0xlpHDU0QM+NOsROjyBhsS+z8CZDfnWQpJSMHobTSPS5g4M/SCYe7zUjwTcLCeoiKu7rPWRnWr4+wB7CeMfGCwcDfLqZtbBkOtdh+JhpFAz2weaSUKK0PfyblqAj+lug8aJRT7oM6iCsVlgmy4HqMLnXWnOunVmSPlk9orj2XwoSPwLxAwAtcvfaHszVsrBhQf4TgTM2S0yDpM7xSma8ytSmzJSq0SPly4cpk9+aCEI3oncKKiPo4Zor8Y/kB+Xj9e1x3+naH+uzfsQ55lVe0vSbv1gHR6xYKu44LtcXFilWr06zqkUspzBmkMiVOKvFlRNACzqrOSbTqn3yDsEB750Orp2yjj32JgfpMpf/VjsPOS+C12LOORc92wO1AK/1TD7Cn1TsNsYqiA94xrcx36m97PtbfkSIS5r762DL8EGMUUXLeXdYWk70paDPvOmbsB4om3xPXV2V4J95eSRQAogB/mqghtqmxlbCluQ0WEdrHbEg8QOB+DVrNVjzRlwW5y0vtOUucxD/SVRNuJLDWcfr0wbrM7Rv1/oFB2ACYPTrIrnqYNxgFlQIDAQABo0IwQDAOBgNVHQ8BAf8EBAMCAYYwDwYDVR0TAQH/BAUwAwEB/zAdBgNVHQ4EFgQU5K8rJnEaK0gnhS9SZizv8IkTcT4wDQYJKoZIhvcNAQEMBQADggIBAJ+qQibbC5u+/x6Wki4+omVKapi6Ist9wTrYggoGxval3sBOh2Z5ofmmWJyq+bXmYOfg6LEeQkEzCzc9zolwFcq1JKjPa7XSQCGYzyI0zzvFIoTgxQ6KfF2I5DUkzps+GlQebtuyh6f88/qBVRRiClmpIgUxPoLW7ttXNLwzldMXG+gnoot7TiYaelpkttGsN/H9oPM47HLwEXWdyzRSjeZ2axfG34arJ45JK3VmgRAhpuo+9K4l/3wV3s6MJT/KYnAK9y8JZgfIPxz88NtFMN9iiMG1D53Dn0reWVlHxYciNuaCp+0KueIHoI17eko8cdLiA6EfMgfdG+RCzgwARWGAtQsgWSl4vflVy2PFPEz0tv/bal8xa5meLMFrUKTX5hgUvYU/Z6tGn6D/Qqc6f1zLXbBwHSs09dR2CQzreExZBfMzQsNhFRAbd03OIozUhfJFfbdT6u9AWpQKXCBfTkBdYiJ23//OYb2MI3jSNwLgjt7RETeJ9r/tSQdirpLsQBqvFAnZ0E6yove+7u7Y/9waLd64NnHi/Hm3lCXRSHNboTXns5lndcEZOitHTtNCjv0xyBZm2tIMPNuzjsmhDYAPexZ3FL//2wmUspO8IFgV6dtxQ/PeEMMA3KgqlbbC1j+Qa3bbbP6MvPJwNQzcmRk13NfIRmPVNnGuV/u3gm3c";
        private const string GtsRootR4 = "MIICCTCCAY6gAwIBAgINAgPlwGjvYxqccpBQUjAKBggqhkjOPQQDAzBHMQswCQYDVQQGEwJVUzEiMCAGA1UEChMZR29vZ2xlIFRydXN0IFNlcnZpY2VzIExMQzEUMBIGA1UEAxMLR1RTIFJvb3QgUjQwHhcNMTYwNjIyMDAwMDAwWhcNMzYwNjIyMDAwMDAwWjBHMQswCQYDVQQGEwJVUzEiMCAGA1UEChMZR29vZ2xlIFRydXN0IFNlcnZpY2VzIExMQzEUMBIGA1UEAxMLR1RTIFJvb3QgUjQwdjAQBgcqhkjOPQIBBgUrgQQAIgNiAATzdHOnaItgrkO4NcWBMHtLSZ37wWHO5t5GvWvVYRg1rkDdc/eJkTBa6zzuhXyiQHY7qca4R9gq55KRanPpsXI5nymfopjTX15YhmUPoYRlBtHci8nHc8iMai/lxKvRHYqjQjBAMA4GA1UdDwEB/wQEAwIBhjAPBgNVHRMBAf8EBTADAQH/MB0GA1UdDgQWBBSATNbrdP9JNqPV2Py1PsVq8JQdjDAKBggqhkjOPQQDAwNpADBmAjEA6ED/g94D9J+uHXqnLrmvT/aDHQ4thQEd0dlq7A/Cr8deVl5c1RxYIigL9zC2L7F8AjEA8GE8p/SgguMh1YQdc4acLa/KNJvxn7kjNuK8YAOdgLOaVsjh4rsUecrNIdSUtUlD";
        /// <summary>
        /// Shared by all calls; the handler is disposed with it only when this instance created the
        /// handler.
        /// </summary>
        private readonly HttpClient client;
        private readonly TimeSpan timeout;
        private bool disposed;

        /// <summary>
        /// The public path builds its own handler, so the client owns and disposes it.
        /// </summary>
        public NativeAccessHttpsTransport(TimeSpan timeout)
            : this(timeout, CreateHandler(), true) { }

        /// <summary>
        /// The caller keeps ownership of the supplied handler; disposing this transport leaves it
        /// alive.
        /// </summary>
        internal NativeAccessHttpsTransport(TimeSpan timeout, HttpMessageHandler handler)
            : this(timeout, handler, false) { }

        private NativeAccessHttpsTransport(
            TimeSpan timeout, HttpMessageHandler handler, bool ownsHandler)
        {
            // The accepted range is 1 ms to 60 s inclusive.
            if (timeout < TimeSpan.FromMilliseconds(1)
                || timeout > TimeSpan.FromSeconds(60))
                throw new ArgumentOutOfRangeException("timeout");
            if (handler == null) throw new ArgumentNullException("handler");
            this.timeout = timeout;
            client = new HttpClient(handler, ownsHandler);
            // Disables HttpClient's own timeout so the only deadline is the linked token source in
            // SendAsync.
            client.Timeout = Timeout.InfiniteTimeSpan;
        }

        public Task<NativeAccessResponse> PostAsync(
            NativeAccessOperation operation,
            byte[] json,
            string nativeToken,
            CancellationToken cancellation)
        {
            if (disposed) throw new ObjectDisposedException("NativeAccessHttpsTransport");
            string path = PathFor(operation);
            // These bootstrap operations run before a session exists, so they must be sent with no
            // credential.
            bool bootstrap = operation == NativeAccessOperation.StartLink
                || operation == NativeAccessOperation.PollLink
                || operation == NativeAccessOperation.RequestEmailCode
                || operation == NativeAccessOperation.VerifyEmailCode
                || operation == NativeAccessOperation.PasswordSignIn;
            // Bootstrap operations need a null token; every other operation needs one that passes
            // ValidToken.
            if (bootstrap ? nativeToken != null : !ValidToken(nativeToken))
                throw new ArgumentException(
                    "Credential is not valid for this operation.", "nativeToken");
            // Two bytes is the smallest possible JSON object, "{}".
            if (json == null || json.Length < 2
                || json.Length > MaximumRequestBytes)
                throw new ArgumentException(
                    "Bounded JSON object required.", "json");
            // SendAsync clears the body array when it finishes, so working on a copy leaves the
            // caller's array intact.
            byte[] body = (byte[])json.Clone();
            // The parsed value must be an object; arrays or scalars are rejected even when they
            // are valid JSON.
            if (ZentanorStrictJsonReader.Read(body).ObjectValue == null)
                throw new ArgumentException("JSON object required.", "json");
            cancellation.ThrowIfCancellationRequested();
            // RequestEmailCode always gets 45 seconds, regardless of the configured timeout.
            TimeSpan requestTimeout = operation == NativeAccessOperation.RequestEmailCode
                ? TimeSpan.FromSeconds(45) : timeout;
            return SendAsync(new Uri(Origin + path), body, nativeToken, cancellation,
                requestTimeout);
        }

        private async Task<NativeAccessResponse> SendAsync(
            Uri uri, byte[] body, string token,
            CancellationToken cancellation, TimeSpan requestTimeout)
        {
            // The linked source fires when either the caller cancels or the request deadline
            // elapses.
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(
                cancellation))
            using (var request = new HttpRequestMessage(HttpMethod.Post, uri))
            {
                try
                {
                    deadline.CancelAfter(requestTimeout);
                    // This task never completes normally; it ends as canceled once the deadline
                    // token fires, and AwaitBounded races each step against it.
                    Task stopped = Task.Delay(Timeout.Infinite, deadline.Token);
                    request.Headers.Accept.Add(
                        new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(
                            "application/json"));
                    if (token != null)
                        request.Headers.Authorization =
                            new System.Net.Http.Headers.AuthenticationHeaderValue(
                                "ZENTANOR-Native", token);
                    request.Content = new ByteArrayContent(body);
                    request.Content.Headers.ContentType =
                        new System.Net.Http.Headers.MediaTypeHeaderValue(
                            "application/json");
                    // Reading headers only lets the body be read in bounded chunks rather than
                    // buffered whole by HttpClient.
                    using (HttpResponseMessage response = await AwaitBounded(
                        client.SendAsync(request,
                            HttpCompletionOption.ResponseHeadersRead, deadline.Token),
                        stopped, deadline.Token, cancellation).ConfigureAwait(false))
                    {
                        // Rejects a response whose attached request differs from the one sent in
                        // URI or method.
                        if (response == null || response.RequestMessage != null
                            && (response.RequestMessage.RequestUri != uri
                                || response.RequestMessage.Method
                                    != HttpMethod.Post))
                            throw new InvalidDataException(
                                "Access response changed the requested destination.");
                        int status = (int)response.StatusCode;
                        if (status >= 300 && status < 400)
                            throw new InvalidDataException(
                                "Access redirects are forbidden.");
                        // Authentication failures return at once with no media type and an empty
                        // body, without reading any content.
                        if (status == 401 || status == 403)
                            return new NativeAccessResponse(status, null,
                                new byte[0]);
                        if (response.Content == null)
                            throw new InvalidDataException(
                                "Access response has no body.");
                        if (response.Content.Headers.ContentEncoding.Count != 0)
                            throw new InvalidDataException(
                                "Encoded access responses are forbidden.");
                        long? expected = response.Content.Headers.ContentLength;
                        if (expected != null && (expected.Value < 0
                            || expected.Value > MaximumResponseBytes))
                            throw new InvalidDataException(
                                "Access response exceeds its bounds.");
                        string mediaType = response.Content.Headers.ContentType == null
                            ? null : response.Content.Headers.ContentType.ToString();
                        // Limits how much of the Content-Type header text is carried into the
                        // response object.
                        if (mediaType != null && mediaType.Length > 256)
                            throw new InvalidDataException(
                                "Access response media type exceeds its bounds.");
                        using (Stream stream = await AwaitBounded(
                            response.Content.ReadAsStreamAsync(), stopped,
                            deadline.Token, cancellation).ConfigureAwait(false))
                        using (var output = new MemoryStream())
                        {
                            var buffer = new byte[4096];
                            while (true)
                            {
                                int read = await AwaitBounded(
                                    stream.ReadAsync(buffer, 0, buffer.Length,
                                        deadline.Token), stopped, deadline.Token,
                                    cancellation).ConfigureAwait(false);
                                // The checks run before the end-of-stream break. Example: with
                                // 30720 bytes already read, only 2048 more are allowed, so a
                                // 4096-byte read throws; a body of exactly 32768 bytes passes.
                                if (read < 0 || read > buffer.Length
                                    || read > MaximumResponseBytes - output.Length)
                                    throw new InvalidDataException(
                                        "Access response exceeds its bounds.");
                                if (read == 0) break;
                                output.Write(buffer, 0, read);
                            }
                            // A declared length that differs from the bytes received means the
                            // stream ended early or the header was wrong.
                            if (expected != null && expected.Value != output.Length)
                                throw new InvalidDataException(
                                    "Access response is incomplete.");
                            // The Date header is passed on as UTC, or as null when it is missing.
                            DateTime? date = response.Headers.Date == null ? (DateTime?)null :
                                response.Headers.Date.Value.UtcDateTime;
                            return new NativeAccessResponse(status, mediaType,
                                output.ToArray(), date);
                        }
                    }
                }
                finally
                {
                    // Cancelling here ends the pending stopped task and any outstanding operation
                    // tied to the deadline token once the call is over.
                    if (deadline != null) deadline.Cancel();
                    // Wipes the private copy of the request body whether the call succeeded or
                    // threw.
                    Array.Clear(body, 0, body.Length);
                }
            }
        }

        /// <summary>
        /// Returns the operation's result only if it finished before the deadline. Caller
        /// cancellation is reported as OperationCanceledException and a passed deadline as
        /// TimeoutException.
        /// </summary>
        private static async Task<T> AwaitBounded<T>(Task<T> operation, Task stopped,
            CancellationToken deadline, CancellationToken caller)
        {
            Task finished = await Task.WhenAny(operation, stopped).ConfigureAwait(false);
            // The stopped task won the race, so the operation may still finish later; ObserveLate
            // takes care of its outcome.
            if (!object.ReferenceEquals(finished, operation))
            {
                ObserveLate(operation);
                caller.ThrowIfCancellationRequested();
                throw new TimeoutException("Access request exceeded its deadline.");
            }
            T result;
            // An operation canceled through the linked token is turned into a timeout unless the
            // caller was the one who cancelled.
            try { result = await operation.ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                caller.ThrowIfCancellationRequested();
                if (deadline.IsCancellationRequested)
                    throw new TimeoutException("Access request exceeded its deadline.");
                throw;
            }
            // The operation finished, but the deadline also passed; its result, for example a
            // response or stream, is disposed instead of being returned.
            if (deadline.IsCancellationRequested)
            {
                DisposeLate(result);
                caller.ThrowIfCancellationRequested();
                throw new TimeoutException("Access request exceeded its deadline.");
            }
            return result;
        }

        /// <summary>
        /// Attaches a continuation to an abandoned operation. It reads a fault's exception so it
        /// counts as observed, and disposes a late successful result.
        /// </summary>
        private static void ObserveLate<T>(Task<T> operation)
        {
            operation.ContinueWith(delegate(Task<T> finished)
            {
                if (finished.IsFaulted) GC.KeepAlive(finished.Exception);
                else if (finished.Status
                    == TaskStatus.RanToCompletion) DisposeLate(finished.Result);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Disposes the value if it is IDisposable. Exceptions from Dispose are swallowed, because
        /// this runs on cleanup paths that are already failing or abandoned.
        /// </summary>
        private static void DisposeLate<T>(T value)
        {
            var disposable = value as IDisposable;
            if (disposable != null)
            {
                try { disposable.Dispose(); }
                catch { }
            }
        }

        /// <summary>
        /// Accepts only 43 URL-safe base64 characters. Adding one "=" makes 44 standard characters,
        /// which decode to 32 bytes.
        /// </summary>
        private static bool ValidToken(string value)
        {
            if (value == null || value.Length != 43) return false;
            foreach (char ch in value)
            {
                if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z')
                    || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_')
                    continue;
                return false;
            }
            // The replacements turn URL-safe text into standard base64; the character check above
            // means this decode sees only valid characters.
            byte[] raw = Convert.FromBase64String(
                value.Replace('-', '+').Replace('_', '/') + "=");
            // The round trip rejects non-canonical text. 43 characters carry 258 bits but 32 bytes
            // use 256, so the last character's two low bits must be zero.
            return Convert.ToBase64String(raw).TrimEnd('=')
                .Replace('+', '-').Replace('/', '_') == value;
        }

        /// <summary>
        /// Maps each operation to its fixed path; any other value is rejected before a request is
        /// built.
        /// </summary>
        private static string PathFor(NativeAccessOperation operation)
        {
            switch (operation)
            {
                case NativeAccessOperation.StartLink:
                    return "/auth/native/start";
                case NativeAccessOperation.PollLink:
                    return "/auth/native/poll";
                case NativeAccessOperation.DeviceChallenge:
                    return "/v1/native/device-challenges";
                case NativeAccessOperation.EnrollDevice:
                    return "/v1/native/devices/requests";
                case NativeAccessOperation.Lease:
                    return "/v1/native/leases";
                case NativeAccessOperation.Logout:
                    return "/auth/native/logout";
                case NativeAccessOperation.RenewSession:
                    return "/auth/native/renew";
                case NativeAccessOperation.Status:
                    return "/v1/native/status";
                case NativeAccessOperation.Profile:
                    return "/v1/native/profile";
                case NativeAccessOperation.UpdatePolicy:
                    return "/v1/native/update-policy";
                case NativeAccessOperation.ReleasePolicy:
                    return "/v1/native/release-policy";
                case NativeAccessOperation.UpdateReport:
                    return "/v1/native/update-report";
                case NativeAccessOperation.RequestEmailCode:
                    return "/auth/native/credentials/request-code";
                case NativeAccessOperation.VerifyEmailCode:
                    return "/auth/native/credentials/verify-code";
                case NativeAccessOperation.PasswordSignIn:
                    return "/auth/native/credentials/password";
                default:
                    throw new ArgumentOutOfRangeException("operation");
            }
        }

        private static HttpMessageHandler CreateHandler()
        {
            var handler = new HttpClientHandler();
            // Redirects are not followed, so a 3xx response reaches SendAsync, which rejects it.
            handler.AllowAutoRedirect = false;
            handler.UseCookies = false;
            handler.UseDefaultCredentials = false;
            // With decompression off, any Content-Encoding header stays visible and SendAsync
            // rejects the response.
            handler.AutomaticDecompression = DecompressionMethods.None;
            // This limit is in kilobytes, so response headers are limited to 16 KB.
            handler.MaxResponseHeadersLength = 16;
            // The callback property is set through reflection; when it is absent, the handler
            // keeps the platform's default certificate validation.
            PropertyInfo validation = typeof(HttpClientHandler).GetProperty(
                "ServerCertificateCustomValidationCallback");
            if (validation != null)
            {
                try
                {
                    validation.SetValue(handler, (Func<HttpRequestMessage,
                        X509Certificate2, X509Chain, SslPolicyErrors, bool>)
                        ValidateServerCertificate, null);
                }
                catch (TargetInvocationException exception)
                {
                    // A PlatformNotSupportedException also leaves default validation in place; any
                    // other failure disposes the handler and rethrows the reflection exception.
                    if (!(exception.InnerException is PlatformNotSupportedException))
                    {
                        handler.Dispose();
                        throw;
                    }
                }
            }
            return handler;
        }

        /// <summary>
        /// Accepts the certificate only for requests to Origin with no user info. It takes the
        /// platform's verdict when there are no errors, and otherwise tries one rebuild against the
        /// embedded roots.
        /// </summary>
        internal static bool ValidateServerCertificate(HttpRequestMessage request,
            X509Certificate2 certificate, X509Chain systemChain,
            SslPolicyErrors errors)
        {
            Uri uri = request == null ? null : request.RequestUri;
            if (certificate == null || uri == null || !uri.IsAbsoluteUri
                || uri.UserInfo.Length != 0
                || !string.Equals(uri.GetLeftPart(UriPartial.Authority),
                    Origin, StringComparison.Ordinal))
                return false;
            // A clean platform validation is accepted without the custom chain build.
            if (errors == SslPolicyErrors.None) return true;
            // Name mismatches, a missing certificate, or chain problems other than untrusted root
            // or partial chain are final.
            if (errors != SslPolicyErrors.RemoteCertificateChainErrors
                || systemChain == null || !HasOnlyChainErrors(
                    systemChain.ChainStatus,
                    X509ChainStatusFlags.UntrustedRoot
                    | X509ChainStatusFlags.PartialChain))
                return false;
            try
            {
                using (var r1 = new X509Certificate2(Convert.FromBase64String(GtsRootR1)))
                using (var r4 = new X509Certificate2(Convert.FromBase64String(GtsRootR4)))
                using (var chain = new X509Chain())
                {
                    // Requires the TLS server-authentication extended key usage.
                    chain.ChainPolicy.ApplicationPolicy.Add(
                        new Oid("1.3.6.1.5.5.7.3.1"));
                    chain.ChainPolicy.RevocationMode =
                        X509RevocationMode.Online;
                    // Revocation is checked online for every element except the root, and each
                    // fetch is limited to 3 seconds.
                    chain.ChainPolicy.RevocationFlag =
                        X509RevocationFlag.ExcludeRoot;
                    chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(3);
                    // Index 0 is the leaf itself, so only the intermediates and root from the
                    // platform's chain are offered as candidates.
                    for (int index = 1; index < systemChain.ChainElements.Count;
                        index++)
                        chain.ChainPolicy.ExtraStore.Add(
                            systemChain.ChainElements[index].Certificate);
                    chain.ChainPolicy.ExtraStore.Add(r1);
                    chain.ChainPolicy.ExtraStore.Add(r4);
                    // Success means the platform now trusts the chain; otherwise only an
                    // untrusted-root failure that ends at an embedded root is accepted.
                    if (chain.Build(certificate)) return true;
                    int top = chain.ChainElements.Count;
                    // At least two elements are needed, so a leaf that is itself the embedded root
                    // is not accepted this way.
                    if (top < 2 || !HasOnlyChainErrors(chain.ChainStatus,
                        X509ChainStatusFlags.UntrustedRoot)) return false;
                    string actual = Convert.ToBase64String(
                        chain.ChainElements[top - 1].Certificate.RawData);
                    // The top certificate must match one of the embedded constants byte for byte,
                    // compared as base64 text.
                    return string.Equals(actual, GtsRootR1, StringComparison.Ordinal)
                        || string.Equals(actual, GtsRootR4, StringComparison.Ordinal);
                }
            }
            catch (CryptographicException) { return false; }
        }

        /// <summary>
        /// Combines all status flags. The result is true only when at least one error exists and
        /// every error is in the allowed set, so an empty array gives false.
        /// </summary>
        internal static bool HasOnlyChainErrors(X509ChainStatus[] statuses,
            X509ChainStatusFlags allowed)
        {
            X509ChainStatusFlags observed = X509ChainStatusFlags.NoError;
            foreach (X509ChainStatus status in statuses) observed |= status.Status;
            return observed != X509ChainStatusFlags.NoError
                && (observed & ~allowed) == X509ChainStatusFlags.NoError;
        }

        /// <summary>
        /// Repeated calls do nothing. The handler is released along with the client only when the
        /// public constructor created it.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            client.Dispose();
        }
    }
}
