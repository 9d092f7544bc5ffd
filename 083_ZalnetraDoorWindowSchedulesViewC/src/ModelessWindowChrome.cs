/*
 * Computes the client rectangle left for content between a header and a footer, and adds a
 * minimize button beside a header's close button. Margins scale with the header height relative to
 * 47 px. Controls are looked up by name; each step is skipped when its control is absent.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace Zalnetra.DoorWindowSchedules.ViewCreator;
internal static class ModelessWindowChrome
{
 internal static LayoutBounds ContentBounds(Form form,int footerTop)
 {
  // The footer is pinned full-width to the bottom, and its bounds are reassigned only when they
  // differ. Its top then replaces the footerTop argument.
  Control footer=form.Controls["versionFooter"];if(footer!=null){Rectangle footerBounds=new Rectangle(0,Math.Max(0,form.ClientSize.Height-footer.Height),form.ClientSize.Width,footer.Height);if(footer.Bounds!=footerBounds)footer.Bounds=footerBounds;footerTop=footer.Top;}
  // A 94 px header gives a factor of 2, so the side margin is 56 and the top margin 152. Without a
  // header the margins are 28 and 76.
  Control header=form.Controls["__zentanorHeader"];double factor=header==null?1:header.Height/47.0;int side=(int)Math.Round(28.0*factor),top=(int)Math.Round(76.0*factor);
  // Height is footerTop minus the side and top margins, floored at 1.
  return new LayoutBounds(side,top,Math.Max(1,form.ClientSize.Width-side*2),Math.Max(1,footerTop-side-top));
 }
 internal static void AddMinimize(Form form)
 {
  Control header=form.Controls["__zentanorHeader"];if(header==null)return;Control close=header.Controls["__zentanorClose"];if(close==null)return;
  // The button copies the close button's size and colors and sits one button width plus 8 px to
  // its left, anchored top-right.
  Button minimize=new Button{Name="minimizeWindow",Text="−",AccessibleName="Minimize window",Size=close.Size,Left=close.Left-close.Width-8,Top=close.Top,Anchor=AnchorStyles.Top|AnchorStyles.Right,TabStop=false,FlatStyle=FlatStyle.Flat,BackColor=close.BackColor,ForeColor=close.ForeColor,Font=close.Font};
  minimize.FlatAppearance.BorderSize=1;minimize.FlatAppearance.BorderColor=Rocks.ArrayFamilyByPath.ZalnetraUi.Border;minimize.Click+=(sender,args)=>form.WindowState=FormWindowState.Minimized;
  // The title is narrowed to end 8 px before the new button, so the two do not overlap.
  header.Controls.Add(minimize);Control title=header.Controls["__zentanorTitle"];if(title!=null)title.Width=Math.Max(1,minimize.Left-title.Left-8);form.MinimizeBox=true;
 }
}
