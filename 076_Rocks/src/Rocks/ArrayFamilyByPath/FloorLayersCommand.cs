using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using View = Autodesk.Revit.DB.View;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Floor Layers Tags: writes each floor's layer text (the chosen material fields and the layer
    /// thickness, one line per layer) into the chosen text parameter, and optionally tags the floors
    /// of the chosen types in the chosen views. The dialogs' choices are kept for the session.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class FloorLayersCommand : IExternalCommand
    {
        internal const string ZalnetraParameterName = "BRIVOTO_FLOOR LAYERS";
        private const string ToolName = "Floor Layers Tags";

        /// <summary>The length units offered for thickness text: unit, symbol, default decimals.</summary>
        private static readonly Tuple<ForgeTypeId, string, int>[] LengthUnits =
        {
            Tuple.Create(UnitTypeId.Millimeters, "mm", 0),
            Tuple.Create(UnitTypeId.Centimeters, "cm", 1),
            Tuple.Create(UnitTypeId.Meters, "m", 3),
            Tuple.Create(UnitTypeId.Feet, "ft", 3),
            Tuple.Create(UnitTypeId.Inches, "in", 2)
        };

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDocument = commandData.Application.ActiveUIDocument;
            if (uiDocument == null)
            {
                message = "Open a Revit document before running Floor Layers Tags.";
                return Result.Failed;
            }
            Document document = uiDocument.Document;
            try
            {
                FloorLayersOptions options;
                using (FloorLayersOptionsForm form = new FloorLayersOptionsForm(ZalnetraParameterName, BuildParameterChoices(document),
                    BuildMaterialChoices(document), BuildUnitChoices(document), ZalnetraSessionSettings.Clone(ZalnetraSessionSettings.LastFloorLayersOptions)))
                {
                    if (form.ShowDialog() != DialogResult.OK)
                        return Result.Cancelled;
                    options = form.Options;
                    ZalnetraSessionSettings.LastFloorLayersOptions = ZalnetraSessionSettings.Clone(options);
                }

                FloorTagPlacementOptions placement = null;
                ElementId tagTypeId = null;
                if (options.AddTagsInViews)
                {
                    FloorTagPlacementOptions saved = ZalnetraSessionSettings.Clone(ZalnetraSessionSettings.LastFloorTagPlacementOptions);
                    using (FloorTagPlacementForm form = new FloorTagPlacementForm(BuildViewChoices(document), BuildFloorTypeChoices(document),
                        BuildTagTypeChoices(document), saved, document.ActiveView == null ? null : document.ActiveView.Id))
                    {
                        if (form.ShowDialog() != DialogResult.OK)
                            return Result.Cancelled;
                        placement = form.Options;
                        ZalnetraSessionSettings.LastFloorTagPlacementOptions = ZalnetraSessionSettings.Clone(placement);
                    }
                    // Family documents cannot be opened inside a transaction, so the tag type is
                    // resolved first.
                    tagTypeId = placement.UseZalnetraTagFamily ? FindZalnetraTagType(document) : placement.TagTypeId;
                }

                FloorLayersSummary summary = new FloorLayersSummary();
                using (Transaction transaction = new Transaction(document, "ZALNETRA - Floor Layers Tags"))
                {
                    transaction.Start();
                    WriteLayers(document, options, summary);
                    if (placement != null)
                        PlaceTags(document, placement, tagTypeId, summary);
                    transaction.Commit();
                }
                ZalnetraUi.ShowReport(null, ToolName, "Floor Layers Updated", summary.Describe(placement != null));
                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                message = exception.Message;
                ZalnetraUi.ShowReport(null, ToolName, "Error Details", exception.ToString());
                return Result.Failed;
            }
        }

        /// <summary>
        /// Version 1 settings kept a factor applied to millimetres (the old dialog's four decimals)
        /// and a free label. The length unit of that size takes their place (1 mm, 0.1 cm, 0.001 m,
        /// 0.0033 ft, 0.0394 in); any other factor falls back to file units. A label is kept as the
        /// unit label.
        /// </summary>
        internal static void MigrateLegacyUnits(FloorLayersOptions options)
        {
            double millimeter = UnitUtils.ConvertFromInternalUnits(1.0, UnitTypeId.Millimeters);
            Tuple<ForgeTypeId, string, int> unit = LengthUnits.FirstOrDefault(candidate =>
                Math.Round(UnitUtils.ConvertFromInternalUnits(1.0, candidate.Item1) / millimeter, 4) == Math.Round(options.UnitFactor, 4));
            options.UseFileUnits = unit == null;
            options.LengthUnitId = unit == null ? null : unit.Item1.TypeId;
            options.IncludeUnitLabel = !string.IsNullOrWhiteSpace(options.UnitLabel);
        }

        private static void WriteLayers(Document document, FloorLayersOptions options, FloorLayersSummary summary)
        {
            ForgeTypeId unit = options.UseFileUnits || string.IsNullOrEmpty(options.LengthUnitId)
                ? document.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId()
                : new ForgeTypeId(options.LengthUnitId);
            foreach (Floor floor in new FilteredElementCollector(document).OfClass(typeof(Floor)).Cast<Floor>())
            {
                FloorType type = document.GetElement(floor.GetTypeId()) as FloorType;
                CompoundStructure structure = type == null ? null : type.GetCompoundStructure();
                IList<CompoundStructureLayer> layers = structure == null ? null : structure.GetLayers();
                if (layers == null || layers.Count == 0)
                {
                    summary.WithoutLayers++;
                    continue;
                }
                Parameter target = FindTarget(floor, type, options);
                if (target == null || target.IsReadOnly || target.StorageType != StorageType.String)
                {
                    summary.WithoutParameter++;
                    continue;
                }
                target.Set(FormatLayers(document, layers, options, unit));
                summary.Written++;
            }
        }

        /// <summary>The ZALNETRA parameter is looked up by name on the floor, then on its type; an existing shared parameter by its GUID where it is bound.</summary>
        private static Parameter FindTarget(Floor floor, FloorType type, FloorLayersOptions options)
        {
            if (options.ParameterSource == FloorLayersParameterSource.ZalnetraDefault)
                return floor.LookupParameter(options.ParameterName) ?? (type == null ? null : type.LookupParameter(options.ParameterName));
            Element holder = options.TargetParameterIsInstance ? (Element)floor : type;
            return holder == null || string.IsNullOrEmpty(options.TargetParameterGuid) ? null : holder.get_Parameter(new Guid(options.TargetParameterGuid));
        }

        /// <summary>One line per layer: the material fields that have a value and the thickness, at its start or end, joined by the separator.</summary>
        private static string FormatLayers(Document document, IEnumerable<CompoundStructureLayer> layers, FloorLayersOptions options, ForgeTypeId unit)
        {
            Tuple<ForgeTypeId, string, int> known = LengthUnits.FirstOrDefault(candidate => candidate.Item1 == unit);
            List<string> lines = new List<string>();
            foreach (CompoundStructureLayer layer in layers)
            {
                Material material = document.GetElement(layer.MaterialId) as Material;
                List<string> parts = new[] { MaterialValue(material, options.MaterialInfoParameter1), MaterialValue(material, options.MaterialInfoParameter2) }
                    .Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
                if (options.IncludeThickness)
                {
                    string thickness = UnitUtils.ConvertFromInternalUnits(layer.Width, unit).ToString("F" + options.DecimalPlaces, CultureInfo.InvariantCulture);
                    if (options.IncludeUnitLabel && known != null)
                        thickness += " " + known.Item2;
                    if (options.ThicknessPlacement == ThicknessPlacement.Start)
                        parts.Insert(0, thickness);
                    else
                        parts.Add(thickness);
                }
                lines.Add(string.Join(options.Separator, parts));
            }
            return string.Join("\n", lines);
        }

        private static string MaterialValue(Material material, string key)
        {
            if (material == null || string.IsNullOrEmpty(key))
                return null;
            Parameter parameter = material.Parameters.FirstOrDefault(candidate => MaterialKey(candidate) == key);
            return parameter == null ? null : parameter.AsString();
        }

        /// <summary>"builtin:NUMBER", "shared:GUID" or "project:NAME".</summary>
        private static string MaterialKey(Parameter parameter)
        {
            InternalDefinition definition = parameter.Definition as InternalDefinition;
            if (definition != null && definition.BuiltInParameter != BuiltInParameter.INVALID)
                return "builtin:" + ((int)definition.BuiltInParameter).ToString(CultureInfo.InvariantCulture);
            return parameter.IsShared ? "shared:" + parameter.GUID.ToString("D") : "project:" + parameter.Definition.Name;
        }

        private static bool IsText(Parameter parameter)
        {
            ForgeTypeId type = parameter.Definition.GetDataType();
            return parameter.StorageType == StorageType.String && (type == SpecTypeId.String.Text || type == SpecTypeId.String.MultilineText);
        }

        /// <summary>Shared Text and Multiline Text parameters that floors (instance) or floor types (type) carry.</summary>
        internal static IList<FloorLayersParameterChoice> BuildParameterChoices(Document document)
        {
            List<FloorLayersParameterChoice> choices = new List<FloorLayersParameterChoice>();
            foreach (Floor floor in new FilteredElementCollector(document).OfClass(typeof(Floor)).Cast<Floor>())
            {
                Element type = document.GetElement(floor.GetTypeId());
                foreach (Tuple<Element, bool> holder in new[] { Tuple.Create((Element)floor, true), Tuple.Create(type, false) })
                {
                    if (holder.Item1 == null)
                        continue;
                    foreach (Parameter parameter in holder.Item1.Parameters)
                    {
                        if (parameter.IsShared && IsText(parameter) && !choices.Any(choice => choice.Guid == parameter.GUID && choice.IsInstance == holder.Item2))
                            choices.Add(new FloorLayersParameterChoice(parameter.Definition.Name, parameter.GUID, holder.Item2));
                    }
                }
            }
            return choices.OrderBy(choice => choice.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>The Text and Multiline Text parameters of the project's materials, built-in and added.</summary>
        internal static IList<FloorMaterialParameterChoice> BuildMaterialChoices(Document document)
        {
            Dictionary<string, FloorMaterialParameterChoice> choices = new Dictionary<string, FloorMaterialParameterChoice>();
            foreach (Material material in new FilteredElementCollector(document).OfClass(typeof(Material)).Cast<Material>())
            {
                foreach (Parameter parameter in material.Parameters)
                {
                    string key = MaterialKey(parameter);
                    if (!IsText(parameter) || choices.ContainsKey(key))
                        continue;
                    string kind = key.StartsWith("builtin:") ? "built-in" : parameter.IsShared ? "shared" : "project";
                    choices.Add(key, new FloorMaterialParameterChoice(key, parameter.Definition.Name, parameter.Definition.Name + " (" + kind + ")"));
                }
            }
            return choices.Values.OrderBy(choice => choice.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>File units first (an empty id), then the length units.</summary>
        internal static IList<FloorLengthUnitChoice> BuildUnitChoices(Document document)
        {
            ForgeTypeId fileUnit = document.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
            Tuple<ForgeTypeId, string, int> known = LengthUnits.FirstOrDefault(candidate => candidate.Item1 == fileUnit);
            List<FloorLengthUnitChoice> choices = new List<FloorLengthUnitChoice>
            {
                new FloorLengthUnitChoice(string.Empty, "File units (" + LabelUtils.GetLabelForUnit(fileUnit) + ")", known == null ? 0 : known.Item3)
            };
            foreach (Tuple<ForgeTypeId, string, int> unit in LengthUnits)
                choices.Add(new FloorLengthUnitChoice(unit.Item1.TypeId, LabelUtils.GetLabelForUnit(unit.Item1), unit.Item3));
            return choices;
        }

        private static IList<FloorTagPlacementChoice> BuildViewChoices(Document document)
        {
            return new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>()
                .Where(view => !view.IsTemplate && (view is ViewPlan || view is ViewSection))
                .Select(view => new FloorTagPlacementChoice(view.Id, view.Name))
                .OrderBy(choice => choice.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        private static IList<FloorTagPlacementChoice> BuildFloorTypeChoices(Document document)
        {
            return new FilteredElementCollector(document).OfClass(typeof(FloorType)).Cast<FloorType>()
                .Select(type => new FloorTagPlacementChoice(type.Id, type.Name))
                .OrderBy(choice => choice.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        private static IList<FloorTagPlacementChoice> BuildTagTypeChoices(Document document)
        {
            return FloorTagTypes(document)
                .Select(symbol => new FloorTagPlacementChoice(symbol.Id, symbol.FamilyName + ": " + symbol.Name))
                .OrderBy(choice => choice.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        private static IEnumerable<FamilySymbol> FloorTagTypes(Document document)
        {
            return new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(symbol => symbol.Category != null && symbol.Category.Id.IntegerValue == (int)BuiltInCategory.OST_FloorTags);
        }

        /// <summary>The first floor tag type whose family labels the ZALNETRA parameter; null when none is loaded.</summary>
        private static ElementId FindZalnetraTagType(Document document)
        {
            foreach (FamilySymbol symbol in FloorTagTypes(document))
            {
                Family family = symbol.Family;
                if (family == null || !family.IsEditable)
                    continue;
                Document familyDocument = document.EditFamily(family);
                bool labels = new FilteredElementCollector(familyDocument).OfClass(typeof(SharedParameterElement))
                    .Any(element => element.Name == ZalnetraParameterName);
                familyDocument.Close(false);
                if (labels)
                    return symbol.Id;
            }
            return null;
        }

        /// <summary>
        /// Tags each floor of the chosen types seen in each chosen view at the middle of its box;
        /// with SkipExistingTags a floor that a tag in that view already names is left.
        /// </summary>
        private static void PlaceTags(Document document, FloorTagPlacementOptions placement, ElementId tagTypeId, FloorLayersSummary summary)
        {
            if (tagTypeId == null)
            {
                summary.TagTypeMissing = true;
                return;
            }
            HashSet<ElementId> types = new HashSet<ElementId>(placement.FloorTypeIds);
            foreach (ElementId viewId in placement.ViewIds)
            {
                View view = document.GetElement(viewId) as View;
                if (view == null)
                    continue;
                HashSet<ElementId> tagged = new HashSet<ElementId>(new FilteredElementCollector(document, viewId).OfClass(typeof(IndependentTag))
                    .Cast<IndependentTag>().SelectMany(tag => tag.GetTaggedReferences()).Select(reference => reference.ElementId));
                foreach (Floor floor in new FilteredElementCollector(document, viewId).OfClass(typeof(Floor)).Cast<Floor>())
                {
                    if (!types.Contains(floor.GetTypeId()))
                        continue;
                    if (placement.SkipExistingTags && tagged.Contains(floor.Id))
                    {
                        summary.AlreadyTagged++;
                        continue;
                    }
                    BoundingBoxXYZ box = floor.get_BoundingBox(view);
                    if (box == null)
                        continue;
                    IndependentTag.Create(document, tagTypeId, viewId, new Reference(floor), false, TagOrientation.Horizontal, (box.Min + box.Max) / 2);
                    summary.TagsPlaced++;
                }
            }
        }

        private sealed class FloorLayersSummary
        {
            public int Written;
            public int WithoutLayers;
            public int WithoutParameter;
            public int TagsPlaced;
            public int AlreadyTagged;
            public bool TagTypeMissing;

            public string Describe(bool tags)
            {
                StringBuilder text = new StringBuilder();
                text.AppendLine("Floors written: " + Written);
                text.AppendLine("Floors without layers: " + WithoutLayers);
                text.AppendLine("Floors without the parameter: " + WithoutParameter);
                if (TagTypeMissing)
                    text.AppendLine("No tags placed: the ZALNETRA floor tag family is not loaded.");
                else if (tags)
                    text.AppendLine("Tags placed: " + TagsPlaced + "; floors already tagged: " + AlreadyTagged);
                return text.ToString().TrimEnd();
            }
        }
    }
}
