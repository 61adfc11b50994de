using System;
using System.Runtime.InteropServices;

namespace WMCSharp
{
    /// <summary>
    /// The platform's coredll.dll, for the version that picks between the native signatures.
    /// </summary>
    public class WMPInvoke
    {
        /// <summary>
        /// Native layout: five uints, then a 128-character UTF-16 service-pack string. GetVersionEx
        /// writes all of it, so the string is held at full size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct OSVERSIONINFO
        {
            public uint dwOSVersionInfoSize;
            public uint dwMajorVersion;
            public uint dwMinorVersion;
            public uint dwBuildNumber;
            public uint dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
        }

        [DllImport("coredll")]
        private static extern bool GetVersionEx(ref OSVERSIONINFO lpVersionInformation);

        public static OSVERSIONINFO GetVersion()
        {
            OSVERSIONINFO osvi = new OSVERSIONINFO();
            osvi.dwOSVersionInfoSize = (uint)Marshal.SizeOf(typeof(OSVERSIONINFO));
            GetVersionEx(ref osvi);
            return osvi;
        }
    }
}
