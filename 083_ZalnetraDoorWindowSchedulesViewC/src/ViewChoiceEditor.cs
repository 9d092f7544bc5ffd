/*
 * Edits one view choice in a group box: three drop-down lists and a text box hold the view type,
 * template, naming parameter and name suffix, with an optional "For All" toggle over each field.
 * LoadChoice fills the controls from a PortableViewChoice while the loading flag is set, so no
 * events fire, and ReadChoice builds a new choice from the current selections. User edits update
 * the retained descriptor, raise Changed and then raise CommitRequested. The suffix box raises
 * Changed on each keystroke but commits only when focus leaves it. GlyphOnlyCheckBox draws its own
 * box and text, and toggles only through its own mouse and space-key handling.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zalnetra.DoorWindowSchedules;
namespace Zalnetra.DoorWindowSchedules.ViewCreator {
internal sealed class ViewChoiceEditor : GroupBox {
 /// <summary>
 /// While loading is true, code rather than the user is setting selections, so the handlers skip
 /// their writes to retainedDescriptor and Raise and Commit stay silent.
 /// </summary>
 readonly ComboBox type, template, nameBy; readonly TextBox suffix; readonly RevitViewCatalog catalog; readonly RequestedViewKind kind; bool loading;
 /// <summary>
 /// Keeps the last known values, so the template and naming choices survive when the template list
 /// is rebuilt or a list has no selection.
 /// </summary>
 PortableViewChoice retainedDescriptor=new PortableViewChoice();
 internal event EventHandler Changed;
 internal event EventHandler ForAllChanged;
 internal event EventHandler CommitRequested;
 /// <summary>
 /// Entries stay null unless the constructor's last argument is true; the ForAll properties and
 /// SetForAll test entry 0 for that.
 /// </summary>
 readonly GlyphOnlyCheckBox[] forAll=new GlyphOnlyCheckBox[4];
 internal bool ForAllViewType { get { return forAll[0]!=null && forAll[0].Checked; } }
 internal bool ForAllTemplate { get { return forAll[1]!=null && forAll[1].Checked; } }
 internal bool ForAllNameParameter { get { return forAll[2]!=null && forAll[2].Checked; } }
 internal bool ForAllNameSuffix { get { return forAll[3]!=null && forAll[3].Checked; } }
 /// <summary>
 /// The eight columns alternate an 80-pixel check-box column with a percent-width field column; row
 /// 0 holds labels and row 1 holds toggles and fields.
 /// </summary>
 internal ViewChoiceEditor(string title,RequestedViewKind kind,RevitViewCatalog catalog,bool unusedInheritance){this.kind=kind;this.catalog=catalog;this.Text=title;this.Dock=DockStyle.Fill;this.Padding=new Padding(8);this.Margin=new Padding(0,0,0,8);var fields=new TableLayoutPanel{Name="viewFields",Dock=DockStyle.Fill,ColumnCount=8,RowCount=2,Margin=Padding.Empty};foreach(var width in new float[]{30,25,30,15}){fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,80F));fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,width));}fields.RowStyles.Add(new RowStyle(SizeType.Absolute,20F));fields.RowStyles.Add(new RowStyle(SizeType.Absolute,32F));string[] labels=new string[]{"View type","View template (optional)","Name by Type Parameter","Name suffix"};
  for(int labelIndex=0;labelIndex<4;labelIndex++)fields.Controls.Add(new Label{Text=labels[labelIndex],Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Margin=Padding.Empty},labelIndex*2+1,0);
 // Index 0 of type ("Create View") means no specific type, and index 0 of nameBy ("(Type Name)")
 // means no parameter; the template list is filled later by PopulateTemplates.
 type=Combo(title+" view type");type.Items.Add("Create View");foreach(var item in catalog.Types(kind))type.Items.Add(item);template=Combo(title+" view template");nameBy=Combo(title+" naming parameter");nameBy.Items.Add("(Type Name)");foreach(var p in catalog.NameParameters)nameBy.Items.Add(p);ViewCreatorForm.FitDropDown(type);ViewCreatorForm.FitDropDown(nameBy);
 suffix=new TextBox{Dock=DockStyle.Fill,MaxLength=128,AccessibleName=title+" name suffix",Margin=Padding.Empty};EnableTextClipboard(suffix);Control[] controls=new Control[]{type,template,nameBy,suffix};
 // A toggle click raises ForAllChanged and then CommitRequested, unless loading.
 for(int forAllIndex=0;forAllIndex<4;forAllIndex++){if(unusedInheritance){forAll[forAllIndex]=new GlyphOnlyCheckBox{Text="For All",AccessibleName="For All "+labels[forAllIndex],Dock=DockStyle.Fill,Margin=Padding.Empty,ToggleOnTextClick=true};forAll[forAllIndex].GlyphClicked+=delegate{if(!loading){EventHandler forAllHandler=this.ForAllChanged;if(forAllHandler!=null)forAllHandler(this,EventArgs.Empty);EventHandler commitHandler=this.CommitRequested;if(commitHandler!=null)commitHandler(this,EventArgs.Empty);}};fields.Controls.Add(forAll[forAllIndex],forAllIndex*2,1);}fields.Controls.Add(controls[forAllIndex],forAllIndex*2+1,1);}this.Controls.Add(fields);
 // Changing the type rebuilds the template list for that type; the retained template is kept if
 // the catalog still has it by name.
 type.SelectedIndexChanged+=delegate{if(!loading){var selected=type.SelectedItem as ViewTypeOption;retainedDescriptor.ViewFamily=selected==null?null:selected.Family;retainedDescriptor.ViewType=selected==null?null:selected.Name;PopulateTemplates();}Raise();Commit();};
 // Choosing the "(All templates...)" entry opens a modal list of all catalog templates, and on OK
 // that name becomes the retained template. PopulateTemplates then rebuilds the list, which moves
 // the selection off the entry even when the dialog is cancelled. Index 0 ("(No template)") clears
 // the template.
 template.SelectedIndexChanged+=delegate{if(!loading && (template.SelectedItem as string)=="(All templates...)"){using (var dialog=new AllTemplatesForm(catalog.Templates,retainedDescriptor.Template)){if(ModalBackdrop.ShowDialog(this.FindForm(),dialog)==DialogResult.OK)retainedDescriptor.Template=dialog.SelectedTemplate.Name;}PopulateTemplates();}else if(!loading){retainedDescriptor.Template=template.SelectedIndex<=0?null:((TemplateOption)template.SelectedItem).Name;}Raise();Commit();};
 nameBy.SelectedIndexChanged+=delegate{if(!loading)retainedDescriptor.NameParameter=nameBy.SelectedIndex<=0?null:((TypeParameterOption)nameBy.SelectedItem).Key;Raise();Commit();};
 // The suffix is never stored in retainedDescriptor; ReadChoice takes the text box value directly.
 suffix.TextChanged+=delegate{Raise();};suffix.Leave+=delegate{Commit();}; }
 static ComboBox Combo(string name){var result=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName=name,Margin=new Padding(0,0,8,0)};EnableChoiceClipboard(result);return result;}
 /// <summary>
 /// Sets the toggles under loading so no ForAllChanged or commit fires; does nothing when no
 /// toggles were created.
 /// </summary>
 internal void SetForAll(bool viewType,bool viewTemplate,bool naming,bool nameSuffix){if(forAll[0]==null)return;loading=true;forAll[0].Checked=viewType;forAll[1].Checked=viewTemplate;forAll[2].Checked=naming;forAll[3].Checked=nameSuffix;loading=false;}
 /// <summary>
 /// Starts from the current values, overwrites only the flagged parts from source, reloads them,
 /// and disables those controls. For example, viewType alone copies family and type from source,
 /// keeps the rest, and locks only the type list.
 /// </summary>
 internal void ApplyInherited(PortableViewChoice source,bool viewType,bool viewTemplate,bool naming,bool nameSuffix){var result=ReadChoice();if(viewType){result.ViewFamily=source.ViewFamily;result.ViewType=source.ViewType;}if(viewTemplate)result.Template=source.Template;if(naming)result.NameParameter=source.NameParameter;if(nameSuffix)result.NameSuffix=source.NameSuffix;LoadChoice(result,true);type.Enabled=!viewType;template.Enabled=!viewTemplate;nameBy.Enabled=!naming;suffix.Enabled=!nameSuffix;}
 /// <summary>
 /// Ctrl+C or Copy puts the selected item's text on the clipboard. Ctrl+V or Paste selects the
 /// first item whose text matches the clipboard, ignoring case under the current culture; no match
 /// leaves the selection as it was. Pasting into a disabled list is ignored, and clipboard
 /// exceptions are swallowed.
 /// </summary>
 static void EnableChoiceClipboard(ComboBox combo){var menu=new ContextMenuStrip();var copy=new ToolStripMenuItem("Copy");var paste=new ToolStripMenuItem("Paste");menu.Items.Add(copy);menu.Items.Add(paste);combo.ContextMenuStrip=menu;Action copyValue=delegate(){try{if(combo.SelectedItem!=null)Clipboard.SetText(combo.SelectedItem.ToString());}catch{}};Action pasteValue=delegate(){if(!combo.Enabled)return;try{var text=Clipboard.GetText();for(int index=0;index<combo.Items.Count;index++)if(string.Equals(combo.Items[index].ToString(),text,StringComparison.CurrentCultureIgnoreCase)){combo.SelectedIndex=index;break;}}catch{}};copy.Click+=delegate{copyValue();};paste.Click+=delegate{pasteValue();};combo.KeyDown+=delegate(object sender,KeyEventArgs args){if(args.Control && args.KeyCode==Keys.C){copyValue();args.SuppressKeyPress=true;}else if(args.Control && args.KeyCode==Keys.V){pasteValue();args.SuppressKeyPress=true;}};}
 /// <summary>
 /// Copy with no selection copies the whole text, then clears the selection length again.
 /// </summary>
 static void EnableTextClipboard(TextBox box){var menu=new ContextMenuStrip();var copy=new ToolStripMenuItem("Copy");var paste=new ToolStripMenuItem("Paste");menu.Items.Add(copy);menu.Items.Add(paste);box.ContextMenuStrip=menu;copy.Click+=delegate{if(box.SelectionLength>0)box.Copy();else {box.SelectAll();box.Copy();box.SelectionLength=0;}};paste.Click+=delegate{if(box.Enabled)box.Paste();};}
 /// <summary>
 /// Works on a clone, so later edits never alter the caller's object; null loads an empty choice.
 /// </summary>
 internal void LoadChoice(PortableViewChoice choice,bool unusedOverride=true){loading=true;retainedDescriptor=choice==null?new PortableViewChoice():choice.Clone();int typeIndex=FindType(retainedDescriptor);
  // An unknown type is cleared and shown as "Create View". PopulateTemplates must follow, because
  // compatible templates depend on the selected type.
  if(typeIndex<0){retainedDescriptor.ViewFamily=null;retainedDescriptor.ViewType=null;typeIndex=0;}type.SelectedIndex=typeIndex;PopulateTemplates();
  // Selection starts at 0 when there is no parameter and at -1 otherwise; the loop moves it to the
  // item with the matching key.
  nameBy.SelectedIndex=string.IsNullOrEmpty(retainedDescriptor.NameParameter)?0:-1;for(int itemIndex=1;itemIndex<nameBy.Items.Count;itemIndex++)if(((TypeParameterOption)nameBy.Items[itemIndex]).Key==retainedDescriptor.NameParameter)nameBy.SelectedIndex=itemIndex;
  // A stored parameter that is not in the list is replaced by the key "builtin:-1001405" when the
  // catalog offers it, otherwise by no parameter, and the selection is searched again.
  if(nameBy.SelectedIndex<0){retainedDescriptor.NameParameter=catalog.NameParameters.Any(p=>p.Key=="builtin:-1001405")?"builtin:-1001405":null;nameBy.SelectedIndex=0;for(int itemIndex=1;itemIndex<nameBy.Items.Count;itemIndex++)if(((TypeParameterOption)nameBy.Items[itemIndex]).Key==retainedDescriptor.NameParameter)nameBy.SelectedIndex=itemIndex;}
  // Only a null suffix gets the default for the kind (Plan PL, Elevation EL, any other kind SE);
  // an empty string is kept.
  suffix.Text=retainedDescriptor.NameSuffix ?? (kind==RequestedViewKind.Plan?"PL":kind==RequestedViewKind.Elevation?"EL":"SE");
  loading=false;}
 /// <summary>
 /// A list with selection -1 falls back to retainedDescriptor. A selected item that is not an
 /// option object, such as a list's index-0 entry, gives null.
 /// </summary>
 internal PortableViewChoice ReadChoice(){var view=type.SelectedItem as ViewTypeOption;var templ=template.SelectedItem as TemplateOption;var parameter=nameBy.SelectedItem as TypeParameterOption;return new PortableViewChoice{Enabled=true,ViewFamily=type.SelectedIndex<0?retainedDescriptor.ViewFamily:view==null?null:view.Family,ViewType=type.SelectedIndex<0?retainedDescriptor.ViewType:view==null?null:view.Name,Template=template.SelectedIndex<0?retainedDescriptor.Template:templ==null?null:templ.Name,NameParameter=nameBy.SelectedIndex<0?retainedDescriptor.NameParameter:parameter==null?null:parameter.Key,NameSuffix=suffix.Text};}
 /// <summary>
 /// Matches family and name together, ignoring case, starting at 1 to skip "Create View"; both
 /// blank gives 0 and no match gives -1.
 /// </summary>
 int FindType(PortableViewChoice choice){if(string.IsNullOrWhiteSpace(choice.ViewType)&&string.IsNullOrWhiteSpace(choice.ViewFamily))return 0;for(int i=1;i<type.Items.Count;i++){var option=(ViewTypeOption)type.Items[i];if(string.Equals(option.Family,choice.ViewFamily,StringComparison.OrdinalIgnoreCase)&&string.Equals(option.Name,choice.ViewType,StringComparison.OrdinalIgnoreCase))return i;}return -1;}
 /// <summary>
 /// The prior loading value is restored afterwards, so a call from LoadChoice stays silent to the
 /// end. A template is kept only if exactly one catalog template has its name ignoring case; zero
 /// or several clear it. A kept template that is not compatible is appended so it can still be
 /// selected.
 /// </summary>
 void PopulateTemplates(){bool prior=loading;loading=true;template.Items.Clear();template.Items.Add("(No template)");foreach(var item in catalog.CompatibleTemplates(kind,type.SelectedItem as ViewTypeOption))template.Items.Add(item);var retained=catalog.Templates.Where(item=>string.Equals(item.Name,retainedDescriptor.Template,StringComparison.OrdinalIgnoreCase)).ToList();TemplateOption retainedTemplate=retained.Count==1?retained[0]:null;if(!string.IsNullOrWhiteSpace(retainedDescriptor.Template)&&retainedTemplate==null)retainedDescriptor.Template=null;if(retainedTemplate!=null&&!template.Items.Cast<object>().OfType<TemplateOption>().Any(item=>item.Name==retainedTemplate.Name))template.Items.Add(retainedTemplate);
 // The "(All templates...)" entry is added after the selection loop, so the loop's cast to
 // TemplateOption never meets it.
 template.SelectedIndex=string.IsNullOrWhiteSpace(retainedDescriptor.Template)?0:-1;for(int i=1;i<template.Items.Count;i++)if(string.Equals(((TemplateOption)template.Items[i]).Name,retainedDescriptor.Template,StringComparison.OrdinalIgnoreCase))template.SelectedIndex=i;template.Items.Add("(All templates...)");ViewCreatorForm.FitDropDown(template);loading=prior;}
 void Raise() { if (!loading && Changed != null) Changed(this, EventArgs.Empty); }
 void Commit() { if (!loading && CommitRequested != null) CommitRequested(this, EventArgs.Empty); }
}
/// <summary>
/// AutoCheck is off, so Checked changes only in ToggleFromCompanionLabel, which then raises
/// GlyphClicked.
/// </summary>
internal sealed class GlyphOnlyCheckBox : CheckBox {
 internal GlyphOnlyCheckBox() { AutoCheck=false; }
 internal event EventHandler GlyphClicked;
 internal bool ToggleOnTextClick { get; set; }
 protected override void OnPaint(PaintEventArgs e) {
  e.Graphics.Clear(this.BackColor);
  var state=Checked ? (this.Enabled ? System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal : System.Windows.Forms.VisualStyles.CheckBoxState.CheckedDisabled) : (this.Enabled ? System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal : System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedDisabled);
  Size glyph=CheckBoxRenderer.GetGlyphSize(e.Graphics, state); Rectangle box=GlyphBounds(glyph);
  CheckBoxRenderer.DrawCheckBox(e.Graphics, box.Location, state);
  if (!string.IsNullOrEmpty(this.Text)) TextRenderer.DrawText(e.Graphics,this.Text,this.Font,new Rectangle(box.Right+4,0,Math.Max(1,this.ClientSize.Width-box.Right-4),this.ClientSize.Height),this.Enabled?this.ForeColor:SystemColors.GrayText,TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);
 }
 Rectangle GlyphBounds(Size size) {
  // With no text the glyph is centred horizontally, otherwise it is 2 pixels from the left; it is
  // always centred vertically. For example, a 20-pixel-wide control with a 13-pixel glyph and no
  // text puts it at x 3.
  return new Rectangle(string.IsNullOrEmpty(this.Text)?(this.ClientSize.Width-size.Width)/2:2, (this.ClientSize.Height-size.Height) / 2, size.Width, size.Height);
 }
 protected override void OnMouseUp(MouseEventArgs e) {
  base.OnMouseUp(e);
  // The hit-test size is measured with the unchecked normal state, whatever the current state.
  Size size; using (var graphics=this.CreateGraphics()) size=CheckBoxRenderer.GetGlyphSize(graphics,System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
  Rectangle box=GlyphBounds(size);
  // Only the left button counts; with ToggleOnTextClick set, any point in the client area toggles.
  if (e.Button == MouseButtons.Left && (box.Contains(e.Location) || (ToggleOnTextClick && this.ClientRectangle.Contains(e.Location)))) ToggleFromCompanionLabel();
 }
 internal void ToggleFromCompanionLabel() {
  if (!this.Enabled) return; Checked=!Checked; if(GlyphClicked!=null) GlyphClicked(this,EventArgs.Empty);
 }
 /// <summary>
 /// Space toggles on key up and marks the key handled.
 /// </summary>
 protected override void OnKeyUp(KeyEventArgs e) { base.OnKeyUp(e); if (e.KeyCode == Keys.Space) { ToggleFromCompanionLabel(); e.Handled = true; } }
}
}
