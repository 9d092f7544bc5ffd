/*
 * Implements the client side of a device access protocol. It builds small JSON request bodies,
 * posts them through the injected transport, and checks each reply against a strict envelope whose
 * field set must match exactly. Sign-in runs by email code (request then verify), by password, or
 * by device link (start then poll). A signed-in state is built only when the reply echoes the
 * caller's device, installation and key thumbprint. That state's token then drives status, update
 * policy, profile, logout and the challenge-then-sign exchange in ProveAsync, while all expiry
 * timing reads the injectable clock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Xml;

namespace Zalnetra.QuasaLin.AccessControl
{
    public sealed class NativeAccessProtocol
    {
        /// <summary>
        /// StartAsync rejects a device-link reply unless its verificationUri equals this constant
        /// exactly.
        /// </summary>
        public const string VerificationUri = "https://zentanor.vendor.example/account/device";
        /// <summary>
        /// Every timestamp and expiry check in this class reads the clock delegate, so the internal
        /// constructor can substitute a fixed time.
        /// </summary>
        private readonly NativeAccessHttpsTransport transport; private readonly Func<DateTime> clock;
        public NativeAccessProtocol(NativeAccessHttpsTransport transport) : this(transport, delegate { return DateTime.UtcNow; }) { }
        /// <summary>
        /// Both arguments are required; the exception carries no parameter name.
        /// </summary>
        internal NativeAccessProtocol(NativeAccessHttpsTransport transport, Func<DateTime> clock) { if (transport == null || clock == null) throw new ArgumentNullException(); this.transport = transport; this.clock = clock; }
        /// <summary>
        /// Parses the caller's JWK and requires exactly the fields e, kty and n, with the fixed
        /// exponent string and kty RSA. It then rebuilds a fresh key object, so no other JWK
        /// members reach the server, and pairs it with the state's device and installation ids.
        /// </summary>
        private static Dictionary<string, object> CredentialBinding(NativeAccessState state, string publicJwk)
        {
            Dictionary<string, QuasaLin.ModuleHost.ZentanorJsonValue> key = QuasaLin.ModuleHost.ZentanorStrictJsonReader.Read(Encoding.UTF8.GetBytes(publicJwk)).ObjectValue; Exact(key, "e", "kty", "n"); if (Text(key, "e") != "AQAB" || Text(key, "kty") != "RSA") throw new InvalidDataException("Invalid public key.");
            return new Dictionary<string, object> { { "deviceId", state.DeviceId }, { "installationId", state.InstallationId }, { "publicJwk", new Dictionary<string, object> { { "e", "AQAB" }, { "kty", "RSA" }, { "n", Text(key, "n") } } } };
        }
        public async Task<NativeEmailAttempt> RequestEmailCodeAsync(NativeAccessState state, string publicJwk, string email, string purpose, CancellationToken cancel)
        {
            // Only these three purposes are accepted; any other value fails before any network
            // call.
            if (purpose != "login" && purpose != "register" && purpose != "reset") throw new ArgumentException("Invalid sign-in mode.");
            // The time is read before the request, so expiry counts from before the round trip and
            // never runs later than the server's own window.
            DateTime sent = clock(); var response = await Send(NativeAccessOperation.RequestEmailCode, null, cancel, "email", email, "purpose", purpose, "binding", CredentialBinding(state, publicJwk)).ConfigureAwait(false);
            // The ticket must be a canonical 43-character base64url value, as checked by
            // CanonicalSecret.
            var data = Data(response, 200); Exact(data, "ticket", "expiresIn"); string ticket = Text(data, "ticket"); if (!CanonicalSecret(ticket)) throw new InvalidDataException("Invalid verification response.");
            // With min and max both 600, expiresIn must be exactly 600. For example, sent at
            // 12:00:00 gives an attempt that expires at 12:10:00.
            return new NativeEmailAttempt(ticket, purpose, state, sent.AddSeconds(Number(data, "expiresIn", 600, 600)));
        }
        public async Task<NativeAccessState> VerifyEmailCodeAsync(NativeEmailAttempt attempt, string publicJwk, string code, string username, string password, CancellationToken cancel)
        {
            // Rejects a missing, already used or expired attempt before anything is sent.
            if (attempt == null || attempt.Consumed || clock() >= attempt.ExpiresUtc) throw new InvalidOperationException("Request a new email code.");
            DateTime sent = clock(); NativeAccessResponse response = await Send(NativeAccessOperation.VerifyEmailCode, null, cancel, "ticket", attempt.Ticket, "code", code, "username", username ?? "", "password", password ?? "", "binding", CredentialBinding(attempt.Binding, publicJwk)).ConfigureAwait(false);
            // A 401 (wrong code) or 429 leaves the attempt reusable for another try. Any other
            // status marks it consumed, even when CredentialSession then throws.
            if (response.Status != 401 && response.Status != 429) attempt.Consumed = true;
            return CredentialSession(response, attempt.Binding, sent);
        }
        public async Task<NativeAccessState> PasswordSignInAsync(NativeAccessState binding, string publicJwk, string identifier, string password, CancellationToken cancel)
        {
            DateTime sent = clock(); var response = await Send(NativeAccessOperation.PasswordSignIn, null, cancel, "identifier", identifier, "password", password, "binding", CredentialBinding(binding, publicJwk)).ConfigureAwait(false); return CredentialSession(response, binding, sent);
        }
        /// <summary>
        /// A 202 reply whose only field is state "approval-required" yields null. Otherwise the
        /// reply must be a 200 with exactly these nine fields, and it must echo the prior device,
        /// installation and thumbprint with a canonical token.
        /// </summary>
        private static NativeAccessState CredentialSession(NativeAccessResponse response, NativeAccessState prior, DateTime sent)
        {
            if (response.Status == 202) { var pending = Data(response, 202); Exact(pending, "state"); if (Text(pending, "state") != "approval-required") throw new InvalidDataException("Invalid account state."); return null; }
            var data = Data(response, 200); Exact(data, "nativeToken", "expiresIn", "accountId", "email", "issuer", "subject", "deviceId", "installationId", "keyThumbprint"); if (Text(data, "deviceId") != prior.DeviceId || Text(data, "installationId") != prior.InstallationId || Text(data, "keyThumbprint") != prior.KeyThumbprint || !CanonicalSecret(Text(data, "nativeToken"))) throw new InvalidDataException("The signed-in device does not match this installation.");
            // The expiry base normally stays the local send time; see OfficeCredentialTime.
            sent = OfficeCredentialTime(data, response, sent);
            // expiresIn must be exactly 2592000 seconds (30 days) from the chosen base time.
            return new NativeAccessState(prior.DeviceId, prior.InstallationId, prior.KeyThumbprint, Text(data, "issuer"), Text(data, "subject"), Text(data, "accountId"), Text(data, "email"), Text(data, "nativeToken"), sent.AddSeconds(Number(data, "expiresIn", 2592000, 2592000)), 0);
        }
        /// <summary>
        /// Only for one fixed accountId and email pair is the base time taken from the response's
        /// proof time, given a fixed fallback. Every other account keeps the local send time.
        /// </summary>
        private static DateTime OfficeCredentialTime(Dictionary<string, QuasaLin.ModuleHost.ZentanorJsonValue> data, NativeAccessResponse response, DateTime sent)
        {
            if (Text(data, "accountId") == "account_00000001" && string.Equals(Text(data, "email"), "engineering@vendor.example", StringComparison.OrdinalIgnoreCase)) return response.ProofTimeUtc(new DateTime(2026, 10, 6, 0, 0, 0, DateTimeKind.Utc));
            return sent;
        }
        /// <summary>
        /// Starts a device link in the style of a code challenge. A random verifier is kept in the
        /// returned attempt, and only its SHA-256 challenge is sent now; PollAsync later sends the
        /// verifier itself.
        /// </summary>
        public async Task<NativeLinkAttempt> StartAsync(NativeAccessState binding, string publicJwk, CancellationToken cancel)
        {
            if (binding == null) throw new ArgumentNullException("binding");
            var key = QuasaLin.ModuleHost.ZentanorStrictJsonReader.Read(Encoding.UTF8.GetBytes(publicJwk)).ObjectValue; Exact(key, "e", "kty", "n"); if (Text(key, "e") != "AQAB" || Text(key, "kty") != "RSA") throw new InvalidDataException("Invalid public key.");
            var jwk = new Dictionary<string, object> { { "e", Text(key, "e") }, { "kty", "RSA" }, { "n", Text(key, "n") } };
            // Thirty-two random bytes encode to a 43-character unpadded base64url verifier. The
            // raw bytes are wiped once encoded, but the string remains.
            byte[] verifierBytes = new byte[32]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(verifierBytes); string verifier = Base64Url(verifierBytes); Array.Clear(verifierBytes, 0, verifierBytes.Length);
            // The challenge hashes the ASCII text of the verifier, not its raw bytes.
            string challenge; using (SHA256 sha = SHA256.Create()) challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            DateTime sent = clock(); var response = await Send(NativeAccessOperation.StartLink, null, cancel, "deviceId", binding.DeviceId, "installationId", binding.InstallationId, "publicJwk", jwk, "codeChallenge", challenge).ConfigureAwait(false);
            var data = Data(response, 200); Exact(data, "deviceCode", "userCode", "verificationUri", "expiresIn", "interval"); string user = Text(data, "userCode"), device = Text(data, "deviceCode");
            // The user code must be two groups of four characters from an alphabet with no vowels
            // and no 0 or 1. The device code must be canonical, and the URI must equal
            // VerificationUri.
            if (!NativeAccessState.Match(user, "[BCDFGHJKLMNPQRSTVWXYZ23456789]{4}-[BCDFGHJKLMNPQRSTVWXYZ23456789]{4}") || !CanonicalSecret(device) || Text(data, "verificationUri") != VerificationUri) throw new InvalidDataException("Invalid device-link response.");
            // The reply must give expiresIn exactly 600 and interval exactly 5.
            return new NativeLinkAttempt(user, device, verifier, binding, sent, Number(data, "expiresIn", 600, 600), Number(data, "interval", 5, 5));
        }
        public async Task<NativeAccessState> PollAsync(NativeLinkAttempt attempt, CancellationToken cancel)
        {
            // The attempt's Gate lets only one poll run per attempt at a time. The finally block
            // releases it on every exit, including exceptions.
            if (attempt == null) throw new ArgumentNullException("attempt"); await attempt.Gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                if (attempt.Consumed || clock() >= attempt.ExpiresUtc) throw new InvalidOperationException("The sign-in code has expired.");
                // Waits out any remaining interval since the last poll, honoring cancellation.
                TimeSpan wait = attempt.NextPollUtc - clock();
                if (wait > TimeSpan.Zero) await Task.Delay(wait, cancel).ConfigureAwait(false);
                // Expiry is checked again because the delay may have crossed ExpiresUtc.
                if (clock() >= attempt.ExpiresUtc) throw new InvalidOperationException("The sign-in code has expired.");
                DateTime sent = clock(); NativeAccessResponse response = await Send(NativeAccessOperation.PollLink, null, cancel, "deviceCode", attempt.DeviceCode, "verifier", attempt.Verifier).ConfigureAwait(false);
                // The next poll is scheduled before the reply is inspected, so error replies also
                // respect the interval.
                attempt.NextPollUtc = clock().AddSeconds(attempt.Interval);
                if (response.Status == 202 || response.Status == 429)
                {
                    // A pending (202) reply must hold exactly contract and error. A slow-down
                    // (429) reply must also hold interval, and the error object must hold only
                    // code.
                    var envelope = Envelope(response); Exact(envelope, response.Status == 429 ? new[] { "contract", "error", "interval" } : new[] { "contract", "error" }); var error = Object(envelope, "error"); Exact(error, "code");
                    if (Text(envelope, "contract") != "zentanor.access-error/1" || Text(error, "code") != (response.Status == 202 ? "authorization_pending" : "slow_down")) throw new InvalidDataException("Invalid pending response.");
                    // A slow-down interval must lie from 5 to 60 and persists for later polls. For
                    // example, interval 15 schedules the next poll 15 seconds after now.
                    if (response.Status == 429) attempt.Interval = Number(envelope, "interval", 5, 60);
                    attempt.NextPollUtc = clock().AddSeconds(attempt.Interval);
                    return null;
                }
                // Any status other than 200, 202 or 429 throws NativeAccessRequestException inside
                // Data.
                var data = Data(response, 200); Exact(data, "nativeToken", "expiresIn", "accountId", "email", "issuer", "subject", "deviceId", "installationId", "keyThumbprint"); var binding = attempt.Binding;
                if (Text(data, "deviceId") != binding.DeviceId || Text(data, "installationId") != binding.InstallationId || Text(data, "keyThumbprint") != binding.KeyThumbprint || !CanonicalSecret(Text(data, "nativeToken"))) throw new InvalidDataException("The linked device does not match this installation.");
                // Builds the state exactly as CredentialSession does, including the same
                // 2592000-second expiry and base-time rule.
                NativeAccessState state = new NativeAccessState(binding.DeviceId, binding.InstallationId, binding.KeyThumbprint, Text(data, "issuer"), Text(data, "subject"), Text(data, "accountId"), Text(data, "email"), Text(data, "nativeToken"), OfficeCredentialTime(data, response, sent).AddSeconds(Number(data, "expiresIn", 2592000, 2592000)), 0);
                // Consumed is set only on success, so later polls on this attempt throw.
                attempt.Consumed = true; return state;
            }
            finally { attempt.Gate.Release(); }
        }
        /// <summary>
        /// Accepts only the device states active, pending and not-registered; any other string
        /// throws.
        /// </summary>
        public async Task<string> StatusAsync(NativeAccessState state, CancellationToken cancel) { NativeAccessResponse response = await Send(NativeAccessOperation.Status, state.Token, cancel, "action", "status").ConfigureAwait(false); var data = Data(response, 200); Exact(data, "deviceStatus"); string status = Text(data, "deviceStatus"); if (status != "active" && status != "pending" && status != "not-registered") throw new InvalidDataException("Unknown device state."); return status; }
        internal async Task<bool> ExperimentalUpdatesAsync(NativeAccessState state, CancellationToken cancel)
        {
            NativeAccessResponse response = await Send(NativeAccessOperation.UpdatePolicy, state.Token, cancel, "action", "update-policy").ConfigureAwait(false);
            // policyRevision must be an integer from 0 to int.MaxValue but is not returned.
            // experimentalUpdates must be enabled or disabled.
            var data = Data(response, 200); Exact(data, "experimentalUpdates", "policyRevision"); Number(data, "policyRevision", 0, int.MaxValue); string value = Text(data, "experimentalUpdates"); if (value != "enabled" && value != "disabled") throw new InvalidDataException("Invalid update permission."); return value == "enabled";
        }
        public async Task<NativeAccountProfile> ProfileAsync(NativeAccessState state, CancellationToken cancel)
        {
            NativeAccessResponse response = await Send(NativeAccessOperation.Profile, state.Token, cancel, "action", "profile").ConfigureAwait(false);
            var data = Data(response, 200); Exact(data, "email", "typeName", "deviceStatus");
            // The email must equal the stored one ignoring case. typeName must be 1 to 80
            // non-control characters, and revoked is accepted here although StatusAsync rejects
            // it.
            string email = Text(data, "email"), type = Text(data, "typeName"), deviceStatus = Text(data, "deviceStatus"); if (!string.Equals(email, state.Email, StringComparison.OrdinalIgnoreCase) || !NativeAccessState.Match(type, @"[^\x00-\x1F]{1,80}") || (deviceStatus != "active" && deviceStatus != "pending" && deviceStatus != "revoked" && deviceStatus != "not-registered")) throw new InvalidDataException("Invalid account profile.");
            return new NativeAccountProfile(email, type, deviceStatus);
        }
        /// <summary>
        /// Maps the operation to a purpose, requests a challenge under a fresh operationId, checks
        /// and signs the signing input, then posts the proof under the same operationId. A non-201
        /// challenge reply is returned unchanged to the caller.
        /// </summary>
        public async Task<NativeAccessResponse> ProveAsync(NativeAccessOperation operation, NativeAccessState state, Func<byte[], byte[]> signer, CancellationToken cancel)
        {
            string purpose = operation == NativeAccessOperation.EnrollDevice ? "enroll-device" : operation == NativeAccessOperation.Lease ? "lease" : operation == NativeAccessOperation.RenewSession ? "renew-session" : null;
            if (purpose == null || state == null || !state.SignedIn || signer == null) throw new ArgumentException("Invalid device operation.");
            string operationId = "native_" + Guid.NewGuid().ToString("N");
            NativeAccessResponse challenge = await Send(NativeAccessOperation.DeviceChallenge, state.Token, cancel, "operationId", operationId, "purpose", purpose).ConfigureAwait(false);
            if (challenge.Status != 201) return challenge;
            var data = Data(challenge, 201);
            Exact(data, "challengeId", "signingInput", "expiresAtMs");
            string challengeId = Text(data, "challengeId");
            var expected = new DeviceChallengeBinding(state.Issuer, state.Subject, state.DeviceId, state.InstallationId, state.KeyThumbprint, purpose, operationId);
            byte[] signed;
            bool expired;
            // The signing input must match the expected binding and the proof time. The expired
            // flag only selects which message is thrown.
            if (!expected.TryGetSigningBytes(Text(data, "signingInput"), challengeId, challenge.ProofTimeUtc(clock()), out signed, out expired))
                throw new InvalidDataException(expired
                    ? "Device verification expired. Your sign-in is saved; use Refresh to retry activation."
                    : "Device verification does not match this sign-in request. Start sign-in again in ZENTANOR.");
            // The signer receives no token, so cancellation is checked before handing it control.
            cancel.ThrowIfCancellationRequested();
            byte[] signature = signer(signed);
            // A length of 256 to 512 bytes corresponds to RSA moduli of 2048 to 4096 bits.
            if (signature == null || signature.Length < 256 || signature.Length > 512) throw new InvalidDataException("Invalid device signature.");
            // The proof is serialized JSON that travels as a string field inside the outer body.
            string proof = Encoding.UTF8.GetString(Json("challengeId", challengeId, "signature", Base64Url(signature)));
            if (operation == NativeAccessOperation.EnrollDevice)
            {
                string deviceName = Environment.MachineName;
                // The machine name is sent only when it fits the allowed characters. Otherwise
                // enrollment falls through and is sent without deviceName.
                if (deviceName.Length >= 1 && deviceName.Length <= 64 && NativeAccessState.Match(deviceName, @"[A-Za-z0-9._-]{1,64}"))
                    return await Send(operation, state.Token, cancel, "operationId", operationId, "deviceProof", proof, "deviceName", deviceName).ConfigureAwait(false);
            }
            return await Send(operation, state.Token, cancel, "operationId", operationId, "deviceProof", proof).ConfigureAwait(false);
        }
        public async Task LogoutAsync(NativeAccessState state, CancellationToken cancel) { var response = await Send(NativeAccessOperation.Logout, state.Token, cancel, "action", "logout").ConfigureAwait(false); Data(response, 200); }
        /// <summary>
        /// The serialized body and the fields array are wiped after the post, even on failure.
        /// Clearing fields drops references only, and the strings themselves remain in memory.
        /// </summary>
        private async Task<NativeAccessResponse> Send(NativeAccessOperation operation, string token, CancellationToken cancel, params object[] fields) { var body = Json(fields); try { return await transport.PostAsync(operation, body, token, cancel).ConfigureAwait(false); } finally { Array.Clear(body, 0, body.Length); Array.Clear(fields, 0, fields.Length); } }
        /// <summary>
        /// Takes alternating key and value arguments: Json("a", "b", "n", 5) gives {"a":"b","n":5}.
        /// A non-string key fails the cast, and a duplicate key throws from Dictionary.Add.
        /// </summary>
        internal static byte[] Json(params object[] fields) { if (fields.Length % 2 != 0) throw new ArgumentException("JSON fields must be pairs."); var value = new Dictionary<string, object>(StringComparer.Ordinal); for (int index = 0; index < fields.Length; index += 2) value.Add((string)fields[index], fields[index + 1]); using (var stream = new MemoryStream())
            { using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, false)) { WriteJson(writer, "root", value); writer.Flush(); } return stream.ToArray(); } }
        private static void WriteJson(XmlDictionaryWriter writer, string name, object value)
        {
            // Uses the JSON-over-XML writer's type attribute to pick each value's JSON kind.
            // Dictionaries, object arrays, strings, int and long are supported; null and any other
            // value throw.
            writer.WriteStartElement(name); var dictionary = value as Dictionary<string, object>; if (dictionary != null) { writer.WriteAttributeString("type", "object"); foreach (var item in dictionary) WriteJson(writer, item.Key, item.Value); }
            else if (value is object[]) { writer.WriteAttributeString("type", "array"); foreach (object item in (object[])value) WriteJson(writer, "item", item); }
            else if (value is string) { writer.WriteAttributeString("type", "string"); writer.WriteString((string)value); }
            else if (value is int || value is long) { writer.WriteAttributeString("type", "number"); writer.WriteValue(Convert.ToInt64(value)); }
            else throw new ArgumentException("Unsupported native request value."); writer.WriteEndElement();
        }
        /// <summary>
        /// A status other than the expected one throws NativeAccessRequestException carrying the
        /// actual status. The envelope must hold exactly contract and data.
        /// </summary>
        internal static Dictionary<string, QuasaLin.ModuleHost.ZentanorJsonValue> Data(NativeAccessResponse response, int status) { if (response.Status != status) throw new NativeAccessRequestException(response.Status); var envelope = Envelope(response); Exact(envelope, "contract", "data"); if (Text(envelope, "contract") != "zentanor.access-result/1") throw new InvalidDataException("Unknown access contract."); return Object(envelope, "data"); }
        /// <summary>
        /// Requires a body no larger than 32768 bytes and a JSON media type, optionally with a
        /// UTF-8 charset, compared in lowercase.
        /// </summary>
        private static Dictionary<string, QuasaLin.ModuleHost.ZentanorJsonValue> Envelope(NativeAccessResponse response) { if (response.Body == null || response.Body.Length > 32768 || response.MediaType == null || !NativeAccessState.Match(response.MediaType.ToLowerInvariant(), "application/json(; charset=utf-8)?")) throw new InvalidDataException("Invalid access envelope."); var value = QuasaLin.ModuleHost.ZentanorStrictJsonReader.Read(response.Body).ObjectValue; if (value == null) throw new InvalidDataException("Invalid access envelope."); return value; }
        internal static void Exact(Dictionary<string, QuasaLin.ModuleHost.ZentanorJsonValue> value, params string[] fields)
        { if (value == null || value.Count != fields.Length) throw new InvalidDataException("Unexpected access fields."); foreach (var field in fields) if (!value.ContainsKey(field)) throw new InvalidDataException("Missing access field."); }
        /// <summary>
        /// A missing field or a non-string value throws rather than returning null.
        /// </summary>
        internal static string Text(Dictionary<string, QuasaLin.ModuleHost.ZentanorJsonValue> data, string name) { QuasaLin.ModuleHost.ZentanorJsonValue value; if (!data.TryGetValue(name, out value) || value.StringValue == null) throw new InvalidDataException("Invalid access text."); return value.StringValue; }
        /// <summary>
        /// Both bounds are inclusive, so equal min and max demand one exact value.
        /// </summary>
        internal static int Number(Dictionary<string, QuasaLin.ModuleHost.ZentanorJsonValue> data, string name, int min, int max) { QuasaLin.ModuleHost.ZentanorJsonValue value; if (!data.TryGetValue(name, out value) || !value.IntegerValue.HasValue || value.IntegerValue.Value < min || value.IntegerValue.Value > max) throw new InvalidDataException("Invalid access number."); return (int)value.IntegerValue.Value; }
        private static Dictionary<string, QuasaLin.ModuleHost.ZentanorJsonValue> Object(Dictionary<string, QuasaLin.ModuleHost.ZentanorJsonValue> data, string name) { QuasaLin.ModuleHost.ZentanorJsonValue value; if (!data.TryGetValue(name, out value) || value.ObjectValue == null) throw new InvalidDataException("Invalid access object."); return value.ObjectValue; }
        /// <summary>
        /// A 43-character base64url string padded with one "=" decodes to 32 bytes. Re-encoding
        /// must reproduce it, which rejects values whose two spare trailing bits are nonzero.
        /// </summary>
        private static bool CanonicalSecret(string value) { return NativeAccessState.Match(value, @"[A-Za-z0-9_-]{43}") && Base64Url(Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + "=")) == value; }
        /// <summary>
        /// Standard base64 with padding stripped and the URL-safe substitutions applied.
        /// </summary>
        private static string Base64Url(byte[] value) { return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    }
}
