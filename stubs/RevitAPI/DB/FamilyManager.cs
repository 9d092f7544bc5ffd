// Stand-in for Revit's FamilyManager and FamilyParameter: the parameters of a family document,
// kept as ParameterElements in the document (so transactions roll them back), and its named types
// and the current one (FamilyTypes, CurrentFamilyType). Adding a shared parameter takes an
// ExternalDefinition from a shared parameter file.
using System;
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
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class FamilyManager
    {
        private readonly Document doc;
        internal FamilyManager(Document doc) { this.doc = doc; }

        public FamilyParameterSet Parameters => new FamilyParameterSet(doc.elements.OfType<ParameterElement>().Select(e => new FamilyParameter(e)));

        public FamilyParameter AddParameter(ExternalDefinition definition, ForgeTypeId groupTypeId, bool isInstance)
        {
            if (definition == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("definition");
            doc.EnsureModifiable();
            // Revit refuses a second parameter of the same name or the same shared parameter.
            if (doc.elements.OfType<ParameterElement>().Any(p => p.name == definition.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A parameter named \"" + definition.Name + "\" already exists in the family.");
            if (SharedParameterElement.Lookup(doc, definition.GUID) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The shared parameter " + definition.GUID + " is already in the family.");
            SharedParameterElement added = doc.AddElement(new SharedParameterElement
            {
                name = definition.Name, guid = definition.GUID.ToString(), dataType = definition.GetDataType().TypeId,
                group = groupTypeId == null ? "" : groupTypeId.TypeId, isInstance = isInstance, visible = definition.Visible,
                userModifiable = definition.UserModifiable, hideWhenNoValue = definition.HideWhenNoValue, description = definition.Description ?? "",
            });
            return new FamilyParameter(added);
        }

        public void MakeReporting(FamilyParameter parameter)
        {
            doc.EnsureModifiable();
            if (!parameter.IsInstance) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only an instance parameter can be a reporting parameter.");
            parameter.element.isReporting = true;
        }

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

    public class FamilyParameter
    {
        internal readonly ParameterElement element;
        internal FamilyParameter(ParameterElement element) { this.element = element; }

        public ElementId Id => element.Id;
        public InternalDefinition Definition => new InternalDefinition(element);
        public bool IsShared => element is SharedParameterElement;
        public Guid GUID => element is SharedParameterElement shared ? shared.GuidValue : throw new Autodesk.Revit.Exceptions.InvalidOperationException("Not a shared parameter.");
        public bool IsInstance => element.isInstance;
        public bool IsReporting => element.isReporting;
        public bool UserModifiable => element.userModifiable;
    }

    public class FamilyParameterSet : IEnumerable
    {
        private readonly List<FamilyParameter> items;
        internal FamilyParameterSet(IEnumerable<FamilyParameter> items) { this.items = items.ToList(); }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
