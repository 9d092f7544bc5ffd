using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Smart Isolate's chooser: isolate the selected elements, or the whole categories they belong
    /// to, within the categories left checked.
    /// </summary>
    internal sealed class SmartIsolateChooserForm : Form
    {
        private readonly RadioButton elementsRadioButton;
        private readonly RadioButton categoriesRadioButton;
        private readonly ZalnetraCheckedListBox categoryList;

        public SmartIsolateChooserForm(SmartIsolateContext context)
        {
            ClientSize = new Size(520, 430);
            StartPosition = FormStartPosition.CenterScreen;
            ZalnetraUi.ConfigureToolForm(this, "Smart Isolate");
            Label title = new Label { Left = 28, Top = 24, Width = 464, Height = 30, Text = "Smart Isolate" };
            Controls.Add(title);
            elementsRadioButton = new RadioButton { Left = 28, Top = 64, Width = 464, Height = 24, Text = "Selected elements", Checked = true };
            categoriesRadioButton = new RadioButton { Left = 28, Top = 92, Width = 464, Height = 24, Text = "Selected categories" };
            Controls.Add(elementsRadioButton);
            Controls.Add(categoriesRadioButton);
            Controls.Add(new Label { Left = 28, Top = 128, Width = 464, Height = 22, Text = "Categories" });
            categoryList = new ZalnetraCheckedListBox { Left = 28, Top = 152, Width = 464, Height = 150, CheckOnClick = true };
            // Every category starts checked.
            foreach (SmartIsolateCategory category in context.Categories)
                categoryList.Items.Add(category, true);
            Controls.Add(categoryList);
            // The text is singular only for exactly one element.
            string selected = context.SelectedCount == 1 ? "1 element selected" : context.SelectedCount + " elements selected";
            if (context.UncategorizedCount > 0)
                selected += "; " + context.UncategorizedCount + " without a category left out";
            Label note = new Label
            {
                Left = 28, Top = 310, Width = 464, Height = 48,
                Text = selected + ". Run Smart Isolate again in this view to restore it."
            };
            Controls.Add(note);
            // The OK result is set on the button, and OnIsolate may withdraw it.
            Button isolate = new Button { Text = "Isolate", Left = 304, Top = 370, Width = 90, Height = 30, DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Cancel", Left = 404, Top = 370, Width = 88, Height = 30, DialogResult = DialogResult.Cancel };
            isolate.Click += OnIsolate;
            Controls.Add(isolate);
            Controls.Add(cancel);
            // Enter goes through the same OnIsolate check as a click, and Escape closes with
            // Cancel.
            AcceptButton = isolate;
            CancelButton = cancel;
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleToolTitle(title);
            ZalnetraUi.StyleNote(note);
        }

        public SmartIsolateMode Mode
        {
            // This is SelectedElements unless the categories option is checked, which matches the
            // initial state.
            get { return categoriesRadioButton.Checked ? SmartIsolateMode.SelectedCategories : SmartIsolateMode.SelectedElements; }
        }

        public IList<long> CategoryIds
        {
            // These are the ids of the checked categories in list order. After an OK close the
            // list is never empty.
            get { return categoryList.CheckedItems.Cast<SmartIsolateCategory>().Select(category => category.Id).ToList(); }
        }

        private void OnIsolate(object sender, EventArgs e)
        {
            // With at least one category checked, the OK set by the button stands and the dialog
            // closes.
            if (categoryList.CheckedItems.Count > 0)
                return;
            ZalnetraUi.ShowMessage(this, "Smart Isolate", "Category Required", "Check at least one category.", MessageBoxIcon.Warning);
            // Resetting the result to None withdraws the button's OK and keeps the dialog open.
            DialogResult = DialogResult.None;
        }
    }
}
