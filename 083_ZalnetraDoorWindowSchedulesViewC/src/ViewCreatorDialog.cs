/*
 * Reads the project's view family types, view templates and door/window family types once into an
 * in-memory catalog. It also gathers door/window family types from placed instances.
 * RevitViewCatalog.Read fills and sorts the lists. Resolve and ReplaceUnavailableChoices then
 * match saved portable choices against those lists by case-insensitive name, and accept only an
 * exact single match. CollectUsedTypes and SelectedTypes group door/window instances by family
 * symbol into SelectedOpeningType rows, each labelled by category and by whether it is hosted in a
 * curtain wall. ReadNameParameters has to run before ReplaceUnavailableChoices. Otherwise
 * NameParameters is empty and every saved name parameter falls back to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    /// <summary>Selected door or window <see cref="FamilySymbol"/> shared by every matching instance.</summary>
    internal sealed class SelectedOpeningType
    {
        internal ElementId SymbolId;
        internal string SourceUniqueId;
        internal ElementId RepresentativeId;
        /// <summary>
        /// Number of instances grouped under this row. SelectedTypes never sets it, so rows built
        /// there keep 0.
        /// </summary>
        internal int InstanceCount;
        internal PortableTypeIdentity Identity;
        internal PortableTypeChoices Choices;
        /// <summary>
        /// Either "Doors" or "Windows", optionally prefixed with "Curtain Wall ". For example, a
        /// door in a curtain panel gives "Curtain Wall Doors".
        /// </summary>
        internal string ViewCategory;
        /// <summary>
        /// One entry per host-pure view category for the same symbol. Only CollectUsedTypes fills
        /// it; rows from SelectedTypes leave it null.
        /// </summary>
        internal List<SelectedOpeningType> CategoryOutputs;

        /// <summary>
        /// Needs Identity to be set, because the picker text comes from its Label.
        /// </summary>
        public override string ToString() { return Identity.Label; }
    }
    /// <summary>App-owned project View Family Type option for the picker.</summary>
    internal sealed class ViewTypeOption
    {
        internal ElementId Id;
        internal string Family;
        internal string Name;
        /// <summary>
        /// Kept as the enum value so that CompatibleTemplates can narrow templates to the matching
        /// view type.
        /// </summary>
        internal ViewFamily ViewFamily;

        /// <summary>
        /// Family holds the ViewFamily enum name, so a floor plan type named "Level Plan" shows as
        /// "FloorPlan | Level Plan".
        /// </summary>
        public override string ToString() { return Family + " | " + Name; }
    }
    /// <summary>App-owned project View Template option for the picker.</summary>
    internal sealed class TemplateOption
    {
        internal ElementId Id;
        internal string Name;
        internal ViewType ViewType;

        public override string ToString() { return Name; }
    }
    /// <summary>Resolved view preset against current project inventory.</summary>
    internal sealed class ChoiceResolution
    {
        /// <summary>
        /// False when the choice is null or disabled; Resolve then fills nothing else.
        /// </summary>
        internal bool Enabled;
        internal ViewTypeOption ViewType;
        internal TemplateOption Template;
        /// <summary>
        /// Non-null means resolution stopped at this step, and any later fields stay unset.
        /// </summary>
        internal string Problem;
        /// <summary>
        /// True when both family and type are blank, so the caller must supply a view type for the
        /// category itself.
        /// </summary>
        internal bool NeedsCategoryType;
    }
    /// <summary>
    /// Reads already-loaded project inventory once, keeps the three output kinds
    /// separate, and resolves only exact selected family types that exist.
    /// </summary>
    internal sealed class RevitViewCatalog
    {
        /// <summary>
        /// Each ViewFamilyType lands in at most one of the three type lists, because Compatible
        /// maps every family to a single kind.
        /// </summary>
        internal readonly List<ViewTypeOption> PlanTypes = new List<ViewTypeOption>();
        internal readonly List<ViewTypeOption> ElevationTypes = new List<ViewTypeOption>();
        internal readonly List<ViewTypeOption> SectionTypes = new List<ViewTypeOption>();
        internal readonly List<TemplateOption> Templates = new List<TemplateOption>();
        internal readonly List<TypeParameterOption> NameParameters =
            new List<TypeParameterOption>();
        /// <summary>
        /// Counts family symbols, not instances, per PortableTypeIdentity key. A count above 1
        /// means two symbols share the same category, family and type names.
        /// </summary>
        internal readonly Dictionary<string,int> OpeningTypeCounts =
            new Dictionary<string,int>(StringComparer.Ordinal);
        /// <summary>
        /// Replaces any earlier parameter list rather than appending to it.
        /// </summary>
        internal void ReadNameParameters(
            Document document, IEnumerable<SelectedOpeningType> selected)
        {
            NameParameters.Clear();
            NameParameters.AddRange(TypeNamingParameters.Read(document, selected));
        }

        internal static RevitViewCatalog Read(Document document)
        {
            RevitViewCatalog catalog = new RevitViewCatalog();
            foreach (ViewFamilyType type in new FilteredElementCollector(document)
                .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>())
            {
                ViewTypeOption option = new ViewTypeOption {
                    Id = type.Id, Family = type.ViewFamily.ToString(),
                    Name = type.Name, ViewFamily = type.ViewFamily
                };
                // Families outside plan, elevation and section, such as 3D views, are not added to
                // any list.
                if (Compatible(RequestedViewKind.Plan, type.ViewFamily))
                    catalog.PlanTypes.Add(option);
                if (Compatible(RequestedViewKind.Elevation, type.ViewFamily))
                    catalog.ElevationTypes.Add(option);
                if (Compatible(RequestedViewKind.Section, type.ViewFamily))
                    catalog.SectionTypes.Add(option);
            }
            // Templates of every view type are kept here; filtering by kind happens later in
            // CompatibleTemplates.
            foreach (View view in new FilteredElementCollector(document)
                .OfClass(typeof(View)).Cast<View>())
                if (view.IsTemplate)
                    catalog.Templates.Add(new TemplateOption {
                        Id = view.Id, Name = view.Name, ViewType = view.ViewType
                    });
            foreach (FamilySymbol symbol in new FilteredElementCollector(document)
                .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>())
            {
                // Symbols with no category or no family cannot form an identity key, so they are
                // skipped.
                if (symbol.Category == null || symbol.Family == null) continue;
                string category = symbol.Category.Id.ValueCompat() ==
                    (int)BuiltInCategory.OST_Doors ? "Doors" :
                    symbol.Category.Id.ValueCompat() ==
                    (int)BuiltInCategory.OST_Windows ? "Windows" : null;
                if (category == null) continue;
                string key = new PortableTypeIdentity {
                    Category = category, Family = symbol.Family.Name,
                    Type = symbol.Name }.Key;
                // The first symbol with a key stores 1 and each repeat adds one, so duplicates
                // show up as counts of 2 or more.
                catalog.OpeningTypeCounts[key] =
                    catalog.OpeningTypeCounts.ContainsKey(key) ?
                    catalog.OpeningTypeCounts[key] + 1 : 1;
            }
            // Orders by family name, then by type name, ignoring case under the current culture.
            Comparison<ViewTypeOption> byName = (a, b) => {
                int family = string.Compare(a.Family, b.Family,
                    StringComparison.CurrentCultureIgnoreCase);
                return family == 0 ? string.Compare(a.Name, b.Name,
                    StringComparison.CurrentCultureIgnoreCase) : family;
            };
            catalog.PlanTypes.Sort(byName);
            catalog.ElevationTypes.Sort(byName);
            catalog.SectionTypes.Sort(byName);
            catalog.Templates.Sort((a, b) =>
                string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            return catalog;
        }

        /// <summary>
        /// Any kind other than Elevation or Plan returns the section list.
        /// </summary>
        internal IList<ViewTypeOption> Types(RequestedViewKind kind)
        {
            if (kind == RequestedViewKind.Elevation) return ElevationTypes;
            if (kind == RequestedViewKind.Plan) return PlanTypes;
            return SectionTypes;
        }
        /// <summary>
        /// First keeps templates whose view type suits the kind. When a type is given, it narrows
        /// further to that type's family: for kind Plan with a StructuralPlan type, only
        /// EngineeringPlan templates remain.
        /// </summary>
        internal IList<TemplateOption> CompatibleTemplates(
            RequestedViewKind kind, ViewTypeOption type = null)
        {
            return Templates.Where(item => CompatibleTemplate(kind, item.ViewType) &&
                (type == null || (type.ViewFamily == ViewFamily.FloorPlan
                    ? item.ViewType == ViewType.FloorPlan
                    : type.ViewFamily == ViewFamily.StructuralPlan
                    ? item.ViewType == ViewType.EngineeringPlan
                    : type.ViewFamily == ViewFamily.Elevation
                    ? item.ViewType == ViewType.Elevation
                    : item.ViewType == ViewType.Section))).ToList();
        }
        /// <summary>
        /// Matches family and type names case-insensitively within the kind's list only. For
        /// example, two FloorPlan types named "Level Plan" give Problem "Ambiguous project View
        /// Family Type: FloorPlan | Level Plan" and leave ViewType null.
        /// </summary>
        internal ChoiceResolution Resolve(RequestedViewKind kind,
            PortableViewChoice choice)
        {
            ChoiceResolution resolution = new ChoiceResolution {
                Enabled = choice != null && choice.Enabled };
            if (!resolution.Enabled) return resolution;
            List<ViewTypeOption> matchingTypes = Types(kind).Where(item =>
                string.Equals(item.Family, choice.ViewFamily,
                    StringComparison.OrdinalIgnoreCase) &&
                string.Equals(item.Name, choice.ViewType,
                    StringComparison.OrdinalIgnoreCase)).ToList();
            // Only the case where both names are blank is the category default. If just one is
            // blank, no listed type can match it, so the result is a "Missing" problem.
            bool categoryDefault = string.IsNullOrWhiteSpace(choice.ViewFamily) &&
                string.IsNullOrWhiteSpace(choice.ViewType);
            if (categoryDefault) resolution.NeedsCategoryType = true;
            else if (matchingTypes.Count != 1) {
                resolution.Problem = (matchingTypes.Count == 0
                    ? "Missing project View Family Type: "
                    : "Ambiguous project View Family Type: ") +
                    choice.ViewFamily + " | " + choice.ViewType;
                return resolution;
            }
            // With the category default, ViewType stays null alongside NeedsCategoryType.
            if (!categoryDefault)
                resolution.ViewType = matchingTypes[0];
            // The template is optional; a blank name leaves Template null without any problem.
            if (!string.IsNullOrWhiteSpace(choice.Template))
            {
                // Template names are matched across all templates, whatever their view type.
                List<TemplateOption> matchingTemplates = Templates.Where(item =>
                    string.Equals(item.Name, choice.Template,
                        StringComparison.OrdinalIgnoreCase)).ToList();
                if (matchingTemplates.Count != 1) {
                    resolution.Problem = (matchingTemplates.Count == 0
                        ? "Missing project View Template: " : "Ambiguous project View Template: ") +
                        choice.Template;
                    return resolution;
                }
                resolution.Template = matchingTemplates[0];
            }
            return resolution;
        }
        /// <summary>
        /// Clears saved choices that do not resolve to exactly one item in this project.
        /// </summary>
        internal bool ReplaceUnavailableChoices(PortableProjectSettings settings)
        {
            bool changed = false;
            // The |= operator evaluates every call, so each default is checked even after an
            // earlier one has already changed.
            changed |= ReplaceUnavailableChoice(
                RequestedViewKind.Plan, settings.DefaultPlan);
            changed |= ReplaceUnavailableChoice(
                RequestedViewKind.Elevation, settings.DefaultElevation);
            changed |= ReplaceUnavailableChoice(
                RequestedViewKind.Section, settings.DefaultSection);
            // A null Types list is treated as empty, and null entries or null per-kind choices are
            // skipped.
            foreach (PortableTypeChoices choices in
                settings.Types ?? new List<PortableTypeChoices>())
            {
                if (choices == null) continue;
                if (choices.Plan != null) changed |= ReplaceUnavailableChoice(
                    RequestedViewKind.Plan, choices.Plan);
                if (choices.Elevation != null) changed |= ReplaceUnavailableChoice(
                    RequestedViewKind.Elevation, choices.Elevation);
                if (choices.Section != null) changed |= ReplaceUnavailableChoice(
                    RequestedViewKind.Section, choices.Section);
            }
            return changed;
        }
        /// <summary>
        /// Clears family and type together unless they name exactly one type of this kind. Unlike
        /// in Resolve, a half-filled pair counts zero matches here and is cleared. Enabled is left
        /// untouched.
        /// </summary>
        private bool ReplaceUnavailableChoice(
            RequestedViewKind kind, PortableViewChoice choice)
        {
            if (choice == null) return false;
            bool changed = false;
            if (!string.IsNullOrWhiteSpace(choice.ViewFamily) ||
                !string.IsNullOrWhiteSpace(choice.ViewType))
            {
                int count = Types(kind).Count(item =>
                    string.Equals(item.Family, choice.ViewFamily,
                        StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(item.Name, choice.ViewType,
                        StringComparison.OrdinalIgnoreCase));
                if (count != 1) { choice.ViewFamily = null; choice.ViewType = null;
                    changed = true; }
            }
            // A saved template that matches zero or several project templates by name is reset to
            // null.
            if (!string.IsNullOrWhiteSpace(choice.Template) && Templates.Count(item =>
                string.Equals(item.Name, choice.Template,
                    StringComparison.OrdinalIgnoreCase)) != 1) {
                choice.Template = null; changed = true;
            }
            // A saved name parameter must match exactly one key in NameParameters. Otherwise it
            // becomes "builtin:-1001405" if that key exists, else null.
            if (!string.IsNullOrWhiteSpace(choice.NameParameter) &&
                NameParameters.Count(item => item.Key == choice.NameParameter) != 1) {
                string fallback = NameParameters.Any(
                    item => item.Key == "builtin:-1001405")
                    ? "builtin:-1001405" : null;
                // The change is reported only when the value actually differs. A saved value equal
                // to the fallback that appears twice therefore stays as it is without counting as
                // a change.
                if (choice.NameParameter != fallback) {
                    choice.NameParameter = fallback; changed = true;
                }
            }
            return changed;
        }
        /// <summary>
        /// Returns null when exactly one symbol has the identity's key. Otherwise it returns a
        /// message: "Missing" for a null identity or unknown key, and "Ambiguous" when the count is
        /// 2 or more.
        /// </summary>
        internal string ResolveOpeningIdentity(PortableTypeIdentity identity)
        {
            int count; return identity == null ||
                !OpeningTypeCounts.TryGetValue(identity.Key, out count) ?
                "Missing project door/window family type: " +
                (identity == null ? "<null>" : identity.Label)
                : count != 1 ? "Ambiguous project door/window family type: " +
                identity.Label : null;
        }

        /// <summary>
        /// Plan accepts both floor and structural plan families; any kind other than Plan or
        /// Elevation is treated as Section.
        /// </summary>
        internal static bool Compatible(RequestedViewKind kind, ViewFamily family)
        {
            if (kind == RequestedViewKind.Plan)
                return family == ViewFamily.FloorPlan ||
                    family == ViewFamily.StructuralPlan;
            if (kind == RequestedViewKind.Elevation) return family == ViewFamily.Elevation;
            return family == ViewFamily.Section;
        }
        /// <summary>
        /// Mirrors Compatible on the template side, where a structural plan template reports
        /// ViewType.EngineeringPlan.
        /// </summary>
        private static bool CompatibleTemplate(RequestedViewKind kind, ViewType type)
        {
            if (kind == RequestedViewKind.Plan)
                return type == ViewType.FloorPlan || type == ViewType.EngineeringPlan;
            if (kind == RequestedViewKind.Elevation) return type == ViewType.Elevation;
            return type == ViewType.Section;
        }
        /// <summary>
        /// Same collection, with the host diagnostics discarded.
        /// </summary>
        internal static List<SelectedOpeningType> CollectUsedTypes(
            Document document, OpeningScope scopes)
        {
            string warnings;
            return CollectUsedTypes(document, scopes, out warnings);
        }
        /// <summary>
        /// Groups eligible door/window instances by their family symbol.
        /// <see cref="OpeningScope"/> selects ordinary walls, curtain walls, or both.
        /// </summary>
        internal static List<SelectedOpeningType> CollectUsedTypes(
            Document document, OpeningScope scopes, out string warnings)
        {
            // The collector returns only placed door/window FamilyInstance elements, never their
            // types.
            List<FamilyInstance> instances = new FilteredElementCollector(document)
                .WherePasses(new ElementMulticategoryFilter(new[] {
                    BuiltInCategory.OST_Doors,
                    BuiltInCategory.OST_Windows}))
                .WhereElementIsNotElementType()
                .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
            // The panel-to-wall map is built once and reused for every instance's host lookup.
            IDictionary<long, Wall> panelWalls =
                OpeningHostResolver.PanelWalls(document);
            List<string> diagnostics = new List<string>();
            Dictionary<long,OpeningHostInfo> hosts =
                new Dictionary<long,OpeningHostInfo>();
            List<FamilyInstance> eligible = new List<FamilyInstance>();
            foreach (FamilyInstance instance in instances)
            {
                if (instance.Symbol == null || instance.Category == null) continue;
                OpeningHostInfo info = OpeningHostResolver.Resolve(instance, panelWalls);
                // Instances whose host cannot be resolved are left out, and each is recorded as
                // "elementId: problem".
                if (!string.IsNullOrEmpty(info.Problem)) {
                    diagnostics.Add(instance.Id.ValueCompat() + ": " + info.Problem);
                    continue;
                }
                // The collector only returns doors and windows, so anything that is not a door is
                // treated as a window.
                string category = instance.Category.Id.ValueCompat() ==
                    (int)BuiltInCategory.OST_Doors ? "Doors" : "Windows";
                // scopes is a flag set; an instance is kept when its Classify flag overlaps any
                // requested scope.
                if ((scopes & CollectionCore.Classify(category, info.Curtain)) != 0) {
                    // Host info is stored per instance id so the grouping step below can read each
                    // instance's curtain flag again.
                    hosts[instance.Id.ValueCompat()] = info;
                    eligible.Add(instance);
                }
            }
            List<SelectedOpeningType> results = new List<SelectedOpeningType>();
            foreach (IGrouping<long, FamilyInstance> symbolGroup in eligible
                .GroupBy(item => item.Symbol.Id.ValueCompat()))
            {
                // Sorting by element id makes the lowest-id instance the representative, so
                // repeated runs pick the same one.
                List<FamilyInstance> sorted = symbolGroup.OrderBy(
                    item => item.Id.ValueCompat()).ToList();
                FamilyInstance representative = sorted[0];
                int category = representative.Category.Id.ValueCompat() ==
                    (int)BuiltInCategory.OST_Doors
                    ? (int)BuiltInCategory.OST_Doors
                    : (int)BuiltInCategory.OST_Windows;
                PortableTypeIdentity identity = new PortableTypeIdentity {
                    Category = category == (int)BuiltInCategory.OST_Doors
                        ? "Doors" : "Windows",
                    Family = representative.Symbol.Family == null
                        ? "<Unknown Family>" : representative.Symbol.Family.Name,
                    Type = representative.Symbol.Name
                };
                // The parent row's ViewCategory follows the representative's host only; the split
                // by host is carried in CategoryOutputs.
                SelectedOpeningType selectedType = new SelectedOpeningType {
                SymbolId = representative.Symbol.Id,
                SourceUniqueId = representative.Symbol.UniqueId,
                    RepresentativeId = representative.Id,
                    ViewCategory = (hosts[representative.Id.ValueCompat()].Curtain
                        ? "Curtain Wall " : "") + (category ==
                            (int)BuiltInCategory.OST_Doors ? "Doors" : "Windows"),
                    Identity = identity,
                    InstanceCount = sorted.Count
                };
                // One symbol may be hosted in ordinary and curtain walls. A view
                // category must be host-pure.
                selectedType.CategoryOutputs = sorted.GroupBy(instance => (
                    hosts[instance.Id.ValueCompat()].Curtain
                        ? "Curtain Wall " : "") + (category ==
                            (int)BuiltInCategory.OST_Doors ? "Doors" : "Windows"))
                    .OrderBy(group => group.Key).Select(group =>
                    new SelectedOpeningType { SymbolId = selectedType.SymbolId,
                        SourceUniqueId = selectedType.SourceUniqueId,
                        RepresentativeId = group.First().Id, Identity = identity,
                        ViewCategory = group.Key, InstanceCount = group.Count() })
                    .ToList();
                results.Add(selectedType);
            }
            // An empty string when no host problems were found.
            warnings = string.Join(Environment.NewLine, diagnostics);
            // Rows are sorted by category, then family, then type name using the default string
            // comparison.
            return results.OrderBy(item => item.Identity.Category).ThenBy(
                item => item.Identity.Family).ThenBy(item => item.Identity.Type).ToList();
        }

        /// <summary>
        /// Builds the door/window types present in the given selection,
        /// one row per family symbol.
        /// </summary>
        internal static List<SelectedOpeningType> SelectedTypes(
            Document document, ICollection<ElementId> selection)
        {
            // Keyed by symbol id, so each symbol yields one row. Selected elements that are not
            // door/window family instances are skipped. No scope filter, instance count or
            // CategoryOutputs is applied here.
            Dictionary<long,SelectedOpeningType> results =
                new Dictionary<long,SelectedOpeningType>();
            IDictionary<long,Wall> panelWalls =
                OpeningHostResolver.PanelWalls(document);
            foreach (ElementId id in selection)
            {
                FamilyInstance instance = document.GetElement(id) as FamilyInstance;
                if (instance == null || instance.Symbol == null || instance.Category == null)
                    continue;
                BuiltInCategory? category = null;
                if (instance.Category.Id.ValueCompat() == (int)BuiltInCategory.OST_Doors)
                    category = BuiltInCategory.OST_Doors;
                else if (instance.Category.Id.ValueCompat() == (int)BuiltInCategory.OST_Windows)
                    category = BuiltInCategory.OST_Windows;
                else continue;
                long symbolId = instance.Symbol.Id.ValueCompat();
                // The first selected instance of a symbol becomes its representative, and later
                // instances of the same symbol are ignored even if their host differs.
                if (!results.ContainsKey(symbolId))
                    results.Add(symbolId, new SelectedOpeningType {
                        SymbolId = instance.Symbol.Id,
                        SourceUniqueId = instance.Symbol.UniqueId,
                        RepresentativeId = instance.Id,
                        ViewCategory = (OpeningHostResolver.Resolve(
                            instance, panelWalls).Curtain ? "Curtain Wall " : "") +
                            (category.Value == BuiltInCategory.OST_Doors
                            ? "Doors" : "Windows"),
                        Identity = new PortableTypeIdentity {
                            Category = category.Value == BuiltInCategory.OST_Doors
                                ? "Doors" : "Windows",
                            Family = instance.Symbol.Family == null
                                ? "<Unknown Family>" : instance.Symbol.Family.Name,
                            Type = instance.Symbol.Name }
                    });
            }
            // Uses the same category, family, type ordering as CollectUsedTypes.
            return results.Values.OrderBy(item => item.Identity.Category)
                .ThenBy(item => item.Identity.Family)
                .ThenBy(item => item.Identity.Type).ToList();
        }
    }
}
