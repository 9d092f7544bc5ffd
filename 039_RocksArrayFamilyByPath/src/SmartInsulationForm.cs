/*
 * A Windows Forms window that manages a working list of insulation type definitions and hands each
 * user action to whoever subscribes to RequestRaised, as a request carrying the selected type's
 * settings, a library snapshot of the list and the current drawing options. Adding, duplicating,
 * editing and deleting types change the local list, rebuild the combo box and then raise a
 * SaveTypes request. BeginRequest disables the actions and hides the window, and CompleteRequest
 * re-enables them, shows the window again and may replace the list with a library returned in the
 * result. Every control is placed by hand in ArrangeControls, which runs on each layout pass and
 * when the form is shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class SmartInsulationForm : Form
    {
        /// <summary>
        /// Margin in pixels for the left and right edges; controlWidth in ArrangeControls subtracts
        /// 56, which is this margin on both sides.
        /// </summary>
        private const int Outer = 28;
        private readonly Label titleLabel;
        private readonly Label typeLabel;
        private readonly ComboBox typeCombo;
        private readonly Button newTypeButton;
        private readonly Button duplicateTypeButton;
        private readonly Button deleteTypeButton;
        private readonly Button editTypeButton;
        private readonly Button importTypesButton;
        private readonly Button exportTypesButton;
        private readonly Label summaryLabel;
        private readonly SmartInsulationPreviewControl preview;
        private readonly Label noteLabel;
        private readonly Label statusLabel;
        private readonly Button drawButton;
        private readonly Button applyDrawingButton;
        private readonly Button applyTypeButton;
        private readonly Button selectTypeInViewButton;
        private readonly Button selectTypeInProjectButton;
        private readonly Button closeButton;
        private readonly Button joinRunsButton;
        private readonly Label locationLabel;
        private readonly Label cornerLabel;
        private readonly Label radiusLabel;
        private readonly ComboBox locationCombo;
        private readonly ComboBox cornerCombo;
        private readonly NumericUpDown radiusInput;
        /// <summary>
        /// Working copy of the project types that this form owns; the combo box items always mirror
        /// it after RefreshTypeList, and ReplaceLibrary refills it in place.
        /// </summary>
        private readonly List<SmartInsulationTypeDefinition> types;
        /// <summary>
        /// Set while RefreshTypeList rebuilds the combo box, so the SelectedIndexChanged handler
        /// skips UpdateSelectedType; RefreshTypeList calls it once itself when it finishes.
        /// </summary>
        private bool loadingTypes;
        /// <summary>
        /// Kept so SetActionsEnabled(true) re-enables Apply only while a drawing is pending, not
        /// every time controls come back.
        /// </summary>
        private bool hasPendingDrawing;
        /// <summary>
        /// Replaceable factory for the join dialog; by default it builds the dialog from the
        /// current drawing options.
        /// </summary>
        internal Func<InsulationDrawOptions, SmartInsulationJoinForm> JoinDialogFactory =
            options => new SmartInsulationJoinForm(options);

        public SmartInsulationForm(SmartInsulationTypeLibrary library)
        {
            // A null library falls back to the default one, and its types are copied into a new
            // list so adding or removing types here does not change session.Types.
            SmartInsulationTypeLibrary session = library ?? SmartInsulationTypeLibrary.CreateDefault();
            types = new List<SmartInsulationTypeDefinition>(session.Types);
            Text = "ZENTANOR | Smart Insulation";
            ClientSize = new Size(820, 674);
            MinimumSize = new Size(740, 634);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ZalnetraUi.ConfigureToolForm(this, "Smart Insulation");

            titleLabel = NewLabel("Smart Insulation", "toolTitle");
            typeLabel = NewLabel("Project type", "typeLabel");
            typeCombo = new ComboBox { Name = "typeCombo", DropDownStyle = ComboBoxStyle.DropDownList };
            newTypeButton = NewButton("New", "newTypeButton");
            duplicateTypeButton = NewButton("Duplicate", "duplicateTypeButton");
            deleteTypeButton = NewButton("Delete", "deleteTypeButton");
            editTypeButton = NewButton("Edit Type", "editTypeButton");
            importTypesButton = NewButton("Import", "importTypesButton");
            exportTypesButton = NewButton("Export", "exportTypesButton");
            summaryLabel = NewLabel(string.Empty, "typeSummary");
            preview = new SmartInsulationPreviewControl { Name = "mainPreview" };
            noteLabel = NewLabel("Edit Type updates all linked chains. Select a chain in Revit to apply a different project type.", "noteLabel");
            statusLabel = NewLabel("Choose Draw in Revit. The native Draw panel includes Pick Lines and live feedback.", "statusLabel");
            drawButton = NewButton("Draw in Revit", "drawInRevitButton");
            applyDrawingButton = NewButton("Apply", "applyDrawingButton");
            // Stays disabled until SetPendingDrawing(true) is called.
            applyDrawingButton.Enabled = false;
            applyTypeButton = NewButton("Apply Type to Selection", "applyTypeButton");
            selectTypeInViewButton = NewButton("Select Type in View", "selectTypeInViewButton");
            selectTypeInProjectButton = NewButton("Select Type in Project", "selectTypeInProjectButton");
            closeButton = NewButton("Close", "closeButton");
            joinRunsButton = NewButton("Join Selected Runs", "joinRunsButton");
            locationLabel = NewLabel("Location", "locationLabel");
            cornerLabel = NewLabel("Corner", "cornerLabel");
            radiusLabel = NewLabel("Radius (mm)", "radiusLabel");
            locationCombo = new ComboBox { Name = "locationCombo", DropDownStyle = ComboBoxStyle.DropDownList };
            locationCombo.Items.AddRange(new object[] { "Center", "Upper Edge", "Lower Edge" });
            locationCombo.SelectedIndex = 0;
            cornerCombo = new ComboBox { Name = "cornerCombo", DropDownStyle = ComboBoxStyle.DropDownList };
            // DrawingOptions casts the selected index straight to InsulationCorner, so this item
            // order has to match that enum, and index 2 ("Round") is the one that enables the
            // radius input.
            cornerCombo.Items.AddRange(new object[] { "Automatic", "Sharp", "Round" });
            cornerCombo.SelectedIndex = 0;
            // Radius is in millimetres, 1 to 100000 with one decimal place, and is disabled until
            // the Round corner is chosen.
            radiusInput = new NumericUpDown
            {
                Name = "radiusInput",
                Minimum = 1M,
                Maximum = 100000M,
                DecimalPlaces = 1,
                Value = 100M,
                Enabled = false,
            };
            Controls.AddRange(new Control[]
            {
                joinRunsButton, locationLabel, cornerLabel, radiusLabel, locationCombo, cornerCombo, radiusInput,
            });

            Controls.AddRange(new Control[]
            {
                titleLabel, typeLabel, typeCombo, newTypeButton, duplicateTypeButton, deleteTypeButton,
                editTypeButton, importTypesButton, exportTypesButton, summaryLabel, preview,
                noteLabel, statusLabel, drawButton, applyDrawingButton,
                applyTypeButton, selectTypeInViewButton,
                selectTypeInProjectButton, closeButton,
            });

            typeCombo.SelectedIndexChanged += (sender, args) =>
            {
                if (!loadingTypes) UpdateSelectedType();
            };
            newTypeButton.Click += (sender, args) => CreateOrDuplicateType(false);
            duplicateTypeButton.Click += (sender, args) => CreateOrDuplicateType(true);
            deleteTypeButton.Click += (sender, args) => DeleteType();
            editTypeButton.Click += (sender, args) => EditType();
            importTypesButton.Click += ImportTypes;
            exportTypesButton.Click += ExportTypes;
            drawButton.Click += (sender, args) => RaiseRequested(SmartInsulationRequestKind.DrawInRevit, null);
            applyDrawingButton.Click += (sender, args) => RaiseRequested(SmartInsulationRequestKind.ApplyDrawing, null);
            applyTypeButton.Click += (sender, args) => RaiseRequested(SmartInsulationRequestKind.ApplyTypeToSelection, null);
            selectTypeInViewButton.Click += (sender, args) => RaiseRequested(SmartInsulationRequestKind.SelectTypeInView, null);
            selectTypeInProjectButton.Click += (sender, args) => RaiseRequested(SmartInsulationRequestKind.SelectTypeInProject, null);
            closeButton.Click += (sender, args) => Close();
            // The join dialog is modal and disposed afterwards; only on OK is JoinSelectedRuns
            // raised, and it then carries the dialog's JoinOptions instead of the form's own
            // drawing options.
            joinRunsButton.Click += (sender, args) =>
            {
                using (SmartInsulationJoinForm dialog = JoinDialogFactory(DrawingOptions()))
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        RaiseRequested(SmartInsulationRequestKind.JoinSelectedRuns, null, dialog.JoinOptions);
                }
            };
            locationCombo.SelectedIndexChanged += (sender, args) => UpdateDrawingPreview();
            cornerCombo.SelectedIndexChanged += (sender, args) =>
            {
                // Only the Round corner (index 2) uses a radius, so the input is enabled for that
                // choice alone.
                radiusInput.Enabled = cornerCombo.SelectedIndex == 2;
                UpdateDrawingPreview();
            };
            radiusInput.ValueChanged += (sender, args) => UpdateDrawingPreview();

            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleToolTitle(titleLabel);
            ZalnetraUi.StyleSectionTitle(typeLabel);
            ZalnetraUi.StyleNote(summaryLabel);
            ZalnetraUi.StyleNote(noteLabel);
            ZalnetraUi.StyleNote(statusLabel);
            ZalnetraUi.AddVersionFooter(this, SmartInsulationReleaseInfo.Current);
            ZalnetraUi.EnableResponsiveForm(this, new Size(740, 634));
            Layout += (sender, args) => ArrangeControls();
            Shown += (sender, args) => ArrangeControls();
            // Selects the session's active type, or the first type when that id is not in the
            // list.
            RefreshTypeList(session.ActiveTypeId);
            ArrangeControls();
        }

        /// <summary>
        /// RaiseRequested refuses to do anything and reports a disconnected session when this has
        /// no subscriber.
        /// </summary>
        public event Action<SmartInsulationRequest> RequestRaised;

        /// <summary>
        /// Switches the window between its normal and pending-drawing states: the Draw button text,
        /// whether Apply is enabled and the note text all follow the flag.
        /// </summary>
        public void SetPendingDrawing(bool pendingDrawing)
        {
            hasPendingDrawing = pendingDrawing;
            drawButton.Text = pendingDrawing ? "Continue Drawing" : "Draw in Revit";
            applyDrawingButton.Enabled = pendingDrawing;
            noteLabel.Text = pendingDrawing
                ? "Continue captures the new type/options for new paths only. Apply rebuilds all parts. Close keeps detail paths."
                : "Edit Type updates all linked chains. Select a chain in Revit to apply a different project type.";
        }

        /// <summary>
        /// Disables every action, picks a waiting message for the request kind and hides the
        /// window; CompleteRequest is what shows it again.
        /// </summary>
        public void BeginRequest(SmartInsulationRequestKind kind)
        {
            SetActionsEnabled(false);
            statusLabel.Text = kind == SmartInsulationRequestKind.DrawInRevit
                ? "Waiting for Revit drawing..."
                : kind == SmartInsulationRequestKind.JoinSelectedRuns
                    ? "Waiting to join the selected runs..."
                    : "Waiting for Revit to apply the request...";
            Hide();
        }

        /// <summary>
        /// Does nothing once the form is disposed. A null result is treated as plain success with
        /// the status "Ready", and a result carrying a library replaces the whole type list and
        /// selection. A failure message is shown only after the window is visible and in front
        /// again.
        /// </summary>
        public void CompleteRequest(SmartInsulationResult result)
        {
            if (IsDisposed) return;
            SetActionsEnabled(true);
            if (result?.Library != null) ReplaceLibrary(result.Library);
            statusLabel.Text = result == null ? "Ready" : result.Message;
            if (!Visible) Show();
            Activate();
            BringToFront();
            if (result != null && !result.Succeeded)
                ShowFailure(result.Message);
        }

        /// <summary>
        /// Null when the combo box has no selection, for example when the list is empty.
        /// </summary>
        private SmartInsulationTypeDefinition SelectedType => typeCombo.SelectedItem as SmartInsulationTypeDefinition;

        /// <summary>
        /// Apply and the radius input are left out of the loop because they need extra conditions:
        /// re-enabling must not turn on Apply without a pending drawing, or Radius for a corner
        /// other than Round.
        /// </summary>
        private void SetActionsEnabled(bool enabled)
        {
            foreach (Control control in new Control[]
            {
                typeCombo, newTypeButton, duplicateTypeButton, deleteTypeButton, editTypeButton,
                importTypesButton, exportTypesButton, drawButton,
                applyTypeButton, selectTypeInViewButton, selectTypeInProjectButton,
                joinRunsButton, locationCombo, cornerCombo,
            })
                control.Enabled = enabled;
            applyDrawingButton.Enabled = enabled && hasPendingDrawing;
            radiusInput.Enabled = enabled && cornerCombo.SelectedIndex == 2;
        }

        /// <summary>
        /// When set, failure messages go to this callback instead of a message box.
        /// </summary>
        internal Action<string> FailureNotification { get; set; }

        private void ShowFailure(string message)
        {
            if (FailureNotification != null)
                FailureNotification(message);
            else
                ZalnetraUi.ShowMessage(this, "Smart Insulation", "Request Not Completed",
                    message, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Builds a fresh library snapshot from the working list with the selected type marked
        /// active, and uses the current drawing options unless options are passed in. Any exception
        /// the handler throws is turned into a failure result and passed through CompleteRequest,
        /// which re-enables the controls, shows the window if it is hidden and reports the message.
        /// </summary>
        private void RaiseRequested(SmartInsulationRequestKind kind, string sourcePath, InsulationDrawOptions options = null)
        {
            SmartInsulationTypeDefinition selected = SelectedType;
            Action<SmartInsulationRequest> handler = RequestRaised;
            if (selected == null || handler == null)
            {
                ShowFailure(selected == null
                    ? "Choose an insulation type first."
                    : "The insulation session is disconnected. Close this window and reopen Insulation Fix.");
                return;
            }

            var library = new SmartInsulationTypeLibrary(types, selected.Id);
            try
            {
                handler(new SmartInsulationRequest(kind, selected.ToSettings(), library, sourcePath,
                    options ?? DrawingOptions()));
            }
            catch (Exception exception)
            {
                CompleteRequest(SmartInsulationResult.Failure(exception.Message));
            }
        }

        /// <summary>
        /// Location index 1 maps to Upper and index 2 to Lower; anything else, including -1 for no
        /// selection, maps to Center. The radius is read from the decimal input and converted to
        /// double.
        /// </summary>
        private InsulationDrawOptions DrawingOptions()
        {
            return new InsulationDrawOptions
            {
                Location = locationCombo.SelectedIndex == 1
                    ? InsulationLocation.Upper
                    : locationCombo.SelectedIndex == 2
                        ? InsulationLocation.Lower
                        : InsulationLocation.Center,
                Corner = (InsulationCorner)cornerCombo.SelectedIndex,
                RadiusMillimeters = (double)radiusInput.Value,
            };
        }

        /// <summary>
        /// Gives the preview a fresh snapshot of the drawing options whenever location, corner,
        /// radius or the selected type changes.
        /// </summary>
        private void UpdateDrawingPreview()
        {
            if (preview != null) preview.DrawOptions = DrawingOptions();
        }

        /// <summary>
        /// Duplicating needs a selected type; without one this falls back to a new type. Names are
        /// made unique first, so duplicating "Membrane" offers "Membrane - Copy", or "Membrane -
        /// Copy 2" if that name is taken. If the name entered in the editor matches an existing
        /// type, ignoring case, that type is selected instead, nothing is added and no save is
        /// raised. Otherwise the new type is appended, selected and a SaveTypes request is raised.
        /// </summary>
        private void CreateOrDuplicateType(bool duplicate)
        {
            SmartInsulationTypeDefinition selected = SelectedType;
            string baseName = duplicate && selected != null ? selected.Name + " - Copy" : "New Insulation Type";
            // A new type starts in Waterproofing mode with the numbers 20 and 10 passed to the
            // constructor as its starting values.
            var defaultDefinition = duplicate && selected != null
                ? selected.Copy(UniqueName(baseName))
                : new SmartInsulationTypeDefinition(null, UniqueName(baseName),
                    SmartInsulationMode.Waterproofing, 20d, 10d);
            using (var editor = new SmartInsulationTypeEditorForm(defaultDefinition))
            {
                if (editor.ShowDialog(this) != DialogResult.OK) return;
                SmartInsulationTypeDefinition existing = types.FirstOrDefault(item =>
                    item.Name.Equals(editor.EditedDefinition.Name, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    RefreshTypeList(existing.Id);
                    statusLabel.Text = "Using existing project type: " + existing.Name;
                    return;
                }
                types.Add(editor.EditedDefinition);
                RefreshTypeList(editor.EditedDefinition.Id);
                RaiseRequested(SmartInsulationRequestKind.SaveTypes, null);
            }
        }

        /// <summary>
        /// The editor starts from the selected type. On OK, a name clash with any other type
        /// cancels the edit, and otherwise the entry with the same Id is replaced in place, so its
        /// position in the list is kept before the save is raised.
        /// </summary>
        private void EditType()
        {
            SmartInsulationTypeDefinition selected = SelectedType;
            if (selected == null) return;
            using (var editor = new SmartInsulationTypeEditorForm(selected))
            {
                if (editor.ShowDialog(this) != DialogResult.OK) return;
                if (!ValidateUniqueName(editor.EditedDefinition, selected.Id)) return;
                int index = types.FindIndex(item => item.Id == selected.Id);
                types[index] = editor.EditedDefinition;
                RefreshTypeList(editor.EditedDefinition.Id);
                RaiseRequested(SmartInsulationRequestKind.SaveTypes, null);
            }
        }

        /// <summary>
        /// Returns true when no type other than the one with ignoredId has the same name, ignoring
        /// case; otherwise it tells the user and returns false.
        /// </summary>
        private bool ValidateUniqueName(SmartInsulationTypeDefinition candidate, string ignoredId)
        {
            if (!types.Any(item => item.Id != ignoredId &&
                item.Name.Equals(candidate.Name, StringComparison.OrdinalIgnoreCase))) return true;
            ZalnetraUi.ShowMessage(this, "Smart Insulation", "Duplicate Type Name",
                "Use a unique name for each project insulation type.", MessageBoxIcon.Information);
            return false;
        }

        /// <summary>
        /// The last remaining type can never be deleted. After removal, the type now at the old
        /// index is selected, or the new last one if the deleted item was last: with three types,
        /// deleting index 2 selects Min(2, 1) = 1, and deleting index 0 selects the former second
        /// type.
        /// </summary>
        private void DeleteType()
        {
            SmartInsulationTypeDefinition selected = SelectedType;
            if (selected == null) return;
            if (types.Count == 1)
            {
                ZalnetraUi.ShowMessage(this, "Smart Insulation", "Type Required",
                    "A project must keep at least one insulation type.", MessageBoxIcon.Information);
                return;
            }
            int index = typeCombo.SelectedIndex;
            types.RemoveAll(item => item.Id == selected.Id);
            RefreshTypeList(types[Math.Min(index, types.Count - 1)].Id);
            RaiseRequested(SmartInsulationRequestKind.SaveTypes, null);
        }

        /// <summary>
        /// Pushes the selected type into the preview and writes a one-line summary. Width and
        /// density use the "0.#" format, so 20 shows as "20" and 12.34 as "12.3". The colour is
        /// shown as RGB only, without alpha.
        /// </summary>
        private void UpdateSelectedType()
        {
            SmartInsulationTypeDefinition selected = SelectedType;
            if (selected == null) return;
            preview.Definition = selected;
            UpdateDrawingPreview();
            string mode = selected.Mode == SmartInsulationMode.Waterproofing ? "Dashed ribbon" : "Custom thermal trace";
            Color color = Color.FromArgb(selected.ColorArgb);
            string rgb = "RGB " + color.R + ", " + color.G + ", " + color.B;
            summaryLabel.Text = mode + "   |   Width: " + selected.WidthMillimeters.ToString("0.#") +
                " mm   |   Density: " + selected.DensityPerMeter.ToString("0.#") +
                " repeats / m   |   " + rgb;
        }

        /// <summary>
        /// An unknown or null activeId makes FindIndex return -1, which Math.Max turns into index
        /// 0. With an empty list no index is set, and UpdateSelectedType then returns early because
        /// nothing is selected.
        /// </summary>
        private void RefreshTypeList(string activeId)
        {
            loadingTypes = true;
            typeCombo.Items.Clear();
            foreach (SmartInsulationTypeDefinition item in types)
                typeCombo.Items.Add(item);
            int selected = Math.Max(0, types.FindIndex(item => item.Id == activeId));
            if (typeCombo.Items.Count > 0) typeCombo.SelectedIndex = selected;
            loadingTypes = false;
            UpdateSelectedType();
        }

        /// <summary>
        /// Clears and refills the existing list instead of assigning a new one, so every method
        /// keeps working on the same instance.
        /// </summary>
        private void ReplaceLibrary(SmartInsulationTypeLibrary library)
        {
            types.Clear();
            types.AddRange(library.Types);
            RefreshTypeList(library.ActiveTypeId);
        }

        /// <summary>
        /// Only picks an existing file; its path goes to the handler as the request's sourcePath,
        /// and this form never reads the file itself.
        /// </summary>
        private void ImportTypes(object sender, EventArgs args)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Import Smart Insulation types";
                dialog.Filter = "Supported libraries (*.rvt;*.rte;*.rfa;*.prcins)|" +
                    "*.rvt;*.rte;*.rfa;*.prcins|Revit documents (*.rvt;*.rte;*.rfa)|*.rvt;*.rte;*.rfa|" +
                    "ZENTANOR insulation library (*.prcins)|*.prcins";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    RaiseRequested(SmartInsulationRequestKind.ImportTypesFromProject, dialog.FileName);
            }
        }

        /// <summary>
        /// Writes the serialized library of all types, with the selected type as active, straight
        /// to the chosen file. Cancelling returns with no change, and any exception from the dialog
        /// or the write is shown as "Export Failed" instead of being thrown.
        /// </summary>
        private void ExportTypes(object sender, EventArgs args)
        {
            SmartInsulationTypeDefinition selected = SelectedType;
            if (selected == null) return;
            try
            {
                using (var dialog = new SaveFileDialog())
                {
                    dialog.Title = "Export Smart Insulation type library";
                    dialog.Filter = "ZENTANOR insulation library (*.prcins)|*.prcins";
                    dialog.DefaultExt = "prcins";
                    dialog.AddExtension = true;
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    var library = new SmartInsulationTypeLibrary(types, selected.Id);
                    File.WriteAllText(dialog.FileName, SmartInsulationTypeCodec.Serialize(library));
                    statusLabel.Text = "Type library exported successfully.";
                }
            }
            catch (Exception exception)
            {
                ZalnetraUi.ShowMessage(this, "Smart Insulation", "Export Failed", exception.Message,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Appends a counter from 2 upwards until no type has the name, ignoring case: if "New
        /// Insulation Type" exists this returns "New Insulation Type 2", and if that also exists,
        /// "New Insulation Type 3".
        /// </summary>
        private string UniqueName(string baseName)
        {
            string candidate = baseName;
            int counter = 2;
            while (types.Any(item => item.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
                candidate = baseName + " " + counter++;
            return candidate;
        }

        /// <summary>
        /// Top rows sit at fixed offsets. The bottom rows stack upwards from the footer, and the
        /// preview fills the gap between them with a minimum height of 160. For example, with no
        /// footer and an 820x674 client area, footerClearance is 646, so the buttons sit at 608,
        /// the status at 576 and the note at 538. The preview is then 764 wide and Max(160, 538 -
        /// 290) = 248 tall.
        /// </summary>
        private void ArrangeControls()
        {
            // Without a control named "versionFooter", the bottom rows are placed from the client
            // bottom minus the Outer margin.
            Control footer = Controls["versionFooter"];
            int footerClearance = footer == null ? ClientSize.Height - Outer : footer.Top - 14;
            int controlWidth = Math.Max(100, ClientSize.Width - 56);
            int nameX = 160;
            int rightEdge = ClientSize.Width - Outer;
            titleLabel.SetBounds(Outer, 22, controlWidth, 34);
            typeLabel.SetBounds(Outer, 72, 120, 26);
            // Type buttons are placed right to left from the right edge with 10-pixel gaps, and
            // the combo box takes the width left before the New button, never less than 170.
            deleteTypeButton.SetBounds(rightEdge - 76, 70, 76, 30);
            duplicateTypeButton.SetBounds(deleteTypeButton.Left - 94, 70, 84, 30);
            newTypeButton.SetBounds(duplicateTypeButton.Left - 82, 70, 72, 30);
            typeCombo.SetBounds(nameX, 70, Math.Max(170, newTypeButton.Left - nameX - 10), 30);
            editTypeButton.SetBounds(nameX, 112, 104, 32);
            importTypesButton.SetBounds(editTypeButton.Right + 10, 112, 86, 32);
            exportTypesButton.SetBounds(importTypesButton.Right + 10, 112, 86, 32);
            joinRunsButton.SetBounds(exportTypesButton.Right + 10, 112, 172, 32);
            applyTypeButton.SetBounds(Outer, 154, 172, 32);
            selectTypeInViewButton.SetBounds(applyTypeButton.Right + 10, 154, 172, 32);
            selectTypeInProjectButton.SetBounds(selectTypeInViewButton.Right + 10, 154, 172, 32);
            locationLabel.SetBounds(Outer, 200, 64, 26);
            locationCombo.SetBounds(locationLabel.Right + 10, 196, 120, 32);
            cornerLabel.SetBounds(locationCombo.Right + 10, 200, 54, 26);
            cornerCombo.SetBounds(cornerLabel.Right + 10, 196, 120, 32);
            radiusLabel.SetBounds(cornerCombo.Right + 10, 200, 80, 26);
            radiusInput.SetBounds(radiusLabel.Right + 10, 196, 88, 32);
            summaryLabel.SetBounds(Outer, 242, controlWidth, 28);
            int buttonTop = footerClearance - 38;
            int statusTop = buttonTop - 32;
            int noteTop = statusTop - 38;
            preview.SetBounds(Outer, 278, controlWidth, Math.Max(160, noteTop - 290));
            noteLabel.SetBounds(Outer, noteTop, controlWidth, 30);
            statusLabel.SetBounds(Outer, statusTop, controlWidth, 26);
            // The bottom action buttons are also laid out right to left: Close at the right edge,
            // then Draw, then Apply, each 172 wide with a 10-pixel gap.
            closeButton.SetBounds(rightEdge - 172, buttonTop, 172, 32);
            drawButton.SetBounds(closeButton.Left - 182, buttonTop, 172, 32);
            applyDrawingButton.SetBounds(drawButton.Left - 182, buttonTop, 172, 32);
        }

        /// <summary>
        /// AutoSize is off so that the sizes set in ArrangeControls are kept instead of the label
        /// resizing to fit its text.
        /// </summary>
        private static Label NewLabel(string text, string name)
        {
            return new Label { Text = text, Name = name, AutoSize = false };
        }

        private static Button NewButton(string text, string name)
        {
            return new Button
            {
                Text = text,
                Name = name,
                UseCompatibleTextRendering = true,
            };
        }
    }
}
