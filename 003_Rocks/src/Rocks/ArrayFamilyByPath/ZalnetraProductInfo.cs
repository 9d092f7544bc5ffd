/*
 * Holds fixed product and update constants and keeps two per-user update settings, target and
 * channel, under one current-user registry key. Reads return a default when the key or value is
 * missing, or when any exception occurs. Writes create the key if needed and silently drop any
 * failure. NormalizeChannel is applied on every channel read, write and manifest URL, so only the
 * default or managed channel name ever leaves this class. Manifest and notification URIs are built
 * from the constants, and IsTrustedUpdateUri checks a URI against the same UpdateHost.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace Rocks.ArrayFamilyByPath
{
    internal static class ZalnetraProductInfo
    {
        public const string ProductName = "ZALNETRA Revit Tools";
        public const string DisplayName = "ZENTANOR";
        public const string FullDisplayName = "ZALNETRA Revit Center";
        /// <summary>
        /// Version of the product as a whole, kept separate from UpdateComponentVersion below.
        /// </summary>
        public const string ProductVersion = "0.20.115";
        public const string UpdateComponentVersion = "0.4.0";
        public const string DefaultChannel = "stable";
        public const string ManagedUpdateChannel = "beta";
        /// <summary>
        /// Used both to build the manifest URI and to match hosts in IsTrustedUpdateUri, so
        /// changing it affects both.
        /// </summary>
        public const string UpdateHost = "updates.vendor.example";
        /// <summary>
        /// Base64 key material; nothing in this class reads it.
        /// </summary>
        public const string PublicKeyModulus = "l81gYclielfsc8Aip+JRE4Pl9c0A/nyNTsLQCW0gHhV78aW/K47cShBTUD3YVLfuDfJ8JsU/B2a0bbGygp5ErSfqglzNjoOVMwb/ByauRPffdMOkyTK2P0pxowNDtIL/QOqzKGd8uSW1icyDz8JqmVNEW5NxiD6vTDg1xOhRFPm3X/JF+J3jvvNW0OS2xhDPTwmekmWkKWyeL9WTJ0qKtiUbQJ0DUsypAYE97uFvyEZs4bnCbpIXZBFs768vAUA+YElVW0f1fmVJohXFdmXLxlRu2JZSYzPAO55drSnoEQCu/BI1m2YrMbJeOzIQqajce8FMXuJkqa5A+5dvwTFYENwMQV9a/fIFY+hozRp5i1X6sQkJlfaIxstPoAyLfS/oqPruJDYpkET7J0OMXdrYHF33RLmK6EjwmjjH7p4SR+Yfk0XjdoxxIzaNMS5fX+on1yC4Mey2QaIqUmFjVfYDAluJL2l5zJeVOJ8bmTliawt2bxsw70Erzzhtfc5I2kXV";
        public const string LegacyPublicKeyModulus = "l81gYclielfsc8Aip+JRE4Pl9c0A/nyNTsLQCW0gHhV78aW/K47cShBTUD3YVLfuDfJ8JsU/B2a0bbGygp5ErSfqglzNjoOVMwb/ByauRPffdMOkyTK2P0pxowNDtIL/QOqzKGd8uSW1icyDz8JqmVNEW5NxiD6vTDg1xOhRFPm3X/JF+J3jvvNW0OS2xhDPTwmekmWkKWyeL9WTJ0qKtiUbQJ0DUsypAYE97uFvyEZs4bnCbpIXZBFs768vAUA+YElVW0f1fmVJohXFdmXLxlRu2JZSYzPAO55drSnoEQCu/BI1m2YrMbJeOzIQqajce8FMXuJkqa5A+5dvwTFYENwMQV9a/fIFY+hozRp5i1X6sQkJlfaIxstPoAyLfS/oqPruJDYpkET7J0OMXdrYHF33RLmK6EjwmjjH7p4SR+Yfk0XjdoxxIzaNMS5fX+on1yC4Mey2QaIqUmFjVfYDAluJL2l5zJeVOJ8bmTliawt2bxsw70Erzzhtfc5I2kXV";
        public const string PublicKeyExponent = "AQAB";

        /// <summary>
        /// Relative to HKEY_CURRENT_USER; target and channel are separate values under this one
        /// key.
        /// </summary>
        private const string RegistryPath = @"Software\ZALNETRA\RevitTools";

        /// <summary>
        /// Returns "core" only when the stored value is a string exactly equal to "core", compared
        /// case-sensitively. A missing key, a missing or non-string value, or any exception all
        /// give "tools".
        /// </summary>
        public static string GetUpdateTarget()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath, false))
                    return key != null && key.GetValue("UpdateTarget") as string == "core" ? "core" : "tools";
            }
            catch
            {
                return "tools";
            }
        }

        /// <summary>
        /// Any argument other than exactly "core", including null, is stored as "tools". Errors are
        /// swallowed, so the caller cannot tell whether the write happened.
        /// </summary>
        public static void SetUpdateTarget(string target)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                    key.SetValue(
                        "UpdateTarget",
                        target == "core" ? "core" : "tools",
                        RegistryValueKind.String);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the stored channel and passes it through NormalizeChannel, so a missing value
        /// gives DefaultChannel.
        /// </summary>
        public static string GetUpdateChannel()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath, false))
                {
                    string configured = key == null ? null
                        : key.GetValue("UpdateChannel") as string;
                    // For example, a stored "BETA" returns "beta", while "nightly" or null returns
                    // "stable".
                    return NormalizeChannel(configured);
                }
            }
            catch
            {
                return DefaultChannel;
            }
        }

        public static void SetUpdateChannel(string channel)
        {
            // Normalized before the registry call, so an unknown name is saved as the default
            // channel rather than as given.
            string normalized = NormalizeChannel(channel);
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                    key.SetValue(
                        "UpdateChannel",
                        normalized,
                        RegistryValueKind.String);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A non-blank environment override wins and is used after trimming, without normalization
        /// or a host check. A relative or malformed override throws UriFormatException to the
        /// caller, since there is no try here.
        /// </summary>
        public static Uri GetManifestUri(string channel)
        {
            string overrideUrl = Environment.GetEnvironmentVariable(
                "ZALNETRA_UPDATE_MANIFEST_URL");
            if (!string.IsNullOrWhiteSpace(overrideUrl))
                return new Uri(overrideUrl.Trim(), UriKind.Absolute);

            // For example, channel "Beta" gives https, then UpdateHost, then the path
            // /beta/latest.xml.
            return new Uri(
                "https://" + UpdateHost + "/" +
                NormalizeChannel(channel) + "/latest.xml",
                UriKind.Absolute);
        }

        /// <summary>
        /// Spreads connections over shards 0 to 15, taken from the first byte of a new GUID modulo
        /// 16, so each call may return a different shard. The path always names beta, whatever
        /// channel is configured.
        /// </summary>
        public static Uri GetNotificationUri()
        {
            int shard = Guid.NewGuid().ToByteArray()[0] % 16;
            return new Uri(
                "wss://notifications.vendor.example/v1/beta/events?shard=" +
                shard.ToString(CultureInfo.InvariantCulture),
                UriKind.Absolute);
        }

        public static bool IsTrustedUpdateUri(Uri uri)
        {
            if (uri == null)
                return false;
            // All four conditions must hold. A URI with no explicit port reports 443 for https,
            // while an explicit 8443 fails and falls through to the environment check.
            if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(uri.Host, UpdateHost, StringComparison.OrdinalIgnoreCase) &&
                uri.Port == 443 &&
                string.IsNullOrEmpty(uri.UserInfo))
            {
                return true;
            }

            // Any other URI is accepted only when ZALNETRA_UPDATE_ALLOW_LOCAL is exactly "1".
            return string.Equals(
                Environment.GetEnvironmentVariable("ZALNETRA_UPDATE_ALLOW_LOCAL"),
                "1",
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Case-insensitive match on the managed channel only. Every other value, including null
        /// and the empty string, maps to DefaultChannel.
        /// </summary>
        public static string NormalizeChannel(string channel)
        {
            if (!string.Equals(
                    channel,
                    ManagedUpdateChannel,
                    StringComparison.OrdinalIgnoreCase))
                return DefaultChannel;
            return ManagedUpdateChannel;
        }
    }
}
