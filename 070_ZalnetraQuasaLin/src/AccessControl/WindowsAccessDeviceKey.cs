using System;
using System.Security.Cryptography;
using System.Text;

namespace Zalnetra.QuasaLin.AccessControl
{
    /// <summary>
    /// The installation's RSA device key, kept in a named current-user key container. Only the
    /// public half ever leaves it; the service knows the key by its RFC 7638 JWK thumbprint.
    /// </summary>
    internal sealed class WindowsAccessDeviceKey : IDisposable
    {
        private readonly RSACryptoServiceProvider rsa;

        private WindowsAccessDeviceKey(RSACryptoServiceProvider key)
        {
            rsa = key;
            // RFC 7638: SHA-256 of the public JWK's members e, kty, n in lexical order with no whitespace.
            using (SHA256 sha = SHA256.Create()) KeyThumbprint = Base64Url(sha.ComputeHash(Encoding.UTF8.GetBytes(ExportPublicJwk())));
        }

        internal string KeyThumbprint { get; }

        /// <summary>Creates a fresh key under the name; an existing container of that name is refused.</summary>
        internal static WindowsAccessDeviceKey CreateNew(string name, int keySize)
        {
            if (Exists(name)) throw new CryptographicException("A device key with this name already exists.");
            RSACryptoServiceProvider key = new RSACryptoServiceProvider(keySize, Parameters(name, CspProviderFlags.NoFlags));
            key.PersistKeyInCsp = true;
            return new WindowsAccessDeviceKey(key);
        }

        internal static WindowsAccessDeviceKey OpenExisting(string name)
        {
            RSACryptoServiceProvider key = new RSACryptoServiceProvider(Parameters(name, CspProviderFlags.UseExistingKey));
            key.PersistKeyInCsp = true;
            return new WindowsAccessDeviceKey(key);
        }

        /// <summary>RSASSA-PKCS1-v1_5 with SHA-256 over the challenge's signing bytes.</summary>
        internal byte[] SignChallenge(byte[] signingInput)
        {
            return rsa.SignData(signingInput, CryptoConfig.MapNameToOID("SHA256"));
        }

        /// <summary>The public key as a JWK with exactly e, kty and n, in that order.</summary>
        internal string ExportPublicJwk()
        {
            RSAParameters key = rsa.ExportParameters(false);
            return "{\"e\":\"" + Base64Url(key.Exponent) + "\",\"kty\":\"RSA\",\"n\":\"" + Base64Url(key.Modulus) + "\"}";
        }

        public void Dispose() { rsa.Dispose(); }

        private static bool Exists(string name)
        {
            try { using (new RSACryptoServiceProvider(Parameters(name, CspProviderFlags.UseExistingKey))) return true; }
            catch (CryptographicException) { return false; }
        }

        private static CspParameters Parameters(string name, CspProviderFlags flags)
        {
            return new CspParameters(1) { KeyContainerName = name, KeyNumber = (int)KeyNumber.Signature, Flags = flags };
        }

        private static string Base64Url(byte[] value) { return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    }
}
