/*
 * Declares the silent update contracts: read a release session, prepare it into a pending update
 * that can be refreshed and applied, report a status and code back, plus a delegate for artifact
 * downloads bounded by size and hash.
 */
#region Namespaces
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using Zalnetra.QuasaLin.AccessControl;
using Zalnetra.QuasaLin.LiveRibbon;
using Zalnetra.QuasaLin.ModuleHost.Migration;
#endregion

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    /// <summary>
    /// Disposable, so a prepared update is disposed by the caller whether or not Apply ran.
    /// </summary>
    internal interface IZentanorPendingSilentUpdate : IDisposable
    {
        NativeUpdateReleaseSession Session { get; }
        bool NeedsApi { get; }
        void Refresh(CancellationToken cancel);
        string Apply(CancellationToken cancel);
    }

    internal interface IZentanorSilentUpdatePort
    {
        string Binding();
        NativeUpdateReleaseSession Read(string kind, CancellationToken cancel);
        IZentanorPendingSilentUpdate Prepare(NativeUpdateReleaseSession session,
            CancellationToken cancel);
        void Report(NativeUpdateReleaseSession session, string status,
            string code, CancellationToken cancel);
    }

    /// <summary>
    /// maximumBytes caps the download, expectedLength is optional and null when unknown, and
    /// expectedSha256 is the hash to compare; the bytes go to the caller's destination stream.
    /// </summary>
    internal delegate void ZentanorArtifactDownload(
        Uri source,
        Stream destination,
        long maximumBytes,
        long? expectedLength,
        string expectedSha256,
        CancellationToken cancellation);
}
