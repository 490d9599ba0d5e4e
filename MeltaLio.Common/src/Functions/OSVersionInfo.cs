/*
 * Describes the running OS with static properties read from Environment on each access; Edition
 * and isWorkStation both depend on whether the version string contains "Server".
 */
using System;

namespace MeltaLio.Common.Functions
{
    /// <summary>
    /// The Windows version this program runs on, as reported to the server.
    /// </summary>
    public static class OSVersionInfo
    {
        public static string VersionString => Environment.OSVersion.VersionString;

        public static string Name => Environment.OSVersion.Platform + " " + Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor;

        public static string Edition => isWorkStation ? "Workstation" : "Server";

        public static string ServicePack => Environment.OSVersion.ServicePack;

        public static int OSBits => Environment.Is64BitOperatingSystem ? 64 : 32;

        /// <summary>
        /// The Contains test is case-sensitive, so only the exact text "Server" marks a server.
        /// </summary>
        public static bool isWorkStation => !Environment.OSVersion.VersionString.Contains("Server");

        public static string BitsToString(int bits)
        {
            // For example, BitsToString(OSBits) gives "64-bit" on a 64-bit OS.
            return bits + "-bit";
        }
    }
}
