// Stand-in for AlphaVSS (Alphaleonis.Win32.Vss): the enums, property classes, writer-metadata types and
// exceptions that MeltaLio.Client.Windows.FileSystem uses.
using System;
using System.Collections.Generic;

namespace Alphaleonis.Win32.Vss
{
    public enum VssProviderType { Unknown = 0, System = 1, Software = 2, Hardware = 3 }

    public enum VssUsageType { Undefined = 0, BootableSystemState = 1, SystemService = 2, UserData = 3, Other = 4 }

    /// <summary>
    /// Only Persistent and DelayedPostSnapshot are defined here, unlike the AlphaVSS enum, which
    /// has the other VSS snapshot attribute flags too, such as ClientAccessible.
    /// </summary>
    [Flags]
    public enum VssVolumeSnapshotAttributes
    {
        None = 0,
        Persistent = 0x00000001,
        DelayedPostSnapshot = 0x01000000
    }

    public class VssProviderProperties
    {
        public Guid ProviderId { get; internal set; }
        public string ProviderName { get; internal set; }
        public VssProviderType ProviderType { get; internal set; }
    }

    /// <summary>
    /// Five properties only, unlike AlphaVSS, which also reports the snapshot count, attributes and
    /// status.
    /// </summary>
    public class VssSnapshotProperties
    {
        public Guid SnapshotId { get; internal set; }
        public Guid SnapshotSetId { get; internal set; }
        public string OriginalVolumeName { get; internal set; }
        /// <summary>Path through which the snapshot's files are read; ends with a separator.</summary>
        public string SnapshotDeviceObject { get; internal set; }
        public DateTime CreationTimestamp { get; internal set; }
    }

    public class VssWMFileDescriptor
    {
        public string Path { get; internal set; }
        public string FileSpecification { get; internal set; }
    }

    public interface IVssWMComponent
    {
        string ComponentName { get; }
        IList<VssWMFileDescriptor> Files { get; }
        IList<VssWMFileDescriptor> DatabaseFiles { get; }
        IList<VssWMFileDescriptor> DatabaseLogFiles { get; }
    }

    public interface IVssExamineWriterMetadata
    {
        Guid WriterId { get; }
        VssUsageType Usage { get; }
        IList<IVssWMComponent> Components { get; }
    }

    [Serializable]
    public class VssException : Exception
    {
        public VssException(string message) : base(message) { }
    }

    [Serializable]
    public class VssSnapshotSetInProgressException : VssException
    {
        public VssSnapshotSetInProgressException() : base("The creation of a shadow copy is already in progress.") { }
    }

    [Serializable]
    public class VssMaximumNumberOfSnapshotsReachedException : VssException
    {
        public VssMaximumNumberOfSnapshotsReachedException(string message) : base(message) { }
    }

    [Serializable]
    public class VssProviderVetoException : VssException
    {
        public VssProviderVetoException(string message) : base(message) { }
    }
}
