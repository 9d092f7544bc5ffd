/*
 * Reads a Revit document into a SelectionSnapshot. It picks candidate elements from the selection,
 * the active view or the whole project, and turns each one into an ElementRecord of captured
 * parameter values. It builds one shared ParameterDescriptor per stable key: instance parameters
 * are read per element, and type parameters once per type through a cache. Each element then
 * registers its category on every descriptor it uses. Only after all elements are read are display
 * labels disambiguated and the parameter and category lists sorted.
 */
using System;
using System.Collections;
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
        public static SelectionSnapshot Capture(UIDocument uiDocument)
        {
            // Defaults to capturing only the current selection.
            return Capture(uiDocument, FilterCaptureScope.SelectedElements);
        }

        public static SelectionSnapshot Capture(
            UIDocument uiDocument,
            FilterCaptureScope scope)
        {
            if (uiDocument == null || uiDocument.Document == null)
            {
                throw new InvalidOperationException("Open a Revit document first.");
            }

            Document document = uiDocument.Document;
            // The selection is read for every scope because its fingerprint is recorded as
            // SourceSelectionFingerprint, even when the candidates come from a collector.
            ICollection<ElementId> selected = uiDocument.Selection.GetElementIds();
            // Only the selection scope needs a non-empty selection; the view and project scopes go
            // ahead with nothing selected.
            if (scope == FilterCaptureScope.SelectedElements &&
                (selected == null || selected.Count == 0))
            {
                throw new InvalidOperationException(
                    "The selection is empty. Close and reopen Filter Selection+ " +
                    "to choose a project or view scope.");
            }

            // Stays long.MinValue unless the current-view scope records a view id.
            long capturedViewId = long.MinValue;
            ICollection<ElementId> candidateIds = selected;
            if (scope == FilterCaptureScope.EntireProject)
            {
                using (FilteredElementCollector collector =
                    new FilteredElementCollector(document))
                {
                    // Element types are left out of the candidates; their parameters are reached
                    // through each instance's type id instead.
                    candidateIds = collector.WhereElementIsNotElementType().ToElementIds();
                }
            }
            else if (scope == FilterCaptureScope.CurrentView)
            {
                View view = document.ActiveView;
                // Views that cannot be iterated are rejected here, with a message that names the
                // other scopes.
                if (view == null ||
                    !FilteredElementCollector.IsViewValidForElementIteration(
                        document,
                        view.Id))
                {
                    throw new InvalidOperationException(
                        "The active view cannot be collected. Choose Entire project or open " +
                        "a model view.");
                }

                capturedViewId = RevitIdentity.ElementIdValue(view.Id);
                using (FilteredElementCollector collector =
                    new FilteredElementCollector(document, view.Id))
                {
                    candidateIds = collector.WhereElementIsNotElementType().ToElementIds();
                }
            }

            SelectionSnapshot snapshot = new SelectionSnapshot
            {
                DocumentKey = RevitIdentity.DocumentKey(document),
                CaptureScope = scope,
                CapturedViewId = capturedViewId,
                SourceSelectionFingerprint =
                    RevitIdentity.CurrentSelectionFingerprint(document, selected)
            };
            Dictionary<string, ParameterDescriptor> descriptors =
                new Dictionary<string, ParameterDescriptor>(StringComparer.Ordinal);
            // Type parameters are extracted once per type id, and later elements of the same type
            // reuse that list. Its values and descriptors therefore come from the first element
            // seen with that type, including that element's category id.
            Dictionary<long, IList<ExtractedParameter>> typeCache =
                new Dictionary<long, IList<ExtractedParameter>>();

            // Ordering by id value makes the record order the same on every capture, and with it
            // which element first creates each descriptor.
            foreach (ElementId id in candidateIds.OrderBy(RevitIdentity.ElementIdValue))
            {
                Element element = document.GetElement(id);
                // Ids that no longer resolve, or that resolve to invalid objects, are skipped and
                // get no record.
                if (element == null || !element.IsValidObject)
                {
                    continue;
                }

                // Elements without a category get long.MinValue and the name Uncategorized, and
                // are grouped below as one category.
                long categoryId = element.Category == null
                    ? long.MinValue
                    : RevitIdentity.ElementIdValue(element.Category.Id);
                ElementRecord record = new ElementRecord
                {
                    ElementId = RevitIdentity.ElementIdValue(element.Id),
                    UniqueId = element.UniqueId,
                    CategoryId = categoryId,
                    CategoryName = element.Category == null ? "Uncategorized" : element.Category.Name
                };

                AddParameters(
                    document,
                    element,
                    ParameterScope.Instance,
                    categoryId,
                    record,
                    descriptors);
                ElementId typeId = element.GetTypeId();
                long typeKey = RevitIdentity.ElementIdValue(typeId);
                // Both the ElementId and its numeric value are checked, so an element without a
                // type adds no type parameters.
                if (typeId != null && typeId != ElementId.InvalidElementId &&
                    typeKey != RevitIdentity.ElementIdValue(ElementId.InvalidElementId))
                {
                    IList<ExtractedParameter> typeParams;
                    if (!typeCache.TryGetValue(typeKey, out typeParams))
                    {
                        Element type = document.GetElement(typeId);
                        typeParams = type == null
                            ? new List<ExtractedParameter>()
                            : ExtractParameters(
                                document,
                                type,
                                ParameterScope.Type,
                                categoryId,
                                typeKey,
                                descriptors);
                        typeCache[typeKey] = typeParams;
                    }

                    // Instance and type keys start with different scope tokens, so type values
                    // never overwrite instance values in the record.
                    foreach (ExtractedParameter extracted in typeParams)
                    {
                        record.Values[extracted.Descriptor.StableKey] = extracted.Value;
                        // Cached parameters are registered too, which adds this element's category
                        // to the shared descriptor.
                        Register(descriptors, extracted.Descriptor, categoryId);
                    }
                }

                snapshot.Elements.Add(record);
            }

            // The fingerprint is built from the captured records, so elements skipped above are
            // not part of it.
            snapshot.SelectionFingerprint =
                FilterEngine.CreateSelectionFingerprint(snapshot.Elements);
            snapshot.Categories = snapshot.Elements
                .GroupBy(item => new { item.CategoryId, item.CategoryName })
                .Select(group => new CategoryDescriptor
                {
                    Id = group.Key.CategoryId,
                    Name = group.Key.CategoryName,
                    Count = group.Count()
                })
                .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Labels must be final before this sort, because it orders by DisplayLabel.
            FinalizeDescriptorLabels(descriptors.Values);
            snapshot.Parameters = descriptors.Values
                .OrderBy(item => item.DisplayLabel, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            return snapshot;
        }

        private static void AddParameters(
            Document document,
            Element owner,
            ParameterScope scope,
            long categoryId,
            ElementRecord record,
            IDictionary<string, ParameterDescriptor> descriptors)
        {
            ElementId typeId = owner.GetTypeId();
            // For instance parameters the owner scope is the element's type id, so a local
            // parameter gets one key across all instances of a type. When the element has no type,
            // its own id is used.
            long ownerScopeId = scope == ParameterScope.Instance &&
                typeId != null && typeId != ElementId.InvalidElementId
                    ? RevitIdentity.ElementIdValue(typeId)
                    : RevitIdentity.ElementIdValue(owner.Id);
            foreach (ExtractedParameter extracted in ExtractParameters(
                document,
                owner,
                scope,
                categoryId,
                ownerScopeId,
                descriptors))
            {
                record.Values[extracted.Descriptor.StableKey] = extracted.Value;
                Register(descriptors, extracted.Descriptor, categoryId);
            }
        }

        private static IList<ExtractedParameter> ExtractParameters(
            Document document,
            Element owner,
            ParameterScope scope,
            long categoryId,
            long ownerScopeId,
            IDictionary<string, ParameterDescriptor> known)
        {
            // Returns one entry per readable parameter but adds nothing to known; descriptors
            // enter the dictionary only through Register.
            List<ExtractedParameter> result = new List<ExtractedParameter>();
            ParameterSet parameters = owner.Parameters;
            if (parameters == null)
            {
                return result;
            }

            foreach (Parameter parameter in parameters)
            {
                // Parameters without a definition or with no storage are skipped.
                if (parameter == null || parameter.Definition == null ||
                    parameter.StorageType == StorageType.None)
                {
                    continue;
                }

                // An exception while reading one parameter drops only that parameter, and the loop
                // goes on.
                try
                {
                    string dataType = RevitUnitValueService.GetDataTypeToken(parameter);
                    FilterValueKind kind = GetKind(parameter, dataType);
                    string key = CreateStableKey(
                        document,
                        parameter,
                        scope,
                        categoryId,
                        ownerScopeId,
                        kind,
                        dataType);
                    ParameterDescriptor descriptor;
                    // An existing descriptor for the key is reused, so every record and the final
                    // list share one object per key.
                    if (!known.TryGetValue(key, out descriptor))
                    {
                        // Only numeric parameters get a unit spec token and a tolerance; other
                        // kinds store an empty token and zero. The token stored here is not the
                        // data type token used in the key.
                        string unitSpec = kind == FilterValueKind.Number
                            ? RevitUnitValueService.GetUnitSpecToken(parameter)
                            : string.Empty;
                        descriptor = new ParameterDescriptor
                        {
                            StableKey = key,
                            Label = parameter.Definition.Name ?? "Unnamed parameter",
                            Scope = scope,
                            ValueKind = kind,
                            DataTypeToken = unitSpec,
                            NumericToleranceInternal = kind == FilterValueKind.Number
                                ? RevitUnitValueService.GetToleranceInternal(
                                    document,
                                    parameter,
                                    unitSpec)
                                : 0,
                            CategoryIds = new HashSet<long>()
                        };
                    }

                    result.Add(new ExtractedParameter
                    {
                        Descriptor = descriptor,
                        Value = ReadValue(document, parameter, kind)
                    });
                }
                catch
                {
                    // Skip a parameter that cannot be read.
                }
            }

            return result;
        }

        /// <summary>
        /// Builds "scope|identity|kind|dataType". Negative parameter ids count as built-in; after
        /// that come shared GUIDs, then project parameter elements, and anything else is local to
        /// its category, owner scope and name. An instance built-in parameter with id -5, kind
        /// Number and data type "t" gives "I|BIP:-5|Number|t".
        /// </summary>
        private static string CreateStableKey(
            Document document,
            Parameter parameter,
            ParameterScope scope,
            long categoryId,
            long ownerScopeId,
            FilterValueKind kind,
            string dataType)
        {
            string scopeToken = scope == ParameterScope.Instance ? "I|" : "T|";
            long parameterValue = RevitIdentity.ElementIdValue(parameter.Id);
            string identityToken;
            if (parameterValue < 0)
            {
                identityToken = "BIP:" + parameterValue;
            }
            else if (parameter.IsShared)
            {
                identityToken = "GUID:" + parameter.GUID.ToString("D");
            }
            else if (parameterValue > 0 && document.GetElement(parameter.Id) is ParameterElement)
            {
                identityToken = "DEF:" + parameterValue;
            }
            else
            {
                // Two local parameters with the same name stay apart when they belong to different
                // categories or owner scopes.
                identityToken = "LOCAL:" + categoryId + ":" +
                    ownerScopeId + ":" +
                    Escape(parameter.Definition.Name);
            }

            return scopeToken + identityToken + "|" + kind + "|" + (dataType ?? string.Empty);
        }

        private static CapturedValue ReadValue(
            Document document,
            Parameter parameter,
            FilterValueKind kind)
        {
            // Every value returned is marked available, and only the field matching the storage
            // type is filled; YesNo values are held in Integer.
            CapturedValue value = new CapturedValue { Available = true, Kind = kind };
            if (parameter.StorageType == StorageType.String)
            {
                value.Text = parameter.AsString() ?? string.Empty;
                value.DisplayValue = value.Text;
            }
            else if (parameter.StorageType == StorageType.Double)
            {
                // Number keeps the raw internal value, separate from the display string.
                value.Number = parameter.AsDouble();
                // AsValueString follows the document's units; the G17 fallback keeps full double
                // zalnetra in an invariant format.
                value.DisplayValue = parameter.AsValueString() ??
                    value.Number.ToString("G17", CultureInfo.InvariantCulture);
            }
            else if (parameter.StorageType == StorageType.Integer)
            {
                value.Integer = parameter.AsInteger();
                value.DisplayValue = parameter.AsValueString() ??
                    value.Integer.ToString(CultureInfo.CurrentCulture);
            }
            else if (parameter.StorageType == StorageType.ElementId)
            {
                ElementId id = parameter.AsElementId();
                long idValue = RevitIdentity.ElementIdValue(id);
                Element element = document.GetElement(id);
                // A reference that resolves is stored by UniqueId, otherwise by its numeric id, so
                // the two forms carry different prefixes.
                value.StableReference = element != null && element.IsValidObject
                    ? "UID:" + element.UniqueId
                    : "ID:" + idValue.ToString(CultureInfo.InvariantCulture);
                value.DisplayValue = element != null && element.IsValidObject
                    ? GetElementName(element)
                    : "<unresolved " + idValue + ">";
            }

            return value;
        }

        /// <summary>
        /// Reference is the fallback, reached only by ElementId storage, since parameters with no
        /// storage are filtered out before this call.
        /// </summary>
        private static FilterValueKind GetKind(Parameter parameter, string dataType)
        {
            if (parameter.StorageType == StorageType.String) 
                return FilterValueKind.Text;
            if (parameter.StorageType == StorageType.Double) 
                return FilterValueKind.Number;
            if (parameter.StorageType == StorageType.Integer)
                return RevitUnitValueService.IsYesNo(dataType)
                    ? FilterValueKind.YesNo
                    : FilterValueKind.Integer;
            return FilterValueKind.Reference;
        }

        private static void Register(
            IDictionary<string, ParameterDescriptor> descriptors,
            ParameterDescriptor descriptor,
            long categoryId)
        {
            ParameterDescriptor existing;
            // The first descriptor stored for a key wins; later ones with the same key only add
            // their category to it.
            if (!descriptors.TryGetValue(descriptor.StableKey, out existing))
            {
                existing = descriptor;
                descriptors[descriptor.StableKey] = descriptor;
            }

            existing.CategoryIds.Add(categoryId);
        }

        private static void FinalizeDescriptorLabels(IEnumerable<ParameterDescriptor> descriptors)
        {
            // Descriptors are grouped by label and scope, ignoring case, and every member of a
            // group with more than one entry gets an identity hint. Two instance parameters named
            // Mark, one built-in with id -5 and one project parameter 42, become "Mark [Instance]
            // - Built-in -5" and "Mark [Instance] - Project 42".
            foreach (IGrouping<string, ParameterDescriptor> group in descriptors.GroupBy(
                item => item.Label + "|" + item.Scope,
                StringComparer.CurrentCultureIgnoreCase))
            {
                bool ambiguous = group.Count() > 1;
                foreach (ParameterDescriptor item in group)
                {
                    string scope = item.Scope == ParameterScope.Instance
                        ? "Instance"
                        : "Type";
                    item.DisplayLabel = item.Label + " [" + scope + "]" +
                        (ambiguous ? " - " + IdentityHint(item.StableKey) : string.Empty);
                }
            }
        }

        /// <summary>
        /// Searches the key for each marker in turn. Shared hints keep only the first 8 characters
        /// of the GUID, which in D format is its first group.
        /// </summary>
        private static string IdentityHint(string key)
        {
            if (key.IndexOf("BIP:", StringComparison.Ordinal) >= 0)
            {
                return "Built-in " + Between(key, "BIP:");
            }
            if (key.IndexOf("GUID:", StringComparison.Ordinal) >= 0)
            {
                return "Shared " + Between(key, "GUID:").Substring(0, 8);
            }
            if (key.IndexOf("DEF:", StringComparison.Ordinal) >= 0)
            {
                return "Project " + Between(key, "DEF:");
            }
            return "Family/local";
        }

        private static string Between(string key, string marker)
        {
            // Takes the text after the marker up to the next pipe, or to the end; in
            // "I|DEF:42|Text|" the DEF: marker yields "42".
            int start = key.IndexOf(marker, StringComparison.Ordinal) + marker.Length;
            int end = key.IndexOf('|', start);
            return end < 0 ? key.Substring(start) : key.Substring(start, end - start);
        }

        private static string Escape(string text)
        {
            // Pipes in a name are doubled before the name goes into a key.
            return (text ?? string.Empty).Replace("|", "||");
        }

        private static string GetElementName(Element element)
        {
            // Blank names and names that throw both fall back to the runtime type name.
            try
            {
                return string.IsNullOrWhiteSpace(element.Name)
                    ? element.GetType().Name
                    : element.Name;
            }
            catch
            {
                return element.GetType().Name;
            }
        }

        /// <summary>
        /// Pairs a descriptor with the value read for one element; the same descriptor may appear
        /// in many pairs.
        /// </summary>
        private sealed class ExtractedParameter
        {
            public ParameterDescriptor Descriptor { get; set; }
            public CapturedValue Value { get; set; }
        }
    }
}
