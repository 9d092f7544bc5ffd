using System;
using System.IO;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// The BRIVOTO PDF Pro brand assets (app marks per theme and size, the shell icon), embedded in
    /// the assembly under their file names.
    /// </summary>
    internal static class BrivotoPdfBrandPayload
    {
        internal static byte[] Read(string name)
        {
            using (Stream input = typeof(BrivotoPdfBrandPayload).Assembly.GetManifestResourceStream("BrivotoPdfBrand." + name))
            {
                if (input == null) throw new FileNotFoundException("The BRIVOTO PDF brand asset is missing.", name);
                using (var output = new MemoryStream()) { input.CopyTo(output); return output.ToArray(); }
            }
        }
    }
}
