using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Zalnetra.QuasaLin.AccessControl
{
    /// <summary>
    /// The current user's account session, kept in one DPAPI-protected file. Every change runs as
    /// one transaction under a process lock and an exclusive lock file, so a read inside the
    /// mutation always sees the last committed state.
    /// </summary>
    internal sealed class WindowsNativeSessionStore
    {
        private static readonly object Sync = new object();
        private readonly string path;

        internal WindowsNativeSessionStore() : this(Path.Combine(WindowsProtectedFile.Root, "native-session.v1.bin")) { }
        internal WindowsNativeSessionStore(string file) { path = Path.GetFullPath(file); }

        internal NativeAccessState Read()
        {
            lock (Sync)
            using (WindowsProtectedFile.Lock(path))
                return Load();
        }

        /// <summary>
        /// The mutation gets the stored state (null when there is none) and its result is written
        /// back and returned; a null result removes the stored session. A throwing mutation writes
        /// nothing.
        /// </summary>
        internal NativeAccessState Transact(Func<NativeAccessState, NativeAccessState> mutation)
        {
            lock (Sync)
            using (WindowsProtectedFile.Lock(path))
            {
                NativeAccessState prior = Load();
                NativeAccessState next = mutation(prior);
                if (next == null) File.Delete(path);
                else if (!object.ReferenceEquals(next, prior)) WindowsProtectedFile.Write(path, next.Serialize(), "native-session");
                return next;
            }
        }

        private NativeAccessState Load()
        {
            byte[] bytes = WindowsProtectedFile.Read(path, "native-session");
            return bytes == null ? null : NativeAccessState.Deserialize(bytes);
        }
    }

    /// <summary>
    /// The offline tool-access cache of one account on one device, kept next to the session in its
    /// own DPAPI-protected file.
    /// </summary>
    internal sealed class WindowsToolAccessCacheStore : IToolAccessCacheStore, IToolAccessCacheSnapshotStore
    {
        private static readonly object Sync = new object();
        private readonly string path;

        internal WindowsToolAccessCacheStore(NativeAccessState state) : this(Path.Combine(WindowsProtectedFile.Root, "tool-access." + Key(state) + ".v2.bin")) { }
        internal WindowsToolAccessCacheStore(string file) { path = Path.GetFullPath(file); }

        public void Transact(Func<ToolAccessCacheState, ToolAccessCacheState> mutation)
        {
            lock (Sync)
            using (WindowsProtectedFile.Lock(path))
            {
                ToolAccessCacheState next = mutation(Load());
                if (next == null || next.IsEmpty) File.Delete(path);
                else WindowsProtectedFile.Write(path, next.Serialize(), "tool-access");
            }
        }

        public ToolAccessCacheState ReadSnapshot()
        {
            lock (Sync)
            using (WindowsProtectedFile.Lock(path))
                return Load();
        }

        private ToolAccessCacheState Load()
        {
            byte[] bytes = WindowsProtectedFile.Read(path, "tool-access");
            return bytes == null ? ToolAccessCacheState.Empty : ToolAccessCacheState.Deserialize(bytes);
        }

        private static string Key(NativeAccessState state)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(state.AccountId + "\n" + state.DeviceId + "\n" + state.InstallationId + "\n"))).Replace("-", "").Substring(0, 32);
        }
    }

    /// <summary>
    /// Current-user DPAPI files under the account folder. The entropy names the file's purpose and
    /// full path, so a blob copied to another file or purpose does not open.
    /// </summary>
    internal static class WindowsProtectedFile
    {
        internal static string Root
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALNETRA", "ZENTANOR", "Access"); }
        }

        internal static IDisposable Lock(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            for (int attempt = 0; ; attempt++)
            {
                try { return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.WriteThrough); }
                catch (IOException) { if (attempt == 199) throw new IOException("The account store is busy."); System.Threading.Thread.Sleep(5); }
            }
        }

        internal static byte[] Read(string path, string purpose)
        {
            if (!File.Exists(path)) return null;
            byte[] protectedBytes = File.ReadAllBytes(path);
            if (protectedBytes.Length < 1 || protectedBytes.Length > 1048576) throw new InvalidDataException("The account store exceeds its bounds.");
            try { return ProtectedData.Unprotect(protectedBytes, Entropy(path, purpose), DataProtectionScope.CurrentUser); }
            catch (CryptographicException error) { throw new InvalidDataException("The account store could not be authenticated.", error); }
        }

        internal static void Write(string path, byte[] plaintext, string purpose)
        {
            byte[] protectedBytes = ProtectedData.Protect(plaintext, Entropy(path, purpose), DataProtectionScope.CurrentUser);
            string temporary = path + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { stream.Write(protectedBytes, 0, protectedBytes.Length); stream.Flush(true); }
                if (File.Exists(path)) File.Delete(path);
                File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>A record's bytes: its format version, then what write puts.</summary>
        internal static byte[] Encode(int version, Action<BinaryWriter> write)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, new UTF8Encoding(false, true)))
            {
                writer.Write(version);
                write(writer);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>Reads a record Encode wrote; another version, bytes left over or a short or corrupt record are refused.</summary>
        internal static T Decode<T>(byte[] bytes, int version, string name, Func<BinaryReader, T> read)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes, false))
                using (BinaryReader reader = new BinaryReader(stream, new UTF8Encoding(false, true)))
                {
                    if (reader.ReadInt32() != version) throw new InvalidDataException(name + " version is unsupported.");
                    T value = read(reader);
                    if (stream.Position != stream.Length) throw new InvalidDataException(name + " is noncanonical.");
                    return value;
                }
            }
            catch (InvalidDataException) { throw; }
            catch (Exception error) { throw new InvalidDataException(name + " is corrupt.", error); }
        }

        private static byte[] Entropy(string path, string purpose)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes("ZENTANOR-ACCESS-STORE/1\n" + purpose + "\n" + Path.GetFullPath(path).ToUpperInvariant() + "\n"));
        }
    }
}
