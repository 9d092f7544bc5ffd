/*
 * Pure millimetre arithmetic for placing an opening's views on a sheet, with no Revit calls. Model
 * lengths are divided by scale to get paper lengths. Enhanced derives paper offsets and a frame
 * rectangle from the opening size, wall thickness, crop offset and scale. RoundedFrameSizeMm
 * rounds a frame dimension up to the next 5 mm step.
 */
using System;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    internal sealed class EnhancedSheetMetrics
    {
        internal double SectionLeftMm;
        internal double ZeroWidthModelMm;
        internal double ZeroVisibleLeftMm;
        internal double ZeroVisibleRightMm;
        internal double FrameLeftMm;
        internal double FrameRightMm;
        internal double FrameBottomMm;
        internal double FrameTopMm;
        internal double FrameWidthMm { get { return FrameRightMm - FrameLeftMm; } }
        internal double FrameHeightMm { get { return FrameTopMm - FrameBottomMm; } }
    }

    internal static class SheetLayoutCore
    {
        internal const double DefaultCropOffsetMm = 750.0;
        internal const double ViewGapMm = 20.0;
        internal const double ElevationSectionGapMm = 30.0;
        internal const double PlanVerticalGapMm = 10.0;
        internal const double FrameSideMm = 20.0;
        internal const double FrameTopMm = 20.0;
        internal const double FrameBelowPlanWallMm = 10.0;
        internal const double FrameTitleStripMm = 15.0;
        internal const double GroupGapMm = 25.0;
        internal const double RowStartMm = 25.0;
        internal const double CategoryRowGapMm = 25.0;
        internal const double FrameSizeIncrementMm = 5.0;
        internal const double SectionIndicationClearanceMm = 250.0;
        internal const double SectionIndicationVerticalClearanceMm = 500.0;
        internal const double SectionTopBreakClearanceMm = 250.0;
        internal const double PlanBreakClearanceMm = 250.0;
        internal const double PlanDimensionClearanceMm = 250.0;
        internal const double ViewCaptionClearanceMm = 250.0;
        internal const double PlanIndicationClearanceMm = 500.0;
        internal const double PlanSideTextClearanceMm = 250.0;
        internal const double SectionFirstDimensionClearanceMm = 250.0;
        internal const double ElevationFirstDimensionClearanceMm = 500.0;
        internal const double AdditionalDimensionGapMm = 250.0;
        internal const double ElevationZeroExtensionMm = 500.0;

        /// <summary>
        /// Example: 37.2 becomes ceil(7.44) × 5 = 40. Subtracting 1e-9 keeps an exact 40 at 40
        /// despite floating-point noise. Very small inputs that round to zero are raised to 5 by
        /// Max.
        /// </summary>
        internal static double RoundedFrameSizeMm(double exactMm)
        {
            if (exactMm <= 0.0 || double.IsNaN(exactMm) || double.IsInfinity(exactMm))
                throw new ArgumentOutOfRangeException("exactMm");
            // Zero, negative and non-finite sizes throw before rounding.
            return Math.Max(FrameSizeIncrementMm, Math.Ceiling((exactMm - 1e-9) / FrameSizeIncrementMm) * FrameSizeIncrementMm);
        }

        /// <summary>
        /// Example with width 900, height 2100, sill 0, wall 200, crop 750 and scale 20.
        /// SectionLeft is 65 and zero width is 1500. The visible zero span runs from -37.5 to
        /// 112.5. The frame runs from -57.5 to 132.5 horizontally and from -30 to 125 vertically.
        /// </summary>
        internal static EnhancedSheetMetrics Enhanced(double openingWidthMm, double openingHeightMm, double sillMm, double wallThicknessMm, double cropOffsetMm, int scale)
        {
            if (openingWidthMm <= 0 || openingHeightMm <= 0 || wallThicknessMm <= 0 || scale <= 0 || sillMm < 0 || cropOffsetMm < 0 || double.IsNaN(openingWidthMm) || double.IsInfinity(openingWidthMm))
                throw new ArgumentOutOfRangeException("Enhanced sheet dimensions are invalid.");
            var sectionLeft = openingWidthMm / scale + ViewGapMm;
            // This is a model-length sum: the paper gap is multiplied back by scale before it is
            // added.
            var zeroWidth = openingWidthMm + ViewGapMm * scale + wallThicknessMm;
            var zeroLeft = -cropOffsetMm / scale;
            var zeroRight = zeroWidth / scale + cropOffsetMm / scale;
            // Half the wall thickness below zero gives the plan wall's lower face on paper.
            var wallRight = -wallThicknessMm / (2.0 * scale);
            return new EnhancedSheetMetrics
            {
                SectionLeftMm = sectionLeft,
                ZeroWidthModelMm = zeroWidth,
                ZeroVisibleLeftMm = zeroLeft,
                ZeroVisibleRightMm = zeroRight,
                FrameLeftMm = zeroLeft - FrameSideMm,
                FrameRightMm = zeroRight + FrameSideMm,
                FrameBottomMm = wallRight - FrameBelowPlanWallMm - FrameTitleStripMm,
                FrameTopMm = (sillMm + openingHeightMm) / scale + FrameTopMm
            };
        }
    }
}
