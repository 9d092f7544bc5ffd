using System.Collections.Generic;
using Autodesk.Revit.DB;
using Rocks.ArrayFamilyByPath.ModelCheck.Core;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Checks
{
    /// <summary>
    /// Reports curve-based elements whose length has more decimals than the dimension zalnetra
    /// allows.
    /// </summary>
    internal sealed class DimensionCheck : IModelCheck
    {
        public string Id { get { return "model-check.dimensions"; } }

        public string Name { get { return "Dimension Check"; } }

        public IEnumerable<CheckResult> Run(CheckContext context)
        {
            int places = context.Options.DimensionDecimalPlaces;
            var results = new List<CheckResult>();
            foreach (Element element in context.Candidates)
            {
                // Elements without a curve are skipped.
                Curve curve = CheckGeometry.GetCurve(element);
                if (curve == null)
                    continue;

                // The whole curve length is tested, not only straight lines, after converting from
                // internal feet to millimeters.
                double length = RevitApiCompat.ToMillimeters(curve.Length);
                if (!ModelCheckMath.HasTooManyDecimals(length, places))
                    continue;

                // Each element gets at most one warning, and it carries the nearest allowed
                // length.
                results.Add(CheckResult.ForElement(
                    this,
                    CheckSeverity.Warning,
                    element,
                    "Length " + ModelCheckMath.FormatReadableMillimeters(length) + " is off the " + ModelCheckMath.FormatZalnetraMillimeters(places) + " zalnetra.",
                    "Length " + ModelCheckMath.FormatMillimeters(length) + ", nearest allowed "
                        + ModelCheckMath.FormatMillimeters(ModelCheckMath.GetNearestAllowedMillimeters(length, places)) + "."));
            }

            return results;
        }
    }
}
