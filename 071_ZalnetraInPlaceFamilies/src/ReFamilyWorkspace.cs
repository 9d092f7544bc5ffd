/*
 * Returns a per-name settings folder under work/tool-settings/ReFamily, creating it if needed. The
 * folder sits under the fixed Root when that path exists, and otherwise under local application
 * data.
 */
using System.IO;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.InPlaceFamilies
{
  internal static class ReFamilyWorkspace
  {
    internal const string Root="D:\\02 CODEX\\01 PROJECTS\\02 ZENTANOR";
    internal static string DirectoryFor(string name)
    {
      var root=Directory.Exists(Root)?Root:Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),"ZENTANOR");
      var d=Path.Combine(root,"work","tool-settings","ReFamily",name);
      Directory.CreateDirectory(d);
      return d;
    }
  }
}
