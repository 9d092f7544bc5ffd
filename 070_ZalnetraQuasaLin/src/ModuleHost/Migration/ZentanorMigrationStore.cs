/*
 * Declares the migration checkpoint contracts: a store that is read at a given time and whose
 * writes each carry an operation id and the revision the caller expects; a protector that wraps
 * and unwraps bytes under a context; and the four checkpoint phases.
 */
#region Namespaces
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
    public interface IZentanorMigrationCheckpointStore
    {
        ZentanorMigrationCheckpointView Read(DateTime utcNow);
        /// <summary>
        /// Prepare alone takes prepared and expiry times along with the candidate snapshot; each
        /// later write repeats the operationId and an expected revision.
        /// </summary>
        ZentanorMigrationPreparedWrite Prepare(long expectedRevision, string operationId,
            DateTime preparedUtc, DateTime expiresUtc, ZentanorMigrationSignedSnapshot candidate);
        ZentanorMigrationCheckpointView CommitCandidate(string operationId,
            long expectedRevision, DateTime utcNow);
        ZentanorMigrationCheckpointView CommitDecision(string operationId,
            long expectedRevision, DateTime utcNow);
        ZentanorMigrationCheckpointView FinalizeCandidate(string operationId,
            long expectedRevision, DateTime utcNow);
        ZentanorMigrationCheckpointView Rollback(string operationId,
            long expectedRevision, DateTime utcNow);
    }

    /// <summary>
    /// Both directions take a context, so Unprotect is called with the context bytes that went into
    /// Protect.
    /// </summary>
    public interface IZentanorMigrationDataProtector
    {
        byte[] Protect(byte[] plaintext, byte[] context);
        byte[] Unprotect(byte[] protectedBytes, byte[] context);
    }

    public enum ZentanorMigrationCheckpointPhase
    {
        Stable, Prepared, DurableCandidate, DurableDecision
    }
}
