/*
 * Stores the three alignment choices as XML under the workspace root, and Load returns defaults
 * when the file cannot be read. Save writes a uniquely named pending file and then replaces or
 * moves it into place, so a failed write leaves any earlier file as it was.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Zalnetra.JalveLio.AnnotationAlign
{
    public sealed class AlignSettings
    {
        /// <summary>
        /// These initial values are the defaults; they match entries in the form's combo boxes.
        /// </summary>
        public string Mode = "Center", Selection = "Current selection", Reference = "Line / datum element";
        /// The fixed root, or the user's local application data folder where that root does not exist.
        internal static string Root
        {
            get
            {
                string root = @"D:\02 CODEX\01 PROJECTS\02 ZENTANOR";
                return Directory.Exists(root) ? root : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENTANOR");
            }
        }
        internal static string FileName
        {
            get { return Path.Combine(Root, "work", "tool-settings", "AnnotationAlign", "settings.xml"); }
        }
        /// <summary>
        /// A missing file, unreadable XML or any other exception gives a fresh default object;
        /// elements missing from the file keep their field defaults.
        /// </summary>
        internal static AlignSettings Load(string path = null)
        {
            try
            {
                using (var f = File.OpenRead(path ?? FileName))
                    return (AlignSettings)new XmlSerializer(typeof(AlignSettings)).Deserialize(f);
            }
            catch
            {
                return new AlignSettings();
            }
        }
        internal void Save(string path = null)
        {
            var file = Path.GetFullPath(path ?? FileName);
            // The path is resolved before the check, and the trailing separator stops a sibling
            // folder whose name only begins with the root name from passing.
            if (!file.StartsWith(Path.GetFullPath(Root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Settings must stay in the ZENTANOR workspace.");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var tmp = file + "." + Guid.NewGuid().ToString("N") + ".pending";
            // The finally deletes the pending file only when the write or move failed, because
            // after success it no longer exists.
            try
            {
                using (var f = File.Create(tmp)) new XmlSerializer(typeof(AlignSettings)).Serialize(f, this);
                // File.Replace needs an existing destination, so the first save uses File.Move
                // instead.
                if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }
}
