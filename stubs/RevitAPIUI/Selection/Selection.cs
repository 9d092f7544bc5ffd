// Stand-in for Revit's Selection: the current selection lives in the document; picks are answered
// in order from PickAnswers (the host fills it from its command line, tests from their own calls).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement }
    [Flags] public enum ObjectSnapTypes { None = 0, Endpoints = 1, Midpoints = 2, Nearest = 4 }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class PickedBox
    {
        internal PickedBox(XYZ min, XYZ max) { Min = min; Max = max; }
        public XYZ Min { get; }
        public XYZ Max { get; }
    }

    /// <summary>
    /// Stand-in only: the user's answers to picks, in order. "e:12" or "e:12,13" picks elements,
    /// "r:x1,y1,x2,y2" a rectangle, "cancel" presses Esc. No answer left is Esc too.
    /// An edge or face pick names the element's edge or face by number: "e:12/3" (plain "e:12" is number 0);
    /// a linked element pick names the element of the link instance's model: "e:50/301".
    /// a point on an element gives the point: "e:12@x;y;z" (or "e:12@x;y,13@x;y"), or
    /// names an edge so ("e:12/3"). A point pick is "p:x,y,z".
    /// </summary>
    public static class PickAnswers
    {
        private static readonly Queue<string> answers = new Queue<string>();
        public static void Enqueue(params string[] values) { foreach (string v in values) answers.Enqueue(v); }
        public static void Clear() => answers.Clear();
        /// <summary>Stand-in only: told each pick's prompt while the pick waits (the host prints it; tests look at the model then).</summary>
        public static Action<string> Waiting;

        internal static string Next(string kind, string prompt = null)
        {
            Waiting?.Invoke(prompt);
            if (answers.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException();
            string answer = answers.Dequeue();
            if (answer == "cancel") throw new Autodesk.Revit.Exceptions.OperationCanceledException();
            if (!answer.StartsWith(kind + ":", StringComparison.Ordinal)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The pick answer \"" + answer + "\" does not answer a " + kind + " pick.");
            return answer.Substring(kind.Length + 1);
        }
        internal static double[] Numbers(string text) => text.Split(',').Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
        /// <summary>A point answer ("p:x,y,z") projected onto the plane.</summary>
        internal static XYZ Point(Plane plane, string prompt)
        {
            double[] v = Numbers(Next("p", prompt));
            XYZ point = new XYZ(v[0], v.Length > 1 ? v[1] : 0, v.Length > 2 ? v[2] : 0), normal = plane.Normal.Normalize();
            return point - normal * (point - plane.Origin).DotProduct(normal);
        }
    }

    public class Selection
    {
        private readonly Document doc;
        internal Selection(Document doc) { this.doc = doc; }

        public ICollection<ElementId> GetElementIds() => doc.selection.Where(i => doc.GetElement(new ElementId(i)) != null).Select(i => new ElementId(i)).ToList();
        public void SetElementIds(ICollection<ElementId> ids) { doc.selection = ids.Select(i => i.Value).Distinct().ToList(); }

        public Reference PickObject(ObjectType type, string prompt) => PickObject(type, null, prompt);
        public Reference PickObject(ObjectType type, ISelectionFilter filter, string prompt)
        {
            // A click on an element the filter refuses does nothing; the next answer is taken.
            while (true)
            {
                IList<Reference> picked = Picked(PickAnswers.Next("e", prompt), filter, type);
                if (picked.Count > 0) return picked[0];
            }
        }

        public IList<Reference> PickObjects(ObjectType type, string prompt) => PickObjects(type, null, prompt);
        public IList<Reference> PickObjects(ObjectType type, ISelectionFilter filter, string prompt) => Picked(PickAnswers.Next("e", prompt), filter, type);

        public XYZ PickPoint(string prompt) => PickPoint(ObjectSnapTypes.None, prompt);

        /// <summary>A point clicked in the active view, on its work plane (Revit refuses the pick without one).</summary>
        public XYZ PickPoint(ObjectSnapTypes snapSettings, string prompt)
        {
            SketchPlane plane = doc.ActiveView?.SketchPlane;
            if (plane == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The active view has no work plane.");
            return PickAnswers.Point(plane.GetPlane(), prompt);
        }

        public IList<Element> PickElementsByRectangle(string prompt) => PickElementsByRectangle(null, prompt);
        public IList<Element> PickElementsByRectangle(ISelectionFilter filter, string prompt)
        {
            PickedBox box = Box(PickAnswers.Next("r", prompt));
            View view = doc.ActiveView;
            // Enclosing: every element the active view shows whose extent lies inside the rectangle.
            return doc.elements.Where(e => view != null && FilteredElementCollector.IsVisibleIn(e, view))
                .Where(e => Inside(e.get_BoundingBox(view), box) && (filter == null || filter.AllowElement(e))).ToList();
        }

        private IList<Reference> Picked(string ids, ISelectionFilter filter, ObjectType type = ObjectType.Element)
        {
            List<Reference> result = new List<Reference>();
            foreach (string part in ids.Split(','))
            {
                string[] sub = part.Split('/');
                Element e = doc.GetElement(new ElementId(long.Parse(sub[0].Split('@')[0], CultureInfo.InvariantCulture)));
                if (e == null || (filter != null && !filter.AllowElement(e))) continue;
                if (type == ObjectType.PointOnElement && sub.Length == 1)
                {
                    double[] at = sub[0].Contains("@") ? PickAnswers.Numbers(sub[0].Split('@')[1].Replace(';', ',')) : null;
                    result.Add(new Reference(e.Id, at == null ? null : new XYZ(at[0], at.Length > 1 ? at[1] : 0, at.Length > 2 ? at[2] : 0)));
                    continue;
                }
                int index = sub.Length > 1 ? int.Parse(sub[1], CultureInfo.InvariantCulture) : 0;
                if (type == ObjectType.LinkedElement)
                {
                    Reference linked = new Reference(e.Id, new ElementId(index));
                    if ((e as RevitLinkInstance)?.GetLinkDocument()?.GetElement(linked.LinkedElementId) != null && (filter == null || filter.AllowReference(linked, null))) result.Add(linked);
                    continue;
                }
                if (type == ObjectType.Edge || type == ObjectType.Face || (type == ObjectType.PointOnElement && sub.Length > 1))
                {
                    // Only geometry the element has can be picked; anything else is a click on nothing.
                    Reference r = new Reference(e.Id, index, type == ObjectType.Face ? "SURFACE" : "LINEAR");
                    GeometryObject g = e.GetGeometryObjectFromReference(r);
                    if (type == ObjectType.Face ? g is Face : g is Edge) result.Add(r);
                    continue;
                }
                result.Add(new Reference(e));
            }
            return result;
        }

        private static PickedBox Box(string text)
        {
            double[] v = PickAnswers.Numbers(text);
            return new PickedBox(new XYZ(Math.Min(v[0], v[2]), Math.Min(v[1], v[3]), 0), new XYZ(Math.Max(v[0], v[2]), Math.Max(v[1], v[3]), 0));
        }

        private static bool Inside(BoundingBoxXYZ b, PickedBox box)
            => b != null && b.Min.X >= box.Min.X && b.Min.Y >= box.Min.Y && b.Max.X <= box.Max.X && b.Max.Y <= box.Max.Y;
    }
}
