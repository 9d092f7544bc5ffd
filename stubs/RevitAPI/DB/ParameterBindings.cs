// Stand-in for Revit's project parameter bindings: the document's parameter elements that are bound
// to categories ("BoundCategories"), each as an instance or type binding.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class Binding { }

    public abstract class ElementBinding : Binding
    {
        internal ElementBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; }
    }

    public class InstanceBinding : ElementBinding { internal InstanceBinding(CategorySet categories) : base(categories) { } }
    public class TypeBinding : ElementBinding { internal TypeBinding(CategorySet categories) : base(categories) { } }

    /// <summary>
    /// Read-only in this stub: Revit's BindingMap also has Insert, ReInsert and Remove for binding
    /// parameters, while here bindings come only from the parameter elements' BoundCategories.
    /// </summary>
    public class BindingMap
    {
        private readonly Document doc;
        internal BindingMap(Document doc) { this.doc = doc; }
        public int Size => Bound().Count();
        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(Bound().Select(Pair).ToList());

        private IEnumerable<ParameterElement> Bound() => doc.elements.OfType<ParameterElement>().Where(p => p.boundCategories != null).OrderBy(p => p.id);

        private KeyValuePair<Definition, Binding> Pair(ParameterElement p)
        {
            CategorySet categories = new CategorySet();
            foreach (BuiltInCategory c in p.boundCategories) categories.Insert(doc.GetCategory(c));
            return new KeyValuePair<Definition, Binding>(new InternalDefinition(p), p.isInstance ? (Binding)new InstanceBinding(categories) : new TypeBinding(categories));
        }
    }

    public class DefinitionBindingMapIterator : IDisposable
    {
        private readonly List<KeyValuePair<Definition, Binding>> items;
        private int index = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> items) { this.items = items; }
        public Definition Key => items[index].Key;
        public object Current => items[index].Value;
        public bool MoveNext() => ++index < items.Count;
        public void Reset() { index = -1; }
        public void Dispose() { }
    }
}
