namespace MeltaLio.Client.Windows.FileSystem.Vss {
    /// <summary>
    /// Ties a sync, by SyncId, to the snapshot taken for it.
    /// </summary>
    public class RegSyncItem {
        public int SyncId;

        /// <summary>
        /// The most recently performed VSS snapshot for a given drive.
        /// </summary>
        public SnapshotItem Snapshot;
    }
}
