/*
 * Stores three alignment choices as XML and shows a WinForms tool window where the user sets those
 * choices, asks for annotations and a reference to be picked, starts or cancels alignment, and
 * reads each annotation's result. The window does no Revit work. Its buttons raise events for an
 * outside controller, which reports back through SetItems/RefreshRows, SetTarget/InvalidateTarget,
 * SetStatus and SetBusy. The grid runs in virtual mode over the controller's own list, so it reads
 * each cell from that list when drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.IO;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.JalveLio.AnnotationAlign
{
 /// <summary>
 /// Public fields with defaults and an implicit parameterless constructor, which is what
 /// XmlSerializer reads and writes.
 /// </summary>
 public sealed class AlignSettings
 {
  /// <summary>
  /// The defaults are entries in the form's three combo lists, so a default object gives the form
  /// valid choices.
  /// </summary>
  public string Mode="Center",Selection="Current selection",Reference="Line / datum element";
  // The fixed root, or the user's local application data folder where that root does not exist.
  internal static string Root{get{string root=@"D:\02 CODEX\01 PROJECTS\02 ZENTANOR";return Directory.Exists(root)?root:Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZENTANOR");}}
  /// <summary>
  /// The settings file sits in a fixed subfolder under Root, so Save's workspace check accepts it.
  /// </summary>
  internal static string FileName{get{return Path.Combine(Root,@"work\tool-settings\AnnotationAlign\settings.xml");}}
  /// <summary>
  /// Any failure, such as a missing file, malformed XML or a bad path, returns defaults rather than
  /// throwing; a null path means FileName.
  /// </summary>
  internal static AlignSettings Load(string path=null){try{using(FileStream s=File.OpenRead(Path.GetFullPath(path??FileName)))return(AlignSettings)new XmlSerializer(typeof(AlignSettings)).Deserialize(s);}catch{return new AlignSettings();}}
  internal void Save(string path=null)
  {
   // Both paths are made absolute before they are compared, so relative segments cannot slip past
   // the prefix check.
   string full=Path.GetFullPath(path??FileName);string root=Path.GetFullPath(Root);
   // The separator is appended so a sibling folder cannot pass: with root C:\W\ZENTANOR,
   // C:\W\ZENTANOR2\s.xml fails, while C:\W\ZENTANOR\s.xml passes. The root path itself also
   // fails.
   if(!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Settings must stay in the ZENTANOR workspace.");
   // The data goes first to a uniquely named temporary file, so a failed write never leaves a
   // half-written settings file.
   Directory.CreateDirectory(Path.GetDirectoryName(full));string pending=full+"."+Guid.NewGuid().ToString("N")+".pending";
   // Replace swaps over an existing file and Move handles the first save; the finally block
   // deletes the temporary file if either step, or serialization, throws.
   try{using(FileStream s=File.Create(pending))new XmlSerializer(typeof(AlignSettings)).Serialize(s,this);if(File.Exists(full))File.Replace(pending,full,null);else File.Move(pending,full);}
   finally{if(File.Exists(pending))File.Delete(pending);}
  }
 }

 internal sealed class AlignForm:Form
 {
  readonly ComboBox mode=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList},selection=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList},reference=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};
  readonly Button choose=new Button{Text="Select annotations"},target=new Button{Text="Pick reference"},align=new Button{Text="Align selected"},cancel=new Button{Text="Cancel operation"},close=new Button{Text="Close"};
  readonly DataGridView grid=new DataGridView();readonly Label status=new Label{Text="Select annotations, pick a reference, then align. Completed items remain if cancelled."},referenceName=new Label{Text="No reference selected"};
  /// <summary>
  /// items starts empty so UpdateEnabled can run before any SetItems. HasTarget changes only
  /// through SetTarget and InvalidateTarget.
  /// </summary>
  IList<AlignItem> items=new List<AlignItem>();bool busy;internal bool HasTarget;
  /// <summary>
  /// Raised with null checks, so a button with no subscriber does nothing.
  /// </summary>
  internal event Action ChooseRequested,TargetRequested,AlignRequested,CancelRequested;
  internal AlignForm(AlignSettings saved)
  {
   ClientSize=new Size(1040,720);MinimumSize=new Size(880,600);StartPosition=FormStartPosition.CenterParent;
   ZalnetraUi.ConfigureToolForm(this,"Annotation Align | 0.1.3");
   var root=new TableLayoutPanel{ColumnCount=1,RowCount=7,Padding=new Padding(24),BackColor=ZalnetraUi.PanelBackground};
   // Seven rows: four fixed 48 px rows for mode, selection, reference and reference name, then the
   // grid takes the remaining height, a 72 px status row and a 48 px button row.
   root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));foreach(float h in new float[]{48,48,48,48})root.RowStyles.Add(new RowStyle(SizeType.Absolute,h));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,72));root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
   mode.Items.AddRange(new object[]{"Left / Bottom","Center","Right / Top"});selection.Items.AddRange(new object[]{"Current selection","Pick annotations","Pick area"});reference.Items.AddRange(new object[]{"Line / datum element","Straight model edge","Planar model face"});
   // Indexes are set first so each list has a selection, then the saved strings are applied by
   // matching entry text.
   mode.SelectedIndex=1;selection.SelectedIndex=0;reference.SelectedIndex=0;mode.SelectedItem=saved.Mode;selection.SelectedItem=saved.Selection;reference.SelectedItem=saved.Reference;
   root.Controls.Add(Row(Caption("Annotation body"),Input(mode)),0,0);root.Controls.Add(Row(Input(selection),choose),0,1);root.Controls.Add(Row(Input(reference),target),0,2);
   root.Controls.Add(referenceName,0,3);referenceName.Dock=DockStyle.Fill;referenceName.TextAlign=ContentAlignment.MiddleLeft;
   // With VirtualMode the grid stores no values; RowCount from SetItems sets its size and
   // CellValueNeeded supplies each cell.
   grid.Dock=DockStyle.Fill;grid.Margin=Padding.Empty;grid.ReadOnly=true;grid.VirtualMode=true;grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;grid.AllowUserToResizeRows=false;grid.RowHeadersVisible=false;grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.RowTemplate.Height=32;
   grid.EnableHeadersVisualStyles=false;grid.BackgroundColor=grid.DefaultCellStyle.BackColor=ZalnetraUi.InputBackground;grid.DefaultCellStyle.ForeColor=ZalnetraUi.TextPrimary;grid.ColumnHeadersDefaultCellStyle.BackColor=ZalnetraUi.PanelBackground;grid.ColumnHeadersDefaultCellStyle.ForeColor=ZalnetraUi.TextPrimary;
   foreach(var c in new[]{Tuple.Create("Category",160),Tuple.Create("Annotation",200),Tuple.Create("Element ID",120),Tuple.Create("State",96),Tuple.Create("Reason",360)})grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText=c.Item1,Width=c.Item2,SortMode=DataGridViewColumnSortMode.NotSortable});
   // Columns 0–3 map to Category, Name, Id and State, and any other index gets Reason. Rows
   // outside the current list get no value.
   grid.CellValueNeeded+=(sender,e)=>{if(e.RowIndex<0||e.RowIndex>=items.Count)return;var r=items[e.RowIndex];e.Value=e.ColumnIndex==0?r.Category:e.ColumnIndex==1?r.Name:e.ColumnIndex==2?r.Id.ToString():e.ColumnIndex==3?r.State:r.Reason;};
   // The tooltip shows the full Reason, which the 360 px column may cut off.
   grid.CellToolTipTextNeeded+=(sender,e)=>{if(e.RowIndex>=0&&e.RowIndex<items.Count)e.ToolTipText=items[e.RowIndex].Reason;};
   root.Controls.Add(grid,0,4);root.Controls.Add(status,0,5);status.Dock=DockStyle.Fill;status.TextAlign=ContentAlignment.MiddleLeft;status.AutoEllipsis=true;
   root.Controls.Add(Row(align,cancel,close),0,6);
   // CancelButton makes Escape act like Close, which the FormClosing handler still blocks while
   // busy.
   choose.Click+=(a,b)=>{if(ChooseRequested!=null)ChooseRequested();};target.Click+=(a,b)=>{if(TargetRequested!=null)TargetRequested();};align.Click+=(a,b)=>{if(AlignRequested!=null)AlignRequested();};cancel.Click+=(a,b)=>{if(CancelRequested!=null)CancelRequested();};close.Click+=(a,b)=>Close();CancelButton=close;
   // Initial bounds sit below a 48 px header strip. The Layout handler below resizes to the actual
   // "__zentanorHeader" control once it exists.
   root.Location=new Point(1,48);root.Size=new Size(ClientSize.Width-2,ClientSize.Height-48-2);root.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;Controls.Add(root);root.BringToFront();
   // The margin copies the header's left offset, at least 1 px. With header Left 0 and Bottom 48
   // in a 1040×720 client, root becomes (1,48,1038,671). Bounds are set only when they differ, so
   // setting them does not start another layout pass.
   Layout+=(a,b)=>{Control header=Controls["__zentanorHeader"];if(header==null)return;int m=Math.Max(1,header.Left);Rectangle r=new Rectangle(m,header.Bottom,Math.Max(1,ClientSize.Width-m*2),Math.Max(1,ClientSize.Height-header.Bottom-m));if(root.Bounds!=r)root.Bounds=r;};
   // Closing while busy is refused and becomes a cancel request, so the window stays open until
   // the controller calls SetBusy(false).
   FormClosing+=(sender,e)=>{if(busy){e.Cancel=true;if(CancelRequested!=null)CancelRequested();SetStatus("Cancellation requested. Waiting for the current Revit operation to finish.");}};
   // SetBusy(false) sets the first enabled states: inputs on, Cancel off, and Align off until rows
   // and a target exist.
   ZalnetraUi.ApplyFonts(this);SetBusy(false);
  }
  internal AlignSettings Settings(){return new AlignSettings{Mode=Convert.ToString(mode.SelectedItem),Selection=Convert.ToString(selection.SelectedItem),Reference=Convert.ToString(reference.SelectedItem)};}
  /// <summary>
  /// The form keeps the caller's list itself, so State and Reason changes the caller makes show
  /// after RefreshRows.
  /// </summary>
  internal void SetItems(IList<AlignItem> rows){items=rows;grid.RowCount=rows.Count;grid.Invalidate();UpdateEnabled();}
  /// <summary>
  /// RefreshRows only repaints and leaves RowCount as it was, so the list length must stay the same
  /// between SetItems calls.
  /// </summary>
  internal void RefreshRows(){grid.Invalidate();}
  internal void SetTarget(string text){HasTarget=true;referenceName.Text=text;UpdateEnabled();}
  internal void InvalidateTarget(){HasTarget=false;referenceName.Text="No reference selected";UpdateEnabled();}
  internal void SetStatus(string text){status.Text=text;}
  /// <summary>
  /// While busy, options and picking are locked and only Cancel is enabled.
  /// </summary>
  internal void SetBusy(bool value){busy=value;foreach(Control c in new Control[]{mode,selection,reference,choose,target})c.Enabled=!value;cancel.Enabled=value;UpdateEnabled();}
  /// <summary>
  /// Align needs idle, a target, and at least one row whose State is "Selected" with an empty
  /// Reason.
  /// </summary>
  void UpdateEnabled(){align.Enabled=!busy&&HasTarget&&items.Any(i=>i.State=="Selected"&&String.IsNullOrEmpty(i.Reason));}
  static Label Caption(string text){return new Label{Text=text,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Margin=Padding.Empty};}
  /// <summary>
  /// The panel holds a fixed-height control such as a combo box at full width and centres it
  /// vertically.
  /// </summary>
  static Control Input(Control c){Panel p=new Panel{Dock=DockStyle.Fill,Margin=new Padding(0,4,0,4)};c.Anchor=AnchorStyles.Left|AnchorStyles.Right;p.Controls.Add(c);p.Layout+=(a,b)=>{c.Left=0;c.Width=Math.Max(1,p.ClientSize.Width);c.Top=Math.Max(0,(p.ClientSize.Height-c.Height)/2);};return p;}
  /// <summary>
  /// For n cells this builds 2n columns: a percent column for each cell, an 8 px gap between
  /// neighbours, and a trailing percent filler. Three cells give cell, gap, cell, gap, cell,
  /// filler.
  /// </summary>
  static TableLayoutPanel Row(params Control[] cells){var p=new TableLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,ColumnCount=cells.Length*2,RowCount=1};p.RowStyles.Add(new RowStyle(SizeType.Percent,100));for(int i=0;i<cells.Length;i++){p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/cells.Length));if(i+1<cells.Length)p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,8f));cells[i].Dock=DockStyle.Fill;cells[i].Margin=new Padding(0,4,0,4);p.Controls.Add(cells[i],i*2,0);}p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
   // Each layout pass fixes the cell columns to equal absolute widths, and the filler takes what
   // is left: a 992 px row with three cells gives (992−16)/3 = 325. The flag ignores the nested
   // Layout that these style changes raise.
   bool arranging=false;p.Layout+=(a,b)=>{if(arranging)return;arranging=true;try{int gap=cells.Length>1?(int)p.ColumnStyles[1].Width:0;int width=Math.Max(1,(p.ClientSize.Width-gap*(cells.Length-1))/cells.Length);for(int i=0;i<cells.Length;i++){p.ColumnStyles[i*2].SizeType=SizeType.Absolute;p.ColumnStyles[i*2].Width=width;}}finally{arranging=false;}};return p;}
 }
}
