/*
 * Builds a two-tab tool window: a Current Task tab with scope choices, mode and category pickers,
 * numbered step buttons, a results grid, a progress block and footer buttons, and a History tab
 * with a task grid above a details grid. Every control is a public readonly field created by its
 * initializer. The constructor then places the controls in nested TableLayoutPanels, mostly
 * through Row, which spreads controls into equal slots separated by 8-pixel gaps. The only events
 * wired here are for closing, the filter menu, disposing that menu, and a form Layout handler that
 * refits the tabs under a named header control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ArrayFamilyByPath = Rocks.ArrayFamilyByPath;
namespace Zalnetra.InPlaceFamilies;

/// <summary>
/// A form that only creates, styles and lays out its controls; Inspect, Create, Check, Delete,
/// Stop, Review, Reports, NewTask and ResumeTask get no click handlers in this class.
/// </summary>
public sealed class ReFamilyWindow:Form{
    public readonly RadioButton Selected=new RadioButton{Text="Selected",Checked=true,Dock=DockStyle.Fill};
    public readonly RadioButton WholeProject=new RadioButton{Text="Whole Project",Dock=DockStyle.Fill};
    public readonly ComboBox OutputCategory=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Fill};
    public readonly RadioButton CurrentView=new RadioButton{Text="All in Current View",Dock=DockStyle.Fill};
    public readonly ComboBox Mode=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Fill};
    public readonly Button Inspect=new Button{Text="1. Inspect"},FilterSelection=new Button{Text="Filter Selection"};
    public readonly Button NewTask=new Button{Text="New Task"},ResumeTask=new Button{Text="Resume Task"},HistoryClose=new Button{Text="Close"};
    /// <summary>
    /// Tabs have a fixed 160 by 32 pixel size, so every tab header is equally wide whatever its
    /// caption.
    /// </summary>
    public readonly TabControl Pages=new ReFamilyTabs
        {SizeMode=TabSizeMode.Fixed,ItemSize=new Size(160,32)};
    public readonly TabPage CurrentPage=new TabPage("Current Task"),HistoryPage=new TabPage("History");
    public readonly DataGridView HistoryTasks=new DataGridView(),HistoryDetails=new DataGridView();
    public readonly Label HistoryTitle=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,
        AutoEllipsis=true};
    public readonly ContextMenuStrip SelectionMenu=new ContextMenuStrip{ShowImageMargin=false};
    public readonly ToolStripMenuItem AdvancedFilter=new ToolStripMenuItem("Family kind / categories / scope...");
    public readonly ToolStripMenuItem FamiliesOnly=new ToolStripMenuItem("Loadable families only");
    public readonly ToolStripMenuItem InPlaceOnly=new ToolStripMenuItem("Model in-place only");
    public readonly Button Create=new Button{Text="2. Proceed"},Check=new Button{Text="3. Check (optional)"},
        Delete=new Button{Text="4. Delete Originals"},Stop=new Button{Text="Pause"},Review=new Button{Text="Review View"},
        Reports=new Button{Text="Reports Folder"},ExitButton=new Button{Text="Close"};
    public readonly Label Summary=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},
        Status=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true};
    public readonly DataGridView Results=new DataGridView();
    public readonly TableLayoutPanel ProgressArea=new TableLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,
        ColumnCount=1,RowCount=4};
    public readonly Label ProgressCaption=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,
        Text="Ready"};
    public readonly Label ProgressCount=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight};
    public readonly Label ProgressDetail=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,
        AutoEllipsis=true};
    public readonly ReFamilyProgressBar ProgressBar=new ReFamilyProgressBar
        {Dock=DockStyle.Fill,Margin=new Padding(0,2,0,2)};
    public ReFamilyWindow(){
        // The minimum size keeps the width at 960 but allows the height to shrink by 64 pixels.
        ClientSize=new Size(960,736);
        MinimumSize=new Size(960,672);
        StartPosition=FormStartPosition.Manual;
        var work=Screen.PrimaryScreen!.WorkingArea;
        // Docks the form against the right edge of the primary screen's working area, 24 pixels
        // below its top; for example, a 976-pixel-wide form on a working area from 0 to 1920 gets
        // Left 944, and a form wider than the area clamps to work.Left.
        Location=new Point(Math.Max(work.Left,work.Right-Width),work.Top+24);
        ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this,"ZALNETRA ReFamily | 0.5.4 Preview");
        // The initial bounds leave a 48-pixel band at the top and a 1-pixel margin elsewhere,
        // giving 958 by 686 at the starting client size; the Layout handler below replaces them
        // once a header control exists.
        Pages.Location=new Point(1,48);
        Pages.Size=new Size(ClientSize.Width-2,ClientSize.Height-48-2);
        Pages.Anchor=AnchorStyles.Left|AnchorStyles.Right|AnchorStyles.Top|AnchorStyles.Bottom;
        CurrentPage.BackColor=HistoryPage.BackColor=ArrayFamilyByPath.ZalnetraUi.PanelBackground;
        CurrentPage.Padding=HistoryPage.Padding=Padding.Empty;
        Pages.TabPages.AddRange([CurrentPage,HistoryPage]);
        // Seven rows, top to bottom: scope row, mode and category row, step buttons, summary,
        // results grid, progress block and footer buttons.
        var page=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=7,Padding=new Padding(28),
            BackColor=ArrayFamilyByPath.ZalnetraUi.PanelBackground};
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        // Absolute heights of 40, 40, 48 and 64 pixels for the first four rows; with the 88 and 48
        // rows below and 28-pixel padding on each side, 384 pixels are fixed and the results grid
        // takes whatever height remains.
        foreach (float height in new[]{40F,40F,48F,64F})
            page.RowStyles.Add(new RowStyle(SizeType.Absolute,height));
        page.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        page.RowStyles.Add(new RowStyle(SizeType.Absolute,88));
        page.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
        var scope=Row(Selected,CurrentView,WholeProject,NewTask,FilterSelection);
        // Row adds no row style, so this percent style makes the single row take the panel's full
        // height.
        scope.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        page.Controls.Add(scope,0,0);
        Mode.Items.AddRange(["Assembly - shared nested families","Independent parts - no parent family"]);
        Mode.SelectedIndex=0;
        // A default entry with Id 0 is placed first and selected, so the list starts on a valid
        // choice.
        OutputCategory.Items.Add(new ReFamilyCategoryOption{Id=0,Name="Original category"});
        OutputCategory.SelectedIndex=0;
        page.Controls.Add(Row(Mode,OutputCategory),0,1);
        page.Controls.Add(Row(Inspect,Create,Check,Delete),0,2);
        page.Controls.Add(Summary,0,3);
        Results.Dock=DockStyle.Fill;Results.Margin=Padding.Empty;
        Results.ReadOnly=true;Results.AllowUserToAddRows=Results.AllowUserToDeleteRows=Results.AllowUserToResizeRows=false;
        Results.RowHeadersVisible=false;Results.MultiSelect=false;
        Results.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
        Results.SelectionMode=DataGridViewSelectionMode.FullRowSelect;
        Results.BackgroundColor=ArrayFamilyByPath.ZalnetraUi.InputBackground;
        Results.EnableHeadersVisualStyles=false;
        Results.DefaultCellStyle.BackColor=ArrayFamilyByPath.ZalnetraUi.InputBackground;
        Results.DefaultCellStyle.ForeColor=ArrayFamilyByPath.ZalnetraUi.TextPrimary;
        Results.ColumnHeadersDefaultCellStyle.BackColor=ArrayFamilyByPath.ZalnetraUi.PanelBackground;
        Results.ColumnHeadersDefaultCellStyle.ForeColor=ArrayFamilyByPath.ZalnetraUi.TextPrimary;
        // Fill weights 14, 16, 10 and 60 add up to 100, so each one acts as a percentage of the
        // free grid width.
        Results.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Original",FillWeight=14,MinimumWidth=80});
        Results.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Result",FillWeight=16,MinimumWidth=92});
        Results.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Seconds",FillWeight=10,MinimumWidth=64});
        Results.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Details",FillWeight=60,MinimumWidth=180});
        ProgressArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        // Four equal rows of the 88-pixel band give caption and count, bar, detail and status 22
        // pixels each.
        for (var row=0;row<4;row++)ProgressArea.RowStyles.Add(new RowStyle(SizeType.Percent,25));
        var progressTop=new TableLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,ColumnCount=2,RowCount=1};
        progressTop.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        progressTop.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
        progressTop.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
        progressTop.Controls.Add(ProgressCaption,0,0);
        progressTop.Controls.Add(ProgressCount,1,0);
        ProgressArea.Controls.Add(progressTop,0,0);
        ProgressArea.Controls.Add(ProgressBar,0,1);
        ProgressArea.Controls.Add(ProgressDetail,0,2);
        ProgressArea.Controls.Add(Status,0,3);
        page.Controls.Add(Results,0,4);
        page.Controls.Add(ProgressArea,0,5);
        page.Controls.Add(Row(Stop,Review,Reports,ExitButton),0,6);
        CurrentPage.Controls.Add(page);

        var history=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(28),ColumnCount=1,RowCount=5,
            BackColor=ArrayFamilyByPath.ZalnetraUi.PanelBackground};
        history.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        history.RowStyles.Add(new RowStyle(SizeType.Absolute,40));
        // The task grid and the details grid split the free height 40 to 60, with an empty 8-pixel
        // row between them.
        history.RowStyles.Add(new RowStyle(SizeType.Percent,40));
        history.RowStyles.Add(new RowStyle(SizeType.Absolute,8));
        history.RowStyles.Add(new RowStyle(SizeType.Percent,60));
        history.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
        HistoryGrid(HistoryTasks);
        HistoryGrid(HistoryDetails);
        HistoryTasks.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Task",FillWeight=24,MinimumWidth=100});
        HistoryTasks.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Started",FillWeight=24,
            MinimumWidth=128});
        // These four columns take 13 each, so with the two 24-weight columns the weights total
        // 100.
        foreach (var column in new[]{"Elements","Created","Passed","Failed"})
            HistoryTasks.Columns.Add(new DataGridViewTextBoxColumn{HeaderText=column,FillWeight=13,
                MinimumWidth=60});
        HistoryDetails.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Original",FillWeight=18,
            MinimumWidth=80});
        HistoryDetails.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Result",FillWeight=20,
            MinimumWidth=100});
        HistoryDetails.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="Details",FillWeight=62,
            MinimumWidth=180});
        history.Controls.Add(HistoryTitle,0,0);
        history.Controls.Add(HistoryTasks,0,1);
        history.Controls.Add(HistoryDetails,0,3);
        // Two empty panels fill the middle slots, putting ResumeTask in the left quarter and
        // HistoryClose in the right quarter.
        var historyActions=Row(ResumeTask,new Panel(),new Panel(),HistoryClose);
        historyActions.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        history.Controls.Add(historyActions,0,4);
        HistoryPage.Controls.Add(history);
        Controls.Add(Pages);
        // Moves the tab control to the front of the z-order so it draws above any sibling controls
        // the form already holds.
        Pages.BringToFront();
        ExitButton.Click+=(a,b)=>Close();
        // Setting CancelButton makes Escape click ExitButton and so close the form.
        CancelButton=ExitButton;
        HistoryClose.Click+=(a,b)=>Close();
        ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
        ArrayFamilyByPath.ZalnetraUi.UseMonochromeText(this);
        SelectionMenu.Items.AddRange([AdvancedFilter,FamiliesOnly,InPlaceOnly]);
        // Copied after ApplyFonts has run, so the menu takes whatever font the button has by then.
        SelectionMenu.Font=FilterSelection.Font;
        SelectionMenu.BackColor=ArrayFamilyByPath.ZalnetraUi.PanelBackground;
        FamiliesOnly.ForeColor=InPlaceOnly.ForeColor=SelectionMenu.ForeColor=
            ArrayFamilyByPath.ZalnetraUi.TextPrimary;
        SelectionMenu.Renderer=new ToolStripProfessionalRenderer(new SelectionMenuColors());
        // Shows the menu with its top-left corner at the button's bottom-left corner, directly
        // below it.
        FilterSelection.Click+=(a,b)=>SelectionMenu.Show(FilterSelection,new Point(0,FilterSelection.Height));
        // The menu is never added to the form's Controls, so it is disposed explicitly together
        // with the form.
        Disposed+=(a,b)=>SelectionMenu.Dispose();
        Layout+=(a,b)=>{
            // Without a control named __zentanorHeader, the tabs keep their current bounds.
            if(Controls["__zentanorHeader"]is not Control header)return;
            var left=Math.Max(1,header.Left);
            // The header's left offset, at least 1, is used as the side and bottom margin; for
            // example, a header with Left 4 and Bottom 48 in a 960 by 736 client area gives bounds
            // of 4, 48, 952 by 684.
            var bounds=new Rectangle(left,header.Bottom,Math.Max(1,ClientSize.Width-left*2),
                Math.Max(1,ClientSize.Height-header.Bottom-left));
            // Bounds are assigned only when they differ, so a layout pass that leaves them
            // unchanged sets nothing.
            if(Pages.Bounds!=bounds)Pages.Bounds=bounds;
        };
    }
    /// <summary>
    /// Gives both history grids the same read-only, single-row-selection, fill-width styling and
    /// colors that the constructor applies to Results.
    /// </summary>
    static void HistoryGrid(DataGridView grid){
        grid.Dock=DockStyle.Fill;
        grid.Margin=Padding.Empty;
        grid.ReadOnly=true;
        grid.AllowUserToAddRows=grid.AllowUserToDeleteRows=grid.AllowUserToResizeRows=false;
        grid.RowHeadersVisible=false;
        grid.MultiSelect=false;
        grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
        grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;
        grid.BackgroundColor=ArrayFamilyByPath.ZalnetraUi.InputBackground;
        grid.EnableHeadersVisualStyles=false;
        grid.DefaultCellStyle.BackColor=ArrayFamilyByPath.ZalnetraUi.InputBackground;
        grid.DefaultCellStyle.ForeColor=ArrayFamilyByPath.ZalnetraUi.TextPrimary;
        grid.ColumnHeadersDefaultCellStyle.BackColor=ArrayFamilyByPath.ZalnetraUi.PanelBackground;
        grid.ColumnHeadersDefaultCellStyle.ForeColor=ArrayFamilyByPath.ZalnetraUi.TextPrimary;
    }
    /// <summary>
    /// Overrides the drop-down background, borders and hover colors so the menu uses the shared
    /// panel, border and input colors instead of the default professional gradients.
    /// </summary>
    sealed class SelectionMenuColors:ProfessionalColorTable{
        public override Color ToolStripDropDownBackground=>ArrayFamilyByPath.ZalnetraUi.PanelBackground;
        public override Color MenuBorder=>ArrayFamilyByPath.ZalnetraUi.Border;
        public override Color MenuItemBorder=>ArrayFamilyByPath.ZalnetraUi.Border;
        public override Color MenuItemSelected=>ArrayFamilyByPath.ZalnetraUi.InputBackground;
        public override Color MenuItemSelectedGradientBegin=>ArrayFamilyByPath.ZalnetraUi.InputBackground;
        public override Color MenuItemSelectedGradientEnd=>ArrayFamilyByPath.ZalnetraUi.InputBackground;
    }
    /// <summary>
    /// Builds one row with controls in even columns and 8-pixel absolute spacer columns between
    /// them, so n controls need 2n-1 columns; every caller here passes at least two.
    /// </summary>
    static TableLayoutPanel Row(params Control[] buttons){
        var row=new TableLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,
            ColumnCount=buttons.Length*2-1,RowCount=1};
        for(var i=0;i<buttons.Length;i++){
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F/buttons.Length));
            if(i+1<buttons.Length)row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,8));
            buttons[i].Dock=DockStyle.Fill;
            buttons[i].Margin=new Padding(0,4,0,4);
            row.Controls.Add(buttons[i],i*2,0);
        }
        row.Layout+=(a,b)=>{
            // Reads the spacer width from column 1, the first gap column, and removes all n-1 gaps
            // from the client width before dividing.
            var gaps=(int)row.ColumnStyles[1].Width;
            var width=Math.Max(0,row.ClientSize.Width-gaps*(buttons.Length-1));
            for(var i=0;i<buttons.Length;i++){
                var style=row.ColumnStyles[i*2];
                // Switches the control columns from percentages to exact pixel widths and gives
                // the first width % n columns one extra pixel, so the widths add up exactly; for
                // example, 5 controls in 900 pixels leave 868, giving 174, 174, 174, 173 and 173.
                var target=width/buttons.Length+(i<width%buttons.Length?1:0);
                style.SizeType=SizeType.Absolute;
                if(style.Width!=target)style.Width=target;
            }
        };
        return row;
    }
}
