/*
 * Records the per-view graphic overrides and hidden state of one element as a snapshot, and writes
 * such a snapshot back onto another element in a view. Capture marks every property with
 * IsOriginal when it carries no override. TryApply can then skip unset source values and let
 * GraphicPropertiesMergePolicy decide, per property, whether a set source value may replace the
 * target's. TryApply captures the target first and fills one OverrideGraphicSettings through the
 * per-property copy helpers. It then writes that back in a single SetElementOverrides call, while
 * visibility goes through hide and unhide instead.
 */
using System;
using DB = Autodesk.Revit.DB;

namespace ZENTANOR.Tools.GraphicProperties
{
    internal static class GraphicOverrideCodec
    {
        /// <summary>
        /// Throws on any null argument; otherwise reads the element's overrides in the view and
        /// turns each into a snapshot value whose IsOriginal flag is true when the property is at
        /// its unoverridden default.
        /// </summary>
        public static GraphicOverrideSnapshot Capture(DB.Document document, DB.View view, DB.Element element)
        {
            if (document == null || view == null || element == null)
                throw new ArgumentNullException("A document, view, and source element are required.");

            DB.OverrideGraphicSettings settings = view.GetElementOverrides(element.Id);
            bool hidden = false;
            // A failing IsHidden is treated as visible, so Capture still returns a snapshot for
            // elements the view cannot answer for.
            try { hidden = element.IsHidden(view); } catch { hidden = false; }

            // The second argument to Bool is its IsOriginal flag. Visibility and halftone count as
            // original when the element is visible or not halftone. Each pattern-visibility flag
            // counts as original when it is true, so only a hidden pattern is treated as an
            // override. Line weights are compared against InvalidPenNumber and transparency
            // against 0.
            return new GraphicOverrideSnapshot
            {
                Visible = Bool(!hidden, !hidden),
                Halftone = Bool(settings.Halftone, !settings.Halftone),
                ProjectionLinePattern = Id(document, settings.ProjectionLinePatternId),
                ProjectionLineColor = Color(settings.ProjectionLineColor),
                ProjectionLineWeight = Int(settings.ProjectionLineWeight, DB.OverrideGraphicSettings.InvalidPenNumber),
                SurfaceForegroundVisible = Bool(settings.IsSurfaceForegroundPatternVisible, settings.IsSurfaceForegroundPatternVisible),
                SurfaceForegroundPattern = Id(document, settings.SurfaceForegroundPatternId),
                SurfaceForegroundColor = Color(settings.SurfaceForegroundPatternColor),
                SurfaceBackgroundVisible = Bool(settings.IsSurfaceBackgroundPatternVisible, settings.IsSurfaceBackgroundPatternVisible),
                SurfaceBackgroundPattern = Id(document, settings.SurfaceBackgroundPatternId),
                SurfaceBackgroundColor = Color(settings.SurfaceBackgroundPatternColor),
                SurfaceTransparency = Int(settings.Transparency, 0),
                CutLinePattern = Id(document, settings.CutLinePatternId),
                CutLineColor = Color(settings.CutLineColor),
                CutLineWeight = Int(settings.CutLineWeight, DB.OverrideGraphicSettings.InvalidPenNumber),
                CutForegroundVisible = Bool(settings.IsCutForegroundPatternVisible, settings.IsCutForegroundPatternVisible),
                CutForegroundPattern = Id(document, settings.CutForegroundPatternId),
                CutForegroundColor = Color(settings.CutForegroundPatternColor),
                CutBackgroundVisible = Bool(settings.IsCutBackgroundPatternVisible, settings.IsCutBackgroundPatternVisible),
                CutBackgroundPattern = Id(document, settings.CutBackgroundPatternId),
                CutBackgroundColor = Color(settings.CutBackgroundPatternColor)
            };
        }

        /// <summary>
        /// Returns false on null arguments or on any exception thrown while capturing, building or
        /// writing the settings; a single setter failing inside TrySet does not make it return
        /// false.
        /// </summary>
        public static bool TryApply(
            DB.Document document,
            DB.View view,
            DB.Element element,
            GraphicOverrideSnapshot source,
            GraphicLoadStrength strength)
        {
            if (document == null || view == null || element == null || source == null)
                return false;

            GraphicOverrideSnapshot target;
            DB.OverrideGraphicSettings current;
            try
            {
                // The target's own snapshot supplies the IsOriginal flags that the merge policy
                // weighs against the source's.
                target = Capture(document, view, element);
                current = view.GetElementOverrides(element.Id);
                // At High strength the result starts empty apart from detail level, so every
                // property the source leaves unset ends up cleared on the target. At other
                // strengths it starts as a copy of the current overrides, and unset source
                // properties keep the target's values.
                DB.OverrideGraphicSettings result = strength == GraphicLoadStrength.High
                    ? CreateCleanScopedSettings(current)
                    : new DB.OverrideGraphicSettings(current);

                // Visibility changes the view directly through hide and unhide, so it takes effect
                // before, and independently of, the settings written below.
                ApplyVisibility(view, element, source.Visible, target.Visible, strength);
                CopyBool(source.Halftone, target.Halftone, strength, value => result.SetHalftone(value));
                CopyId(source.ProjectionLinePattern, target.ProjectionLinePattern, strength, value => result.SetProjectionLinePatternId(ToElementId(value)));
                CopyColor(source.ProjectionLineColor, target.ProjectionLineColor, strength, value => result.SetProjectionLineColor(value));
                CopyInt(source.ProjectionLineWeight, target.ProjectionLineWeight, strength, value => result.SetProjectionLineWeight(value));
                CopyBool(source.SurfaceForegroundVisible, target.SurfaceForegroundVisible, strength, value => result.SetSurfaceForegroundPatternVisible(value));
                CopyId(source.SurfaceForegroundPattern, target.SurfaceForegroundPattern, strength, value => result.SetSurfaceForegroundPatternId(ToElementId(value)));
                CopyColor(source.SurfaceForegroundColor, target.SurfaceForegroundColor, strength, value => result.SetSurfaceForegroundPatternColor(value));
                CopyBool(source.SurfaceBackgroundVisible, target.SurfaceBackgroundVisible, strength, value => result.SetSurfaceBackgroundPatternVisible(value));
                CopyId(source.SurfaceBackgroundPattern, target.SurfaceBackgroundPattern, strength, value => result.SetSurfaceBackgroundPatternId(ToElementId(value)));
                CopyColor(source.SurfaceBackgroundColor, target.SurfaceBackgroundColor, strength, value => result.SetSurfaceBackgroundPatternColor(value));
                CopyInt(source.SurfaceTransparency, target.SurfaceTransparency, strength, value => result.SetSurfaceTransparency(value));
                CopyId(source.CutLinePattern, target.CutLinePattern, strength, value => result.SetCutLinePatternId(ToElementId(value)));
                CopyColor(source.CutLineColor, target.CutLineColor, strength, value => result.SetCutLineColor(value));
                CopyInt(source.CutLineWeight, target.CutLineWeight, strength, value => result.SetCutLineWeight(value));
                CopyBool(source.CutForegroundVisible, target.CutForegroundVisible, strength, value => result.SetCutForegroundPatternVisible(value));
                CopyId(source.CutForegroundPattern, target.CutForegroundPattern, strength, value => result.SetCutForegroundPatternId(ToElementId(value)));
                CopyColor(source.CutForegroundColor, target.CutForegroundColor, strength, value => result.SetCutForegroundPatternColor(value));
                CopyBool(source.CutBackgroundVisible, target.CutBackgroundVisible, strength, value => result.SetCutBackgroundPatternVisible(value));
                CopyId(source.CutBackgroundPattern, target.CutBackgroundPattern, strength, value => result.SetCutBackgroundPatternId(ToElementId(value)));
                CopyColor(source.CutBackgroundColor, target.CutBackgroundColor, strength, value => result.SetCutBackgroundPatternColor(value));

                // All copied properties reach the view in this one call; until then they exist
                // only in result.
                view.SetElementOverrides(element.Id, result);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps the current detail-level override, if one is set, and drops every other override.
        /// </summary>
        private static DB.OverrideGraphicSettings CreateCleanScopedSettings(DB.OverrideGraphicSettings current)
        {
            DB.OverrideGraphicSettings result = new DB.OverrideGraphicSettings();
            if (current != null && current.DetailLevel != DB.ViewDetailLevel.Undefined)
                result.SetDetailLevel(current.DetailLevel);
            return result;
        }

        /// <summary>
        /// Unlike the Copy helpers, this does not skip an original source value, so a visible
        /// source (IsOriginal true) can still unhide the target if the merge policy allows. Any
        /// exception from hiding or unhiding is swallowed.
        /// </summary>
        private static void ApplyVisibility(DB.View view, DB.Element element, GraphicBoolValue source, GraphicBoolValue target, GraphicLoadStrength strength)
        {
            if (source == null || target == null || !GraphicPropertiesMergePolicy.ShouldCopy(strength, source.IsOriginal, target.IsOriginal))
                return;
            try
            {
                if (source.Value)
                {
                    // Unhides only an element that is actually hidden, and hides only one that is
                    // currently shown and that the view allows to be hidden.
                    if (element.IsHidden(view))
                        view.UnhideElements(new[] { element.Id });
                }
                else if (!element.IsHidden(view) && element.CanBeHidden(view))
                {
                    view.HideElements(new[] { element.Id });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each Copy helper leaves result untouched when either value is missing, when the source
        /// has no override, or when the merge policy refuses. Otherwise the setter runs through
        /// TrySet, so one rejected value does not stop the remaining properties.
        /// </summary>
        private static void CopyBool(GraphicBoolValue source, GraphicBoolValue target, GraphicLoadStrength strength, Action<bool> setter)
        {
            if (source == null || target == null || source.IsOriginal || !GraphicPropertiesMergePolicy.ShouldCopy(strength, source.IsOriginal, target.IsOriginal))
                return;
            TrySet(() => setter(source.Value));
        }

        private static void CopyInt(GraphicIntValue source, GraphicIntValue target, GraphicLoadStrength strength, Action<int> setter)
        {
            if (source == null || target == null || source.IsOriginal || !GraphicPropertiesMergePolicy.ShouldCopy(strength, source.IsOriginal, target.IsOriginal))
                return;
            TrySet(() => setter(source.Value));
        }

        private static void CopyId(GraphicIdValue source, GraphicIdValue target, GraphicLoadStrength strength, Action<long> setter)
        {
            if (source == null || target == null || source.IsOriginal || !GraphicPropertiesMergePolicy.ShouldCopy(strength, source.IsOriginal, target.IsOriginal))
                return;
            TrySet(() => setter(source.Value));
        }

        private static void CopyColor(GraphicColorValue source, GraphicColorValue target, GraphicLoadStrength strength, Action<DB.Color> setter)
        {
            if (source == null || target == null || source.IsOriginal || !GraphicPropertiesMergePolicy.ShouldCopy(strength, source.IsOriginal, target.IsOriginal))
                return;
            // The snapshot keeps colors as separate channels, so a Revit Color is rebuilt from
            // them here.
            TrySet(() => setter(new DB.Color(source.Red, source.Green, source.Blue)));
        }

        /// <summary>
        /// Swallows any exception from a single setter.
        /// </summary>
        private static void TrySet(Action setter)
        {
            try { setter(); }
            catch { }
        }

        private static GraphicBoolValue Bool(bool value, bool isOriginal)
        {
            return new GraphicBoolValue { Value = value, IsOriginal = isOriginal };
        }

        /// <summary>
        /// Example: a projection weight equal to InvalidPenNumber is flagged original, while any
        /// other pen number is an override.
        /// </summary>
        private static GraphicIntValue Int(int value, int originalValue)
        {
            return new GraphicIntValue { Value = value, IsOriginal = value == originalValue };
        }

        /// <summary>
        /// A null or invalid id is original and stored as -1 with no name. Otherwise the numeric id
        /// is stored with the referenced element's name, or with a null name if the lookup throws
        /// or finds nothing.
        /// </summary>
        private static GraphicIdValue Id(DB.Document document, DB.ElementId id)
        {
            bool invalid = id == null || id == DB.ElementId.InvalidElementId;
            string name = null;
            if (!invalid)
            {
                try
                {
                    DB.Element element = document.GetElement(id);
                    name = element == null ? null : element.Name;
                }
                catch { name = null; }
            }
            return new GraphicIdValue { IsOriginal = invalid, Value = invalid ? -1 : GetElementIdValue(id), Name = name };
        }

        /// <summary>
        /// A null or invalid color is original and stored as zero channels; only a valid color
        /// carries its real channel values.
        /// </summary>
        private static GraphicColorValue Color(DB.Color color)
        {
            bool valid = color != null && color.IsValid;
            return new GraphicColorValue
            {
                IsOriginal = !valid,
                Red = valid ? color.Red : (byte)0,
                Green = valid ? color.Green : (byte)0,
                Blue = valid ? color.Blue : (byte)0
            };
        }

        /// <summary>
        /// Ids are stored through IntegerValue, and ToElementId casts back to int, so the round
        /// trip holds only for values within int range.
        /// </summary>
        private static long GetElementIdValue(DB.ElementId id)
        {
            return id.IntegerValue;
        }

        private static DB.ElementId ToElementId(long value)
        {
            return new DB.ElementId((int)value);
        }
    }
}
