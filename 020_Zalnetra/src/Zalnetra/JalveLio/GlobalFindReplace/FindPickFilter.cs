/*
 * Limits interactive picking to elements of this document that have at least one named owner
 * FindApi can describe. Picking references is never allowed, and any exception during the check
 * rejects the element.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    internal sealed class FindPickFilter : ISelectionFilter
    {
        readonly Document document;

        internal FindPickFilter(Document doc)
        {
            document = doc;
        }

        public bool AllowElement(Element element)
        {
            try
            {
                return element != null && element.Document.Equals(document) && FindApi.NamedOwners(element).Any(owner => FindApi.Describe(owner) != null);
            }
            catch { return false; }
        }

        public bool AllowReference(Reference reference, XYZ point)
        {
            return false;
        }
    }
}
