/*
 * Provides an owner-drawn list box whose check state is separate from the list box's own
 * selection. Each row holds a SelectedOpeningType and is drawn with a checkbox glyph, its label,
 * and a right-aligned quantity. Checked rows are kept as a set of row indexes, so they are rebuilt
 * whenever the items are replaced. Clicking the glyph or pressing Space toggles a row, Shift
 * extends the toggle from the last anchor, and CheckedSelectionChanged fires after every toggle
 * and every reload.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace Zalnetra.DoorWindowSchedules.ViewCreator{
sealed class OpeningCheckedList:ListBox{
 internal event EventHandler CheckedSelectionChanged;
 /// <summary>
 /// The set stores positions in Items, so it must be cleared together with Items. An anchor of -1
 /// means no row has been toggled since the last reload.
 /// </summary>
 readonly HashSet<int> checkedRows=new HashSet<int>();int anchor=-1;
 internal OpeningCheckedList(){DrawMode=DrawMode.OwnerDrawFixed;ItemHeight=32;IntegralHeight=false;HorizontalScrollbar=false;}
 internal List<SelectedOpeningType> AllTypes=>Items.Cast<SelectedOpeningType>().ToList();
 /// <summary>
 /// The indexes are sorted so the result follows display order, not the order in which rows were
 /// checked.
 /// </summary>
 internal List<SelectedOpeningType> CheckedTypes=>checkedRows.OrderBy(i=>i).Select(i=>(SelectedOpeningType)Items[i]).ToList();
 internal void ClearTypes(){Items.Clear();checkedRows.Clear();anchor=-1;}
 /// <summary>
 /// A row starts checked if its key is new, or if it was collected and selected before. For
 /// example, with previous collected {A,B} and selected {A}, a reload of A, B and C checks A and C
 /// and leaves B unchecked. The one-argument overload passes empty sets, so every row starts
 /// checked.
 /// </summary>
 internal void SetTypes(IEnumerable<SelectedOpeningType> values){SetTypes(values,new HashSet<string>(StringComparer.Ordinal),new HashSet<string>(StringComparer.Ordinal));}internal void SetTypes(IEnumerable<SelectedOpeningType> values,HashSet<string> previouslyCollected,HashSet<string> previouslySelected){BeginUpdate();ClearTypes();foreach(var item in values){if(!previouslyCollected.Contains(item.Identity.Key)||previouslySelected.Contains(item.Identity.Key))checkedRows.Add(Items.Count);Items.Add(item);}EndUpdate();if(CheckedSelectionChanged!=null)CheckedSelectionChanged(this,EventArgs.Empty);}
 /// <summary>
 /// The glyph sits 8 px from the row's left edge and is centred vertically. Painting and
 /// hit-testing share this method, so clicks match what is drawn.
 /// </summary>
 internal Rectangle GlyphBounds(int index){var row=GetItemRectangle(index);using(var graphics=CreateGraphics()){var glyph=CheckBoxRenderer.GetGlyphSize(graphics,System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);return new Rectangle(row.Left+8,row.Top+(row.Height-glyph.Height)/2,glyph.Width,glyph.Height);}}
 /// <summary>
 /// The label fills the space from 8 px past the glyph to 24 px before the quantity column. Its
 /// width is clamped to at least 1 so narrow rows do not pass a negative width.
 /// </summary>
 protected override void OnDrawItem(DrawItemEventArgs e){if(e.Index<0)return;e.DrawBackground();var glyph=GlyphBounds(e.Index);CheckBoxRenderer.DrawCheckBox(e.Graphics,glyph.Location,checkedRows.Contains(e.Index)?System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal:System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);var status=QuantityBounds(e.Index);var text=(e.State&DrawItemState.Selected)==0?ForeColor:SystemColors.HighlightText;TextRenderer.DrawText(e.Graphics,Items[e.Index].ToString(),Font,new Rectangle(glyph.Right+8,e.Bounds.Top,Math.Max(1,status.Left-glyph.Right-24),e.Bounds.Height),text,TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix);TextRenderer.DrawText(e.Graphics,"Qty: "+((SelectedOpeningType)Items[e.Index]).InstanceCount,Font,status,text,TextFormatFlags.VerticalCenter|TextFormatFlags.Right|TextFormatFlags.NoPrefix);e.DrawFocusRectangle();}
 /// <summary>
 /// The width is measured for the largest int, so the quantity column keeps a fixed width whatever
 /// the actual counts are.
 /// </summary>
 internal Rectangle QuantityBounds(int index){var row=GetItemRectangle(index);var width=TextRenderer.MeasureText("Qty: "+int.MaxValue,Font).Width+16;return new Rectangle(row.Right-width-8,row.Top,width,row.Height);}
 /// <summary>
 /// Rows grow with larger fonts but never shrink below 32 px.
 /// </summary>
 protected override void OnFontChanged(EventArgs e){base.OnFontChanged(e);ItemHeight=Math.Max(32,Font.Height+12);}
 /// <summary>
 /// Only left clicks inside the glyph toggle a row; clicks on the text only select it. Toggle sets
 /// every scanned row to the inverse of the clicked row's current state, so a Shift range becomes
 /// uniform, then moves the anchor to the clicked row.
 /// </summary>
 protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);int index=IndexFromPoint(e.Location);if(e.Button!=MouseButtons.Left||index<0)return;if(GlyphBounds(index).Contains(e.Location))Toggle(index,(ModifierKeys&Keys.Shift)!=0);}internal void Toggle(int index,bool shift){bool key=!checkedRows.Contains(index);foreach(var scanned in CollectionCore.InclusiveRange(anchor,index,Items.Count,shift)){if(key)checkedRows.Add(scanned);else checkedRows.Remove(scanned);}anchor=index;Invalidate();if(CheckedSelectionChanged!=null)CheckedSelectionChanged(this,EventArgs.Empty);}protected override void OnKeyDown(KeyEventArgs e){if(e.KeyCode==Keys.Space&&SelectedIndex>=0){Toggle(SelectedIndex,e.Shift);e.Handled=true;e.SuppressKeyPress=true;}else base.OnKeyDown(e);}
}}
