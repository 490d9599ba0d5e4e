/*
 * Maps profile setting names to stored key strings, which differ from the names, e.g. SyncPath is
 * "FS_Path".
 */
namespace MeltaLio.Common.Machine.Keys
{
    public class ProfileSettingKeys
    {
        public const string SyncPath = "FS_Path";
        public const string FileSystemFileFilter = "FS_FileFilter";
        public const string FileSystemPathFilter = "FS_FolderFilter";
        public const string ExchangeServerName = "EX_ServerName";
        public const string LastSyncTime = "LastSyncTime";
    }
}
