/*
 * Draws a TabControl entirely in its own paint code with the ZalnetraUi palette. The whole client
 * area is filled first, then each tab header is filled, labelled, and underlined when it is the
 * selected tab.
 */
using System;
using System.Drawing;
using Drawing = System.Drawing;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.InPlaceFamilies
{
  /// <summary>
  /// Tab strip painted entirely in owner code so it follows the ZalnetraUi dark palette.
  /// </summary>
  internal sealed class ReFamilyTabs : TabControl
  {
    internal ReFamilyTabs()
    {
      // UserPaint sends all drawing through OnPaint, and buffered painting inside WM_PAINT avoids
      // a separate background erase that would flicker.
      SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.UserPaint,true);
      // The selected tab has its own fill and underline, so a selection change has to repaint the
      // whole strip.
      SelectedIndexChanged+=new EventHandler(delegate(object a,EventArgs b){Invalidate();});
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      using(var bg=new SolidBrush(ZalnetraUi.PanelBackground))
        e.Graphics.FillRectangle(bg,ClientRectangle);
      for(int i=0;i<TabCount;i++)
      {
        var r=GetTabRect(i);
        using(var brush=new SolidBrush(i==SelectedIndex?ZalnetraUi.InputBackground:ZalnetraUi.PanelBackground))
          e.Graphics.FillRectangle(brush,r);
        TextRenderer.DrawText(e.Graphics,TabPages[i].Text,Font,r,ZalnetraUi.TextPrimary,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
        if(i==SelectedIndex)
          using(var pen=new Drawing::Pen(ZalnetraUi.TextPrimary,2))
            e.Graphics.DrawLine(pen,r.Left,r.Bottom-2,r.Right,r.Bottom-2);
      }
    }
  }
}
