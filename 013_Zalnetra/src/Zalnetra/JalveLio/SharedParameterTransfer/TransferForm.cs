/*
 * Shows a dialog for choosing a source and a target family and for ticking which shared parameter
 * definitions to copy. The form copies nothing itself. Each action button, and any change of the
 * source selection, stores a tag in Action and closes the form. The caller then reads Action,
 * SourceKey, TargetKey and CheckedGuids, and can reopen the form with new snapshots and a status
 * text. Layout is a single-column table whose parameter list row takes the leftover height,
 * refitted between the header and the footer on every Layout event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;
namespace Zalnetra.JalveLio.SharedParameterTransfer;
sealed class TransferForm : Form
{
  /// <summary>
  /// ParameterSourceKey keeps the source key the form was opened with and, unlike SourceKey, does
  /// not follow later combo changes.
  /// </summary>
  readonly ComboBox source,target; readonly ZalnetraCheckedListBox parameters; internal readonly string ParameterSourceKey;
  /// <summary>
  /// Both give an empty string when nothing is selected, for example when the key passed in matched
  /// no choice.
  /// </summary>
  internal string SourceKey=>source.SelectedItem is FamilyChoice c?c.Key:""; internal string TargetKey=>target.SelectedItem is FamilyChoice c?c.Key:"";
  /// <summary>
  /// Builds a new case-insensitive set on each read from the GUID strings of the checked items, so
  /// the same GUID listed twice yields one entry.
  /// </summary>
  internal HashSet<string> CheckedGuids=>new(parameters.CheckedItems.Cast<ParameterSnapshot>().Select(p=>p.Identity.Guid.ToString()),StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Starts as "close", so a window closed without pressing an action button still reports close.
  /// </summary>
  internal string Action="close";
  internal TransferForm(List<FamilyChoice> choices,string sourceKey,string targetKey,List<ParameterSnapshot> snapshots,TransferSettings settings,bool reset,string status,bool canPick)
  {
    ParameterSourceKey=sourceKey;
    ClientSize=new Size(920,624); ZalnetraUi.ConfigureToolForm(this,"Shared Parameter Transfer | v0.1.2"); AutoScaleDimensions=new SizeF(96,96);
    var content=new TableLayoutPanel{Name="content",Left=28,Top=28,Width=ClientSize.Width-56,Height=568,ColumnCount=1,RowCount=13,Margin=Padding.Empty,Padding=Padding.Empty,Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right|AnchorStyles.Bottom};
    content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
    // A height of 0 marks the only percent row (index 8, the parameter list), which absorbs the
    // spare height. Other rows are fixed pixels: even rows hold content and odd rows are spacers.
    foreach(var h in new[]{24,8,32,8,32,8,32,8,0,8,96,8,32}) content.RowStyles.Add(new RowStyle(h==0?SizeType.Percent:SizeType.Absolute,h==0?100:h));

    var intro=new Label{Text="Copy shared definitions only. The source and existing target values are kept.",Dock=DockStyle.Fill,Margin=Padding.Empty,TextAlign=ContentAlignment.MiddleLeft};
    content.Controls.Add(intro,0,0);
    source=ChoiceCombo(choices,sourceKey); target=ChoiceCombo(choices,targetKey);
    content.Controls.Add(FamilyRow("Source",source,"browse-source","pick-source",canPick),0,2);
    content.Controls.Add(FamilyRow("Target",target,"browse-target","pick-target",canPick),0,4);
    // Check all and Clear checks pass a null action, so they change the ticks without closing the
    // form.
    var actions=ButtonRow(); var check=Button("Check all",null); check.Click+=(_,_)=>{for(int i=0;i<parameters.Items.Count;i++)parameters.SetItemChecked(i,true);};
    var clear=Button("Clear checks",null); clear.Click+=(_,_)=>{for(int i=0;i<parameters.Items.Count;i++)parameters.SetItemChecked(i,false);};
    var refresh=Button("Refresh","refresh");
    check.Margin=clear.Margin=new Padding(0,0,8,0); actions.Controls.Add(check); actions.Controls.Add(clear); actions.Controls.Add(refresh);
    content.Controls.Add(actions,0,6);
    parameters=new ZalnetraCheckedListBox{Name="parameters",Dock=DockStyle.Fill,Margin=Padding.Empty,IntegralHeight=false,HorizontalScrollbar=true};
    // With reset every item starts checked; otherwise only items whose GUID string is in the saved
    // settings start checked.
    foreach(var p in snapshots) parameters.Items.Add(p,reset||settings.Checked.Contains(p.Identity.Guid.ToString()));
    content.Controls.Add(parameters,0,8);
    var result=new TextBox{Name="result",Text=status,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Both,WordWrap=false,Dock=DockStyle.Fill,Margin=Padding.Empty};
    content.Controls.Add(result,0,10);
    var buttons=ButtonRow(); buttons.FlowDirection=FlowDirection.RightToLeft;
    // Copy is disabled when there are no snapshots to copy.
    var close=Button("Close","close"); var copy=Button("Copy definitions","copy"); copy.Margin=new Padding(0,0,8,0); copy.Enabled=snapshots.Count>0;
    buttons.Controls.Add(close); buttons.Controls.Add(copy);
    content.Controls.Add(buttons,0,12); Controls.Add(content); ZalnetraUi.AddVersionFooter(this,new ToolReleaseInfo("Shared Parameter Transfer","0.1.2",new ToolRelease[]{new("0.1.2",new DateTime(2026,10,13),new[]{"Fix reading project/file sources after closing a temporary family document.","Cleanup tracks managed references without calling native document hashing after close."}),new("0.1.1",new DateTime(2026,10,12),new[]{"Copy shared definitions between family files, open families or loadable families in the active project.","Preserves GUID, data type, parameter group and instance/type binding; skips conflicts without replacing parameters.","Copies no values or formulas; remembers choices and checked definitions."})})); ZalnetraUi.ApplyFonts(this);
    bool arranging=false;
    // The arranging flag stops re-entry, because SetBounds can raise Layout again. The margin
    // scales 28 by the header height over 47: a 47-pixel header gives 28, a 94-pixel header gives
    // 56. Content fills the space between the header and the footer, and its height is clamped at
    // zero.
    Action layout=()=>{ if(arranging||content.IsDisposed)return; arranging=true; try{var h=Controls["__zentanorHeader"]; var v=Controls["versionFooter"]; var m=(int)Math.Round(28.0*h.Height/47); var top=h.Bottom+m; content.SetBounds(m,top,ClientSize.Width-2*m,Math.Max(0,v.Top-m-top));}finally{arranging=false;} };
    // The minimum height is the client height at this point, and the minimum width is 800.
    layout(); Layout+=(_,_)=>layout(); MinimumSize=new Size(800,ClientSize.Height);
    // This handler is attached only after ChoiceCombo has set the initial selection, so building
    // the form does not trigger a refresh. Changing the target does not close the form.
    source.SelectedIndexChanged+=(_,_)=>{Action="refresh";Close();};
  }
  static ComboBox ChoiceCombo(List<FamilyChoice> choices,string key)
  {
    // Selects the first choice whose key matches, or leaves nothing selected when none does.
    var combo=new ComboBox{Dock=DockStyle.Fill,Margin=Padding.Empty,DropDownStyle=ComboBoxStyle.DropDownList,AutoCompleteSource=AutoCompleteSource.ListItems,AutoCompleteMode=AutoCompleteMode.SuggestAppend,IntegralHeight=false,DropDownHeight=240}; foreach(var c in choices) combo.Items.Add(c); combo.SelectedItem=choices.FirstOrDefault(c=>c.Key==key); return combo;
  }
  Control FamilyRow(string title,ComboBox combo,string browse,string pick,bool canPick)
  {
    var row=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=7,RowCount=1,Margin=Padding.Empty,Padding=Padding.Empty};
    // A width of 0 marks the percent column that stretches the combo.
    foreach(var width in new[]{64F,8F,0F,8F,128F,8F,128F}) row.ColumnStyles.Add(new ColumnStyle(width==0?SizeType.Percent:SizeType.Absolute,width==0?100:width));
    row.RowStyles.Add(new RowStyle(SizeType.Percent,100)); row.Controls.Add(new Label{Text=title,TextAlign=ContentAlignment.MiddleLeft,Dock=DockStyle.Fill,Margin=Padding.Empty},0,0);
    // The pick button is created either way but is enabled only when canPick is true.
    row.Controls.Add(combo,2,0); row.Controls.Add(Button("Browse file",browse),4,0); var picked=Button("Pick in project",pick); picked.Enabled=canPick; row.Controls.Add(picked,6,0); return row;
  }
  Button Button(string text,string action)
  {
    var button=new Button{Text=text,Width=128,Height=32,Margin=Padding.Empty,Dock=DockStyle.None};
    // Only buttons given a non-null action tag close the form and record that tag.
    if(action!=null) button.Click+=(_,_)=>{Action=action;Close();}; return button;
  }
  /// <summary>
  /// Wrapping is off so the buttons stay on one line.
  /// </summary>
  static FlowLayoutPanel ButtonRow() => new(){Dock=DockStyle.Fill,Margin=Padding.Empty,Padding=Padding.Empty,WrapContents=false};
}
