/*
 * Declares the single call through which an export handoff request reaches a receiver.
 */
namespace ZENTANOR.Contracts.ExportHandoff {
public interface IExportHandoffReceiver {
    void AcceptAndShow(ExportHandoffRequest request);
}
}
