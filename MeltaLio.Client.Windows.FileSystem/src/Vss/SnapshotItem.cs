/*
 * Holds the state of one volume shadow copy: its drive, snapshot set id, device path, flags and
 * the VssClient tied to it.
 */
using System;
using Alphaleonis.Win32.Vss;

namespace MeltaLio.Client.Windows.FileSystem.Vss {
    /// <summary>
    ///     A volume shadow copy representation.
    /// </summary>
    public class SnapshotItem {
        public string Drive;

        public Guid SnapshotSetId;

        public bool IsVss;

        public bool UsingWriters;

        public string DevicePath;

        public VssClient vssClient;
    }
}
