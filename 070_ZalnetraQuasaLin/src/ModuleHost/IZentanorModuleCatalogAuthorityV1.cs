/*
 * Declares one yes-or-no check on whether a module manifest is authorized.
 */
#region Namespaces
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.AccessControl;
using Zalnetra.QuasaLin.LiveRibbon;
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
    public interface IZentanorModuleCatalogAuthorityV1
    {
        /// <summary>
        /// Takes channel, module, release, manifest hash and signing key id together with the
        /// current UTC time, so the answer can depend on time as well as identity.
        /// </summary>
        bool IsManifestAuthorized(string channel, string moduleId, string release,
            string manifestSha256, string signingKeyId, DateTime utcNow);
    }
}
