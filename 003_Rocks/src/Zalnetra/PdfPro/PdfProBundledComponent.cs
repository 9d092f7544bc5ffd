/*
 * Unpacks a single-file component bundle into a cache folder named after the bundle's SHA-256.
 * ResolvePinned checks the pins and hashes the whole bundle. ReadEntries then parses and validates
 * every record. An existing cache folder is reused only after VerifyTree matches it exactly.
 * Otherwise files go into a fresh staging folder, each is checked after writing, and the folder is
 * moved into place. Ordinary rejects reparse points on each path and its ancestors before use, and
 * CleanupOwned removes only what this call created. Any rule broken throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Zalnetra.PdfPro
{
    internal static class PdfProBundledComponent
    {
        internal const string AssetName="PdfPro.component";
        /// <summary>
        /// Compared byte for byte at offset zero; the trailing newline is part of the header.
        /// </summary>
        private static readonly byte[] Magic=Encoding.ASCII.GetBytes("ZENTANOR-PDF-COMPONENT/1\n");
        /// <summary>
        /// No BOM, and invalid UTF-8 in a path throws a decoder exception instead of being replaced
        /// with substitute characters.
        /// </summary>
        private static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);
        /// <summary>
        /// Limits: 256 records, 512 UTF-8 bytes per path, 16 MiB per file and 64 MiB of file
        /// content in total.
        /// </summary>
        private const int MaximumEntries=256;
        private const int MaximumPathBytes=512;
        private const long MaximumFileBytes=16777216;
        private const long MaximumTotalBytes=67108864;
        /// <summary>
        /// Offset is where the content starts inside the bundle; Hash holds the raw 32-byte SHA-256
        /// digest of that content.
        /// </summary>
        private sealed class Entry
        {
            internal string Path;
            internal long Length,Offset;
            internal byte[] Hash;
        }

        internal static string Resolve(string asset)
        {
            // Default cache root under the user's local application data folder.
            return Resolve(asset,Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "ZALNETRA","ZENTANOR","ComponentCache"));
        }

        internal static string Resolve(string asset,string cacheRoot)
        {
            // The pins are the expected bundle digest, the exact record count and the exact total
            // content bytes; no fault callback is passed.
            return ResolvePinned(asset,cacheRoot,
                "97738724B280161692DD021D85482209F974AC43CF24D113E5473B169C64C475",234,41323956,
                null);
        }

        /// <summary>
        /// fault, when not null, is called with each entry path after that file has been written
        /// and verified.
        /// </summary>
        private static string ResolvePinned(string asset,string cacheRoot,
            string expectedHash,int count,long total,Action<string> fault)
        {
            // Rejects pins that could never match: a digest that is not 64 hex digits, or a count
            // or total outside the limits.
            if(!IsHash(expectedHash)||count<1||count>MaximumEntries||total<1||total>MaximumTotalBytes)
                throw Invalid("Invalid component pins.");
            // Both paths are made absolute first, so the prefix checks and the reparse walk
            // compare full paths.
            asset=Path.GetFullPath(asset);cacheRoot=Path.GetFullPath(cacheRoot);
            Ordinary(asset);
            // FileShare.Read blocks other writers while the stream is open, so the bytes that were
            // hashed are the bytes later parsed and copied.
            using(var input=new FileStream(asset,FileMode.Open,FileAccess.Read,FileShare.Read))
            {
                // The lower bound is the header plus the count field. The upper bound allows the
                // total cap plus 1024 bytes of record overhead per possible entry.
                if(input.Length<Magic.Length+4||input.Length>MaximumTotalBytes+MaximumEntries*1024L)
                    throw Invalid("Component bundle size exceeds bounds.");
                // The whole file is hashed before any parsing, so ReadEntries only ever sees the
                // pinned bytes.
                using(var sha=SHA256.Create())
                    if(Hex(sha.ComputeHash(input))!=expectedHash.ToUpperInvariant())
                        throw Invalid("Component bundle digest mismatch.");
                // Hashing left the stream at its end, so it is rewound before parsing.
                input.Position=0;var entries=ReadEntries(input,count,total);
                CreateOrdinary(cacheRoot);
                // Lowercase digest as folder name, so the same bundle always maps to the same
                // cache folder.
                string target=Path.Combine(cacheRoot,expectedHash.ToLowerInvariant());Ordinary(target);
                if(File.Exists(target))throw Invalid("Component cache target is a file.");
                // An existing folder is checked in full and returned. Any extra, missing or
                // altered file throws; it is not repaired.
                if(Directory.Exists(target)){VerifyTree(target,entries);return target;}
                // A random name, so concurrent calls never share a staging folder.
                string stage=Path.Combine(cacheRoot,".stage-"+Guid.NewGuid().ToString("N"));
                if(File.Exists(stage)||Directory.Exists(stage))throw Invalid("Staging target already exists.");
                Directory.CreateDirectory(stage);Ordinary(stage);
                // The stage itself is the first owned directory, so cleanup deletes it last.
                var ownedFiles=new List<string>();var ownedDirectories=new List<string>{stage};
                try
                {
                    if(Directory.GetFileSystemEntries(stage).Length!=0)
                        throw Invalid("Staging target is not empty.");
                    foreach(var entry in entries)
                    {
                        string output=Within(stage,entry.Path);
                        CreateOwnedDirectories(stage,Path.GetDirectoryName(output),ownedDirectories);
                        Ordinary(output);
                        input.Position=entry.Offset;
                        // CreateNew fails if the file already exists instead of overwriting it.
                        using(var file=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                        {
                            // Recorded before copying, so a partly written file is still deleted
                            // if the copy throws.
                            ownedFiles.Add(output);
                            CopyExact(input,file,entry.Length);
                        }
                        // Reopens the closed file and checks its length and digest against the
                        // record.
                        VerifyFile(output,entry);
                        if(fault!=null)fault(entry.Path);
                    }
                    // The whole stage must match before the move, and the cache root and target
                    // are re-checked for reparse points just before it.
                    VerifyTree(stage,entries);Ordinary(cacheRoot);Ordinary(target);
                    // If the move fails because another process already created the target, that
                    // folder is verified and used, and this stage is cleaned up in finally.
                    try{Directory.Move(stage,target);}
                    catch(IOException)
                    {
                        if(!Directory.Exists(target))throw;
                        VerifyTree(target,entries);
                    }
                    // After a successful move the stage no longer exists, so CleanupOwned returns
                    // at once.
                    VerifyTree(target,entries);return target;
                }
                finally{CleanupOwned(stage,ownedFiles,ownedDirectories);}
            }
        }

        /// <summary>
        /// Records must follow in strictly ascending ordinal path order, with no path repeated
        /// case-insensitively and no file path equal to another entry's folder. For example, "bin"
        /// followed by "bin/a.dll" throws, because the ancestor "bin" is already a file.
        /// </summary>
        private static List<Entry> ReadEntries(FileStream input,int count,long total)
        {
            var entries=new List<Entry>();var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var directories=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using(var reader=new BinaryReader(input,Utf8,true))
            {
                var header=Exact(reader,Magic.Length);
                for(int i=0;i<Magic.Length;i++)if(header[i]!=Magic[i])throw Invalid("Invalid component bundle header.");
                // The count field must equal the pinned count exactly, not merely stay within it.
                if(reader.ReadInt32()!=count)throw Invalid("Component entry count differs from the signed pins.");
                long used=0;string previous=null;
                for(int i=0;i<count;i++)
                {
                    int pathLength=reader.ReadInt32();
                    if(pathLength<1||pathLength>MaximumPathBytes)throw Invalid("Invalid component path length.");
                    string path=Utf8.GetString(Exact(reader,pathLength));Canonical(path);
                    if(previous!=null&&StringComparer.Ordinal.Compare(previous,path)>=0)
                        throw Invalid("Noncanonical component record order.");
                    previous=path;
                    if(!paths.Add(path)||directories.Contains(path))throw Invalid("Duplicate or overlapping component path.");
                    string ancestor=path;
                    while(ancestor.IndexOf('/')>=0)
                    {
                        ancestor=ancestor.Substring(0,ancestor.LastIndexOf('/'));
                        if(paths.Contains(ancestor))throw Invalid("File/directory component collision.");
                        directories.Add(ancestor);
                    }
                    long length=reader.ReadInt64();
                    // Written as used > total - length so that the sum cannot overflow a long.
                    if(length<0||length>MaximumFileBytes||used>total-length)
                        throw Invalid("Component file/total size exceeds bounds.");
                    used+=length;byte[] hash=Exact(reader,32);
                    // Checked before the offset is stored, so every recorded entry lies fully
                    // inside the file.
                    if(length>input.Length-input.Position)throw Invalid("Truncated component record.");
                    entries.Add(new Entry{Path=path,Length=length,Hash=hash,Offset=input.Position});
                    // Content is skipped by seeking; it is read only during extraction.
                    input.Position+=length;
                }
                // The lengths must add up to the pinned total, and the last record must end
                // exactly at the end of the file.
                if(used!=total||input.Position!=input.Length)throw Invalid("Incomplete component set or trailing bytes.");
            }
            return entries;
        }

        /// <summary>
        /// Allows only printable ASCII with forward slashes and none of the characters Windows
        /// reserves. Empty, ".", ".." and segments ending in a dot or space are rejected. Device
        /// names are rejected whatever follows the first dot: "nul.txt" yields "NUL" and throws,
        /// "COM1" throws, but "COM10" passes because it is five characters.
        /// </summary>
        private static void Canonical(string path)
        {
            if(path.Length==0||path[0]=='/'||path.IndexOf('\\')>=0)throw Invalid("Invalid component relative path.");
            foreach(char c in path)if(c<32||c>126||":*?\"<>|".IndexOf(c)>=0)throw Invalid("Invalid component path character.");
            foreach(string segment in path.Split('/'))
            {
                if(segment.Length==0||segment=="."||segment==".."||segment.EndsWith(".",StringComparison.Ordinal)||segment.EndsWith(" ",StringComparison.Ordinal))
                    throw Invalid("Invalid component path segment.");
                string upper=segment.Split('.')[0].ToUpperInvariant();
                if(upper=="CON"||upper=="PRN"||upper=="AUX"||upper=="NUL"||upper=="CONIN$"||upper=="CONOUT$"||
                    (upper.Length==4&&(upper.StartsWith("COM",StringComparison.Ordinal)||upper.StartsWith("LPT",StringComparison.Ordinal))&&upper[3]>='0'&&upper[3]<='9'))
                    throw Invalid("Device component path rejected.");
            }
        }

        /// <summary>
        /// Checks canonical form again, then resolves the path and requires it to start with root
        /// plus a separator. A sibling folder such as stage2 therefore does not count as inside
        /// stage.
        /// </summary>
        private static string Within(string root,string relative)
        {
            Canonical(relative);
            string path=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
            if(!path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
                throw Invalid("Component path escapes root.");
            return path;
        }

        /// <summary>
        /// Walks from the path up to the volume root and throws if any existing part is a reparse
        /// point. Parts that do not exist yet are skipped, so paths can be checked before they are
        /// created.
        /// </summary>
        private static void Ordinary(string path)
        {
            string full=Path.GetFullPath(path);
            for(string current=full;!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current))
            {
                try{if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw Invalid("Redirected component/cache path rejected.");}
                catch(FileNotFoundException){}catch(DirectoryNotFoundException){}
                // GetDirectoryName already returns null at a root, which ends the loop; this break
                // is a second stop for a parent equal to itself.
                string parent=Path.GetDirectoryName(current);if(parent==current)break;
            }
        }

        private static void CreateOrdinary(string path)
        {
            // Checked before and after creation, so a reparse point created in between is still
            // caught.
            Ordinary(path);Directory.CreateDirectory(path);Ordinary(path);
        }

        /// <summary>
        /// Recurses up to root first, so parents are created top-down. Only folders this call
        /// actually creates are recorded as owned.
        /// </summary>
        private static void CreateOwnedDirectories(string root,string directory,List<string> owned)
        {
            if(directory==root)return;
            CreateOwnedDirectories(root,Path.GetDirectoryName(directory),owned);
            Ordinary(directory);
            if(!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);owned.Add(directory);
            }
            Ordinary(directory);
        }

        /// <summary>
        /// Builds the expected files and ancestor folders from the entries, then walks the tree
        /// depth-first. Every folder must be an expected ancestor, every file an entry with a
        /// matching digest, and the file count must equal the entry count. root must be a full path
        /// with no trailing separator, because relative paths are cut at root.Length + 1.
        /// </summary>
        private static void VerifyTree(string root,List<Entry> entries)
        {
            Ordinary(root);var map=new Dictionary<string,Entry>(StringComparer.OrdinalIgnoreCase);
            var directories=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(var entry in entries)
            {
                map.Add(entry.Path,entry);string ancestor=entry.Path;
                while(ancestor.IndexOf('/')>=0){ancestor=ancestor.Substring(0,ancestor.LastIndexOf('/'));directories.Add(ancestor);}
            }
            int files=0;var pending=new Stack<string>();pending.Push(root);
            while(pending.Count!=0)
            {
                string current=pending.Pop();Ordinary(current);
                foreach(string path in Directory.GetFileSystemEntries(current))
                {
                    Ordinary(path);string relative=path.Substring(root.Length+1).Replace('\\','/');
                    if(Directory.Exists(path)){if(!directories.Contains(relative))throw Invalid("Unexpected component cache directory.");pending.Push(path);}
                    else
                    {
                        Entry entry;if(!map.TryGetValue(relative,out entry))throw Invalid("Unexpected component cache file.");
                        VerifyFile(path,entry);files++;
                    }
                }
            }
            if(files!=entries.Count)throw Invalid("Component cache is incomplete.");
        }

        /// <summary>
        /// A length mismatch throws before the hash is compared; the digests are compared as
        /// uppercase hex.
        /// </summary>
        private static void VerifyFile(string path,Entry entry)
        {
            Ordinary(path);
            using(var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
            using(var sha=SHA256.Create())
                if(file.Length!=entry.Length||Hex(sha.ComputeHash(file))!=Hex(entry.Hash))
                    throw Invalid("Component file length/digest mismatch: "+entry.Path);
        }

        /// <summary>
        /// Files are deleted newest first. Folders were recorded parent first, so the reverse loop
        /// removes the deepest ones first. Only empty folders are deleted, and IO or access errors
        /// are swallowed, so the exception that caused the cleanup is the one that propagates.
        /// </summary>
        private static void CleanupOwned(string stage,List<string> files,List<string> directories)
        {
            if(!Directory.Exists(stage))return;
            try
            {
                Ordinary(stage);
                for(int i=files.Count-1;i>=0;i--){Ordinary(files[i]);if(File.Exists(files[i]))File.Delete(files[i]);}
                for(int i=directories.Count-1;i>=0;i--)
                {
                    Ordinary(directories[i]);
                    if(Directory.Exists(directories[i])&&Directory.GetFileSystemEntries(directories[i]).Length==0)Directory.Delete(directories[i],false);
                }
            }
            catch(IOException){} catch(UnauthorizedAccessException){}
        }

        /// <summary>
        /// Copies exactly length bytes in 64 KiB chunks and throws if the input ends early.
        /// </summary>
        private static void CopyExact(Stream input,Stream output,long length)
        {
            byte[] buffer=new byte[64*1024];
            while(length>0)
            {
                int read=input.Read(buffer,0,(int)Math.Min(length,(long)buffer.Length));
                if(read<=0)throw Invalid("Truncated component content.");
                output.Write(buffer,0,read);length-=read;
            }
        }

        private static byte[] Exact(BinaryReader reader,int length)
        {
            // BinaryReader.ReadBytes returns fewer bytes at end of stream instead of throwing, so
            // the length is checked here.
            byte[] value=reader.ReadBytes(length);
            if(value.Length!=length)throw Invalid("Truncated component header.");
            return value;
        }

        /// <summary>
        /// Exactly 64 hex digits in either case, which is the hex length of a SHA-256 digest.
        /// </summary>
        private static bool IsHash(string value)
        {
            if(value==null||value.Length!=64)return false;
            foreach(char c in value)if(!((c>='0'&&c<='9')||(c>='a'&&c<='f')||(c>='A'&&c<='F')))return false;
            return true;
        }

        private static string Hex(byte[] bytes)
        {
            // Uppercase hex with the dashes removed; the digest comparisons above depend on this
            // uppercase form.
            return BitConverter.ToString(bytes).Replace("-","");
        }
        private static InvalidDataException Invalid(string message)
        {
            return new InvalidDataException(message);
        }
    }
}
