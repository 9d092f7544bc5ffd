/*
 * Builds the input for one check run: the constructor stores the application, its active UI
 * document, the options and a reference point, then resolves the candidate elements once through
 * CollectCandidates and ElementCandidateFilter. Candidates is turned into a list, so later changes
 * to the selection or model do not alter it. Document and View are read through UIDocument on each
 * access. An explicit id list takes priority over the options' scope.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Core
{
    /// <summary>
    /// Immutable snapshot for one execution. It copies selection/candidates once so
    /// long-running checks do not depend on mutable UI state.
    /// </summary>
    internal sealed class CheckContext
    {
        public CheckContext(UIApplication application, CheckOptions options, XYZ referencePoint)
            : this(application, options, referencePoint, null)
        {
        }

        public CheckContext(
            UIApplication application,
            CheckOptions options,
            XYZ referencePoint,
            IEnumerable<ElementId> fixedCandidateIds)
        {
            // UIDocument must be assigned before CollectCandidates runs at the end of the
            // constructor, because the document and selection are read from it.
            UIApplication = application;
            UIDocument = application.ActiveUIDocument;
            Options = options;
            // A null reference point becomes the internal origin (0,0,0), so checks can subtract
            // it without a null test.
            ReferencePoint = referencePoint ?? XYZ.Zero;
            Candidates = CollectCandidates(UIDocument, options, fixedCandidateIds);
        }

        public UIApplication UIApplication { get; private set; }

        public UIDocument UIDocument { get; private set; }

        public Document Document
        {
            get { return UIDocument.Document; }
        }

        public View View
        {
            get { return UIDocument.ActiveView; }
        }

        public CheckOptions Options { get; private set; }

        public XYZ ReferencePoint { get; private set; }

        public IReadOnlyList<Element> Candidates { get; private set; }

        private static IReadOnlyList<Element> CollectCandidates(
            UIDocument uiDocument,
            CheckOptions options,
            IEnumerable<ElementId> fixedCandidateIds)
        {
            Document document = uiDocument.Document;
            IEnumerable<Element> rawCandidates;
            // Branch order is fixed ids first, then selection, then entire model. Any other Scope
            // value, including ActiveView, falls through to the view-limited collector in the last
            // branch. Ids that no longer resolve give null from GetElement and are dropped.
            if (fixedCandidateIds != null)
            {
                rawCandidates = fixedCandidateIds
                    .Select(document.GetElement)
                    .Where(element => element != null);
            }
            else if (options.Scope == ModelCheckScope.CurrentSelection)
            {
                rawCandidates = uiDocument.Selection
                    .GetElementIds()
                    .Select(document.GetElement)
                    .Where(element => element != null);
            }
            else if (options.Scope == ModelCheckScope.EntireModel)
            {
                rawCandidates = new FilteredElementCollector(document)
                    .WhereElementIsNotElementType()
                    .ToElements();
            }
            else
            {
                rawCandidates = new FilteredElementCollector(document, uiDocument.ActiveView.Id)
                    .WhereElementIsNotElementType()
                    .ToElements();
            }

            // ToList runs the lazy queries here, which fixes the candidate set at construction
            // time. An empty selection or id list gives an empty list.
            return rawCandidates
                .Where(element => ElementCandidateFilter.ShouldCheck(element, options))
                .ToList();
        }
    }
}
