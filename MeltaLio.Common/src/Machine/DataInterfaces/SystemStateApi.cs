using System;

namespace MeltaLio.Common.Machine.DataInterfaces
{

    /// <summary>
    /// Abstract view of machine state used by agents; every call carries a syncId so an
    /// implementation can tie work to one sync.
    /// </summary>
    public abstract class SystemStateApi
    {
        /// <summary>
        /// Retrieves all available drives
        /// </summary>
        /// <returns></returns>
        public abstract string[] GetDrives(Int64 syncId);
        /// <summary>
        /// Scans the path searching for matching criteria.
        /// </summary>
        /// <param name="syncId"></param>
        /// <param name="mpath"></param>
        /// <param name="fileFilters"></param>
        /// <param name="pathFilters"></param>
        /// <param name="warningCallback"></param>
        /// <returns></returns>
        public abstract FileSystemApi.FsFolder[] ScanFolder(Int64 syncId, string mpath, string fileFilters, string pathFilters, FileSystemApi.NotifyPathUsageError warningCallback);
        /// <summary>
        /// Notify the usage of a path.
        /// </summary>
        /// <param name="syncId"></param>
        /// <param name="folder"></param>
        /// <param name="pattern"></param>
        /// <param name="errorCallback"></param>
        public abstract void NotifyPathUsage(Int64 syncId, string folder, string pattern, FileSystemApi.NotifyPathUsageError errorCallback);
        /// <summary>
        /// Relase the path.
        /// </summary>
        /// <param name="syncId"></param>
        /// <param name="errorCallback"></param>
        public abstract void NotifyPathRelease(Int64 syncId, FileSystemApi.NotifyPathUsageError errorCallback);
    }
}
