using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MeltaLio.Common.Functions
{

    /// <summary>
    /// class to check which platform user is using
    /// </summary>
    public static class Platform
    {
        private static bool mIsWindows;
        private static bool mIsMac;

        /// <summary>
        /// OS detection is based off of uname results, https://en.wikipedia.org/wiki/Uname
        /// </summary>
        [DllImport("libc", EntryPoint="uname")]
        private static extern int uname(IntPtr buf);

        /// <summary>
        /// there are total 4 different type of OS
        /// </summary>
        public enum OS {
            Windows,
            Mac,
            Linux,
            Unknown,
        }


        /// <summary>
        /// function that returns the platform 
        /// </summary>
        /// <returns></returns>
        public static OS GetOS() {
            // The assignment inside the test caches the result in mIsWindows; only Windows uses a
            // backslash as directory separator, so this is checked before any native call.
            if ( mIsWindows = Path.DirectorySeparatorChar == '\\' ) {
                return OS.Windows;
            }
            // Mono reports Unix for macOS too, so Darwin must be ruled out through uname before
            // falling back to the Unix check below.
            if ( !mIsWindows && ( mIsMac = IsRunningOnMac() ) ){
                //if not windows and is mac
                return OS.Mac;
            }
            // Reached only when not Mac; any other Unix platform is reported as Linux.
            if ( !mIsMac && ( Environment.OSVersion.Platform == PlatformID.Unix ) ) {
                return OS.Linux;
            }
            return OS.Unknown;
        }

    
      
        /// <summary>
        /// function to detect whether os is mac 
        /// </summary>
        /// <returns></returns>
        private static bool IsRunningOnMac() {
            IntPtr buf = IntPtr.Zero;
            try {
                // The utsname struct is filled by libc and its layout differs between systems, so
                // a generous 8 KB buffer is used instead of a marshalled struct.
                buf = Marshal.AllocHGlobal(8192);
                // This is a hacktastic way of getting sysname from uname () 
                if (uname(buf) == 0) {
                    // sysname is the first field of utsname, so reading a null-terminated ANSI
                    // string at the buffer start yields it.
                    string os = Marshal.PtrToStringAnsi(buf);
                    if (os == "Darwin") {
                        return true;
                    }
                }
            }
            catch {           
            }
            finally {
                // The buffer is unmanaged memory and must be freed on every path, including when
                // uname is missing and the call throws.
                if (buf != IntPtr.Zero)
                    Marshal.FreeHGlobal(buf);
            }
            // Any failure, such as libc not being found on Windows, is treated as not Mac.
            return false;
        }
    }
}
