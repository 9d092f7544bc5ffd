/*
 * Find tool options stored as XML under the local application data folder. Load falls back to
 * defaults on any read or parse failure. Save writes to a uniquely named pending file and then
 * swaps it into place, so a failed write leaves the earlier file untouched, and the pending file
 * is deleted afterwards in every case.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    public sealed class FindSettings
    {
        public string Find = "";
        public string Replacement = "";
        public string Scope = "Entire document";
        public string Group = "All groups";
        public string Category = "All categories";
        public string NameKind = "All name kinds";
        public bool MatchCase;
        public bool WholeWord;
        public string Sort = "Current name";
        public bool SortDescending;
        public string[] ColumnOrder;
        public int[] ColumnWidths;

        internal static string Folder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALNETRA", "ZENTANOR", "GlobalFindReplace");
            }
        }

        internal static string PathName
        {
            get { return Path.Combine(Folder, "settings.xml"); }
        }

        internal static FindSettings Load(string file = null)
        {
            try
            {
                using (FileStream stream = File.OpenRead(file ?? PathName))
                    return (FindSettings)new XmlSerializer(typeof(FindSettings)).Deserialize(stream) ?? new FindSettings();
            }
            catch { return new FindSettings(); }
        }

        internal void Save(string file = null)
        {
            string path = Path.GetFullPath(file ?? PathName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string pending = path + "." + Guid.NewGuid().ToString("N") + ".pending";
            try
            {
                using (FileStream stream = File.Create(pending))
                    new XmlSerializer(typeof(FindSettings)).Serialize(stream, this);
                if (File.Exists(path))
                    File.Replace(pending, path, null);
                else
                    File.Move(pending, path);
            }
            finally { if (File.Exists(pending)) File.Delete(pending); }
        }

        internal FindSettings Copy()
        {
            // MemberwiseClone shares array references, so both arrays are cloned to keep the copy
            // independent; strings are immutable and can stay shared.
            FindSettings copy = (FindSettings)MemberwiseClone();
            copy.ColumnOrder = ColumnOrder == null ? null : (string[])ColumnOrder.Clone();
            copy.ColumnWidths = ColumnWidths == null ? null : (int[])ColumnWidths.Clone();
            return copy;
        }
    }
}
