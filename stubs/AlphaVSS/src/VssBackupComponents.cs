// Stand-in for AlphaVSS (Alphaleonis.Win32.Vss): IVssImplementation, VssUtils and IVssBackupComponents.
// A volume shadow copy service is a device of the OS; here a snapshot of a volume maps to the live volume
// (its device object is the volume's root), and the snapshots live in this process. Writer metadata comes
// from the settings file AlphaVSS.Writers.txt beside this assembly, one file set per line:
//   writer id | usage (VssUsageType name) | component name | folder | file specification
// Lines starting with '#' are comments. With no file there are no writers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Alphaleonis.Win32.Vss
{
    public interface IVssImplementation
    {
        IVssBackupComponents CreateVssBackupComponents();
    }

    public interface IVssBackupComponents : IDisposable
    {
        void GatherWriterMetadata();
        IList<IVssExamineWriterMetadata> WriterMetadata { get; }
        Guid StartSnapshotSet();
        Guid AddToSnapshotSet(string volumeName);
        void DoSnapshotSet();
        void BackupComplete();
        void AbortBackup();
        void DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete);
        IEnumerable<VssSnapshotProperties> QuerySnapshots();
        IEnumerable<VssProviderProperties> QueryProviders();
    }

    public static class VssUtils
    {
        public static IVssImplementation LoadImplementation() { return new VssImplementation(); }
    }

    class VssImplementation : IVssImplementation
    {
        public IVssBackupComponents CreateVssBackupComponents() { return new VssBackupComponents(); }
    }

    class VssBackupComponents : IVssBackupComponents
    {
        static readonly Guid ProviderId = new Guid("5c0e0a5a-1d2b-4e44-9b7e-3f2d8c6a7b10");
        static readonly object gGate = new object();
        static readonly List<VssSnapshotProperties> gSnapshots = new List<VssSnapshotProperties>();
        // The component whose snapshot set is started and not yet created or aborted.
        static VssBackupComponents gInProgress;

        Guid setId = Guid.Empty;
        readonly List<VssSnapshotProperties> pending = new List<VssSnapshotProperties>();
        readonly List<Guid> createdSets = new List<Guid>();
        List<IVssExamineWriterMetadata> writers = new List<IVssExamineWriterMetadata>();

        public static string WritersFile
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(VssUtils).Assembly.Location), "AlphaVSS.Writers.txt"); }
        }

        public IList<IVssExamineWriterMetadata> WriterMetadata { get { return writers; } }

        public void GatherWriterMetadata()
        {
            var list = new List<IVssExamineWriterMetadata>();
            if (File.Exists(WritersFile))
            {
                foreach (string line in File.ReadAllLines(WritersFile))
                {
                    if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
                        continue;
                    string[] f = line.Split('|').Select(s => s.Trim()).ToArray();
                    if (f.Length < 4)
                        throw new InvalidDataException("Bad line in " + WritersFile + ": " + line);
                    Guid id = new Guid(f[0]);
                    var writer = (Writer)list.FirstOrDefault(w => w.WriterId == id);
                    if (writer == null)
                    {
                        writer = new Writer { WriterId = id, Usage = (VssUsageType)Enum.Parse(typeof(VssUsageType), f[1], true) };
                        list.Add(writer);
                    }
                    var component = (Component)writer.Components.FirstOrDefault(c => c.ComponentName == f[2]);
                    if (component == null)
                    {
                        component = new Component { ComponentName = f[2] };
                        writer.Components.Add(component);
                    }
                    component.Files.Add(new VssWMFileDescriptor { Path = f[3], FileSpecification = f.Length > 4 && f[4].Length > 0 ? f[4] : "*" });
                }
            }
            writers = list;
        }

        public Guid StartSnapshotSet()
        {
            lock (gGate)
            {
                // The check spans only this process; VSS refuses a second snapshot set that is
                // being created anywhere on the machine.
                if (gInProgress != null)
                    throw new VssSnapshotSetInProgressException();
                gInProgress = this;
                setId = Guid.NewGuid();
                pending.Clear();
                return setId;
            }
        }

        public Guid AddToSnapshotSet(string volumeName)
        {
            lock (gGate)
            {
                if (gInProgress != this)
                    throw new InvalidOperationException("No snapshot set is in progress.");
                // The live volume holding volumeName; its root reached through its "." entry is the
                // snapshot's device object, so mapped paths differ in text but name the live files.
                string root = Path.GetPathRoot(Path.GetFullPath(volumeName));
                var prop = new VssSnapshotProperties
                {
                    SnapshotId = Guid.NewGuid(),
                    SnapshotSetId = setId,
                    OriginalVolumeName = root,
                    SnapshotDeviceObject = Path.Combine(root, ".") + Path.DirectorySeparatorChar
                };
                pending.Add(prop);
                return prop.SnapshotId;
            }
        }

        public void DoSnapshotSet()
        {
            lock (gGate)
            {
                if (gInProgress != this)
                    throw new InvalidOperationException("No snapshot set is in progress.");
                foreach (var prop in pending)
                {
                    prop.CreationTimestamp = DateTime.Now;
                    gSnapshots.Add(prop);
                }
                pending.Clear();
                createdSets.Add(setId);
                gInProgress = null;
            }
        }

        /// <summary>
        /// After DoSnapshotSet no set is in progress, so this does nothing; the real call tells the
        /// writers that the backup has finished.
        /// </summary>
        public void BackupComplete() { AbortBackup(); }

        public void AbortBackup()
        {
            lock (gGate)
            {
                if (gInProgress == this)
                {
                    pending.Clear();
                    gInProgress = null;
                }
            }
        }

        public void DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete)
        {
            lock (gGate)
            {
                // An unknown set id removes nothing and raises no error, unlike VSS, which reports
                // that the object was not found.
                gSnapshots.RemoveAll(s => s.SnapshotSetId == snapshotSetId);
                createdSets.Remove(snapshotSetId);
            }
        }

        public IEnumerable<VssSnapshotProperties> QuerySnapshots()
        {
            lock (gGate)
                return gSnapshots.ToList();
        }

        public IEnumerable<VssProviderProperties> QueryProviders()
        {
            // Always returns this single fixed provider; the real call lists the providers
            // installed on the machine.
            return new[] { new VssProviderProperties { ProviderId = ProviderId, ProviderName = "Live volume stand-in", ProviderType = VssProviderType.System } };
        }

        /// <summary>Snapshots made through this component are released with it, as non-persistent ones are.</summary>
        public void Dispose()
        {
            AbortBackup();
            lock (gGate)
            {
                gSnapshots.RemoveAll(s => createdSets.Contains(s.SnapshotSetId));
                createdSets.Clear();
            }
        }

        class Writer : IVssExamineWriterMetadata
        {
            public Guid WriterId { get; set; }
            public VssUsageType Usage { get; set; }
            public IList<IVssWMComponent> Components { get; } = new List<IVssWMComponent>();
        }

        class Component : IVssWMComponent
        {
            public string ComponentName { get; set; }
            public IList<VssWMFileDescriptor> Files { get; } = new List<VssWMFileDescriptor>();
            public IList<VssWMFileDescriptor> DatabaseFiles { get; } = new List<VssWMFileDescriptor>();
            public IList<VssWMFileDescriptor> DatabaseLogFiles { get; } = new List<VssWMFileDescriptor>();
        }
    }
}
