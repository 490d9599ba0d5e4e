/*
 * Declares the advapi32 raw EFS calls that read an encrypted file's stored, still-encrypted
 * contents out through a callback and write them back, together with their open flags, callback
 * shapes and an HRESULT helper. BackupFile opens the source for backup and lets EfsFile.BackupTo
 * copy it to dest. RestoreFile opens the destination for restore and fills it with
 * EfsFile.RestoreFrom(source). In both, the using block disposes the EfsFile once the copy
 * returns.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security;
using System.IO;

namespace MeltaLio.Client.Windows.FileSystem.EncryptedFiles
{
    public class Efs
    {
        public const int ERROR_SUCCESS = 0;
        const int FACILITY_WIN32 = 7;


        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern Int32 OpenEncryptedFileRawW(string filename, UInt32 ulFlags, out IntPtr pvContext);

        [DllImport("advapi32.dll")]
        public static extern Int32 ReadEncryptedFileRaw(ExportCallback callback, IntPtr cbContext, IntPtr pvContext);

        [DllImport("advapi32.dll")]
        public static extern Int32 ReadEncryptedFileRaw(ExportCallback callback, Stream stream, IntPtr pvContext);

        [DllImport("advapi32.dll")]
        public static extern Int32 WriteEncryptedFileRaw(ImportCallback callback, IntPtr cbContext, IntPtr pvContext);

        [DllImport("advapi32.dll")]
        public static extern Int32 WriteEncryptedFileRaw(ImportCallback callback, Stream stream, IntPtr pvContext);

        [DllImport("advapi32.dll")]
        public static extern UInt32 CloseEncryptedFileRaw(IntPtr pvContext);

        /// <summary>
        /// OpenForBackup is zero, so it sets no bit; the other values combine with |, e.g.
        /// CreateForRestore | Directory is 3.
        /// </summary>
        [Flags]
        public enum OpenFlags : uint
        {
            OpenForBackup = 0,
            CreateForRestore = 1,
            Directory = 2,
            OverwriteHidden = 4
        }

        public delegate UInt32 ExportCallback(IntPtr pData, [In, Out] Stream stream, UInt32 length);

        public delegate UInt32 ImportCallback(IntPtr pData, [In, Out] Stream stream, ref UInt32 length);

        /// <summary>
        /// Packs a Win32 error code into a failure HRESULT: for x = 5, 5 | (7 &lt;&lt; 16) |
        /// 0x80000000 gives 0x80070005.
        /// </summary>
        public static int GetHRForWin32Error(int x)
        {
            return ((((x) & 0xFFFF) | (FACILITY_WIN32 << 16) | unchecked((Int32)0x80000000)));
        }

        public static bool BackupFile(string source, string dest)
        {
            using (EfsFile file = new EfsFile(source, EncryptedFiles.Efs.OpenFlags.OpenForBackup))
            {
                file.BackupTo(dest);
            }
            // There is no false path; true is returned once the using block completes.
            return true;
        }

        public static bool RestoreFile(string source, string dest)
        {
            using (EfsFile file = new EfsFile(dest, OpenFlags.CreateForRestore))
            {
                file.RestoreFrom(source);
            }
            return true;
        }
    }

}
