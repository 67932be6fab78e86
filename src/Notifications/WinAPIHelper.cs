/*
 * Tells which Windows release is running from the kernel's version numbers. GetWinVersion rejects
 * any platform other than Win32NT, then has RtlGetVersion in ntdll fill an OSVERSIONINFOEX, whose
 * fields must keep the native structure's order and sizes for the marshaler to lay it out
 * correctly. Major version 10 maps to Win10, and 6.1 to 6.3 map to Win7, Win8 and Win8_1. A failed
 * call, or any other number such as 6.0, gives Unknown.
 */
using System;
using System.Runtime.InteropServices;

namespace SetupTool.Notifications
{
    public enum WinVersion
    {
        Unknown,
        Win7,
        Win8,
        Win8_1,
        Win10
    }

    public static class WinAPIHelper
    {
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

        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInfo);

        /// <summary>
        /// Reads the version from the kernel, since Environment.OSVersion reports 6.2 for every
        /// Windows after 8 to an application without a compatibility manifest. Anything that is
        /// not Windows 7 to 10 is Unknown.
        /// </summary>
        public static WinVersion GetWinVersion()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return WinVersion.Unknown;
            }
            // The size field must hold the structure's marshaled size before the call, because
            // RtlGetVersion reads it to tell which structure it was given.
            var versionInfo = new OSVERSIONINFOEX { dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX)) };
            if (RtlGetVersion(ref versionInfo) != 0)
            {
                return WinVersion.Unknown;
            }
            // Builds are not checked, so Windows 11, which the kernel also reports as 10.0, gives
            // Win10.
            if (versionInfo.dwMajorVersion == 10)
            {
                return WinVersion.Win10;
            }
            if (versionInfo.dwMajorVersion == 6)
            {
                switch (versionInfo.dwMinorVersion)
                {
                    case 1: return WinVersion.Win7;
                    case 2: return WinVersion.Win8;
                    case 3: return WinVersion.Win8_1;
                }
            }
            return WinVersion.Unknown;
        }
    }
}
