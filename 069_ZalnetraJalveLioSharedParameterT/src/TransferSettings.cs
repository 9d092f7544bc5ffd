/*
 * Stores the transfer dialog's last source, target, parameter source and checked GUIDs in an XML
 * file under the user's local application data, loading defaults whenever that file cannot be
 * used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
namespace Zalnetra.JalveLio.SharedParameterTransfer
{
    internal sealed class TransferSettings
    {
        internal string Source = "";
        internal string Target = "";
        internal string ParameterSource = "";
        /// <summary>
        /// Case-insensitive, so the same GUID written in upper or lower case counts only once.
        /// </summary>
        internal HashSet<string> Checked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static string FileName { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALNETRA", "SharedParameterTransfer", "settings.xml"); } }
        internal static TransferSettings Load()
        {
            var s = new TransferSettings();
            try
            {
                var document = new XmlDocument { XmlResolver = null };
                // Prohibiting DTDs and clearing the resolver keeps the reader from fetching or
                // expanding external content.
                using (var reader = XmlReader.Create(FileName, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) document.Load(reader);
                var root = document.DocumentElement;
                // A file with any other root element is ignored, and the settings keep their
                // defaults.
                if (root == null || root.Name != "SharedParameterTransfer") return s;
                s.Source = root.GetAttribute("source"); s.Target = root.GetAttribute("target"); s.ParameterSource = root.GetAttribute("parameterSource");
                Guid guidValue;
                // Text that does not parse as a GUID is skipped, and the rest are re-rendered in
                // standard form, so braces or upper case in the file do not stop matching.
                foreach (XmlNode node in root.SelectNodes("parameter")) if (Guid.TryParse(node.InnerText, out guidValue)) s.Checked.Add(guidValue.ToString());
            }
            catch (IOException) {}
            catch (XmlException) {}
            catch (UnauthorizedAccessException) {}
            // A missing, locked or malformed file lands here with defaults. Other exception types
            // are not caught.
            return s;
        }
        internal void Save()
        {
            var document = new XmlDocument();
            var root = document.CreateElement("SharedParameterTransfer"); document.AppendChild(root);
            root.SetAttribute("source", Source); root.SetAttribute("target", Target); root.SetAttribute("parameterSource", ParameterSource);
            foreach (var guid in Checked) { var node = document.CreateElement("parameter"); node.InnerText = guid; root.AppendChild(node); }
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            // The document is written to a uniquely named temporary file first, so a failed write
            // never leaves settings.xml half-written.
            var temp = FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // File.Replace swaps over an existing file without keeping a backup, and Move is used
            // only when no file exists yet. The finally block removes the temporary file whenever
            // neither step consumed it.
            try { document.Save(temp); if (File.Exists(FileName)) File.Replace(temp, FileName, null); else File.Move(temp, FileName); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
