/*
 * Builds a three-page export wizard (Selection, Format, Create) by arranging controls supplied by
 * a SmartExporterWorkflowControls instance into nested TableLayoutPanel grids, then adds Back and
 * Next navigation. The Grid, Place, Group and TextLabel helpers define every row and column, with
 * negative sizes meaning percent and other sizes meaning pixels. Changing the page runs
 * UpdateNavigation, which shows or hides the action buttons and resizes their columns using the
 * DPI factor collected in ScaleControl, and then raises PageChanged. A panel kept in front of the
 * empty tab-header strip, along with owner-drawn tabs, combo boxes and grids recolored by
 * ApplyWorkflowTheme, gives the dialog a single background color.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using D = System.Drawing;

namespace Rocks.ArrayFamilyByPath
{
  internal sealed class SmartExporterWorkflowLayout : UserControl
  {
    internal readonly TabControl Pages;
    internal readonly DataGridView OutputGrid;
    internal readonly TableLayoutPanel PdfFields;
    internal readonly TableLayoutPanel PaperFields;
    internal readonly Button NextButton;
    internal readonly Button BackButton;
    internal readonly Label SelectionCount;
    /// <summary>
    /// Source of the buttons, lists and fields this layout places; their handlers and enabled state
    /// stay with that object.
    /// </summary>
    private readonly SmartExporterWorkflowControls controls;
    private readonly TableLayoutPanel actions;
    private readonly Panel pagesHost;
    private readonly Panel tabHeaderCover;
    /// <summary>
    /// When false, the Together column starts at zero width and UpdateNavigation keeps it
    /// collapsed.
    /// </summary>
    private readonly bool hasTogether;
    internal event EventHandler PageChanged;
    /// <summary>
    /// Product of every ScaleControl width factor so far, so runtime column widths given in 96-DPI
    /// pixels can be converted; at 144 DPI it becomes 1.5.
    /// </summary>
    private float layoutScale = 1;
    private readonly HashSet<ComboBox> styledCombos = new HashSet<ComboBox>();
    /// <summary>
    /// Read only inside UpdateNavigation, so a change shows after the next call or page change.
    /// </summary>
    internal bool SubmitVisible = true;

    internal SmartExporterWorkflowLayout(SmartExporterWorkflowControls controls, bool hasTogether)
    {
      this.controls = controls;
      this.hasTogether = hasTogether;
      Name = "smartExporterWorkflow";
      AutoScaleMode = AutoScaleMode.Dpi;
      AutoScaleDimensions = new D.SizeF(96, 96);
      // Assigning Padding can raise a layout pass before tabHeaderCover exists, which is why
      // OnLayout and LayoutTabHeaderCover check for null.
      Padding = new Padding(28, 8, 28, 8);
      // Root rows: profile strip 40 px, page host takes the rest, selection count 24 px, action
      // bar 40 px.
      var root=Grid(1,new[]{40f,-1f,24f,40f});Controls.Add(root);
      Place(root,CreateProfileStrip(controls.ProfileActions),0,0);
      Pages=new WorkflowTabs{Name="smartExporterPages",Dock=DockStyle.Fill,SizeMode=TabSizeMode.Fixed,
        Multiline=false,ItemSize=new D.Size(96,28),Padding=new D.Point(16,4)};
      pagesHost=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty,Padding=Padding.Empty,
        BackColor=ZalnetraUi.PanelBackground};
      Place(root,pagesHost,0,1);
      pagesHost.Controls.Add(Pages);
      // Tab order sets the indexes that navigation depends on: Selection 0, Format 1, Create 2.
      var selection=Page("Selection");var format=Page("Format");var create=Page("Create");
      tabHeaderCover=new Panel{BackColor=ZalnetraUi.PanelBackground,TabStop=false};
      pagesHost.Controls.Add(tabHeaderCover);
      tabHeaderCover.BringToFront();
      pagesHost.SizeChanged+=delegate{LayoutTabHeaderCover();};
      Pages.SizeChanged+=delegate{LayoutTabHeaderCover();};
      Pages.HandleCreated+=delegate{LayoutTabHeaderCover();};
      var sheetPage=Grid(1,new[]{40f,40f,40f,-1f});selection.Controls.Add(sheetPage);
      var setBar=Grid(6,new[]{40f},96,-1,112,96,40,96);setBar.Name="smartExporterSheetListBar";
      Place(sheetPage,setBar,0,0);Place(setBar,TextLabel("Sheet list"),0,0);Place(setBar,controls.SheetSet,1,0);
      controls.SaveSet.Text="Save List...";Place(setBar,controls.SaveSet,2,0);
      Place(setBar,controls.UpdateSet,3,0);
      var sets=new Button{Name="smartExporterSheetListMenu",Text="...",AccessibleName="Sheet list options",Height=32};
      var setToolTip=new ToolTip();setToolTip.SetToolTip(sets,"Rename or delete sheet list");
      var setMenu=new ContextMenuStrip();
      var setActions=new Control[]{controls.RenameSet,controls.DeleteSet};
      var setActionHandlers=new Action[]{controls.RenameSetAction,controls.DeleteSetAction};
      // Builds one menu item per button in the same order, so item i stands for setActions[i]; a
      // null handler makes that item do nothing.
      for(var i=0;i<setActions.Length;i++)
      {
        var setAction=(Button)setActions[i]; var handler=setActionHandlers[i];
        var item=new ToolStripMenuItem(setAction.Text);item.Click+=(_,e)=>{if(handler!=null)handler();};setMenu.Items.Add(item);
      }
      // Before each opening, item i copies the current Enabled state of its button, so the menu
      // cannot run an action the button would block.
      setMenu.Opening+=(_,e)=>{var setActionsSafe=new Control[]{controls.RenameSet,controls.DeleteSet};for(var i=0;i<setActionsSafe.Length;i++)setMenu.Items[i].Enabled=setActionsSafe[i].Enabled;};
      sets.Click+=(_,e)=>setMenu.Show(sets,new D.Point(0,sets.Height));
      // The menu and tooltip are not child controls, so they are disposed together with this
      // control.
      Disposed+=delegate{setMenu.Dispose();setToolTip.Dispose();};
      Place(setBar,sets,4,0);Place(setBar,controls.Collect,5,0);

      var sheetActions=Grid(5,new[]{40f},136,112,80,-1,216);
      Place(sheetPage,sheetActions,0,1);
      Place(sheetActions,controls.SelectVisible,0,0);Place(sheetActions,controls.Clear,1,0);
      Place(sheetActions,TextLabel("Filename"),2,0);Place(sheetActions,controls.Naming,3,0);
      Place(sheetActions,controls.EditNaming,4,0);
      // Search and parameter filters live on one control-height row with
      // the remaining workflow controls. This keeps active filtering visible
      // without doubling the height of the sheet-selection area.
      var filterControl = Grid(7, new[]{40f},72,160,88,180,144,-1,112);
      filterControl.Name="brivotoExporterSheetFilterBar";
      Place(sheetPage,filterControl,0,2);
      Place(filterControl,TextLabel("Search"),0,0);
      Place(filterControl,controls.Search,1,0);
      Place(filterControl,TextLabel("Parameter"),2,0);
      Place(filterControl,controls.FilterParameter,3,0);
      Place(filterControl,controls.FilterOperator,4,0);
      Place(filterControl,controls.FilterValue,5,0);
      Place(filterControl,controls.ClearFilters,6,0);
      Place(sheetPage,controls.SheetGrid,0,3);

      var setupBar=Grid(1,new[]{48f,40f,-1f});
      format.Controls.Add(setupBar);
      var formatBar=Grid(4,new[]{48f},72,192,24,-1);
      Place(setupBar,formatBar,0,0);
      Place(formatBar,TextLabel("Formats"),0,0);Place(formatBar,controls.Formats,1,0);
      Place(formatBar,controls.PdfSupport,3,0);
      // Both setup dropdowns share the leftover width at 50 percent each; the last column has zero
      // width.
      var presetGrid=Grid(7,new[]{40f},96f,-50,152,96,-50,152,0);presetGrid.Name="smartExporterPresetGrid";
      Place(setupBar,presetGrid,0,1);
      Place(presetGrid,TextLabel("PDF setup"),0,0);Place(presetGrid,controls.PdfPreset,1,0);
      Place(presetGrid,controls.EditPdf,2,0);Place(presetGrid,TextLabel("DWG setup"),3,0);
      Place(presetGrid,controls.DwgPreset,4,0);Place(presetGrid,controls.EditDwg,5,0);
      // Three equal percent columns over a 256 px and a 192 px row; only the File group is placed,
      // at column 2, row 1.
      PdfFields=Grid(3,new[]{256f,192f},-1f,-1f,-1f);
      PdfFields.Name="smartExporterFormatColumns";
      PdfFields.AutoScroll=true;
      PdfFields.AutoScrollMinSize=new D.Size(816,448);
      Place(setupBar,PdfFields,0,2);
      var file=Group("File",4);
      // The group box height was computed from 40 px rows (4*40+32 = 192, the height of this row);
      // its inner rows are then cut to 34 px.
      foreach(RowStyle row in file.RowStyles) row.Height=34f;
      // Group returns the inner grid, so its GroupBox is reached through Parent; Place overrides
      // the box's Dock.Top with Fill.
      Place(PdfFields,file.Parent,2,1);Place(file,controls.PdfMode,0,0);
      Place(file,TextLabel("Combined filename"),0,1);Place(file,controls.CombinedName,0,2);
      Place(file,controls.KeepDwgPcp,0,3);

      var outputRoot=Grid(1,new[]{40f,40f,64f,-1f});create.Controls.Add(outputRoot);
      var output=Grid(3,new[]{40f},104f,-1,104);Place(outputRoot,output,0,0);
      Place(output,TextLabel("Output folder"),0,0);Place(output,controls.Folder,1,0);
      Place(output,controls.Browse,2,0);
      var outputOptions=Grid(3,new[]{40f},-1,104,224);Place(outputRoot,outputOptions,0,1);
      Place(outputOptions,controls.Subfolders,0,0);Place(outputOptions,TextLabel("Existing files"),1,0);
      Place(outputOptions,controls.ExistingFiles,2,0);
      PaperFields=Grid(4,new[]{40f},152f,-50,104,-50);PaperFields.Name="smartExporterPaperFields";
      Place(outputRoot,PaperFields,0,2);
      OutputGrid=new DataGridView{Name="smartExporterOutputGrid",Dock=DockStyle.Fill,AllowUserToAddRows=false,
        AllowUserToDeleteRows=false,AllowUserToResizeRows=false,RowHeadersVisible=false,ReadOnly=true,
        AutoGenerateColumns=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,
        BackgroundColor=ZalnetraUi.InputBackground,
        BorderStyle=BorderStyle.FixedSingle,CellBorderStyle=DataGridViewCellBorderStyle.Single,
        EnableHeadersVisualStyles=false};
      OutputGrid.ColumnHeadersHeight=32;OutputGrid.RowTemplate.Height=26;
      OutputGrid.Columns.Add(Column("Number",112));OutputGrid.Columns.Add(Column("Sheet name",200,true));
      OutputGrid.Columns.Add(Column("Format",64));OutputGrid.Columns.Add(Column("Size",112));
      OutputGrid.Columns.Add(Column("Orientation",104));OutputGrid.Columns.Add(Column("Filename",200,true));
      OutputGrid.Columns.Add(Column("Status",168,true));
      Place(outputRoot,OutputGrid,0,3);
      SelectionCount=TextLabel("0 sheets selected");Place(root,SelectionCount,0,2);
      // Columns: status fills the rest, then Preview, Back, Next, Create, Together (zero without
      // hasTogether) and Cancel; UpdateNavigation changes columns 1, 3, 4 and 5.
      actions=Grid(7,new[]{40f},-1,128,112,112,112,hasTogether?128:0,96);
      Place(root,actions,0,3);
      Place(actions,controls.Status,0,0);
      Place(actions,controls.Preview,1,0);
      BackButton=new Button{Name="smartExporterBack",Text="Back"};
      NextButton=new Button{Name="smartExporterNext",Text="Next"};
      Place(actions,BackButton,2,0);
      Place(actions,NextButton,3,0);
      Place(actions,controls.Export,4,0);Place(actions,controls.Together,5,0);Place(actions,controls.Cancel,6,0);
      controls.Export.Text="Create";
      // Index limits 0 and 2 match the three pages added above.
      BackButton.Click+=delegate{if(Pages.SelectedIndex>0)Pages.SelectedIndex--;};
      NextButton.Click+=delegate{if(Pages.SelectedIndex<2)Pages.SelectedIndex++;};
      // Buttons are updated before PageChanged fires, so handlers see the new navigation state.
      Pages.SelectedIndexChanged+=delegate{UpdateNavigation();if(PageChanged!=null)PageChanged(this,EventArgs.Empty);};
      UpdateNavigation();
      LayoutTabHeaderCover();
    }

    protected override void OnLayout(LayoutEventArgs args)
    {
      base.OnLayout(args);
      // The null check skips layout passes raised during construction, before the cover is
      // created.
      if(tabHeaderCover!=null)LayoutTabHeaderCover();
    }

    /// <summary>
    /// Covers the header strip to the right of the last tab. Pages fills pagesHost from its origin,
    /// so tab rectangles use pagesHost coordinates. Example: last tab right edge 300, host width
    /// 900, ItemSize height 28 gives bounds (301, 0, 600, 31).
    /// </summary>
    private void LayoutTabHeaderCover()
    {
      if(tabHeaderCover==null||Pages==null||Pages.TabCount==0)return;
      var lastTab=Pages.GetTabRect(Pages.TabCount-1);
      var x=Math.Max(0,lastTab.Right+1);var height=Math.Max(ItemSizeHeight(),lastTab.Bottom+1);
      tabHeaderCover.Bounds=new D.Rectangle(x,0,
        Math.Max(0,pagesHost.ClientSize.Width-x),height);
      tabHeaderCover.BackColor=ZalnetraUi.PanelBackground;
      tabHeaderCover.BringToFront();
    }

    private int ItemSizeHeight()
    {
      // Three pixels beyond the tab item height (28 gives 31); the fallback of 30 covers a missing
      // Pages.
      return Pages==null?30:Pages.ItemSize.Height+3;
    }

    /// <summary>
    /// Index 2 is the Create page. There Next is hidden and Preview, Create and Together may show;
    /// on other pages Next shows. Column widths follow visibility, so a hidden button leaves no
    /// gap, for example Preview gets 128*1.25 = 160 px at 120 DPI.
    /// </summary>
    internal void UpdateNavigation()
    {
      var create=Pages.SelectedIndex==2;
      BackButton.Enabled=Pages.SelectedIndex>0;
      NextButton.Visible=!create;
      controls.Export.Visible=create&&SubmitVisible;
      controls.Preview.Visible=create;
      controls.Together.Visible=create&&hasTogether;
      actions.ColumnStyles[1].Width=create?128f*layoutScale:0;
      actions.ColumnStyles[3].Width=create?0:112f*layoutScale;
      actions.ColumnStyles[4].Width=create&&SubmitVisible?112f*layoutScale:0;
      actions.ColumnStyles[5].Width=create&&hasTogether?128f*layoutScale:0;
    }

    /// <summary>
    /// The factor is multiplied into layoutScale, so repeated scaling adds up (1.25 then 1.2 gives
    /// 1.5).
    /// </summary>
    protected override void ScaleControl(D.SizeF factor,BoundsSpecified specified)
    {
      layoutScale*=factor.Width;
      base.ScaleControl(factor,specified);
    }

    /// <summary>
    /// Only a source holding exactly four child controls is rebuilt. The children are moved into a
    /// new strip in reverse order and the emptied source is disposed; any other source is returned
    /// unchanged.
    /// </summary>
    private static Control CreateProfileStrip(Control source)
    {
      // A snapshot array is needed because adding a control to the strip removes it from
      // source.Controls.
      var buttons=source.Controls.Cast<Control>().ToArray();
      if(buttons.Length!=4) return source;
      var strip=Grid(4,new[]{40f},-1,112,112,144);strip.Name="smartExporterProfileStrip";
      for(int i=0;i<buttons.Length;i++) Place(strip,buttons[3-i],i,0);
      source.Dispose(); return strip;
    }

    internal void ApplyWorkflowTheme()
    {
      ApplyWorkflowTheme(this);
      ZalnetraUi.UseMonochromeText(this);
      if(pagesHost!=null)pagesHost.BackColor=ZalnetraUi.PanelBackground;
      if(tabHeaderCover!=null)tabHeaderCover.BackColor=ZalnetraUi.PanelBackground;
      LayoutTabHeaderCover();Pages.Invalidate();
    }

    /// <summary>
    /// Walks the whole control tree. The set makes sure each combo gets its owner-draw handler only
    /// once, even if the theme is applied again; the entry is removed when the combo is disposed.
    /// </summary>
    private void ApplyWorkflowTheme(Control parent)
    {
      foreach(Control child in parent.Controls)
      {
        if(child is TabPage page)
        {
          page.UseVisualStyleBackColor=false;
          page.BackColor=ZalnetraUi.PanelBackground;
        }
        var combo=child as ComboBox;
        if(combo!=null&&styledCombos.Add(combo))
        {
          combo.FlatStyle=FlatStyle.Standard;
          combo.DrawMode=DrawMode.OwnerDrawFixed;
          // Owner-draw keeps the item height at least four pixels taller than the font.
          combo.ItemHeight=Math.Max(combo.ItemHeight,combo.Font.Height+4);
          combo.DrawItem+=(sender,args)=>
          {
            using(D.Brush background=new D.SolidBrush(ZalnetraUi.InputBackground))
              args.Graphics.FillRectangle(background,args.Bounds);
            // A negative index means no list item is being drawn, so the combo's own text is
            // shown.
            var text=args.Index<0?combo.Text:combo.GetItemText(combo.Items[args.Index]);
            TextRenderer.DrawText(args.Graphics,text,combo.Font,args.Bounds,combo.ForeColor,
              TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
            args.DrawFocusRectangle();
          };
          combo.Disposed+=(_,e)=>styledCombos.Remove(combo);
        }
        if(combo!=null)combo.FlatStyle=FlatStyle.Standard;
        var grid=child as DataGridView;
        if(grid!=null)
        {
          grid.EnableHeadersVisualStyles=false;grid.BackgroundColor=ZalnetraUi.InputBackground;
          grid.GridColor=ZalnetraUi.Border;
          grid.ColumnHeadersDefaultCellStyle.BackColor=ZalnetraUi.RaisedBackground;
          grid.ColumnHeadersDefaultCellStyle.ForeColor=ZalnetraUi.TextPrimary;
          grid.DefaultCellStyle.BackColor=ZalnetraUi.InputBackground;
          grid.DefaultCellStyle.ForeColor=ZalnetraUi.TextPrimary;
          grid.DefaultCellStyle.SelectionBackColor=ZalnetraUi.Border;
          grid.DefaultCellStyle.SelectionForeColor=ZalnetraUi.TextPrimary;
        }
        ApplyWorkflowTheme(child);
      }
    }

    private TabPage Page(string name)
    {
      var page=new TabPage(name){Name="smartExporter"+name+"Page",Padding=new Padding(8)};
      Pages.TabPages.Add(page);return page;
    }
    internal static Label TextLabel(string text)
    {
      return new Label{Text=text,Dock=DockStyle.Fill,AutoEllipsis=true,
        TextAlign=D.ContentAlignment.MiddleLeft};
    }
    /// <summary>
    /// Nested grids get no margin so their cells line up with the parent grid; other controls get 4
    /// px on every side.
    /// </summary>
    internal static void Place(TableLayoutPanel parent,Control control,int column,int row)
    {
      control.Dock=DockStyle.Fill;
      control.Margin=control is TableLayoutPanel?Padding.Empty:new Padding(4);
      parent.Controls.Add(control,column,row);
    }
    /// <summary>
    /// Sizes below zero become percent and all other sizes become pixels. With no widths, every
    /// column gets 1 percent, which splits the width evenly; otherwise widths needs at least one
    /// entry per column.
    /// </summary>
    internal static TableLayoutPanel Grid(int columns,float[] rows,params float[] widths)
    {
      var grid=new TableLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,Padding=Padding.Empty,
        ColumnCount=columns,RowCount=rows.Length};
      for(int i=0;i<columns;i++)
      {
        float width=widths.Length==0?-1:widths[i];
        grid.ColumnStyles.Add(new ColumnStyle(width<0?SizeType.Percent:SizeType.Absolute,Math.Abs(width)));
      }
      foreach(float row in rows)grid.RowStyles.Add(new RowStyle(row<0?SizeType.Percent:SizeType.Absolute,Math.Abs(row)));
      return grid;
    }
    internal static TableLayoutPanel Group(string name,int rows)
    {
      // Height allows 40 px per row plus 32 px for the caption and padding; the inner grid is
      // returned.
      var box=new GroupBox{Text=name,Dock=DockStyle.Top,Padding=new Padding(8),Height=rows*40+32};
      var grid=Grid(1,Enumerable.Repeat(40f,rows).ToArray());box.Controls.Add(grid);return grid;
    }
    private static DataGridViewColumn Column(string title,int width,bool fill=false)
    {
      // Columns cannot be sorted and can shrink to half their width; fill columns share the width
      // left over.
      return new DataGridViewTextBoxColumn{HeaderText=title,Width=width,MinimumWidth=width/2,
        AutoSizeMode=fill?DataGridViewAutoSizeColumnMode.Fill:DataGridViewAutoSizeColumnMode.NotSet,
        SortMode=DataGridViewColumnSortMode.NotSortable};
    }
    private sealed class WorkflowTabs:TabControl
    {
      private bool fittingTabs;

      internal WorkflowTabs()
      {
        DrawMode=TabDrawMode.OwnerDrawFixed;
      }

      protected override void OnResize(EventArgs args)
      {
        base.OnResize(args);FitTabsToWidth();
      }

      protected override void OnControlAdded(ControlEventArgs args)
      {
        base.OnControlAdded(args);FitTabsToWidth();
      }

      /// <summary>
      /// Splits the client width, less 4 px, evenly across the tabs with a 72 px minimum, for
      /// example 604 px over 3 tabs gives 200. The flag stops a nested call when setting ItemSize
      /// raises resize or layout, and ItemSize is only set when it changes.
      /// </summary>
      private void FitTabsToWidth()
      {
        if(fittingTabs||TabCount==0||ClientSize.Width<=0)return;
        fittingTabs=true;
        try
        {
          var width=Math.Max(72,(ClientSize.Width-4)/TabCount);
          if(ItemSize.Width!=width||ItemSize.Height!=28)
            ItemSize=new D.Size(width,28);
        }
        finally
        {
          fittingTabs=false;
        }
      }

      /// <summary>
      /// Base drawing is not called, so DrawTab alone paints each header.
      /// </summary>
      protected override void OnDrawItem(DrawItemEventArgs args)
      {
        DrawTab(args.Graphics,args.Index);
      }

      /// <summary>
      /// After the default paint, the whole header band is filled with the panel color and every
      /// tab is drawn again on top, replacing the system header background. The band height uses
      /// the same formula as ItemSizeHeight.
      /// </summary>
      protected override void WndProc(ref Message message)
      {
        base.WndProc(ref message);const int paint=0xF; // WM_PAINT
        if(message.Msg!=paint||TabCount==0||!IsHandleCreated)return;
        using(var graphics=CreateGraphics())
        {
          var tabHeight=Math.Max(ItemSize.Height+3,GetTabRect(0).Bottom+1);
          using(D.Brush background=new D.SolidBrush(ZalnetraUi.PanelBackground))
            graphics.FillRectangle(background,new D.Rectangle(0,0,Width,tabHeight));
          for(var index=0;index<TabCount;index++)DrawTab(graphics,index);
        }
      }

      private void DrawTab(D.Graphics graphics,int index)
      {
        // Ignores a missing graphics object or an out-of-range index; the selected tab uses the
        // input color and other tabs the raised color.
        if(graphics==null||index<0||index>=TabCount)return;
        var bounds=GetTabRect(index);
        using(D.Brush background=new D.SolidBrush(index==SelectedIndex
          ?ZalnetraUi.InputBackground:ZalnetraUi.RaisedBackground))
          graphics.FillRectangle(background,bounds);
        using(var border=new D.Pen(ZalnetraUi.Border))
          graphics.DrawRectangle(border,bounds);
        TextRenderer.DrawText(graphics,TabPages[index].Text,Font,bounds,ForeColor,
          TextFormatFlags.HorizontalCenter|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
      }
    }
  }
}
