/*
 * Keeps the auto-join category selections and generic model family names in an XML file between
 * sessions. Load starts from a copy of the given options, parses the whole file into a fresh
 * options object, and only then copies its four lists over the copy. A file that fails part way
 * through therefore leaves the copy as it was. TrySave writes the shape Load reads: an
 * AutoJoinSelections root holding Primary and Secondary lists of Category and Family elements,
 * with the numbers in invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// The primary and secondary category selections and generic model family names, kept for the
    /// Windows account between sessions in an XML file under its local application data. Operation,
    /// scope and the two flags are kept for the session only (ZalnetraSessionSettings).
    /// </summary>
    internal sealed class AutoJoinSelectionSettings
    {
        private readonly string path;

        internal AutoJoinSelectionSettings(string path)
        {
            this.path = path;
        }

        internal string FilePath
        {
            get { return path; }
        }

        public static AutoJoinSelectionSettings ForCurrentAccount()
        {
            return new AutoJoinSelectionSettings(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZALNETRA", "AutoJoin", "selections.xml"));
        }

        /// <summary>
        /// A copy of the given options (the defaults when null) with the saved selections in place; a
        /// missing or unreadable file leaves the copy's own selections.
        /// </summary>
        public AutoJoinOptions Load(AutoJoinOptions options)
        {
            // Clone may return null, and a fresh default options object then stands in for it.
            AutoJoinOptions result = ZalnetraSessionSettings.Clone(options) ?? new AutoJoinOptions();
            try
            {
                XElement root;
                // The reader refuses DTDs and resolves nothing external. A file past about one
                // million characters makes it throw XmlException, which is caught below.
                using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1048576 }))
                    root = XDocument.Load(reader).Root;
                // A file with any other root element is ignored rather than treated as an error.
                if (root == null || root.Name != "AutoJoinSelections")
                    return result;

                AutoJoinOptions saved = new AutoJoinOptions();
                ReadList(root.Element("Primary"), saved.PrimaryCategories, saved.PrimaryGenericModelFamilyNames);
                ReadList(root.Element("Secondary"), saved.SecondaryCategories, saved.SecondaryGenericModelFamilyNames);
                // This runs only after both lists parsed, so a bad entry never leaves the result
                // half replaced.
                CopySelections(saved, result);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (XmlException) { }
            catch (FormatException) { }
            catch (OverflowException) { }
            catch (ArgumentException) { }
            return result;
        }

        /// <summary>Writes the selections; false when the file could not be written.</summary>
        public bool TrySave(AutoJoinOptions options)
        {
            if (options == null)
                return false;
            try
            {
                // Creates the file's folder on the first save; a folder that already exists is
                // left as it is. Only IO and access failures become false here.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                new XDocument(new XElement("AutoJoinSelections",
                    WriteList("Primary", options.PrimaryCategories, options.PrimaryGenericModelFamilyNames),
                    WriteList("Secondary", options.SecondaryCategories, options.SecondaryGenericModelFamilyNames))).Save(path);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>Replaces the target's category selections and family names with copies of the source's.</summary>
        public static void CopySelections(AutoJoinOptions source, AutoJoinOptions target)
        {
            AutoJoinOptions copy = ZalnetraSessionSettings.Clone(source);
            // A null source or target leaves the target unchanged.
            if (copy == null || target == null)
                return;
            target.PrimaryCategories.Clear();
            target.PrimaryCategories.AddRange(copy.PrimaryCategories);
            target.SecondaryCategories.Clear();
            target.SecondaryCategories.AddRange(copy.SecondaryCategories);
            target.PrimaryGenericModelFamilyNames.Clear();
            target.PrimaryGenericModelFamilyNames.AddRange(copy.PrimaryGenericModelFamilyNames);
            target.SecondaryGenericModelFamilyNames.Clear();
            target.SecondaryGenericModelFamilyNames.AddRange(copy.SecondaryGenericModelFamilyNames);
        }

        private static XElement WriteList(string name, IEnumerable<AutoJoinCategorySelection> categories, IEnumerable<string> families)
        {
            // Null categories and blank family names are dropped. Both enums are written as
            // invariant integers so that ReadList's int.Parse reads them back.
            return new XElement(name,
                categories.Where(category => category != null).Select(category => new XElement("Category",
                    new XAttribute("id", ((int)category.BuiltInCategory).ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("filter", ((int)category.StructuralFilter).ToString(CultureInfo.InvariantCulture)))),
                families.Where(family => !string.IsNullOrWhiteSpace(family)).Select(family => new XElement("Family", new XAttribute("name", family))));
        }

        private static void ReadList(XElement list, List<AutoJoinCategorySelection> categories, List<string> families)
        {
            // Only the category list is cleared here; family names are appended to whatever the
            // list already holds.
            categories.Clear();
            if (list == null)
                return;
            foreach (XElement category in list.Elements("Category"))
            {
                // A missing filter reads as 0. A missing id becomes null, and int.Parse then
                // throws ArgumentNullException, which Load catches as ArgumentException. For
                // example, filter="3" passes parsing but is skipped by the range check.
                int filter = int.Parse((string)category.Attribute("filter") ?? "0", CultureInfo.InvariantCulture);
                // A filter outside the known three is left out rather than guessed.
                if (filter < 0 || filter > 2)
                    continue;
                categories.Add(new AutoJoinCategorySelection(
                    (BuiltInCategory)int.Parse((string)category.Attribute("id"), CultureInfo.InvariantCulture),
                    (AutoJoinStructuralFilter)filter));
            }
            // A Family element without a name attribute reads as null and is filtered out with the
            // blank names.
            families.AddRange(list.Elements("Family").Select(family => (string)family.Attribute("name")).Where(name => !string.IsNullOrWhiteSpace(name)));
        }
    }
}
