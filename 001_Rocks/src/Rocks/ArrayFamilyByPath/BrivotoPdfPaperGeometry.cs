/*
 * Holds a sheet's paper size in millimetres, built from the Revit sheet outline measured in feet.
 * The constructor is private, so FromSheet and FromFeet are the only factories, and both reject
 * missing or non-positive bounds. Orientation and the display text are derived from the stored
 * width and height.
 */
using System;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Sheet dimensions that BRIVOTO PDF Pro will send to plotting.  Revit's
    /// intrinsic Sheet outline is authoritative.
    /// </summary>
    internal sealed class BrivotoPdfPaperGeometry
    {
        /// <summary>
        /// One foot is exactly 304.8 mm.
        /// </summary>
        private const double FeetToMillimetres = 304.8;

        private BrivotoPdfPaperGeometry(double widthMillimetres, double heightMillimetres)
        {
            WidthMillimetres = widthMillimetres;
            HeightMillimetres = heightMillimetres;
        }

        public double WidthMillimetres { get; private set; }
        public double HeightMillimetres { get; private set; }
        public bool IsLandscape { get { return WidthMillimetres > HeightMillimetres; } }
        public string Orientation { get { return IsLandscape ? "Landscape" : "Portrait"; } }
        /// <summary>
        /// One decimal is kept and dropped when it is zero, so 841.0 by 279.4 shows as "841 x 279.4
        /// mm".
        /// </summary>
        public string DisplaySize { get { return Math.Round(WidthMillimetres, 1).ToString("0.#") + " x " + Math.Round(HeightMillimetres, 1).ToString("0.#") + " mm"; } }

        public static BrivotoPdfPaperGeometry FromSheet(ViewSheet sheet)
        {
            if (sheet == null) throw new ArgumentNullException("sheet");

            BoundingBoxUV bounds = sheet.Outline;
            if (bounds == null || bounds.Min == null || bounds.Max == null)
                throw new InvalidOperationException("BRIVOTO PDF Pro could not read the selected Sheet paper bounds.");

            // Abs keeps sizes positive whatever the order of Min and Max. A zero extent is
            // rejected in FromFeet.
            double width = Math.Abs(bounds.Max.U - bounds.Min.U);
            double height = Math.Abs(bounds.Max.V - bounds.Min.V);
            return FromFeet(width, height);
        }

        internal static BrivotoPdfPaperGeometry FromFeet(double widthFeet, double heightFeet)
        {
            if (widthFeet <= 0.0 || heightFeet <= 0.0)
                throw new ArgumentOutOfRangeException("widthFeet", "BRIVOTO PDF Pro requires positive Sheet paper bounds.");
            // For example, 2.5 ft by 2 ft becomes 762 mm by 609.6 mm.
            return new BrivotoPdfPaperGeometry(widthFeet * FeetToMillimetres, heightFeet * FeetToMillimetres);
        }
    }
}
