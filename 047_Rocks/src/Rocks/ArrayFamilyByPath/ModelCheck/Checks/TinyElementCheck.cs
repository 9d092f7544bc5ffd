using System.Collections.Generic;
using Autodesk.Revit.DB;
using Rocks.ArrayFamilyByPath.ModelCheck.Core;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Checks
{
    /// <summary>
    /// Reports curve-based elements shorter than the tiny-element threshold.
    /// </summary>
    internal sealed class TinyElementCheck : IModelCheck
    {
        public string Id { get { return "model-check.tiny-elements"; } }

        public string Name { get { return "Tiny Element Finder"; } }

        public IEnumerable<CheckResult> Run(CheckContext context)
        {
            double threshold = context.Options.TinyThresholdMillimeters;
            var results = new List<CheckResult>();
            foreach (Element element in context.Candidates)
            {
                Curve curve = CheckGeometry.GetCurve(element);
                if (curve == null)
                    continue;

                double length = RevitApiCompat.ToMillimeters(curve.Length);
                if (!ModelCheckMath.IsTinyLength(length, threshold))
                    continue;

                results.Add(CheckResult.ForElement(
                    this,
                    CheckSeverity.Warning,
                    element,
                    "Length " + ModelCheckMath.FormatReadableMillimeters(length) + " is shorter than "
                        + ModelCheckMath.FormatReadableMillimeters(threshold) + "."));
            }

            return results;
        }
    }
}
