/*
 * Sets a Revit project's default viewport type, picked from a searchable list or taken from one
 * sampled viewport. Run loads saved preferences, gathers eligible types and opens
 * ViewportDefaultOptions in a loop. A Retry result means the user asked to sample a viewport: the
 * dialog closes, SetSample reads the sample, and a new dialog opens with the updated choice and
 * status. OK ends the loop, and ViewportDefaultChange.Apply then sets the default inside a
 * transaction group that is kept only if every check passes. After a change, the project and type
 * unique ids are written to a per-user XML file, so a later run can preselect the type when the
 * project has no default.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ComboBox = System.Windows.Forms.ComboBox;
using Form = System.Windows.Forms.Form;
using TextBox = System.Windows.Forms.TextBox;

namespace Zalnetra.ViewportDefault
{
    /// <summary>
    /// Combo box item pairing a type's UniqueId with its display name; ToString returns Name so the
    /// list shows names.
    /// </summary>
    internal sealed class ViewportTypeChoice
    {
        internal string Id; internal string Name;
        public override string ToString() { return Name; }
    }

    internal sealed class ViewportPreferences
    {
        /// <summary>
        /// Per-user settings path under the roaming application data folder, read by Load and
        /// written by Save.
        /// </summary>
        internal static string FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALNETRA", "ViewportDefault", "settings.xml");
        /// <summary>
        /// UniqueId of the project the stored Type belongs to; Run uses Type only when this matches
        /// the open project.
        /// </summary>
        internal string Project = "";
        internal string Type = "";
        /// <summary>
        /// Sampling request stored as its integer value; Run updates it after each successful
        /// sample.
        /// </summary>
        internal SampleRequest Method;
        /// <summary>
        /// Returns empty strings and Method at its zero value when the file is missing, unreadable
        /// or malformed, since FileNotFoundException and DirectoryNotFoundException are
        /// IOExceptions; a root element with another name also leaves these defaults.
        /// </summary>
        internal static ViewportPreferences Load()
        {
            ViewportPreferences p = new ViewportPreferences();
            try
            {
                XmlDocument x = new XmlDocument();
                x.Load(FileName);
                XmlElement e = x.DocumentElement;
                if (e != null && e.Name == "viewportDefault")
                {
                    p.Project = e.GetAttribute("project");
                    p.Type = e.GetAttribute("type");
                    int value;
                    // Only integers 0 to 2 are cast to the enum; anything else, such as "7" or
                    // "abc", falls back to Pick.
                    if (Int32.TryParse(e.GetAttribute("method"), out value) && value >= 0 && value <= 2) p.Method = (SampleRequest)value; else p.Method = SampleRequest.Pick;
                }
            }
            catch (IOException) {}
            catch (UnauthorizedAccessException) {}
            catch (XmlException) {}
            return p;
        }
        /// <summary>
        /// Overwrites the file with a single viewportDefault element; IO and permission errors are
        /// swallowed, so a settings problem does not fail the command after the project was already
        /// changed.
        /// </summary>
        internal void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                XmlDocument x = new XmlDocument();
                XmlElement e = x.CreateElement("viewportDefault");
                x.AppendChild(e);
                e.SetAttribute("project", Project);
                e.SetAttribute("type", Type);
                // Invariant culture keeps the stored number as plain digits whatever the user's
                // locale.
                e.SetAttribute("method", ((int)Method).ToString(System.Globalization.CultureInfo.InvariantCulture));
                x.Save(FileName);
            }
            catch (IOException) {}
            catch (UnauthorizedAccessException) {}
        }
    }

    /// <summary>
    /// Modal dialog whose DialogResult drives Run: OK with ChosenId means apply, Retry with Request
    /// means sample a viewport and reopen, and Cancel or closing the window means stop.
    /// </summary>
    internal sealed class ViewportDefaultOptions : Form
    {
        /// <summary>
        /// Set only by the sample buttons; the Set default button leaves it unchanged.
        /// </summary>
        internal SampleRequest Request { get; private set; }
        internal string ChosenId { get; private set; }
        private readonly ComboBox types; private readonly TextBox search; private readonly Button apply;

        /// <summary>
        /// chosenId is the UniqueId to preselect and may be null or missing from choices;
        /// sampleStatus is shown below the sample buttons.
        /// </summary>
        internal ViewportDefaultOptions(IList<ViewportTypeChoice> choices, string chosenId, string currentName, string sampleStatus)
        {
            types = new ComboBox { Name = "types", DropDownStyle = ComboBoxStyle.DropDownList };
            search = new TextBox { Name = "search" };
            // Rebuilds the list from the search text and keeps the current selection if it
            // survives the filter; on the first call nothing is selected yet, so chosenId is the
            // id restored.
            Action refresh = delegate
            {
                string id = types.SelectedItem == null ? chosenId : ((ViewportTypeChoice)types.SelectedItem).Id;
                types.BeginUpdate();
                types.Items.Clear();
                // Case-insensitive substring match on type names, in the order of choices.
                foreach (ViewportTypeChoice choice in choices.Where(c => c.Name.IndexOf(search.Text, StringComparison.CurrentCultureIgnoreCase) >= 0)) types.Items.Add(choice);
                int index = -1;
                for (int i = 0; i < types.Items.Count; i++) if (((ViewportTypeChoice)types.Items[i]).Id == id) { index = i; break; }
                types.SelectedIndex = index;
                // If the previous type was filtered out but exactly one match remains, that match
                // is selected, for example after typing a name only one type contains.
                if (index < 0 && types.Items.Count == 1) types.SelectedIndex = 0;
                types.EndUpdate();
                // apply is a field assigned later in the constructor; refresh is first called only
                // after that assignment.
                apply.Enabled = types.SelectedItem != null;
            };
            ClientSize = new Size(720, 360); MinimumSize = new Size(640, 408); StartPosition = FormStartPosition.CenterParent;
            Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this, "Viewport Default | v0.1.1");
            TableLayoutPanel inputs = new TableLayoutPanel
            {
                Name = "inputs", Left = 28, Top = 28, Width = 664, Height = 144, ColumnCount = 2, RowCount = 3,
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
            };
            inputs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F)); inputs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70F));
            for (int i = 0; i < 3; i++) inputs.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333333F));
            AddRow(inputs, 0, "Current default", new Label { Name = "current", Text = currentName, AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Height = 32 });
            AddRow(inputs, 1, "Search types", search);
            AddRow(inputs, 2, "New default", types); Controls.Add(inputs);

            TableLayoutPanel samples = new TableLayoutPanel
            {
                Name = "samples", Left = 28, Top = 192, Width = 664, Height = 36, ColumnCount = 3, RowCount = 1,
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
            };
            // Columns 0 and 2 each take half the width, with an 8-pixel spacer in column 1, which
            // is why AddSample places buttons at column * 2.
            for (int i = 0; i < 3; i++) samples.ColumnStyles.Add(i % 2 == 0 ? new ColumnStyle(SizeType.Percent, 50F) : new ColumnStyle(SizeType.Absolute, 8F));
            AddSample(samples, "Use selection", SampleRequest.Selection, 0); AddSample(samples, "Pick viewport", SampleRequest.Pick, 1);
            Controls.Add(samples);
            Label status = new Label { Name = "status", Text = sampleStatus, Left = 28, Top = 240, Width = 664, Height = 24, AutoEllipsis = true, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
            Rocks.ArrayFamilyByPath.ZalnetraUi.StyleNote(status); Controls.Add(status);
            Label version = new Label { Text = "v0.1.1", Left = 28, Top = 296, Width = 120, Height = 36, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            Rocks.ArrayFamilyByPath.ZalnetraUi.StyleNote(version); Controls.Add(version);

            TableLayoutPanel actions = new TableLayoutPanel
            {
                Name = "actions", Left = 356, Top = 296, Width = 336, Height = 36, ColumnCount = 2, RowCount = 1,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            Button cancel = new Button { Text = "Cancel", Dock = DockStyle.Fill, Margin = new Padding(0, 0, 6, 0), DialogResult = DialogResult.Cancel };
            apply = new Button { Text = "Set default", Dock = DockStyle.Fill, Margin = new Padding(6, 0, 0, 0) };
            actions.Controls.Add(cancel); actions.Controls.Add(apply); Controls.Add(actions);
            // Cancel returns DialogResult.Cancel, which Run treats as cancelling the whole
            // command; Enter triggers apply.
            CancelButton = cancel; AcceptButton = apply;
            // Wiring happens before the first refresh, so apply.Enabled tracks the selection from
            // the start.
            types.DropDownWidth = 580; types.SelectedIndexChanged += delegate { apply.Enabled = types.SelectedItem != null; }; search.TextChanged += delegate { refresh(); }; refresh();
            apply.Click += delegate
            {
                // Guard so the dialog never returns OK without an id.
                if (types.SelectedItem == null) return;
                ChosenId = ((ViewportTypeChoice)types.SelectedItem).Id; DialogResult = DialogResult.OK; Close();
            };
            Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
        }
        private static void AddRow(TableLayoutPanel panel, int row, string text, System.Windows.Forms.Control field)
        {
            panel.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Margin = new Padding(0, 0, 12, 0) }, 0, row);
            field.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            field.Margin = new Padding(0);
            panel.Controls.Add(field, 1, row);
        }
        private void AddSample(TableLayoutPanel panel, string text, SampleRequest request, int column)
        {
            Button b = new Button { Name = request.ToString(), Text = text, Dock = DockStyle.Fill, Margin = new Padding(0) };
            // Passes the current selection back, so the choice survives when the pick is cancelled
            // or refused before any sample is read.
            b.Click += delegate { Request = request; ChosenId = types.SelectedItem == null ? null : ((ViewportTypeChoice)types.SelectedItem).Id; DialogResult = DialogResult.Retry; Close(); };
            panel.Controls.Add(b, column * 2, 0);
        }
    }

    /// <summary>
    /// Manual transaction mode is needed because ViewportDefaultChange opens its own transaction
    /// group.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ViewportDefaultCommand : IExternalCommand
    {
        private const string Title = "Viewport Default | v0.1.1";
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { return Run(data.Application, ref message); }
        /// <summary>
        /// Second entry point for callers without ExternalCommandData; the failure message is
        /// discarded here, though Run still passes it to ShowMessage.
        /// </summary>
        public static void RunFromPyRevit(UIApplication application) { string msg = ""; Run(application, ref msg); }

        /// <summary>
        /// Returns Cancelled when the dialog is dismissed or a Revit operation is cancelled outside
        /// the sampling loop, Failed with message set on other exceptions, and Succeeded when the
        /// type is applied or is already the default.
        /// </summary>
        private static Result Run(UIApplication app, ref string message)
        {
            try
            {
                UIDocument ui = app.ActiveUIDocument;
                if (ui == null || ui.Document.IsFamilyDocument || ui.Document.IsReadOnly) throw new InvalidOperationException("Open an editable Revit project.");
                Document doc = ui.Document;
                List<ViewportTypeChoice> choices = CollectTypes(doc);
                if (choices.Count == 0) throw new InvalidOperationException("Revit has no valid viewport types available for the project default.");
                Element current = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.ViewportType));
                string currentName = current == null ? "Not set" : current.Name;
                ViewportPreferences pref = ViewportPreferences.Load();
                // The current default wins; only when there is none is the saved type used, and
                // only if it was saved for this project's UniqueId.
                string chosen = current != null ? current.UniqueId : (pref.Project == doc.ProjectInformation.UniqueId ? pref.Type : null);
                string status = "";
                List<ViewportTypeChoice> shown = choices;
                // Viewports already selected in Revit seed a sample before the first dialog; other
                // selected elements are ignored.
                List<Viewport> selected = ui.Selection.GetElementIds().Select(doc.GetElement).OfType<Viewport>().ToList();
                if (selected.Count > 0) SetSample(doc, selected, choices, ref shown, ref chosen, ref status);
                // Each pass builds a fresh dialog from shown, chosen and status, so a sample's
                // result appears in the next dialog.
                while (true)
                {
                    DialogResult result;
                    SampleRequest request;
                    using (ViewportDefaultOptions dialog = new ViewportDefaultOptions(shown, chosen, currentName, status))
                    {
                        result = dialog.ShowDialog();
                        // Any result other than OK or Retry, including closing the window, cancels
                        // without changes.
                        if (result != DialogResult.OK && result != DialogResult.Retry) return Result.Cancelled;
                        chosen = dialog.ChosenId;
                        request = dialog.Request;
                        if (result == DialogResult.OK) break;
                    }
                    try
                    {
                        List<Viewport> pick = new List<Viewport>();
                        if (request == SampleRequest.Selection) pick.AddRange(ui.Selection.GetElementIds().Select(doc.GetElement).OfType<Viewport>());
                        else
                        {
                            // The sheet check throws before PickObject, and the catch below turns
                            // its message into the next dialog's status.
                            if (!(ui.ActiveView is ViewSheet)) throw new InvalidOperationException("Picking a viewport requires an active sheet. The type list works from any view.");
                            // ViewportFilter admits only Viewport elements, so the cast holds;
                            // pressing Escape raises OperationCanceledException, caught below.
                            pick.Add((Viewport)doc.GetElement(ui.Selection.PickObject(ObjectType.Element, new ViewportFilter(), "Pick one viewport to use its type")));
                        }
                        SetSample(doc, pick, choices, ref shown, ref chosen, ref status);
                        // Kept in memory only; it reaches the file only when a later change ends
                        // in Save.
                        pref.Method = request;
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { status = "Picking cancelled. Project unchanged."; }
                    catch (Exception ex) { status = ex.Message; shown = choices; }
                }
                // chosen is looked up by UniqueId; the dialog returns OK only with a selected
                // item, so it is set here.
                Element selectedType = doc.GetElement(chosen);
                // Revalidated because the type could have been deleted or become ineligible since
                // the list was built.
                if (selectedType == null || !doc.IsDefaultElementTypeIdValid(ElementTypeGroup.ViewportType, selectedType.Id)) throw new InvalidOperationException("The selected viewport type is no longer valid.");
                // A type that is already the default causes no transaction and no preferences
                // save.
                if (doc.GetDefaultElementTypeId(ElementTypeGroup.ViewportType).Equals(selectedType.Id))
                {
                    Rocks.ArrayFamilyByPath.ZalnetraUi.ShowMessage(null, Title, "Already the project default", selectedType.Name + "\nNo project changes.", MessageBoxIcon.Information);
                    return Result.Succeeded;
                }
                ViewportDefaultChange.Apply(doc, selectedType.Id);
                // Preferences are saved only after a successful change, recording this project so
                // its type can be preselected later.
                pref.Project = doc.ProjectInformation.UniqueId; pref.Type = selectedType.UniqueId; pref.Save();
                Rocks.ArrayFamilyByPath.ZalnetraUi.ShowReport(null, Title, "Project default updated", "New default: " + selectedType.Name + "\nProject save / synchronization pending.");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                message = ex.Message;
                Rocks.ArrayFamilyByPath.ZalnetraUi.ShowMessage(null, Title, "Default not changed", message, MessageBoxIcon.Warning);
                return Result.Failed;
            }
        }
        /// <summary>
        /// Keeps element types that have one built-in parameter and that Revit accepts as a
        /// viewport default, then sorts them by name ignoring case.
        /// </summary>
        internal static List<ViewportTypeChoice> CollectTypes(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>()
                .Where(t => t.get_Parameter((BuiltInParameter)(-1005252)) != null && doc.IsDefaultElementTypeIdValid(ElementTypeGroup.ViewportType, t.Id))
                .Select(t => new ViewportTypeChoice { Id = t.UniqueId, Name = t.Name }).OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        /// <summary>
        /// Limits PickObject to Viewport elements; AllowReference returns false, so references to
        /// parts of elements are rejected.
        /// </summary>
        private sealed class ViewportFilter : ISelectionFilter
        {
            public bool AllowElement(Element element) { return element is Viewport; }
            public bool AllowReference(Reference reference, XYZ position) { return false; }
        }
        /// <summary>
        /// Resets shown to the full list and replaces chosen and status from the sample; on a
        /// sampling error chosen becomes null, so the next dialog starts with nothing selected
        /// unless only one type exists.
        /// </summary>
        private static void SetSample(Document doc, IList<Viewport> samples, List<ViewportTypeChoice> choices, ref List<ViewportTypeChoice> shown, ref string chosen, ref string status)
        {
            shown = choices;
            try { chosen = ViewportDefaultSample.TypeFromSingle(doc, samples); status = "Type from selected viewport."; }
            catch (InvalidOperationException ex) { chosen = null; status = ex.Message; }
        }
    }

    internal static class ViewportDefaultChange
    {
        /// <summary>
        /// Sets the default inside a transaction group and checks the result before assimilating;
        /// when a check throws, the started group is disposed without assimilation, which rolls
        /// back the inner commit. Returns the number of viewports checked.
        /// </summary>
        internal static int Apply(Document doc, ElementId typeId)
        {
            if (!doc.IsDefaultElementTypeIdValid(ElementTypeGroup.ViewportType, typeId)) throw new InvalidOperationException("Invalid viewport default type.");
            // Snapshot of each viewport's type id keyed by UniqueId, used to confirm that changing
            // the default did not retype existing viewports.
            Dictionary<string, ElementId> before = new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().ToDictionary(v => v.UniqueId, v => v.GetTypeId());
            using (TransactionGroup group = new TransactionGroup(doc, "CPT - Viewport default")) {
                group.Start();
                using (Transaction tx = new Transaction(doc, "Set project viewport default")) { tx.Start(); doc.SetDefaultElementTypeId(ElementTypeGroup.ViewportType, typeId); if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rejected the project setting."); }
                // Reads the default back, because a committed transaction alone does not show that
                // Revit kept the new value.
                if (!doc.GetDefaultElementTypeId(ElementTypeGroup.ViewportType).Equals(typeId)) throw new InvalidOperationException("Revit did not retain this default. The change was rolled back.");
                // A viewport that no longer resolves or now has a different type id aborts the
                // whole group.
                foreach (KeyValuePair<string, ElementId> pair in before) { Element after = doc.GetElement(pair.Key); if (after == null || !after.GetTypeId().Equals(pair.Value)) throw new InvalidOperationException("An existing viewport changed unexpectedly. The operation was rolled back."); }
                // Assimilate merges the inner transaction into one undo entry named after the
                // group.
                if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rolled back the project default.");
            }
            return before.Count;
        }
    }
    internal static class ViewportDefaultSample
    {
        /// <summary>
        /// Zero or several samples throw, for example when two viewports are selected; SetSample
        /// shows that message as the dialog status.
        /// </summary>
        internal static string TypeFromSingle(Document doc, IList<Viewport> samples)
        {
            if (samples.Count != 1) throw new InvalidOperationException("Select exactly one viewport, or choose a type from the list.");
            Element type = doc.GetElement(samples[0].GetTypeId());
            if (type == null) throw new InvalidOperationException("The selected viewport type is unavailable.");
            return type.UniqueId;
        }
    }
}
