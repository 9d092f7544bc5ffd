/*
 * Lists the results a module activation can report, from success through deferral, rejection and
 * rollback to quarantine or restart.
 */
#region Namespaces
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;
using Zalnetra.QuasaLin.ModuleHost.Migration;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
#endregion

namespace Zalnetra.QuasaLin.ModuleHost
{
    /// <summary>
    /// NoChange is separate from Activated, so callers can tell an unchanged module from a fresh
    /// activation.
    /// </summary>
    public enum ZentanorModuleActivationOutcome
    {
        Activated,
        DeferredBusy,
        Rejected,
        RolledBack,
        FailedWithoutRollback,
        NoChange,
        Quarantined,
        RestartRequired
    }
}
