/*
 * Loads a mapping of names to 40-digit hex values, but only after the raw bytes pass an RSA
 * SHA-256 signature check with the supplied public key. After the check, the bytes are decoded as
 * strict UTF-8 and parsed. The text must be a fixed header line, then name=value records, then an
 * "end" line, with LF endings only and a final newline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    internal static class ZentanorAuthenticatedCertificateMap
    {
        public static Dictionary<string, string> Load(string path, RSAParameters anchor)
        {
            // The signature is read from "<path>.signature" next to the mapping file.
            return Load(File.ReadAllBytes(path), File.ReadAllBytes(path + ".signature"), anchor);
        }

        public static Dictionary<string, string> Load(byte[] canonical, byte[] signature, RSAParameters anchor)
        {
            Verify(canonical, signature, anchor);
            // Invalid UTF-8 throws instead of being replaced. A leading byte-order mark stays in
            // the text and fails the header comparison.
            string text = new UTF8Encoding(false, true).GetString(canonical);
            if (text.IndexOf('\r') >= 0 || !text.EndsWith("\n", StringComparison.Ordinal))
                throw new InvalidDataException("Trusted certificate mapping is not canonical.");
            string[] lines = text.Split(new char[] { '\n' });
            // Example: "HEADER\nk=v\nend\n" splits into four items: the header, one record, "end",
            // and the empty string after the final newline. The loop covers only the items in
            // between.
            if (lines.Length < 3 || lines[0] != "ZENTANOR-TRUSTED-CERTIFICATES/2" || lines[lines.Length - 2] != "end" || lines[lines.Length - 1] != "")
                throw new InvalidDataException("Trusted certificate mapping is invalid.");
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 1; i < lines.Length - 2; i++)
            {
                string[] fields = lines[i].Split(new char[] { '=' });
                // Names are 1 to 80 characters, contain no '=', and must be unique under ordinal
                // comparison. Values are exactly 40 hex digits in either case and are stored
                // upper-cased.
                if (fields.Length != 2 || fields[0].Length < 1 || fields[0].Length > 80 || fields[1].Length != 40 || fields[1].Any(c => !Uri.IsHexDigit(c)) || result.ContainsKey(fields[0]))
                    throw new InvalidDataException("Trusted certificate record is invalid.");
                result.Add(fields[0], fields[1].ToUpperInvariant());
            }
            // The mapping must hold between 1 and 32 records.
            if (result.Count < 1 || result.Count > 32)
                throw new InvalidDataException("Trusted certificate mapping count is invalid.");
            return result;
        }

        private static void Verify(byte[] content, byte[] signature, RSAParameters anchor)
        {
            // Content must be 1 to 65536 bytes and the signature 128 to 1024 bytes.
            if (content == null || content.Length < 1 || content.Length > 65536 || signature == null || signature.Length < 128 || signature.Length > 1024)
                throw new InvalidDataException("Trusted certificate mapping exceeds bounds.");
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(anchor);
                    if (!rsa.VerifyData(content, CryptoConfig.MapNameToOID("SHA256"), signature))
                        throw new InvalidDataException("Trusted certificate mapping signature is invalid.");
                }
            }
            catch (InvalidDataException)
            {
                // This method's own errors pass through unchanged. Any other failure, such as
                // unusable key parameters, is wrapped so callers see InvalidDataException.
                throw;
            }
            catch (Exception exception)
            {
                throw new InvalidDataException("Trusted certificate mapping signature is invalid.", exception);
            }
        }
    }
}
