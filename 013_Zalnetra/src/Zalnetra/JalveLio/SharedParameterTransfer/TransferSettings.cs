/*
 * Persists the transfer dialog's state (source and target keys, the parameter source key and the
 * checked GUIDs) as one XML file under local application data. Load returns defaults when the file
 * is missing or unreadable. Save writes a temporary file and then replaces or moves it into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Zalnetra.JalveLio.SharedParameterTransfer
{
    sealed class TransferSettings
    {
        /// <summary>
        /// The empty defaults matter because Run calls StartsWith on these values. GetAttribute
        /// also returns an empty string for a missing attribute.
        /// </summary>
        internal string Source = "", Target = "", ParameterSource = "";
        internal HashSet<string> Checked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static string FileName
        {
            get
            { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALNETRA", "SharedParameterTransfer", "settings.xml"); }
        }
        internal static TransferSettings Load()
        {
            TransferSettings settings = new TransferSettings();
            try
            {
                XmlDocument document = new XmlDocument { XmlResolver = null };
                // DTDs are prohibited and no resolver is used, so no external content is fetched.
                XmlReaderSettings safe = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (XmlReader input = XmlReader.Create(FileName, safe)) document.Load(input);
                XmlElement root = document.DocumentElement;
                // Any other root element yields defaults.
                if (root == null || root.Name != "SharedParameterTransfer") return settings;
                settings.Source = root.GetAttribute("source");
                settings.Target = root.GetAttribute("target");
                settings.ParameterSource = root.GetAttribute("parameterSource");
                foreach (XmlNode node in root.SelectNodes("parameter"))
                {
                    Guid id;
                    // Parsing then calling ToString normalises each GUID to the same text
                    // TransferCommand compares against. Unparseable entries are skipped.
                    if (Guid.TryParse(node.InnerText, out id)) settings.Checked.Add(id.ToString());
                }
            }
            catch (IOException) { }
            catch (XmlException) { }
            catch (UnauthorizedAccessException) { }
            return settings;
        }
        internal void Save()
        {
            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement("SharedParameterTransfer");
            document.AppendChild(root);
            root.SetAttribute("source", Source);
            root.SetAttribute("target", Target);
            root.SetAttribute("parameterSource", ParameterSource);
            foreach (string id in Checked)
            {
                XmlElement node = document.CreateElement("parameter");
                node.InnerText = id;
                root.AppendChild(node);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            // The unique temporary file in the same folder is swapped in with Replace or Move. The
            // finally block removes it if that step failed.
            string temporary = FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                document.Save(temporary);
                if (File.Exists(FileName)) File.Replace(temporary, FileName, null);
                else File.Move(temporary, FileName);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
