/*
 * Decides whether installer files can be replaced, or which processes hold them open.
 * IsReplacementBlocked uses a single shared-write open probe. FindUsers and RevitUsesFiles first
 * keep only files that cannot be opened exclusively, then ask the Windows Restart Manager which
 * processes hold them, ending each session in a finally block. RevitUsesFiles reuses that listing
 * but rechecks each holder through InstallerProcessIdentity, so a reused PID is not taken for
 * Revit. Failures surface as exceptions stating that files were preserved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Zalnetra.RevitToolbar.Installer {
// File occupancy is stronger evidence than process name: COM and hosts can keep
// a DLL open indefinitely.
internal static class InstallerFileUsage {
    private struct UniqueProcess { internal int Id; internal uint StartedLow; internal uint StartedHigh; }
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
    private struct ProcessInfo {
        internal UniqueProcess Process; [MarshalAs(UnmanagedType.ByValTStr,SizeConst=256)] internal string ApplicationName;
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst=64)] internal string ServiceName; internal int ApplicationType; internal uint Status; internal uint SessionId;
        [MarshalAs(UnmanagedType.Bool)] internal bool Restartable;
    }
    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode,EntryPoint="CreateFileW")]
    private static extern SafeFileHandle OpenReplacementProbe(string path,uint access,uint sharing,IntPtr security,uint creation,uint flags,IntPtr template);
    [DllImport("rstrtmgr.dll",CharSet=CharSet.Unicode)] private static extern uint RmStartSession(out uint session,uint flags,System.Text.StringBuilder key);
    [DllImport("rstrtmgr.dll",CharSet=CharSet.Unicode)] private static extern uint RmRegisterResources(uint session,uint fileCount,string[] files,uint processCount,IntPtr processes,uint serviceCount,string[] services);
    [DllImport("rstrtmgr.dll",CharSet=CharSet.Unicode)] private static extern uint RmGetList(uint session,out uint needed,ref uint count,[In,Out] ProcessInfo[] processes,ref uint rebootReasons);
    [DllImport("rstrtmgr.dll")] private static extern uint RmEndSession(uint session);
    /// <summary>
    /// Requests write and delete access while sharing read, write and delete, so the open fails
    /// only when another handle refuses that sharing (errors 32 and 33, sharing and lock
    /// violation). A missing file or folder (2, 3) is not blocked because nothing needs replacing;
    /// any other error throws instead of guessing.
    /// </summary>
    internal static bool IsReplacementBlocked(string path){
        using(var handle=OpenReplacementProbe(LegacyTogetherCleanup.ToIoPath(path),0x40010000,7,IntPtr.Zero,3,0x80,IntPtr.Zero))
            if(!handle.IsInvalid)return false;
            else{var c=Marshal.GetLastWin32Error();if(c==2||c==3)return false;if(c==32||c==33)return true;throw new Win32Exception(c,"Could not verify replacement access: "+path);}
    }
    internal static IList<string> FindUsers(IList<string> files){return FindUsersCore(files,null);}
    /// <summary>
    /// Sets found only for a holder still running with the start time Restart Manager reported and
    /// an image named Revit.exe; exited holders and reused PIDs are ignored. Exceptions from
    /// InstallerProcessIdentity.Read propagate out of the callback.
    /// </summary>
    internal static bool RevitUsesFiles(IList<string> files){
        bool found=false;FindUsersCore(files,(id,started)=>{
            var p=InstallerProcessIdentity.Read(id);if(p!=null&&p.Started.ToFileTimeUtc()==started&&String.Equals(Path.GetFileName(p.Path),"Revit.exe",StringComparison.OrdinalIgnoreCase))found=true;
        });return found;
    }
    private static IList<string> FindUsersCore(IList<string> files,Action<int,long> inspect) {
        // Paths are normalized and deduplicated case-insensitively, then reduced to those some
        // other handle has open, so no session starts when nothing is held.
        var resources=files.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).Where(NeedsOwnershipInspection).ToArray();
        if(resources.Length==0)return new List<string>();
        // The key buffer holds 33 characters: the 32 hex digits of the "N" GUID format plus the
        // terminator.
        uint session;Check(RmStartSession(out session,0,new System.Text.StringBuilder(Guid.NewGuid().ToString("N"),33)),"start file-use inspection");
        try{
            Check(RmRegisterResources(session,(uint)resources.Length,resources,0,IntPtr.Zero,0,null),"register files for inspection");
            // The first RmGetList call passes a null array with total 0; when processes hold the
            // files it returns 234 (more data) with needed set, so the array is allocated and the
            // call repeats. Four attempts let the holder list grow between calls before the loop
            // gives up.
            uint needed,total=0,census=0;ProcessInfo[] processes=null;
            for(int attempt=0;attempt<4;attempt++){
                var status=RmGetList(session,out needed,ref total,processes,ref census);
                if(status==234){if(needed>65536)throw new IOException("File-use inspection returned an unexpected process count; files were preserved.");total=needed;processes=new ProcessInfo[total];continue;}
                Check(status,"identify applications using old files");
                var names=new List<string>();
                for(int i=0;i<total;i++){
                    var p=processes[i];
                    if(inspect!=null)inspect(p.Process.Id,(((long)p.Process.StartedHigh)<<32)|p.Process.StartedLow);
                    var application=String.IsNullOrWhiteSpace(p.ApplicationName)?"application":p.ApplicationName;
                    names.Add(application+" (PID "+p.Process.Id+")");
                }
                // No names but a nonzero reboot-reason value (census) means Restart Manager could
                // not attribute every holder, so an empty list would falsely report the files as
                // free.
                if(names.Count==0&&census!=0)throw new IOException("Windows could not identify all applications using the old files (restart reason "+census+"); files were preserved. Restart Windows, then retry.");
                return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
            throw new IOException("Applications using the old files kept changing during inspection; files were preserved. Retry this installer.");
        }finally{RmEndSession(session);}
    }
    /// <summary>
    /// Sharing mode 0 asks for exclusive access, so any existing handle makes the open fail.
    /// Success or a missing file needs no inspection; every other error, access denied included,
    /// goes to Restart Manager rather than being assumed free.
    /// </summary>
    internal static bool NeedsOwnershipInspection(string path){
        using(var handle=OpenReplacementProbe(LegacyTogetherCleanup.ToIoPath(path),0x40010000,0,IntPtr.Zero,3,0x80,IntPtr.Zero))
            if(!handle.IsInvalid)return false;else{var c=Marshal.GetLastWin32Error();return c!=2&&c!=3;}}
    private static void Check(uint status,string action){if(status!=0)throw new IOException("Windows could not "+action+" (error "+status+"): "+new Win32Exception((int)status).Message+". Files were preserved; retry this installer.");} 
} // InstallerFileUsage
}
