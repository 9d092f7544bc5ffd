/*
 * Ties an animation scene to one Revit document and 3D view, and fingerprints the view's framing
 * and visibility settings when it is constructed. Later checks compare a fresh fingerprint with
 * that fixed one and refuse to continue if the camera, crop, section box, template, style, detail
 * level, category or filter settings have changed. It also duplicates views for scenes and
 * rendering and tracks whether a first baseline capture has happened. It keeps display labels by
 * element id and answers category and filter visibility questions for captured elements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using UiDocument = Autodesk.Revit.UI.UIDocument;

namespace Zalnetra.JalveLio.Animation {
    internal sealed class NativeScene {
        internal readonly Document Document;
        private readonly Dictionary<string, string> labels = new Dictionary<string, string>();
        /// <summary>
        /// Signature taken from the view at construction; every later check compares against it.
        /// </summary>
        private readonly string fixedFrame;
        /// <summary>
        /// Set by CompleteCapture. After that, an empty previous state no longer counts as a first
        /// capture.
        /// </summary>
        private bool baselineCaptured;

        internal NativeScene(Document document, View3D view) {
            Document = document;
            View = view;
            ValidateView(view);
            fixedFrame = FrameSignature(view);
        }

        internal View3D View { get; private set; }
        internal string FixedFrameSignature => fixedFrame;

        internal static void ValidateView(View3D view) {
            // A usable view is a non-template 3D view that has a crop box and that Revit allows to
            // be duplicated.
            if (view == null || view.IsTemplate || view.CropBox == null) {
                throw new InvalidOperationException("Open the existing 3D view you want to record, then press Add Keyframe.");
            }
            if (!view.CanViewBeDuplicated(ViewDuplicateOption.Duplicate)) {
                throw new InvalidOperationException("This 3D view cannot be duplicated. Choose a duplicable 3D view.");
            }
        }

        internal static View3D Duplicate(Document document, View3D source, string prefix) {
            ValidateView(source);
            View3D duplicate;
            using (Transaction transaction = new Transaction(document, prefix)) {
                if (transaction.Start() != TransactionStatus.Started) {
                    throw new InvalidOperationException("Could not start scene creation.");
                }
                // The copy gets a random 8-character hex suffix so repeated duplicates of one
                // source have distinct names.
                duplicate = (View3D)document.GetElement(source.Duplicate(ViewDuplicateOption.Duplicate));
                duplicate.Name = prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
                // Lock is re-applied only for scene copies made with the exact prefix "ZENTANOR
                // Animation Scene". Render copies stay unlocked.
                bool duplicateLocked = source.IsLocked && prefix == "ZENTANOR Animation Scene";
                // The copy is unlocked so its orientation can be set. For a locked source, its
                // saved orientation rather than its live one is applied.
                if (duplicate.IsLocked) {
                    duplicate.Unlock();
                }
                duplicate.SetOrientation(FrameOrientation(source));
                // The crop box is copied only when it is active, and the crop border is always
                // hidden in the copy.
                if (source.CropBoxActive) {
                    duplicate.CropBox = source.CropBox;
                }
                duplicate.CropBoxActive = source.CropBoxActive;
                duplicate.CropBoxVisible = false;
                if (duplicateLocked) {
                    duplicate.SaveOrientationAndLock();
                }
                if (transaction.Commit() != TransactionStatus.Committed) {
                    throw new InvalidOperationException("Scene creation rolled back.");
                }
            }
            return duplicate;
        }

        internal void Validate(UiDocument ui, bool requireOutputFrame) {
            // Requires the same open document, a live view and that view being the active one. Any
            // difference from the fixed signature, as reported by FrameFence, is then shown to the
            // user.
            if (!Document.IsValidObject || ui == null || !Document.Equals(ui.Document) || !View.IsValidObject) {
                throw new InvalidOperationException("Return to the open document that owns this animation scene.");
            }
            if (!View.Id.Equals(ui.ActiveView.Id)) {
                throw new InvalidOperationException("Activate the animation scene view first.");
            }
            string change = FrameFence.ChangedSetting(fixedFrame, FrameSignature(View), requireOutputFrame);
            if (change != null) {
                throw new InvalidOperationException("Scene setting changed: " + change +
                    ". Restore it or reopen Animation from the desired view.");
            }
        }

        internal NativeCapture BeginCapture(IEnumerable<ElementState> previous) {
            if (previous == null) {
                throw new ArgumentNullException("previous");
            }
            // Keyed by UniqueId with ordinal comparison; duplicate ids in previous throw.
            Dictionary<string, ElementState> baseline = previous.ToDictionary(state => state.UniqueId, StringComparer.Ordinal);
            // Example: a new scene with no prior states gives firstCapture true and skips the
            // frame check. After CompleteCapture, or with any previous state, the frame must match
            // the fixed signature.
            bool firstCapture = !baselineCaptured && baseline.Count == 0;
            bool validFrame = firstCapture || FrameFence.ChangedSetting(fixedFrame, FrameSignature(View), true) == null;
            return new NativeCapture(this, baseline, firstCapture, validFrame);
        }

        internal void CompleteCapture() {
            baselineCaptured = true;
        }

        internal void SetLabel(Element element) {
            labels[element.UniqueId] = element.Name + " [" + element.Id + "]" +
                (element is RevitLinkInstance ? " — whole linked model only; linked members unavailable" : "");
        }

        internal bool CategoryVisible(Category category) {
            // Walks the category and its parents; if any level that can be hidden is hidden, the
            // category counts as not visible.
            for (Category current = category; current != null; current = current.Parent) {
                if (View.CanCategoryBeHidden(current.Id) && View.GetCategoryHidden(current.Id)) {
                    return false;
                }
            }
            return true;
        }

        internal bool HiddenByFilter(Element element, IEnumerable<ElementId> filters) {
            // Returns true if a given filter is a selection filter listing the element, or a
            // parameter filter for the element's category whose element filter is absent or passes
            // the element. The filter's visibility in the view is not checked here.
            foreach (ElementId id in filters) {
                Element filter = Document.GetElement(id);
                SelectionFilterElement selection = filter as SelectionFilterElement;
                if (selection != null && selection.GetElementIds().Contains(element.Id)) {
                    return true;
                }
                ParameterFilterElement parameter = filter as ParameterFilterElement;
                if (parameter != null && parameter.GetCategories().Contains(element.Category.Id)) {
                    using (ElementFilter parameterFilter = parameter.GetElementFilter()) {
                        if (parameterFilter == null || parameterFilter.PassesFilter(element)) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        internal string Label(string identity) {
            string label;
            // Falls back to the raw identity when no label has been set.
            return labels.TryGetValue(identity, out label) ? label : identity;
        }

        internal static bool IsModelElement(Element element) {
            // Model elements only: not view-specific, with a model category, and neither
            // displacement sets nor views.
            return element != null && !element.ViewSpecific && element.Category != null &&
                element.Category.CategoryType == CategoryType.Model && !(element is DisplacementElement) &&
                !(element is View);
        }

        internal static string FrameSignature(View3D view) {
            ViewOrientation3D orientation = FrameOrientation(view);
            // Order matters because comparison is on the joined string. Category and filter
            // entries are sorted so Revit's iteration order cannot change the result.
            List<string> values = new List<string> {
                view.IsPerspective.ToString(),
                view.CropBoxActive.ToString(),
                view.CropBoxVisible.ToString(),
                Vector(orientation.EyePosition),
                Vector(orientation.UpDirection),
                Vector(orientation.ForwardDirection),
                BoxSignature(view.CropBox),
                view.ViewTemplateId.ToString(),
                view.DisplayStyle.ToString(),
                view.DetailLevel.ToString(),
                view.IsSectionBoxActive.ToString()
            };
            if (view.IsSectionBoxActive) {
                // Section box bounds are included only when the box is active, so the extents of
                // an inactive box are ignored.
                values.Add(BoxSignature(view.GetSectionBox()));
            }
            List<string> categories = new List<string>();
            foreach (Category category in view.Document.Settings.Categories) {
                AddCategorySignature(view, category, categories);
            }
            categories.Sort(StringComparer.Ordinal);
            values.AddRange(categories);
            values.AddRange(view.GetFilters().OrderBy(id => id.ToString(), StringComparer.Ordinal)
                .Select(id => "filter=" + id + "," + view.GetFilterVisibility(id)));
            return string.Join("|", values.ToArray());
        }

        internal static ViewOrientation3D FrameOrientation(View3D view) {
            // Locked views are compared by their saved orientation.
            return view.IsLocked ? view.GetSavedOrientation() : view.GetOrientation();
        }

        private static void AddCategorySignature(View view, Category category, List<string> values) {
            // Recurses into subcategories, recording the hidden state only for those the view
            // allows to be hidden.
            if (view.CanCategoryBeHidden(category.Id)) {
                values.Add("category=" + category.Id + "," + view.GetCategoryHidden(category.Id));
            }
            foreach (Category child in category.SubCategories) {
                AddCategorySignature(view, child, values);
            }
        }

        private static string BoxSignature(BoundingBoxXYZ box) {
            return Vector(box.Min) + "|" + Vector(box.Max) + "|" + Vector(box.Transform.Origin) + "|" +
                Vector(box.Transform.BasisX) + "|" + Vector(box.Transform.BasisY) + "|" + Vector(box.Transform.BasisZ);
        }

        private static string Vector(XYZ value) {
            // The round-trip "R" format in invariant culture keeps the full value of each
            // coordinate, so even tiny camera moves change the signature. The result also does not
            // depend on the user's locale.
            return string.Join(",", new[] { value.X, value.Y, value.Z }
                .Select(number => number.ToString("R", CultureInfo.InvariantCulture)).ToArray());
        }
    }
}
