using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZENTANOR.Tools.GraphicProperties
{
    /// <summary>
    /// The Load and Save buttons are available in a view that takes per-element overrides.
    /// </summary>
    public sealed class GraphicPropertiesAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            UIDocument document = applicationData == null ? null : applicationData.ActiveUIDocument;
            return document != null && GraphicPropertiesService.IsSupportedView(document.Document.ActiveView);
        }
    }
}
