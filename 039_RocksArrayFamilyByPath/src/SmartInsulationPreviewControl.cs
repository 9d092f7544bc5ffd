/*
 * Paints a scaled schematic of one insulation type along a fixed L-shaped path, using the current
 * draw options. For each paint it sizes the path from the type's width and density, then runs the
 * same recipe planners used elsewhere. Thermal types are drawn as a centreline and other types as
 * filled ribbon loops. Width and repeat-length dimensions are added, along with a dashed guide of
 * the path. Changing Definition or DrawOptions invalidates the control and triggers a repaint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
	internal sealed class SmartInsulationPreviewControl : Control
	{
		private SmartInsulationTypeDefinition definition;
		/// <summary>
		/// The setter stores value.Copy() or a fresh default, so later edits to the caller's object
		/// do not reach the preview. Edits made through the getter's instance do not repaint the
		/// control.
		/// </summary>
		public InsulationDrawOptions DrawOptions { get { return drawOptions; } set { drawOptions=value==null?new InsulationDrawOptions():value.Copy(); Invalidate(); } }
		private InsulationDrawOptions drawOptions=new InsulationDrawOptions();
		public SmartInsulationPreviewControl()
		{
			Name="typePreview"; DoubleBuffered=true; SetStyle(ControlStyles.ResizeRedraw,true);
		}
		public SmartInsulationTypeDefinition Definition { get { return definition; } set { definition=value; Invalidate(); } }
		protected override void OnPaint(PaintEventArgs args)
		{
			base.OnPaint(args);
			args.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
			args.Graphics.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
			// Width-1 and Height-1 keep the border inside the client area, and Math.Max keeps the
			// rectangle at least 1 px for tiny sizes.
			Rectangle rect=new Rectangle(0,0,Math.Max(1,Width-1),Math.Max(1,Height-1));
			using(SolidBrush panel=new SolidBrush(ZalnetraUi.PanelBackground)) args.Graphics.FillRectangle(panel,rect);
			using(Pen border=new Pen(ZalnetraUi.BorderStrong)) args.Graphics.DrawRectangle(border,rect);
			// Below 180×130 px only the empty framed panel is shown.
			if (definition == null || Width < 180 || Height < 130) return;
			double width = definition.WidthMillimeters;
			double drawPitch = definition.DensityPerMeter/1000.0;
			// The horizontal leg covers at least 8 repeats or 10 widths. For example, width 50 and
			// 20 per metre give drawPitch 0.02/mm and max(400, 500) = 500 mm.
			double displayLength = Math.Max(8.0/drawPitch,width*10);
			double displayWidth = width*2;
			// A nonzero Location doubles the vertical leg to 4 widths, leaving room for the offset
			// band.
			if ((Int32)drawOptions.Location != 0) displayWidth = width*4;
			if (drawOptions.Corner == InsulationCorner.Round) { displayLength=Math.Max(displayLength,drawOptions.RadiusMillimeters*3); displayWidth=Math.Max(displayWidth,drawOptions.RadiusMillimeters*3); }
			// The margins are 78 px left, 36 px right, 36 px top and 76 px bottom for the pitch
			// dimension, with one band width added to each extent. For example, a 560×350 control
			// with length 500, width 50 and leg 100 gives min(446/550, 238/150) ≈ 0.81 px/mm.
			double scale = Math.Min((Width-78-36)/(displayLength+width),(Height-36-76)/(displayWidth+width));
			if (scale <= 0) return;
			// Model Y points up and screen Y points down, so the top of the vertical leg plus half
			// a band lands at y=36.
			Single originY=(Single)(36+((displayWidth+width/2)*scale));
			IList<InsulationPoint2> path=new InsulationPoint2[]{new InsulationPoint2(0,0),new InsulationPoint2(displayLength,0),new InsulationPoint2(displayLength,displayWidth)};
			// A colour whose RGB bits are all zero, whatever its alpha, falls back to TextPrimary
			// so the stroke stays visible.
			Color stroke=(definition.ColorArgb&0xFFFFFF)==0?ZalnetraUi.TextPrimary:Color.FromArgb(definition.ColorArgb);
			Func<InsulationPoint2,PointF> transform=delegate(InsulationPoint2 point){ return new PointF((Single)(78+point.X*scale),(Single)(originY-point.Y*scale)); };
			try {
				SmartInsulationRecipe recipe=new SmartInsulationRecipe();
				recipe.Parts.Add(new InsulationRecipePart{TypeId=definition.Id,Path=path,Options=drawOptions.Copy()});
				SmartInsulationRecipeProfile profile=new SmartInsulationRecipeProfile(recipe,new SmartInsulationTypeLibrary(new SmartInsulationTypeDefinition[]{definition},definition.Id),1);
				if (definition.Mode == SmartInsulationMode.Thermal) {
					// When Location and Corner are both numerically zero, the simple thermal
					// planner is called directly. Any offset or corner change goes through the
					// recipe planner.
					IList<InsulationPoint2> centers = (Int32)drawOptions.Location==0 && (Int32)drawOptions.Corner==0 ? SmartInsulationThermalPlanner.Create(path,width,drawPitch) : SmartInsulationRecipePlanner.Thermal(profile);
					PointF[] centerPoints = new PointF[centers.Count];
					for(Int32 index=0;index<centerPoints.Length;index++) centerPoints[index]=transform(centers[index]);
					using(Pen centerPen=new Pen(stroke,1)) args.Graphics.DrawLines(centerPen,centerPoints);
				} else {
					WaterproofRibbonPlan plan = SmartInsulationRecipePlanner.Waterproof(profile,0.3);
					// Alternate fill makes loops nested inside other loops render as holes.
					using(SolidBrush fill=new SolidBrush(stroke)) using(GraphicsPath outline=new GraphicsPath(FillMode.Alternate)) {
						foreach(InsulationLoop2 loop in plan.Loops) { PointF[] points=new PointF[loop.Points.Count]; for(Int32 index=0;index<points.Length;index++) points[index]=transform(loop.Points[index]); outline.AddPolygon(points); }
						args.Graphics.FillPath(fill,outline); using(Pen outlinePen=new Pen(stroke,1)) args.Graphics.DrawPath(outlinePen,outline);
					}
				}
				Double pitch=profile.Length;
				// Thermal types use a half-integer repeat count and other types use a whole count,
				// at least 1. For example, length 1000 at 0.02/mm gives Round(19.5)=20 (banker's
				// rounding) plus 0.5 = 20.5, a pitch of about 48.8 mm. The waterproof case gives
				// 20 repeats of 50 mm.
				Double repeats=definition.Mode==SmartInsulationMode.Thermal?Math.Max(1,Math.Round(pitch*drawPitch-.5))+.5:Math.Max(1,Math.Round(pitch*drawPitch));
				Double actualPitch=pitch/repeats;
				// Each Location step shifts the band centre by half a width from the path.
				Double offset=(Int32)drawOptions.Location*width*.5;
				DrawDimensions(args.Graphics,78,(Int32)(originY-((offset+width/2)*scale)),(Int32)(originY-((offset-width/2)*scale)),(Single)(actualPitch*scale),actualPitch);
				using(Pen guide=new Pen(ZalnetraUi.TextMuted,1)) { guide.DashStyle=DashStyle.Dash; args.Graphics.DrawLines(guide,new PointF[]{transform(path[0]),transform(path[1]),transform(path[2])}); }
			} catch (ArgumentException exception) { using(SolidBrush text=new SolidBrush(ZalnetraUi.TextPrimary)) args.Graphics.DrawString(exception.Message,Font,text,new RectangleF(28,28,Width-56,Height-56)); }
		}
		/// <summary>
		/// Draws a vertical width dimension at x=42 whose extension lines stop 8 px short of the
		/// geometry. It also draws a horizontal one-repeat dimension 32 px below the band. Both
		/// labels are clamped to stay 8 px inside the control.
		/// </summary>
		private void DrawDimensions(Graphics graphics,Int32 geometryLeft,Int32 top,Int32 bottom,Single pitchPixels,Double actualPitch)
		{
			using(Pen pen=new Pen(ZalnetraUi.TextMuted,1)) using(SolidBrush text=new SolidBrush(ZalnetraUi.TextMuted)) using(Font font=ZalnetraUi.CreateTextFont(10)) {
				Int32 width=42; graphics.DrawLine(pen,width,top,width,bottom); graphics.DrawLine(pen,width,top,geometryLeft-8,top); graphics.DrawLine(pen,width,bottom,geometryLeft-8,bottom);
				DrawArrow(graphics,pen,width,top,false,true); DrawArrow(graphics,pen,width,bottom,false,false);
				String widthLabel=definition.WidthMillimeters.ToString("0.#")+" mm"; SizeF widthSize=graphics.MeasureString(widthLabel,font); Single widthY=Math.Max(8+widthSize.Width/2,Math.Min(Height-8-widthSize.Width/2,(top+bottom)/2f));
				GraphicsState state=graphics.Save(); graphics.TranslateTransform(18,widthY); graphics.RotateTransform(-90); graphics.DrawString(widthLabel,font,text,-widthSize.Width/2,-widthSize.Height/2); graphics.Restore(state);
				Single y=bottom+32; Single right=geometryLeft+pitchPixels; graphics.DrawLine(pen,geometryLeft,bottom+8,geometryLeft,y); graphics.DrawLine(pen,right,bottom+8,right,y); graphics.DrawLine(pen,geometryLeft,y,right,y); DrawArrow(graphics,pen,geometryLeft,y,true,true); DrawArrow(graphics,pen,right,y,true,false);
				String label="1 repeat = "+actualPitch.ToString("0.#")+" mm"; SizeF labelSize=graphics.MeasureString(label,font); Single x=Math.Max(8,Math.Min(Width-8-labelSize.Width,geometryLeft+(pitchPixels-labelSize.Width)/2)); graphics.DrawString(label,font,text,x,y+3);
			}
		}
		/// <summary>
		/// Each head is two 5 px strokes spread 3 px off the axis. When positive is true the
		/// strokes run toward increasing x or y, so the tip points the other way.
		/// </summary>
		private static void DrawArrow(Graphics graphics,Pen pen,Single x,Single y,Boolean horizontal,Boolean positive)
		{ Single d=positive?1:-1; if(horizontal){graphics.DrawLine(pen,x,y,x+d*5,y-3);graphics.DrawLine(pen,x,y,x+d*5,y+3);} else {graphics.DrawLine(pen,x,y,x-3,y+d*5);graphics.DrawLine(pen,x,y,x+3,y+d*5);} }
	}
}
