/*
 * Copies every parameter of an element into plain records for the audit report. Each record holds
 * the raw value by storage type, the display string, the shared GUID and the identity of any
 * referenced element. Capture adds one type record and one instance record, skipping an id and
 * scope pair that is already present. Failures are isolated: a failure on one parameter goes to
 * that record's Issues, and a failure to enumerate goes to the element's Issues, so partial data
 * is still returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies
{
    /// <summary>
    /// RawValue stays null when the parameter has no value or its storage type is not one of the
    /// four handled. SharedGuid is set only for shared parameters.
    /// </summary>
    public sealed class ParameterRecord
    {
        public long Id; public string Name; public string Storage; public string DataType;
        public string Group; public string SharedGuid; public string RawValue; public string DisplayValue;
        public bool Shared; public bool ReadOnly; public bool HasValue;
        public long? ReferencedId; public string ReferencedUniqueId; public string ReferencedName;
        public readonly List<string> Issues = new List<string>();
    }
    public sealed class ElementDataRecord
    {
        public long Id; public long TypeId; public string UniqueId; public string Scope; public string Name; public string Family;
        public readonly List<ParameterRecord> Parameters = new List<ParameterRecord>();
        public readonly List<string> Issues = new List<string>();
    }
    internal static class ParameterInventory
    {
        /// <summary>
        /// Two instances of the same type add the type record only once, because duplicates are
        /// detected by numeric id together with scope.
        /// </summary>
        public static void Capture(FamilyInstance instance, AuditReport report)
        {
            if (!report.ParameterData.Any(x => x.Id == ReFamilyApi.Number(instance.Symbol.Id) && x.Scope == "Type"))
                report.ParameterData.Add(Read(instance.Symbol, "Type", instance.Symbol.Family.Name));
            if (!report.ParameterData.Any(x => x.Id == ReFamilyApi.Number(instance.Id) && x.Scope == "Instance"))
                report.ParameterData.Add(Read(instance, "Instance", instance.Symbol.Family.Name));
        }
        /// <summary>
        /// The family name is taken from the instance's symbol, the type's family or the family
        /// itself. Any other element gets a placeholder.
        /// </summary>
        internal static ElementDataRecord ReadElement(Element element, string scope)
        {
            var instance = element as FamilyInstance; var type = element as FamilySymbol; var family = element as Family;
            string familyName = instance != null ? instance.Symbol.Family.Name : type != null ? type.Family.Name :
                family != null ? family.Name : "<not a family instance/type>";
            return Read(element, scope, familyName);
        }
        private static ElementDataRecord Read(Element element, string scope, string family)
        {
            ElementDataRecord data = new ElementDataRecord { Id = ReFamilyApi.Number(element.Id), UniqueId = element.UniqueId,
                TypeId = ReFamilyApi.Number(element.GetTypeId()), Scope = scope, Name = element.Name, Family = family };
            try {
            foreach (Parameter parameter in element.Parameters) {
                // The record is added before it is filled, so a parameter that throws still
                // appears with its partial fields and an issue.
                ParameterRecord record = new ParameterRecord(); data.Parameters.Add(record);
                try {
                record.Id = ReFamilyApi.Number(parameter.Id); record.Name = parameter.Definition.Name;
                record.Storage = parameter.StorageType.ToString(); record.DataType = ReFamilyApi.DataType(parameter.Definition);
                record.Group = ReFamilyApi.ParameterGroup(parameter.Definition);
                record.Shared = parameter.IsShared;
                if (record.Shared) record.SharedGuid = parameter.GUID.ToString("D");
                record.ReadOnly = parameter.IsReadOnly;
                record.HasValue = parameter.HasValue;
                if (record.HasValue) {
                    switch (parameter.StorageType) {
                        case StorageType.String: record.RawValue = parameter.AsString(); break;
                        case StorageType.Integer: record.RawValue = parameter.AsInteger().ToString(CultureInfo.InvariantCulture); break;
                        // Doubles use the round-trip format with the invariant culture, so the raw
                        // text parses back to the same value in any locale.
                        case StorageType.Double: record.RawValue = parameter.AsDouble().ToString("R", CultureInfo.InvariantCulture); break;
                        case StorageType.ElementId:
                            // The id is resolved in the element's own document. When GetElement
                            // returns null, the referenced UniqueId and name stay null.
                            ElementId id = parameter.AsElementId(); record.ReferencedId = ReFamilyApi.Number(id);
                            record.RawValue = ReFamilyApi.Number(id).ToString(CultureInfo.InvariantCulture);
                            Element referenced = element.Document.GetElement(id);
                            if (referenced != null) { record.ReferencedUniqueId = referenced.UniqueId; record.ReferencedName = referenced.Name; }
                            break;
                    }
                }
                // The display string is read in its own try, so a formatting failure keeps the raw
                // value already captured.
                try { record.DisplayValue = parameter.AsValueString(); }
                catch (Exception ex) { record.Issues.Add("Display value: " + ex.Message); }
                } catch (Exception ex) { record.Issues.Add("Parameter read incomplete: " + ex.Message); }
            }
            } catch (Exception ex) { data.Issues.Add("Parameter enumeration incomplete: " + ex.Message); }
            return data;
        }
    }
}
