/*
 * Declares the port a native catalog change goes through: preflight checks, a checkpoint around
 * module activation and removal, ribbon apply and restore, and setting or clearing the catalog
 * authority; plus the native initialization states.
 */
#region Namespaces
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Zalnetra.QuasaLin.ModuleHost.Migration;
using System.Diagnostics.Eventing;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
#endregion

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    /// <summary>
    /// Each acting call has a preflight twin (PreflightActivate with Activate, PreflightRemove with
    /// Remove, PreflightRibbon with ApplyRibbon), and BeginCheckpoint takes the module ids the
    /// checkpoint covers before CommitCheckpoint or RollbackCheckpoint ends it.
    /// </summary>
    internal interface IZentanorNativeCatalogTransitionPort
    {
        void SetAuthority(ZentanorNativeCatalog catalog);
        void ClearAuthority();
        void PreflightRibbon(ZentanorNativeCatalog catalog);
        void PreflightActivate(ZentanorNativeModuleEntry entry);
        void PreflightRemove(string moduleId);
        void BeginCheckpoint(string[] moduleIds);
        void CommitCheckpoint();
        void RollbackCheckpoint();
        void Activate(ZentanorNativeModuleEntry entry);
        void Remove(string moduleId);
        void ApplyRibbon(ZentanorNativeCatalog catalog);
        void RestoreRibbon(ZentanorNativeCatalog catalog);
    }

    internal enum ZentanorNativeInitializationState { Uninitialized, Ready, RestartRequired }
}
