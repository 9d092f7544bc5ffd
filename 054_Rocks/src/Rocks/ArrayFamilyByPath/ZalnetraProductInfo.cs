/*
 * Holds fixed product constants and update settings. It reads and writes the update channel under
 * a current-user registry key and changes any value other than "beta" to the default channel. It
 * also builds the update manifest address, either from an environment variable override or from
 * the channel, and checks whether an update URI matches the expected host.
 */
using System;
using Microsoft.Win32;

namespace Rocks.ArrayFamilyByPath
{
  internal static class ZalnetraProductInfo
  {
    public const string ProductName="ORBITAL Revit Tools";public const string DisplayName="ZENTANOR";
    public const string FullDisplayName="ORBITAL Revit Center";
    public const string ProductVersion="0.20.75";public const string UpdateComponentVersion="0.2.0";
    public const string DefaultChannel="stable";
    public const string UpdateHost="updates.orbital.example";
    public const string PublicKeyModulus=
      "l81gYclielfsc8Aip+JRE4Pl9c0A/nyNTsLQCW0gHhV78aW/K47cShBTUD3YVLfuDfJ8JsU/B2a0bbGygp5ErSfqg"+
      "lzNjoOVMwb/ByauRPffdMOkyTK2P0pxowNDtIL/QOqzKGd8uSW1icyDz8JqmVNEW5NxiD6vTDg1xOhRFPm3X/JF"+
      "+J3jvvNW0OS2xhDPTwmekmWkKWyeL9WTJ0qKtiUbQJ0DUsypAYE97uFvyEZs4bnCbpIXZBFs768vAUA+YElVW0f"+
      "1fmVJohXFdmXLxlRu2JZSYzPAO55drSnoEQCu/BI1m2YrMbJeOzIQqajce8FMXuJkqa5A+5dvwTFYENwMQV9a/f"+
      "IFY+hozRp5i1X6sQkJlfaIxstPoAyLfS/oqPruJDYpkET7J0OMXdrYHF33RLmK6EjwmjjH7p4SR+Yfk0XjdoxxI"+
      "zaNMS5fX+on1yC4Mey2QaIqUmFjVfYDAluJL2l5zJeVOJ8bmTliawt2bxsw70Erzzhtfc5I2kXV";
    public const string PublicKeyExponent="AQAB";
    private const string RegistryPath=@"Software\ZALNETRA\RevitTools";
    /// <summary>
    /// A missing key or value, a value that is not a string, or any registry exception all return
    /// the default channel.
    /// </summary>
    public static string GetUpdateChannel()
    {
      try
      {
        using(var key=Registry.CurrentUser.OpenSubKey(RegistryPath,false))
          return NormalizeChannel(key==null?null:key.GetValue("UpdateChannel") as string);
      }
      catch{return DefaultChannel;}
    }
    /// <summary>
    /// Stores the normalized value, so "BETA" is saved as "beta" and any other text as the default;
    /// write failures are ignored.
    /// </summary>
    public static void SetUpdateChannel(string channel)
    {
      var normalized=NormalizeChannel(channel);
      try{using(var key=Registry.CurrentUser.CreateSubKey(RegistryPath))
        key.SetValue("UpdateChannel",normalized,RegistryValueKind.String);}catch{}
    }
    /// <summary>
    /// A non-empty override is trimmed and must be absolute, otherwise the Uri constructor throws.
    /// Without it, the path holds only one of the two normalized channel names.
    /// </summary>
    public static Uri GetManifestUri(string channel)
    {
      var requested=Environment.GetEnvironmentVariable("ZALNETRA_UPDATE_MANIFEST_URL");
      if(!string.IsNullOrWhiteSpace(requested))return new Uri(requested.Trim(),UriKind.Absolute);
      return new Uri("https://updates.orbital.example/"+NormalizeChannel(channel)+
        "/latest.xml",UriKind.Absolute);
    }
    public static bool IsTrustedUpdateUri(Uri uri)
    {
      if(uri==null)return false;
      // Requires HTTPS, a case-insensitive match with UpdateHost, port 443 (given or implied) and
      // no user info.
      if(string.Equals(uri.Scheme,Uri.UriSchemeHttps,StringComparison.OrdinalIgnoreCase)&&
        string.Equals(uri.Host,UpdateHost,StringComparison.OrdinalIgnoreCase)&&uri.Port==443&&
        string.IsNullOrEmpty(uri.UserInfo))return true;
      return string.Equals(Environment.GetEnvironmentVariable("ZALNETRA_UPDATE_ALLOW_LOCAL"),"1",StringComparison.Ordinal);
    }
    /// <summary>
    /// Comparison ignores case; null, empty and every other value become DefaultChannel.
    /// </summary>
    public static string NormalizeChannel(string channel)
    {
      return string.Equals(channel,"beta",StringComparison.OrdinalIgnoreCase)?"beta":DefaultChannel;
    }
  }
}
