using System.IO;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.InPlaceFamilies
{
  internal static class ReFamilyWorkspace
  {
    internal const string Root="D:\\02 CODEX\\01 PROJECTS\\02 ZENTANOR";
    /// <summary>
    /// Creates the folder if missing, so callers always get an existing directory.
    /// </summary>
    internal static string DirectoryFor(string name)
    {
      var d=Path.Combine(Root,"work","tool-settings","ReFamily",name);
      Directory.CreateDirectory(d);
      return d;
    }
  }
}
