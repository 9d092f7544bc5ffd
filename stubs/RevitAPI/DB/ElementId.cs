// Stand-in for Revit's ElementId: a plain number; -1 is invalid. Both API generations' accessors
// (IntegerValue and Value) are here.
using System;

namespace Autodesk.Revit.DB
{
    public class ElementId : IComparable<ElementId>, IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(int id) { Value = id; }
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }

        public long Value { get; }
        public int IntegerValue => (int)Value;

        public int CompareTo(ElementId other) => other == null ? 1 : Value.CompareTo(other.Value);
        public bool Equals(ElementId other) => !ReferenceEquals(other, null) && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public static bool operator ==(ElementId a, ElementId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }
}
