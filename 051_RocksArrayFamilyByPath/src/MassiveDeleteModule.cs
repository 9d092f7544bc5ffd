/*
 * Stores a set of selection keys as a small versioned JSON file, shows Massive Delete entries in a
 * tree whose check marks are drawn state images, and provides a check box that toggles only from
 * its glyph or the Space key. The file type runs the same validation on write and on read: at most
 * 10000 keys, each non-blank and at most 4096 characters, and at most 1 MiB of serialized JSON.
 * Writes go through a temporary file in the target's directory. The tree keeps each node's Checked
 * flag and state image in step with its entry's Checked value and raises SelectionChanged after
 * every toggle.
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
        [DataMember(Name = "format", IsRequired = true)]
        public string Format { get; set; }

        [DataMember(Name = "version", IsRequired = true)]
        public int Version { get; set; }

        [DataMember(Name = "selections", IsRequired = true)]
        public List<string> Selections { get; set; }

        internal static void Write(string path, IEnumerable<string> keys)
        {
            // Keys are de-duplicated and sorted ordinally, so the same set gives the same file
            // whatever the input order; for example {"b","a","b"} is written as ["a","b"].
            MassiveDeleteSelectionFile file = new MassiveDeleteSelectionFile { Format = "ZENTANOR.MassiveDelete.Selections", Version = 1, Selections = keys.Distinct(StringComparer.Ordinal).OrderBy(delegate(string key) { return key; }, StringComparer.Ordinal).ToList() };
            // Validation runs before anything is serialized, so 10001 keys or one blank key throws
            // InvalidDataException and leaves the disk untouched.
            Validate(file);
            using (MemoryStream buffer = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(MassiveDeleteSelectionFile)).WriteObject(buffer, file);
                // The limit applies to the serialized bytes, the same measure Read checks against
                // the file length.
                if (buffer.Length > 1048576) throw new InvalidDataException("The selections file is too large.");
                string target = Path.GetFullPath(path);
                // The temporary file sits in the target's directory so that Replace or Move stays
                // on one volume, and the random name keeps CreateNew from colliding with another
                // file.
                string temp = Path.Combine(Path.GetDirectoryName(target), ".zentanor-selections-" + Guid.NewGuid().ToString("N") + ".tmp");
                // After a successful Replace or Move the temporary name no longer exists, so the
                // finally block deletes it only when an earlier step failed.
                try
                {
                    using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        buffer.Position = 0;
                        buffer.CopyTo(output);
                        // Flush(true) pushes the bytes to disk before the temporary file takes the
                        // target's place.
                        output.Flush(true);
                    }
                    // File.Replace needs an existing destination, hence the Move branch, and the
                    // null argument means no backup copy is kept.
                    if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }

        internal static List<string> Read(string path)
        {
            using (FileStream input = File.OpenRead(path))
            {
                // The length is checked before parsing, so an oversized file is rejected without
                // being deserialized.
                if (input.Length > 1048576) throw new InvalidDataException("The selections file is too large.");
                // A JSON null, or an object that is not this type, becomes null here and is
                // rejected by Validate.
                MassiveDeleteSelectionFile file = new DataContractJsonSerializer(typeof(MassiveDeleteSelectionFile)).ReadObject(input) as MassiveDeleteSelectionFile;
                Validate(file);
                // File order is kept and duplicates are dropped ordinally, so the first occurrence
                // of each key wins.
                return file.Selections.Distinct(StringComparer.Ordinal).ToList();
            }
        }

        private static void Validate(MassiveDeleteSelectionFile file)
        {
            if (file == null || file.Format != "ZENTANOR.MassiveDelete.Selections" || file.Version != 1 || file.Selections == null || file.Selections.Count > 10000 || file.Selections.Any(delegate(string key) { return string.IsNullOrWhiteSpace(key) || key.Length > 4096; }))
                throw new InvalidDataException("This is not a supported Massive Delete selections file.");
        }
    }

    /// <summary>
    /// CheckBoxes stays off. Check marks come from StateImageList instead, with index 0 for
    /// unchecked and 1 for checked, and group nodes use -1 so they show no box.
    /// </summary>
    internal sealed class MassiveDeleteSelectionTree : TreeView
    {
        /// <summary>
        /// The node toggled last, which is where a Shift range starts. SetEntries clears it because
        /// the old nodes are discarded.
        /// </summary>
        private TreeNode rangeAnchor;
        private ImageList checkImages;
        public event EventHandler SelectionChanged;

        public MassiveDeleteSelectionTree()
        {
            CheckBoxes = false;
            HideSelection = false;
            FullRowSelect = true;
            ShowNodeToolTips = true;
            BorderStyle = BorderStyle.FixedSingle;
        }

        public void SetEntries(IEnumerable<MassiveDeleteEntry> entries)
        {
            BeginUpdate();
            Nodes.Clear();
            rangeAnchor = null;
            List<TreeNode> roots = new List<TreeNode>();
            // Entries whose Group is null or empty become top-level nodes. The rest go under one
            // node per group, with children sorted by Name even though DisplayName is shown.
            foreach (IGrouping<string, MassiveDeleteEntry> family in entries.GroupBy(delegate(MassiveDeleteEntry entry) { return entry.Group ?? string.Empty; }))
            {
                if (family.Key.Length == 0)
                {
                    roots.AddRange(family.Select(CreateEntryNode));
                    continue;
                }

                TreeNode node = new TreeNode(family.Key) { StateImageIndex = -1 };
                node.Nodes.AddRange(family.OrderBy(delegate(MassiveDeleteEntry entry) { return entry.Name; }, StringComparer.CurrentCultureIgnoreCase).Select(CreateEntryNode).ToArray());
                roots.Add(node);
            }
            Nodes.AddRange(roots.OrderBy(delegate(TreeNode node) { return node.Text; }, StringComparer.CurrentCultureIgnoreCase).ToArray());
            // Expanding everything matters because ToggleEntry builds its range only from visible
            // nodes.
            ExpandAll();
            EndUpdate();
        }

        private static TreeNode CreateEntryNode(MassiveDeleteEntry entry)
        {
            return new TreeNode(entry.DisplayName) { Tag = entry, Checked = entry.Checked, StateImageIndex = entry.Checked ? 1 : 0, ToolTipText = entry.Name };
        }

        protected override void OnMouseDown(MouseEventArgs args)
        {
            base.OnMouseDown(args);
            if (args.Button != MouseButtons.Left) return;
            TreeViewHitTestInfo hit = HitTest(args.Location);
            // Only a click on the state image toggles the entry. A click on the label just selects
            // the node through the base handler.
            if (hit.Node == null || (hit.Location & TreeViewHitTestLocations.StateImage) == 0) return;
            ToggleEntry(hit.Node, (ModifierKeys & Keys.Shift) == Keys.Shift);
        }

        protected override void OnKeyDown(KeyEventArgs args)
        {
            // Space on a group node is not handled here and falls through to the default key
            // handling.
            if (args.KeyCode == Keys.Space && SelectedNode != null && SelectedNode.Tag is MassiveDeleteEntry)
            {
                ToggleEntry(SelectedNode, args.Shift);
                args.Handled = true;
                args.SuppressKeyPress = true;
                return;
            }
            base.OnKeyDown(args);
        }

        internal void ToggleEntry(TreeNode destination, bool extendRange)
        {
            MassiveDeleteEntry entry = destination == null ? null : destination.Tag as MassiveDeleteEntry;
            if (entry == null) return;
            // Every node in the range is set to the opposite of the clicked entry's current state,
            // even nodes that already had it. For example, with the anchor at visible index 5, a
            // Shift-click on unchecked index 2 checks indices 2 through 5.
            bool desired = !entry.Checked;
            List<TreeNode> visible = new List<TreeNode>();
            // Walking NextVisibleNode collects entry nodes in display order and skips group
            // headers, so a range can span groups but leaves out children of collapsed groups.
            TreeNode cursor = Nodes.Count == 0 ? null : Nodes[0];
            while (cursor != null)
            {
                if (cursor.Tag is MassiveDeleteEntry) visible.Add(cursor);
                cursor = cursor.NextVisibleNode;
            }
            int first = extendRange ? visible.IndexOf(rangeAnchor) : -1;
            int second = visible.IndexOf(destination);
            // A single toggle happens when Shift is not held, when there is no anchor yet, or when
            // the anchor is not currently visible.
            if (first < 0 || second < 0) SetChecked(destination, desired);
            else for (int index = Math.Min(first, second); index <= Math.Max(first, second); index++) SetChecked(visible[index], desired);
            // The anchor moves to each toggled node, so successive Shift-clicks chain from the
            // last target.
            rangeAnchor = destination;
            SelectedNode = destination;
            EventHandler changed = SelectionChanged;
            if (changed != null) changed(this, EventArgs.Empty);
        }

        /// <summary>
        /// The entry, the node's Checked flag and its state image are set together so the model and
        /// the display never disagree.
        /// </summary>
        private static void SetChecked(TreeNode node, bool value)
        {
            ((MassiveDeleteEntry)node.Tag).Checked = value;
            node.Checked = value;
            node.StateImageIndex = value ? 1 : 0;
        }

        protected override void OnHandleCreated(EventArgs args)
        {
            base.OnHandleCreated(args);
            RebuildCheckImages();
        }

        protected override void OnFontChanged(EventArgs args)
        {
            base.OnFontChanged(args);
            if (IsHandleCreated) RebuildCheckImages();
        }

        /// <summary>
        /// Glyph size is measured for the current theme, and the list is rebuilt on handle creation
        /// and font changes. Reading Handle creates the native image list before the bitmaps are
        /// added.
        /// </summary>
        private void RebuildCheckImages()
        {
            ImageList images = new ImageList { ColorDepth = ColorDepth.Depth32Bit };
            using (Graphics graphics = CreateGraphics())
                images.ImageSize = CheckBoxRenderer.GetGlyphSize(graphics, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
            _ = images.Handle;
            foreach (System.Windows.Forms.VisualStyles.CheckBoxState state in new[] {
                System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal,
                System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal})
            {
                using (Bitmap bitmap = new Bitmap(images.ImageSize.Width, images.ImageSize.Height))
                {
                    using (Graphics drawing = Graphics.FromImage(bitmap))
                        CheckBoxRenderer.DrawCheckBox(drawing, System.Drawing.Point.Empty, state);
                    images.Images.Add(bitmap);
                }
            }
            // The new list is assigned before the old one is disposed, so the tree never refers to
            // a disposed list.
            ImageList previous = checkImages;
            checkImages = images;
            StateImageList = images;
            if (previous != null) previous.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && checkImages != null)
            {
                // The list is detached from the tree before it is disposed.
                StateImageList = null;
                checkImages.Dispose();
                checkImages = null;
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// With AutoCheck off, the base class never toggles. Checked changes only when a left press and
    /// its release both land inside the glyph, or when Space is pressed.
    /// </summary>
    internal sealed class MassiveDeleteGlyphCheckBox : CheckBox
    {
        private bool glyphPressed;

        public MassiveDeleteGlyphCheckBox()
        {
            AutoCheck = false;
        }

        internal System.Drawing.Rectangle GlyphBounds
        {
            get
            {
                // The glyph sits at Padding.Left and is centered vertically. For example, a client
                // height of 24 and a glyph 13 high give a top of (24-13)/2 = 5.
                System.Drawing.Size glyph;
                using (Graphics graphics = CreateGraphics())
                    glyph = CheckBoxRenderer.GetGlyphSize(graphics, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
                return new System.Drawing.Rectangle(
                    Padding.Left,
                    (ClientSize.Height - glyph.Height) / 2,
                    glyph.Width,
                    glyph.Height);
            }
        }

        protected override void OnMouseDown(MouseEventArgs args)
        {
            glyphPressed = args.Button == MouseButtons.Left && GlyphBounds.Contains(args.Location);
            base.OnMouseDown(args);
        }

        protected override void OnMouseUp(MouseEventArgs args)
        {
            // The press must also have started on the glyph, so moving off it before release
            // cancels the toggle.
            bool activate = glyphPressed && args.Button == MouseButtons.Left && GlyphBounds.Contains(args.Location);
            glyphPressed = false;
            if (activate) Checked = !Checked;
            base.OnMouseUp(args);
        }

        protected override void OnKeyDown(KeyEventArgs args)
        {
            // Space toggles here because AutoCheck is off and nothing else would change Checked.
            if (args.KeyCode == Keys.Space) { Checked = !Checked; args.Handled = true; args.SuppressKeyPress = true; }
            base.OnKeyDown(args);
        }
    }
}
