/*
 * Builds the transfer dialog and hands the user's decision back to the caller through fields
 * rather than a dialog result. The caller supplies family choices, preselected keys, parameter
 * snapshots and saved settings, and the form fills two combo boxes and a checked list from them.
 * Any button given an action name stores that name in Action and closes the form, and changing the
 * source selection does the same with "refresh". After closing, the caller reads Action,
 * SourceKey, TargetKey and CheckedGuids, which reflect the current state of the controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;
namespace Zalnetra.JalveLio.SharedParameterTransfer
{
    internal sealed class TransferForm : Form
    {
        readonly ComboBox source, target;
        readonly ZalnetraCheckedListBox parameters;
        /// <summary>
        /// Holds the source key the snapshots were built for, so the caller can compare it with the
        /// source finally selected.
        /// </summary>
        internal readonly string ParameterSourceKey;
        /// <summary>
        /// Yields an empty string when nothing is selected, for example when the initial key
        /// matched no choice.
        /// </summary>
        internal string SourceKey { get { var c = source.SelectedItem as FamilyChoice; return c == null ? "" : c.Key; } }
        internal string TargetKey { get { var c = target.SelectedItem as FamilyChoice; return c == null ? "" : c.Key; } }
        /// <summary>
        /// Builds a fresh case-insensitive set on each read, so it matches GUIDs regardless of
        /// letter case, as TransferSettings.Checked does.
        /// </summary>
        internal HashSet<string> CheckedGuids { get { return new HashSet<string>(parameters.CheckedItems.Cast<ParameterSnapshot>().Select(p=>p.Identity.Guid.ToString()), StringComparer.OrdinalIgnoreCase); } }
        /// <summary>
        /// Stays "close" unless a button or a source change sets it, so closing the window any
        /// other way reports "close".
        /// </summary>
        internal string Action = "close";

        internal TransferForm(List<FamilyChoice> choices, string sourceKey, string targetKey, List<ParameterSnapshot> snapshots, TransferSettings settings, bool reset, string status, bool canPick)
        {
            ParameterSourceKey = sourceKey; ClientSize = new Size(920, 624); ZalnetraUi.ConfigureToolForm(this, "Shared Parameter Transfer | v0.1.2"); AutoScaleDimensions = new SizeF(96, 96);
            var content = new TableLayoutPanel { Name="content", Left=28, Top=28, Width=ClientSize.Width-56, Height=568, ColumnCount=1, RowCount=13, Margin=Padding.Empty, Padding=Padding.Empty, Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            // Heights alternate between content rows and 8-pixel spacers; the 0 entry becomes a
            // 100% row, so the parameter list in row 8 takes whatever height the fixed rows leave.
            foreach (var h in new[]{24,8,32,8,32,8,32,8,0,8,96,8,32}) content.RowStyles.Add(new RowStyle(h==0?SizeType.Percent:SizeType.Absolute,h==0?100:h));
            var info=new Label{Text="Copy shared definitions only. The source and existing target values are kept.",Dock=DockStyle.Fill,Margin=Padding.Empty,TextAlign=ContentAlignment.MiddleLeft}; content.Controls.Add(info,0,0);
            source=ChoiceCombo(choices,sourceKey); target=ChoiceCombo(choices,targetKey); content.Controls.Add(FamilyRow("Source",source,"browse-source","pick-source",canPick),0,2); content.Controls.Add(FamilyRow("Target",target,"browse-target","pick-target",canPick),0,4);
            // "Check all" and "Clear checks" get a null action, so they only toggle items and keep
            // the form open, while "Refresh" closes it with "refresh".
            var parameterButtons=ButtonRow(); var all=Button("Check all",null); all.Click+=(a,e)=>{for(int i=0;i<parameters.Items.Count;i++)parameters.SetItemChecked(i,true);}; var none=Button("Clear checks",null); none.Click+=(a,e)=>{for(int i=0;i<parameters.Items.Count;i++)parameters.SetItemChecked(i,false);}; var refresh=Button("Refresh","refresh"); all.Margin=none.Margin=new Padding(0,0,8,0); parameterButtons.Controls.Add(all);parameterButtons.Controls.Add(none);parameterButtons.Controls.Add(refresh); content.Controls.Add(parameterButtons,0,6);
            // An item starts checked when reset is true or its GUID text is in the saved set;
            // otherwise it starts unchecked.
            parameters=new ZalnetraCheckedListBox{Name="parameters",Dock=DockStyle.Fill,Margin=Padding.Empty,IntegralHeight=false,HorizontalScrollbar=true}; foreach(var p in snapshots) parameters.Items.Add(p,reset||settings.Checked.Contains(p.Identity.Guid.ToString())); content.Controls.Add(parameters,0,8);
            var result=new TextBox{Name="result",Text=status,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Both,WordWrap=false,Dock=DockStyle.Fill,Margin=Padding.Empty}; content.Controls.Add(result,0,10);
            // RightToLeft flow places Close at the right edge with Copy to its left, and Copy is
            // disabled when there are no snapshots to copy.
            var footerButtons=ButtonRow();footerButtons.FlowDirection=FlowDirection.RightToLeft; var close=Button("Close","close"); var copy=Button("Copy definitions","copy"); copy.Margin=new Padding(0,0,8,0);copy.Enabled=snapshots.Count>0;footerButtons.Controls.Add(close);footerButtons.Controls.Add(copy); content.Controls.Add(footerButtons,0,12); Controls.Add(content);
            ZalnetraUi.AddVersionFooter(this,new ToolReleaseInfo("Shared Parameter Transfer","0.1.2",new[]{new ToolRelease("0.1.2",new DateTime(2026,10,13),new[]{"Fix reading project/file sources after closing a temporary family document.","Cleanup tracks managed references without calling native document hashing after close."}),new ToolRelease("0.1.1",new DateTime(2026,10,12),new[]{"Copy shared definitions between family files, open families or loadable families in the active project.","Preserves GUID, data type, parameter group and instance/type binding; skips conflicts without replacing parameters.","Copies no values or formulas; remembers choices and checked definitions."})}));
            ZalnetraUi.ApplyFonts(this); bool arranging=false;
            // The arranging flag stops reentry, because SetBounds can raise Layout again. The
            // margin scales 28 by header height over 47, so a 47-pixel header gives 28 and a
            // 94-pixel header gives 56. The content height is clamped at zero when the footer sits
            // above the content top.
            Action layout=()=>{ if(arranging||content.IsDisposed)return; arranging=true; try{Control header=Controls["__zentanorHeader"]; Control footer=Controls["versionFooter"]; int margin=(int)System.Math.Round(28d*header.Height/47d); int top=header.Bottom+margin; content.SetBounds(margin,top,ClientSize.Width-2*margin,System.Math.Max(0,footer.Top-margin-top));}finally{arranging=false;}}; layout();Layout+=(a,e)=>layout();
            // The minimum height is the client height at this point, which keeps the window from
            // shrinking vertically below its initial layout.
            MinimumSize = new Size(800, ClientSize.Height);
            // Subscribed last so that the SelectedItem assignment inside ChoiceCombo does not
            // trigger an immediate refresh.
            source.SelectedIndexChanged += (a,e)=>{Action="refresh";Close();};
        }
        /// <summary>
        /// When no choice has the given key, FirstOrDefault returns null and the combo starts with
        /// no selection.
        /// </summary>
        static ComboBox ChoiceCombo(List<FamilyChoice> choices,string key){ var c=new ComboBox{Dock=DockStyle.Fill,Margin=Padding.Empty,DropDownStyle=ComboBoxStyle.DropDownList,AutoCompleteSource=AutoCompleteSource.ListItems,AutoCompleteMode=AutoCompleteMode.SuggestAppend,IntegralHeight=false,DropDownHeight=240}; foreach(var choice in choices) c.Items.Add(choice); c.SelectedItem=choices.FirstOrDefault(x=>x.Key==key); return c; }
        /// <summary>
        /// Columns are a 64-pixel label, a spacer, a combo box that fills the remaining width, and
        /// two 128-pixel buttons with spacers between them. The pick button is disabled when
        /// canPick is false.
        /// </summary>
        Control FamilyRow(string title,ComboBox combo,string browse,string pick,bool canPick){ var row=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=7,RowCount=1,Margin=Padding.Empty,Padding=Padding.Empty}; foreach(var w in new float[]{64,8,0,8,128,8,128}) row.ColumnStyles.Add(new ColumnStyle(w==0?SizeType.Percent:SizeType.Absolute,w==0?100:w)); row.RowStyles.Add(new RowStyle(SizeType.Percent,100)); row.Controls.Add(new Label{Text=title,TextAlign=ContentAlignment.MiddleLeft,Dock=DockStyle.Fill,Margin=Padding.Empty},0,0); row.Controls.Add(combo,2,0); row.Controls.Add(Button("Browse file",browse),4,0); var p=Button("Pick in project",pick);p.Enabled=canPick;row.Controls.Add(p,6,0); return row; }
        /// <summary>
        /// A non-null action makes the click record that name and close the form, and a null action
        /// leaves the click to handlers the caller attaches.
        /// </summary>
        Button Button(string text,string action){ var b=new Button{Text=text,Width=128,Height=32,Margin=Padding.Empty,Dock=DockStyle.None}; if(action!=null)b.Click+=(a,e)=>{Action=action;Close();}; return b; }
        static FlowLayoutPanel ButtonRow(){ return new FlowLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,Padding=Padding.Empty,WrapContents=false}; }
    }
}
