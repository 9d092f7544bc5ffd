/*
 * Builds a category picker dialog for copying elements from a link and collects the chosen
 * category ids in SelectedCategories when Copy is pressed. The form keeps the chosen ids in its
 * own set, separate from the list box, so that the search filter can rebuild the list without
 * losing them. Two flags stop the list, the "all" box and that set from feeding back into each
 * other. The two custom controls toggle check state only through the check glyph, and the list
 * also supports shift-click ranges.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZENTANOR.CopyFromLink
{
 internal sealed class CopyFromLinkForm:Form
 {
  readonly GlyphCheckedListBox categories=new GlyphCheckedListBox();
  readonly TextBox search=new TextBox();
  readonly CheckBox all=new GlyphOnlyCheckBox();
  /// <summary>
  /// Source of truth for the chosen category ids; it is keyed by Id, so it survives the list being
  /// cleared and refilled by a search.
  /// </summary>
  readonly HashSet<long> selected=new HashSet<long>();
  readonly Button copy=new Button();
  readonly Label count=new Label();
  readonly IList<CategoryChoice> choices;
  /// <summary>
  /// True while the search rebuild re-adds items with their saved check states, so ItemCheck
  /// ignores those changes instead of editing the selected set.
  /// </summary>
  bool filtering;
  /// <summary>
  /// True while UpdateCount sets the "all" box, so its CheckedChanged handler does not re-check
  /// every row in response.
  /// </summary>
  bool syncingAll;
  public ISet<long> SelectedCategories{get;private set;}

  public CopyFromLinkForm(string linkName,IList<CategoryChoice> choices,bool probe)
  {
   this.choices=choices;
   Name="CopyFromLinkForm";ClientSize=new Size(560,420);MinimumSize=new Size(448,384);StartPosition=FormStartPosition.CenterParent;
   Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this,"Copy from Link");
   var content=new TableLayoutPanel{Name="content",Location=new Point(28,28),Size=new Size(504,364),Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right,ColumnCount=1,RowCount=7,Margin=Padding.Empty,Padding=Padding.Empty};
   content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
   foreach(float h in new[]{32f,32f,32f,-1f,8f,24f,40f})content.RowStyles.Add(new RowStyle(h<0?SizeType.Percent:SizeType.Absolute,h<0?100:h));
   var link=new Label{Name="link",Text=linkName,Dock=DockStyle.Fill,AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft,Margin=Padding.Empty};
   all.Name="all";all.Text="All categories";all.Dock=DockStyle.Fill;all.Margin=Padding.Empty;
   var searchRow=new TableLayoutPanel{Name="searchRow",Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=Padding.Empty,Padding=new Padding(0,0,0,8)};
   searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,64));searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
   searchRow.Controls.Add(new Label{Text="Search",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Margin=Padding.Empty},0,0);
   search.Name="search";search.AccessibleName="Search categories";search.Dock=DockStyle.Fill;search.Margin=Padding.Empty;
   searchRow.Controls.Add(search,1,0);
   categories.Name="categories";categories.Dock=DockStyle.Fill;categories.CheckOnClick=true;categories.IntegralHeight=false;categories.HorizontalScrollbar=true;categories.Margin=Padding.Empty;
   foreach(var choice in choices)categories.Items.Add(choice);
   // A check change updates the selected set before the count is recomputed; unchecking removes
   // the id even if it is hidden by another filter entry with the same id.
   categories.ItemCheck+=(s,args)=>{if(filtering)return;var id=((CategoryChoice)categories.Items[args.Index]).Id;if(args.NewValue==CheckState.Checked)selected.Add(id);else selected.Remove(id);UpdateCount();};
   // Applies only to the rows currently visible, so with a search active "All results" checks just
   // the matches; each row fires ItemCheck and so updates the count.
   all.CheckedChanged+=(s,a)=>{if(syncingAll)return;bool value=all.Checked;for(int i=0;i<categories.Items.Count;i++)categories.SetItemChecked(i,value);};
   search.TextChanged+=(s,a)=>{filtering=true;categories.BeginUpdate();try{
    // The shift-click anchor is cleared because row indices change when the list is refilled.
    categories.Items.Clear();categories.ResetRange();string text=search.Text.Trim();
    // Matching is a case-insensitive substring test, and an empty search keeps every choice; each
    // row is re-added checked if its id is in the selected set.
    foreach(var choice in this.choices)if(choice.Name.IndexOf(text,StringComparison.CurrentCultureIgnoreCase)>=0)categories.Items.Add(choice,selected.Contains(choice.Id));
    all.Text=text.Length==0?"All categories":"All results";
   }finally{categories.EndUpdate();filtering=false;}UpdateCount();};
   count.Name="count";count.Text="0 elements selected";count.Dock=DockStyle.Fill;count.Margin=Padding.Empty;count.TextAlign=ContentAlignment.MiddleLeft;
   var actions=new TableLayoutPanel{Name="actions",Dock=DockStyle.Fill,ColumnCount=3,RowCount=1,Margin=Padding.Empty,Padding=new Padding(0,8,0,0)};
   actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,8));actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
   var cancel=new Button{Name="cancel",Text="Cancel",Dock=DockStyle.Fill,Margin=Padding.Empty,DialogResult=DialogResult.Cancel};
   actions.Controls.Add(cancel,0,0);actions.Controls.Add(copy,2,0);
   copy.Name="copy";copy.Text=probe?"Run copy probe":"Copy";copy.Dock=DockStyle.Fill;copy.Margin=Padding.Empty;copy.Enabled=false;
   // The selection is copied, so later changes to the form's set do not alter the result; an empty
   // set leaves the dialog open.
   copy.Click+=(s,a)=>{SelectedCategories=new HashSet<long>(selected);if(SelectedCategories.Count==0)return;DialogResult=DialogResult.OK;Close();};
   content.Controls.Add(link,0,0);content.Controls.Add(searchRow,0,1);content.Controls.Add(all,0,2);content.Controls.Add(categories,0,3);content.Controls.Add(count,0,5);content.Controls.Add(actions,0,6);
   Controls.Add(content);
   AcceptButton=copy;CancelButton=cancel;Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
  }

  void UpdateCount()
  {
   // Sums counts across all choices, not only visible rows: with A (Id 1, Count 3) and B (Id 2,
   // Count 5) both chosen, the label reads "8 elements selected" even while a search hides B.
   int n=choices.Where(c=>selected.Contains(c.Id)).Sum(c=>c.Count);
   copy.Enabled=n>0;count.Text=n+" elements selected";
   // The "all" box is disabled for an empty result, and it is checked only when every visible
   // row's id is selected.
   syncingAll=true;try{all.Enabled=categories.Items.Count>0;all.Checked=categories.Items.Count>0&&categories.Items.Cast<CategoryChoice>().All(c=>selected.Contains(c.Id));}finally{syncingAll=false;}
  }
 }

 internal class GlyphCheckedListBox:CheckedListBox
 {
  /// <summary>
  /// Index of the last plain click on a glyph, used as one end of a shift-click range; -1 means no
  /// anchor.
  /// </summary>
  int anchor=-1;
  internal void ResetRange(){anchor=-1;}
  /// <summary>
  /// The glyph is placed one pixel in from the row's left edge and centred vertically at the
  /// renderer's unchecked glyph size.
  /// </summary>
  internal Rectangle GlyphBounds(int index)
  {
   Rectangle row=GetItemRectangle(index);
   using(Graphics graphics=CreateGraphics())
   {
    Size glyph=CheckBoxRenderer.GetGlyphSize(graphics,System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
    return new Rectangle(row.Left+1,row.Top+(row.Height-glyph.Height)/2,glyph.Width,glyph.Height);
   }
  }
  internal void HandlePointer(Point point,bool shift)
  {
   // A click anywhere on a row selects it, but only a click inside the glyph changes the check
   // state.
   int index=IndexFromPoint(point);if(index<0||!Enabled)return;SelectedIndex=index;if(!GlyphBounds(index).Contains(point))return;
   bool value=!GetItemChecked(index);
   // The new state is the opposite of the clicked row's state and is applied to the whole range:
   // with the anchor at 2 and a shift-click on unchecked row 5, rows 2 to 5 all become checked.
   int start=shift&&anchor>=0&&anchor<Items.Count?anchor:index,low=Math.Min(start,index),high=Math.Max(start,index);
   for(int i=low;i<=high;i++)SetItemChecked(i,value);
   // A shift-click keeps the existing anchor, so the next shift-click extends from the same row.
   if(!shift||anchor<0)anchor=index;
  }
  protected override void WndProc(ref Message m)
  {
   if(m.Msg==0x201||m.Msg==0x203)
   {
    // These mouse messages are not passed to the base class, so its own click toggling never runs,
    // and focus has to be taken here; x and y are the signed low and high 16-bit words of LParam.
    Focus();long value=m.LParam.ToInt64();
    HandlePointer(new Point((short)(value&0xffffL),(short)((value>>16)&0xffffL)),(ModifierKeys&Keys.Shift)!=0);
   }
   else base.WndProc(ref m);
  }
 }
 /// <summary>
 /// A check box that toggles on a mouse click only when both press and release land on its glyph,
 /// and on any click that does not come from the mouse.
 /// </summary>
 internal sealed class GlyphOnlyCheckBox:CheckBox
 {
  bool mouseGesture,pressedGlyph;
  /// <summary>
  /// Turning off automatic checking leaves every state change to the overrides below.
  /// </summary>
  public GlyphOnlyCheckBox(){AutoCheck=false;}
  bool IsGlyph(Point point)
  {
   Size glyph;bool value;
   using(Graphics graphics=CreateGraphics()){
    glyph=System.Windows.Forms.CheckBoxRenderer.GetGlyphSize(graphics,System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
    value=new Rectangle(0,(ClientSize.Height-glyph.Height)/2,glyph.Width,glyph.Height).Contains(point);
   }
   return value;
  }
  /// <summary>
  /// Records whether a left press started on the glyph, which OnMouseUp requires before toggling.
  /// </summary>
  protected override void OnMouseDown(MouseEventArgs e){mouseGesture=true;pressedGlyph=e.Button==MouseButtons.Left&&IsGlyph(e.Location);base.OnMouseDown(e);}
  protected override void OnMouseUp(MouseEventArgs e)
  {
   if(Enabled&&pressedGlyph&&e.Button==MouseButtons.Left&&IsGlyph(e.Location))Checked=!Checked;
   // The flags are cleared only after base handling, so a Click raised during that handling sees a
   // mouse gesture and does not toggle a second time.
   try{base.OnMouseUp(e);}finally{mouseGesture=false;pressedGlyph=false;}
  }
  /// <summary>
  /// A click that does not come from the mouse, such as one raised from the keyboard, toggles here.
  /// </summary>
  protected override void OnClick(EventArgs e){if(!mouseGesture)Checked=!Checked;base.OnClick(e);}
  protected override void OnKeyDown(KeyEventArgs e){mouseGesture=false;base.OnKeyDown(e);}
 }
}
