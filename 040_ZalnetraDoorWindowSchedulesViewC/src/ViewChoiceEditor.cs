/*
 * Builds a Windows Forms group box that edits one view choice for a requested view kind: the view
 * type, an optional template, a naming parameter and a name suffix, with their options taken from
 * a catalog. LoadChoice copies a stored choice into a retained descriptor and selects the matching
 * combo items while a loading flag is set, so the change handlers stay quiet. User edits update
 * that descriptor and raise Changed and CommitRequested. ReadChoice builds a new choice from the
 * controls and falls back to the descriptor where a combo has no selection. Optional "For All"
 * checkboxes, drawn by a custom checkbox, report inheritance toggles, and ApplyInherited copies
 * chosen fields from another choice and locks those fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    internal sealed class ViewChoiceEditor : GroupBox
    {
        private readonly ComboBox type, template, nameBy;
        private readonly TextBox suffix;
        /// <summary>
        /// Slots stay null unless the constructor's flag creates the checkboxes, which is why the
        /// ForAll properties and SetForAll test for null first.
        /// </summary>
        private readonly GlyphOnlyCheckBox[] forAll = new GlyphOnlyCheckBox[4];
        private readonly RevitViewCatalog catalog;
        private readonly RequestedViewKind kind;
        /// <summary>
        /// True while code fills controls. While it is set, the handlers leave the descriptor alone
        /// and Raise and Commit send no events, so selecting items from code never looks like a
        /// user edit.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Last known choice, including values the current lists cannot show. ReadChoice uses it
        /// for any combo whose SelectedIndex is -1.
        /// </summary>
        private PortableViewChoice retainedDescriptor = new PortableViewChoice();
        internal event EventHandler Changed, ForAllChanged, CommitRequested;
        internal bool ForAllViewType { get { return forAll[0] != null && forAll[0].Checked; } }
        internal bool ForAllTemplate { get { return forAll[1] != null && forAll[1].Checked; } }
        internal bool ForAllNameParameter { get { return forAll[2] != null && forAll[2].Checked; } }
        internal bool ForAllNameSuffix { get { return forAll[3] != null && forAll[3].Checked; } }

        internal ViewChoiceEditor(string title, RequestedViewKind kind, RevitViewCatalog catalog, bool unusedInheritance)
        {
            this.kind = kind; this.catalog = catalog; Text = title; Dock = DockStyle.Fill; Padding = new Padding(8); Margin = new Padding(0, 0, 0, 8);
            TableLayoutPanel view = new TableLayoutPanel { Name = "viewFields", Dock = DockStyle.Fill, ColumnCount = 8, RowCount = 2, Margin = Padding.Empty };
            // Eight columns in four pairs: an 80-pixel column for the For All box, then a percent
            // column for the field, with shares 30/25/30/15.
            foreach (float width in new[] { 30F, 25F, 30F, 15F }) { view.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80F)); view.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width)); }
            view.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            view.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            string[] labels = { "View type", "View template (optional)", "Name by Type Parameter", "Name suffix" };
            for (int i = 0; i < 4; i++)
                view.Controls.Add(new Label { Text = labels[i], Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty }, i * 2 + 1, 0);
            // Index 0 is the "Create View" placeholder, so real types start at index 1. FindType
            // and LoadChoice depend on this.
            type = Combo(title + " view type"); type.Items.Add("Create View"); foreach (var item in catalog.Types(kind)) type.Items.Add(item);
            // Index 0 "(Type Name)" stands for a null NameParameter. Both SelectedIndexChanged and
            // LoadChoice treat index 0 that way.
            template = Combo(title + " view template"); nameBy = Combo(title + " naming parameter"); nameBy.Items.Add("(Type Name)"); foreach (var item in catalog.NameParameters) nameBy.Items.Add(item);
            ViewCreatorForm.FitDropDown(type); ViewCreatorForm.FitDropDown(nameBy);
            suffix = new TextBox { Dock = DockStyle.Fill, MaxLength = 128, AccessibleName = title + " name suffix", Margin = Padding.Empty }; EnableTextClipboard(suffix);
            Control[] cells = { type, template, nameBy, suffix };
            for (int i = 0; i < 4; i++)
            {
                if (unusedInheritance)
                {
                    // The checkbox sits in column i*2 of row 1, directly left of its field.
                    forAll[i] = new GlyphOnlyCheckBox { Text = "For All", AccessibleName = "For All " + labels[i], Dock = DockStyle.Fill, Margin = Padding.Empty, ToggleOnTextClick = true };
                    // GlyphClicked fires only after the checkbox has flipped itself, so listeners
                    // already see the new Checked value.
                    forAll[i].GlyphClicked += delegate(object sender, EventArgs args) {
                        if (!loading && ForAllChanged != null) ForAllChanged(this, EventArgs.Empty);
                        if (!loading && CommitRequested != null) CommitRequested(this, EventArgs.Empty);
                    };
                    view.Controls.Add(forAll[i], i * 2, 1);
                }
                view.Controls.Add(cells[i], i * 2 + 1, 1);
            }
            Controls.Add(view);
            // The list of compatible templates depends on the selected type, so changing the type
            // rebuilds it.
            type.SelectedIndexChanged += delegate { if (!loading) { ViewTypeOption option = type.SelectedItem as ViewTypeOption; retainedDescriptor.ViewFamily = option == null ? null : option.Family; retainedDescriptor.ViewType = option == null ? null : option.Name; PopulateTemplates(); } Raise(); Commit(); };
            template.SelectedIndexChanged += delegate {
                // The final "(All templates...)" entry is a command, not a value. It opens a
                // dialog listing every catalog template and stores the chosen name on OK.
                // PopulateTemplates then rebuilds the list and selects the stored template, which
                // moves the selection off the command entry.
                if (!loading && (template.SelectedItem as string) == "(All templates...)")
                {
                    using (AllTemplatesForm dialog = new AllTemplatesForm(catalog.Templates, retainedDescriptor.Template))
                        if (ModalBackdrop.ShowDialog(FindForm(), dialog) == DialogResult.OK) retainedDescriptor.Template = dialog.SelectedTemplate.Name;
                    PopulateTemplates();
                }
                else if (!loading) retainedDescriptor.Template = template.SelectedIndex <= 0 ? null : ((TemplateOption)template.SelectedItem).Name;
                Raise(); Commit();
            };
            nameBy.SelectedIndexChanged += delegate { if (!loading) retainedDescriptor.NameParameter = nameBy.SelectedIndex <= 0 ? null : ((TypeParameterOption)nameBy.SelectedItem).Key; Raise(); Commit(); };
            // Each keystroke raises Changed, but a commit is requested only when focus leaves the
            // box.
            suffix.TextChanged += delegate { Raise(); };
            suffix.Leave += delegate { Commit(); };
        }
        private static ComboBox Combo(string name)
        {
            ComboBox combo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = name, Margin = new Padding(0, 0, 8, 0) };
            EnableChoiceClipboard(combo);
            return combo;
        }
        internal void SetForAll(bool viewType, bool viewTemplate, bool naming, bool nameSuffix)
        {
            if (forAll[0] == null) return;
            loading = true;
            forAll[0].Checked = viewType;
            forAll[1].Checked = viewTemplate;
            forAll[2].Checked = naming;
            forAll[3].Checked = nameSuffix;
            loading = false;
        }
        internal void ApplyInherited(PortableViewChoice source, bool viewType, bool viewTemplate, bool naming, bool nameSuffix)
        {
            // Starts from the editor's current values, so fields that are not inherited keep what
            // the user has picked.
            PortableViewChoice choice = ReadChoice();
            if (viewType) { choice.ViewFamily = source.ViewFamily; choice.ViewType = source.ViewType; }
            if (viewTemplate) choice.Template = source.Template;
            if (naming) choice.NameParameter = source.NameParameter;
            if (nameSuffix) choice.NameSuffix = source.NameSuffix;
            // Loading through LoadChoice checks the merged values against the catalog without
            // firing events. Disabling each inherited field also blocks paste, because the paste
            // handlers check Enabled.
            LoadChoice(choice, true);
            type.Enabled = !viewType;
            this.template.Enabled = !viewTemplate;
            nameBy.Enabled = !naming;
            suffix.Enabled = !nameSuffix;
        }
        private static void EnableChoiceClipboard(ComboBox combo)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem copy = new ToolStripMenuItem("Copy"), paste = new ToolStripMenuItem("Paste");
            menu.Items.Add(copy); menu.Items.Add(paste); combo.ContextMenuStrip = menu;
            // Clipboard errors are ignored, so copy and paste fail silently.
            Action copyValue = delegate { try { if (combo.SelectedItem != null) Clipboard.SetText(combo.SelectedItem.ToString()); } catch { } };
            Action pasteValue = delegate {
                if (!combo.Enabled) return;
                // Selects the first item whose text matches the clipboard, ignoring case. With no
                // match the selection stays as it is. Setting SelectedIndex fires
                // SelectedIndexChanged, so a paste acts like a user pick.
                try { string text = Clipboard.GetText(); for (int i = 0; i < combo.Items.Count; i++) if (string.Equals(combo.Items[i].ToString(), text, StringComparison.CurrentCultureIgnoreCase)) { combo.SelectedIndex = i; break; } } catch { }
            };
            copy.Click += delegate { copyValue(); }; paste.Click += delegate { pasteValue(); };
            // SuppressKeyPress keeps the drop-down list from treating Ctrl+C or Ctrl+V as typed
            // search input.
            combo.KeyDown += delegate(object sender, KeyEventArgs args) { if (args.Control && args.KeyCode == Keys.C) { copyValue(); args.SuppressKeyPress = true; } else if (args.Control && args.KeyCode == Keys.V) { pasteValue(); args.SuppressKeyPress = true; } };
        }
        private static void EnableTextClipboard(TextBox box)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem copy = new ToolStripMenuItem("Copy"), paste = new ToolStripMenuItem("Paste");
            menu.Items.Add(copy); menu.Items.Add(paste); box.ContextMenuStrip = menu;
            // With nothing selected, copies the whole text and then clears the selection it made.
            copy.Click += delegate { if (box.SelectionLength > 0) box.Copy(); else { box.SelectAll(); box.Copy(); box.SelectionLength = 0; } };
            paste.Click += delegate { if (box.Enabled) box.Paste(); };
        }
        internal void LoadChoice(PortableViewChoice choice, bool unusedOverride = true)
        {
            loading = true;
            // A null choice becomes an empty one, which selects "Create View" and the default
            // suffix.
            retainedDescriptor = choice == null ? new PortableViewChoice() : choice.Clone();
            int selection = FindType(retainedDescriptor);
            // A stored type missing from the list is cleared and falls back to "Create View".
            if (selection < 0) { retainedDescriptor.ViewFamily = null; retainedDescriptor.ViewType = null; selection = 0; }
            // Any stored parameter starts at -1, and the loop below replaces that with the
            // matching index if one exists.
            type.SelectedIndex = selection; PopulateTemplates(); nameBy.SelectedIndex = string.IsNullOrEmpty(retainedDescriptor.NameParameter) ? 0 : -1;
            for (int i = 1; i < nameBy.Items.Count; i++) if (((TypeParameterOption)nameBy.Items[i]).Key == retainedDescriptor.NameParameter) nameBy.SelectedIndex = i;
            // A stored parameter absent from the catalog is replaced by that fixed key when the
            // catalog offers it, otherwise by null ("(Type Name)").
            if (nameBy.SelectedIndex < 0)
            {
                retainedDescriptor.NameParameter = catalog.NameParameters.Any(item => item.Key == "builtin:-1001405") ? "builtin:-1001405" : null;
                nameBy.SelectedIndex = 0;
                for (int i = 1; i < nameBy.Items.Count; i++) if (((TypeParameterOption)nameBy.Items[i]).Key == retainedDescriptor.NameParameter) nameBy.SelectedIndex = i;
            }
            // Only a null suffix gets the default for the kind: "PL" for FloorPlan, "EL" for
            // Elevation, "SE" for any other kind. An empty string is kept as it is.
            suffix.Text = retainedDescriptor.NameSuffix ?? (kind == RequestedViewKind.FloorPlan ? "PL" : kind == RequestedViewKind.Elevation ? "EL" : "SE");
            loading = false;
        }
        internal PortableViewChoice ReadChoice()
        {
            // Placeholder items are strings, so the `as` casts give null for index 0, which
            // ReadChoice turns into null fields.
            ViewTypeOption type = this.type.SelectedItem as ViewTypeOption;
            TemplateOption template = this.template.SelectedItem as TemplateOption;
            TypeParameterOption name = nameBy.SelectedItem as TypeParameterOption;
            // Preserve a valid stored value that the active-document read has not exposed yet.
            return new PortableViewChoice { Enabled = true, ViewFamily = this.type.SelectedIndex < 0 ? retainedDescriptor.ViewFamily : type == null ? null : type.Family, ViewType = this.type.SelectedIndex < 0 ? retainedDescriptor.ViewType : type == null ? null : type.Name, Template = this.template.SelectedIndex < 0 ? retainedDescriptor.Template : template == null ? null : template.Name, NameParameter = nameBy.SelectedIndex < 0 ? retainedDescriptor.NameParameter : name == null ? null : name.Key, NameSuffix = suffix.Text };
        }
        private int FindType(PortableViewChoice choice)
        {
            // Returns 0 when both fields are blank, the matching index when family and type both
            // match ignoring case, and -1 when no item matches.
            if (string.IsNullOrWhiteSpace(choice.ViewType) && string.IsNullOrWhiteSpace(choice.ViewFamily)) return 0;
            for (int i = 1; i < type.Items.Count; i++)
            {
                ViewTypeOption option = (ViewTypeOption)type.Items[i];
                if (string.Equals(option.Family, choice.ViewFamily, StringComparison.OrdinalIgnoreCase) && string.Equals(option.Name, choice.ViewType, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }
        private void PopulateTemplates()
        {
            // Saves and restores the flag rather than clearing it, so a call from inside
            // LoadChoice leaves loading set.
            bool wasLoading = loading; loading = true;
            template.Items.Clear(); template.Items.Add("(No template)");
            foreach (TemplateOption option in catalog.CompatibleTemplates(kind, type.SelectedItem as ViewTypeOption)) template.Items.Add(option);
            // The stored name must match exactly one catalog template, ignoring case. For example,
            // templates "A" and "a" both match "a", so the stored template is cleared.
            List<TemplateOption> exactMatches = catalog.Templates.Where(item => string.Equals(item.Name, retainedDescriptor.Template, StringComparison.OrdinalIgnoreCase)).ToList();
            TemplateOption retained = exactMatches.Count == 1 ? exactMatches[0] : null;
            if (!string.IsNullOrWhiteSpace(retainedDescriptor.Template) && retained == null) retainedDescriptor.Template = null;
            // A stored template that is not compatible with the type is still appended, so the
            // user's existing pick stays selectable.
            if (retained != null && !template.Items.Cast<object>().OfType<TemplateOption>().Any(item => item.Name == retained.Name)) template.Items.Add(retained);
            template.SelectedIndex = string.IsNullOrWhiteSpace(retainedDescriptor.Template) ? 0 : -1;
            for (int i = 1; i < template.Items.Count; i++) if (string.Equals(((TemplateOption)template.Items[i]).Name, retainedDescriptor.Template, StringComparison.OrdinalIgnoreCase)) template.SelectedIndex = i;
            // The command entry is added last, after the selection loop has run, so it is never
            // matched as a stored template.
            template.Items.Add("(All templates...)"); ViewCreatorForm.FitDropDown(template); loading = wasLoading;
        }
        private void Raise() { if (!loading && Changed != null) Changed(this, EventArgs.Empty); }
        private void Commit() { if (!loading && CommitRequested != null) CommitRequested(this, EventArgs.Empty); }
    }

    /// <summary>
    /// AutoCheck is off, so the base control never toggles itself. Toggling happens only through
    /// ToggleFromCompanionLabel, which also raises GlyphClicked.
    /// </summary>
    internal sealed class GlyphOnlyCheckBox : CheckBox
    {
        internal event EventHandler GlyphClicked;
        internal bool ToggleOnTextClick { get; set; }
        internal GlyphOnlyCheckBox() { AutoCheck = false; }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            var state = Checked ? (Enabled ? System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal : System.Windows.Forms.VisualStyles.CheckBoxState.CheckedDisabled) : (Enabled ? System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal : System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedDisabled);
            Size size = CheckBoxRenderer.GetGlyphSize(e.Graphics, state); Rectangle bounds = GlyphBounds(size);
            CheckBoxRenderer.DrawCheckBox(e.Graphics, bounds.Location, state);
            if (!string.IsNullOrEmpty(Text)) TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(bounds.Right + 4, 0, Math.Max(1, ClientSize.Width - bounds.Right - 4), ClientSize.Height), Enabled ? ForeColor : SystemColors.GrayText, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        }
        private Rectangle GlyphBounds(Size size)
        {
            // The glyph is centred horizontally when there is no text, otherwise it sits 2 pixels
            // from the left. It is always centred vertically.
            return new Rectangle(string.IsNullOrEmpty(Text) ? (ClientSize.Width - size.Width) / 2 : 2, (ClientSize.Height - size.Height) / 2, size.Width, size.Height);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Size size; using (Graphics graphics = CreateGraphics()) size = CheckBoxRenderer.GetGlyphSize(graphics, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
            Rectangle bounds = GlyphBounds(size);
            // Only a left button release inside the glyph toggles the box, or anywhere in the
            // control when ToggleOnTextClick is set.
            if (e.Button == MouseButtons.Left && (bounds.Contains(e.Location) || (ToggleOnTextClick && ClientRectangle.Contains(e.Location)))) ToggleFromCompanionLabel();
        }
        internal void ToggleFromCompanionLabel()
        {
            // A disabled box neither toggles nor raises GlyphClicked.
            if (!Enabled) return;
            Checked = !Checked;
            if (GlyphClicked != null) GlyphClicked(this, EventArgs.Empty);
        }
        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (e.KeyCode == Keys.Space) { ToggleFromCompanionLabel(); e.Handled = true; }
        }
    }

    public struct LayoutBounds { public int X, Y, Width, Height; public LayoutBounds(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; } }

    public static class ViewCreatorLayout
    {
        public const int Outer = 28, Top = 76, FooterGap = 28, ActionGap = 8;
        public static LayoutBounds Master(int clientWidth, int footerTop)
        {
            if (clientWidth < 1 || footerTop < 105) throw new ArgumentOutOfRangeException();
            // For example, clientWidth 600 and footerTop 500 give (28, 76, 544, 396), since
            // 500-28-76 = 396.
            return new LayoutBounds(Outer, Top, Math.Max(1, clientWidth - Outer * 2), Math.Max(1, footerTop - FooterGap - Top));
        }
        public static int EqualActionWidth(int totalWidth, int count)
        {
            if (count < 1 || totalWidth < ActionGap * (count - 1)) throw new ArgumentOutOfRangeException();
            // Integer division drops the remainder. For example, 300 across 3 buttons gives
            // (300-16)/3 = 94, leaving 2 pixels unused.
            return (totalWidth - ActionGap * (count - 1)) / count;
        }
        public static int[] RoundedActionWidths(int totalWidth, int count)
        {
            int available = totalWidth - ActionGap * (count - 1); int[] widths = new int[count];
            // Each width is the difference between two rounded cumulative boundaries, so the
            // widths add up exactly to the available space. For example, 300 across 3 buttons
            // gives available 284 and boundaries 95, 189 and 284, so the widths are 95, 94 and 95.
            for (int i = 0; i < count; i++) widths[i] = (int)Math.Round((i + 1) * available / (double)count) - (int)Math.Round(i * available / (double)count);
            return widths;
        }
    }
}
