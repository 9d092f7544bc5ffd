/*
 * Builds the WinForms dialogs for editing task scripts from a few layout helpers. TaskUi creates
 * docked controls and table layouts, and Configure places a body below a shared header on a form.
 * TaskDialogForm keeps TaskUi.OpenDialogs in step with its dialogs on screen. TaskTextForm shows
 * text with an optional confirm button, and TaskEditor edits a copy of a TaskPackage and returns
 * it through Value.
 */
using System; using System.Drawing; using System.Windows.Forms; using Rocks.ArrayFamilyByPath;
namespace Zalnetra.JalveLio.ProjectTasks { internal static class TaskUi {
/// <summary>
/// Number of TaskDialogForm instances that have been shown and not yet closed or disposed.
/// </summary>
internal static int OpenDialogs=0;
/// <summary>
/// Selects the first entry so that a non-empty list never starts blank.
/// </summary>
internal static ComboBox Combo(params string[] values){ var c=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList,Margin=new Padding(4,8,4,8)}; c.Items.AddRange(values); if(values.Length>0)c.SelectedIndex=0; return c; }
/// <summary>
/// An exception from the action is caught and its message is shown in a modal TaskTextForm owned by
/// the button's form, so a failing handler leaves the calling dialog open.
/// </summary>
internal static Button Button(string text, Action action){ var b=new Button{Text=text,Dock=DockStyle.Fill,Margin=new Padding(4,8,4,8)}; b.Click+=(s,e)=>{ try{action();}catch(Exception ex){using(var f=new TaskTextForm("Task error",ex.Message,null))f.ShowDialog(b.FindForm());}}; return b; }
internal static Label Label(string text){return new Label{Text=text,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true,Margin=new Padding(4)};}
internal static TableLayoutPanel Row(params Control[] controls){var t=new TableLayoutPanel{ColumnCount=controls.Length,RowCount=1,Dock=DockStyle.Fill,Margin=Padding.Empty};t.RowStyles.Add(new RowStyle(SizeType.Percent,100));for(int i=0;i<controls.Length;i++){t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/controls.Length));t.Controls.Add(controls[i],i,0);}return t;}
/// <summary>
/// A negative height marks a row that takes the remaining space, and other rows are fixed pixel
/// heights, so Grid(-1,48) gives a filling row above a 48-pixel row.
/// </summary>
internal static TableLayoutPanel Grid(params float[] heights){var t=new TableLayoutPanel{ColumnCount=1,RowCount=heights.Length,Padding=new Padding(16),Margin=Padding.Empty,AutoScroll=true};t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));foreach(var h in heights)t.RowStyles.Add(new RowStyle(h<0?SizeType.Percent:SizeType.Absolute,h<0?100:h));return t;}
internal static Control FieldRow(string label,Control value){var t=new TableLayoutPanel{ColumnCount=2,RowCount=1,Dock=DockStyle.Fill,Margin=Padding.Empty};t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,208));t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));t.RowStyles.Add(new RowStyle(SizeType.Percent,100));t.Controls.Add(Label(label),0,0);t.Controls.Add(value,1,0);return t;}
/// <summary>
/// After ConfigureToolForm, looks up the control named __zentanorHeader and fills the client area
/// below it with the body, keeping 8-pixel margins. Width and height are clamped to at least 1
/// pixel, and the body is re-placed on every Layout event. Bounds are set only when they differ, so
/// the assignment does not keep raising Layout.
/// </summary>
internal static void Configure(Form form,string title,Control body,Size size,Size minimum){form.ClientSize=size;form.MinimumSize=minimum;form.StartPosition=FormStartPosition.CenterScreen;ZalnetraUi.ConfigureToolForm(form,title + " | 0.1.4",true);var header=form.Controls["__zentanorHeader"];header.SetBounds(8,8,form.ClientSize.Width-16,header.Height);form.Controls.Add(body);body.BringToFront();Action layout=()=>{var bounds=new Rectangle(8,header.Bottom,Math.Max(1,form.ClientSize.Width-16),Math.Max(1,form.ClientSize.Height-header.Bottom-8));if(body.Bounds!=bounds)body.Bounds=bounds;};form.Layout+=(s,e)=>layout();layout();ZalnetraUi.ApplyFonts(form);ZalnetraUi.UseMonochromeText(form);}
internal static string ChooseFile(IWin32Window owner,string filter){using(var d=new OpenFileDialog{Filter=filter,CheckFileExists=true})return d.ShowDialog(owner)==DialogResult.OK?d.FileName:null;}
}
/// <summary>
/// The counted flag means each shown dialog adds one and removes it once, whichever of OnFormClosed
/// or Dispose runs first, so a dialog that is closed and then disposed is not subtracted twice.
/// </summary>
internal abstract class TaskDialogForm : Form { private bool counted=false; protected override void OnShown(EventArgs args){if(!counted){counted=true;TaskUi.OpenDialogs++;}base.OnShown(args);} protected override void OnFormClosed(FormClosedEventArgs args){if(counted){counted=false;TaskUi.OpenDialogs--;}base.OnFormClosed(args);} protected override void Dispose(bool disposing){if(counted){counted=false;TaskUi.OpenDialogs--;}base.Dispose(disposing);} }
/// <summary>
/// With a null confirm label only Close appears, and Close is also the CancelButton, so Escape
/// cancels.
/// </summary>
internal sealed class TaskTextForm : TaskDialogForm { internal TaskTextForm(string title,string text,string confirm){var body=TaskUi.Grid(-1,48);body.Controls.Add(new TextBox{Text=text,Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Both,WordWrap=false},0,0);var close=TaskUi.Button("Close",()=>{DialogResult=DialogResult.Cancel;Close();});if(confirm==null)body.Controls.Add(TaskUi.Row(close),0,1);else body.Controls.Add(TaskUi.Row(TaskUi.Button(confirm,()=>{DialogResult=DialogResult.OK;Close();}),close),0,1);CancelButton=close;TaskUi.Configure(this,title,body,new Size(880,600),new Size(640,400));}}
/// <summary>
/// Works on a copy, so the caller's package is unchanged on cancel. Value is assigned only after
/// Validate returns. If Validate throws, the Button wrapper shows the error and the dialog stays
/// open.
/// </summary>
internal sealed class TaskEditor : TaskDialogForm { private readonly TaskPackage draft; internal TaskPackage Value { get; private set; } private readonly TextBox name=new TextBox(),description=new TextBox(); internal TaskEditor(TaskPackage source){draft=source.Copy();name.Text=draft.Name;description.Text=draft.Description;var t=TaskUi.Grid(48,32,-1,48,48);t.Controls.Add(TaskUi.FieldRow("Script name",name),0,0);t.Controls.Add(TaskUi.Label("Description"),0,1);description.Multiline=true;description.ScrollBars=ScrollBars.Vertical;t.Controls.Add(description,0,2);t.Controls.Add(TaskUi.Label(draft.Engine+" | "+draft.Version+" | "+draft.Files.Count+" bundled files"),0,3);t.Controls.Add(TaskUi.Row(TaskUi.Button("Save script",Save),TaskUi.Button("Cancel",()=>{DialogResult=DialogResult.Cancel;Close();})),0,4);foreach(Control c in new Control[]{name,description}){c.Dock=DockStyle.Fill;c.Margin=new Padding(4,8,4,8);}TaskUi.Configure(this,"Script details",t,new Size(720,480),new Size(640,400));} private void Save(){draft.Name=name.Text.Trim();draft.Description=description.Text;draft.Validate();Value=draft;DialogResult=DialogResult.OK;Close();}}
}
