/*
 * Edits the view-creation settings shared by every selected opening type. The form works on its
 * own Settings object, which is rebuilt from the caller's settings through the codec. Three
 * ViewChoiceEditor rows cover plan, elevation and section. The plan row's "for all" values are
 * copied down into the other two by ApplyForAll. Each action button funnels through TryCollect,
 * which copies the controls into Settings, checks a separate working copy and adopts it only on
 * success, then raises the matching event for the host to act on. The loading flag mutes change
 * handling while LoadSettings fills the controls, and the host drives busy state, status text and
 * progress on the Create button through the internal methods.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.DoorWindowSchedules.ViewCreator {
 internal sealed class ViewCreatorForm : Form {
  /// <summary>
  /// Gives the editors their choice lists, repairs unavailable choices at construction and checks
  /// the default choices inside TryCollect.
  /// </summary>
  readonly RevitViewCatalog catalog;
  /// <summary>
  /// Supplies the identities passed to UseGlobalChoices; when it is empty, TryCollect(true) fails,
  /// so Create raises nothing.
  /// </summary>
  readonly List<SelectedOpeningType> selected;
  /// <summary>
  /// Replaced by the checked working copy in TryCollect and by the merge in ImportSettings.
  /// CollectDraft also writes raw control values into it before any check, so after a failed
  /// TryCollect it still holds those values.
  /// </summary>
  internal PortableProjectSettings Settings{get;private set;}
  /// <summary>
  /// Only defaultPlan is built with the final flag true, and only its ForAll values are stored;
  /// elevation and section receive them through ApplyInherited.
  /// </summary>
  readonly ViewChoiceEditor defaultPlan,defaultElevation,defaultSection;
  readonly ComboBox elevationSide; readonly NumericUpDown planOffset;
  readonly Label validation;readonly TableLayoutPanel root;
  readonly Button deleteCreatedViews,addToSheet;
  readonly OperationProgressButton create;
  /// <summary>
  /// loading makes the editor handlers, ForAllChanged and CommitDraft do nothing while LoadSettings
  /// runs. applyingForAll stops ApplyForAll from entering itself again while it pushes values into
  /// the other editors.
  /// </summary>
  bool loading,applyingForAll;
  /// <summary>
  /// Field-backed delegates: each is raised by a null check on its field, and only from this form's
  /// own handlers.
  /// </summary>
  EventHandler saveRequested,createRequested,addSheetRequested,deleteRequested,backRequested,draftChanged;
  /// <summary>
  /// Custom accessors combine and remove handlers on the backing fields. SaveRequested,
  /// CreateRequested and AddToSheetRequested fire only after TryCollect succeeds.
  /// </summary>
  internal event EventHandler SaveRequested{add{saveRequested=(EventHandler)Delegate.Combine(saveRequested,value);}remove{saveRequested=(EventHandler)Delegate.Remove(saveRequested,value);}}
  internal event EventHandler CreateRequested{add{createRequested=(EventHandler)Delegate.Combine(createRequested,value);}remove{createRequested=(EventHandler)Delegate.Remove(createRequested,value);}}
  internal event EventHandler AddToSheetRequested{add{addSheetRequested=(EventHandler)Delegate.Combine(addSheetRequested,value);}remove{addSheetRequested=(EventHandler)Delegate.Remove(addSheetRequested,value);}}
  internal event EventHandler DeleteViewsRequested{add{deleteRequested=(EventHandler)Delegate.Combine(deleteRequested,value);}remove{deleteRequested=(EventHandler)Delegate.Remove(deleteRequested,value);}}
  internal event EventHandler BackRequested{add{backRequested=(EventHandler)Delegate.Combine(backRequested,value);}remove{backRequested=(EventHandler)Delegate.Remove(backRequested,value);}}
  internal event EventHandler DraftChanged{add{draftChanged=(EventHandler)Delegate.Combine(draftChanged,value);}remove{draftChanged=(EventHandler)Delegate.Remove(draftChanged,value);}}
  internal bool ProjectSettingsCommitted{get;set;}
  internal ViewCreatorForm(Autodesk.Revit.DB.Document document,List<SelectedOpeningType> selected,RevitViewCatalog catalog,PortableProjectSettings settings) {
   // Unavailable choices are replaced from the catalog before any editor loads them, so the
   // editors never start on a choice missing from their lists.
   this.selected=selected;this.catalog=catalog;Settings=PortableSettingsCodec.Deserialize(PortableSettingsCodec.Serialize(settings));catalog.ReplaceUnavailableChoices(Settings);
   Text="ZENTANOR | Create Openings Views";Name="openingsSettingsWindow";ClientSize=new Size(1120,776);MinimumSize=new Size(880,720);
   StartPosition=FormStartPosition.CenterScreen;ZalnetraUi.ConfigureToolForm(this,"Create Openings Views");
   // The root grid is not docked; the Layout handler sets its bounds by hand so it stays inside
   // the window chrome and above the footer.
   ModelessWindowChrome.AddMinimize(this);root=new TableLayoutPanel{Name="masterGrid",ColumnCount=1,RowCount=6,Margin=Padding.Empty};
   // A height of 0 marks the single percentage row, which takes all spare space. The rows come out
   // as title 32, body filling the rest, validation 56, and three 48-pixel action rows.
   root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));foreach(int height in new[]{32,0,56,48,48,48}) root.RowStyles.Add(new RowStyle(height==0?SizeType.Percent:SizeType.Absolute,height==0?100f:height));
   var title=new Label{Text="2 / 3 — View settings for all selected types",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Margin=Padding.Empty};
   root.Controls.Add(title,0,0);var body=new Panel{Dock=DockStyle.Fill,AutoScroll=true,Margin=Padding.Empty};
   // Its fixed 376 pixels equal three 88-pixel editor rows plus the 112-pixel globals row. The
   // body panel scrolls when the window is shorter than that.
   var globalChoices=new TableLayoutPanel{Name="globalChoices",Dock=DockStyle.Top,Height=376,ColumnCount=1,RowCount=4,Margin=Padding.Empty};
   globalChoices.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));for(int i=0;i<3;i++) globalChoices.RowStyles.Add(new RowStyle(SizeType.Absolute,88));
   globalChoices.RowStyles.Add(new RowStyle(SizeType.Absolute,112));
   defaultPlan=new ViewChoiceEditor("Plan",RequestedViewKind.Plan,catalog,true);defaultElevation=new ViewChoiceEditor("Elevation",RequestedViewKind.Elevation,catalog,false);
   defaultSection=new ViewChoiceEditor("Section",RequestedViewKind.Section,catalog,false);
   globalChoices.Controls.Add(defaultPlan,0,0);globalChoices.Controls.Add(defaultElevation,0,1);globalChoices.Controls.Add(defaultSection,0,2);
   var globals=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,RowCount=2,Margin=new Padding(0,8,0,8)};
   for(int i=0;i<4;i++) globals.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));globals.RowStyles.Add(new RowStyle(SizeType.Absolute,40));globals.RowStyles.Add(new RowStyle(SizeType.Absolute,40));
   var existing=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Text="Existing views: Skip by default; choose when creating."};
   // DropDownList limits the side to the three strings added below, so CollectDraft can read
   // SelectedItem as a string.
   globals.Controls.Add(existing,0,0);globals.SetColumnSpan(existing,2);elevationSide=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName="Elevation side"};
   elevationSide.Items.AddRange(new object[]{"Interior","Exterior","Both"});globals.Controls.Add(new Label{Text="Elevation side",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},2,0);globals.Controls.Add(elevationSide,3,0);
   globals.Controls.Add(new Label{Text="All views crop offset (mm)",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},0,1);
   // Holds millimetres from 0 to 100000 with one decimal. The starting 750 is overwritten by
   // LoadSettings.
   planOffset=new NumericUpDown{Dock=DockStyle.Fill,Minimum=0,Maximum=100000,DecimalPlaces=1,Value=750,AccessibleName="All views crop offset in millimetres"};
   globals.Controls.Add(planOffset,1,1);var explain=new Label{Text="Choices apply to every selected type. No template means no template.",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft};
   globals.Controls.Add(explain,2,1);globals.SetColumnSpan(explain,2);
   globalChoices.Controls.Add(globals,0,3);
   body.Controls.Add(globalChoices);root.Controls.Add(body,0,1);validation=new Label{Name="validation",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Margin=Padding.Empty};
   // Stays disabled until the host calls SetMaintenanceAvailability(true).
   root.Controls.Add(validation,0,2);var save=ButtonOf("Save Settings in Project");deleteCreatedViews=ButtonOf("Delete Created Views");deleteCreatedViews.Enabled=false;
   addToSheet=ButtonOf("Add to Sheet");var cancel=ButtonOf("Cancel");var importSettings=ButtonOf("Import Settings");var exportSettings=ButtonOf("Export Settings");var back=ButtonOf("Back");
   root.Controls.Add(ActionRow("settingsActions",save,deleteCreatedViews,cancel),0,3);
   // Create is an OperationProgressButton so the progress methods below can show progress inside
   // it.
   root.Controls.Add(ActionRow("creationActions",importSettings,back,create=new OperationProgressButton{Text="Create Views",Dock=DockStyle.Fill,Margin=Padding.Empty,MinimumSize=new Size(0,32)}),0,4);
   root.Controls.Add(OuterActionRow("sheetAction",exportSettings,addToSheet),0,5);
   Controls.Add(root);
   ZalnetraUi.ApplyFonts(this);ZalnetraUi.StyleToolTitle(title);ZalnetraUi.StyleNote(validation);ZalnetraUi.StyleNote(explain);create.Font=new Font(create.Font,FontStyle.Bold);
   // FindCombos also reaches combos nested inside the editors. Re-fitting on resize and just
   // before each drop-down means items added after construction are measured too.
   foreach(var combo in FindCombos(this)) { var current=combo;FitDropDown(current);current.SizeChanged+=(_,__)=>FitDropDown(current);current.DropDown+=(_,__)=>FitDropDown(current); }
   ToolDialogStyle.CancelRed(cancel);ToolDialogStyle.CancelRed(deleteCreatedViews);
   ZalnetraUi.AddVersionFooter(this,new ToolReleaseInfo("Create Openings Views","0.4.25",new ToolRelease[]{
    new ToolRelease("0.4.25",new DateTime(2026,9,20),new string[]{"Aligns section/elevation ground lines using paper-space outlines and verifies alignment after dimensions. Caps the upper crop at 350 mm and places the section top break 250 mm above the opening."}),
    new ToolRelease("0.4.24",new DateTime(2026,9,19),new string[]{"Updates the supplied BRIVOTO_D&W ELEV Cover family to the latest BOSS-provided revision."}),
    new ToolRelease("0.4.23",new DateTime(2026,9,19),new string[]{"Keeps both plan break lines visible at the two crop ends and fixes plan, section and elevation dimension clearances.","Keeps sheet-page choices in memory without per-click Revit transactions and shows the selected sheet's actual title block.","Runs destructive maintenance inside the blurred selection window with red in-button progress."}),
    new ToolRelease("0.4.22",new DateTime(2026,9,19),new string[]{"Keeps plan crops at least as wide as the physical host opening even when a high-sill window is outside the view range.","Creates two independent plan break lines for doors and windows, re-aligns section and plan datums after annotations, and applies the approved 750 mm default and annotation clearances."}),
    new ToolRelease("0.4.21",new DateTime(2026,9,19),new string[]{"Turns the active Collect, Create and Prepare action into the progress indicator itself.","Shows real operation percentage in regular weight, fills left to right and retains a subtle completed graphite layer without a separate progress window."}),
    new ToolRelease("0.4.20",new DateTime(2026,9,19),new string[]{"Prevents distant plan markers from enlarging the viewport bounds or the supplied sheet-frame family.","Keeps successful creation and preparation silent; result windows appear only for unexecuted or failed work."}),
    new ToolRelease("0.4.19",new DateTime(2026,9,19),new string[]{"Fixes elevation and section lower crop edges at 100 mm below the hosting level while retaining the selected offset above and at both sides.","Builds symmetric plan crops from the selected wall opening, excludes distant markers from placement and keeps both break lines visible.","Refreshes the supplied Zero Line family."}),
    new ToolRelease("0.4.18",new DateTime(2026,9,19),new string[]{"Builds the sheet actions on one four-module grid: Remove and Cancel above, Save and Back below, and a double-module bold Prepare action."}),
    new ToolRelease("0.4.17",new DateTime(2026,9,19),new string[]{"Reorders the settings actions exactly as approved and keeps Add to Sheet regular weight."}),new ToolRelease("0.4.16",new DateTime(2026,9,19),new[]{"Uses the plan crop box for the rotation axis after Revit hides the crop boundary element.","Removes redundant view-category explanation text and compacts the settings grid.","Swaps Prepare Sheet and Remove From Sheets positions and keeps both labels regular weight."}),
    new ToolRelease("0.4.15",new DateTime(2026,9,19),new[]{"Resolves the native plan crop boundary by visibility so optional orientation no longer depends on Revit's inconsistent crop category.","Adds type-based Delete Created Views and Remove From Sheets maintenance actions with safe ownership checks.","Dims and softly blurs the parent ZENTANOR window while a custom modal choice window is open."}),
    new ToolRelease("0.4.14",new DateTime(2026,9,19),new[]{"Rotates only the native plan crop boundary even when section or elevation markers are visible.","Places IN / OUT from the retained oriented-plan axes and aligns section datums without annotation-boundary drift.","Places elevation height dimensions on the right side."}),
    new ToolRelease("0.4.13",new DateTime(2026,9,19),new[]{"Uses only stable host-wall cut-face references for opening dimensions; no helper reference planes are created.","Uses the supplied Zero Line strong reference for FFL-based elevation and section dimensions.","Applies Exterior, Interior and Both plan-orientation rules before creating IN / OUT text."}),
    new ToolRelease("0.4.12",new DateTime(2026,9,19),new[]{"Retains the created view when an optional orientation, crop, template, name, visibility or depth step cannot be applied.","Reports optional steps that were not applied without stopping the remaining view batch.","Falls back from unresolved elevation wall faces instead of cancelling the elevation."}),
    new ToolRelease("0.4.11",new DateTime(2026,9,19),new[]{"Persists choices from every wizard page inside the project.","Immediately replaces unavailable project choices with safe defaults instead of blocking view creation.","Refreshes saved choices against the live project catalog before creation and sheet preparation."}),
    new ToolRelease("0.4.10",new DateTime(2026,9,19),new[]{"Normalizes every plan so OUT is down and IN is up, including previously created views.","Runs dimensions as the final modeling operation after viewports, alignment, annotations and frames.","Reports only unexecuted or failed work, with the exact reason for each failure."}),
    new ToolRelease("0.4.9",new DateTime(2026,9,19),new[]{"Uses each placed opening's own facing direction for IN / OUT and view orientation.","Aligns prepared section and elevation datums, corrects section crop thickness and keeps PLAN clear of the wall.","Improves host-opening face reference discovery so dimensions are created consistently."}),
    new ToolRelease("0.4.8",new DateTime(2026,9,19),new[]{"Corrected the local launcher identity gate that rejected the valid 0.4.7 tool assembly."}),
    new ToolRelease("0.4.7",new DateTime(2026,9,17),new[]{"Uses actual host-wall opening boundaries for view crops and dimensions.","Adds corrected prepared-view geometry, IN / OUT placement and updated Zero Line / Elev Cover families.","Lists actual viewport types, improves result reporting and starts fresh projects at 500 mm offset."}),
    new ToolRelease("0.4.6",new DateTime(2026,9,17),new[]{"Added saved For All controls, copy/paste choices and Type Mark as the fresh-project naming default."}),
    new ToolRelease("0.4.5",new DateTime(2026,9,17),new[]{"Corrected local-test assembly identity and automatic cleanup of prior owned trial registrations."}),
    new ToolRelease("0.4.4",new DateTime(2026,9,17),new[]{"Corrected Enhanced view geometry and added explicit no-title viewport selection."}),
    new ToolRelease("0.4.3",new DateTime(2026,9,17),new[]{"Optional sheet identifiers are no longer sent to Revit when intentionally blank."}),
    new ToolRelease("0.4.2",new DateTime(2026,9,17),new[]{"Corrected hot-load assembly identity validation."}),
    new ToolRelease("0.4.1",new DateTime(2026,9,17),new[]{"Installer discovery correction for qualified pyRevit 5.1 installations."}),
    new ToolRelease("0.4.0",new DateTime(2026,9,17),new[]{"Create / Prepare Doors & Windows Sheet third stage with project-saved selections.","Raw placement and Enhanced / Prepared arrangement using the supplied break, zero-line and sheet-frame families.","FFL-based elevation/section bottom crops, dimensions, indications and 40 mm frame clearance below the plan."}),
    new ToolRelease("0.3.4",new DateTime(2026,9,16),new[]{"Recorded original view IDs; Duplicate, Replace or Skip (default) for existing outputs.","Automatic view types for all four opening categories; taller initial settings window and reordered actions.","All Templates chooser; the entered crop offset applies to all four sides of plans, elevations and sections.","Section cut at the opening midpoint; far depth equals half the opening width without crop-offset padding."}),
    new ToolRelease("0.3.3",new DateTime(2026,9,16),new[]{"Type-parameter naming, editable PL/EL/SE suffixes and automatic numbered duplicates.","Single creation Undo item, Back navigation, totals and remembered window placement; no Create checkboxes."}),
    new ToolRelease("0.3.2",new DateTime(2026,9,16),new[]{"Simple global view settings, visible category defaults and optional templates.","Separate creation actions, modeless/minimizable windows and instance quantities."}),
    new ToolRelease("0.3.1",new DateTime(2026,9,16),new[]{"Renamed tool to Create Openings Views."})}));
    ZalnetraUi.EnableResponsiveForm(this,MinimumSize);
    // Looks up a control named versionFooter and fits root into the chrome's content bounds ending
    // at that control's top. Without it, root extends to the full client height.
    LayoutEventHandler layout=(_,__)=>{var version=Controls["versionFooter"];var bounds=ModelessWindowChrome.ContentBounds(this,version==null?ClientSize.Height:version.Top);root.SetBounds(bounds.X,bounds.Y,bounds.Width,bounds.Height);};
    Layout+=layout;
    // Only a change in the plan editor is pushed to the other two; any editor change re-validates.
    // Nothing runs while loading is set.
    foreach(var editor in AllEditors()) editor.Changed+=(sender,args)=>{if(!loading){if(ReferenceEquals(sender,defaultPlan)) ApplyForAll();ValidateVisible();}};
    // A commit from any editor checks the draft and, on success, raises DraftChanged.
    foreach(var editor in AllEditors()) editor.CommitRequested+=(_,__)=>CommitDraft();
    defaultPlan.ForAllChanged+=(_,__)=>{if(!loading){ApplyForAll();ValidateVisible();}};
    // SelectionChangeCommitted fires only for user picks, not when LoadSettings sets SelectedItem
    // in code, so loading settings raises no DraftChanged here.
    elevationSide.SelectionChangeCommitted+=(_,__)=>CommitDraft();
    // Validated fires when focus leaves the offset box, so typing alone does not commit.
    planOffset.Validated+=(_,__)=>CommitDraft();
    // Save and Add to Sheet accept settings that request no views; only Create passes true and
    // demands requested views and a non-empty selection.
    save.Click+=(_,__)=>{if(TryCollect(false) && saveRequested!=null) saveRequested(this,EventArgs.Empty);};
    create.Click+=(_,__)=>{if(TryCollect(true) && createRequested!=null) createRequested(this,EventArgs.Empty);};
    addToSheet.Click+=(_,__)=>{if(TryCollect(false) && addSheetRequested!=null) addSheetRequested(this,EventArgs.Empty);};
    // Delete runs no validation, because it works on views already created rather than on the
    // current choices.
    deleteCreatedViews.Click+=(_,__)=>{if(deleteRequested!=null) deleteRequested(this,EventArgs.Empty);};
    // Back copies the controls into Settings without validating, so the host sees the current
    // draft even when it would fail TryCollect.
    back.Click+=(_,__)=>{CollectDraft();if(backRequested!=null) backRequested(this,EventArgs.Empty);};
    exportSettings.Click+=(_,__)=>ExportSettings();
    importSettings.Click+=(_,__)=>ImportSettings();
    // Cancel closes without collecting, and CancelButton maps Esc to the same button.
    cancel.Click+=(_,__)=>Close();
    CancelButton=cancel;
    // Runs last so every control and handler exists, and the loading flag keeps the attached
    // handlers quiet.
    LoadSettings();
   }
   /// <summary>
   /// The host calls this to enable Delete Created Views once it knows created views exist.
   /// </summary>
   internal void SetMaintenanceAvailability(bool hasCreatedViews){deleteCreatedViews.Enabled=hasCreatedViews;}
   /// <summary>
   /// These three forward progress calls to the Create button, which shows the progress itself.
   /// </summary>
   internal void BeginOperationProgress(){create.BeginProgress();}
   internal void SetOperationProgress(int percent){create.SetProgress(percent);}
   internal void CompleteOperationProgress(bool succeeded){create.CompleteProgress(succeeded);}
   /// <summary>
   /// Plan comes first; the handler loops above rely only on membership, not on order.
   /// </summary>
   IEnumerable<ViewChoiceEditor> AllEditors(){return new[]{defaultPlan,defaultElevation,defaultSection};}
   void LoadSettings(){
    // Each editor loads its stored choice. The "for all" values load only into the plan editor,
    // which later passes them down.
    loading=true;defaultPlan.LoadChoice(Settings.DefaultPlan,true);defaultElevation.LoadChoice(Settings.DefaultElevation,true);defaultSection.LoadChoice(Settings.DefaultSection,true);
    defaultPlan.SetForAll(Settings.ForAllViewType,Settings.ForAllTemplate,Settings.ForAllNameParameter,Settings.ForAllNameSuffix);
    // If ElevationSide is not one of the three items, nothing is selected, and CollectDraft then
    // keeps the stored value. An offset outside 0–100000 makes NumericUpDown throw
    // ArgumentOutOfRangeException.
    elevationSide.SelectedItem=Settings.ElevationSide;planOffset.Value=(decimal)Settings.PlanCropOffsetMm;
    // Called directly because the Changed handlers are muted while loading is set.
    ApplyForAll();
    loading=false;ValidateVisible();
   }
   /// <summary>
   /// Returns true only when the working copy passes the codec check, the catalog mapping check
   /// and, if requireOutput, the output check. Every failure lands in one catch that writes the
   /// message to the validation label.
   /// </summary>
   internal bool TryCollect(bool requireOutput) {
    CollectDraft();
    // The working copy comes from a serialize/deserialize round trip of Settings. The global
    // choices are then applied for the identities of the selected types.
    var work=PortableSettingsCodec.Deserialize(PortableSettingsCodec.Serialize(Settings));PortableSettingsCodec.UseGlobalChoices(work,selected.Select(item=>item.Identity));
    try {
     PortableSettingsCodec.Validate(work);
     // Only the three default choices are checked against the catalog; the other settings are left
     // to PortableSettingsCodec.Validate.
     var savedChoices=new PortableProjectSettings{DefaultPlan=work.DefaultPlan,DefaultElevation=work.DefaultElevation,DefaultSection=work.DefaultSection};
     string mappingError=RevitSettingsStore.ValidateMappings(savedChoices,catalog);
     // A non-empty mapping error becomes an exception so it reaches the same catch as the codec's
     // own errors.
     if(!string.IsNullOrEmpty(mappingError)) throw new InvalidDataException(mappingError);
     if(requireOutput){
      // With requireOutput, either no requested view or an empty selection rejects Create, even
      // though the settings are otherwise valid.
      if(!PortableSettingsCodec.HasRequestedViews(work)||selected.Count==0) throw new InvalidDataException("Nothing to create. Check Plan, Elevation or Section before Create Views.");
     }
     // Adopted only after every check passes, so Settings then holds the globally applied version
     // that the events and export use.
     Settings=work;
     // The note differs only by whether any view is requested, which lets Save succeed while still
     // warning that Create has nothing to do.
     validation.Text=PortableSettingsCodec.HasRequestedViews(work)?"Save settings in this project or create views. Unsaved changes are discarded on Cancel.":"Nothing to create. Check Plan, Elevation or Section before Create Views.";
     return true;
    }
    catch(Exception ex){validation.Text=ex.Message.Replace(Environment.NewLine," | ");return false;}
   }
   void CollectDraft(){
    Settings.DefaultPlan=defaultPlan.ReadChoice();Settings.DefaultElevation=defaultElevation.ReadChoice();Settings.DefaultSection=defaultSection.ReadChoice();
    // ExistingOwnedView is forced to "skip" on every collect, whatever was loaded or imported; the
    // existing-views label says the choice is made at creation.
    Settings.ForAllViewType=defaultPlan.ForAllViewType;Settings.ForAllTemplate=defaultPlan.ForAllTemplate;Settings.ForAllNameParameter=defaultPlan.ForAllNameParameter;Settings.ForAllNameSuffix=defaultPlan.ForAllNameSuffix;Settings.ExistingOwnedView="skip";
    // The side falls back to the stored value when nothing is selected. The decimal offset is
    // stored as a double in millimetres.
    Settings.ElevationSide=elevationSide.SelectedItem as string??Settings.ElevationSide;Settings.PlanCropOffsetMm=(double)planOffset.Value;
   }
   /// <summary>
   /// Runs TryCollect only for its side effects on the label and Settings; the result is discarded.
   /// </summary>
   void ValidateVisible(){TryCollect(false);}
   /// <summary>
   /// Skipped while loading. DraftChanged is raised only when TryCollect(false) succeeds, so the
   /// host never receives a draft that failed validation.
   /// </summary>
   void CommitDraft(){if(!loading&&TryCollect(false)&&draftChanged!=null)draftChanged(this,EventArgs.Empty);}
   void ApplyForAll(){
    if(applyingForAll)return;applyingForAll=true;
    // Elevation and section both receive the plan choice and the plan's four "for all" values. The
    // finally clears the guard even if ApplyInherited throws.
    try{var basis=defaultPlan.ReadChoice();defaultElevation.ApplyInherited(basis,defaultPlan.ForAllViewType,defaultPlan.ForAllTemplate,defaultPlan.ForAllNameParameter,defaultPlan.ForAllNameSuffix);defaultSection.ApplyInherited(basis,defaultPlan.ForAllViewType,defaultPlan.ForAllTemplate,defaultPlan.ForAllNameParameter,defaultPlan.ForAllNameSuffix);}finally{applyingForAll=false;}
   }
   /// <summary>
   /// Disabling root locks every editor and button at once. The footer and the window chrome sit
   /// outside root and stay active.
   /// </summary>
   internal void SetBusy(bool busy){root.Enabled=!busy;UseWaitCursor=busy;}
   internal void SetStatus(string message){validation.Text=message;}
   void ExportSettings(){
    // Exports only after TryCollect succeeds, so the file receives the validated, globally applied
    // Settings. Cancelling the file dialog changes nothing.
    try{if(!TryCollect(false))return;using(var dialog=new SaveFileDialog{Filter="ZENTANOR view settings (*.json)|*.json",FileName="ZENTANOR Openings Views.json",AddExtension=true}){if(dialog.ShowDialog(this)==DialogResult.OK){PortableSettingsCodec.ExportAtomic(dialog.FileName,Settings);validation.Text="Settings exported. Project data is unchanged.";}}}
    catch(Exception ex){validation.Text="Export failed; current choices are retained. "+ex.Message;}
   }
   /// <summary>
   /// Closing the file dialog returns silently. A cancelled remap or a failed read or merge leaves
   /// Settings as it was and explains why in the label.
   /// </summary>
   void ImportSettings(){
    using(var dialog=new OpenFileDialog{Filter="ZENTANOR view settings (*.json)|*.json",CheckFileExists=true}) {
     if(dialog.ShowDialog(this)!=DialogResult.OK)return;
     // The file is staged, remapped against the selected types in a modal window, then merged into
     // Settings. LoadSettings refreshes the controls and its validation message, and the import
     // note then overwrites that message; nothing is stored in the project until Save.
     try{var staged=RevitSettingsStore.ImportStaged(dialog.FileName);using(var remap=new ImportRemapForm(staged,selected)){if(ModalBackdrop.ShowDialog(this,remap)!=DialogResult.OK){validation.Text="Import cancelled; current settings preserved.";return;}Settings=PortableSettingsCodec.MergeImport(Settings,remap.Result);}LoadSettings();validation.Text="Imported choices are staged. Save Settings in Project to keep them in this project.";}
     catch(Exception ex){validation.Text="Import rejected; current settings preserved. "+ex.Message;}
    }
   }
   /// <summary>
   /// Builds 2n+1 columns: a 50% spacer, each button column with an 8-pixel gap between neighbours,
   /// and a closing 50% spacer. Buttons sit at odd columns 1, 3 and 5.
   /// </summary>
   static TableLayoutPanel ActionRow(string name,params Button[] buttons) {
    var row=new TableLayoutPanel{Name=name,Dock=DockStyle.Fill,ColumnCount=buttons.Length*2+1,Margin=new Padding(0,8,0,0)};row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
    for(int i=0;i<buttons.Length;i++) {
     row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/buttons.Length));if(i+1<buttons.Length)row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,8));
     row.Controls.Add(buttons[i],i*2+1,0);
    }
    row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
    // Each layout turns the button columns into equal fixed widths that fill the row, leaving the
    // outer spacers empty. With three buttons and a 1000-pixel row, the gap is 8 and each button
    // gets (1000−16)/3 = 328. With one button, the gap times zero removes it from the sum; the
    // width never drops below 1.
    row.Layout+=(_,__)=>{int gap=(int)Math.Round(row.ColumnStyles[2].Width);int width=Math.Max(1,(row.ClientSize.Width-gap*(buttons.Length-1))/buttons.Length);for(int i=0;i<buttons.Length;i++){row.ColumnStyles[i*2+1].SizeType=SizeType.Absolute;row.ColumnStyles[i*2+1].Width=width;}};
    return row;
   }
   /// <summary>
   /// Three equal thirds with 8-pixel gaps, and the middle third left empty. Each outer button is
   /// (W−16)/3 wide, the same as a three-button ActionRow, so Export and Add to Sheet line up under
   /// the first and last buttons above.
   /// </summary>
   static TableLayoutPanel OuterActionRow(string name,Button left,Button right) {
    var row=new TableLayoutPanel{Name=name,Dock=DockStyle.Fill,ColumnCount=5,Margin=new Padding(0,8,0,0)};
    row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/3));row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,8));row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/3));row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,8));row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/3));
    row.Controls.Add(left,0,0);row.Controls.Add(right,4,0);return row;
   }
   internal static void FitDropDown(ComboBox combo){
    // Measures each item's text and adds the scroll-bar width plus 24 pixels. For a 200-pixel
    // combo whose longest item is 300 wide with a 17-pixel scroll bar, the result is 341.
    int width=combo.Width;foreach(object item in combo.Items){if(item!=null)width=Math.Max(width,TextRenderer.MeasureText(item.ToString(),combo.Font).Width+SystemInformation.VerticalScrollBarWidth+24);}
    // The drop-down is never narrower than the combo itself, and never wider than 1200 or below 1
    // pixel.
    combo.DropDownWidth=Math.Max(1,Math.Min(Math.Max(width,combo.Width),1200));
   }
   /// <summary>
   /// Depth-first and recursive, so combos nested at any depth are yielded, and each combo's own
   /// children are searched too.
   /// </summary>
   static IEnumerable<ComboBox> FindCombos(Control root){foreach(Control control in root.Controls){var combo=control as ComboBox;if(combo!=null)yield return combo;foreach(var nested in FindCombos(control))yield return nested;}}
   /// <summary>
   /// Every action button fills its grid cell with no margin and is at least 32 pixels tall.
   /// </summary>
   static Button ButtonOf(string text){return new Button{Text=text,Dock=DockStyle.Fill,Margin=Padding.Empty,MinimumSize=new Size(0,32)};}
 }
}
