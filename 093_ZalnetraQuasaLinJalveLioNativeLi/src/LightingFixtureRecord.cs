/*
 * A plain record for one lighting element, holding the element and its id, two points, two
 * in-plane coordinates, and the centre references chosen for horizontal and vertical dimensions.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalnetra.QuasaLin.JalveLioNative.LightingDim
{
    internal sealed class LightingFixtureRecord
    {
        internal Element Element;
        internal long Id;
        internal XYZ Centre;
        internal XYZ PointOnPlane;
        internal double RightCoordinate;
        internal double UpCoordinate;
        internal LightingCentreReference Horizontal;
        internal LightingCentreReference Vertical;
    }
}
