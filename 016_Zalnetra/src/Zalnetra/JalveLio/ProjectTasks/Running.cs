/*
 * Builds a WinForms window for browsing a script library, plus the small dialogs it opens. TaskUi
 * creates controls and table layouts that share margins and docking, wraps button actions so that
 * any thrown exception appears in a text dialog, and Configure sizes a form and fits its body
 * below a header. TaskDialogForm keeps TaskUi.OpenDialogs matched to the dialogs currently shown.
 * TasksForm lists the library's packages, filtered by the search text, and tracks checked rows
 * through TaskChecks. It never changes the library itself: it raises Requested and RemoveRequested
 * with the library revision and scope, and the host answers through SetLibrary, SetBusy and
 * Report.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;

namespace Zalnetra.JalveLio.ProjectTasks {
  internal static class TaskUi {
    /// <summary>
    /// Raised when a TaskDialogForm is first shown and lowered once when it closes or is disposed,
    /// so it counts the dialogs currently on screen.
    /// </summary>
    internal static int OpenDialogs;

    internal static ComboBox Combo(params string[] values) {
      var box = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(4, 8, 4, 8) };
      box.Items.AddRange(values);
      // With no values the box has no selection and SelectedIndex stays -1.
      if (values.Length != 0) box.SelectedIndex = 0;
      return box;
    }

    internal static Button Button(string text, Action action) {
      var result = new Button { Text = text, Dock = DockStyle.Fill, Margin = new Padding(4, 8, 4, 8) };
      // Exceptions from the action stop here and appear in a dialog owned by the button's form, so
      // handlers report user mistakes by throwing an exception with a readable message.
      result.Click += delegate {
        try { action(); }
        catch (Exception exception) { using (var dialog = new TaskTextForm("Task error", exception.Message, null)) dialog.ShowDialog(result.FindForm()); }
      };
      return result;
    }

    internal static Label Label(string text) { return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = true, Margin = new Padding(4) }; }

    internal static TableLayoutPanel Row(params Control[] controls) {
      var panel = new TableLayoutPanel { ColumnCount = controls.Length, RowCount = 1, Dock = DockStyle.Fill, Margin = Padding.Empty };
      panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      for (var i = 0; i < controls.Length; i++) {
        // Columns share the width equally; four controls get 25 percent each.
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0F / controls.Length));
        panel.Controls.Add(controls[i], i, 0);
      }
      return panel;
    }

    internal static TableLayoutPanel Grid(params float[] heights) {
      var panel = new TableLayoutPanel { ColumnCount = 1, RowCount = heights.Length, Padding = new Padding(16), Margin = Padding.Empty, AutoScroll = true };
      panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      // A negative height means the row fills the leftover space, and any other value is a pixel
      // height. For example, Grid(-1, 48) gives a stretching text row above a 48-pixel button row.
      foreach (var height in heights) panel.RowStyles.Add(new RowStyle(height < 0 ? SizeType.Percent : SizeType.Absolute, height < 0 ? 100 : height));
      return panel;
    }

    internal static Control FieldRow(string label, Control value) {
      return new TableLayoutPanel {
        ColumnCount = 2, RowCount = 1, Dock = DockStyle.Fill, Margin = Padding.Empty,
        ColumnStyles = { new ColumnStyle(SizeType.Absolute, 208), new ColumnStyle(SizeType.Percent, 100) }, RowStyles = { new RowStyle(SizeType.Percent, 100) },
        Controls = { { Label(label), 0, 0 }, { value, 1, 0 } }
      };
    }

    /// <summary>
    /// Order matters here: the size is set before the header is stretched, the body is added before
    /// the layout hook is attached, and layout runs once at once so the body has bounds before the
    /// first Layout event.
    /// </summary>
    internal static void Configure(Form form, string title, Control body, System.Drawing.Size size, System.Drawing.Size minimum) {
      form.ClientSize = size; form.MinimumSize = minimum; form.StartPosition = FormStartPosition.CenterParent;
      Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(form, title + " | 0.1.4", true);
      Control header = form.Controls["__zentanorHeader"];
      header.SetBounds(8, 8, form.ClientSize.Width - 16, header.Height);
      form.Controls.Add(body); body.BringToFront();
      Action layout = delegate {
        // Leaves an 8-pixel margin on the left, right and bottom, with the top edge at the
        // header's bottom. Math.Max keeps both sizes at least 1 on a tiny form; for example, a
        // 1088x800 client area with the header bottom at 60 gives (8, 60, 1072, 732).
        var wanted = new System.Drawing.Rectangle(8, header.Bottom, Math.Max(1, form.ClientSize.Width - 16), Math.Max(1, form.ClientSize.Height - header.Bottom - 8));
        // Bounds are assigned only when they differ, so a layout pass with nothing changed does
        // not set them again.
        if (body.Bounds != wanted) body.Bounds = wanted;
      };
      form.Layout += delegate { layout(); };
      layout();
      Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(form);
      Rocks.ArrayFamilyByPath.ZalnetraUi.UseMonochromeText(form);
    }

    internal static string ChooseFile(IWin32Window owner, string filter) {
      // Returns null when the user cancels; every caller treats null as nothing to do.
      using (var dialog = new OpenFileDialog { Filter = filter, CheckFileExists = true }) return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : null;
    }
  }

  internal abstract class TaskDialogForm : Form {
    /// <summary>
    /// The flag lets the counter drop at most once, even though both OnFormClosed and Dispose try
    /// to lower it. A form disposed without ever being shown does not lower it at all.
    /// </summary>
    bool counted;
    protected override void OnShown(EventArgs args) { if (!counted) { counted = true; TaskUi.OpenDialogs++; } base.OnShown(args); }
    protected override void OnFormClosed(FormClosedEventArgs args) { if (counted) { counted = false; TaskUi.OpenDialogs--; } base.OnFormClosed(args); }
    protected override void Dispose(bool disposing) { if (counted) { counted = false; TaskUi.OpenDialogs--; } base.Dispose(disposing); }
  }

  internal sealed class TaskTextForm : TaskDialogForm {
    internal TaskTextForm(string title, string text, string confirm) {
      var rows = TaskUi.Grid(-1, 48);
      var box = new TextBox { Text = text, Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, WordWrap = false };
      rows.Controls.Add(box, 0, 0);
      // Close reports Cancel. The extra button exists only when confirm text is given, and it
      // reports OK, which Remove checks for. Because Close is the CancelButton, Escape also closes
      // the dialog.
      var close = TaskUi.Button("Close", delegate { DialogResult = DialogResult.Cancel; Close(); });
      if (confirm == null) rows.Controls.Add(TaskUi.Row(close), 0, 1);
      else rows.Controls.Add(TaskUi.Row(TaskUi.Button(confirm, delegate { DialogResult = DialogResult.OK; Close(); }), close), 0, 1);
      CancelButton = close;
      TaskUi.Configure(this, title, rows, new System.Drawing.Size(880, 600), new System.Drawing.Size(640, 400));
    }
  }

  internal sealed class TaskEditor : TaskDialogForm {
    readonly TaskPackage draft;
    internal TaskPackage Value { get; private set; }
    readonly TextBox name = new TextBox();
    readonly TextBox description = new TextBox();
    internal TaskEditor(TaskPackage source) {
      // Edits happen on a copy, so Cancel leaves the caller's package untouched, and Value stays
      // null unless Save finishes.
      draft = source.Copy(); name.Text = draft.Name; description.Text = draft.Description;
      var rows = TaskUi.Grid(48, 32, -1, 48, 48);
      rows.Controls.Add(TaskUi.FieldRow("Script name", name), 0, 0);
      rows.Controls.Add(TaskUi.Label("Description"), 0, 1);
      description.Multiline = true; description.ScrollBars = ScrollBars.Vertical;
      rows.Controls.Add(description, 0, 2);
      rows.Controls.Add(TaskUi.Label(draft.Engine + " | " + draft.Version + " | " + draft.Files.Count + " bundled files"), 0, 3);
      rows.Controls.Add(TaskUi.Row(TaskUi.Button("Save script", Save), TaskUi.Button("Cancel", delegate { DialogResult = DialogResult.Cancel; Close(); })), 0, 4);
      foreach (var control in new Control[] { name, description }) { control.Dock = DockStyle.Fill; control.Margin = new Padding(4, 8, 4, 8); }
      TaskUi.Configure(this, "Script details", rows, new System.Drawing.Size(720, 480), new System.Drawing.Size(640, 400));
    }
    void Save() {
      // Value is set only after Validate succeeds. If Validate throws, the button wrapper shows
      // the message and the dialog stays open.
      draft.Name = name.Text.Trim(); draft.Description = description.Text; draft.Validate(); Value = draft;
      DialogResult = DialogResult.OK; Close();
    }
  }

  internal sealed class TasksForm : Form {
    readonly ComboBox scope = TaskUi.Combo("Save to project", "Keep it local");
    readonly ComboBox selection = TaskUi.Combo("Current selection", "Pick elements", "Pick area");
    readonly TextBox search = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(4, 8, 4, 8) };
    readonly DataGridView grid = new DataGridView();
    readonly TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    readonly Label info = TaskUi.Label("");
    /// <summary>
    /// Only buttons built through Action land here for SetBusy to disable; Refresh, Cancel run and
    /// Close stay usable during a run.
    /// </summary>
    readonly List<Control> actions = new List<Control>();
    readonly TaskChecks checks = new TaskChecks();
    /// <summary>
    /// Set only by SetBusy. While true, it blocks check changes, dropping and pasting files, scope
    /// changes and closing the form.
    /// </summary>
    bool busy;
    TaskLibrary library = TaskStorage.Empty();
    /// <summary>
    /// Row i of the grid always shows visible[i]; painting, clicking, the Space key and Selected
    /// all rely on this.
    /// </summary>
    List<TaskPackage> visible = new List<TaskPackage>();
    /// <summary>
    /// Arguments: the action name, a package copy or null, the library revision, and whether the
    /// local scope is chosen.
    /// </summary>
    internal event Action<string, TaskPackage, string, bool> Requested;
    internal event Action<IList<string>, string, bool> RemoveRequested;
    internal bool Personal { get { return scope.SelectedIndex == 1; } }
    internal string SelectionRoute { get { return Convert.ToString(selection.SelectedItem); } }
    internal TasksForm() {
      var rows = TaskUi.Grid(48, 48, 48, -1, 96, 48, 48);
      rows.Controls.Add(TaskUi.Row(scope, search, TaskUi.Button("Refresh", delegate { Send("Refresh", null); })), 0, 0);
      rows.Controls.Add(TaskUi.Row(Action("Add script", Add), Action("Paste script", Paste), Action("Update file", UpdateTask), Action("Remove checked", Remove)), 0, 1);
      rows.Controls.Add(TaskUi.Row(Action("Edit name", Edit), Action("Export script", Export), TaskUi.Label("Selection"), selection), 0, 2);
      grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = grid.AllowUserToResizeRows = false; grid.RowHeadersVisible = false;
      grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = true; grid.AllowUserToOrderColumns = true; grid.ScrollBars = ScrollBars.Both;
      foreach (var header in new[] { "", "Script", "Version", "Engine", "Revit", "Files" }) grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, Width = header == "" ? 32 : header == "Script" ? 320 : 112, SortMode = DataGridViewColumnSortMode.NotSortable });
      grid.Columns[0].Frozen = true; grid.Columns[0].Resizable = DataGridViewTriState.False; grid.RowTemplate.Height = 32;
      grid.CellPainting += PaintCheck; grid.CellMouseClick += ClickCheck;
      grid.KeyDown += delegate(object sender, KeyEventArgs e) {
        // Space with no Ctrl or Alt is consumed even while busy, so the grid never gets its
        // default Space handling.
        if (e.KeyCode != Keys.Space || e.Control || e.Alt) return;
        e.Handled = e.SuppressKeyPress = true;
        if (busy) return;
        // The index range check drops rows that have no matching entry in visible.
        checks.ToggleRows(grid.SelectedRows.Cast<DataGridViewRow>().Where(r => r.Index >= 0 && r.Index < visible.Count).Select(r => visible[r.Index]));
        RefreshChecks();
      };
      rows.Controls.Add(grid, 0, 3);
      rows.Controls.Add(log, 0, 4);
      rows.Controls.Add(info, 0, 5);
      rows.Controls.Add(TaskUi.Row(Action("Run selected script", delegate { Send("Run", Selected()); }), TaskUi.Button("Cancel run", delegate { Send("Cancel", null); }), TaskUi.Button("Close", Close)), 0, 6);
      // Switching scope clears the library and checks, shows an empty list, and asks the host to
      // refresh for the new scope.
      scope.SelectedIndexChanged += delegate { if (!busy) { library = TaskStorage.Empty(); checks.Reset(); Display(); Send("Refresh", null); } };
      search.TextChanged += delegate { Display(); };
      // Closing during a run is refused and turned into a Cancel request; settings are saved only
      // on a close that goes ahead.
      FormClosing += delegate(object sender, FormClosingEventArgs args) { if (busy) { args.Cancel = true; Send("Cancel", null); return; } SaveSettings(); };
      AllowDrop = true;
      DragEnter += delegate(object sender, DragEventArgs e) { e.Effect = ((!busy && e.Data.GetDataPresent(DataFormats.FileDrop)) ? DragDropEffects.Copy : DragDropEffects.None); };
      DragDrop += delegate(object sender, DragEventArgs e) { if (!busy) ImportFiles((string[])e.Data.GetData(DataFormats.FileDrop)); };
      KeyPreview = true;
      KeyDown += delegate(object sender, KeyEventArgs e) {
        // Ctrl+V inside a TextBox is left to the TextBox. Errors from this paste path go to the
        // log, because it bypasses the button wrapper.
        if (!e.Control || e.KeyCode != Keys.V || ActiveControl is TextBox || busy) return;
        e.Handled = e.SuppressKeyPress = true;
        try { Paste(); } catch (Exception exception) { Report(exception.Message); }
      };
      TaskUi.Configure(this, "BRIVOTO Scripts", rows, new System.Drawing.Size(1088, 800), new System.Drawing.Size(880, 680));
      grid.EnableHeadersVisualStyles = false;
      grid.BackgroundColor = grid.DefaultCellStyle.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground;
      grid.DefaultCellStyle.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;
      grid.ColumnHeadersDefaultCellStyle.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.PanelBackground;
      grid.ColumnHeadersDefaultCellStyle.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;
      // If LoadSettings changes the scope, the Refresh it triggers reaches no handler, since
      // nothing can subscribe before the constructor returns.
      LoadSettings(); RefreshChecks();
    }

    /// <summary>
    /// Centers a 16x16 box in the given bounds; a 32x32 cell at the origin gives (8, 8, 16, 16).
    /// </summary>
    static System.Drawing.Rectangle Glyph(System.Drawing.Rectangle bounds) { return new System.Drawing.Rectangle(bounds.Left + (bounds.Width - 16) / 2, bounds.Top + (bounds.Height - 16) / 2, 16, 16); }
    void PaintCheck(object sender, DataGridViewCellPaintingEventArgs e) {
      if (e.ColumnIndex != 0) return;
      e.PaintBackground(e.ClipBounds, true);
      // The header box shows a tick only when at least one script is shown and every shown script
      // is checked.
      var selected = e.RowIndex < 0 ? visible.Count > 0 && visible.All(t => checks.Checked.Contains(t.Id)) : e.RowIndex < visible.Count && checks.Checked.Contains(visible[e.RowIndex].Id);
      var box = Glyph(e.CellBounds);
      using (var pen = new System.Drawing.Pen(Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary)) {
        e.Graphics.DrawRectangle(pen, box);
        // Two line segments draw the tick mark inside the box.
        if (selected) { e.Graphics.DrawLine(pen, box.Left + 3, box.Top + 8, box.Left + 7, box.Top + 12); e.Graphics.DrawLine(pen, box.Left + 7, box.Top + 12, box.Right - 2, box.Top + 3); }
      }
      e.Handled = true;
    }
    void ClickCheck(object sender, DataGridViewCellMouseEventArgs e) {
      if (busy || e.Button != MouseButtons.Left || e.ColumnIndex != 0) return;
      // The mouse position is relative to the cell, so the glyph is worked out in a cell-sized
      // rectangle at the origin, and clicks outside the box are ignored.
      var height = e.RowIndex < 0 ? grid.ColumnHeadersHeight : grid.Rows[e.RowIndex].Height;
      if (!Glyph(new System.Drawing.Rectangle(0, 0, grid.Columns[0].Width, height)).Contains(e.X, e.Y)) return;
      // Clicking the header box checks every shown script, or unchecks them all if all are already
      // checked.
      if (e.RowIndex < 0) checks.All(visible, !visible.All(t => checks.Checked.Contains(t.Id)));
      else if (e.RowIndex < visible.Count) checks.Toggle(visible, e.RowIndex, (ModifierKeys & Keys.Shift) != 0);
      RefreshChecks();
    }
    void RefreshChecks() {
      // Update repaints the invalidated check column at once instead of waiting for the next paint
      // message.
      grid.InvalidateColumn(0); grid.Update();
      info.Text = checks.Checked.Count + " checked | " + visible.Count + " shown | " +
        (Personal ? "Local scripts stay on this device." : "Project scripts travel with the saved/synchronized model.");
    }
    Button Action(string text, Action action) { var result = TaskUi.Button(text, action); actions.Add(result); return result; }
    /// <summary>
    /// Returns a copy, so changes made by the editor or update steps never touch the package held
    /// in the library.
    /// </summary>
    TaskPackage Selected() { if (grid.CurrentRow == null || grid.CurrentRow.Index < 0 || grid.CurrentRow.Index >= visible.Count) throw new InvalidOperationException("Select a script first."); return visible[grid.CurrentRow.Index].Copy(); }
    void Send(string action, TaskPackage task) { if (Requested != null) Requested(action, task, library.Revision, Personal); }
    internal void SetLibrary(TaskLibrary value) { library = value; checks.Reset(); Display(); }
    internal void SetBusy(bool value) { busy = value; scope.Enabled = selection.Enabled = !value; foreach (var control in actions) control.Enabled = !value; }
    /// <summary>
    /// Once the log passes 24000 characters, only the last 16000 are kept before the new line is
    /// appended.
    /// </summary>
    internal void Report(string text) { if (log.TextLength > 24000) log.Text = log.Text.Substring(log.TextLength - 16000); log.AppendText(text + Environment.NewLine); }
    void Display() {
      // Remembers the current script's Id so the cursor can be put back after the rows are
      // rebuilt.
      var selected = grid.CurrentRow != null && grid.CurrentRow.Index >= 0 && grid.CurrentRow.Index < visible.Count ? visible[grid.CurrentRow.Index].Id : null;
      var query = search.Text;
      // Matches case-insensitive substrings of the name, so an empty search shows everything, and
      // sorts by name in the current culture, ignoring case.
      visible = library.Tasks.Where(t => t.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
      grid.Rows.Clear();
      foreach (var task in visible) grid.Rows.Add("", task.Name, task.Version, task.Engine, task.MinimumRevit + "–" + task.MaximumRevit, task.Files.Count);
      // If the earlier current script is now filtered out, the grid keeps whatever current cell it
      // picks by default.
      var index = visible.FindIndex(t => t.Id == selected); if (index >= 0) grid.CurrentCell = grid.Rows[index].Cells[1];
      RefreshChecks();
    }
    void Add() { var path = TaskUi.ChooseFile(this, "Scripts|*.py;*.dyn;*.prctask"); if (path != null) ImportFiles(new[] { path }); }
    void Paste() { if (!Clipboard.ContainsFileDropList()) throw new InvalidOperationException("Copy a script file in File Explorer, then choose Paste script."); ImportFiles(Clipboard.GetFileDropList().Cast<string>().ToArray()); }
    void ImportFiles(string[] paths) {
      try {
        // Errors are shown here rather than passed on, because drag-drop also reaches this method
        // and has no button wrapper.
        if (paths == null || paths.Length != 1) throw new InvalidOperationException("Add one script or script bundle at a time.");
        // A script whose Id is already in the library is refused. A new one goes through the
        // editor and is sent as Save only if the editor saves.
        var task = TaskPackage.Import(paths[0]); if (library.Tasks.Any(t => t.Id == task.Id)) throw new InvalidOperationException("This script already exists. Use Update file."); Edit(task);
      } catch (Exception exception) { using (var dialog = new TaskTextForm("Script not added", exception.Message, null)) dialog.ShowDialog(this); }
    }
    void Edit() { Edit(Selected()); }
    void Edit(TaskPackage task) { using (var dialog = new TaskEditor(task)) if (dialog.ShowDialog(this) == DialogResult.OK) Send("Save", dialog.Value); }
    void UpdateTask() {
      var existing = Selected(); var path = TaskUi.ChooseFile(this, "Scripts|*.py;*.dyn;*.prctask"); if (path == null) return;
      var imported = TaskPackage.Import(path);
      // A bundle replaces the whole package but keeps the existing Id and Name.
      if (Path.GetExtension(path).Equals(".prctask", StringComparison.OrdinalIgnoreCase)) { imported.Id = existing.Id; imported.Name = existing.Name; Edit(imported); return; }
      // For a single script file, the old entry file is removed, and the entry and engine come
      // from the import.
      existing.Files.RemoveAll(f => string.Equals(f.Path, existing.Entry, StringComparison.OrdinalIgnoreCase)); existing.Entry = imported.Entry; existing.Engine = imported.Engine;
      // Any existing file at the new entry path is dropped before the imported files are added, so
      // the entry path appears once.
      existing.Files.RemoveAll(f => string.Equals(f.Path, imported.Entry, StringComparison.OrdinalIgnoreCase)); existing.Files.AddRange(imported.Files);
      // Raises the build number and drops the revision: "1.2.3" becomes "1.2.4", and "1.2", whose
      // build is -1, becomes "1.2.1". A malformed version throws, and the button wrapper shows the
      // message.
      var version = new Version(existing.Version); existing.Version = version.Major + "." + version.Minor + "." + (Math.Max(0, version.Build) + 1); Edit(existing);
    }
    void Remove() {
      // The Ids come from the whole library, so checked scripts hidden by the search are removed
      // too.
      var ids = library.Tasks.Where(t => checks.Checked.Contains(t.Id)).Select(t => t.Id).ToList(); if (ids.Count == 0) throw new InvalidOperationException("Check the scripts to remove.");
      using (var confirm = new TaskTextForm("Remove scripts", "Remove " + ids.Count + " checked scripts from this library?\r\nExisting model changes remain.", "Remove checked"))
        if (confirm.ShowDialog(this) == DialogResult.OK && RemoveRequested != null) RemoveRequested(ids, library.Revision, Personal);
    }
    void Export() {
      var task = Selected();
      using (var dialog = new SaveFileDialog { Filter = "ZENTANOR script bundle|*.prctask", FileName = "script.prctask", OverwritePrompt = true }) {
        // Writes the bytes Codec.Write produces for a copy of the current script.
        if (dialog.ShowDialog(this) == DialogResult.OK) { Codec.WriteAtomic(dialog.FileName, Codec.Write(task)); Report("Script bundle exported."); }
      }
    }
    void LoadSettings() {
      try {
        var path = Path.Combine(TaskStorage.Root, "ui.txt");
        if (!File.Exists(path)) return;
        var lines = File.ReadAllLines(path);
        // The first line of ui.txt holds the selection route and the second holds the scope text;
        // values that match no item are ignored.
        if (lines.Length >= 1 && selection.Items.Contains(lines[0])) selection.SelectedItem = lines[0];
        if (lines.Length >= 2 && scope.Items.Contains(lines[1])) scope.SelectedItem = lines[1];
      } catch (IOException) { }
    }
    void SaveSettings() {
      // Writes the same two-line format that LoadSettings reads; I/O failures are ignored, as they
      // are when loading.
      try { Codec.WriteAtomic(Path.Combine(TaskStorage.Root, "ui.txt"), Encoding.UTF8.GetBytes(SelectionRoute + Environment.NewLine + Convert.ToString(scope.SelectedItem))); }
      catch (IOException) { }
    }
  }

}
