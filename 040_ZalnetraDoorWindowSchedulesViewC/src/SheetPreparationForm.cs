/*
 * A modeless WinForms dialog that edits a working copy of sheet-preparation settings against a
 * catalog of sheets, title blocks, text, dimension and viewport types, and tool-created opening
 * bundles. The constructor builds the layout and wires the handlers, then calls LoadSettings to
 * push the stored choices into the controls. User changes flow through CommitDraft, which uses
 * CollectDraft to copy control state into Settings and then raises DraftChanged. CommitDraft does
 * nothing while the loadingSettings or changingMode flags are set. Save and Prepare validate
 * through Collect before raising their events, and Back only collects the draft. The host drives
 * progress, busy state, status text and the Remove button through the internal methods, and reads
 * the selection through SelectedBundles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.DoorWindowSchedules.ViewCreator {
  sealed class SheetPreparationForm:Form {
    /// <summary>
    /// Each event is raised with this form as the sender and EventArgs.Empty. The handler is copied
    /// to a local first and invoked only when something is subscribed.
    /// </summary>
    internal event EventHandler SaveRequested,PrepareRequested,BackRequested,RemoveFromSheetsRequested,DraftChanged;
    readonly SheetPreparationCatalog catalog;
    readonly ComboBox sheet,titleBlock,textType,dimensionType,viewportType;
    readonly RadioButton raw,enhanced;
    readonly GlyphOnlyCheckBox selectAll;
    /// <summary>
    /// This is a private clone of the caller's settings that CollectDraft overwrites in place. When
    /// any event fires, it already holds the current draft for the host to read or save.
    /// </summary>
    internal SheetPreparationSettings Settings { get; private set; }
    /// <summary>
    /// This set of bundle keys is the source of truth for the selection. Select-all and the
    /// selection dialog replace it with a new set, while unchecking select-all clears it in place.
    /// CollectDraft copies it, sorted, into Settings.
    /// </summary>
    HashSet<string> selectedKeys;
    readonly Label status;readonly TableLayoutPanel root;readonly Button removeFromSheets;readonly OperationProgressButton prepare;
    /// <summary>
    /// changingMode stops the radio handlers from re-entering each other and suppresses draft
    /// commits while SetMode flips the buttons. loadingSettings suppresses commits while
    /// LoadSettings fills the controls.
    /// </summary>
    bool changingMode,loadingSettings;
    /// <summary>
    /// This holds the title block chosen for a new sheet. It is restored after switching to an
    /// existing sheet and back, and CollectDraft saves it as TitleBlockUniqueId whichever sheet is
    /// selected.
    /// </summary>
    string newSheetTitleBlockUniqueId;

    internal SheetPreparationForm(SheetPreparationCatalog catalog,SheetPreparationSettings settings) {
      this.catalog=catalog;
      // Cloning before normalizing means neither normalization nor later edits change the object
      // the caller passed in.
      Settings=Clone(settings);SheetPreparationSettingsStore.NormalizeForCatalog(Settings,catalog);
      // The ordinal comparer matches keys case-sensitively. The same comparer is used every time
      // this set is rebuilt.
      selectedKeys=new HashSet<string>(Settings.SelectedKeys,StringComparer.Ordinal);
      sheet=Combo("Destination sheet");titleBlock=Combo("Title block");textType=Combo("Indication text type");
      dimensionType=Combo("Dimension type");viewportType=Combo("Viewport type");
      raw=new RadioButton{Text="Raw views",AutoSize=true};
      enhanced=new RadioButton{Text="Enhanced / Prepared views",AutoSize=true};
      selectAll=new GlyphOnlyCheckBox{AccessibleName="Select all types created",Dock=DockStyle.Fill,CheckAlign=ContentAlignment.MiddleCenter};
      status=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true};
      Text="ZENTANOR | Create / Prepare Doors & Windows Sheet";Name="openingsSheetWindow";ClientSize=new Size(1060,808);MinimumSize=new Size(840,668);StartPosition=FormStartPosition.CenterScreen;
      ZalnetraUi.ConfigureToolForm(this,"Create / Prepare Doors & Windows Sheet");
      ModelessWindowChrome.AddMinimize(this);
      // The root rows are: title 40, choices 140, selection 72, mode panels taking the remaining
      // height, status 48, and two 48-pixel rows that the action grid spans together.
      root=new TableLayoutPanel{Name="sheetMasterGrid",ColumnCount=1,RowCount=7,Margin=Padding.Empty};
      root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute,40));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute,140));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute,72));
      root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
      var title=new Label{Text="3 / 3 — Create / Prepare Doors & Windows Sheet",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Margin=Padding.Empty};
      root.Controls.Add(title,0,0);
      var choice=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=5,Margin=Padding.Empty};
      choice.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,28));
      choice.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,72));
      for(int index=0;index<5;index++) choice.RowStyles.Add(new RowStyle(SizeType.Absolute,28));
      // Index 0 of every combo holds a plain placeholder string, and catalog options start at
      // index 1. CollectDraft relies on the placeholder failing its option cast, so the
      // placeholder is recorded as a null id or as a new sheet.
      choice.Controls.Add(LabelOf("Destination sheet"),0,0);sheet.Items.Add("Create New Sheet");
      foreach(var item in catalog.Sheets) sheet.Items.Add(item);
      choice.Controls.Add(sheet,1,0);
      choice.Controls.Add(LabelOf("Title block"),0,1);titleBlock.Items.Add("Create sheet without title block");
      foreach(var item in catalog.TitleBlocks) titleBlock.Items.Add(item);
      choice.Controls.Add(titleBlock,1,1);
      choice.Controls.Add(LabelOf("Indication text type"),0,2);textType.Items.Add("Create / use D&W text");
      foreach(var item in catalog.TextTypes) textType.Items.Add(item);
      choice.Controls.Add(textType,1,2);
      choice.Controls.Add(LabelOf("Dimension type"),0,3);dimensionType.Items.Add("Create / use D&W dimensions");
      foreach(var item in catalog.DimensionTypes) dimensionType.Items.Add(item);
      choice.Controls.Add(dimensionType,1,3);
      choice.Controls.Add(LabelOf("Viewport type"),0,4);
      viewportType.Items.Add("Create / use BRIVOTO_DOORS & WINDOWS (no title)");
      foreach(var item in catalog.ViewportTypes) viewportType.Items.Add(item);
      choice.Controls.Add(viewportType,1,4);
      root.Controls.Add(choice,0,1);
      var select=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,RowCount=2,Margin=new Padding(0,8,0,8)};
      select.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,28));
      select.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,40));
      select.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,30));
      select.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,30));
      select.RowStyles.Add(new RowStyle(SizeType.Absolute,32));select.RowStyles.Add(new RowStyle(SizeType.Absolute,24));
      select.Controls.Add(selectAll,0,0);
      var selectAllLabel=LabelOf("Select all types created");
      // Clicking the text label toggles the glyph checkbox through its own method, so the label
      // behaves like part of the checkbox.
      selectAllLabel.Click+=delegate{selectAll.ToggleFromCompanionLabel();};
      select.Controls.Add(selectAllLabel,1,0);
      var selectSome=ButtonOf("Select doors & windows to be set");
      select.Controls.Add(selectSome,2,0);select.SetColumnSpan(selectSome,2);
      var count=new Label{Name="selectedCount",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft};
      select.Controls.Add(count,1,1);select.SetColumnSpan(count,3);
      root.Controls.Add(select,0,2);
      var modePanel=new TableLayoutPanel{Dock=DockStyle.Top,ColumnCount=1,RowCount=2,Margin=Padding.Empty,AutoSize=true};
      modePanel.Controls.Add(ModePanel(raw,"Places the recalled tool-owned views side by side with a fixed visible gap. No title-block fitting or enhanced arrangement."),0,0);
      modePanel.Controls.Add(ModePanel(enhanced,"Prepares dimensions, IN / OUT indications, break lines and FFL line, then arranges elevation, section and plan inside the supplied frame."),0,1);
      root.Controls.Add(modePanel,0,3);
      root.Controls.Add(status,0,4);
      Button save=ButtonOf("Save Settings in Project"),back=ButtonOf("Back"),cancel=ButtonOf("Cancel");
      prepare=new OperationProgressButton{Text="Prepare Sheet",Dock=DockStyle.Fill,Margin=Padding.Empty,MinimumSize=new Size(0,32)};
      // This button stays disabled until the host calls SetRemoveAvailability with true.
      removeFromSheets=ButtonOf("Remove From Sheets");removeFromSheets.Enabled=false;
      var actions=SheetActionGrid(save,back,removeFromSheets,cancel,prepare);
      root.Controls.Add(actions,0,5);root.SetRowSpan(actions,2);
      Controls.Add(root);ZalnetraUi.ApplyFonts(this);ZalnetraUi.StyleToolTitle(title);ZalnetraUi.StyleNote(status);
      ToolDialogStyle.CancelRed(cancel);ToolDialogStyle.CancelRed(removeFromSheets);
      prepare.Font=new Font(prepare.Font,FontStyle.Bold);
      foreach(var combo in new[]{sheet,titleBlock,textType,dimensionType,viewportType}) ViewCreatorForm.FitDropDown(combo);
      ZalnetraUi.AddVersionFooter(this,new ToolReleaseInfo("Create Openings Views","0.4.25",new[]{new ToolRelease("0.4.25",new DateTime(2026,9,20),"Aligns section/elevation ground lines using paper-space outlines and verifies alignment after dimensions. Caps the upper crop at 350 mm and places the section top break 250 mm above the opening."),new ToolRelease("0.4.24",new DateTime(2026,9,19),"Updates the supplied BRIVOTO_D&W ELEV Cover family to the latest BOSS-provided revision."),new ToolRelease("0.4.23",new DateTime(2026,9,19),"Keeps both plan break lines at the crop ends, fixes the plan dimension at 250 mm, remembers the sheet page without flicker and adds red destructive progress."),new ToolRelease("0.4.22",new DateTime(2026,9,19),"Retains the physical opening width beyond plan view-range limitations, creates both break lines for doors and windows, re-aligns prepared datums and applies the approved annotation clearances."),new ToolRelease("0.4.21",new DateTime(2026,9,19),"Uses the active Collect, Create and Prepare button itself as a real percentage progress indicator with a subtle completed graphite layer."),new ToolRelease("0.4.20",new DateTime(2026,9,19),"Keeps successful creation and preparation silent and prevents distant plan markers from enlarging the viewport or frame family."),new ToolRelease("0.4.19",new DateTime(2026,9,19),"Fixes elevation and section lower crops at 100 mm, builds symmetric wall-opening plan crops, isolates distant markers, keeps both plan break lines visible and refreshes the supplied Zero Line family."),new ToolRelease("0.4.18",new DateTime(2026,9,19),"Builds the sheet actions on one exact modular grid with a double-width bold Prepare action."),new ToolRelease("0.4.17",new DateTime(2026,9,19),"Reorders the settings actions exactly as approved and keeps Add to Sheet regular weight."),new ToolRelease("0.4.16",new DateTime(2026,9,19),"Corrects the hidden-crop rotation axis, removes redundant settings text and updates the sheet action order."),new ToolRelease("0.4.15",new DateTime(2026,9,19),"Separates plan orientation from sheet placement, resolves the native crop by visibility and adds type-based owned-output maintenance actions."),new ToolRelease("0.4.14",new DateTime(2026,9,19),"Rotates only the native plan crop boundary even when section or elevation markers are visible.","Places IN / OUT from the retained oriented-plan axes and aligns section datums without annotation-boundary drift.","Places elevation height dimensions on the right side."),new ToolRelease("0.4.13",new DateTime(2026,9,19),"Uses actual host-wall cut-face references for plan, elevation and section dimensions without helper reference planes.","Uses the Zero Line strong reference for FFL dimensions and tries valid compound-wall face combinations independently.","Orients the plan from the selected Exterior, Interior or Both rule before placing IN / OUT text."),new ToolRelease("0.4.12",new DateTime(2026,9,19),"Keeps created views when optional enhancements fail and reports the exact skipped step without stopping the batch."),new ToolRelease("0.4.11",new DateTime(2026,9,19),"Saves all sheet-page choices inside the project.","Replaces missing sheets and types with their create/use defaults.","Drops unavailable selected bundles and safely defaults to all when none remain."),new ToolRelease("0.4.10",new DateTime(2026,9,19),"Runs dimensions only after all other preparation work is settled.","Shows only unexecuted or failed work and the exact reason.","Re-normalizes plan views so OUT is down and IN is up."),new ToolRelease("0.4.9",new DateTime(2026,9,19),"Aligns section and elevation datums and keeps PLAN clear of the wall.","Uses placed-family facing for IN / OUT and corrects section crop thickness.","Improves host-opening dimension references and refreshes the two supplied families."),new ToolRelease("0.4.8",new DateTime(2026,9,19),"Corrected the local launcher identity gate that rejected the valid 0.4.7 tool assembly."),new ToolRelease("0.4.7",new DateTime(2026,9,17),"Uses actual host-wall opening boundaries for dimensions and prepared geometry.","Adds the updated Zero Line and Elev Cover families with corrected placement and draw order.","Lists actual viewport types, separates created/skipped/failed results and keeps missing choices non-blocking."),new ToolRelease("0.4.6",new DateTime(2026,9,17),"Made Raw and Enhanced mutually exclusive and added saved sheet choices.","Lists project viewport types and creates safe viewport, text and dimension fallbacks without blocking preparation."),new ToolRelease("0.4.5",new DateTime(2026,9,17),"Corrected local-test assembly identity and automatic cleanup of prior owned trial registrations."),new ToolRelease("0.4.4",new DateTime(2026,9,17),"Corrected Enhanced view geometry and added explicit no-title viewport selection."),new ToolRelease("0.4.3",new DateTime(2026,9,17),"Optional sheet identifiers are no longer sent to Revit when intentionally blank."),new ToolRelease("0.4.2",new DateTime(2026,9,17),"Corrected hot-load assembly identity validation."),new ToolRelease("0.4.1",new DateTime(2026,9,17),"Installer discovery correction for qualified pyRevit 5.1 installations."),new ToolRelease("0.4.0",new DateTime(2026,9,17),"Third-stage sheet selection and tool-owned type recall.","Raw and Enhanced / Prepared placement modes with supplied family assets.","Project-saved sheet choices and modeless Back navigation.")}));
      ZalnetraUi.EnableResponsiveForm(this,MinimumSize);
      // The root panel is positioned by hand instead of docked. Its bottom edge stops at the top
      // of a control named versionFooter when one exists, and otherwise at the full client height.
      Layout+=delegate(object sender,LayoutEventArgs eventArgs){
        var footer=Controls["versionFooter"];LayoutBounds contentBounds=ModelessWindowChrome.ContentBounds(this,footer==null?ClientSize.Height:footer.Top);
        root.SetBounds(contentBounds.X,contentBounds.Y,contentBounds.Width,contentBounds.Height);
      };
      // SelectedIndexChanged also fires on programmatic changes, so the assignments in
      // LoadSettings refresh the title block too. The loadingSettings check keeps those changes
      // from committing a draft.
      sheet.SelectedIndexChanged+=delegate{ApplyDestinationTitleBlock();ValidateVisible();if(!loadingSettings)CommitDraft();};
      // SelectionChangeCommitted fires only for user picks, or for the paste helper, which raises
      // it explicitly. Programmatic selection in LoadSettings and ApplyDestinationTitleBlock
      // therefore does not commit.
      foreach(var combo in new[]{titleBlock,textType,dimensionType,viewportType}) combo.SelectionChangeCommitted+=delegate{
        // The title block is remembered only while "Create New Sheet" at index 0 is selected. The
        // placeholder fails the option test, so picking it stores null, meaning no title block.
        if(combo==titleBlock&&sheet.SelectedIndex==0)newSheetTitleBlockUniqueId=titleBlock.SelectedItem is ElementTypeOption option?option.UniqueId:null;
        CommitDraft();
      };
      // CheckedChanged fires both when a radio becomes checked and when it becomes unchecked, so
      // both directions reach SetMode.
      raw.CheckedChanged+=delegate{SetMode(raw,true);};
      enhanced.CheckedChanged+=delegate{SetMode(enhanced,false);};
      selectAll.GlyphClicked+=delegate{
        // Checking select-all builds the set from every catalog bundle key, and unchecking it
        // empties the selection.
        if(selectAll.Checked) selectedKeys=new HashSet<string>(catalog.Bundles.Select(item=>item.Key),StringComparer.Ordinal);
        else selectedKeys.Clear();
        UpdateCount();CommitDraft();
      };
      selectSome.Click+=delegate{
        // The dialog starts from the current keys, and only an OK result replaces them. Select-all
        // is then derived from the counts: with 12 bundles, picking 12 checks it and picking 11
        // clears it.
        using(var dialog=new BundleSelectionForm(catalog.Bundles,selectedKeys)){
          if(ModalBackdrop.ShowDialog(this,dialog)==DialogResult.OK){
            selectedKeys=new HashSet<string>(dialog.SelectedKeys,StringComparer.Ordinal);
            selectAll.Checked=selectedKeys.Count==catalog.Bundles.Count;
            UpdateCount();CommitDraft();
          }
        }
      };
      removeFromSheets.Click+=delegate{var handler=RemoveFromSheetsRequested;if(handler!=null)handler(this,EventArgs.Empty);};
      // Save and Prepare raise their events only when Collect succeeds. Otherwise the validation
      // message stays in the status line.
      save.Click+=delegate{if(Collect()){var handler=SaveRequested;if(handler!=null)handler(this,EventArgs.Empty);}};
      prepare.Click+=delegate{if(Collect()){var handler=PrepareRequested;if(handler!=null)handler(this,EventArgs.Empty);}};
      // Back collects the draft without validating, so an incomplete selection can still be
      // carried back to the previous step.
      back.Click+=delegate{CollectDraft();var handler=BackRequested;if(handler!=null)handler(this,EventArgs.Empty);};
      // Escape closes the form through CancelButton. LoadSettings runs after every handler is
      // attached, and its flags keep those handlers from committing drafts during the load.
      cancel.Click+=delegate{Close();};CancelButton=cancel;LoadSettings();
    }
    /// <summary>
    /// Each combo is first reset to its placeholder and then moved to the catalog item whose
    /// UniqueId matches the stored id. An id missing from the catalog leaves the placeholder, so a
    /// vanished sheet falls back to "Create New Sheet", and the next CollectDraft records
    /// CreateNewSheet as true.
    /// </summary>
    void LoadSettings() {
      loadingSettings=true;
      try {
        newSheetTitleBlockUniqueId=Settings.TitleBlockUniqueId;
        sheet.SelectedIndex=0;
        if(!Settings.CreateNewSheet){var match=catalog.Sheets.FirstOrDefault(item=>item.UniqueId==Settings.SheetUniqueId);if(match!=null)sheet.SelectedItem=match;}
        // This explicit call covers the case where setting the sheet raised no index change, so
        // the title block still matches the destination.
        ApplyDestinationTitleBlock();
        textType.SelectedIndex=0;var text=catalog.TextTypes.FirstOrDefault(item=>item.UniqueId==Settings.TextTypeUniqueId);if(text!=null)textType.SelectedItem=text;
        dimensionType.SelectedIndex=0;var dimension=catalog.DimensionTypes.FirstOrDefault(item=>item.UniqueId==Settings.DimensionTypeUniqueId);if(dimension!=null)dimensionType.SelectedItem=dimension;
        viewportType.SelectedIndex=0;var viewport=catalog.ViewportTypes.FirstOrDefault(item=>item.UniqueId==Settings.ViewportTypeUniqueId);if(viewport!=null)viewportType.SelectedItem=viewport;
        // Raw is checked only when Mode is exactly "Raw". Any other value, including null, selects
        // Enhanced. changingMode makes both CheckedChanged handlers return early during this step.
        changingMode=true;raw.Checked=Settings.Mode=="Raw";enhanced.Checked=!raw.Checked;changingMode=false;
        // The select-all state is derived from the key count rather than from Settings.SelectAll.
        selectAll.Checked=selectedKeys.Count==catalog.Bundles.Count;
        UpdateMode();UpdateCount();ValidateVisible();
      }finally{loadingSettings=false;}
    }
    /// <summary>
    /// For a new sheet, the title block box stays editable and shows the remembered choice. For an
    /// existing sheet, it is disabled and shows that sheet's title block type. The placeholder is
    /// reworded, and it stays selected when the sheet has no title block or its type is not in the
    /// catalog.
    /// </summary>
    void ApplyDestinationTitleBlock() {
      var selected=sheet.SelectedItem as SheetOption;
      titleBlock.Enabled=selected==null;
      var id=selected==null?newSheetTitleBlockUniqueId:selected.TitleBlockTypeUniqueId;
      titleBlock.Items[0]=selected==null?"Create sheet without title block":"Selected sheet has no title block";
      titleBlock.SelectedIndex=0;
      var match=catalog.TitleBlocks.FirstOrDefault(item=>item.UniqueId==id);
      if(match!=null)titleBlock.SelectedItem=match;
    }
    /// <summary>
    /// The controls are copied into Settings first, then the store's validation and the
    /// non-empty-selection rule run. Any exception message goes to the status line and the method
    /// returns false. With 3 keys selected, the status reads "Ready to prepare 3 opening types."
    /// </summary>
    bool Collect() {
      CollectDraft();
      try{SheetPreparationSettingsStore.Validate(Settings);
        if(selectedKeys.Count==0)throw new InvalidOperationException("Select at least one tool-created opening type.");
        status.Text="Ready to prepare "+selectedKeys.Count+" opening types.";return true;
      }catch(Exception failure){status.Text=failure.Message;return false;}
    }
    void CollectDraft() {
      // The placeholder strings fail these casts, so they become null ids. The sheet placeholder
      // makes CreateNewSheet true.
      var selectedSheet=sheet.SelectedItem as SheetOption;
      var text=textType.SelectedItem as ElementTypeOption;
      var dimension=dimensionType.SelectedItem as ElementTypeOption;
      var viewport=viewportType.SelectedItem as ElementTypeOption;
      Settings.CreateNewSheet=selectedSheet==null;
      Settings.SheetUniqueId=selectedSheet==null?null:selectedSheet.UniqueId;
      Settings.TitleBlockUniqueId=newSheetTitleBlockUniqueId;
      Settings.Mode=raw.Checked?"Raw":"Enhanced";
      Settings.TextTypeUniqueId=text==null?null:text.UniqueId;
      Settings.DimensionTypeUniqueId=dimension==null?null:dimension.UniqueId;
      Settings.ViewportTypeUniqueId=viewport==null?null:viewport.UniqueId;
      Settings.SelectAll=selectAll.Checked;
      // The keys are sorted with the default string comparer, so the saved list has a stable order
      // rather than the set's enumeration order.
      Settings.SelectedKeys=selectedKeys.OrderBy(item=>item).ToList();
    }
    /// <summary>
    /// Text and dimension types are disabled in Raw mode, since only Enhanced preparation uses
    /// them. The viewport and title block choices stay available.
    /// </summary>
    void UpdateMode(){bool enabled=enhanced.Checked;textType.Enabled=enabled;dimensionType.Enabled=enabled;ValidateVisible();}
    internal void SetRemoveAvailability(bool hasPlacedViews){removeFromSheets.Enabled=hasPlacedViews;}
    /// <summary>
    /// The progress calls are forwarded to the Prepare button, which displays the progress itself.
    /// </summary>
    internal void BeginOperationProgress(){prepare.BeginProgress();}
    internal void SetOperationProgress(int percent){prepare.SetProgress(percent);}
    internal void CompleteOperationProgress(bool succeeded){prepare.CompleteProgress(succeeded);}
    /// <summary>
    /// Each radio sits in its own ModePanel container, so WinForms does not group them, and this
    /// method keeps exactly one of them checked. When the source becomes checked, the other is
    /// unchecked. If unchecking the source leaves neither checked, the other one is checked:
    /// unchecking Raw checks Enhanced.
    /// </summary>
    void SetMode(RadioButton source,bool isRaw) {
      if(changingMode)return;
      changingMode=true;
      try {
        if(source.Checked) {raw.Checked=isRaw;enhanced.Checked=!isRaw;}
        else if(!raw.Checked&&!enhanced.Checked) {raw.Checked=!isRaw;enhanced.Checked=isRaw;}
      } finally {changingMode=false;}
      // These calls run after changingMode is reset, so the switch commits exactly one draft. The
      // nested CheckedChanged calls made inside the try block returned early.
      UpdateMode();CommitDraft();
    }
    void CommitDraft() {
      // CommitDraft is suppressed while settings load or a mode switch is in progress, so a
      // partial control state never reaches Settings or DraftChanged.
      if(changingMode||loadingSettings)return;
      CollectDraft();var handler=DraftChanged;if(handler!=null)handler(this,EventArgs.Empty);
    }
    /// <summary>
    /// The count label is not stored in a field, so it is found by name in a recursive search. It
    /// reads, for example, "3 of 12 tool-created types selected." The status line is then
    /// refreshed.
    /// </summary>
    void UpdateCount(){var label=root.Controls.Find("selectedCount",true).FirstOrDefault() as Label;if(label!=null)label.Text=selectedKeys.Count+" of "+catalog.Bundles.Count+" tool-created types selected.";ValidateVisible();}
    void ValidateVisible() {
      // This overwrites any earlier message from Collect or SetStatus. An empty catalog gets its
      // own message, and otherwise the text reports the count and what the current mode will
      // modify.
      status.Text=catalog.Bundles.Count==0?"No tool-owned views are available in this project.":"Selected: "+selectedKeys.Count+" types. "+(enhanced.Checked?"Enhanced preparation will modify only the recalled tool-owned views.":"Raw placement will not modify the recalled views.");
    }
    /// <summary>
    /// The result follows catalog order, and keys that match no catalog bundle are dropped.
    /// </summary>
    internal List<SheetOpeningBundle> SelectedBundles(){return catalog.Bundles.Where(item=>selectedKeys.Contains(item.Key)).ToList();}
    /// <summary>
    /// Disabling the root panel blocks every input and action button. Controls outside it, such as
    /// the footer, are left as they are.
    /// </summary>
    internal void SetBusy(bool busy){root.Enabled=!busy;UseWaitCursor=busy;}
    internal void SetStatus(string value){status.Text=value;}
    /// <summary>
    /// The copy takes the scalar fields as they are and builds a new key list, so later edits
    /// cannot reach the source list. A null key list becomes an empty one.
    /// </summary>
    static SheetPreparationSettings Clone(SheetPreparationSettings value) {
      return new SheetPreparationSettings{CreateNewSheet=value.CreateNewSheet,SheetUniqueId=value.SheetUniqueId,
        TitleBlockUniqueId=value.TitleBlockUniqueId,Mode=value.Mode,TextTypeUniqueId=value.TextTypeUniqueId,
        DimensionTypeUniqueId=value.DimensionTypeUniqueId,ViewportTypeUniqueId=value.ViewportTypeUniqueId,
        SelectAll=value.SelectAll,SelectedKeys=new List<string>(value.SelectedKeys??new List<string>())};
    }
    /// <summary>
    /// Every choice box uses a fixed drop-down list, so only catalog items or placeholders can be
    /// selected, and each gets copy and paste support.
    /// </summary>
    static ComboBox Combo(string name){var combo=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName=name,Margin=Padding.Empty};EnableChoiceClipboard(combo);return combo;}
    static void EnableChoiceClipboard(ComboBox combo){
      var menu=new ContextMenuStrip();var copyItem=new ToolStripMenuItem("Copy");var pasteItem=new ToolStripMenuItem("Paste");
      menu.Items.Add(copyItem);menu.Items.Add(pasteItem);combo.ContextMenuStrip=menu;
      Action copyValue=delegate{try{if(combo.SelectedItem!=null)Clipboard.SetText(combo.SelectedItem.ToString());}catch{}};
      // Paste is ignored on a disabled box. Otherwise it selects the first item whose display text
      // equals the clipboard text, ignoring case under the current culture. If nothing matches,
      // the selection is unchanged.
      Action pasteValue=delegate{if(!combo.Enabled)return;try{var value=Clipboard.GetText();
        for(int index=0;index<combo.Items.Count;index++)if(string.Equals(combo.Items[index].ToString(),value,StringComparison.CurrentCultureIgnoreCase)){combo.SelectedIndex=index;
          // The protected OnSelectionChangeCommitted method is invoked through reflection, so a
          // pasted value runs the same SelectionChangeCommitted handlers as a user pick and
          // commits the draft.
          typeof(ComboBox).GetMethod("OnSelectionChangeCommitted",BindingFlags.NonPublic|BindingFlags.Instance).Invoke(combo,new object[]{EventArgs.Empty});break;}
      }catch{}};
      copyItem.Click+=delegate{copyValue();};pasteItem.Click+=delegate{pasteValue();};
      // Ctrl+C and Ctrl+V are handled here, and SuppressKeyPress keeps the keys from reaching the
      // combo box's own handling.
      combo.KeyDown+=delegate(object sender,KeyEventArgs args){
        if(args.Control&&args.KeyCode==Keys.C){copyValue();args.SuppressKeyPress=true;}
        else if(args.Control&&args.KeyCode==Keys.V){pasteValue();args.SuppressKeyPress=true;}
      };
    }
    static Label LabelOf(string value){return new Label{Text=value,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Margin=Padding.Empty};}
    static Button ButtonOf(string value){return new Button{Text=value,Dock=DockStyle.Fill,Margin=Padding.Empty,MinimumSize=new Size(0,32)};}
    /// <summary>
    /// Each mode gets its own panel with the radio in a 24-pixel row and its description in a
    /// 32-pixel row. The separate containers are why SetMode handles the exclusivity itself.
    /// </summary>
    static Control ModePanel(RadioButton radio,string description) {
      var panel=new TableLayoutPanel{Dock=DockStyle.Top,Height=74,ColumnCount=1,RowCount=2,Margin=new Padding(0,0,0,8),Padding=new Padding(8)};
      panel.RowStyles.Add(new RowStyle(SizeType.Absolute,24));panel.RowStyles.Add(new RowStyle(SizeType.Absolute,32));
      panel.Controls.Add(radio,0,0);panel.Controls.Add(new Label{Text=description,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true},0,1);
      return panel;
    }
    /// <summary>
    /// Seven columns alternate between 25-percent content columns (0, 2, 4, 6) and 8-pixel gutters
    /// (1, 3, 5). Two 50-percent rows are separated by an 8-pixel row. Remove and Cancel sit on the
    /// top row at columns 4 and 6. Save and Back take columns 0 and 2 on the bottom row. Prepare
    /// spans columns 4 to 6, which makes it two content columns plus a gutter wide.
    /// </summary>
    static TableLayoutPanel SheetActionGrid(Button save,Button back,Button remove,Button cancel,Button prepare) {
      var grid=new TableLayoutPanel{Name="sheetActions",Dock=DockStyle.Fill,ColumnCount=7,RowCount=3,Margin=new Padding(0,8,0,0)};
      for(int column=0;column<7;column++)
        grid.ColumnStyles.Add(new ColumnStyle(column%2==0?SizeType.Percent:SizeType.Absolute,column%2==0?25f:8f));
      grid.RowStyles.Add(new RowStyle(SizeType.Percent,50));grid.RowStyles.Add(new RowStyle(SizeType.Absolute,8));
      grid.RowStyles.Add(new RowStyle(SizeType.Percent,50));
      grid.Controls.Add(remove,4,0);grid.Controls.Add(cancel,6,0);
      grid.Controls.Add(save,0,2);grid.Controls.Add(back,2,2);
      grid.Controls.Add(prepare,4,2);grid.SetColumnSpan(prepare,3);
      return grid;
    }
  }
}
