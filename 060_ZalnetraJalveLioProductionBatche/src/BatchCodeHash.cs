/*
 * Turns text and code specifications into hash values. Short reduces a SHA-256 digest to a fixed
 * count of decimal digits. Fingerprint hashes ordered part and edge lists into 64 lowercase hex
 * characters. Conflicts finds codes that are paired with more than one fingerprint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Zalnetra.JalveLio.ProductionBatches
{
    // Use a display-sized decimal representation directly on the 256-bit digest. Runtime big-number support must not
    // be a dependency of the Revit tool.
    internal static class BatchCodeHash
    {
        internal static String Short(String text, Int32 digits)
        {
            Byte[] hash;
            using (SHA256 sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));

            // Every digit starts as '0', so the result is left-padded and its length always equals
            // digits.
            Char[] result = new Char[digits];
            for (int i = 0; i < result.Length; i++)
                result[i] = '0';
            // Each digest byte, most significant first, multiplies the decimal number by 256 and
            // adds the byte, carrying from right to left. Carry past the leftmost digit is
            // dropped, so the result is the digest modulo 10^digits. Example with digits 2 and
            // bytes 1, 0: the first byte gives "01". The second gives 1*256+0 = 256, so '6' with
            // carry 25, then '5' with carry 2 dropped, giving "56".
            foreach (Byte bits in hash)
            {
                Int32 carry = bits;
                for (int digit = result.Length - 1; digit >= 0; digit--)
                {
                    Int32 value = (result[digit] - '0') * 256 + carry;
                    result[digit] = (Char)('0' + value % 10);
                    carry = value / 10;
                }
            }
            return new String(result);
        }
        internal static String Fingerprint(IEnumerable<String> parts, IEnumerable<String> edges)
        {
            using (MemoryStream buffer = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(buffer, Encoding.UTF8))
            using (SHA256 hash = SHA256.Create())
            {
                // The header and the counts written before each list keep the lists apart, and
                // BinaryWriter length-prefixes each string, so ["ab"] and ["a","b"] hash
                // differently.
                writer.Write("ZENTANOR production specification");
                WriteValues(writer, parts);
                WriteValues(writer, edges);
                writer.Flush();
                buffer.Position = 0;
                return BitConverter.ToString(hash.ComputeHash(buffer)).Replace("-", "").ToLowerInvariant();
            }
        }

        private static void WriteValues(BinaryWriter writer, IEnumerable<String> values)
        {
            String[] items = values.ToArray();
            writer.Write(items.Length);
            foreach (String item in items)
                writer.Write(item);
        }

        // Returns every code that is used by more than one distinct fingerprinted specification, so hidden code
        // reuse across specifications can be rejected.
        internal static String[] Conflicts(IEnumerable<KeyValuePair<String, String>> codesAndFingerprints)
        {
            // Codes are grouped ordinally, so case matters. For example,
            // (A,f1),(A,f1),(B,f2),(B,f3) yields only B.
            return codesAndFingerprints.GroupBy(delegate(KeyValuePair<String, String> item) { return item.Key; }, StringComparer.Ordinal)
                .Where(delegate(IGrouping<String, KeyValuePair<String, String>> group)
                {
                    return group.Select(delegate(KeyValuePair<String, String> item) { return item.Value; })
                        .Distinct(StringComparer.Ordinal).Skip(1).Any();
                })
                .Select(delegate(IGrouping<String, KeyValuePair<String, String>> group) { return group.Key; })
                .ToArray();
        }
    }
}
