// Stand-in for Revit's sketches, sketch edits and spatial elements (rooms, areas, spaces): plain
// elements (sketch planes: Geometry.cs); what a sketch owns depends on it (Element.GetDependentElements).
// A spatial element keeps its boundary in the model file (see BoundarySegment) and its area from it.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    /// <summary>A sketch of an element (its owner: it goes with it): its curves (CurveElement.sketchId) on its sketch plane.</summary>
    public class Sketch : Element
    {
        [JsonProperty("OwnerId")] internal long ownerId = -1;
        [JsonProperty("SketchPlaneId")] internal long sketchPlaneId = -1;
        public SketchPlane SketchPlane => document?.GetElement(new ElementId(sketchPlaneId)) as SketchPlane;
        public IList<ElementId> GetAllElements() => document.elements.OfType<CurveElement>().Where(c => c.sketchId == id).Select(c => c.Id).ToList();
        internal override bool DependsOn(long other) => base.DependsOn(other) || other == ownerId;
        /// <summary>The curves joined head to tail into closed loops (turned where needed); null when some curve closes no loop.</summary>
        internal List<CurveLoop> Profile()
        {
            List<Curve> left = document.elements.OfType<CurveElement>().Where(c => c.sketchId == id).Select(c => c.GeometryCurve).ToList();
            List<CurveLoop> loops = new List<CurveLoop>();
            while (left.Count > 0)
            {
                List<Curve> loop = new List<Curve> { left[0] };
                left.RemoveAt(0);
                while (!loop[loop.Count - 1].GetEndPoint(1).IsAlmostEqualTo(loop[0].GetEndPoint(0), 1e-6))
                {
                    XYZ end = loop[loop.Count - 1].GetEndPoint(1);
                    int next = left.FindIndex(c => c.GetEndPoint(0).IsAlmostEqualTo(end, 1e-6) || c.GetEndPoint(1).IsAlmostEqualTo(end, 1e-6));
                    if (next < 0) return null;
                    loop.Add(left[next].GetEndPoint(0).IsAlmostEqualTo(end, 1e-6) ? left[next] : left[next].CreateReversed());
                    left.RemoveAt(next);
                }
                loops.Add(new CurveLoop(loop));
            }
            return loops;
        }
    }

    /// <summary>
    /// Edits a sketch as Revit's sketch mode does: model curves made meanwhile on its plane join it; the
    /// commit checks its loops close (else an error goes to the preprocessor and the edit is undone)
    /// and leaves one undo step; cancel undoes the edit.
    /// </summary>
    public class SketchEditScope : System.IDisposable
    {
        private readonly Document document;
        private readonly string name;
        private string snapshot;
        private int undoMark;
        public SketchEditScope(Document document, string transactionName) { this.document = document; name = transactionName; }
        public bool IsActive { get; private set; }
        public void Start(ElementId sketchId)
        {
            if (IsActive || document.openTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sketch edit or transaction is already open.");
            if (!(document.GetElement(sketchId) is Sketch)) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a sketch.");
            snapshot = document.Snapshot();
            undoMark = document.undoHistory.Count;
            document.editedSketch = sketchId.Value;
            IsActive = true;
        }
        public void Commit(IFailuresPreprocessor failuresPreprocessor)
        {
            if (!IsActive || document.openTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sketch edit cannot be committed now.");
            Sketch sketch = (Sketch)document.GetElement(new ElementId(document.editedSketch));
            List<CurveLoop> loops = sketch.Profile();
            IsActive = false;
            document.editedSketch = -1;
            if (loops == null || loops.Count == 0)
            {
                FailuresAccessor failures = new FailuresAccessor(new[] { new FailureMessage(new FailureDefinitionId(System.Guid.Empty), FailureSeverity.Error, "Line must be in closed loops.", new[] { sketch.ownerId }) });
                failuresPreprocessor?.PreprocessFailures(failures);
                document.Restore(snapshot);
                return;
            }
            if (document.undoHistory.Count > undoMark) document.undoHistory.RemoveRange(undoMark, document.undoHistory.Count - undoMark);
            document.undoHistory.Add(name);
        }
        public void Cancel()
        {
            if (!IsActive) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sketch edit is not active.");
            IsActive = false;
            document.editedSketch = -1;
            document.Restore(snapshot);
        }
        public void Dispose() { if (IsActive) Cancel(); }
    }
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
