/*
 * Provides a button that paints its own determinate progress bar, with its label and a percentage
 * suffix centred inside. Callers drive it through BeginProgress, SetProgress and CompleteProgress.
 * Each call updates the shared running, completed and progress state and then repaints at once,
 * not waiting for the message loop. DangerProgress switches the bar and border to a red scheme.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace Zalnetra.DoorWindowSchedules.ViewCreator{/// <summary>A plain progress action that never uses BackgroundWorker-style marquee motion.</summary>
sealed class OperationProgressButton:Button{
 int progress;
 bool running,completed;
 internal bool DangerProgress{get;set;}
 internal int ProgressPercent=>this.progress;
 internal bool IsRunning=>this.running;
 internal bool IsCompleted=>this.completed;
 /// <summary>
 /// UserPaint with double buffering hands all drawing to OnPaint without flicker, and ResizeRedraw
 /// repaints the fill after size changes.
 /// </summary>
 internal OperationProgressButton(){this.SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw|ControlStyles.UserPaint,true);}
 internal void BeginProgress(){this.running=true;this.completed=false;this.progress=0;RefreshProgress();}
 /// <summary>
 /// Values are clamped into 0..100, so 150 shows as 100 and -5 as 0.
 /// </summary>
 internal void SetProgress(int percent){this.running=true;this.completed=false;this.progress=Math.Max(0,Math.Min(100,percent));RefreshProgress();}
 /// <summary>
 /// A failure clears both the fill and the completed state, so the bar empties instead of staying
 /// full.
 /// </summary>
 internal void CompleteProgress(bool succeeded){this.running=false;this.completed=succeeded;this.progress=succeeded?100:0;RefreshProgress();}
 /// <summary>
 /// Update is called only once a handle exists, which forces a synchronous repaint.
 /// </summary>
 void RefreshProgress(){Invalidate();if(IsHandleCreated)Update();}
 /// <summary>
 /// A transparent BackColor falls back to the Control colour. The fill is full width when
 /// completed, proportional while running (37% of 200 px is 74 px), and zero otherwise. Label and
 /// suffix are measured together and centred as one block, and the suffix is drawn in a non-bold
 /// font. The focus rectangle is inset by 4 px.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){var bounds=ClientRectangle;if(bounds.Width<=0||bounds.Height<=0)return;var back=BackColor.A==0?SystemColors.Control:BackColor;using(var background=new SolidBrush(back))e.Graphics.FillRectangle(background,bounds);int fill=this.completed?bounds.Width:this.running?(int)Math.Round(bounds.Width*this.progress/100.0):0;if(fill>0){var bar=DangerProgress?(completed?Color.FromArgb(214,55,55):Blend(back,Color.FromArgb(214,55,55),.38)):completed?Blend(back,SystemColors.ControlDark,.24):Blend(back,SystemColors.ControlDarkDark,.34);using(var barBrush=new SolidBrush(bar))e.Graphics.FillRectangle(barBrush,new Rectangle(bounds.Left,bounds.Top,fill,bounds.Height));}var border=DangerProgress?Color.FromArgb(214,55,55):Enabled||running?SystemColors.ControlDark:SystemColors.InactiveBorder;ControlPaint.DrawBorder(e.Graphics,bounds,border,ButtonBorderStyle.Solid);var foreground=DangerProgress&&completed?Color.White:Enabled||running?ForeColor:SystemColors.GrayText;string suffix=running?"  "+progress+"%":string.Empty;var flags=TextFormatFlags.SingleLine|TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix|TextFormatFlags.VerticalCenter;var labelSize=TextRenderer.MeasureText(e.Graphics,Text??string.Empty,Font,Size.Empty,flags);using(var regular=RegularFont(Font)){var suffixSize=running?TextRenderer.MeasureText(e.Graphics,suffix,regular,Size.Empty,flags):Size.Empty;var contentWidth=labelSize.Width+suffixSize.Width;var left=bounds.Left+Math.Max(0,(bounds.Width-contentWidth)/2);var labelRect=new Rectangle(left,bounds.Top,labelSize.Width,bounds.Height);TextRenderer.DrawText(e.Graphics,Text??string.Empty,Font,labelRect,foreground,flags);if(running){var percentRect=new Rectangle(labelRect.Right,bounds.Top,suffixSize.Width,bounds.Height);TextRenderer.DrawText(e.Graphics,suffix,regular,percentRect,foreground,flags);}}if(Focused&&ShowFocusCues){var rectangle=Rectangle.Inflate(bounds,-4,-4);ControlPaint.DrawFocusRectangle(e.Graphics,rectangle,foreground,Color.Transparent);}}
    static Font RegularFont(Font source)
    {
        // Only the bold flag is removed, and other styles such as italic are kept.
        var style = source.Style & ~FontStyle.Bold;
        // The caller owns the returned font and must dispose it, as OnPaint does with its using
        // block.
        return new Font(source, style);
    }
    /// <summary>
    /// Each channel moves linearly from first toward second, and alpha is taken from first. With R
    /// 240, target 214 and amount 0.38, red becomes round(230.12) = 230.
    /// </summary>
    static Color Blend(Color first,Color second,double amount){amount=Math.Max(0,Math.Min(1,amount));return Color.FromArgb(first.A,(int)Math.Round(first.R+(second.R-first.R)*amount),(int)Math.Round(first.G+(second.G-first.G)*amount),(int)Math.Round(first.B+(second.B-first.B)*amount));}
}}
