/*
 * Shows a modal choice of Duplicate, Replace or Skip for existing tool-tagged views and returns
 * the picked value. `Ask` builds the form, shows it through `ModalBackdrop`, and reads `Choice`
 * only when the result is OK; otherwise it returns null. Each choice button sets `Choice` before
 * closing. `ToolDialogStyle.CancelRed` repaints the Cancel button, and the `Layout` handler
 * re-fits the grid into the area given by `ModelessWindowChrome.ContentBounds`.
 */
using System; using System.Drawing; using System.Windows.Forms;
namespace Zalnetra.DoorWindowSchedules.ViewCreator;
internal sealed class ExistingViewDecisionForm:Form
{
 internal string Choice {get;private set;}
 internal ExistingViewDecisionForm(int existingCount,int legacyCount)
 {
  Text="ZENTANOR | Create Openings Views"; ClientSize=new Size(800,544); MinimumSize=new Size(720,512); StartPosition=FormStartPosition.CenterParent;
  Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this,"Create Openings Views");
  var root=new TableLayoutPanel{Name="decisionGrid",ColumnCount=1,RowCount=5,Margin=Padding.Empty};
  root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));root.RowStyles.Add(new RowStyle(SizeType.Percent,100f));
  // Row 0 (the message) takes the leftover height, rows 1 to 3 are 96 px choice rows and row 4 is
  // the 48 px Cancel row, matching RowCount 5.
  for(int index=0;index<3;index++)root.RowStyles.Add(new RowStyle(SizeType.Absolute,96f)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,48f));
  // The legacy sentence is appended only when legacyCount is above zero; with 4 existing and 0
  // legacy views the label shows just the first sentence.
  root.Controls.Add(new Label{Dock=DockStyle.Fill,Margin=Padding.Empty,Text=existingCount+" existing tool-tagged views match the requested outputs. Choose how to continue."+(legacyCount>0?"\n"+legacyCount+" legacy views have no verified original ID and cannot be replaced safely.":"")},0,0);
  AddChoice(root,1,"Duplicate","duplicate","Keep existing views and create another set. Duplicate names receive an automatic numbered suffix.");
  AddChoice(root,2,"Replace","replace","Delete and recreate only views with verified tool-created IDs. If unowned dependents would be deleted, preserve that output and report it.");
  AddChoice(root,3,"Skip","skip","Keep every existing output unchanged. Create only missing views for the selected types.");
  var cancel=new Button{Text="Cancel",Dock=DockStyle.Right,Width=160,Margin=new Padding(0,8,0,0),DialogResult=DialogResult.Cancel};
  root.Controls.Add(cancel,0,4); CancelButton=cancel;
  Controls.Add(root);
  Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
  ToolDialogStyle.CancelRed(cancel);
  Rocks.ArrayFamilyByPath.ZalnetraUi.EnableResponsiveForm(this,MinimumSize);
  // Passing ClientSize.Height as the footer top makes the content stop above the bottom edge when
  // the form has no footer control.
  Layout+=(sender,args)=>{var content=ModelessWindowChrome.ContentBounds(this,ClientSize.Height); root.SetBounds(content.X,content.Y,content.Width,content.Height);};
 }
 private void AddChoice(TableLayoutPanel root,int row,string caption,string value,string description)
 {
  var panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Margin=new Padding(0,8,0,0)};
  panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,160f));panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
  // Skip is both the accept button and focused on show, so pressing Enter picks Skip. Choice is
  // set before DialogResult so `Ask` can read it after the dialog closes.
  var button=new Button{Text=caption,Dock=DockStyle.Fill,Margin=new Padding(0,0,8,8)}; if(value=="skip"){AcceptButton=button;Shown+=(sender,args)=>button.Focus();} button.Click+=(sender,args)=>{Choice=value;DialogResult=DialogResult.OK;Close();}; panel.Controls.Add(button,0,0);
  panel.Controls.Add(new Label{Text=description,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Margin=new Padding(8,0,0,8)},1,0); root.Controls.Add(panel,0,row);
 }
 /// <summary>
 /// Cancel, or closing the window any other way, gives a result other than OK and so returns null.
 /// </summary>
 internal static string Ask(IWin32Window owner,int count,int legacy){using(var form=new ExistingViewDecisionForm(count,legacy))return ModalBackdrop.ShowDialog(owner,form)==DialogResult.OK?form.Choice:null;}
}
internal static class ToolDialogStyle
{
 internal static void CancelRed(Button button)
 {
  button.ForeColor=Rocks.ArrayFamilyByPath.ZalnetraUi.Danger;button.FlatAppearance.BorderColor=Rocks.ArrayFamilyByPath.ZalnetraUi.Danger;
  // The handler clears and redraws the whole button face. The border is drawn at Width-1 and
  // Height-1 so it stays inside the control, and the text box is inset 7 px on each side and 2 px
  // top and bottom. The Max calls keep the sizes non-negative on very small buttons. A disabled
  // button gets the panel background.
  button.Paint+=(sender,args)=>{args.Graphics.Clear(button.Enabled?button.BackColor:Rocks.ArrayFamilyByPath.ZalnetraUi.PanelBackground);using(var pen=new Pen(Rocks.ArrayFamilyByPath.ZalnetraUi.Danger))args.Graphics.DrawRectangle(pen,0,0,Math.Max(0,button.Width-1),Math.Max(0,button.Height-1));TextRenderer.DrawText(args.Graphics,button.Text,button.Font,new Rectangle(7,2,Math.Max(1,button.Width-14),Math.Max(1,button.Height-4)),Rocks.ArrayFamilyByPath.ZalnetraUi.Danger,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine);};
 }
}
