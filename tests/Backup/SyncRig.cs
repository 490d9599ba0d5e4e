using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Threading;
using MeltaLio.Client.Api;
using MeltaLio.Client.Api.Sync;
using MeltaLio.Client.Api.SyncControl;
using MeltaLio.Client.Windows.FileSystem;
using Tests.ClientApiSync;
using Tests.Server;
using Xunit;

namespace Tests.Backup
{
    /// <summary>
    /// The service's sync code (XDSApi, SyncControl.Controller, the Windows file system part) logged on to
    /// the backup server stand-in, which sends it to s3rver for storage. Folder is a fresh folder
    /// the profiles may name as {0}.
    /// </summary>
    public sealed class SyncRig : IDisposable
    {
        private static readonly FieldInfo gConfigSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "sync-" + Guid.NewGuid().ToString("N"));
        public readonly S3rver S3 = new S3rver();
        public readonly StandInServer Server;
        public readonly XDSApi Api;
        public readonly Controller Control;

        public SyncRig(string profiles)
        {
            Directory.CreateDirectory(Folder);
            Server = new StandInServer(string.Format(profiles, Folder));
            Server.Server.Config.S3.Url = "http://127.0.0.1:" + S3.Port;
            Api = new XDSApi("Test", new WindowsFileSystemApi(), null, null);
            Control = new Controller(Api);
            var arrived = new ManualResetEventSlim();
            Api.MachineServiceConfigArrived += cfg => arrived.Set();
            Api.SetAccount(Server.MachineId, Server.Key, false, false, false);
            if (!arrived.Wait(20000))
            {
                string output = Server.Output;
                Dispose();
                Assert.True(false, output);
            }
        }

        public string Write(string rel, string text)
        {
            string path = Path.Combine(Folder, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Starts a job and waits until the client has ended it. Mono's System.Web puts its own
        /// configuration system in place when first used (the restore query is parsed with
        /// HttpUtility), which loses the client settings the tests keep in memory
        /// (ClientSettings); the one holding them is put back.
        /// </summary>
        public SyncState.Sync Run(Action start)
        {
            object config = gConfigSystem.GetValue(null);
            SyncState.Sync done = null;
            var ended = new ManualResetEventSlim();
            SyncState.SyncChangedHandler h = s => { done = s; ended.Set(); };
            SyncState.Instance.ASyncCompleted += h;
            try
            {
                start();
                Assert.True(ended.Wait(60000), Server.Output);
            }
            finally
            {
                SyncState.Instance.ASyncCompleted -= h;
                gConfigSystem.SetValue(null, config);
            }
            return done;
        }

        /// <summary>What storage holds under the key the stand-in recorded for the file.</summary>
        public byte[] Stored(string basePath, string path)
        {
            var f = Server.Server.Store.LatestVersions(Server.MachineId, basePath, DateTime.MaxValue).Find(v => v.FullPath == path);
            var data = new MemoryStream();
            Assert.True(S3.Api().DownloadFile(data, Server.Server.Config.S3.Bucket, f.Key, null, out string error), error);
            return data.ToArray();
        }

        public void Dispose()
        {
            Control.Cleanup();
            Api.Close();
            Server.Dispose();
            S3.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
