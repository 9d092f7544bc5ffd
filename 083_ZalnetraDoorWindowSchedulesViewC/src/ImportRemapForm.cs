/*
 * Lets the user map each staged imported type to one selected project type, or exclude it. Each
 * row pairs a source type with a combo box. `Complete` accepts only when every row has a selection
 * and no two rows share a target. It then builds a new settings object from the staged global
 * values and the remapped types, and checks it with `PortableSettingsCodec.Validate`. `Result` is
 * left set only after that check passes.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Linq; using System.Windows.Forms;
namespace Zalnetra.DoorWindowSchedules.ViewCreator;
internal sealed class ImportRemapForm:Form
{
 /// <summary>
 /// `staged` is kept so `Complete` can copy its global values into `Result`.
 /// </summary>
 private readonly PortableProjectSettings staged;private readonly Label validation;
 internal PortableProjectSettings Result {get;private set;}
 private sealed class MappingRow{internal PortableTypeChoices Source;internal ComboBox Target;}
 private readonly List<MappingRow> rows=new List<MappingRow>();
 internal ImportRemapForm(PortableProjectSettings staged,IList<SelectedOpeningType> targets)
 {
  this.staged=staged;Text="ZENTANOR | Create Openings Views";ClientSize=new Size(850,520);MinimumSize=new Size(720,440);StartPosition=FormStartPosition.CenterParent;
  Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this,"Create Openings Views");
  var grid=new TableLayoutPanel{Name="importGrid",Dock=DockStyle.Fill,Padding=new Padding(24),ColumnCount=1,RowCount=4};
  grid.RowStyles.Add(new RowStyle(SizeType.Absolute,48f));grid.RowStyles.Add(new RowStyle(SizeType.Percent,100f));grid.RowStyles.Add(new RowStyle(SizeType.Absolute,38f));grid.RowStyles.Add(new RowStyle(SizeType.Absolute,44f));
  var message=new Label{Text="Map every imported family type explicitly to a selected project type, or choose Do not import.",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft};grid.Controls.Add(message,0,0);
  // RowCount is at least 1, so an empty type list still gives a valid table.
  var table=new TableLayoutPanel{AutoScroll=true,Dock=DockStyle.Fill,ColumnCount=2,RowCount=Math.Max(1,staged.Types.Count),CellBorderStyle=TableLayoutPanelCellBorderStyle.Single};
  table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50f));table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50f));int rowIndex=0;
  foreach(PortableTypeChoices source in staged.Types)
  {
   var label=new Label{Text=source.Identity.Label,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true,Margin=new Padding(8)};
   // Item 0 is the "(Do not import)" string; the targets follow from index 1.
   var combo=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList,Margin=new Padding(8)};combo.Items.Add("(Do not import)");
   foreach(SelectedOpeningType target in targets)combo.Items.Add(target);
   // A target whose Identity.Key equals the source's key is preselected. With no match the index
   // stays -1, leaving the box blank, and `Complete` will not proceed until the user picks an
   // entry.
   int match=-1;for(int index=1;index<combo.Items.Count;index++)if(((SelectedOpeningType)combo.Items[index]).Identity.Key==source.Identity.Key){match=index;break;}combo.SelectedIndex=match;
   rows.Add(new MappingRow{Source=source,Target=combo});table.RowStyles.Add(new RowStyle(SizeType.Absolute,46f));table.Controls.Add(label,0,rowIndex);table.Controls.Add(combo,1,rowIndex++);
  }
  grid.Controls.Add(table,0,1);
  validation=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true};grid.Controls.Add(validation,0,2);
  var buttons=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,Margin=Padding.Empty};buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50f));buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,8f));buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50f));
  var complete=new Button{Text="Import Mapped Settings",Dock=DockStyle.Fill,Margin=Padding.Empty};var cancel=new Button{Text="Cancel",Dock=DockStyle.Fill,Margin=Padding.Empty};
  buttons.Controls.Add(complete,0,0);buttons.Controls.Add(cancel,2,0);grid.Controls.Add(buttons,0,3);Controls.Add(grid);
  Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
  Rocks.ArrayFamilyByPath.ZalnetraUi.StyleNote(message);Rocks.ArrayFamilyByPath.ZalnetraUi.StyleNote(validation);
  Rocks.ArrayFamilyByPath.ZalnetraUi.EnableResponsiveForm(this,new Size(720,440));complete.Click+=(sender,args)=>Complete();cancel.Click+=(sender,args)=>{DialogResult=DialogResult.Cancel;Close();};CancelButton=cancel;
 }
 private void Complete()
 {
  // A row still at -1 blocks completion, so "Do not import" must be an explicit choice.
  if(rows.Any(row=>row.Target.SelectedIndex<0)){validation.Text="Choose a target or Do not import for every source family type.";return;}
  var imported=new List<PortableTypeChoices>();var used=new HashSet<string>(StringComparer.Ordinal);
  // The "(Do not import)" string is not a `SelectedOpeningType`, so those rows are skipped. `used`
  // compares keys ordinally: if two rows both pick key X, the second Add returns false and the
  // import is refused.
  foreach(MappingRow row in rows){var target=row.Target.SelectedItem as SelectedOpeningType;if(target==null)continue;if(!used.Add(target.Identity.Key)){validation.Text="Two imported types cannot map to the same target type.";return;}imported.Add(CloneFor(row.Source,target.Identity));}
  // Default view settings are cloned, while Scopes and the scalar fields are copied from the
  // staged object as they are.
  Result=new PortableProjectSettings{ExistingOwnedView=staged.ExistingOwnedView,ElevationSide=staged.ElevationSide,PlanCropOffsetMm=staged.PlanCropOffsetMm,Scopes=staged.Scopes,DefaultPlan=staged.DefaultPlan.Clone(),DefaultElevation=staged.DefaultElevation.Clone(),DefaultSection=staged.DefaultSection.Clone(),Types=imported};
  // When validation fails, the message is shown, `Result` is reset to null and the dialog stays
  // open.
  try{PortableSettingsCodec.Validate(Result);}catch(Exception exception){validation.Text=exception.Message;Result=null;return;}
  DialogResult=DialogResult.OK;Close();
 }
 /// <summary>
 /// The identity is rebuilt from the target's Category, Family and Type, so the imported choices
 /// attach to the project type. Override flags are copied, and per-view settings are cloned only
 /// where present.
 /// </summary>
 private static PortableTypeChoices CloneFor(PortableTypeChoices source,PortableTypeIdentity target)
 {return new PortableTypeChoices{Identity=new PortableTypeIdentity{Category=target.Category,Family=target.Family,Type=target.Type},PlanOverride=source.PlanOverride,Plan=source.Plan==null?null:source.Plan.Clone(),ElevationOverride=source.ElevationOverride,Elevation=source.Elevation==null?null:source.Elevation.Clone(),SectionOverride=source.SectionOverride,Section=source.Section==null?null:source.Section.Clone()};}
}
