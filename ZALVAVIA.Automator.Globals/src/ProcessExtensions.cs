using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZALVAVIA.Automator
{
  public static class ProcessExtensions
  {
    private struct PROCESSENTRY32
    {
      public uint dwSize;
      public uint cntUsage;
      public uint th32ProcessID;
      public System.IntPtr th32DefaultHeapID;
      public uint th32ModuleID;
      public uint cntThreads;
      public uint th32ParentProcessID;
      public int pcPriClassBase;
      public uint dwFlags;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern System.IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

    [DllImport("kernel32.dll")]
    private static extern bool Process32First(System.IntPtr hSnapshot,
      ref PROCESSENTRY32 lppe);

    [DllImport("kernel32.dll")]
    private static extern bool Process32Next(System.IntPtr hSnapshot,
      ref PROCESSENTRY32 lppe);

    public static Process ParentProcess(this Process process)
    {
      var parentId = 0;
      var id = process.Id;
      const uint procFlags = 0x00000002;
      // The flag value asks for a snapshot of all processes; the second argument is ignored for
      // this kind of snapshot.
      var snapshot = System.IntPtr.Zero;
      // Without kernel32 (e.g. under Mono on Linux) the call throws; that counts as a failed snapshot.
      try { snapshot = CreateToolhelp32Snapshot(procFlags, 0); } catch (System.Exception) { }
      // A failed snapshot is reported as null rather than an exception, the same as when no parent
      // is found.
      if (snapshot == System.IntPtr.Zero) return null;
      var procInfo = new PROCESSENTRY32();
      // dwSize must be set to the struct's marshalled size before Process32First, or the API
      // rejects the call; the 260-char szExeFile field is part of that size.
      procInfo.dwSize = (uint) Marshal.SizeOf(typeof (PROCESSENTRY32));
      if (Process32First(snapshot, ref procInfo) == false) return null;
      // The loop stops at the first entry whose parent id is non-zero, so a process whose recorded
      // parent id is 0 makes the scan run to the end and return null.
      do
      {
        if (id == procInfo.th32ProcessID)
          parentId = (int) procInfo.th32ParentProcessID;
      } while (parentId == 0 && Process32Next(snapshot, ref procInfo));

      // GetProcessById throws if the parent has already exited, and the id may by then belong to
      // an unrelated process.
      if (parentId > 0) return Process.GetProcessById(parentId);

      return null;
    }
  }
}
