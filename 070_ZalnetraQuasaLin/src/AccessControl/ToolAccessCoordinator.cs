using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Zalnetra.QuasaLin.ModuleHost;

namespace Zalnetra.QuasaLin.AccessControl
{
    /// <summary>
    /// What the offline cache holds for one account on one device: the sequence of the last check
    /// begun, whether that check is still in flight and the last lease the service signed.
    /// </summary>
    public sealed class ToolAccessCacheState
    {
        internal static readonly ToolAccessCacheState Empty = new ToolAccessCacheState(0, false, null);
        internal readonly long Sequence;
        internal readonly bool Pending;
        internal readonly string LeaseJws;

        internal ToolAccessCacheState(long sequence, bool pending, string leaseJws) { Sequence = sequence; Pending = pending; LeaseJws = leaseJws; }

        internal bool IsEmpty { get { return Sequence == 0 && !Pending && LeaseJws == null; } }

        internal byte[] Serialize()
        {
            return WindowsProtectedFile.Encode(2, writer =>
            {
                writer.Write(Sequence); writer.Write(Pending);
                writer.Write(LeaseJws != null); if (LeaseJws != null) writer.Write(LeaseJws);
            });
        }

        internal static ToolAccessCacheState Deserialize(byte[] bytes)
        {
            return WindowsProtectedFile.Decode(bytes, 2, "Tool access cache", reader =>
            {
                ToolAccessCacheState state = new ToolAccessCacheState(reader.ReadInt64(), reader.ReadBoolean(), reader.ReadBoolean() ? reader.ReadString() : null);
                if (state.Sequence < 0) throw new InvalidDataException("Tool access cache is noncanonical.");
                return state;
            });
        }
    }

    /// <summary>
    /// Decides tool use for one signed-in binding from the leases the service signs. Online checks
    /// are sequenced: only the answer to the latest begun check may change the cache, and a lease
    /// is kept only after it verifies against the pinned key and names this exact binding.
    /// </summary>
    internal sealed class ToolAccessCoordinator
    {
        private readonly IToolAccessCacheStore cache;
        private readonly string keyId;
        private readonly RSAParameters publicKey;
        private readonly string accountId, deviceId, installationId, keyThumbprint;
        private readonly int leaseVersion;

        internal ToolAccessCoordinator(IToolAccessCacheStore store, string trustedKeyId, RSAParameters trustedKey, string account, string device,
            string installation, string thumbprint, int version)
        {
            cache = store; keyId = trustedKeyId; publicKey = trustedKey;
            accountId = account; deviceId = device; installationId = installation; keyThumbprint = thumbprint; leaseVersion = version;
        }

        /// <summary>Returns the new check's sequence, or 0 when the cache could not record it.</summary>
        internal long BeginOnlineCheck(DateTime utcNow)
        {
            long sequence = 0;
            try
            {
                cache.Transact(state =>
                {
                    sequence = state.Sequence + 1;
                    return new ToolAccessCacheState(sequence, true, state.LeaseJws);
                });
                return sequence;
            }
            catch { return 0; }
        }

        /// <summary>Completes a full refresh: allowed when the service answered with a lease that verifies.</summary>
        internal bool CompleteOnlineRefresh(long sequence, ToolOnlineOutcome outcome, string leaseJws, DateTime utcNow)
        {
            return Complete(sequence, outcome, leaseJws, utcNow, lease => true);
        }

        /// <summary>Completes a check of one tool: allowed when the lease in force covers the tool and action.</summary>
        internal bool CompleteOnlineCheck(long sequence, ToolOnlineOutcome outcome, string leaseJws, string toolId, string action, DateTime utcNow)
        {
            return Complete(sequence, outcome, leaseJws, utcNow, lease => lease.Covers(toolId, action));
        }

        /// <summary>
        /// Success replaces the saved lease with the verified new one; a denial or an invalid answer
        /// removes it; an unreachable service or an expired sign-in keeps the saved lease, which
        /// then decides within its offline grace.
        /// </summary>
        private bool Complete(long sequence, ToolOnlineOutcome outcome, string leaseJws, DateTime utcNow, Func<ToolLease, bool> covers)
        {
            bool allowed = false;
            cache.Transact(state =>
            {
                if (!state.Pending || state.Sequence != sequence) return state;
                string kept = state.LeaseJws;
                if (outcome == ToolOnlineOutcome.Success)
                {
                    ToolLease lease = Verify(leaseJws, utcNow);
                    kept = lease == null ? null : leaseJws;
                    allowed = lease != null && covers(lease);
                }
                else if (outcome == ToolOnlineOutcome.Denied || outcome == ToolOnlineOutcome.InvalidResponse) kept = null;
                else
                {
                    ToolLease saved = Verify(kept, utcNow);
                    allowed = saved != null && covers(saved);
                }
                return new ToolAccessCacheState(state.Sequence, false, kept);
            });
            return allowed;
        }

        internal bool Allows(string toolId, string action, DateTime utcNow)
        {
            ToolLease lease = Verify(Saved(), utcNow);
            return lease != null && lease.Covers(toolId, action);
        }

        /// <summary>A null tool asks whether any permanent office lease is saved for this binding.</summary>
        internal bool TryPermanentOfficeAccess(string toolId)
        {
            if (!ToolLeaseVerifier.IsPermanentOfficeIdentity(keyId, accountId)) return false;
            ToolLease lease = Verify(Saved(), DateTime.UtcNow);
            return lease != null && lease.Permanent && (toolId == null || lease.Covers(toolId, "Use"));
        }

        internal int? RemainingOfflineDays(DateTime utcNow)
        {
            ToolLease lease = Verify(Saved(), utcNow);
            if (lease == null || lease.Permanent) return null;
            return (int)Math.Floor((lease.OfflineUntilUtc - utcNow).TotalDays);
        }

        internal bool SignOut(DateTime utcNow)
        {
            try { cache.Transact(state => ToolAccessCacheState.Empty); return true; }
            catch { return false; }
        }

        private string Saved()
        {
            return ((IToolAccessCacheSnapshotStore)cache).ReadSnapshot().LeaseJws;
        }

        private ToolLease Verify(string leaseJws, DateTime utcNow)
        {
            if (leaseJws == null) return null;
            try { return ToolLeaseVerifier.Verify(leaseJws, keyId, publicKey, leaseVersion, accountId, deviceId, installationId, keyThumbprint, utcNow); }
            catch (InvalidDataException) { return null; }
            catch (CryptographicException) { return null; }
            catch (FormatException) { return null; }
        }
    }

    /// <summary>A verified lease: the tools it names and how long it holds offline.</summary>
    internal sealed class ToolLease
    {
        internal readonly HashSet<string> Tools;
        internal readonly DateTime OfflineUntilUtc;
        internal readonly bool Permanent;
        internal ToolLease(HashSet<string> tools, DateTime offlineUntil, bool permanent) { Tools = tools; OfflineUntilUtc = offlineUntil; Permanent = permanent; }
        internal bool Covers(string toolId, string action) { return action == "Use" && toolId != null && Tools.Contains(toolId); }
    }

    /// <summary>
    /// Verifies the service's tool leases: a compact JWS, RS256 under the pinned key, whose payload
    /// is exactly contract, accountId, deviceId, installationId, keyThumbprint, tools, issuedAtMs,
    /// offlineUntilMs and permanent ("yes" or "no"), and names this binding.
    /// </summary>
    internal static class ToolLeaseVerifier
    {
        private const string OfficeAccountId = "account_00000001";

        /// <summary>The vendor's own office account, known only under the pinned production key.</summary>
        internal static bool IsPermanentOfficeIdentity(string keyId, string accountId)
        {
            return keyId == ZentanorGeneratedAccessTrust.KeyId && accountId == OfficeAccountId;
        }

        internal static ToolLease Verify(string jws, string keyId, RSAParameters key, int version, string accountId, string deviceId,
            string installationId, string keyThumbprint, DateTime utcNow)
        {
            string[] parts = jws.Split('.');
            if (parts.Length != 3 || jws.Length > 16384) throw new InvalidDataException("Tool lease is malformed.");
            Dictionary<string, ZentanorJsonValue> header = ZentanorStrictJsonReader.Read(Decode(parts[0])).ObjectValue;
            NativeAccessProtocol.Exact(header, "alg", "kid", "typ");
            string contract = "zentanor.tool-lease/" + version.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (NativeAccessProtocol.Text(header, "alg") != "RS256" || NativeAccessProtocol.Text(header, "kid") != keyId || NativeAccessProtocol.Text(header, "typ") != contract)
                throw new InvalidDataException("Tool lease header is not trusted.");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(key);
                if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), CryptoConfig.MapNameToOID("SHA256"), Decode(parts[2])))
                    throw new InvalidDataException("Tool lease signature does not verify.");
            }
            Dictionary<string, ZentanorJsonValue> payload = ZentanorStrictJsonReader.Read(Decode(parts[1])).ObjectValue;
            NativeAccessProtocol.Exact(payload, "contract", "accountId", "deviceId", "installationId", "keyThumbprint", "tools", "issuedAtMs", "offlineUntilMs", "permanent");
            if (NativeAccessProtocol.Text(payload, "contract") != contract || NativeAccessProtocol.Text(payload, "accountId") != accountId
                || NativeAccessProtocol.Text(payload, "deviceId") != deviceId || NativeAccessProtocol.Text(payload, "installationId") != installationId
                || NativeAccessProtocol.Text(payload, "keyThumbprint") != keyThumbprint)
                throw new InvalidDataException("Tool lease names another binding.");
            string permanentText = NativeAccessProtocol.Text(payload, "permanent");
            if (permanentText != "yes" && permanentText != "no") throw new InvalidDataException("Tool lease is malformed.");
            bool permanent = permanentText == "yes";
            if (permanent && !IsPermanentOfficeIdentity(keyId, accountId)) throw new InvalidDataException("Only the office identity holds a permanent lease.");
            ZentanorJsonValue tools;
            if (!payload.TryGetValue("tools", out tools) || tools.ArrayValue == null) throw new InvalidDataException("Tool lease is malformed.");
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            foreach (ZentanorJsonValue tool in tools.ArrayValue)
                if (tool.StringValue == null || !names.Add(tool.StringValue)) throw new InvalidDataException("Tool lease is malformed.");
            DateTime issued = DateTimeOffset.FromUnixTimeMilliseconds(Milliseconds(payload, "issuedAtMs")).UtcDateTime;
            DateTime offlineUntil = DateTimeOffset.FromUnixTimeMilliseconds(Milliseconds(payload, "offlineUntilMs")).UtcDateTime;
            if (!permanent && (utcNow < issued.AddMinutes(-5) || utcNow >= offlineUntil)) throw new InvalidDataException("Tool lease is not current.");
            return new ToolLease(names, offlineUntil, permanent);
        }

        private static long Milliseconds(Dictionary<string, ZentanorJsonValue> data, string name)
        {
            ZentanorJsonValue value;
            if (!data.TryGetValue(name, out value) || !value.IntegerValue.HasValue || value.IntegerValue.Value < 0 || value.IntegerValue.Value > 253402300799999L) throw new InvalidDataException("Tool lease time is invalid.");
            return value.IntegerValue.Value;
        }

        private static byte[] Decode(string part)
        {
            if (!NativeAccessState.Match(part, "[A-Za-z0-9_-]+")) throw new InvalidDataException("Tool lease is malformed.");
            string text = part.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(text + new string('=', (4 - text.Length % 4) % 4));
        }
    }

    /// <summary>
    /// Reads the lease endpoint's answer: 200 with a lease is Success, 403 is a refusal, 502 to 504
    /// mean the service is unreachable, anything else is invalid (the caller reads 401 itself).
    /// </summary>
    internal sealed class ToolAccessHttpResponse
    {
        internal ToolOnlineOutcome Outcome { get; private set; }
        internal string LeaseJws { get; private set; }

        internal static ToolAccessHttpResponse Parse(int status, string mediaType, byte[] body)
        {
            if (status == 403) return new ToolAccessHttpResponse { Outcome = ToolOnlineOutcome.Denied };
            if (status == 502 || status == 503 || status == 504) return new ToolAccessHttpResponse { Outcome = ToolOnlineOutcome.Unreachable };
            try
            {
                Dictionary<string, ZentanorJsonValue> data = NativeAccessProtocol.Data(new NativeAccessResponse(status, mediaType, body), 200);
                NativeAccessProtocol.Exact(data, "lease");
                return new ToolAccessHttpResponse { Outcome = ToolOnlineOutcome.Success, LeaseJws = NativeAccessProtocol.Text(data, "lease") };
            }
            catch (InvalidDataException) { return new ToolAccessHttpResponse { Outcome = ToolOnlineOutcome.InvalidResponse }; }
            catch (NativeAccessRequestException) { return new ToolAccessHttpResponse { Outcome = ToolOnlineOutcome.InvalidResponse }; }
        }
    }
}
