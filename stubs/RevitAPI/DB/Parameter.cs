// Stand-in for Revit's Parameter and Definition: a named value on an element, kept in the model
// file; setting one needs an open transaction like in Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class Definition
    {
        internal Definition(Parameter owner) { this.owner = owner; }
        /// <summary>A definition of its own (a family parameter's, a shared parameter file's), not an element parameter's.</summary>
        internal Definition(string name, ForgeTypeId dataType, ForgeTypeId group) { ownName = name; this.dataType = dataType; this.group = group; }
        internal readonly Parameter owner;
        private readonly string ownName;
        private readonly ForgeTypeId dataType, group;
        public string Name => owner != null ? owner.name : ownName;
        public ForgeTypeId GetDataType() => owner != null ? new ForgeTypeId(owner.Spec) : dataType ?? new ForgeTypeId();
        public ParameterType ParameterType => UnitTable.OldType(GetDataType().TypeId);
        public ForgeTypeId GetGroupTypeId() => group ?? new ForgeTypeId();
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(Parameter owner) : base(owner) { BuiltInParameter = owner.builtIn; }
        internal InternalDefinition(ParameterElement element)
            : base(element.name, new ForgeTypeId(element.dataType), new ForgeTypeId(element.group)) { this.element = element; }
        private readonly ParameterElement element;
        public bool Visible => element == null || element.visible;
        public bool HideWhenNoValue => element != null && element.hideWhenNoValue;
        public BuiltInParameter BuiltInParameter { get; } = BuiltInParameter.INVALID;
        /// <summary>A project parameter's element id; an element parameter's own id.</summary>
        public ElementId Id => element != null ? element.Id : owner.Id;
    }

    public class Parameter
    {
        [JsonProperty("Name")] internal string name = "";
        [JsonProperty("BuiltIn")] internal BuiltInParameter builtIn = BuiltInParameter.INVALID;
        [JsonProperty("StorageType")] internal StorageType storage = StorageType.None;
        [JsonProperty("Value")] internal object value;
        [JsonProperty("ReadOnly")] internal bool readOnly;
        [JsonProperty("Guid")] internal string guid;
        /// <summary>The spec's TypeId (e.g. "autodesk.spec.aec:length-2.0.0"); none: by storage type.</summary>
        [JsonProperty("Spec")] internal string spec;
        /// <summary>The display unit's TypeId (e.g. "autodesk.unit.unit:meters-1.0.1"); none: the spec's metric unit.</summary>
        [JsonProperty("Unit")] internal string unit;
        [JsonProperty("UserModifiable", DefaultValueHandling = DefaultValueHandling.Ignore), System.ComponentModel.DefaultValue(true)] internal bool userModifiable = true;
        /// <summary>In a family document: the family parameter (its element id) that drives this one.</summary>
        [JsonProperty("AssociatedParameterId", DefaultValueHandling = DefaultValueHandling.Ignore), System.ComponentModel.DefaultValue(-1L)] internal long associatedId = -1;

        internal Element Owner;

        /// <summary>
        /// This stub has a public parameterless constructor; Revit's Parameter offers no public
        /// constructor, and parameters are obtained from elements.
        /// </summary>
        public Parameter() { }

        public Definition Definition => new InternalDefinition(this);
        /// <summary>A built-in's number; a project parameter's element; else a number of its name.</summary>
        public ElementId Id => builtIn != BuiltInParameter.INVALID ? new ElementId((long)builtIn) : ProjectParameter?.Id ?? new ElementId((long)(name ?? "").GetHashCode() & 0x3fffffff);
        private ParameterElement ProjectParameter => Owner?.Document == null || Owner.Document.IsFamilyDocument ? null
            : Owner.Document.elements.OfType<ParameterElement>().FirstOrDefault(p => p.boundCategories != null && (IsShared ? (p as SharedParameterElement)?.GuidValue == GUID : !(p is SharedParameterElement) && p.name == name));
        public Element Element => Owner;
        public bool UserModifiable => userModifiable;
        public StorageType StorageType => storage != StorageType.None ? storage : InferStorage();
        public bool IsReadOnly => readOnly;
        public bool HasValue => value != null || ShowsWorkset;
        public bool IsShared => !string.IsNullOrEmpty(guid);
        public Guid GUID => IsShared ? new Guid(guid) : throw new Autodesk.Revit.Exceptions.InvalidOperationException("Not a shared parameter.");

        internal string Spec => spec ?? (StorageType == StorageType.Double ? SpecTypeId.Number.TypeId : StorageType == StorageType.Integer ? SpecTypeId.Int.Integer.TypeId
            : StorageType == StorageType.String ? SpecTypeId.String.Text.TypeId : "");
        public ForgeTypeId GetUnitTypeId() => new ForgeTypeId(DisplayUnit());
        public DisplayUnitType DisplayUnitType => UnitTable.Find(DisplayUnit()).Old;
        private string DisplayUnit()
        {
            string id = unit ?? UnitTable.DefaultUnit(Spec);
            if (id == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter's spec has no unit.");
            return id;
        }

        private StorageType InferStorage()
        {
            if (value is string) return StorageType.String;
            if (value is double || value is float) return StorageType.Double;
            if (value is long || value is int || value is bool) return StorageType.Integer;
            return StorageType.None;
        }

        public double AsDouble() => value == null ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        public int AsInteger() => ShowsWorkset ? Owner.worksetId : value == null ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        public ElementId AsElementId() => StorageType == StorageType.ElementId ? new ElementId(Convert.ToInt64(value ?? -1L, CultureInfo.InvariantCulture)) : ElementId.InvalidElementId;
        /// <summary>The value as Revit shows it: numbers in their display unit, yes/no as Yes/No, an id as its element's name.</summary>
        public string AsValueString()
        {
            if (value == null) return null;
            switch (StorageType)
            {
                case StorageType.Double: return UnitFormatUtils.FormatIn(AsDouble(), DisplayUnit());
                case StorageType.Integer: return Spec == SpecTypeId.Boolean.YesNo.TypeId ? (AsInteger() != 0 ? "Yes" : "No") : AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId: return Owner?.Document?.GetElement(AsElementId())?.Name;
                default: return AsString();
            }
        }
        public string AsString() => ShowsName ? Owner.Name : StorageType == StorageType.String ? value as string : null;
        /// <summary>A parameter that shows its element's own name (a scope box's name): setting it renames the element.</summary>
        private bool ShowsName => builtIn == BuiltInParameter.VOLUME_OF_INTEREST_NAME && Owner != null;
        /// <summary>An element's Workset parameter: setting it moves the element to that user workset.</summary>
        private bool ShowsWorkset => builtIn == BuiltInParameter.ELEM_PARTITION_PARAM && Owner != null;

        public bool Set(string v) => Assign(StorageType.String, v);
        public bool Set(double v) => Assign(StorageType.Double, v);
        public bool Set(int v) => Assign(StorageType.Integer, (long)v);
        public bool Set(ElementId v) => Assign(StorageType.ElementId, v.Value);
        /// <summary>The stand-in keeps no global parameters: none drives a parameter.</summary>
        public ElementId GetAssociatedGlobalParameter() => ElementId.InvalidElementId;

        private bool Assign(StorageType kind, object v)
        {
            if (readOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            // A parameter with no stored storage type and no value whose type can be read takes
            // whichever Set overload comes first and keeps that storage type from then on; in
            // Revit a parameter's storage type comes from its definition and never changes.
            if (StorageType != StorageType.None && StorageType != kind) return false;
            if (ShowsName) Owner.Name = (string)v;
            if (ShowsWorkset && Owner.document?.GetWorksetTable().GetWorkset(new WorksetId((int)(long)v))?.Kind != WorksetKind.UserWorkset) return false;
            Owner?.Document?.EnsureModifiable();
            storage = kind;
            value = v;
            if (ShowsWorkset) Owner.worksetId = (int)(long)v;
            return true;
        }
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> items;
        internal ParameterSet(IEnumerable<Parameter> items) { this.items = new List<Parameter>(items); }
        public IEnumerator<Parameter> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
