// Stand-in for AlphaFS Alphaleonis.Win32.Filesystem.File, FileInfo, CopyOptions, BackupFileStream and
// DiskSpaceInfo: the members MeltaLio.Client.Windows.FileSystem calls, through System.IO. Backup reads are plain reads; there is no EFS
// here, so the raw export/import copies the file's bytes as they are.
using System;
using System.IO;

namespace Alphaleonis.Win32.Filesystem
{
    [Flags]
    public enum CopyOptions
    {
        None = 0,
        FailIfExists = 1,
        OpenSourceForWrite = 4
    }

    public static class File
    {
        public static bool Exists(string path) { return System.IO.File.Exists(path); }
        public static void Delete(string path) { System.IO.File.Delete(path); }
        public static void Move(string sourcePath, string destinationPath) { System.IO.File.Move(sourcePath, destinationPath); }
        public static FileStream Create(string path) { return System.IO.File.Create(path); }
        public static FileStream OpenRead(string path) { return System.IO.File.OpenRead(path); }
        public static FileStream Open(string path, FileMode mode, FileAccess access) { return System.IO.File.Open(path, mode, access); }
        public static FileStream OpenBackupRead(string path) { return System.IO.File.OpenRead(path); }
        public static void SetAttributes(string path, FileAttributes fileAttributes) { System.IO.File.SetAttributes(path, fileAttributes); }

        /// <summary>FailIfExists refuses an existing destination, otherwise it is overwritten;
        /// OpenSourceForWrite opens the source for reading and writing.</summary>
        public static void Copy(string sourcePath, string destinationPath, CopyOptions copyOptions)
        {
            bool overwrite = (copyOptions & CopyOptions.FailIfExists) == 0;
            if ((copyOptions & CopyOptions.OpenSourceForWrite) == 0)
            {
                System.IO.File.Copy(sourcePath, destinationPath, overwrite);
                return;
            }
            // This branch copies only the bytes, so the destination gets fresh timestamps and
            // default attributes; the CopyFileEx call AlphaFS makes carries them over, as the
            // File.Copy branch does.
            using (var src = new FileStream(sourcePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            using (var dst = new FileStream(destinationPath, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write))
            {
                src.CopyTo(dst);
            }
        }

        public static void SetTimestampsUtc(string path, DateTime creationTimeUtc, DateTime lastAccessTimeUtc, DateTime lastWriteTimeUtc)
        {
            System.IO.File.SetCreationTimeUtc(path, creationTimeUtc);
            System.IO.File.SetLastAccessTimeUtc(path, lastAccessTimeUtc);
            System.IO.File.SetLastWriteTimeUtc(path, lastWriteTimeUtc);
        }

        public static void ExportEncryptedFileRaw(string fileName, Stream outputStream)
        {
            using (var src = System.IO.File.OpenRead(fileName))
                src.CopyTo(outputStream);
        }

        public static void ImportEncryptedFileRaw(Stream inputStream, string destinationFilePath)
        {
            using (var dst = System.IO.File.Create(destinationFilePath))
                inputStream.CopyTo(dst);
        }
    }

    public class FileInfo
    {
        readonly System.IO.FileInfo info;
        public FileInfo(string fileName) { info = new System.IO.FileInfo(fileName); }
        public string Name { get { return info.Name; } }
        public FileAttributes Attributes { get { return info.Attributes; } }
        public long Length { get { return info.Length; } }
        public DateTime LastWriteTimeUtc { get { return info.LastWriteTimeUtc; } }
        public DateTime CreationTimeUtc { get { return info.CreationTimeUtc; } }
    }

    /// <summary>A file stream opened for reading and writing; Append opens or creates the file and starts at its end.</summary>
    public class BackupFileStream : FileStream
    {
        /// <summary>
        /// Reads and writes the file's plain contents, unlike the AlphaFS class, which goes through
        /// BackupRead and BackupWrite, whose data carries stream headers and security information.
        /// </summary>
        public BackupFileStream(string path, FileMode mode)
            : base(path, mode == FileMode.Append ? FileMode.OpenOrCreate : mode, FileAccess.ReadWrite, FileShare.ReadWrite)
        {
            if (mode == FileMode.Append)
                Seek(0, SeekOrigin.End);
        }
    }

    /// <summary>Free space of the volume holding drivePath, from DriveInfo.</summary>
    public class DiskSpaceInfo
    {
        readonly string drivePath;
        public DiskSpaceInfo(string drivePath) { this.drivePath = drivePath; }
        public long FreeBytesAvailable { get; private set; }
        public void Refresh() { FreeBytesAvailable = new DriveInfo(drivePath).AvailableFreeSpace; }
    }
}
