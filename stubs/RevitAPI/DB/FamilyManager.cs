// Stand-in for Revit's FamilyManager of a family document: its named types and the current one,
// kept in the document (FamilyTypes, CurrentFamilyType).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class FamilyType
    {
        [JsonProperty("Name")] internal string name = "";
        public string Name => name;
    }

    public class FamilyTypeSet : IEnumerable
    {
        private readonly List<FamilyType> items;
        internal FamilyTypeSet(IEnumerable<FamilyType> items) { this.items = items.ToList(); }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class FamilyManager
    {
        private readonly Document doc;
        internal FamilyManager(Document doc) { this.doc = doc; }

        public FamilyTypeSet Types => new FamilyTypeSet(doc.familyTypes);
        public FamilyType CurrentType
        {
            get => doc.familyTypes.FirstOrDefault(t => t.name == doc.currentFamilyType);
            set
            {
                if (value == null || !doc.familyTypes.Any(t => t.name == value.name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a type of this family.");
                doc.EnsureModifiable();
                doc.currentFamilyType = value.name;
            }
        }

        public void RenameCurrentType(string typeName)
        {
            FamilyType current = CurrentType ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("There is no current type.");
            if (string.IsNullOrEmpty(typeName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type name is empty.");
            if (doc.familyTypes.Any(t => t != current && t.name == typeName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + typeName + "\" is already in use.");
            doc.EnsureModifiable();
            current.name = typeName;
            doc.currentFamilyType = typeName;
        }
    }
}
