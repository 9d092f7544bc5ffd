/*
 * Collects the model elements the check runs on, from the current selection or from picks in the
 * host model or in loaded links. Each TargetReference holds the host document, a host element id
 * and, for a link, the id inside the linked document. ResolveElement turns that back into an
 * element plus its transform into host coordinates. Every selection method removes duplicates by
 * StableKey, keeping the first occurrence. The IsProcessable rule drives both the pick filters and
 * the later filtering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.PlaneAlignmentCheck
{
    internal sealed class TargetReference
    {
        internal Document HostDocument; internal ElementId HostElementId, LinkedElementId;
        /// <summary>
        /// A null or invalid linked id marks a host target.
        /// </summary>
        internal bool IsLinked { get { return LinkedElementId != null && !LinkedElementId.Equals(ElementId.InvalidElementId); } }
        /// <summary>
        /// A host target returns the host element with the identity transform. A linked target
        /// needs the host id to name a RevitLinkInstance with a loaded document; otherwise the
        /// method returns null and toHost stays identity. When the link resolves, toHost is the
        /// link's total transform, which maps linked coordinates into the host model.
        /// </summary>
        internal Element ResolveElement(out Transform toHost)
        {
            toHost = Transform.Identity;
            Element host = HostDocument.GetElement(HostElementId);
            if (!IsLinked) return host;
            var link = host as RevitLinkInstance;
            Document linked = link == null ? null : link.GetLinkDocument();
            if (linked == null) return null;
            toHost = link.GetTotalTransform();
            return linked.GetElement(LinkedElementId);
        }
        /// <summary>
        /// The key is the host id alone, or the host id and linked id joined by a colon, so the
        /// same element picked twice yields one key.
        /// </summary>
        internal string StableKey { get { return (HostElementId == null ? "" : HostElementId.ToString()) + (IsLinked ? ":" + LinkedElementId.ToString() : ""); } }
    }

    internal static class TargetSelection
    {
        internal static List<TargetReference> FromCurrent(UIDocument ui)
        {
            // The current selection may hold types, views or non-model elements, so it is filtered
            // here; the pick methods rely on their filters for this.
            return ui.Selection.GetElementIds().Select(id => CreateHost(ui.Document, id)).Where(target => IsProcessable(target)).GroupBy(target => target.StableKey).Select(group => group.First()).ToList();
        }
        internal static List<TargetReference> PickHost(UIDocument ui)
        {
            var filter = new ModelElementFilter();
            IList<Reference> references = ui.Selection.PickObjects(ObjectType.Element, filter, "Pick model elements; Finish when done");
            return references.Select(reference => CreateHost(ui.Document, reference.ElementId)).GroupBy(target => target.StableKey).Select(group => group.First()).ToList();
        }
        internal static List<TargetReference> PickRectangle(UIDocument ui)
        {
            var filter = new ModelElementFilter();
            return ui.Selection.PickElementsByRectangle(filter, "Window-select model elements")
                .Select(element => CreateHost(ui.Document, element.Id))
                .GroupBy(target => target.StableKey).Select(group => group.First()).ToList();
        }
        internal static List<TargetReference> PickLinked(UIDocument ui)
        {
            var filter = new LinkedModelElementFilter(ui.Document);
            IList<Reference> references = ui.Selection.PickObjects(
                ObjectType.LinkedElement, filter, "Pick model elements in loaded links; Finish when done");
            // ElementId names the link instance and LinkedElementId names the element inside the
            // link. The results are checked again with IsProcessable after the pick.
            return references.Select(reference => new TargetReference { HostDocument = ui.Document, HostElementId = reference.ElementId, LinkedElementId = reference.LinkedElementId })
                .Where(IsProcessable).GroupBy(target => target.StableKey).Select(group => group.First()).ToList();
        }
        internal static bool IsProcessable(TargetReference target)
        {
            if (target == null || target.HostDocument == null) return false;
            // A resolution failure of any kind counts as not processable.
            try
            {
                Transform unused;
                return IsProcessable(target.ResolveElement(out unused));
            }
            catch { return false; }
        }
        private static bool IsProcessable(Element element)
        {
            // Only elements in a model category pass; types, views and elements without a category
            // are excluded.
            return element != null && !(element is ElementType) && !(element is View) && element.Category != null && element.Category.CategoryType == CategoryType.Model;
        }
        private static TargetReference CreateHost(Document document, ElementId id)
        {
            return new TargetReference { HostDocument = document, HostElementId = id, LinkedElementId = ElementId.InvalidElementId };
        }

        private sealed class ModelElementFilter : ISelectionFilter
        {
            public bool AllowElement(Element element) { return IsProcessable(element); }
            public bool AllowReference(Reference reference, XYZ position) { return false; }
        }
        private sealed class LinkedModelElementFilter : ISelectionFilter
        {
            private readonly Document hostDocument;
            internal LinkedModelElementFilter(Document host) { hostDocument = host; }
            /// <summary>
            /// Link instances pass the element stage so that the elements inside them reach
            /// AllowReference.
            /// </summary>
            public bool AllowElement(Element element) { return element is RevitLinkInstance; }
            public bool AllowReference(Reference reference, XYZ position)
            {
                try
                {
                    // If the link is not loaded, the linked document is null and the hovered
                    // reference is rejected.
                    var link = hostDocument.GetElement(reference.ElementId) as RevitLinkInstance;
                    var linked = link == null ? null : link.GetLinkDocument();
                    return linked != null && IsProcessable(linked.GetElement(reference.LinkedElementId));
                }
                catch { return false; }
            }
        }
    }
}
