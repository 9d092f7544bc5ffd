// Stand-in for Revit's parameter bindings: a project's parameters bound to its elements, kept as
// ParameterElements that name their binding ("Binding": "Instance" or "Type").
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class Binding { }
    public abstract class ElementBinding : Binding { }
    public class InstanceBinding : ElementBinding { }
    public class TypeBinding : ElementBinding { }

    public class BindingMap
    {
        private readonly Document doc;
        internal BindingMap(Document doc) { this.doc = doc; }
        public DefinitionBindingMapIterator ForwardIterator()
            => new DefinitionBindingMapIterator(doc.elements.OfType<ParameterElement>().Where(p => p.binding != null).OrderBy(p => p.id).ToList());
    }

    public class DefinitionBindingMapIterator : System.IDisposable
    {
        private readonly List<ParameterElement> items;
        private int index = -1;
        internal DefinitionBindingMapIterator(List<ParameterElement> items) { this.items = items; }
        public void Reset() => index = -1;
        public bool MoveNext() => ++index < items.Count;
        public Definition Key => new InternalDefinition(items[index]);
        public Binding Current => items[index].binding == "Type" ? (Binding)new TypeBinding() : new InstanceBinding();
        public void Dispose() { }
    }
}
