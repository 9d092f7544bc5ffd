/*
 * Implements a hand-off through host session state that lets another module pass a list of element
 * identities to this exporter. The receiver publishes a short text record with its release,
 * assembly name, assembly digest and a token that the host's session identity service maps back to
 * its Receive delegate. The sender checks that record against pinned values, resolves the token,
 * checks the delegate's method and assembly, re-reads the record, and then calls it. Both sides
 * hold a host busy lease during the hand-off, and the receiver rechecks the generation and the
 * active document around authorization before opening.
 */
namespace Zalnetra.QuasaLin.SelectionBridge
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using Zalnetra.QuasaLin.Modules;
    internal sealed class ZentanorSelectionRegistration
    {
        internal const string ModuleId = "smart-exporter", StateKey = "browser-selection.v1";
        internal string Release, Identity, Sha256, Token; internal byte[] Bytes;
        /// <summary>
        /// Six lines, each ending in "\n", so splitting yields a seventh empty element that Read
        /// requires. The strict UTF-8 encoder throws on invalid text, and the result may not exceed
        /// 4096 bytes.
        /// </summary>
        internal static byte[] Encode(string release, Assembly assembly, string token) { var text = "ZENTANOR-EXPORT-SELECTION/1\n" + ModuleId + "\n" + release + "\n" + assembly.FullName + "\n" + AssemblySha(assembly) + "\n" + token + "\n"; var data = new UTF8Encoding(false, true).GetBytes(text); if (data.Length > 4096) throw new InvalidDataException("Selection bridge registration exceeds bounds."); return data; }
        /// <summary>
        /// Rejects empty or oversize input, wrong field count, wrong header or module id, a release
        /// that is not three-part, an empty or overlong identity, a malformed hash or a malformed
        /// token. The bytes are copied so that later comparisons use exactly what was read.
        /// </summary>
        internal static ZentanorSelectionRegistration Read(byte[] bytes) { if (bytes == null || bytes.Length == 0 || bytes.Length > 4096) throw new InvalidDataException("The matching exporter selection bridge is unavailable. Update both tools."); var parts = new UTF8Encoding(false, true).GetString(bytes).Split('\n'); if (parts.Length != 7 || parts[0] != "ZENTANOR-EXPORT-SELECTION/1" || parts[1] != ModuleId || parts[6] != "" || !IsRelease(parts[2]) || parts[3].Length == 0 || parts[3].Length > 1024 || !IsHash(parts[4]) || !IsToken(parts[5])) throw new InvalidDataException("Invalid exporter selection registration."); return new ZentanorSelectionRegistration { Release = parts[2], Identity = parts[3], Sha256 = parts[4], Token = parts[5], Bytes = (byte[])bytes.Clone() }; }
        private static bool IsRelease(string value) { Version version; return Version.TryParse(value, out version) && version.Build >= 0 && version.Revision < 0 && version.ToString(3) == value; }
        /// <summary>
        /// A valid token is "pso-" followed by 16 uppercase hex digits, 20 characters in all;
        /// lowercase hex is rejected.
        /// </summary>
        private static bool IsToken(string value) { if (value == null || value.Length != 20 || !value.StartsWith("pso-", StringComparison.Ordinal)) return false; for (int i = 4; i < value.Length; i++) if (!((value[i] >= '0' && value[i] <= '9') || (value[i] >= 'A' && value[i] <= 'F'))) return false; return true; }
        /// <summary>
        /// Only uppercase hex is accepted, which matches the format AssemblySha produces.
        /// </summary>
        internal static bool IsHash(string value) { if (value == null || value.Length != 64) return false; foreach (var c in value) if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'))) return false; return true; }
        /// <summary>
        /// A null on either side gives false, even when both are null, so a missing record never
        /// counts as equal.
        /// </summary>
        internal static bool Same(byte[] left, byte[] right) { if (left == null || right == null || left.Length != right.Length) return false; for (int i = 0; i < left.Length; i++) if (left[i] != right[i]) return false; return true; }
        internal static string AssemblySha(Assembly assembly) { var path = assembly.Location; if (string.IsNullOrEmpty(path)) throw new InvalidDataException("A package-owned exporter assembly is required."); using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); }
        /// <summary>
        /// Copies first, so later changes to the caller's array do not affect the checked list. An
        /// empty array is allowed. Duplicates are found by ordinal comparison, so "A" and "a" are
        /// distinct.
        /// </summary>
        internal static string[] Snapshot(string[] ids) { if (ids == null || ids.Length > 16384) throw new ArgumentException("A bounded exact selection is required."); var result = (string[])ids.Clone(); var set = new HashSet<string>(StringComparer.Ordinal); foreach (var id in result) if (string.IsNullOrEmpty(id) || id.Length > 1024 || id.IndexOf('\0') >= 0 || !set.Add(id)) throw new ArgumentException("Selection identities must be nonempty, bounded and unique."); return result; }
        internal static IZentanorSessionObjectIdentityV1 Identities(IZentanorModuleHostV1 host) { var value = host.GetService("zentanor.session-object-identity.v1", 1) as IZentanorSessionObjectIdentityV1; if (value == null) throw new InvalidOperationException("The verified session identity service is unavailable."); return value; }
    }
    internal sealed class ZentanorSelectionReceiver<TApplication, TDocument> : IDisposable where TApplication : class where TDocument : class
    {
        /// <summary>
        /// callback is a single delegate to Receive, created once in the constructor and handed to
        /// the identity service on each Publish.
        /// </summary>
        private readonly IZentanorModuleHostV1 host; private readonly Action<TApplication, TDocument, string[]> open; private readonly Func<TApplication, TDocument, bool> currentDocument; private readonly Func<string, bool> authorize; private readonly string release; private readonly Action<TApplication, TDocument, string[]> callback;
        /// <summary>
        /// registration keeps the exact bytes this receiver last wrote; active turns false on
        /// Dispose.
        /// </summary>
        private byte[] registration; private bool active;
        internal ZentanorSelectionReceiver(IZentanorModuleHostV1 host, string release, Action<TApplication, TDocument, string[]> open, Func<TApplication, TDocument, bool> currentDocument, Func<string, bool> authorize) { if (host == null || open == null || currentDocument == null || authorize == null) throw new ArgumentNullException(); this.host = host; this.release = release; this.open = open; this.currentDocument = currentDocument; this.authorize = authorize; callback = Receive; }
        /// <summary>
        /// Returns early while the stored record still equals this receiver's bytes. Otherwise it
        /// re-encodes and validates through Read before writing, so a record Read would reject
        /// throws before session state changes. It republishes if another writer replaced the
        /// record.
        /// </summary>
        internal void Publish() { if (active && IsCurrent()) return; var token = ZentanorSelectionRegistration.Identities(host).GetOrCreateToken(callback); var bytes = ZentanorSelectionRegistration.Encode(release, GetType().Assembly, token); ZentanorSelectionRegistration.Read(bytes); host.WriteSessionState(ZentanorSelectionRegistration.ModuleId, ZentanorSelectionRegistration.StateKey, bytes); registration = bytes; active = true; }
        /// <summary>
        /// This receiver is the current generation only while it is active and the stored record is
        /// byte-identical to what it wrote.
        /// </summary>
        private bool IsCurrent() { return active && ZentanorSelectionRegistration.Same(registration, host.ReadSessionState(ZentanorSelectionRegistration.ModuleId, ZentanorSelectionRegistration.StateKey)); }
        private void RequireCurrent(TApplication application, TDocument document) { if (!IsCurrent()) throw new InvalidOperationException("The exporter selection receiver is no longer the active generation."); if (application == null || document == null || !currentDocument(application, document)) throw new InvalidOperationException("The active document changed. Send the selection again from its document."); }
        /// <summary>
        /// The identities are validated before anything else. The generation and document checks
        /// repeat after the lease is taken and after authorization, since either can change while
        /// the code waits. A denied authorization throws OperationCanceledException, and the lease
        /// is released whether open returns or throws.
        /// </summary>
        private void Receive(TApplication application, TDocument document, string[] ids) { var snapshot = ZentanorSelectionRegistration.Snapshot(ids); RequireCurrent(application, document); using (var lease = host.AcquireBusyLease(ZentanorSelectionRegistration.ModuleId, "browser-selection")) { if (lease == null) throw new InvalidOperationException("The exporter host did not issue an activity lease."); RequireCurrent(application, document); if (!authorize(ZentanorSelectionRegistration.ModuleId)) throw new OperationCanceledException("Exporter access was not approved."); RequireCurrent(application, document); open(application, document, snapshot); } }
        /// <summary>
        /// Deletes the record only if it still holds this receiver's bytes, so a newer receiver's
        /// registration survives.
        /// </summary>
        public void Dispose() { active = false; if (registration != null && ZentanorSelectionRegistration.Same(registration, host.ReadSessionState(ZentanorSelectionRegistration.ModuleId, ZentanorSelectionRegistration.StateKey))) host.DeleteSessionState(ZentanorSelectionRegistration.ModuleId, ZentanorSelectionRegistration.StateKey); }
    }
    internal static class ZentanorSelectionSource<TApplication, TDocument> where TApplication : class where TDocument : class
    {
        /// <summary>
        /// The lease is taken under the sender's own module id, not the exporter's. Read throws
        /// when no record exists. Release and identity must equal the pinned values exactly.
        /// </summary>
        internal static void Send(IZentanorModuleHostV1 host, string release, string identity, string sha256, TApplication application, TDocument document, string[] ids)
        { if (host == null || application == null || document == null || !ZentanorSelectionRegistration.IsHash(sha256)) throw new ArgumentException("A pinned selection target and live document are required."); var snapshot = ZentanorSelectionRegistration.Snapshot(ids); using (var lease = host.AcquireBusyLease("cpt-brivoto-browser", "exporter-selection")) { if (lease == null) throw new InvalidOperationException("The browser host did not issue an activity lease."); var first = ZentanorSelectionRegistration.Read(host.ReadSessionState(ZentanorSelectionRegistration.ModuleId, ZentanorSelectionRegistration.StateKey));
            // The resolved delegate must be exactly one Receive method on
            // ZentanorSelectionReceiver`2, in the assembly with the pinned name and hash. The
            // record is re-read last to catch a generation change before the call.
            if (first.Release != release || first.Identity != identity || first.Sha256 != sha256) throw new InvalidDataException("Browser and exporter selection versions do not match. Update both tools."); var callback = ZentanorSelectionRegistration.Identities(host).Resolve(first.Token) as Action<TApplication, TDocument, string[]>; if (callback == null || callback.GetInvocationList().Length != 1 || callback.Method.Name != "Receive" || callback.Method.DeclaringType == null || !callback.Method.DeclaringType.IsGenericType || callback.Method.DeclaringType.GetGenericTypeDefinition().FullName != "Zalnetra.QuasaLin.SelectionBridge.ZentanorSelectionReceiver`2") throw new InvalidDataException("The exporter receiver does not match its verified protocol."); var receiverAssembly = callback.Method.DeclaringType.Assembly; if (receiverAssembly.FullName != identity || ZentanorSelectionRegistration.AssemblySha(receiverAssembly) != sha256) throw new InvalidDataException("Exporter receiver package bytes do not match the pinned selection target."); if (!ZentanorSelectionRegistration.Same(first.Bytes, host.ReadSessionState(ZentanorSelectionRegistration.ModuleId, ZentanorSelectionRegistration.StateKey))) throw new InvalidOperationException("Exporter selection generation changed. Retry the action."); callback(application, document, snapshot); } }
    }
    internal static class ZentanorCoreSelectionAuthorization
    {
        internal static Func<string, bool> Create(IZentanorModuleHostV1 host)
        {
            // Only the named host type from the Zalnetra.RevitToolbar assembly is accepted. The
            // account gate is then looked up in that same assembly.
            if (host == null || host.GetType().FullName != "Zalnetra.QuasaLin.ModuleHost.Native.ZentanorRevitHostServices" || host.GetType().Assembly.GetName().Name != "Zalnetra.RevitToolbar") throw new InvalidOperationException("The approved native ZENTANOR account host is required.");
            // The gate type is looked up in the host's own assembly, and a missing type throws
            // TypeLoadException.
            var gate = host.GetType().Assembly.GetType("Zalnetra.QuasaLin.AccessControl.ZentanorAccountGate", true, false);
            var method = gate.GetMethod("Authorize", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
            // Authorize must be public and static, take one string and return bool.
            if (method == null || method.ReturnType != typeof(bool)) throw new MissingMethodException("The public ZENTANOR target authorization gate is unavailable.");
            // CreateDelegate binds the static method directly, so each call skips reflection
            // Invoke and exceptions from Authorize reach the caller unwrapped; Receive calls it
            // with the exporter's module id.
            return (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>), method);
        }
    }
}
