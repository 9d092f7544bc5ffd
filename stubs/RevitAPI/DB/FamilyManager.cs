// Stand-in for Revit's FamilyManager and FamilyParameter: the parameters of a family document,
// kept as ParameterElements in the document (so transactions roll them back), and its named types
// and the current one (FamilyTypes, CurrentFamilyType). Adding a shared parameter takes an
// ExternalDefinition from a shared parameter file. A family parameter holds one value (the current
// type's); an element parameter associated with it takes its value.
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

        /// <summary>A family parameter of the family's own (not shared), of the spec given.</summary>
        public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance)
            => Add(parameterName, groupTypeId, specTypeId?.TypeId, isInstance);
        /// <summary>A family type parameter: it names a type of a family of the category.</summary>
        public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, Category familyCategory, bool isInstance)
            => Add(parameterName, groupTypeId, FamilyTypeSpec + familyCategory.Id.Value, isInstance);
        internal const string FamilyTypeSpec = "autodesk.revit.category.family:";
        private FamilyParameter Add(string name, ForgeTypeId group, string spec, bool isInstance)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(spec)) throw new Autodesk.Revit.Exceptions.ArgumentException("A parameter needs a name and a spec.");
            doc.EnsureModifiable();
            if (doc.elements.OfType<ParameterElement>().Any(p => p.name == name)) throw new Autodesk.Revit.Exceptions.ArgumentException("A parameter named \"" + name + "\" already exists in the family.");
            return new FamilyParameter(doc.AddElement(new ParameterElement { name = name, dataType = spec, group = group == null ? "" : group.TypeId, isInstance = isInstance }));
        }

        /// <summary>How a parameter of the spec keeps its value.</summary>
        internal static StorageType StorageOf(string spec)
        {
            spec = spec ?? "";
            if (spec.StartsWith("autodesk.spec:spec.string", System.StringComparison.Ordinal) || spec.StartsWith("autodesk.spec.string:", System.StringComparison.Ordinal)) return StorageType.String;
            if (spec.StartsWith("autodesk.spec:spec.int", System.StringComparison.Ordinal) || spec.StartsWith("autodesk.spec:spec.bool", System.StringComparison.Ordinal)) return StorageType.Integer;
            if (spec.StartsWith("autodesk.spec.reference:", System.StringComparison.Ordinal) || spec.StartsWith(FamilyTypeSpec, System.StringComparison.Ordinal)) return StorageType.ElementId;
            return StorageType.Double;
        }

        /// <summary>Sets the current type's value; element parameters associated with it follow.</summary>
        public void Set(FamilyParameter familyParameter, string value) => SetValue(familyParameter, StorageType.String, value);
        public void Set(FamilyParameter familyParameter, double value) => SetValue(familyParameter, StorageType.Double, value);
        public void Set(FamilyParameter familyParameter, int value) => SetValue(familyParameter, StorageType.Integer, (long)value);
        public void Set(FamilyParameter familyParameter, ElementId value) => SetValue(familyParameter, StorageType.ElementId, value.Value);
        private void SetValue(FamilyParameter parameter, StorageType storage, object value)
        {
            if (CurrentType == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The family has no current type.");
            if (StorageOf(parameter.element.dataType) != storage) throw new Autodesk.Revit.Exceptions.ArgumentException("The value does not fit the parameter's storage type.");
            doc.EnsureModifiable();
            parameter.element.value = value;
            foreach (Parameter p in doc.elements.SelectMany(e => e.parameters).Where(p => p.associatedId == parameter.element.id)) { p.storage = storage; p.value = value; }
        }

        /// <summary>A writable parameter of an element in this family document can be driven by a family parameter.</summary>
        public bool CanElementParameterBeAssociated(Parameter elementParameter)
            => elementParameter?.Owner?.Document == doc && !(elementParameter.Owner is ParameterElement) && !elementParameter.IsReadOnly;
        public void AssociateElementParameterToFamilyParameter(Parameter elementParameter, FamilyParameter familyParameter)
        {
            if (!CanElementParameterBeAssociated(elementParameter)) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter cannot be associated.");
            doc.EnsureModifiable();
            Parameter stored = elementParameter.Owner.parameters.FirstOrDefault(p => p.builtIn == elementParameter.builtIn && p.name == elementParameter.name);
            if (stored == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter is not stored on its element.");
            if (familyParameter == null) { stored.associatedId = -1; return; }
            if (StorageOf(familyParameter.element.dataType) != stored.StorageType) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameters' types differ.");
            stored.associatedId = familyParameter.element.id;
            if (familyParameter.element.value != null) stored.value = familyParameter.element.value;
        }
        public FamilyParameter GetAssociatedFamilyParameter(Parameter elementParameter)
            => elementParameter != null && doc.GetElement(new ElementId(elementParameter.associatedId)) is ParameterElement p ? new FamilyParameter(p) : null;

        public FamilyType NewType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName) || doc.familyTypes.Any(t => t.name == typeName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type name is empty or already in use.");
            doc.EnsureModifiable();
            FamilyType type = new FamilyType { name = typeName };
            doc.familyTypes.Add(type);
            doc.currentFamilyType = typeName;
            return type;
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
