/*
 * Supplies the shared frame for coding dialogs. The constructor lays out a one-column body table
 * inset 28 pixels on every side; derived dialogs fill it, then call Complete once to add fonts,
 * the version footer and responsive sizing. Static helpers build read-only grids, attach click
 * actions to existing buttons and preselect parameter pickers.
 */
namespace Zalnetra.JalveLio.ProductionBatches
{
    using Rocks.ArrayFamilyByPath;
    using System;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;

    // Base for the coding dialogs: a single-column body, styled grids and wired buttons.
    internal abstract class CodingWindow:Form{
        protected readonly TableLayoutPanel Body;
        /// <summary>
        /// heights gives one row per entry; Body is anchored on all sides so it stretches with the
        /// form.
        /// </summary>
        protected CodingWindow(String title,Size size,params int[] heights){
            AutoScaleDimensions=new SizeF(96,96);ClientSize=size;StartPosition=FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this,title);
            Body=BatchLayout.Table(1,heights.Length);Body.Dock=DockStyle.None;
            Body.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
            Body.SetBounds(28,28,size.Width-56,size.Height-56);
            Body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));BatchLayout.Heights(Body,heights);Controls.Add(Body);}
        /// <summary>
        /// Body's bounds are saved before the footer is added and restored after it; an empty
        /// minimum falls back to the form's current size. A control named versionFooter must exist
        /// after AddVersionFooter, or the lookup is null.
        /// </summary>
        protected void Complete(Size minimum){
            ZalnetraUi.ApplyFonts(this);Rectangle bounds=Body.Bounds;
            ZalnetraUi.AddVersionFooter(this,new ToolReleaseInfo("Production Batches","0.1.4",new ToolRelease[0]));
            Body.Bounds=bounds;Controls["versionFooter"].BringToFront();
            ZalnetraUi.EnableResponsiveForm(this,minimum.IsEmpty?Size:minimum);}
        /// <summary>
        /// Columns follow the order of headings; sorting is off so rows stay in the order they were
        /// filled.
        /// </summary>
        protected static DataGridView Grid(params String[] headings){
            DataGridView grid=new DataGridView{
                Dock=DockStyle.Fill,Margin=Padding.Empty,ReadOnly=true,AllowUserToAddRows=false,
                AllowUserToDeleteRows=false,AllowUserToResizeRows=false,RowHeadersVisible=false,
                MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,EnableHeadersVisualStyles=false,
                BackgroundColor=ZalnetraUi.InputBackground,GridColor=ZalnetraUi.Border};
            grid.DefaultCellStyle.BackColor=ZalnetraUi.InputBackground;
            grid.DefaultCellStyle.SelectionBackColor=ZalnetraUi.RaisedBackground;
            grid.DefaultCellStyle.SelectionForeColor=ZalnetraUi.TextPrimary;
            grid.ColumnHeadersDefaultCellStyle.BackColor=ZalnetraUi.PanelBackground;
            grid.ColumnHeadersDefaultCellStyle.ForeColor=ZalnetraUi.TextPrimary;
            foreach(String title in headings)grid.Columns.Add(new DataGridViewTextBoxColumn{
                HeaderText=title,SortMode=DataGridViewColumnSortMode.NotSortable});
            return grid;}
        /// <summary>
        /// The control at index must be a Button; the cast throws otherwise.
        /// </summary>
        protected static Button Wire(TableLayoutPanel actions,Int32 index,Action act){
            Button button=(Button)actions.Controls[index];button.Click+=delegate{act();};return button;}
        /// <summary>
        /// Preselection matches by Key, so a field object from another list still selects its
        /// counterpart; no match selects nothing.
        /// </summary>
        protected static BatchParameterPicker Picker(String label,BatchField[] fields,BatchField selected){
            BatchParameterPicker picker=new BatchParameterPicker(label);
            picker.SetFields(fields,selected==null?null:fields.FirstOrDefault(
                field=>field.Key==selected.Key));return picker;
        }
    }
}
