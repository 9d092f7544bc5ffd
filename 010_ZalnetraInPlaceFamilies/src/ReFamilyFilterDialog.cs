/*
 * A modal WinForms dialog lets the user pick a family kind, a scope, a selection route and a set
 * of categories, and Apply turns those choices into a Revit selection. Apply lists the document's
 * model categories, loads the last saved settings into the dialog, and then gathers candidate
 * elements by the chosen route. Only elements that pass AllowElement are selected. That check
 * compares Classify's label with the chosen kind, tests the category set and, for view scope,
 * tests a precomputed set of visible element ids. Settings are stored as XML: Load falls back to
 * defaults on any failure, and Save runs only after the new selection has been set.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using ZalnetraUi = Rocks.ArrayFamilyByPath.ZalnetraUi;
using Form = System.Windows.Forms.Form;
using ComboBox = System.Windows.Forms.ComboBox;
using Rectangle = System.Drawing.Rectangle;
using Point = System.Drawing.Point;
using View = Autodesk.Revit.DB.View;

namespace Zalnetra.InPlaceFamilies
{
    /// <summary>Explicit chooser for the family population that the filter may return.</summary>
    internal sealed class ReFamilyFilterDialog : Form
    {
        /// <summary>
        /// Sorted by name, then id. A grid row index is also an index into this list, and both the
        /// painting handler and ToggleGlyph rely on that.
        /// </summary>
        private readonly List<ReFamilyCategoryOption> options;
        /// <summary>
        /// Seeded from the saved settings, so it may hold ids that are not in options. The OK
        /// handler drops those because it filters through options.
        /// </summary>
        private readonly HashSet<long> checkedIds;
        /// <summary>
        /// Assigned only when OK passes validation, so it stays null after Cancel.
        /// </summary>
        internal ReFamilyFilterSettings Result;
        /// <summary>
        /// Item order matters: indices 0, 1 and 2 map to InPlace, System and Loadable when the
        /// settings are loaded and when Result is built.
        /// </summary>
        private readonly ComboBox kind = Choice(new[] { "Model in-place", "System families", "Loadable families" });
        private readonly ComboBox scope = Choice(new[] { "Visible in active view", "Whole project" });
        /// <summary>
        /// The item text itself is saved and compared in Apply and Valid, so renaming an item
        /// breaks routing and makes older saved files fail validation.
        /// </summary>
        private readonly ComboBox route = Choice(new[] { "Current selection", "Pick elements", "Pick area", "All matching" });
        private readonly ComboBox categoriesMode = Choice(new[] { "All categories", "Checked categories" });
        private readonly DataGridView categories = new DataGridView();
        /// <summary>
        /// -1 means no glyph has been clicked yet, so a shift-click without an anchor toggles only
        /// the clicked row.
        /// </summary>
        private int anchor = -1;
        internal ReFamilyFilterDialog(IEnumerable<ReFamilyCategoryOption> available, ReFamilyFilterSettings previous)
        {
            options = available.OrderBy(x => x.Name).ThenBy(x => x.Id).ToList();
            checkedIds = new HashSet<long>(previous.Categories);
            ClientSize = new Size(640, 624); MinimumSize = new Size(560, 544); StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "ZENTANOR | ReFamily Filter | 0.5.4 Preview");
            var layout = new TableLayoutPanel { ColumnCount = 2, RowCount = 7, Padding = new Padding(24), BackColor = ZalnetraUi.PanelBackground };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Four 40px rows hold the combo boxes, then come the grid (filling the rest), the 40px
            // hint row and the 48px button row.
            for (int i = 0; i < 4; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            Add(layout, "Family kind", kind, 0); Add(layout, "Scope", scope, 1); Add(layout, "Selection method", route, 2); Add(layout, "Categories", categoriesMode, 3);
            categories.Dock = DockStyle.Fill;
            categories.Margin = new Padding(0, 8, 0, 8);
            categories.ReadOnly = true;
            categories.AllowUserToAddRows = categories.AllowUserToDeleteRows = categories.AllowUserToResizeRows = false;
            categories.RowHeadersVisible = false;
            categories.ColumnHeadersVisible = false;
            categories.RowTemplate.Height = 32;
            categories.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            categories.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            categories.BackgroundColor = categories.DefaultCellStyle.BackColor = ZalnetraUi.InputBackground;
            categories.DefaultCellStyle.ForeColor = ZalnetraUi.TextPrimary;
            // Column 0 is a fixed 40px glyph column painted by hand, and its cells hold an empty
            // string.
            categories.Columns.Add(new DataGridViewTextBoxColumn { Width = 40, AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
            categories.Columns.Add(new DataGridViewTextBoxColumn { FillWeight = 100 });
            foreach (var item in options) categories.Rows.Add("", item.Name);
            categories.CellPainting += (sender, e) =>
            {
                // Header rows and the name column keep the default painting.
                if (e.RowIndex < 0 || e.ColumnIndex != 0) return;
                e.PaintBackground(e.ClipBounds, true);
                // For a 40x32 cell at (0,0), Glyph returns a 16x16 box at (12,8).
                Rectangle box = Glyph(e.CellBounds);
                using (var pen = new Pen(ZalnetraUi.TextPrimary))
                {
                    e.Graphics.DrawRectangle(pen, box);
                    // The check state comes from checkedIds, not from the cell value.
                    if (checkedIds.Contains(options[e.RowIndex].Id))
                    {
                        e.Graphics.DrawLine(pen, box.Left + 3, box.Top + 8, box.Left + 7, box.Top + 12);
                        e.Graphics.DrawLine(pen, box.Left + 7, box.Top + 12, box.Right - 2, box.Top + 3);
                    }
                }
                // Marks the cell as handled so the default painting does not draw over the glyph.
                e.Handled = true;
            };
            categories.CellMouseClick += (sender, e) =>
            {
                if (e.Button != MouseButtons.Left || e.RowIndex < 0 || e.ColumnIndex != 0) return;
                // e.X and e.Y are relative to the cell, so the glyph is computed on a rectangle at
                // the origin. With a 40x32 cell, only clicks with X in 12..28 and Y in 8..24
                // toggle; other clicks are ignored.
                if (!Glyph(new Rectangle(0, 0, categories.Columns[0].Width, categories.Rows[e.RowIndex].Height)).Contains(e.X, e.Y)) return;
                ToggleGlyph(e.RowIndex, (Control.ModifierKeys & Keys.Shift) != 0);
            };
            layout.Controls.Add(categories, 0, 4); layout.SetColumnSpan(categories, 2);
            var info = new Label { Text = "Click checkbox glyphs to check. Shift-click a glyph for a range.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            layout.Controls.Add(info, 0, 5); layout.SetColumnSpan(info, 2);
            var buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Margin = Padding.Empty };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var cancel = new Button { Text = "Cancel", Dock = DockStyle.Fill, DialogResult = DialogResult.Cancel };
            var ok = new Button { Text = "Select matching", Dock = DockStyle.Fill };
            buttons.Controls.Add(cancel, 0, 0); buttons.Controls.Add(ok, 2, 0);
            layout.Controls.Add(buttons, 0, 6); layout.SetColumnSpan(buttons, 2);
            CancelButton = cancel;
            // Any kind other than System or Loadable falls back to index 0, which is Model
            // in-place.
            kind.SelectedIndex = previous.Kind == "System" ? 1 : previous.Kind == "Loadable" ? 2 : 0;
            scope.SelectedIndex = previous.Scope == "Project" ? 1 : 0;
            // Matched by text; Load has already limited Route to the four item strings.
            route.SelectedItem = previous.Route;
            categoriesMode.SelectedIndex = previous.AllCategories ? 0 : 1;
            // The grid is only usable in Checked categories mode, and the next handler keeps it in
            // step with the combo box.
            categories.Enabled = !previous.AllCategories;
            categoriesMode.SelectedIndexChanged += (sender, e) => categories.Enabled = categoriesMode.SelectedIndex == 1;
            ok.Click += (sender, e) =>
            {
                // Checked mode needs at least one checked id that is also in options. The hint
                // label is reused to show the error, and the dialog stays open.
                if (categoriesMode.SelectedIndex == 1 && !options.Any(x => checkedIds.Contains(x.Id)))
                {
                    info.Text = "Check at least one category, or choose All categories.";
                    return;
                }
                // Categories are saved even when All categories is chosen, so the checks come back
                // if the user switches modes later. They are saved in option order.
                Result = new ReFamilyFilterSettings
                {
                    Kind = kind.SelectedIndex == 1 ? "System" : kind.SelectedIndex == 2 ? "Loadable" : "InPlace",
                    Scope = scope.SelectedIndex == 1 ? "Project" : "View",
                    Route = (string)route.SelectedItem,
                    AllCategories = categoriesMode.SelectedIndex == 0,
                    Categories = options.Where(x => checkedIds.Contains(x.Id)).Select(x => x.Id).ToList()
                };
                DialogResult = DialogResult.OK; Close();
            };
            // Initial placement leaves a 48px band at the top; the Layout handler below refines
            // it.
            layout.Location = new Point(1, 48); layout.Size = new Size(ClientSize.Width - 2, ClientSize.Height - 48 - 2);
            layout.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(layout); layout.BringToFront();
            // If the form has a control named __zentanorHeader, the layout fills the area below it
            // and uses the header's left offset (at least 1) as padding. Bounds are assigned only
            // when they differ, so the handler does not keep resetting them.
            Layout += (sender, e) => { Control header = Controls["__zentanorHeader"]; if (header == null) return; int pad = Math.Max(1, header.Left); Rectangle b = new Rectangle(pad, header.Bottom, Math.Max(1, ClientSize.Width - pad * 2), Math.Max(1, ClientSize.Height - header.Bottom - pad)); if (layout.Bounds != b) layout.Bounds = b; };
            ZalnetraUi.ApplyFonts(this); ZalnetraUi.UseMonochromeText(this);
        }
        internal void ToggleGlyph(int row, bool shift)
        {
            // Rows outside the options list are ignored.
            if (row < 0 || row >= options.Count) return;
            // The clicked row's current state sets the target for the whole range. For example,
            // with the anchor at 2, shift-clicking an unchecked row 5 checks rows 2 through 5,
            // even if some of them were already checked.
            bool turnOn = !checkedIds.Contains(options[row].Id);
            int first = shift && anchor >= 0 ? Math.Min(anchor, row) : row, last = shift && anchor >= 0 ? Math.Max(anchor, row) : row;
            for (int r = first; r <= last; r++) if (turnOn) checkedIds.Add(options[r].Id); else checkedIds.Remove(options[r].Id);
            // The anchor moves to the clicked row on every click, shift or not. Invalidate
            // repaints the glyphs from checkedIds.
            anchor = row; categories.Invalidate();
        }
        /// <summary>
        /// Centers a 16x16 square in the cell; integer division rounds odd margins down.
        /// </summary>
        internal static Rectangle Glyph(Rectangle cell)
        { return new Rectangle(cell.Left + (cell.Width - 16) / 2, cell.Top + (cell.Height - 16) / 2, 16, 16); }
        /// <summary>
        /// Each combo box is a fixed drop-down list that starts at its first item.
        /// </summary>
        private static ComboBox Choice(string[] values)
        { var box = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 4, 0, 4) }; box.Items.AddRange(values); box.SelectedIndex = 0; return box; }
        private static void Add(TableLayoutPanel layout, string title, Control control, int row)
        { layout.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row); layout.Controls.Add(control, 1, row); }
    }

    /// <summary>Validated, fail-closed family-instance selection filter.</summary>
    internal sealed class ReFamilyFilterSelection : ISelectionFilter
    {
        private readonly ReFamilyFilterSettings settings;
        private readonly HashSet<long> categories;
        /// <summary>
        /// Null means no visibility limit, which is the Project scope.
        /// </summary>
        private readonly HashSet<long> visible;
        private ReFamilyFilterSelection(ReFamilyFilterSettings value, HashSet<long> visibleIds)
        { settings = value; categories = new HashSet<long>(value.Categories); visible = visibleIds; }
        /// <summary>
        /// Returns "InPlace" or "Loadable" for family instances and "System" for host, MEP curve,
        /// stair, railing and curtain system elements. It returns null for element types, link
        /// instances, elements without a category, elements in non-model categories and anything
        /// else.
        /// </summary>
        internal static string Classify(Element element)
        {
            if (element == null || element is ElementType || element is RevitLinkInstance || element.Category == null ||
                element.Category.CategoryType != CategoryType.Model) return null;
            FamilyInstance instance = element as FamilyInstance;
            // An instance whose symbol or family is missing gets null, so it never matches.
            if (instance != null) return instance.Symbol != null && instance.Symbol.Family != null ? (instance.Symbol.Family.IsInPlace ? "InPlace" : "Loadable") : null;
            return element is HostObject || element is MEPCurve || element is Autodesk.Revit.DB.Architecture.Stairs ||
                element is Autodesk.Revit.DB.Architecture.Railing || element is CurtainSystem ? "System" : null;
        }
        /// <summary>
        /// Settings are validated, so Kind is never null, and a null label therefore fails first. A
        /// non-null label guarantees the element has a category before Category.Id is read.
        /// </summary>
        public bool AllowElement(Element element)
        { return Classify(element) == settings.Kind && (settings.AllCategories || categories.Contains(ReFamilyApi.Number(element.Category.Id))) && (visible == null || visible.Contains(ReFamilyApi.Number(element.Id))); }
        /// <summary>
        /// Only whole elements are accepted; any reference-level pick is refused.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ point)
        { return false; }
        internal static void Apply(UIDocument ui, ReFamilyWindow window)
        {
            // Offers only model categories with negative ids, which in Revit are built-in
            // categories.
            var options = ui.Document.Settings.Categories.Cast<Category>().Where(c => c.CategoryType == CategoryType.Model && ReFamilyApi.Number(c.Id) < 0)
                .Select(c => new ReFamilyCategoryOption { Id = ReFamilyApi.Number(c.Id), Name = c.Name }).ToList();
            ReFamilyFilterSettings result;
            // The dialog is disposed either way. If it does not return OK, the selection is left
            // untouched.
            using (var dialog = new ReFamilyFilterDialog(options, ReFamilyFilterSettings.Load())) { if (dialog.ShowDialog(window) != DialogResult.OK) return; result = dialog.Result; }
            // Kept for two uses: it is restored on cancel, and it is the candidate list for the
            // Current selection route.
            List<ElementId> previous = ui.Selection.GetElementIds().ToList();
            // Interactive routes hide the window during picking; the finally block uses this flag
            // to show it again.
            bool pick = result.Route == "Pick elements" || result.Route == "Pick area";
            try
            {
                HashSet<long> visibleIds = null;
                if (result.Scope == "View")
                {
                    View view = ui.ActiveView;
                    // This exception is not caught here. It propagates to the caller with the
                    // selection unchanged, and the window has not been hidden yet.
                    if (view.IsTemplate || !FilteredElementCollector.IsViewValidForElementIteration(ui.Document, view.Id)) throw new InvalidOperationException("This view does not support visible-element collection.");
                    visibleIds = new HashSet<long>(new FilteredElementCollector(ui.Document, view.Id).WhereElementIsNotElementType().ToElementIds()
                        .Where(id => Visible(ui.Document, view, id)).Select(id => ReFamilyApi.Number(id)));
                }
                var filter = new ReFamilyFilterSelection(result, visibleIds);
                IEnumerable<Element> candidates;
                if (pick)
                {
                    // Hidden so the user can pick in the model.
                    window.Hide();
                    // Rectangle picks return elements directly, while PickObjects returns
                    // references that are mapped back to elements.
                    candidates = result.Route == "Pick area"
                        ? ui.Selection.PickElementsByRectangle(filter, "Select matching family elements")
                        : ui.Selection.PickObjects(ObjectType.Element, filter, "Select matching family elements").Select(r => ui.Document.GetElement(r.ElementId)).ToList();
                }
                else if (result.Route == "All matching")
                {
                    // Project scope scans every non-type element; view scope reuses the visible
                    // ids.
                    candidates = visibleIds == null ? new FilteredElementCollector(ui.Document).WhereElementIsNotElementType().ToElements() : visibleIds.Select(id => ui.Document.GetElement(ReFamilyApi.Id(id))).ToList();
                }
                else candidates = previous.Select(id => ui.Document.GetElement(id));
                // Picked elements are filtered again, and Distinct removes duplicate ids before
                // the selection is replaced.
                var ids = candidates.Where(filter.AllowElement).Select(e => e.Id).Distinct().ToList();
                ui.Selection.SetElementIds(ids);
                // If saving the settings fails, only the status text changes; the new selection
                // stays.
                try
                {
                    result.Save();
                    window.Status.Text = ids.Count + " matching elements selected.";
                }
                catch (Exception settingsError)
                {
                    window.Status.Text = ids.Count + " selected; settings could not be saved: " + settingsError.Message;
                }
                // Set only on success; the cancel path leaves it as it was.
                window.Selected.Checked = true;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { ui.Selection.SetElementIds(previous); window.Status.Text = "Selection cancelled. Previous selection kept."; }
            finally { if (pick && !window.IsDisposed) { window.Show(); window.Activate(); } }
        }
        /// <summary>
        /// An element counts as visible only if it still exists, is not hidden in the view, its
        /// category is not hidden in the view, and it passes any active temporary hide/isolate.
        /// </summary>
        internal static bool Visible(Document doc, View view, ElementId id)
        {
            Element element = doc.GetElement(id);
            if (element == null || element.IsHidden(view)) return false;
            if (element.Category != null && view.CanCategoryBeHidden(element.Category.Id) && view.GetCategoryHidden(element.Category.Id)) return false;
            return !view.IsTemporaryHideIsolateActive() || view.IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, id);
        }
    }

    /// <summary>Small UTF-8 settings file. Values are checked against the known options.</summary>
    public sealed class ReFamilyFilterSettings
    {
        /// <summary>
        /// The defaults match each combo box's first item.
        /// </summary>
        public string Kind = "InPlace", Scope = "View", Route = "Current selection";
        public bool AllCategories = true;
        public List<long> Categories = new List<long>();
        internal static string PathName { get { return Path.Combine(ReFamilyWorkspace.DirectoryFor("settings"), "filter.xml"); } }
        /// <summary>
        /// A missing, unreadable or malformed file, or one that fails Valid, yields default
        /// settings. DTDs are prohibited and no resolver is used.
        /// </summary>
        internal static ReFamilyFilterSettings Load()
        {
            try
            {
                using (var stream = File.OpenRead(PathName))
                using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                { ReFamilyFilterSettings value = (ReFamilyFilterSettings)new XmlSerializer(typeof(ReFamilyFilterSettings)).Deserialize(reader); return Valid(value) ? value : new ReFamilyFilterSettings(); }
            }
            catch { return new ReFamilyFilterSettings(); }
        }
        /// <summary>
        /// Checks the three strings against their known values and requires a non-null category
        /// list. AllCategories and the category ids themselves are not checked.
        /// </summary>
        internal static bool Valid(ReFamilyFilterSettings value)
        {
            return value != null && (value.Kind == "InPlace" || value.Kind == "System" || value.Kind == "Loadable") &&
                (value.Scope == "View" || value.Scope == "Project") && value.Categories != null &&
                (value.Route == "Current selection" || value.Route == "Pick elements" || value.Route == "Pick area" || value.Route == "All matching");
        }
        /// <summary>
        /// Writes the XML to a uniquely named pending file and then swaps it into place, so a
        /// failed write never overwrites filter.xml.
        /// </summary>
        internal void Save()
        {
            if (!Valid(this)) throw new InvalidOperationException("Invalid filter settings.");
            Directory.CreateDirectory(Path.GetDirectoryName(PathName));
            string pending = PathName + "." + Guid.NewGuid().ToString("N") + ".pending";
            try
            {
                using (var stream = File.Create(pending)) new XmlSerializer(typeof(ReFamilyFilterSettings)).Serialize(stream, this);
                // File.Replace swaps in the new file without keeping a backup, and Move is used
                // when no file exists yet. The finally block removes a pending file left behind by
                // a failure.
                if (File.Exists(PathName)) File.Replace(pending, PathName, null); else File.Move(pending, PathName);
            }
            finally { if (File.Exists(pending)) File.Delete(pending); }
        }
    }
}
