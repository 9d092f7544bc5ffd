/*
 * Picks the named paper candidate whose size is closest to a requested sheet size, accepting
 * either orientation, within a tolerance. It returns null when the candidate list is null or
 * nothing lies within tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class BrivotoPdfPaperCandidate
    {
        public string Name { get; set; }
        public double WidthMillimetres { get; set; }
        public double HeightMillimetres { get; set; }
    }

    internal static class BrivotoPdfPaperMatcher
    {
        private const double MinimumToleranceMillimetres = 1.5;

        public static BrivotoPdfPaperCandidate FindBest(BrivotoPdfPaperGeometry requested, IEnumerable<BrivotoPdfPaperCandidate> candidates)
        {
            if (requested == null) throw new ArgumentNullException("requested");
            if (candidates == null) return null;

            // The tolerance is the larger of 1.5 mm and 0.25% of the longer side. For 841 by 594
            // mm it is 2.1025 mm; for 297 by 210 mm, 0.7425 mm is raised to 1.5 mm.
            double tolerance = Math.Max(MinimumToleranceMillimetres,
                Math.Max(requested.WidthMillimetres, requested.HeightMillimetres) * 0.0025);

            // Null or unnamed candidates are skipped. Each candidate's error is the smaller of its
            // upright and rotated errors. OrderBy is stable, so equal errors keep input order.
            return candidates
                .Where(candidate => candidate != null && !string.IsNullOrWhiteSpace(candidate.Name))
                .Where(candidate => Math.Min(
                    Error(requested.WidthMillimetres, requested.HeightMillimetres,
                        candidate.WidthMillimetres, candidate.HeightMillimetres),
                    Error(requested.WidthMillimetres, requested.HeightMillimetres,
                        candidate.HeightMillimetres, candidate.WidthMillimetres))
                    <= tolerance)
                .OrderBy(candidate => Math.Min(
                    Error(requested.WidthMillimetres, requested.HeightMillimetres,
                        candidate.WidthMillimetres, candidate.HeightMillimetres),
                    Error(requested.WidthMillimetres, requested.HeightMillimetres,
                        candidate.HeightMillimetres, candidate.WidthMillimetres)))
                .FirstOrDefault();
        }

        /// <summary>
        /// The error is the larger of the width difference and the height difference, so both sides
        /// must fit within the tolerance.
        /// </summary>
        private static double Error(double aw, double ah, double bw, double bh)
        {
            return Math.Max(Math.Abs(aw - bw), Math.Abs(ah - bh));
        }
    }
}
