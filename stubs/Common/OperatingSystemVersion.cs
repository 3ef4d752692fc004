// Stand-in for the vendor's Common.OperatingSystemVersion, which cannot be had here. It tells the
// product type of the running system, as Windows' OSVERSIONINFOEX.wProductType does; a system that
// is not Windows NT is taken as a workstation.
using System;
using System.Runtime.InteropServices;

namespace Common
{
    public enum OSProductType
    {
        Invalid = 0,
        Workstation = 1,
        DomainController = 2,
        Server = 3
    }

    public class OperatingSystemVersion
    {
        public OSProductType OSProductType { get; private set; }

        public static OperatingSystemVersion Current
        {
            get
            {
                var v = new OperatingSystemVersion { OSProductType = OSProductType.Workstation };
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    var info = new OSVERSIONINFOEX { dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX)) };
                    if (GetVersionEx(ref info))
                        v.OSProductType = (OSProductType)info.wProductType;
                }
                return v;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public short wServicePackMajor;
            public short wServicePackMinor;
            public short wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetVersionEx(ref OSVERSIONINFOEX info);
    }
}
