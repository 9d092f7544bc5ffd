/*
 * Visits every non-type element of one category in short, time-boxed steps, running in one of two
 * modes. Discovery fills Catalog with every parameter that elements, their types and the project
 * bindings offer. Otherwise it reads each element's membership value and, when that matches a
 * known batch number, records the element's chosen instance and type values in Pieces. Parameters
 * are keyed as "I:" or "T:" plus a shared GUID or element id. Type values are read once per type
 * and cached. The caller builds the scan, calls Step until it returns true, then reads Catalog or
 * Fields, or Pieces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.JalveLio.ProductionBatches
{
    /// <summary>
    /// Id is the category's integer id as text, produced by Key; ToString returns Name so the
    /// object displays as its name wherever it is rendered as text.
    /// </summary>
    internal sealed class BatchCategory
    {
        internal readonly string Id, Name;
        internal BatchCategory(string id, string name) { Id = id; Name = name; }
        public override string ToString() { return Name; }
    }

    internal sealed class BatchScan : IBatchScan
    {
        /// <summary>
        /// Collected once in the constructor, so elements added later are not visited; index is the
        /// position that carries over between Step calls.
        /// </summary>
        private readonly IList<ElementId> ids;
        private readonly BatchSettings settings;
        private readonly HashSet<string> batchNumbers;
        /// <summary>
        /// Only keys in instanceKeys or typeKeys are read from elements or types; materialModelKeys
        /// holds the physical keys that also get an "M:" material-model entry.
        /// </summary>
        private readonly HashSet<string> instanceKeys, typeKeys, materialModelKeys;
        /// <summary>
        /// Cache of type values per type id; InvalidElementId maps to an empty dictionary, so
        /// elements without a type cost one lookup.
        /// </summary>
        private readonly Dictionary<ElementId, Dictionary<string, BatchValue>> types =
            new Dictionary<ElementId, Dictionary<string, BatchValue>>();
        private readonly HashSet<ElementId> describedTypes = new HashSet<ElementId>();
        private int index;
        internal readonly bool Discover;
        internal int Visited { get { return index; } }
        internal int Total { get { return ids.Count; } }
        internal readonly Dictionary<string, List<BatchPiece>> Pieces =
            new Dictionary<string, List<BatchPiece>>(StringComparer.Ordinal);
        internal readonly Dictionary<string, BatchField> Catalog =
            new Dictionary<string, BatchField>(StringComparer.Ordinal);

        internal BatchScan(Document document, BatchSettings settings,
            IEnumerable<ProductionBatch> batches, bool discover,
            IEnumerable<BatchField> additionalFields = null)
        {
            this.settings = settings;
            Discover = discover;
            // Category must be an integer string; int.Parse throws on anything else, before any
            // element is collected.
            ElementId category = NewId(settings.Category);
            using (FilteredElementCollector collector = new FilteredElementCollector(document)) {
                ids = collector.WherePasses(new ElementCategoryFilter(category)).WhereElementIsNotElementType().ToElementIds().ToList();
            }
            batchNumbers = new HashSet<string>(batches.Select(b => b.Number), StringComparer.Ordinal);
            // The keys to read come from the settings, any additional fields, and the fields of
            // issued batches whose issue settings have the same membership as these settings.
            List<string> keys = settings.Fields().Concat(additionalFields ?? Enumerable.Empty<BatchField>()).Concat(batches
                .Where(b => b.Issue != null && settings.SameMembership(b.Issue.Settings))
                .SelectMany(b => b.Issue.Settings.Fields())).Select(f => f.Key).ToList();
            if (settings.Membership != null) keys.Add(settings.Membership.Key);
            // Each "M:" key is mapped to a physical key and added to the list, so the "I:" or "T:"
            // sets below include it and Values can attach a material model to it.
            materialModelKeys = new HashSet<string>(keys.Where(k => k.StartsWith("M:", StringComparison.Ordinal))
                .Select(BatchInfo.PhysicalKey), StringComparer.Ordinal);
            keys.AddRange(materialModelKeys);
            instanceKeys = new HashSet<string>(keys.Where(k => k.StartsWith("I:", StringComparison.Ordinal)), StringComparer.Ordinal);
            typeKeys = new HashSet<string>(keys.Where(k => k.StartsWith("T:", StringComparison.Ordinal)), StringComparer.Ordinal);
            if (discover) ReadProjectBindings(document, category);
        }
        public string Status {
            get { return string.Format("{0} · {1:N0} / {2:N0} elements",
                Discover ? "Finding parameters" : "Reading batch membership", Visited, Total); }
        }
        /// <summary>
        /// Each call processes at least one element, then stops once 24 ms have passed, so a caller
        /// can run it repeatedly without long pauses; it returns true when every id has been
        /// visited.
        /// </summary>
        public bool Step(Document document)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (index < ids.Count) {
                // The index advances before the null check, so deleted elements are counted as
                // visited and skipped.
                Element item = document.GetElement(ids[index++]);
                if (item != null) {
                    ElementId typeId = item.GetTypeId();
                    if (Discover) {
                        Describe(item, false);
                        // HashSet.Add returns false for a type already seen, so each type is
                        // described once however many instances share it.
                        if (typeId != ElementId.InvalidElementId && describedTypes.Add(typeId)) Describe(document.GetElement(typeId), true);
                    } else ReadPiece(document, item, typeId);
                }
                if (clock.ElapsedMilliseconds >= 24) break;
            }
            return index == ids.Count;
        }
        private void ReadPiece(Document document, Element item, ElementId typeId)
        {
            // With no batch numbers nothing can match, so the step only advances the cursor.
            if (batchNumbers.Count == 0) return;
            string membershipKey = settings.Membership.Key;
            BatchValue membership;
            if (membershipKey.StartsWith("T:", StringComparison.Ordinal))
                TypeValues(document, typeId).TryGetValue(membershipKey, out membership);
            else {
                // The first instance parameter whose key equals the membership key is used; a
                // parameter without a value counts as no membership.
                Parameter p = item.Parameters.Cast<Parameter>().FirstOrDefault(x => ParameterKey(x, false) == membershipKey);
                membership = p == null || !p.HasValue ? null : ReadValue(p);
            }
            if (membership == null) return;
            // Membership text is trimmed and compared ordinally, e.g. " B12 " matches batch "B12"
            // but "b12" does not.
            string number = membership.Text.Trim();
            if (!batchNumbers.Contains(number)) return;
            Dictionary<string, BatchValue> values = Values(item, false, instanceKeys);
            // Instance keys begin "I:" and type keys "T:", so adding the type values to the
            // instance dictionary does not clash on those keys.
            foreach (KeyValuePair<string, BatchValue> pair in TypeValues(document, typeId)) values.Add(pair.Key, pair.Value);
            List<BatchPiece> list;
            if (!Pieces.TryGetValue(number, out list)) Pieces.Add(number, list = new List<BatchPiece>());
            list.Add(new BatchPiece(item.UniqueId, Key(item.Id), values));
        }
        private Dictionary<string, BatchValue> TypeValues(Document document, ElementId id)
        {
            Dictionary<string, BatchValue> values;
            if (types.TryGetValue(id, out values)) return values;
            // With no type keys, or no valid type, the cached result is an empty dictionary.
            Element item = typeKeys.Count == 0 || id == ElementId.InvalidElementId ? null : document.GetElement(id);
            values = Values(item, true, typeKeys);
            types.Add(id, values);
            return values;
        }

        /// <summary>
        /// Every document category is listed, sorted by name case-insensitively in the current
        /// culture.
        /// </summary>
        internal static BatchCategory[] Categories(Document document)
        {
            return document.Settings.Categories.Cast<Category>()
                .Select(c => new BatchCategory(Key(c.Id), c.Name))
                .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }

        /// <summary>
        /// Labels shared by several keys (case-insensitive) get the key without its prefix
        /// appended, e.g. two "Mark [Instance]" fields keyed I:101 and I:202 become "Mark
        /// [Instance] · 101" and "Mark [Instance] · 202".
        /// </summary>
        internal BatchField[] Fields()
        {
            return Catalog.Values.GroupBy(f => f.Label, StringComparer.CurrentCultureIgnoreCase)
                .SelectMany(group => group.Count() == 1 ? group : group.Select(f =>
                    new BatchField(f.Key, f.Label + " · " + f.Key.Substring(2))))
                .OrderBy(f => f.Label, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }
        /// <summary>
        /// The first label seen for a key is kept; parameters with no definition or no storage type
        /// are skipped.
        /// </summary>
        private void Describe(Element item, bool isType)
        {
            if (item == null) return;
            foreach (Parameter p in item.Parameters) {
                if (p.Definition == null || p.StorageType == StorageType.None) continue;
                string key = ParameterKey(p, isType);
                if (!Catalog.ContainsKey(key)) Catalog.Add(key, new BatchField(key, Label(p.Definition.Name, isType)));
            }
        }
        /// <summary>
        /// Adds project parameters bound to the scanned category to the catalog directly from the
        /// bindings; shared ones are keyed by GUID exactly as ParameterKey keys them on elements,
        /// so both routes give the same entry.
        /// </summary>
        private void ReadProjectBindings(Document document, ElementId category)
        {
            if (document.IsFamilyDocument) return;
            DefinitionBindingMapIterator it = document.ParameterBindings.ForwardIterator();
            while (it.MoveNext()) {
                ElementBinding binding = it.Current as ElementBinding;
                InternalDefinition def = it.Key as InternalDefinition;
                if (def == null || binding == null ||
                    !binding.Categories.Cast<Category>().Any(c => c.Id == category)) continue;
                bool isType = binding is TypeBinding;
                SharedParameterElement shared = document.GetElement(def.Id) as SharedParameterElement;
                string key = FieldKey(isType, shared == null ? Key(def.Id) : shared.GuidValue.ToString("D"));
                if (!Catalog.ContainsKey(key)) Catalog.Add(key, new BatchField(key, Label(def.Name, isType)));
            }
        }

        /// <summary>
        /// For each wanted key only the first parameter with a value is read; an empty dictionary
        /// is returned for a null item or an empty key set.
        /// </summary>
        private Dictionary<string, BatchValue> Values(Element item, bool isType, HashSet<string> keys)
        {
            Dictionary<string, BatchValue> values = new Dictionary<string, BatchValue>(StringComparer.Ordinal);
            if (item == null || keys.Count == 0) return values;
            foreach (Parameter p in item.Parameters) {
                string key = ParameterKey(p, isType);
                if (!keys.Contains(key) || values.ContainsKey(key) || !p.HasValue) continue;
                BatchValue value = ReadValue(p);
                if (value != null) values.Add(key, value);
                // The material model is looked up even when ReadValue gave null, and is stored
                // under "M:" plus the physical key as a string value.
                if (materialModelKeys.Contains(key)) {
                    string model = RevitBatchCoding.MaterialModel(item.Document, p);
                    if (!string.IsNullOrWhiteSpace(model))
                        values["M:" + key] = new BatchValue(model, "s:" + model, null);
                }
            }
            return values;
        }

        /// <summary>
        /// Returns display text, an identity string prefixed "s:", "n:" or "e:", and a number for
        /// numeric storage; blank strings, invalid element ids and other storage types give null.
        /// </summary>
        internal static BatchValue ReadValue(Parameter parameter)
        {
            switch (parameter.StorageType) {
            case StorageType.String: {
                string text = parameter.AsString();
                return string.IsNullOrWhiteSpace(text) ? null : new BatchValue(text, "s:" + text, null);
            }
            case StorageType.Integer: {
                // Integers take the double path, so 3 gives identity "n:3".
                int number = parameter.AsInteger(); return Numeric(parameter, number);
            }
            case StorageType.Double: return Numeric(parameter, parameter.AsDouble());
            case StorageType.ElementId: {
                ElementId id = parameter.AsElementId();
                if (id == ElementId.InvalidElementId) return null;
                string display = parameter.AsValueString();
                // Without formatted text the display falls back to the target element's name, or
                // to its integer id when the element cannot be found.
                if (string.IsNullOrEmpty(display)) {
                    Element target = parameter.Element.Document.GetElement(id);
                    display = target == null ? Key(id) : target.Name;
                }
                return new BatchValue(display, "e:" + Key(id), null);
            }
            default: return null;
            }
        }
        private static BatchValue Numeric(Parameter p, double number)
        {
            // Round-trip formatting in the invariant culture keeps the identity stable, e.g. 0.1
            // gives "n:0.1"; the display uses the formatted text and falls back to this exact
            // form.
            string exact = number.ToString("R", CultureInfo.InvariantCulture);
            return new BatchValue(p.AsValueString() ?? exact, "n:" + exact, number);
        }
        internal static string ParameterKey(Parameter p, bool isType)
        {
            // Shared parameters are keyed by GUID in "D" format and others by their element id,
            // e.g. "T:" plus a GUID for a shared type parameter.
            return FieldKey(isType, p.IsShared ? p.GUID.ToString("D") : Key(p.Id));
        }
        private static string FieldKey(bool isType, string id)
        {
            return (isType ? "T:" : "I:") + id;
        }
        private static string Label(string name, bool isType) { return name + (isType ? " [Type]" : " [Instance]"); }
        private static string Key(ElementId id) { return id.IntegerValue.ToString(CultureInfo.InvariantCulture); }
        private static ElementId NewId(string value)
        {
            return new ElementId(int.Parse(value, CultureInfo.InvariantCulture));
        }

    }
}
