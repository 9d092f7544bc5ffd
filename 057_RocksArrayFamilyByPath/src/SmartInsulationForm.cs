/*
 * Provides a window for managing a working list of insulation type definitions and for sending
 * drawing, selection, join and import requests to whoever subscribes to RequestRaised. The New,
 * Duplicate, Edit and Delete actions change the local list, rebuild the combo box through
 * RefreshTypeList, and then raise a SaveTypes request that carries a snapshot of the whole list
 * with the selected id active. Every outgoing request passes through RaiseRequested. BeginRequest
 * disables the actions and hides the window while a request runs, and CompleteRequest re-enables
 * them, may swap in a returned library, and shows the window again. Controls are positioned by
 * hand in ArrangeControls on every Layout and Shown event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class SmartInsulationForm : Form
    {
        /// <summary>
        /// Margin in pixels for the left and right edges, the row height of the summary label, and
        /// the bottom gap when no footer exists.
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
        /// Working copy of the definitions. The combo items are rebuilt from this list in the same
        /// order, and DeleteType relies on that to turn a combo index into a list index.
        /// </summary>
        private readonly List<SmartInsulationTypeDefinition> types;
        /// <summary>
        /// Set while RefreshTypeList rebuilds the combo items, so the SelectedIndexChanged handler
        /// skips UpdateSelectedType until the rebuild finishes.
        /// </summary>
        private bool loadingTypes;
        /// <summary>
        /// Kept so that SetActionsEnabled(true) re-enables Apply only while a drawing is pending.
        /// </summary>
        private bool hasPendingDrawing;
        /// <summary>
        /// Backing delegate for RequestRaised; RaiseRequested reads it into a local before the null
        /// check.
        /// </summary>
        private Action<SmartInsulationRequest> requestRequested;
        /// <summary>
        /// Replaceable factory for the join dialog, called with the current drawing options each
        /// time Join Selected Runs is clicked.
        /// </summary>
        internal Func<InsulationDrawOptions, SmartInsulationJoinForm> JoinDialogFactory =
            options => new SmartInsulationJoinForm(options);

        public SmartInsulationForm(SmartInsulationTypeLibrary library)
        {
            // A null library falls back to the default one. The types are copied into a new list,
            // so adding or removing entries here leaves source.Types unchanged, although the
            // definition objects themselves are shared.
            SmartInsulationTypeLibrary source = library ?? SmartInsulationTypeLibrary.CreateDefault();
            types = new List<SmartInsulationTypeDefinition>(source.Types);
            Text = "ZENTANOR | Smart Insulation";
            ClientSize = new Size(820, 674);
            MinimumSize = new Size(740, 634);
            StartPosition = FormStartPosition.CenterScreen;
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
            // Apply stays disabled until SetPendingDrawing(true) is called.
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
            // The order of these items matters: DrawingOptions maps index 1 to AboveLine, index 2
            // to BelowLine and any other index to Centered.
            locationCombo.Items.AddRange(new object[] { "Center", "Upper Edge", "Lower Edge" });
            locationCombo.SelectedIndex = 0;
            cornerCombo = new ComboBox { Name = "cornerCombo", DropDownStyle = ComboBoxStyle.DropDownList };
            // The order of these items matters: the index is cast straight to InsulationCorner,
            // and index 2 ("Round") is the only one that enables the radius input.
            cornerCombo.Items.AddRange(new object[] { "Automatic", "Sharp", "Round" });
            cornerCombo.SelectedIndex = 0;
            // Radius in millimetres, from 1 to 100000 with one decimal place, defaulting to 100.
            // It is disabled until Round is chosen.
            radiusInput = new NumericUpDown
            {
                Name = "radiusInput",
                Minimum = 1,
                Maximum = 100000,
                DecimalPlaces = 1,
                Value = 100,
                Enabled = false
            };

            Controls.AddRange(new Control[]
            {
                joinRunsButton, locationLabel, cornerLabel, radiusLabel,
                locationCombo, cornerCombo, radiusInput
            });
            Controls.AddRange(new Control[]
            {
                titleLabel, typeLabel, typeCombo, newTypeButton, duplicateTypeButton,
                deleteTypeButton, editTypeButton, importTypesButton, exportTypesButton, summaryLabel, preview,
                noteLabel, statusLabel, drawButton, applyDrawingButton, applyTypeButton,
                selectTypeInViewButton, selectTypeInProjectButton, closeButton
            });

            // Ignores the selection changes that RefreshTypeList makes while it rebuilds the
            // items.
            typeCombo.SelectedIndexChanged += (s, e) => { if (!loadingTypes) UpdateSelectedType(); };
            newTypeButton.Click += (s, e) => CreateOrDuplicateType(false);
            duplicateTypeButton.Click += (s, e) => CreateOrDuplicateType(true);
            deleteTypeButton.Click += (s, e) => DeleteType();
            editTypeButton.Click += (s, e) => EditType();
            importTypesButton.Click += ImportTypes;
            exportTypesButton.Click += ExportTypes;
            // Only the import action passes a file path; every button request sends null.
            drawButton.Click += (s, e) => RaiseRequested(SmartInsulationRequestKind.DrawInRevit, null);
            applyDrawingButton.Click += (s, e) => RaiseRequested(SmartInsulationRequestKind.ApplyDrawing, null);
            applyTypeButton.Click += (s, e) => RaiseRequested(SmartInsulationRequestKind.ApplyTypeToSelection, null);
            selectTypeInViewButton.Click += (s, e) => RaiseRequested(SmartInsulationRequestKind.SelectTypeInView, null);
            selectTypeInProjectButton.Click += (s, e) => RaiseRequested(SmartInsulationRequestKind.SelectTypeInProject, null);
            closeButton.Click += (s, e) => Close();
            joinRunsButton.Click += (s, e) =>
            {
                // The dialog starts from the current drawing options. Only OK raises the request,
                // and dialog.JoinOptions is passed as the options, so the form's own drawing
                // options are not sent with this request.
                using (SmartInsulationJoinForm dialog = JoinDialogFactory(DrawingOptions()))
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        RaiseRequested(SmartInsulationRequestKind.JoinSelectedRuns, null, dialog.JoinOptions);
            };
            locationCombo.SelectedIndexChanged += (s, e) => UpdateDrawingPreview();
            cornerCombo.SelectedIndexChanged += (s, e) =>
            {
                // The radius is editable only for Round; changing the corner also refreshes the
                // preview.
                radiusInput.Enabled = cornerCombo.SelectedIndex == 2;
                UpdateDrawingPreview();
            };
            radiusInput.ValueChanged += (s, e) => UpdateDrawingPreview();

            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleToolTitle(titleLabel);
            ZalnetraUi.StyleSectionTitle(typeLabel);
            ZalnetraUi.StyleNote(summaryLabel);
            ZalnetraUi.StyleNote(noteLabel);
            ZalnetraUi.StyleNote(statusLabel);
            // Adds the footer that ArrangeControls looks up by the name "versionFooter".
            ZalnetraUi.AddVersionFooter(this, SmartInsulationReleaseInfo.Current);
            ZalnetraUi.EnableResponsiveForm(this, new Size(740, 634));
            Layout += (s, e) => ArrangeControls();
            Shown += (s, e) => ArrangeControls();

            // Selects the library's active type, or the first one if that id is not found, and
            // fills the preview and summary.
            RefreshTypeList(source.ActiveTypeId);
            ArrangeControls();
        }

        public event Action<SmartInsulationRequest> RequestRaised
        {
            add { requestRequested += value; }
            remove { requestRequested -= value; }
        }

        /// <summary>
        /// Switches Draw to "Continue Drawing", enables Apply and swaps the note text. The flag is
        /// stored so a later SetActionsEnabled(true) keeps Apply consistent with this state.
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
        /// Disables the actions before hiding the form. The status text chosen here for the request
        /// kind is what the user sees if the form reappears before CompleteRequest overwrites it.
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
        /// Returns at once if the form has already been disposed. A null result only resets the
        /// status to "Ready". A returned library replaces the local list before the status is set.
        /// The failure message is shown last, after the window has been shown and brought to the
        /// front.
        /// </summary>
        public void CompleteRequest(SmartInsulationResult result)
        {
            if (IsDisposed) return;
            SetActionsEnabled(true);
            if (result != null && result.Library != null)
                ReplaceLibrary(result.Library);
            statusLabel.Text = result == null ? "Ready" : result.Message;
            if (!Visible) Show();
            Activate();
            BringToFront();
            if (result != null && !result.Succeeded)
                ShowFailure(result.Message);
        }

        private SmartInsulationTypeDefinition SelectedType
        {
            // Null when the combo has no selected item.
            get { return typeCombo.SelectedItem as SmartInsulationTypeDefinition; }
        }

        /// <summary>
        /// Re-enables or disables every action. Apply and the radius input keep their extra
        /// conditions. For example, with enabled true, no pending drawing and Sharp selected, both
        /// stay disabled.
        /// </summary>
        private void SetActionsEnabled(bool enabled)
        {
            foreach (Control control in new Control[]
            {
                typeCombo, newTypeButton, duplicateTypeButton, deleteTypeButton, editTypeButton,
                importTypesButton, exportTypesButton, drawButton, applyTypeButton,
                selectTypeInViewButton, selectTypeInProjectButton
            })
                control.Enabled = enabled;
            applyDrawingButton.Enabled = enabled && hasPendingDrawing;
            foreach (Control control in new Control[] { joinRunsButton, locationCombo, cornerCombo })
                control.Enabled = enabled;
            radiusInput.Enabled = enabled && cornerCombo.SelectedIndex == 2;
        }

        /// <summary>
        /// When set, failure messages are passed to this callback instead of being shown in a
        /// message box.
        /// </summary>
        internal Action<string> FailureNotification { get; set; }

        private void ShowFailure(string message)
        {
            if (FailureNotification != null)
                FailureNotification(message);
            else
                ZalnetraUi.ShowMessage(this, "Smart Insulation", "Request Not Completed", message, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Needs both a selected type and at least one subscriber; otherwise it reports which one
        /// is missing and sends nothing. The request carries the selected type's settings, a new
        /// library built from the current list with the selected id active, the optional source
        /// path, and either the given options or the current drawing options. An exception from the
        /// handler is turned into a failed CompleteRequest, which re-enables the controls, shows
        /// the form and reports the message.
        /// </summary>
        private void RaiseRequested(
            SmartInsulationRequestKind kind,
            string sourcePath,
            InsulationDrawOptions options = null)
        {
            SmartInsulationTypeDefinition selected = SelectedType;
            Action<SmartInsulationRequest> handler = requestRequested;
            if (selected == null || handler == null)
            {
                ShowFailure(selected == null ? "Choose an insulation type first." : "The insulation session is disconnected. Close this window and reopen Insulation Fix.");
                return;
            }

            SmartInsulationTypeLibrary library = new SmartInsulationTypeLibrary(types, selected.Id);
            try
            {
                handler(new SmartInsulationRequest(kind, selected.ToSettings(), library, sourcePath, options ?? DrawingOptions()));
            }
            catch (Exception ex)
            {
                CompleteRequest(SmartInsulationResult.Failure(ex.Message));
            }
        }

        /// <summary>
        /// Builds the options from the three inputs. For example, location index 2, corner index 2
        /// and radius 150.5 give BelowLine, (InsulationCorner)2 and 150.5. The radius value is
        /// included even when its input is disabled.
        /// </summary>
        private InsulationDrawOptions DrawingOptions()
        {
            return new InsulationDrawOptions
            {
                Location = locationCombo.SelectedIndex == 1
                    ? InsulationLocation.AboveLine
                    : locationCombo.SelectedIndex == 2
                        ? InsulationLocation.BelowLine
                        : InsulationLocation.Centered,
                Corner = (InsulationCorner)cornerCombo.SelectedIndex,
                RadiusMillimeters = (double)radiusInput.Value
            };
        }

        /// <summary>
        /// Gives the preview a fresh options object whenever a location, corner or radius control
        /// changes.
        /// </summary>
        private void UpdateDrawingPreview()
        {
            if (preview != null)
                preview.DrawOptions = DrawingOptions();
        }

        /// <summary>
        /// Duplicate seeds the editor with a copy named "&lt;name&gt; - Copy"; New seeds it with a
        /// fresh definition named "New Insulation Type". Either way, UniqueName appends a number if
        /// the name is already taken. Cancelling changes nothing. A new definition is appended,
        /// selected and saved through a SaveTypes request.
        /// </summary>
        private void CreateOrDuplicateType(bool duplicate)
        {
            SmartInsulationTypeDefinition selected = SelectedType;
            string name = duplicate && selected != null ? selected.Name + " - Copy" : "New Insulation Type";
            SmartInsulationTypeDefinition definition = duplicate && selected != null
                ? selected.Copy(UniqueName(name))
                : new SmartInsulationTypeDefinition(null, UniqueName(name), SmartInsulationMode.Waterproofing, 20, 10);
            using (SmartInsulationTypeEditorForm editor = new SmartInsulationTypeEditorForm(definition))
            {
                if (editor.ShowDialog(this) != DialogResult.OK) return;
                // If the name entered in the editor matches an existing type (ignoring case), that
                // type is selected instead, and nothing is added or saved.
                SmartInsulationTypeDefinition existing = types.FirstOrDefault(item => item.Name.Equals(editor.EditedDefinition.Name, StringComparison.OrdinalIgnoreCase));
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
        /// Replaces the definition at its existing position, so the list order is kept. It then
        /// reselects it by its edited id and saves through SaveTypes. Cancelling or a duplicate
        /// name leaves the list unchanged.
        /// </summary>
        private void EditType()
        {
            SmartInsulationTypeDefinition selected = SelectedType;
            if (selected == null) return;
            using (SmartInsulationTypeEditorForm editor = new SmartInsulationTypeEditorForm(selected))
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
        /// Compares names ignoring case and skips the entry whose id equals ignoredId. For example,
        /// renaming "Foam" to "foam" on the same type passes, but the same rename fails if a
        /// different type is already named "Foam".
        /// </summary>
        private bool ValidateUniqueName(SmartInsulationTypeDefinition candidate, string ignoredId)
        {
            bool duplicate = types.Any(item => item.Id != ignoredId
                && item.Name.Equals(candidate.Name, StringComparison.OrdinalIgnoreCase));
            if (!duplicate) return true;
            ZalnetraUi.ShowMessage(this, "Smart Insulation", "Duplicate Type Name", "Use a unique name for each project insulation type.", MessageBoxIcon.Information);
            return false;
        }

        /// <summary>
        /// Refuses to remove the last remaining type. After removal it selects the item that moved
        /// into the removed slot, or the new last item. With three types, removing index 2 selects
        /// Min(2, 1) = 1, and removing index 0 selects index 0, the former second item.
        /// </summary>
        private void DeleteType()
        {
            SmartInsulationTypeDefinition selected = SelectedType;
            if (selected == null) return;
            if (types.Count == 1)
            {
                ZalnetraUi.ShowMessage(this, "Smart Insulation", "Type Required", "A project must keep at least one insulation type.", MessageBoxIcon.Information);
                return;
            }
            // Read before removal, because RefreshTypeList rebuilds the combo afterwards.
            int removedIndex = typeCombo.SelectedIndex;
            types.RemoveAll(item => item.Id == selected.Id);
            RefreshTypeList(types[Math.Min(removedIndex, types.Count - 1)].Id);
            RaiseRequested(SmartInsulationRequestKind.SaveTypes, null);
        }

        /// <summary>
        /// Points the preview at the type, reapplies the drawing options, and writes a one-line
        /// summary. The "0.#" format keeps at most one decimal place, so 20 shows as "20" and 12.34
        /// as "12.3". Only the R, G and B parts of ColorArgb are shown.
        /// </summary>
        private void UpdateSelectedType()
        {
            SmartInsulationTypeDefinition type = SelectedType;
            if (type == null) return;
            preview.Definition = type;
            UpdateDrawingPreview();
            string mode = type.Mode == SmartInsulationMode.Waterproofing ? "Dashed ribbon" : "Custom thermal trace";
            Color variationColor = Color.FromArgb(type.ColorArgb);
            string custom = "RGB " + variationColor.R + ", " + variationColor.G + ", " + variationColor.B;
            summaryLabel.Text = mode + "   |   Width: " + type.WidthMillimeters.ToString("0.#") + " mm"
                + "   |   Density: " + type.DensityPerMeter.ToString("0.#") + " repeats / m   |   " + custom;
        }

        /// <summary>
        /// An unknown or null activeId gives FindIndex -1, which Math.Max turns into index 0. With
        /// an empty list no index is set and UpdateSelectedType returns early. UpdateSelectedType
        /// is called explicitly here because the event is suppressed during the rebuild.
        /// </summary>
        private void RefreshTypeList(string activeId)
        {
            loadingTypes = true;
            typeCombo.Items.Clear();
            foreach (SmartInsulationTypeDefinition type in types) typeCombo.Items.Add(type);
            int index = Math.Max(0, types.FindIndex(item => item.Id == activeId));
            if (typeCombo.Items.Count > 0) typeCombo.SelectedIndex = index;
            loadingTypes = false;
            UpdateSelectedType();
        }

        /// <summary>
        /// Refills the same list instance in place, because the readonly field is the only list the
        /// rest of the form reads.
        /// </summary>
        private void ReplaceLibrary(SmartInsulationTypeLibrary library)
        {
            types.Clear();
            types.AddRange(library.Types);
            RefreshTypeList(library.ActiveTypeId);
        }

        /// <summary>
        /// Only lets the user pick an existing file and forwards its path in an
        /// ImportTypesFromProject request. Reading the file is left to the request subscriber,
        /// which can return a new library through CompleteRequest.
        /// </summary>
        private void ImportTypes(object sender, EventArgs args)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Import Smart Insulation types";
                dialog.Filter = "Supported libraries (*.rvt;*.rte;*.rfa;*.prcins)|*.rvt;*.rte;*.rfa;*.prcins"
                                + "|Revit documents (*.rvt;*.rte;*.rfa)|*.rvt;*.rte;*.rfa"
                                + "|ZENTANOR insulation library (*.prcins)|*.prcins";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    RaiseRequested(SmartInsulationRequestKind.ImportTypesFromProject, dialog.FileName);
            }
        }

        /// <summary>
        /// Needs a selection because the exported library takes the selected id as its active type.
        /// Cancelling leaves the status unchanged. Any exception from the dialog, the serializer or
        /// the file write is shown as an Export Failed message, and the status text is not updated.
        /// </summary>
        private void ExportTypes(object sender, EventArgs args)
        {
            SmartInsulationTypeDefinition selected = SelectedType;
            if (selected == null) return;
            try
            {
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Title = "Export Smart Insulation type library";
                    dialog.Filter = "ZENTANOR insulation library (*.prcins)|*.prcins";
                    dialog.DefaultExt = "prcins";
                    dialog.AddExtension = true;
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    System.IO.File.WriteAllText(
                        dialog.FileName,
                        SmartInsulationTypeCodec.Serialize(new SmartInsulationTypeLibrary(types, selected.Id)));
                    statusLabel.Text = "Type library exported successfully.";
                }
            }
            catch (Exception exception)
            {
                ZalnetraUi.ShowMessage(this, "Smart Insulation", "Export Failed", exception.Message, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Tries the base name first, then appends " 2", " 3" and so on, comparing names ignoring
        /// case. If "New Insulation Type" and "new insulation type 2" both exist, it returns "New
        /// Insulation Type 3".
        /// </summary>
        private string UniqueName(string baseName)
        {
            string candidate = baseName;
            int number = 2;
            while (types.Any(item => item.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
                candidate = baseName + " " + number++;
            return candidate;
        }

        /// <summary>
        /// Top rows use fixed y positions, and the bottom rows are stacked upward from the footer.
        /// With no footer and a height of 674, footerTop is 646, closeTop 608, statusTop 576 and
        /// noteTop 538. The preview then runs from 278 with height Math.Max(160, 538 - 290) = 248.
        /// </summary>
        private void ArrangeControls()
        {
            Control footer = Controls["versionFooter"];
            // The footer is added by ZalnetraUi.AddVersionFooter. Without it, the bottom row sits
            // one margin above the client edge.
            int footerTop = footer == null ? ClientSize.Height - Outer : footer.Top - 14;
            int contentWidth = Math.Max(100, ClientSize.Width - (Outer * 2));
            int controlX = 160;
            int right = ClientSize.Width - Outer;

            titleLabel.SetBounds(Outer, 22, contentWidth, 34);
            typeLabel.SetBounds(Outer, 72, 120, 26);
            // The type buttons are placed right to left from the right edge, each from its
            // neighbour's Left. The combo fills the space left of New, but never narrower than
            // 170.
            deleteTypeButton.SetBounds(right - 76, 70, 76, 30);
            duplicateTypeButton.SetBounds(deleteTypeButton.Left - 94, 70, 84, 30);
            newTypeButton.SetBounds(duplicateTypeButton.Left - 82, 70, 72, 30);
            typeCombo.SetBounds(controlX, 70, Math.Max(170, newTypeButton.Left - controlX - 10), 30);
            editTypeButton.SetBounds(controlX, 112, 104, 32);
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
            summaryLabel.SetBounds(Outer, 242, contentWidth, Outer);
            int closeTop = footerTop - 38;
            int statusTop = closeTop - 32;
            int noteTop = statusTop - 38;
            // The preview takes the space between the summary row and the note, and is never
            // shorter than 160.
            preview.SetBounds(Outer, 278, contentWidth, Math.Max(160, noteTop - 290));
            noteLabel.SetBounds(Outer, noteTop, contentWidth, 30);
            statusLabel.SetBounds(Outer, statusTop, contentWidth, 26);
            // Close, Draw and Apply are placed right to left from the right edge, 182 pixels
            // apart, leaving a 10-pixel gap between 172-pixel buttons.
            closeButton.SetBounds(right - 172, closeTop, 172, 32);
            drawButton.SetBounds(closeButton.Left - 182, closeTop, 172, 32);
            applyDrawingButton.SetBounds(drawButton.Left - 182, closeTop, 172, 32);
        }

        private static Label NewLabel(string text, string name)
        {
            // AutoSize is off so the sizes set in ArrangeControls stay as given.
            return new Label { Text = text, Name = name, AutoSize = false };
        }

        private static Button NewButton(string text, string name)
        {
            // Compatible text rendering draws the button text with GDI+ instead of GDI.
            return new Button { Text = text, Name = name, UseCompatibleTextRendering = true };
        }
    }
}
