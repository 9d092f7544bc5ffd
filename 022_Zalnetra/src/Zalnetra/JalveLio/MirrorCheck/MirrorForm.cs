/*
 * Lets the user choose a selection mode and a result filter, run an inspection, and view each
 * returned row, filtered by mirror state, in a virtual grid. The form runs in one of two modes. If
 * a submit callback is given, each button forwards a numeric code to it, and the caller pushes
 * results back through SetBusy, SetStatus, SetReport and InvalidateReport. Otherwise Work calls
 * the scan, select and preview delegates directly, and hides the form while the user picks
 * elements in the model. Both modes share the busy flag, which locks the inputs and blocks
 * closing, and visibleRows, the filtered list the grid reads cell by cell.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Linq; using System.Windows.Forms;
namespace Zalnetra.JalveLio.MirrorCheck {
/// <summary>
/// When preselected is true, OnShown runs one inspection in mode 0 as soon as the form first
/// appears.
/// </summary>
internal sealed class MirrorForm:Form{readonly MirrorSettings settings;private readonly Func<int,MirrorReport>scan;private readonly Func<int> select;readonly Func<string>preview;readonly bool preselected;readonly TableLayoutPanel content;readonly ComboBox selection,filter;
 /// <summary>
 /// busy marks running work, initial stops OnShown from inspecting twice, and layout stops OnLayout
 /// from re-entering itself while it moves controls.
 /// </summary>
 readonly Label summary;readonly TextBox status;readonly DataGridView grid;readonly Button scanButton,selectButton,previewButton,closeButton;readonly ToolTip tips=new ToolTip();MirrorReport report=new MirrorReport();List<MirrorRow>visibleRows=new List<MirrorRow>();bool busy,initial,layout;
    /// <summary>
    /// If request is set, the form only forwards codes: modes 0 to 2 inspect, 3 selects and 4
    /// previews. cancel decides whether Close can stop a running inspection.
    /// </summary>
    readonly Action<int> request;readonly Action cancel;
 /// <summary>
 /// Row heights run labels, gap, inputs, gap, summary, gap, grid, gap, status, gap, actions; the
 /// single 0 entry becomes a 100% row, so the grid takes all the leftover height.
 /// </summary>
 internal MirrorForm(MirrorSettings preferences,Func<int,MirrorReport>inspect,Func<int> selectMirrored,Func<string>previewMirrored,bool hasPreselection,Action<int> submit=null,Action cancelPending=null){request=submit;cancel=cancelPending;settings=preferences;scan=inspect;select=selectMirrored;preview=previewMirrored;preselected=hasPreselection;SuspendLayout();ClientSize=new Size(840,560);StartPosition=FormStartPosition.CenterParent;Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this,"Mirror Check | v"+MirrorInfo.Version);AutoScaleDimensions=new SizeF(96,96);content=new TableLayoutPanel{Name="mirrorContent",Left=28,Top=28,Width=784,Height=456,ColumnCount=1,RowCount=11,Margin=Padding.Empty,Padding=Padding.Empty,Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right|AnchorStyles.Bottom};content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));foreach(int h in new[]{24,8,32,8,24,8,0,8,48,8,32})content.RowStyles.Add(new RowStyle(h==0?SizeType.Percent:SizeType.Absolute,(float)(h==0?100:h)));
     var labels=Columns("labels");labels.Controls.Add(Label("Selection"),0,0);labels.Controls.Add(Label("Results"),2,0);content.Controls.Add(labels,0,0);
     // Combo clamps the saved index into the item range, so a stored SelectionMode of 5 selects
     // item 2 and a negative one selects item 0. Cells 0, 2 and 4 of each Columns panel are the
     // equal-width slots.
     selection=Combo("selection",new[]{"Current selection","Pick families / groups","Select area"},settings.SelectionMode);filter=Combo("filter",new[]{"All results","Mirrored","Not mirrored","Unavailable"},settings.ResultFilter);scanButton=Button("scanButton","Inspect");var inputs=Columns("inputs");inputs.Controls.Add(selection,0,0);inputs.Controls.Add(filter,2,0);inputs.Controls.Add(scanButton,4,0);content.Controls.Add(inputs,0,2);
     summary=Label("No families inspected");summary.Name="summary";content.Controls.Add(summary,0,4);
     // VirtualMode with no rows added: Populate sets RowCount and CellValueNeeded supplies each
     // cell's text on demand.
     grid=new DataGridView{Name="results",Dock=DockStyle.Fill,Margin=Padding.Empty,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToResizeRows=false,RowHeadersVisible=false,MultiSelect=false,AutoGenerateColumns=false,VirtualMode=true,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,SelectionMode=DataGridViewSelectionMode.FullRowSelect,ScrollBars=ScrollBars.Both,EnableHeadersVisualStyles=false,ColumnHeadersHeight=32,ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing};
     // Fill weights 15:25:20:20:20 share the spare width, and each minimum width stops a column
     // shrinking below it.
     AddColumn("Id","Element ID",15,96);AddColumn("Family","Family",25,112);AddColumn("Type","Type",20,112);AddColumn("Group","Group",20,112);AddColumn("State","Mirror state",20,128);grid.RowTemplate.Height=32;content.Controls.Add(grid,0,6);
     status=new TextBox{Name="status",Dock=DockStyle.Fill,Margin=Padding.Empty,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,TabStop=false};content.Controls.Add(status,0,8);
     var actions=Columns("actions");selectButton=Button("selectButton","Select mirrored");previewButton=Button("previewButton","Preview mirrored");closeButton=Button("closeButton","Close");actions.Controls.Add(selectButton,0,0);actions.Controls.Add(previewButton,2,0);actions.Controls.Add(closeButton,4,0);content.Controls.Add(actions,0,10);Controls.Add(content);Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);grid.BackgroundColor=Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground;grid.GridColor=Rocks.ArrayFamilyByPath.ZalnetraUi.Border;grid.DefaultCellStyle.BackColor=Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground;grid.DefaultCellStyle.ForeColor=Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;grid.DefaultCellStyle.SelectionBackColor=Rocks.ArrayFamilyByPath.ZalnetraUi.RaisedBackground;grid.DefaultCellStyle.SelectionForeColor=Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;grid.ColumnHeadersDefaultCellStyle.BackColor=Rocks.ArrayFamilyByPath.ZalnetraUi.PanelBackground;grid.ColumnHeadersDefaultCellStyle.ForeColor=Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;grid.ColumnHeadersDefaultCellStyle.SelectionBackColor=Rocks.ArrayFamilyByPath.ZalnetraUi.PanelBackground;grid.ColumnHeadersDefaultCellStyle.SelectionForeColor=Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;Rocks.ArrayFamilyByPath.ZalnetraUi.AddVersionFooter(this,new Rocks.ArrayFamilyByPath.ToolReleaseInfo("Mirror Check",MirrorInfo.Version,new[]{new Rocks.ArrayFamilyByPath.ToolRelease("0.1.1",new DateTime(2026,10,22),new[]{"Cooperative cancellable inspection and virtual results; original selection and preview restoration preserved."}),new Rocks.ArrayFamilyByPath.ToolRelease("0.1.0",new DateTime(2026,9,26),new[]{"Inspect current family mirror state, select mirrored instances and preview their color temporarily."})})) ;Rocks.ArrayFamilyByPath.ZalnetraUi.EnableResponsiveForm(this,new Size(720,520));
     tips.SetToolTip(previewButton,"Temporary red color in the active view. Esc restores original graphics; hidden elements remain hidden.");tips.SetToolTip(selectButton,"Select all mirrored families in this inspection and close the report.");tips.SetToolTip(scanButton,"Inspect family instances, including members of selected groups and nested groups, in the current document.");
 // Changing the selection mode only saves the setting, while changing the filter also refilters
 // the current report at once without scanning again.
 selection.SelectionChangeCommitted+=delegate{settings.SelectionMode=selection.SelectedIndex;};filter.SelectionChangeCommitted+=delegate{settings.ResultFilter=filter.SelectedIndex;Populate();};
     // Preview hides the form and shows its returned text as status; Select does not hide it and
     // closes only when Work returns true. While busy, Close cancels if a cancel callback exists
     // and otherwise does nothing.
     scanButton.Click+=delegate{Inspect(selection.SelectedIndex);};previewButton.Click+=delegate{if(request!=null)request(4);else Work(()=>status.Text=preview(),true);};selectButton.Click+=delegate{if(request!=null)request(3);else if(Work(()=>select(),false))Close();};closeButton.Click+=delegate{if(busy&&cancel!=null)cancel();else if(!busy)Close();};
     // The index is bounds-checked because Populate briefly sets RowCount to 0, so selection
     // events can arrive before visibleRows matches the grid.
     grid.SelectionChanged+=delegate{if(grid.SelectedRows.Count==1){int index=grid.SelectedRows[0].Index;var row=index>=0&&index<visibleRows.Count?visibleRows[index]:null;if(row!=null)status.Text=row.Detail??"";}};
     // The array order Id, Family, Type, Group, Status must match the order of the AddColumn
     // calls, because ColumnIndex indexes it directly.
     grid.CellValueNeeded+=(sender,e)=>{if(e.RowIndex<0||e.RowIndex>=visibleRows.Count)return;var r=visibleRows[e.RowIndex];e.Value=new[]{r.Id,r.Family,r.Type,r.Group,r.Status}[e.ColumnIndex];};grid.CellToolTipTextNeeded+=(sender,e)=>{if(e.RowIndex>=0&&e.RowIndex<visibleRows.Count)e.ToolTipText=visibleRows[e.RowIndex].Detail??"";};
// UpdateActions sets the starting enabled state from the empty report before the form is shown.
AcceptButton=scanButton;CancelButton=closeButton;ResumeLayout(true);UpdateActions();
}
 /// <summary>
 /// Shown can fire more than once only if initial is absent; the flag makes the preselected
 /// inspection run once.
 /// </summary>
 protected override void OnShown(EventArgs e){base.OnShown(e);if(!initial){initial=true;if(preselected)Inspect(0);}}
 /// <summary>
 /// Mode 0 inspects the current selection with the form visible, and modes 1 and 2 hide it so the
 /// user can pick in the model. The report is replaced only after scan returns, so a failed scan
 /// leaves the old rows.
 /// </summary>
 void Inspect(int mode){if(request!=null){request(mode);return;}Work(()=>{report=scan(mode);Populate();status.Text=report.Rows.Count==0?"No family instances selected.":"";},mode!=0);}
 /// <summary>
 /// Returns false without running if work is already going, and also when the action throws. A
 /// Revit OperationCanceledException keeps the previous result with a notice, and any other
 /// exception shows its message. The finally block always clears busy, shows and activates a hidden
 /// form, and re-enables the controls.
 /// </summary>
 bool Work(Action action,bool hide){if(busy)return false;busy=true;UpdateActions();try{if(hide)Hide();action();return true;}catch(Autodesk.Revit.Exceptions.OperationCanceledException){status.Text="Selection cancelled. Previous result retained.";return false;}catch(Exception ex){status.Text=ex.Message;return false;}finally{busy=false;if(hide){Show();Activate();}UpdateActions();}}
 /// <summary>
 /// Filter index 0 keeps all rows, and 1, 2 and 3 keep Mirrored, NotMirrored and Unavailable. For
 /// example, a report of 10 rows with 3 mirrored and filter 1 gives RowCount 3. RowCount goes to 0
 /// first so the grid drops its cached rows.
 /// </summary>
 void Populate(){grid.RowCount=0;visibleRows=report.Rows.Where(r=>filter.SelectedIndex==0||(filter.SelectedIndex==1&&r.State==MirrorState.Mirrored)||(filter.SelectedIndex==2&&r.State==MirrorState.NotMirrored)||(filter.SelectedIndex==3&&r.State==MirrorState.Unavailable)).ToList();grid.RowCount=visibleRows.Count;grid.Invalidate();summary.Text=report.Summary;tips.SetToolTip(summary,report.Summary+" | "+report.Groups+" groups expanded");UpdateActions();}
 /// <summary>
 /// Select and preview need a report with at least one mirrored instance; while busy, Close stays
 /// usable only as "Cancel inspection" when a cancel callback exists.
 /// </summary>
 void UpdateActions(){scanButton.Enabled=!busy;closeButton.Enabled=!busy||cancel!=null;closeButton.Text=busy&&cancel!=null?"Cancel inspection":"Close";selection.Enabled=!busy;filter.Enabled=!busy;selectButton.Enabled=previewButton.Enabled=!busy&&report.MirroredCount>0;}
 /// <summary>
 /// The caller uses these in forwarding mode; InvalidateReport empties the grid so stale results
 /// cannot be selected after the model changes.
 /// </summary>
 internal void SetBusy(bool value){busy=value;UpdateActions();}internal void SetStatus(string text){status.Text=text;}internal void SetReport(MirrorReport value){report=value;Populate();}internal void InvalidateReport(){report=new MirrorReport();Populate();status.Text="Model changed. Inspect again.";}
 /// <summary>
 /// Closing is refused during work by any route, the title-bar button included.
 /// </summary>
 protected override void OnFormClosing(FormClosingEventArgs e){if(busy)e.Cancel=true;base.OnFormClosing(e);}
 /// <summary>
 /// Header and footer are found by name, and layout is skipped until both exist. The layout flag
 /// stops the SetBounds calls from recursing. The inset is content's starting Left of 28, so with
 /// header bottom 60, footer height 24 and client height 560, content height is 560 − 24 − 60 − 56
 /// = 420, floored at 0.
 /// </summary>
 protected override void OnLayout(LayoutEventArgs e){base.OnLayout(e);Control header=Controls["__zentanorHeader"],footer=Controls["versionFooter"];if(layout||content==null||header==null||footer==null)return;layout=true;try{int inset=content.Left;footer.SetBounds(0,ClientSize.Height-footer.Height,ClientSize.Width,footer.Height);content.SetBounds(inset,header.Bottom+inset,ClientSize.Width-2*inset,Math.Max(0,footer.Top-header.Bottom-2*inset));}finally{layout=false;}}
 /// <summary>
 /// Combo owner-draws each item so the drop-down uses the themed colors, and item height follows
 /// the font plus 2. Columns builds six columns: 0, 2 and 4 sized by EqualColumns, 1 and 3 as
 /// 8-pixel gaps, and 5 as a percent filler.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing)tips.Dispose();base.Dispose(disposing);} static Label Label(string text){return new Label{Text=text,Dock=DockStyle.Fill,Margin=Padding.Empty,AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft};}static Button Button(string name,string text){return new Button{Name=name,Text=text,Dock=DockStyle.Fill,Margin=Padding.Empty};}static ComboBox Combo(string name,string[]items,int index){var combo=new ComboBox{Name=name,Dock=DockStyle.Fill,Margin=Padding.Empty,DropDownStyle=ComboBoxStyle.DropDownList,DrawMode=DrawMode.OwnerDrawFixed};combo.FontChanged+=delegate{combo.ItemHeight=combo.Font.Height+2;};combo.DrawItem+=delegate(object sender,DrawItemEventArgs e){using(var back=new SolidBrush(Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground))e.Graphics.FillRectangle(back,e.Bounds);string text=e.Index>=0&&e.Index<combo.Items.Count?combo.Items[e.Index].ToString():"";TextRenderer.DrawText(e.Graphics,text,combo.Font,e.Bounds,Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary,TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|TextFormatFlags.EndEllipsis);e.DrawFocusRectangle();};combo.Items.AddRange(items);combo.SelectedIndex=Math.Max(0,Math.Min(index,items.Length-1));return combo;}static TableLayoutPanel Columns(string name){var panel=new EqualColumns{Name=name,Dock=DockStyle.Fill,Margin=Padding.Empty,Padding=Padding.Empty,ColumnCount=6,RowCount=1};for(int i=0;i<5;i++)panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,i%2==0?0:8));panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));panel.RowStyles.Add(new RowStyle(SizeType.Percent,100));return panel;}
 /// <summary>
 /// Columns are not sortable, so rows appear in report order after filtering, which matches the
 /// order of visibleRows.
 /// </summary>
 void AddColumn(string name,string title,float weight,int minimum){var column=new DataGridViewTextBoxColumn();column.Name=name;column.HeaderText=title;column.FillWeight=weight;column.MinimumWidth=minimum;column.SortMode=DataGridViewColumnSortMode.NotSortable;grid.Columns.Add(column);}
 /// <summary>
 /// Each equal column gets (width − gap1 − gap3) / 3, so 784 pixels gives (784 − 8 − 8) / 3 = 256.
 /// arranging blocks the layout pass that setting the widths raises again.
 /// </summary>
 sealed class EqualColumns:TableLayoutPanel{bool arranging;protected override void OnLayout(LayoutEventArgs e){if(!arranging&&ColumnStyles.Count==6){arranging=true;try{int w=Math.Max(0,(ClientSize.Width-(int)ColumnStyles[1].Width-(int)ColumnStyles[3].Width)/3);foreach(int i in new[]{0,2,4})ColumnStyles[i].Width=w;}finally{arranging=false;}}base.OnLayout(e);}}}}
