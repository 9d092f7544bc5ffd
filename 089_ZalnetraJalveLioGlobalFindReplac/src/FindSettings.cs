/*
 * Holds the user's search options and grid layout as public fields, so XmlSerializer can read and
 * write them to settings.xml under the local application data folder. Load returns defaults on any
 * failure, and Save swaps in a fully written file.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    public sealed class FindSettings
    {
        public string Find = "", Replacement = "", Scope = "Entire document", Group = "All groups",
            Category = "All categories", NameKind = "All name kinds", Sort = "Current name";
        public bool MatchCase, WholeWord, SortDescending;
        public string[] ColumnOrder;
        public int[] ColumnWidths;
        internal static string Folder { get {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZALNETRA", "ZENTANOR", "GlobalFindReplace"); } }
        internal static string PathName { get { return Path.Combine(Folder, "settings.xml"); } }
        internal static FindSettings Load(string file = null)
        {
            // Any exception, or content that does not deserialize to FindSettings, produces a
            // fresh default instance.
            try { using (FileStream stream = File.OpenRead(file ?? PathName))
                return new XmlSerializer(typeof(FindSettings)).Deserialize(stream) as FindSettings ??
                    new FindSettings(); }
            catch { return new FindSettings(); }
        }
        internal void Save(string file = null)
        {
            string path = Path.GetFullPath(file ?? PathName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Settings are first written to a uniquely named pending file next to the target and
            // then swapped in, so an interrupted write never leaves a half-written settings file.
            // The finally block deletes the pending file whenever the swap did not consume it.
            string pending = path + "." + Guid.NewGuid().ToString("N") + ".pending";
            try
            {
                using (FileStream stream = File.Create(pending))
                    new XmlSerializer(typeof(FindSettings)).Serialize(stream, this);
                if (File.Exists(path)) File.Replace(pending, path, null);
                else File.Move(pending, path);
            }
            finally { if (File.Exists(pending)) File.Delete(pending); }
        }
        internal FindSettings Copy()
        {
            // MemberwiseClone shares array references, so both arrays are cloned to keep the
            // copy's column layout independent of the original.
            FindSettings copy = (FindSettings)MemberwiseClone();
            copy.ColumnOrder = ColumnOrder == null ? null : (string[])ColumnOrder.Clone();
            copy.ColumnWidths = ColumnWidths == null ? null : (int[])ColumnWidths.Clone();
            return copy;
        }
    }
}
