using System.Collections.Generic;
using Autodesk.Revit.DB;
using Rocks.ArrayFamilyByPath.ModelCheck.Core;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Checks
{
    /// <summary>
    /// Reports elements whose control points, measured from the run's reference point on the
    /// chosen axes, have more decimals than the coordinate zalnetra allows.
    /// </summary>
    internal sealed class CoordinateCheck : IModelCheck
    {
        public string Id { get { return "model-check.coordinates"; } }

        public string Name { get { return "Coordinate Check"; } }

        public IEnumerable<CheckResult> Run(CheckContext context)
        {
            CheckOptions options = context.Options;
            // One decimal-place limit applies to all three axes.
            int places = options.CoordinateDecimalPlaces;
            var results = new List<CheckResult>();
            foreach (Element element in context.Candidates)
            {
                IList<XYZ> points = CheckGeometry.GetControlPoints(element);
                var offending = new List<string>();
                for (int index = 0; index < points.Count; index++)
                {
                    // Points are tested by their offset from the reference point, not by absolute
                    // model coordinates.
                    XYZ relative = points[index] - context.ReferencePoint;
                    // Each enabled axis is tested separately, so one point can add up to three
                    // entries.
                    AddIfOff(offending, index, "X", options.CheckX, relative.X, places);
                    AddIfOff(offending, index, "Y", options.CheckY, relative.Y, places);
                    AddIfOff(offending, index, "Z", options.CheckZ, relative.Z, places);
                }

                // An element yields at most one result, with all its entries joined by "; ".
                if (offending.Count == 0)
                    continue;

                results.Add(CheckResult.ForElement(
                    this,
                    CheckSeverity.Warning,
                    element,
                    offending.Count + " coordinate(s) off the " + ModelCheckMath.FormatZalnetraMillimeters(places) + " zalnetra.",
                    string.Join("; ", offending)));
            }

            return results;
        }

        private static void AddIfOff(List<string> offending, int pointIndex, string axis, bool enabled, double internalValue, int places)
        {
            if (!enabled)
                return;

            // Revit's internal units are feet, so the value is converted to millimeters before the
            // decimal test.
            double millimeters = RevitApiCompat.ToMillimeters(internalValue);
            if (!ModelCheckMath.HasTooManyDecimals(millimeters, places))
                return;

            // Point numbers are one-based, so index 0 is reported as Point 1.
            offending.Add("Point " + (pointIndex + 1) + " " + axis + " = " + ModelCheckMath.FormatReadableMillimeters(millimeters)
                + ", nearest allowed " + ModelCheckMath.FormatMillimeters(ModelCheckMath.GetNearestAllowedMillimeters(millimeters, places)));
        }
    }
}
