/*
 * Exercises WindowsFileSystemApi and WindowsSystemStateApi on a temporary folder that each test
 * creates and Dispose deletes. Folder scans are checked for names, sizes, modified times and regex
 * exclusions. File reads are checked against the snapshot path that NotifyPathUsage turns on and
 * NotifyPathRelease turns off. A write-then-move restore is checked for its kept timestamp. The
 * system-state tests write writer lines to AlphaVSS.Writers.txt beside the AlphaVSS assembly, and
 * most reset a static flag on Snapshots by reflection so the scan reads that test's lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using MeltaLio.Client.Windows.FileSystem;
using MeltaLio.Client.Windows.FileSystem.Vss;
using Xunit;

namespace Tests.FileSystem
{
    public class FileSystemTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and sees no
        /// other test's files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "fs-tests-" + Guid.NewGuid().ToString("N"));
        readonly WindowsFileSystemApi fs = new WindowsFileSystemApi();
        /// <summary>
        /// A fixed UTC time is set on a.txt and expected back exactly, both from ScanFolder and
        /// after a restore.
        /// </summary>
        static readonly DateTime Mod = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc);

        public FileSystemTests()
        {
            // The scan assertions count on this layout: one subfolder named sub, a.txt with 3
            // bytes, and b.bin with 10 zero bytes.
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllBytes(Path.Combine(dir, "a.txt"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(dir, "b.bin"), new byte[10]);
            File.SetLastWriteTimeUtc(Path.Combine(dir, "a.txt"), Mod);
        }

        /// <summary>
        /// The recursive delete also removes files that tests add, such as restored.txt.
        /// </summary>
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// The writer metadata file that the system-state scan reads. Tests create it and delete it
        /// in finally, so it never outlives a test.
        /// </summary>
        static readonly string Writers = Path.Combine(Path.GetDirectoryName(typeof(Alphaleonis.Win32.Vss.VssUtils).Assembly.Location), "AlphaVSS.Writers.txt");

        // The writer metadata is read once per process; the tests below write their own.
        static void Rescan() => typeof(Snapshots).GetField("m_bSystemStateChecksDone", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);

        /// <summary>
        /// Reads a returned stream to the end and disposes it, so the file handle is closed before
        /// the test writes to the same file.
        /// </summary>
        static byte[] ReadAll(Stream s) { using (s) { var m = new MemoryStream(); s.CopyTo(m); return m.ToArray(); } }

        [Fact]
        public void ScanFolderListsFilesWithSizesAndTimesAndSubfolders()
        {
            // The two lists are the file and folder exclusion patterns, both empty here. The last
            // argument is a warning callback, left null.
            var node = fs.ScanFolder(1, dir, new List<string>(), new List<string>(), null);
            Assert.Null(node.ErrorMesage);
            Assert.Equal(new[] { "sub" }, node.SubFolders);
            var a = node.Files.Single(f => f.Name == "a.txt");
            Assert.Equal(3, a.Size);
            Assert.Equal(Mod, a.Modified);
            Assert.Equal(10, node.Files.Single(f => f.Name == "b.bin").Size);
        }

        [Fact]
        public void ScanFolderDropsFilesAndFoldersMatchingExclusionPatterns()
        {
            // Exclusions are regular expressions: \.bin$ removes b.bin from Files and sub$ removes
            // the subfolder.
            var node = fs.ScanFolder(1, dir, new List<string> { @"\.bin$" }, new List<string> { "sub$" }, null);
            Assert.Equal(new[] { "a.txt" }, node.Files.Select(f => f.Name));
            Assert.Empty(node.SubFolders);
        }

        [Fact]
        public void OpenFileForReadGoesThroughTheSnapshotUntilItIsReleased()
        {
            const long syncId = 4711;
            string file = Path.Combine(dir, "a.txt");
            // No path here has a drive letter; the VSS stand-in maps drive C: to the live volume.
            Assert.True(fs.NotifyPathUsage(syncId, @"C:\Data", true, null));
            string replacement, temp;
            // While the snapshot is in use, the bytes come through a replacement path that differs
            // from the requested file, and temp comes back empty.
            Assert.Equal(new byte[] { 1, 2, 3 }, ReadAll(fs.OpenFileForRead(syncId, file, out replacement, out temp)));
            Assert.NotEqual(file, replacement);
            Assert.Equal("", temp);

            // After release, the same sync id reads the live file: the rewritten content 9 is
            // seen, and replacement equals the requested path.
            fs.NotifyPathRelease(syncId, null);
            File.WriteAllBytes(file, new byte[] { 9 });
            Assert.Equal(new byte[] { 9 }, ReadAll(fs.OpenFileForRead(syncId, file, out replacement, out temp)));
            Assert.Equal(file, replacement);
        }

        [Fact]
        public void PathWithoutDriveFallsBackToCopyMode()
        {
            // A path with no drive letter gets no snapshot, so NotifyPathUsage returns false and
            // reads use the file as given.
            Assert.False(fs.NotifyPathUsage(4712, dir, true, null));
            string replacement, temp;
            fs.OpenFileForRead(4712, Path.Combine(dir, "a.txt"), out replacement, out temp).Dispose();
            Assert.Equal(Path.Combine(dir, "a.txt"), replacement);
            fs.NotifyPathRelease(4712, null);
        }

        [Fact]
        public void RestoredFileGetsItsModifiedTime()
        {
            // The file is written at a temp path, given its modified time, and only then moved
            // onto the destination.
            string tmp = fs.CreateTempFilePath(), dst = Path.Combine(dir, "restored.txt");
            using (var w = fs.CreateFileForWrite(-1, tmp))
                w.Write(new byte[] { 7, 8 }, 0, 2);
            fs.ChangeFileModified(tmp, Mod);
            fs.MoveFile(-1, tmp, dst);
            Assert.Equal(new byte[] { 7, 8 }, File.ReadAllBytes(dst));
            // The move must keep the timestamp that was set before it.
            Assert.Equal(Mod, File.GetLastWriteTimeUtc(dst));
        }
    
        [Fact]
        public void SystemStateScanListsFoldersOfSystemWritersOnly()
        {
            // The VSS stand-in reads writer metadata from AlphaVSS.Writers.txt beside its assembly.
            string writers = Path.Combine(Path.GetDirectoryName(typeof(Alphaleonis.Win32.Vss.VssUtils).Assembly.Location), "AlphaVSS.Writers.txt");
            // Writer lines have fields separated by |. The line for dir with *.txt should list
            // only a.txt. No folder ending in sub may appear, although one BootableSystemState
            // line names it.
            File.WriteAllLines(writers, new[] {
                "{0f5e3b53-6c43-4b8e-9b1e-2b7f3c1d6a01}|BootableSystemState|Registry|" + dir + "|*.txt",
                "{BE000CBE-11FE-4426-9C58-531AA6355FC4}|BootableSystemState|ASR|" + Path.Combine(dir, "sub") + "|*",
                "{7d1c2a44-91b0-4f4e-8f53-0c3a9e2b5d02}|UserData|Documents|" + Path.Combine(dir, "sub") + "|*" });
            try
            {
                var api = new WindowsSystemStateApi();
                Assert.Contains(Directory.GetDirectoryRoot(dir), api.GetDrives(7));
                var folders = api.ScanFolder(7, "", "", "", null);
                // Scanned folder paths come back without the leading '/', so dir is trimmed before
                // comparing.
                var f = folders.Single(x => x.Path == dir.TrimStart('/'));
                Assert.Equal(new[] { "a.txt" }, f.Files.Select(x => x.Name));
                Assert.DoesNotContain(folders, x => x.Path.EndsWith("sub"));
            }
            finally { File.Delete(writers); }
        }
    

        [Fact]
        public void SystemStateScanReportsAFolderItCannotListAndGoesOn()
        {
            string bad = Path.Combine(dir, "bad");
            Directory.CreateDirectory(bad);
            // a file name that is not UTF-8: Mono cannot read its attributes, so listing its folder
            // throws (and Directory.Delete cannot remove it)
            Action<string> sh = command => Process.Start("sh", "-c \"cd '" + bad + "' && " + command + " $(printf '\\377')\"").WaitForExit();
            // Creates the file inside bad. The finally block removes it with rm, before Dispose
            // deletes dir.
            sh("touch");
            // Two lines with the same writer id: bad, which cannot be listed, and dir, which must
            // still be scanned afterwards.
            File.WriteAllLines(Writers, new[] {
                "{0f5e3b53-6c43-4b8e-9b1e-2b7f3c1d6a01}|BootableSystemState|Registry|" + bad + "|*",
                "{0f5e3b53-6c43-4b8e-9b1e-2b7f3c1d6a01}|BootableSystemState|Registry|" + dir + "|*.txt" });
            Rescan();
            try
            {
                var warnings = new List<string>();
                var folders = new WindowsSystemStateApi().ScanFolder(7, "", "", "", warnings.Add);
                Assert.Equal(new[] { "a.txt" }, folders.Single(x => x.Path == dir.TrimStart('/')).Files.Select(x => x.Name));
                // Exactly one warning is raised, and it names the folder that could not be listed.
                Assert.Contains(bad, Assert.Single(warnings));
            }
            finally { sh("rm"); File.Delete(Writers); Rescan(); }
        }

        [Fact]
        public void FailedSystemStateProbeLeavesNoSnapshotSetOpen()
        {
            // a writer file without its folder fails the probe after it has started a snapshot set
            File.WriteAllLines(Writers, new[] { "{0f5e3b53-6c43-4b8e-9b1e-2b7f3c1d6a01}|BootableSystemState|Registry||*" });
            Rescan();
            try
            {
                // The failed probe yields no drives, and a later snapshot for another sync id must
                // still start and release normally.
                Assert.Empty(new WindowsSystemStateApi().GetDrives(7));
                Assert.True(fs.NotifyPathUsage(4713, @"C:\Data", true, null));
                fs.NotifyPathRelease(4713, null);
            }
            finally { File.Delete(Writers); Rescan(); }
        }
    }
}
