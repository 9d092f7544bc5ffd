/*
 * Revit command class for the single tool command, run with manual transactions.
 */
using Autodesk.Revit.Attributes;

namespace Zalnetra.QuasaLin.CustomToolModule
{
    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolCommand0 : ZentanorCustomRuntimeCommand
    {
        protected override string CommandId { get { return "cpt-refamily"; } }
    }
}
