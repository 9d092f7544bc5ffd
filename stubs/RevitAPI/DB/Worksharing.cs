// Stand-in for Revit's worksharing queries: in a workshared model file an element may name who has it
// borrowed ("Borrower") and how central's copy stands ("CentralStatus", else current with central).
namespace Autodesk.Revit.DB
{
    public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }

    public enum ModelUpdatesStatus { CurrentWithCentral, UpdatedInCentral, DeletedInCentral, NotYetInCentral }

    public class WorksharingTooltipInfo
    {
        internal WorksharingTooltipInfo(string owner) { Owner = owner ?? ""; }
        public string Owner { get; }
    }

    public static class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId)
        {
            string borrower = Of(document, elementId).borrower;
            return string.IsNullOrEmpty(borrower) ? CheckoutStatus.NotOwned : borrower == document.Application?.Username ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.OwnedByOtherUser;
        }
        public static ModelUpdatesStatus GetModelUpdatesStatus(Document document, ElementId elementId) => Of(document, elementId).centralStatus ?? ModelUpdatesStatus.CurrentWithCentral;
        public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document document, ElementId elementId) => new WorksharingTooltipInfo(Of(document, elementId).borrower);

        private static Element Of(Document document, ElementId elementId)
        {
            if (!document.IsWorkshared) throw new Autodesk.Revit.Exceptions.ArgumentException("The document is not workshared.");
            return document.GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
        }
    }
}
