/*
 * Defines the setting key names for a network drive configuration; NDConfigKeyNamesList holds all
 * five so code can iterate over every key in a fixed order.
 */
using System.Collections.Generic;

namespace MeltaLio.Common.Machine.Keys
{
    public static class OrganisationSettingNetworkDriveConfig
    {
        public const string ND_Name = "ND_Name";
        public const string ND_Description = "ND_Description";
        public const string ND_NetworkDrivePath = "ND_NetworkDrivePath";
        public const string ND_Username = "ND_Username";
        public const string ND_Password = "ND_Password";

        public static List<string> NDConfigKeyNamesList = new List<string>()
        {
            ND_Name,
            ND_Description,
            ND_NetworkDrivePath,
            ND_Username,
            ND_Password
        };
    }
}
