/*
 * Starts the s3rver npm package as a node process on a free loopback port and tests the client's
 * AmazonS3Api against it, each test in a new bucket. S3rverFactAttribute skips tests when the
 * script is not found, and S3rver then starts nothing. The tests cover chunked upload with
 * per-chunk and whole-file MD5 sums, restore from chunks with checksum checks, stream upload, a
 * copy-then-delete move, and failures on a missing bucket.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using MeltaLio.Client.Api.Sync;
using Xunit;

namespace Tests.ClientApiSync
{
    /// <summary>
    /// Runs the npm package s3rver (an S3 server for tests) on 127.0.0.1 when it is installed in
    /// stubs/s3; without it the tests are skipped.
    /// </summary>
    public sealed class S3rver : IDisposable
    {
        /// <summary>
        /// Looked up once per process; null when the script is missing, which makes every
        /// S3rverFact test skip and the constructor and Dispose do nothing.
        /// </summary>
        public static readonly string Script = find();
        private readonly Process gProcess;
        private readonly string gDir;
        public readonly int Port;

        public S3rver()
        {
            if (Script == null)
                return;
            // Binding port 0 and stopping at once yields a port that was free at that moment,
            // which node is then told to use.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            gDir = Path.Combine(Path.GetTempPath(), "s3rver-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(gDir);
            // Its output is read here, so that it holds no pipe of the test run open.
            gProcess = Process.Start(new ProcessStartInfo("node", string.Format("\"{0}\" -s -a 127.0.0.1 -p {1} -d \"{2}\"", Script, Port, gDir)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Both streams are drained asynchronously; a redirected pipe nobody reads can fill up
            // and block the node process.
            gProcess.BeginOutputReadLine();
            gProcess.BeginErrorReadLine();
            // Waits until the server accepts a connection, up to 100 tries at 100 ms, about ten
            // seconds; if it never does, the constructor returns anyway and the tests fail on
            // their first request.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public AmazonS3Api Api()
        {
            // Connects to the local port in region us-east-1 with S3RVER as both access key and
            // secret.
            return new AmazonS3Api("127.0.0.1:" + Port, "S3RVER", "S3RVER", "us-east-1", true, true);
        }

        public void Dispose()
        {
            // Nothing was started when the script was missing.
            if (gProcess == null)
                return;
            gProcess.Kill();
            gProcess.WaitForExit();
            Directory.Delete(gDir, true);
        }

        private static string find()
        {
            // stubs/s3 holds the npm install (README set-up, .ci/run); the tests run from bin/.
            string script = Path.Combine(Path.GetDirectoryName(typeof(S3rver).Assembly.Location), "..", "stubs", "s3", "node_modules", "s3rver", "bin", "s3rver.js");
            return File.Exists(script) ? Path.GetFullPath(script) : null;
        }
    }

    public sealed class S3rverFactAttribute : FactAttribute
    {
        public S3rverFactAttribute()
        {
            if (S3rver.Script == null)
                Skip = "npm package s3rver is not installed";
        }
    }

    public class AmazonS3ApiTests : IClassFixture<S3rver>
    {
        private readonly AmazonS3Api gApi;

        public AmazonS3ApiTests(S3rver server)
        {
            gApi = server.Api();
        }

        /// <summary>
        /// Upper-case hex with no dashes, the same form the chunk upload returns as its sum; the
        /// restore call is given the whole-file sum lower-cased.
        /// </summary>
        static string Md5(byte[] data, int offset, int count)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(data, offset, count)).Replace("-", "");
        }

        string NewBucket()
        {
            // "b" plus 12 lower-case hex digits gives a short, valid bucket name that is new for
            // each test.
            string bucket = "b" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Assert.True(gApi.CreateBucket(bucket, out string error), error);
            return bucket;
        }

        [S3rverFact]
        public void FileGoesUpInChunksAndComesBackWhole()
        {
            string bucket = NewBucket();
            byte[] data = new byte[100];
            new Random(1).NextBytes(data);
            var src = new MemoryStream(data);
            var chunks = new Dictionary<string, string>();
            using (var whole = MD5.Create())
            {
                // As the new-file loop of the backup worker: each chunk starts where the last ended.
                for (int i = 0; src.Position < src.Length; i++)
                {
                    long start = src.Position;
                    // Each call uploads at most 40 bytes from the stream's position, advances the
                    // position past them, adds them to the running whole-file hash and returns
                    // that chunk's MD5.
                    Assert.True(gApi.UploadFileChunk(src, bucket, "f/c" + i, start, 40, 16, whole, null, out string sum, out string error), error);
                    // For 100 bytes in 40-byte chunks the starts are 0, 40 and 80 and the sizes
                    // 40, 40 and 20, hence three chunks.
                    int size = (int)Math.Min(40, data.Length - start);
                    Assert.Equal(start + size, src.Position);
                    Assert.Equal(Md5(data, (int)start, size), sum);
                    chunks.Add("f/c" + i, sum);
                }
                // The chunk calls only add blocks to the hash; finishing it here gives the MD5 of
                // all 100 bytes.
                whole.TransformFinalBlock(new byte[0], 0, 0);
                Assert.Equal(Md5(data, 0, data.Length), BitConverter.ToString(whole.Hash).Replace("-", ""));
            }
            Assert.Equal(3, chunks.Count);

            var restored = new MemoryStream();
            // chunks maps each key to its expected MD5, in upload order, and the whole file's MD5
            // is checked as well.
            Assert.True(gApi.DownloadFileFromChunks(restored, bucket, chunks, 16, Md5(data, 0, data.Length).ToLower(), null, out string err), err);
            Assert.Equal(data, restored.ToArray());
        }

        [S3rverFact]
        public void ChunkWithAnotherChecksumFailsTheRestore()
        {
            string bucket = NewBucket();
            byte[] data = { 1, 2, 3 };
            Assert.True(gApi.UploadFile(new MemoryStream(data), bucket, "c", null, out string error), error);
            // The chunk's recorded checksum is that of a different byte, so the restore must
            // refuse and name the chunk in its error.
            var chunks = new Dictionary<string, string> { { "c", Md5(new byte[] { 9 }, 0, 1) } };
            Assert.False(gApi.DownloadFileFromChunks(new MemoryStream(), bucket, chunks, 16, "", null, out error));
            Assert.Contains("chunk c", error);
        }

        [S3rverFact]
        public void StreamUploadIsStoredOnDisposeAndMovesToArchive()
        {
            string bucket = NewBucket();
            var meta = new Dictionary<string, string> { { "Encryption_Method", "1" } };
            // The object is stored only when the stream is disposed; meta is sent along with it.
            using (Stream up = gApi.GetUploadFileStream(bucket, "base/f", meta, out string error))
                up.Write(new byte[] { 7, 8, 9 }, 0, 3);
            // Creating a bucket that already exists is expected to succeed.
            Assert.True(gApi.CreateBucket(bucket, out string again), again);

            // A move from base to archive, as the backup worker does: copy, then delete.
            Assert.True(gApi.CopyFile(bucket, "base/f", bucket, "archive/f", out string copyError), copyError);
            Assert.True(gApi.DeleteFile(bucket, "base/f", out string deleteError), deleteError);
            Assert.False(gApi.FileExist(bucket, "base/f"));
            using (Stream down = gApi.GetDownloadFileStream(bucket, "archive/f", null, out string downError))
            {
                var read = new MemoryStream();
                down.CopyTo(read);
                Assert.Equal(new byte[] { 7, 8, 9 }, read.ToArray());
            }
        }

        [S3rverFact]
        public void UploadsToAMissingBucketFail()
        {
            Assert.False(gApi.UploadFile(new MemoryStream(new byte[] { 1 }), "nobucket", "k", null, out string error));
            Assert.Contains("bucket", error, StringComparison.OrdinalIgnoreCase);
            Stream up = gApi.GetUploadFileStream("nobucket", "k", null, out error);
            up.WriteByte(1);
            // A stream to a missing bucket accepts the write and only fails when Dispose sends the
            // data, as IOException.
            Assert.Throws<IOException>(() => up.Dispose());
        }
    }
}
