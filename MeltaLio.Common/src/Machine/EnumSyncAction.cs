using System;

namespace MeltaLio.Common.Machine
{
    /// <summary>
    /// The action required of a sync job
    /// </summary>
    [Serializable]
    public enum EnumSyncAction
    {
        /// <summary>
        /// Backup starts at 0 after Unknown. Inserting a member renumbers every action that
        /// follows.
        /// </summary>
        Unknown = -1,

        /// <summary>
        /// Move files from the machine to cloud storage.
        /// </summary>
        Backup,

        /// <summary>
        /// Move files from cloud storage to the machine.
        /// </summary>
        Restore,

        /// <summary>
        /// Remove files from cloud storage, regardless of what else has happened
        /// </summary>
        Delete,

        /// <summary>
        /// Ensure that existing files are in the cloud, do not remove them, move other files,
        /// or perform any managing actions to them.  Do not perform backups of removed or new files.
        /// </summary>
        Seed,

        /// <summary>
        /// Use existing archives, if they map to a known time period, retrace our tracks
        /// </summary>
        Rollback
    }
}
