using Autodesk.Revit.DB;

namespace Zalnetra.JalveLio.ProductionBatches
{
    /// <summary>
    /// A long model read that the session advances one time slice per idle pass: Step returns true
    /// once every element has been visited, and Status tells the progress so far.
    /// </summary>
    internal interface IBatchScan
    {
        string Status { get; }
        bool Step(Document document);
    }
}
