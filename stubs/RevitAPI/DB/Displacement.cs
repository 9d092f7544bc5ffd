// Stand-in for Revit's displaced views (DisplacementElement): a view-specific element that draws
// model elements of its view moved by an offset, added to its parent's.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class DisplacementElement : Element
    {
        [JsonProperty("DisplacedIds")] internal List<long> displacedIds = new List<long>();
        [JsonProperty("Displacement")] internal XYZ displacement = XYZ.Zero;
        [JsonProperty("ParentId")] internal long parentId = -1;

        public ICollection<ElementId> GetDisplacedElementIds() => displacedIds.Select(i => new ElementId(i)).ToList();
        public XYZ GetAbsoluteDisplacement() => displacement + ((document?.GetElement(new ElementId(parentId)) as DisplacementElement)?.GetAbsoluteDisplacement() ?? XYZ.Zero);
        internal override bool DependsOn(long other) => base.DependsOn(other) || parentId == other;

        public static ICollection<ElementId> GetDisplacementElementIds(View view)
            => view.Document.elements.OfType<DisplacementElement>().Where(d => d.ownerViewId == view.id).Select(d => d.Id).ToList();

        /// <summary>Model elements of the project (not views, view-specific elements or displacements).</summary>
        public static bool IsAllowedAsDisplacedElement(Element element)
            => element != null && !(element is DisplacementElement) && !(element is View) && !element.ViewSpecific && element.Category?.CategoryType == CategoryType.Model;

        public static DisplacementElement Create(Document document, ICollection<ElementId> elementsToDisplace, XYZ displacement, View ownerView, DisplacementElement parentDisplacementElement)
        {
            document.EnsureModifiable();
            if (elementsToDisplace.Count == 0 || elementsToDisplace.Any(i => !IsAllowedAsDisplacedElement(document.GetElement(i)))
                || GetDisplacementElementIds(ownerView).Any(d => ((DisplacementElement)document.GetElement(d)).displacedIds.Intersect(elementsToDisplace.Select(i => i.Value)).Any()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("An element cannot be displaced in this view.");
            return document.AddElement(new DisplacementElement
            {
                ownerViewId = ownerView.id, displacement = displacement, parentId = parentDisplacementElement?.id ?? -1,
                displacedIds = elementsToDisplace.Select(i => i.Value).ToList(),
            });
        }

        /// <summary>Stand-in only: how far the view draws the element from its place.</summary>
        internal static XYZ OffsetIn(View view, Element element)
            => view.Document.elements.OfType<DisplacementElement>().Where(d => d.ownerViewId == view.id && d.displacedIds.Contains(element.id))
                   .Select(d => d.GetAbsoluteDisplacement()).FirstOrDefault() ?? XYZ.Zero;
    }
}
