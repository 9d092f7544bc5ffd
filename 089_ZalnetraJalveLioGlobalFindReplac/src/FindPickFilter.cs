/*
 * Limits interactive picking to elements of one document that have at least one named owner
 * FindApi can describe as a row. References are always rejected, and any exception during the
 * check counts as a rejection.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    internal sealed class FindPickFilter : ISelectionFilter
    {
        private readonly Document document;

        internal FindPickFilter(Document doc)
        {
            document = doc;
        }

        public bool AllowElement(Element element)
        {
            try
            {
                return element != null && element.Document.Equals(document) &&
                    FindApi.NamedOwners(element).Any(owner => FindApi.Describe(owner) != null);
            }
            catch
            {
                return false;
            }
        }

        public bool AllowReference(Reference reference, Autodesk.Revit.DB.XYZ point)
        {
            return false;
        }
    }
}
