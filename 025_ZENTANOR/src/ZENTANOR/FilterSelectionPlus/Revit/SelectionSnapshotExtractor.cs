/*
 * Builds a SelectionSnapshot of elements and their parameter values from the open Revit document,
 * for the selected elements, the whole project or the active view. Capture gathers and sorts the
 * element ids, then for each element reads instance parameters directly and type parameters
 * through a per-type cache. Each value is stored in the element record under a string key that
 * identifies its parameter. A dictionary of descriptors keyed by that string is shared across all
 * elements and grows as they are read, recording which categories use each parameter. After every
 * element is read, ambiguous labels get identity hints and the snapshot's categories, parameters
 * and fingerprint are filled in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZENTANOR.FilterSelectionPlus.Core;

namespace ZENTANOR.FilterSelectionPlus.Revit
{
    internal static class SelectionSnapshotExtractor
    {
        /// <summary>
        /// Pairs a parameter's descriptor with the value read from one owner, so type parameters
        /// can be read once and reused for every instance of that type.
        /// </summary>
        private sealed class ExtractedParameter
        {
            public ParameterDescriptor Descriptor { get; set; }
            public CapturedValue Value { get; set; }
        }

        /// <summary>
        /// Defaults to the selected-elements scope, so it throws when nothing is selected.
        /// </summary>
        public static SelectionSnapshot Capture(UIDocument uiDocument)
        {
            return Capture(uiDocument, FilterCaptureScope.SelectedElements);
        }

        /// <summary>
        /// Throws InvalidOperationException when no document is open, when the selected-elements
        /// scope meets an empty selection, or when the current-view scope meets an active view that
        /// cannot be iterated.
        /// </summary>
        public static SelectionSnapshot Capture(UIDocument uiDocument, FilterCaptureScope scope)
        {
            if (uiDocument == null || uiDocument.Document == null)
                throw new InvalidOperationException("Open a Revit document first.");
            var document = uiDocument.Document;
            var selection = uiDocument.Selection.GetElementIds();
            // An empty selection is fatal only for the selected-elements scope; the other scopes
            // collect their own ids.
            if (scope == FilterCaptureScope.SelectedElements && (selection == null || selection.Count == 0))
                throw new InvalidOperationException("The selection is empty. Close and reopen Filter Selection+ to choose a project or view scope.");
            // Stays long.MinValue unless the current-view scope is used.
            long capturedViewId = long.MinValue;
            ICollection<ElementId> ids = selection;
            if (scope == FilterCaptureScope.EntireProject)
            {
                // Element types are excluded here; type parameters reach the snapshot through each
                // instance instead.
                using (var collector = new FilteredElementCollector(document))
                    ids = collector.WhereElementIsNotElementType().ToElementIds();
            }
            else if (scope == FilterCaptureScope.CurrentView)
            {
                var activeView = document.ActiveView;
                if (activeView == null || !FilteredElementCollector.IsViewValidForElementIteration(document, activeView.Id))
                    throw new InvalidOperationException("The active view cannot be collected. Choose Entire project or open a model view.");
                capturedViewId = RevitIdentity.ElementIdValue(activeView.Id);
                using (var collector = new FilteredElementCollector(document, activeView.Id))
                    ids = collector.WhereElementIsNotElementType().ToElementIds();
            }
            // SourceSelectionFingerprint is taken from the user's selection even in project or
            // view scope, while SelectionFingerprint is computed later from the captured records.
            var snapshot = new SelectionSnapshot
            {
                DocumentKey = RevitIdentity.DocumentKey(document),
                CaptureScope = scope,
                CapturedViewId = capturedViewId,
                SourceSelectionFingerprint = RevitIdentity.CurrentSelectionFingerprint(document, selection)
            };
            // Ordinal comparison keeps keys that differ only by case as separate descriptors.
            var descriptors = new Dictionary<string, ParameterDescriptor>(StringComparer.Ordinal);
            // Maps a type's id value to its extracted parameters; the first instance met for a
            // type fixes the category id used in that type's LOCAL keys.
            var typeParameterCache = new Dictionary<long, IList<ExtractedParameter>>();
            // Sorting by numeric id makes record order, and which instance first reads each type,
            // repeatable across captures of the same elements.
            foreach (var elementId in ids.OrderBy(RevitIdentity.ElementIdValue))
            {
                var element = document.GetElement(elementId);
                // Ids that no longer resolve to a valid element are skipped, so the snapshot may
                // hold fewer records than ids.
                if (element == null || !element.IsValidObject) continue;
                // Elements without a category get long.MinValue and the name "Uncategorized",
                // which groups them together in the category list.
                var categoryId = element.Category == null ? long.MinValue : RevitIdentity.ElementIdValue(element.Category.Id);
                var record = new ElementRecord
                {
                    ElementId = RevitIdentity.ElementIdValue(element.Id),
                    UniqueId = element.UniqueId,
                    CategoryId = categoryId,
                    CategoryName = element.Category == null ? "Uncategorized" : element.Category.Name
                };
                AddParameters(document, element, ParameterScope.Instance, categoryId, record, descriptors);
                var typeId = element.GetTypeId();
                var typeKey = RevitIdentity.ElementIdValue(typeId);
                // Both the ElementId and its numeric value are compared with the invalid id before
                // the type is read.
                if (typeId != null && typeId != ElementId.InvalidElementId &&
                    typeKey != RevitIdentity.ElementIdValue(ElementId.InvalidElementId))
                {
                    IList<ExtractedParameter> typeParameters;
                    // A type whose element cannot be found is cached as an empty list so it is not
                    // looked up again.
                    if (!typeParameterCache.TryGetValue(typeKey, out typeParameters))
                    {
                        var type = document.GetElement(typeId);
                        typeParameters = type == null ? new List<ExtractedParameter>() : ExtractParameters(document, type, ParameterScope.Type, categoryId, typeKey, descriptors);
                        typeParameterCache[typeKey] = typeParameters;
                    }
                    // Values and descriptors are shared across instances of one type, but each
                    // instance's own category is still registered on the descriptor.
                    foreach (var shared in typeParameters)
                    {
                        record.Values[shared.Descriptor.StableKey] = shared.Value;
                        Register(descriptors, shared.Descriptor, categoryId);
                    }
                }
                snapshot.Elements.Add(record);
            }
            snapshot.SelectionFingerprint = FilterEngine.CreateSelectionFingerprint(snapshot.Elements);
            // Categories are grouped by id and name together, then sorted by name ignoring case in
            // the current culture.
            snapshot.Categories = snapshot.Elements.GroupBy(item => new { item.CategoryId, item.CategoryName })
                .Select(group => new CategoryDescriptor { Id = group.Key.CategoryId, Name = group.Key.CategoryName, Count = group.Count() })
                .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Labels must be finalized before sorting, since the parameter list is ordered by
            // DisplayLabel.
            FinalizeDescriptorLabels(descriptors.Values);
            snapshot.Parameters = descriptors.Values.OrderBy(item => item.DisplayLabel, StringComparer.CurrentCultureIgnoreCase).ToList();
            return snapshot;
        }

        /// <summary>
        /// Reads an element's parameters in the given scope and adds each value to the record and
        /// each descriptor to the shared dictionary.
        /// </summary>
        private static void AddParameters(Document document, Element owner, ParameterScope scope, long categoryId,
            ElementRecord record, IDictionary<string, ParameterDescriptor> descriptors)
        {
            var ownerTypeId = owner.GetTypeId();
            // For an instance that has a type, the type's id is used as owner scope, so local
            // parameters on instances of one type share a key; otherwise the element's own id is
            // used.
            long ownerScopeId = scope == ParameterScope.Instance && ownerTypeId != null && ownerTypeId != ElementId.InvalidElementId
                ? RevitIdentity.ElementIdValue(ownerTypeId) : RevitIdentity.ElementIdValue(owner.Id);
            foreach (var item in ExtractParameters(document, owner, scope, categoryId, ownerScopeId, descriptors))
            {
                record.Values[item.Descriptor.StableKey] = item.Value;
                Register(descriptors, item.Descriptor, categoryId);
            }
        }

        /// <summary>
        /// Returns one entry per readable parameter, reusing a known descriptor when its key
        /// already exists and otherwise creating a new one that is not yet registered; registering
        /// is left to the caller.
        /// </summary>
        private static IList<ExtractedParameter> ExtractParameters(Document document, Element owner,
            ParameterScope scope, long categoryId, long ownerScopeId, IDictionary<string, ParameterDescriptor> known)
        {
            var result = new List<ExtractedParameter>();
            var parameters = owner.Parameters;
            if (parameters == null) return result;
            foreach (Parameter parameter in parameters)
            {
                // Parameters without a definition or with no storage are skipped, and any
                // parameter whose reading throws is dropped by the empty catch.
                if (parameter == null || parameter.Definition == null || parameter.StorageType == StorageType.None) continue;
                try
                {
                    var dataType = RevitUnitValueService.GetDataTypeToken(parameter);
                    var kind = GetKind(parameter, dataType);
                    var key = CreateStableKey(document, parameter, scope, categoryId, ownerScopeId, kind, dataType);
                    ParameterDescriptor descriptor;
                    // A new descriptor gets a unit token and numeric tolerance only for numbers;
                    // other kinds get an empty token and zero tolerance.
                    if (!known.TryGetValue(key, out descriptor))
                    {
                        var unitToken = kind == FilterValueKind.Number ? RevitUnitValueService.GetUnitSpecToken(parameter) : string.Empty;
                        descriptor = new ParameterDescriptor
                        {
                            StableKey = key,
                            Label = parameter.Definition.Name ?? "Unnamed parameter",
                            Scope = scope,
                            ValueKind = kind,
                            DataTypeToken = unitToken,
                            NumericToleranceInternal = kind == FilterValueKind.Number ? RevitUnitValueService.GetToleranceInternal(document, parameter, unitToken) : 0d,
                            CategoryIds = new HashSet<long>()
                        };
                    }
                    result.Add(new ExtractedParameter { Descriptor = descriptor, Value = ReadValue(document, parameter, kind) });
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Joins scope prefix, identity, kind and data type with pipes. Negative ids are built-in,
        /// shared parameters use their GUID, ids of parameter elements use DEF, and anything else
        /// falls back to a LOCAL identity from category, owner scope and escaped name. For example,
        /// a built-in instance number parameter with id -5 and data type token "t" gives
        /// "I|BIP:-5|Number|t".
        /// </summary>
        private static string CreateStableKey(Document document, Parameter parameter, ParameterScope scope,
            long categoryId, long ownerScopeId, FilterValueKind kind, string dataType)
        {
            var prefix = scope == ParameterScope.Instance ? "I|" : "T|";
            var id = RevitIdentity.ElementIdValue(parameter.Id);
            string identity;
            if (id < 0) identity = "BIP:" + id;
            else if (parameter.IsShared) identity = "GUID:" + parameter.GUID.ToString("D");
            else if (id > 0 && document.GetElement(parameter.Id) is ParameterElement) identity = "DEF:" + id;
            else identity = "LOCAL:" + categoryId + ":" + ownerScopeId + ":" + Escape(parameter.Definition.Name);
            return prefix + identity + "|" + kind + "|" + (dataType ?? string.Empty);
        }

        /// <summary>
        /// Fills the field matching the storage type plus a display string; Available is set true
        /// for every parameter that reaches here.
        /// </summary>
        private static CapturedValue ReadValue(Document document, Parameter parameter, FilterValueKind kind)
        {
            var value = new CapturedValue { Available = true, Kind = kind };
            if (parameter.StorageType == StorageType.String)
            {
                value.Text = parameter.AsString() ?? string.Empty;
                value.DisplayValue = value.Text;
            }
            else if (parameter.StorageType == StorageType.Double)
            {
                value.Number = parameter.AsDouble();
                // AsValueString gives Revit's formatted text; when it returns null, the raw
                // internal value is written with G17 in the invariant culture so it round-trips.
                value.DisplayValue = parameter.AsValueString() ?? value.Number.ToString("G17", CultureInfo.InvariantCulture);
            }
            else if (parameter.StorageType == StorageType.Integer)
            {
                value.Integer = parameter.AsInteger();
                value.DisplayValue = parameter.AsValueString() ?? value.Integer.ToString(CultureInfo.CurrentCulture);
            }
            else if (parameter.StorageType == StorageType.ElementId)
            {
                var id = parameter.AsElementId();
                var numeric = RevitIdentity.ElementIdValue(id);
                var element = document.GetElement(id);
                // A resolved reference is stored by UniqueId; an unresolved one falls back to its
                // numeric id, so id 42 gives "ID:42" and the display "<unresolved 42>".
                value.StableReference = element != null && element.IsValidObject ? "UID:" + element.UniqueId : "ID:" + numeric.ToString(CultureInfo.InvariantCulture);
                value.DisplayValue = element != null && element.IsValidObject ? GetElementName(element) : "<unresolved " + numeric + ">";
            }
            return value;
        }

        private static FilterValueKind GetKind(Parameter parameter, string dataType)
        {
            if (parameter.StorageType == StorageType.String) return FilterValueKind.Text;
            if (parameter.StorageType == StorageType.Double) return FilterValueKind.Number;
            // Integer parameters whose data type marks them as Yes/No become YesNo; since the
            // caller skips StorageType.None, anything reaching the final return is ElementId
            // storage and becomes Reference.
            if (parameter.StorageType == StorageType.Integer) return RevitUnitValueService.IsYesNo(dataType) ? FilterValueKind.YesNo : FilterValueKind.Integer;
            return FilterValueKind.Reference;
        }

        /// <summary>
        /// The first descriptor stored under a key is kept; later ones with the same key only add
        /// their category id to it.
        /// </summary>
        private static void Register(IDictionary<string, ParameterDescriptor> descriptors, ParameterDescriptor descriptor, long categoryId)
        {
            ParameterDescriptor existing;
            if (!descriptors.TryGetValue(descriptor.StableKey, out existing))
            {
                existing = descriptor;
                descriptors[descriptor.StableKey] = existing;
            }
            existing.CategoryIds.Add(categoryId);
        }

        /// <summary>
        /// Descriptors whose label and scope match, ignoring case, get an identity hint appended.
        /// For example, two instance descriptors labelled "Mark", keyed BIP:-5 and DEF:300, become
        /// "Mark [Instance] - Built-in -5" and "Mark [Instance] - Project 300".
        /// </summary>
        private static void FinalizeDescriptorLabels(IEnumerable<ParameterDescriptor> descriptors)
        {
            foreach (var group in descriptors.GroupBy(item => item.Label + "|" + item.Scope, StringComparer.CurrentCultureIgnoreCase))
            {
                bool ambiguous = group.Count() > 1;
                foreach (var descriptor in group)
                {
                    string scope = descriptor.Scope == ParameterScope.Instance ? "Instance" : "Type";
                    descriptor.DisplayLabel = descriptor.Label + " [" + scope + "]" + (ambiguous ? " - " + IdentityHint(descriptor.StableKey) : string.Empty);
                }
            }
        }

        /// <summary>
        /// Picks the hint from the identity marker found in the key; a shared parameter shows the
        /// first 8 characters of its GUID.
        /// </summary>
        private static string IdentityHint(string key)
        {
            if (key.IndexOf("BIP:", StringComparison.Ordinal) >= 0) return "Built-in " + Between(key, "BIP:");
            if (key.IndexOf("GUID:", StringComparison.Ordinal) >= 0) return "Shared " + Between(key, "GUID:").Substring(0, 8);
            if (key.IndexOf("DEF:", StringComparison.Ordinal) >= 0) return "Project " + Between(key, "DEF:");
            return "Family/local";
        }

        /// <summary>
        /// Returns the text after the first occurrence of the marker up to the next pipe, or to the
        /// end when no pipe follows.
        /// </summary>
        private static string Between(string key, string marker)
        {
            int start = key.IndexOf(marker, StringComparison.Ordinal) + marker.Length;
            int end = key.IndexOf('|', start);
            return end < 0 ? key.Substring(start) : key.Substring(start, end - start);
        }
        /// <summary>
        /// Doubles each pipe, the key's separator character, in a parameter name used in a LOCAL
        /// key.
        /// </summary>
        private static string Escape(string text) { return (text ?? string.Empty).Replace("|", "||"); }
        /// <summary>
        /// Falls back to the runtime type name when the element's name is blank or reading it
        /// throws.
        /// </summary>
        private static string GetElementName(Element element)
        {
            try { return string.IsNullOrWhiteSpace(element.Name) ? element.GetType().Name : element.Name; }
            catch { return element.GetType().Name; }
        }
    }
}
