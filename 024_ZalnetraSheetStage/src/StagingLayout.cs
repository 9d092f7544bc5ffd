/*
 * Finds room for a new rectangle on a sheet by trying candidate top edges from highest down and
 * candidate left edges from left to right, taking the first spot that stays a gap away from every
 * occupied rectangle and the sheet border.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalnetra.SheetStage
{
    /// <summary>Deterministic layout kernel: no Revit objects cross this boundary.</summary>
    internal struct SheetRect
    {
        internal readonly double Left,Bottom,Right,Top;
        internal SheetRect(double left,double bottom,double right,double top){Left=left;Bottom=bottom;Right=right;Top=top;}
        internal double Width{get{return Right-Left;}} internal double Height{get{return Top-Bottom;}}
        /// <summary>
        /// Comparisons are strict, so rectangles exactly gap apart do not count as overlapping.
        /// </summary>
        internal bool Overlaps(SheetRect other,double gap){return Left<other.Right+gap&&Right+gap>other.Left&&Bottom<other.Top+gap&&Top+gap>other.Bottom;}
        internal SheetRect Moved(double x,double y){return new SheetRect(x,y,x+Width,y+Height);}
    }

    internal static class StagingLayout
    {
        internal static bool TryPlace(SheetRect sheet,IList<SheetRect> occupied,double width,double height,double startX,double startTop,double gap,out SheetRect placed)
        {
            placed=default(SheetRect); if(width<=0||height<=0||gap<0||sheet.Width<=0||sheet.Height<=0) return false;
            double left=Math.Max(sheet.Left+gap,startX), top=Math.Min(sheet.Top-gap,startTop);
            // Candidate rows are the start top plus each occupied bottom minus gap, so the new
            // rectangle can sit just below an existing one.
            var yValues=new List<double>{top}; yValues.AddRange(occupied.Select(r=>r.Bottom-gap).Where(y=>y<top));
            foreach(double y in yValues.Distinct().OrderByDescending(y=>y))
            {
                if(y-height<sheet.Bottom+gap)continue;
                var xValues=new List<double>{left}; xValues.AddRange(occupied.Select(r=>r.Right+gap).Where(x=>x>left));
                foreach(double x in xValues.Distinct().OrderBy(x=>x))
                {
                    // X values ascend, so once one overflows the right margin every later one does
                    // too.
                    if(x+width>sheet.Right-gap)break; var candidate=new SheetRect(x,y-height,x+width,y);
                    if(occupied.All(r=>!candidate.Overlaps(r,gap))) { placed=candidate; return true; }
                }
            }
            // Reached when no candidate fits, with placed left at its default value.
            return false;
        }
    }
}
