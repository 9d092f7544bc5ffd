/*
 * Thin virtual wrapper over System.IO.File operations and a SHA-256 content hash, used by
 * MixedPublication so that each step can be overridden. Hash returns the digest as
 * hyphen-separated uppercase hex from BitConverter.ToString.
 */
using System.IO;
using System.Security.Cryptography;
namespace Rocks.ArrayFamilyByPath
{
    internal class MixedPublicationIo
    {
        internal virtual bool Exists(string path) { return File.Exists(path); }
        internal virtual void Move(string source, string target) { File.Move(source,target); }
        internal virtual void Replace(string source, string target, string backup) { File.Replace(source,target,backup); }
        internal virtual void Delete(string path) { File.Delete(path); }
        internal virtual string Hash(string path) { using(var stream=File.OpenRead(path)) using(var sha=System.Security.Cryptography.SHA256.Create()) return System.BitConverter.ToString(sha.ComputeHash(stream)); }
    }
}
