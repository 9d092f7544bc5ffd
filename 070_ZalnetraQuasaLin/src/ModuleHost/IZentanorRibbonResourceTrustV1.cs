/*
 * Declares how a ribbon resource path is resolved to a verified full path.
 */
#region Namespaces
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;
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
using System.Windows;
using System.Windows.Interop;
#endregion

namespace Zalnetra.QuasaLin.ModuleHost
{
    public interface IZentanorRibbonResourceTrustV1
    {
        /// <summary>
        /// Takes a catalog hash, a relative path and an expected hash; only when it returns true
        /// does verifiedFullPath carry a result.
        /// </summary>
        bool TryResolve(string catalogSha256, string relativePath,
            string expectedSha256, out string verifiedFullPath);
    }
}
