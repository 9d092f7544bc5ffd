// Stand-in for Revit's shared parameter file (Application.OpenSharedParameterFile): the text file
// Revit keeps shared definitions in, read and written in Revit's own tab-separated form (UTF-16,
// "*" header lines name the columns of META, GROUP and PARAM lines, "#" lines are comments).
// Creating a group or a definition writes the file at once, as Revit does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public class DefinitionFile
    {
        internal readonly List<DefinitionGroup> groups = new List<DefinitionGroup>();
        internal DefinitionFile(string filename) { Filename = filename; }

        public string Filename { get; }
        public DefinitionGroups Groups => new DefinitionGroups(this);

        // The file's DATATYPE names of the common specs; other specs are written by their type id.
        private static readonly Dictionary<string, string> names = new Dictionary<string, string>
        {
            { "TEXT", "autodesk.spec:spec.string-2.0.0" }, { "INTEGER", "autodesk.spec:spec.int64-2.0.0" },
            { "NUMBER", "autodesk.spec:spec.double-2.0.0" }, { "YESNO", "autodesk.spec:spec.bool-1.0.0" },
            { "LENGTH", "autodesk.spec.aec:length-2.0.0" }, { "AREA", "autodesk.spec.aec:area-2.0.0" },
            { "VOLUME", "autodesk.spec.aec:volume-2.0.0" }, { "ANGLE", "autodesk.spec.aec:angle-2.0.0" },
            { "URL", "autodesk.spec.string:url-2.0.0" },
        };

        /// <summary>Reads a shared parameter file; a file with comments only holds no groups.</summary>
        internal static DefinitionFile Read(string path)
        {
            DefinitionFile file = new DefinitionFile(path);
            Dictionary<string, string[]> columns = new Dictionary<string, string[]>();
            Dictionary<string, DefinitionGroup> byId = new Dictionary<string, DefinitionGroup>();
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                string[] fields = line.Split('\t');
                if (fields[0].StartsWith("*", StringComparison.Ordinal)) { columns[fields[0].Substring(1)] = fields.Skip(1).ToArray(); continue; }
                string[] head;
                if (!columns.TryGetValue(fields[0], out head)) throw new FormatException("A " + fields[0] + " line comes before its header.");
                Func<string, string> field = c => { int i = Array.IndexOf(head, c); return i >= 0 && i + 1 < fields.Length ? fields[i + 1] : ""; };
                if (fields[0] == "GROUP")
                {
                    DefinitionGroup group = new DefinitionGroup(file, field("NAME"));
                    byId[field("ID")] = group;
                    file.groups.Add(group);
                }
                else if (fields[0] == "PARAM")
                {
                    DefinitionGroup group;
                    if (!byId.TryGetValue(field("GROUP"), out group)) throw new FormatException("A parameter names an unknown group.");
                    string type;
                    group.definitions.Add(new ExternalDefinition(field("NAME"), new ForgeTypeId(names.TryGetValue(field("DATATYPE"), out type) ? type : field("DATATYPE")), group)
                    {
                        GUID = new Guid(field("GUID")), Visible = field("VISIBLE") != "0", Description = field("DESCRIPTION"),
                        UserModifiable = field("USERMODIFIABLE") != "0", HideWhenNoValue = field("HIDEWHENNOVALUE") == "1",
                    });
                }
            }
            return file;
        }

        internal void Write()
        {
            StringBuilder text = new StringBuilder("# This is a Revit shared parameter file.\r\n# Do not edit manually.\r\n");
            text.Append("*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n*GROUP\tID\tNAME\r\n");
            for (int i = 0; i < groups.Count; i++) text.Append("GROUP\t" + (i + 1).ToString(CultureInfo.InvariantCulture) + "\t" + groups[i].Name + "\r\n");
            text.Append("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n");
            for (int i = 0; i < groups.Count; i++)
                foreach (ExternalDefinition d in groups[i].definitions)
                {
                    string type = names.FirstOrDefault(n => n.Value == d.GetDataType().TypeId).Key ?? d.GetDataType().TypeId;
                    text.Append(string.Join("\t", "PARAM", d.GUID.ToString(), d.Name, type, "", (i + 1).ToString(CultureInfo.InvariantCulture),
                        d.Visible ? "1" : "0", d.Description ?? "", d.UserModifiable ? "1" : "0", d.HideWhenNoValue ? "1" : "0") + "\r\n");
                }
            File.WriteAllText(Filename, text.ToString(), Encoding.Unicode);
        }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile file;
        internal DefinitionGroups(DefinitionFile file) { this.file = file; }
        public DefinitionGroup get_Item(string name) => file.groups.FirstOrDefault(g => g.Name == name);
        public DefinitionGroup Create(string name)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '\t', '\r', '\n' }) >= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The group name is not valid.");
            if (get_Item(name) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A group named \"" + name + "\" already exists.");
            DefinitionGroup group = new DefinitionGroup(file, name);
            file.groups.Add(group);
            file.Write();
            return group;
        }
        public IEnumerator<DefinitionGroup> GetEnumerator() => file.groups.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal readonly DefinitionFile file;
        internal readonly List<ExternalDefinition> definitions = new List<ExternalDefinition>();
        internal DefinitionGroup(DefinitionFile file, string name) { this.file = file; Name = name; }
        public string Name { get; }
        public Definitions Definitions => new Definitions(this);
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionGroup group;
        internal Definitions(DefinitionGroup group) { this.group = group; }
        public Definition get_Item(string name) => group.definitions.FirstOrDefault(d => d.Name == name);
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (string.IsNullOrEmpty(options.Name) || options.Name.IndexOfAny(new[] { '\t', '\r', '\n' }) >= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter name is not valid.");
            if (get_Item(options.Name) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A definition named \"" + options.Name + "\" already exists in the group.");
            Guid guid = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID;
            if (group.file.groups.SelectMany(g => g.definitions).Any(d => d.GUID == guid)) throw new Autodesk.Revit.Exceptions.ArgumentException("The GUID is already used in the shared parameter file.");
            ExternalDefinition created = new ExternalDefinition(options.Name, options.dataType, group)
            {
                GUID = guid, Visible = options.Visible, UserModifiable = options.UserModifiable, Description = options.Description ?? "", HideWhenNoValue = options.HideWhenNoValue,
            };
            group.definitions.Add(created);
            group.file.Write();
            return created;
        }
        public IEnumerator<Definition> GetEnumerator() => group.definitions.Cast<Definition>().ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId dataType, DefinitionGroup owner) : base(name, dataType, null) { OwnerGroup = owner; }
        public Guid GUID { get; internal set; }
        public bool Visible { get; internal set; } = true;
        public bool UserModifiable { get; internal set; } = true;
        public bool HideWhenNoValue { get; internal set; }
        public string Description { get; internal set; } = "";
        public DefinitionGroup OwnerGroup { get; }
    }

    public class ExternalDefinitionCreationOptions : IDisposable
    {
        internal readonly ForgeTypeId dataType;
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; this.dataType = dataType; }
        public string Name { get; set; }
        public Guid GUID { get; set; }
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        public bool HideWhenNoValue { get; set; }
        public string Description { get; set; } = "";
        public void Dispose() { }
    }
}
