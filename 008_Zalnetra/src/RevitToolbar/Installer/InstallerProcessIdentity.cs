/*
 * Reads a process's start time and image path by PID, and waits for or stops a process only while
 * its ID, start time and path still match a recorded LegacyAgentProcess. Read returns null for a
 * PID with no live process or a process that already exited, and WaitForExit and StopVerified
 * treat that as finished.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Zalnetra.RevitToolbar.Installer {
// Every mutation must revalidate path and creation time: PIDs can be reused.
internal static class InstallerProcessIdentity {
    private const uint QueryLimitedInformation = 0x1000;
    [DllImport("kernel32.dll",SetLastError=true)] private static extern IntPtr OpenProcess(uint access,bool inherit,int id);
    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern bool QueryFullProcessImageName(IntPtr process,uint flags,System.Text.StringBuilder path,ref int length);
    [DllImport("kernel32.dll",SetLastError=true)] private static extern bool GetProcessTimes(IntPtr process,out long created,out long exited,out long kernel,out long user);
    [DllImport("kernel32.dll",SetLastError=true)] private static extern bool TerminateProcess(IntPtr process,uint exitCode);
    [DllImport("kernel32.dll",SetLastError=true)] private static extern uint WaitForSingleObject(IntPtr handle,uint milliseconds);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    internal static LegacyAgentProcess Read(int id) {
        var h=OpenProcess(QueryLimitedInformation,false,id);
        // Error 87 (invalid parameter) is how OpenProcess reports a PID with no live process, so
        // it maps to null; other failures, such as access denied, throw.
        if(h==IntPtr.Zero){var c=Marshal.GetLastWin32Error();if(c==87)return null;throw Failure("inspect",id,c);}
        try{return Read(h,id);}finally{CloseHandle(h);}
    }
    private static LegacyAgentProcess Read(IntPtr handle,int id) {
        long c,e,k,u;if(!GetProcessTimes(handle,out c,out e,out k,out u))throw Failure("read the start time of",id,Marshal.GetLastWin32Error());
        // A nonzero exit time means the process ended while its handle stays valid, so it yields
        // null. The buffer allows 32768 characters, the longest extended-length path.
        if(e!=0)return null;var path=new System.Text.StringBuilder(32768);var len=path.Capacity;
        if(!QueryFullProcessImageName(handle,0,path,ref len))throw Failure("read the location of",id,Marshal.GetLastWin32Error());
        return new LegacyAgentProcess{Id=id,Path=path.ToString(),Started=DateTime.FromFileTimeUtc(c)};
    }
    internal static bool Matches(LegacyAgentProcess expected,LegacyAgentProcess actual){
        // Both start times are converted to UTC so values of different DateTime kinds compare as
        // the same instant.
        return actual!=null&&expected.Id==actual.Id&&expected.Started.ToUniversalTime()==actual.Started.ToUniversalTime()&&String.Equals(expected.Path,actual.Path,StringComparison.OrdinalIgnoreCase);}
    internal static bool WaitForExit(LegacyAgentProcess expected,int milliseconds){
        // Checks before sleeping, so even a zero timeout reads once; returns true as soon as the
        // PID is gone or belongs to a different process.
        var timer=Stopwatch.StartNew();do{var current=Read(expected.Id);if(current==null||!Matches(expected,current))return true;System.Threading.Thread.Sleep(100);}while(timer.ElapsedMilliseconds<milliseconds);
        return false;
    }
    internal static void StopVerified(LegacyAgentProcess expected) {
        // Requests terminate, limited-query and synchronize rights on one handle, so the identity
        // check, the kill and the wait all act on the same process object even if the PID is
        // reused meanwhile.
        var handle=OpenProcess(0x0001|0x1000|0x0100000,false,expected.Id);
        if(handle==IntPtr.Zero){var c=Marshal.GetLastWin32Error();if(c==87)return;throw Failure("stop the old Together Agent",expected.Id,c);} // Process already exited.
        try{
            var current=Read(handle,expected.Id);if(current==null)return;
            if(!Matches(expected,current))throw new IOException("The process identity changed; no process was stopped.");
            if(!TerminateProcess(handle,0))throw Failure("stop the old Together Agent",expected.Id,Marshal.GetLastWin32Error());
            // Any result other than a signalled handle within five seconds, a timeout included, is
            // an error.
            if(WaitForSingleObject(handle,5000)!=0)throw new IOException("The old Together Agent did not stop within the cleanup timeout.");
        }finally{CloseHandle(handle);}
    }
    private static Win32Exception Failure(string action,int id,int error){
        var access=error==5?" Windows denied access. Restart Windows, then retry this installer using your normal Windows account.":String.Empty;
        return new Win32Exception(error,"Could not "+action+" (process "+id+"): "+new Win32Exception(error).Message+"."+access);
    }
} // InstallerProcessIdentity
}
