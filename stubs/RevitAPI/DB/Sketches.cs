// Stand-in for Revit's sketches and spatial elements (rooms, areas, spaces): plain
// elements (sketch planes: Geometry.cs); what a sketch owns depends on it (Element.GetDependentElements).
// A spatial element keeps its boundary in the model file (see BoundarySegment) and its area from it.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class Sketch : Element { }
    public abstract class SpatialElement : Element
    {
        [JsonProperty("Number")] internal string number = "";
        /// <summary>The boundary's loops (the outer one and its holes), each its segments head to tail; none: not placed or not enclosed.</summary>
        [JsonProperty("Boundary")] internal List<List<BoundarySegment>> boundary;

        public string Number => number;
        /// <summary>The largest loop's area less the others' (each by the shoelace sum over its segments' ends).</summary>
        public virtual double Area
        {
            get
            {
                List<double> areas = (boundary ?? new List<List<BoundarySegment>>()).Select(loop => System.Math.Abs(loop.Sum(s =>
                {
                    XYZ a = s.curve.GetEndPoint(0), b = s.curve.GetEndPoint(1);
                    return a.X * b.Y - b.X * a.Y;
                })) / 2).OrderByDescending(a => a).ToList();
                return areas.Count == 0 ? 0 : 2 * areas[0] - areas.Sum();
            }
        }
        /// <summary>The model file's boundary, which is the finish boundary, whatever the options ask.</summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
            => (boundary ?? new List<List<BoundarySegment>>()).Select(loop => (IList<BoundarySegment>)loop.ToList()).ToList();
    }
}
