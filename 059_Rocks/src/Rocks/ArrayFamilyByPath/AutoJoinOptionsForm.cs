/*
 * A Windows Forms dialog that builds Auto Join options from the document and from the options it
 * is given. The constructor fills two combo boxes and four checked lists. Entries are pre-checked
 * when they match the incoming options, and stored categories or family names the document lacks
 * are still listed. BuildOptions turns the controls back into an options object; it runs after
 * every check change, for the selectionsChanged callback, and once more when Run is pressed.
 * Options is set only by a successful Run, so after Cancel or closing the window it stays null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Auto Join's options: the operation, the scope, the primary categories (which cut) and the
    /// secondary ones (which are cut), each with an optional generic model family filter, and the
    /// two join rules. Every change of the selections is handed to selectionsChanged at once.
    /// </summary>
    internal sealed class AutoJoinOptionsForm : Form
    {
        /// <summary>
        /// Never null: the constructor falls back to a new AutoJoinOptions when none is given. It
        /// is the starting point that every BuildOptions call overwrites.
        /// </summary>
        private readonly AutoJoinOptions options;
        /// <summary>
        /// May be null; OnSelectionsChanged checks for that before calling it.
        /// </summary>
        private readonly Action<AutoJoinOptions> selectionsChanged;
        private readonly ComboBox operationCombo;
        private readonly ComboBox scopeCombo;
        private readonly ZalnetraCheckedListBox primaryList;
        private readonly ZalnetraCheckedListBox secondaryList;
        private readonly ZalnetraCheckedListBox primaryFamilies;
        private readonly ZalnetraCheckedListBox secondaryFamilies;
        private readonly CheckBox cleanCheckBox;
        private readonly CheckBox designOptionsCheckBox;

        /// <summary>
        /// The doc is only read here, to list categories and families. Nothing in this window
        /// changes it.
        /// </summary>
        public AutoJoinOptionsForm(Document doc, AutoJoinOptions options, Action<AutoJoinOptions> selectionsChanged)
        {
            this.options = options ?? new AutoJoinOptions();
            this.selectionsChanged = selectionsChanged;
            ClientSize = new Size(620, 560);
            StartPosition = FormStartPosition.CenterScreen;
            ZalnetraUi.ConfigureToolForm(this, "Auto Join");

            Label title = new Label { Left = 28, Top = 24, Width = 564, Height = 30, Text = "Auto Join" };
            Controls.Add(title);
            Controls.Add(new Label { Left = 28, Top = 68, Width = 140, Height = 24, Text = "Operation" });
            operationCombo = new ComboBox { Left = 180, Top = 64, Width = 412, DropDownStyle = ComboBoxStyle.DropDownList };
            // The entries follow AutoJoinOperation, whose numbers the index is cast to.
            operationCombo.Items.AddRange(new object[] { "Join intersecting elements", "Unjoin elements", "Cure joined-but-not-intersecting warnings" });
            // Clamps an out-of-range stored value to a valid entry; for example, 5 selects index 2
            // and -1 selects index 0.
            operationCombo.SelectedIndex = Math.Max(0, Math.Min(2, (int)this.options.Operation));
            Controls.Add(operationCombo);
            Controls.Add(new Label { Left = 28, Top = 104, Width = 140, Height = 24, Text = "Scope" });
            scopeCombo = new ComboBox { Left = 180, Top = 100, Width = 412, DropDownStyle = ComboBoxStyle.DropDownList };
            scopeCombo.Items.AddRange(new object[] { "Active view", "Current selection", "Entire model" });
            // BuildOptions casts this index back to AutoJoinScope, so the entry order must follow
            // that enum's numbering.
            scopeCombo.SelectedIndex = Math.Max(0, Math.Min(2, (int)this.options.Scope));
            Controls.Add(scopeCombo);

            // One category list feeds both checked lists, and each list keeps its own check
            // states.
            List<CategoryItem> categories = FindCategories(doc, this.options);
            Controls.Add(new Label { Left = 28, Top = 140, Width = 272, Height = 22, Text = "Primary categories (cutting)" });
            // An entry starts checked when any stored primary selection has the same filter as the
            // entry's selection, by HasSameFilter.
            primaryList = CreateList(28, 164, 150, categories, item => this.options.PrimaryCategories.Any(item.Selection.HasSameFilter));
            Controls.Add(new Label { Left = 320, Top = 140, Width = 272, Height = 22, Text = "Secondary categories (cut)" });
            secondaryList = CreateList(320, 164, 150, categories, item => this.options.SecondaryCategories.Any(item.Selection.HasSameFilter));

            List<string> families = FindGenericModelFamilies(doc, this.options);
            Controls.Add(new Label { Left = 28, Top = 324, Width = 272, Height = 22, Text = "Primary generic models (none: all)" });
            // Family names are matched without regard to case through Contains.
            primaryFamilies = CreateList(28, 348, 80, families, name => Contains(this.options.PrimaryGenericModelFamilyNames, name));
            Controls.Add(new Label { Left = 320, Top = 324, Width = 272, Height = 22, Text = "Secondary generic models (none: all)" });
            secondaryFamilies = CreateList(320, 348, 80, families, name => Contains(this.options.SecondaryGenericModelFamilyNames, name));

            cleanCheckBox = new CheckBox { Left = 28, Top = 440, Width = 564, Height = 24, Text = "Unjoin joined pairs that no longer intersect", Checked = this.options.CleanNonIntersectingJoinedPairs };
            designOptionsCheckBox = new CheckBox { Left = 28, Top = 468, Width = 564, Height = 24, Text = "Leave out pairs across design options", Checked = this.options.ExcludeDesignOptions };
            Controls.Add(cleanCheckBox);
            Controls.Add(designOptionsCheckBox);

            Button run = new Button { Text = "Run", Left = 404, Top = 510, Width = 90, Height = 30 };
            Button cancel = new Button { Text = "Cancel", Left = 504, Top = 510, Width = 88, Height = 30, DialogResult = DialogResult.Cancel };
            run.Click += OnRun;
            Controls.Add(run);
            Controls.Add(cancel);
            AcceptButton = run;
            CancelButton = cancel;
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleToolTitle(title);
            ZalnetraUi.AddVersionFooter(this, ToolReleaseCatalog.AutoJoin);
        }

        /// <summary>The chosen options, set when Run closes the window.</summary>
        public AutoJoinOptions Options { get; private set; }

        /// <summary>
        /// Items of either type are shown by their ToString. The ItemCheck handler is attached only
        /// after the items are added, so the initial check states raise no callback.
        /// </summary>
        private ZalnetraCheckedListBox CreateList<T>(int left, int top, int height, IEnumerable<T> items, Func<T, bool> isChecked)
        {
            ZalnetraCheckedListBox list = new ZalnetraCheckedListBox { Left = left, Top = top, Width = 272, Height = height, CheckOnClick = true };
            foreach (T item in items)
                list.Items.Add(item, isChecked(item));
            // ItemCheck comes before the item changes, so the selections are read once it has.
            list.ItemCheck += delegate { if (IsHandleCreated) BeginInvoke(new Action(OnSelectionsChanged)); };
            // The list is added to the form's controls here, so callers only position it.
            Controls.Add(list);
            return list;
        }

        private void OnSelectionsChanged()
        {
            // The options are rebuilt on every check change, so the callback always gets a
            // complete options object.
            if (selectionsChanged != null)
                selectionsChanged(BuildOptions());
        }

        /// <summary>
        /// The window closes with OK only after the category check passes. Otherwise it stays open
        /// and Options stays unset.
        /// </summary>
        private void OnRun(object sender, EventArgs e)
        {
            AutoJoinOptions chosen = BuildOptions();
            // Curing works on the document's warnings and needs no categories.
            if (chosen.Operation != AutoJoinOperation.CureJoinedButNotIntersectingWarnings
                && (chosen.PrimaryCategories.Count == 0 || chosen.SecondaryCategories.Count == 0))
            {
                // After the warning the window stays open with all selections as they were.
                ZalnetraUi.ShowMessage(this, "Auto Join", "Categories Required", "Check at least one primary and one secondary category.", MessageBoxIcon.Warning);
                return;
            }

            // Options is set before DialogResult, so it is ready for the caller once the dialog
            // returns OK.
            Options = chosen;
            DialogResult = DialogResult.OK;
            Close();
        }

        private AutoJoinOptions BuildOptions()
        {
            // Starts from whatever ZalnetraSessionSettings.Clone returns for options. Every field
            // this window shows is then overwritten, and any other field passes through unchanged.
            AutoJoinOptions chosen = ZalnetraSessionSettings.Clone(options);
            // Both combos are drop-down lists with a set index, so SelectedIndex is 0 to 2 here
            // and maps straight onto the enum.
            chosen.Operation = (AutoJoinOperation)operationCombo.SelectedIndex;
            chosen.Scope = (AutoJoinScope)scopeCombo.SelectedIndex;
            chosen.CleanNonIntersectingJoinedPairs = cleanCheckBox.Checked;
            chosen.ExcludeDesignOptions = designOptionsCheckBox.Checked;
            chosen.PrimaryCategories.Clear();
            // CheckedItems follows the list's own order, which is by name, and not the order the
            // boxes were checked.
            chosen.PrimaryCategories.AddRange(primaryList.CheckedItems.Cast<CategoryItem>().Select(item => item.Selection));
            chosen.SecondaryCategories.Clear();
            chosen.SecondaryCategories.AddRange(secondaryList.CheckedItems.Cast<CategoryItem>().Select(item => item.Selection));
            chosen.PrimaryGenericModelFamilyNames.Clear();
            chosen.PrimaryGenericModelFamilyNames.AddRange(primaryFamilies.CheckedItems.Cast<string>());
            chosen.SecondaryGenericModelFamilyNames.Clear();
            chosen.SecondaryGenericModelFamilyNames.AddRange(secondaryFamilies.CheckedItems.Cast<string>());
            return chosen;
        }

        /// <summary>
        /// The model categories of the document's elements, and those the options name; walls and
        /// floors also as their structural and architectural parts.
        /// </summary>
        private static List<CategoryItem> FindCategories(Document doc, AutoJoinOptions options)
        {
            // Keyed by built-in category, so each category is listed once however many elements it
            // has.
            var names = new Dictionary<BuiltInCategory, string>();
            // Every non-type element in the document is visited, and only model categories are
            // kept.
            foreach (Element element in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                Category category = element.Category;
                if (category != null && category.CategoryType == CategoryType.Model)
                    names[(BuiltInCategory)category.Id.IntegerValue] = category.Name;
            }
            // Stored selections are merged in so an earlier choice stays listed and checked even
            // when no element of that category remains; null entries are skipped.
            foreach (AutoJoinCategorySelection selection in options.PrimaryCategories.Concat(options.SecondaryCategories).Where(s => s != null))
            {
                if (!names.ContainsKey(selection.BuiltInCategory))
                {
                    Category category = Category.GetCategory(doc, new ElementId((int)selection.BuiltInCategory));
                    // When the document has no such category, the enum name stands as the label.
                    names[selection.BuiltInCategory] = category == null ? selection.BuiltInCategory.ToString() : category.Name;
                }
            }

            var items = new List<CategoryItem>();
            // Sorted by display name, ignoring case under the current culture.
            foreach (KeyValuePair<BuiltInCategory, string> name in names.OrderBy(pair => pair.Value, StringComparer.CurrentCultureIgnoreCase))
            {
                items.Add(new CategoryItem(new AutoJoinCategorySelection(name.Key), name.Value));
                // Walls and floors get three entries each, for example "Walls", "Walls:
                // structural" and "Walls: architectural", and each of the three can be checked on
                // its own.
                if (name.Key == BuiltInCategory.OST_Walls || name.Key == BuiltInCategory.OST_Floors)
                {
                    items.Add(new CategoryItem(new AutoJoinCategorySelection(name.Key, AutoJoinStructuralFilter.Structural), name.Value + ": structural"));
                    items.Add(new CategoryItem(new AutoJoinCategorySelection(name.Key, AutoJoinStructuralFilter.Architectural), name.Value + ": architectural"));
                }
            }
            return items;
        }

        private static List<string> FindGenericModelFamilies(Document doc, AutoJoinOptions options)
        {
            // This query is deferred; it runs when the ToList below enumerates it.
            IEnumerable<string> placed = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_GenericModel)
                .WhereElementIsNotElementType()
                .OfType<FamilyInstance>()
                .Where(instance => instance.Symbol != null && instance.Symbol.Family != null)
                .Select(instance => instance.Symbol.Family.Name);
            // Stored names are merged so they stay listed even with no placed instance. Blank
            // names are dropped, and names that differ only in case collapse to the first one
            // seen, so "Pad" placed in the model hides a stored "PAD".
            return placed.Concat(options.PrimaryGenericModelFamilyNames).Concat(options.SecondaryGenericModelFamilyNames)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        private static bool Contains(IEnumerable<string> names, string name)
        {
            // A case-insensitive match, in line with how the family list removes duplicates.
            return names.Any(candidate => string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Pairs a category selection with its label; the checked list shows Text through ToString,
        /// and BuildOptions reads Selection back from checked entries.
        /// </summary>
        private sealed class CategoryItem
        {
            public CategoryItem(AutoJoinCategorySelection selection, string text)
            {
                Selection = selection;
                Text = text;
            }

            public AutoJoinCategorySelection Selection { get; private set; }

            public string Text { get; private set; }

            public override string ToString()
            {
                return Text;
            }
        }
    }
}
