/*
 * Defines the string keys for machine data sent during the heart beat check in, and the numeric
 * parent groups they belong to. The key prefixes follow the groups in MachineDataParents: ST_ for
 * Settings, DT_ for Details and HW_ for Hardware. Because these are const, their values are
 * compiled into every caller, so changing one means rebuilding everything that uses it.
 */
namespace MeltaLio.Common.Machine.Keys
{
    /// <summary>
    /// Values returned to the machine that is running, during the Heart Beat check in.
    /// </summary>
    public static class MachineDataKeys
    {
        /*********** Settings ************/
        public const string Setting_XdsAddress = "ST_XdsAddress";
        /// <summary>
        /// The key texts are matched by exact string, so changing a literal stops old and new data
        /// from lining up.
        /// </summary>
        public const string Setting_XdsPort = "ST_XdsPort";
        public const string Setting_TrafficLimit = "ST_TrafficLimit";
        public const string Setting_SyncResource = "ST_SyncResource";
        public const string Setting_ClientDevVersion = "ST_ClientDevVersion";
        public const string Setting_QueueSyncs = "ST_QueueSyncs";
        public const string Setting_Api_Id = "ST_ApiId";
        public const string Setting_Api_Key = "ST_ApiKey";
        public const string Setting_Api_Tenant = "ST_ApiTenant";


        /*********** Details ************/
        public const string Detail_Country = "DT_Country";
        public const string Detail_Zone = "DT_Zone";

        /*********** Hardware ************/
        public const string HW_AvailPhysicalMem = "HW_APMem";
        public const string HW_AvailVirtualMem = "HW_AVMem";
        public const string HW_TotalPhysicalMem = "HW_TPMem";
        public const string HW_TotalVirtualMem = "HW_TVMem";
        public const string HW_Uptime = "HW_UpTime";
        public const string HW_HostName = "HW_HName";
        public const string HW_OSVersionStr = "HW_OSVer";
        public const string HW_OSName = "HW_OSName";
        public const string HW_OSEdition = "HW_OSEdition";
        public const string HW_OSVersion = "HW_OSV";
        public const string HW_OSServicePack = "HW_OSPack";
        public const string HW_OSPlatform = "HW_OSPlat";
        public const string HW_OSArc = "HW_OSArc";
        public const string HW_OSWorkStation = "HW_OSWorkStation";
        public const string HW_OSTimezoneName = "HW_OSTimezoneName";
        public const string HW_OSTimezoneOffset = "HW_OSTimezoneOffset";
        public const string HW_DirSeparator = "HW_DirSeparator";
        public const string HW_ProcessorCount = "HW_PCount";
        public const string HW_IPAddress = "HW_IPAddr";
        /// <summary>
        /// A format string. For example, string.Format(HW_LocalDrive, "C") gives "HW_LD-C". The
        /// prefix-less suffixes below can follow it, as in "HW_LD-C-Size".
        /// </summary>
        public const string HW_LocalDrive = "HW_LD-{0}";
        public const string HW_Name = "-Name";
        public const string HW_Label = "-Label";
        public const string HW_Format = "-Format";
        public const string HW_Type = "-Type";
        public const string HW_Size = "-Size";
        public const string HW_AvailSpace = "-ASpace";
        public const string HW_Ready = "-Ready";
    }

    /// <summary>
    /// The possible parents for See Also <see cref="MachineDataKeys"/>.  Each value is constant, 
    /// and will not change.
    /// </summary>
    public static class MachineDataParents
    {
        /// <summary>
        /// Fixed group ids; each key above belongs to the group whose prefix it carries.
        /// </summary>
        public const long Settings = 1;
        public const long Details = 2;
        public const long Hardware = 3;
    }
}
