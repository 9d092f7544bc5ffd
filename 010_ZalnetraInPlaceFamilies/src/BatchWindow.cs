/*
 * Builds the batch window for the in-place family tool as one column: numbered step buttons, a
 * summary label, a read-only results table, a status line and three rows of extra buttons. The
 * controls are public read-only fields, and the form wires only Close itself. Long work should be
 * bracketed by Busy, which locks the window, while Progress shows status text at once.
 */
using System; using System.Drawing; using System.Windows.Forms; using Rocks.ArrayFamilyByPath;
namespace Zalnetra.InPlaceFamilies {
 /// <summary>
 /// Set only through Busy. While it is true, the FormClosing handler cancels every close attempt.
 /// </summary>
 public sealed class BatchWindow : Form { public readonly Label Summary,Status; public readonly DataGridView Results; public readonly Button Inspect,Create,Review,Delete,Original,Replacement,Both,Folder,Parts,Nested,Lab,ExitButton; private bool busy;
  public BatchWindow(){Summary=new Label{Dock=DockStyle.Fill,AutoSize=false,TextAlign=System.Drawing.ContentAlignment.MiddleLeft};Status=new Label{Dock=DockStyle.Fill,AutoSize=false,TextAlign=System.Drawing.ContentAlignment.MiddleLeft};Results=new DataGridView();Inspect=new Button{Text="1. Inspect All"};Create=new Button{Text="2. Create"};Review=new Button{Text="3. Check"};Delete=new Button{Text="4. Delete Passed"};Original=new Button{Text="Show Originals"};Replacement=new Button{Text="Show Replacements"};Both=new Button{Text="Show Both"};Folder=new Button{Text="Reports Folder"};Parts=new Button{Text="Inspect Parts"};Nested=new Button{Text="Create Nested Sample"};Lab=new Button{Text="Pair Lab"};ExitButton=new Button{Text="Close"};ClientSize=new Size(880,688);MinimumSize=new Size(800,608);StartPosition=FormStartPosition.CenterParent;ZalnetraUi.ConfigureToolForm(this,"InPlace Families | Batch 0.2.7");
   // The rows from top to bottom are: step buttons at 48 px, summary at 96, the results table
   // filling the rest, status at 40, then three button rows at 48. The Location and Size set here
   // are only a start, since the Layout handler below replaces the bounds.
   var layout=new TableLayoutPanel{Location=new Point(1,48),Size=new Size(ClientSize.Width-2,ClientSize.Height-50),Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right,Padding=new Padding(28),ColumnCount=1,RowCount=7,BackColor=ZalnetraUi.PanelBackground};layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,48));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,96));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,40));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,48));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,48));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
   layout.Controls.Add(Row(new[]{Inspect,Create,Review,Delete}),0,0);Summary.Margin=new Padding(0,8,0,8);layout.Controls.Add(Summary,0,1);
   Results.Dock=DockStyle.Fill; Results.Margin=Padding.Empty;
   // The table is display-only: rows cannot be edited, added, deleted or resized, and one whole
   // row is selected at a time.
   Results.ReadOnly=true;Results.AllowUserToAddRows=Results.AllowUserToDeleteRows=Results.AllowUserToResizeRows=false;Results.RowHeadersVisible=false;Results.SelectionMode=DataGridViewSelectionMode.FullRowSelect;Results.MultiSelect=false;Results.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
   Results.BackgroundColor=ZalnetraUi.InputBackground;Results.DefaultCellStyle.BackColor=ZalnetraUi.InputBackground;Results.DefaultCellStyle.ForeColor=ZalnetraUi.TextPrimary;Results.EnableHeadersVisualStyles=false;Results.ColumnHeadersDefaultCellStyle.BackColor=ZalnetraUi.PanelBackground;Results.ColumnHeadersDefaultCellStyle.ForeColor=ZalnetraUi.TextPrimary;
   // Fill weights 16, 10, 18 and 56 add up to 100, so Details takes just over half the width.
   Results.Columns.Add(new DataGridViewTextBoxColumn{Name="Source",HeaderText="Original",FillWeight=16,MinimumWidth=80});Results.Columns.Add(new DataGridViewTextBoxColumn{Name="Group",HeaderText="Group",FillWeight=10,MinimumWidth=60});Results.Columns.Add(new DataGridViewTextBoxColumn{Name="Result",HeaderText="Result",FillWeight=18,MinimumWidth=96});Results.Columns.Add(new DataGridViewTextBoxColumn{Name="Detail",HeaderText="Details",FillWeight=56,MinimumWidth=160});
   // The layout is placed below the "__zentanorHeader" control when one exists, with side and bottom
   // margins equal to the header's left offset. Each dimension is clamped to at least 1. Bounds
   // are set only when changed, to avoid re-entrant layout passes.
   layout.Controls.Add(Results,0,2);layout.Controls.Add(Status,0,3);layout.Controls.Add(Row(new[]{Original,Replacement,Both}),0,4);layout.Controls.Add(Row(new[]{Parts,Nested,Lab}),0,5);layout.Controls.Add(Row(new[]{Folder,ExitButton}),0,6);Controls.Add(layout);layout.BringToFront();ExitButton.Click+=delegate{Close();};CancelButton=ExitButton;FormClosing+=delegate(object sender,FormClosingEventArgs e){if(busy)e.Cancel=true;};ZalnetraUi.ApplyFonts(this);ZalnetraUi.UseMonochromeText(this);this.Layout+=delegate{var header=Controls["__zentanorHeader"];if(header==null)return;int x=Math.Max(1,header.Left);Rectangle bounds=new Rectangle(x,header.Bottom,Math.Max(1,ClientSize.Width-x*2),Math.Max(1,ClientSize.Height-header.Bottom-x));if(layout.Bounds!=bounds)layout.Bounds=bounds;};}
  /// <summary>
  /// Places buttons at even column indices, with 8 px gap columns between them. On each layout the
  /// percent widths become absolute pixels so that button widths differ by at most one pixel. For
  /// example, at width 503 with four buttons, usable = 503-24 = 479, so each gets 119 and the 3
  /// leftover pixels go to the first three buttons.
  /// </summary>
  static TableLayoutPanel Row(Button[] buttons){TableLayoutPanel row=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=buttons.Length*2-1,RowCount=1,Margin=Padding.Empty};row.RowStyles.Add(new RowStyle(SizeType.Percent,100));for(int i=0;i<buttons.Length;i++){row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/buttons.Length));if(i+1<buttons.Length)row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,8));buttons[i].Dock=DockStyle.Fill;buttons[i].Margin=new Padding(0,8,0,0);row.Controls.Add(buttons[i],i*2,0);}row.Layout+=delegate{int gap=(int)row.ColumnStyles[1].Width;int usable=Math.Max(0,row.ClientSize.Width-gap*(buttons.Length-1));for(int i=0;i<buttons.Length;i++){ColumnStyle style=row.ColumnStyles[i*2];int width=usable/buttons.Length+(i<usable%buttons.Length?1:0);style.SizeType=SizeType.Absolute;if(style.Width!=width)style.Width=width;}};return row;}
  /// <summary>
  /// Passing true disables all twelve buttons, shows the wait cursor and blocks closing. The window
  /// stays locked until Busy(false) is called.
  /// </summary>
  public void Busy(bool value){busy=value;UseWaitCursor=value;foreach(var b in new[]{Inspect,Create,Review,Delete,Original,Replacement,Both,Folder,Parts,Nested,Lab,ExitButton})b.Enabled=!value;}
  /// <summary>
  /// Refresh repaints the label synchronously, so the text shows even while the UI thread is not
  /// processing paint messages.
  /// </summary>
  public void Progress(string text){Status.Text=text;Status.Refresh();}
 }
}
