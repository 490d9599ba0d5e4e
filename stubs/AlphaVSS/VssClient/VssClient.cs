// Stand-in for the project's VssClient, the helper over AlphaVSS that Snapshots.cs calls (its source is not
// in the repository). It is compiled into MeltaLio.Client.Windows.FileSystem (see its csproj) because it takes its IUIHost.
using System;
using System.Collections.Generic;
using System.Linq;
using Alphaleonis.Win32.Vss;

namespace MeltaLio.Client.Windows.FileSystem.Vss
{
    public class VssClient
    {
        private static IVssImplementation gImplementation;
        private readonly IUIHost gHost;

        public VssClient(IUIHost host)
        {
            gHost = host;
        }

        public static IVssImplementation Implementation
        {
            get
            {
                if (gImplementation == null)
                    gImplementation = VssUtils.LoadImplementation();
                return gImplementation;
            }
        }

        public IVssBackupComponents BackupComponent { get; private set; }

        public Guid SnapshotSetID { get; private set; }

        public void Initialize(VssVolumeSnapshotAttributes context, string xmlDoc)
        {
            BackupComponent = Implementation.CreateVssBackupComponents();
        }

        public void GatherWriterMetadata()
        {
            gHost.WriteLine("Gathering writer metadata...");
            BackupComponent.GatherWriterMetadata();
        }

        /// <summary>The volumes to snapshot for a drive: the drive itself.</summary>
        public List<string> GetDriveShare(string drive)
        {
            return new List<string> { drive };
        }

        public void CreateSnapshot(List<string> volumes, string xmlDocFile, List<string> excludedWriters, List<string> includedComponents)
        {
            SnapshotSetID = BackupComponent.StartSnapshotSet();
            gHost.WriteLine("Creating snapshot set {0} for {1}", SnapshotSetID, String.Join(", ", volumes));
            foreach (string volume in volumes)
                BackupComponent.AddToSnapshotSet(volume);
            BackupComponent.DoSnapshotSet();
        }

        public void BackupComplete(bool succeeded)
        {
            BackupComponent.BackupComplete();
        }

        public void DeleteSnapshotSet(Guid snapshotSetId)
        {
            gHost.WriteLine("Deleting snapshot set {0}", snapshotSetId);
            BackupComponent.DeleteSnapshotSet(snapshotSetId, true);
        }

        /// <summary>Device object of the set's snapshot; it ends with a directory separator.</summary>
        public string GetDevicePath(Guid snapshotSetId)
        {
            VssSnapshotProperties prop = BackupComponent.QuerySnapshots().FirstOrDefault(p => p.SnapshotSetId == snapshotSetId);
            if (prop == null)
                throw new InvalidOperationException("There are no snapshots in the system.");
            return prop.SnapshotDeviceObject;
        }
    }
}
