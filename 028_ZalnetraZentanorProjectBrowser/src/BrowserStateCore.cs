using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace Zalnetra.ZentanorProjectBrowser
{
    /// <summary>
    /// Keeps one BrowserState per project (by the snapshot's document key) in the user's local data
    /// folder; a missing or unreadable file gives a fresh state.
    /// </summary>
    internal sealed class BrowserStateStore
    {
        private readonly string _folder;
        public BrowserStateStore() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALNETRA", "ZENTANOR", "BRIVOTOBrowser")) { }
        internal BrowserStateStore(string folder) { _folder = folder; }

        public BrowserState Load(string documentKey)
        {
            try
            {
                string path = PathFor(documentKey);
                if (!File.Exists(path)) return new BrowserState();
                using (FileStream stream = File.OpenRead(path))
                {
                    BrowserState state = new DataContractSerializer(typeof(BrowserState)).ReadObject(stream) as BrowserState;
                    if (state == null || state.SchemaVersion != 1) return new BrowserState();
                    if (state.Folders == null) state.Folders = new List<BrowserFolder>();
                    if (string.IsNullOrEmpty(state.LabelPattern)) state.LabelPattern = "{name}";
                    return state;
                }
            }
            catch (Exception) { return new BrowserState(); }
        }

        /// <summary>Written to a temporary file first and moved over the old one.</summary>
        public void Save(string documentKey, BrowserState state)
        {
            if (string.IsNullOrEmpty(documentKey) || state == null) return;
            Directory.CreateDirectory(_folder);
            string path = PathFor(documentKey), temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
                new DataContractSerializer(typeof(BrowserState)).WriteObject(stream, state);
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }

        private string PathFor(string documentKey)
        {
            using (SHA256 sha = SHA256.Create())
                return Path.Combine(_folder, BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes((documentKey ?? string.Empty).ToLowerInvariant()))).Replace("-", "") + ".xml");
        }
    }

    /// <summary>
    /// Row selection and glyph ticks, kept apart: clicks on rows select (Ctrl toggles, Shift takes the
    /// range from the last clicked row), clicks on glyphs tick (Shift ticks the range from the last
    /// ticked glyph). Actions take the checked items when any are checked, else the selected ones.
    /// </summary>
    internal sealed class BrowserSelection
    {
        private string _rowAnchor, _glyphAnchor;
        public HashSet<string> Checked { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Selected { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public IEnumerable<string> Effective { get { return Checked.Count > 0 ? Checked : Selected; } }

        public void Clear() { Checked.Clear(); Selected.Clear(); _rowAnchor = null; _glyphAnchor = null; }

        public void Row(string id, IList<string> order, bool control, bool shift)
        {
            IList<string> range = shift ? Range(_rowAnchor, id, order) : null;
            if (range != null) { if (!control) Selected.Clear(); Selected.UnionWith(range); return; }
            if (control) { if (!Selected.Remove(id)) Selected.Add(id); }
            else { Selected.Clear(); Selected.Add(id); }
            _rowAnchor = id;
        }

        public void Glyph(string id, IList<string> order, bool shift)
        {
            IList<string> range = shift ? Range(_glyphAnchor, id, order) : null;
            if (range != null) { Checked.UnionWith(range); return; }
            if (!Checked.Remove(id)) Checked.Add(id);
            _glyphAnchor = id;
        }

        /// <summary>The ids between the anchor and the id in on-screen order; null when either is not shown.</summary>
        private static IList<string> Range(string anchor, string id, IList<string> order)
        {
            if (anchor == null || order == null) return null;
            int from = IndexOf(order, anchor), to = IndexOf(order, id);
            if (from < 0 || to < 0) return null;
            return order.Skip(Math.Min(from, to)).Take(Math.Abs(to - from) + 1).ToList();
        }

        private static int IndexOf(IList<string> order, string id)
        {
            for (int i = 0; i < order.Count; i++) if (string.Equals(order[i], id, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }
    }

    /// <summary>The rules of the groups ("My Groups") and item labels; each change says whether it changed anything.</summary>
    internal static class BrowserStateCore
    {
        /// <summary>
        /// Fills the pattern's {name}, {number}, {type}, {sheet}, {kind} and {id}; an empty pattern or
        /// an empty result shows the name.
        /// </summary>
        public static string FormatLabel(BrowserItem item, string pattern)
        {
            if (item == null) return string.Empty;
            if (string.IsNullOrWhiteSpace(pattern)) pattern = "{name}";
            string label = pattern.Replace("{name}", item.Name).Replace("{number}", item.Number).Replace("{type}", item.TypeName)
                .Replace("{sheet}", item.Sheet).Replace("{kind}", item.Kind.ToString()).Replace("{id}", item.ElementId.ToString()).Trim();
            return label.Length == 0 ? item.Name : label;
        }

        /// <summary>A blank name becomes the default "Group"; an unknown parent adds the group at the top.</summary>
        public static BrowserFolder AddFolder(BrowserState state, string name, string parentId)
        {
            BrowserFolder folder = new BrowserFolder();
            if (!string.IsNullOrWhiteSpace(name)) folder.Name = name.Trim();
            BrowserFolder parent = string.IsNullOrEmpty(parentId) ? null : Find(state.Folders, parentId);
            (parent == null ? state.Folders : parent.Children).Add(folder);
            return folder;
        }

        public static bool RenameFolder(BrowserState state, string folderId, string name)
        {
            BrowserFolder folder = Find(state.Folders, folderId);
            if (folder == null || string.IsNullOrWhiteSpace(name) || folder.Name == name.Trim()) return false;
            folder.Name = name.Trim();
            return true;
        }

        /// <summary>Removes the group with its subgroups; the model is not touched.</summary>
        public static bool RemoveFolder(BrowserState state, string folderId)
        {
            return Remove(state.Folders, folderId);
        }

        /// <summary>An item stands once in a group.</summary>
        public static bool AddItem(BrowserState state, string folderId, BrowserItem item)
        {
            BrowserFolder folder = Find(state.Folders, folderId);
            if (folder == null || item == null || string.IsNullOrEmpty(item.UniqueId)) return false;
            if (folder.Items.Any(r => string.Equals(r.UniqueId, item.UniqueId, StringComparison.OrdinalIgnoreCase))) return false;
            folder.Items.Add(new BrowserReference(item.UniqueId, item.Kind));
            return true;
        }

        public static bool RemoveItem(BrowserState state, string folderId, string uniqueId)
        {
            BrowserFolder folder = Find(state.Folders, folderId);
            return folder != null && folder.Items.RemoveAll(r => string.Equals(r.UniqueId, uniqueId, StringComparison.OrdinalIgnoreCase)) > 0;
        }

        private static BrowserFolder Find(IList<BrowserFolder> folders, string id)
        {
            foreach (BrowserFolder folder in folders)
            {
                if (folder.Id == id) return folder;
                BrowserFolder child = Find(folder.Children, id);
                if (child != null) return child;
            }
            return null;
        }

        private static bool Remove(IList<BrowserFolder> folders, string id)
        {
            for (int i = 0; i < folders.Count; i++)
            {
                if (folders[i].Id == id) { folders.RemoveAt(i); return true; }
                if (Remove(folders[i].Children, id)) return true;
            }
            return false;
        }
    }
}
