// Stand-in for Revit's FailureSeverity: how serious a failure message of a transaction is.
namespace Autodesk.Revit.DB
{
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
}
