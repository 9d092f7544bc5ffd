// Stand-in for Revit's ReferenceArray: an ordered list of references.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ReferenceArray : IEnumerable<Reference>
    {
        private readonly List<Reference> items = new List<Reference>();
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public Reference get_Item(int index) => items[index];
        [System.Runtime.CompilerServices.IndexerName("ItemAt")] public Reference this[int index] => items[index];
        public void Append(Reference reference) => items.Add(reference);
        public void Insert(Reference reference, int index) => items.Insert(index, reference);
        public void Clear() => items.Clear();
        public IEnumerator<Reference> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
