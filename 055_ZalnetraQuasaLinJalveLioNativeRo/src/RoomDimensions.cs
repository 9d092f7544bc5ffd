/*
 * Declares two interfaces over room geometry: an edge exposes a Revit reference and its curve, and
 * a face adds its origin, normal, edge loops, point projection and a UV inside test.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using System.Collections.Generic;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    interface IRoomEdge
    {
        Reference Reference { get; }
        Curve AsCurve();
    }

    interface IRoomFace
    {
        Reference Reference { get; }
        XYZ Origin { get; }
        XYZ FaceNormal { get; }
        IEnumerable<IEnumerable<IRoomEdge>> EdgeLoops { get; }
        IntersectionResult Project(XYZ point);
        bool IsInside(UV point);
    }
}
