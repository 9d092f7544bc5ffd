/*
 * Contract for a receiver that accepts an export handoff request.
 */
using ZENTANOR.Contracts.ExportHandoff;

namespace ZENTANOR.Contracts.ExportHandoff
{
    public interface IExportHandoffReceiver
    {
        void AcceptAndShow(ExportHandoffRequest request);
    }
}
