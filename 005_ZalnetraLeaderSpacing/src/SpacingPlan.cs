/*
 * Computes how far each annotation must move so that, in list order, the annotations stack
 * downward from the first one's top with a fixed gap between neighbours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Lighting;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;


namespace Zalnetra.LeaderSpacing
{
    internal static class SpacingPlan
    {
        internal static double[] Offsets(IList<double> tops, IList<double> bottoms, double gap)
        {
            if (tops == null || bottoms == null || tops.Count != bottoms.Count || tops.Count < 2 || gap < 0)
                throw new ArgumentException("Invalid annotation spacing inputs.");
            // The first item never moves, and list order rather than position decides the
            // stacking.
            double[] result = new double[tops.Count]; double previous = tops[0];
            for (int index = 0; index < tops.Count; index++)
            {
                if (tops[index] <= bottoms[index]) throw new ArgumentException("An annotation has no height.");
                // With tops 10, 7, 2, bottoms 8, 5, 0 and gap 1, the targets are 10, 7, 4, so the
                // offsets come out 0, 0, 2.
                result[index] = previous - tops[index];
                previous -= (tops[index] - bottoms[index]) + gap;
            }
            return result;
        }
    }
}
