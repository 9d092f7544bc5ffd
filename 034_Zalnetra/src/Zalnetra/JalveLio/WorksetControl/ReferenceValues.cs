/*
 * Builds the set of project elements that can serve as the value of an ElementId-valued parameter
 * choice, and lets the user pick one in a searchable dialog. Options collects candidates by
 * domain: element types in the choice's reference categories, materials, or levels. It screens
 * them through ValidValue, drops repeated ids, sorts by name and wraps each in a ReferenceOption.
 * The form only receives that finished list, so the list must be built before the form opens; the
 * form then filters it as the user types and raises Chosen with the picked entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.JalveLio.WorksetControl
{
    internal sealed class ReferenceOption
    {
        internal long Id;
        internal string UniqueId;
        /// <summary>
        /// ToString returns this text, so the ListBox shows it and the search box matches against
        /// it.
        /// </summary>
        internal string Display;
        public override string ToString() { return Display; }
    }
    internal static class ReferenceValueCatalog
    {
        internal static System.Collections.Generic.IList<ReferenceOption> Options(Document doc, ParameterChoice choice, System.Collections.Generic.ICollection<int> categories)
        {
            // Callers must check the choice before calling, since an unusable choice raises an
            // exception instead of returning an empty list.
            if (choice == null || choice.ValueKind != RuleValueKind.ElementId || choice.ReferenceDomain == ReferenceValueDomain.Unsupported || choice.ReferenceDomain == ReferenceValueDomain.None) throw new InvalidOperationException("Native ElementId referent is unknown or a sentinel; no arbitrary instance can be chosen.");
            List<Element> source = new List<Element>();
            // Each listed category is collected separately, and a null category list collects
            // nothing; any domain not handled below leaves the source empty, so the result is
            // empty.
            if (choice.ReferenceDomain == ReferenceValueDomain.ElementType)
                foreach (int cat in choice.ReferenceCategoryIds ?? new int[0])
                    using (var c = new FilteredElementCollector(doc).OfCategoryId(NativeIds.FromCategoryValue(cat)).WhereElementIsElementType())
                        source.AddRange(c.ToElements());
            else if (choice.ReferenceDomain == ReferenceValueDomain.Material)
                using (var c = new FilteredElementCollector(doc).OfClass(typeof(Material))) source.AddRange(c.ToElements());
            else if (choice.ReferenceDomain == ReferenceValueDomain.Level)
                using (var c = new FilteredElementCollector(doc).OfClass(typeof(Level))) source.AddRange(c.ToElements());
            // Grouping by id keeps only the first copy when overlapping categories return the same
            // type; a level named "Level 1" with id 311 is shown as "Level 1  [311]", with two
            // spaces before the bracket.
            return source.Where(e => ValidValue(choice, e, categories)).GroupBy(e => NativeIds.ElementValue(e.Id)).Select(g => g.First()).OrderBy(e => e.Name, System.StringComparer.CurrentCultureIgnoreCase)
                .Select(e => new ReferenceOption { Id = NativeIds.ElementValue(e.Id), UniqueId = e.UniqueId, Display = e.Name + "  [" + NativeIds.ElementValue(e.Id) + "]" }).ToList();
        }
        internal static bool ValidValue(ParameterChoice choice, Element element, ICollection<int> categories)
        {
            // Ids of zero or below are rejected, so placeholder ids never become options.
            if (choice == null || element == null || NativeIds.ElementValue(element.Id) <= 0) return false;
            if (choice.ReferenceDomain == ReferenceValueDomain.Material) return element is Material;
            if (choice.ReferenceDomain == ReferenceValueDomain.Level) return element is Level;
            // An element type counts only if its own category is one of the choice's reference
            // categories; every other domain gives false.
            return choice.ReferenceDomain == ReferenceValueDomain.ElementType && element is ElementType && element.Category != null && choice.ReferenceCategoryIds != null && choice.ReferenceCategoryIds.Contains(NativeIds.CategoryValue(element.Category.Id));
        }
    }
    internal sealed class ReferenceValueForm : System.Windows.Forms.Form
    {
        private readonly System.Collections.Generic.IList<ReferenceOption> options;
        /// <summary>
        /// Raised just before the form closes on a successful pick; Cancel closes without raising
        /// it.
        /// </summary>
        internal event System.Action<ReferenceOption> Chosen;
        private readonly TextBox search = new TextBox();
        private readonly ListBox list = new ListBox();
        private readonly Label status = new Label();
        internal ReferenceValueForm(string domain, System.Collections.Generic.IList<ReferenceOption> choices)
        {
            options = choices; MinimumSize = new System.Drawing.Size(600, 450); ClientSize = new System.Drawing.Size(720, 580);
            ZalnetraUi.ConfigureToolForm(this, "Workset Control Reference Value | 0.1.4");
            // Dock is None because the Layout handler below sets the panel's bounds itself.
            var root = new TableLayoutPanel { Dock = DockStyle.None, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Padding = new Padding(16), ColumnCount = 1, RowCount = 4, BackColor = ZalnetraUi.PanelBackground };
            // Fixed rows for search, status and buttons; the list takes all remaining height.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            search.Dock = DockStyle.Fill; search.Margin = new Padding(4); search.TextChanged += delegate { RefreshList(); };
            list.Dock = DockStyle.Fill; list.IntegralHeight = false; list.DoubleClick += delegate { Choose(); };
            status.Dock = DockStyle.Fill; status.TextAlign = ContentAlignment.MiddleLeft;
            var buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 }; buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            Button choose = new Button { Text = "Choose", Dock = DockStyle.Fill, Margin = new Padding(4) }; choose.Click += delegate { Choose(); };
            Button cancel = new Button { Text = "Cancel", Dock = DockStyle.Fill, Margin = new Padding(4) }; cancel.Click += delegate { Close(); };
            buttons.Controls.Add(choose, 0, 0); buttons.Controls.Add(cancel, 1, 0);
            root.Controls.Add(search, 0, 0); root.Controls.Add(list, 0, 1); root.Controls.Add(status, 0, 2); root.Controls.Add(buttons, 0, 3);
            Controls.Add(root);
            // Places the panel under the control named "__zentanorHeader", inset one pixel, with
            // sizes clamped at zero when the form is shorter than the header; without that control
            // the bounds are left alone.
            Layout += delegate { System.Windows.Forms.Control header = Controls["__zentanorHeader"]; if (header != null) root.Bounds = new System.Drawing.Rectangle(1, header.Bottom, Math.Max(0, ClientSize.Width - 2), Math.Max(0, ClientSize.Height - header.Bottom - 1)); };
            ZalnetraUi.ApplyFonts(this); PerformLayout();
            // The first refresh runs with an empty query and so shows every option.
            RefreshList(); status.Text = domain + " references in this project. Choose by name and ID; unsupported sentinel values are excluded.";
        }
        private void RefreshList()
        {
            // BeginUpdate and EndUpdate hold off redrawing while the list is cleared and refilled;
            // clearing also drops the current selection.
            string query = search.Text.Trim(); list.BeginUpdate(); list.Items.Clear();
            // Because the id is part of the display text, typing "311" finds "Level 1  [311]" as
            // well as name matches.
            foreach (var o in options.Where(o => query.Length == 0 || o.Display.IndexOf(query, System.StringComparison.CurrentCultureIgnoreCase) >= 0)) list.Items.Add(o);
            list.EndUpdate();
        }
        private void Choose()
        {
            var option = list.SelectedItem as ReferenceOption;
            if (option == null) { status.Text = "Select a named reference first."; return; }
            // The handler runs while the form is still open; Close follows afterwards.
            Chosen?.Invoke(option); Close();
        }
    }
}
