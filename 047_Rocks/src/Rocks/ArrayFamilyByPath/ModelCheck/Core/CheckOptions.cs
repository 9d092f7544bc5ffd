/*
 * Holds the user's check settings as a mutable bag. The settings cover which of the four checks
 * run, which elements are in scope, decimal precision, axis and tolerance limits, and how the
 * coordinate reference is chosen. CreateDefault supplies starting values. The two clone methods
 * copy every setting and differ only in whether the picked reference point is carried over.
 */
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Core
{
    internal sealed class CheckOptions
    {
        public bool RunCoordinateCheck { get; set; }

        public bool RunDimensionCheck { get; set; }

        public bool RunTinyElementCheck { get; set; }

        public bool RunOffAxisCheck { get; set; }

        public ModelCheckScope Scope { get; set; }

        public ModelCheckElementKind ElementKind { get; set; }

        public bool IncludeDetailLines { get; set; }

        public int CoordinateDecimalPlaces { get; set; }

        public int DimensionDecimalPlaces { get; set; }

        public bool CheckX { get; set; }

        public bool CheckY { get; set; }

        public bool CheckZ { get; set; }

        public CoordinateReferenceMode ReferenceMode { get; set; }

        /// <summary>
        /// Read only when ReferenceMode is PickPoint; ReferencePointResolver falls back to the
        /// internal origin when it is null.
        /// </summary>
        public XYZ PickedReferencePoint { get; set; }

        public double TinyThresholdMillimeters { get; set; }

        public double AllowedAxisIncrementDegrees { get; set; }

        public double OffAxisToleranceDegrees { get; set; }

        /// <summary>
        /// Defaults check X and Y but not Z and flag lengths under 10 mm. They accept directions on
        /// 45-degree steps (0, 45, 90 and 135 after folding to a half turn) within 0.001 degrees. A
        /// decimal-place count of 0 makes HasTooManyDecimals accept only values within 0.0001 of a
        /// whole number.
        /// </summary>
        public static CheckOptions CreateDefault()
        {
            return new CheckOptions
            {
                RunCoordinateCheck = true,
                RunDimensionCheck = true,
                RunTinyElementCheck = true,
                RunOffAxisCheck = true,
                Scope = ModelCheckScope.ActiveView,
                ElementKind = ModelCheckElementKind.All,
                IncludeDetailLines = true,
                CoordinateDecimalPlaces = 0,
                DimensionDecimalPlaces = 0,
                CheckX = true,
                CheckY = true,
                CheckZ = false,
                ReferenceMode = CoordinateReferenceMode.InternalOrigin,
                TinyThresholdMillimeters = 10.0,
                AllowedAxisIncrementDegrees = 45.0,
                OffAxisToleranceDegrees = 0.001
            };
        }

        /// <summary>
        /// Copies every setting except PickedReferencePoint, which is reset to null. A new session
        /// in PickPoint mode therefore does not reuse an earlier pick and resolves to the origin
        /// until a point is set.
        /// </summary>
        public CheckOptions CloneForSession()
        {
            return new CheckOptions
            {
                RunCoordinateCheck = RunCoordinateCheck,
                RunDimensionCheck = RunDimensionCheck,
                RunTinyElementCheck = RunTinyElementCheck,
                RunOffAxisCheck = RunOffAxisCheck,
                Scope = Scope,
                ElementKind = ElementKind,
                IncludeDetailLines = IncludeDetailLines,
                CoordinateDecimalPlaces = CoordinateDecimalPlaces,
                DimensionDecimalPlaces = DimensionDecimalPlaces,
                CheckX = CheckX,
                CheckY = CheckY,
                CheckZ = CheckZ,
                ReferenceMode = ReferenceMode,
                PickedReferencePoint = null,
                TinyThresholdMillimeters = TinyThresholdMillimeters,
                AllowedAxisIncrementDegrees = AllowedAxisIncrementDegrees,
                OffAxisToleranceDegrees = OffAxisToleranceDegrees
            };
        }

        /// <summary>
        /// Same as CloneForSession but keeps the picked point, so a stored copy still records which
        /// point the run used.
        /// </summary>
        public CheckOptions CloneForHistory()
        {
            CheckOptions clone = CloneForSession();
            clone.PickedReferencePoint = PickedReferencePoint;
            return clone;
        }
    }
}
