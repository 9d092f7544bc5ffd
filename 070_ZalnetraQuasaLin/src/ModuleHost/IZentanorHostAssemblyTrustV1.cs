/*
 * Declares a yes-or-no check on a requested assembly identity, answering whether it counts as an
 * allowed host assembly.
 */
#region Namespaces
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.AccessControl;
using Zalnetra.QuasaLin.Modules;
using Zalnetra.QuasaLin.ModuleHost.Migration;
using System.Diagnostics.Eventing;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
#endregion

namespace Zalnetra.QuasaLin.ModuleHost
{
    public interface IZentanorHostAssemblyTrustV1
    {
        /// <summary>
        /// Receives the full AssemblyName, so an implementation can weigh version and public key
        /// token as well as the simple name.
        /// </summary>
        bool IsAllowedHostAssembly(AssemblyName requestedIdentity);
    }
}
