/*
 * Shows the modal window in which the user picks which marked views to place and on which sheet.
 * Two radio groups drive it: one loads either the selected marks or all marks from the context
 * into a checked list, the other limits the sheet drop-down to the current sheet or to the other
 * sheets. Every change runs RefreshSheets, which keeps only sheets that accept all checked views
 * and enables Place only when a view and a sheet are chosen. PlaceClick records the views and
 * sheet for the caller and closes with OK. The two radio choices are saved when the window closes
 * and restored on the next open; two layout helpers place the body below the header and size the
 * action buttons equally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.SheetStage
{
    internal sealed class SheetStageWindow : Form
    {
        private readonly SheetStageContext context;
        /// <summary>
        /// Set only by PlaceClick, so they are meaningful only after the window returns OK.
        /// </summary>
        internal List<ViewChoice> ChosenViews { get; private set; }
        internal ViewSheet Destination { get; private set; }

        private readonly RadioButton selectedMode = new RadioButton { Text = "Selected marks", Dock = DockStyle.Fill };
        private readonly RadioButton allMode = new RadioButton { Text = "All marks in source view", Dock = DockStyle.Fill };
        private readonly RadioButton currentSheet = new RadioButton { Text = "Current sheet", Dock = DockStyle.Fill };
        private readonly RadioButton anotherSheet = new RadioButton { Text = "Another sheet", Dock = DockStyle.Fill };
        /// <summary>
        /// With CheckOnClick false, the user must click the checkbox itself, which lets the
        /// ItemCheck handler refuse views that are already placed.
        /// </summary>
        private readonly ZalnetraCheckedListBox views = new ZalnetraCheckedListBox { Dock = DockStyle.Fill, CheckOnClick = false };
        private readonly ComboBox sheets = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Label details = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Button selectAvailable = new Button { Text = "Select available", Dock = DockStyle.Fill };
        private readonly Button clear = new Button { Text = "Clear", Dock = DockStyle.Fill };
        private readonly Button place = new Button { Text = "Place views", Dock = DockStyle.Fill };
        private readonly Button close = new Button { Text = "Close", Dock = DockStyle.Fill };

        internal SheetStageWindow(SheetStageContext source)
        {
            context = source;
            ClientSize = new Size(840, 620); MinimumSize = new Size(760, 560); StartPosition = FormStartPosition.CenterScreen;
            ZalnetraUi.ConfigureToolForm(this, "Easy Place Views 0.01.4");
            var body = new TableLayoutPanel { ColumnCount = 1, RowCount = 7, Padding = new Padding(24), Margin = Padding.Empty, BackColor = ZalnetraUi.PanelBackground };
            // Seven rows from top: header 40, mark modes 88, list caption 32, view list taking the
            // rest, sheet location 80, details 32, buttons 48.
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); int[] rows = { 40, 88, 32 }; foreach (int h in rows) body.RowStyles.Add(new RowStyle(SizeType.Absolute, h)); body.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); body.RowStyles.Add(new RowStyle(SizeType.Absolute, 80)); body.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); body.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            body.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = "Source view: " + context.SourceView.Name + (context.CurrentSheet == null ? "" : "    |    Sheet: " + context.CurrentSheet.SheetNumber), ForeColor = ZalnetraUi.TextPrimary }, 0, 0);

            var sources = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty };
            sources.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); sources.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); sources.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); sources.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Each pair of radio buttons sits in its own panel, so the mark mode and the sheet
            // mode are two independent groups.
            sources.Controls.Add(selectedMode, 0, 0); sources.Controls.Add(allMode, 1, 0); sources.Controls.Add(Note("Use only section/detail marks selected in the activated source view."), 0, 1); sources.Controls.Add(Note("Find section/detail marks in this viewport's source view; choose from the list."), 1, 1);
            body.Controls.Add(sources, 0, 1);
            body.Controls.Add(Note("Views to place   |   Click the checkbox to include a view. Already placed views stay listed for reference."), 0, 2);
            views.Margin = new Padding(0, 0, 0, 8); views.IntegralHeight = false; views.BackColor = ZalnetraUi.InputBackground; views.ForeColor = ZalnetraUi.TextPrimary; views.BorderStyle = BorderStyle.FixedSingle; body.Controls.Add(views, 0, 3);

            var location = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty };
            location.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); location.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); location.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); location.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            location.Controls.Add(currentSheet, 0, 0); location.Controls.Add(anotherSheet, 1, 0); location.Controls.Add(sheets, 0, 1); location.SetColumnSpan(sheets, 2);
            body.Controls.Add(location, 0, 4);
            details.ForeColor = ZalnetraUi.TextSecondary; body.Controls.Add(details, 0, 5);
            var actions = SheetStageWindowLayout.Actions(selectAvailable, clear, place, close); body.Controls.Add(actions, 0, 6);
            // Margins are cleared for every direct child, then the list and sheet spacing is set
            // again because the loop overwrote it.
            foreach (Control control in body.Controls) control.Margin = Padding.Empty;
            views.Margin = new Padding(0, 0, 0, 8); sheets.Margin = new Padding(0, 4, 0, 8);
            Controls.Add(body); ZalnetraUi.ApplyFonts(this); SheetStageWindowLayout.Attach(this, body);

            // Switching mode reloads the list from the context, which runs only for the button
            // that becomes checked.
            selectedMode.CheckedChanged += (_, __) => { if (selectedMode.Checked) Populate(context.Selected); };
            allMode.CheckedChanged += (_, __) => { if (allMode.Checked) Populate(context.All); };
            currentSheet.CheckedChanged += (_, __) => RefreshSheets(); anotherSheet.CheckedChanged += (_, __) => RefreshSheets();
            // Unplaced items cannot be checked; the refresh is posted with BeginInvoke because
            // CheckedItems does not yet show the new state while ItemCheck is being handled.
            views.ItemCheck += (sender, args) => { var choice = views.Items[args.Index] as ViewChoice; if (choice == null || choice.State != "Not placed") args.NewValue = CheckState.Unchecked; if (IsHandleCreated) BeginInvoke(new Action(RefreshSheets)); };
            // Checks every item whose State is "Not placed"; placed items stay unchecked.
            selectAvailable.Click += (_, __) => { for (int i = 0; i < views.Items.Count; i++) if (((ViewChoice)views.Items[i]).State == "Not placed") views.SetItemChecked(i, true); RefreshSheets(); };
            clear.Click += (_, __) => { for (int i = 0; i < views.Items.Count; i++) views.SetItemChecked(i, false); RefreshSheets(); };
            place.Click += PlaceClick; close.Click += (_, __) => { DialogResult = DialogResult.Cancel; Close(); };
            // The current radio states are saved whenever the window closes, whether by Place,
            // Close or Cancel.
            FormClosed += (_, __) => new SheetStagePreferences { PreferAllMarks = allMode.Checked, PreferAnotherSheet = anotherSheet.Checked }.Save();
            CancelButton = close;
            var remembered = SheetStagePreferences.Load();
            currentSheet.Enabled = context.CurrentSheet != null;
            // These defaults run after the handlers are attached, so checking a radio button here
            // fills the list and the sheet drop-down; without a current sheet the other-sheet mode
            // is forced.
            if (context.CurrentSheet != null && !remembered.PreferAnotherSheet) currentSheet.Checked = true; else anotherSheet.Checked = true;
            // Selected-marks mode is used only when marks were selected and all-marks was not the
            // saved preference.
            if (context.Selected.Count > 0 && !remembered.PreferAllMarks) selectedMode.Checked = true; else allMode.Checked = true;
            RefreshSheets();
        }

        private static Label Note(string message)
        {
            return new Label { Text = message, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = ZalnetraUi.TextSecondary, AutoEllipsis = true };
        }

        private void Populate(IEnumerable<ViewChoice> choices)
        {
            views.Items.Clear();
            // In selected-marks mode, unplaced views start checked; in all-marks mode, the list
            // starts with nothing checked.
            foreach (var choice in choices) views.Items.Add(choice, selectedMode.Checked && choice.State == "Not placed");
            RefreshSheets();
        }

        /// <summary>
        /// Rebuilds the sheet list from the checked views and mode, keeps the earlier sheet when it
        /// is still listed, and updates the Place button and summary.
        /// </summary>
        private void RefreshSheets()
        {
            if (IsDisposed) return;
            var chosen = views.CheckedItems.Cast<ViewChoice>().ToList();
            var formerSheet = sheets.SelectedItem as SheetChoice;
            sheets.Items.Clear();
            // Current-sheet mode lists only the current sheet; otherwise every sheet except the
            // current one is listed.
            IEnumerable<SheetChoice> candidates = (currentSheet.Checked && context.CurrentSheet != null)
                ? context.Sheets.Where(s => s.Sheet.Id.Equals(context.CurrentSheet.Id))
                : context.Sheets.Where(s => context.CurrentSheet == null || !s.Sheet.Id.Equals(context.CurrentSheet.Id));
            foreach (var option in candidates)
                if (chosen.All(c => Viewport.CanAddViewToSheet(context.Document, option.Sheet.Id, c.View.Id))) sheets.Items.Add(option);
            // The earlier sheet is found again by element id, so its selection survives rebuilding
            // the list; otherwise the first sheet, or none, is selected.
            int former = formerSheet == null ? -1 : sheets.Items.Cast<SheetChoice>().ToList().FindIndex(s => s.Sheet.Id.Equals(formerSheet.Sheet.Id));
            sheets.SelectedIndex = former >= 0 ? former : (sheets.Items.Count > 0 ? 0 : -1);
            // In current-sheet mode the drop-down shows its single sheet but stays disabled.
            sheets.Enabled = anotherSheet.Checked;
            place.Enabled = chosen.Count > 0 && sheets.SelectedItem != null;
            details.Text = chosen.Count + " selected  |  " + context.Unresolved + " marks could not be matched safely  |  " + sheets.Items.Count + " compatible sheets";
        }

        private void PlaceClick(object sender,EventArgs args)
        {
            // Checks again that a view and a sheet are chosen before returning OK; otherwise the
            // click does nothing.
            ChosenViews=views.CheckedItems.Cast<ViewChoice>().ToList(); var chosen=sheets.SelectedItem as SheetChoice;
            if(ChosenViews.Count==0||chosen==null) return; Destination=chosen.Sheet; DialogResult=DialogResult.OK; Close();
        }
    }

    internal static class SheetStageWindowLayout
    {
        /// <summary>
        /// Places the body inside the form's client area below a header control looked up by name,
        /// and repeats this on each form layout.
        /// </summary>
        internal static void Attach(Form form, TableLayoutPanel body)
        {
            bool arranging = false;
            Action layout = delegate
            {
                // Setting Bounds raises Layout again, and this flag stops that nested call from
                // recursing.
                if (arranging || form.IsDisposed) return; arranging = true;
                try
                {
                    // With no header the body starts at left 1 and top 48, so an 840×620 client
                    // area gives bounds 1, 48, 838, 571.
                    Control header = form.Controls["__zentanorHeader"]; int left = header == null ? 1 : Math.Max(1, header.Left); int top = header == null ? 48 : header.Bottom;
                    var bounds = new Rectangle(left, top, Math.Max(1, form.ClientSize.Width - 2 * left), Math.Max(1, form.ClientSize.Height - top - left));
                    if (body.Bounds != bounds) body.Bounds = bounds;
                }
                finally { arranging = false; }
            };
            form.Layout += delegate { layout(); }; body.BringToFront(); layout();
        }

        /// <summary>
        /// Builds one row with button columns and gap columns interleaved; the last gap column
        /// takes percent width and absorbs any leftover width.
        /// </summary>
        internal static TableLayoutPanel Actions(params Button[] buttons)
        {
            var row = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 1, ColumnCount = buttons.Length * 2, Margin = Padding.Empty };
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            for (int i = 0; i < buttons.Length; i++)
            {
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 1));
                row.ColumnStyles.Add(new ColumnStyle(i + 1 < buttons.Length ? SizeType.Absolute : SizeType.Percent, i + 1 < buttons.Length ? 8 : 100));
                buttons[i].Margin = Padding.Empty; row.Controls.Add(buttons[i], i * 2, 0);
            }
            bool arranging = false;
            row.Layout += delegate
            {
                if (arranging) return; arranging = true;
                // Button columns share the width left after the fixed gaps: four buttons in 792
                // pixels with 8-pixel gaps get (792 − 24) / 4 = 192 each.
                try { int spacers = buttons.Length > 1 ? (int)row.ColumnStyles[1].Width : 0; int buttonWidth = Math.Max(1, (row.ClientSize.Width - spacers * (buttons.Length - 1)) / buttons.Length); for (int i = 0; i < buttons.Length; i++) row.ColumnStyles[i * 2].Width = buttonWidth; }
                finally { arranging = false; }
            };
            return row;
        }
    }
}
