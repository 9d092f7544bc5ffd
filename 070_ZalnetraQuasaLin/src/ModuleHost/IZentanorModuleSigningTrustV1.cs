/*
 * Declares how a signing key id is resolved to an RSA public key.
 */
#region Namespaces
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
    public interface IZentanorModuleSigningTrustV1
    {
        /// <summary>
        /// Try pattern: on false, publicKey carries no usable key; the utcNow argument lets the
        /// answer for one key id change over time.
        /// </summary>
        bool TryGetPublicKey(string keyId, DateTime utcNow, out RSAParameters publicKey);
    }
}
