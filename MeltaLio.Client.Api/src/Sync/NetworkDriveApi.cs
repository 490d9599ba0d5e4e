using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Machine.DataInterfaces;

namespace MeltaLio.Client.Api.Sync
{
    /// <summary>
    /// Copies files to a network share. On Windows the share is connected first with the given
    /// credentials; elsewhere the share path is used as mounted.
    /// </summary>
    public class NetworkDriveApi
    {
        private readonly string gUsername;
        private readonly string gPassword;
        private readonly FileSystemApi gFs;
        private readonly long gSyncId;

        public NetworkDriveApi(string username, string password, FileSystemApi fs, long syncId)
        {
            gUsername = username;
            gPassword = password;
            gFs = fs;
            gSyncId = syncId;
        }

        /// <summary>
        /// Item1 tells whether the copy succeeded; Item2 carries the error text.
        /// </summary>
        public Task<Tuple<bool, string>> UploadFileAsync(string src, string dst, bool overwrite)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (Platform.GetOS() == Platform.OS.Windows)
                        connect(Path.GetDirectoryName(dst));
                    gFs.CopyFile(gSyncId, src, dst, overwrite);
                    return Tuple.Create(true, string.Empty);
                }
                catch (Exception ex)
                {
                    return Tuple.Create(false, ex.Message);
                }
            });
        }

        private void connect(string share)
        {
            var res = new NetResource { dwType = 1, lpRemoteName = share };
            int err = WNetAddConnection2(res, gPassword, gUsername, 0);
            // 1219: already connected to this server with these or other credentials.
            if (err != 0 && err != 1219)
                throw new IOException("Connecting to " + share + " failed with error " + err);
        }

        [StructLayout(LayoutKind.Sequential)]
        private class NetResource
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll")]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);
    }
}
