/*
 * Keeps one preferred line style name in a small XML file under the user's roaming
 * application-data folder. Each load and save has a parameterless overload that targets that fixed
 * location and a path overload that does the work. Load returns null and save does nothing
 * whenever the file or the name is unusable, so callers never see I/O or parse errors from here.
 */
using System;
using System.IO;
using System.Xml;

namespace Zalnetra.CropTrace
{
    internal static class CropTracePreferences
    {
        private static string PathName
        {
            get
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "ZALNETRA", "CropTrace", "settings.xml");
            }
        }

        internal static string LoadLineStyle()
        {
            return LoadLineStyle(PathName);
        }

        internal static string LoadLineStyle(string path)
        {
            try
            {
                XmlDocument document = new XmlDocument();
                // With no resolver, external entities and DTD references in the file are not
                // fetched.
                document.XmlResolver = null;
                document.Load(path);
                if (document.DocumentElement == null || document.DocumentElement.Name != "cropTrace") return null;
                string value = document.DocumentElement.GetAttribute("lineStyle");
                // Blank values and values longer than 256 characters count as absent, matching the
                // limit SaveLineStyle enforces.
                return string.IsNullOrWhiteSpace(value) || value.Length > 256 ? null : value;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (XmlException) { return null; }
        }

        internal static void SaveLineStyle(string name)
        {
            SaveLineStyle(PathName, name);
        }

        internal static void SaveLineStyle(string path, string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 256) return;
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                XmlDocument document = new XmlDocument();
                XmlElement root = document.CreateElement("cropTrace");
                root.SetAttribute("lineStyle", name);
                document.AppendChild(root);
                // The settings are written to a sibling .tmp file and then replace or move into
                // place, so a save that fails while writing leaves the previous settings file as
                // it was.
                string temporaryPath = path + ".tmp";
                document.Save(temporaryPath);
                if (File.Exists(path)) File.Replace(temporaryPath, path, null);
                else File.Move(temporaryPath, path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
