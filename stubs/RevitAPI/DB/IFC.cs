// Stand-in for Revit's IFC export utilities: the opening an insert cuts in its host wall.
using System.Linq;

namespace Autodesk.Revit.DB.IFC
{
    public static class ExporterIFCUtils
    {
        /// <summary>
        /// The rectangle a door or window cuts through its wall, on the wall's exterior face (the cut
        /// direction, into the wall, in cutDirection); null when the wall cuts no opening for it.
        /// </summary>
        public static CurveLoop GetInstanceCutoutFromWall(Document document, Wall wallElement, FamilyInstance instance, out XYZ cutDirection)
        {
            cutDirection = wallElement.Orientation * -1;
            double[] opening = wallElement.OpeningOf(instance);
            if (opening == null) return null;
            return CurveLoop.Through(wallElement.OpeningCorners(opening, wallElement.Width / 2).ToList());
        }
    }
}
