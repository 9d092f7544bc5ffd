using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalnetra.QuasaLin.AccessControl
{
    /// <summary>
    /// One installation's device binding and, once signed in, its account session. The device part
    /// (device id, installation id, key thumbprint) outlives sign-out; the session part is empty
    /// while signed out. Revision tells two writes of the same binding apart.
    /// </summary>
    public sealed class NativeAccessState
    {
        public readonly string DeviceId;
        public readonly string InstallationId;
        public readonly string KeyThumbprint;
        public readonly string Issuer;
        public readonly string Subject;
        public readonly string AccountId;
        public readonly string Email;
        internal readonly string Token;
        public readonly DateTime ExpiresUtc;
        public readonly long Revision;

        internal NativeAccessState(string deviceId, string installationId, string keyThumbprint, string issuer, string subject,
            string accountId, string email, string token, DateTime expiresUtc, long revision)
        {
            DeviceId = deviceId; InstallationId = installationId; KeyThumbprint = keyThumbprint;
            Issuer = issuer; Subject = subject; AccountId = accountId; Email = email; Token = token;
            ExpiresUtc = expiresUtc; Revision = revision;
        }

        /// <summary>
        /// Signed in means the service issued a session token for an account; the expiry is checked
        /// by the calls that renew or refuse it, not here.
        /// </summary>
        public bool SignedIn { get { return Token.Length != 0 && AccountId.Length != 0; } }

        /// <summary>The device key is stored under a name derived from the installation id.</summary>
        internal string KeyName { get { return "ZENTANOR.AccessControl.Device.v1." + InstallationId.Replace("-", ""); } }

        internal NativeAccessState WithRevision(long revision)
        {
            return new NativeAccessState(DeviceId, InstallationId, KeyThumbprint, Issuer, Subject, AccountId, Email, Token, ExpiresUtc, revision);
        }

        /// <summary>Keeps the device binding, drops the session and moves to a new revision.</summary>
        internal NativeAccessState WithoutSession()
        {
            return new NativeAccessState(DeviceId, InstallationId, KeyThumbprint, "", "", "", "", "", new DateTime(0L, DateTimeKind.Utc), Revision + 1);
        }

        /// <summary>True when the whole value matches the pattern; null never matches.</summary>
        internal static bool Match(string value, string pattern)
        {
            return value != null && Regex.IsMatch(value, @"\A(?:" + pattern + @")\z", RegexOptions.CultureInvariant);
        }

        internal byte[] Serialize()
        {
            return WindowsProtectedFile.Encode(1, writer =>
            {
                foreach (string text in new[] { DeviceId, InstallationId, KeyThumbprint, Issuer, Subject, AccountId, Email, Token }) writer.Write(text);
                writer.Write(ExpiresUtc.Ticks);
                writer.Write(Revision);
            });
        }

        internal static NativeAccessState Deserialize(byte[] bytes)
        {
            return WindowsProtectedFile.Decode(bytes, 1, "Account session", reader =>
            {
                string[] text = new string[8];
                for (int index = 0; index < text.Length; index++) text[index] = reader.ReadString();
                return new NativeAccessState(text[0], text[1], text[2], text[3], text[4], text[5], text[6], text[7],
                    new DateTime(reader.ReadInt64(), DateTimeKind.Utc), reader.ReadInt64());
            });
        }
    }

    /// <summary>
    /// One answer of the account service: 401 and 403 carry no body or media type.
    /// </summary>
    public sealed class NativeAccessResponse
    {
        public readonly int Status;
        public readonly string MediaType;
        public readonly byte[] Body;
        private readonly DateTime? date;

        internal NativeAccessResponse(int status, string mediaType, byte[] body, DateTime? serverDate = null)
        {
            Status = status; MediaType = mediaType; Body = body ?? new byte[0]; date = serverDate;
        }

        /// <summary>The service's own Date header when it sent one, else the given time.</summary>
        internal DateTime ProofTimeUtc(DateTime fallback)
        {
            return date ?? fallback;
        }
    }

    /// <summary>
    /// What a device challenge must be bound to. The service's signing input is the canonical text
    /// "ZENTANOR-DEVICE-PROOF/1", then challenge id, issuer, subject, device id, installation id,
    /// key thumbprint, purpose, operation id and the expiry in Unix milliseconds, one per line, each
    /// line ending in "\n". Its UTF-8 bytes are what the device key signs.
    /// </summary>
    internal sealed class DeviceChallengeBinding
    {
        private readonly string[] bound;

        internal DeviceChallengeBinding(string issuer, string subject, string deviceId, string installationId, string keyThumbprint, string purpose, string operationId)
        {
            bound = new[] { issuer, subject, deviceId, installationId, keyThumbprint, purpose, operationId };
        }

        internal bool TryGetSigningBytes(string signingInput, string challengeId, DateTime nowUtc, out byte[] signed, out bool expired)
        {
            signed = null;
            expired = false;
            if (signingInput == null || signingInput.Length > 2048 || !signingInput.EndsWith("\n", StringComparison.Ordinal)) return false;
            string[] lines = signingInput.Substring(0, signingInput.Length - 1).Split('\n');
            if (lines.Length != bound.Length + 3 || lines[0] != "ZENTANOR-DEVICE-PROOF/1" || lines[1] != challengeId) return false;
            for (int index = 0; index < bound.Length; index++) if (lines[index + 2] != bound[index]) return false;
            long expiresMs;
            if (!NativeAccessState.Match(lines[lines.Length - 1], "[0-9]{1,15}") || !long.TryParse(lines[lines.Length - 1], NumberStyles.None, CultureInfo.InvariantCulture, out expiresMs)) return false;
            if (nowUtc >= DateTimeOffset.FromUnixTimeMilliseconds(expiresMs).UtcDateTime) { expired = true; return false; }
            signed = Encoding.UTF8.GetBytes(signingInput);
            return true;
        }
    }
}
