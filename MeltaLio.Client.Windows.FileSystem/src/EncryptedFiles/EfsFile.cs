/*
 * Copies an encrypted file's raw contents to or from a stream through a native context handle. The
 * constructor opens the context with the given flags. BackupTo and RestoreFrom pass the context, a
 * callback and the caller's stream, and each callback call moves one chunk between native memory
 * and that stream.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using MeltaLio.Client;
using static MeltaLio.Client.Windows.FileSystem.EncryptedFiles.Efs;

namespace MeltaLio.Client.Windows.FileSystem.EncryptedFiles
{
	internal class EfsFile : IDisposable
	{
		private IntPtr context = IntPtr.Zero;

		public EfsFile(string path, Efs.OpenFlags flags)
		{
			int code = Efs.OpenEncryptedFileRawW(path, (uint)flags, out context);
			// ThrowExceptionForHR throws only for a failure HRESULT, so the Win32Exception handles
			// codes that do not map to one.
			if (code != ERROR_SUCCESS) { Marshal.ThrowExceptionForHR(Efs.GetHRForWin32Error(code)); throw new Win32Exception(code); }
		}
		~EfsFile() => Dispose();

		public void Close() => Dispose();
		public void Dispose()
		{
			// Zeroing the handle lets Dispose run again, from Close or the finalizer, without
			// closing twice.
			if (context != IntPtr.Zero)
			{
				Efs.CloseEncryptedFileRaw(context);
				context = IntPtr.Zero;
			}
		}

		#region Backup
		public void BackupTo(string file) { using (FileStream stream = File.Create(file)) BackupTo(stream); }
		public void BackupTo(Stream stream)
		{
			int code = ReadEncryptedFileRaw(new Efs.ExportCallback(ReadCallback), stream, context);
			if (code != ERROR_SUCCESS) { Marshal.ThrowExceptionForHR(Efs.GetHRForWin32Error(code)); throw new Win32Exception(code); }
		}

		private uint ReadCallback(IntPtr pData, System.IO.Stream stream, uint length)
		{
			byte[] buffer = new byte[length];
			Marshal.Copy(pData, buffer, 0, (int)length);
			stream.Write(buffer, 0, (int)length);
			return 0u;
		}
		#endregion

		#region Restore
		public void RestoreFrom(string file) { using (FileStream stream = File.OpenRead(file)) RestoreFrom(stream); }
		public void RestoreFrom(Stream stream)
		{
			int code = WriteEncryptedFileRaw(new Efs.ImportCallback(WriteCallback), stream, context);
			if (code != ERROR_SUCCESS) { Marshal.ThrowExceptionForHR(Efs.GetHRForWin32Error(code)); throw new Win32Exception(code); }
		}

		private uint WriteCallback(IntPtr pData, System.IO.Stream stream, ref uint length)
		{
			byte[] buffer = new byte[length];
			int read = stream.Read(buffer, 0, (int)length);
			Marshal.Copy(buffer, 0, pData, read);
			// Read may return fewer bytes than requested, so the actual count is reported back
			// through length; at end of stream it is 0.
			length = (uint)read;
			return 0u;
		}
		#endregion
	}
}
