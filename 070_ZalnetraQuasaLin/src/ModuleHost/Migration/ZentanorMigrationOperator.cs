/*
 * Declares the migration ports for finishing or undoing a runtime change, turning a signed
 * snapshot into a catalog, and naming how a commit ended.
 */
#region Namespaces
using Zalnetra.QuasaLin.Modules;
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

namespace Zalnetra.QuasaLin.ModuleHost.Migration
{
    /// <summary>
    /// A runtime change is finished with Commit or undone with Rollback.
    /// </summary>
    public interface IZentanorMigrationRuntimeCommitPort
    {
        void Commit();
        void Rollback();
    }

    /// <summary>
    /// Generic over the catalog type, so one verifier contract serves any catalog shape; utcNow
    /// lets verification depend on time.
    /// </summary>
    public interface IZentanorMigrationSnapshotVerifier<TCatalog>
    {
        TCatalog Verify(ZentanorMigrationSignedSnapshot snapshot, DateTime utcNow);
    }

    /// <summary>
    /// Every value begins with Committed or ends with RestartRequired; none of them reports a plain
    /// failure.
    /// </summary>
    public enum ZentanorMigrationCommitOutcome
    {
        Committed, CommittedCleanupPending, CommittedRuntimeRestartRequired,
        DecisionIndeterminateRestartRequired
    }
}
