/*
 * Holds fixed build constants: a SHA-256 hex string, a file count, a total byte size and a version
 * string.
 */
namespace Zalnetra.PdfPro
{
    internal static class PdfProBundleBuildInfo
    {
        internal const string Sha256 =
            "97738724B280161692DD021D85482209F974AC43CF24D113E5473B169C64C475";
        internal const int FileCount = 234;
        internal const long TotalBytes = 41323956L;
    }

    internal static class PdfProVersion { internal const string Value = "0.1.5"; }
}
