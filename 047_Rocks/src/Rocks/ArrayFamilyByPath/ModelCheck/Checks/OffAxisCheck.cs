using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Rocks.ArrayFamilyByPath.ModelCheck.Core;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Checks
{
    /// <summary>
    /// Reports straight elements whose plan direction deviates from the nearest allowed direction
    /// (a multiple of the axis increment) by more than the tolerance.
    /// </summary>
    internal sealed class OffAxisCheck : IModelCheck
    {
        public string Id { get { return "model-check.off-axis"; } }

        public string Name { get { return "Off-Axis Check"; } }

        public IEnumerable<CheckResult> Run(CheckContext context)
        {
            double increment = context.Options.AllowedAxisIncrementDegrees;
            double tolerance = context.Options.OffAxisToleranceDegrees;
            var results = new List<CheckResult>();
            foreach (Element element in context.Candidates)
            {
                // Only straight lines are tested, so arcs and other curves are skipped.
                Line line = CheckGeometry.GetCurve(element) as Line;
                if (line == null)
                    continue;

                // The direction runs from the start point to the end point, and Atan2 ignores its
                // Z part.
                XYZ direction = line.GetEndPoint(1) - line.GetEndPoint(0);
                // A vertical line has no direction in plan.
                if (Math.Abs(direction.X) < 1e-9 && Math.Abs(direction.Y) < 1e-9)
                    continue;

                // Atan2 measures counter-clockwise from +X, from -180 to 180 degrees. A line drawn
                // in reverse differs by 180 degrees before normalization.
                double angle = ModelCheckMath.NormalizeHalfTurnDegrees(Math.Atan2(direction.Y, direction.X) * 180.0 / Math.PI);
                if (!ModelCheckMath.IsOffAxis(angle, increment, tolerance))
                    continue;

                // The message names the deviation and the nearest allowed direction, and the
                // detail gives the increment and tolerance.
                results.Add(CheckResult.ForElement(
                    this,
                    CheckSeverity.Warning,
                    element,
                    "Direction " + ModelCheckMath.FormatDegrees(angle) + " is "
                        + ModelCheckMath.FormatDegrees(ModelCheckMath.GetAxisDeviationDegrees(angle, increment)) + " off "
                        + ModelCheckMath.FormatDegrees(ModelCheckMath.GetNearestAxisDegrees(angle, increment)) + ".",
                    "Allowed directions every " + ModelCheckMath.FormatDegrees(increment) + ", tolerance "
                        + ModelCheckMath.FormatDegrees(tolerance) + "."));
            }

            return results;
        }
    }
}
