/*
 * Applies edits to the insulation type library to the drawn insulation in a Revit document.
 * SaveAndUpdate compares the stored and edited libraries by type Id, blocks deletion of types
 * still in use, rebuilds each run element that uses a changed type, and then saves the edited
 * library. ApplyToSelection rebuilds the selected runs with a single chosen type. Both paths go
 * through Replace, which renders a new element in the owner view, moves over hidden state, graphic
 * overrides, comments and pin state, and then deletes the original. Since elements are created and
 * deleted, callers run these methods inside an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>Coordinates dialog edits with Revit selection and transactions.</summary>
    internal static class SmartInsulationTypeUpdates
    {
        public static int SaveAndUpdate(
            Document document,
            SmartInsulationTypeLibrary library)
        {
            SmartInsulationTypeLibrary before = SmartInsulationTypeStorage.Load(document);
            // ToDictionary throws if either library has duplicate Ids.
            var old = before.Types.ToDictionary(item => item.Id);
            var next = library.Types.ToDictionary(item => item.Id);

            // A type counts as changed only if its Id exists in both libraries and Same reports a
            // difference. Example: old {A, B} and next {A renamed, C} gives changed {A} and
            // removed {B}, while the new type C rebuilds nothing.
            var changed = new HashSet<string>(next.Keys.Where(id => old.ContainsKey(id) &&
                !Same(old[id], next[id])));
            var removed = new HashSet<string>(old.Keys.Where(id => !next.ContainsKey(id)));
            int updated = 0;
            // If nothing was changed or removed, only the save at the end runs.
            if (changed.Count > 0 || removed.Count > 0)
            {
                var records = new List<KeyValuePair<Element, SmartInsulationRunRecord>>();
                foreach (Element element in SmartInsulationStorage.GetRunElements(document))
                {
                    IList<string> ids = SmartInsulationStorage.GetStoredTypeIds(element);
                    // Every run element is checked, not only those using changed types, so any use
                    // of a removed type stops the operation before any geometry is replaced.
                    if (ids.Any(removed.Contains))
                        throw new InvalidOperationException(
                            "This type is used by existing insulation. Change those " +
                            "chains to another type before deleting it.");
                    // Elements whose record cannot be read are left untouched.
                    if (ids.Any(changed.Contains) &&
                        SmartInsulationStorage.TryRead(element, out SmartInsulationRunRecord existingRecord))
                        records.Add(new KeyValuePair<Element, SmartInsulationRunRecord>(
                            element, existingRecord));
                }
                // The legacy check covers the whole list before the first replacement, so no
                // partial rebuild starts because of it.
                RejectAmbiguousLegacyRuns(records);
                foreach (var item in records)
                {
                    // The record's own TypeId picks the definition that supplies the line color,
                    // and the full edited library is passed so recipe parts resolve against their
                    // own types.
                    Replace(document, item.Key, item.Value, next[item.Value.TypeId], library);
                    updated++;
                }
                // Names are synchronized for every changed type, including types that no run uses.
                foreach (string id in changed)
                    SmartInsulationRenderer.SynchronizeTypeName(document, next[id]);
            }

            // The library is saved only after every rebuild has finished, so a throw above leaves
            // the stored library unchanged.
            SmartInsulationTypeStorage.Save(document, library);
            return updated;
        }

        public static IList<ElementId> ApplyToSelection(
            Document document,
            ICollection<ElementId> selection,
            SmartInsulationTypeDefinition type)
        {
            var records = new List<KeyValuePair<Element, SmartInsulationRunRecord>>();
            foreach (ElementId id in selection)
            {
                Element element = document.GetElement(id);
                if (SmartInsulationStorage.TryRead(element, out SmartInsulationRunRecord record))
                    records.Add(new KeyValuePair<Element, SmartInsulationRunRecord>(
                        element, record));
            }
            if (records.Count == 0)
                throw new InvalidOperationException(
                    "Select a Smart Insulation chain in Revit, choose its new " +
                    "project type, then use Apply Type to Selection.");
            RejectAmbiguousLegacyRuns(records);
            // A legacy run is also rejected when the document holds more than one element with its
            // RunId, even if only one of those pieces was selected.
            foreach (string runId in records.Where(pair => pair.Value.Legacy)
                .Select(pair => pair.Value.RunId).Distinct())
                if (SmartInsulationStorage.FindRunElements(document, runId).Count > 1)
                    throw new InvalidOperationException(
                        "This legacy run contains multiple pieces. Redraw it as " +
                        "one chain before changing its type; the existing geometry " +
                        "has been preserved.");

            var output = new List<ElementId>();
            // The returned Ids belong to the new elements, because each selected original is
            // deleted by Replace.
            foreach (var item in records)
                output.Add(Replace(document, item.Key, item.Value, type).Id);
            return output;
        }

        private static void RejectAmbiguousLegacyRuns(
            IList<KeyValuePair<Element, SmartInsulationRunRecord>> records)
        {
            // Only legacy records are grouped, so non-legacy records that share a RunId pass.
            if (records.Where(pair => pair.Value.Legacy)
                .GroupBy(pair => pair.Value.RunId).Any(group => group.Count() > 1))
                throw new InvalidOperationException(
                    "A legacy run contains multiple pieces or copied identities. Redraw it " +
                    "as one chain before changing its type; the existing geometry " +
                    "has been preserved.");
        }

        private static Element Replace(
            Document document,
            Element existing,
            SmartInsulationRunRecord record,
            SmartInsulationTypeDefinition type,
            SmartInsulationTypeLibrary updatedLibrary = null)
        {
            // The group and view checks run before anything is rendered, so a failure here creates
            // no stray element.
            if (existing.GroupId != ElementId.InvalidElementId)
                throw new InvalidOperationException(
                    "An insulation chain is inside a Revit group. Edit that group " +
                    "before changing its insulation type.");
            View view = SmartInsulationFamilyContext.DrawingView(existing);
            if (view == null)
                throw new InvalidOperationException(
                    "The insulation chain's owner view is unavailable.");

            // This state is read before rendering because the original is deleted at the end.
            bool wasPinned = existing.Pinned;
            bool wasHidden = existing.IsHidden(view);
            OverrideGraphicSettings settings =
                SmartInsulationFamilyContext.Overrides(view, existing.Id);

            Element replacement;
            if (record.Recipe != null)
            {
                // Working on a copy keeps the retargeting below from changing the record's own
                // recipe.
                SmartInsulationRecipe recipe = record.Recipe.Copy();
                // From ApplyToSelection no library is passed, so every part is moved to the chosen
                // type and a one-type library is built; from SaveAndUpdate the parts keep their
                // type Ids and resolve against the edited library.
                if (updatedLibrary == null)
                {
                    foreach (InsulationRecipePart catalogPart in recipe.Parts)
                        catalogPart.TypeId = type.Id;
                    updatedLibrary = new SmartInsulationTypeLibrary(new[] { type }, type.Id);
                }
                replacement = SmartInsulationRenderer.RenderRecipe(
                    document,
                    view,
                    recipe,
                    updatedLibrary,
                    record.RunId,
                    record.Path[0]);
            }
            else
            {
                replacement = SmartInsulationRenderer.RenderChain(
                    document,
                    view,
                    record.Path,
                    type,
                    record.RunId);
            }
            // The red, green and blue channels are taken from bits 16–23, 8–15 and 0–7, and alpha
            // is ignored; 0xFF336699 gives (51, 102, 153).
            settings.SetProjectionLineColor(new Color(
                (byte)((type.ColorArgb >> 16) & 0xff),
                (byte)((type.ColorArgb >> 8) & 0xff),
                (byte)(type.ColorArgb & 0xff)));
            // The old element's overrides are kept, except that line color and weight are forced
            // to the type's look.
            settings.SetProjectionLineWeight(1);
            SmartInsulationFamilyContext.SetOverrides(view, replacement.Id, settings);
            if (wasHidden && replacement.CanBeHidden(view))
                view.HideElements(new List<ElementId> { replacement.Id });

            Parameter oldComments = existing.get_Parameter(
                BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            Parameter newComments = replacement.get_Parameter(
                BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            // A null comment on the original is copied as an empty string.
            if (oldComments != null && newComments != null && !newComments.IsReadOnly)
                newComments.Set(oldComments.AsString() ?? string.Empty);
            // The pin state moves to the replacement: the original is unpinned before it is
            // deleted, and the new element gets the old value.
            if (wasPinned)
                existing.Pinned = false;
            document.Delete(existing.Id);
            replacement.Pinned = wasPinned;
            return replacement;
        }

        private static bool Same(
            SmartInsulationTypeDefinition a,
            SmartInsulationTypeDefinition b)
        {
            // Only these five fields are compared, so a definition that differs in any other
            // property is not treated as changed and triggers no rebuild.
            return a.Name == b.Name && a.Mode == b.Mode &&
                   a.WidthMillimeters == b.WidthMillimeters &&
                   a.DensityPerMeter == b.DensityPerMeter &&
                   a.ColorArgb == b.ColorArgb;
        }
    }
}
