/*
 * Works out which side of a room edge a dimension's text sits on, and moves a dimension line to a
 * set offset from that edge. Both methods project points into the view's 2D frame with frame.Uv
 * and measure them along the edge's inward normal. SetOffset checks the target line against the
 * room polygons before moving, then re-measures afterwards. It throws RoomUnsupportedException if
 * either check fails.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    internal static class RoomDimensionPlacement
    {
        /// <summary>
        /// Returns -1 if any text position lies on the outward side of its segment origin, and 1 if
        /// all measured texts lie inward.
        /// </summary>
        internal static double TextSide(Dimension dimension, PhysicalRoomEdge side, RoomViewFrame frame)
        {
            var signed = new List<double>();
            if (dimension.NumberOfSegments > 0)
                foreach (DimensionSegment segment in dimension.Segments)
                    AddTextSide(segment.TextPosition, segment.Origin, side, frame, signed);
            else AddTextSide(dimension.TextPosition, dimension.Origin, side, frame, signed);
            if (signed.Count > 0)
            {
                double minimum = signed[0];
                foreach (var value in signed)
                    minimum = Math.Min(minimum, value);
                return minimum < 0.0 ? -1.0 : 1.0;
            }
            // With no usable text offset, the method turns the edge axis a quarter turn
            // counter-clockwise and dots it with the inward normal. The sign of the result tells
            // whether inward lies to the left of the edge direction.
            var inward = new Point2(-side.Axis.Y, side.Axis.X);
            return RoomGeometry.Dot(inward, side.InwardNormal);
        }

        private static void AddTextSide(XYZ text, XYZ origin, PhysicalRoomEdge side,
            RoomViewFrame frame, List<double> signed)
        {
            if (text == null || origin == null)
                return;
            var along = RoomGeometry.Dot(RoomGeometry.Sub(frame.Uv(text), frame.Uv(origin)), side.InwardNormal);
            // Offsets of 0.05 mm or less are too small to show a side and are ignored.
            if (Math.Abs(along) > RoomRevitContext.MillimetersToFeet(0.05))
                signed.Add(along);
        }

        internal static void SetOffset(Document document, Dimension dimension, RoomViewFrame frame,
            PhysicalRoomEdge side, double current, double target,
            IList<IList<Point2>> polygons)
        {
            var lineStart = RoomGeometry.Add(side.Start, RoomGeometry.Mul(side.InwardNormal, target));
            var lineEnd = RoomGeometry.Add(side.End, RoomGeometry.Mul(side.InwardNormal, target));
            // The region check runs before any move, so a rejected target leaves the dimension
            // where it was.
            if (!RoomGeometry.LineInsideRegion(lineStart, lineEnd, polygons,
                6.561679790026247e-05))
                throw new RoomUnsupportedException("Prescribed dimension line would leave the room.");
            // Example: current 0.5 ft and target 0.8 ft move the dimension 0.3 ft along the inward
            // normal. Differences inside the tolerance cause no move.
            if (Math.Abs(target - current) > 6.561679790026247e-05)
            {
                ElementTransformUtils.MoveElement(document, dimension.Id,
                    frame.Vector(RoomGeometry.Mul(side.InwardNormal, target - current)));
                // Regeneration updates the curve, so the midpoint read below reflects the move.
                document.Regenerate();
            }
            var point = dimension.Curve.Evaluate(0.5, true);
            double actual = RoomGeometry.Dot(RoomGeometry.Sub(frame.Uv(point), side.Start), side.InwardNormal);
            if (Math.Abs(actual - target) > 0.0016404199475065617)
                throw new RoomUnsupportedException("Revit did not retain the required dimension-line offset.");
        }
    }
}
