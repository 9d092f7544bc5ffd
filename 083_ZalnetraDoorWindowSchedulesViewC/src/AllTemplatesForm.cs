using System; using System.Collections.Generic; using System.Drawing; using System.Linq; using System.Windows.Forms;
namespace Zalnetra.DoorWindowSchedules.ViewCreator;
/// <summary>
/// Modal chooser listing every project view template, whatever its view type; OK hands the picked
/// template back in SelectedTemplate.
/// </summary>
internal sealed class AllTemplatesForm:Form
{
 internal TemplateOption SelectedTemplate {get;private set;}
 internal AllTemplatesForm(IEnumerable<TemplateOption> templates,string current)
 {
  Text="ZENTANOR | All View Templates"; ClientSize=new Size(560,480); MinimumSize=new Size(480,400); StartPosition=FormStartPosition.CenterParent;
  Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this,"Create Openings Views");
  var root=new TableLayoutPanel{Name="templatesGrid",ColumnCount=2,RowCount=2,Margin=Padding.Empty};
  root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50f));root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50f));
  root.RowStyles.Add(new RowStyle(SizeType.Percent,100f));root.RowStyles.Add(new RowStyle(SizeType.Absolute,48f));
  var list=new ListBox{Name="templates",Dock=DockStyle.Fill,IntegralHeight=false};
  foreach(TemplateOption template in templates)list.Items.Add(template);
  list.SelectedItem=list.Items.Cast<TemplateOption>().FirstOrDefault(item=>string.Equals(item.Name,current,StringComparison.OrdinalIgnoreCase));
  root.Controls.Add(list,0,0);root.SetColumnSpan(list,2);
  var ok=new Button{Text="OK",Dock=DockStyle.Fill,Margin=new Padding(0,8,4,0),Enabled=list.SelectedItem!=null};
  var cancel=new Button{Text="Cancel",Dock=DockStyle.Fill,Margin=new Padding(4,8,0,0),DialogResult=DialogResult.Cancel};
  list.SelectedIndexChanged+=(sender,args)=>ok.Enabled=list.SelectedItem!=null;
  ok.Click+=(sender,args)=>{SelectedTemplate=(TemplateOption)list.SelectedItem;DialogResult=DialogResult.OK;Close();};
  root.Controls.Add(ok,0,1);root.Controls.Add(cancel,1,1);AcceptButton=ok;CancelButton=cancel;
  Controls.Add(root);
  Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);ToolDialogStyle.CancelRed(cancel);
  Layout+=(sender,args)=>{var content=ModelessWindowChrome.ContentBounds(this,ClientSize.Height);root.SetBounds(content.X,content.Y,content.Width,content.Height);};
 }
}
