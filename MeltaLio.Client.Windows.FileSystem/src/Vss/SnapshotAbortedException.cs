using System;

#pragma warning disable 1591

namespace MeltaLio.Client.Windows.FileSystem.Vss
{
    //
    // This is a collection of exceptions thrown during snapshot controll.
    //

    #region VssSnapshotAbortedException

    [Serializable]
    public class SnapshotAbortedException : Exception
    {
        /// <summary>
        /// Thrown when a snapshot is cancelled during snapshot control.
        /// </summary>
        private const string errorMessage = "Snapshot cancelled  .";
        public SnapshotAbortedException() : base(errorMessage)
        {
        }
    }

    
    #endregion

}
