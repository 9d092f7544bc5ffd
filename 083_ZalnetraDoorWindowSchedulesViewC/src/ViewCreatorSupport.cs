/*
 * Computes pixel bounds for the main area and equal button widths with fixed gaps, and turns text
 * into view names with a cleaned base, a capped length, a suffix and a numbered ending to avoid
 * names already used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB;
namespace Zalnetra.DoorWindowSchedules.ViewCreator {
public struct LayoutBounds { public int X, Y, Width, Height; public LayoutBounds(int x,int y,int width,int height){X=x;Y=y;Width=width;Height=height;}}
public static class ViewCreatorLayout {
 public const int Outer=28, Top=76, FooterGap=28, ActionGap=8;
 /// <summary>
 /// For example, width 800 and footerTop 500 give bounds (28, 76, 744, 396).
 /// </summary>
 public static LayoutBounds Master(int clientWidth,int footerTop){if(clientWidth<1||footerTop<105)throw new ArgumentOutOfRangeException();return new LayoutBounds(Outer,Top,Math.Max(1,clientWidth-(Outer*2)),Math.Max(1,footerTop-Outer-Top));}
 public static int EqualActionWidth(int totalWidth,int count){if(count<1||totalWidth<((count-1)*ActionGap))throw new ArgumentOutOfRangeException();return (totalWidth-((count-1)*ActionGap))/count;}
 /// <summary>
 /// Rounding cumulative boundaries makes the widths sum exactly to the available space. For
 /// example, total 101 and count 3 leave 85 and give 28, 29, 28.
 /// </summary>
 public static int[] RoundedActionWidths(int totalWidth,int count){int available=totalWidth-((count-1)*ActionGap);var widths=new int[count];for(int index=0;index<count;index++)widths[index]=(int)Math.Round((double)((index+1)*available)/count)-(int)Math.Round((double)(index*available)/count);return widths;}
}
internal static class ViewNamePolicy {
 /// <summary>
 /// Control characters and each listed symbol become '-', and the result is trimmed.
 /// </summary>
 internal static string Clean(string value){var sb=new StringBuilder();foreach(char c in (value??"").Trim())sb.Append(char.IsControl(c)||"\\:{}[]|;<>?`~".IndexOf(c)>=0?'-':c);return sb.ToString().Trim();}
 /// <summary>
 /// Caps the name at 200 characters including "-suffix", and drops one more character when the cut
 /// would end on a high surrogate.
 /// </summary>
 internal static string BaseName(string parameterValue,string typeName,string suffix){string value=Clean(string.IsNullOrWhiteSpace(parameterValue)?typeName:parameterValue);if(string.IsNullOrWhiteSpace(value))value="Opening";string extension=Clean(suffix);int max=Math.Max(1,200-(extension.Length==0?0:extension.Length+1));if(value.Length>max){if(max>0&&char.IsHighSurrogate(value[max-1]))max--;value=value.Substring(0,max).TrimEnd();}return value+(extension.Length==0?"":"-"+extension);}
 /// <summary>
 /// Numbers start at 2, padded to two digits; used.Count+1 tries always find a free one. For
 /// example, "Door" with "Door" and "Door-02" used gives "Door-03". The result is not added to
 /// used.
 /// </summary>
 internal static string Unique(string baseName,ISet<string> used){if(!used.Contains(baseName))return baseName;for(long i=2;i<=used.Count+2;i++){string candidate=baseName+"-"+i.ToString("D2",CultureInfo.InvariantCulture);if(!used.Contains(candidate))return candidate;}throw new InvalidOperationException("Unable to reserve a unique view name.");}
}
}
