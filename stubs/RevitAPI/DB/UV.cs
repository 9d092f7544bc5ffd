// Stand-in for Revit's UV and BoundingBoxUV: 2D points (a sheet's outline).
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class UV
    {
        [JsonProperty("U")] private readonly double u;
        [JsonProperty("V")] private readonly double v;
        public UV(double u, double v) { this.u = u; this.v = v; }
        public double U => u;
        public double V => v;
    }

    public class BoundingBoxUV
    {
        [JsonProperty("Min")] private UV min;
        [JsonProperty("Max")] private UV max;
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { min = new UV(minU, minV); max = new UV(maxU, maxV); }
        /// <summary>
        /// Min and Max have no setters here; Revit's BoundingBoxUV lets both be set.
        /// </summary>
        public UV Min => min;
        public UV Max => max;
    }
}
