using System;

namespace MeltaLio.Common.Machine
{
    /// <summary>
    /// The type of item this object is attempting to sync
    /// </summary>
    [Serializable]
    public enum EnumSyncType
    {
        /// <summary>
        /// Members after Unknown continue from -1, so File is 0, Exchange 1, Database 2, Cloud 3
        /// and SystemState 4. Inserting a member shifts every later value.
        /// </summary>
        Unknown = -1,
        /// <summary>
        /// Normal file / folder.  The junction of this type will be the local system path to sync.
        /// This can also be a mapped network drive.  Network schemes (smb) may not be used with area type, 
        /// and will not work with sync mode.  Please use NAS, or mount a network drive to achieve this goal.
        /// </summary>
        File,

        /// <summary>
        /// Action to sync an exchange server to azure
        /// As of now, just a pipedream, we dont know how to get the exchange as a window element yet.
        /// </summary>
        Exchange, //Note: there is no Cloud counterpart for this enum value.

        /// <summary>
        /// Actions against a database, note this is experimental in every way.
        /// </summary>
        Database,

        /// <summary>
        /// Perform actions on a remote cloud
        /// </summary>
        Cloud,

        /// <summary>
        /// This is for harvesting system state information
        /// </summary>
        SystemState,
    }
}
