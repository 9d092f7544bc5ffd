/*
 * Stores a migration checkpoint as one encrypted file and moves it through a fixed sequence of
 * phases under a lock shared across processes. A state record holds a revision counter, a phase,
 * an operation id with a lease expiry, and committed and candidate snapshots. The codec turns that
 * record into a bounded binary layout. The store seals the bytes with a data protector bound to
 * the file's path, frames them as base64 behind a text header, and writes them through a temporary
 * file. Callers advance an operation with Prepare, then CommitCandidate, then CommitDecision, then
 * FinalizeCandidate, or they call Rollback, and each call checks the revision against the stored
 * one. Read and Prepare clear an operation whose lease has expired and whose owner handle is no
 * longer held, and Prepare also promotes a durable decision to committed before starting a new
 * operation.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Zalnetra.QuasaLin.ModuleHost.Migration
{
    /// <summary>
    /// Mutable record of one native payload and its envelope, plus optional legacy provenance. The
    /// codec's ValidateSnapshot sets the allowed shape, and Clone deep-copies its byte arrays
    /// before the store keeps it or returns it.
    /// </summary>
    public sealed class ZentanorMigrationSignedSnapshot
    {
        public ZentanorMigrationSelector Selector { get; set; }
        public string NativeSourcePath { get; set; }
        public string PackageRoot { get; set; }
        public string Channel { get; set; }
        public int RevitYear { get; set; }
        public byte[] NativePayload { get; set; }
        public byte[] NativeEnvelope { get; set; }
        public string LegacySourcePath { get; set; }
        public byte[] LegacyEnvelope { get; set; }
        public string LegacyRevision { get; set; }
        public bool DefaultMaskRetired { get; set; }
    }
    /// <summary>
    /// The store returns this read-only projection after each read or mutation. ReplaySnapshot is a
    /// clone, so changing it does not alter the store's state.
    /// </summary>
    public sealed class ZentanorMigrationCheckpointView
    {
        /// <summary>
        /// Goes up by one on every written change, automatic recovery included, so the caller must
        /// pass the latest value back as the expected revision.
        /// </summary>
        public long Revision { get; internal set; }
        public ZentanorMigrationCheckpointPhase Phase { get; internal set; }
        public string OperationId { get; internal set; }
        /// <summary>
        /// Holds DateTime.MinValue whenever the phase is Stable.
        /// </summary>
        public DateTime OperationExpiresUtc { get; internal set; }
        public ZentanorMigrationSignedSnapshot ReplaySnapshot { get; internal set; }
    }
    /// <summary>
    /// The setters are internal, so only code in this assembly can fill a verified snapshot;
    /// outside callers can only read it.
    /// </summary>
    public sealed class ZentanorMigrationVerifiedSnapshot<TCatalog>
    {
        public ZentanorMigrationSignedSnapshot Snapshot { get; internal set; }
        public TCatalog Catalog { get; internal set; }
        public string NativeGenerationSha256 { get; internal set; }
        public string LegacyEnvelopeSha256 { get; internal set; }
    }
    /// <summary>
    /// Authorization is internal, so outside callers see only the revision, the flags, the detail
    /// and the selected snapshot.
    /// </summary>
    public sealed class ZentanorMigrationDecision<TCatalog>
    {
        public long BaseRevision { get; internal set; }
        public bool RequiresActivation { get; internal set; }
        public bool CandidateRejected { get; internal set; }
        public string Detail { get; internal set; }
        public ZentanorMigrationVerifiedSnapshot<TCatalog> Selected { get; internal set; }
        internal ZentanorMigrationAuthorizedDecision<TCatalog> Authorization { get; set; }
    }
    /// <summary>
    /// Prepare returns this. Revision is the value after the Prepared write and is what
    /// CommitCandidate and Rollback expect next. PreviousReplaySnapshot is a clone of the snapshot
    /// that was committed before this operation began.
    /// </summary>
    public sealed class ZentanorMigrationPreparedWrite
    {
        public string OperationId { get; internal set; }
        public long Revision { get; internal set; }
        public ZentanorMigrationSignedSnapshot PreviousReplaySnapshot { get; internal set; }
        /// <summary>
        /// Open handle on the owner file, shared for reading only. While it stays undisposed,
        /// IsOwnerLive reports true and expired-lease recovery leaves the operation alone. Once it
        /// is disposed, a later Read or Prepare can discard the operation after its lease has
        /// passed.
        /// </summary>
        internal IDisposable Ownership { get; set; }
    }
    internal sealed class ZentanorMigrationAuthorizedDecision<TCatalog>
    {
        internal object Owner;
        internal ZentanorMigrationSignedSnapshot Snapshot;
        internal string NativeGenerationSha256;
        internal string LegacyEnvelopeSha256;
    }
    /// <summary>
    /// Raised for a revision mismatch, a wrong phase or operation id, a busy lock, or a held owner
    /// file. Corrupt or unsafe checkpoint files raise InvalidDataException instead.
    /// </summary>
    public sealed class ZentanorMigrationCheckpointConflictException : InvalidOperationException
    {
        public ZentanorMigrationCheckpointConflictException(string message) : base(message) { }
    }
    public sealed class ZentanorMigrationCommitResult
    {
        public ZentanorMigrationCommitOutcome Outcome { get; internal set; }
        public Exception PostDecisionError { get; internal set; }
    }
    /// <summary>
    /// Mutable in-memory form of the stored file. Committed is the last finalized snapshot.
    /// Candidate and OperationId are set only outside the Stable phase, a rule Deserialize enforces
    /// through ValidatePhase.
    /// </summary>
    internal sealed class ZentanorMigrationCheckpointState
    {
        public long Revision;
        public ZentanorMigrationCheckpointPhase Phase;
        public string OperationId;
        public DateTime OperationExpiresUtc;
        public ZentanorMigrationSignedSnapshot Committed;
        public ZentanorMigrationSignedSnapshot Candidate;
    }
    /// <summary>
    /// Writes fields in this order: format version, revision, phase, operation id, expiry ticks,
    /// then the committed and candidate snapshots, each behind a presence flag. Strings and byte
    /// arrays carry an Int32 length prefix, where -1 means null.
    /// </summary>
    internal static class ZentanorMigrationCheckpointCodec
    {
        private const int FormatVersion = 1;
        private const int MaximumNativePayload = 1048576;
        private const int MaximumNativeEnvelope = 2048;
        private const int MaximumLegacyEnvelope = 1048576;
        /// <summary>
        /// This bound covers the whole serialized state, not a single snapshot, and both Serialize
        /// and Deserialize enforce it.
        /// </summary>
        internal const int MaximumPlaintextBytes = 3145728;
        public static byte[] Serialize(ZentanorMigrationCheckpointState value)
        {
            // Applies the same revision and phase checks that Deserialize applies, so a state this
            // method refuses could not be read back either.
            if (value == null || value.Revision < 0 || !Enum.IsDefined(typeof(ZentanorMigrationCheckpointPhase), value.Phase))
            { throw new InvalidDataException("Checkpoint state is invalid."); }
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, new UTF8Encoding(false, true)))
            {
                writer.Write(FormatVersion);
                writer.Write(value.Revision);
                writer.Write((int)value.Phase);
                // The 80-character limit matches the bound that Prepare checks on operation ids.
                WriteString(writer, value.OperationId, 80);
                // ToUniversalTime converts Local and Unspecified values and leaves Utc ones
                // unchanged; Deserialize rebuilds the value with DateTimeKind.Utc.
                writer.Write(value.OperationExpiresUtc.ToUniversalTime().Ticks);
                WriteSnapshot(writer, value.Committed);
                WriteSnapshot(writer, value.Candidate);
                writer.Flush();
                // The size check runs after the whole state is written to memory, so an oversized
                // state is refused before any bytes are returned.
                if (stream.Length > MaximumPlaintextBytes)
                { throw new InvalidDataException("Checkpoint state exceeds bounds."); }
                return stream.ToArray();
            }
        }
        public static ZentanorMigrationCheckpointState Deserialize(byte[] bytes)
        {
            // A zero-length array fails here before any field is read.
            if (bytes == null || bytes.Length < 1 || bytes.Length > MaximumPlaintextBytes)
            { throw new InvalidDataException("Checkpoint plaintext exceeds bounds."); }
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes, false))
                using (BinaryReader reader = new BinaryReader(stream, new UTF8Encoding(false, true)))
                {
                    if (reader.ReadInt32() != FormatVersion)
                    { throw new InvalidDataException("Checkpoint version is unsupported."); }
                    // Field order must match Serialize exactly. A truncated buffer raises
                    // EndOfStreamException and invalid UTF-8 raises a decoder exception; the catch
                    // below rewraps both.
                    ZentanorMigrationCheckpointState state = new ZentanorMigrationCheckpointState { Revision = reader.ReadInt64(), Phase = (ZentanorMigrationCheckpointPhase)reader.ReadInt32(), OperationId = ReadString(reader, 80), OperationExpiresUtc = new DateTime(reader.ReadInt64(), DateTimeKind.Utc), Committed = ReadSnapshot(reader), Candidate = ReadSnapshot(reader) };
                    // Leftover bytes after the candidate snapshot make the buffer invalid even
                    // when every field parsed.
                    if (stream.Position != stream.Length || state.Revision < 0 || !Enum.IsDefined(typeof(ZentanorMigrationCheckpointPhase), state.Phase))
                    { throw new InvalidDataException("Checkpoint state is noncanonical."); }
                    ValidatePhase(state);
                    return state;
                }
            }
            catch (InvalidDataException) { throw; } catch (Exception exception) { throw new InvalidDataException("Checkpoint state is corrupt.", exception); }
        }
        /// <summary>
        /// A Stable state must carry no candidate and no operation id, and every other phase needs
        /// both, because commit, finalize and rollback act on them.
        /// </summary>
        private static void ValidatePhase(ZentanorMigrationCheckpointState value)
        {
            if (value.Phase == ZentanorMigrationCheckpointPhase.Stable)
            { if (value.Candidate != null || !String.IsNullOrEmpty(value.OperationId)) { throw new InvalidDataException("Stable checkpoint contains an operation."); } }
            else if (value.Candidate == null || String.IsNullOrEmpty(value.OperationId) || value.OperationExpiresUtc.Kind != DateTimeKind.Utc)
            { throw new InvalidDataException("Checkpoint operation is incomplete."); }
        }
        private static void WriteSnapshot(BinaryWriter writer, ZentanorMigrationSignedSnapshot value)
        {
            // The presence flag comes first; when it is false, ReadSnapshot returns null and reads
            // nothing further.
            writer.Write(value != null);
            if (value == null) { return; }
            // Validation runs before any snapshot field is written, so an invalid snapshot does
            // not reach the file.
            ValidateSnapshot(value);
            writer.Write((int)value.Selector);
            WriteString(writer, value.NativeSourcePath, 1024); WriteString(writer, value.PackageRoot, 1024);
            WriteString(writer, value.Channel, 16); writer.Write(value.RevitYear);
            WriteBytes(writer, value.NativePayload, MaximumNativePayload); WriteBytes(writer, value.NativeEnvelope, MaximumNativeEnvelope);
            WriteString(writer, value.LegacySourcePath, 1024); WriteBytes(writer, value.LegacyEnvelope, MaximumLegacyEnvelope);
            WriteString(writer, value.LegacyRevision, 160); writer.Write(value.DefaultMaskRetired);
        }
        private static ZentanorMigrationSignedSnapshot ReadSnapshot(BinaryReader reader)
        {
            if (!reader.ReadBoolean()) { return null; }
            ZentanorMigrationSignedSnapshot value = new ZentanorMigrationSignedSnapshot { Selector = (ZentanorMigrationSelector)reader.ReadInt32(), NativeSourcePath = ReadString(reader, 1024), PackageRoot = ReadString(reader, 1024), Channel = ReadString(reader, 16), RevitYear = reader.ReadInt32(), NativePayload = ReadBytes(reader, MaximumNativePayload), NativeEnvelope = ReadBytes(reader, MaximumNativeEnvelope), LegacySourcePath = ReadString(reader, 1024), LegacyEnvelope = ReadBytes(reader, MaximumLegacyEnvelope), LegacyRevision = ReadString(reader, 160), DefaultMaskRetired = reader.ReadBoolean() };
            // Validation runs on read as well, so a blob that unprotects correctly but holds an
            // out-of-range snapshot is still refused.
            ValidateSnapshot(value); return value;
        }
        internal static void ValidateSnapshot(ZentanorMigrationSignedSnapshot value)
        {
            // The channel is compared with ==, so "review" fails. A year of 2018 or 2027 fails,
            // and so do empty native arrays.
            if (value == null || !Enum.IsDefined(typeof(ZentanorMigrationSelector), value.Selector) || String.IsNullOrWhiteSpace(value.NativeSourcePath) || value.NativeSourcePath.Length > 1024 || String.IsNullOrWhiteSpace(value.PackageRoot) || value.PackageRoot.Length > 1024 || (value.Channel != "Review" && value.Channel != "Production") || value.RevitYear < 2019 || value.RevitYear > 2026 || value.NativePayload == null || value.NativePayload.Length < 1 || value.NativePayload.Length > MaximumNativePayload || value.NativeEnvelope == null || value.NativeEnvelope.Length < 1 || value.NativeEnvelope.Length > MaximumNativeEnvelope)
            { throw new InvalidDataException("Signed checkpoint snapshot is invalid."); }
            bool hasLegacy = value.LegacyEnvelope != null;
            // A legacy envelope and a legacy source path must be present together or absent
            // together. Only the NativeOnly selector may lack them, and NativeOnly must lack them.
            // LegacySourcePath is limited to 1024 characters; LegacyRevision is optional, limited to 160.
            if (hasLegacy != !String.IsNullOrWhiteSpace(value.LegacySourcePath) || (value.LegacySourcePath != null && value.LegacySourcePath.Length > 1024) || hasLegacy && (value.LegacyEnvelope.Length < 1 || value.LegacyEnvelope.Length > MaximumLegacyEnvelope) || (!hasLegacy && value.Selector != ZentanorMigrationSelector.NativeOnly) || (hasLegacy && value.Selector == ZentanorMigrationSelector.NativeOnly) || (value.LegacyRevision != null && value.LegacyRevision.Length > 160))
            { throw new InvalidDataException("Legacy checkpoint provenance is invalid."); }
        }
        /// <summary>
        /// Copies every byte array, so the result shares no mutable buffer with the input, while
        /// strings are shared because they are immutable. The native arrays are expected to be
        /// present, as ValidateSnapshot requires.
        /// </summary>
        internal static ZentanorMigrationSignedSnapshot Clone(ZentanorMigrationSignedSnapshot value)
        {
            if (value == null) { return null; }
            return new ZentanorMigrationSignedSnapshot { Selector = value.Selector, NativeSourcePath = value.NativeSourcePath, PackageRoot = value.PackageRoot, Channel = value.Channel, RevitYear = value.RevitYear, NativePayload = (byte[])value.NativePayload.Clone(), NativeEnvelope = (byte[])value.NativeEnvelope.Clone(), LegacySourcePath = value.LegacySourcePath, LegacyEnvelope = value.LegacyEnvelope == null ? null : (byte[])value.LegacyEnvelope.Clone(), LegacyRevision = value.LegacyRevision, DefaultMaskRetired = value.DefaultMaskRetired };
        }
        /// <summary>
        /// Two nulls are equivalent and a single null is not; otherwise every field is compared,
        /// with byte arrays compared by content.
        /// </summary>
        internal static bool Equivalent(ZentanorMigrationSignedSnapshot left, ZentanorMigrationSignedSnapshot right)
        {
            if (left == null || right == null) { return Object.ReferenceEquals(left, right); }
            return left.Selector == right.Selector && left.NativeSourcePath == right.NativeSourcePath && left.PackageRoot == right.PackageRoot && left.Channel == right.Channel && left.RevitYear == right.RevitYear && BytesEqual(left.NativePayload, right.NativePayload) && BytesEqual(left.NativeEnvelope, right.NativeEnvelope) && left.LegacySourcePath == right.LegacySourcePath && BytesEqual(left.LegacyEnvelope, right.LegacyEnvelope) && left.LegacyRevision == right.LegacyRevision && left.DefaultMaskRetired == right.DefaultMaskRetired;
        }
        /// <summary>
        /// Folds the XOR of each byte pair into one value instead of returning at the first
        /// difference, so equal-length arrays are always scanned in full. Example: {1,2} against
        /// {1,3} gives 0|1 = 1, which is not equal.
        /// </summary>
        private static bool BytesEqual(byte[] left, byte[] right) { if (left == null || right == null) { return left == right; } if (left.Length != right.Length) { return false; } int difference = 0; for (int index = 0; index < left.Length; index++) { difference |= left[index] ^ right[index]; } return difference == 0; }
        /// <summary>
        /// max counts characters while the prefix counts UTF-8 bytes. Each UTF-16 character takes
        /// at most 4 bytes, so max 80 allows up to 320 bytes. The strict encoder throws on an
        /// unpaired surrogate.
        /// </summary>
        private static void WriteString(BinaryWriter writer, string value, int max) { byte[] bytes = value == null ? null : new UTF8Encoding(false, true).GetBytes(value); if (bytes != null && bytes.Length > max * 4) { throw new InvalidDataException("Checkpoint string exceeds bounds."); } writer.Write(bytes == null ? -1 : bytes.Length); if (bytes != null) { writer.Write(bytes); } }
        /// <summary>
        /// Checks the byte count first to bound the allocation, then the decoded character count.
        /// For max 16, a 64-byte prefix passes, but a decoded string of 17 characters is refused.
        /// </summary>
        private static string ReadString(BinaryReader reader, int max) { int length = reader.ReadInt32(); if (length == -1) { return null; } if (length < 0 || length > max * 4) { throw new InvalidDataException("Checkpoint string exceeds bounds."); } byte[] bytes = ReadExact(reader, length); string value = new UTF8Encoding(false, true).GetString(bytes); if (value.Length > max) { throw new InvalidDataException("Checkpoint string exceeds bounds."); } return value; }
        /// <summary>
        /// Empty arrays are refused, so a field is either null, written as -1, or holds at least
        /// one byte.
        /// </summary>
        private static void WriteBytes(BinaryWriter writer, byte[] value, int max) { if (value == null) { writer.Write(-1); return; } if (value.Length < 1 || value.Length > max) { throw new InvalidDataException("Checkpoint byte field exceeds bounds."); } writer.Write(value.Length); writer.Write(value); }
        private static byte[] ReadBytes(BinaryReader reader, int max) { int length = reader.ReadInt32(); if (length == -1) { return null; } if (length < 1 || length > max) { throw new InvalidDataException("Checkpoint byte field exceeds bounds."); } return ReadExact(reader, length); }
        /// <summary>
        /// BinaryReader.ReadBytes returns a shorter array at end of stream instead of throwing, so
        /// the length is checked here.
        /// </summary>
        private static byte[] ReadExact(BinaryReader reader, int length) { byte[] bytes = reader.ReadBytes(length); if (bytes.Length != length) { throw new EndOfStreamException(); } return bytes; }
    }
    /// <summary>Current-user DPAPI adapter; blobs are bound to the exact checkpoint path by the store context.</summary>
    public sealed class ZentanorCurrentUserDpapiProtector : IZentanorMigrationDataProtector
    {
        /// <summary>
        /// The context goes in as DPAPI optional entropy under CurrentUser scope. Unprotect needs
        /// the same entropy and the same Windows user, or ProtectedData throws.
        /// </summary>
        public byte[] Protect(byte[] plaintext, byte[] context) { if (plaintext == null || context == null) { throw new ArgumentNullException(); } return ProtectedData.Protect(plaintext, context, DataProtectionScope.CurrentUser); }
        public byte[] Unprotect(byte[] protectedBytes, byte[] context) { if (protectedBytes == null || context == null) { throw new ArgumentNullException(); } return ProtectedData.Unprotect(protectedBytes, context, DataProtectionScope.CurrentUser); }
    }
    /// <summary>
    /// Keeps sibling files beside the checkpoint: a .lock file held exclusively for each locked
    /// call, an .owner file held while a prepared operation lives, and the .tmp and .previous files
    /// that WriteState creates only for the length of a write.
    /// </summary>
    public sealed class ZentanorWindowsMigrationCheckpointStore : IZentanorMigrationCheckpointStore
    {
        /// <summary>
        /// Text prefix of the file; the rest is the base64 of the protected blob followed by one
        /// newline.
        /// </summary>
        private const string Header = "ZENTANOR-MIGRATION-CHECKPOINT/1\n";
        /// <summary>
        /// This 4 MiB ceiling on the sealed blob is checked after Protect and before Unprotect.
        /// </summary>
        private const int MaximumProtectedBytes = 4194304;
        private readonly string root; private readonly string path; private readonly string lockPath; private readonly string ownerPath; private readonly byte[] context; private readonly IZentanorMigrationDataProtector protector;
        public ZentanorWindowsMigrationCheckpointStore(string approvedRoot, string fileName, string contextBinding, IZentanorMigrationDataProtector dataProtector)
        {
            if (String.IsNullOrWhiteSpace(approvedRoot) || String.IsNullOrWhiteSpace(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || fileName != Path.GetFileName(fileName) || String.IsNullOrWhiteSpace(contextBinding) || contextBinding.Length > 512 || dataProtector == null) { throw new ArgumentException("A bounded checkpoint root, file name, context and protector are required."); }
            // Creates the root if needed, then refuses it when it is not a directory or is a
            // reparse point such as a symbolic link or junction.
            root = Path.GetFullPath(approvedRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); Directory.CreateDirectory(root); RequireOrdinaryDirectory(root);
            // A separator is appended for this prefix check, which refuses a file name of ".."
            // that resolves to the root's parent and "." that resolves to the root itself.
            path = Path.GetFullPath(Path.Combine(root, fileName)); if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("Checkpoint path escapes its root."); }
            // The context hashes a version tag, the upper-cased full path and the caller's
            // binding. A blob copied to another path, or read with another binding, therefore
            // fails to unprotect, and paths that differ only in case give the same context.
            lockPath = path + ".lock"; ownerPath = path + ".owner"; protector = dataProtector; using (SHA256 sha256 = SHA256.Create()) { context = sha256.ComputeHash(new UTF8Encoding(false, true).GetBytes("ZENTANOR-MIGRATION-DPAPI-CONTEXT/1\n" + Path.GetFullPath(path).ToUpperInvariant() + "\n" + contextBinding + "\n")); }
        }
        public ZentanorMigrationCheckpointView Read(DateTime utcNow)
        {
            // Read also recovers: an operation in Prepared or DurableCandidate whose lease has
            // passed and whose owner file is not held is discarded, the revision is bumped and the
            // file rewritten before the view is returned. A DurableDecision is left as it is, and
            // its candidate is reported as the replay snapshot.
            RequireUtc(utcNow); using (AcquireLock()) { ZentanorMigrationCheckpointState state = ReadState(); if ((state.Phase == ZentanorMigrationCheckpointPhase.Prepared || state.Phase == ZentanorMigrationCheckpointPhase.DurableCandidate) && utcNow >= state.OperationExpiresUtc && !IsOwnerLive()) { state.Phase = ZentanorMigrationCheckpointPhase.Stable; state.Candidate = null; state.OperationId = null; state.OperationExpiresUtc = DateTime.MinValue; state.Revision++; WriteState(state); } return View(state); }
        }
        public ZentanorMigrationPreparedWrite Prepare(long expectedRevision, string operationId, DateTime preparedUtc, DateTime expiresUtc, ZentanorMigrationSignedSnapshot candidate)
        {
            // The lease must end after preparedUtc and no more than ten minutes later. With
            // preparedUtc at 12:00, an expiry of 12:10 is accepted and 12:10:01 is not.
            RequireUtc(preparedUtc); RequireUtc(expiresUtc); ZentanorMigrationCheckpointCodec.ValidateSnapshot(candidate); if (String.IsNullOrWhiteSpace(operationId) || operationId.Length > 80 || expiresUtc <= preparedUtc || expiresUtc > preparedUtc.AddMinutes(10)) { throw new ArgumentException("Checkpoint operation identity or lease is invalid."); }
            // Recovery is written before the revision check, so after it clears an expired
            // operation or promotes a DurableDecision, a caller holding the older revision gets a
            // conflict and must read again. Ownership is taken only after the Stable check and is
            // disposed if the write fails, so the owner file is not left held.
            using (AcquireLock()) { ZentanorMigrationCheckpointState state = RecoverForMutation(ReadState(), preparedUtc); RequireRevision(state, expectedRevision); if (state.Phase != ZentanorMigrationCheckpointPhase.Stable) { throw new ZentanorMigrationCheckpointConflictException("Another checkpoint operation is active."); } FileStream owner = AcquireOwnership(); try { ZentanorMigrationSignedSnapshot previous = Replay(state); state.Candidate = ZentanorMigrationCheckpointCodec.Clone(candidate); state.Phase = ZentanorMigrationCheckpointPhase.Prepared; state.OperationId = operationId; state.OperationExpiresUtc = expiresUtc; state.Revision++; WriteState(state); return new ZentanorMigrationPreparedWrite { OperationId = operationId, Revision = state.Revision, PreviousReplaySnapshot = ZentanorMigrationCheckpointCodec.Clone(previous), Ownership = owner }; } catch { owner.Dispose(); throw; } }
        }
        /// <summary>
        /// Mutate enforces the order Prepared, then DurableCandidate, then DurableDecision, then
        /// Stable. Each step needs the exact previous phase, the same operation id and the current
        /// revision, and the returned view carries the next revision.
        /// </summary>
        public ZentanorMigrationCheckpointView CommitCandidate(string operationId, long expectedRevision, DateTime utcNow) { RequireUtc(utcNow); return Mutate(operationId, expectedRevision, utcNow, ZentanorMigrationCheckpointPhase.Prepared, delegate(ZentanorMigrationCheckpointState state) { state.Phase = ZentanorMigrationCheckpointPhase.DurableCandidate; }); }
        public ZentanorMigrationCheckpointView CommitDecision(string operationId, long expectedRevision, DateTime utcNow) { RequireUtc(utcNow); return Mutate(operationId, expectedRevision, utcNow, ZentanorMigrationCheckpointPhase.DurableCandidate, delegate(ZentanorMigrationCheckpointState state) { state.Phase = ZentanorMigrationCheckpointPhase.DurableDecision; }); }
        /// <summary>
        /// Moves the candidate into Committed. The owner handle is untouched here, so the caller
        /// still has to dispose the Ownership returned by Prepare.
        /// </summary>
        public ZentanorMigrationCheckpointView FinalizeCandidate(string operationId, long expectedRevision, DateTime utcNow) { RequireUtc(utcNow); return Mutate(operationId, expectedRevision, utcNow, ZentanorMigrationCheckpointPhase.DurableDecision, delegate(ZentanorMigrationCheckpointState state) { state.Committed = state.Candidate; state.Candidate = null; state.Phase = ZentanorMigrationCheckpointPhase.Stable; state.OperationId = null; state.OperationExpiresUtc = DateTime.MinValue; }); }
        /// <summary>
        /// Accepts the exact revision, or one less than the current one while in DurableCandidate.
        /// A caller still holding Prepare's revision can therefore roll back after CommitCandidate:
        /// Prepare returns 5, CommitCandidate writes 6, and Rollback with 5 succeeds.
        /// DurableDecision is not accepted.
        /// </summary>
        public ZentanorMigrationCheckpointView Rollback(string operationId, long expectedRevision, DateTime utcNow) { RequireUtc(utcNow); using (AcquireLock()) { ZentanorMigrationCheckpointState state = ReadState(); bool exact = state.Revision == expectedRevision; bool commitTime = state.Phase == ZentanorMigrationCheckpointPhase.DurableCandidate && state.Revision == expectedRevision + 1; if (!exact && !commitTime) { throw new ZentanorMigrationCheckpointConflictException("Checkpoint revision changed."); } if ((state.Phase != ZentanorMigrationCheckpointPhase.Prepared && state.Phase != ZentanorMigrationCheckpointPhase.DurableCandidate) || state.OperationId != operationId) { throw new ZentanorMigrationCheckpointConflictException("Checkpoint rollback does not own the active operation."); } state.Candidate = null; state.Phase = ZentanorMigrationCheckpointPhase.Stable; state.OperationId = null; state.OperationExpiresUtc = DateTime.MinValue; state.Revision++; WriteState(state); return View(state); } }
        /// <summary>
        /// Unlike Read and Prepare, this does no expiry recovery, so an operation past its lease
        /// can still advance while its id and revision match.
        /// </summary>
        private ZentanorMigrationCheckpointView Mutate(string operationId, long expectedRevision, DateTime utcNow, ZentanorMigrationCheckpointPhase required, Action<ZentanorMigrationCheckpointState> change) { if (String.IsNullOrWhiteSpace(operationId)) { throw new ArgumentException("Operation id is required."); } using (AcquireLock()) { ZentanorMigrationCheckpointState state = ReadState(); RequireRevision(state, expectedRevision); if (state.Phase != required || state.OperationId != operationId) { throw new ZentanorMigrationCheckpointConflictException("Checkpoint operation state changed."); } change(state); state.Revision++; WriteState(state); return View(state); } }
        /// <summary>
        /// At most one rewrite applies, because the first leaves the state Stable and the second
        /// needs DurableDecision. Either one adds one to the revision and writes the file.
        /// </summary>
        private ZentanorMigrationCheckpointState RecoverForMutation(ZentanorMigrationCheckpointState state, DateTime now)
        { if ((state.Phase == ZentanorMigrationCheckpointPhase.Prepared || state.Phase == ZentanorMigrationCheckpointPhase.DurableCandidate) && now >= state.OperationExpiresUtc && !IsOwnerLive()) { state.Phase = ZentanorMigrationCheckpointPhase.Stable; state.Candidate = null; state.OperationId = null; state.OperationExpiresUtc = DateTime.MinValue; state.Revision++; WriteState(state); } if (state.Phase == ZentanorMigrationCheckpointPhase.DurableDecision) { state.Committed = state.Candidate; state.Candidate = null; state.Phase = ZentanorMigrationCheckpointPhase.Stable; state.OperationId = null; state.OperationExpiresUtc = DateTime.MinValue; state.Revision++; WriteState(state); } return state; }
        /// <summary>
        /// A negative expected value always conflicts, because stored revisions are never negative.
        /// </summary>
        private static void RequireRevision(ZentanorMigrationCheckpointState state, long expected) { if (expected < 0 || state.Revision != expected) { throw new ZentanorMigrationCheckpointConflictException("Checkpoint revision changed."); } }
        /// <summary>
        /// Once the decision is durable, the candidate is the snapshot to replay, even before
        /// FinalizeCandidate moves it into Committed.
        /// </summary>
        private static ZentanorMigrationSignedSnapshot Replay(ZentanorMigrationCheckpointState state) { return state.Phase == ZentanorMigrationCheckpointPhase.DurableDecision ? state.Candidate : state.Committed; }
        private static ZentanorMigrationCheckpointView View(ZentanorMigrationCheckpointState state) { return new ZentanorMigrationCheckpointView { Revision = state.Revision, Phase = state.Phase, OperationId = state.OperationId, OperationExpiresUtc = state.OperationExpiresUtc, ReplaySnapshot = ZentanorMigrationCheckpointCodec.Clone(Replay(state)) }; }
        private ZentanorMigrationCheckpointState ReadState()
        {
            // A missing file reads as Stable at revision 0 with no snapshots, and nothing is
            // written until the first change.
            if (!File.Exists(path)) { return new ZentanorMigrationCheckpointState { Revision = 0, Phase = ZentanorMigrationCheckpointPhase.Stable, OperationExpiresUtc = DateTime.MinValue }; }
            // Refuses a directory or reparse point at the path and caps the read at 8 MiB before
            // decoding; the strict decoder throws on invalid UTF-8.
            RequireOrdinaryFile(path); byte[] file = ReadBounded(path, 8388608); string text; try { text = new UTF8Encoding(false, true).GetString(file); } catch (Exception exception) { throw new InvalidDataException("Checkpoint framing is invalid.", exception); }
            if (!text.StartsWith(Header, StringComparison.Ordinal) || !text.EndsWith("\n", StringComparison.Ordinal)) { throw new InvalidDataException("Checkpoint framing is invalid."); }
            // Re-encoding and comparing refuses input that decodes but is not in standard base64
            // form, such as text with embedded whitespace, which FromBase64String would otherwise
            // accept.
            string encoded = text.Substring(Header.Length, text.Length - Header.Length - 1); byte[] protectedBytes; try { protectedBytes = Convert.FromBase64String(encoded); } catch (Exception exception) { throw new InvalidDataException("Checkpoint encoding is invalid.", exception); } if (protectedBytes.Length < 1 || protectedBytes.Length > MaximumProtectedBytes || Convert.ToBase64String(protectedBytes) != encoded) { throw new InvalidDataException("Checkpoint encoding is noncanonical."); }
            // Any failure to unprotect, including a wrong user, path or binding, becomes
            // InvalidDataException.
            byte[] plaintext; try { plaintext = protector.Unprotect(protectedBytes, context); } catch (Exception exception) { throw new InvalidDataException("Checkpoint authentication failed.", exception); }
            return ZentanorMigrationCheckpointCodec.Deserialize(plaintext);
        }
        private void WriteState(ZentanorMigrationCheckpointState state)
        {
            byte[] plaintext = ZentanorMigrationCheckpointCodec.Serialize(state); byte[] protectedBytes = protector.Protect(plaintext, context); if (protectedBytes == null || protectedBytes.Length < 1 || protectedBytes.Length > MaximumProtectedBytes) { throw new InvalidDataException("Protected checkpoint exceeds bounds."); }
            // The temporary name carries a random GUID and sits in the same directory as the
            // checkpoint, so File.Replace and File.Move work within one folder.
            byte[] bytes = new UTF8Encoding(false).GetBytes(Header + Convert.ToBase64String(protectedBytes) + "\n"); string temporary = Path.Combine(root, Path.GetFileName(path) + ".tmp." + Guid.NewGuid().ToString("N")); string previous = path + ".previous";
            // The bytes are flushed through to disk before the temporary file takes the
            // checkpoint's place. File.Replace keeps the old file as .previous, which is then
            // deleted, and the finally block removes the temporary file if the swap did not
            // consume it.
            try { using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); } if (File.Exists(path)) { File.Replace(temporary, path, previous, true); if (File.Exists(previous)) { File.Delete(previous); } } else { File.Move(temporary, path); } RequireOrdinaryFile(path); } finally { if (File.Exists(temporary)) { File.Delete(temporary); } }
        }
        /// <summary>
        /// Opens the lock file exclusively, retrying every 5 ms up to 200 times, about one second
        /// plus open time, before reporting a busy lock. The returned stream is the lock itself;
        /// disposing it releases the lock and leaves the file in place.
        /// </summary>
        private FileStream AcquireLock() { for (int attempt = 0; attempt < 200; attempt++) { try { if (File.Exists(lockPath)) { RequireOrdinaryFile(lockPath); } return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.WriteThrough); } catch (IOException) { if (attempt == 199) { throw new ZentanorMigrationCheckpointConflictException("Checkpoint lock is busy."); } System.Threading.Thread.Sleep(5); } } throw new ZentanorMigrationCheckpointConflictException("Checkpoint lock is busy."); }
        /// <summary>
        /// This handle is returned to the caller inside ZentanorMigrationPreparedWrite. Keeping it open
        /// marks the operation's owner as live until it is disposed, even after the lease time
        /// passes.
        /// </summary>
        private FileStream AcquireOwnership() { try { if (File.Exists(ownerPath)) { RequireOrdinaryFile(ownerPath); } return new FileStream(ownerPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 1, FileOptions.WriteThrough); } catch (IOException) { throw new ZentanorMigrationCheckpointConflictException("Another live process owns the migration operation."); } }
        /// <summary>
        /// Tries an exclusive open of the owner file, creating the file if it is missing. Success
        /// means no handle is held, so the owner is not live. Any IOException counts as live, which
        /// covers a prepared operation's handle opened with FileShare.Read.
        /// </summary>
        private bool IsOwnerLive() { try { if (File.Exists(ownerPath)) { RequireOrdinaryFile(ownerPath); } using (new FileStream(ownerPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.WriteThrough)) { return false; } } catch (IOException) { return true; } }
        /// <summary>
        /// Loops because FileStream.Read may return fewer bytes than asked for; a zero read before
        /// the buffer is full means the file shrank.
        /// </summary>
        private static byte[] ReadBounded(string file, int max) { using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (stream.Length < 1 || stream.Length > max) { throw new InvalidDataException("Checkpoint file exceeds bounds."); } byte[] bytes = new byte[(int)stream.Length]; int offset = 0; while (offset < bytes.Length) { int read = stream.Read(bytes, offset, bytes.Length - offset); if (read == 0) { throw new EndOfStreamException(); } offset += read; } return bytes; } }
        /// <summary>
        /// Local and Unspecified times are refused, so lease comparisons against the stored UTC
        /// ticks use one time base.
        /// </summary>
        private static void RequireUtc(DateTime value) { if (value.Kind != DateTimeKind.Utc) { throw new ArgumentException("UTC timestamp is required."); } }
        /// <summary>
        /// A root that is a reparse point is refused, so the checkpoint directory cannot be a link
        /// or junction.
        /// </summary>
        private static void RequireOrdinaryDirectory(string value) { FileAttributes attributes = File.GetAttributes(value); if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0) { throw new InvalidDataException("Checkpoint root is unsafe."); } }
        /// <summary>
        /// A directory or reparse point at a checkpoint, lock or owner path is refused, so no file
        /// access goes through a link.
        /// </summary>
        private static void RequireOrdinaryFile(string value) { FileAttributes attributes = File.GetAttributes(value); if ((attributes & FileAttributes.Directory) != 0 || (attributes & FileAttributes.ReparsePoint) != 0) { throw new InvalidDataException("Checkpoint file is unsafe."); } }
    }
}
