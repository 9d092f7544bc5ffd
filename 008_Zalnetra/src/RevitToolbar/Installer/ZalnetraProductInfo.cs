using System;
using System.Globalization;

namespace Rocks.ArrayFamilyByPath
{
    // Single source of truth for the displayed ZENTANOR version and release
    // channels.
    internal static class ZalnetraProductInfo
    {
        public const string ProductName = "ZALNETRA Revit Tools";
        public const string DisplayName = "ZENTANOR";
        public const string FullDisplayName = "ZALNETRA Revit Center";
        public const string ProductVersion = "0.20.155";

        public const string UpdateComponentVersion = "0.4.0";
        public const string DefaultChannel = "stable";
        public const string ManagedUpdateChannel = "beta";
        public const string UpdateHost = "updates.revit-center.example";
        public const string PublicKeyModulus = "tgcm9LBZ0UIKkKOqyZa2/KD+M2iNq1hJLi39sgBnsiIPIPGD+nIVkC+A8u5kueoSXVGLXaGWucaQR2HlTO49yWZx9vDzrDO0+iFsiE5lzBMLjQE92GCLDDCvXZo0vs7Lt8I+ZdGw6y4HPrXqErrod9jJpkx54+c/kLGm9CQ7qLHuxU6BxZa+b1PmNRl7XWyRlh/simIwdGNrepv4ZFA9+21vI2ENvgZ6qe9KhqMIL8oss9VZNaq6jWrRzAJVBPWFMxrrM54AQKLaeapi0WW4naHSW79ZkDRD+6mkqeLA7MEQbDmlTjF+e3yzdFyADLyYfYmbNO3ZniefN+M+124xe7lsHbp+sdzxpaDEhv4oSkGOgcfUxf3fJyycuekHd3dCWij6BzF+qKshFdqaaCMp6wodW3MGXDAD9YKdramONkPNOmWwfE1NJJLjkYJboGLwbShCCbJVaIim0U7NK/K7MxDa6VPtlLQof5a5fgcdnQg2FpsAZRcV+okoQ0a/2oIh";
        public const string LegacyPublicKeyModulus = "l81gYclielfsc8Aip+JRE4Pl9c0A/nyNTsLQCW0gHhV78aW/K47cShBTUD3YVLfuDfJ8JsU/B2a0bbGygp5ErSfqglzNjoOVMwb/ByauRPffdMOkyTK2P0pxowNDtIL/QOqzKGd8uSW1icyDz8JqmVNEW5NxiD6vTDg1xOhRFPm3X/JF+J3jvvNW0OS2xhDPTwmekmWkKWyeL9WTJ0qKtiUbQJ0DUsypAYE97uFvyEZs4bnCbpIXZBFs768vAUA+YElVW0f1fmVJohXFdmXLxlRu2JZSYzPAO55drSnoEQCu/BI1m2YrMbJeOzIQqajce8FMXuJkqa5A+5dvwTFYENwMQV9a/fIFY+hozRp5i1X6sQkJlfaIxstPoAyLfS/oqPruJDYpkET7J0OMXdrYHF33RLmK6EjwmjjH7p4SR+Yfk0XjdoxxIzaNMS5fX+on1yC4Mey2QaIqUmFjVfYDAluJL2l5zJeVOJ8bmTliawt2bxsw70Erzzhtfc5I2kXV";
        public const string PublicKeyExponent = "AQAB";
        private const string RegistryPath = @"Software\ZALNETRA\RevitTools";

        public static string GetUpdateTarget()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath, false))
                {
                    // Anything other than the exact string "core", including a missing key or read
                    // error, means "tools".
                    return key != null && key.GetValue("UpdateTarget") as string == "core" ? "core" : "tools";
                }
            }
            catch { return "tools"; }
        }

        public static void SetUpdateTarget(string target)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    // Any target other than "core" is stored as "tools", so the registry only ever
                    // holds these two values.
                    key.SetValue("UpdateTarget", target == "core" ? "core" : "tools", Microsoft.Win32.RegistryValueKind.String);
                }
            }
            catch { }
        }

        public static string GetUpdateChannel()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath, false))
                {
                    var value = key == null ? null : key.GetValue("UpdateChannel") as string;
                    return NormalizeChannel(value);
                }
            }
            catch { return DefaultChannel; }
        }

        public static void SetUpdateChannel(string channel)
        {
            // The channel is normalised before saving, so only "beta" or "stable" are ever stored.
            var normalized = NormalizeChannel(channel);
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    key.SetValue("UpdateChannel", normalized, Microsoft.Win32.RegistryValueKind.String);
                }
            }
            catch { }
        }

        public static Uri GetManifestUri(string channel)
        {
            var overrideUrl = Environment.GetEnvironmentVariable("ZALNETRA_UPDATE_MANIFEST_URL");
            // A non-blank environment override replaces the built manifest address and must be an
            // absolute URI, or the constructor throws.
            if (!String.IsNullOrWhiteSpace(overrideUrl)) { return new Uri(overrideUrl.Trim(), UriKind.Absolute); }
            return new Uri("https://updates.revit-center.example/" + NormalizeChannel(channel) + "/foundation-20261017/latest.xml", UriKind.Absolute);
        }

        public static Uri GetNotificationUri()
        {
            // The first byte of a new GUID modulo 16 picks a shard from 0 to 15 on each call.
            int shard = Guid.NewGuid().ToByteArray()[0] % 16;
            return new Uri("wss://zentanor-update-notifications-review.example/v1/beta/events?shard=" + shard.ToString(CultureInfo.InvariantCulture), UriKind.Absolute);
        }

        public static bool IsTrustedUpdateUri(Uri uri)
        {
            if (uri == null) { return false; }
            // Only HTTPS on port 443 to the update host with no user info is accepted, host
            // compared ignoring case.
            if (String.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                String.Equals(uri.Host, UpdateHost, StringComparison.OrdinalIgnoreCase) &&
                uri.Port == 443 &&
                String.IsNullOrEmpty(uri.UserInfo))
            {
                return true;
            }
            // Any other address is accepted only when the allow-local variable is exactly "1".
            return String.Equals(Environment.GetEnvironmentVariable("ZALNETRA_UPDATE_ALLOW_LOCAL"), "1", StringComparison.Ordinal);
        }

        public static string NormalizeChannel(string channel)
        {
            // Only "beta" in any case selects the managed channel; null, empty or any other value
            // gives "stable".
            return String.Equals(channel, ManagedUpdateChannel, StringComparison.OrdinalIgnoreCase) ? ManagedUpdateChannel : DefaultChannel;
        }
    }
}
