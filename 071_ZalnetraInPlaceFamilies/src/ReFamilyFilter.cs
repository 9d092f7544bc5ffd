/*
 * Filters Revit model elements by family kind (in-place, loadable or system), by model category
 * and optionally by visibility in the active view, then replaces the document selection with the
 * matches. Apply opens the dialog seeded from the saved settings, builds a ReFamilyFilterSelection
 * from the dialog's result, and gathers candidates from the prior selection, an interactive pick,
 * or every element in the view or project. It keeps the candidates that AllowElement accepts and
 * selects them. The chosen settings are written as XML to filter.xml after each successful run and
 * read back as the next dialog's starting values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.InPlaceFamilies
{
    sealed class ReFamilyFilterDialog : Form
    {
        /// <summary>
        /// options is sorted once, and grid rows are added in that order, so a grid row index is
        /// also an options index. checkedIds can keep ids from earlier settings that are not in
        /// options; those ids are ignored when the dialog closes.
        /// </summary>
        readonly List<ReFamilyCategoryOption> options; readonly HashSet<long> checkedIds;
        internal ReFamilyFilterSettings Result;
        readonly ComboBox kind = Choice("Model in-place", "System families", "Loadable families");
        readonly ComboBox scope = Choice("Visible in active view", "Whole project");
        readonly ComboBox route = Choice("Current selection", "Pick elements", "Pick area", "All matching");
        readonly ComboBox categoriesMode = Choice("All categories", "Checked categories");
        readonly DataGridView categories = new DataGridView();
        /// <summary>
        /// Row of the last toggled glyph, used as the other end of a shift-click range; -1 means no
        /// click yet, so the first shift-click toggles just one row.
        /// </summary>
        int anchor = -1;

        internal ReFamilyFilterDialog(IEnumerable<ReFamilyCategoryOption> available, ReFamilyFilterSettings previous)
        {
            options = available.OrderBy(x => x.Name).ThenBy(x => x.Id).ToList();
            checkedIds = new HashSet<long>(previous.Categories);
            ClientSize = new Size(640, 624);
            MinimumSize = new Size(560, 544);
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "ZENTANOR | ReFamily Filter | 0.5.4 Preview");

            TableLayoutPanel layout = new TableLayoutPanel { ColumnCount = 2, RowCount = 7,
                Padding = new Padding(24), BackColor = ZalnetraUi.PanelBackground };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Rows 0-3 hold the four labelled combos, row 4 stretches for the category grid, row 5
            // is the hint label and row 6 holds the buttons.
            for (int i = 0; i < 4; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            Add(layout, "Family kind", kind, 0);
            Add(layout, "Scope", scope, 1);
            Add(layout, "Selection method", route, 2);
            Add(layout, "Categories", categoriesMode, 3);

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
            categories.Columns.Add(new DataGridViewTextBoxColumn { Width = 40,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
            categories.Columns.Add(new DataGridViewTextBoxColumn { FillWeight = 100 });
            // The first cell stays empty; its checkbox is drawn by CellPainting from checkedIds,
            // so the check state lives only in the set.
            foreach (ReFamilyCategoryOption option in options) categories.Rows.Add("", option.Name);
            categories.CellPainting += (sender, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex != 0) return;
                e.PaintBackground(e.ClipBounds, true);
                Rectangle box = Glyph(e.CellBounds);
                using (Pen pen = new Pen(ZalnetraUi.TextPrimary))
                {
                    e.Graphics.DrawRectangle(pen, box);
                    if (checkedIds.Contains(options[e.RowIndex].Id))
                    {
                        // The tick is two strokes inside the 16-pixel box: from (3,8) down to
                        // (7,12), then up to (right-2, 3).
                        e.Graphics.DrawLine(pen, box.Left + 3, box.Top + 8, box.Left + 7, box.Top + 12);
                        e.Graphics.DrawLine(pen, box.Left + 7, box.Top + 12, box.Right - 2, box.Top + 3);
                    }
                }
                // Marking the paint as handled stops the grid from drawing the empty cell text
                // over the glyph.
                e.Handled = true;
            };
            categories.CellMouseClick += (sender, e) =>
            {
                if (e.Button != MouseButtons.Left || e.RowIndex < 0 || e.ColumnIndex != 0) return;
                // e.X and e.Y are relative to the cell, so the glyph is computed for a cell at the
                // origin. For a 40x32 cell the box is at (12,8) with size 16x16, so a click at x=5
                // is ignored.
                if (!Glyph(new Rectangle(0, 0, categories.Columns[0].Width, categories.Rows[e.RowIndex].Height))
                    .Contains(e.X, e.Y)) return;
                ToggleGlyph(e.RowIndex, (Control.ModifierKeys & Keys.Shift) != 0);
            };
            layout.Controls.Add(categories, 0, 4);
            layout.SetColumnSpan(categories, 2);
            Label info = new Label { Text = "Click checkbox glyphs to check. Shift-click a glyph for a range.",
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            layout.Controls.Add(info, 0, 5); layout.SetColumnSpan(info, 2);
            TableLayoutPanel buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3,
                Margin = Padding.Empty };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            Button cancel = new Button { Text = "Cancel", Dock = DockStyle.Fill,
                DialogResult = DialogResult.Cancel }; Button ok = new Button {
                    Text = "Select matching", Dock = DockStyle.Fill };
            buttons.Controls.Add(cancel, 0, 0);
            buttons.Controls.Add(ok, 2, 0);
            layout.Controls.Add(buttons, 0, 6); layout.SetColumnSpan(buttons, 2);
            CancelButton = cancel;
            // Stored tokens map to combo indexes; any other Kind value falls back to index 0,
            // Model in-place.
            kind.SelectedIndex = previous.Kind == "System" ? 1 : previous.Kind == "Loadable" ? 2 : 0;
            scope.SelectedIndex = previous.Scope == "Project" ? 1 : 0;
            // Route is matched by item text, so the route tokens that Valid accepts must equal the
            // combo captions exactly.
            route.SelectedItem = previous.Route;
            categoriesMode.SelectedIndex = previous.AllCategories ? 0 : 1;
            categories.Enabled = !previous.AllCategories;
            categoriesMode.SelectedIndexChanged += delegate { categories.Enabled = categoriesMode.SelectedIndex == 1; };
            ok.Click += delegate
            {
                // Only checked ids that exist in options count, so stale ids from old settings
                // cannot satisfy this check. Returning here keeps the dialog open and shows the
                // message in the hint label.
                if (categoriesMode.SelectedIndex == 1 && !options.Any(x => checkedIds.Contains(x.Id)))
                {
                    info.Text = "Check at least one category, or choose All categories."; return;
                }
                // Categories is filled even when AllCategories is true, so the checks are kept for
                // the next run if the user switches back.
                Result = new ReFamilyFilterSettings { Kind = kind.SelectedIndex == 1 ? "System" :
                    kind.SelectedIndex == 2 ? "Loadable" : "InPlace",
                    Scope = scope.SelectedIndex == 1 ? "Project" : "View", Route = (string)route.SelectedItem,
                    AllCategories = categoriesMode.SelectedIndex == 0,
                    Categories = options.Where(x => checkedIds.Contains(x.Id)).Select(x => x.Id).ToList() };
                DialogResult = DialogResult.OK; Close();
            };
            // Starting bounds leave a 48-pixel band at the top; the Layout handler below
            // recomputes them from the header control once it exists.
            layout.Location = new Point(1, 48);
            layout.Size = new Size(ClientSize.Width - 2,
                ClientSize.Height - 48 - 2);
            layout.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(layout); layout.BringToFront();
            Layout += delegate
            {
                // If no control named __zentanorHeader exists, the starting bounds set above are
                // kept.
                Control header = Controls["__zentanorHeader"]; if (header == null) return;
                // The header's left inset is reused for the side and bottom margins. Example: Left
                // 1, Bottom 48 on a 640x624 client gives bounds (1, 48, 638, 575); Math.Max keeps
                // every size at least 1.
                int gap = Math.Max(1, header.Left);
                Rectangle bounds = new Rectangle(gap, header.Bottom, Math.Max(1, ClientSize.Width - gap * 2),
                    Math.Max(1, ClientSize.Height - header.Bottom - gap));
                // Setting Bounds only when it differs avoids starting another layout pass from
                // inside this handler.
                if (layout.Bounds != bounds) layout.Bounds = bounds;
            };
            ZalnetraUi.ApplyFonts(this); ZalnetraUi.UseMonochromeText(this);
        }

        /// <summary>
        /// The new state is the opposite of the clicked row's state and is applied to every row in
        /// the range, so a mixed range becomes uniform. Example: anchor 2, shift-click on unchecked
        /// row 5 checks rows 2 through 5, and 5 becomes the new anchor.
        /// </summary>
        internal void ToggleGlyph(int row, bool shift)
        {
            if (row < 0 || row >= options.Count) return;
            bool check = !checkedIds.Contains(options[row].Id);
            int start = !shift || anchor < 0 ? row : Math.Min(anchor, row);
            int end = !shift || anchor < 0 ? row : Math.Max(anchor, row);
            for (int i = start; i <= end; i++)
                if (check) checkedIds.Add(options[i].Id); else checkedIds.Remove(options[i].Id);
            anchor = row; categories.Invalidate();
        }

        /// <summary>
        /// Centers a 16x16 square in the cell; a cell smaller than 16 pixels gives a negative
        /// offset, so the square extends past the cell.
        /// </summary>
        internal static Rectangle Glyph(Rectangle cell)
        {
            return new Rectangle(cell.Left + (cell.Width - 16) / 2, cell.Top + (cell.Height - 16) / 2, 16, 16);
        }

        /// <summary>
        /// Each combo is a fixed drop-down list that starts on its first item.
        /// </summary>
        static ComboBox Choice(params string[] values)
        {
            ComboBox box = new ComboBox { Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 4, 0, 4) };
            box.Items.AddRange(values); box.SelectedIndex = 0; return box;
        }

        static void Add(TableLayoutPanel layout, string title, Control control, int row)
        {
            layout.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft }, 0, row); layout.Controls.Add(control, 1, row);
        }
    }

    sealed class ReFamilyFilterSelection : ISelectionFilter
    {
        readonly ReFamilyFilterSettings settings;
        /// <summary>
        /// visible is null for project scope, and then no visibility test is applied.
        /// </summary>
        readonly HashSet<long> categories; readonly HashSet<long> visible;
        ReFamilyFilterSelection(ReFamilyFilterSettings value, HashSet<long> visibleIds)
        {
            settings = value; categories = new HashSet<long>(value.Categories); visible = visibleIds;
        }

        /// <summary>
        /// Returns "InPlace", "Loadable", "System" or null; these strings are compared directly
        /// with settings.Kind. Element types, link instances, elements without a category and
        /// non-model categories give null. Family instances are split by Family.IsInPlace; hosts,
        /// MEP curves, stairs, railings and curtain systems count as system elements. Any other
        /// element gives null.
        /// </summary>
        internal static string Classify(Element element)
        {
            if (element == null || element is ElementType || element is RevitLinkInstance ||
                element.Category == null || element.Category.CategoryType != CategoryType.Model) return null;
            FamilyInstance instance = element as FamilyInstance;
            if (instance != null)
            {
                if (instance.Symbol == null || instance.Symbol.Family == null) return null;
                return instance.Symbol.Family.IsInPlace ? "InPlace" : "Loadable";
            }
            if (element is HostObject || element is MEPCurve || element is Stairs || element is Railing ||
                element is CurtainSystem) return "System";
            return null;
        }

        public bool AllowElement(Element element)
        {
            // Classify runs first and returns null whenever Category is null, so the category
            // lookup after && only runs for elements that have a category.
            return Classify(element) == settings.Kind &&
                (settings.AllCategories || categories.Contains(ReFamilyApi.Number(element.Category.Id))) &&
                (visible == null || visible.Contains(ReFamilyApi.Number(element.Id)));
        }
        public bool AllowReference(Reference reference, XYZ point) { return false; }

        internal static void Apply(UIDocument ui, ReFamilyWindow window)
        {
            ReFamilyFilterSettings settings; List<ElementId> previous;
            bool pick = false;
            // The dialog offers only model categories whose id number is negative.
            using (ReFamilyFilterDialog dialog = new ReFamilyFilterDialog(
                ui.Document.Settings.Categories.Cast<Category>().Where(c => c.CategoryType == CategoryType.Model &&
                ReFamilyApi.Number(c.Id) < 0).Select(c => new ReFamilyCategoryOption {
                    Id = ReFamilyApi.Number(c.Id), Name = c.Name }).ToList(), ReFamilyFilterSettings.Load()))
            {
                // Cancelling the dialog returns before the selection is touched; the using block
                // disposes the dialog on both paths.
                if (dialog.ShowDialog(window) != DialogResult.OK) return;
                settings = dialog.Result;
            }
            // The prior selection is captured before any picking. The Current selection route
            // filters it, and it is restored if a pick is cancelled.
            previous = ui.Selection.GetElementIds().ToList();
            pick = settings.Route == "Pick elements" || settings.Route == "Pick area";
            try
            {
                HashSet<long> visible = null;
                if (settings.Scope == "View")
                {
                    Autodesk.Revit.DB.View view = ui.ActiveView;
                    // This exception is not caught below, where only OperationCanceledException is
                    // handled, so it reaches the caller.
                    if (view.IsTemplate || !FilteredElementCollector.IsViewValidForElementIteration(
                        ui.Document, view.Id)) throw new InvalidOperationException(
                            "This view does not support visible-element collection.");
                    // The view-scoped collector already limits elements to the view; Visible also
                    // drops elements that are hidden, in hidden categories, or hidden by temporary
                    // hide/isolate.
                    visible = new HashSet<long>(new FilteredElementCollector(ui.Document, view.Id)
                        .WhereElementIsNotElementType().ToElementIds().Where(id => Visible(ui.Document, view, id))
                        .Select(id => ReFamilyApi.Number(id)));
                }
                ReFamilyFilterSelection filter = new ReFamilyFilterSelection(settings, visible);
                IEnumerable<Element> candidates;
                if (pick)
                {
                    // The tool window is hidden so the user can pick in the Revit view; the
                    // finally block shows it again.
                    window.Hide();
                    // A rectangle pick returns elements directly, while PickObjects returns
                    // references that are turned back into elements.
                    IList<Element> picked = settings.Route == "Pick area" ?
                        ui.Selection.PickElementsByRectangle(filter, "Select matching family elements") :
                        ui.Selection.PickObjects(ObjectType.Element, filter,
                            "Select matching family elements").Select(r => ui.Document.GetElement(r.ElementId)).ToList();
                    candidates = picked;
                }
                else if (settings.Route == "All matching")
                    candidates = visible == null ? new FilteredElementCollector(ui.Document)
                        .WhereElementIsNotElementType().ToElements() :
                        visible.Select(id => ui.Document.GetElement(ReFamilyApi.Id(id))).ToList();
                else candidates = previous.Select(id => ui.Document.GetElement(id));
                // The filter is applied again to every route, including picked elements. Distinct
                // removes repeated ids.
                List<ElementId> result = candidates.Where(filter.AllowElement).Select(e => e.Id).Distinct().ToList();
                ui.Selection.SetElementIds(result);
                // Settings are saved only after a successful selection, and a failed save leaves
                // the new selection in place and only reports the error.
                try { settings.Save(); window.Status.Text = result.Count + " matching elements selected."; }
                catch (Exception exception) { window.Status.Text = result.Count +
                    " selected; settings could not be saved: " + exception.Message; }
                window.Selected.Checked = true;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Pressing Escape during a pick raises OperationCanceledException; the captured
                // selection is put back.
                ui.Selection.SetElementIds(previous);
                window.Status.Text = "Selection cancelled. Previous selection kept.";
            }
            finally { if (pick && !window.IsDisposed) { window.Show(); window.Activate(); } }
        }

        /// <summary>
        /// An element counts as visible if it exists and is not hidden by itself. Its category must
        /// not be hidden where the view allows that, and it must show under any active temporary
        /// hide/isolate. Elements with no category pass the category test.
        /// </summary>
        internal static bool Visible(Document doc, Autodesk.Revit.DB.View view, ElementId id)
        {
            Element element = doc.GetElement(id);
            return element != null && !element.IsHidden(view) &&
                (element.Category == null || !view.CanCategoryBeHidden(element.Category.Id) ||
                    !view.GetCategoryHidden(element.Category.Id)) &&
                (!view.IsTemporaryHideIsolateActive() ||
                    view.IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, id));
        }
    }

    /// <summary>
    /// Public fields let XmlSerializer read and write them. Kind, Scope and Route hold fixed tokens
    /// that Valid checks.
    /// </summary>
    public sealed class ReFamilyFilterSettings
    {
        public string Kind = "InPlace"; public string Scope = "View";
        public string Route = "Current selection"; public bool AllCategories = true;
        public List<long> Categories = new List<long>();
        internal static string PathName { get { return System.IO.Path.Combine(
            ReFamilyWorkspace.DirectoryFor("settings"), "filter.xml"); } }
        /// <summary>
        /// A missing file, unreadable XML or values that fail Valid all give default settings, so
        /// callers always get a usable object.
        /// </summary>
        internal static ReFamilyFilterSettings Load()
        {
            try
            {
                using (System.IO.FileStream stream = System.IO.File.OpenRead(PathName))
                {
                    ReFamilyFilterSettings value = (ReFamilyFilterSettings)new
                        XmlSerializer(typeof(ReFamilyFilterSettings)).Deserialize(stream);
                    return Valid(value) ? value : new ReFamilyFilterSettings();
                }
            }
            catch { return new ReFamilyFilterSettings(); }
        }
        /// <summary>
        /// An empty Categories list is valid; only a null list is rejected.
        /// </summary>
        internal static bool Valid(ReFamilyFilterSettings value)
        {
            return value != null && (value.Kind == "InPlace" || value.Kind == "System" ||
                value.Kind == "Loadable") && (value.Scope == "View" || value.Scope == "Project") &&
                value.Categories != null && (value.Route == "Current selection" || value.Route == "Pick elements" ||
                value.Route == "Pick area" || value.Route == "All matching");
        }
        /// <summary>
        /// The XML is written to a pending file with a unique name first. It then replaces the old
        /// file or is moved into place, so filter.xml is never left half-written. The finally block
        /// deletes the pending file if any step failed.
        /// </summary>
        internal void Save()
        {
            if (!Valid(this)) throw new InvalidOperationException("Invalid filter settings.");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PathName));
            string pending = PathName + "." + Guid.NewGuid().ToString("N") + ".pending";
            try
            {
                using (System.IO.FileStream output = System.IO.File.Create(pending))
                    new XmlSerializer(typeof(ReFamilyFilterSettings)).Serialize(output, this);
                if (System.IO.File.Exists(PathName)) System.IO.File.Replace(pending, PathName, null);
                else System.IO.File.Move(pending, PathName);
            }
            finally { if (System.IO.File.Exists(pending)) System.IO.File.Delete(pending); }
        }
    }
}
