/*
 * Saves a set of selection keys to a versioned JSON file and reads them back, and provides three
 * WinForms controls that draw and toggle their own check glyphs. Write builds the JSON in memory
 * and checks its size, writes it to a temp file beside the destination, then replaces or moves it
 * into place. Read checks the size, deserializes and runs the same validation. The tree keeps its
 * check images in a state image list that is rebuilt when the handle is created or the font
 * changes, and it raises SelectionChanged after each toggle. The check box and the checked list
 * box change state only on glyph hits or the Space key, and both list controls support Shift
 * ranges from a remembered anchor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    [DataContract]
    internal sealed class MassiveDeleteSelectionFile
    {
        [DataMember(Name = "format", IsRequired = true)] public string Format { get; set; }
        [DataMember(Name = "version", IsRequired = true)] public int Version { get; set; }
        [DataMember(Name = "selections", IsRequired = true)] public List<string> Selections { get; set; }
        /// <summary>
        /// Keys are deduplicated and sorted ordinally, so the same set always gives the same bytes;
        /// for example {"b","a","b"} is saved as ["a","b"]. Validate runs before anything is
        /// serialized, so a bad key throws before the disk is touched.
        /// </summary>
        internal static void Write(string path, IEnumerable<string> keys)
        {
            var file = new MassiveDeleteSelectionFile { Format = "ZENTANOR.MassiveDelete.Selections", Version = 1,
                Selections = keys.Distinct(StringComparer.Ordinal).OrderBy(key => key, StringComparer.Ordinal).ToList() };
            Validate(file); using (var memory = new MemoryStream()) {
                new DataContractJsonSerializer(typeof(MassiveDeleteSelectionFile)).WriteObject(memory, file);
                // The 1048576-byte limit is the same one Read enforces, so any file written here
                // can be read back.
                if (memory.Length > 1048576) throw new InvalidDataException("The selections file is too large.");
                // The temp file sits in the destination's directory, so the later replace or move
                // stays on one volume. Its random name, together with CreateNew, keeps it from
                // opening an existing file.
                string destination = Path.GetFullPath(path); string temp = Path.Combine(Path.GetDirectoryName(destination), ".zentanor-selections-" + Guid.NewGuid().ToString("N") + ".tmp");
                // Flush(true) pushes the bytes to disk before the swap, so the destination is not
                // replaced by a partly written file.
                try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { memory.Position = 0; memory.CopyTo(stream); stream.Flush(true); }
                // File.Replace needs an existing destination, hence the branch. The finally block
                // removes the temp file if either step failed; after a successful swap the temp
                // file no longer exists.
                if (File.Exists(destination)) File.Replace(temp, destination, null); else File.Move(temp, destination); } finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }
        internal static List<string> Read(string path) {
            // The length is checked before parsing, so an oversized file is rejected without being
            // deserialized.
            using (var stream = File.OpenRead(path)) { if (stream.Length > 1048576) throw new InvalidDataException("The selections file is too large.");
                // The `as` cast turns a wrong result type into null, which Validate rejects.
                var file = new DataContractJsonSerializer(typeof(MassiveDeleteSelectionFile)).ReadObject(stream) as MassiveDeleteSelectionFile; Validate(file);
                // Duplicates are dropped and the file's order is kept.
                return file.Selections.Distinct(StringComparer.Ordinal).ToList(); }
        }
        /// <summary>
        /// Format and version must match exactly, the list may hold at most 10000 keys, and each
        /// key must be non-blank and at most 4096 characters. Any failure raises
        /// InvalidDataException.
        /// </summary>
        private static void Validate(MassiveDeleteSelectionFile file) {
            if (file == null || file.Format != "ZENTANOR.MassiveDelete.Selections" || file.Version != 1 || file.Selections == null || file.Selections.Count > 10000 ||
                file.Selections.Any(key => string.IsNullOrWhiteSpace(key) || key.Length > 4096)) throw new InvalidDataException("This is not a supported Massive Delete selections file.");
        }
    }

    internal sealed class MassiveDeleteSelectionTree : TreeView
    {
        /// <summary>
        /// The last toggled entry node, used as the start of a Shift range. SetEntries clears it
        /// because the old nodes are discarded.
        /// </summary>
        private TreeNode rangeAnchor;
        private ImageList checkImages;
        public MassiveDeleteSelectionTree()
        {
            // Native check boxes are off. Checks are shown through StateImageIndex instead: 0 is
            // unchecked, 1 is checked, and -1 shows no glyph.
            CheckBoxes = false;
            HideSelection = false;
            FullRowSelect = true;
            ShowNodeToolTips = true;
            BorderStyle = BorderStyle.FixedSingle;
        }
        public event EventHandler SelectionChanged;
        /// <summary>
        /// Entries with a null or empty Group become root nodes; the rest go under one parent per
        /// group, sorted by Name. All roots are then sorted by text. Group parents have no Tag and
        /// no glyph, so ToggleEntry ignores them.
        /// </summary>
        public void SetEntries(IEnumerable<MassiveDeleteEntry> entries)
        {
            BeginUpdate(); Nodes.Clear(); rangeAnchor = null;
            var roots = new List<TreeNode>();
            foreach (IGrouping<string, MassiveDeleteEntry> group in entries.GroupBy(entry => entry.Group ?? string.Empty))
            {
                if (group.Key.Length == 0) roots.AddRange(group.Select(CreateEntryNode));
                else {
                    var parent = new TreeNode(group.Key) { StateImageIndex = -1 };
                    parent.Nodes.AddRange(group.OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase).Select(CreateEntryNode).ToArray());
                    roots.Add(parent);
                }
            }
            Nodes.AddRange(roots.OrderBy(node => node.Text, StringComparer.CurrentCultureIgnoreCase).ToArray()); ExpandAll(); EndUpdate();
        }
        private static TreeNode CreateEntryNode(MassiveDeleteEntry entry) {
            return new TreeNode(entry.DisplayName) { Tag = entry, Checked = entry.Checked, StateImageIndex = entry.Checked ? 1 : 0, ToolTipText = entry.Name };
        }
        protected override void OnMouseDown(MouseEventArgs args)
        {
            base.OnMouseDown(args); if (args.Button != MouseButtons.Left) return;
            TreeViewHitTestInfo hit = HitTest(args.Location);
            // Only clicks on the state image toggle an entry; clicks on the text just select it.
            if (hit.Node == null || (hit.Location & TreeViewHitTestLocations.StateImage) == 0) return;
            ToggleEntry(hit.Node, (ModifierKeys & Keys.Shift) == Keys.Shift);
        }
        protected override void OnKeyDown(KeyEventArgs args) {
            // Space toggles the selected entry, and Shift+Space extends the range. The key is
            // marked handled so the base control does not act on it.
            if (args.KeyCode == Keys.Space && SelectedNode != null && SelectedNode.Tag is MassiveDeleteEntry) { ToggleEntry(SelectedNode, args.Shift); args.Handled = true; args.SuppressKeyPress = true; return; }
            base.OnKeyDown(args);
        }

        /// <summary>
        /// The new value is the inverse of the clicked entry's state and is applied to the whole
        /// range. The visible list walks NextVisibleNode, so collapsed children and group parents
        /// are left out. For example, with the anchor at visible index 5, a Shift-click at index 2
        /// sets indices 2 through 5. If the anchor is not visible, only the destination changes.
        /// </summary>
        internal void ToggleEntry(TreeNode destination, bool extendRange)
        {
            var entry = destination == null ? null : destination.Tag as MassiveDeleteEntry;
            if (entry == null) return;
            bool value = !entry.Checked;
            var visible = new List<TreeNode>();
            for (TreeNode node = Nodes.Count == 0 ? null : Nodes[0]; node != null; node = node.NextVisibleNode)
                if (node.Tag is MassiveDeleteEntry) visible.Add(node);
            int anchor = extendRange ? visible.IndexOf(rangeAnchor) : -1;
            int index = visible.IndexOf(destination);
            if (anchor < 0 || index < 0) SetChecked(destination, value);
            else for (int i = Math.Min(anchor, index); i <= Math.Max(anchor, index); i++) SetChecked(visible[i], value);
            // The anchor moves to the destination after every toggle, range toggles included.
            rangeAnchor = destination; SelectedNode = destination;
            var handler = SelectionChanged; if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Keeps the entry model, the node's Checked flag and its glyph in step.
        /// </summary>
        private static void SetChecked(TreeNode node, bool value){ ((MassiveDeleteEntry)node.Tag).Checked = value; node.Checked = value; node.StateImageIndex = value ? 1 : 0; }
        protected override void OnHandleCreated(EventArgs args) { base.OnHandleCreated(args); RebuildCheckImages(); }
        protected override void OnFontChanged(EventArgs args) { base.OnFontChanged(args); if (IsHandleCreated) RebuildCheckImages(); }
        /// <summary>
        /// The glyph size comes from the current theme through CreateGraphics, so a handle is
        /// required. The images are added unchecked first, then checked, which matches the indices
        /// SetChecked uses.
        /// </summary>
        private void RebuildCheckImages() {
            var images = new ImageList { ColorDepth = ColorDepth.Depth32Bit };
            using (Graphics graphics = CreateGraphics()) images.ImageSize = CheckBoxRenderer.GetGlyphSize(graphics, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
            // Reading Handle creates the native image list before any images are added.
            IntPtr ensureHandle = images.Handle;
            foreach (var state in new[] { System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal, System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal }) {
                using (var bitmap = new Bitmap(images.ImageSize.Width, images.ImageSize.Height)) {
                    using (var graphics = Graphics.FromImage(bitmap)) CheckBoxRenderer.DrawCheckBox(graphics, Point.Empty, state);
                    images.Images.Add(bitmap);
                }
            }
            var oldImages = checkImages;
            checkImages = images; StateImageList = images;
            // The old list is disposed only after the tree has been switched to the new one.
            if (oldImages != null) oldImages.Dispose();
        }
        protected override void Dispose(bool disposing) {
            // StateImageList is detached before disposal so the tree does not hold a disposed
            // list.
            if (disposing && checkImages != null) { StateImageList = null; checkImages.Dispose(); checkImages = null; }
            base.Dispose(disposing);
        }
    }

    internal sealed class MassiveDeleteGlyphCheckBox : CheckBox
    {
        private bool glyphPressed;
        /// <summary>
        /// With AutoCheck off, a plain click does nothing; toggling happens only in the overrides
        /// below.
        /// </summary>
        public MassiveDeleteGlyphCheckBox() { AutoCheck = false; }
        internal Rectangle GlyphBounds {
            get { using (Graphics graphics = CreateGraphics()) { Size glyph = CheckBoxRenderer.GetGlyphSize(graphics, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
                // The glyph sits at the left padding and is centered vertically; for example, a
                // height of 24 with a 13-pixel glyph gives a top of 5.
                return new Rectangle(Padding.Left, (ClientSize.Height - glyph.Height) / 2, glyph.Width, glyph.Height); } }
        }
        protected override void OnMouseDown(MouseEventArgs args) { glyphPressed = args.Button == MouseButtons.Left && GlyphBounds.Contains(args.Location); base.OnMouseDown(args); }
        /// <summary>
        /// The state toggles only when both the left press and the release land inside the glyph.
        /// glyphPressed is reset either way.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs args) { bool activate = glyphPressed && args.Button == MouseButtons.Left && GlyphBounds.Contains(args.Location); glyphPressed = false; if (activate) Checked = !Checked; base.OnMouseUp(args); }
        protected override void OnKeyDown(KeyEventArgs args) { if (args.KeyCode == Keys.Space) { Checked = !Checked; args.Handled = true; args.SuppressKeyPress = true; } base.OnKeyDown(args); }
    }

    internal sealed class ZalnetraCheckedListBox : CheckedListBox
    {
        /// <summary>
        /// A value of -1 means no anchor is set.
        /// </summary>
        private int rangeAnchor = -1;
        internal Rectangle GetCheckGlyphBounds(int index)
        {
            Rectangle item = GetItemRectangle(index);
            using (Graphics canvas = CreateGraphics()) {
                Size glyph = CheckBoxRenderer.GetGlyphSize(canvas, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
                return new Rectangle(item.Left + 1, item.Top + (item.Height - glyph.Height) / 2, glyph.Width, glyph.Height);
            }
        }
        /// <summary>
        /// A click anywhere selects the item, but only a glyph hit toggles it. With Shift and a
        /// valid anchor, every item from the anchor to the clicked one gets the inverse of the
        /// clicked item's state. The anchor is kept during Shift-clicks; for example, with the
        /// anchor at 1, a Shift-click on unchecked item 4 checks items 1 through 4 and leaves the
        /// anchor at 1.
        /// </summary>
        internal void HandleCheckPointer(Point point, bool shift)
        {
            int index = IndexFromPoint(point);
            if (!Enabled || index < 0) return;
            SelectedIndex = index;
            if (!GetCheckGlyphBounds(index).Contains(point)) return;
            bool value = !GetItemChecked(index);
            int start = shift && rangeAnchor >= 0 && rangeAnchor < Items.Count ? rangeAnchor : index;
            for (int i = Math.Min(start, index); i <= Math.Max(start, index); i++) SetItemChecked(i, value);
            if (!shift || rangeAnchor < 0) rangeAnchor = index;
        }
        protected override void WndProc(ref Message message)
        {
            // WM_LBUTTONDOWN and WM_LBUTTONDBLCLK are swallowed so the base list box applies no
            // checking of its own. Focus is set here because the base handling is skipped.
            if (message.Msg == 0x0201 || message.Msg == 0x0203) {
                Focus();
                long raw = message.LParam.ToInt64();
                // x is in the low 16 bits and y in the high 16 bits; the short casts keep negative
                // coordinates signed.
                Point point = new Point(unchecked((short)(raw & 0xFFFF)), unchecked((short)((raw >> 16) & 0xFFFF)));
                HandleCheckPointer(point, (ModifierKeys & Keys.Shift) != 0);
                return;
            }
            base.WndProc(ref message);
        }
    }
}
