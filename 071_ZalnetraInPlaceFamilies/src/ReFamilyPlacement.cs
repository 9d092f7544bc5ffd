/*
 * Places a replacement instance of a symbol at a given point. It uses the source's level, falls
 * back to the source's level parameter, and places without a level if neither resolves. Afterwards
 * it moves the instance onto the exact point and throws unless the final location lies within 1e-7
 * of it.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;

namespace Zalnetra.InPlaceFamilies {
    internal static class ReFamilyPlacement {
        internal static FamilyInstance Place(Document doc,
            FamilyInstance source, FamilySymbol symbol, XYZ point) {
            Level level = doc.GetElement(source.LevelId) as Level;
            if (level == null) {
                Parameter p = source.get_Parameter(BuiltInParameter.
                    FAMILY_LEVEL_PARAM);
                if (p != null && p.HasValue) level = doc.GetElement(
                    p.AsElementId()) as Level;
            }
            FamilyInstance part = level == null ? doc.Create.
                NewFamilyInstance(point, symbol, StructuralType.NonStructural) :
                doc.Create.NewFamilyInstance(point, symbol, level,
                StructuralType.NonStructural);
            doc.Regenerate();
            LocationPoint loc = part.Location as LocationPoint;
            if (loc == null)
                throw new InvalidOperationException("Replacement has no " +
                    "verifiable placement point.");
            // Any offset introduced by placement is corrected here. A correction below 1e-9 is
            // skipped.
            XYZ move = point - loc.Point;
            if (move.GetLength() > 1e-9)
                ElementTransformUtils.MoveElement(doc, part.Id, move);
            doc.Regenerate();
            if (((LocationPoint) part.Location).Point.DistanceTo(point) >
                1e-7) throw new InvalidOperationException("Replacement " +
                "placement could not be retained.");
            return part;
        }
    }
}
