/*
 * Passes a selection of string identities from the browser module to a receiver inside the
 * exporter module through host session state. The receiver publishes a text registration under a
 * fixed module and key pair. It holds the receiver's release, assembly name, assembly SHA-256 and
 * a token that the session identity service maps to its Receive delegate. The sender checks that
 * registration against pinned values, resolves the token to the delegate, rehashes its assembly
 * and calls it inside a busy lease. Both sides compare raw registration bytes with session state
 * to detect a newer publication.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using P=Zalnetra.QuasaLin.Modules;
namespace Zalnetra.QuasaLin.SelectionBridge{
/// <summary>
/// The format is six newline-terminated lines: header, module id, release, assembly name, assembly
/// hash and token. Strict UTF-8 without a BOM throws on invalid characters, and the result is
/// capped at 4096 bytes.
/// </summary>
internal sealed class ZentanorSelectionRegistration{internal const string ModuleId="smart-exporter",StateKey="browser-selection.v1";internal string Release,Identity,Sha256,Token;internal byte[] Bytes;internal static byte[] Encode(string release,Assembly assembly,string token){var text="ZENTANOR-EXPORT-SELECTION/1\n"+ModuleId+"\n"+release+"\n"+assembly.FullName+"\n"+AssemblySha(assembly)+"\n"+token+"\n";var utf8=new UTF8Encoding(false,true);var bytes=utf8.GetBytes(text);if(bytes.Length>4096)throw new InvalidDataException("Selection bridge registration exceeds bounds.");return bytes;}
/// <summary>
/// The trailing newline makes Split produce seven parts, the last one empty. Bytes keeps a clone,
/// so later changes to the caller's array don't alter it.
/// </summary>
internal static ZentanorSelectionRegistration Read(byte[] bytes){if(bytes==null||bytes.Length==0||bytes.Length>4096)throw new InvalidDataException("The matching exporter selection bridge is unavailable. Update both tools.");string text=new UTF8Encoding(false,true).GetString(bytes);var lines=text.Split('\n');if(lines.Length!=7||lines[0]!="ZENTANOR-EXPORT-SELECTION/1"||lines[1]!=ModuleId||lines[6]!=""||!IsRelease(lines[2])||lines[3].Length==0||lines[3].Length>1024||!IsHash(lines[4])||!IsToken(lines[5]))throw new InvalidDataException("Invalid exporter selection registration.");var r=new ZentanorSelectionRegistration{Release=lines[2],Identity=lines[3],Sha256=lines[4],Token=lines[5],Bytes=(byte[])bytes.Clone()};return r;}
static bool IsRelease(string value){Version v;return Version.TryParse(value,out v)&&v.Build>=0&&v.Revision<0&&v.ToString(3)==value;}
/// <summary>
/// A token is "pso-" followed by 16 uppercase hex digits, 20 characters in all.
/// </summary>
static bool IsToken(string value){if(value==null||value.Length!=20||!value.StartsWith("pso-",StringComparison.Ordinal))return false;for(int i=4;i<value.Length;i++){char c=value[i];if((c<'0'||c>'9')&&(c<'A'||c>'F'))return false;}return true;}
/// <summary>
/// IsHash accepts the same 64-character uppercase form that AssemblySha produces.
/// </summary>
internal static bool IsHash(string value){if(value==null||value.Length!=64)return false;foreach(char c in value)if((c<'0'||c>'9')&&(c<'A'||c>'F'))return false;return true;}
/// <summary>
/// A null on either side counts as different, so missing session state never matches.
/// </summary>
internal static bool Same(byte[] left,byte[] right){if(left==null||right==null||left.Length!=right.Length)return false;for(int i=0;i<left.Length;i++)if(left[i]!=right[i])return false;return true;}
/// <summary>
/// The assembly file is hashed at its Location; an assembly with no file location is rejected.
/// </summary>
internal static string AssemblySha(Assembly assembly){string path=assembly.Location;if(string.IsNullOrEmpty(path))throw new InvalidDataException("A package-owned exporter assembly is required.");using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");}
/// <summary>
/// The array is copied so later changes by the caller can't affect it. It may hold at most 16384
/// entries, each 1 to 1024 characters long, without NUL and unique under ordinal comparison. An
/// empty array is accepted.
/// </summary>
internal static string[] Snapshot(string[] ids){if(ids==null||ids.Length>16384)throw new ArgumentException("A bounded exact selection is required.");var output=(string[])ids.Clone();var seen=new HashSet<string>(StringComparer.Ordinal);foreach(string value in output)if(string.IsNullOrEmpty(value)||value.Length>1024||value.IndexOf('\0')>=0||!seen.Add(value))throw new ArgumentException("Selection identities must be nonempty, bounded and unique.");return output;}
internal static P.IZentanorSessionObjectIdentityV1 Identities(P.IZentanorModuleHostV1 host){var identities=host.GetService("zentanor.session-object-identity.v1",1)as P.IZentanorSessionObjectIdentityV1;if(identities==null)throw new InvalidOperationException("The verified session identity service is unavailable.");return identities;}}
internal sealed class ZentanorSelectionReceiver<TApplication,TDocument>:IDisposable where TApplication:class where TDocument:class{
/// <summary>
/// callback is one stored delegate instance, so every Publish hands the identity service the same
/// object. registration holds the bytes this instance last wrote.
/// </summary>
readonly P.IZentanorModuleHostV1 host;readonly Action<TApplication,TDocument,string[]> open;readonly Func<TApplication,TDocument,bool> currentDocument;readonly Func<string,bool> authorize;readonly string release;readonly Action<TApplication,TDocument,string[]> callback;byte[] registration;bool active;
/// <summary>
/// Binding callback to Receive matters because the sender accepts only a delegate whose method is
/// named Receive.
/// </summary>
internal ZentanorSelectionReceiver(P.IZentanorModuleHostV1 host,string release,Action<TApplication,TDocument,string[]> open,Func<TApplication,TDocument,bool> currentDocument,Func<string,bool> authorize){if(host==null||open==null||currentDocument==null||authorize==null)throw new ArgumentNullException();this.host=host;this.release=release;this.open=open;this.currentDocument=currentDocument;this.authorize=authorize;callback=Receive;}
/// <summary>
/// Publish is skipped while this instance's registration is still in session state. Otherwise the
/// bytes are parsed back through Read before being written. Writing replaces any earlier receiver's
/// registration, which makes that receiver fail IsCurrent.
/// </summary>
internal void Publish(){if(active&&IsCurrent())return;string token=ZentanorSelectionRegistration.Identities(host).GetOrCreateToken(callback);var bytes=ZentanorSelectionRegistration.Encode(release,GetType().Assembly,token);ZentanorSelectionRegistration.Read(bytes);host.WriteSessionState("smart-exporter","browser-selection.v1",bytes);registration=bytes;active=true;}
bool IsCurrent(){return active&&ZentanorSelectionRegistration.Same(registration,host.ReadSessionState("smart-exporter","browser-selection.v1"));}
/// <summary>
/// The receiver must still own the registration, and the callback must confirm that the document is
/// still current.
/// </summary>
void RequireCurrent(TApplication application,TDocument document){if(!IsCurrent())throw new InvalidOperationException("The exporter selection receiver is no longer the active generation.");if(application==null||document==null||!currentDocument(application,document))throw new InvalidOperationException("The active document changed. Send the selection again from its document.");}
/// <summary>
/// The ids are copied before any check. The checks are repeated after acquiring the lease and after
/// authorization, because either step can take time while state changes.
/// </summary>
void Receive(TApplication application,TDocument document,string[] ids){string[] selected=ZentanorSelectionRegistration.Snapshot(ids);RequireCurrent(application,document);using(var lease=host.AcquireBusyLease("smart-exporter","browser-selection")){if(lease==null)throw new InvalidOperationException("The exporter host did not issue an activity lease.");
RequireCurrent(application,document);
// A denied authorization surfaces as a cancellation, not as a failure.
if(!authorize("smart-exporter"))throw new OperationCanceledException("Exporter access was not approved.");
RequireCurrent(application,document);
open(application,document,selected);}}
/// <summary>
/// The shared entry is deleted only if it still holds this instance's bytes, so a newer receiver's
/// registration survives.
/// </summary>
public void Dispose(){active=false;if(registration!=null&&ZentanorSelectionRegistration.Same(registration,host.ReadSessionState("smart-exporter","browser-selection.v1")))host.DeleteSessionState("smart-exporter","browser-selection.v1");}}
internal static class ZentanorSelectionSource<TApplication,TDocument> where TApplication:class where TDocument:class{
/// <summary>
/// The pinned digest must be well-formed before anything is read.
/// </summary>
internal static void Send(P.IZentanorModuleHostV1 host,string release,string identity,string sha256,TApplication application,TDocument document,string[] ids){if(host==null||application==null||document==null||!ZentanorSelectionRegistration.IsHash(sha256))throw new ArgumentException("A pinned selection target and live document are required.");
string[] selected=ZentanorSelectionRegistration.Snapshot(ids);
using(var lease=host.AcquireBusyLease("cpt-brivoto-browser","exporter-selection")){if(lease==null)throw new InvalidOperationException("The browser host did not issue an activity lease.");
// Read throws when nothing has been published, because the bytes are null or empty.
var registration=ZentanorSelectionRegistration.Read(host.ReadSessionState("smart-exporter","browser-selection.v1"));
if(registration.Release!=release||registration.Identity!=identity||registration.Sha256!=sha256)throw new InvalidDataException("Browser and exporter selection versions do not match. Update both tools.");
// The resolved object must be a single-target Receive delegate declared on
// ZentanorSelectionReceiver`2 with matching type arguments, which the cast enforces.
var receiver=ZentanorSelectionRegistration.Identities(host).Resolve(registration.Token)as Action<TApplication,TDocument,string[]>;if(receiver==null||receiver.GetInvocationList().Length!=1||receiver.Method.Name!="Receive"||receiver.Method.DeclaringType==null||!receiver.Method.DeclaringType.IsGenericType||receiver.Method.DeclaringType.GetGenericTypeDefinition().FullName!="Zalnetra.QuasaLin.SelectionBridge.ZentanorSelectionReceiver`2")throw new InvalidDataException("The exporter receiver does not match its verified protocol.");
// The receiver's assembly is rehashed now, so a registration whose text matches still fails if the
// loaded bytes differ.
var assembly=receiver.Method.DeclaringType.Assembly;if(assembly.FullName!=identity||ZentanorSelectionRegistration.AssemblySha(assembly)!=sha256)throw new InvalidDataException("Exporter receiver package bytes do not match the pinned selection target.");
// Session state is re-read to reject a registration published again while these checks ran.
if(!ZentanorSelectionRegistration.Same(registration.Bytes,host.ReadSessionState("smart-exporter","browser-selection.v1")))throw new InvalidOperationException("Exporter selection generation changed. Retry the action.");
receiver(application,document,selected);}}}
internal static class ZentanorCoreSelectionAuthorization{
/// <summary>
/// Only a host of one exact type from one assembly name is accepted. The gate is then found in that
/// same assembly.
/// </summary>
internal static Func<string,bool> Create(P.IZentanorModuleHostV1 host){if(host==null||host.GetType().FullName!="Zalnetra.QuasaLin.ModuleHost.Native.ZentanorRevitHostServices"||host.GetType().Assembly.GetName().Name!="Zalnetra.RevitToolbar")throw new InvalidOperationException("The approved native ZENTANOR account host is required.");
var type=host.GetType().Assembly.GetType("Zalnetra.QuasaLin.AccessControl.ZentanorAccountGate",true,false);
var method=type.GetMethod("Authorize",BindingFlags.Static|BindingFlags.Public,null,new[]{typeof(string)},null);
if(method==null||method.ReturnType!=typeof(bool))throw new MissingMethodException("The public ZENTANOR target authorization gate is unavailable.");
// The delegate binds directly to the static Authorize(string) method, which must return bool.
return(Func<string,bool>)Delegate.CreateDelegate(typeof(Func<string,bool>),method);}}
}
