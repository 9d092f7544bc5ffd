/*
 * Declares a transactional ribbon composer: BeginUpdate returns a surface that takes the composer
 * calls and is then committed or disposed.
 */
#region Namespaces
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.AccessControl;
using Zalnetra.QuasaLin.LiveRibbon;
using Zalnetra.QuasaLin.Modules;
using Zalnetra.QuasaLin.ModuleHost.Migration;
using System;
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

namespace Zalnetra.QuasaLin.ModuleHost
{
    /// <summary>
    /// Inherits the composer methods, so edits go through the transaction object, and IDisposable
    /// gives the way out when Commit is not reached.
    /// </summary>
    public interface IZentanorRibbonSurfaceTransactionV1 : IZentanorRibbonComposerV1, IDisposable
    {
        void Commit();
    }

    public interface IZentanorRibbonTransactionalComposerV1
    {
        IZentanorRibbonSurfaceTransactionV1 BeginUpdate();
    }
}
