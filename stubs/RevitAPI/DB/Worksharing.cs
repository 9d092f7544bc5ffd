// Stand-in for Revit's worksharing queries: in a workshared model file an element may name who owns
// (has borrowed) it ("Worksharing": "Owner", see Worksets.cs) and how central's copy stands
// ("CentralStatus", else current with central).
namespace Autodesk.Revit.DB
{
    public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }

    public enum ModelUpdatesStatus { CurrentWithCentral, UpdatedInCentral, DeletedInCentral, NotYetInCentral }

    public static partial class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId)
        {
            string owner = GetWorksharingTooltipInfo(document, elementId).Owner;
            return string.IsNullOrEmpty(owner) ? CheckoutStatus.NotOwned : owner == document.Application?.Username ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.OwnedByOtherUser;
        }
        public static ModelUpdatesStatus GetModelUpdatesStatus(Document document, ElementId elementId)
        {
            GetWorksharingTooltipInfo(document, elementId);
            return document.GetElement(elementId).centralStatus ?? ModelUpdatesStatus.CurrentWithCentral;
        }
    }
}
