/*
 * A modeless WinForms window that edits its own working copy of portable project settings for
 * creating plan, elevation and section views of the selected opening types, and hands every real
 * action to its owner through events. The constructor copies the incoming settings and builds a
 * six-row grid: title, scrolling choice editors, status line and three action rows. It then wires
 * the handlers and loads the copy into the controls. Control values flow back into Settings
 * through CollectDraft, and TryCollect validates a further copy before it replaces Settings,
 * reporting the outcome on the status label. The plan editor is the master: ApplyForAll pushes its
 * choice and For All values into the elevation and section editors, and the loading and
 * applyingForAll flags keep loading and cascading from re-triggering validation or draft events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    /// <summary>
    /// Owns no Revit work itself; the owner subscribes to the events and drives progress, busy
    /// state and status through the internal methods.
    /// </summary>
    internal sealed class ViewCreatorForm : Form
    {
        private readonly RevitViewCatalog catalog;
        /// <summary>
        /// Supplies the type identities that TryCollect passes to UseGlobalChoices and the list the
        /// import remap dialog works on; an empty list blocks Create Views.
        /// </summary>
        private readonly List<SelectedOpeningType> selected;
        /// <summary>
        /// Master editor: its choice and For All values are copied into the elevation and section
        /// editors by ApplyForAll.
        /// </summary>
        private readonly ViewChoiceEditor defaultPlan;
        private readonly ViewChoiceEditor defaultElevation;
        private readonly ViewChoiceEditor defaultSection;
        /// <summary>
        /// Holds one of three fixed strings; CollectDraft keeps the previous setting when nothing
        /// is selected.
        /// </summary>
        private readonly ComboBox elevationSide;
        /// <summary>
        /// Crop offset in millimetres, limited to 0–100000 with one decimal place.
        /// </summary>
        private readonly NumericUpDown planOffset;
        /// <summary>
        /// Single status line, used for validation errors, hints and import/export results.
        /// </summary>
        private readonly Label validation;
        private readonly TableLayoutPanel root;
        private readonly Button deleteCreatedViews;
        private readonly Button addToSheet;
        /// <summary>
        /// Create Views button that also draws the operation progress reported by the owner.
        /// </summary>
        private readonly OperationProgressButton create;
        /// <summary>
        /// True while LoadSettings pushes values into controls, so change, For All and commit
        /// handlers do nothing.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Re-entrancy guard for ApplyForAll.
        /// </summary>
        private bool applyingForAll;

        /// <summary>
        /// Working settings. CollectDraft writes control values into it in place before validation,
        /// so after a failed TryCollect it holds the unvalidated draft. A successful TryCollect or
        /// an import merge replaces it.
        /// </summary>
        internal PortableProjectSettings Settings { get; private set; }
        /// <summary>
        /// Save, Create and Add to Sheet are raised only after TryCollect succeeds; Delete and Back
        /// are raised without validation.
        /// </summary>
        internal event EventHandler SaveRequested;
        internal event EventHandler CreateRequested;
        internal event EventHandler AddToSheetRequested;
        internal event EventHandler DeleteViewsRequested;
        internal event EventHandler BackRequested;
        /// <summary>
        /// Raised after an editor commit, a committed elevation-side pick or offset validation, and
        /// only when the draft validates.
        /// </summary>
        internal event EventHandler DraftChanged;
        internal bool ProjectSettingsCommitted { get; set; }

        internal ViewCreatorForm(Autodesk.Revit.DB.Document document, List<SelectedOpeningType> selected, RevitViewCatalog catalog, PortableProjectSettings settings)
        {
            this.selected = selected;
            this.catalog = catalog;
            // Serializing and deserializing produces a new object, so edits in this window don't
            // touch the caller's settings object.
            Settings = PortableSettingsCodec.Deserialize(PortableSettingsCodec.Serialize(settings));
            // Unavailable choices are replaced before LoadSettings, so the editors start from
            // values the catalog offers.
            catalog.ReplaceUnavailableChoices(Settings);
            Text = "ZENTANOR | Create Openings Views"; Name = "openingsSettingsWindow";
            ClientSize = new Size(1120, 776); MinimumSize = new Size(880, 720); StartPosition = FormStartPosition.CenterScreen; ZalnetraUi.ConfigureToolForm(this, "Create Openings Views"); ModelessWindowChrome.AddMinimize(this);
            root = new TableLayoutPanel { Name = "masterGrid", ColumnCount = 1, RowCount = 6, Margin = Padding.Empty };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // A zero in the array marks the one row that takes all remaining height (the scrolling
            // editors); the others are fixed pixel heights.
            foreach (int height in new[] { 32, 0, 56, 48,48,48 }) root.RowStyles.Add(new RowStyle(height == 0 ? SizeType.Percent : SizeType.Absolute, height == 0 ? 100F : height));
            Label title = new Label{ Text="2 / 3 — View settings for all selected types", Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleLeft, Margin=Padding.Empty};
            root.Controls.Add(title, 0, 0);
            Panel settingsScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty };
            // The fixed height equals the row styles below: three 88-pixel editor rows plus a
            // 112-pixel row, 3 × 88 + 112 = 376.
            TableLayoutPanel sheet = new TableLayoutPanel { Name="globalChoices", Dock=DockStyle.Top, Height=376, ColumnCount=1, RowCount=4, Margin=Padding.Empty };
            sheet.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F)); for (int row=0; row<3; row++) sheet.RowStyles.Add(new RowStyle(SizeType.Absolute,88F)); sheet.RowStyles.Add(new RowStyle(SizeType.Absolute,112F));
            // Only the plan editor is built with true; it is also the one whose values ApplyForAll
            // propagates.
            defaultPlan = new ViewChoiceEditor("Plan", RequestedViewKind.Plan, catalog,true); defaultElevation = new ViewChoiceEditor("Elevation", RequestedViewKind.Elevation, catalog,false); defaultSection = new ViewChoiceEditor("Section", RequestedViewKind.Section, catalog,false);
            sheet.Controls.Add(defaultPlan,0,0); sheet.Controls.Add(defaultElevation,0,1); sheet.Controls.Add(defaultSection,0,2);
            // Four equal 25% columns and two 40-pixel rows for the extra options.
            TableLayoutPanel extra = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2, Margin=new Padding(0,8,0,8) }; for (int column=0; column<4; column++) extra.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25F)); extra.RowStyles.Add(new RowStyle(SizeType.Absolute,40F)); extra.RowStyles.Add(new RowStyle(SizeType.Absolute,40F));
            // This only describes behaviour; CollectDraft always stores "skip" for existing views.
            Label existing = new Label{ Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleLeft, Text="Existing views: Skip by default; choose when creating."}; extra.Controls.Add(existing,0,0); extra.SetColumnSpan(existing, 2);
            elevationSide = new ComboBox{ Dock=DockStyle.Fill, DropDownStyle=ComboBoxStyle.DropDownList, AccessibleName="Elevation side" }; elevationSide.Items.AddRange(new object[]{"Interior","Exterior","Both"}); extra.Controls.Add(new Label{Text="Elevation side",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},2,0); extra.Controls.Add(elevationSide,3,0);
            extra.Controls.Add(new Label{Text="All views crop offset (mm)",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},0,1);
            // The starting value of 750 is replaced by the saved offset in LoadSettings.
            planOffset=new NumericUpDown{Dock=DockStyle.Fill,Minimum=0,Maximum=100000,DecimalPlaces=1,Value=750,AccessibleName="All views crop offset in millimetres"}; extra.Controls.Add(planOffset,1,1);
            Label note=new Label{Text="Choices apply to every selected type. No template means no template.",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft};extra.Controls.Add(note,2,1);extra.SetColumnSpan(note,2);
            sheet.Controls.Add(extra,0,3);
            settingsScroll.Controls.Add(sheet); root.Controls.Add(settingsScroll,0,1);
            validation=new Label{Name="validation",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Margin=Padding.Empty};root.Controls.Add(validation,0,2);
            deleteCreatedViews = ButtonOf("Delete Created Views"); addToSheet = ButtonOf("Add to Sheet"); Button settingsSave=ButtonOf("Save Settings in Project"); Button importButton=ButtonOf("Import Settings"); Button exportButton=ButtonOf("Export Settings"); Button back=ButtonOf("Back"); Button cancel=ButtonOf("Cancel");
            create=new OperationProgressButton{ Text="Create Views", Dock=DockStyle.Fill, Margin=Padding.Empty, MinimumSize=new Size(0,32)};
            // Stays disabled until the owner calls SetMaintenanceAvailability(true).
            deleteCreatedViews.Enabled=false;
            // Three three-button rows are followed by a two-button row whose outer buttons line up
            // with the first and third buttons above.
            root.Controls.Add(ActionRow("settingsActions",settingsSave,deleteCreatedViews,cancel),0,3); root.Controls.Add(ActionRow("creationActions",importButton,back,create),0,4); root.Controls.Add(OuterActionRow("sheetAction",exportButton,addToSheet),0,5);
            Controls.Add(root);
            // Each dropdown is refitted when its size changes and again just before it opens, so
            // items filled in after construction are measured too.
            ZalnetraUi.ApplyFonts(this); ZalnetraUi.StyleToolTitle(title); ZalnetraUi.StyleNote(validation); ZalnetraUi.StyleNote(note); create.Font = new Font(create.Font,FontStyle.Bold); foreach (ComboBox combo in FindCombos(this)) { ComboBox current = combo; FitDropDown(current); current.SizeChanged += delegate { FitDropDown(current); }; current.DropDown += delegate { FitDropDown(current); }; }
            ToolDialogStyle.CancelRed(cancel);ToolDialogStyle.CancelRed(deleteCreatedViews);
            ZalnetraUi.AddVersionFooter(this, new ToolReleaseInfo("Create Openings Views","0.4.25",new[]{new ToolRelease("0.4.25",new DateTime(2026,9,20),new[]{"Aligns section/elevation ground lines using paper-space outlines and verifies alignment after dimensions. Caps the upper crop at 350 mm and places the section top break 250 mm above the opening."}),new ToolRelease("0.4.24",new DateTime(2026,9,19),new[]{"Updates the supplied BRIVOTO_D&W ELEV Cover family to the latest BOSS-provided revision."}),new ToolRelease("0.4.23",new DateTime(2026,9,19),new[]{"Keeps both plan break lines visible at the two crop ends and fixes plan, section and elevation dimension clearances.","Keeps sheet-page choices in memory without per-click Revit transactions and shows the selected sheet's actual title block.","Runs destructive maintenance inside the blurred selection window with red in-button progress."}),new ToolRelease("0.4.22",new DateTime(2026,9,19),new[]{"Keeps plan crops at least as wide as the physical host opening even when a high-sill window is outside the view range.","Creates two independent plan break lines for doors and windows, re-aligns section and plan datums after annotations, and applies the approved 750 mm default and annotation clearances."}),new ToolRelease("0.4.21",new DateTime(2026,9,19),new[]{"Turns the active Collect, Create and Prepare action into the progress indicator itself.","Shows real operation percentage in regular weight, fills left to right and retains a subtle completed graphite layer without a separate progress window."}),new ToolRelease("0.4.20",new DateTime(2026,9,19),new[]{"Prevents distant plan markers from enlarging the viewport bounds or the supplied sheet-frame family.","Keeps successful creation and preparation silent; result windows appear only for unexecuted or failed work."}),new ToolRelease("0.4.19",new DateTime(2026,9,19),new[]{"Fixes elevation and section lower crop edges at 100 mm below the hosting level while retaining the selected offset above and at both sides.","Builds symmetric plan crops from the selected wall opening, excludes distant markers from placement and keeps both break lines visible.","Refreshes the supplied Zero Line family."}),new ToolRelease("0.4.18",new DateTime(2026,9,19),new[]{"Builds the sheet actions on one four-module grid: Remove and Cancel above, Save and Back below, and a double-module bold Prepare action."}),new ToolRelease("0.4.17",new DateTime(2026,9,19),new[]{"Reorders the settings actions exactly as approved and keeps Add to Sheet regular weight."}),new ToolRelease("0.4.16",new DateTime(2026,9,19),new[]{"Uses the plan crop box for the rotation axis after Revit hides the crop boundary element.","Removes redundant view-category explanation text and compacts the settings grid.","Swaps Prepare Sheet and Remove From Sheets positions and keeps both labels regular weight."}),new ToolRelease("0.4.15",new DateTime(2026,9,19),new[]{"Resolves the native plan crop boundary by visibility so optional orientation no longer depends on Revit's inconsistent crop category.","Adds type-based Delete Created Views and Remove From Sheets maintenance actions with safe ownership checks.","Dims and softly blurs the parent ZENTANOR window while a custom modal choice window is open."}),new ToolRelease("0.4.14",new DateTime(2026,9,19),new[]{"Rotates only the native plan crop boundary even when section or elevation markers are visible.","Places IN / OUT from the retained oriented-plan axes and aligns section datums without annotation-boundary drift.","Places elevation height dimensions on the right side."}),new ToolRelease("0.4.13",new DateTime(2026,9,19),new[]{"Uses only stable host-wall cut-face references for opening dimensions; no helper reference planes are created.","Uses the supplied Zero Line strong reference for FFL-based elevation and section dimensions.","Applies Exterior, Interior and Both plan-orientation rules before creating IN / OUT text."}),new ToolRelease("0.4.12",new DateTime(2026,9,19),new[]{"Retains the created view when an optional orientation, crop, template, name, visibility or depth step cannot be applied.","Reports optional steps that were not applied without stopping the remaining view batch.","Falls back from unresolved elevation wall faces instead of cancelling the elevation."}),new ToolRelease("0.4.11",new DateTime(2026,9,19),new[]{"Persists choices from every wizard page inside the project.","Immediately replaces unavailable project choices with safe defaults instead of blocking view creation.","Refreshes saved choices against the live project catalog before creation and sheet preparation."}),new ToolRelease("0.4.10",new DateTime(2026,9,19),new[]{"Normalizes every plan so OUT is down and IN is up, including previously created views.","Runs dimensions as the final modeling operation after viewports, alignment, annotations and frames.","Reports only unexecuted or failed work, with the exact reason for each failure."}),new ToolRelease("0.4.9",new DateTime(2026,9,19),new[]{"Uses each placed opening's own facing direction for IN / OUT and view orientation.","Aligns prepared section and elevation datums, corrects section crop thickness and keeps PLAN clear of the wall.","Improves host-opening face reference discovery so dimensions are created consistently."}),new ToolRelease("0.4.8",new DateTime(2026,9,19),new[]{"Corrected the local launcher identity gate that rejected the valid 0.4.7 tool assembly."}),new ToolRelease("0.4.7",new DateTime(2026,9,17),new[]{"Uses actual host-wall opening boundaries for view crops and dimensions.","Adds corrected prepared-view geometry, IN / OUT placement and updated Zero Line / Elev Cover families.","Lists actual viewport types, improves result reporting and starts fresh projects at 500 mm offset."}),new ToolRelease("0.4.6",new DateTime(2026,9,17),new[]{"Added saved For All controls, copy/paste choices and Type Mark as the fresh-project naming default."}),new ToolRelease("0.4.5",new DateTime(2026,9,17),new[]{"Corrected local-test assembly identity and automatic cleanup of prior owned trial registrations."}),new ToolRelease("0.4.4",new DateTime(2026,9,17),new[]{"Corrected Enhanced view geometry and added explicit no-title viewport selection."}),new ToolRelease("0.4.3",new DateTime(2026,9,17),new[]{"Optional sheet identifiers are no longer sent to Revit when intentionally blank."}),new ToolRelease("0.4.2",new DateTime(2026,9,17),new[]{"Corrected hot-load assembly identity validation."}),new ToolRelease("0.4.1",new DateTime(2026,9,17),new[]{"Installer discovery correction for qualified pyRevit 5.1 installations."}),new ToolRelease("0.4.0",new DateTime(2026,9,17),new[]{"Create / Prepare Doors & Windows Sheet third stage with project-saved selections.","Raw placement and Enhanced / Prepared arrangement using the supplied break, zero-line and sheet-frame families.","FFL-based elevation/section bottom crops, dimensions, indications and 40 mm frame clearance below the plan."}),new ToolRelease("0.3.4",new DateTime(2026,9,16),new[]{"Recorded original view IDs; Duplicate, Replace or Skip (default) for existing outputs.","Automatic view types for all four opening categories; taller initial settings window and reordered actions.","All Templates chooser; the entered crop offset applies to all four sides of plans, elevations and sections.","Section cut at the opening midpoint; far depth equals half the opening width without crop-offset padding."}),new ToolRelease("0.3.3",new DateTime(2026,9,16),new[]{"Type-parameter naming, editable PL/EL/SE suffixes and automatic numbered duplicates.","Single creation Undo item, Back navigation, totals and remembered window placement; no Create checkboxes."}),new ToolRelease("0.3.2",new DateTime(2026,9,16),new[]{"Simple global view settings, visible category defaults and optional templates.","Separate creation actions, modeless/minimizable windows and instance quantities."}),new ToolRelease("0.3.1",new DateTime(2026,9,16),new[]{"Renamed tool to Create Openings Views."})}));
            ZalnetraUi.EnableResponsiveForm(this,MinimumSize);
            // Root fills the content area above a child named versionFooter, or down to the full
            // client height when no such control exists.
            Layout += delegate { Control footer=this.Controls["versionFooter"]; var bounds=ModelessWindowChrome.ContentBounds(this,footer==null?ClientSize.Height:footer.Top); root.SetBounds(bounds.X,bounds.Y,bounds.Width,bounds.Height); };
            // A plan change cascades to the other editors before validation; elevation and section
            // changes only revalidate. None of these raise DraftChanged.
            foreach (ViewChoiceEditor editor in AllEditors()) { editor.Changed += delegate(object sender,EventArgs args) { if(!loading){ if(ReferenceEquals(sender,defaultPlan)) ApplyForAll(); ValidateVisible(); } }; }
            // Explicit commits from any editor go through CommitDraft, which validates and then
            // notifies the owner.
            foreach (ViewChoiceEditor editor in AllEditors()) { editor.CommitRequested += delegate { CommitDraft(); }; }
            // SelectionChangeCommitted fires only for user picks, not for SelectedItem set in
            // code, and Validated fires when the offset box loses focus after a valid entry.
            defaultPlan.ForAllChanged += delegate{ if(!loading){ApplyForAll();ValidateVisible();}}; elevationSide.SelectionChangeCommitted += delegate { CommitDraft(); }; planOffset.Validated += delegate { CommitDraft(); };
            settingsSave.Click += delegate { if(TryCollect(false)) { var handler=SaveRequested; if(handler!=null) handler(this,EventArgs.Empty); } };
            create.Click += delegate { if(TryCollect(true)) { var handler=CreateRequested; if(handler!=null) handler(this,EventArgs.Empty); } };
            addToSheet.Click += delegate { if(TryCollect(false)) { var handler=AddToSheetRequested; if(handler!=null) handler(this,EventArgs.Empty); } };
            // No validation is needed because deletion doesn't use the edited choices.
            deleteCreatedViews.Click += delegate { var handler=DeleteViewsRequested; if(handler!=null) handler(this,EventArgs.Empty); };
            // The draft is written into Settings without validation, so the owner receives the
            // current values even if they are invalid.
            back.Click += delegate { CollectDraft(); var handler=BackRequested; if(handler!=null) handler(this,EventArgs.Empty); };
            exportButton.Click += delegate { ExportSettings(); }; importButton.Click += delegate { ImportSettings(); }; cancel.Click += delegate { Close(); };
            // Loading runs last so every handler already exists; the loading flag keeps them quiet
            // during the load.
            CancelButton=cancel;LoadSettings();
        }
        /// <summary>
        /// Called by the owner once it knows whether created views exist for the selection.
        /// </summary>
        internal void SetMaintenanceAvailability(bool hasCreatedViews){deleteCreatedViews.Enabled=hasCreatedViews;}
        /// <summary>
        /// Progress is forwarded to the Create button, which shows it in place of a separate
        /// window.
        /// </summary>
        internal void BeginOperationProgress(){create.BeginProgress();}
        internal void SetOperationProgress(int percent){create.SetProgress(percent);}
        internal void CompleteOperationProgress(bool succeeded){create.CompleteProgress(succeeded);}
        /// <summary>
        /// Fixed order: plan, elevation, section.
        /// </summary>
        private IEnumerable<ViewChoiceEditor> AllEditors() { return new[] { defaultPlan, defaultElevation, defaultSection }; }
        /// <summary>
        /// Pushes Settings into all controls. ApplyForAll runs while loading is still true, so
        /// inherited values reach the other editors without firing handlers; a single validation
        /// follows once the flag is cleared.
        /// </summary>
        private void LoadSettings()
        {
            loading = true;
            defaultPlan.LoadChoice(Settings.DefaultPlan, true); defaultElevation.LoadChoice(Settings.DefaultElevation, true); defaultSection.LoadChoice(Settings.DefaultSection, true);
            defaultPlan.SetForAll(Settings.ForAllViewType, Settings.ForAllTemplate, Settings.ForAllNameParameter, Settings.ForAllNameSuffix);
            // If the saved side is not one of the three items, the combo ends up with no selection
            // and CollectDraft keeps the saved value.
            elevationSide.SelectedItem = Settings.ElevationSide; planOffset.Value = (decimal)Settings.PlanCropOffsetMm;
            ApplyForAll(); loading = false; ValidateVisible();
        }
        /// <summary>
        /// Validates the current draft and, on success, installs it as Settings. It collects
        /// control values, copies them, applies the global choices to every selected type and runs
        /// the codec validation. It then checks only the three view choices against the live
        /// catalog. With requireOutput it also demands at least one requested view and at least one
        /// selected type. Any exception becomes the status text and the method returns false.
        /// </summary>
        internal bool TryCollect(bool requireOutput)
        {
            CollectDraft(); PortableProjectSettings candidate=PortableSettingsCodec.Deserialize(PortableSettingsCodec.Serialize(Settings));
            // Global plan/elevation/section choices are applied to each selected type's identity
            // on the copy, leaving the draft Settings untouched if validation fails.
            PortableSettingsCodec.UseGlobalChoices(candidate,selected.Select(item=>item.Identity));
            try { PortableSettingsCodec.Validate(candidate);
                // A settings object holding only the three default choices is enough for the
                // catalog mapping check.
                PortableProjectSettings views=new PortableProjectSettings{DefaultPlan=candidate.DefaultPlan,DefaultElevation=candidate.DefaultElevation,DefaultSection=candidate.DefaultSection};
                string availabilityError=RevitSettingsStore.ValidateMappings(views,catalog);
                if(!string.IsNullOrEmpty(availabilityError)) throw new InvalidDataException(availabilityError);
                // Only Create Views passes true; save, export and sheet actions accept settings
                // that request no views.
                if(requireOutput && (!PortableSettingsCodec.HasRequestedViews(candidate) || selected.Count==0)) throw new InvalidDataException("Nothing to create. Check Plan, Elevation or Section before Create Views.");
                // Settings becomes the copy with the global choices applied, not the raw draft.
                Settings=candidate;
                validation.Text = PortableSettingsCodec.HasRequestedViews(candidate) ? "Save settings in this project or create views. Unsaved changes are discarded on Cancel." : "Nothing to create. Check Plan, Elevation or Section before Create Views.";
                return true; }
            catch(Exception ex){validation.Text=ex.Message.Replace(Environment.NewLine," | ");return false;}
        }
        /// <summary>
        /// Copies every control value into Settings in place; the For All values are read only from
        /// the plan editor.
        /// </summary>
        private void CollectDraft()
        {
            Settings.DefaultPlan=defaultPlan.ReadChoice(); Settings.DefaultElevation=defaultElevation.ReadChoice(); Settings.DefaultSection=defaultSection.ReadChoice();
            // Existing-view handling is always stored as "skip" from this window; a missing
            // elevation-side selection keeps the previous value.
            Settings.ForAllViewType=defaultPlan.ForAllViewType; Settings.ForAllTemplate=defaultPlan.ForAllTemplate; Settings.ForAllNameParameter=defaultPlan.ForAllNameParameter; Settings.ForAllNameSuffix=defaultPlan.ForAllNameSuffix; Settings.ExistingOwnedView="skip"; Settings.ElevationSide=(string)elevationSide.SelectedItem??Settings.ElevationSide; Settings.PlanCropOffsetMm=(double)planOffset.Value;
        }
        /// <summary>
        /// Used only for the status line side effect; the result is ignored.
        /// </summary>
        private void ValidateVisible() { TryCollect(false); }
        /// <summary>
        /// DraftChanged is raised only outside loading and only for a draft that validates.
        /// </summary>
        private void CommitDraft() { if(!loading && TryCollect(false)) { EventHandler handler=DraftChanged; if(handler!=null) handler(this,EventArgs.Empty); } }
        /// <summary>
        /// Copies the plan editor's choice and its four For All values into the elevation and
        /// section editors. A nested call returns at once, and the finally block clears the flag
        /// even if ApplyInherited throws.
        /// </summary>
        private void ApplyForAll()
        {
            if(applyingForAll) return; applyingForAll=true;
            try
            {
                var master=defaultPlan.ReadChoice();
                defaultElevation.ApplyInherited(master,defaultPlan.ForAllViewType,defaultPlan.ForAllTemplate,defaultPlan.ForAllNameParameter,defaultPlan.ForAllNameSuffix);
                defaultSection.ApplyInherited(master,defaultPlan.ForAllViewType,defaultPlan.ForAllTemplate,defaultPlan.ForAllNameParameter,defaultPlan.ForAllNameSuffix);
            }
            finally{applyingForAll=false;}
        }
        /// <summary>
        /// Disabling root disables every editor and button in the grid while the owner runs an
        /// operation.
        /// </summary>
        internal void SetBusy(bool busy) { root.Enabled=!busy; UseWaitCursor=busy; }
        internal void SetStatus(string message) { validation.Text=message; }
        /// <summary>
        /// Exports only validated settings; a failed validation leaves its message on the status
        /// line and no dialog opens. The exported object is Settings after TryCollect, with the
        /// global choices applied. Cancelling the file dialog leaves the status unchanged.
        /// </summary>
        private void ExportSettings()
        {
            try { if(!TryCollect(false))return; using(SaveFileDialog dialog=new SaveFileDialog{Filter="ZENTANOR view settings (*.json)|*.json",FileName="ZENTANOR Openings Views.json",AddExtension=true}) { if(dialog.ShowDialog(this)==DialogResult.OK) { PortableSettingsCodec.ExportAtomic(dialog.FileName,Settings); validation.Text="Settings exported. Project data is unchanged."; } } }
            catch(Exception ex){validation.Text="Export failed; current choices are retained. "+ex.Message;}
        }
        /// <summary>
        /// Reads a settings file through the staging import and lets the user remap it onto the
        /// selected types in a modal dialog. It merges the result into Settings and reloads every
        /// control. Cancelling the file dialog changes nothing, and cancelling the remap dialog
        /// keeps Settings and reports it. Errors from reading, remapping or merging are shown on
        /// the status line.
        /// </summary>
        private void ImportSettings()
        {
            using(OpenFileDialog dialog=new OpenFileDialog{Filter="ZENTANOR view settings (*.json)|*.json",CheckFileExists=true}) { if(dialog.ShowDialog(this)!=DialogResult.OK) return;
                try{PortableProjectSettings imported=RevitSettingsStore.ImportStaged(dialog.FileName);using(ImportRemapForm remap=new ImportRemapForm(imported,selected))
                    {
                        if(ModalBackdrop.ShowDialog(this,remap)!=DialogResult.OK){validation.Text="Import cancelled; current settings preserved.";return;}
                        Settings=PortableSettingsCodec.MergeImport(Settings,remap.Result);
                    } LoadSettings(); validation.Text="Imported choices are staged. Save Settings in Project to keep them in this project."; }
                catch(Exception ex){validation.Text="Import rejected; current settings preserved. "+ex.Message;}
            }
        }
        /// <summary>
        /// Builds a row of equal-width buttons with 8-pixel gaps. It has 2n+1 columns: a leading
        /// spacer, each button column, a gap column between buttons, and a trailing spacer. The
        /// Layout handler reads the gap width from column 2, so at least two buttons are needed;
        /// every call here passes three.
        /// </summary>
        private static TableLayoutPanel ActionRow(string name,params Button[] buttons)
        {
            TableLayoutPanel row=new TableLayoutPanel{Name=name,Dock=DockStyle.Fill,ColumnCount=buttons.Length*2+1,Margin=new Padding(0,8,0,0)};
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50F));
            for(int i=0;i<buttons.Length;i++){row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F/buttons.Length));if(i+1<buttons.Length)row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,8F));row.Controls.Add(buttons[i],i*2+1,0);}row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50F));
            // Button columns are made absolute so the buttons fill the row and the spacers
            // collapse. At 1000 pixels with three buttons and 8-pixel gaps, each button gets (1000
            // − 16) / 3 = 328 pixels; Math.Max keeps the width at least 1.
            row.Layout+=delegate{int gaps=(int)Math.Round(row.ColumnStyles[2].Width);int width=Math.Max(1,(row.ClientSize.Width-gaps*(buttons.Length-1))/buttons.Length);for(int i=0;i<buttons.Length;i++){row.ColumnStyles[i*2+1].SizeType=SizeType.Absolute;row.ColumnStyles[i*2+1].Width=width;}};
            return row;
        }
        /// <summary>
        /// Five columns: thirds separated by 8-pixel gaps. The left and right buttons occupy the
        /// outer thirds and the middle third stays empty. Because the thirds share the width left
        /// after 16 fixed pixels, they match the first and third buttons of a three-button
        /// ActionRow of the same width.
        /// </summary>
        private static TableLayoutPanel OuterActionRow(string name,Button left,Button right)
        {
            TableLayoutPanel row=new TableLayoutPanel{Name=name,Dock=DockStyle.Fill,ColumnCount=5,Margin=new Padding(0,8,0,0)};
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F/3));row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,8F));row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F/3));row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,8F));row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F/3));
            row.Controls.Add(left,0,0);row.Controls.Add(right,4,0);
            return row;
        }
        /// <summary>
        /// Widens the dropdown list to fit its longest item without shrinking it below the combo.
        /// Each non-null item is measured with the combo's font, plus the scrollbar width and 24
        /// pixels of padding, and the result is capped at 1200. A 300-pixel item with a 17-pixel
        /// scrollbar needs 341 pixels.
        /// </summary>
        internal static void FitDropDown(ComboBox combo)
        {
            int width=combo.Width;foreach(object item in combo.Items) if(item!=null) width=Math.Max(width,TextRenderer.MeasureText(item.ToString(),combo.Font).Width+SystemInformation.VerticalScrollBarWidth+24);
            combo.DropDownWidth=Math.Min(Math.Max(width,combo.Width),1200);
        }
        /// <summary>
        /// Depth-first walk that yields every ComboBox under root, including ones nested in panels.
        /// It runs once in the constructor, so combos added later are not hooked for refitting.
        /// </summary>
        private static IEnumerable<ComboBox> FindCombos(Control root)
        {
            foreach(Control child in root.Controls)
            {
                ComboBox combo=child as ComboBox; if(combo!=null)yield return combo; foreach(ComboBox nested in FindCombos(child))yield return nested;
            }
        }
        /// <summary>
        /// Every button fills its grid cell, has no margin and is at least 32 pixels tall.
        /// </summary>
        private static Button ButtonOf(string text){return new Button{Text=text,Dock=DockStyle.Fill,Margin=Padding.Empty,MinimumSize=new Size(0,32)};}
    }
}
